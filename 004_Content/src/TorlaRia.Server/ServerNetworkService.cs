/*
 * Hosts the game server as a Godot node, taking messages through NetBridge events and peer
 * connects and disconnects from Godot's Multiplayer API, over an ENet server. Each frame it
 * flushes the leaderboard outboxes, prints metrics and health lines, and drops handshakes and
 * accepted peers that ran out of time. It also expires reconnect reservations, ticks every room
 * and destroys rooms whose party is empty. Per-room state goes through _contextRoom: the
 * forwarding properties below read defaults and ignore writes while it is null, so room work runs
 * through InRoom callbacks. Start must run before frames are processed; Stop hooks everything back
 * off and saves each room.
 */
using Godot;
using System.Text.Json;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Security.Cryptography;
using TorlaRia.Networking;
using TorlaRia.Shared.Protocol;
using TorlaRia.Server.Core;

namespace TorlaRia.Server;

public partial class ServerNetworkService : Node
{
    /// <summary>
    /// Pending peers whose start tick is 10000 ms (10 s) or more behind Time.GetTicksMsec are
    /// rejected in _Process.
    /// </summary>
    private const ulong HandshakeTimeoutMsec = 10000;
    /// <summary>
    /// 60000 ms, one minute, in the same millisecond tick units as Time.GetTicksMsec.
    /// </summary>
    private const ulong ReconnectGraceMsec = 60000;

