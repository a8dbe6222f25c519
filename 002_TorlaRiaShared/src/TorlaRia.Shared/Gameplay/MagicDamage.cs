namespace TorlaRia.Shared.Gameplay;

/// <summary>
/// Primary damage category used for player damage bonuses and monster resists.
/// </summary>
public enum MagicDamageCategory : byte
{
    Normal = 0,
    DamageOverTime = 1,
    TemporaryEffect = 2,
    Combo = 3,
}

/// <summary>Percent bonuses a player's runes add to each damage category.</summary>
public readonly record struct MagicDamageStats(
    int NormalDamagePercent,
    int DamageOverTimePercent,
    int CriticalDamagePercent,
    int CriticalHitChancePercent,
    int TemporaryEffectDamagePercent,
    int ComboDamagePercent)
{
    public const int MaxBonusPercent = 500;

    public static MagicDamageStats Neutral => default;

    public MagicDamageStats Sanitized() => new(
        Math.Clamp(NormalDamagePercent, 0, MaxBonusPercent),
        Math.Clamp(DamageOverTimePercent, 0, MaxBonusPercent),
        Math.Clamp(CriticalDamagePercent, 0, MaxBonusPercent),
        Math.Clamp(CriticalHitChancePercent, 0, 100),
        Math.Clamp(TemporaryEffectDamagePercent, 0, MaxBonusPercent),
        Math.Clamp(ComboDamagePercent, 0, MaxBonusPercent));
}

/// <summary>Server-side description of one magic hit before the source's stats are applied.</summary>
public readonly record struct MagicDamageRequest(
    ushort BaseDamage,
    MagicDamageCategory Category,
    bool CanCrit = true,
    bool IsCombo = false,
    bool ForceCritical = false,
    int CriticalChanceBonusPercent = 0,
    bool MagicAreaOfEffect = false,
    bool MagicChained = false);
