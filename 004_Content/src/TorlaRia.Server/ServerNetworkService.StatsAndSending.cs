/*
 * Tracks per-run kills and deaths, folds them into cached player stats, and sends those stats to a
 * leaderboard. It also loads, migrates and saves each player's personal dungeon progression,
 * removes peers (optionally holding a reconnect reservation), and sends packets on counted lanes.
 * Combat events add to per-room RunStatDelta entries. CommitRunStats moves those into _statsCache
 * and marks them in _dirtyStats, and SaveDirtyStats writes the marked ones to _statsStore.
 * Progression goes through _progressCache, and ids in _readOnlyProgressIds are never written back.
 * Every send first checks the peer tables and the ENet peer state, then adds the payload size to
 * the traffic windows.
 */
using TorlaRia.Server.Core;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RandomNumberGenerator = System.Security.Cryptography.RandomNumberGenerator;

namespace TorlaRia.Server;

public partial class ServerNetworkService : Node {
	/// <summary>
	/// Only deaths count. A target id with the top bit set is a player whose player id is in the
	/// low 31 bits, so 0x80000005 means player 5. In PvP a player death goes only to the PvP tally,
	/// and any other player death adds to Deaths. A non-player death adds to Kills for the credited
	/// player.
	/// </summary>
	private void OnCombatEventObserved(CombatEvent combatEvent)
	{
		if (!combatEvent.TargetDied)
			return;
		// This return skips run stats for PvP player deaths even when the killer or victim is not
		// found. A broadcast happens only if RecordKill reports a change.
		if (_world.DungeonKind == DungeonKind.Pvp && (combatEvent.TargetEntityId & 0x80000000) != 0) {
			long victimPlayerId = combatEvent.TargetEntityId & 0x7fffffff;
			var victim = CurrentRoomPeers().Select(pair => pair.Value).FirstOrDefault(value =>
				value.PlayerId == victimPlayerId);
			var killer = CurrentRoomPeers().Select(pair => pair.Value).FirstOrDefault(value =>
				value.PlayerId == combatEvent.CreditedPlayerId);
			if (killer != null && victim != null &&
				_pvp.RecordKill(killer.PlayerSessionId, victim.PlayerSessionId))
				BroadcastPvpState();
			return;
		}
		if ((combatEvent.TargetEntityId & 0x80000000) != 0) {
			// The lookup also searches reconnect reservations, so a player who is briefly
			// disconnected still gets the death. Identities with a blank external id have nothing
			// to credit.
			var victim = IdentityForPlayer(combatEvent.TargetEntityId & 0x7fffffff);
			if (victim is null || string.IsNullOrWhiteSpace(victim.ExternalPlayerId))
				return;
			EnsureRunParticipant(victim).Deaths++;
			return;
		}
		// A credited id of zero earns no kill.
		if (combatEvent.CreditedPlayerId == 0)
			return;
		var identity = IdentityForPlayer(combatEvent.CreditedPlayerId);
		if (identity is null || string.IsNullOrWhiteSpace(identity.ExternalPlayerId))
			return;
		EnsureRunParticipant(identity).Kills++;
	}

	/// <summary>
	/// Searches accepted peers first, then reconnect reservations. Returns null when neither holds
	/// the player id.
	/// </summary>
	private GolgufusIdentity IdentityForPlayer(long playerId)
	{
		var identity = _acceptedPeers.Values.FirstOrDefault(value => value.PlayerId == playerId)?.Identity;
		if (identity is null) {
			var reservation = _reconnectReservations.Values.FirstOrDefault(value => value.PlayerId == playerId);
			if (reservation is null)
				return null;
			identity = reservation.Identity;
		}
		return identity;
	}

	/// <summary>
	/// Loads stats lazily. A failed load caches an empty snapshot, so the store is asked only once
	/// per id. Loading does not mark the id dirty.
	/// </summary>
	private PlayerStatsSnapshot StatsFor(string externalPlayerId)
	{
		if (_statsCache.TryGetValue(externalPlayerId, out var cached))
			return cached;
		if (!_statsStore.TryLoad(externalPlayerId, out var loaded))
			loaded = PlayerStatsSnapshot.Empty();
		_statsCache[externalPlayerId] = loaded;
		return loaded;
	}

