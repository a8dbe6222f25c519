/*
 * Holds per-room and per-peer server state, together with the budgets that decide what each peer
 * may receive or send. RoomRuntime bundles one room's viewport, world, party, PvP session,
 * prepared editor or travel commands and per-run kill and death stats. PeerInputState tracks
 * sequence numbers and readiness for one connection. It also meters snapshot bytes with token
 * buckets, adapts an input hold from observed packet gaps, watches unacknowledged entity baselines
 * to trigger full resyncs, and deduplicates ability requests through a short-lived result cache.
 * The remaining helpers build party roster entries and join ordinals from live peers, falling back
 * to reconnect reservations for the current room.
 */
using Godot;
using TorlaRia.Server.Core;
using TorlaRia.Networking;
using TorlaRia.Shared;
using TorlaRia.Shared.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorlaRia.Server;

public partial class ServerNetworkService : Node
{
    /// <summary>
    /// Abandons the target run first and only then persists progression.
    /// </summary>
    private void ReportPresentationDebt()
    {
        AbandonTargetRun();
        PersistProgression();
    }

    private sealed class RoomRuntime
    {
        /// <summary>
        /// A new room starts with LastPartyDungeonPhase set to Completed and no progression owner
        /// (an empty string).
        /// </summary>
        public RoomRuntime(string code, SubViewport viewport, ServerWorld world)
        {
            Code = code;
            Viewport = viewport;
            World = world;
            Pvp = new PvpMatchSession();
            LastPartyDungeonPhase = DungeonPhase.Completed;
            ProgressionOwnerId = string.Empty;
            StatsMode = new PartyStatsModeLatch();
            RunStats = new(StringComparer.Ordinal);
        }
        public string Code { get; }
        public SubViewport Viewport { get; }
        public ServerWorld World { get; }
        public PartySession Party { get; set; }
        public PvpMatchSession Pvp { get; }
        public long LeaderPlayerId { get; set; }
        public uint PartyRevision { get; set; }
        public DungeonEditorCommandMessage? PreparedEditorCommand { get; set; }
        public TravelDestination? PreparedTravelDestination { get; set; }
        public long PreparedEditorLeaderPlayerId { get; set; }
        public uint PreparedRunId { get; set; }
        public uint LastPartyDungeonRunId { get; set; }
        public DungeonPhase LastPartyDungeonPhase { get; set; }
        public uint LastRunSummaryRunId { get; set; }
        public string ProgressionOwnerId { get; set; }
        public PlayerInventorySnapshot OwnerInventoryFromDisk { get; set; }
        public PartyStatsModeLatch StatsMode { get; }
        public bool RunStatsOpen { get; set; }
        public PlayerStatsMode RunStatsMode { get; set; }
        /// <summary>
        /// Keyed by a string with an ordinal comparer, so keys that differ only in case are kept as
        /// separate entries.
        /// </summary>
        public Dictionary<string, RunStatDelta> RunStats { get; }
        public TargetRunLedger TargetRun { get; set; }
    }
    private sealed class RunStatDelta
    {
        public RunStatDelta(GolgufusIdentity identity) => Identity = identity;
        public GolgufusIdentity Identity { get; }
        public ulong Kills { get; set; }
        public ulong Deaths { get; set; }
    }
    private sealed class TargetRunLedger
    {
        public TargetRunLedger(TargetRunJournal journal) => Journal = journal;
        public TargetRunJournal Journal { get; set; }
    }
    private sealed partial class PeerInputState
    {
        public bool HasInputSequence { get; set; }
        public uint LastInputSequence { get; set; }
        public bool IsReady { get; set; }
        public bool HasPartyCommandSequence { get; set; }
        public uint LastPartyCommandSequence { get; set; }
        public bool HasPvpCommandSequence { get; set; }
        public uint LastPvpCommandSequence { get; set; }
        public bool HasInventorySequence { get; set; }
        public uint LastInventorySequence { get; set; }
        public bool HasEditorSequence { get; set; }
        public uint LastEditorSequence { get; set; }
        public int InvalidPacketCount { get; set; }
        public ulong ReadyDeadlineMsec { get; set; }
        public bool IsPartyReady { get; set; }
        public long PlayerId { get; set; }
        public ulong PlayerSessionId { get; set; }
        public ulong JoinOrdinal { get; set; }
        public ulong LastPartyPingMsec { get; set; }
        public ulong LastTownTravelMsec { get; set; }
        public ulong LastActivityRequestMsec { get; set; }
        public ulong LastInputGapMsec { get; private set; }
        public ulong SnapshotBudgetDroppedPackets { get; private set; }
        public ulong PriorityBudgetOverrunPackets { get; private set; }
        private ulong _snapshotTokenUpdatedMsec;
        private ulong _prioritySnapshotTokenUpdatedMsec;
        private ulong _lastInputPacketMsec;
        private ulong _inputStableSinceMsec;
        private int _inputGapSampleCount;
        private int _inputGapSampleCursor;
        private ulong _inputGapPercentileUpdatedMsec;
        private uint _baselineBatchSequence;
        private ulong _lastBaselineResyncMsec;
        private double _probeRttMsec;
        public NetworkQualityMode NetworkMode => _networkQuality.Mode;
        /// <summary>
        /// Only reports the quality tracker accepts update the probe RTT. The RTT is clamped to
        /// 0..2000 ms, and ShouldRequestFullBaseline later reads it.
        /// </summary>
        public NetworkQualityDecision UpdateNetworkQuality(NetworkQualityReportMessage report)
        {
            var decision = _networkQuality.Update(report);
            if (decision.Accepted) _probeRttMsec = Math.Clamp(report.ProbeRttMsec, 0f, 2000f);
            return decision;
        }
        public RoomRuntime Room { get; set; }
        /// <summary>
        /// Token bucket that refills at 64 KiB per second of elapsed time and is capped at 24576
        /// bytes. For example, 100 ms since the last call adds 6553.6 tokens. The first call only
        /// stamps the time, so it adds nothing. A packet larger than the remaining tokens is
        /// refused and counted, and no tokens are spent on it.
        /// </summary>
        public bool AllowEntitySnapshotBytes(int bytes, ulong nowMsec)
        {
            if (_snapshotTokenUpdatedMsec == 0) _snapshotTokenUpdatedMsec = nowMsec;
            var elapsed = nowMsec - _snapshotTokenUpdatedMsec; _snapshotTokenUpdatedMsec = nowMsec;
            _snapshotTokens = Math.Min(24576, _snapshotTokens + elapsed / 1000d * 64 * 1024);
            if (_snapshotTokens < bytes) { SnapshotBudgetDroppedPackets++; return false; }
            _snapshotTokens -= bytes; return true;
        }
        /// <summary>
        /// Uses a larger bucket (96 KiB/s, capped at 49152) but never refuses. When the cost
        /// exceeds the tokens it counts an overrun and floors the tokens at zero instead of going
        /// negative.
        /// </summary>
        public bool AllowPrioritySnapshotBytes(int bytes, ulong nowMsec)
        {
            if (_prioritySnapshotTokenUpdatedMsec == 0) _prioritySnapshotTokenUpdatedMsec = nowMsec;
            var elapsed = nowMsec - _prioritySnapshotTokenUpdatedMsec; _prioritySnapshotTokenUpdatedMsec = nowMsec;
            _prioritySnapshotTokens = Math.Min(49152, _prioritySnapshotTokens + elapsed / 1000d * 96 * 1024);
            if (_prioritySnapshotTokens < bytes) PriorityBudgetOverrunPackets++;
            _prioritySnapshotTokens = Math.Max(0, _prioritySnapshotTokens - bytes);
            return true;
        }
        public bool AllowInputPacket(ulong nowMsec) => _inputRateLimiter.Allow(nowMsec);
        public bool AllowAbilityPacket(ulong nowMsec) => _abilityRateLimiter.Allow(nowMsec);
        /// <summary>
        /// Records the gap since the previous input packet in a ring buffer and returns true only
        /// when InputHoldTicks changed. The very first packet just sets the reference time.
        /// </summary>
        public bool ObserveInputPacket(ulong nowMsec)
        {
            if (_lastInputPacketMsec == 0) { _lastInputPacketMsec = nowMsec; return false; }
            LastInputGapMsec = nowMsec - _lastInputPacketMsec;
            _lastInputPacketMsec = nowMsec;
            _inputGapSamples[_inputGapSampleCursor] = LastInputGapMsec;
            _inputGapSampleCursor = (_inputGapSampleCursor + 1) % _inputGapSamples.Length;
            _inputGapSampleCount = Math.Min(_inputGapSamples.Length, _inputGapSampleCount + 1);
            var previous = InputHoldTicks;
            // Recomputes the hold at most every 500 ms once at least 8 gaps exist. The
            // 99th-percentile index is ceil(n*0.99)-1: with 8 samples that is index 7, the
            // largest, and with 120 it is index 118. The gap is converted to ticks, rounded up,
            // and 3 is added, then the result is clamped to 15..18. For example, at a TickRate of
            // 30 a 400 ms gap gives 12+3=15 and a 500 ms gap gives 18. The result only ever raises
            // the hold here.
            if (_inputGapSampleCount >= 8 && nowMsec - _inputGapPercentileUpdatedMsec >= 500)
            {
                _inputGapPercentileUpdatedMsec = nowMsec;
                Span<double> sorted = stackalloc double[120];
                _inputGapSamples.AsSpan(0, _inputGapSampleCount).CopyTo(sorted);
                sorted[.._inputGapSampleCount].Sort();
                var index = (int)Math.Ceiling(_inputGapSampleCount * .99) - 1;
                var observed = (uint)Math.Clamp((int)Math.Ceiling(sorted[Math.Clamp(index, 0, _inputGapSampleCount - 1)] / (1000d / ServerWorld.TickRate)) + 3, 15, 18);
                if (observed > InputHoldTicks) { InputHoldTicks = observed; _inputStableSinceMsec = 0; }
            }
            // Lowering is gradual. After 5 s of uninterrupted gaps of 50 ms or less, the hold
            // drops by one tick and the 5 s wait restarts. It never drops below 15, and any longer
            // gap resets the stability timer.
            if (LastInputGapMsec <= 50)
            {
                if (_inputStableSinceMsec == 0) _inputStableSinceMsec = nowMsec;
                if (InputHoldTicks > 15 && nowMsec - _inputStableSinceMsec >= 5000)
                {
                    InputHoldTicks--;
                    _inputStableSinceMsec = nowMsec;
                }
            }
            else _inputStableSinceMsec = 0;
            return previous != InputHoldTicks;
        }

