/*
 * Builds a one-time snapshot of the PC from WMI queries. Detect runs each hardware area inside its
 * own Try, so a failing query only logs a warning. That area keeps its defaults ('?', 0, false or
 * empty) while the other areas still fill in. Query streams results lazily, so each WMI search
 * runs only as its results are enumerated.
 */
using System.Management;

namespace EldeVik.Core;

/// <summary>
/// Dados reais do PC, detectados via WMI, para decidir o que se aplica a cada máquina.
/// </summary>
public sealed class SystemInfo
{
    public string CpuName { get; private set; } = "?";
    public bool IsAmdCpu { get; private set; }
    public IReadOnlyList<string> GpuNames { get; private set; } = Array.Empty<string>();
    public string? DedicatedGpuName { get; private set; }   // RTX/RX/ARC, nunca a iGPU
    public string? DedicatedGpuPnpId { get; private set; }
    public bool HasNvidia { get; private set; }
    public double RamGb { get; private set; }
    public string OsName { get; private set; } = "?";
    public int OsBuild { get; private set; }
    public bool IsLaptop { get; private set; }
    public bool HasPhysicalPrinter { get; private set; }
    public bool WifiConnected { get; private set; }
    public bool EthernetConnected { get; private set; }
    /// <summary>Recursos de virtualização já em uso neste PC (Hyper-V, WSL, Sandbox...). Não os desliga nunca.</summary>
    public IReadOnlyList<string> VirtualizationFeatures { get; private set; } = Array.Empty<string>();
    public string Kind => IsLaptop ? "Notebook" : "Desktop";