	/// <summary>
	/// Cached stats reach the store only when SaveDirtyStats runs after this call.
	/// </summary>
	private void UpdateCachedStats(string externalPlayerId, PlayerStatsSnapshot stats)
	{
		_statsCache[externalPlayerId] = stats;
		_dirtyStats.Add(externalPlayerId);
	}

	/// <summary>
	/// Writes the cached snapshot for each dirty id, then empties the dirty set.
	/// </summary>
	private void SaveDirtyStats()
	{
		foreach (string id in _dirtyStats) {
			if (_statsCache.TryGetValue(id, out var stats))
				_statsStore.Save(id, stats);
		}
		_dirtyStats.Clear();
	}

	/// <summary>
	/// External ids starting with "user:" go to the main leaderboard. Other ids go to the local
	/// leaderboard only if they carry a credential. An empty score set submits nothing.
	/// </summary>
	private void SubmitStats(GolgufusIdentity identity, PlayerStatsSnapshot stats)
	{
		var scores = PlayerLeaderboardScores.Build(stats);
		if (scores.Count == 0)
			return;
		if (identity.ExternalPlayerId.StartsWith("user:", StringComparison.Ordinal))
			_leaderboard.Submit(identity, scores);
		else if (identity.LocalLeaderboard is { } credential)
			_localLeaderboard?.Submit(credential, scores);
	}

	private void EnsureFirstLoginLeaderboardReset(GolgufusIdentity identity)
	{
		// The reset is queued durably before stats remember the epoch.
		if (!identity.ExternalPlayerId.StartsWith("user:", StringComparison.Ordinal))
			return;
		// The check for epoch 1 makes the reset happen once per player. If the durable submit
		// fails, nothing is recorded, so the next login tries again.
		if (StatsFor(identity.ExternalPlayerId).LeaderboardResetEpoch >= 1)
			return;
		if (!_leaderboard.SubmitDurably(identity, PlayerLeaderboardScores.BuildReset()))
			return;
		// The player's stats are replaced with an empty snapshot, so earlier counters are dropped
		// along with the reset.
		var stats = PlayerStatsSnapshot.Empty() with { LeaderboardResetEpoch = 1 };
		UpdateCachedStats(identity.ExternalPlayerId, stats);
		SaveDirtyStats();
		_leaderboard.FlushPlayer(identity);
		GD.Print($"LEADERBOARD_FIRST_LOGIN_RESET player={identity.ExternalPlayerId} epoch={stats.LeaderboardResetEpoch}");
	}

	/// <summary>
	/// A Target run grants rewards and commits kill/death counters. A timed Evolving progression
	/// run first records a completion for each participant. Any other kind returns and leaves run
	/// stats open for later.
	/// </summary>
	private void OnRunCompleted(RunCompletionRecord record)
	{
		if (record.Kind == DungeonKind.Target &&
			record.Attempt == DungeonAttemptKind.Target) {
			GrantTargetRunRewards();
			CommitRunStats();
			return;
		}
		if (record.Kind != DungeonKind.Evolving ||
			record.Attempt != DungeonAttemptKind.Progression || !record.Timed)
			return;
		var progress = _world.ExportProgression(OwnerPlayerId());
		// Negative spent difficulty is clamped to zero before the ulong cast. Without it, a value
		// of -3 would wrap to a huge number.
		ulong difficulty = (ulong)Math.Max(0,
			DungeonSimulation.ComputeSpentDifficulty(progress.Stages));
		foreach (var delta in RequireRoom().RunStats.Values) {
			var stats = PlayerStatsTracker.RecordCompletion(StatsFor(delta.Identity.ExternalPlayerId),
				RequireRoom().RunStatsMode, record.CompletedLevel, record.ElapsedSeconds, record.IsFinalClear,
				progress.Level, difficulty);
			UpdateCachedStats(delta.Identity.ExternalPlayerId, stats);
		}
		CommitRunStats();
	}

