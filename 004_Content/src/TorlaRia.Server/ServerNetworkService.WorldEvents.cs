/*
 * Handles the server side of party and PvP flow and relays world-simulation output to connected
 * clients. Party and PvP updates are always sent as full snapshots to every peer in the current
 * room; a departed player with a reconnect reservation for this room still appears in them.
 * Readiness, run preparation and dungeon phase changes move `_partySession` and `_pvp` forward,
 * then rebroadcast. The world callbacks map a player id to a transport peer, check that peer's
 * readiness and send budget, then send on the reliable, critical, combat or snapshot path,
 * updating the shared transmit and serialization counters. Repeated malformed packets lead to a
 * reject message followed by a delayed disconnect.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TorlaRia.Networking;
using TorlaRia.Server.Core;
using ProtocolInventorySnapshot = TorlaRia.Shared.Protocol.PlayerInventorySnapshot;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server
{
    public partial class ServerNetworkService : Node
    {
        /// <summary>
        /// Starts the preparing step of a PvP run. It only proceeds when PvP allows preparation and
        /// the party session is in Hub or Ready.
        /// </summary>
        private void TryBeginPvpPreparation()
        {
            if (!_pvp.CanPrepare || _partySession is null || _partySession.Phase is not (PartySessionPhase.Hub or PartySessionPhase.Ready)) return;
            // The run id counter wraps and skips zero: a RunId of uint.MaxValue gives 0, which
            // becomes 1.
            uint nextRunId = _world.RunId + 1; if (nextRunId == 0) nextRunId = 1;
            // The leader is the room peer whose PlayerId equals `_partyLeaderPeerId`. It is null
            // if the leader is not currently in the room.
            PeerInputState? leader = CurrentRoomPeers().Select(pair => pair.Value).FirstOrDefault(value => value.PlayerId == _partyLeaderPeerId);
            // The two BeginPreparing calls short-circuit in order. If PvP accepted but the party
            // session refused, CancelToLobby rolls PvP back so the two do not disagree.
            if (leader is null || !_pvp.BeginPreparing(nextRunId) || _partySession.BeginPreparing(leader.PlayerSessionId, nextRunId, _world.ServerTick) != PartyCommandResultCode.Accepted)
            {
                _pvp.CancelToLobby();
                return;
            }
            // These prepared-travel fields record the pending PvP trip and its leader. The editor
            // command is cleared so no dungeon-editor trip is carried along.
            _preparedEditorCommand = null;
            _preparedTravelDestination = TravelDestination.Pvp;
            _preparedEditorLeaderPeerId = leader.PlayerId;
            _preparedRunId = nextRunId;
            _world.ClearAllPlayerMovementInputs();
            // Every peer gets the run id, load deadline, gameplay hash and the frozen roster,
            // widened to long for the message.
            BroadcastReliable(PacketCodec.EncodeRunPrepare(new RunPrepareMessage(_partySession.PartyId, nextRunId, _partySession.LoadDeadlineTick, BuildIdentity.GameplayHash, _partySession.FrozenRoster.Select(id => (long)id).ToArray())));
            BroadcastPartyState(); BroadcastPvpState();
        }

        private void BroadcastPvpState()
        {
            // Nothing is sent while PvP is closed and the room is empty. A closed phase with peers
            // present still broadcasts a lobby state.
            if (_pvp.Phase == PvpPhase.Closed && !CurrentRoomPeers().Any()) return;
            // The snapshot resolves each session id to a player id and name. It tries a live room
            // peer first, then a reconnect reservation whose room code matches case-insensitively,
            // and otherwise falls back to player id 0 and a default name.
            IReadOnlyList<PvpMemberState> members = _pvp.Snapshot(sessionId =>
            {
                PeerInputState? peer = CurrentRoomPeers().Select(pair => pair.Value).FirstOrDefault(peer => peer.PlayerSessionId == sessionId);
                if (peer is not null) return (peer.PlayerId, peer.DisplayName);
                ReconnectReservation? reservation = _reconnectReservations.Values.FirstOrDefault(item => item.PlayerSessionId == sessionId && string.Equals(item.RoomCode, RequireRoom().Code, StringComparison.OrdinalIgnoreCase));
                return reservation is not null ? (reservation.PlayerId, reservation.DisplayName) : (0L, "Oyuncu");
            });
            // Closed and Lobby phases encode the lobby message. Every other phase encodes the
            // match message with its tick deadlines, scores and winner.
            byte[] payload = _pvp.Phase is PvpPhase.Closed or PvpPhase.Lobby
                ? PacketCodec.EncodePvpLobbyState(new PvpLobbyStateMessage(_pvp.Revision, _pvp.Phase, _partyLeaderPeerId, members))
                : PacketCodec.EncodePvpMatchState(new PvpMatchStateMessage(_pvp.Revision, _pvp.RunId, _pvp.Phase, _pvp.StartAtTick, _pvp.EndsAtTick, _pvp.ResultEndsAtTick, _pvp.RedScore, _pvp.BlueScore, _pvp.Winner, members));
            // One payload is encoded and reused for every current room peer.
            foreach (long peerId in CurrentRoomPeers().Select(pair => pair.Key)) TrySendReliable(peerId, payload);
        }

        /// <summary>
        /// Applies a ready toggle for a peer. It returns PhaseLocked when there is no party session
        /// or the session refuses the change.
        /// </summary>
        private PartyCommandResultCode SetPartyReady(PeerInputState peer, bool ready)
        {
            if (_partySession is null) return PartyCommandResultCode.PhaseLocked;
            // A request that matches the session's current state still syncs the peer flag and is
            // accepted, without calling SetReady or logging, so repeated toggles are harmless.
            if (_partySession.IsReady(peer.PlayerSessionId) == ready) { peer.IsPartyReady = ready; return PartyCommandResultCode.Accepted; }
            if (!_partySession.SetReady(peer.PlayerSessionId, ready))
                return PartyCommandResultCode.PhaseLocked;
            // The peer flag is only changed after the session accepted, so the two cannot drift
            // apart on refusal.
            peer.IsPartyReady = ready;
            // Reverse lookup of the transport id by object identity, used only for the log line.
            // An unmatched peer logs as 0, the default key.
            long peerId = _acceptedPeers.FirstOrDefault(pair => ReferenceEquals(pair.Value, peer)).Key;
            GD.Print($"PARTY_READY peer={peerId} ready={ready} room={RequireRoom().Code}");
            return PartyCommandResultCode.Accepted;
        }

        /// <summary>
        /// Only the leader may start, and only with a non-empty room. A solo room skips the ready
        /// check. With three peers, all three must be ready, and that includes the leader.
        /// </summary>
        private bool CanStartPartyRun(long peerId)
        {
            return _acceptedPeers.TryGetValue(peerId, out PeerInputState? peer) &&
                   peer.PlayerId == _partyLeaderPeerId &&
                   CurrentRoomPeers().Any() &&
                   (CurrentRoomPeers().Count() == 1 || AreAllPartyMembersReady());
        }

        private bool AreAllPartyMembersReady()
        {
            // The Any check matters because All on an empty sequence returns true.
            return CurrentRoomPeers().Any() && CurrentRoomPeers().All(pair => pair.Value.IsPartyReady);
        }

        /// <summary>
        /// Drops the room's target-run ledger. A journal that never reached Completed is also
        /// deleted from the store; a completed journal is kept. The ledger reference is cleared
        /// either way.
        /// </summary>
        private void AbandonTargetRun()
        {
            RoomRuntime room = RequireRoom();
            TargetRunLedger? target = room.TargetRun;
            if (target is null)
            {
                return;
            }
            if (target.Journal.Phase != TargetRunJournalPhase.Completed)
            {
                _targetRunJournalStore.Delete(target.Journal.AttemptId);
            }
            room.TargetRun = null;
        }

        /// <summary>
        /// Maps a party session id to a player id and identity. It checks live room peers first,
        /// then reconnect reservations for this room.
        /// </summary>
        private bool TryResolveTargetParticipant(
            ulong sessionId,
            out long playerId,
            out GolgufusIdentity identity)
        {
            foreach (PeerInputState peer in CurrentRoomPeers().Select(pair => pair.Value))
            {
                if (peer.PlayerSessionId != sessionId)
                {
                    continue;
                }
                playerId = peer.PlayerId;
                identity = peer.Identity;
                return true;
            }
            foreach (ReconnectReservation reservation in _reconnectReservations.Values)
            {
                if (reservation.PlayerSessionId != sessionId || !string.Equals(reservation.RoomCode, RequireRoom().Code, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                playerId = reservation.PlayerId;
                identity = reservation.Identity;
                return true;
            }
            // Not found: the out values get a placeholder guest identity and the method returns
            // false.
            playerId = 0;
            identity = new GolgufusIdentity("guest:unknown", "Guest", null);
            return false;
        }

        /// <summary>
        /// Saves an inventory into personal progress. For the progression owner, the world's live
        /// progression is exported and the permanent fields from the stored snapshot are written
        /// back over it. For anyone else, only the inventory of the stored snapshot is replaced.
        /// </summary>
        private bool SaveInventoryForIdentity(string externalId, long playerId, ProtocolInventorySnapshot inventory)
        {
            if (externalId == _progressionOwnerId)
            {
                EvolvingProgressSnapshot permanent = PersonalProgressFor(externalId);
                return SavePersonalProgress(externalId, _world.ExportProgression(playerId) with
                {
                    OwnerInventory = inventory,
                    PermanentRewards = permanent.PermanentRewards,
                    LastFinalRewardAttemptId = permanent.LastFinalRewardAttemptId,
                    FinalRewardReceipts = permanent.FinalRewardReceipts,
                    EvolvingRuneRewardReceipts = permanent.EvolvingRuneRewardReceipts,
                    HasDallevexSlayerTitle = permanent.HasDallevexSlayerTitle
                });
            }
            return SavePersonalProgress(
                externalId,
                PersonalProgressFor(externalId) with { OwnerInventory = inventory });
        }

        /// <summary>
        /// Wipes a player's dungeon progress: rune inventory, receipts, stats and leaderboard
        /// scores. It then pushes the resulting inventory to the client.
        /// </summary>
        private void ResetPlayerForDungeonProgression(PeerInputState peer)
        {
            string externalId = peer.Identity.ExternalPlayerId;
            // The checks short-circuit: a blank external id stops before anything is cleared. The
            // rune inventory is cleared before the inventory is read, so the snapshot reflects the
            // cleared state.
            if (string.IsNullOrWhiteSpace(externalId) ||
                !_world.ClearRuneInventory(peer.PlayerId) ||
                !_world.TryGetInventory(peer.PlayerId, out ProtocolInventorySnapshot inventory))
            {
                GD.PushWarning("DUNGEON_RESET_INVENTORY_CLEAR_FAILED");
                return;
            }

            EvolvingProgressSnapshot permanent = PersonalProgressFor(externalId);
            // Both branches empty the final-reward and evolving-rune receipts. The owner branch
            // rebuilds from the live world export and keeps permanent rewards, the last attempt id
            // and the title. The other branch keeps the stored snapshot apart from inventory and
            // receipts.
            EvolvingProgressSnapshot savedProgress = externalId == _progressionOwnerId
                ? _world.ExportProgression(peer.PlayerId) with
                {
                    OwnerInventory = inventory,
                    PermanentRewards = permanent.PermanentRewards,
                    LastFinalRewardAttemptId = permanent.LastFinalRewardAttemptId,
                    FinalRewardReceipts = Array.Empty<FinalRewardReceipt>(),
                    EvolvingRuneRewardReceipts = Array.Empty<EvolvingRuneRewardReceipt>(),
                    HasDallevexSlayerTitle = permanent.HasDallevexSlayerTitle
                }
                : permanent with
                {
                    OwnerInventory = inventory,
                    FinalRewardReceipts = Array.Empty<FinalRewardReceipt>(),
                    EvolvingRuneRewardReceipts = Array.Empty<EvolvingRuneRewardReceipt>()
                };
            // A failed save only logs a warning; the stats and leaderboard resets still run.
            if (!SavePersonalProgress(externalId, savedProgress))
            {
                GD.PushWarning("DUNGEON_RESET_PROGRESS_SAVE_FAILED");
            }

            PlayerStatsSnapshot cleared = PlayerStatsTracker.Reset(StatsFor(externalId));
            UpdateCachedStats(externalId, cleared);
            // Stats are reset in the cache and then persisted right away, not left for a later
            // save.
            SaveDirtyStats();

            Dictionary<string, ulong> scores = PlayerLeaderboardScores.BuildReset();
            // External ids with the "user:" prefix go to the durable leaderboard, which is flushed
            // only if queuing succeeded. Other ids use the local leaderboard, and only when the
            // identity has a local credential.
            if (externalId.StartsWith("user:", StringComparison.Ordinal))
            {
                if (_leaderboard.SubmitDurably(peer.Identity, scores))
                {
                    _leaderboard.FlushPlayer(peer.Identity);
                }
                else
                {
                    GD.PushWarning("DUNGEON_RESET_LEADERBOARD_QUEUE_FAILED");
                }
            }
            else
            {
                LocalLeaderboardCredential? localCredential = peer.Identity.LocalLeaderboard;
                if (localCredential is not null)
                {
                    _localLeaderboard?.Submit(localCredential, scores);
                }
            }

            // Sends the client its post-reset inventory, tagged with the current run id.
            OnInventoryStateReady(
                peer.PlayerId,
                new InventoryStateMessage(_world.RunId, inventory, 0));
            GD.Print("DUNGEON_RESET_PLAYER_DATA player=" + externalId);
        }

        private void BroadcastPartyState()
        {
            // An empty room returns before the revision is bumped, so revisions only count sent
            // broadcasts.
            if (!CurrentRoomPeers().Any())
                return;

            _partyRevision++;
            var liveMembers = CurrentRoomPeers()
                .OrderBy(pair => pair.Value.JoinOrdinal)
                .Select(PartyMemberForPeer)
                .ToList();

            // Reservations for this room whose session is not already listed live are appended
            // from the reservation's stored data, keeping their last ready flag and title.
            foreach (ReconnectReservation reservation in _reconnectReservations.Values
                .Where(ReservationBelongsHere)
                .OrderBy(value => value.JoinOrdinal))
            {
                if (!liveMembers.Any(member => member.PlayerSessionId == reservation.PlayerSessionId))
                {
                    liveMembers.Add(new PartyMemberState(
                        reservation.PlayerId,
                        reservation.DisplayName,
                        reservation.IsPartyReady,
                        false,
                        reservation.PlayerSessionId,
                        PlayerEntityId(reservation.PlayerId),
                        PartyMemberFlags.None,
                        PersonalProgressFor(reservation.Identity.ExternalPlayerId).HasDallevexSlayerTitle));
                }
            }

            // The final order comes from CanonicalOrdinalForMember. The earlier join-ordinal
            // ordering only decides ties, because OrderBy is stable.
            PartyMemberState[] members = liveMembers.OrderBy(CanonicalOrdinalForMember).ToArray();

            // With no party session, the message carries party id 0, the Town phase and an empty
            // room code.
            byte[] payload = PacketCodec.EncodePartyState(new PartyStateMessage(
                _partyRevision,
                _partyLeaderPeerId,
                members,
                _partySession?.PartyId ?? 0,
                _partySession?.ProtocolPhase ?? PartyPhase.Town,
                _partySession?.RoomCode ?? string.Empty));
            foreach (long peerId in CurrentRoomPeers().Select(pair => pair.Key))
                TrySendReliable(peerId, payload);
        }

        /// <summary>
        /// An accepted peer is rejected when its invalid-packet count reaches 5: packets one to
        /// four only count, and the fifth and any later ones reject. A peer that is not in
        /// `_acceptedPeers` is rejected on the first invalid packet.
        /// </summary>
        private void RegisterInvalidPacket(long peerId, RejectReason reason)
        {
            if (_acceptedPeers.TryGetValue(peerId, out PeerInputState? state))
            {
                state.InvalidPacketCount++;
                if (state.InvalidPacketCount < 5)
                {
                    return;
                }
            }
            RejectPeer(peerId, reason);
        }

        private void RejectPeer(long peerId, RejectReason reason)
        {
            if (_peer is null)
                return;

            // The reject reason goes out reliably first. The disconnect waits 0.75 seconds on a
            // scene-tree timer, giving the queued reject message time to leave before the
            // connection drops.
            TrySendReliable(
                peerId,
                PacketCodec.EncodeControl(ControlMessage.Reject(reason)));
            GetTree().CreateTimer(0.75).Timeout += () =>
            {
                // The peer may have left or the host may have shut down during the delay, so
                // connection state and peer membership are checked again.
                if (_peer is not null &&
                    _peer.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Connected &&
                    Multiplayer.GetPeers().Contains((int)peerId))
                {
                    _peer.DisconnectPeer((int)peerId);
                }
            };
        }

        /// <summary>
        /// Encodes the world snapshot once and sends it to each accepted peer that is in the
        /// context room, ready and sendable. Serialization time is added to the window once; bytes
        /// and packets are added per recipient.
        /// </summary>
        private void OnSnapshotReady(WorldSnapshot snapshot)
        {
            long serializationStart = Stopwatch.GetTimestamp();
            byte[] payload = PacketCodec.EncodeSnapshot(snapshot);
            _serializationWindowMsec += Stopwatch.GetElapsedTime(serializationStart).TotalMilliseconds;
            foreach ((long peerId, PeerInputState state) in _acceptedPeers)
            {
                if (!ReferenceEquals(state.Room, _contextRoom) ||
                    !state.IsReady || !IsPeerSendable(peerId))
                    continue;
                _txWindowBytes += payload.Length;
                _txWindowPackets += 1;
                TrackTxLane(2, payload.Length);
                _bridge.SendSnapshot(peerId, payload);
            }
        }

        /// <summary>
        /// Sends an entity baseline to one player. The batch gets the peer's next batch sequence
        /// before encoding, so the sequence travels in the payload.
        /// </summary>
        private SnapshotSendResult OnEntityBaselineReady(long playerId, EntityBaselineBatch batch)
        {
            if (!TryGetTransportPeer(playerId, out long transportPeerId) ||
                !_acceptedPeers.TryGetValue(transportPeerId, out PeerInputState? state))
                return SnapshotSendResult.PeerUnavailable;

            EntityBaselineBatch stamped = batch with
            {
                BatchSequence = state.NextBaselineBatchSequence()
            };
            byte[] payload = PacketCodec.EncodeEntityBaseline(stamped);
            if (!TrySendBaseline(transportPeerId, payload))
                return SnapshotSendResult.PeerUnavailable;
            // The baseline is recorded with a millisecond timestamp only after a successful send.
            // A failed send returns PeerUnavailable and tracks nothing.
            state.TrackBaseline(stamped, Time.GetTicksMsec());
            return SnapshotSendResult.Sent;
        }

        private void OnEntityExitReady(long playerId, EntityExitBatch batch)
        {
            // Exit batches use the critical send path and are dropped silently when the player has
            // no transport peer.
            if (TryGetTransportPeer(playerId, out long transportPeerId))
                TrySendCritical(transportPeerId, PacketCodec.EncodeEntityExit(batch));
        }

        /// <summary>
        /// Asks whether a snapshot of the given size fits the peer's budget right now. Priority
        /// requests draw on the priority allowance and others on the entity allowance. A refusal
        /// returns BudgetDropped, while a missing, unready or unsendable peer returns
        /// PeerUnavailable.
        /// </summary>
        private SnapshotSendResult OnEntitySnapshotAdmissionRequested(
            long playerId,
            int bytes,
            bool priority)
        {
            if (!TryGetTransportPeer(playerId, out long transportPeerId) ||
                !_acceptedPeers.TryGetValue(transportPeerId, out PeerInputState? state) ||
                !state.IsReady || !IsPeerSendable(transportPeerId))
                return SnapshotSendResult.PeerUnavailable;

            ulong now = Time.GetTicksMsec();
            bool allowed = priority
                ? state.AllowPrioritySnapshotBytes(bytes, now)
                : state.AllowEntitySnapshotBytes(bytes, now);
            return allowed ? SnapshotSendResult.Sent : SnapshotSendResult.BudgetDropped;
        }

        /// <summary>
        /// Sends an entity snapshot under the same peer checks as admission. It times the encoding
        /// and adds the payload to the transmit counters on lane 2.
        /// </summary>
        private SnapshotSendResult OnEntitySnapshotReady(long playerId, EntitySnapshotBatch batch)
        {
            if (!TryGetTransportPeer(playerId, out long transportPeerId) ||
                !_acceptedPeers.TryGetValue(transportPeerId, out PeerInputState? state) ||
                !state.IsReady || !IsPeerSendable(transportPeerId))
                return SnapshotSendResult.PeerUnavailable;

            long serializationStart = Stopwatch.GetTimestamp();
            byte[] payload = PacketCodec.EncodeEntitySnapshot(batch);
            _serializationWindowMsec += Stopwatch.GetElapsedTime(serializationStart).TotalMilliseconds;
            _txWindowBytes += payload.Length;
            _txWindowPackets += 1;
            TrackTxLane(2, payload.Length);
            _bridge.SendSnapshot(transportPeerId, payload);
            return SnapshotSendResult.Sent;
        }

        private void OnAbilityResolvedReady(long playerId, AbilityResolvedMessage message)
        {
            if (!TryGetTransportPeer(playerId, out long transportPeerId)) return;
            // The result is cached with a timestamp when the peer state exists. The critical send
            // is attempted even if it does not.
            if (_acceptedPeers.TryGetValue(transportPeerId, out PeerInputState? state))
                state.CacheAbilityResult(message, Time.GetTicksMsec());
            TrySendCritical(transportPeerId, PacketCodec.EncodeAbilityResolved(message));
        }

        /// <summary>
        /// Forwards the dungeon state to its player, then applies run-level bookkeeping and
        /// party-session transitions.
        /// </summary>
        private void OnDungeonStateReady(long playerId, DungeonStateMessage message)
        {
            if (TryGetTransportPeer(playerId, out long transportPeerId))
                TrySendCritical(
                    transportPeerId,
                    PacketCodec.EncodeDungeonState(message));
            // The run summary is logged once per run id on Completed or Failed;
            // `_lastRunSummaryRunId` suppresses repeats. Here stats are committed only on failure,
            // and dirty stats are saved in both cases.
            if ((message.Phase == DungeonPhase.Completed || message.Phase == DungeonPhase.Failed) &&
                _lastRunSummaryRunId != message.RunId)
            {
                _lastRunSummaryRunId = message.RunId;
                if (message.Phase == DungeonPhase.Failed)
                    CommitRunStats();
                SaveDirtyStats();
                GD.Print(
                    $"RUN_SUMMARY run={message.RunId} phase={message.Phase} party_size={_world.RunPartySize} " +
                    $"elite_spawned={_world.RunEliteSpawns} elite_killed={_world.RunEliteKills} elite_avg_kill_ticks={_world.RunEliteAverageKillTicks} " +
                    $"boss_spawned={_world.RunBossSpawns} boss_killed={_world.RunBossKills} boss_avg_kill_ticks={_world.RunBossAverageKillTicks} " +
                    $"dmg_normal={_world.RunDamageToPlayersNormal} dmg_elite={_world.RunDamageToPlayersElite} dmg_boss={_world.RunDamageToPlayersBoss} " +
                    $"telegraphs_resolved={_world.RunTelegraphsResolved} telegraphs_hit={_world.RunTelegraphsHit}");
            }
            // Runs for every Failed message. A repeat finds the ledger already null and does
            // nothing.
            if (message.Phase == DungeonPhase.Failed) AbandonTargetRun();
            if (_partySession is null)
                return;
            // Party transitions are deduplicated on the (run id, phase) pair, so a repeated state
            // does not complete the session twice or rebroadcast.
            if (_lastPartyDungeonRunId == message.RunId &&
                _lastPartyDungeonPhase == message.Phase)
                return;
            _lastPartyDungeonRunId = message.RunId;
            _lastPartyDungeonPhase = message.Phase;
            switch (message.Phase)
            {
                case DungeonPhase.Completed:
                    _partySession.Complete(true);
                    break;
                case DungeonPhase.Failed:
                    _partySession.Complete(false);
                    break;
                // Town only counts as a return when the session was in a run or had finished one.
                // It then commits stats, returns the session to town and drops the target run; any
                // other session phase leaves without a broadcast.
                case DungeonPhase.Town:
                    if (_partySession.Phase is PartySessionPhase.InRun or PartySessionPhase.Completed or PartySessionPhase.Failed)
                    {
                        CommitRunStats();
                        _partySession.ReturnTown();
                        AbandonTargetRun();
                        break;
                    }
                    return;
                default:
                    return;
            }
            // Reached only after Completed, Failed or an accepted Town return, so every party
            // transition is followed by a full party broadcast.
            BroadcastPartyState();
        }

        private void OnDungeonEditorStateReady(
            long playerId,
            DungeonEditorStateMessage message)
        {
            // Editor state and results use the reliable path and are dropped when the player has
            // no transport peer.
            if (TryGetTransportPeer(playerId, out long transportPeerId))
                TrySendReliable(
                    transportPeerId,
                    PacketCodec.EncodeDungeonEditorState(message));
        }

        private void OnDungeonEditorResultReady(
            long playerId,
            DungeonEditorResultMessage message)
        {
            if (TryGetTransportPeer(playerId, out long transportPeerId))
                TrySendReliable(
                    transportPeerId,
                    PacketCodec.EncodeDungeonEditorResult(message));
        }

        private void OnRuneEffectsReady(long playerId, RuneEffectBatch batch)
        {
            // Rune effects and combat events use the combat send path instead of reliable or
            // critical.
            if (TryGetTransportPeer(playerId, out long transportPeerId))
                TrySendCombat(transportPeerId, PacketCodec.EncodeRuneEffects(batch));
        }

        private void OnCombatEventsReady(long playerId, CombatEventBatch batch)
        {
            if (TryGetTransportPeer(playerId, out long transportPeerId))
                TrySendCombat(transportPeerId, PacketCodec.EncodeCombatEvents(batch));
        }
    }
}
