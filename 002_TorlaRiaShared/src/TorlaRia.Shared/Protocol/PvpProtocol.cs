/*
 * PvP lobby and match messages: team commands with sequenced results, and per-player state with
 * team, readiness, connection and kill and death counts. Lobby and match snapshots are numbered by
 * Revision, and the match snapshot adds phase end ticks, team scores and the winner.
 */
namespace TorlaRia.Shared.Protocol;

public record struct PvpCommandMessage(uint Sequence, PvpCommandKind Kind, PvpTeam Team, bool Ready);

public record struct PvpCommandResultMessage(uint Sequence, PvpCommandKind Kind, PvpCommandResultCode Result);

public record struct PvpMemberState(
    long PlayerId,
    ulong PlayerSessionId,
    string DisplayName,
    PvpTeam Team,
    bool Ready,
    bool Connected,
    ushort Kills,
    ushort Deaths);

public sealed record PvpLobbyStateMessage(uint Revision, PvpPhase Phase, long LeaderPlayerId, IReadOnlyList<PvpMemberState> Members);

public sealed record PvpMatchStateMessage(
    uint Revision,
    uint RunId,
    PvpPhase Phase,
    uint StartAtServerTick,
    uint EndsAtServerTick,
    uint ResultEndsAtServerTick,
    ushort RedScore,
    ushort BlueScore,
    PvpTeam Winner,
    IReadOnlyList<PvpMemberState> Members);