	/// <summary>
	/// Rewards are granted only after a final-boss completion whose journal belongs to the current
	/// run and is not already Completed. That Completed check stops a second grant.
	/// </summary>
	private void GrantTargetRunRewards()
	{
		var room = RequireRoom();
		if (_world.Phase != DungeonRunPhase.Completed ||
			_world.CompletionReason != DungeonCompletionReason.FinalBossKilled)
			return;
		var ledger = room.TargetRun;
		if (ledger is null || ledger.Journal.RunId != _world.RunId ||
			ledger.Journal.Phase == TargetRunJournalPhase.Completed)
			return;
		// The completed journal is kept in memory and in _pendingTargetCompletions before saving.
		// If the save fails, it stays pending and processing stops here.
		var done = ledger.Journal with { Phase = TargetRunJournalPhase.Completed };
		ledger.Journal = done;
		_pendingTargetCompletions[done.AttemptId] = done;
		if (!_targetRunJournalStore.Save(done))
			return;
		_pendingTargetCompletions.Remove(done.AttemptId);
		ProcessCompletedTargetJournal(done, null);
	}

	/// <summary>
	/// Matches external ids with ordinal comparison. When no peer matches, the outputs are 0 and
	/// null.
	/// </summary>
	private bool TryFindConnectedIdentity(string externalPlayerId, out long transport, out PeerInputState peer)
	{
		foreach (var pair in _acceptedPeers) {
			if (string.Equals(pair.Value.Identity.ExternalPlayerId, externalPlayerId, StringComparison.Ordinal)) {
				transport = pair.Key;
				peer = pair.Value;
				return true;
			}
		}
		transport = 0;
		peer = null;
		return false;
	}

	// Every connected participant earns Kills/Deaths credit for the run.
	private void StartRunStats()
	{
		var room = RequireRoom();
		// Deltas left uncommitted from an earlier run are discarded here.
		room.RunStats.Clear();
		room.RunStatsOpen = true;
		room.RunStatsMode = room.StatsMode.Mode;
		foreach (var peer in CurrentRoomPeers().Select(pair => pair.Value))
			EnsureRunParticipant(peer.Identity);
	}

	/// <summary>
	/// Opens run stats lazily and captures the current mode, so events that arrive outside
	/// StartRunStats are still counted. Each external id gets at most one delta.
	/// </summary>
	private RunStatDelta EnsureRunParticipant(GolgufusIdentity identity)
	{
		var room = RequireRoom();
		if (!room.RunStatsOpen) {
			room.RunStatsOpen = true;
			room.RunStatsMode = room.StatsMode.Mode;
		}
		if (!room.RunStats.TryGetValue(identity.ExternalPlayerId, out var delta)) {
			delta = new RunStatDelta(identity);
			room.RunStats.Add(identity.ExternalPlayerId, delta);
		}
		return delta;
	}

	/// <summary>
	/// Does nothing when no run is open. Each delta is added to stored counters and submitted. Run
	/// stats are then closed and everything is saved once.
	/// </summary>
	private void CommitRunStats()
	{
		var room = RequireRoom();
		if (!room.RunStatsOpen)
			return;
		foreach (var delta in room.RunStats.Values) {
			var stats = PlayerStatsTracker.AddCounters(StatsFor(delta.Identity.ExternalPlayerId),
				room.RunStatsMode, delta.Kills, delta.Deaths);
			UpdateCachedStats(delta.Identity.ExternalPlayerId, stats);
			SubmitStats(delta.Identity, stats);
		}
		room.RunStats.Clear();
		room.RunStatsOpen = false;
		SaveDirtyStats();
	}

	/// <summary>
	/// The first identity with a non-blank external id becomes owner, and later calls are ignored.
	/// Ownership is kept even when the import is rejected.
	/// </summary>
	private void AdoptProgressionOwner(GolgufusIdentity identity, EvolvingProgressSnapshot personalProgress)
	{
		if (_progressionOwnerId.Length > 0 || string.IsNullOrWhiteSpace(identity.ExternalPlayerId))
			return;
		_progressionOwnerId = identity.ExternalPlayerId;
		if (!_world.ImportProgression(personalProgress))
			GD.PushWarning("PROGRESS_REJECTED reason=invalid_snapshot");
	}

