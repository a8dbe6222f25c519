/*
 * Handles the server's inbound ability, co-op action, party ping and network probe packets, admits
 * new or reconnecting peers into a room, and processes party travel, party commands and PvP lobby
 * commands. The packet handlers first store the sender's room in _contextRoom and update the
 * receive counters, then check that the peer is ready before reading world, party or PvP state.
 * TryAdmit runs a fixed series of rejections before changing any state. It then registers the
 * peer, world player and party member, and sends the initial sync packets in a set order. Travel
 * and command handlers gate each action on the party session phase, the PvP phase, the world phase
 * and leader status.
 */
using System.Linq;
using System.Collections.Generic;
using TorlaRia.Networking;
using TorlaRia.Server.Core;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Gameplay;
using Godot;

namespace TorlaRia.Server;

public partial class ServerNetworkService
{
    private void OnAbilityReceived(long senderId, byte[] payload)
    {
        // The room is recorded and the byte and packet counters are updated before the ready
        // check, so traffic from unready peers is still counted on lane 3.
        if (_acceptedPeers.TryGetValue(senderId, out var abilityRoutePeer))
            _contextRoom = abilityRoutePeer.Room;
        _rxWindowBytes += payload.Length;
        _rxWindowPackets++;
        TrackRxLane(3, payload.Length);
        if (!_acceptedPeers.TryGetValue(senderId, out var abilityPeer) || !abilityPeer.IsReady) return;
        // All input on this lane is dropped while a run is being prepared or after a load has
        // failed.
        if (_partySession?.Phase is PartySessionPhase.Preparing or PartySessionPhase.LoadFailed) return;
        // Decoders are tried in order: co-op action, then party ping, then ability. The first one
        // that succeeds handles the packet and returns. Only a payload that none of them accepts
        // counts as invalid.
        if (PacketCodec.TryDecodeCoopAction(payload, out var coopAction))
        {
            // An action for a stale party or run gets an InvalidTarget result on the critical
            // lane, with 0 as its last value, and is not passed to the world.
            if (_partySession is null || coopAction.PartyId != _partySession.PartyId || coopAction.RunId != _world.RunId)
                TrySendCritical(senderId, PacketCodec.EncodeCoopActionResult(new CoopActionResultMessage(coopAction.Sequence, coopAction.Kind, CoopActionResultCode.InvalidTarget, coopAction.TargetEntityId, 0u)));
            else _world.SubmitCoopAction(abilityPeer.PlayerId, coopAction);
            return;
        }
        if (PacketCodec.TryDecodePartyPing(payload, out var ping))
        {
            var now = Godot.Time.GetTicksMsec();
            // A ping is dropped silently when any of these holds: the party or run does not match,
            // the position is not finite or exceeds 100000 on either axis, the last accepted ping
            // was under 1000 ms ago, the player has no combat state, or the ping is more than 128
            // units from the server-side position. For example, a last ping at 5000 ms and a new
            // one at 5800 ms gives 800 < 1000, so it is dropped.
            if (_partySession is null || ping.PartyId != _partySession.PartyId || ping.RunId != _world.RunId ||
                !ping.Position.IsFinite || System.MathF.Abs(ping.Position.X) > 100000f || System.MathF.Abs(ping.Position.Y) > 100000f ||
                now - abilityPeer.LastPartyPingMsec < 1000 ||
                !_world.TryGetPlayerCombat(abilityPeer.PlayerId, out var pingSource) ||
                (ping.Position - pingSource.Position).Length > 128f) return;
            // The timestamp is set only after every check passes, so rejected pings do not restart
            // the one-second window.
            abilityPeer.LastPartyPingMsec = now;
            // The client's position only decides acceptance. The relayed ping carries the server's
            // own position for the player.
            var pingForRoom = ping with { Position = pingSource.Position };
            var pingLocal = PacketCodec.EncodePartyPing(pingForRoom);
            // Every peer in the current room gets the ping on the combat lane, the sender
            // included.
            foreach (var recipient in CurrentRoomPeers().Select(pair => pair.Key)) TrySendCombat(recipient, pingLocal);
            return;
        }
        if (!PacketCodec.TryDecodeAbility(payload, out var command)) { RegisterInvalidPacket(senderId, RejectReason.ProtocolMismatch); return; }
        // Releasing the Arcane Beam skips the rate limiter, so the beam can always be stopped even
        // when the packet budget is used up.
        var controlCancel = command.AbilityId == AbilityCatalog.ArcaneBeamId && command.Phase == AbilityCommandPhase.Release;
        if (!controlCancel && !abilityPeer.AllowAbilityPacket(Godot.Time.GetTicksMsec()))
        {
            // A rate-limited command is reported to the world as a Cooldown rejection instead of
            // being dropped silently.
            _world.RejectAbility(abilityPeer.PlayerId, command, AbilityResult.Cooldown);
            return;
        }
        _world.SubmitAbility(abilityPeer.PlayerId, command);
    }

