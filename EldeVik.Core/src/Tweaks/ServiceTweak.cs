/*
 * Sets the Start type of each listed service that exists and records the previous type in the
 * backup, keyed by service name, so Revert can set it back. A change goes through sc.exe first,
 * with a direct write of the registry Start value as fallback. Each change is then checked by
 * re-reading the registry. Failures are collected per service so the rest still run, then reported
 * together.
 */
using Microsoft.Win32;

namespace EldeVik.Core.Tweaks;

/// <summary>Reconfigura (e opcionalmente para) servicos. Backup: tipo de inicio.</summary>
public sealed class ServiceTweak : Tweak
{
    public required string[] Services { get; init; }
    /// <summary>Start para o alvo: 2 auto, 3 manual, 4 desativado.</summary>
    public int TargetStart { get; init; } = 4;

    private static string KeyPath(string svc) => @"SYSTEM\CurrentControlSet\Services\" + svc;

    private static int? GetStart(string svc)
    {
        var (ok, _, v) = Reg.Read(RegistryHive.LocalMachine, KeyPath(svc), "Start");
        // Null when the service key or its Start value is missing or is not a DWORD. Existing uses
        // this to drop services that are not installed.
        return ok && v is int i ? i : null;
    }

    private IEnumerable<string> Existing() => Services.Where(s => GetStart(s) is not null);

    public override TweakStatus Check(SystemInfo sys)
    {
        var existing = Existing().ToList();
        // Only existing services count, so a list with none installed gives NotApplicable.
        return TweakStatus.Of(existing.Count(s => GetStart(s) == TargetStart), existing.Count);
    }

    public override void Apply(SystemInfo sys, BackupStore backup)
    {
        var blocked = new List<string>();
        foreach (var svc in Existing())
        {
            var current = GetStart(svc)!.Value;
            if (current == TargetStart) continue;
            // Recorded before the change, so a service whose change fails can still be reverted.
            backup.Remember(Id, svc, current.ToString());
            try
            {
                SetStart(svc, TargetStart);
                // The running service is also stopped, but only when disabling it.
                if (TargetStart == 4) Shell.Run("sc.exe", "stop \"" + svc + "\"", 30_000);
                Logger.Info($"Servico {svc}: {current} -> {TargetStart}");
            }
            catch (Exception ex)
            {
                // Failures are collected so the other services still get changed.
                blocked.Add(svc);
                Logger.Warn(ex.Message);
            }
        }
        // Servico protegido pelo Windows nao derruba o ajuste inteiro.
        if (blocked.Count > 0)
            throw new InvalidOperationException("Protegidos pelo Windows: " + string.Join(", ", blocked));
    }

    public override void Revert(SystemInfo sys, BackupStore backup)
    {
        // Entries that do not parse as integers are skipped. A throwing SetStart stops the
        // remaining entries.
        foreach (var (svc, saved) in backup.For(Id))
            if (int.TryParse(saved, out var start)) SetStart(svc, start);
    }

    private static void SetStart(string svc, int start)
    {
        // Start values other than 2, 3 and 4 skip sc.exe and rely on the registry write. A name
        // containing a quote also skips sc.exe, because the name is wrapped in quotes on the
        // command line.
        var flag = start switch { 2 => "auto", 3 => "demand", 4 => "disabled", _ => null };
        if (flag is not null && !svc.Contains('"'))
            Shell.Run("sc.exe", "config \"" + svc + "\" start= " + flag, 30_000);

        // This fallback runs only when sc.exe did not leave the wanted value. Its failure is only
        // logged, because the read-back below makes the final decision.
        if (GetStart(svc) != start)
        {
            try { Reg.Write(RegistryHive.LocalMachine, KeyPath(svc), "Start", RegistryValueKind.DWord, (uint)start); }
            catch (Exception ex) { Logger.Warn("Servico " + svc + ": " + ex.Message); }
        }

        // If Start still differs after both attempts, the change counts as blocked by Windows and
        // throws.
        if (GetStart(svc) != start)
            throw new InvalidOperationException("O Windows protegeu o servico " + svc + ".");
    }
}
