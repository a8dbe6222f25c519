/*
 * Rune effect cues: each event names the source and target entities, the ability, the primary and
 * secondary runes, the cue kind, both positions, a radius and a duration in ticks. Batches group
 * events under one run id, and a separate notice reports a rune dropped into a slot at a given
 * tick.
 */
using TorlaRia.Shared.Gameplay;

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

public record struct RuneEffectEvent(
    uint EventId,
    uint ServerTick,
    uint SourceEntityId,
    uint TargetEntityId,
    ushort AbilityId,
    RuneKind PrimaryRune,
    RuneKind SecondaryRune,
    RuneEffectKind Kind,
    NetVector2 SourcePosition,
    NetVector2 TargetPosition,
    float Radius,
    uint DurationTicks);

public sealed record RuneEffectBatch(uint RunId, IReadOnlyList<RuneEffectEvent> Events);

public record struct RuneDropNoticeMessage(uint RunId, uint ServerTick, byte SlotIndex, RuneKind Rune, RuneKind SecondaryKind);
