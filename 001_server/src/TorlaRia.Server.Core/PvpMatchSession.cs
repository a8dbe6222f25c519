/*
 * Tracks one PvP match for up to four sessions through its phases. Open moves Closed to Lobby,
 * where team choice and readiness gate BeginPreparing, and BeginCountdown schedules the start and
 * end ticks. Tick then moves Countdown to Active, ends Active by timeout or forfeit into Result,
 * and reports when the result window has passed. CancelToLobby and Close reset the schedule. State
 * changes go through Touch, which bumps Revision, and roster, team or equipment changes clear
 * every ready flag so players must confirm again.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public sealed partial class PvpMatchSession
{
    public const uint CountdownTicks = 180u;
    public const uint MatchDurationTicks = 14400u;
    public const uint ResultDurationTicks = 480u;
    public const uint ForfeitGraceTicks = 600u;

    /// <summary>
    /// Keyed by session id; the capacity matches the four-member roster limit.
    /// </summary>
    private readonly Dictionary<ulong, Member> _members = new(4);
    private uint _redEmptySinceTick;
    private uint _blueEmptySinceTick;
    private bool _redEmptyTracked;
    private bool _blueEmptyTracked;

    public PvpPhase Phase { get; private set; }
    public uint Revision { get; private set; }
    public uint RunId { get; private set; }
    public uint StartAtTick { get; private set; }
    public uint EndsAtTick { get; private set; }
    public uint ResultEndsAtTick { get; private set; }
    public ushort RedScore { get; private set; }
    public ushort BlueScore { get; private set; }
    public PvpTeam Winner { get; private set; }
    public int MemberCount => _members.Count;

    public bool Open(IEnumerable<ulong> connectedRoster)
    {
        if (Phase != PvpPhase.Closed) return false;
        // Zero ids are dropped and duplicates collapsed before counting, so a roster of {5, 5, 0,
        // 7} yields two members.
        var roster = connectedRoster
            .Where(id => id != 0)
            .Distinct()
            .ToArray();
        // Odd sizes pass here, but CanPrepare later demands two or four members.
        if (roster.Length is < 1 or > 4) return false;
        _members.Clear();
        foreach (var memberId in roster)
        {
            _members.Add(memberId, new Member());
        }

        Phase = PvpPhase.Lobby;
        // Freshly added members start unready, so there are no ready flags to clear.
        Touch(resetReady: false);
        return true;
    }

    public void SynchronizeRoster(IEnumerable<ulong> connectedRoster)
    {
        if (Phase != PvpPhase.Lobby) return;
        var roster = connectedRoster.Where(id => id != 0).Distinct().ToHashSet();
        bool changed = false;
        // Keys are copied with ToArray first, because removing entries while enumerating the
        // dictionary would throw.
        foreach (var missing in _members.Keys.Where(id => !roster.Contains(id)).ToArray())
        {
            _members.Remove(missing);
            changed = true;
        }

        foreach (var memberId in roster.Where(id => !_members.ContainsKey(id)))
        {
            // Newcomers past four are left out, and which ones depends on the hash set's
            // enumeration order.
            if (_members.Count >= 4) break;
            _members.Add(memberId, new Member());
            changed = true;
        }
        if (changed) Touch(resetReady: true);
    }

    public PvpCommandResultCode SelectTeam(ulong sessionId, PvpTeam team)
    {
        if (Phase != PvpPhase.Lobby) return PvpCommandResultCode.PhaseLocked;
        if ((team is not (PvpTeam.Red or PvpTeam.Blue)) || !_members.TryGetValue(sessionId, out var member))
        {
            return PvpCommandResultCode.InvalidTeam;
        }

        // Reselecting the current team returns early, so nobody's ready flag is cleared.
        if (member.Team == team) return PvpCommandResultCode.Accepted;
        // Each team may hold half the roster. With one or three members, no team can be joined,
        // and with four, a third Red request gets TeamFull.
        var teamSize = _members.Count switch
        {
            2 => 1,
            4 => 2,
            _ => 0,
        };
        if (teamSize == 0) return PvpCommandResultCode.InvalidRoster;
        var sameTeamCount = _members.Values.Count(value => value.Team == team);
        if (sameTeamCount >= teamSize) return PvpCommandResultCode.TeamFull;

        member.Team = team;
        Touch(resetReady: true);
        return PvpCommandResultCode.Accepted;
    }

    public PvpCommandResultCode SetReady(ulong sessionId, bool ready)
    {
        if (Phase != PvpPhase.Lobby) return PvpCommandResultCode.PhaseLocked;
        // A member must pick a team before readying.
        if (!_members.TryGetValue(sessionId, out var member) || member.Team == PvpTeam.None)
        {
            return PvpCommandResultCode.TeamRequired;
        }

        // A repeated value is accepted without bumping Revision.
        if (member.Ready == ready) return PvpCommandResultCode.Accepted;
        member.Ready = ready;
        Touch(resetReady: false);
        return PvpCommandResultCode.Accepted;
    }

    public void NotifyEquipmentChanged()
    {
        if (Phase == PvpPhase.Lobby) Touch(resetReady: true);
    }

    /// <summary>
    /// Needs exactly half Red and half Blue, with every member ready and connected.
    /// </summary>
    public bool CanPrepare =>
        Phase == PvpPhase.Lobby &&
        _members.Count is 2 or 4 &&
        _members.Values.All(member => member.Team is PvpTeam.Red or PvpTeam.Blue && member.Ready && member.Connected) &&
        _members.Values.Count(member => member.Team == PvpTeam.Red) == _members.Count / 2 &&
        _members.Values.Count(member => member.Team == PvpTeam.Blue) == _members.Count / 2;

    public bool BeginPreparing(uint runId)
    {
        // Zero is refused because it is the value CancelToLobby and Close store as "no run".
        if (!CanPrepare || runId == 0) return false;
        RunId = runId;
        Phase = PvpPhase.Preparing;
        Touch(resetReady: false);
        return true;
    }

    public bool BeginCountdown(uint nowTick)
    {
        if (Phase != PvpPhase.Preparing) return false;
        // For example, nowTick 1000 gives StartAtTick 1180 and EndsAtTick 15580; wrapped sums are
        // handled by Reached.
        StartAtTick = nowTick + CountdownTicks;
        EndsAtTick = StartAtTick + MatchDurationTicks;
        Phase = PvpPhase.Countdown;
        Touch(resetReady: false);
        return true;
    }

    public PvpTickResult Tick(uint nowTick)
    {
        // At most one transition happens per call.
        if (Phase == PvpPhase.Countdown && Reached(nowTick, StartAtTick))
        {
            Phase = PvpPhase.Active;
            Touch(resetReady: false);
            return PvpTickResult.Started;
        }

        if (Phase == PvpPhase.Active)
        {
            // Red is checked first, and short-circuiting skips Blue's check on a tick where Red's
            // returns true.
            if (TrackForfeit(nowTick, PvpTeam.Red) || TrackForfeit(nowTick, PvpTeam.Blue))
            {
                Complete(nowTick, ResolveForfeitWinner());
                return PvpTickResult.Completed;
            }

            if (Reached(nowTick, EndsAtTick))
            {
                // Equal scores end in a draw, reported as PvpTeam.None.
                var winner = RedScore == BlueScore
                    ? PvpTeam.None
                    : RedScore > BlueScore ? PvpTeam.Red : PvpTeam.Blue;
                Complete(nowTick, winner);
                return PvpTickResult.Completed;
            }
        }

        // Result does not end itself, so ReturnTown repeats on every later tick until the caller
        // changes the phase.
        return Phase == PvpPhase.Result && Reached(nowTick, ResultEndsAtTick)
            ? PvpTickResult.ReturnTown
            : PvpTickResult.None;
    }

    public bool RecordKill(ulong killerSessionId, ulong victimSessionId)
    {
        // The killer must have a team, and the victim must be on a different team value than the
        // killer.
        if (Phase != PvpPhase.Active ||
            killerSessionId == victimSessionId ||
            !_members.TryGetValue(killerSessionId, out var killer) ||
            !_members.TryGetValue(victimSessionId, out var victim) ||
            killer.Team is PvpTeam.None ||
            killer.Team == victim.Team)
        {
            return false;
        }

        killer.Kills++;
        victim.Deaths++;
        if (killer.Team == PvpTeam.Red) RedScore++;
        else BlueScore++;
        Touch(resetReady: false);
        return true;
    }

    public bool SetConnected(ulong sessionId, bool connected)
    {
        // An unchanged status returns false without bumping Revision.
        if (!_members.TryGetValue(sessionId, out var member) || member.Connected == connected)
        {
            return false;
        }

        member.Connected = connected;
        // In Lobby, a connection change clears only this member's ready flag.
        if (Phase == PvpPhase.Lobby) member.Ready = false;
        Touch(resetReady: false);
        return true;
    }

    public PvpTeam TeamOf(ulong sessionId) => _members.TryGetValue(sessionId, out var member) ? member.Team : PvpTeam.None;
    public ushort KillsOf(ulong sessionId) => _members.TryGetValue(sessionId, out var member) ? member.Kills : (ushort)0;
    public ushort DeathsOf(ulong sessionId) => _members.TryGetValue(sessionId, out var member) ? member.Deaths : (ushort)0;

    /// <summary>
    /// The identity callback runs once per member, and results are sorted by session id for a
    /// stable order.
    /// </summary>
    public IReadOnlyList<PvpMemberState> Snapshot(Func<ulong, (long CharacterId, string Name)> identity)
    {
        return _members
            .Select(pair =>
            {
                var id = identity(pair.Key);
                var member = pair.Value;
                return new PvpMemberState(id.CharacterId, pair.Key, id.Name, member.Team, member.Ready, member.Connected, member.Kills, member.Deaths);
            })
            .OrderBy(value => value.PlayerSessionId)
            .ToArray();
    }

    public void CancelToLobby()
    {
        if (Phase is not (PvpPhase.Preparing or PvpPhase.Countdown)) return;
        Phase = PvpPhase.Lobby;
        // Only the run id and schedule are cleared, and all ready flags reset through Touch.
        ResultEndsAtTick = EndsAtTick = StartAtTick = RunId = 0;
        Touch(resetReady: true);
    }

    public void Close()
    {
        // Works from any phase and also clears scores and the winner.
        _members.Clear();
        Phase = PvpPhase.Closed;
        StartAtTick = EndsAtTick = ResultEndsAtTick = RunId = 0;
        RedScore = BlueScore = 0;
        Winner = PvpTeam.None;
        Touch(resetReady: false);
    }

    private void Complete(uint nowTick, PvpTeam winner)
    {
        Winner = winner;
        ResultEndsAtTick = nowTick + ResultDurationTicks;
        Phase = PvpPhase.Result;
        Touch(resetReady: false);
    }

    private PvpTeam ResolveForfeitWinner()
    {
        var red = _members.Values.Any(member => member.Team == PvpTeam.Red && member.Connected);
        var blue = _members.Values.Any(member => member.Team == PvpTeam.Blue && member.Connected);
        // The team that still has a connected member wins; if both or neither do, the result is a
        // draw.
        return red == blue ? PvpTeam.None : red ? PvpTeam.Red : PvpTeam.Blue;
    }

    private void Touch(bool resetReady)
    {
        if (resetReady)
        {
            foreach (var member in _members.Values) member.Ready = false;
        }
        Revision++;
    }

    /// <summary>
    /// Wrap-aware comparison: the difference is read as signed, so a target counts as reached up to
    /// 2^31 ticks later. For example, now 5 after wrapping and target 0xFFFFFFF0 give a difference
    /// of 21, which counts as reached.
    /// </summary>
    private static bool Reached(uint now, uint target) => unchecked((int)(now - target) >= 0);

    private sealed class Member
    {
        public PvpTeam Team { get; set; }
        public bool Ready { get; set; }
        /// <summary>
        /// Starts true because members come from the connected roster.
        /// </summary>
        public bool Connected { get; set; } = true;
        public ushort Kills { get; set; }
        public ushort Deaths { get; set; }
    }
}
