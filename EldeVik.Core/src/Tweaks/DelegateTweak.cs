/*
 * Adapts a Tweak to behavior supplied as delegates. Check and Apply forward straight to the
 * required CheckFn and ApplyFn, and Revert throws InvalidOperationException when no RevertFn was
 * given.
 */
namespace EldeVik.Core.Tweaks;

/// <summary>Ajuste com comportamento custom (5800X3D, NVIDIA, servicos, efeitos visuais...).</summary>
public sealed class DelegateTweak : Tweak
{
    public required Func<SystemInfo, TweakStatus> CheckFn { get; init; }
    public required Action<SystemInfo, BackupStore> ApplyFn { get; init; }
    public Action<SystemInfo, BackupStore>? RevertFn { get; init; }

    public override TweakStatus Check(SystemInfo sys) => CheckFn(sys);
    public override void Apply(SystemInfo sys, BackupStore backup) => ApplyFn(sys, backup);
    public override void Revert(SystemInfo sys, BackupStore backup)
    {
        if (RevertFn is null) throw new InvalidOperationException("Este ajuste nao pode ser revertido automaticamente.");
        RevertFn(sys, backup);
    }
}
