/*
 * Party lobby and run-start messages. PartyStateMessage snapshots the roster under a Revision
 * number. Commands and their results share a Sequence. The run-preparation messages carry a
 * deadline tick and a frozen roster, a client-loaded notice, a start tick or a cancellation
 * reason, and each is keyed by PartyId and RunId.
 */
namespace TorlaRia.Shared.Protocol;

public record struct PartyReadyMessage(bool Ready);

public record struct PartyMemberState(
    long PeerId,
    string DisplayName,
    bool Ready,
    bool Leader,
    ulong PlayerSessionId,
    uint PlayerEntityId,
    PartyMemberFlags Flags,
    bool HasDallevexSlayerTitle);

public sealed record PartyStateMessage(
    uint Revision,
    long LeaderPeerId,
    IReadOnlyList<PartyMemberState> Members,
    ulong PartyId,
    PartyPhase Phase,
    string RoomCode)
{
    /// <summary>
    /// An empty party is never all ready; the Count check is needed because All returns true on an
    /// empty list.
    /// </summary>
    public bool AllReady => Members.Count > 0 && Members.All(member => member.Ready);
}

public record struct PartyCommandMessage(uint Sequence, PartyCommandKind Kind, string RoomCode, bool Ready, uint RunId);

public record struct PartyCommandResultMessage(uint Sequence, PartyCommandKind Kind, PartyCommandResultCode Result, ulong PartyId, uint RunId);

public record struct PartyPingMessage(uint Sequence, ulong PartyId, uint RunId, NetVector2 Position);

public sealed record RunPrepareMessage(ulong PartyId, uint RunId, uint DeadlineServerTick, string ConfigurationHash, IReadOnlyList<long> FrozenRoster);

public record struct ClientRunLoadedMessage(ulong PartyId, uint RunId);

public record struct RunStartMessage(ulong PartyId, uint RunId, uint StartAtServerTick);

public record struct RunPrepareCancelledMessage(ulong PartyId, uint RunId, PartyCommandResultCode Reason);

public record struct ResumeResultMessage(bool Accepted, ulong PlayerSessionId, uint PlayerEntityId, ulong PartyId, uint RunId, string RotatedToken);
