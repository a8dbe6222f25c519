using System;

namespace TorlaRia.Shared.Protocol;

public enum DungeonPhase : byte
{
    Waiting = 0,
    Active = 1,
    Completed = 2,
    Failed = 3,

    /// <summary>Persistent neutral room between Runs.</summary>
    Town = 4,
}

public enum DungeonCompletionReason : byte
{
    None = 0,
    CreaturesCleared = 1,
    SurvivalTimerElapsed = 2,
    FinalBossKilled = 3,
    PartyDefeated = 4,
    Abandoned = 5,
}

public enum DungeonKind : byte
{
    /// <summary>Ascending, server-owned 80 → 90 route.</summary>
    Evolving = 0,

    /// <summary>Solo Target Dungeon with one permanent 90/90 forge preset.</summary>
    Target = 1,

    /// <summary>
    /// Player-versus-player match. It reuses the authoritative run envelope
    /// for instances, heartbeats, and activity legality, but is not a
    /// dungeon attempt and is never stored as dungeon progression.
    /// </summary>
    Pvp = 2,
}

public enum PartyPhase : byte
{
    Lobby = 0,
    Town = 1,
    Preparing = 2,
    Countdown = 3,
    Active = 4,
    Completed = 5,
    Failed = 6,
}

public enum PvpPhase : byte
{
    Closed = 0,
    Lobby = 1,
    Preparing = 2,
    Countdown = 3,
    Active = 4,
    Result = 5,
}

public enum PvpTeam : byte
{
    None = 0,
    Red = 1,
    Blue = 2,
}

public enum DungeonBlueprintStatus : byte
{
    Draft = 0,
    Locked = 1,
    CompletedCheckpoint = 2,
}

public enum DungeonAttemptKind : byte
{
    PreparationTest = 0,
    Progression = 1,
    CheckpointReplay = 2,

    /// <summary>Stateless cycling rehearsal of the immutable visual Target preview.</summary>
    Target = 3,

    /// <summary>PvP does not alter dungeon preparation, replay, or creature tables.</summary>
    Pvp = 4,
}

[Flags]
public enum PartyMemberFlags : byte
{
    None = 0,
    Connected = 1 << 0,
    Ready = 1 << 1,
    Loaded = 1 << 2,

    /// <summary>Kept for protocol ordinals; Downed is the live run state.</summary>
    Dead = 1 << 4,

    Leader = 1 << 5,

    /// <summary>Visible fatal state waiting for revival or spare-life respawn.</summary>
    Downed = 1 << 3,
}

public enum DungeonStageSlot : byte
{
    Base = 0,
    StageOne = 1,
    StageTwo = 2,
    StageThree = 3,

    /// <summary>A singular boss encounter with regular-creature numeric standards.</summary>
    Inferno = 4,
}

public enum DungeonCreatureKind : byte
{
    None = 0,
    FastHunter = 1,
    HeavyBrute = 2,
    RangedSpitter = 3,
    ArcaneMage = 4,
    SupportShaman = 5,
}

public enum DungeonEditorProperty : byte
{
    None = 0,
    CreatureCount = 1,
    SpeedPercent = 2,
    MaxHealthPercent = 3,
    DamagePercent = 4,
    BehaviorLevel = 5,
    StageModifiers = 6,
    HazardFrequencyPercent = 7,
    HazardDamagePercent = 8,
    AttackFrequencyPercent = 9,
    ElitePercent = 10,
    SpecialSkillPercent = 11,
    HealDropReductionPercent = 12,
}

[Flags]
public enum DungeonStageModifier : ushort
{
    None = 0,
    Haste = 1 << 0,
    Fortify = 1 << 1,
    Frenzy = 1 << 2,
    AggressiveAttacks = 1 << 3,
    FastCreatureDash = 1 << 4,
    HeavyShockwave = 1 << 5,
    RangedVolley = 1 << 6,
    EmpoweredSlowShot = 1 << 7,
}

public enum DungeonEditorCommandKind : byte
{
    SetValue = 1,
    SubmitDraft = 2,
    StartTest = 3,
    StartProgression = 4,
    StartCheckpointReplay = 5,
    ResetProgression = 6,
    RestorePreviousSettings = 7,
}

public enum DungeonEditorResultCode : byte
{
    Accepted = 0,
    StaleRevision = 1,
    InvalidCommand = 2,
    InvalidStage = 3,
    InvalidSpawnGroup = 4,
    InvalidValue = 5,
    PointBudgetMismatch = 6,
    InheritedValueReduction = 7,
    DraftLocked = 8,
    RunAlreadyActive = 9,
    NotInTown = 10,
    NotOwner = 11,
    CapacityExceeded = 12,
    PartyControlDenied = 13,
}

public record struct DungeonStateMessage(
    uint RunId,
    DungeonPhase Phase,
    ushort Remaining,
    ushort Alive,
    ushort Dormant,
    uint ResultEndsAtTick,
    DungeonKind DungeonKind,
    DungeonAttemptKind AttemptKind,
    DungeonStageSlot Stage,
    byte DungeonLevel,
    DungeonCompletionReason CompletionReason,
    uint StartedAtTick,
    uint EndsAtTick,
    uint BossEntityId);
