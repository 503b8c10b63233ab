using EldeVik.Core.Nvidia;
using EldeVik.Core.Tweaks;

namespace EldeVik.Core.Tests;

/// <summary>Every job through Engine, as the app joins it, on the stand-ins of the Windows host.</summary>
public class EngineTests : FreshMachine
{
    private static readonly RegValue AllowTelemetry = RegValue.LM(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 3);
    private static readonly RegValue AdvertisingId = RegValue.CU(@"Software\Microsoft\Windows\CurrentVersion\AdvertisingInfo", "Enabled", 0);

    private static void Seed(RegValue v) => Reg.Write(v.Hive, v.Path, v.Name, v.Kind, v.Value);
    private static string Stored(RegValue v) => Reg.Serialize(v.Hive, v.Path, v.Name);
    private static RegValue ServiceStart(string service) => RegValue.LM(@"SYSTEM\CurrentControlSet\Services\" + service, "Start", 2);
    private static Tweak Find(Engine engine, string id) => engine.Tweaks.Single(t => t.Id == id);
    private static string ActivePlan() => Shell.Run("powercfg.exe", "/getactivescheme").Output;

    private static void DescribePc(string gpus) => File.WriteAllText(StandIn("wmi.json"), $$"""
        {
          "Win32_Processor": [ { "Name": " Intel(R) Core(TM) i7-12700H ", "Manufacturer": "GenuineIntel" } ],
          "Win32_VideoController": [ {{gpus}} ],
          "Win32_ComputerSystem": [ { "TotalPhysicalMemory": 17179869184 } ],
          "Win32_OperatingSystem": [ { "Caption": "Microsoft Windows 11 Pro", "BuildNumber": "22631" } ],
          "Win32_SystemEnclosure": [ { "ChassisTypes": [ 10 ] } ],
          "Win32_Printer": [ { "Name": "Microsoft Print to PDF" }, { "Name": "HP LaserJet 1020" } ],
          "Win32_NetworkAdapter": [
            { "Name": "Intel(R) Wi-Fi 6 AX201", "NetConnectionStatus": 2, "PhysicalAdapter": true },
            { "Name": "Realtek PCIe GbE", "NetConnectionStatus": 2, "PhysicalAdapter": true },
            { "Name": "Hyper-V Virtual Ethernet Adapter", "NetConnectionStatus": 2, "PhysicalAdapter": false }
          ],
          "Win32_OptionalFeature": [
            { "Name": "Microsoft-Windows-Subsystem-Linux", "InstallState": 1 },
            { "Name": "Microsoft-Hyper-V-All", "InstallState": 2 }
          ]
        }
        """);

    private const string NvidiaGpu = """{ "Name": "NVIDIA GeForce RTX 3060 Laptop GPU", "PNPDeviceID": "PCI\\VEN_10DE&DEV_2520\\4&1" }""";

    [Fact]
    public void Detection_ReadsThePcFromWmi()
    {
        DescribePc("""{ "Name": "Intel(R) Iris(R) Xe Graphics", "PNPDeviceID": "PCI\\VEN_8086" }, """ + NvidiaGpu +
                   """, { "Name": "Microsoft Basic Display Adapter", "PNPDeviceID": "ROOT\\BASIC" }""");

        var sys = Engine.Create().System;

        Assert.Equal("Intel(R) Core(TM) i7-12700H", sys.CpuName);
        Assert.Equal(["Intel(R) Iris(R) Xe Graphics", "NVIDIA GeForce RTX 3060 Laptop GPU"], sys.GpuNames);
        Assert.Equal("NVIDIA GeForce RTX 3060 Laptop GPU", sys.DedicatedGpuName);
        Assert.Equal(@"PCI\VEN_10DE&DEV_2520\4&1", sys.DedicatedGpuPnpId);
        Assert.True(sys.HasNvidia);
        Assert.Equal(16.0, sys.RamGb);
        Assert.Equal(("Windows 11 Pro", 22631), (sys.OsName, sys.OsBuild));
        Assert.True(sys.IsLaptop);
        Assert.True(sys.HasPhysicalPrinter);
        Assert.True(sys.WifiConnected && sys.EthernetConnected);
        Assert.Equal(["WSL"], sys.VirtualizationFeatures);
    }

    [Fact]
    public void Report_ListsEveryTweakByCategory_WithTheReasonOfThoseThatDoNotFit()
    {
        var engine = Engine.Create();
        var lines = engine.Report().Split(Environment.NewLine);

        Assert.Contains("== Desempenho ==", lines);
        Assert.Contains("== Privacidade ==", lines);
        Assert.Contains("== Energia ==", lines);
        foreach (var t in engine.Tweaks)
            Assert.Single(lines, l => l.Contains($" {t.Id,-18} ") && l.Contains("real:") && l.Contains("tela:"));
        var msi = lines.Single(l => l.Contains(" gpu-msi "));
        Assert.StartsWith("  real:NotApplicable tela:NotApplicable", msi);
        Assert.EndsWith("(Sem placa de vídeo dedicada)", msi);
    }

    [Fact]
    public void RegistryTweak_AppliesAndRevertsToTheOriginalValues()
    {
        Seed(AllowTelemetry);
        var engine = Engine.Create();
        var telemetria = Find(engine, "telemetria");

        Assert.True(engine.Apply(telemetria));
        Assert.Equal("DWord|0", Stored(AllowTelemetry));
        Assert.Equal("DWord|0", Stored(AdvertisingId));
        Assert.True(engine.Ledger.Contains("telemetria"));
        Assert.Equal(TweakState.Applied, engine.DisplayStatus(telemetria).State);

        Assert.True(engine.Revert(telemetria));
        Assert.Equal("DWord|3", Stored(AllowTelemetry));
        Assert.Equal("<ausente>", Stored(AdvertisingId));
        Assert.False(engine.Ledger.Contains("telemetria"));
        Assert.False(engine.Backup.Has("telemetria"));
    }

    [Fact]
    public void DisplayStatus_TellsTheAppsChangesFromTheMachinesState()
    {
        Seed(RegValue.CU(@"System\GameConfigStore", "GameDVR_Enabled", 0));
        Seed(RegValue.LM(@"SOFTWARE\Policies\Microsoft\Windows\GameDVR", "AllowGameDVR", 0));
        var engine = Engine.Create();
        Assert.Equal(TweakState.Ready, engine.DisplayStatus(Find(engine, "gamedvr")).State);

        var telemetria = Find(engine, "telemetria");
        engine.Apply(telemetria);
        Seed(AllowTelemetry);
        Assert.Equal(new TweakStatus(TweakState.NotApplied, "Desfeito por uma atualização ou outro programa"), engine.DisplayStatus(telemetria));
    }

    [Fact]
    public void RegistryBackup_RoundTripsEveryKind()
    {
        foreach (var saved in new[] { "DWord|4294967295", "Binary|9012038010000000", "MultiString|um\u0001dois", "<ausente>" })
        {
            Reg.Restore(AllowTelemetry.Hive, AllowTelemetry.Path, AllowTelemetry.Name, saved);
            Assert.Equal(saved, Stored(AllowTelemetry));
        }
    }

    [Fact]
    public void ServiceTweak_DisablesAndRestoresTheStartType()
    {
        Seed(ServiceStart("DiagTrack"));
        Seed(ServiceStart("dmwappushservice"));
        var engine = Engine.Create();
        var services = Find(engine, "svc-telemetria");

        Assert.True(engine.Apply(services));
        Assert.Equal("DWord|4", Stored(ServiceStart("DiagTrack")));
        Assert.Equal("DWord|4", Stored(ServiceStart("dmwappushservice")));

        Assert.True(engine.Revert(services));
        Assert.Equal("DWord|2", Stored(ServiceStart("DiagTrack")));
        Assert.Equal("DWord|2", Stored(ServiceStart("dmwappushservice")));
        Assert.Equal(TweakState.NotApplicable, engine.DisplayStatus(Find(engine, "svc-rede-local")).State);
    }

    [Fact]
    public void NvidiaTweak_SetsTheGlobalProfile_AndRevertRestoresOrUnsets()
    {
        DescribePc(NvidiaGpu);
        File.WriteAllText(StandIn("nvidia.txt"), $"{NvApi.PowerManagement} 0\n");
        var engine = Engine.Create();
        var nvidia = Find(engine, "nvidia");

        Assert.True(engine.Apply(nvidia));
        Assert.Equal([1L, 20L, 1L, 1L], new[] { NvApi.PowerManagement, NvApi.TextureQuality, NvApi.AnisoSampleOpt, NvApi.PreferredRefresh }.Select(NvApi.GetGlobal));

        Assert.True(engine.Revert(nvidia));
        Assert.Equal(0L, NvApi.GetGlobal(NvApi.PowerManagement));
        Assert.All(new[] { NvApi.TextureQuality, NvApi.AnisoSampleOpt, NvApi.PreferredRefresh }, id => Assert.Equal(NvApi.Unset, NvApi.GetGlobal(id)));
    }

    [Fact]
    public void NvApi_AppProfile_IsSetReadAndReset_OnlyWhenTheDriverHoldsIt()
    {
        File.WriteAllText(StandIn("nvidia.txt"), $"{NvApi.PowerManagement} 0\nGTA5.exe\n");

        Assert.True(NvApi.SetApp("gta5.exe", NvApi.PowerManagement, 1));
        Assert.Equal(1L, NvApi.GetApp("gta5.exe", NvApi.PowerManagement));
        Assert.Equal(0L, NvApi.GetGlobal(NvApi.PowerManagement));
        NvApi.ResetApp("gta5.exe", NvApi.PowerManagement);
        Assert.Equal(NvApi.Unset, NvApi.GetApp("gta5.exe", NvApi.PowerManagement));

        Assert.Equal(NvApi.ProfileNotFound, NvApi.GetApp("notepad.exe", NvApi.PowerManagement));
        Assert.False(NvApi.SetApp("notepad.exe", NvApi.PowerManagement, 1));
    }

    [Fact]
    public void PowerPlanTweak_ActivatesTheProductsPlan_AndRevertDeletesIt()
    {
        var engine = Engine.Create();
        var plan = Find(engine, "plano-energia");

        Assert.True(engine.Apply(plan));
        Assert.Contains($"({Branding.PowerPlanName})", ActivePlan());
        var created = engine.Backup.For("plano-energia")["novo"];

        Assert.True(engine.Revert(plan));
        Assert.Contains("381b4222-f694-41f0-9685-ff5bb260df2e", ActivePlan());
        Assert.NotEqual(0, Shell.Run("powercfg.exe", "/setactive " + created).Code);
    }

    [Fact]
    public void PowerPlanTweak_WithoutUltimatePerformance_FailsAndLeavesNothingToRevert()
    {
        File.WriteAllText(StandIn("power.txt"), "active 381b4222-f694-41f0-9685-ff5bb260df2e\n381b4222-f694-41f0-9685-ff5bb260df2e Balanced\n");
        var engine = Engine.Create();
        var plan = Find(engine, "plano-energia");

        Assert.False(engine.Apply(plan));
        Assert.Contains("381b4222-f694-41f0-9685-ff5bb260df2e", ActivePlan());
        Assert.DoesNotContain(plan, engine.Revertible);
    }

    [Fact]
    public void RestorePoint_IsCreatedBeforeApplying()
    {
        Assert.True(Engine.CreateRestorePoint());
        Assert.Contains("Antes do LANRERO Boost", File.ReadAllText(StandIn("restore-points.log")));
    }

    [Fact]
    public void ShaderCacheCleanup_EmptiesTheCache_AndCannotBeReverted()
    {
        var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");
        Directory.CreateDirectory(Path.Combine(cache, "jogo"));
        File.WriteAllText(Path.Combine(cache, "jogo", "a.idx"), "x");
        File.WriteAllText(Path.Combine(cache, "b.val"), "y");
        var engine = Engine.Create();
        var shaders = Find(engine, "limpar-shaders");
        Assert.Equal(new TweakStatus(TweakState.Action, "2 arquivo(s) em cache"), engine.Check(shaders));

        Assert.True(engine.Apply(shaders));
        Assert.Empty(Directory.GetFiles(cache, "*", SearchOption.AllDirectories));
        Assert.False(engine.Revert(shaders));
        Assert.DoesNotContain(shaders, engine.Revertible);
    }
}