    private readonly NetBridge _bridge;
    private readonly ServerSettings _settings;
    /// <summary>
    /// Only created when AuthMode is Jwt; null in every other mode.
    /// </summary>
    private readonly TalnodorJwtValidator? _jwtValidator;
    private readonly LeaderboardService _leaderboard;
    /// <summary>
    /// Only created when AuthMode is Local.
    /// </summary>
    private readonly LocalLeaderboardService? _localLeaderboard;
    private readonly DungeonProgressStore _progressStore = new();
    private readonly TargetRunJournalStore _targetRunJournalStore = new();
    private readonly PlayerStatsStore _statsStore = new();
    private readonly Dictionary<string, PlayerStatsSnapshot> _statsCache = new(StringComparer.Ordinal);
    private readonly HashSet<string> _dirtyStats = new(StringComparer.Ordinal);
    /// <summary>
    /// Room that every forwarding property below reads and writes; while null, those getters return
    /// defaults and their setters do nothing.
    /// </summary>
    private RoomRuntime? _contextRoom;
    private EvolvingRuneRewardJournalStore? _evolvingRuneJournalStore;
    private readonly HashSet<string> _readOnlyProgressIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, EvolvingProgressSnapshot> _progressCache = new(StringComparer.Ordinal);
    private readonly Dictionary<(string OwnerId, Guid AwardId), EvolvingRuneRewardJournal> _pendingEvolvingAwards = new();
    private readonly Dictionary<(long PeerId, Guid AwardId), string> _evolvingRewardOwners = new();
    private readonly Dictionary<string, ushort> _evolvingPendingCountByOwner = new(StringComparer.Ordinal);
    private readonly HashSet<string> _invalidRewardProfiles = new(StringComparer.Ordinal);
    private readonly Dictionary<Guid, TargetRunJournal> _pendingTargetCompletions = new();
    private ENetMultiplayerPeer? _peer;
    /// <summary>
    /// Traffic and serialization counters for the current metrics window; they are zeroed after
    /// each SERVER_METRICS line, so every line covers about one second.
    /// </summary>
    private long _txWindowBytes;
    private long _rxWindowBytes;
    private long _txWindowPackets;
    private long _rxWindowPackets;
    private double _serializationWindowMsec;
    private double _metricsElapsed;
    private double _healthElapsed;
    private double _targetRewardRetryElapsed;
    /// <summary>
    /// Totals printed in the last report, kept so each report logs only the change since then.
    /// </summary>
    private ulong _reportedSnapshotDrops;
    private ulong _reportedPriorityOverruns;
    /// <summary>
    /// Peer id mapped to the tick in milliseconds that its handshake clock started from.
    /// </summary>
    private readonly Dictionary<long, ulong> _pendingPeers = new();
    private readonly Dictionary<long, PeerInputState> _acceptedPeers = new();
    private readonly Dictionary<string, ReconnectReservation> _reconnectReservations = new(StringComparer.Ordinal);
    /// <summary>
    /// Scratch lists are filled while enumerating and acted on afterwards, because removing from a
    /// dictionary while enumerating it throws InvalidOperationException.
    /// </summary>
    private readonly List<long> _peerIdScratch = new(12);
    private readonly List<RoomRuntime> _roomScratch = new();
    private readonly List<RoomRuntime> _emptyRoomScratch = new();
    private readonly List<string> _expiredReconnectTokenScratch = new(10);
    private readonly Dictionary<string, Queue<ulong>> _failedAuthByAddress = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Queue<ulong>> _failedRoomCodeByAddress = new(StringComparer.Ordinal);
    /// <summary>
    /// Nine slots, one per lane, matching the nine channels passed to CreateServer in Start.
    /// </summary>
    private readonly long[] _txLaneWindowBytes = new long[9];
    private readonly long[] _txLaneWindowPackets = new long[9];
    private readonly long[] _rxLaneWindowBytes = new long[9];
    private readonly long[] _rxLaneWindowPackets = new long[9];
    /// <summary>
    /// Last cumulative timing counters per room code, case-insensitive like _rooms, so each report
    /// adds only the increase since the previous one.
    /// </summary>
    private readonly Dictionary<string, TimingCounterSnapshot> _reportedWorldTiming =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, RoomRuntime> _rooms = new(StringComparer.OrdinalIgnoreCase);
    private long _nextLogicalPlayerId = 1;
    /// <summary>
    /// Unlike the nullable forwarders, _world and _pvp go through RequireRoom instead of falling
    /// back to a default.
    /// </summary>
    private ServerWorld _world => RequireRoom().World;
    /// <summary>
    /// Outside a room context this reads null and assignments are dropped, so null here does not
    /// prove the room has no party.
    /// </summary>
    private PartySession? _partySession
    {
        get => _contextRoom?.Party;
        set
        {
            if (_contextRoom != null) _contextRoom.Party = value;
        }
    }
    private PvpMatchSession _pvp => RequireRoom().Pvp;
    private long _partyLeaderPeerId
    {
        // Reads 0 when there is no room context.
        get => _contextRoom?.LeaderPlayerId ?? 0;
        set
        {
            if (_contextRoom != null) _contextRoom.LeaderPlayerId = value;
        }
    }
    private uint _partyRevision
    {
        get => _contextRoom?.PartyRevision ?? 0;
        set
        {
            if (_contextRoom != null) _contextRoom.PartyRevision = value;
        }
    }
    private DungeonEditorCommandMessage? _preparedEditorCommand
    {
        get => _contextRoom?.PreparedEditorCommand;
        set
        {
            if (_contextRoom != null) _contextRoom.PreparedEditorCommand = value;
        }
    }
    private TravelDestination? _preparedTravelDestination
    {
        get => _contextRoom?.PreparedTravelDestination;
        set
        {
            if (_contextRoom != null) _contextRoom.PreparedTravelDestination = value;
        }
    }
    private long _preparedEditorLeaderPeerId
    {
        get => _contextRoom?.PreparedEditorLeaderPlayerId ?? 0;
        set
        {
            if (_contextRoom != null) _contextRoom.PreparedEditorLeaderPlayerId = value;
        }
    }
    private uint _preparedRunId
    {
        get => _contextRoom?.PreparedRunId ?? 0;
        set
        {
            if (_contextRoom != null) _contextRoom.PreparedRunId = value;
        }
    }
    private uint _lastPartyDungeonRunId
    {
        get => _contextRoom?.LastPartyDungeonRunId ?? 0;
        set
        {
            if (_contextRoom != null) _contextRoom.LastPartyDungeonRunId = value;
        }
    }
    private DungeonPhase _lastPartyDungeonPhase
    {
        // Reads Active when there is no room context, not a real phase.
        get => _contextRoom?.LastPartyDungeonPhase ?? DungeonPhase.Active;
        set
        {
            if (_contextRoom != null) _contextRoom.LastPartyDungeonPhase = value;
        }
    }
    private uint _lastRunSummaryRunId
    {
        get => _contextRoom?.LastRunSummaryRunId ?? 0;
        set
        {
            if (_contextRoom != null) _contextRoom.LastRunSummaryRunId = value;
        }
    }
    private string _progressionOwnerId
    {
        // Reads the empty string when there is no room context.
        get => _contextRoom?.ProgressionOwnerId ?? string.Empty;
        set
        {
            if (_contextRoom != null) _contextRoom.ProgressionOwnerId = value;
        }
    }
    private PlayerInventorySnapshot? _ownerInventoryFromDisk
    {
        get => _contextRoom?.OwnerInventoryFromDisk;
        set
        {
            if (_contextRoom != null) _contextRoom.OwnerInventoryFromDisk = value;
        }
    }

