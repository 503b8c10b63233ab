namespace EldeVik.Core.Tweaks;

public enum Risk { Seguro, Moderado, Avancado }

public enum TweakState { Unknown, Applied, NotApplied, Partial, NotApplicable, Action, Error, Ready, Failed }

/// <summary>Perfis: Seguro = nível 1 (100% seguros, qualquer PC); Gamer = nível 2 (moderado+N1);
/// Extremo = nível 3 (só avançados+N1).</summary>
public enum TweakProfile { Seguro, Gamer, Extremo, Manual = 99 }