    public static SystemInfo Detect()
    {
        var s = new SystemInfo();
        Try(() =>
        {
            foreach (var o in Query("SELECT Name, Manufacturer FROM Win32_Processor"))
            {
                s.CpuName = (o["Name"]?.ToString() ?? "?").Trim();
                s.IsAmdCpu = (o["Manufacturer"]?.ToString() ?? "").Contains("AMD", StringComparison.OrdinalIgnoreCase);
                // Only the first processor row is used.
                break;
            }
        });
        Try(() =>
        {
            var list = new List<string>();
            foreach (var o in Query("SELECT Name, PNPDeviceID FROM Win32_VideoController"))
            {
                var name = o["Name"]?.ToString() ?? "";
                var pnp = o["PNPDeviceID"]?.ToString() ?? "";
                // Empty names and the basic display adapter are skipped entirely, so they never
                // appear in GpuNames.
                if (name.Length == 0 || name.Contains("Microsoft Basic", StringComparison.OrdinalIgnoreCase)) continue;
                list.Add(name);
                // The first adapter whose name matches a dedicated-GPU marker wins. Once
                // DedicatedGpuPnpId is set, even to an empty string, later matches are ignored,
                // but HasNvidia is still set by any NVIDIA adapter.
                if ((name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                     name.Contains("Radeon RX", StringComparison.OrdinalIgnoreCase) ||
                     name.Contains("Arc", StringComparison.OrdinalIgnoreCase)) && s.DedicatedGpuPnpId == null)
                {
                    s.DedicatedGpuName = name;
                    s.DedicatedGpuPnpId = pnp;
                }
                if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) s.HasNvidia = true;
            }
            s.GpuNames = list;
        });
        Try(() =>
        {
            // Divides bytes by 1024^3 and rounds to one decimal, so 17179869184 bytes gives 16.0.
            // If there are several rows, the last one wins.
            foreach (var o in Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem"))
                s.RamGb = Math.Round(Convert.ToDouble(o["TotalPhysicalMemory"]) / 1073741824.0, 1);
        });
        Try(() =>
        {
            foreach (var o in Query("SELECT Caption, BuildNumber FROM Win32_OperatingSystem"))
            {
                // Strips the vendor prefix, so 'Microsoft Windows 11 Pro' becomes 'Windows 11
                // Pro'. A BuildNumber that does not parse leaves OsBuild at 0.
                s.OsName = (o["Caption"]?.ToString() ?? "?").Replace("Microsoft ", "");
                s.OsBuild = int.TryParse(o["BuildNumber"]?.ToString(), out var b) ? b : 0;
            }
        });
        Try(() =>
        {
            bool battery = Query("SELECT Name FROM Win32_Battery").Any();
            int[] portable = { 8, 9, 10, 11, 12, 14, 18, 21, 30, 31, 32 }; // Ports/dock/portables
            // A PC counts as portable if any battery is reported or any enclosure lists a chassis
            // type found in the array. A ChassisTypes value that is not a ushort array never
            // matches.
            bool chassis = Query("SELECT ChassisTypes FROM Win32_SystemEnclosure")
                .Any(o => o["ChassisTypes"] is ushort[] arr && arr.Any(x => Array.IndexOf(portable, (int)x) >= 0));
            s.IsLaptop = battery || chassis;
        });
        Try(() =>
        {
            string[] virtualPrinters = { "PDF", "XPS", "OneNote", "Fax", "Send To", "Enviar" };
            // True when at least one printer name contains none of the virtual markers, compared
            // case-insensitively. For example, 'Microsoft Print to PDF' is excluded, while a name
            // like 'Office Laser 200' counts.
            s.HasPhysicalPrinter = Query("SELECT Name FROM Win32_Printer")
                .Any(o => !virtualPrinters.Any(v => (o["Name"]?.ToString() ?? "").Contains(v, StringComparison.OrdinalIgnoreCase)));
        });
        Try(() =>
        {
            // NetConnectionStatus 2 = Connected
            foreach (var o in Query("SELECT Name, NetConnectionStatus FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
            {
                var name = o["Name"]?.ToString() ?? "";
                // A missing status is treated as 0, which counts as not connected.
                bool connected = Convert.ToInt32(o["NetConnectionStatus"] ?? 0) == 2;
                if (!connected) continue;
                bool wifi = name.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("Wireless", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("WLAN", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("802.11", StringComparison.OrdinalIgnoreCase);
                // Classification goes by name only. Any connected physical adapter that does not
                // match a wireless marker counts as Ethernet, and both flags can end up true.
                if (wifi) s.WifiConnected = true; else s.EthernetConnected = true;
            }
        });
        Try(() =>
        {
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Microsoft-Hyper-V-All"] = "Hyper-V",
                ["Microsoft-Windows-Subsystem-Linux"] = "WSL",
                ["VirtualMachinePlatform"] = "Plataforma de Maquina Virtual",
                ["Containers-DisposableClientVM"] = "Windows Sandbox",
                ["HypervisorPlatform"] = "Plataforma do Hipervisor",
            };
            var hits = new List<string>();
            // Only enabled features are queried, and names outside the map are ignored. Matching
            // is case-insensitive, and the list keeps friendly names in the order WMI returns
            // them.
            foreach (var o in Query("SELECT Name, InstallState FROM Win32_OptionalFeature WHERE InstallState = 1"))
                if (names.TryGetValue(o["Name"]?.ToString() ?? "", out var friendly)) hits.Add(friendly);
            s.VirtualizationFeatures = hits;
        });
        return s;
    }

    /// <summary>
    /// The searcher and its results are disposed when enumeration ends; the Any calls above stop
    /// early, which also ends it.
    /// </summary>
    private static IEnumerable<ManagementBaseObject> Query(string wql)
    {
        // This is an iterator, so creating the searcher and calling Get happen only when the
        // caller starts enumerating.
        using var searcher = new ManagementObjectSearcher(wql);
        using var results = searcher.Get();
        foreach (var obj in results) yield return obj;
    }

    private static void Try(Action a)
    {
        // Only exceptions thrown inside the action are caught. The message is logged as a warning
        // and detection continues.
        try { a(); }
        catch (Exception ex) { Logger.Warn("Deteccao de hardware: " + ex.Message); }
    }
}
