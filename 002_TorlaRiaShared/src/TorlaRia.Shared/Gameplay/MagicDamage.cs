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
