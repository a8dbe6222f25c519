namespace TorlaRia.Server.Core;

/// <summary>Run phase of a room; same values as the shared <c>DungeonPhase</c>, so the host converts by a cast.</summary>
public enum DungeonRunPhase : byte
{
    Waiting = 0,
    Active = 1,
    Completed = 2,
    Failed = 3,
    Town = 4,
}

/// <summary>Sent as <c>EntityBaseline.Archetype</c>; the value is also the creature's visual id.</summary>
public enum CreatureArchetype : byte
{
    /// <summary>
    /// No member has value 0, so a default archetype matches no creature.
    /// </summary>
    SwiftHunter = 1,
    Brute = 2,
    Spitter = 3,
    ArcaneMage = 4,
    SupportShaman = 5,
    TargetBoss = 6,
    CrescentHunter = 7,
    NightBulwark = 8,
    VeilSpitter = 9,
    EclipseWeaver = 10,
    TwilightCantor = 11,
    ThresholdWarden = 12,
    HollowSunSovereign = 13,
}

public enum CreatureRank : byte
{
    Normal = 0,
    Elite = 1,
    Boss = 2,
}

/// <summary>Sent as <c>EntitySnapshot.Action</c>.</summary>
public enum CreatureAiState : byte
{
    /// <summary>
    /// These values go on the wire, so existing numbers must not change.
    /// </summary>
    Idle = 0,
    Acquire = 1,
    Chase = 2,
    Windup = 3,
    Attack = 4,
    Recovery = 5,
    Dead = 6,
    Hibernating = 7,
    GrappleWindup = 8,
    SpecialWindup = 9,
}

public enum SpawnSlotState : byte
{
    Dormant = 0,
    Alive = 1,
    Dead = 2,
    Locked = 3,
}