        public uint NextBaselineBatchSequence() => ++_baselineBatchSequence;
        /// <summary>
        /// Keeps at most the 32 most recent unacknowledged batches and drops the oldest first.
        /// </summary>
        public void TrackBaseline(EntityBaselineBatch batch, ulong nowMsec)
        {
            _pendingBaselines.Add(new(batch.RunId, batch.BatchSequence, nowMsec));
            while (_pendingBaselines.Count > 32) _pendingBaselines.RemoveAt(0);
        }
        public void AcknowledgeBaseline(EntityBaselineAckMessage ack)
            => _pendingBaselines.RemoveAll(item => item.RunId == ack.RunId && item.BatchSequence == ack.BatchSequence);
        /// <summary>
        /// Only the oldest pending batch is checked. The timeout is the larger of 1000 ms and four
        /// times the probe RTT: an RTT of 300 ms gives 1200 ms, and the clamped maximum of 2000
        /// gives 8000. On timeout the pending list is cleared even if the resync is then refused by
        /// the one-second limit.
        /// </summary>
        public bool ShouldRequestFullBaseline(ulong nowMsec)
        {
            if (_pendingBaselines.Count == 0) return false;
            var timeoutMsec = (ulong)Math.Max(1000, 4 * _probeRttMsec);
            if (nowMsec - _pendingBaselines[0].SentAtMsec < timeoutMsec) return false;
            _pendingBaselines.Clear();
            return AllowBaselineResync(nowMsec);
        }
        /// <summary>
        /// Allows at most one baseline resync per 1000 ms.
        /// </summary>
        public bool AllowBaselineResync(ulong nowMsec)
        {
            if (nowMsec - _lastBaselineResyncMsec < 1000) return false;
            _lastBaselineResyncMsec = nowMsec; return true;
        }
        /// <summary>
        /// Rejects a sequence that is already in flight. Once 32 are pending, the whole set is
        /// cleared rather than trimmed, so earlier sequences can be accepted again.
        /// </summary>
        public bool TryBeginAbility(uint sequence)
        {
            if (_pendingAbilitySequences.Contains(sequence)) return false;
            if (_pendingAbilitySequences.Count >= 32) _pendingAbilitySequences.Clear();
            _pendingAbilitySequences.Add(sequence); return true;
        }
        /// <summary>
        /// Ends the in-flight entry and replaces any cached result with the same sequence. It also
        /// drops results older than 2000 ms and keeps at most 32, removing the oldest first.
        /// </summary>
        public void CacheAbilityResult(AbilityResolvedMessage message, ulong nowMsec)
        {
            _pendingAbilitySequences.Remove(message.Sequence);
            _abilityResults.RemoveAll(item => nowMsec - item.StoredAtMsec > 2000 || item.Message.Sequence == message.Sequence);
            _abilityResults.Add(new(message, nowMsec)); while (_abilityResults.Count > 32) _abilityResults.RemoveAt(0);
        }
        /// <summary>
        /// Searches newest-first, pruning expired entries as it goes, so it returns the latest
        /// unexpired result for the sequence.
        /// </summary>
        public bool TryGetCachedAbility(uint sequence, ulong nowMsec, out AbilityResolvedMessage message)
        {
            for (var index = _abilityResults.Count - 1; index >= 0; index--)
            {
                var cached = _abilityResults[index];
                if (nowMsec - cached.StoredAtMsec > 2000) { _abilityResults.RemoveAt(index); continue; }
                if (cached.Message.Sequence == sequence) { message = cached.Message; return true; }
            }
            message = default; return false;
        }
    }

