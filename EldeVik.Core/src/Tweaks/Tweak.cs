using Microsoft.Win32;

namespace EldeVik.Core.Tweaks;

/// <summary>Um ajuste. Declarativo (RegistryTweak/ServiceTweak) ou custom (DelegateTweak).</summary>
public abstract class Tweak
{
    public required string Id { get; init; }
    public required string Category { get; init; }
    public required string Title { get; init; }
    public required string Description { get; init; }
    public Risk Risk { get; init; }
    public TweakProfile Profile { get; init; }
    public bool RequiresReboot { get; init; }
    /// <summary>
    /// Defaults to true; tweaks that cannot be undone must set it to false.
    /// </summary>
    public bool Reversible { get; init; } = true;
    /// <summary>Justificativa quando o ajuste nao se aplica a este PC.</summary>
    public Func<SystemInfo, string?>? NotApplicableWhen { get; init; }

    public abstract TweakStatus Check(SystemInfo sys);
    public abstract void Apply(SystemInfo sys, BackupStore backup);
    public abstract void Revert(SystemInfo sys, BackupStore backup);
}
