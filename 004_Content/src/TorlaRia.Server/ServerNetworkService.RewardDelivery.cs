/*
 * Settles rewards from completed target-run journals. For each participant it applies the reward
 * to personal progress, saves that progress durably, and pushes the new inventory to the live peer
 * and to any reconnect reservations. It then records the grant in the journal and saves it before
 * sending the title and rune notices. The journal is deleted only when every participant has the
 * reward applied and both kinds of notice delivered; otherwise it is saved for a later pass.
 */
using System.Text.Json;
using TorlaRia.Server.Core;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;

namespace TorlaRia.Server;

public partial class ServerNetworkService : Node
{
	/// <summary>
	/// Pushes the settled inventory into a connected peer's world and into every reconnect
	/// reservation for the same external id, so each copy matches the saved progress.
	/// </summary>
	private void SynchronizeRewardInventory(string id, EvolvingProgressSnapshot personal)
	{
		PlayerInventorySnapshot? inventory = personal.OwnerInventory;
		if (inventory is null) return;
		if (TryFindConnectedIdentity(id, out long peerId, out PeerInputState? peer))
		{
			peer.Room.World.RestoreInventory(peer.PlayerId, inventory);
			// After the restore, the world's own copy is what gets sent, so the client receives
			// exactly what the world holds.
			if (peer.Room.World.TryGetInventory(peer.PlayerId, out PlayerInventorySnapshot live)) inventory = live;
			TrySendReliable(peerId, PacketCodec.EncodeInventoryState(new InventoryStateMessage(peer.Room.World.RunId, inventory, PendingEvolvingCount(personal))));
			InRoom(peer.Room, BroadcastPartyState);
		}
		// ToArray takes a snapshot of the matches first, because the loop assigns into the same
		// dictionary and changing a dictionary while enumerating it throws.
		foreach (KeyValuePair<string, ReconnectReservation> reservation in _reconnectReservations.Where(pair => pair.Value.Identity.ExternalPlayerId == id).ToArray())
		{
			_reconnectReservations[reservation.Key] = reservation.Value with { Inventory = inventory };
			if (_rooms.TryGetValue(reservation.Value.RoomCode, out RoomRuntime? room)) room.World.RestoreInventory(reservation.Value.PlayerId, inventory);
		}
	}

	// Core reward grants are made durable before reliable notifications are sent.
	private void ProcessCompletedTargetJournal(TargetRunJournal journal, string? onlyExternalPlayerId = null)
	{
		if (!TargetRunJournalStore.IsValid(journal) || journal.Kind != DungeonKind.Target ||
			journal.Phase != TargetRunJournalPhase.Completed) return;
		TargetRunJournalParticipant[] participants = journal.Participants.ToArray();
		for (int i = 0; i < participants.Length; i++)
		{
			TargetRunJournalParticipant participant = participants[i];
			if (onlyExternalPlayerId is not null && participant.ExternalPlayerId != onlyExternalPlayerId) continue;
			EvolvingProgressSnapshot personal = PersonalWithCurrentInventory(participant.ExternalPlayerId);
			if (!CanSettleRewards(participant.ExternalPlayerId, personal)) continue;
			EvolvingProgressSnapshot updated;
			// Version 6 journals carry a list of guaranteed runes, and a participant with an empty
			// list is skipped and left unsettled.
			if (journal.RewardVersion == 6)
			{
				if (participant.GuaranteedRunes is null || participant.GuaranteedRunes.Count <= 0) continue;
				updated = FinalDungeonRewardSettlement.ApplyFinalVictory(personal, journal.AttemptId, participant.GuaranteedRunes);
			}
			else
			{
				updated = FinalDungeonRewardSettlement.ApplyVictory(personal, journal.AttemptId, participant.Reward,
					participant.GuaranteedRune, participant.RewardApplied);
			}
			// A result with the same reference is treated as no change, so the save and the
			// inventory sync are skipped.
			if (!ReferenceEquals(updated, personal))
			{
				// When the durable save fails, this participant's journal entry is left untouched,
				// so a later pass retries the grant.
				if (!TrySavePersonalProgressDurably(participant.ExternalPlayerId, updated)) continue;
				SynchronizeRewardInventory(participant.ExternalPlayerId, updated);
			}
			FinalRewardReceipt? receipt = updated.FinalRewardReceipts?.FirstOrDefault(value =>
				value.AttemptId == journal.AttemptId);
			if (receipt is null) continue;
			// A receipt whose title was not new needs no title notice, so that notice is counted
			// as already delivered.
			participant = participant with { RewardApplied = true, NoticeDelivered = participant.NoticeDelivered || !receipt.TitleWasNew };
			participants[i] = participant;
			journal = journal with { Participants = participants.ToArray() };
			// The journal is saved before any notice goes out; if that save fails, the method
			// returns and the remaining participants wait for a later pass.
			if (!_targetRunJournalStore.Save(journal)) return;
			if (TryFindConnectedIdentity(participant.ExternalPlayerId, out long recipientPeerId, out PeerInputState? recipientPeer))
			{
				if (!participant.NoticeDelivered && TrySendReliable(recipientPeerId,
					PacketCodec.EncodeDallevexTitleUnlockedNotice(new DallevexTitleUnlockedNoticeMessage(journal.RunId))))
					participant = participant with { NoticeDelivered = true };
				IReadOnlyList<RuneStack>? notices = receipt.GrantedRunes;
				// Receipts without a granted-runes list yield a single stack for their rune, or no
				// stack when the rune is None.
				if (notices is null) notices = receipt.Rune == RuneKind.None ? Array.Empty<RuneStack>() :
					new[] { new RuneStack(receipt.Rune, 1, 1, RuneKind.None) };
				// For example, a receipt without a granted-runes list, with RuneDelivered true and
				// a real rune, gives noticeCount 1; if RuneNoticeDelivered is false, noticed
				// starts at 0 and one notice is sent.
				int noticeCount = receipt.GrantedRunes is null ? receipt.RuneDelivered ? notices.Count : 0 : receipt.DeliveredRuneCount;
				int noticed = receipt.GrantedRunes is null ? participant.RuneNoticeDelivered ? notices.Count : 0 : participant.RuneNoticesDelivered;
				// The loop stops at the first failed send, and noticed then records how many
				// notices went out, so the next pass resumes from there.
				for (; noticed < noticeCount; noticed++)
				{
					RuneStack notice = notices[noticed];
					if (!TrySendReliable(recipientPeerId, PacketCodec.EncodeRuneDropNotice(new RuneDropNoticeMessage(
						journal.RunId, recipientPeer.Room.World.ServerTick, (byte)noticed, notice.Kind, notice.SecondaryKind)))) break;
				}
				participant = participant with { RuneNoticesDelivered = noticed, RuneNoticeDelivered = noticed >= notices.Count };
			}
			else if (receipt.Rune == RuneKind.None && receipt.GrantedRunes is null)
			{
				// An offline participant with no rune to report has rune notices marked delivered,
				// so these flags alone do not hold the journal open.
				participant = participant with { RuneNoticeDelivered = true };
			}
			participants[i] = participant;
		}
		journal = journal with { Participants = participants };
		if (participants.All(value => value.RewardApplied && value.NoticeDelivered && value.RuneNoticeDelivered))
			_targetRunJournalStore.Delete(journal.AttemptId);
		else _targetRunJournalStore.Save(journal);
	}
}
