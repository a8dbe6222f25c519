/*
 * Tracks one party's members and walks it through the town-to-run hand-shake. Members stay in join
 * order and the first is the leader; in town, ready flags choose between Hub and Ready.
 * BeginPreparing freezes the connected members and sets a load deadline, MarkLoaded collects loads
 * until every frozen member is in and schedules the start, and Tick either cancels at the deadline
 * or moves to InRun at the start tick. Complete and ReturnTown end the run; tick comparisons
 * tolerate uint wrap-around.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public enum PartySessionPhase : byte
{
    /// <summary>In town; not every connected member is ready.</summary>
    Hub = 0,
    /// <summary>In town; every connected member is ready.</summary>
    Ready = 1,
    /// <summary>Roster frozen; waiting until every member has loaded the run.</summary>
    Preparing = 2,
    /// <summary>Everyone loaded; the run starts at <see cref="PartySession.StartAtTick"/>.</summary>
    Starting = 3,
    /// <summary>The load deadline passed; back to <see cref="Hub"/> on the next tick.</summary>
    LoadFailed = 4,
    /// <summary>
    /// InRun is left through Complete, AbortStartedRun or ReturnTown; Completed and Failed are left
    /// only through ReturnTown.
    /// </summary>
    InRun = 5,
    Completed = 6,
    Failed = 7,
}

public enum PartyTickResult : byte
{
    /// <summary>
    /// None also covers the LoadFailed-to-town step and every tick without a transition.
    /// </summary>
    None = 0,
    Cancelled = 1,
    Started = 2,
}

/// <summary>
/// One room's party: members in join order, ready flags, and the run hand-shake
/// (prepare with a frozen roster, wait for every load, start together or cancel on timeout).
/// </summary>
public sealed class PartySession
{
    /// <summary>
    /// Added to the tick at BeginPreparing; if not every frozen member has loaded by then, Tick
    /// cancels the run.
    /// </summary>
    public const uint LoadTimeoutTicks = 600u;
    /// <summary>
    /// The party countdown reuses the PvP match countdown length, so changing one changes both.
    /// </summary>
    public const uint StartDelayTicks = PvpMatchSession.CountdownTicks;

    /// <summary>
    /// Join order matters: index 0 is the leader, so removing the leader hands the role to the next
    /// joiner.
    /// </summary>
    private readonly List<Member> _members = new(ProtocolConstants.MaxPartyMembers);
    /// <summary>
    /// Filled only by BeginPreparing and emptied by ClearRun; later disconnects or removals do not
    /// shrink it, so a frozen member still has to load or the deadline cancels.
    /// </summary>
    private readonly List<ulong> _frozenRoster = new(ProtocolConstants.MaxPartyMembers);
    /// <summary>
    /// Frozen members whose load for the current run id was accepted; as a set, a repeated report
    /// counts once.
    /// </summary>
    private readonly HashSet<ulong> _loaded = new();
    /// <summary>
    /// Zero while no run is prepared; BeginPreparing rejects run id 0, which keeps zero free for
    /// that meaning.
    /// </summary>
    private uint _runId;

    public PartySession(ulong partyId, string roomCode)
    {
        PartyId = partyId;
        RoomCode = roomCode;
    }

    public ulong PartyId { get; }
    public string RoomCode { get; }
    public PartySessionPhase Phase { get; private set; }
    public int MemberCount => _members.Count;
    /// <summary>
    /// 0 with an empty party; AddMember refuses session id 0.
    /// </summary>
    public ulong LeaderSessionId => _members.Count > 0 ? _members[0].SessionId : 0;

    /// <summary>Player-session ids frozen when the run was prepared.</summary>
    public IReadOnlyList<ulong> FrozenRoster => _frozenRoster;
    public int FrozenPartySize => _frozenRoster.Count;
    public uint LoadDeadlineTick { get; private set; }
    public uint StartAtTick { get; private set; }

    /// <summary>
    /// Hub, Ready and LoadFailed all report as Town.
    /// </summary>
    public PartyPhase ProtocolPhase => Phase switch
    {
        PartySessionPhase.Preparing => PartyPhase.Preparing,
        PartySessionPhase.Starting => PartyPhase.Countdown,
        PartySessionPhase.InRun => PartyPhase.Active,
        PartySessionPhase.Completed => PartyPhase.Completed,
        PartySessionPhase.Failed => PartyPhase.Failed,
        _ => PartyPhase.Town,
    };

    public bool AddMember(ulong sessionId)
    {
        // Rejects id 0, a duplicate and a full party; a new member starts connected and not ready,
        // which drops a Ready party back to Hub.
        if (sessionId == 0 || Find(sessionId) is not null || _members.Count >= ProtocolConstants.MaxPartyMembers) return false;
        _members.Add(new Member(sessionId));
        UpdateReadyPhase();
        return true;
    }

    public void RemoveMember(ulong sessionId)
    {
        // An unknown id changes nothing; removing the only unready member can lift the party to
        // Ready.
        _members.RemoveAll(member => member.SessionId == sessionId);
        UpdateReadyPhase();
    }

    public void SetConnected(ulong sessionId, bool connected)
    {
        if (Find(sessionId) is not { } member) return;
        member.Connected = connected;
        // Disconnecting clears the ready flag, so a returning member must ready again; outside
        // town phases the phase is left alone and the frozen roster keeps the member.
        if (!connected) member.Ready = false;
        UpdateReadyPhase();
    }

    public bool IsConnected(ulong sessionId) => Find(sessionId)?.Connected == true;
    public bool IsReady(ulong sessionId) => Find(sessionId)?.Ready == true;
    public bool IsLoaded(ulong sessionId) => _loaded.Contains(sessionId);

    public bool SetReady(ulong sessionId, bool ready)
    {
        // Only connected members may toggle, and only in town; LoadFailed also refuses until the
        // next Tick moves the party on.
        if (Phase is not (PartySessionPhase.Hub or PartySessionPhase.Ready)
            || Find(sessionId) is not { Connected: true } member) return false;
        member.Ready = ready;
        UpdateReadyPhase();
        return true;
    }

    /// <summary>A change to the run's configuration withdraws every ready flag.</summary>
    public void NotifyConfigurationChanged()
    {
        // Outside town a configuration change has no effect on the run being prepared or played.
        if (Phase is not (PartySessionPhase.Hub or PartySessionPhase.Ready)) return;
        foreach (var member in _members) member.Ready = false;
        UpdateReadyPhase();
    }

    public PartyCommandResultCode BeginPreparing(ulong leaderSessionId, uint runId, uint nowTick)
    {
        // The check order sets the reply: a non-leader gets NotLeader even during a locked phase.
        if (leaderSessionId != LeaderSessionId) return PartyCommandResultCode.NotLeader;
        if (Phase is not (PartySessionPhase.Hub or PartySessionPhase.Ready)) return PartyCommandResultCode.PhaseLocked;
        if (runId == 0) return PartyCommandResultCode.InvalidRun;
        _frozenRoster.Clear();
        // Only connected members are frozen; ready flags are not checked, so the leader may start
        // from Hub.
        _frozenRoster.AddRange(_members.Where(member => member.Connected).Select(member => member.SessionId));
        _loaded.Clear();
        _runId = runId;
        // Example: nowTick 1000 gives deadline 1600; a wrapped sum still works with Reached.
        LoadDeadlineTick = nowTick + LoadTimeoutTicks;
        StartAtTick = 0;
        Phase = PartySessionPhase.Preparing;
        return PartyCommandResultCode.Accepted;
    }

    /// <summary>Records that a frozen member loaded the prepared run; the last one starts the countdown.</summary>
    public bool MarkLoaded(ulong sessionId, uint runId, uint nowTick)
    {
        // Rejects wrong phase, a stale run id, a non-frozen member and a repeated report; the Add
        // comes last so only loads that pass every other check are recorded.
        if (Phase != PartySessionPhase.Preparing || runId != _runId || !_frozenRoster.Contains(sessionId)
            || !_loaded.Add(sessionId)) return false;
        // Example: roster {A,B}; A loads and the party stays Preparing; B loads at tick 2000 and
        // StartAtTick becomes 2000 + StartDelayTicks. An empty roster never reaches here, so only
        // the deadline ends that Preparing.
        if (_frozenRoster.All(_loaded.Contains))
        {
            StartAtTick = nowTick + StartDelayTicks;
            Phase = PartySessionPhase.Starting;
        }
        return true;
    }

    public PartyTickResult Tick(uint nowTick)
    {
        switch (Phase)
        {
            // Cancelling takes two ticks: this one reports Cancelled and parks the party in
            // LoadFailed, the next recomputes the town phase.
            case PartySessionPhase.Preparing when Reached(nowTick, LoadDeadlineTick):
                Phase = PartySessionPhase.LoadFailed;
                ClearRun();
                foreach (var member in _members) member.Ready = false;
                return PartyTickResult.Cancelled;
            case PartySessionPhase.LoadFailed:
                // Ready flags were cleared on cancel and SetReady refuses LoadFailed, so this
                // yields Hub.
                UpdateReadyPhase();
                return PartyTickResult.None;
            // The countdown ends only through Tick; the caller begins the run on the Started
            // result.
            case PartySessionPhase.Starting when Reached(nowTick, StartAtTick):
                Phase = PartySessionPhase.InRun;
                return PartyTickResult.Started;
            default:
                return PartyTickResult.None;
        }
    }

    /// <summary>The host could not start the prepared run: back to town without ready flags.</summary>
    public void AbortStartedRun()
    {
        // Hub, Ready, LoadFailed, Completed and Failed are left untouched.
        if (Phase is not (PartySessionPhase.Preparing or PartySessionPhase.Starting or PartySessionPhase.InRun)) return;
        ReturnTown();
    }

    public void Complete(bool victory)
    {
        if (Phase != PartySessionPhase.InRun) return;
        // Only an InRun party records an outcome; later calls are ignored.
        Phase = victory ? PartySessionPhase.Completed : PartySessionPhase.Failed;
    }

    public void ReturnTown()
    {
        // Runs from any phase, including Completed or Failed; clearing ready flags makes everyone
        // ready again.
        ClearRun();
        foreach (var member in _members) member.Ready = false;
        Phase = PartySessionPhase.Hub;
        UpdateReadyPhase();
    }

    private void ClearRun()
    {
        _frozenRoster.Clear();
        _loaded.Clear();
        // Chained assignment zeroes run id, deadline and start tick together.
        _runId = LoadDeadlineTick = StartAtTick = 0;
    }

    private void UpdateReadyPhase()
    {
        // LoadFailed is included so any member change after a cancelled load also returns the
        // party to town.
        if (Phase is not (PartySessionPhase.Hub or PartySessionPhase.Ready or PartySessionPhase.LoadFailed)) return;
        var connected = _members.Where(member => member.Connected).ToArray();
        // Disconnected members are ignored: two connected ready members plus one disconnected
        // member give Ready; with no connected member the party stays in Hub.
        Phase = connected.Length > 0 && connected.All(member => member.Ready) ? PartySessionPhase.Ready : PartySessionPhase.Hub;
    }

    private Member? Find(ulong sessionId) => _members.Find(member => member.SessionId == sessionId);

    /// <summary>
    /// Signed difference handles wrap-around: now 5 against target 4294967290 gives 11, so the
    /// target counts as reached; correct while the ticks are less than 2^31 apart.
    /// </summary>
    private static bool Reached(uint now, uint target) => unchecked((int)(now - target) >= 0);

    private sealed class Member
    {
        public Member(ulong sessionId) => SessionId = sessionId;

        public ulong SessionId { get; }
        public bool Connected { get; set; } = true;
        public bool Ready { get; set; }
    }
}