    /// <summary>
    /// Fast-lane twin of the ability path on lane 8. It carries only ability commands, drops
    /// undecodable payloads without registering a fault, and removes duplicates by sequence number.
    /// </summary>
    private void OnAbilityFastReceived(long senderId, byte[] payload)
    {
        if (_acceptedPeers.TryGetValue(senderId, out var fastRoutePeer))
            _contextRoom = fastRoutePeer.Room;
        _rxWindowBytes += payload.Length;
        _rxWindowPackets++;
        TrackRxLane(8, payload.Length);
        if (!_acceptedPeers.TryGetValue(senderId, out var peer) || !peer.IsReady) return;
        if (_partySession?.Phase is PartySessionPhase.Preparing or PartySessionPhase.LoadFailed) return;
        if (!PacketCodec.TryDecodeAbility(payload, out var command)) return;
        // A sequence that already has a cached resolution within the cache window is answered by
        // resending that result on the critical lane. A retransmitted command is therefore never
        // executed twice.
        if (peer.TryGetCachedAbility(command.Sequence, Godot.Time.GetTicksMsec(), out var cached))
        {
            TrySendCritical(senderId, PacketCodec.EncodeAbilityResolved(cached));
            return;
        }
        // If the sequence cannot begin, for instance because it is already in flight, the packet
        // is dropped with no reply.
        if (!peer.TryBeginAbility(command.Sequence)) return;
        var controlCancel = command.AbilityId == AbilityCatalog.ArcaneBeamId && command.Phase == AbilityCommandPhase.Release;
        if (!controlCancel && !peer.AllowAbilityPacket(Godot.Time.GetTicksMsec()))
        {
            _world.RejectAbility(peer.PlayerId, command, AbilityResult.Cooldown);
            return;
        }
        _world.SubmitAbility(peer.PlayerId, command);
    }

