/*
 * Converts game network messages between typed values and byte arrays. Each packet is a seven-byte
 * header (magic, version, kind byte, body length) followed by a body whose layout depends on the
 * kind. Encoders either fill a preallocated packet from CreatePacket at fixed offsets, or build
 * the body with a BinaryWriter and hand it to Wrap; both paths write little-endian values. Each
 * TryDecode method first calls TryOpen to check the header and slice out the body, then checks the
 * kind and body length, reads fields in the order the matching encoder wrote them, runs a
 * validator, and reports malformed input by returning false. Snapshot encoders shrink floats to
 * 16-bit fixed point and send absolute end ticks as ticks remaining after the packet's server
 * tick, which the decoders add back, so a layout change must touch the encoder, the decoder and
 * the size constant together.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using System.Linq;
using TorlaRia.Shared.Gameplay;

namespace TorlaRia.Shared.Protocol;

public static partial class PacketCodec
{
    /// <summary>
    /// Seven header bytes: a 16-bit magic at offset 0, a 16-bit version at 2, the kind byte at 4
    /// and a 16-bit body length at 5. Every body offset used below counts from the end of this
    /// header.
    /// </summary>
    private const int HeaderSize = 7;
    /// <summary>
    /// Added to positions before quantizing so that coordinates down to -512 map onto non-negative
    /// fixed-point values. QuantizeUnsigned allows biased values up to 8191.875, so the encodable
    /// position range is -512 to 7679.875.
    /// </summary>
    private const float PositionBias = 512F;
    /// <summary>
    /// Fixed wire size of one player entry in a world snapshot: 8 peer id, 12 for quantized
    /// position, velocity and aim, 1 facing, 4 input sequence, 8 for the health and mana pairs, 1
    /// alive flag, 2 respawn, 4 ability sequence, 12 for six cooldowns, 2 status flags, 6 for the
    /// shield, ultimate and dash timers, 4 beam id and 2 invulnerability, totalling 66.
    /// </summary>
    private const int PlayerSnapshotBytes = 66;
    /// <summary>
    /// Per-entity baseline size: id 4, kind 1, archetype 1, visual 2, position 8, max health 2,
    /// radius 4, owner 4, ability 2, spawn and end ticks 8, velocity 8 and two rune bytes, giving
    /// 46.
    /// </summary>
    private const int EntityBaselineBytes = 46;
    /// <summary>
    /// Per-entity snapshot size: id 4, kind 1, quantized position 4, quantized velocity 4, health
    /// 2, action 1, facing 1, status flags 2, status ticks 2 and quantized extent 2, giving 23.
    /// </summary>
    private const int EntitySnapshotBytes = 23;
    /// <summary>
    /// Per-exit size: entity id 4, server tick 4, reason 1, final position 8, impact normal 8 and
    /// target id 4, giving 29.
    /// </summary>
    private const int EntityExitBytes = 29;
    /// <summary>
    /// Ability command body: sequence, client tick and view tick at 4 bytes each, ability id 2,
    /// phase 1, then aim and target position at 8 bytes each, giving 31.
    /// </summary>
    private const int AbilityCommandBytes = 31;
    /// <summary>
    /// Quality report body: a 32-bit sequence, seven 32-bit floats and two 16-bit counters, giving
    /// 36.
    /// </summary>
    private const int NetworkQualityReportBytes = 36;
    /// <summary>
    /// Body size of an ability resolution as read back by TryDecodeAbilityResolved:
    /// 4+4+2+1+1+2+4+4+4 bytes of scalars plus four 8-byte vectors, giving 58. The encoder's
    /// BinaryWriter output must come to exactly this length or decoding fails.
    /// </summary>
    private const int AbilityResolvedBytes = 58;
    /// <summary>
    /// Per-event size in a combat batch: four 32-bit fields 16, ability id 2, damage kind 1, target
    /// position 8, amount 2, died flag 1 and flags 1, giving 31.
    /// </summary>
    private const int CombatEventBytes = 31;
    /// <summary>
    /// Exact dungeon state body: run 4, phase 1, three 16-bit counts 6, result end tick 4, five
    /// single-byte fields 5, then start tick, end tick and boss id at 4 each, giving 32.
    /// </summary>
    private const int DungeonStateBytes = 32;
    /// <summary>
    /// Editor command body: sequence 4, expected revision 4, kind 1 and one 8-byte editor value.
    /// </summary>
    private const int DungeonEditorCommandBytes = 17;
    /// <summary>
    /// Fixed part of the editor state body, without the variable lists: revision 4, level,
    /// checkpoint and status at 1 each, seven 16-bit fields 14, the drop-slot count 1 and the three
    /// list counts 3, giving 25. The drop-slot chances add 2 bytes each on top of this.
    /// </summary>
    private const int DungeonEditorStateHeaderBytes = 25;
    /// <summary>
    /// One editor value: stage, spawn group, creature kind and property at one byte each, followed
    /// by a 32-bit signed value.
    /// </summary>
    private const int DungeonEditorValueBytes = 8;
    /// <summary>
    /// One rune eligibility entry: rune 1, requirements met 1, requirements total 1, then drop
    /// weight, selection chance and final chance at 2 bytes each.
    /// </summary>
    private const int DungeonRuneEligibilityBytes = 9;
    /// <summary>
    /// Rune drop notice body: run id 4, server tick 4, then slot index, rune and secondary rune at
    /// one byte each.
    /// </summary>
    private const int RuneDropNoticeBytes = 11;
    /// <summary>
    /// Exact inventory state body read by TryDecodeInventoryState. It has 10 leading bytes (run id,
    /// revision, equipped mask), 4 bytes per bag slot, 3 per equipped rune and a trailing 16-bit
    /// pending count, so it must stay in step with RuneInventorySlotCount and AbilityCount.
    /// </summary>
    private const int InventoryStateBytes = 510;
    /// <summary>
    /// Editor result body: sequence 4, revision 4, result 1, required and spent points at 2 each,
    /// and the started attempt 1.
    /// </summary>
    private const int DungeonEditorResultBytes = 14;
    /// <summary>
    /// Upper bound for the fields measured in tenths of a percent, so 1000 is the largest chance or
    /// share accepted.
    /// </summary>
    private const ushort MaxPercentTenths = 1000;
    /// <summary>
    /// Cap on events in one rune-effects packet. With 5 header bytes and 45 bytes per event, a full
    /// batch body is 1085 bytes.
    /// </summary>
    public const int MaxRuneEffectsPerPacket = 24;
    /// <summary>
    /// Per-event rune effect size: four 32-bit ids and ticks 16, ability id 2, three kind bytes 3,
    /// two 8-byte positions 16, a float radius 4 and a 32-bit duration 4, giving 45.
    /// </summary>
    private const int RuneEffectBytes = 45;

    /// <summary>
    /// Encodes the handshake and session control kinds with a BinaryWriter. Strings carry
    /// BinaryWriter's length prefix, so Hello and Welcome bodies vary in size, while the other
    /// kinds have fixed lengths that TryDecodeControl checks exactly.
    /// </summary>
    public static byte[] EncodeControl(ControlMessage message)
    {
        using var body = new MemoryStream();
        using (var writer = new BinaryWriter(body, Encoding.UTF8, true))
        {
            // Each case's field order must match the reader calls in TryDecodeControl. Hello
            // writes six strings in sequence, and Welcome writes its numeric fields before its two
            // strings.
            switch (message.Kind)
            {
                case PacketKind.Hello:
                    writer.Write(message.DisplayName);
                    writer.Write(message.GeometryHash);
                    writer.Write(message.SessionToken);
                    writer.Write(message.AuthenticationToken);
                    writer.Write(message.GuestIdentity);
                    writer.Write(message.RoomCode);
                    break;
                case PacketKind.Welcome:
                    writer.Write(message.PeerId);
                    writer.Write(message.ServerTick);
                    writer.Write(message.TickRate);
                    writer.Write(message.SnapshotRate);
                    writer.Write(message.MaxPlayers);
                    writer.Write(message.RunId);
                    writer.Write(message.GeometryHash);
                    writer.Write(message.SessionToken);
                    break;
                case PacketKind.Reject:
                    writer.Write((byte)message.RejectReason);
                    break;
                case PacketKind.PlayerJoined:
                case PacketKind.PlayerLeft:
                    writer.Write(message.PeerId);
                    break;
                case PacketKind.Ping:
                case PacketKind.Pong:
                    writer.Write(message.Nonce);
                    break;
                case PacketKind.Disconnect:
                case PacketKind.InitialSyncComplete:
                case PacketKind.ClientReady:
                    break;
                default:
                    // Non-control kinds are refused here, and IsControl lists the same ten kinds
                    // on the decode side.
                    throw new ArgumentOutOfRangeException(nameof(message), $"{message.Kind} is not a control message.");
            }
        }
        // The writer is disposed with leaveOpen set before ToArray runs, so all its output is in
        // the stream when the body is copied into the packet.
        return Wrap(message.Kind, body.ToArray());
    }

    public static byte[] EncodeInput(InputCommand command)
    {
        // A single command is sent as a one-entry batch. Single and batched input therefore share
        // one wire format, and the batch encoder's count checks still apply.
        return EncodeInput(new InputBatch([command]));
    }


    /// <summary>
    /// The body is one byte: 1 for ready and 0 for not ready.
    /// </summary>
    public static byte[] EncodePartyReady(PartyReadyMessage message)
    {
        return Wrap(PacketKind.PartyReady, [message.Ready ? (byte)1 : (byte)0]);
    }

    /// <summary>
    /// Any byte other than 0 or 1, and any body that is not exactly one byte, is rejected, so only
    /// the two values EncodePartyReady writes will decode.
    /// </summary>
    public static bool TryDecodePartyReady(ReadOnlySpan<byte> packet, out PartyReadyMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.PartyReady ||
            body.Length != 1 || body[0] > 1)
            return false;
        message = new(body[0] != 0);
        return true;
    }

    /// <summary>
    /// Writes the party header and then each member, using BinaryWriter strings for the room code
    /// and display names. The body length therefore depends on the text, and the decoder must read
    /// it sequentially.
    /// </summary>
    public static byte[] EncodePartyState(PartyStateMessage message)
    {
        // Checks the limits TryDecodePartyState also enforces: at most MaxPartyMembers entries, a
        // phase no later than Failed, and a room code that is either empty or exactly
        // PartyRoomCodeLength characters.
        if (message.Members.Count > ProtocolConstants.MaxPartyMembers ||
            (byte)message.Phase > (byte)PartyPhase.Failed ||
            message.RoomCode.Length is not (0 or ProtocolConstants.PartyRoomCodeLength))
            throw new ArgumentOutOfRangeException(nameof(message));
        var stream = new MemoryStream();
        try
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(message.Revision);
                writer.Write(message.LeaderPeerId);
                writer.Write(message.PartyId);
                writer.Write((byte)message.Phase);
                writer.Write(message.RoomCode);
                // The member count is a single byte; the check above keeps it within
                // MaxPartyMembers.
                writer.Write((byte)message.Members.Count);
                foreach (var member in message.Members)
                {
                    writer.Write(member.PeerId);
                    // Before writing, names are trimmed, replaced by a fixed default when blank,
                    // and cut to MaxDisplayNameLength characters. That keeps them within the
                    // decoder's length check.
                    writer.Write(SanitizeDisplayName(member.DisplayName));
                    writer.Write(member.Ready);
                    writer.Write(member.Leader);
                    writer.Write(member.PlayerSessionId);
                    writer.Write(member.PlayerEntityId);
                    writer.Write((byte)member.Flags);
                    writer.Write(member.HasDallevexSlayerTitle);
                }
            }
            return Wrap(PacketKind.PartyState, stream.ToArray());
        }
        finally { stream.Dispose(); }
    }

    /// <summary>
    /// Sends a party request as sequence, kind byte, room code string, ready flag and run id.
    /// Unlike party state, the room code here may be any length from empty up to
    /// PartyRoomCodeLength.
    /// </summary>
    public static byte[] EncodePartyCommand(PartyCommandMessage message)
    {
        if (message.Kind is < PartyCommandKind.JoinByCode or > PartyCommandKind.AbandonRun ||
            message.RoomCode.Length > ProtocolConstants.PartyRoomCodeLength)
            throw new ArgumentOutOfRangeException(nameof(message));
        var stream = new MemoryStream();
        try
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(message.Sequence);
                writer.Write((byte)message.Kind);
                writer.Write(message.RoomCode);
                writer.Write(message.Ready);
                writer.Write(message.RunId);
            }
            return Wrap(PacketKind.PartyCommand, stream.ToArray());
        }
        finally { stream.Dispose(); }
    }

    /// <summary>
    /// Reads the fields in EncodePartyCommand's order. The message is accepted only if the kind and
    /// room code pass the encoder's rules and every body byte was consumed.
    /// </summary>
    public static bool TryDecodePartyCommand(ReadOnlySpan<byte> packet, out PartyCommandMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.PartyCommand) return false;
        try
        {
            using var reader = Reader(body);
            var sequence = reader.ReadUInt32();
            var commandKind = (PartyCommandKind)reader.ReadByte();
            var roomCode = reader.ReadString();
            var ready = reader.ReadBoolean();
            var runId = reader.ReadUInt32();
            // The position check rejects bodies that have trailing bytes after the run id, so a
            // packet must match the layout exactly rather than merely start with it.
            if (commandKind is < PartyCommandKind.JoinByCode or > PartyCommandKind.AbandonRun ||
                roomCode.Length > ProtocolConstants.PartyRoomCodeLength ||
                reader.BaseStream.Position != reader.BaseStream.Length)
                return false;
            message = new PartyCommandMessage(sequence, commandKind, roomCode, ready, runId);
            return true;
        }
        catch (Exception exception) when (exception is EndOfStreamException or IOException or FormatException) { }
        return false;
    }

    /// <summary>
    /// Fixed 18-byte body: sequence at 0, command kind at 4, result at 5, party id at 6 and run id
    /// at 14.
    /// </summary>
    public static byte[] EncodePartyCommandResult(PartyCommandResultMessage message)
    {
        var body = CreatePacket(PacketKind.PartyCommandResult, 18);
        var span = body.AsSpan(HeaderSize);
        var offset = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(offset), message.Sequence); offset += 4;
        span[offset++] = (byte)message.Kind;
        span[offset++] = (byte)message.Result;
        BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(offset), message.PartyId); offset += 8;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(offset), message.RunId);
        return body;
    }

    public static bool TryDecodePartyCommandResult(ReadOnlySpan<byte> packet, out PartyCommandResultMessage message)
    {
        message = default;
        // Requiring exactly 18 bytes rules out both truncated and padded bodies before any offset
        // is read.
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.PartyCommandResult || body.Length != 18)
            return false;
        var commandKind = (PartyCommandKind)body[4];
        var result = (PartyCommandResultCode)body[5];
        // The kind must fall in JoinByCode..AbandonRun and the result code must be no higher than
        // InvalidRun. Other numeric values are refused rather than cast to unknown enum members.
        if (commandKind is < PartyCommandKind.JoinByCode or > PartyCommandKind.AbandonRun ||
            result > PartyCommandResultCode.InvalidRun)
            return false;
        message = new(
            BinaryPrimitives.ReadUInt32LittleEndian(body),
            commandKind,
            result,
            BinaryPrimitives.ReadUInt64LittleEndian(body.Slice(6)),
            BinaryPrimitives.ReadUInt32LittleEndian(body.Slice(14)));
        return true;
    }

    /// <summary>
    /// Sequence zero is invalid on both sides: this encoder throws for it, and TryDecodePvpCommand
    /// returns false for it.
    /// </summary>
    public static byte[] EncodePvpCommand(PvpCommandMessage message)
    {
        if (message.Sequence == 0 || message.Kind is < PvpCommandKind.OpenLobby or > PvpCommandKind.CloseLobby ||
            message.Team > PvpTeam.Blue)
            throw new ArgumentOutOfRangeException(nameof(message));
        // The body is 7 bytes: sequence at 0, kind at 4, team at 5 and ready flag at 6.
        var body = CreatePacket(PacketKind.PvpCommand, 7);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, message.Sequence);
        span[4] = (byte)message.Kind; span[5] = (byte)message.Team;
        span[6] = message.Ready ? (byte)1 : (byte)0;
        return body;
    }

    public static bool TryDecodePvpCommand(ReadOnlySpan<byte> packet, out PvpCommandMessage message)
    {
        message = default;
        // Accepts command kind bytes 1 through 4, team bytes up to Blue, and a ready byte of 0 or
        // 1.
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.PvpCommand ||
            body.Length != 7 || body[4] is < 1 or > 4 || body[5] > (byte)PvpTeam.Blue || body[6] > 1)
            return false;
        message = new(
            BinaryPrimitives.ReadUInt32LittleEndian(body),
            (PvpCommandKind)body[4],
            (PvpTeam)body[5],
            body[6] != 0);
        return message.Sequence != 0;
    }

    /// <summary>
    /// Only the kind range and result code are checked before the 6-byte body (sequence, kind,
    /// result) is written.
    /// </summary>
    public static byte[] EncodePvpCommandResult(PvpCommandResultMessage message)
    {
        if (message.Kind is < PvpCommandKind.OpenLobby or > PvpCommandKind.CloseLobby ||
            (byte)message.Result > (byte)PvpCommandResultCode.TeamRequired)
            throw new ArgumentOutOfRangeException(nameof(message));
        var body = CreatePacket(PacketKind.PvpCommandResult, 6);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, message.Sequence);
        span[4] = (byte)message.Kind; span[5] = (byte)message.Result;
        return body;
    }

    public static bool TryDecodePvpCommandResult(ReadOnlySpan<byte> packet, out PvpCommandResultMessage message)
    {
        message = default;
        // Uses the same kind bytes 1 through 4 as the command decoder and a result code no higher
        // than TeamRequired. The sequence is not checked.
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.PvpCommandResult ||
            body.Length != 6 || body[4] is < 1 or > 4 || body[5] > (byte)PvpCommandResultCode.TeamRequired)
            return false;
        message = new(BinaryPrimitives.ReadUInt32LittleEndian(body), (PvpCommandKind)body[4],
            (PvpCommandResultCode)body[5]);
        return true;
    }

    /// <summary>
    /// Lobby state uses the same PvP state layout as match state. Fields only a match uses (run id,
    /// ticks, scores) are written as zero and the winner as None, while the leader id is filled in.
    /// </summary>
    public static byte[] EncodePvpLobbyState(PvpLobbyStateMessage message) =>
        EncodePvpState(PacketKind.PvpLobbyState, message.Revision, 0, message.Phase,
            0, 0, 0, 0, 0, PvpTeam.None, message.LeaderPlayerId, message.Members);

    /// <summary>
    /// The out message starts as an empty closed lobby, so callers get a defined value when
    /// decoding fails. The match-only fields read by TryDecodePvpState are discarded.
    /// </summary>
    public static bool TryDecodePvpLobbyState(ReadOnlySpan<byte> packet, out PvpLobbyStateMessage message)
    {
        message = new(0, PvpPhase.Closed, 0, Array.Empty<PvpMemberState>());
        if (!TryDecodePvpState(packet, PacketKind.PvpLobbyState, out var revision, out _, out var phase,
            out _, out _, out _, out _, out _, out _, out var leader, out var members)) return false;
        message = new(revision, phase, leader, members);
        return true;
    }

    /// <summary>
    /// Match state passes zero for the leader field, the reverse of the lobby encoder. Both kinds
    /// thus share one body layout and differ only in the kind byte and in which fields carry data.
    /// </summary>
    public static byte[] EncodePvpMatchState(PvpMatchStateMessage message) =>
        EncodePvpState(PacketKind.PvpMatchState, message.Revision, message.RunId, message.Phase,
            message.StartAtServerTick, message.EndsAtServerTick, message.ResultEndsAtServerTick,
            message.RedScore, message.BlueScore, message.Winner, 0, message.Members);

    /// <summary>
    /// Like the lobby decoder, this starts from an empty closed state and discards the leader
    /// field, which match packets carry as zero.
    /// </summary>
    public static bool TryDecodePvpMatchState(ReadOnlySpan<byte> packet, out PvpMatchStateMessage message)
    {
        message = new(0, 0, PvpPhase.Closed, 0, 0, 0, 0, 0, PvpTeam.None, Array.Empty<PvpMemberState>());
        if (!TryDecodePvpState(packet, PacketKind.PvpMatchState, out var revision, out var runId, out var phase,
            out var start, out var end, out var resultEnd, out var red, out var blue, out var winner,
            out _, out var members)) return false;
        message = new(revision, runId, phase, start, end, resultEnd, red, blue, winner, members);
        return true;
    }

    /// <summary>
    /// Announces a run with party id, run id, deadline tick, a configuration hash string and a
    /// frozen roster of 1 to MaxPartyMembers 64-bit peer ids. The hash is limited to 128 characters
    /// on both sides.
    /// </summary>
    public static byte[] EncodeRunPrepare(RunPrepareMessage message)
    {
        if (message.FrozenRoster.Count is < 1 or > ProtocolConstants.MaxPartyMembers ||
            message.ConfigurationHash.Length > 128)
            throw new ArgumentOutOfRangeException(nameof(message));
        var stream = new MemoryStream();
        try
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                writer.Write(message.PartyId);
                writer.Write(message.RunId);
                writer.Write(message.DeadlineServerTick);
                writer.Write(message.ConfigurationHash);
                writer.Write((byte)message.FrozenRoster.Count);
                // Roster entries follow the count byte with no per-entry framing. The decoder
                // reads exactly count 64-bit values and then requires the stream to be exhausted.
                foreach (var peerId in message.FrozenRoster) writer.Write(peerId);
            }
            return Wrap(PacketKind.RunPrepare, stream.ToArray());
        }
        finally { stream.Dispose(); }
    }

    /// <summary>
    /// Uses the shared 12-byte layout of party id plus run id, whose decoder rejects a zero in
    /// either id.
    /// </summary>
    public static byte[] EncodeClientRunLoaded(ClientRunLoadedMessage message)
    {
        return EncodePartyRunPair(PacketKind.ClientRunLoaded, message.PartyId, message.RunId);
    }

    /// <summary>
    /// Fixed 16-byte body: party id at 0, run id at 8 and the start server tick at 12.
    /// </summary>
    public static byte[] EncodeRunStart(RunStartMessage message)
    {
        var body = CreatePacket(PacketKind.RunStart, 16);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt64LittleEndian(span, message.PartyId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], message.RunId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[12..], message.StartAtServerTick);
        return body;
    }

    public static bool TryDecodeClientRunLoaded(
        ReadOnlySpan<byte> packet,
        out ClientRunLoadedMessage message)
    {
        message = default;
        if (!TryDecodePartyRunPair(packet, PacketKind.ClientRunLoaded, out var partyId, out var runId))
            return false;
        message = new(partyId, runId);
        return true;
    }

    public static bool TryDecodeRunStart(ReadOnlySpan<byte> packet, out RunStartMessage message)
    {
        message = default;
        // Header, kind, length and id checks are combined in one expression. The assignment inside
        // it sets message before PartyId and RunId are tested against zero.
        return TryOpen(packet, out var kind, out var body) && kind == PacketKind.RunStart &&
            body.Length == 16 &&
            (message = new(BinaryPrimitives.ReadUInt64LittleEndian(body),
                BinaryPrimitives.ReadUInt32LittleEndian(body[8..]),
                BinaryPrimitives.ReadUInt32LittleEndian(body[12..]))).PartyId != 0 &&
            message.RunId != 0;
    }

    /// <summary>
    /// Fixed 13-byte body: party id at 0, run id at 8, and at 12 the cancellation reason stored as
    /// a PartyCommandResultCode.
    /// </summary>
    public static byte[] EncodeRunPrepareCancelled(RunPrepareCancelledMessage message)
    {
        var body = CreatePacket(PacketKind.RunPrepareCancelled, 13);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt64LittleEndian(span, message.PartyId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], message.RunId);
        span[12] = (byte)message.Reason;
        return body;
    }

    public static bool TryDecodeRunPrepareCancelled(
        ReadOnlySpan<byte> packet,
        out RunPrepareCancelledMessage message)
    {
        message = default;
        // The reason byte is bounded by InvalidRun before the cast, and both ids must be non-zero
        // for success.
        return TryOpen(packet, out var kind, out var body) &&
            kind == PacketKind.RunPrepareCancelled && body.Length == 13 &&
            body[12] <= (byte)PartyCommandResultCode.InvalidRun &&
            (message = new(BinaryPrimitives.ReadUInt64LittleEndian(body),
                BinaryPrimitives.ReadUInt32LittleEndian(body[8..]),
                (PartyCommandResultCode)body[12])).PartyId != 0 &&
            message.RunId != 0;
    }

    /// <summary>
    /// The body holds an accepted flag, session id, entity id, party id, run id and a replacement
    /// token string. The token's length is capped at MaxSessionTokenLength on both sides.
    /// </summary>
    public static byte[] EncodeResumeResult(ResumeResultMessage message)
    {
        if (message.RotatedToken.Length > ProtocolConstants.MaxSessionTokenLength)
            throw new ArgumentOutOfRangeException(nameof(message));
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(message.Accepted);
            writer.Write(message.PlayerSessionId);
            writer.Write(message.PlayerEntityId);
            writer.Write(message.PartyId);
            writer.Write(message.RunId);
            writer.Write(message.RotatedToken);
        }
        return Wrap(PacketKind.ResumeResult, stream.ToArray());
    }

    public static bool TryDecodeResumeResult(ReadOnlySpan<byte> packet, out ResumeResultMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.ResumeResult) return false;
        try
        {
            using var reader = Reader(body);
            var accepted = reader.ReadBoolean();
            var session = reader.ReadUInt64();
            var entity = reader.ReadUInt32();
            var party = reader.ReadUInt64();
            var run = reader.ReadUInt32();
            var token = reader.ReadString();
            // Besides the token length check, the whole body must be consumed, so trailing bytes
            // make the packet invalid.
            if (token.Length > ProtocolConstants.MaxSessionTokenLength || reader.BaseStream.Position != reader.BaseStream.Length)
                return false;
            message = new(accepted, session, entity, party, run, token);
            return true;
        }
        catch (Exception exception) when (exception is EndOfStreamException or IOException or FormatException) { return false; }
    }

    /// <summary>
    /// Validates before writing, so this method cannot emit a report that
    /// TryDecodeNetworkQualityReport would reject.
    /// </summary>
    public static byte[] EncodeNetworkQualityReport(NetworkQualityReportMessage message)
    {
        if (!IsNetworkQualityReportValid(message))
            throw new ArgumentOutOfRangeException(nameof(message));
        var body = CreatePacket(PacketKind.NetworkQualityReport, NetworkQualityReportBytes);
        var span = body.AsSpan(HeaderSize);
        int offset = 0;
        // The field order here must mirror the read order in the decoder. Floats and 16-bit
        // counters are interleaved, not grouped by type.
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], message.Sequence); offset += 4;
        BinaryPrimitives.WriteSingleLittleEndian(span[offset..], message.LossPercent); offset += 4;
        BinaryPrimitives.WriteSingleLittleEndian(span[offset..], message.JitterMsec); offset += 4;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], message.DroppedPackets); offset += 2;
        BinaryPrimitives.WriteSingleLittleEndian(span[offset..], message.DecodeP95Msec); offset += 4;
        BinaryPrimitives.WriteSingleLittleEndian(span[offset..], message.ProbeRttMsec); offset += 4;
        BinaryPrimitives.WriteSingleLittleEndian(span[offset..], message.InputAckRttMsec); offset += 4;
        BinaryPrimitives.WriteSingleLittleEndian(span[offset..], message.SnapshotAgeMsec); offset += 4;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], message.InboxDepth); offset += 2;
        BinaryPrimitives.WriteSingleLittleEndian(span[offset..], message.ExtrapolationPercent);
        return body;
    }

    /// <summary>
    /// Reads the fixed 36-byte layout, builds the message, then applies the same range checks the
    /// encoder uses.
    /// </summary>
    public static bool TryDecodeNetworkQualityReport(
        ReadOnlySpan<byte> packet,
        out NetworkQualityReportMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.NetworkQualityReport || body.Length != NetworkQualityReportBytes)
            return false;
        int offset = 0;
        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
        var loss = BinaryPrimitives.ReadSingleLittleEndian(body[offset..]); offset += 4;
        var jitter = BinaryPrimitives.ReadSingleLittleEndian(body[offset..]); offset += 4;
        var dropped = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]); offset += 2;
        var decodeP95 = BinaryPrimitives.ReadSingleLittleEndian(body[offset..]); offset += 4;
        var probeRtt = BinaryPrimitives.ReadSingleLittleEndian(body[offset..]); offset += 4;
        var inputAckRtt = BinaryPrimitives.ReadSingleLittleEndian(body[offset..]); offset += 4;
        var snapshotAge = BinaryPrimitives.ReadSingleLittleEndian(body[offset..]); offset += 4;
        var inboxDepth = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]); offset += 2;
        var extrapolation = BinaryPrimitives.ReadSingleLittleEndian(body[offset..]);
        message = new(sequence, loss, jitter, dropped, decodeP95, probeRtt, inputAckRtt,
            snapshotAge, inboxDepth, extrapolation);
        // On a range failure the message is reset to default, so a false result never comes with
        // out-of-range values.
        if (!IsNetworkQualityReportValid(message))
        {
            message = default;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Probe and probe reply share EncodeNetworkProbeCore's 12-byte layout and differ only in the
    /// kind byte.
    /// </summary>
    public static byte[] EncodeNetworkProbe(NetworkProbeMessage message)
    {
        return EncodeNetworkProbeCore(PacketKind.NetworkProbe, message.Sequence, message.ClientTimestampMsec);
    }

    /// <summary>
    /// Passing the expected kind to the core decoder stops a reply from being accepted as a probe,
    /// and a probe from being accepted as a reply.
    /// </summary>
    public static bool TryDecodeNetworkProbe(ReadOnlySpan<byte> packet, out NetworkProbeMessage message)
    {
        message = default;
        if (!TryDecodeNetworkProbeCore(packet, PacketKind.NetworkProbe, out var sequence,
            out var timestamp)) return false;
        message = new(sequence, timestamp);
        return true;
    }

    public static byte[] EncodeNetworkProbeReply(NetworkProbeReplyMessage message)
    {
        return EncodeNetworkProbeCore(PacketKind.NetworkProbeReply, message.Sequence,
            message.ClientTimestampMsec);
    }

    public static bool TryDecodeNetworkProbeReply(
        ReadOnlySpan<byte> packet,
        out NetworkProbeReplyMessage message)
    {
        message = default;
        if (!TryDecodeNetworkProbeCore(packet, PacketKind.NetworkProbeReply, out var sequence,
            out var timestamp)) return false;
        message = new(sequence, timestamp);
        return true;
    }

    /// <summary>
    /// Fixed 8-byte body: the run id followed by the acknowledged baseline batch sequence.
    /// </summary>
    public static byte[] EncodeEntityBaselineAck(EntityBaselineAckMessage message)
    {
        var body = CreatePacket(PacketKind.EntityBaselineAck, 8);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, message.RunId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], message.BatchSequence);
        return body;
    }

    public static bool TryDecodeEntityBaselineAck(
        ReadOnlySpan<byte> packet,
        out EntityBaselineAckMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.EntityBaselineAck ||
            body.Length != 8)
            return false;
        message = new(
            BinaryPrimitives.ReadUInt32LittleEndian(body),
            BinaryPrimitives.ReadUInt32LittleEndian(body[4..]));
        return true;
    }

    /// <summary>
    /// The body is the run id alone, 4 bytes.
    /// </summary>
    public static byte[] EncodeEntityBaselineResyncRequest(
        EntityBaselineResyncRequestMessage message)
    {
        var body = CreatePacket(PacketKind.EntityBaselineResyncRequest, 4);
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(HeaderSize), message.RunId);
        return body;
    }

    public static bool TryDecodeEntityBaselineResyncRequest(
        ReadOnlySpan<byte> packet,
        out EntityBaselineResyncRequestMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.EntityBaselineResyncRequest ||
            body.Length != 4)
            return false;
        message = new(BinaryPrimitives.ReadUInt32LittleEndian(body));
        return true;
    }

    /// <summary>
    /// Fixed 24-byte body: sequence 4, party id 8, run id 4, and a position stored as two raw
    /// 32-bit floats.
    /// </summary>
    public static byte[] EncodePartyPing(PartyPingMessage message)
    {
        var body = CreatePacket(PacketKind.PartyPing, 24);
        var span = body.AsSpan(HeaderSize);
        var offset = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(offset), message.Sequence); offset += 4;
        BinaryPrimitives.WriteUInt64LittleEndian(span.Slice(offset), message.PartyId); offset += 8;
        BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(offset), message.RunId); offset += 4;
        WriteVector(span, ref offset, message.Position);
        return body;
    }

    public static bool TryDecodePartyPing(ReadOnlySpan<byte> packet, out PartyPingMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.PartyPing ||
            body.Length != 24)
            return false;
        int offset = 0;
        var sequence = BinaryPrimitives.ReadUInt32LittleEndian(body.Slice(offset)); offset += 4;
        var partyId = BinaryPrimitives.ReadUInt64LittleEndian(body.Slice(offset)); offset += 8;
        var runId = BinaryPrimitives.ReadUInt32LittleEndian(body.Slice(offset)); offset += 4;
        var position = ReadVector(body, ref offset);
        // Rejects zero ids and any position containing NaN or infinity, since raw float fields can
        // carry those.
        if (partyId == 0 || runId == 0 || !position.IsFinite) return false;
        message = new(sequence, partyId, runId, position);
        return true;
    }

    /// <summary>
    /// Fixed 21-byte body: sequence at 0, action kind at 4, party id at 5, run id at 13 and target
    /// entity id at 17.
    /// </summary>
    public static byte[] EncodeCoopAction(CoopActionMessage message)
    {
        var body = CreatePacket(PacketKind.CoopAction, 21);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, message.Sequence);
        span[4] = (byte)message.Kind;
        BinaryPrimitives.WriteUInt64LittleEndian(span[5..], message.PartyId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[13..], message.RunId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[17..], message.TargetEntityId);
        return body;
    }

    public static bool TryDecodeCoopAction(ReadOnlySpan<byte> packet, out CoopActionMessage message)
    {
        message = default;
        // Only action kind bytes 1 and 2 are accepted.
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.CoopAction ||
            body.Length != 21 || body[4] is < 1 or > 2)
            return false;
        message = new(
            BinaryPrimitives.ReadUInt32LittleEndian(body),
            (CoopActionKind)body[4],
            BinaryPrimitives.ReadUInt64LittleEndian(body[5..]),
            BinaryPrimitives.ReadUInt32LittleEndian(body[13..]),
            BinaryPrimitives.ReadUInt32LittleEndian(body[17..]));
        // Returns false when the party id or the run id is zero.
        return message.PartyId != 0 && message.RunId != 0;
    }

    /// <summary>
    /// Fixed 14-byte body: sequence at 0, kind at 4, result at 5, target entity id at 6 and
    /// progress ticks at 10.
    /// </summary>
    public static byte[] EncodeCoopActionResult(CoopActionResultMessage message)
    {
        var body = CreatePacket(PacketKind.CoopActionResult, 14);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, message.Sequence);
        span[4] = (byte)message.Kind;
        span[5] = (byte)message.Result;
        BinaryPrimitives.WriteUInt32LittleEndian(span[6..], message.TargetEntityId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[10..], message.ProgressTicks);
        return body;
    }

    public static bool TryDecodeCoopActionResult(
        ReadOnlySpan<byte> packet,
        out CoopActionResultMessage message)
    {
        message = default;
        // Accepts kind bytes 1 and 2 and result bytes 0 through 5.
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.CoopActionResult || body.Length != 14 ||
            body[4] is < 1 or > 2 || body[5] > 5)
            return false;
        message = new(
            BinaryPrimitives.ReadUInt32LittleEndian(body),
            (CoopActionKind)body[4],
            (CoopActionResultCode)body[5],
            BinaryPrimitives.ReadUInt32LittleEndian(body[6..]),
            BinaryPrimitives.ReadUInt32LittleEndian(body[10..]));
        return true;
    }

    /// <summary>
    /// Shared 12-byte layout of a 64-bit party id followed by a 32-bit run id, used by
    /// ClientRunLoaded.
    /// </summary>
    private static byte[] EncodePartyRunPair(PacketKind kind, ulong partyId, uint runId)
    {
        var body = CreatePacket(kind, 12);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt64LittleEndian(span, partyId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], runId);
        return body;
    }

    /// <summary>
    /// Fails for a wrong kind, a body that is not exactly 12 bytes, or a zero in either id. When
    /// only the id check fails, the out values still hold what was read from the body.
    /// </summary>
    private static bool TryDecodePartyRunPair(
        ReadOnlySpan<byte> packet,
        PacketKind expected,
        out ulong partyId,
        out uint runId)
    {
        partyId = 0;
        runId = 0;
        if (!TryOpen(packet, out var kind, out var body) || kind != expected || body.Length != 12)
            return false;
        partyId = BinaryPrimitives.ReadUInt64LittleEndian(body);
        runId = BinaryPrimitives.ReadUInt32LittleEndian(body[8..]);
        return partyId != 0 && runId != 0;
    }

    /// <summary>
    /// Writes a count byte, then 24 bytes per command: sequence, client tick, move vector and aim
    /// vector. A batch of 3 commands gives a 1 + 72 = 73-byte body.
    /// </summary>
    public static byte[] EncodeInput(InputBatch batch)
    {
        // The count must run from 1 to MaxInputCommandsPerPacket, the same range
        // TryDecodeInputBatch and TryDecodeLatestInput accept.
        if (batch.Commands.Count is < 1 or > ProtocolConstants.MaxInputCommandsPerPacket) throw new ArgumentOutOfRangeException(nameof(batch));
        var body = CreatePacket(PacketKind.Input, 1 + batch.Commands.Count * 24);
        var span = body.AsSpan(HeaderSize);
        span[0] = checked((byte)batch.Commands.Count);
        int offset = 1;
        for (var index = 0; index < batch.Commands.Count; index++)
        {
            var command = batch.Commands[index];
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], command.Sequence);
            offset += 4;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], command.ClientTick);
            offset += 4;
            WriteVector(span, ref offset, command.Move);
            WriteVector(span, ref offset, command.Aim);
        }
        return body;
    }

    /// <summary>
    /// Writes the 31-byte ability layout with raw floats for aim and target. No validation runs
    /// here; TryDecodeAbility applies AbilityValidator on the other side.
    /// </summary>
    public static byte[] EncodeAbility(AbilityCommand command)
    {
        var body = CreatePacket(PacketKind.Ability, AbilityCommandBytes);
        var span = body.AsSpan(HeaderSize);
        int offset = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], command.Sequence);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], command.ClientTick);
        offset += 4;
        BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], command.ViewServerTick);
        offset += 4;
        BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], command.AbilityId);
        offset += 2;
        span[offset++] = (byte)command.Phase;
        WriteVector(span, ref offset, command.Aim);
        WriteVector(span, ref offset, command.TargetPosition);
        return body;
    }

    /// <summary>
    /// Builds the world snapshot from run id, server tick and a player count byte, followed by one
    /// 66-byte entry per player. For 2 players the body is 9 + 132 = 141 bytes.
    /// </summary>
    public static byte[] EncodeSnapshot(WorldSnapshot snapshot)
    {
        if (snapshot.Players.Count > ProtocolConstants.MaxPlayers)
            throw new ArgumentOutOfRangeException(nameof(snapshot), "Snapshot exceeds the player limit.");
        var bodyLength = 4 + 4 + 1 + (snapshot.Players.Count * PlayerSnapshotBytes);
        var body = CreatePacket(PacketKind.WorldSnapshot, bodyLength);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, snapshot.RunId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], snapshot.ServerTick);
        span[8] = checked((byte)snapshot.Players.Count);
        int offset = 9;
        for (var index = 0; index < snapshot.Players.Count; index++)
        {
            var player = snapshot.Players[index];
            BinaryPrimitives.WriteInt64LittleEndian(span[offset..], player.PeerId);
            offset += 8;
            // Positions are stored as biased 1/8-unit fixed point. For example, x = 10.3 becomes
            // (10.3 + 512) × 8 = 4178.4, rounds to 4178, and decodes to 4178 / 8 − 512 = 10.25.
            // Out-of-range values make QuantizeUnsigned throw.
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], QuantizePosition(player.Position.X));
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], QuantizePosition(player.Position.Y));
            offset += 2;
            // Velocity uses signed 1/8-unit steps: −3.3 becomes −26.4, rounds to −26, and decodes
            // to −3.25.
            BinaryPrimitives.WriteInt16LittleEndian(span[offset..], QuantizeSigned(player.Velocity.X));
            offset += 2;
            BinaryPrimitives.WriteInt16LittleEndian(span[offset..], QuantizeSigned(player.Velocity.Y));
            offset += 2;
            // Aim components are scaled by 32767 into a short, which gives a step of about 0.00003
            // across the unit range.
            BinaryPrimitives.WriteInt16LittleEndian(span[offset..], QuantizeUnit(player.Aim.X));
            offset += 2;
            BinaryPrimitives.WriteInt16LittleEndian(span[offset..], QuantizeUnit(player.Aim.Y));
            offset += 2;
            span[offset++] = (byte)player.Facing;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], player.LastProcessedInputSequence);
            offset += 4;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], player.Health);
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], player.MaxHealth);
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(
                span[offset..], checked(player.Mana));
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(
                span[offset..], checked(player.MaxMana));
            offset += 2;
            span[offset++] = player.IsAlive ? (byte)1 : (byte)0;
            // Timers are sent as ticks left after the snapshot's server tick, capped at 65535, and
            // the decoder adds them back to its own server tick. For example, a respawn at tick
            // 1030 in a snapshot for tick 1000 travels as 30 and comes back as 1030.
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], RemainingTicks(snapshot.ServerTick, player.RespawnAtTick));
            offset += 2;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], player.ResolvedAbilitySequence);
            offset += 4;
            // The six cooldown end ticks become six 16-bit remaining counts, which advances the
            // offset by 12.
            offset = WriteCooldownRemaining(span, offset, snapshot.ServerTick, player.Cooldowns);
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)player.StatusFlags);
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], RemainingTicks(snapshot.ServerTick, player.ShieldEndsAtTick));
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], RemainingTicks(snapshot.ServerTick, player.UltimateEndsAtTick));
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], RemainingTicks(snapshot.ServerTick, player.DashEndsAtTick));
            offset += 2;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], player.ActiveBeamEntityId);
            offset += 4;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], RemainingTicks(snapshot.ServerTick, player.InvulnerableUntilTick));
            offset += 2;
        }
        return body;
    }

    /// <summary>
    /// Baseline entities carry full-precision floats and absolute spawn and end ticks, unlike the
    /// quantized, tick-relative entity snapshots. The 13-byte batch header holds run id, server
    /// tick, batch sequence and count.
    /// </summary>
    public static byte[] EncodeEntityBaseline(EntityBaselineBatch batch)
    {
        ValidateEntityBaselineCount(batch.Entities.Count);
        var body = CreatePacket(
            PacketKind.EntityBaseline,
            4 + 4 + 4 + 1 + batch.Entities.Count * EntityBaselineBytes);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, batch.RunId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], batch.ServerTick);
        BinaryPrimitives.WriteUInt32LittleEndian(span[8..], batch.BatchSequence);
        span[12] = checked((byte)batch.Entities.Count);
        var offset = 13;
        for (var index = 0; index < batch.Entities.Count; index++)
        {
            var entity = batch.Entities[index];
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], entity.EntityId);
            offset += 4;
            span[offset++] = (byte)entity.Kind;
            span[offset++] = entity.Archetype;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], entity.VisualId);
            offset += 2;
            WriteVector(span, ref offset, entity.Position);
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], entity.MaxHealth);
            offset += 2;
            BinaryPrimitives.WriteSingleLittleEndian(span[offset..], entity.Radius);
            offset += 4;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], entity.OwnerEntityId);
            offset += 4;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], entity.AbilityId);
            offset += 2;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], entity.SpawnTick);
            offset += 4;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], entity.EndTick);
            offset += 4;
            WriteVector(span, ref offset, entity.InitialVelocity);
            span[offset++] = (byte)entity.PrimaryRune;
            span[offset++] = (byte)entity.SecondaryRune;
        }
        return body;
    }

    /// <summary>
    /// Sends one chunk of an entity update that may span several chunks. The header carries run id,
    /// tick, this chunk's index, the total chunk count, the priority chunk count and the entity
    /// count.
    /// </summary>
    public static byte[] EncodeEntitySnapshot(EntitySnapshotBatch batch)
    {
        ValidateEntityCount(batch.Entities.Count);
        // Chunk rules: at least one chunk, an index below the count, and a priority count no
        // larger than the count. For a 3-chunk update, indexes 0 to 2 are valid and a priority
        // count of 4 is rejected. The decoders apply the same rules.
        if (batch.ChunkCount == 0 || batch.ChunkIndex >= batch.ChunkCount ||
            batch.PriorityChunkCount > batch.ChunkCount)
            throw new ArgumentOutOfRangeException(nameof(batch));
        var body = CreatePacket(PacketKind.EntitySnapshot,
            1 + 4 + 4 + 3 + batch.Entities.Count * EntitySnapshotBytes);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, batch.RunId);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], batch.ServerTick);
        span[8] = batch.ChunkIndex;
        span[9] = batch.ChunkCount;
        span[10] = batch.PriorityChunkCount;
        span[11] = checked((byte)batch.Entities.Count);
        var offset = 12;
        for (var index = 0; index < batch.Entities.Count; index++)
        {
            var entity = batch.Entities[index];
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], entity.EntityId);
            offset += 4;
            span[offset++] = (byte)entity.Kind;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], QuantizePosition(entity.Position.X));
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], QuantizePosition(entity.Position.Y));
            offset += 2;
            BinaryPrimitives.WriteInt16LittleEndian(span[offset..], QuantizeSigned(entity.Velocity.X));
            offset += 2;
            BinaryPrimitives.WriteInt16LittleEndian(span[offset..], QuantizeSigned(entity.Velocity.Y));
            offset += 2;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], entity.Health);
            offset += 2;
            span[offset++] = entity.Action;
            span[offset++] = (byte)entity.Facing;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], (ushort)entity.StatusFlags);
            offset += 2;
            // Status end ticks travel as remaining ticks relative to the batch tick, like the
            // player timers in world snapshots.
            var statusTicks = RemainingTicks(batch.ServerTick, entity.StatusEndTick);
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], statusTicks);
            offset += 2;
            // Extent uses unsigned 1/8-unit fixed point without the position bias, so it must lie
            // between 0 and 8191.875.
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], QuantizeUnsigned(entity.Extent));
            offset += 2;
        }
        return body;
    }

    /// <summary>
    /// Encodes EntityLeave and EntityDeath batches with one shared layout: run id, count byte, and
    /// 4 bytes per id. The kind argument chooses the header kind, and any other kind is refused.
    /// </summary>
    public static byte[] EncodeEntityIds(PacketKind kind, EntityIdBatch batch)
    {
        if (kind is not (PacketKind.EntityLeave or PacketKind.EntityDeath)) throw new ArgumentOutOfRangeException(nameof(kind));
        // The count is written as a single byte, so more than 255 ids cannot be framed.
        if (batch.EntityIds.Count > 255) throw new ArgumentOutOfRangeException(nameof(batch));
        using var stream = new MemoryStream(4 + 1 + batch.EntityIds.Count * 4);
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(batch.RunId);
            writer.Write((byte)batch.EntityIds.Count);
            foreach (var id in batch.EntityIds) writer.Write(id);
        }
        return Wrap(kind, stream.ToArray());
    }

    /// <summary>
    /// The body is run id, count byte and 29 bytes per exit. Exit vectors are raw floats and are
    /// not range checked here.
    /// </summary>
    public static byte[] EncodeEntityExit(EntityExitBatch batch)
    {
        if (batch.Exits.Count > ProtocolConstants.MaxEntityExitsPerPacket) throw new ArgumentOutOfRangeException(nameof(batch));
        var body = CreatePacket(PacketKind.EntityExit, 1 + 4 + batch.Exits.Count * EntityExitBytes);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, batch.RunId);
        span[4] = checked((byte)batch.Exits.Count);
        var offset = 5;
        for (var index = 0; index < batch.Exits.Count; index++)
        {
            var exit = batch.Exits[index];
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], exit.EntityId);
            offset += 4;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], exit.ServerTick);
            offset += 4;
            span[offset++] = (byte)exit.Reason;
            WriteVector(span, ref offset, exit.FinalPosition);
            WriteVector(span, ref offset, exit.ImpactNormal);
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], exit.TargetEntityId);
            offset += 4;
        }
        return body;
    }

    /// <summary>
    /// The BinaryWriter writes each field with the overload for its declared type. The decoder
    /// requires exactly 58 bytes, so the declared types must stay in step with the read calls in
    /// TryDecodeAbilityResolved.
    /// </summary>
    public static byte[] EncodeAbilityResolved(AbilityResolvedMessage message)
    {
        using var stream = new MemoryStream(AbilityResolvedBytes);
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(message.RunId);
            writer.Write(message.Sequence);
            writer.Write(message.AbilityId);
            writer.Write((byte)message.Phase);
            writer.Write((byte)message.Result);
            writer.Write(message.Mana);
            writer.Write(message.CooldownEndTick);
            writer.Write(message.CastEntityId);
            writer.Write(message.ResolvedAtServerTick);
            WriteVector(writer, message.Origin);
            WriteVector(writer, message.Direction);
            WriteVector(writer, message.TargetPosition);
            WriteVector(writer, message.PlayerPosition);
        }
        return Wrap(PacketKind.AbilityResolved, stream.ToArray());
    }

    /// <summary>
    /// IsDungeonStateValid runs both before encoding and after decoding, so one set of rules
    /// governs both directions.
    /// </summary>
    public static byte[] EncodeDungeonState(DungeonStateMessage message)
    {
        if (!IsDungeonStateValid(message))
            throw new ArgumentOutOfRangeException(nameof(message));
        using var stream = new MemoryStream(DungeonStateBytes);
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(message.RunId);
            writer.Write((byte)message.Phase);
            writer.Write(message.Remaining);
            writer.Write(message.Alive);
            writer.Write(message.Dormant);
            writer.Write(message.ResultEndsAtTick);
            writer.Write((byte)message.DungeonKind);
            writer.Write((byte)message.AttemptKind);
            writer.Write((byte)message.Stage);
            writer.Write(message.DungeonLevel);
            writer.Write((byte)message.CompletionReason);
            writer.Write(message.StartedAtTick);
            writer.Write(message.EndsAtTick);
            writer.Write(message.BossEntityId);
        }
        return Wrap(PacketKind.DungeonState, stream.ToArray());
    }

    /// <summary>
    /// The body is run id, count byte and 31 bytes per event, with at most MaxCombatEventsPerPacket
    /// events.
    /// </summary>
    public static byte[] EncodeCombatEvents(CombatEventBatch batch)
    {
        if (batch.Events.Count > ProtocolConstants.MaxCombatEventsPerPacket) throw new ArgumentOutOfRangeException(nameof(batch));
        var body = CreatePacket(PacketKind.CombatEvents, 1 + 4 + batch.Events.Count * CombatEventBytes);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, batch.RunId);
        span[4] = checked((byte)batch.Events.Count);
        var offset = 5;
        for (var index = 0; index < batch.Events.Count; index++)
        {
            var combatEvent = batch.Events[index];
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], combatEvent.EventId);
            offset += 4;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], combatEvent.ServerTick);
            offset += 4;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], combatEvent.SourceEntityId);
            offset += 4;
            BinaryPrimitives.WriteUInt32LittleEndian(span[offset..], combatEvent.TargetEntityId);
            offset += 4;
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], combatEvent.AbilityId);
            offset += 2;
            span[offset++] = (byte)combatEvent.DamageKind;
            WriteVector(span, ref offset, combatEvent.TargetPosition);
            BinaryPrimitives.WriteUInt16LittleEndian(span[offset..], combatEvent.Amount);
            offset += 2;
            span[offset++] = combatEvent.TargetDied ? (byte)1 : (byte)0;
            span[offset++] = (byte)combatEvent.Flags;
        }
        return body;
    }

    /// <summary>
    /// NewRun has an empty body, and its decoder accepts only a zero body length.
    /// </summary>
    public static byte[] EncodeNewRun()
    {
        return Wrap(PacketKind.NewRun, []);
    }

    /// <summary>
    /// The destination is sent as a single byte and must lie between Town and TownPvpPortal.
    /// </summary>
    public static byte[] EncodeTravel(TravelDestination destination)
    {
        if (destination is < TravelDestination.Town or > TravelDestination.TownPvpPortal)
            throw new ArgumentOutOfRangeException(nameof(destination));
        return Wrap(PacketKind.Travel, [(byte)destination]);
    }

    /// <summary>
    /// Validates first with IsDungeonEditorCommandValid, the same check the decoder ends with, then
    /// writes sequence, expected revision, kind and one 8-byte value.
    /// </summary>
    public static byte[] EncodeDungeonEditorCommand(DungeonEditorCommandMessage message)
    {
        if (!IsDungeonEditorCommandValid(message))
            throw new ArgumentOutOfRangeException(nameof(message));
        using var stream = new MemoryStream(DungeonEditorCommandBytes);
        using var writer = new BinaryWriter(stream);
        writer.Write(message.Sequence);
        writer.Write(message.ExpectedRevision);
        writer.Write((byte)message.Kind);
        WriteDungeonEditorValue(writer, message.Value);
        return Wrap(PacketKind.DungeonEditorCommand, stream.ToArray());
    }

    /// <summary>
    /// Writes the fixed fields, the drop-slot chance list, the three list counts, then the values,
    /// previous values and rune eligibility entries, in that order. The counts must come before the
    /// lists because the decoder works out the full body length from them before reading any entry.
    /// </summary>
    public static byte[] EncodeDungeonEditorState(DungeonEditorStateMessage message)
    {
        if (!IsDungeonEditorStateValid(message))
            throw new ArgumentOutOfRangeException(nameof(message));
        using var stream = new MemoryStream(DungeonEditorStateHeaderBytes + (message.Values.Count + message.EffectivePreviousValues.Count) * DungeonEditorValueBytes + message.RuneEligibility.Count * DungeonRuneEligibilityBytes);
        using var writer = new BinaryWriter(stream);
        writer.Write(message.Revision);
        writer.Write(message.DungeonLevel);
        writer.Write(message.HighestCheckpoint);
        writer.Write((byte)message.Status);
        writer.Write(message.RequiredDifficultyPoints);
        writer.Write(message.SpentDifficultyPoints);
        writer.Write(message.TotalCreatures);
        writer.Write(message.PopulationHealthBonusPercentTenths);
        writer.Write(message.PopulationDamageBonusPercentTenths);
        writer.Write(message.RequiredDifficultyPercentTenths);
        writer.Write(message.SpentDifficultyPercentTenths);
        // The chance count byte comes before the chances. It must equal the cap for the dungeon
        // level, which IsDungeonEditorStateValid checks.
        writer.Write((byte)message.EffectiveDropSlotChances.Count);
        foreach (var chance in message.EffectiveDropSlotChances) writer.Write(chance);
        writer.Write((byte)message.Values.Count);
        writer.Write((byte)message.EffectivePreviousValues.Count);
        writer.Write((byte)message.RuneEligibility.Count);
        foreach (var value in message.Values) WriteDungeonEditorValue(writer, value);
        foreach (var value in message.EffectivePreviousValues) WriteDungeonEditorValue(writer, value);
        foreach (var candidate in message.RuneEligibility)
        {
            writer.Write((byte)candidate.Rune);
            writer.Write(candidate.RequirementsMet);
            writer.Write(candidate.RequirementsTotal);
            writer.Write(candidate.DropWeight);
            writer.Write(candidate.SelectionPercentTenths);
            writer.Write(candidate.FinalPercentTenths);
        }
        return Wrap(PacketKind.DungeonEditorState, stream.ToArray());
    }

    /// <summary>
    /// Validates with IsRuneDropNoticeValid, then writes the 11-byte layout. The rune must not be
    /// None and must form a valid level-1 rune cell together with its secondary.
    /// </summary>
    public static byte[] EncodeRuneDropNotice(RuneDropNoticeMessage message)
    {
        if (!IsRuneDropNoticeValid(message)) throw new ArgumentOutOfRangeException(nameof(message));
        using var stream = new MemoryStream(RuneDropNoticeBytes);
        using var writer = new BinaryWriter(stream);
        writer.Write(message.RunId);
        writer.Write(message.ServerTick);
        writer.Write(message.SlotIndex);
        writer.Write((byte)message.Rune);
        writer.Write((byte)message.SecondaryKind);
        return Wrap(PacketKind.RuneDropNotice, stream.ToArray());
    }

    /// <summary>
    /// Writes the 14-byte result. The validator requires a non-zero sequence, a known result code
    /// and a started-attempt byte of at most 3.
    /// </summary>
    public static byte[] EncodeDungeonEditorResult(DungeonEditorResultMessage message)
    {
        if (!IsDungeonEditorResultValid(message))
            throw new ArgumentOutOfRangeException(nameof(message));
        using var stream = new MemoryStream(DungeonEditorResultBytes);
        using var writer = new BinaryWriter(stream);
        writer.Write(message.Sequence);
        writer.Write(message.Revision);
        writer.Write((byte)message.Result);
        writer.Write(message.RequiredDifficultyPoints);
        writer.Write(message.SpentDifficultyPoints);
        writer.Write((byte)message.StartedAttempt);
        return Wrap(PacketKind.DungeonEditorResult, stream.ToArray());
    }


    /// <summary>
    /// After checking the per-kind slot and ability rules in IsValidInventoryCommand, writes
    /// sequence, kind, ability id, bag slot and target slot in 9 bytes.
    /// </summary>
    public static byte[] EncodeInventoryCommand(InventoryCommand command)
    {
        if (!IsValidInventoryCommand(command)) throw new ArgumentOutOfRangeException(nameof(command));
        using var stream = new MemoryStream(9);
        using var writer = new BinaryWriter(stream);
        writer.Write(command.Sequence);
        writer.Write((byte)command.Kind);
        writer.Write(command.AbilityId);
        writer.Write(command.BagSlot);
        writer.Write(command.TargetSlot);
        return Wrap(PacketKind.InventoryCommand, stream.ToArray());
    }

    /// <summary>
    /// Requires a bag of exactly RuneInventorySlotCount stacks and exactly AbilityCount equipped
    /// runes, because the decoder reads those fixed counts with no count bytes on the wire.
    /// </summary>
    public static byte[] EncodeInventoryState(InventoryStateMessage message)
    {
        if (message.Inventory.Bag.Count != ProtocolConstants.RuneInventorySlotCount ||
            message.Inventory.EquippedRunes.Count != AbilityCatalog.AbilityCount)
            throw new ArgumentOutOfRangeException(nameof(message));
        using var stream = new MemoryStream(InventoryStateBytes);
        using var writer = new BinaryWriter(stream);
        writer.Write(message.RunId);
        writer.Write(message.Inventory.Revision);
        writer.Write(message.Inventory.EquippedRuneMask);
        foreach (var stack in message.Inventory.Bag)
        {
            // Each bag stack is written as kind, secondary kind, level and count, 4 bytes in all.
            // The decoder's RuneStack constructor takes these in a different argument order, so
            // both sides must change together.
            writer.Write((byte)stack.Kind);
            writer.Write((byte)stack.SecondaryKind);
            writer.Write(stack.Level);
            writer.Write(stack.Count);
        }
        foreach (var rune in message.Inventory.EquippedRunes)
        {
            writer.Write((byte)rune.Kind);
            writer.Write((byte)rune.SecondaryKind);
            writer.Write(rune.Level);
        }
        writer.Write(message.PendingRuneRewardCount);
        return Wrap(PacketKind.InventoryState, stream.ToArray());
    }

    /// <summary>
    /// Accepts only the control kinds and decodes by kind. It succeeds only if the decoded message
    /// has the header's kind, consumed the whole body, and keeps every string within its protocol
    /// limit.
    /// </summary>
    public static bool TryDecodeControl(ReadOnlySpan<byte> packet, out ControlMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) || !IsControl(kind)) return false;
        try
        {
            // The body is copied into a read-only MemoryStream so BinaryReader can read it. The
            // stream's length doubles as the body length in the switch guards.
            using var stream = new MemoryStream(body.ToArray(), false);
            using var reader = new BinaryReader(stream);
            // Fixed-size kinds require exact body lengths. Welcome needs at least 22 bytes,
            // against 21 bytes of fixed fields plus its two strings. A kind whose guard fails
            // falls to the default arm and yields a default message.
            message = kind switch
            {
                PacketKind.Hello => ControlMessage.Hello(
                    reader.ReadString(), reader.ReadString(), reader.ReadString(),
                    reader.ReadString(), reader.ReadString(), reader.ReadString()),
                PacketKind.Welcome when stream.Length >= 22 =>
                    ControlMessage.Welcome(
                        reader.ReadInt64(), reader.ReadUInt32(), reader.ReadUInt16(), reader.ReadUInt16(),
                        reader.ReadByte(), reader.ReadUInt32(), reader.ReadString(), reader.ReadString()),
                PacketKind.Reject when stream.Length == 1 => ControlMessage.Reject((RejectReason)reader.ReadByte()),
                PacketKind.PlayerJoined when stream.Length == 8 => ControlMessage.PlayerJoined(reader.ReadInt64()),
                PacketKind.PlayerLeft when stream.Length == 8 => ControlMessage.PlayerLeft(reader.ReadInt64()),
                PacketKind.Ping when stream.Length == 4 => ControlMessage.Ping(reader.ReadUInt32()),
                PacketKind.Pong when stream.Length == 4 => ControlMessage.Pong(reader.ReadUInt32()),
                PacketKind.Disconnect when stream.Length == 0 => ControlMessage.Disconnect(),
                PacketKind.InitialSyncComplete when stream.Length == 0 => ControlMessage.InitialSyncComplete(),
                PacketKind.ClientReady when stream.Length == 0 => ControlMessage.ClientReady(),
                _ => default
            };
            // Because && short-circuits, the string length limits are evaluated only once the kind
            // matches. The position test rejects bodies with unread trailing bytes.
            return message.Kind == kind &&
                stream.Position == stream.Length &&
                message.GeometryHash.Length <= 128 &&
                message.DisplayName.Length <= ProtocolConstants.MaxDisplayNameLength &&
                message.SessionToken.Length <= ProtocolConstants.MaxSessionTokenLength &&
                message.AuthenticationToken.Length <= ProtocolConstants.MaxAuthenticationTokenLength &&
                message.GuestIdentity.Length <= ProtocolConstants.MaxGuestIdentityLength &&
                message.RoomCode.Length <= ProtocolConstants.PartyRoomCodeLength;
        }
        catch (Exception exception) when (exception is EndOfStreamException or IOException or FormatException) { return false; }
    }

    /// <summary>
    /// Returns only the last command of the batch, after TryDecodeLatestInput has checked all of
    /// them.
    /// </summary>
    public static bool TryDecodeInput(ReadOnlySpan<byte> packet, out InputCommand command)
    {
        return TryDecodeLatestInput(packet, out command);
    }

    /// <summary>Validates every command embedded in a batched input packet.</summary>
    public static bool TryDecodeLatestInput(ReadOnlySpan<byte> packet, out InputCommand command)
    {
        command = default;
        // At least the count byte plus one 24-byte command must be present before the count is
        // trusted.
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.Input ||
            body.Length < 24 + 1)
            return false;
        var count = body[0];
        // The body must be exactly 1 + 24 × count bytes, so for a count of 2 only a 49-byte body
        // is accepted.
        if (count is < 1 or > ProtocolConstants.MaxInputCommandsPerPacket || body.Length != 1 + count * 24) return false;
        var offset = 1;
        var previous = default(InputCommand);
        for (var index = 0; index < count; index++)
        {
            var sequence = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            var tick = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            var candidate = new InputCommand(sequence, tick, ReadVector(body, ref offset), ReadVector(body, ref offset));
            // Each command must pass InputValidator, and each one after the first must have a
            // sequence that SequenceMath.IsNewer treats as newer than the one before. A single
            // failing command rejects the whole packet.
            if (!InputValidator.IsStructurallyValid(candidate) ||
                (index > 0 && !SequenceMath.IsNewer(candidate.Sequence, previous.Sequence)))
                return false;
            previous = candidate;
        }
        // After the loop, previous holds the last command on the wire.
        command = previous;
        return true;
    }

    /// <summary>Extracts up to four ordered movement commands from a compact input packet.</summary>
    public static bool TryDecodeInputBatch(ReadOnlySpan<byte> packet, out InputBatch batch)
    {
        // Applies the same length and ordering rules as TryDecodeLatestInput, but keeps every
        // decoded command and returns them in wire order.
        batch = new InputBatch(Array.Empty<InputCommand>());
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.Input ||
            body.Length < 24 + 1)
            return false;
        var count = body[0];
        if (count is < 1 or > ProtocolConstants.MaxInputCommandsPerPacket || body.Length != 1 + count * 24) return false;
        var commands = new InputCommand[count];
        var offset = 1;
        for (var index = 0; index < count; index++)
        {
            var sequence = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            var tick = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            commands[index] = new InputCommand(sequence, tick, ReadVector(body, ref offset), ReadVector(body, ref offset));
            if (!InputValidator.IsStructurallyValid(commands[index])) return false;
            // Ordering compares each command with the one just before it, so a batch with
            // sequences 10, 11, 11 fails at the third entry.
            if (index > 0 && !SequenceMath.IsNewer(commands[index].Sequence, commands[index - 1].Sequence))
                return false;
        }
        batch = new InputBatch(commands);
        return true;
    }

    /// <summary>
    /// Reads the fixed 31-byte layout written by EncodeAbility. The phase byte is cast without a
    /// range check of its own, and validity is left to AbilityValidator.IsStructurallyValid.
    /// </summary>
    public static bool TryDecodeAbility(ReadOnlySpan<byte> packet, out AbilityCommand command)
    {
        command = default;
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.Ability ||
            body.Length != AbilityCommandBytes)
            return false;
        int offset = 0;
        uint sequence = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
        uint tick = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
        uint view = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
        ushort ability = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]); offset += 2;
        AbilityCommandPhase phase = (AbilityCommandPhase)body[offset++];
        command = new(sequence, tick, view, ability, phase,
            ReadVector(body, ref offset), ReadVector(body, ref offset));
        return AbilityValidator.IsStructurallyValid(command);
    }

    /// <summary>
    /// The out snapshot starts empty, so a failed decode still leaves a usable value. The body must
    /// hold at least run id, tick and count before the count is read.
    /// </summary>
    public static bool TryDecodeSnapshot(ReadOnlySpan<byte> packet, out WorldSnapshot snapshot)
    {
        snapshot = new(0, 0, Array.Empty<PlayerSnapshot>());
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.WorldSnapshot ||
            body.Length < 4 + 4 + 1)
            return false;

        var runId = BinaryPrimitives.ReadUInt32LittleEndian(body);
        var serverTick = BinaryPrimitives.ReadUInt32LittleEndian(body[4..]);
        var playerCount = body[8];
        // The body must be exactly 9 + 66 × playerCount bytes, so trailing or missing bytes fail
        // before any entry is parsed.
        if (playerCount > ProtocolConstants.MaxPlayers || body.Length != 9 + playerCount * PlayerSnapshotBytes)
            return false;

        var players = new PlayerSnapshot[playerCount];
        var offset = 9;
        for (var index = 0; index < playerCount; index++)
        {
            var peerId = BinaryPrimitives.ReadInt64LittleEndian(body[offset..]);
            offset += 8;
            var position = new NetVector2(
                DequantizePosition(BinaryPrimitives.ReadUInt16LittleEndian(body[offset..])),
                DequantizePosition(BinaryPrimitives.ReadUInt16LittleEndian(body[(offset + 2)..])));
            offset += 4;
            var velocity = new NetVector2(
                DequantizeSigned(BinaryPrimitives.ReadInt16LittleEndian(body[offset..])),
                DequantizeSigned(BinaryPrimitives.ReadInt16LittleEndian(body[(offset + 2)..])));
            offset += 4;
            var aim = new NetVector2(
                DequantizeUnit(BinaryPrimitives.ReadInt16LittleEndian(body[offset..])),
                DequantizeUnit(BinaryPrimitives.ReadInt16LittleEndian(body[(offset + 2)..])));
            offset += 4;
            var facing = (Facing4)body[offset++];
            var processedInput = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            var health = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var maxHealth = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var mana = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var maxMana = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var isAlive = body[offset++];
            var respawnTicks = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var resolvedAbilitySequence = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            // ReadCooldownRemaining reads six 16-bit counts in the order WriteCooldownRemaining
            // wrote them and turns each non-zero count back into an absolute tick.
            var cooldowns = ReadCooldownRemaining(body, ref offset, serverTick);
            var statusFlags = (PlayerStatusFlags)BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var shieldTicks = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var ultimateTicks = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var dashTicks = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var activeBeamEntityId = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            var invulnerableTicks = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            // The alive byte must be 0 or 1; any other value rejects the snapshot.
            if (isAlive > 1) return false;
            // A zero remaining count is restored as end tick 0. This matches RemainingTicks, which
            // writes 0 both for no timer and for a timer that has already run out.
            var player = new PlayerSnapshot(peerId, position, velocity, aim, facing, processedInput, health, maxHealth,
                mana, maxMana, isAlive != 0,
                respawnTicks == 0 ? 0 : serverTick + respawnTicks,
                resolvedAbilitySequence,
                cooldowns,
                statusFlags,
                shieldTicks == 0 ? 0 : serverTick + shieldTicks,
                ultimateTicks == 0 ? 0 : serverTick + ultimateTicks,
                dashTicks == 0 ? 0 : serverTick + dashTicks,
                activeBeamEntityId,
                invulnerableTicks == 0 ? 0 : serverTick + invulnerableTicks);
            // IsPlayerSnapshotValid rejects, for example, health above max health, or a dead
            // player whose health is not zero.
            if (!IsPlayerSnapshotValid(player)) return false;
            players[index] = player;
        }
        snapshot = new(runId, serverTick, players);
        return true;
    }

    /// <summary>
    /// Reads the 13-byte batch header, then fixed 46-byte entities, checking the rune fields and
    /// IsBaselineValid for each. One invalid entity fails the whole batch.
    /// </summary>
    public static bool TryDecodeEntityBaseline(
        ReadOnlySpan<byte> packet,
        out EntityBaselineBatch batch)
    {
        batch = new(0, 0, Array.Empty<EntityBaseline>(), 0);
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.EntityBaseline ||
            body.Length < 13)
            return false;

        var runId = BinaryPrimitives.ReadUInt32LittleEndian(body);
        var serverTick = BinaryPrimitives.ReadUInt32LittleEndian(body[4..]);
        var batchSequence = BinaryPrimitives.ReadUInt32LittleEndian(body[8..]);
        var count = body[12];
        // The count is capped at MaxEntityBaselinesPerPacket, and the body must be exactly 13 + 46
        // × count bytes.
        if (count > ProtocolConstants.MaxEntityBaselinesPerPacket ||
            body.Length != 13 + count * EntityBaselineBytes)
            return false;

        var entities = new EntityBaseline[count];
        var offset = 13;
        for (var index = 0; index < count; index++)
        {
            var entityId = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            var entityKind = (EntityKind)body[offset++];
            var archetype = body[offset++];
            var visualId = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var position = ReadVector(body, ref offset);
            var maxHealth = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var radius = BinaryPrimitives.ReadSingleLittleEndian(body[offset..]);
            offset += 4;
            var ownerEntityId = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            var abilityId = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var spawnTick = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            var endTick = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            var velocity = ReadVector(body, ref offset);
            var primaryRune = (RuneKind)body[offset++];
            var secondaryRune = (RuneKind)body[offset++];
            // Both rune bytes must be no higher than BlinkStep, and a secondary rune without a
            // primary rune is rejected.
            if (primaryRune > RuneKind.BlinkStep || secondaryRune > RuneKind.BlinkStep || (primaryRune == RuneKind.None && secondaryRune != RuneKind.None))
                return false;
            var entity = new EntityBaseline(entityId, entityKind, archetype, visualId, position,
                maxHealth, radius, ownerEntityId, abilityId, spawnTick, endTick, velocity,
                primaryRune, secondaryRune);
            if (!IsBaselineValid(entity)) return false;
            entities[index] = entity;
        }
        batch = new(runId, serverTick, entities, batchSequence);
        return true;
    }

    /// <summary>
    /// Allocating overload: reads the 12-byte chunk header, checks chunk bounds and the exact
    /// length, then decodes each 23-byte entity into a new array.
    /// </summary>
    public static bool TryDecodeEntitySnapshot(ReadOnlySpan<byte> packet, out EntitySnapshotBatch batch)
    {
        // The failure value has chunk index 0 of 1 chunk and a priority count of 0, a combination
        // the chunk rules accept.
        batch = new(0, 0, Array.Empty<EntitySnapshot>(), 0, 1, 0);
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.EntitySnapshot ||
            body.Length < 12)
            return false;

        var runId = BinaryPrimitives.ReadUInt32LittleEndian(body);
        var serverTick = BinaryPrimitives.ReadUInt32LittleEndian(body[4..]);
        var chunkIndex = body[8];
        var chunkCount = body[9];
        var priorityChunkCount = body[10];
        var count = body[11];
        // Applies the same chunk rules as EncodeEntitySnapshot, plus the
        // MaxEntitySnapshotsPerPacket cap and an exact body length of 12 + 23 × count.
        if (chunkCount == 0 || chunkIndex >= chunkCount || priorityChunkCount > chunkCount ||
            count > ProtocolConstants.MaxEntitySnapshotsPerPacket ||
            body.Length != 12 + count * EntitySnapshotBytes) return false;
        var entities = new EntitySnapshot[count];
        var offset = 12;
        for (var index = 0; index < count; index++)
        {
            var id = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
            var entityKind = (EntityKind)body[offset++];
            var position = new NetVector2(
                DequantizePosition(BinaryPrimitives.ReadUInt16LittleEndian(body[offset..])),
                DequantizePosition(BinaryPrimitives.ReadUInt16LittleEndian(body[(offset + 2)..])));
            offset += 4;
            var velocity = new NetVector2(
                DequantizeSigned(BinaryPrimitives.ReadInt16LittleEndian(body[offset..])),
                DequantizeSigned(BinaryPrimitives.ReadInt16LittleEndian(body[(offset + 2)..])));
            offset += 4;
            var health = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]); offset += 2;
            var action = body[offset++];
            var facing = (Facing8)body[offset++];
            var status = (EntityStatusFlags)BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var statusTicks = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var extent = DequantizeUnsigned(BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]));
            offset += 2;
            var entity = new EntitySnapshot(id, entityKind, position, velocity, health,
                action, facing, status, statusTicks == 0 ? 0 : serverTick + statusTicks, extent);
            // Rejects zero ids, kinds outside Creature..RuneDrop, non-finite vectors, facings past
            // DownRight, and negative or non-finite extents. One bad entity fails the packet.
            if (entity.EntityId == 0 || entity.Kind is < EntityKind.Creature or > EntityKind.RuneDrop ||
                !entity.Position.IsFinite || !entity.Velocity.IsFinite ||
                entity.Facing > Facing8.DownRight || !float.IsFinite(entity.Extent) || entity.Extent < 0)
                return false;
            entities[index] = entity;
        }
        batch = new(runId, serverTick, entities, chunkIndex, chunkCount, priorityChunkCount);
        return true;
    }

    /// <summary>
    /// Non-allocating overload: writes entities into the caller's span instead of a new array and
    /// returns the header fields separately. It applies the same checks as the allocating overload.
    /// </summary>
    public static bool TryDecodeEntitySnapshot(
        ReadOnlySpan<byte> packet,
        Span<EntitySnapshot> destination,
        out uint runId,
        out uint serverTick,
        out byte chunkIndex,
        out byte chunkCount,
        out byte priorityChunkCount,
        out int entityCount)
    {
        runId = 0;
        serverTick = 0;
        chunkIndex = 0;
        chunkCount = 0;
        priorityChunkCount = 0;
        entityCount = 0;
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.EntitySnapshot ||
            body.Length < 12)
            return false;

        runId = BinaryPrimitives.ReadUInt32LittleEndian(body);
        serverTick = BinaryPrimitives.ReadUInt32LittleEndian(body[4..]);
        chunkIndex = body[8];
        chunkCount = body[9];
        priorityChunkCount = body[10];
        entityCount = body[11];
        // The count must also fit in destination. A span of MaxEntitySnapshotsPerPacket entries
        // fits any count this check accepts.
        if (chunkCount == 0 || chunkIndex >= chunkCount || priorityChunkCount > chunkCount ||
            entityCount > ProtocolConstants.MaxEntitySnapshotsPerPacket || entityCount > destination.Length ||
            body.Length != 12 + entityCount * EntitySnapshotBytes)
            return false;

        var offset = 12;
        for (var index = 0; index < entityCount; index++)
        {
            var id = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]);
            offset += 4;
            var entityKind = (EntityKind)body[offset++];
            var position = new NetVector2(
                DequantizePosition(BinaryPrimitives.ReadUInt16LittleEndian(body[offset..])),
                DequantizePosition(BinaryPrimitives.ReadUInt16LittleEndian(body[(offset + 2)..])));
            offset += 4;
            var velocity = new NetVector2(
                DequantizeSigned(BinaryPrimitives.ReadInt16LittleEndian(body[offset..])),
                DequantizeSigned(BinaryPrimitives.ReadInt16LittleEndian(body[(offset + 2)..])));
            offset += 4;
            var health = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var action = body[offset++];
            var facing = (Facing8)body[offset++];
            var status = (EntityStatusFlags)BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var statusTicks = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
            offset += 2;
            var extent = DequantizeUnsigned(BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]));
            offset += 2;
            var entity = new EntitySnapshot(id, entityKind, position, velocity, health,
                action, facing, status, statusTicks == 0 ? 0 : serverTick + statusTicks, extent);
            if (entity.EntityId == 0 || entity.Kind is < EntityKind.Creature or > EntityKind.RuneDrop ||
                !entity.Position.IsFinite || !entity.Velocity.IsFinite ||
                entity.Facing > Facing8.DownRight || !float.IsFinite(entity.Extent) || entity.Extent < 0)
                return false;
            // On a failure partway through, entries already written stay in destination and
            // entityCount still holds the header's count. These are meaningful only after a true
            // result.
            destination[index] = entity;
        }
        return true;
    }

    /// <summary>
    /// Validates the entity snapshot header and the total length without decoding any entity,
    /// giving callers the chunk bookkeeping cheaply. The entity count is checked but not returned.
    /// </summary>
    public static bool TryReadEntitySnapshotHeader(
        ReadOnlySpan<byte> packet,
        out uint runId,
        out uint serverTick,
        out byte chunkIndex,
        out byte chunkCount,
        out byte priorityChunkCount)
    {
        runId = 0;
        serverTick = 0;
        chunkIndex = 0;
        chunkCount = 0;
        priorityChunkCount = 0;
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.EntitySnapshot ||
            body.Length < 12)
            return false;

        runId = BinaryPrimitives.ReadUInt32LittleEndian(body);
        serverTick = BinaryPrimitives.ReadUInt32LittleEndian(body[4..]);
        chunkIndex = body[8];
        chunkCount = body[9];
        priorityChunkCount = body[10];
        var count = body[11];
        return chunkCount > 0 && chunkIndex < chunkCount && priorityChunkCount <= chunkCount &&
            count <= ProtocolConstants.MaxEntitySnapshotsPerPacket &&
            body.Length == 12 + count * EntitySnapshotBytes;
    }

    /// <summary>
    /// Allocates a zeroed packet of header plus body size and writes the header. The caller fills
    /// the body from HeaderSize onward.
    /// </summary>
    private static byte[] CreatePacket(PacketKind kind, int bodyLength)
    {
        // Oversized bodies fail here with InvalidOperationException, before anything is written.
        if (bodyLength < 0 || HeaderSize + bodyLength > ProtocolConstants.MaxPacketBytes)
            throw new InvalidOperationException("Packet exceeds the protocol size limit.");
        var packet = new byte[HeaderSize + bodyLength];
        BinaryPrimitives.WriteUInt16LittleEndian(packet, ProtocolConstants.Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), ProtocolConstants.Version);
        packet[4] = (byte)kind;
        // The checked cast throws if the body length exceeds 65535, since the length field is 16
        // bits.
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(5), checked((ushort)bodyLength));
        return packet;
    }

    /// <summary>
    /// Converts a non-negative float into 1/8-unit steps: 3.3 becomes 26.4, which rounds to 26. The
    /// 8191.875 upper bound is 65535 / 8, the largest ushort step.
    /// </summary>
    private static ushort QuantizeUnsigned(float value)
    {
        // Non-finite or out-of-range values throw rather than being clamped, so callers must keep
        // positions and extents in range.
        if (!float.IsFinite(value) || value < 0 || value > 8191.875F) throw new ArgumentOutOfRangeException(nameof(value));
        return checked((ushort)MathF.Round(value * 8));
    }

    /// <summary>
    /// Shifts by PositionBias first, so a position of -512 quantizes to 0 and 7679.875 to 65535.
    /// </summary>
    private static ushort QuantizePosition(float value) => QuantizeUnsigned(value + PositionBias);

    /// <summary>
    /// Signed 1/8-unit steps. The range -4096 to 4095.875 is short.MinValue / 8 to short.MaxValue /
    /// 8.
    /// </summary>
    private static short QuantizeSigned(float value)
    {
        if (!float.IsFinite(value) || value < -4096 || value > 4095.875F) throw new ArgumentOutOfRangeException(nameof(value));
        return checked((short)MathF.Round(value * 8));
    }

    /// <summary>
    /// Inverse of the quantizers: divides the stored step count by 8. Positions then subtract the
    /// bias.
    /// </summary>
    private static float DequantizeUnsigned(ushort value) => value / 8F;
    private static float DequantizePosition(ushort value) => DequantizeUnsigned(value) - PositionBias;
    private static float DequantizeSigned(short value) => value / 8F;

    /// <summary>
    /// Accepts a slight overshoot up to 1.001 in magnitude, clamps to [-1, 1] and scales by 32767,
    /// so 0.25 becomes 8191.75 and rounds to 8192.
    /// </summary>
    private static short QuantizeUnit(float value)
    {
        if (!float.IsFinite(value) || value is < -1.001F or > 1.001F)
            throw new ArgumentOutOfRangeException(nameof(value));
        var bounded = Math.Clamp(value, -1F, 1F);
        return checked((short)MathF.Round(bounded * short.MaxValue));
    }

    /// <summary>
    /// Divides by 32767, so 32767 decodes to exactly 1 and 8192 to about 0.25001.
    /// </summary>
    private static float DequantizeUnit(short value) => value / (float)short.MaxValue;

    /// <summary>
    /// Writes six 16-bit remaining counts in a fixed order (primary, shield, fire nova, inferno
    /// volley, flame dash, arcane beam) and returns the advanced offset. ReadCooldownRemaining must
    /// read them in the same order.
    /// </summary>
    private static int WriteCooldownRemaining(Span<byte> body, int offset, uint serverTick, AbilityCooldownSnapshot value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(body[offset..], RemainingTicks(serverTick, value.Primary)); offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(body[offset..], RemainingTicks(serverTick, value.Shield)); offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(body[offset..], RemainingTicks(serverTick, value.FireNova)); offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(body[offset..], RemainingTicks(serverTick, value.InfernoVolley)); offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(body[offset..], RemainingTicks(serverTick, value.FlameDash)); offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(body[offset..], RemainingTicks(serverTick, value.ArcaneBeam)); offset += 2;
        return offset;
    }

    private static AbilityCooldownSnapshot ReadCooldownRemaining(ReadOnlySpan<byte> body, ref int offset, uint serverTick)
    {
        var primary = ReadRemainingEnd(body, ref offset, serverTick);
        var shield = ReadRemainingEnd(body, ref offset, serverTick);
        var fireNova = ReadRemainingEnd(body, ref offset, serverTick);
        var infernoVolley = ReadRemainingEnd(body, ref offset, serverTick);
        var flameDash = ReadRemainingEnd(body, ref offset, serverTick);
        var arcaneBeam = ReadRemainingEnd(body, ref offset, serverTick);
        return new(primary, shield, fireNova, infernoVolley, flameDash, arcaneBeam);
    }

    /// <summary>
    /// Reads one remaining count and returns serverTick + remaining, or 0 when the count is 0.
    /// </summary>
    private static uint ReadRemainingEnd(ReadOnlySpan<byte> body, ref int offset, uint serverTick)
    {
        var remaining = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]);
        offset += 2;
        return remaining == 0 ? 0 : serverTick + remaining;
    }

    /// <summary>
    /// Returns how many ticks remain until endTick, as a ushort for the wire. A result of 0 means
    /// no timer, a timer already past, or one ending on this tick.
    /// </summary>
    private static ushort RemainingTicks(uint serverTick, uint endTick)
    {
        // The difference is taken as a signed 32-bit value so that wrapping tick counters still
        // compare correctly. With serverTick 4294967290 and endTick 5 the difference is 11, while
        // an end tick behind the server tick gives a negative value and therefore 0.
        if (endTick == 0 || unchecked((int)(endTick - serverTick)) <= 0) return 0;
        // Long timers are capped at 65535 ticks, so an end tick further away decodes as an earlier
        // tick than the sender held.
        return (ushort)Math.Min(ushort.MaxValue, endTick - serverTick);
    }

    /// <summary>
    /// The expected kind must match the header and be EntityLeave or EntityDeath, so a leave packet
    /// cannot be decoded as a death batch.
    /// </summary>
    public static bool TryDecodeEntityIds(
        ReadOnlySpan<byte> packet,
        PacketKind expectedKind,
        out EntityIdBatch batch)
    {
        batch = new(0, Array.Empty<uint>());
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != expectedKind ||
            kind is not (PacketKind.EntityLeave or PacketKind.EntityDeath) ||
            body.Length < 5)
            return false;
        using var reader = Reader(body);
        var runId = reader.ReadUInt32();
        var count = reader.ReadByte();
        // The exact length of 5 + 4 × count ensures the reader cannot run past the body in the
        // loop below.
        if (body.Length != 5 + count * 4) return false;
        var ids = new uint[count];
        for (var index = 0; index < count; index++)
        {
            ids[index] = reader.ReadUInt32();
            // A zero id anywhere rejects the batch.
            if (ids[index] == 0)
                return false;
        }
        batch = new(runId, ids);
        return true;
    }

    /// <summary>
    /// Decodes run id, count and 29-byte exits. Each exit needs a non-zero id, a reason no later
    /// than Cancelled, and finite position and normal vectors.
    /// </summary>
    public static bool TryDecodeEntityExit(
        ReadOnlySpan<byte> packet,
        out EntityExitBatch batch)
    {
        batch = new(0, Array.Empty<EntityExit>());
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.EntityExit ||
            body.Length < 5)
            return false;
        var runId = BinaryPrimitives.ReadUInt32LittleEndian(body);
        var count = body[4];
        if (count > ProtocolConstants.MaxEntityExitsPerPacket ||
            body.Length != 5 + count * EntityExitBytes) return false;
        var exits = new EntityExit[count];
        var offset = 5;
        for (var index = 0; index < count; index++)
        {
            var entityId = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
            var serverTick = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
            var reason = (EntityExitReason)body[offset++];
            var finalPosition = ReadVector(body, ref offset);
            var impactNormal = ReadVector(body, ref offset);
            var targetEntityId = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
            exits[index] = new(entityId, serverTick, reason, finalPosition, impactNormal, targetEntityId);
            if (exits[index].EntityId == 0 || reason > EntityExitReason.Cancelled ||
                !exits[index].FinalPosition.IsFinite || !exits[index].ImpactNormal.IsFinite) return false;
        }
        batch = new(runId, exits);
        return true;
    }

    /// <summary>
    /// The exact 58-byte length is checked first, so the reader's sequential reads cannot run
    /// short.
    /// </summary>
    public static bool TryDecodeAbilityResolved(ReadOnlySpan<byte> packet, out AbilityResolvedMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.AbilityResolved ||
            body.Length != AbilityResolvedBytes)
            return false;
        using var reader = Reader(body);
        message = new(reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt16(),
            (AbilityCommandPhase)reader.ReadByte(), (AbilityResult)reader.ReadByte(), reader.ReadUInt16(),
            reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(),
            ReadVector(reader), ReadVector(reader), ReadVector(reader), ReadVector(reader));
        // Success requires a non-zero ability id, a phase up to Release, a result up to
        // SpawnProtected and finite vectors.
        return message.AbilityId != 0 &&
            message.Phase <= AbilityCommandPhase.Release &&
            message.Result <= AbilityResult.SpawnProtected &&
            message.Origin.IsFinite && message.Direction.IsFinite &&
            message.TargetPosition.IsFinite && message.PlayerPosition.IsFinite;
    }

    /// <summary>
    /// Reads the 32-byte layout in EncodeDungeonState's order and returns IsDungeonStateValid's
    /// verdict.
    /// </summary>
    public static bool TryDecodeDungeonState(ReadOnlySpan<byte> packet, out DungeonStateMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.DungeonState ||
            body.Length != DungeonStateBytes)
            return false;
        using var reader = Reader(body);
        message = new(reader.ReadUInt32(), (DungeonPhase)reader.ReadByte(),
            reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt32(),
            (DungeonKind)reader.ReadByte(), (DungeonAttemptKind)reader.ReadByte(),
            (DungeonStageSlot)reader.ReadByte(), reader.ReadByte(),
            (DungeonCompletionReason)reader.ReadByte(),
            reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32());
        return IsDungeonStateValid(message);
    }

    /// <summary>
    /// Reads run id and count, requires a body of exactly 5 + 31 × count bytes, then decodes and
    /// checks each event.
    /// </summary>
    public static bool TryDecodeCombatEvents(ReadOnlySpan<byte> packet, out CombatEventBatch batch)
    {
        batch = new(0, Array.Empty<CombatEventMessage>());
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.CombatEvents ||
            body.Length < 5)
            return false;
        var runId = BinaryPrimitives.ReadUInt32LittleEndian(body);
        var count = body[4];
        if (count > ProtocolConstants.MaxCombatEventsPerPacket || body.Length != 5 + count * CombatEventBytes) return false;
        var events = new CombatEventMessage[count];
        var offset = 5;
        for (var index = 0; index < count; index++)
        {
            var eventId = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
            var tick = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
            var source = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
            var target = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4;
            var ability = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]); offset += 2;
            var damageKind = (DamageKind)body[offset++];
            var targetPosition = ReadVector(body, ref offset);
            var amount = BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]); offset += 2;
            var targetDied = body[offset++]; var flags = (CombatEventFlags)body[offset++];
            // The died byte must be 0 or 1.
            if (targetDied > 1) return false;
            events[index] = new(eventId, tick, source, target, ability, damageKind, targetPosition,
                amount, targetDied != 0, flags);
            // Each event needs a non-zero ability id, a damage kind up to Melee and a finite
            // target position.
            if (events[index].AbilityId == 0 ||
                events[index].DamageKind > DamageKind.Melee ||
                !events[index].TargetPosition.IsFinite)
                return false;
        }
        batch = new(runId, events);
        return true;
    }

    public static bool TryDecodeNewRun(ReadOnlySpan<byte> packet)
    {
        return TryOpen(packet, out var kind, out var body) && kind == PacketKind.NewRun && body.Length == 0;
    }

    /// <summary>
    /// The byte is cast and then range checked, so unknown destination values fail.
    /// </summary>
    public static bool TryDecodeTravel(ReadOnlySpan<byte> packet, out TravelDestination destination)
    {
        destination = default;
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.Travel || body.Length != 1)
            return false;
        destination = (TravelDestination)body[0];
        return destination is >= TravelDestination.Town and <= TravelDestination.TownPvpPortal;
    }

    /// <summary>
    /// The requester must be a positive id and the activity must lie in TestRun..TargetRun. A
    /// checkpoint level may be non-zero only for CheckpointRun.
    /// </summary>
    public static byte[] EncodePartyActivityNotice(PartyActivityNoticeMessage message)
    {
        if (message.RequesterPlayerId <= 0 || message.Activity is < PartyActivityKind.TestRun or > PartyActivityKind.TargetRun ||
            (message.Activity != PartyActivityKind.CheckpointRun && message.CheckpointLevel != 0))
            throw new ArgumentOutOfRangeException(nameof(message));
        var body = CreatePacket(PacketKind.PartyActivityNotice, 10);
        // These offsets are absolute within the packet. The id lands at 7, the first body byte,
        // and the activity and level at packet bytes 15 and 16, which are body bytes 8 and 9.
        BinaryPrimitives.WriteInt64LittleEndian(body.AsSpan(7), message.RequesterPlayerId);
        body[15] = (byte)message.Activity;
        body[16] = message.CheckpointLevel;
        return body;
    }

    public static bool TryDecodePartyActivityNotice(ReadOnlySpan<byte> packet, out PartyActivityNoticeMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.PartyActivityNotice || body.Length != 10)
            return false;
        var player = BinaryPrimitives.ReadInt64LittleEndian(body);
        var activity = (PartyActivityKind)body[8];
        // Mirrors the encoder's rules, using body-relative offsets 8 and 9.
        if (player <= 0 || activity is < PartyActivityKind.TestRun or > PartyActivityKind.TargetRun ||
            (activity != PartyActivityKind.CheckpointRun && body[9] != 0)) return false;
        message = new(player, activity, body[9]);
        return true;
    }

    /// <summary>
    /// The exact 17-byte length lets the reader run without a try block. The result comes from
    /// IsDungeonEditorCommandValid.
    /// </summary>
    public static bool TryDecodeDungeonEditorCommand(
        ReadOnlySpan<byte> packet,
        out DungeonEditorCommandMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.DungeonEditorCommand ||
            body.Length != DungeonEditorCommandBytes)
            return false;
        using var reader = Reader(body);
        message = new(reader.ReadUInt32(), reader.ReadUInt32(),
            (DungeonEditorCommandKind)reader.ReadByte(), ReadDungeonEditorValue(reader));
        return IsDungeonEditorCommandValid(message);
    }

    /// <summary>
    /// Starts from EmptyDungeonEditorState so a failed decode still returns a well-formed message.
    /// It reads the variable-length body in stages and checks each count before the matching list
    /// is read.
    /// </summary>
    public static bool TryDecodeDungeonEditorState(
        ReadOnlySpan<byte> packet,
        out DungeonEditorStateMessage message)
    {
        message = EmptyDungeonEditorState();
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.DungeonEditorState ||
            body.Length < DungeonEditorStateHeaderBytes)
            return false;
        using var reader = Reader(body);
        var revision = reader.ReadUInt32();
        var dungeonLevel = reader.ReadByte();
        var highestCheckpoint = reader.ReadByte();
        var status = (DungeonBlueprintStatus)reader.ReadByte();
        var required = reader.ReadUInt16();
        var spent = reader.ReadUInt16();
        var total = reader.ReadUInt16();
        var health = reader.ReadUInt16();
        var damage = reader.ReadUInt16();
        var requiredPercent = reader.ReadUInt16();
        var spentPercent = reader.ReadUInt16();
        var effectiveDropSlotCount = reader.ReadByte();
        // The chance count must equal the cap chosen from the dungeon level. The body must also be
        // long enough for the chances plus all fixed fields, including the three list counts that
        // follow them.
        if (effectiveDropSlotCount != (dungeonLevel < RuneDropBalance.ExpandedCapLevel ? RuneDropBalance.EarlyCap : RuneDropBalance.LateCap) ||
            body.Length < DungeonEditorStateHeaderBytes + effectiveDropSlotCount * 2)
            return false;
        var effectiveDropSlotChances = new ushort[effectiveDropSlotCount];
        for (var index = 0; index < effectiveDropSlotChances.Length; index++)
            effectiveDropSlotChances[index] = reader.ReadUInt16();
        var valueCount = reader.ReadByte();
        var previousCount = reader.ReadByte();
        var eligibilityCount = reader.ReadByte();
        // Expected total is 25 bytes + 2 per chance + 8 per value and previous value + 9 per
        // eligibility entry. For 2 chances, 3 values, 0 previous values and 1 entry, that is 25 +
        // 4 + 24 + 9 = 62 bytes.
        var expectedLength = DungeonEditorStateHeaderBytes + effectiveDropSlotCount * 2 +
            (valueCount + previousCount) * DungeonEditorValueBytes +
            eligibilityCount * DungeonRuneEligibilityBytes;
        if (valueCount > ProtocolConstants.MaxDungeonEditorValues ||
            previousCount > ProtocolConstants.MaxDungeonEditorValues ||
            eligibilityCount > ProtocolConstants.MaxDungeonRuneEligibilityEntries || body.Length != expectedLength)
            return false;
        var values = new DungeonEditorValue[valueCount];
        for (var index = 0; index < values.Length; index++)
            values[index] = ReadDungeonEditorValue(reader);
        var previous = new DungeonEditorValue[previousCount];
        for (var index = 0; index < previous.Length; index++)
            previous[index] = ReadDungeonEditorValue(reader);
        var eligibility = new DungeonRuneEligibility[eligibilityCount];
        for (var index = 0; index < eligibility.Length; index++)
            eligibility[index] = new(
                (RuneKind)reader.ReadByte(), reader.ReadByte(), reader.ReadByte(),
                reader.ReadUInt16(), reader.ReadUInt16(), reader.ReadUInt16());
        // The first two chances also fill the slot-one and slot-two fields, so this read needs at
        // least two chances in the list.
        message = new(revision, dungeonLevel, highestCheckpoint, status, required, spent,
            total, values, eligibility, requiredPercent, spentPercent,
            effectiveDropSlotChances[0], effectiveDropSlotChances[1], effectiveDropSlotChances, previous,
            health, damage);
        return IsDungeonEditorStateValid(message);
    }

    /// <summary>
    /// Decodes the fixed 11-byte notice and applies IsRuneDropNoticeValid within the same
    /// expression.
    /// </summary>
    public static bool TryDecodeRuneDropNotice(
        ReadOnlySpan<byte> packet,
        out RuneDropNoticeMessage message)
    {
        message = default;
        return TryOpen(packet, out var kind, out var body) &&
            kind == PacketKind.RuneDropNotice && body.Length == RuneDropNoticeBytes &&
            IsRuneDropNoticeValid(message = new(BinaryPrimitives.ReadUInt32LittleEndian(body),
                BinaryPrimitives.ReadUInt32LittleEndian(body[4..]), body[8], (RuneKind)body[9], (RuneKind)body[10]));
    }

    /// <summary>
    /// Level 1 is passed because a notice carries no level, and IsValidRuneCell allows a secondary
    /// rune only at level 1.
    /// </summary>
    private static bool IsRuneDropNoticeValid(RuneDropNoticeMessage message)
    {
        return message.Rune != RuneKind.None &&
            IsValidRuneCell(message.Rune, message.SecondaryKind, 1);
    }

    /// <summary>
    /// Reads the 14-byte layout and returns IsDungeonEditorResultValid's verdict.
    /// </summary>
    public static bool TryDecodeDungeonEditorResult(
        ReadOnlySpan<byte> packet,
        out DungeonEditorResultMessage message)
    {
        message = default;
        if (!TryOpen(packet, out var kind, out var body) ||
            kind != PacketKind.DungeonEditorResult ||
            body.Length != DungeonEditorResultBytes)
            return false;
        using var reader = Reader(body);
        message = new(reader.ReadUInt32(), reader.ReadUInt32(), (DungeonEditorResultCode)reader.ReadByte(),
            reader.ReadUInt16(), reader.ReadUInt16(), (DungeonAttemptKind)reader.ReadByte());
        return IsDungeonEditorResultValid(message);
    }


    /// <summary>
    /// Reads the 9-byte command and applies the per-kind rules in IsValidInventoryCommand.
    /// </summary>
    public static bool TryDecodeInventoryCommand(ReadOnlySpan<byte> packet, out InventoryCommand command)
    {
        command = default;
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.InventoryCommand || body.Length != 9)
            return false;
        using var reader = Reader(body);
        command = new(reader.ReadUInt32(), (InventoryCommandKind)reader.ReadByte(),
            reader.ReadUInt16(), reader.ReadByte(), reader.ReadByte());
        return IsValidInventoryCommand(command);
    }

    /// <summary>
    /// Each kind fixes which fields matter and requires the rest to be 0. Equip needs an ability id
    /// and a bag slot, Unequip and DeveloperGrant only an ability id, and Move and Combine two bag
    /// slots with no ability id. Unknown kinds fail.
    /// </summary>
    private static bool IsValidInventoryCommand(InventoryCommand command) => command.Kind switch
    {
        InventoryCommandKind.Equip => command.AbilityId is >= AbilityCatalog.PrimaryId and <= AbilityCatalog.ArcaneBeamId
            && command.BagSlot < ProtocolConstants.RuneInventorySlotCount
            && command.TargetSlot == 0,
        InventoryCommandKind.Unequip => command.AbilityId is >= AbilityCatalog.PrimaryId and <= AbilityCatalog.ArcaneBeamId
            && command.BagSlot == 0 && command.TargetSlot == 0,
        InventoryCommandKind.Move => command.AbilityId == 0
            && command.BagSlot < ProtocolConstants.RuneInventorySlotCount
            && command.TargetSlot < ProtocolConstants.RuneInventorySlotCount,
        InventoryCommandKind.DeveloperGrant => command.AbilityId is >= AbilityCatalog.PrimaryId and <= AbilityCatalog.ArcaneBeamId
            && command.BagSlot == 0 && command.TargetSlot == 0,
        InventoryCommandKind.Combine => command.AbilityId == 0
            && command.BagSlot < ProtocolConstants.RuneInventorySlotCount
            && command.TargetSlot < ProtocolConstants.RuneInventorySlotCount,
        _ => false
    };

    /// <summary>
    /// Reads the fixed-size inventory: bag stacks, then equipped runes, then the pending reward
    /// count, checking each rune cell as it is read.
    /// </summary>
    public static bool TryDecodeInventoryState(
        ReadOnlySpan<byte> packet, out InventoryStateMessage message)
    {
        message = new(0, new(0, Array.Empty<RuneStack>(), 0, Array.Empty<EquippedRune>()), 0);
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.InventoryState ||
            body.Length != InventoryStateBytes) return false;
        using var reader = Reader(body);
        var runId = reader.ReadUInt32();
        var inventoryRevision = reader.ReadUInt32();
        var legacyMask = reader.ReadUInt16();
        var bag = new RuneStack[ProtocolConstants.RuneInventorySlotCount];
        for (var index = 0; index < bag.Length; index++)
        {
            var primary = (RuneKind)reader.ReadByte();
            var secondary = (RuneKind)reader.ReadByte();
            // The wire order is kind, secondary, level, count, but the constructor takes kind,
            // level, count, secondary.
            bag[index] = new(primary, reader.ReadByte(), reader.ReadByte(), secondary);
            if (!IsValidRuneCell(primary, secondary, bag[index].Level)) return false;
        }
        var equipped = new EquippedRune[AbilityCatalog.AbilityCount];
        for (var index = 0; index < equipped.Length; index++)
        {
            equipped[index] = new((RuneKind)reader.ReadByte(), (RuneKind)reader.ReadByte(), reader.ReadByte());
            if (!IsValidRuneCell(equipped[index].Kind, equipped[index].SecondaryKind, equipped[index].Level)) return false;
        }
        // The pending reward count is the last 2 bytes, and the exact length check at the top
        // guarantees they are present.
        message = new(runId, new(inventoryRevision, bag, legacyMask, equipped), reader.ReadUInt16());
        return true;
    }

    /// <summary>Validates the shape of a single rune cell.</summary>
    private static bool IsValidRuneCell(RuneKind kind, RuneKind secondary, byte level)
    {
        // An empty cell must have no secondary rune and a level of 0 or 1.
        if (kind == RuneKind.None) return secondary == RuneKind.None && level <= 1;
        // A filled cell needs a defined rune kind and a level from 1 to RuneCrafting.MaxLevel.
        if (!Enum.IsDefined(kind) || level is < 1 or > RuneCrafting.MaxLevel) return false;
        if (secondary == RuneKind.None) return true;
        // A secondary rune must be defined, differ from the primary, appear only at level 1, and
        // belong to the same ability as the primary.
        return Enum.IsDefined(secondary) && secondary != kind && level == 1 &&
            RuneDefinition.For(secondary).AbilityId == RuneDefinition.For(kind).AbilityId;
    }

    /// <summary>
    /// Runs the full header check in TryOpen, so a kind is reported only for a well-framed packet
    /// of this protocol version.
    /// </summary>
    public static bool TryGetKind(ReadOnlySpan<byte> packet, out PacketKind kind)
    {
        return TryOpen(packet, out kind, out _);
    }

    /// <summary>
    /// Checks only the size floor and the magic, not the version or the body length, so a caller
    /// can read the version of a packet that TryOpen would refuse.
    /// </summary>
    public static bool TryReadVersion(ReadOnlySpan<byte> packet, out ushort version)
    {
        version = 0;
        if (packet.Length < HeaderSize || BinaryPrimitives.ReadUInt16LittleEndian(packet) != ProtocolConstants.Magic) return false;
        version = BinaryPrimitives.ReadUInt16LittleEndian(packet[2..]);
        return true;
    }

    /// <summary>
    /// Builds the header around a body produced by a BinaryWriter and copies the body in after the
    /// 7 header bytes.
    /// </summary>
    private static byte[] Wrap(PacketKind kind, byte[] body)
    {
        if (HeaderSize + body.Length > ProtocolConstants.MaxPacketBytes)
            throw new InvalidOperationException("Packet exceeds the protocol size limit.");
        var packet = new byte[HeaderSize + body.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(packet, ProtocolConstants.Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(2), ProtocolConstants.Version);
        packet[4] = (byte)kind;
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(5), (ushort)body.Length);
        body.CopyTo(packet.AsSpan(HeaderSize));
        return packet;
    }

    /// <summary>
    /// Shared first step of the decoders: validates the size bounds, magic, version and declared
    /// length, then returns the body as a slice of the input without copying.
    /// </summary>
    private static bool TryOpen(
        ReadOnlySpan<byte> packet,
        out PacketKind kind,
        out ReadOnlySpan<byte> body)
    {
        kind = 0;
        body = default;
        // Packets shorter than the header or longer than MaxPacketBytes fail before any field is
        // read.
        if (packet.Length < HeaderSize || packet.Length > ProtocolConstants.MaxPacketBytes) return false;
        if (BinaryPrimitives.ReadUInt16LittleEndian(packet) != ProtocolConstants.Magic ||
            BinaryPrimitives.ReadUInt16LittleEndian(packet[2..]) != ProtocolConstants.Version)
            return false;
        kind = (PacketKind)packet[4];
        var length = BinaryPrimitives.ReadUInt16LittleEndian(packet[5..]);
        // The declared body length must match the bytes present exactly, so truncated packets and
        // packets with trailing data are both rejected.
        if (packet.Length != HeaderSize + length) return false;
        body = packet[HeaderSize..];
        return true;
    }

    /// <summary>
    /// The ten kinds that EncodeControl and TryDecodeControl handle.
    /// </summary>
    private static bool IsControl(PacketKind kind) =>
        kind is PacketKind.Hello or PacketKind.Welcome or PacketKind.Reject or PacketKind.PlayerJoined
            or PacketKind.PlayerLeft or PacketKind.Ping or PacketKind.Pong or PacketKind.Disconnect or
            PacketKind.InitialSyncComplete or PacketKind.ClientReady;

    /// <summary>
    /// Blank or null names become a fixed default; other names are trimmed and cut to
    /// MaxDisplayNameLength characters.
    /// </summary>
    private static string SanitizeDisplayName(string value)
    {
        var trimmed = string.IsNullOrWhiteSpace(value) ? "Oyuncu" : value.Trim();
        return trimmed.Length <= ProtocolConstants.MaxDisplayNameLength ? trimmed : trimmed[..ProtocolConstants.MaxDisplayNameLength];
    }

    /// <summary>
    /// BinaryReader needs a stream, so the body is copied into a new read-only MemoryStream. The
    /// reader owns that stream and closes it when disposed.
    /// </summary>
    private static BinaryReader Reader(ReadOnlySpan<byte> body)
    {
        return new(new MemoryStream(body.ToArray(), false), Encoding.UTF8, false);
    }

    /// <summary>
    /// Writes x then y as little-endian floats, the same bytes the span-based WriteVector produces.
    /// </summary>
    private static void WriteVector(BinaryWriter writer, NetVector2 vector)
    {
        writer.Write(vector.X);
        writer.Write(vector.Y);
    }

    /// <summary>
    /// Writes a vector at offset and advances the offset by 8.
    /// </summary>
    private static void WriteVector(Span<byte> body, ref int offset, NetVector2 vector)
    {
        BinaryPrimitives.WriteSingleLittleEndian(body[offset..], vector.X);
        offset += 4;
        BinaryPrimitives.WriteSingleLittleEndian(body[offset..], vector.Y);
        offset += 4;
    }

    /// <summary>
    /// Reads x then y, matching both vector writers.
    /// </summary>
    private static NetVector2 ReadVector(BinaryReader reader)
    {
        return new(reader.ReadSingle(), reader.ReadSingle());
    }

    /// <summary>
    /// Reads a vector at offset and advances the offset by 8. It does not reject NaN or infinity;
    /// callers test for those with IsFinite.
    /// </summary>
    private static NetVector2 ReadVector(ReadOnlySpan<byte> body, ref int offset)
    {
        var x = BinaryPrimitives.ReadSingleLittleEndian(body[offset..]);
        offset += 4;
        var y = BinaryPrimitives.ReadSingleLittleEndian(body[offset..]);
        offset += 4;
        return new(x, y);
    }

    /// <summary>
    /// Writes six absolute cooldown end ticks as 32-bit values in the same order as
    /// WriteCooldownRemaining, taking 24 bytes instead of 12.
    /// </summary>
    private static void WriteCooldowns(BinaryWriter writer, AbilityCooldownSnapshot value)
    {
        writer.Write(value.Primary);
        writer.Write(value.Shield);
        writer.Write(value.FireNova);
        writer.Write(value.InfernoVolley);
        writer.Write(value.FlameDash);
        writer.Write(value.ArcaneBeam);
    }

    /// <summary>
    /// Reads six 32-bit end ticks in the order WriteCooldowns writes them.
    /// </summary>
    private static AbilityCooldownSnapshot ReadCooldowns(BinaryReader reader)
    {
        return new(
            reader.ReadUInt32(),
            reader.ReadUInt32(),
            reader.ReadUInt32(),
            reader.ReadUInt32(),
            reader.ReadUInt32(),
            reader.ReadUInt32());
    }

    /// <summary>
    /// Shared writer for lobby and match PvP state: a 35-byte fixed header followed by member
    /// entries, each with a length-prefixed name.
    /// </summary>
    private static byte[] EncodePvpState(
        PacketKind kind,
        uint revision,
        uint runId,
        PvpPhase phase,
        uint start,
        uint end,
        uint resultEnd,
        ushort redScore,
        ushort blueScore,
        PvpTeam winner,
        long leader,
        IReadOnlyList<PvpMemberState> members)
    {
        // Allows at most four members, a phase up to Result and a winner up to Blue. Member teams
        // are checked inside the loop.
        if ((byte)phase > (byte)PvpPhase.Result || (byte)winner > (byte)PvpTeam.Blue ||
            members.Count > 4) throw new ArgumentOutOfRangeException(nameof(members));
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(revision); writer.Write(runId); writer.Write((byte)phase);
            writer.Write(start); writer.Write(end); writer.Write(resultEnd);
            writer.Write(redScore); writer.Write(blueScore); writer.Write((byte)winner);
            writer.Write(leader); writer.Write((byte)members.Count);
            foreach (var member in members)
            {
                if ((byte)member.Team > (byte)PvpTeam.Blue) throw new ArgumentOutOfRangeException(nameof(members));
                writer.Write(member.PlayerId);
                writer.Write(member.PlayerSessionId); writer.Write(SanitizeDisplayName(member.DisplayName));
                writer.Write((byte)member.Team); writer.Write(member.Ready);
                writer.Write(member.Connected); writer.Write(member.Kills); writer.Write(member.Deaths);
            }
        }
        return Wrap(kind, stream.ToArray());
    }

    /// <summary>
    /// Shared reader for both PvP state kinds. Out values are reset first, and success requires
    /// every body byte to have been consumed.
    /// </summary>
    private static bool TryDecodePvpState(
        ReadOnlySpan<byte> packet,
        PacketKind expected,
        out uint revision,
        out uint runId,
        out PvpPhase phase,
        out uint start,
        out uint end,
        out uint resultEnd,
        out ushort redScore,
        out ushort blueScore,
        out PvpTeam winner,
        out long leader,
        out IReadOnlyList<PvpMemberState> members)
    {
        revision = runId = start = end = resultEnd = 0;
        redScore = blueScore = 0;
        phase = PvpPhase.Closed;
        winner = PvpTeam.None;
        leader = 0;
        members = Array.Empty<PvpMemberState>();
        if (!TryOpen(packet, out var kind, out var body) || kind != expected) return false;
        try
        {
            using var reader = Reader(body);
            revision = reader.ReadUInt32(); runId = reader.ReadUInt32(); phase = (PvpPhase)reader.ReadByte();
            start = reader.ReadUInt32(); end = reader.ReadUInt32(); resultEnd = reader.ReadUInt32();
            redScore = reader.ReadUInt16(); blueScore = reader.ReadUInt16(); winner = (PvpTeam)reader.ReadByte();
            leader = reader.ReadInt64();
            var count = reader.ReadByte();
            // The range checks run before the member array is created, so the array never holds
            // more than four entries.
            if ((byte)phase > (byte)PvpPhase.Result || (byte)winner > (byte)PvpTeam.Blue || count > 4) return false;
            var decoded = new PvpMemberState[count];
            for (var index = 0; index < count; index++)
            {
                decoded[index] = new(reader.ReadInt64(), reader.ReadUInt64(), reader.ReadString(),
                    (PvpTeam)reader.ReadByte(), reader.ReadBoolean(), reader.ReadBoolean(),
                    reader.ReadUInt16(), reader.ReadUInt16());
                // Each member's team must be valid and its name within MaxDisplayNameLength.
                if ((byte)decoded[index].Team > (byte)PvpTeam.Blue || decoded[index].DisplayName.Length > ProtocolConstants.MaxDisplayNameLength) return false;
            }
            members = decoded;
            return reader.BaseStream.Position == reader.BaseStream.Length;
        }
        catch (Exception exception) when (exception is EndOfStreamException or IOException or FormatException) { return false; }
    }

    /// <summary>
    /// Reads the header, room code and members in EncodePartyState's order and applies the same
    /// phase, room code and member count limits.
    /// </summary>
    public static bool TryDecodePartyState(ReadOnlySpan<byte> packet, out PartyStateMessage message)
    {
        message = new(0, 0, Array.Empty<PartyMemberState>(), 0, PartyPhase.Lobby, "");
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.PartyState) return false;
        try
        {
            using var reader = Reader(body);
            var revision = reader.ReadUInt32();
            var leader = reader.ReadInt64();
            var partyId = reader.ReadUInt64();
            var phase = (PartyPhase)reader.ReadByte();
            var roomCode = reader.ReadString();
            var count = reader.ReadByte();
            // The room code must be empty or exactly PartyRoomCodeLength characters, matching the
            // encoder.
            if (phase > PartyPhase.Failed || roomCode.Length is not (0 or ProtocolConstants.PartyRoomCodeLength) || count > ProtocolConstants.MaxPartyMembers) return false;
            var members = new PartyMemberState[count];
            for (var index = 0; index < count; index++)
            {
                members[index] = new(reader.ReadInt64(), reader.ReadString(), reader.ReadBoolean(), reader.ReadBoolean(),
                    reader.ReadUInt64(), reader.ReadUInt32(), (PartyMemberFlags)reader.ReadByte(), reader.ReadBoolean());
                if (members[index].DisplayName.Length > ProtocolConstants.MaxDisplayNameLength) return false;
            }
            if (reader.BaseStream.Position != reader.BaseStream.Length) return false;
            message = new(revision, leader, members, partyId, phase, roomCode);
            return true;
        }
        catch (Exception exception) when (exception is EndOfStreamException or IOException or FormatException) { return false; }
    }

    /// <summary>
    /// Reads party id, run id, deadline, hash and roster. The hash may be at most 128 characters,
    /// and the roster must have 1 to MaxPartyMembers entries.
    /// </summary>
    public static bool TryDecodeRunPrepare(ReadOnlySpan<byte> packet, out RunPrepareMessage message)
    {
        message = new(0, 0, 0, "", Array.Empty<long>());
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.RunPrepare) return false;
        try
        {
            using var reader = Reader(body);
            var partyId = reader.ReadUInt64();
            var runId = reader.ReadUInt32();
            var deadline = reader.ReadUInt32();
            var hash = reader.ReadString();
            var count = reader.ReadByte();
            if (hash.Length > 128 || count is < 1 or > ProtocolConstants.MaxPartyMembers) return false;
            var roster = new long[count];
            for (var index = 0; index < count; index++) roster[index] = reader.ReadInt64();
            if (reader.BaseStream.Position != reader.BaseStream.Length) return false;
            message = new(partyId, runId, deadline, hash, roster);
            return true;
        }
        catch (Exception exception) when (exception is EndOfStreamException or IOException or FormatException) { return false; }
    }

    /// <summary>
    /// Writes the 8-byte value record used in both editor commands and editor state.
    /// </summary>
    private static void WriteDungeonEditorValue(
        BinaryWriter writer,
        DungeonEditorValue value)
    {
        writer.Write((byte)value.Stage);
        writer.Write(value.SpawnGroupId);
        writer.Write((byte)value.CreatureKind);
        writer.Write((byte)value.Property);
        writer.Write(value.Value);
    }

    /// <summary>
    /// Reads the 8-byte record in the same order WriteDungeonEditorValue writes it.
    /// </summary>
    private static DungeonEditorValue ReadDungeonEditorValue(BinaryReader reader)
    {
        return new(
            (DungeonStageSlot)reader.ReadByte(),
            reader.ReadByte(),
            (DungeonCreatureKind)reader.ReadByte(),
            (DungeonEditorProperty)reader.ReadByte(),
            reader.ReadInt32());
    }

    /// <summary>
    /// Failure value for editor state decoding: revision 0, level 1, draft status, empty value and
    /// eligibility lists, and null for the chance and previous-value lists.
    /// </summary>
    private static DungeonEditorStateMessage EmptyDungeonEditorState()
    {
        return new(
            0,
            1,
            0,
            DungeonBlueprintStatus.Draft,
            0,
            0,
            0,
            Array.Empty<DungeonEditorValue>(),
            Array.Empty<DungeonRuneEligibility>(),
            0,
            0,
            0,
            0,
            null,
            null,
            0,
            0);
    }

    /// <summary>
    /// Rejects unknown enum values, a dungeon level outside 1 to 10, and inconsistent creature
    /// counts or ticks.
    /// </summary>
    private static bool IsDungeonStateValid(DungeonStateMessage message)
    {
        // Remaining must equal alive plus dormant, so alive 3 and dormant 2 require remaining 5.
        // When both start and end ticks are set, the start must not be newer than the end by
        // SequenceMath.IsNewer; a zero on either side skips that test.
        return message.Phase <= DungeonPhase.Town &&
            message.Remaining == message.Alive + message.Dormant &&
            message.DungeonKind <= DungeonKind.Pvp &&
            message.AttemptKind <= DungeonAttemptKind.Pvp &&
            message.Stage <= DungeonStageSlot.Inferno &&
            message.DungeonLevel is >= 1 and <= 10 &&
            message.CompletionReason <= DungeonCompletionReason.Abandoned &&
            (message.EndsAtTick == 0 || message.StartedAtTick == 0 ||
                !SequenceMath.IsNewer(message.StartedAtTick, message.EndsAtTick));
    }

    /// <summary>
    /// Sequence 0 is invalid, and the kind must lie between SetValue and RestorePreviousSettings.
    /// </summary>
    private static bool IsDungeonEditorCommandValid(DungeonEditorCommandMessage message)
    {
        if (message.Sequence == 0 || message.Kind is < DungeonEditorCommandKind.SetValue
            or > DungeonEditorCommandKind.RestorePreviousSettings) return false;
        if (message.Kind == DungeonEditorCommandKind.SetValue)
            return IsDungeonEditorValueValid(message.Value);
        // A checkpoint replay carries only a value from 0 to 9 on the Base stage, with every other
        // field empty. The remaining non-SetValue kinds must carry an all-default value.
        return message.Kind == DungeonEditorCommandKind.StartCheckpointReplay
            ? message.Value is { Stage: DungeonStageSlot.Base, SpawnGroupId: 0,
                CreatureKind: DungeonCreatureKind.None, Property: DungeonEditorProperty.None, Value: >= 0 and < 10 }
            : message.Value == default;
    }

    /// <summary>
    /// Checks level and checkpoint bounds, list sizes, the percent-tenths caps, the drop-slot
    /// chance count for the level, every editor value and each rune eligibility entry.
    /// </summary>
    private static bool IsDungeonEditorStateValid(DungeonEditorStateMessage message)
    {
        if (message.DungeonLevel is < 1 or > 10 ||
            message.HighestCheckpoint > 10 || message.HighestCheckpoint > message.DungeonLevel ||
            message.Status > DungeonBlueprintStatus.CompletedCheckpoint ||
            message.TotalCreatures > 600 ||
            message.Values.Count > ProtocolConstants.MaxDungeonEditorValues || message.EffectivePreviousValues.Count > ProtocolConstants.MaxDungeonEditorValues ||
            message.RuneEligibility.Count > ProtocolConstants.MaxDungeonRuneEligibilityEntries ||
            message.RequiredDifficultyPercentTenths > MaxPercentTenths ||
            message.PopulationHealthBonusPercentTenths > 4000 ||
            message.PopulationDamageBonusPercentTenths > 1000 ||
            message.DropSlotOneChanceTenths > MaxPercentTenths ||
            message.DropSlotTwoChanceTenths > MaxPercentTenths ||
            (message.EffectiveDropSlotChances.Count != (message.DungeonLevel < RuneDropBalance.ExpandedCapLevel ? RuneDropBalance.EarlyCap : RuneDropBalance.LateCap) ||
                message.EffectiveDropSlotChances.Any(chance => chance > MaxPercentTenths))) return false;
        if (message.Values.Any(value => !IsDungeonEditorValueValid(value)) ||
            message.EffectivePreviousValues.Any(value => !IsDungeonEditorValueValid(value))) return false;
        // A 32-bit mask of runes already seen, used to reject duplicate eligibility entries.
        uint seen = 0;
        foreach (var candidate in message.RuneEligibility)
        {
            if (candidate.Rune == RuneKind.None || !Enum.IsDefined(candidate.Rune) ||
                candidate.Rune > RuneKind.BlinkStep || candidate.RequirementsTotal is < 1 or > 3 ||
                candidate.RequirementsMet > candidate.RequirementsTotal ||
                candidate.SelectionPercentTenths > MaxPercentTenths ||
                candidate.FinalPercentTenths > MaxPercentTenths)
                return false;
            // Rune value n sets bit n − 1, so rune 3 sets bit 2 (value 4), and a second entry for
            // rune 3 then fails.
            var bit = 1U << ((byte)candidate.Rune - 1);
            if ((seen & bit) != 0) return false;
            seen |= bit;
        }
        return true;
    }

    /// <summary>
    /// The sequence must be non-zero, the result up to PartyControlDenied, and the started attempt
    /// byte at most 3.
    /// </summary>
    private static bool IsDungeonEditorResultValid(DungeonEditorResultMessage message)
    {
        return message.Sequence != 0 &&
            message.Result <= DungeonEditorResultCode.PartyControlDenied &&
            (byte)message.StartedAttempt <= 3;
    }

    /// <summary>
    /// Each float must be finite and in range: loss and extrapolation 0–100, jitter 0–2000, decode
    /// p95 0–1000, and the two round-trip fields and snapshot age 0–60000. Inbox depth may be at
    /// most 4096.
    /// </summary>
    private static bool IsNetworkQualityReportValid(NetworkQualityReportMessage message)
    {
        return float.IsFinite(message.LossPercent) && message.LossPercent is >= 0F and <= 100F &&
            float.IsFinite(message.JitterMsec) && message.JitterMsec is >= 0F and <= 2000F &&
            float.IsFinite(message.DecodeP95Msec) && message.DecodeP95Msec is >= 0F and <= 1000F &&
            float.IsFinite(message.ProbeRttMsec) && message.ProbeRttMsec is >= 0F and <= 60000F &&
            float.IsFinite(message.InputAckRttMsec) && message.InputAckRttMsec is >= 0F and <= 60000F &&
            float.IsFinite(message.SnapshotAgeMsec) && message.SnapshotAgeMsec is >= 0F and <= 60000F &&
            message.InboxDepth <= 4096 &&
            float.IsFinite(message.ExtrapolationPercent) && message.ExtrapolationPercent is >= 0F and <= 100F;
    }

    /// <summary>
    /// 12-byte body: a 32-bit sequence followed by a 64-bit client timestamp.
    /// </summary>
    private static byte[] EncodeNetworkProbeCore(PacketKind kind, uint sequence, ulong clientTimestampMsec)
    {
        var body = CreatePacket(kind, 12);
        var span = body.AsSpan(HeaderSize);
        BinaryPrimitives.WriteUInt32LittleEndian(span, sequence);
        BinaryPrimitives.WriteUInt64LittleEndian(span[4..], clientTimestampMsec);
        return body;
    }

    /// <summary>
    /// The kind must match expectedKind and the body must be exactly 12 bytes; any sequence and
    /// timestamp are accepted.
    /// </summary>
    private static bool TryDecodeNetworkProbeCore(
        ReadOnlySpan<byte> packet,
        PacketKind expectedKind,
        out uint sequence,
        out ulong clientTimestampMsec)
    {
        sequence = 0;
        clientTimestampMsec = 0;
        if (!TryOpen(packet, out var kind, out var body) || kind != expectedKind || body.Length != 12)
            return false;
        sequence = BinaryPrimitives.ReadUInt32LittleEndian(body);
        clientTimestampMsec = BinaryPrimitives.ReadUInt64LittleEndian(body[4..]);
        return true;
    }

    /// <summary>
    /// Applies the per-property rules to one editor value. Each property fixes the allowed stages,
    /// whether it targets one creature kind or the whole stage, and the allowed values and step
    /// size.
    /// </summary>
    private static bool IsDungeonEditorValueValid(DungeonEditorValue value)
    {
        // Common rules come first: a spawn group below 16, a creature kind no later than
        // SupportShaman, and a defined property other than None.
        if (value.SpawnGroupId >= 16 ||
            value.CreatureKind > DungeonCreatureKind.SupportShaman ||
            value.Property == DungeonEditorProperty.None ||
            !Enum.IsDefined(value.Property)) return false;
        // Stage-wide settings (CreatureKind None) use small percentages in fixed steps, such as
        // speed 0–40 in steps of 10, so 30 passes and 35 fails. Per-creature settings use
        // 100-based percentages, such as speed 100–180. BehaviorLevel is the only property that
        // allows a non-zero spawn group, and CreatureCount the only one allowed on the Base stage.
        return value.Property switch
        {
            DungeonEditorProperty.CreatureCount => value.SpawnGroupId == 0 &&
                value.CreatureKind != DungeonCreatureKind.None && value.Value >= 0 &&
                value.Value <= ((byte)value.CreatureKind is >= 3 and <= 5 ? 100 : 120) &&
                (IsEditableStage(value.Stage) || value.Stage == DungeonStageSlot.Base),
            DungeonEditorProperty.SpeedPercent =>
                IsEditableStage(value.Stage) && value.SpawnGroupId == 0 &&
                ((value.CreatureKind == DungeonCreatureKind.None && value.Value is >= 0 and <= 40 &&
                    value.Value % 10 == 0) ||
                    (value.CreatureKind != DungeonCreatureKind.None && value.Value >= 100 &&
                        value.Value <= 180)),
            DungeonEditorProperty.MaxHealthPercent =>
                IsEditableStage(value.Stage) && value.SpawnGroupId == 0 &&
                ((value.CreatureKind == DungeonCreatureKind.None && value.Value is >= 0 and <= 60 &&
                    value.Value % 15 == 0) ||
                    (value.CreatureKind != DungeonCreatureKind.None && value.Value >= 100 &&
                        value.Value <= 250)),
            DungeonEditorProperty.DamagePercent =>
                IsEditableStage(value.Stage) && value.SpawnGroupId == 0 &&
                ((value.CreatureKind == DungeonCreatureKind.None && value.Value is >= 0 and <= 45 &&
                    value.Value % 15 == 0) ||
                    (value.CreatureKind != DungeonCreatureKind.None && value.Value >= 100 &&
                        value.Value <= 200)),
            DungeonEditorProperty.BehaviorLevel =>
                IsEditableStage(value.Stage) && value.CreatureKind != DungeonCreatureKind.None &&
                    value.Value is >= 0 and <= 3,
            DungeonEditorProperty.StageModifiers =>
                IsEditableStage(value.Stage) && value.CreatureKind == DungeonCreatureKind.None &&
                    value.SpawnGroupId == 0 && value.Value >= 0 && (value.Value & ~255) == 0,
            DungeonEditorProperty.HazardFrequencyPercent =>
                IsEditableStage(value.Stage) && value.CreatureKind == DungeonCreatureKind.None &&
                    value.SpawnGroupId == 0 && value.Value is >= 0 and <= 45 && value.Value % 15 == 0,
            DungeonEditorProperty.HazardDamagePercent =>
                IsEditableStage(value.Stage) && value.CreatureKind == DungeonCreatureKind.None &&
                    value.SpawnGroupId == 0 && value.Value is >= 0 and <= 45 && value.Value % 15 == 0,
            DungeonEditorProperty.AttackFrequencyPercent =>
                IsEditableStage(value.Stage) && value.CreatureKind == DungeonCreatureKind.None &&
                    value.SpawnGroupId == 0 && value.Value is >= 0 and <= 40 && value.Value % 10 == 0,
            DungeonEditorProperty.ElitePercent =>
                IsEditableStage(value.Stage) && value.CreatureKind == DungeonCreatureKind.None &&
                    value.SpawnGroupId == 0 && value.Value is >= 0 and <= 40 && value.Value % 5 == 0,
            DungeonEditorProperty.SpecialSkillPercent =>
                IsEditableStage(value.Stage) && value.CreatureKind == DungeonCreatureKind.None &&
                    value.SpawnGroupId == 0 && value.Value is >= 0 and <= 100 &&
                    value.Value % 20 == 0,
            DungeonEditorProperty.HealDropReductionPercent =>
                IsEditableStage(value.Stage) && value.CreatureKind == DungeonCreatureKind.None &&
                    value.SpawnGroupId == 0 && value.Value is >= 0 and <= 100 &&
                    value.Value % 20 == 0,
            _ => false
        };
    }

    /// <summary>
    /// The editable stages are StageOne, StageTwo and StageThree.
    /// </summary>
    private static bool IsEditableStage(DungeonStageSlot stage)
    {
        return stage is DungeonStageSlot.StageOne or DungeonStageSlot.StageTwo or DungeonStageSlot.StageThree;
    }

    /// <summary>
    /// Throws for entity snapshot counts outside 0 to MaxEntitySnapshotsPerPacket, the cap the
    /// decoders use.
    /// </summary>
    private static void ValidateEntityCount(int count)
    {
        if (count is < 0 or > ProtocolConstants.MaxEntitySnapshotsPerPacket)
            throw new ArgumentOutOfRangeException(nameof(count));
    }

    /// <summary>
    /// Throws for baseline counts outside 0 to MaxEntityBaselinesPerPacket, the cap
    /// TryDecodeEntityBaseline uses.
    /// </summary>
    private static void ValidateEntityBaselineCount(int count)
    {
        if (count is < 0 or > ProtocolConstants.MaxEntityBaselinesPerPacket)
            throw new ArgumentOutOfRangeException(nameof(count));
    }

    /// <summary>
    /// Requires a positive peer id, a facing up to Up, finite vectors, health and mana within their
    /// maximums, and health 0 for a dead player.
    /// </summary>
    private static bool IsPlayerSnapshotValid(PlayerSnapshot value)
    {
        return value.PeerId > 0 && value.Facing <= Facing4.Up &&
            value.Position.IsFinite && value.Velocity.IsFinite && value.Aim.IsFinite &&
            value.Health <= value.MaxHealth && value.Mana <= value.MaxMana &&
            (value.IsAlive || value.Health == 0);
    }

    /// <summary>
    /// Requires a non-zero id, a kind in Creature..RuneDrop, a finite position and velocity, and a
    /// positive finite radius.
    /// </summary>
    private static bool IsBaselineValid(EntityBaseline value)
    {
        return value.EntityId != 0 && value.Kind is >= EntityKind.Creature and <= EntityKind.RuneDrop &&
            value.Position.IsFinite && value.InitialVelocity.IsFinite &&
            float.IsFinite(value.Radius) && value.Radius > 0;
    }

    /// <summary>Encodes a world rune event batch.</summary>
    public static byte[] EncodeRuneEffects(RuneEffectBatch batch)
    {
        // Every event is validated before anything is written, so an encoded batch passes the
        // decoder's per-event check.
        if (batch.Events.Count > MaxRuneEffectsPerPacket ||
            batch.Events.Any(value => !IsRuneEffectValid(value))) throw new ArgumentOutOfRangeException(nameof(batch));
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Layout: run id, count byte, then 45 bytes per event in the order written below.
        writer.Write(batch.RunId); writer.Write((byte)batch.Events.Count);
        foreach (var value in batch.Events)
        {
            writer.Write(value.EventId); writer.Write(value.ServerTick);
            writer.Write(value.SourceEntityId); writer.Write(value.TargetEntityId);
            writer.Write(value.AbilityId); writer.Write((byte)value.PrimaryRune);
            writer.Write((byte)value.SecondaryRune); writer.Write((byte)value.Kind);
            WriteVector(writer, value.SourcePosition); WriteVector(writer, value.TargetPosition);
            writer.Write(value.Radius); writer.Write(value.DurationTicks);
        }
        return Wrap(PacketKind.RuneEffects, stream.ToArray());
    }

    /// <summary>Decodes and validates a world rune event batch.</summary>
    public static bool TryDecodeRuneEffects(ReadOnlySpan<byte> packet,
        out RuneEffectBatch batch)
    {
        batch = new(0, Array.Empty<RuneEffectEvent>());
        if (!TryOpen(packet, out var kind, out var body) || kind != PacketKind.RuneEffects || body.Length < 5)
            return false;
        // The count is read directly at body offset 4 so the exact length can be checked before a
        // reader is created.
        var count = body[4];
        if (count > MaxRuneEffectsPerPacket || body.Length != 5 + count * RuneEffectBytes) return false;
        using var reader = Reader(body);
        // The count byte is read and discarded to position the reader at the first event.
        var runId = reader.ReadUInt32(); reader.ReadByte();
        var values = new RuneEffectEvent[count];
        for (var index = 0; index < count; index++)
        {
            var value = new RuneEffectEvent(reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadUInt32(),
                reader.ReadUInt32(), reader.ReadUInt16(), (RuneKind)reader.ReadByte(),
                (RuneKind)reader.ReadByte(), (RuneEffectKind)reader.ReadByte(),
                ReadVector(reader), ReadVector(reader), reader.ReadSingle(), reader.ReadUInt32());
            if (!IsRuneEffectValid(value)) return false;
            values[index] = value;
        }
        batch = new(runId, values); return true;
    }

    /// <summary>
    /// A rune effect needs a non-zero id, an ability id in the catalog range, a primary rune
    /// belonging to that ability, an optional distinct secondary rune of the same ability, a kind
    /// in ContagionBurn..Cast, finite positions, and a radius from 0 to 4096.
    /// </summary>
    private static bool IsRuneEffectValid(RuneEffectEvent value) =>
        value.EventId != 0 && value.AbilityId is >= AbilityCatalog.PrimaryId and <= AbilityCatalog.ArcaneBeamId &&
        value.PrimaryRune is >= RuneKind.IceNova and <= RuneKind.BlinkStep &&
        (value.SecondaryRune == RuneKind.None || value.SecondaryRune is >= RuneKind.IceNova and <= RuneKind.BlinkStep) &&
        RuneDefinition.For(value.PrimaryRune).AbilityId == value.AbilityId &&
        (value.SecondaryRune == RuneKind.None || value.SecondaryRune != value.PrimaryRune &&
            RuneDefinition.For(value.SecondaryRune).AbilityId == value.AbilityId) &&
        value.Kind is >= RuneEffectKind.ContagionBurn and <= RuneEffectKind.Cast &&
        value.SourcePosition.IsFinite && value.TargetPosition.IsFinite &&
        float.IsFinite(value.Radius) && value.Radius is >= 0 and <= 4096;

    /// <summary>Encodes a title unlock notice.</summary>
    public static byte[] EncodeDallevexTitleUnlockedNotice(DallevexTitleUnlockedNoticeMessage message)
    {
        // Run id 0 is refused here and in the decoder.
        if (message.RunId == 0) throw new ArgumentOutOfRangeException(nameof(message));
        var body = CreatePacket(PacketKind.DallevexTitleUnlockedNotice, 4);
        BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(HeaderSize), message.RunId);
        return body;
    }

    /// <summary>Decodes and validates a title unlock notice.</summary>
    public static bool TryDecodeDallevexTitleUnlockedNotice(
        ReadOnlySpan<byte> packet,
        out DallevexTitleUnlockedNoticeMessage message)
    {
        message = default;
        // The 4-byte body must hold a non-zero run id.
        return TryOpen(packet, out var kind, out var body) &&
            kind == PacketKind.DallevexTitleUnlockedNotice && body.Length == 4 &&
            (message = new(BinaryPrimitives.ReadUInt32LittleEndian(body))).RunId != 0;
    }
}
