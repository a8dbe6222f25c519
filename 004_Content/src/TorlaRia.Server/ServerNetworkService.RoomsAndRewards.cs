/*
 * Manages the server's rooms and the durable delivery of dungeon rewards, and adds per-address
 * limits on failed authentication and room-join attempts. Rooms are created on demand, each in its
 * own SubViewport and World2D. Room-scoped helpers read a shared _contextRoom that InRoom sets and
 * then restores. Rune and target-run rewards are first written to journals, then merged into each
 * player's saved progress, and only then removed. Retry passes can run again after partial
 * failures. Connected players are told about rewards they have not yet been notified of, and the
 * notified counts are saved back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using TorlaRia.Server.Core;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;

namespace TorlaRia.Server;

// Supports multiple concurrent level scenes.
public partial class ServerNetworkService : Node
{
    /// <summary>
    /// Removes control characters and trims the result. Null or all-blank input becomes a fixed
    /// fallback name, and longer names are cut to MaxDisplayNameLength.
    /// </summary>
    private static string SanitizeDisplayName(string value)
    {
        var sanitized = new string((value ?? string.Empty)
            .Where(character => !char.IsControl(character))
            .ToArray()).Trim();
        if (string.IsNullOrWhiteSpace(sanitized))
            sanitized = "Oyuncu";
        return sanitized.Length > ProtocolConstants.MaxDisplayNameLength ? sanitized.Substring(0, ProtocolConstants.MaxDisplayNameLength) : sanitized;
    }
    private bool IsLoopbackPeer(long peerId)
    {
        // GetPeer takes an int, so an id outside the int range is treated as not loopback instead
        // of being cast down to a different peer.
        if (_peer is null || peerId is < int.MinValue or > int.MaxValue)
            return false;
        return IPAddress.TryParse(
                _peer.GetPeer((int)peerId)?.GetRemoteAddress(), out var address) &&
            IPAddress.IsLoopback(address);
    }
    private bool TryNormalizeGuestIdentity(string guestId, out GolgufusIdentity? identity)
    {
        identity = null;
        // Accepts only hex strings from 16 characters up to MaxGuestIdentityLength. Lowercasing
        // means "AB12…" and "ab12…" map to the same guest account.
        if (guestId.Length is < 16 or > ProtocolConstants.MaxGuestIdentityLength ||
            guestId.Any(character => !Uri.IsHexDigit(character)))
            return false;
        identity = new GolgufusIdentity(
            "guest:" + guestId.ToLowerInvariant(),
            "Guest",
            null);
        return true;
    }
    /// <summary>
    /// Records one failed login for the peer's address. CanAttemptAuthentication reads the same
    /// queue, so failures count against the address, not against the peer id.
    /// </summary>
    private void RegisterAuthenticationFailure(long peerId, string failure)
    {
        var address = RemoteAddress(peerId);
        var now = Time.GetTicksMsec();
        if (!_failedAuthByAddress.TryGetValue(address, out var failures))
        {
            failures = new Queue<ulong>();
            _failedAuthByAddress.Add(address, failures);
        }
        // Timestamps are enqueued in increasing order, so expired entries are always at the front.
        // Trimming stops at the first entry still inside the ReconnectGraceMsec window.
        while (failures.TryPeek(out var oldest) && now - oldest >= ReconnectGraceMsec)
            failures.Dequeue();
        failures.Enqueue(now);
        GD.PushWarning(
            $"AUTH_VALIDATION_FAILED address={address} reason={failure} failures_last_minute={failures.Count}");
    }
    private bool CanAttemptAuthentication(long peerId)
    {
        var address = RemoteAddress(peerId);
        if (!_failedAuthByAddress.TryGetValue(address, out var failures))
            return true;
        var now = Time.GetTicksMsec();
        while (failures.TryPeek(out var oldest) && now - oldest >= ReconnectGraceMsec)
            failures.Dequeue();
        // Allows an attempt only while fewer than five failures are still inside the window. The
        // sixth try within the window is refused until the oldest failure ages out.
        return failures.Count < 5;
    }
    private bool CanAttemptRoomJoin(long peerId)
    {
        var address = RemoteAddress(peerId);
        if (!_failedRoomCodeByAddress.TryGetValue(address, out var attempts))
            return true;
        var now = Time.GetTicksMsec();
        while (attempts.TryPeek(out var oldest) && now - oldest >= ReconnectGraceMsec)
            attempts.Dequeue();
        return attempts.Count < 5;
    }
    private void RegisterRoomJoinFailure(long peerId)
    {
        var address = RemoteAddress(peerId);
        var now = Time.GetTicksMsec();
        if (!_failedRoomCodeByAddress.TryGetValue(address, out var attempts))
        {
            attempts = new Queue<ulong>();
            _failedRoomCodeByAddress.Add(address, attempts);
        }
        while (attempts.TryPeek(out var oldest) && now - oldest >= ReconnectGraceMsec)
            attempts.Dequeue();
        // The queue is capped at five entries, which is exactly the count that blocks
        // CanAttemptRoomJoin. Further failures while blocked do not push the unblock time later.
        if (attempts.Count < 5)
            attempts.Enqueue(now);
        GD.PushWarning(
            $"PARTY_JOIN_REJECTED address={address} attempts_last_minute={attempts.Count}");
    }
    /// <summary>
    /// Returns "unknown" when there is no host peer or the remote address is unavailable. All such
    /// peers therefore share one rate-limit bucket.
    /// </summary>
    private string RemoteAddress(long peerId)
    {
        if (_peer is null || peerId is < int.MinValue or > int.MaxValue)
            return "unknown";
        return _peer.GetPeer((int)peerId)?.GetRemoteAddress() ?? "unknown";
    }
    /// <summary>
    /// Room-scoped helpers such as ResolveEvolvingRewardOwner and TryCommitTargetEntry call this,
    /// so they must run inside InRoom.
    /// </summary>
    private RoomRuntime RequireRoom() =>
        _contextRoom ?? throw new InvalidOperationException("No room context is active.");
    private void InRoom(RoomRuntime room, Action action)
    {
        // Saves the previous context and restores it in finally. Nested InRoom calls therefore
        // unwind correctly, and an exception cannot leave a stale room active.
        var previous = _contextRoom;
        _contextRoom = room;
        try
        {
            action();
        }
        finally
        {
            _contextRoom = previous;
        }
    }
    private T InRoom<T>(RoomRuntime room, Func<T> action)
    {
        var previous = _contextRoom;
        _contextRoom = room;
        try
        {
            return action();
        }
        finally
        {
            _contextRoom = previous;
        }
    }
    /// <summary>
    /// The Where filter reads _contextRoom when it is enumerated, not when this method is called.
    /// Enumerate the result before leaving InRoom.
    /// </summary>
    private IEnumerable<KeyValuePair<long, PeerInputState>> CurrentRoomPeers()
    {
        if (_contextRoom is null)
            return Enumerable.Empty<KeyValuePair<long, PeerInputState>>();
        return _acceptedPeers.Where(pair => ReferenceEquals(pair.Value.Room, _contextRoom));
    }
    private RoomRuntime CreateRoom()
    {
        string code;
        // Draws codes until one is not already a key in _rooms, so room codes are unique among
        // live rooms.
        do
            code = CreateRoomCode();
        while (_rooms.ContainsKey(code));
        // Giving each room its own World2D keeps physics and 2D spaces apart between rooms.
        // Rendering is disabled and the size is 1×1 because the server only simulates.
        var viewport = new SubViewport
        {
            Name = "Room_" + code,
            World2D = new World2D(),
            Disable3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Disabled,
            Size = new Vector2I(1, 1)
        };
        var world = new ServerWorld
        {
            Name = "World_" + code,
            ProcessMode = ProcessModeEnum.Always
        };
        var room = new RoomRuntime(code, viewport, world);
        room.Party = new PartySession(RandomNonZeroUlong(), code);
        // The room is registered and placed in the tree before WireRoom runs, so the wiring sees a
        // world that is already inside the scene.
        _rooms.Add(code, room);
        AddChild(viewport);
        viewport.AddChild(world);
        WireRoom(room);
        GD.Print($"ROOM_CREATED code={code} party={room.Party.PartyId} rooms={_rooms.Count}");
        return room;
    }
    private EvolvingRuneRewardJournalStore EvolvingRuneJournals =>
        _evolvingRuneJournalStore ??= new EvolvingRuneRewardJournalStore(
            _progressStore.RuneRewardLedgerDirectory,
            GD.PushWarning);
    /// <summary>
    /// Writes one journal per (player, attempt) group, with runes ordered by slot. It returns false
    /// if any group failed, but it still attempts the remaining groups.
    /// </summary>
    private bool TryCommitRuneRewardEntitlements(
        IReadOnlyList<RuneDropAward> awards)
    {
        var success = true;
        foreach (var group in awards.GroupBy(award => (award.PeerId, award.AttemptId)))
        {
            var owner = ResolveEvolvingRewardOwner(group.Key.PeerId, group.Key.AttemptId);
            if (owner is null)
            {
                GD.PushWarning(
                    $"EVOLVING_REWARD_OWNER_UNAVAILABLE player={group.Key.PeerId}");
                success = false;
                continue;
            }
            var ordered = group.OrderBy(award => award.SlotIndex).ToArray();
            var journal = new EvolvingRuneRewardJournal(
                owner,
                new EvolvingRuneRewardReceipt(
                    group.Key.AttemptId,
                    ordered[0].RunId,
                    ordered.Select(award => award.Rune).ToArray(),
                    0,
                    0));
            // The journal is put into the pending map before saving. If the save fails,
            // RetryDurableEvolvingRewards keeps retrying it, and it is removed only after a
            // successful write.
            _pendingEvolvingAwards[(owner, group.Key.AttemptId)] = journal;
            if (!EvolvingRuneJournals.Save(journal))
                success = false;
            else
                _pendingEvolvingAwards.Remove((owner, group.Key.AttemptId));
        }
        return success;
    }
    /// <summary>
    /// Journals the award and then runs a retry pass for this one owner. The cached owner mapping
    /// is dropped only once the journal is durable.
    /// </summary>
    private void OnEvolvingRuneRewardReady(
        long playerId,
        EvolvingRuneRewardReceipt award)
    {
        var owner = ResolveEvolvingRewardOwner(playerId, award.AttemptId);
        if (owner is null)
        {
            GD.PushWarning($"EVOLVING_REWARD_OWNER_UNAVAILABLE player={playerId}");
            return;
        }
        var retained = new EvolvingRuneRewardJournal(owner, award);
        _pendingEvolvingAwards[(owner, award.AttemptId)] = retained;
        RetryDurableEvolvingRewards(owner);
        if (!_pendingEvolvingAwards.ContainsKey((owner, award.AttemptId)))
            _evolvingRewardOwners.Remove((playerId, award.AttemptId));
    }
    /// <summary>
    /// Looks up the owner in this order: the cache, then a connected peer in the current room, then
    /// a reconnect reservation for the same room code. Players without an ExternalPlayerId get
    /// null, and their rewards are not journaled.
    /// </summary>
    private string? ResolveEvolvingRewardOwner(long playerId, Guid attempt)
    {
        if (_evolvingRewardOwners.TryGetValue((playerId, attempt), out var owner))
            return owner;
        var peer = CurrentRoomPeers()
            .Select(pair => pair.Value)
            .FirstOrDefault(candidate => candidate.PlayerId == playerId);
        var identity = peer?.Identity ?? _reconnectReservations.Values
            .FirstOrDefault(value => value.PlayerId == playerId &&
                value.RoomCode == RequireRoom().Code)?.Identity;
        if (identity is null || string.IsNullOrWhiteSpace(identity.ExternalPlayerId))
            return null;
        // Caches the mapping so the owner can still be resolved for this attempt after the player
        // disconnects and the reservation ends.
        _evolvingRewardOwners[(playerId, attempt)] = identity.ExternalPlayerId;
        return identity.ExternalPlayerId;
    }
    /// <summary>
    /// Runs three passes: it re-saves journals that failed earlier, settles stored journals into
    /// personal progress, and then drains pending receipts and notifies connected players. A null
    /// argument covers every cached profile.
    /// </summary>
    private void RetryDurableEvolvingRewards(string? onlyExternalPlayerId = null)
    {
        foreach (var journal in _pendingEvolvingAwards.Values.ToArray())
        {
            if (EvolvingRuneJournals.Save(journal))
                _pendingEvolvingAwards.Remove((journal.ExternalPlayerId,
                    journal.Receipt.AttemptId));
        }
        // LoadAll returns every stored journal. Journals belonging to other owners are skipped
        // here when the pass is filtered to one player.
        foreach (var journal in EvolvingRuneJournals.LoadAll())
        {
            var id = journal.ExternalPlayerId;
            if (onlyExternalPlayerId is not null && id != onlyExternalPlayerId)
                continue;
            var personal = PersonalWithCurrentInventory(id);
            if (!CanSettleRewards(id, personal) || !EvolvingRuneRewardSettlement.HasValidReceipts(personal))
                continue;
            EvolvingProgressSnapshot merged;
            try
            {
                merged = EvolvingRuneRewardSettlement.Apply(
                    personal,
                    journal.Receipt);
            }
            catch (InvalidOperationException)
            {
                GD.PushWarning("EVOLVING_REWARD_IDENTITY_CONFLICT");
                continue;
            }
            if (TrySavePersonalProgressDurably(id, merged))
            {
                // The journal is deleted only after the merged progress is saved durably. Deleting
                // it first would lose the reward if the save failed.
                EvolvingRuneJournals.Delete(journal);
                SynchronizeRewardInventory(id, merged);
            }
        }

        foreach (var id in onlyExternalPlayerId is null ? _progressCache.Keys.ToArray() : new[] { onlyExternalPlayerId })
        {
            var personal = PersonalWithCurrentInventory(id);
            if (!CanSettleRewards(id, personal) || !EvolvingRuneRewardSettlement.HasValidReceipts(personal))
                continue;
            // DrainPending returns the same instance when it has nothing to drain, so the
            // reference check skips a needless save.
            var pendingDrained = EvolvingRuneRewardSettlement.DrainPending(personal);
            if (!ReferenceEquals(pendingDrained, personal))
            {
                if (!TrySavePersonalProgressDurably(id, pendingDrained))
                    continue;
                SynchronizeRewardInventory(id, pendingDrained);
            }
            if (!TryFindConnectedIdentity(
                    id, out var connectedPlayerId, out var connectedPeer))
                continue;
            var receipts = pendingDrained.EvolvingRuneRewardReceipts?
                .ToArray();
            if (receipts is not null)
            {
                var changed = false;
                for (var ordinal = 0; ordinal < receipts.Length; ordinal++)
                {
                    var durableReceipt = receipts[ordinal];
                    var notified = durableReceipt.NotifiedCount;
                    // Sends one notice per rune that was delivered but not yet notified, in order,
                    // and stops at the first failed send. For example, with delivered 3 and
                    // notified 1, indices 1 and 2 are sent; if index 2 fails, notified becomes 2.
                    while (notified < durableReceipt.DeliveredCount)
                    {
                        if (!TrySendReliable(connectedPlayerId, PacketCodec
                                .EncodeRuneDropNotice(new RuneDropNoticeMessage(
                                    durableReceipt.RunId,
                                    connectedPeer.Room.World.ServerTick,
                                    (byte)notified,
                                    durableReceipt.Runes[notified],
                                    RuneKind.None))))
                            break;
                        notified++;
                    }
                    if (notified == durableReceipt.NotifiedCount)
                        continue;
                    // Only the receipts whose notified count advanced are rewritten, and all of
                    // them are saved together in one call afterwards.
                    receipts[ordinal] = durableReceipt with { NotifiedCount = notified };
                    changed = true;
                }
                if (changed)
                    TrySavePersonalProgressDurably(id, pendingDrained with
                    {
                        EvolvingRuneRewardReceipts = receipts
                    });
                var pendingCount = PendingEvolvingCount(pendingDrained);
                // The inventory state is re-sent only when the pending count differs from the last
                // one delivered to this owner. The cached value is updated only after a successful
                // send, so a failed send is retried on the next pass.
                if (!_evolvingPendingCountByOwner.TryGetValue(id, out var sent) ||
                    sent != pendingCount)
                {
                    if (connectedPeer.Room.World.TryGetInventory(
                            connectedPeer.PlayerId, out var inventory) &&
                        TrySendReliable(connectedPlayerId, PacketCodec
                            .EncodeInventoryState(new InventoryStateMessage(
                                connectedPeer.Room.World.RunId,
                                inventory,
                                pendingCount))))
                        _evolvingPendingCountByOwner[id] = pendingCount;
                }
            }
        }
    }
    /// <summary>
    /// Invalid receipts count as 0. Counts above the ushort range saturate, so 70000 becomes 65535.
    /// </summary>
    private static ushort PendingEvolvingCount(
        EvolvingProgressSnapshot personal)
    {
        if (!EvolvingRuneRewardSettlement.HasValidReceipts(personal))
            return 0;
        var count = EvolvingRuneRewardSettlement.PendingCount(personal);
        return (ushort)Math.Clamp(count, 0, ushort.MaxValue);
    }
    private bool CanSettleRewards(string id, EvolvingProgressSnapshot personal)
    {
        // Settlement needs a schema version from 1 to 7, a writable profile, valid receipts for
        // both reward kinds, and a valid owner inventory.
        var valid = personal.SchemaVersion is >= 1 and <= 7 &&
            !_readOnlyProgressIds.Contains(id) &&
            FinalDungeonRewardSettlement.HasValidReceipts(personal) &&
            EvolvingRuneRewardSettlement.HasValidReceipts(personal) &&
            FinalDungeonRewardSettlement.IsValidInventory(personal.OwnerInventory);
        if (valid)
            return true;
        // HashSet.Add returns false for an id it already holds, so the warning is logged once per
        // profile rather than on every retry.
        if (_invalidRewardProfiles.Add(id))
            GD.PushWarning("PROGRESS_REWARD_RECEIPT_INVALID player=" + id);
        return false;
    }
    /// <summary>
    /// All-or-nothing: if any frozen-roster member cannot be resolved or has no inventory, it
    /// returns false before anything is saved. Each participant's current inventory and revision
    /// are captured in the journal.
    /// </summary>
    private bool TryCommitTargetEntry(uint runId)
    {
        if (_partySession is null || _partySession.FrozenRoster.Count == 0)
            return false;
        var participants = new List<TargetRunJournalParticipant>();
        foreach (var accountId in _partySession.FrozenRoster)
        {
            if (!TryResolveTargetParticipant(accountId, out var peerId, out var identity) ||
                !_world.TryGetInventory(peerId, out var inventory))
                return false;
            participants.Add(new TargetRunJournalParticipant(
                identity.ExternalPlayerId,
                peerId,
                accountId,
                FinalRewardKind.None,
                true,
                byte.MaxValue,
                inventory.Revision,
                inventory,
                false,
                false,
                0,
                RuneKind.None,
                false,
                FinalDungeonRewardSettlement.AllObtainableStones(),
                0));
        }
        var journal = new TargetRunJournal(
            Guid.NewGuid(),
            RequireRoom().Code,
            runId,
            TargetRunJournalPhase.Active,
            DateTimeOffset.UtcNow,
            participants,
            DungeonKind.Target,
            false,
            6);
        // The journal is stored before the ledger is attached to the room, so the room never
        // refers to an entry that is not on disk.
        if (!_targetRunJournalStore.Save(journal))
            return false;
        RequireRoom().TargetRun = new TargetRunLedger(journal);
        return true;
    }
    private void RollBackCommittedTargetEntry()
    {
        var ledger = RequireRoom().TargetRun;
        if (ledger is not null)
            _targetRunJournalStore.Delete(ledger.Journal.AttemptId);
        RequireRoom().TargetRun = null;
    }
    /// <summary>
    /// Deletes journals of other dungeon kinds and hands completed journals on for processing.
    /// Other phases are deleted, except a Prepared journal with RewardVersion 0 whose legacy
    /// recovery did not finish; that one stays for the next start.
    /// </summary>
    private void RecoverTargetRunJournals()
    {
        foreach (var journal in _targetRunJournalStore.LoadAll())
        {
            if (journal.Kind != DungeonKind.Target)
            {
                _targetRunJournalStore.Delete(journal.AttemptId);
                continue;
            }
            if (journal.Phase == TargetRunJournalPhase.Completed)
            {
                ProcessCompletedTargetJournal(journal);
                continue;
            }
            // Short-circuit order matters: RecoverLegacyPreparedOffering runs only for Prepared
            // journals with RewardVersion 0.
            if (journal.Phase != TargetRunJournalPhase.Prepared ||
                journal.RewardVersion != 0 ||
                RecoverLegacyPreparedOffering(journal))
                _targetRunJournalStore.Delete(journal.AttemptId);
        }
    }
    /// <summary>
    /// Returns false if any participant's profile is read-only, has an invalid inventory, or fails
    /// to save. Participants whose state does not match the expected shape are skipped without
    /// failing.
    /// </summary>
    private bool RecoverLegacyPreparedOffering(TargetRunJournal journal)
    {
        var committed = true;
        foreach (var participant in journal.Participants)
        {
            var personal = PersonalProgressFor(participant.ExternalPlayerId);
            if (_readOnlyProgressIds.Contains(participant.ExternalPlayerId) ||
                !FinalDungeonRewardSettlement.IsValidInventory(personal.OwnerInventory))
            {
                committed = false;
                continue;
            }
            var postOfferInventory = FinalDungeonRewardSettlement.ExpandLegacyInventory(
                participant.OriginalInventory);
            var committedInventory = personal.OwnerInventory;
            // The recovery applies only if the saved inventory is exactly one revision past the
            // expanded original, the bag size matches, and the offered slot is in range.
            if (committedInventory is null ||
                committedInventory.Revision != postOfferInventory.Revision + 1u ||
                participant.BagSlot >= postOfferInventory.Bag.Count ||
                postOfferInventory.Bag.Count != committedInventory.Bag.Count)
                continue;
            var bag = postOfferInventory.Bag.ToArray();
            var removed = bag[participant.BagSlot];
            if (removed.IsEmpty)
                continue;
            // Replays the removal of one item from the offered slot. A stack of one becomes an
            // empty slot; otherwise the count drops by one.
            bag[participant.BagSlot] = removed.Count == 1
                ? default
                : removed with { Count = (byte)(removed.Count - 1) };
            if (!bag.SequenceEqual(committedInventory.Bag) ||
                !postOfferInventory.EquippedRunes.SequenceEqual(
                    committedInventory.EquippedRunes) ||
                postOfferInventory.EquippedRuneMask !=
                    committedInventory.EquippedRuneMask)
                continue;
            // When the replay matches the saved bag and equipped runes, the pre-removal bag is
            // written back with a higher revision. For example, original 10 and saved 11 give a
            // restored inventory at revision 12 that still holds the item.
            var committedPersonal = personal with
            {
                OwnerInventory = postOfferInventory with
                {
                    Revision = committedInventory.Revision + 1u
                }
            };
            if (!TrySavePersonalProgressDurably(
                    participant.ExternalPlayerId, committedPersonal))
                committed = false;
        }
        return committed;
    }
    /// <summary>
    /// Evolving rewards are retried first. Completion journals that failed to save are then
    /// re-saved before stored completed Target journals are processed, and final-dungeon pending
    /// rewards are drained last.
    /// </summary>
    private void RetryDurableTargetRewards(string? onlyExternalPlayerId = null)
    {
        RetryDurableEvolvingRewards(onlyExternalPlayerId);
        foreach (var journal in _pendingTargetCompletions.Values.ToArray())
        {
            if (_targetRunJournalStore.Save(journal))
                _pendingTargetCompletions.Remove(journal.AttemptId);
        }
        foreach (var stored in _targetRunJournalStore.LoadAll())
        {
            if (stored.Phase == TargetRunJournalPhase.Completed &&
                stored.Kind == DungeonKind.Target)
                ProcessCompletedTargetJournal(stored, onlyExternalPlayerId);
        }
        foreach (var id in onlyExternalPlayerId is null
            ? _progressCache.Keys.ToArray() : [onlyExternalPlayerId])
        {
            var personal = PersonalWithCurrentInventory(id);
            if (!CanSettleRewards(id, personal))
                continue;
            var drained = FinalDungeonRewardSettlement.DrainPending(personal);
            // Inventory is synchronized only after the drained progress has been saved durably, so
            // clients never see rewards that were not stored.
            if (!ReferenceEquals(drained, personal) &&
                TrySavePersonalProgressDurably(id, drained))
                SynchronizeRewardInventory(id, drained);
        }
    }
    /// <summary>
    /// Prefers the live world inventory of a connected player, then the inventory held by a
    /// reconnect reservation, and otherwise uses the stored progress unchanged.
    /// </summary>
    private EvolvingProgressSnapshot PersonalWithCurrentInventory(string id)
    {
        var personal = PersonalProgressFor(id);
        if (TryFindConnectedIdentity(id, out _, out var connected) &&
            connected.Room.World.TryGetInventory(connected.PlayerId, out var current))
            return personal with { OwnerInventory = current };
        var reservation = _reconnectReservations.Values
            .FirstOrDefault(value => value.Identity.ExternalPlayerId == id);
        return reservation is null
            ? personal
            : personal with { OwnerInventory = reservation.Inventory };
    }
}