	/// <summary>
	/// Looks in the cache first, then the store, and otherwise builds a schema-7, level-1 default.
	/// A store marked unavailable, an unsupported schema, or an invalid inventory or receipt makes
	/// the id read-only. Otherwise the snapshot is normalized to schema 7 with permanent rewards
	/// cleared.
	/// </summary>
	private EvolvingProgressSnapshot PersonalProgressFor(string externalPlayerId)
	{
		if (_progressCache.TryGetValue(externalPlayerId, out var cached))
			return cached;
		if (!_progressStore.TryLoad(externalPlayerId, out var progress, out bool unavailable)) {
			progress = new EvolvingProgressSnapshot(
				7,
				1, false,
				EvolvingDungeonCatalog.DefaultStages,
				Array.Empty<EvolvingCheckpointSnapshot>(),
				null, default, default, null, false, null);
		}
		if (unavailable)
			_readOnlyProgressIds.Add(externalPlayerId);
		if (progress.SchemaVersion is < 1 or > 7) {
			// Never rewrite an unsupported future snapshot with this build's schema.
			_readOnlyProgressIds.Add(externalPlayerId);
			_progressCache[externalPlayerId] = progress;
			GD.PushWarning($"PROGRESS_VERSION_UNSUPPORTED version={progress.SchemaVersion}");
			return progress;
		}
		var expanded = FinalDungeonRewardSettlement.ExpandLegacyInventory(progress.OwnerInventory);
		// A different instance coming back from expansion is taken as a changed inventory that
		// needs rewriting.
		bool inventoryChanged = !ReferenceEquals(expanded, progress.OwnerInventory);
		if (inventoryChanged)
			progress = progress with { OwnerInventory = expanded };
		if (!FinalDungeonRewardSettlement.IsValidInventory(progress.OwnerInventory) ||
			!EvolvingRuneRewardSettlement.HasValidReceipts(progress)) {
			// Closed-enum bytes and impossible codes cannot be resaved by this
			// build, but they do not demonstrate that a newer stack/id is bad.
			_readOnlyProgressIds.Add(externalPlayerId);
			_progressCache[externalPlayerId] = progress;
			GD.PushWarning("PROGRESS_INVENTORY_INVALID");
			return progress;
		}
		// Permanent rewards are emptied on every load. Stored non-empty totals therefore force a
		// rewrite.
		var rewards = FinalRewardStacks.Empty;
		var cleared = progress with {
			SchemaVersion = 7, PermanentRewards = rewards,
		};
		_progressCache[externalPlayerId] = cleared;
		// Only migrate when old totals or the schema need a durable rewrite.
		if (!unavailable && (inventoryChanged ||
			progress.SchemaVersion != 7 || rewards != progress.PermanentRewards))
			_progressStore.Save(externalPlayerId, cleared);
		return cleared;
	}

	/// <summary>
	/// The cache takes the snapshot before the store does, so the cache holds it even if Save
	/// returns false.
	/// </summary>
	private bool SavePersonalProgress(string externalPlayerId, EvolvingProgressSnapshot snapshot)
	{
		if (_readOnlyProgressIds.Contains(externalPlayerId))
			return false;
		snapshot = snapshot with { SchemaVersion = 7 };
		_progressCache[externalPlayerId] = snapshot;
		return _progressStore.Save(externalPlayerId, snapshot);
	}

	private bool TrySavePersonalProgressDurably(string externalPlayerId, EvolvingProgressSnapshot snapshot)
	{
		if (_readOnlyProgressIds.Contains(externalPlayerId))
			return false;
		// The cache is updated only after the durable save succeeds.
		snapshot = snapshot with { SchemaVersion = 7 };
		if (!_progressStore.Save(externalPlayerId, snapshot))
			return false;
		_progressCache[externalPlayerId] = snapshot;
		return true;
	}

	/// <summary>
	/// Stats are saved even when there is no progression owner. The world export keeps the reward
	/// ledgers, receipts and title from the personal snapshot, so saving the world state cannot
	/// overwrite them.
	/// </summary>
	private void PersistProgression()
	{
		SaveDirtyStats();
		if (_progressionOwnerId.Length == 0)
			return;
		long ownerPlayerId = OwnerPlayerId();
		if (ownerPlayerId == 0)
			return;

		var personal = PersonalProgressFor(_progressionOwnerId);
		var exported = _world.ExportProgression(ownerPlayerId) with {
			PermanentRewards = personal.PermanentRewards,
			LastFinalRewardAttemptId = personal.LastFinalRewardAttemptId,
			FinalRewardReceipts = personal.FinalRewardReceipts,
			EvolvingRuneRewardReceipts = personal.EvolvingRuneRewardReceipts,
			HasDallevexSlayerTitle = personal.HasDallevexSlayerTitle,
		};
		SavePersonalProgress(_progressionOwnerId, exported);
		BankClearedLevelForGuests(exported);
		SubmitScoreboards();
	}