    /// <summary>
    /// Connected is always set. Loaded is false when there is no party session. Leader compares the
    /// peer's PlayerId against _partyLeaderPeerId.
    /// </summary>
    private PartyMemberState PartyMemberForPeer(KeyValuePair<long, PeerInputState> pair)
        => new(
            pair.Value.PlayerId,
            pair.Value.DisplayName,
            pair.Value.IsPartyReady,
            pair.Value.PlayerId == _partyLeaderPeerId,
            pair.Value.PlayerSessionId,
            PlayerEntityId(pair.Value.PlayerId),
            (pair.Value.IsPartyReady ? PartyMemberFlags.Ready : 0) |
            (_partySession?.IsLoaded(pair.Value.PlayerSessionId) ?? false ? PartyMemberFlags.Loaded : 0) |
            (pair.Value.PlayerId == _partyLeaderPeerId ? PartyMemberFlags.Leader : 0) | PartyMemberFlags.Connected,
            PersonalProgressFor(pair.Value.Identity.ExternalPlayerId).HasDallevexSlayerTitle);

    /// <summary>
    /// Room codes are compared case-insensitively.
    /// </summary>
    private bool ReservationBelongsHere(ReconnectReservation value)
        => string.Equals(value.RoomCode, RequireRoom().Code, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefers a connected peer in the current room and otherwise uses a reconnect reservation for
    /// this room. If neither exists it returns ulong.MaxValue, which compares after any real
    /// ordinal.
    /// </summary>
    private ulong CanonicalOrdinalForMember(PartyMemberState member)
        => CurrentRoomPeers()
        .Select(pair => pair.Value)
        .FirstOrDefault(value => value.PlayerSessionId == member.PlayerSessionId)?.JoinOrdinal ??
        _reconnectReservations.Values.FirstOrDefault(value => value.PlayerSessionId == member.PlayerSessionId &&
            string.Equals(value.RoomCode, RequireRoom().Code, StringComparison.OrdinalIgnoreCase))?.JoinOrdinal ??
        ulong.MaxValue;
}
