using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public readonly record struct SpawnSlotDefinition(ushort SlotId, byte GroupId, CreatureArchetype Archetype, NetVector2 Position);

/// <summary>Server form of <see cref="AbilityResolvedMessage"/>: addressed to a peer instead of a run.</summary>
public readonly record struct AbilityResolution(
    long PeerId,
    uint Sequence,
    ushort AbilityId,
    AbilityCommandPhase Phase,
    AbilityResult Code,
    ushort Mana,
    uint CooldownEndTick,
    uint CastEntityId,
    uint ServerTick,
    NetVector2 Origin,
    NetVector2 Direction,
    NetVector2 TargetPosition,
    NetVector2 PlayerPosition);

public readonly record struct CoopActionResolution(long PeerId, CoopActionResultMessage Result);

public readonly record struct PlayerCombatSnapshot(
    long PeerId,
    NetVector2 Position,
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

/// <summary>A server-side move of a player the host must apply to its node; <see cref="Warp"/> snaps instead of smoothing.</summary>
public readonly record struct PlayerMotionUpdate(long PeerId, NetVector2 Position, bool Warp);

/// <summary>End of an ability entity; the host sends it as an <see cref="EntityExit"/>.</summary>
public readonly record struct ProjectileTerminalEvent(
    uint EntityId,
    long OwnerPeerId,
    uint ServerTick,
    EntityExitReason Reason,
    NetVector2 Position,
    NetVector2 Normal = default,
    uint HitEntityId = 0);

/// <summary>One replicated entity; the host splits it into an <see cref="EntityBaseline"/> and an <see cref="EntitySnapshot"/>.</summary>
public readonly record struct SimulationEntitySnapshot(
    uint EntityId,
    EntityKind Kind,
    CreatureArchetype Archetype,
    ushort VisualId,
    NetVector2 Position,
    NetVector2 Velocity,
    ushort Health,
    ushort MaxHealth,
    CreatureAiState State,
    float Radius,
    Facing8 Facing,
    uint OwnerEntityId,
    ushort AbilityId,
    uint SpawnTick,
    uint EndTick,
    EntityStatusFlags StatusFlags = EntityStatusFlags.None,
    uint StatusEndTick = 0,
    float Extent = 0);

/// <summary>Server form of <see cref="DungeonStateMessage"/>.</summary>
public readonly record struct DungeonRunSnapshot(
    uint RunId,
    DungeonRunPhase Phase,
    ushort RemainingCount,
    ushort AliveCreatureCount,
    ushort DormantCount,
    uint ResultEndsAtTick,
    DungeonKind DungeonKind,
    DungeonAttemptKind AttemptKind,
    DungeonStageSlot Stage,
    byte DungeonLevel,
    DungeonCompletionReason CompletionReason,
    uint RunStartedAtTick,
    uint RunEndsAtTick,
    uint BossEntityId);

public readonly record struct DungeonEditorStateStamp(uint Revision, byte Level, byte CheckpointCount, DungeonBlueprintStatus Status);

/// <summary>Server form of <see cref="CombatEventMessage"/> with the player credited for the hit.</summary>
public readonly record struct CombatEvent(
    uint EventId,
    uint ServerTick,
    uint SourceEntityId,
    uint TargetEntityId,
    ushort AbilityId,
    DamageKind DamageKind,
    NetVector2 TargetPosition,
    ushort Amount,
    bool TargetDied,
    CombatEventFlags Flags,
    long CreditedPlayerId = 0,
    MagicDamageCategory Category = default);

/// <summary>
/// Entity ids that entered or left the interest set, plus the ids that are currently relevant.
/// </summary>
public sealed record InterestUpdate(IReadOnlyList<uint> Entered, IReadOnlyList<uint> Left, IReadOnlyList<uint> Relevant);

public readonly record struct SeparationBody(
    uint EntityId,
    NetVector2 Position,
    NetVector2 DesiredVelocity,
    float Radius,
    float MaxSpeed,
    bool Immovable,
    float ComfortGapScale);

/// <summary>
/// A fixed circle with no velocity or speed, unlike SeparationBody.
/// </summary>
public readonly record struct SeparationObstacle(uint EntityId, NetVector2 Position, float Radius);