	/// <summary>
	/// Only identities that SubmitStats can route are considered.
	/// </summary>
	private void SubmitScoreboards()
	{
		foreach (var entry in CurrentRoomPeers().Select(pair => pair.Value)) {
			var identity = entry.Identity;
			var externalId = identity.ExternalPlayerId;
			if (!externalId.StartsWith("user:", StringComparison.Ordinal) &&
				identity.LocalLeaderboard is null)
				continue;
			SubmitStats(identity, StatsFor(externalId));
		}
	}

	/// <summary>
	/// Checks room peers first, then reservations for the same room code (compared
	/// case-insensitively). Returns 0 if the owner is absent.
	/// </summary>
	private long OwnerPlayerId()
	{
		foreach (var entry in CurrentRoomPeers().Select(pair => pair.Value)) {
			if (entry.Identity.ExternalPlayerId == _progressionOwnerId)
				return entry.PlayerId;
		}
		foreach (var reservation in _reconnectReservations.Values) {
			if (string.Equals(reservation.RoomCode, RequireRoom().Code, StringComparison.OrdinalIgnoreCase) &&
				reservation.Identity.ExternalPlayerId == _progressionOwnerId)
				return reservation.PlayerId;
		}
		return 0;
	}

	/// <summary>
	/// A guest's level is only ever raised to the owner's, never lowered. Saves for read-only
	/// guests are refused inside SavePersonalProgress.
	/// </summary>
	private void BankClearedLevelForGuests(EvolvingProgressSnapshot owner)
	{
		foreach (var entry in CurrentRoomPeers().Select(pair => pair.Value)) {
			string id = entry.Identity.ExternalPlayerId;
			if (string.IsNullOrWhiteSpace(id) || id == _progressionOwnerId)
				continue;
			var guest = PersonalProgressFor(id);
			if (guest.Level < owner.Level)
				SavePersonalProgress(id, guest with { Level = owner.Level });
		}
	}

	/// <summary>
	/// The client receives its inventory with the pending rune reward count taken from personal
	/// progress. The inventory is saved whether or not the send succeeds.
	/// </summary>
	private void OnInventoryStateReady(long playerId, InventoryStateMessage state)
	{
		var peer = CurrentRoomPeers().Select(pair => pair.Value)
			.FirstOrDefault(value => value.PlayerId == playerId);
		if (peer is null || string.IsNullOrWhiteSpace(peer.Identity.ExternalPlayerId))
			return;
		string id = peer.Identity.ExternalPlayerId;
		if (TryGetTransportPeer(playerId, out long transport))
			TrySendReliable(transport, PacketCodec.EncodeInventoryState(state with {
				PendingRuneRewardCount = PendingEvolvingCount(PersonalProgressFor(id)),
			}));
		// Every character has its own bag; the progression owner also
		// persists its room progression.
		SaveInventoryForIdentity(id, playerId, state.Inventory);
	}

	private void OnCoopActionResultReady(long playerId, CoopActionResultMessage result)
	{
		if (TryGetTransportPeer(playerId, out long transport))
			TrySendCritical(transport, PacketCodec.EncodeCoopActionResult(result));
	}

