/*
 * Runs per-room server work for a partial network service: it advances party preparation and PvP
 * state on each tick, and it routes each received reliable or input packet to a handler.
 * TickCurrentRoom reacts to the party session's tick result by either cancelling or committing a
 * held run start. The held start lives in the prepared command, travel destination, leader peer
 * and run id fields, which the editor-command branch of OnReliableReceived fills. Both receive
 * methods first switch the context room to the sender's room and count the payload toward the
 * receive window. They then try decoders in a fixed order and stop at the first match, and
 * per-peer sequence fields turn away repeated or older commands before any state changes.
 */
using System;
using System.Linq;
using TorlaRia.Server.Core;
using TorlaRia.Shared.Protocol;
using Godot;

namespace TorlaRia.Server;

public partial class ServerNetworkService : Node
{
    /// <summary>
    /// Runs once per tick for the current room. Party preparation is resolved first. The PvP tick
    /// at the end runs whether or not a party session exists, unless the PvP start branch returns
    /// early.
    /// </summary>
    private void TickCurrentRoom()
    {
        // When the session store is null, intent transport falls back to a single
        // local room so Dev Shell remains useful in isolated development.
        if (_partySession is not null)
        {
            // Only the Cancelled and Started results are acted on here; any other result keeps the
            // held command, destination and run id for a later tick.
            var preparation = _partySession.Tick(_world!.ServerTick);
            if (preparation == PartyTickResult.Cancelled)
            {
                // A PvP match still in Preparing goes back to its lobby, so it does not stay tied
                // to a run that will not start.
                if (_pvp.Phase == PvpPhase.Preparing) _pvp.CancelToLobby();
                // The cancel message is broadcast only when a start was held. It carries the held
                // run id, which is still set at this point because the fields are cleared only
                // afterwards.
                if (_preparedEditorCommand.HasValue || _preparedTravelDestination.HasValue)
                    BroadcastReliable(PacketCodec.EncodeRunPrepareCancelled(new RunPrepareCancelledMessage(_partySession.PartyId,
                        _preparedRunId, PartyCommandResultCode.LoadTimeout)));
                // The leader whose start command was held gets a RunAlreadyActive rejection for
                // that exact command.
                if (_preparedEditorCommand.HasValue)
                    _world!.RejectDungeonEditor(
                        _preparedEditorLeaderPeerId,
                        _preparedEditorCommand.Value,
                        DungeonEditorResultCode.RunAlreadyActive);
                // All four held fields are cleared together, with zero meaning no leader and no
                // run. A leftover value would let a later Started result commit a cancelled start.
                _preparedEditorCommand = null;
                _preparedTravelDestination = null;
                _preparedEditorLeaderPeerId = 0;
                _preparedRunId = 0;
                // Ready flags are resynchronised before party and PvP state are broadcast, so both
                // broadcasts reflect the cancelled preparation.
                SynchronizePartyReadyFlags();
                BroadcastPartyState();
                BroadcastPvpState();
                GD.Print($"DUNGEON_PREPARATION_CANCELLED room={RequireRoom().Code} reason=load_timeout " +
                    $"party_phase={_partySession.Phase} world_phase={_world!.Phase}");
            }
            // A Started result either launches PvP combat or commits the held dungeon start.
            if (preparation == PartyTickResult.Started)
            {
                // The PvP path clears the held fields and returns early, so no editor command or
                // travel is applied for it.
                if (_pvp.Phase == PvpPhase.Countdown)
                {
                    // Because this branch returns, this is the only PvP tick of this call; the
                    // tick at the end of the method is not reached.
                    _pvp.Tick(_world!.ServerTick);
                    _world.StartPvpCombat();
                    _preparedEditorCommand = null;
                    _preparedTravelDestination = null;
                    _preparedEditorLeaderPeerId = 0;
                    _preparedRunId = 0;
                    // Readiness is reset for every peer in the room, so a following round needs
                    // fresh ready votes.
                    foreach (PeerInputState member in CurrentRoomPeers().Select(pair => pair.Value)) member.IsPartyReady = false;
                    BroadcastPartyState();
                    BroadcastPvpState();
                    GD.Print($"PVP_STARTED players={CurrentRoomPeers().Count()} run={_world!.RunId} room={RequireRoom().Code}");
                    return;
                }
                // The held values are copied into locals and the fields cleared before any commit
                // step, so every early return below leaves no held start behind.
                long acceptedPeerId = _preparedEditorLeaderPeerId;
                DungeonEditorCommandMessage? atomicCommand = _preparedEditorCommand;
                TravelDestination? preparedTravel = _preparedTravelDestination;
                uint committedRunId = _preparedRunId;
                _preparedEditorCommand = null;
                _preparedTravelDestination = null;
                _preparedEditorLeaderPeerId = 0;
                _preparedRunId = 0;
                // The phase is captured before the command runs. A move from Town to another phase
                // is what later counts as the run actually starting.
                DungeonRunPhase phaseBeforeCommit = _world!.Phase;
                // Only travel to the target dungeon writes a recovery entry; editor commands and
                // other destinations skip this step.
                if (preparedTravel == TravelDestination.TargetDungeon)
                {
                    // Recovery state is durable before the phase command. A crash between
                    // these two writes can otherwise disagree with the active generation.
                    if (!TryCommitTargetEntry(committedRunId))
                    {
                        // When the entry cannot be written, the started run is aborted before any
                        // phase command runs, so the world stays in its prior phase.
                        _partySession.AbortStartedRun();
                        BroadcastReliable(PacketCodec.EncodeRunPrepareCancelled(
                            new RunPrepareCancelledMessage(
                                _partySession.PartyId,
                                committedRunId,
                                PartyCommandResultCode.InvalidRun)));
                        SynchronizePartyReadyFlags();
                        BroadcastPartyState();
                        GD.PushWarning($"TARGET_ENTRY_ABORTED run={committedRunId} reason=journal_unavailable");
                        return;
                    }
                }

                // An editor command takes precedence over travel. The editor command counts only
                // on Accepted, and travel only when TryTravel returns true. With neither held,
                // applied is false and the start is aborted.
                bool applied = atomicCommand.HasValue
                    ? _world.SubmitDungeonEditor(acceptedPeerId, atomicCommand.Value).Result == DungeonEditorResultCode.Accepted
                    : preparedTravel.HasValue && _world.TryTravel(acceptedPeerId, preparedTravel.Value);
                if (!applied)
                {
                    // Keep recovery tracking aligned with the persisted commit. A failed
                    // phase command must not leave this room polling a non-active run.
                    if (preparedTravel == TravelDestination.TargetDungeon) RollBackCommittedTargetEntry();
                    // Clients are told InvalidRun together with the committed run id, which is the
                    // id they prepared for.
                    _partySession.AbortStartedRun();
                    BroadcastReliable(PacketCodec.EncodeRunPrepareCancelled(new RunPrepareCancelledMessage(_partySession.PartyId,
                        committedRunId,
                        PartyCommandResultCode.InvalidRun)));
                    SynchronizePartyReadyFlags();
                    BroadcastPartyState();
                    GD.PushWarning($"DUNGEON_START_ABORTED peer={acceptedPeerId} run={_world.RunId}");
                    return;
                }
                // Stats and readiness are reset only on a real Town-to-run transition. An accepted
                // command that leaves the world in Town, or that ran from another phase, starts no
                // stats.
                if (phaseBeforeCommit == DungeonRunPhase.Town && _world.Phase != DungeonRunPhase.Town)
                {
                    StartRunStats();
                    foreach (PeerInputState member in CurrentRoomPeers().Select(pair => pair.Value)) member.IsPartyReady = false;
                    BroadcastPartyState();
                    GD.Print($"DUNGEON_STARTED peer={acceptedPeerId} players={CurrentRoomPeers().Count()} run={_world!.RunId} room={RequireRoom().Code}");
                }
            }
        }
        // Runs in every call that did not return early above, with or without a party session.
        var pvpResult = _pvp.Tick(_world!.ServerTick);
        // Completed ends combat in the world but keeps the PvP state open. ReturnTown moves the
        // world to Town, returns the party, closes PvP and then rebroadcasts.
        if (pvpResult == PvpTickResult.Completed)
        {
            _world.FinishPvpCombat();
            BroadcastPvpState();
        }
        else if (pvpResult == PvpTickResult.ReturnTown)
        {
            // Party return and PvP close follow the world travel, so the broadcasts below describe
            // town state.
            _world.TryTravel(TravelDestination.Town);
            _partySession?.ReturnTown();
            _pvp.Close();
            SynchronizePartyReadyFlags();
            BroadcastPartyState();
            BroadcastPvpState();
        }
    }

