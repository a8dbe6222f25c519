using System;

namespace TorlaRia.Shared.Protocol;

/// <summary>Guaranteed, attacker-scoped combat presentation metadata.</summary>
[Flags]
public enum CombatEventFlags : byte
{
    None = 0,
    AppliedDamageOverTime = 1 << 0,
    ComboBonus = 1 << 1,
    ShieldMitigated = 1 << 2,
    CriticalHit = 1 << 3,

    /// <summary>
    /// Low two bits of the death impact profile.  Packed with CriticalHit on
    /// the same authoritative event; old priorities still derive from the
    /// top three event bits (DOT, Combo, Shield).
    /// </summary>
    DeathImpactBit0 = 1 << 4,

    /// <summary>Death profile high bit. Standard=0, Directional=1, Explosive=2, Crushing=3.</summary>
    DeathImpactBit1 = 1 << 5,
}

/// <summary>Shared wound-event profile. Reserved values remain Standard.</summary>
public enum DeathImpactProfile : byte
{
    Standard = 0,
    Directional = 1,
    Explosive = 2,
    Crushing = 3,
}

public record struct CombatEventMessage(
    uint EventId,
    uint ServerTick,
    uint SourceEntityId,
    uint TargetEntityId,
    ushort AbilityId,
    DamageKind DamageKind,
    NetVector2 TargetPosition,
    ushort Amount,
    bool TargetDied,
    CombatEventFlags Flags);

public sealed record CombatEventBatch(uint RunId, IReadOnlyList<CombatEventMessage> Events);

public record struct DallevexTitleUnlockedNoticeMessage(uint RunId);