    /// <summary>
    /// Answers a probe from any sendable peer, without a readiness check. The reply echoes the
    /// sequence and the client timestamp so the client can measure round-trip time. Transmit
    /// counters are updated after the send.
    /// </summary>
    private void OnProbeReceived(long senderId, byte[] payload)
    {
        TrackRxLane(7, payload.Length);
        if (!PacketCodec.TryDecodeNetworkProbe(payload, out var probe) || !IsPeerSendable(senderId)) return;
        var reply = PacketCodec.EncodeNetworkProbeReply(new NetworkProbeReplyMessage(probe.Sequence, probe.ClientTimestampMsec));
        _bridge.SendProbe(senderId, reply);
        TrackTxLane(7, reply.Length);
        _txWindowBytes += reply.Length;
        _txWindowPackets++;
    }
    private void TryAdmit(long peerId, ControlMessage hello)
    {
        // A second hello from an already accepted transport is ignored rather than rejected.
        if (_acceptedPeers.ContainsKey(peerId)) return;
        // In Local auth mode only loopback peers are admitted.
        if (_settings.AuthMode == ServerAuthMode.Local && !IsLoopbackPeer(peerId))
        {
            RejectPeer(peerId, RejectReason.AuthenticationFailed);
            return;
        }
        if (!string.Equals(hello.GeometryHash, BuildIdentity.GameplayHash, System.StringComparison.Ordinal))
        {
            RejectPeer(peerId, RejectReason.ContentMismatch);
            return;
        }
        if (!TryAuthenticate(peerId, hello, out var identity, out var authenticationFailure))
        {
            RejectPeer(peerId, authenticationFailure);
            return;
        }
        // The supplied token is normalized and hashed before lookup. An empty token gives an empty
        // key, and an empty key never looks up a reservation.
        var suppliedToken = NormalizeSessionToken(hello.SessionToken);
        ReconnectReservation reservation = null;
        var tokenKey = suppliedToken.Length == 0 ? string.Empty : HashSessionToken(suppliedToken);
        // An expired reservation is ignored here and the join is treated as new; the entry is not
        // removed.
        if (tokenKey.Length > 0 && _reconnectReservations.TryGetValue(tokenKey, out var storedReservation) && Godot.Time.GetTicksMsec() < storedReservation.ExpiresAtMsec)
            reservation = storedReservation;
        // A reservation can only be resumed by the same external player who owned it.
        if (reservation is not null && !string.Equals(reservation.Identity.ExternalPlayerId, identity.ExternalPlayerId, System.StringComparison.Ordinal))
        {
            RejectPeer(peerId, RejectReason.AuthenticationFailed);
            return;
        }
        // The same external player cannot hold two connections at once. This also applies to
        // reconnects, so the old connection must already be gone.
        if (_acceptedPeers.Values.Any(peer => string.Equals(peer.Identity.ExternalPlayerId, identity.ExternalPlayerId, System.StringComparison.Ordinal)))
        {
            RejectPeer(peerId, RejectReason.AuthenticationFailed);
            return;
        }
        RoomRuntime aliasRoom = null;
        // A reservation whose room no longer exists is discarded, and the peer falls back to a
        // fresh join.
        if (reservation is not null && !_rooms.TryGetValue(reservation.RoomCode, out aliasRoom)) reservation = null;
        if (reservation is null)
        {
            // A blank room code creates a new room. Otherwise join attempts are rate-limited per
            // peer, and each failed lookup is recorded before rejecting with InvalidPartyCode.
            if (string.IsNullOrWhiteSpace(hello.RoomCode))
                aliasRoom = CreateRoom();
            else if (!CanAttemptRoomJoin(peerId) || !_rooms.TryGetValue(hello.RoomCode, out aliasRoom)) { RegisterRoomJoinFailure(peerId); RejectPeer(peerId, RejectReason.InvalidPartyCode); return; }
        }
        // The target room is set before the progress, party, PvP and world calls that follow.
        _contextRoom = aliasRoom;
        var progress = PersonalProgressFor(identity.ExternalPlayerId);
        AdoptProgressionOwner(identity, progress);
        // Fresh joins are refused while a run is preparing or failed to load, and while PvP is
        // past the lobby. Reconnects with a reservation are still allowed.
        if (reservation is null && (_partySession.Phase is PartySessionPhase.Preparing or PartySessionPhase.LoadFailed || _pvp.Phase is PvpPhase.Preparing or PvpPhase.Countdown or PvpPhase.Active or PvpPhase.Result))
        {
            RejectPeer(peerId, RejectReason.RunInProgress);
            return;
        }
        // The peer must still be pending. For fresh joins, capacity counts players across all
        // rooms against MaxPlayers and party members against MaxPartyMembers; reconnects skip both
        // limits.
        if (!_pendingPeers.ContainsKey(peerId) || (reservation is null && (_rooms.Values.Sum(value => value.World.PlayerCount) >= _settings.MaxPlayers || _partySession.MemberCount >= ProtocolConstants.MaxPartyMembers)))
        {
            RejectPeer(peerId, RejectReason.ServerFull);
            return;
        }
        // Taken before the new player is added, so the join notices below never include the
        // joining player.
        var alreadyConnected = CurrentRoomPeers().Select(pair => pair.Value.PlayerId).ToArray();
        // Reconnects keep their logical player id and player session id. Fresh joins take the next
        // id and a random non-zero session id.
        var playerId = reservation is null ? _nextLogicalPlayerId++ : reservation.PlayerId;
        var playerSessionId = reservation?.PlayerSessionId ?? RandomNonZeroUlong();
        // Only fresh joins add a world player; a reconnecting player is already in the world.
        if (reservation is null && !_world.AddPlayer(playerId))
        {
            RejectPeer(peerId, RejectReason.ServerFull);
            return;
        }
        _pendingPeers.Remove(peerId);
        // A new session token is issued on every admission, including reconnects.
        var sessionToken = System.Guid.NewGuid().ToString("N");
        // Guest identities keep the name from the hello, and other identities use the
        // authenticated name. A reconnect reuses the reserved name. The chosen name is sanitized
        // in every case.
        var progressionProfileName = identity.ExternalPlayerId.StartsWith("guest:", System.StringComparison.Ordinal)
            ? hello.DisplayName : identity.DisplayName;
        var admittedName = SanitizeDisplayName(reservation is null ? progressionProfileName : reservation.DisplayName);
        // The peer must finish its handshake by now + HandshakeTimeoutMsec. A fresh joiner starts
        // party-ready whenever the world is not in Town.
        _acceptedPeers.Add(peerId, new PeerInputState {
            ReadyDeadlineMsec = Godot.Time.GetTicksMsec() + HandshakeTimeoutMsec,
            DisplayName = admittedName,
            SessionToken = sessionToken,
            Identity = identity,
            PlayerId = playerId,
            PlayerSessionId = playerSessionId,
            JoinOrdinal = reservation?.JoinOrdinal ?? Godot.Time.GetTicksMsec(),
            IsPartyReady = reservation?.IsPartyReady ?? _world.Phase != DungeonRunPhase.Town,
            Room = aliasRoom
        });
        var intendedEvolvingSlots = identity.LocalLeaderboard;
        if (intendedEvolvingSlots is not null)
            _localLeaderboard?.Register(intendedEvolvingSlots);

        // If the party refuses the member, the peer entry and the world player are rolled back
        // before rejecting.
        if (reservation is null && !_partySession.AddMember(playerSessionId))
        {
            _acceptedPeers.Remove(peerId);
            _world.RemovePlayer(playerId);
            RejectPeer(peerId, RejectReason.ServerFull);
            return;
        }
        if (reservation is null && _pvp.Phase == PvpPhase.Lobby)
            _pvp.SynchronizeRoster(CurrentRoomPeers().Select(pair => pair.Value.PlayerSessionId));
        EnsureFirstLoginLeaderboardReset(identity);
        // Stats switch to team mode once the party has more than one member, and open run stats
        // follow.
        if (reservation is null && _partySession.MemberCount > 1)
        {
            aliasRoom.StatsMode.ObserveMemberCount(_partySession.MemberCount);
            if (aliasRoom.RunStatsOpen) aliasRoom.RunStatsMode = PlayerStatsMode.Team;
            SynchronizePartyReadyFlags();
        }
        if (_world.Phase == DungeonRunPhase.Town && _world.DungeonKind != DungeonKind.Evolving)
            EnsureRunParticipant(identity);
        // A reconnect marks the player connected in the world, the party and PvP, then consumes
        // its reservation.
        if (reservation is not null)
        {
            _world.SetPlayerConnected(playerId, true);
            _partySession.SetConnected(playerSessionId, true);
            _pvp.SetConnected(playerSessionId, true);
            _reconnectReservations.Remove(tokenKey);
            GD.Print($"PLAYER_RECONNECTED transport={peerId} player={playerId}");
        }
        // The leader is recomputed after every admission.
        _partyLeaderPeerId = ResolveLeaderPlayerId();

        // Send order matters: welcome, resume result, dungeon and editor state, inventory, the
        // join notices in both directions, then InitialSyncComplete last, followed by the party
        // and PvP broadcasts. The max-player byte is the smaller of the setting and
        // MaxPartyMembers, and the checked cast throws if it exceeds 255.
        TrySendReliable(peerId, PacketCodec.EncodeControl(ControlMessage.Welcome(
            playerId,
            _world.ServerTick,
            ServerWorld.TickRate,
            ServerWorld.SnapshotRate,
            checked((byte)System.Math.Min(_settings.MaxPlayers, ProtocolConstants.MaxPartyMembers)),
            _world.RunId,
            BuildIdentity.GameplayHash,
            sessionToken)));
        TrySendReliable(peerId, PacketCodec.EncodeResumeResult(new ResumeResultMessage(reservation is not null, playerSessionId, PlayerEntityId(playerId), _partySession.PartyId, _world.RunId, sessionToken)));
        TrySendReliable(peerId, PacketCodec.EncodeDungeonState(_world.CurrentDungeonState()));
        TrySendReliable(peerId, PacketCodec.EncodeDungeonEditorState(_world.CurrentDungeonEditorState()));
        // A persisted inventory is restored only on a fresh join, and only if it passes
        // validation.
        if (reservation is null && progress.OwnerInventory is { } persistedInventory && FinalDungeonRewardSettlement.IsValidInventory(persistedInventory))
            _world.RestoreInventory(playerId, persistedInventory);
        if (_world.TryGetInventory(playerId, out var inventory))
        {
            TrySendReliable(peerId, PacketCodec.EncodeInventoryState(new InventoryStateMessage(
                _world.RunId,
                inventory,
                PendingEvolvingCount(PersonalProgressFor(identity.ExternalPlayerId)))));
        }
        RetryDurableTargetRewards(identity.ExternalPlayerId);
        foreach (var otherPlayerId in alreadyConnected)
        {
            TrySendReliable(peerId, PacketCodec.EncodeControl(ControlMessage.PlayerJoined(otherPlayerId)));
            if (TryGetTransportPeer(otherPlayerId, out var otherTransportId))
                TrySendReliable(otherTransportId, PacketCodec.EncodeControl(ControlMessage.PlayerJoined(playerId)));
        }
        TrySendReliable(peerId, PacketCodec.EncodeControl(ControlMessage.InitialSyncComplete()));
        BroadcastPartyState();
        BroadcastPvpState();
        GD.Print($"PLAYER_JOINED transport={peerId} player={playerId} count={_world.PlayerCount} room={aliasRoom.Code} team={aliasRoom.StatsMode.IsTeam}");
    }
    private void TryPartyTravel(long peerId, TravelDestination destination)
    {
        if (!_acceptedPeers.TryGetValue(peerId, out var peer)) return;
        if (_partySession?.Phase is PartySessionPhase.Preparing or PartySessionPhase.LoadFailed) return;
        // Town portals act per player, not per party, with a 500 ms throttle. A LastTownTravelMsec
        // of 0 means the player has never used a portal.
        if (destination is TravelDestination.TownDungeonPortal or TravelDestination.TownPvpPortal or TravelDestination.TownTargetPortal)
        {
            var now = Godot.Time.GetTicksMsec();
            if (peer.LastTownTravelMsec != 0 && now - peer.LastTownTravelMsec < 500) return;
            // The throttle timestamp advances only when the portal travel succeeds.
            if (_world.TryTownPortalTravel(peer.PlayerId, destination)) peer.LastTownTravelMsec = now;
            return;
        }
        if (peer.PlayerId != _partyLeaderPeerId)
        {
            // When a non-leader asks for the dungeon while the party is in Hub or Ready and PvP is
            // closed, a TestRun activity notice goes to the party. Any other non-leader request
            // fails with NotLeader.
            if (destination == TravelDestination.Dungeon && _world.CanTravel(peer.PlayerId, destination) && _partySession?.Phase is PartySessionPhase.Hub or PartySessionPhase.Ready && _pvp.Phase == PvpPhase.Closed)
            {
                NotifyActivityRequest(peer, PartyActivityKind.TestRun);
                return;
            }
            SendTravelFailure(peerId, PartyCommandResultCode.NotLeader);
            return;
        }
        if (destination is TravelDestination.Dungeon or TravelDestination.TargetDungeon && _pvp.Phase != PvpPhase.Closed)
        {
            SendTravelFailure(peerId, PartyCommandResultCode.PhaseLocked);
            return;
        }
        if (destination is TravelDestination.Dungeon or TravelDestination.TargetDungeon && !CanStartPartyRun(peerId))
        {
            SendTravelFailure(peerId, PartyCommandResultCode.NotReady);
            return;
        }
        // Dungeon travel does not move anyone yet. It starts the Preparing phase for the next run
        // id and broadcasts RunPrepare with the load deadline and the frozen roster.
        if (destination is TravelDestination.Dungeon or TravelDestination.TargetDungeon)
        {
            if (!_world.CanTravel(peer.PlayerId, destination)) return;
            EnsurePartySession();
            var runId = _world.RunId + 1u;
            // Wraparound skips 0: a run id of uint.MaxValue plus 1 becomes 0, which is replaced
            // with 1.
            if (runId == 0) runId = 1;
            // If preparation is not accepted, the method returns without sending a failure
            // message.
            if (_partySession.BeginPreparing(peer.PlayerSessionId, runId, _world.ServerTick) != PartyCommandResultCode.Accepted) return;
            _preparedEditorCommand = null;
            _preparedTravelDestination = destination;
            _preparedEditorLeaderPeerId = peer.PlayerId;
            _preparedRunId = runId;
            // Movement inputs are cleared so players do not keep moving during the load.
            _world.ClearAllPlayerMovementInputs();
            BroadcastReliable(PacketCodec.EncodeRunPrepare(new RunPrepareMessage(
                _partySession.PartyId, runId, _partySession.LoadDeadlineTick, BuildIdentity.GameplayHash, _partySession.FrozenRoster.Select(id => (long)id).ToArray())));
            BroadcastPartyState();
            GD.Print($"DUNGEON_PREPARING_TRAVEL peer={peerId} players={_partySession.FrozenPartySize} run={runId}");
            return;
        }
        // Other destinations travel at once and clear the ready flag of every member in the room.
        if (!_world.TryTravel(peer.PlayerId, destination)) return;
        if (destination == TravelDestination.Dungeon && _pvp.Phase != PvpPhase.Closed) _pvp.Close();
        foreach (var member in CurrentRoomPeers().Select(pair => pair.Value)) member.IsPartyReady = false;
        BroadcastPartyState();
        BroadcastPvpState();
    }
    private void SendTravelFailure(long transportId, PartyCommandResultCode reason)
    {
        // Travel failures are reported as a party command result with sequence 0 and kind
        // AbandonRun.
        TrySendReliable(transportId, PacketCodec.EncodePartyCommandResult(new PartyCommandResultMessage(
            0, PartyCommandKind.AbandonRun, reason, _partySession?.PartyId ?? 0, _world.RunId)));
    }
    private void NotifyActivityRequest(PeerInputState peer, PartyActivityKind activity, byte checkpointLevel = 0)
    {
        var now = Godot.Time.GetTicksMsec();
        // Each peer can send at most one activity notice every 2000 ms; requests inside that
        // window are dropped silently.
        if (peer.LastActivityRequestMsec != 0 && now - peer.LastActivityRequestMsec < 2000) return;
        peer.LastActivityRequestMsec = now;
        BroadcastReliable(PacketCodec.EncodePartyActivityNotice(new PartyActivityNoticeMessage(peer.PlayerId, activity, checkpointLevel)));
        GD.Print($"PARTY_ACTIVITY_REQUEST player={peer.PlayerId} activity={activity} room={RequireRoom().Code}");
    }
    private PartyCommandResultCode HandlePartyCommand(PeerInputState peer, PartyCommandMessage command)
    {
        EnsurePartySession();
        // JoinByCode only compares the room code, ignoring case, and changes no state.
        if (command.Kind == PartyCommandKind.JoinByCode)
        {
            if (!string.Equals(command.RoomCode, _partySession.RoomCode, System.StringComparison.OrdinalIgnoreCase))
                return PartyCommandResultCode.InvalidCode;
            return PartyCommandResultCode.Accepted;
        }

        // Any other command from a session the party does not count as connected returns
        // InvalidRun.
        if (!_partySession.IsConnected(peer.PlayerSessionId))
            return PartyCommandResultCode.InvalidRun;

        // Arms are checked in order. A StartRun from a non-leader hits NotLeader before any travel
        // is tried. For the leader, TryTravel runs inside the guard, so travel happens as a side
        // effect of matching that arm.
        return command.Kind switch
        {
            PartyCommandKind.SetReady when _partySession.Phase is PartySessionPhase.Hub or PartySessionPhase.Ready && _world.Phase == DungeonRunPhase.Town => SetPartyReady(peer, command.Ready),
            PartyCommandKind.AbandonRun => PartyCommandResultCode.InvalidRun,
            PartyCommandKind.StartRun when peer.PlayerId != _partyLeaderPeerId => PartyCommandResultCode.NotLeader,
            PartyCommandKind.StartRun when _partySession.Phase == PartySessionPhase.Ready && _world.Phase == DungeonRunPhase.Town
                && _world.TryTravel(peer.PlayerId, TravelDestination.Dungeon) => PartyCommandResultCode.Accepted,
            _ => PartyCommandResultCode.InvalidRun
        };
    }

