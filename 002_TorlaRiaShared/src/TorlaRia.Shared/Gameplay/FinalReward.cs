namespace TorlaRia.Shared.Gameplay;

/// <summary>
/// One completion reward per account and progression route.
/// </summary>
public enum FinalRewardKind : byte
{
    None = 0,
    NormalDamage = 1,
    DamageOverTime = 2,
    CriticalDamage = 3,
    CriticalHitChance = 4,
    TemporaryEffectDamage = 5,
    ComboDamage = 6,
}
