/*
 * Pairs a TweakState with an optional detail text. Of maps a match count, e.g. 2 of 3 gives
 * Partial with "2 de 3", and 0 total gives NotApplicable.
 */
namespace EldeVik.Core.Tweaks;

public sealed record TweakStatus(TweakState State, string? Detail = null)
{
    public static TweakStatus Of(int matched, int total) =>
        total == 0 ? new(TweakState.NotApplicable, "nada a ajustar neste PC")
        : matched == total ? new(TweakState.Applied)
        : matched > 0 ? new(TweakState.Partial, $"{matched} de {total}")
        : new(TweakState.NotApplied);
}
