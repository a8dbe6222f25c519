/*
 * Wire records for entity replication. EntityBaseline holds per-entity values sent in a batch on
 * an interest change: kind, visual, maximum health, owner, ability, spawn and end ticks and
 * socketed runes. EntitySnapshot holds per-tick position, velocity, health, action, facing and
 * status. Baseline batches are numbered by BatchSequence within a RunId, which the ack and resync
 * messages refer to. Snapshot batches can be split into ChunkCount chunks.
 */
using TorlaRia.Shared.Gameplay;

namespace TorlaRia.Shared.Protocol;

public record struct EntityBaseline(
    uint EntityId,
    EntityKind Kind,
    byte Archetype,
    ushort VisualId,
    NetVector2 Position,
    ushort MaxHealth,
    float Radius,
    uint OwnerEntityId,
    ushort AbilityId,
    uint SpawnTick,
    uint EndTick,
    NetVector2 InitialVelocity,
    RuneKind PrimaryRune = RuneKind.None,
    RuneKind SecondaryRune = RuneKind.None);

/// <summary>Baselines of one interest change; on the wire the sequence comes before the list.</summary>
public sealed record EntityBaselineBatch(uint RunId, uint ServerTick, IReadOnlyList<EntityBaseline> Entities, uint BatchSequence);

public record struct EntityBaselineAckMessage(uint RunId, uint BatchSequence);

public record struct EntityBaselineResyncRequestMessage(uint RunId);

public record struct EntitySnapshot(
    uint EntityId,
    EntityKind Kind,
    NetVector2 Position,
    NetVector2 Velocity,
    ushort Health,
    byte Action,
    Facing8 Facing,
    EntityStatusFlags StatusFlags,
    uint StatusEndTick,
    float Extent);

public sealed record EntitySnapshotBatch(
    uint RunId,
    uint ServerTick,
    IReadOnlyList<EntitySnapshot> Entities,
    byte ChunkIndex,
    byte ChunkCount,
    byte PriorityChunkCount);

public sealed record EntityIdBatch(uint RunId, IReadOnlyList<uint> EntityIds);
