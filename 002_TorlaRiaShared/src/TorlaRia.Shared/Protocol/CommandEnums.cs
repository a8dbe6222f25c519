/*
 * Byte-backed codes for party and PvP commands, the result codes returned for them, and travel
 * destinations; each result enum reserves 0 for Accepted, so any nonzero result is a rejection
 * reason.
 */
namespace TorlaRia.Shared.Protocol;

public enum PartyCommandKind : byte
{
    JoinByCode = 1,
    SetReady = 2,
    Leave = 3,
    StartRun = 4,
    AbandonRun = 5,
}

public enum PartyCommandResultCode : byte
{
    Accepted = 0,
    NotLeader = 1,
    InvalidCode = 2,
    PartyFull = 3,
    PhaseLocked = 4,
    NotReady = 5,
    StaleSequence = 6,
    LoadTimeout = 7,
    InvalidRun = 8,
}

/// <summary>
/// Destinations start at 1, so a zero byte matches no named member.
/// </summary>
public enum TravelDestination : byte
{
    Town = 1,
    Dungeon = 2,
    TargetDungeon = 3,
    Pvp = 4,

    /// <summary>Legacy portal ordinals retained for saved replays and older route fixtures.</summary>
    TownDungeonPortal = 5,
    TownTargetPortal = 6,
    TownPvpPortal = 7,
}

public enum PvpCommandKind : byte
{
    OpenLobby = 1,
    SelectTeam = 2,
    SetReady = 3,
    CloseLobby = 4,
}

public enum PvpCommandResultCode : byte
{
    Accepted = 0,
    NotLeader = 1,
    NotNearPortal = 2,
    PhaseLocked = 3,
    InvalidRoster = 4,
    InvalidTeam = 5,
    TeamFull = 6,
    TeamRequired = 7,
}