    /// <summary>
    /// The outbox files go under localDataDirectory; when it is null, both leaderboard services get
    /// a null path.
    /// </summary>
    public ServerNetworkService(NetBridge bridge,
        ServerSettings settings,
        string? localDataDirectory = null)
    {
        _bridge = bridge;
        _settings = settings;
        _jwtValidator =
            settings.AuthMode == ServerAuthMode.Jwt
                ? new TalnodorJwtValidator(settings.JwtSecret)
                : null;
        _leaderboard = new LeaderboardService(
            settings.LeaderboardEndpoint,
            settings.LeaderboardSecret,
            localDataDirectory == null
                ? null
                : System.IO.Path.Combine(localDataDirectory, "leaderboard-outbox.json"));
        _localLeaderboard = settings.AuthMode == ServerAuthMode.Local
            ? new LocalLeaderboardService(
                settings.LocalLeaderboardEndpoint,
                localDataDirectory == null
                    ? null
                    : System.IO.Path.Combine(
                        localDataDirectory, "local-leaderboard-outbox.json"))
            : null;
    }

    /// <summary>
    /// Journals are recovered and handlers subscribed before the server socket opens, so no early
    /// connection or packet arrives unhandled. The multiplayer peer is installed only on Error.Ok,
    /// and any other error is returned to the caller.
    /// </summary>
    public Error Start()
    {
        RecoverTargetRunJournals();
        _bridge.ReliableReceived += OnReliableReceived;
        _bridge.InputReceived += OnInputReceived;
        _bridge.AbilityReceived += OnAbilityReceived;
        _bridge.AbilityFastReceived += OnAbilityFastReceived;
        _bridge.ProbeReceived += OnProbeReceived;
        Multiplayer.PeerConnected += OnPeerConnected;
        Multiplayer.PeerDisconnected += OnPeerDisconnected;
        _peer = new ENetMultiplayerPeer();
        // Client capacity is MaxPlayers plus AdmissionSlots, for example 8 + AdmissionSlots, with
        // nine channels to match the lane arrays.
        var error = _peer.CreateServer(
            _settings.Port,
            _settings.MaxPlayers + ProtocolConstants.AdmissionSlots,
            9);
        if (error == Error.Ok) Multiplayer.MultiplayerPeer = _peer;
        return error;
    }

    /// <summary>
    /// Runs a last reward retry and unhooks every handler before saving, so no new message changes
    /// state during the per-room commit and persist.
    /// </summary>
    public void Stop()
    {
        RetryDurableTargetRewards(null);
        _bridge.ReliableReceived -= OnReliableReceived;
        _bridge.InputReceived -= OnInputReceived;
        _bridge.AbilityReceived -= OnAbilityReceived;
        _bridge.AbilityFastReceived -= OnAbilityFastReceived;
        _bridge.ProbeReceived -= OnProbeReceived;
        Multiplayer.PeerConnected -= OnPeerConnected;
        Multiplayer.PeerDisconnected -= OnPeerDisconnected;
        // Rooms are copied to a list first, so the callbacks cannot disturb enumeration of _rooms.
        SnapshotRooms(_roomScratch);
        foreach (var room in _roomScratch)
        {
            InRoom(room, () =>
            {
                CommitRunStats();
                PersistProgression();
            });
        }
        Multiplayer.MultiplayerPeer = null;
        _peer = null;
        _leaderboard.Dispose();
        _localLeaderboard?.Dispose();
    }