	/// <summary>
	/// The leaving peer's room is set as the context before any room-scoped work. Stats are saved
	/// and the leaderboard flushed for that peer. On a full leave, progression is persisted while
	/// the player is still in the world.
	/// </summary>
	private void RemoveAcceptedPeer(long peerId, bool preserveReconnect = true)
	{
		bool existedEarly = _acceptedPeers.TryGetValue(peerId, out var earlyPeer);
		if (existedEarly && earlyPeer is not null)
			_contextRoom = earlyPeer.Room;
		if (existedEarly && earlyPeer is not null) {
			SaveDirtyStats();
			_leaderboard.FlushPlayer(earlyPeer.Identity);
			if (!preserveReconnect)
				PersistProgression();
		}
		// Preserve identity and both fixed ids for the host-side hold window.
		if (preserveReconnect && existedEarly && earlyPeer is not null &&
			_world.TryGetInventory(earlyPeer.PlayerId, out var heldInventory)) {
			// The reservation is keyed by the hashed session token and expires ReconnectGraceMsec
			// from now. It is created only when the world still holds the player's inventory.
			_reconnectReservations[HashSessionToken(earlyPeer.SessionToken)] = new ReconnectReservation(
				earlyPeer.DisplayName, heldInventory,
				Time.GetTicksMsec() + ReconnectGraceMsec,
				earlyPeer.PlayerId, earlyPeer.PlayerSessionId,
				earlyPeer.Identity, earlyPeer.IsPartyReady,
				earlyPeer.JoinOrdinal, earlyPeer.Room.Code);
		}
		bool existed = _acceptedPeers.Remove(peerId);
		_pendingPeers.Remove(peerId);
		// A peer that was only pending is dropped without any state changes or broadcasts.
		if (!existed)
			return;
		if (preserveReconnect) {
			_world.SetPlayerConnected(earlyPeer.PlayerId, false);
			_partySession?.SetConnected(earlyPeer.PlayerSessionId, false);
			_pvp.SetConnected(earlyPeer.PlayerSessionId, false);
		}
		else {
			_pvp.SetConnected(earlyPeer.PlayerSessionId, false);
			_world.RemovePlayer(earlyPeer.PlayerId);
			_partySession?.RemoveMember(earlyPeer.PlayerSessionId);
			if (_pvp.Phase == PvpPhase.Lobby)
				_pvp.SynchronizeRoster(CurrentRoomPeers().Select(pair => pair.Value.PlayerSessionId));
		}
		// The leader is recomputed because the leaving peer may have been leader.
		_partyLeaderPeerId = ResolveLeaderPlayerId();
		BroadcastPartyState();
		BroadcastPvpState();
		GD.Print($"PLAYER_LEFT peer={peerId} count={_world.PlayerCount} room={earlyPeer.Room.Code} reconnect={preserveReconnect}");
	}

	/// <summary>
	/// Unlike the gameplay lanes, pending peers can receive reliable packets. Traffic is counted on
	/// lane 0.
	/// </summary>
	private bool TrySendReliable(long peerId, byte[] payload)
	{
		if (!_acceptedPeers.ContainsKey(peerId) && !_pendingPeers.ContainsKey(peerId))
			return false;
		if (!IsPeerSendable(peerId))
			return false;
		_bridge.SendReliable(peerId, payload);
		_txWindowBytes += payload.Length;
		_txWindowPackets++;
		TrackTxLane(0, payload.Length);
		return true;
	}

	private void BroadcastReliable(byte[] payload)
	{
		foreach (long peerId in CurrentRoomPeers().Select(pair => pair.Key))
			TrySendReliable(peerId, payload);
	}

	private void EnsurePartySession()
	{
		if (_partySession is not null)
			return;
		_partySession = new PartySession(RandomNonZeroUlong(), CreateRoomCode());
	}

	private void SynchronizePartyReadyFlags()
	{
		if (_partySession is null)
			return;
		foreach (var pair in CurrentRoomPeers())
			pair.Value.IsPartyReady = _partySession.IsReady(pair.Value.PlayerSessionId);
	}

	/// <summary>
	/// Redraws on zero, so the returned value is never zero.
	/// </summary>
	private static ulong RandomNonZeroUlong()
	{
		Span<byte> bytes = stackalloc byte[8];
		ulong value;
		do {
			RandomNumberGenerator.Fill(bytes);
			value = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
		} while (value == 0);
		return value;
	}

	private static string CreateRoomCode()
	{
		// The 31-character alphabet leaves out I, L, O, 0 and 1. A byte of 200 gives 200 % 31 =
		// 14, which is 'R'.
		const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
		Span<byte> bytes = stackalloc byte[ProtocolConstants.PartyRoomCodeLength];
		RandomNumberGenerator.Fill(bytes);
		return new string(bytes.ToArray().Select(value => Alphabet[value % Alphabet.Length]).ToArray());
	}

	/// <summary>
	/// Sets the top bit, matching the decoding with &amp; 0x7fffffff in OnCombatEventObserved. For
	/// example, 5 becomes 0x80000005.
	/// </summary>
	private static uint PlayerEntityId(long peerId)
	{
		return 0x80000000u | (uint)peerId;
	}

