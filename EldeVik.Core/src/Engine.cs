/*
 * Ties together hardware detection, the tweak catalog, backups and the applied ledger. Create
 * detects the PC and builds the catalog once. Apply and Revert update the ledger and backup only
 * when the tweak call returns, and they log any exception and return false. DisplayStatus combines
 * the ledger with a live Check to show intent, and Report prints the raw and displayed states side
 * by side.
 */
using System.Text;
using EldeVik.Core.Tweaks;

namespace EldeVik.Core;

/// <summary>Fachada: detecta o PC, monta o catálogo e orquestra aplicar/reverter/relatório.</summary>
public sealed class Engine
{
    public SystemInfo System { get; }
    public BackupStore Backup { get; }
    public AppliedLedger Ledger { get; } = new();
    public IReadOnlyList<Tweak> Tweaks { get; }

    private Engine(SystemInfo sys, BackupStore backup)
    {
        System = sys;
        Backup = backup;
        // Builds the catalog once from the detected system, so Tweaks does not change for the life
        // of this Engine.
        Tweaks = Catalog.Build(sys);
    }

    /// <summary>Estado da INTENÇÃO do LANRERO (Desempenho/Privacidade/Energia ligados ou não).</summary>
    public TweakStatus DisplayStatus(Tweak t)
    {
        var na = t.NotApplicableWhen?.Invoke(System);
        if (na != null) return new(TweakState.NotApplicable, na);

        // The tweak is not marked by us, so applied-looking states collapse to Ready and a setting
        // that already matches is offered rather than shown as done. NotApplicable, Action and
        // Error pass through unchanged.
        if (!Ledger.Contains(t.Id))
        {
            var check = Check(t);
            return check.State switch
            {
                TweakState.NotApplicable => check,
                TweakState.Action => check,
                TweakState.Error => check,
                _ => new(TweakState.Ready),
            };
        }

        var status = Check(t);
        // The tweak is marked by us, so Action counts as Applied, while NotApplied or Partial
        // means the change was undone after marking. For example, a ledger entry whose Check now
        // returns Partial shows as NotApplied with the reason.
        return status.State switch
        {
            TweakState.Applied or TweakState.Action => new(TweakState.Applied),
            TweakState.NotApplied or TweakState.Partial => new(TweakState.NotApplied, "Desfeito por uma atualização ou outro programa"),
            _ => status,
        };
    }
    public static Engine Create()
    {
        Logger.Info($"{Branding.ProductName} {Branding.Version} iniciando");
        var sys = SystemInfo.Detect();
        Logger.Info($"PC: {sys.CpuName} | {string.Join(" + ", sys.GpuNames)} | {sys.RamGb} GB | {sys.OsName} ({sys.OsBuild}) | {sys.Kind}");
        var backup = new BackupStore();
        return new Engine(sys, backup);
    }

    public TweakStatus Check(Tweak t)
    {
        var na = t.NotApplicableWhen?.Invoke(System);
        if (na != null) return new(TweakState.NotApplicable, na);
        try { return t.Check(System); }
        catch (Exception ex) { return new(TweakState.Error, ex.Message); }
    }

    public bool Apply(Tweak t)
    {
        // The ledger is marked only after t.Apply returns. If it throws, nothing is marked, but
        // any values it already passed to Backup stay recorded.
        try { Logger.Info("Aplicando: " + t.Title); t.Apply(System, Backup); Ledger.Mark(t.Id); return true; }
        catch (Exception ex) { Logger.Error($"{t.Title}: {ex.Message}"); return false; }
    }

    public bool Revert(Tweak t)
    {
        // Backup and ledger entries are dropped only after a successful revert. A failed revert
        // keeps the saved originals, so the tweak still appears in Revertible.
        try { Logger.Info("Revertendo: " + t.Title); t.Revert(System, Backup); Backup.Forget(t.Id); Ledger.Unmark(t.Id); return true; }
        catch (Exception ex) { Logger.Error($"Reverter {t.Title}: {ex.Message}"); return false; }
    }

    /// <summary>Tweaks revertíveis que têm algo guardado para reverter.</summary>
    public IEnumerable<Tweak> Revertible => Tweaks.Where(t => t.Reversible && Backup.Has(t.Id));

    /// <summary>Ponto de restauração completo antes de aplicar (Desempenho).</summary>
    public static bool CreateRestorePoint()
    {
        const string script = @"New-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SystemRestore' -Name SystemRestorePointCreationFrequency -Value 0 -PropertyType DWord -Force | Out-Null
Enable-ComputerRestore -Drive ""$env:SystemDrive\"" -EA SilentlyContinue
Checkpoint-Computer -Description 'Antes do LANRERO Boost' -RestorePointType MODIFY_SETTINGS -EA Stop
'OK'";
        // Uses a ten-minute timeout. On timeout Shell.Run reports code -1, which fails the check
        // below.
        var r = Shell.PowerShell(script, 600_000);
        // Checkpoint-Computer runs with -EA Stop, so an error ends the script before it prints OK.
        // Success needs both a zero exit code and that marker.
        var ok = r.Code == 0 && r.Output.Contains("OK");
        if (ok) Logger.Info("Ponto de restauração criado.");
        else Logger.Warn("Ponto de restauração não criado: " + r.Output.Trim());
        return ok;
    }

    public string Report()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"{Branding.ProductName} {Branding.Version} - relatório {DateTime.Now:yyyy-MM-dd HH:mm}");
        sb.AppendLine($"CPU: {System.CpuName}");
        sb.AppendLine($"GPU: {string.Join(" + ", System.GpuNames)} (dedicada: {System.DedicatedGpuName ?? "nenhuma"})");
        sb.AppendLine($"RAM: {System.RamGb} GB | {System.OsName} build {System.OsBuild} | {System.Kind}");
        sb.AppendLine($"Rede: cabo={System.EthernetConnected} wifi={System.WifiConnected} | Impressora física: {System.HasPhysicalPrinter}");
        sb.AppendLine($"Virtualização em uso: {(System.VirtualizationFeatures.Count == 0 ? "nenhuma" : string.Join(", ", System.VirtualizationFeatures))}");
        sb.AppendLine();
        foreach (var group in Tweaks.GroupBy(t => t.Category))
        {
            sb.AppendLine($"== {group.Key} ==");
            foreach (var t in group)
            {
                var raw = Check(t);
                var display = DisplayStatus(t);
                // Pads the raw Check state and the on-screen state to fixed widths so the columns
                // line up. The detail text comes only from the raw check.
                sb.AppendLine($"  real:{raw.State,-13} tela:{display.State,-13} {t.Profile,-8} {t.Id,-18} {t.Title}{(raw.Detail == null ? "" : "  (" + raw.Detail + ")")}");
            }
        }
        return sb.ToString();
    }
}
