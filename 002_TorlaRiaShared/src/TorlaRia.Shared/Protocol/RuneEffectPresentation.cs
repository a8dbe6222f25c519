namespace TorlaRia.Shared.Protocol;

/// <summary>Discrete Rune cues suitable for semi-reliable, unordered delivery.</summary>
public enum RuneEffectKind : byte
{
    ContagionBurn = 1,
    ContagionMark = 2,
    ContagionSpark = 3,
    ChainNova = 4,
    PrismBranch = 5,
    ShieldReflect = 6,
    ShieldRelease = 7,
    HealReturn = 8,
    ProjectileSplit = 9,
    ProjectilePierce = 10,
    Explosion = 11,
    ComboConsume = 12,
    Pull = 13,
    Push = 14,
    Dash = 15,
    Cast = 16,
}