    private PvpCommandResultCode HandlePvpCommand(PeerInputState peer, PvpCommandMessage command)
    {
        // Outside Town, commands are locked only while PvP is closed or still in the lobby. Once a
        // match is underway, commands are evaluated.
        if (_world.Phase != DungeonRunPhase.Town && _pvp.Phase is PvpPhase.Closed or PvpPhase.Lobby)
            return PvpCommandResultCode.PhaseLocked;
        switch (command.Kind)
        {
            case PvpCommandKind.OpenLobby:
                if (!_world.IsNearPvpPortal(peer.PlayerId)) return PvpCommandResultCode.NotNearPortal;
                if (_partySession is not { Phase: PartySessionPhase.Hub or PartySessionPhase.Ready }) return PvpCommandResultCode.PhaseLocked;
                // Opening a lobby that is already open reports Accepted again without changing
                // anything.
                if (_pvp.Phase == PvpPhase.Lobby) return PvpCommandResultCode.Accepted;
                if (!_pvp.Open(CurrentRoomPeers().Select(pair => pair.Value.PlayerSessionId))) return PvpCommandResultCode.PhaseLocked;
                _partySession.NotifyConfigurationChanged();
                SynchronizePartyReadyFlags();
                return PvpCommandResultCode.Accepted;
            case PvpCommandKind.SelectTeam:
                // The party's configuration-changed notice and ready sync run before the team
                // selection, whatever its result.
                _partySession?.NotifyConfigurationChanged();
                SynchronizePartyReadyFlags();
                return _pvp.SelectTeam(peer.PlayerSessionId, command.Team);
            case PvpCommandKind.SetReady:
                var result = _pvp.SetReady(peer.PlayerSessionId, command.Ready);
                if (result == PvpCommandResultCode.Accepted && _partySession is not null)
                {
                    // An accepted PvP ready is mirrored into the party session and the peer's own
                    // flag, keeping both ready states in step.
                    if (_partySession.IsReady(peer.PlayerSessionId) != command.Ready)
                        _partySession.SetReady(peer.PlayerSessionId, command.Ready);
                    peer.IsPartyReady = command.Ready;
                    BroadcastPartyState();
                }
                return result;
            case PvpCommandKind.CloseLobby:
                // Only the leader can close the lobby, and only while it is in the Lobby phase.
                if (peer.PlayerId != _partyLeaderPeerId) return PvpCommandResultCode.NotLeader;
                if (_pvp.Phase != PvpPhase.Lobby) return PvpCommandResultCode.PhaseLocked;
                _pvp.Close();
                _partySession?.NotifyConfigurationChanged();
                SynchronizePartyReadyFlags();
                return PvpCommandResultCode.Accepted;
            default:
                return PvpCommandResultCode.PhaseLocked;
        }
    }
}