    /// <summary>
    /// Timers add up delta and fire at 1 s for reward retries and metrics and at 10 s for health.
    /// The code then runs timeouts, reconnect expiry, room ticks and empty-room cleanup, in that
    /// order.
    /// </summary>
    public override void _Process(double delta)
    {
        _leaderboard.FlushDue();
        _localLeaderboard?.FlushDue();
        // Negative deltas are clamped to zero so the timers never run backwards.
        _metricsElapsed += Math.Max(0d, delta);
        _healthElapsed += Math.Max(0d, delta);
        _targetRewardRetryElapsed += Math.Max(0d, delta);
        if (_targetRewardRetryElapsed >= 1d)
        {
            RetryDurableTargetRewards(null);
            // Reset to zero rather than reduced by one, so any fraction over one second is
            // discarded.
            _targetRewardRetryElapsed = 0d;
        }
        if (_metricsElapsed >= 1d)
        {
            var worlds = _rooms.Values.Select(room => room.World).ToArray();
            var aggregatedTiming = default(TimingCounterSnapshot);
            foreach (var room in _rooms.Values)
            {
                // Counters are cumulative per world; PhysicsDeadlineMisses fills the first field,
                // which is printed as scheduler_late_delta.
                var cumulativeTiming = new TimingCounterSnapshot(
                    room.World.PhysicsDeadlineMisses,
                    room.World.ExecutionBudgetMisses,
                    room.World.SchedulerSevereStalls,
                    room.World.ExecutionSevereStalls,
                    room.World.SevereStalls);
                // A room not yet reported gets a default snapshot, so its first report counts
                // everything since the room was created.
                _reportedWorldTiming.TryGetValue(room.Code, out var reported);
                var increment = cumulativeTiming.DeltaFrom(reported);
                aggregatedTiming = new TimingCounterSnapshot(
                    aggregatedTiming.SchedulerLate + increment.SchedulerLate,
                    aggregatedTiming.ExecutionMisses + increment.ExecutionMisses,
                    aggregatedTiming.SchedulerSevereStalls + increment.SchedulerSevereStalls,
                    aggregatedTiming.ExecutionSevereStalls + increment.ExecutionSevereStalls,
                    aggregatedTiming.SevereStalls + increment.SevereStalls);
                _reportedWorldTiming[room.Code] = cumulativeTiming;
            }
            // Worlds with a non-finite or non-positive rate are left out of min and max; their
            // count is printed as physics_rate_initialized_worlds.
            var effectiveRates = worlds
                .Select(world => world.PhysicsEffectiveRateHz)
                .Where(rate => double.IsFinite(rate) && rate > 0d).ToArray();
            var minEffectiveRate = effectiveRates.Length == 0
                ? 0d
                : effectiveRates.Min();
            var maxEffectiveRate = effectiveRates.Length == 0
                ? 0d
                : effectiveRates.Max();
            // DefaultIfEmpty(null) makes Max over zero rooms give 0 instead of throwing on an
            // empty sequence.
            var intervalMean = worlds.DefaultIfEmpty(null)
                .Max(world => world?.PhysicsIntervalMeanMsec ?? 0d);
            var intervalP99 = worlds.DefaultIfEmpty(null)
                .Max(world => world?.PhysicsIntervalP99Msec ?? 0d);
            // Formatted with the invariant culture so decimals always use a dot, whatever the host
            // locale.
            var physicsIntervalMetrics = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"physics_interval_mean_ms={intervalMean:0.###}" +
                $" physics_interval_p99_ms={intervalP99:0.###}" +
                $" physics_rate_min_hz={minEffectiveRate:0.###}" +
                $" physics_rate_max_hz={maxEffectiveRate:0.###}" +
                $" physics_rate_initialized_worlds={effectiveRates.Length}");
            // Summed as long and cast back to ulong.
            var totalSnapshotDrops = (ulong)_acceptedPeers.Values
                .Sum(state => (long)state.SnapshotBudgetDroppedPackets);
            var totalPriorityOverruns = (ulong)_acceptedPeers.Values
                .Sum(state => (long)state.PriorityBudgetOverrunPackets);
            // Printed in network_modes as Normal, Recovery, Constrained, in that order.
            var normalPeers = _acceptedPeers.Values.Count(state =>
                state.NetworkMode == NetworkQualityMode.Normal);
            var reducedPeers = _acceptedPeers.Values.Count(state =>
                state.NetworkMode == NetworkQualityMode.Recovery);
            var survivalPeers = _acceptedPeers.Values.Count(state =>
                state.NetworkMode == NetworkQualityMode.Constrained);
            // If the total fell below the last report, for example because counting peers left
            // (last 50, now 30), the whole current total of 30 is printed.
            var snapshotDroppedDelta = totalSnapshotDrops >= _reportedSnapshotDrops
                ? totalSnapshotDrops - _reportedSnapshotDrops
                : totalSnapshotDrops;
            var priorityOverrunDelta = totalPriorityOverruns >= _reportedPriorityOverruns
                ? totalPriorityOverruns - _reportedPriorityOverruns
                : totalPriorityOverruns;
            // Rates are bytes / 1024 / elapsed seconds, so 2048 bytes over 1.0 s prints 2.0;
            // elapsed is at least 1 here, so there is no division by zero.
            GD.Print($"SERVER_METRICS tick_ms={worlds.DefaultIfEmpty(null).Max(world => world?.LastTickMsec ?? 0d):0.###} tick_p95_ms={worlds.DefaultIfEmpty(null).Max(world => world?.TickP95Msec ?? 0d):0.###} tick_p99_ms={worlds.DefaultIfEmpty(null).Max(world => world?.TickP99Msec ?? 0d):0.###} tick_max_ms={worlds.DefaultIfEmpty(null).Max(world => world?.TickMaxMsec ?? 0d):0.###} " +
                $"sim_ms={worlds.DefaultIfEmpty(null).Max(world => world?.LastSimulationMsec ?? 0d):0.###} sim_p95_ms={worlds.DefaultIfEmpty(null).Max(world => world?.SimulationP95Msec ?? 0d):0.###} sim_p99_ms={worlds.DefaultIfEmpty(null).Max(world => world?.SimulationP99Msec ?? 0d):0.###} " +
                $"events_ms={worlds.DefaultIfEmpty(null).Max(world => world?.LastEventPublishMsec ?? 0d):0.###} snapshot_ms={worlds.DefaultIfEmpty(null).Max(world => world?.LastSnapshotPublishMsec ?? 0d):0.###} serialize_ms={_serializationWindowMsec:0.###} " +
                $"physics_interval_ms={worlds.DefaultIfEmpty(null).Max(world => world?.LastPhysicsIntervalMsec ?? 0d):0.###} {physicsIntervalMetrics} physics_interval_p95_ms={worlds.DefaultIfEmpty(null).Max(world => world?.PhysicsIntervalP95Msec ?? 0d):0.###} physics_interval_max_ms={worlds.DefaultIfEmpty(null).Max(world => world?.PhysicsIntervalMaxMsec ?? 0d):0.###} scheduler_late_delta={aggregatedTiming.SchedulerLate} execution_misses_delta={aggregatedTiming.ExecutionMisses} scheduler_severe_stalls_delta={aggregatedTiming.SchedulerSevereStalls} execution_severe_stalls_delta={aggregatedTiming.ExecutionSevereStalls} severe_stalls_delta={aggregatedTiming.SevereStalls} deadline_samples={worlds.Sum(world => (long)world.PhysicsIntervalSamples)} " +
                $"tx_kbps={(_txWindowBytes / 1024d / _metricsElapsed):0.0} rx_kbps={(_rxWindowBytes / 1024d / _metricsElapsed):0.0} " +
                $"tx_packets={_txWindowPackets} rx_packets={_rxWindowPackets} " +
                $"tx_lane_kbps={LaneRates(_txLaneWindowBytes, _metricsElapsed)} rx_lane_kbps={LaneRates(_rxLaneWindowBytes, _metricsElapsed)} " +
                $"tx_lane_packets={string.Join(',', _txLaneWindowPackets)} rx_lane_packets={string.Join(',', _rxLaneWindowPackets)} snapshot_budget_dropped_delta={snapshotDroppedDelta} priority_budget_overrun_delta={priorityOverrunDelta} network_modes={normalPeers},{reducedPeers},{survivalPeers} peers={_acceptedPeers.Count} rooms={_rooms.Count}");
            // Window counters are cleared only after printing so each line covers its own window.
            _txWindowBytes = 0;
            _rxWindowBytes = 0;
            _txWindowPackets = 0;
            _rxWindowPackets = 0;
            _serializationWindowMsec = 0d;
            _reportedSnapshotDrops = totalSnapshotDrops;
            _reportedPriorityOverruns = totalPriorityOverruns;
            Array.Clear(_txLaneWindowBytes);
            Array.Clear(_txLaneWindowPackets);
            Array.Clear(_rxLaneWindowBytes);
            Array.Clear(_rxLaneWindowPackets);
            _metricsElapsed = 0d;
        }
        // Health is printed about every ten seconds, independently of the metrics timer.
        if (_healthElapsed >= 10d)
        {
            GD.Print($"SERVER_HEALTH status=ok protocol=32 " +
                $"rooms={_rooms.Count} " +
                $"players={_rooms.Values.Sum(room => room.World.PlayerCount)} " +
                $"connected={_acceptedPeers.Count}");
            _healthElapsed = 0d;
        }
        var now = Time.GetTicksMsec();
        _peerIdScratch.Clear();
        foreach (var pending in _pendingPeers)
        {
            pending.Deconstruct(out var peerId, out var startedAt);
            // The unsigned subtraction assumes startedAt is not later than now.
            if (now - startedAt >= HandshakeTimeoutMsec) _peerIdScratch.Add(peerId);
        }
        foreach (var peerId in _peerIdScratch)
        {
            // Every timed-out handshake is rejected with ProtocolMismatch, then its pending entry
            // is dropped.
            RejectPeer(peerId, RejectReason.ProtocolMismatch);
            _pendingPeers.Remove(peerId);
        }
        _peerIdScratch.Clear();
        foreach (var player in _acceptedPeers)
        {
            player.Deconstruct(out var peerId, out var state);
            // A ReadyDeadlineMsec of 0 means no deadline, so such peers are never timed out here.
            if (!state.IsReady && state.ReadyDeadlineMsec != 0 &&
                now >= state.ReadyDeadlineMsec) _peerIdScratch.Add(peerId);
            // Ready peers that call for a full baseline get it requested in their own room's
            // world.
            if (state.IsReady && state.ShouldRequestFullBaseline(now))
                InRoom(state.Room, () => _world.RequestFullBaseline(state.PlayerId));
        }
        foreach (var peerId in _peerIdScratch)
        {
            // Removed with preserveReconnect true, before the ENet disconnect, so the peer can
            // come back within its reservation.
            RemoveAcceptedPeer(peerId, preserveReconnect: true);
            _peer?.DisconnectPeer((int)peerId);
        }
        _expiredReconnectTokenScratch.Clear();
        foreach (var reservation in _reconnectReservations)
        {
            reservation.Deconstruct(out var token, out var expiredState);
            if (now >= expiredState.ExpiresAtMsec) _expiredReconnectTokenScratch.Add(token);
        }
        // Each expired token gets progression persisted first, then its player removed from the
        // world and party.
        foreach (var token in _expiredReconnectTokenScratch)
        {
            // Saved while the reservation still names the room's progression owner.
            if (_reconnectReservations.TryGetValue(token, out var held) && _rooms.TryGetValue(held.RoomCode, out var heldRoom))
                InRoom(heldRoom, PersistProgression);
            // Remove with out hands back the reservation; if its room no longer exists, nothing
            // more is done.
            if (_reconnectReservations.Remove(token, out var expired) &&
                _rooms.TryGetValue(expired.RoomCode, out var room))
            {
                InRoom(room, () =>
                {
                    _world.RemovePlayer(expired.PlayerId);
                    _partySession?.RemoveMember(expired.PlayerSessionId);
                // The PvP roster is resynced from the current room's peers only while the match is
                // in Lobby.
                if (_pvp.Phase == PvpPhase.Lobby)
                    _pvp.SynchronizeRoster(CurrentRoomPeers().Select(pair =>
                        pair.Value.PlayerSessionId));
                // The leader is re-resolved after the removal and both party and PvP state are
                // broadcast to the room.
                _partyLeaderPeerId = ResolveLeaderPlayerId();
                BroadcastPartyState();
                BroadcastPvpState();
                });
            }
        }
        // Rooms are snapshotted before ticking so a tick cannot change the collection being
        // iterated.
        SnapshotRooms(_roomScratch);
        foreach (var room in _roomScratch) InRoom(room, TickCurrentRoom);
        _emptyRoomScratch.Clear();
        // Rooms with zero party members are collected first and removed in the next loop.
        foreach (var room in _rooms.Values)
        {
            if (room.Party.MemberCount == 0) _emptyRoomScratch.Add(room);
        }
        foreach (var room in _emptyRoomScratch)
        {
            // Presentation debt is reported inside the room before it is dropped; its timing entry
            // is removed and its viewport freed.
            InRoom(room, ReportPresentationDebt);
            _rooms.Remove(room.Code);
            _reportedWorldTiming.Remove(room.Code);
            room.Viewport.QueueFree();
            GD.Print($"ROOM_DESTROYED code={room.Code} rooms={_rooms.Count}");
        }
    }

    /// <summary>
    /// Clears target and then fills it with the current rooms, so callers can loop over a stable
    /// copy.
    /// </summary>
    private void SnapshotRooms(List<RoomRuntime> target)
    {
        target.Clear();
        foreach (var room in _rooms.Values) target.Add(room);
    }
}