    /// <summary>
    /// A new transport peer is only recorded as pending, together with its connect time in
    /// milliseconds. Acceptance goes through the Hello case in OnReliableReceived.
    /// </summary>
    private void OnPeerConnected(long peerId)
    {
        _pendingPeers[peerId] = Time.GetTicksMsec();
        GD.Print($"PEER_CONNECTED peer={peerId} pending={_pendingPeers.Count}");
    }

    private void OnPeerDisconnected(long peerId)
    {
        // A transport drop keeps reconnect data. An explicit Disconnect message instead removes
        // the peer with preserveReconnect set to false.
        RemoveAcceptedPeer(peerId, preserveReconnect: true);
    }

    /// <summary>
    /// Handles one reliable packet. Decoders are tried in a fixed order, and the first match
    /// handles the packet and returns. A payload that matches none is registered as invalid, or as
    /// a protocol mismatch when its readable version differs.
    /// </summary>
    private void OnReliableReceived(long senderId, byte[] payload)
    {
        // The handlers below act on the sender's room. For a sender that has not been accepted,
        // the previous context room is left as it was.
        if (_acceptedPeers.TryGetValue(senderId, out PeerInputState publicState))
            _contextRoom = publicState.Room;

        // Every payload counts toward the receive window, including payloads rejected later.
        // Reliable traffic is lane 0 and input traffic is lane 1.
        _rxWindowBytes += payload.Length;
        _rxWindowPackets += 1;
        TrackRxLane(lane: 0, payload.Length);

        ControlMessage control = default;
        // Control packets are decoded first. Apart from Hello, each case requires an accepted
        // peer. An unaccepted Ping, ClientReady or Disconnect, or an unlisted kind, falls through
        // the switch, fails every later accepted-peer check and ends as an invalid packet.
        if (PacketCodec.TryDecodeControl(payload, out control))
        {
            switch (control.Kind)
            {
                case PacketKind.Hello:
                    TryAdmit(senderId, control);
                    return;
                case PacketKind.Ping when _acceptedPeers.ContainsKey(senderId):
                    TrySendReliable(senderId, PacketCodec.EncodeControl(ControlMessage.Pong(control.Nonce)));
                    return;
                // ClientReady clears the ready deadline and is echoed back as acknowledgement.
                // OnInputReceived ignores a peer's packets until this flag is set.
                case PacketKind.ClientReady when _acceptedPeers.TryGetValue(senderId, out PeerInputState state):
                    state.IsReady = true;
                    state.ReadyDeadlineMsec = 0;
                    TrySendReliable(senderId, PacketCodec.EncodeControl(ControlMessage.ClientReady()));
                    GD.Print($"CLIENT_READY peer={senderId}");
                    return;
                case PacketKind.Disconnect when _acceptedPeers.ContainsKey(senderId):
                    RemoveAcceptedPeer(senderId, preserveReconnect: false);
                    // ENet must not be reentered synchronously from this callback.
                    Callable.From(() =>
                    {
                        // The deferred call re-checks that the transport is still connected and
                        // still lists the peer, since either may change before it runs. The long
                        // id is narrowed to the int peer id Godot uses.
                        if (_peer is not null &&
                            _peer.GetConnectionStatus() == MultiplayerPeer.ConnectionStatus.Connected &&
                            Multiplayer.GetPeers().Contains((int)senderId))
                            _peer.DisconnectPeer((int)senderId);
                    }).CallDeferred();
                    return;
            }
        }

        // PvP commands keep their own sequence. A repeated or older sequence is answered with
        // PhaseLocked, and the stored sequence does not move.
        if (_acceptedPeers.TryGetValue(senderId, out var pvpState) &&
            PacketCodec.TryDecodePvpCommand(payload, out var pvpCommand))
        {
            if (pvpState.HasPvpCommandSequence && !SequenceMath.IsNewer(pvpCommand.Sequence, pvpState.LastPvpCommandSequence))
            {
                TrySendReliable(senderId, PacketCodec.EncodePvpCommandResult(new PvpCommandResultMessage(
                    pvpCommand.Sequence,
                    pvpCommand.Kind,
                    PvpCommandResultCode.PhaseLocked)));
                return;
            }
            // The sequence is recorded before handling, so a command the handler rejects still
            // cannot be resent under the same number.
            pvpState.HasPvpCommandSequence = true;
            pvpState.LastPvpCommandSequence = pvpCommand.Sequence;
            var code = HandlePvpCommand(pvpState, pvpCommand);
            TrySendReliable(senderId, PacketCodec.EncodePvpCommandResult(new PvpCommandResultMessage(pvpCommand.Sequence, pvpCommand.Kind, code)));
            // Only an accepted PvP command rebroadcasts state and tries to begin PvP preparation.
            if (code == PvpCommandResultCode.Accepted)
            {
                BroadcastPvpState();
                BroadcastPartyState();
                TryBeginPvpPreparation();
            }
            return;
        }

        // Travel requests have no sequence check in this method and go straight to TryPartyTravel.
        if (_acceptedPeers.ContainsKey(senderId) &&
            PacketCodec.TryDecodeTravel(payload, out var destination))
        {
            TryPartyTravel(senderId, destination);
            return;
        }

        if (_acceptedPeers.TryGetValue(senderId, out var partyState) &&
            PacketCodec.TryDecodePartyCommand(payload, out var partyCommand))
        {
            // A stale party command gets StaleSequence along with the current party id (0 with no
            // session) and the world run id, so the sender can resync.
            if (partyState.HasPartyCommandSequence &&
                !SequenceMath.IsNewer(partyCommand.Sequence, partyState.LastPartyCommandSequence))
            {
                TrySendReliable(senderId, PacketCodec.EncodePartyCommandResult(new PartyCommandResultMessage(
                    partyCommand.Sequence,
                    partyCommand.Kind,
                    PartyCommandResultCode.StaleSequence,
                    _partySession?.PartyId ?? 0,
                    _world!.RunId)));
                return;
            }
            partyState.HasPartyCommandSequence = true;
            partyState.LastPartyCommandSequence = partyCommand.Sequence;
            var code = HandlePartyCommand(partyState, partyCommand);
            TrySendReliable(senderId, PacketCodec.EncodePartyCommandResult(new PartyCommandResultMessage(
                partyCommand.Sequence,
                partyCommand.Kind,
                code,
                _partySession?.PartyId ?? 0,
                _world!.RunId)));
            if (code == PartyCommandResultCode.Accepted) BroadcastPartyState();
            return;
        }

        if (_acceptedPeers.TryGetValue(senderId, out var readyState) &&
            PacketCodec.TryDecodePartyReady(payload, out var readiness))
        {
            // Ready toggles are ignored outside town or when the party is not in Hub or Ready.
            // With no session the property pattern fails, so the packet is also ignored.
            if (_world!.Phase != DungeonRunPhase.Town ||
                _partySession is not { Phase: PartySessionPhase.Hub or PartySessionPhase.Ready })
                return;
            // Sending the current value again returns before any broadcast, so duplicate toggles
            // cause no traffic.
            if (readyState.IsPartyReady == readiness.Ready) return;
            readyState.IsPartyReady = readiness.Ready;
            _partySession?.SetReady(readyState.PlayerSessionId, readiness.Ready);
            BroadcastPartyState();
            GD.Print($"PARTY_READY peer={senderId} ready={readiness.Ready}");
            return;
        }

        if (_acceptedPeers.ContainsKey(senderId) &&
            PacketCodec.TryDecodeClientRunLoaded(payload, out var loaded))
        {
            // MarkLoaded must accept the peer's loaded run id at the current tick. With no session
            // the call is skipped and treated as false, and nothing is broadcast.
            if (_acceptedPeers.TryGetValue(senderId, out var loadedState) &&
                (_partySession?.MarkLoaded(loadedState.PlayerSessionId, loaded.RunId, _world!.ServerTick) ?? false))
            {
                // Once this mark moves the session to Starting, the start is announced. A PvP
                // match still in Preparing first enters its countdown, and then every peer gets
                // RunStart with the session's start tick.
                if (_partySession.Phase == PartySessionPhase.Starting)
                {
                    if (_pvp.Phase == PvpPhase.Preparing)
                    {
                        _pvp.BeginCountdown(_world!.ServerTick);
                        // Teams are keyed by PlayerId and looked up by PlayerSessionId.
                        // ToDictionary throws if two room peers share a PlayerId.
                        var teams = CurrentRoomPeers().ToDictionary(
                            pair => pair.Value.PlayerId,
                            pair => _pvp.TeamOf(pair.Value.PlayerSessionId));
                        // If the world refuses the countdown, both PvP and the started run are
                        // rolled back and no RunStart is sent.
                        if (!_world.BeginPvpCountdown(teams, _pvp.StartAtTick))
                        {
                            _pvp.CancelToLobby();
                            _partySession.AbortStartedRun();
                            BroadcastPvpState();
                            BroadcastPartyState();
                            return;
                        }
                        BroadcastPvpState();
                    }
                    BroadcastReliable(PacketCodec.EncodeRunStart(new RunStartMessage(
                        _partySession.PartyId,
                        loaded.RunId,
                        _partySession.StartAtTick)));
                }
                BroadcastPartyState();
            }
            return;
        }

        if (_acceptedPeers.ContainsKey(senderId) &&
            PacketCodec.TryDecodeInventoryCommand(payload, out var invCommand))
        {
            // Inventory changes are refused while a run is preparing or starting. After that
            // check, stale sequences are dropped silently with no reply.
            var state = _acceptedPeers[senderId];
            var phase = _partySession?.Phase;
            if (phase is PartySessionPhase.Preparing or PartySessionPhase.Starting) return;
            if (state.HasInventorySequence && !SequenceMath.IsNewer(invCommand.Sequence, state.LastInventorySequence)) return;
            state.HasInventorySequence = true;
            state.LastInventorySequence = invCommand.Sequence;
            // DeveloperGrant is applied only for peers allowed local developer tools. Other peers
            // are logged and ignored, but their sequence number is already consumed.
            if (invCommand.Kind == InventoryCommandKind.DeveloperGrant)
            {
                if (CanUseLocalDeveloperTools(senderId)) _world.GrantDeveloperRunes(state.PlayerId, invCommand.AbilityId);
                else GD.PushWarning($"Rejected non-local developer inventory request from peer {senderId}.");
            }
            else _world.SubmitInventory(state.PlayerId, invCommand);
            // In the PvP lobby an equipment change is reported to the PvP state and readiness is
            // resynchronised before both states are broadcast.
            if (_pvp.Phase == PvpPhase.Lobby)
            {
                _pvp.NotifyEquipmentChanged();
                SynchronizePartyReadyFlags();
                BroadcastPartyState();
                BroadcastPvpState();
            }
            return;
        }

        if (_acceptedPeers.ContainsKey(senderId) &&
            PacketCodec.TryDecodeDungeonEditorCommand(payload, out var editorCommand))
        {
            var state = _acceptedPeers[senderId];
            // Stale editor commands are dropped without any result.
            if (state.HasEditorSequence && !SequenceMath.IsNewer(editorCommand.Sequence, state.LastEditorSequence)) return;
            state.HasEditorSequence = true;
            state.LastEditorSequence = editorCommand.Sequence;
            // Three command kinds start a run; every other kind is a configuration edit.
            bool startsRun = editorCommand.Kind is
                DungeonEditorCommandKind.StartProgression or
                DungeonEditorCommandKind.StartCheckpointReplay or
                DungeonEditorCommandKind.StartTest;
            // A run start from a non-leader while the room is idle in town with PvP closed becomes
            // an activity request to the party. The sender is answered with the Accepted code
            // through RejectDungeonEditor, and no run is prepared.
            if (startsRun && state.PlayerId != _partyLeaderPeerId &&
                _world!.Phase == DungeonRunPhase.Town &&
                _partySession is { Phase: PartySessionPhase.Hub or PartySessionPhase.Ready } && _pvp.Phase == PvpPhase.Closed)
            {
                PartyActivityKind kind = editorCommand.Kind switch
                {
                    DungeonEditorCommandKind.StartTest => PartyActivityKind.TestRun,
                    DungeonEditorCommandKind.StartCheckpointReplay => PartyActivityKind.CheckpointRun,
                    _ => PartyActivityKind.ProgressionRun,
                };
                // For a checkpoint replay, the extra byte is the command's value plus one, clamped
                // to 1..255. For example, 0 gives 1, 10 gives 11, and 300 gives 255. Other kinds
                // send 0.
                NotifyActivityRequest(state, kind,
                    editorCommand.Kind == DungeonEditorCommandKind.StartCheckpointReplay
                        ? (byte)Math.Clamp(editorCommand.Value.Value + 1, 1, 255) : (byte)0);
                _world.RejectDungeonEditor(state.PlayerId, editorCommand, DungeonEditorResultCode.Accepted);
                return;
            }
            // While a start is preparing or starting, every editor command is refused, whether or
            // not it comes from the leader.
            if (_partySession?.Phase is PartySessionPhase.Preparing or PartySessionPhase.Starting)
            {
                _world.RejectDungeonEditor(state.PlayerId, editorCommand, DungeonEditorResultCode.RunAlreadyActive);
                return;
            }
            // A leader's start still needs CanStartPartyRun to pass and PvP to be closed. The log
            // records the leader, member count and readiness behind the refusal.
            if (startsRun && (!CanStartPartyRun(senderId) || _pvp.Phase != PvpPhase.Closed))
            {
                _world.RejectDungeonEditor(state.PlayerId, editorCommand, DungeonEditorResultCode.RunAlreadyActive);
                GD.Print($"DUNGEON_START_REJECTED peer={senderId} leader={_partyLeaderPeerId} members={CurrentRoomPeers().Count()} all_ready={AreAllPartyMembersReady()}");
                return;
            }
            // Non-start edits are limited to the leader, except ResetProgression, which any member
            // may send.
            if (!startsRun && editorCommand.Kind != DungeonEditorCommandKind.ResetProgression && state.PlayerId != _partyLeaderPeerId)
            {
                _world.RejectDungeonEditor(state.PlayerId, editorCommand, DungeonEditorResultCode.RunAlreadyActive);
                return;
            }

            if (startsRun)
            {
                EnsurePartySession();
                // The next run id is the current one plus one, with 0 skipped: in the default
                // unchecked context uint.MaxValue plus one wraps to 0 and then becomes 1.
                uint committedRunId = _world.RunId + 1;
                if (committedRunId == 0) committedRunId = 1;
                // On any result other than Accepted, the command is refused before the held fields
                // are written, so TickCurrentRoom has nothing to commit.
                if (_partySession!.BeginPreparing(
                    _acceptedPeers[senderId].PlayerSessionId,
                    committedRunId,
                    _world.ServerTick) != PartyCommandResultCode.Accepted)
                {
                    _world.RejectDungeonEditor(state.PlayerId, editorCommand, DungeonEditorResultCode.RunAlreadyActive);
                    return;
                }
                // TickCurrentRoom commits these held values on Started or discards them on
                // Cancelled. A held editor command takes precedence over travel at commit.
                _preparedEditorCommand = editorCommand;
                _preparedEditorLeaderPeerId = _acceptedPeers[senderId].PlayerId;
                _preparedRunId = committedRunId;
                // Every player's movement input is cleared so no character keeps moving while
                // clients load.
                _world.ClearAllPlayerMovementInputs();
                // RunPrepare tells every peer the party, run id, load deadline, gameplay hash and
                // frozen roster, with the roster widened to long ids.
                BroadcastReliable(PacketCodec.EncodeRunPrepare(new RunPrepareMessage(
                    _partySession.PartyId,
                    committedRunId,
                    _partySession.LoadDeadlineTick,
                    BuildIdentity.GameplayHash,
                    _partySession.FrozenRoster.Select(id => (long)id).ToArray())));
                BroadcastPartyState();
                GD.Print($"DUNGEON_PREPARING peer={senderId} players={_partySession.FrozenPartySize} run={committedRunId}");
            }
            else
            {
                // Non-start edits apply at once. On Accepted, a progression reset also resets the
                // sender, and the session is told the configuration changed before readiness is
                // resynchronised.
                var editorResult = _world.SubmitDungeonEditor(_acceptedPeers[senderId].PlayerId, editorCommand);
                if (editorResult.Result == DungeonEditorResultCode.Accepted)
                {
                    if (editorCommand.Kind == DungeonEditorCommandKind.ResetProgression)
                        ResetPlayerForDungeonProgression(state);
                    _partySession?.NotifyConfigurationChanged();
                    SynchronizePartyReadyFlags();
                    BroadcastPartyState();
                }
            }
            return;
        }

        // A payload that no decoder accepted is classified here. A readable version that differs
        // from the protocol version counts as a mismatch; anything else counts as an invalid
        // packet.
        var versionRejected = PacketCodec.TryReadVersion(payload, out var rejectedVersion) && rejectedVersion != ProtocolConstants.Version;
        RejectReason rejectReason = versionRejected
            ? RejectReason.ProtocolMismatch
            : RejectReason.InvalidPacket;
        RegisterInvalidPacket(senderId, rejectReason);
    }

