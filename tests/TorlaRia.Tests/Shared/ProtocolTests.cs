/*
 * Round-trip tests for the shared packet codec. Each case builds a message, encodes it with a
 * PacketCodec Encode method, decodes it with the matching TryDecode method and compares the result
 * with the original. The RoundTrip helper also cuts one byte off every encoded packet and requires
 * the decoder to refuse it. Each case therefore checks both that values survive and that short
 * packets are rejected. Messages holding arrays are checked field by field and collection by
 * collection. The last test covers decoders refusing altered bytes and encoders throwing on values
 * they will not write.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Tests.Shared;

public class ProtocolTests
{
    /// <summary>
    /// Matches the shape of the PacketCodec TryDecode methods, so their method groups can be passed
    /// straight to RoundTrip once the type argument is given explicitly.
    /// </summary>
    private delegate bool Decoder<T>(ReadOnlySpan<byte> packet, out T value);

    /// <summary>
    /// Decodes the full packet and returns the value for the caller to compare; a failed decode
    /// fails the test before any comparison runs.
    /// </summary>
    private static T RoundTrip<T>(byte[] packet, Decoder<T> decode)
    {
        Assert.True(decode(packet, out var value));
        // A packet one byte shorter than the encoded length must be refused. An empty encoding
        // would make Length - 1 negative and AsSpan would throw, so the helper assumes every
        // encoder writes at least one byte.
        Assert.False(decode(packet.AsSpan(0, packet.Length - 1), out _));
        return value;
    }

    /// <summary>
    /// Shared field values reused across many messages. Both coordinates of Here are exactly
    /// representable as floats, and Right is a unit vector, so equality after decoding does not
    /// hinge on decimal rounding.
    /// </summary>
    private static readonly NetVector2 Here = new(640.5f, 320.25f);
    private static readonly NetVector2 Right = new(1f, 0f);

    [Fact]
    public void SessionControlRoundTrips()
    {
        // Hello, Welcome and Reject all go through the one EncodeControl/TryDecodeControl pair, so
        // equality after decoding covers every field each factory sets on the shared
        // ControlMessage type.
        var hello = ControlMessage.Hello("Aylin", BuildIdentity.GameplayHash, "resume", "ticket", "guest-1", "ABC234");
        Assert.Equal(hello, RoundTrip<ControlMessage>(PacketCodec.EncodeControl(hello), PacketCodec.TryDecodeControl));
        var welcome = ControlMessage.Welcome(7, 1200, 60, 30, 4, 3, BuildIdentity.GameplayHash, "token");
        Assert.Equal(welcome, RoundTrip<ControlMessage>(PacketCodec.EncodeControl(welcome), PacketCodec.TryDecodeControl));
        var reject = ControlMessage.Reject(RejectReason.InvalidPartyCode);
        Assert.Equal(reject, RoundTrip<ControlMessage>(PacketCodec.EncodeControl(reject), PacketCodec.TryDecodeControl));
        // Resume results and network quality reports have their own encoder and decoder pairs,
        // separate from the control messages above.
        var resume = new ResumeResultMessage(true, 9, 12, 5, 3, "rotated");
        Assert.Equal(resume, RoundTrip<ResumeResultMessage>(PacketCodec.EncodeResumeResult(resume), PacketCodec.TryDecodeResumeResult));
        var report = new NetworkQualityReportMessage(4, 1.5f, 3f, 2, 0.5f, 40f, 45f, 60f, 1, 2f);
        Assert.Equal(report, RoundTrip<NetworkQualityReportMessage>(PacketCodec.EncodeNetworkQualityReport(report), PacketCodec.TryDecodeNetworkQualityReport));
    }

    [Fact]
    public void InputAndAbilityRoundTrip()
    {
        // The move vector (0.6, -0.8) has length 1, which is the normalized form that input
        // sanitizing produces, so this command is already in a shape the server would accept.
        var command = new InputCommand(5, 100, new NetVector2(0.6f, -0.8f), Right);
        Assert.Equal(command, RoundTrip<InputCommand>(PacketCodec.EncodeInput(command), PacketCodec.TryDecodeInput));
        var ability = new AbilityCommand(6, 101, AbilityCatalog.FireNovaId, AbilityCommandPhase.Press, Right, Here, 95);
        Assert.Equal(ability, RoundTrip<AbilityCommand>(PacketCodec.EncodeAbility(ability), PacketCodec.TryDecodeAbility));
        var resolved = new AbilityResolvedMessage(3, 6, AbilityCatalog.FireNovaId, AbilityCommandPhase.Press, AbilityResult.Accepted,
            40, 400, 17, 130, Here, Right, Here, Here);
        Assert.Equal(resolved, RoundTrip<AbilityResolvedMessage>(PacketCodec.EncodeAbilityResolved(resolved), PacketCodec.TryDecodeAbilityResolved));
    }

    [Fact]
    public void WorldSnapshotsAndEntityBatchesRoundTrip()
    {
        var player = new PlayerSnapshot(2, Here, new NetVector2(12.5f, -4f), Right, Facing4.Right, 5, 90, 100, 50, 100, true, 0, 6,
            new AbilityCooldownSnapshot(1010, 0, 0, 0, 0, 0), PlayerStatusFlags.Shielded, 1100, 0, 0, 0, 0);
        // Only the lone player entry is compared; the snapshot's own header values are not
        // asserted in this case.
        var world = RoundTrip<WorldSnapshot>(PacketCodec.EncodeSnapshot(new WorldSnapshot(3, 1000, [player])), PacketCodec.TryDecodeSnapshot);
        Assert.Equal(player, Assert.Single(world.Players));

        var baseline = new EntityBaseline(11, EntityKind.Creature, 2, 300, Here, 80, 20f, 0, 0, 990, 0, NetVector2.Zero, RuneKind.IceNova);
        var baselines = RoundTrip<EntityBaselineBatch>(PacketCodec.EncodeEntityBaseline(new EntityBaselineBatch(3, 1000, [baseline], 4)), PacketCodec.TryDecodeEntityBaseline);
        // The expected tuple uses typed literals (3u, 4u) so its element types match the decoded
        // RunId and BatchSequence properties; with plain int literals the tuple types would differ
        // and the comparison could not succeed.
        Assert.Equal((3u, 4u, baseline), (baselines.RunId, baselines.BatchSequence, Assert.Single(baselines.Entities)));

        var entity = new EntitySnapshot(11, EntityKind.Creature, Here, new NetVector2(-8f, 2.5f), 70, 3, Facing8.UpLeft,
            EntityStatusFlags.Elite | EntityStatusFlags.Slowed, 1030, 20f);
        // The batch is built with trailing values 0, 1, 1, but only the decoded entity list is
        // compared here.
        var entities = RoundTrip<EntitySnapshotBatch>(PacketCodec.EncodeEntitySnapshot(new EntitySnapshotBatch(3, 1000, [entity], 0, 1, 1)), PacketCodec.TryDecodeEntitySnapshot);
        Assert.Equal(entity, Assert.Single(entities.Entities));

        var exit = new EntityExit(12, 1000, EntityExitReason.HitWall, Here, Right, 11);
        var exits = RoundTrip<EntityExitBatch>(PacketCodec.EncodeEntityExit(new EntityExitBatch(3, [exit])), PacketCodec.TryDecodeEntityExit);
        Assert.Equal(exit, Assert.Single(exits.Exits));

        // The packet kind is passed to both the encoder and the decoder, which lets one id-batch
        // layout be written under different kinds. The decoder is asked for EntityDeath to match
        // the kind that was written, and the ids must come back in their original order.
        Assert.True(PacketCodec.TryDecodeEntityIds(PacketCodec.EncodeEntityIds(PacketKind.EntityDeath, new EntityIdBatch(3, [11u, 12u])), PacketKind.EntityDeath, out var ids));
        Assert.Equal([11u, 12u], ids.EntityIds);
    }

    [Fact]
    public void CombatAndRuneEventsRoundTrip()
    {
        // The flags combine CriticalHit with a death-impact profile through WithDeathImpact.
        var hit = new CombatEventMessage(1, 1000, 2, 11, AbilityCatalog.PrimaryId, DamageKind.Normal, Here, 25, true,
            CombatEventFlags.CriticalHit.WithDeathImpact(DeathImpactProfile.Explosive));
        var combat = RoundTrip<CombatEventBatch>(PacketCodec.EncodeCombatEvents(new CombatEventBatch(3, [hit])), PacketCodec.TryDecodeCombatEvents);
        // After decoding, DeathImpact() must read the same profile back out of the flags, and the
        // whole event must still compare equal.
        Assert.Equal(DeathImpactProfile.Explosive, Assert.Single(combat.Events).Flags.DeathImpact());
        Assert.Equal(hit, combat.Events[0]);

        var rune = new RuneEffectEvent(2, 1000, 2, 11, AbilityCatalog.FireNovaId, RuneKind.ChainNova, RuneKind.None, RuneEffectKind.ChainNova, Here, Here, 60f, 30);
        var runes = RoundTrip<RuneEffectBatch>(PacketCodec.EncodeRuneEffects(new RuneEffectBatch(3, [rune])), PacketCodec.TryDecodeRuneEffects);
        Assert.Equal(rune, Assert.Single(runes.Events));

        var drop = new RuneDropNoticeMessage(3, 1000, 1, RuneKind.MeteorFall, RuneKind.None);
        Assert.Equal(drop, RoundTrip<RuneDropNoticeMessage>(PacketCodec.EncodeRuneDropNotice(drop), PacketCodec.TryDecodeRuneDropNotice));
    }

    [Fact]
    public void DungeonStateAndEditorRoundTrip()
    {
        var state = new DungeonStateMessage(3, DungeonPhase.Active, 10, 6, 4, 0, DungeonKind.Evolving, DungeonAttemptKind.Progression,
            DungeonStageSlot.StageTwo, 2, DungeonCompletionReason.None, 900, 0, 0);
        // The dungeon state round trips as a whole, including phase, kind, attempt kind, stage
        // slot and completion reason.
        Assert.Equal(state, RoundTrip<DungeonStateMessage>(PacketCodec.EncodeDungeonState(state), PacketCodec.TryDecodeDungeonState));

        var value = new DungeonEditorValue(DungeonStageSlot.StageOne, 0, DungeonCreatureKind.FastHunter, DungeonEditorProperty.CreatureCount, 12);
        var command = new DungeonEditorCommandMessage(4, 2, DungeonEditorCommandKind.SetValue, value);
        Assert.Equal(command, RoundTrip<DungeonEditorCommandMessage>(PacketCodec.EncodeDungeonEditorCommand(command), PacketCodec.TryDecodeDungeonEditorCommand));

        // The editor state holds several arrays: values, rune eligibility, drop-slot chances and
        // an empty list. Its decoded form is therefore checked through selected scalars plus an
        // element-wise Assert.Equal on each collection, rather than by comparing the two messages
        // directly.
        var editor = new DungeonEditorStateMessage(2, 1, 0, DungeonBlueprintStatus.Draft, 20, 18, 40, [value],
            [new DungeonRuneEligibility(RuneKind.IceNova, 1, 2, 58, 500, 250)], 500, 450, 600, 300, [600, 300, 100], [], 0, 0);
        var decoded = RoundTrip<DungeonEditorStateMessage>(PacketCodec.EncodeDungeonEditorState(editor), PacketCodec.TryDecodeDungeonEditorState);
        Assert.Equal((editor.Revision, editor.SpentDifficultyPoints, editor.DropSlotTwoChanceTenths), (decoded.Revision, decoded.SpentDifficultyPoints, decoded.DropSlotTwoChanceTenths));
        Assert.Equal(editor.Values, decoded.Values);
        Assert.Equal(editor.RuneEligibility, decoded.RuneEligibility);
        Assert.Equal(editor.EffectiveDropSlotChances, decoded.EffectiveDropSlotChances);

        // The editor result carries its own attempt kind (PreparationTest), distinct from the
        // Progression kind used in the state message above.
        var result = new DungeonEditorResultMessage(4, 3, DungeonEditorResultCode.Accepted, 20, 18, DungeonAttemptKind.PreparationTest);
        Assert.Equal(result, RoundTrip<DungeonEditorResultMessage>(PacketCodec.EncodeDungeonEditorResult(result), PacketCodec.TryDecodeDungeonEditorResult));
    }

    [Fact]
    public void InventoryRoundTrips()
    {
        var command = new InventoryCommand(3, InventoryCommandKind.Equip, AbilityCatalog.ShieldId, 4, 0);
        Assert.Equal(command, RoundTrip<InventoryCommand>(PacketCodec.EncodeInventoryCommand(command), PacketCodec.TryDecodeInventoryCommand));

        // The bag is sized to the protocol's slot count, and only slots 4 and 5 are filled. The
        // round trip must keep both the position of the filled slots and the default entries
        // around them. Slot 5 also sets a second rune kind.
        var bag = new RuneStack[ProtocolConstants.RuneInventorySlotCount];
        bag[4] = new RuneStack(RuneKind.Aegis, 2, 3);
        bag[5] = new RuneStack(RuneKind.IceNova, 1, 1, RuneKind.ChainNova);
        // Six equipped entries with only the first set; the mask value 1 given to the snapshot is
        // read back as EquippedRuneMask.
        var equipped = new EquippedRune[6];
        equipped[0] = new EquippedRune(RuneKind.Primary);
        var message = new InventoryStateMessage(3, new PlayerInventorySnapshot(8, bag, 1, equipped), 2);
        var decoded = RoundTrip<InventoryStateMessage>(PacketCodec.EncodeInventoryState(message), PacketCodec.TryDecodeInventoryState);
        // The casts to ushort make the expected tuple's element types match the decoded properties
        // so the tuple comparison can succeed.
        Assert.Equal((8u, (ushort)1, (ushort)2), (decoded.Inventory.Revision, decoded.Inventory.EquippedRuneMask, decoded.PendingRuneRewardCount));
        Assert.Equal(bag, decoded.Inventory.Bag);
        Assert.Equal(equipped, decoded.Inventory.EquippedRunes);
    }

    [Fact]
    public void PartyAndRunLifecycleRoundTrip()
    {
        var member = new PartyMemberState(2, "Aylin", true, true, 9, 12, PartyMemberFlags.Connected | PartyMemberFlags.Ready, false);
        var party = RoundTrip<PartyStateMessage>(PacketCodec.EncodePartyState(new PartyStateMessage(4, 2, [member], 5, PartyPhase.Town, "ABC234")), PacketCodec.TryDecodePartyState);
        // Typed literals again align the expected tuple with LeaderPeerId (long) and PartyId
        // (ulong).
        Assert.Equal((4u, 2L, 5ul, PartyPhase.Town, "ABC234"), (party.Revision, party.LeaderPeerId, party.PartyId, party.Phase, party.RoomCode));
        Assert.Equal(member, Assert.Single(party.Members));

        var command = new PartyCommandMessage(1, PartyCommandKind.JoinByCode, "ABC234", false, 0);
        Assert.Equal(command, RoundTrip<PartyCommandMessage>(PacketCodec.EncodePartyCommand(command), PacketCodec.TryDecodePartyCommand));
        // Run prepare is decoded, and only its frozen roster of two ids is compared.
        var prepare = RoundTrip<RunPrepareMessage>(PacketCodec.EncodeRunPrepare(new RunPrepareMessage(5, 3, 1300, BuildIdentity.GameplayHash, [2L, 7L])), PacketCodec.TryDecodeRunPrepare);
        Assert.Equal([2L, 7L], prepare.FrozenRoster);
        var start = new RunStartMessage(5, 3, 1400);
        Assert.Equal(start, RoundTrip<RunStartMessage>(PacketCodec.EncodeRunStart(start), PacketCodec.TryDecodeRunStart));
        var cancelled = new RunPrepareCancelledMessage(5, 3, PartyCommandResultCode.LoadTimeout);
        Assert.Equal(cancelled, RoundTrip<RunPrepareCancelledMessage>(PacketCodec.EncodeRunPrepareCancelled(cancelled), PacketCodec.TryDecodeRunPrepareCancelled));
        var revive = new CoopActionMessage(2, CoopActionKind.BeginRevive, 5, 3, 12);
        Assert.Equal(revive, RoundTrip<CoopActionMessage>(PacketCodec.EncodeCoopAction(revive), PacketCodec.TryDecodeCoopAction));
        var notice = new PartyActivityNoticeMessage(7, PartyActivityKind.TargetRun, 0);
        Assert.Equal(notice, RoundTrip<PartyActivityNoticeMessage>(PacketCodec.EncodePartyActivityNotice(notice), PacketCodec.TryDecodePartyActivityNotice));
        var ping = new PartyPingMessage(3, 5, 3, Here);
        Assert.Equal(ping, RoundTrip<PartyPingMessage>(PacketCodec.EncodePartyPing(ping), PacketCodec.TryDecodePartyPing));
    }

    [Fact]
    public void PvpRoundTrips()
    {
        var member = new PvpMemberState(2, 9, "Aylin", PvpTeam.Red, true, true, 3, 1);
        var lobby = RoundTrip<PvpLobbyStateMessage>(PacketCodec.EncodePvpLobbyState(new PvpLobbyStateMessage(2, PvpPhase.Lobby, 2, [member])), PacketCodec.TryDecodePvpLobbyState);
        Assert.Equal((PvpPhase.Lobby, 2L, member), (lobby.Phase, lobby.LeaderPlayerId, Assert.Single(lobby.Members)));
        // The match state carries a Result phase, a winner and scores; the winner, Red score and
        // single member are checked after decoding.
        var match = RoundTrip<PvpMatchStateMessage>(PacketCodec.EncodePvpMatchState(new PvpMatchStateMessage(3, 4, PvpPhase.Result, 100, 5000, 5300, 3, 1, PvpTeam.Red, [member])), PacketCodec.TryDecodePvpMatchState);
        Assert.Equal((PvpPhase.Result, PvpTeam.Red, (ushort)3, member), (match.Phase, match.Winner, match.RedScore, Assert.Single(match.Members)));
        var command = new PvpCommandMessage(1, PvpCommandKind.SelectTeam, PvpTeam.Blue, false);
        Assert.Equal(command, RoundTrip<PvpCommandMessage>(PacketCodec.EncodePvpCommand(command), PacketCodec.TryDecodePvpCommand));
    }

    [Fact]
    public void OutOfRangeMessagesAreRefused()
    {
        // A valid destination decodes back unchanged.
        var packet = PacketCodec.EncodeTravel(TravelDestination.Dungeon);
        Assert.True(PacketCodec.TryDecodeTravel(packet, out var destination));
        Assert.Equal(TravelDestination.Dungeon, destination);
        // Overwriting the last byte with 99 makes the test expect the decoder to refuse the
        // packet, so an out-of-range value there is not passed through.
        packet[^1] = 99;
        Assert.False(PacketCodec.TryDecodeTravel(packet, out _));

        var wrongVersion = PacketCodec.EncodeNewRun();
        // The byte at index 2 is set to 31, and the NewRun decoder is expected to reject the
        // packet.
        wrongVersion[2] = 31;
        Assert.False(PacketCodec.TryDecodeNewRun(wrongVersion));

        // This state differs from the one that round trips in DungeonStateAndEditorRoundTrip in
        // several arguments. The encoder is expected to throw ArgumentOutOfRangeException rather
        // than write it.
        var state = new DungeonStateMessage(3, DungeonPhase.Active, 10, 6, 3, 0, DungeonKind.Evolving, DungeonAttemptKind.Progression,
            DungeonStageSlot.StageOne, 1, DungeonCompletionReason.None, 0, 0, 0);
        Assert.Throws<ArgumentOutOfRangeException>(() => PacketCodec.EncodeDungeonState(state));
        // An empty input batch must also throw at encode time. So must a seven-character room
        // code, one longer than the six-character codes that round trip above.
        Assert.Throws<ArgumentOutOfRangeException>(() => PacketCodec.EncodeInput(new InputBatch([])));
        Assert.Throws<ArgumentOutOfRangeException>(() => PacketCodec.EncodePartyCommand(new PartyCommandMessage(1, PartyCommandKind.JoinByCode, "TOOLONG", false, 0)));
    }
}