	private bool TrySendCritical(long peerId, byte[] payload)
	{
		return TrySendGameplayLane(peerId, payload, 4);
	}

	private bool TrySendBaseline(long peerId, byte[] payload)
	{
		return TrySendGameplayLane(peerId, payload, 5);
	}

	private bool TrySendCombat(long peerId, byte[] payload)
	{
		return TrySendGameplayLane(peerId, payload, 6);
	}

	// Only ready peers participate in the client's atomic loading gate.
	private bool TrySendGameplayLane(long peerId, byte[] payload, int channel)
	{
		if (!_acceptedPeers.TryGetValue(peerId, out var peer) ||
			!peer.IsReady || !IsPeerSendable(peerId))
			return false;
		// Only channels 4, 5 and 6 are sent. Any other channel returns false and is not counted.
		switch (channel) {
		case 4:
			_bridge.SendCritical(peerId, payload);
			break;
		case 5:
			_bridge.SendBaseline(peerId, payload);
			break;
		case 6:
			_bridge.SendCombat(peerId, payload);
			break;
		default:
			return false;
		}
		_txWindowBytes += payload.Length;
		_txWindowPackets++;
		TrackTxLane(channel, payload.Length);
		return true;
	}

	/// <summary>
	/// ENet peer ids are ints, so out-of-range longs are rejected before the cast. The peer must be
	/// active, have channels, and be Connected.
	/// </summary>
	private bool IsPeerSendable(long peerId)
	{
		if (_peer is null || peerId is < int.MinValue or > int.MaxValue)
			return false;
		var client = _peer.GetPeer((int)peerId);
		return client is not null && client.IsActive() &&
			client.GetChannels() > 0 &&
			client.GetState() == ENetPacketPeer.PeerState.Connected;
	}

	/// <summary>
	/// Lanes index the window arrays directly, and lane 6 is used, so the arrays need at least
	/// seven entries.
	/// </summary>
	private void TrackTxLane(int lane, int bytes)
	{
		_txLaneWindowBytes[lane] += bytes;
		_txLaneWindowPackets[lane]++;
	}

	private void TrackRxLane(int lane, int bytes)
	{
		_rxLaneWindowBytes[lane] += bytes;
		_rxLaneWindowPackets[lane]++;
	}

	/// <summary>
	/// Converts bytes to KiB per second for each lane, with elapsed clamped to at least 1 ms. For
	/// example, 2048 bytes over 2 s gives "1.0".
	/// </summary>
	private static string LaneRates(long[] bytes, double elapsed)
	{
		return string.Join(',', bytes.Select(value =>
			(value / 1024.0 / Math.Max(0.001, elapsed)).ToString("0.0", CultureInfo.InvariantCulture)));
	}

	// Developer tools stay disabled for every peer.
	private bool CanUseLocalDeveloperTools(long peerId)
	{
		return false;
	}

	/// <summary>
	/// Any GUID format becomes 32 lowercase hex digits without dashes, and non-GUID input becomes
	/// an empty string.
	/// </summary>
	private static string NormalizeSessionToken(string value)
	{
		return Guid.TryParse(value, out var parsed) ? parsed.ToString("N") : string.Empty;
	}

	/// <summary>
	/// Returns 64 lowercase hex characters of SHA-256 over the UTF-8 bytes. This is the form used
	/// as the reconnect reservation key.
	/// </summary>
	private static string HashSessionToken(string token)
	{
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
	}

	/// <summary>
	/// Maps a gameplay player id back to its transport key by a linear scan, returning 0 when not
	/// found.
	/// </summary>
	private bool TryGetTransportPeer(long playerId, out long transportPeerId)
	{
		foreach (var pair in _acceptedPeers) {
			if (pair.Value.PlayerId == playerId) {
				transportPeerId = pair.Key;
				return true;
			}
		}
		transportPeerId = 0;
		return false;
	}

	/// <summary>
	/// Returns 0 when there is no party session, no leader, or the leader is not in the current
	/// room.
	/// </summary>
	private long ResolveLeaderPlayerId()
	{
		if (_partySession is null || _partySession.LeaderSessionId == 0)
			return 0;
		return CurrentRoomPeers()
			.Select(pair => pair.Value)
			.FirstOrDefault(peer => peer.PlayerSessionId == _partySession.LeaderSessionId)?.PlayerId ?? 0;
	}
}