    /// <summary>
    /// Handles the input lane. Only accepted peers that sent ClientReady are served, and nothing is
    /// processed while a run is preparing or starting. Quality reports, baseline acks and resync
    /// requests are handled before the rate limit, so AllowInputPacket limits only gameplay input
    /// packets.
    /// </summary>
    private void OnInputReceived(long senderId, byte[] payload)
    {
        if (_acceptedPeers.TryGetValue(senderId, out PeerInputState publicState))
            _contextRoom = publicState.Room;

        _rxWindowBytes += payload.Length;
        _rxWindowPackets += 1;
        TrackRxLane(lane: 1, payload.Length);

        if (!_acceptedPeers.TryGetValue(senderId, out var peerState)) return;
        if (!peerState.IsReady) return;
        var phase = _partySession?.Phase;
        if (phase is PartySessionPhase.Preparing or PartySessionPhase.Starting) return;

        if (PacketCodec.TryDecodeNetworkQualityReport(payload, out var quality))
        {
            NetworkQualityDecision decision = peerState.UpdateNetworkQuality(quality);
            if (!decision.Accepted) return; // Stale or replayed quality reports must not move the mode.

            // Receive-side policy follows the client's own measurements.
            _world!.SetSnapshotNetworkMode(peerState.PlayerId, peerState.NetworkMode switch
            {
                NetworkQualityMode.Recovery => SnapshotNetworkMode.Recovery,
                NetworkQualityMode.Constrained => SnapshotNetworkMode.Constrained,
                _ => SnapshotNetworkMode.Normal,
            });
            if (decision.ModeChanged)
            {
                // The log trigger prefers heavy signals over bad ones. Flag names are joined with
                // a bar and lowercased, so a list printed as "A, B" becomes "a|b", and no signal
                // prints healthy.
                var signals = decision.HeavySignals != NetworkQualitySignal.None
                    ? decision.HeavySignals
                    : decision.BadSignals;
                string trigger = signals == NetworkQualitySignal.None
                    ? "healthy"
                    : signals.ToString().Replace(", ", "|").ToLowerInvariant();
                // Invariant formatting keeps the decimal separators in this log line independent
                // of server culture.
                GD.Print(FormattableString.Invariant(
                    $"PEER_NETWORK_MODE peer={senderId} previous={decision.PreviousMode} mode={decision.Mode} seq={quality.Sequence} trigger={trigger} loss={quality.LossPercent:0.0} jitter_ms={quality.JitterMsec:0.0} local_drops={quality.DroppedPackets} decode_p95_ms={quality.DecodeP95Msec:0.###} snapshot_age_ms={quality.SnapshotAgeMsec:0.0} inbox={quality.InboxDepth} extrapolation={quality.ExtrapolationPercent:0.0} bad_streak={decision.BadReports} heavy_streak={decision.HeavyReports} healthy_streak={decision.HealthyReports}"));
            }
            return;
        }
        if (PacketCodec.TryDecodeEntityBaselineAck(payload, out var baselineAck))
        {
            peerState.AcknowledgeBaseline(baselineAck);
            return;
        }
        if (PacketCodec.TryDecodeEntityBaselineResyncRequest(payload, out var resync))
        {
            // A resync is served only for the current run and when the peer's resync limiter
            // allows it at the current millisecond time. Otherwise it is dropped without reply.
            if (resync.RunId == _world!.RunId && peerState.AllowBaselineResync(Time.GetTicksMsec()))
                _world.RequestFullBaseline(peerState.PlayerId);
            return;
        }
        // Input packets over the peer's rate limit are dropped before decoding. A packet that
        // passes the limit but does not decode is registered as invalid.
        if (!peerState.AllowInputPacket(Time.GetTicksMsec())) return;
        if (!PacketCodec.TryDecodeLatestInput(payload, out var command))
        {
            RegisterInvalidPacket(senderId, RejectReason.InvalidPacket);
            return;
        }

        // Older or repeated input sequences are dropped, so only newer input reaches the world.
        if (peerState.HasInputSequence && !SequenceMath.IsNewer(command.Sequence, peerState.LastInputSequence))
            return;

        peerState.HasInputSequence = true;
        peerState.LastInputSequence = command.Sequence;
        // ObserveInputPacket tracks the time since the previous packet and decides whether the
        // hold is logged. The resulting hold ticks are pushed to the world before the input, so
        // the input is applied with the current hold.
        if (peerState.ObserveInputPacket(Time.GetTicksMsec()))
            GD.Print($"PEER_INPUT_HOLD peer={senderId} gap_ms={peerState.LastInputGapMsec} hold_ticks={peerState.InputHoldTicks}");
        _world!.SetPlayerInputHoldTicks(peerState.PlayerId, peerState.InputHoldTicks);
        _world.SubmitInput(peerState.PlayerId, command);
    }
}
