/*
 * Defines the per-tick world snapshot of one run: a WorldSnapshot lists one PlayerSnapshot per
 * player, each carrying absolute cooldown end ticks that For looks up by ability id.
 */
using TorlaRia.Shared.Gameplay;

namespace TorlaRia.Shared.Protocol;

/// <summary>Absolute cooldown end ticks per ability slot.</summary>
public record struct AbilityCooldownSnapshot(uint Primary, uint Shield, uint FireNova, uint InfernoVolley, uint FlameDash, uint ArcaneBeam)
{
    /// <summary>
    /// An id outside the six catalog abilities returns 0.
    /// </summary>
    public readonly uint For(ushort abilityId) => abilityId switch
    {
        AbilityCatalog.PrimaryId => Primary,
        AbilityCatalog.ShieldId => Shield,
        AbilityCatalog.FireNovaId => FireNova,
        AbilityCatalog.InfernoVolleyId => InfernoVolley,
        AbilityCatalog.FlameDashId => FlameDash,
        AbilityCatalog.ArcaneBeamId => ArcaneBeam,
        _ => 0,
    };
}

/// <summary>
/// Same combat fields as the server's PlayerCombatSnapshot, plus velocity, aim, four-way facing and
/// the last input sequence the server processed.
/// </summary>
public record struct PlayerSnapshot(
    long PeerId,
    NetVector2 Position,
    NetVector2 Velocity,
    NetVector2 Aim,
    Facing4 Facing,
    uint LastProcessedInputSequence,
    ushort Health,
    ushort MaxHealth,
    ushort Mana,
    ushort MaxMana,
    bool IsAlive,
    uint RespawnAtTick,
    uint ResolvedAbilitySequence,
    AbilityCooldownSnapshot Cooldowns,
    PlayerStatusFlags StatusFlags,
    uint ShieldEndsAtTick,
    uint UltimateEndsAtTick,
    uint DashEndsAtTick,
    uint ActiveBeamEntityId,
    uint InvulnerableUntilTick);

public sealed record WorldSnapshot(uint RunId, uint ServerTick, IReadOnlyList<PlayerSnapshot> Players);
