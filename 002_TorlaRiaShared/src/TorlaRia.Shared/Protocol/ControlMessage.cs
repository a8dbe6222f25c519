/*
 * Gives one record type to every session control packet, with Kind saying which fields matter.
 * Each factory starts from Of, which sets the kind and replaces the string fields' null default
 * with empty strings. A with-expression then fills in only the fields that packet carries, leaving
 * numbers at zero and RejectReason at its default.
 */
namespace TorlaRia.Shared.Protocol;

/// <summary>Session control packets (hello, welcome, reject, ping…); unused fields stay empty.</summary>
public record struct ControlMessage
{
    public PacketKind Kind { get; init; }
    public string DisplayName { get; init; }
    public string GeometryHash { get; init; }
    public string SessionToken { get; init; }
    public string AuthenticationToken { get; init; }
    public string GuestIdentity { get; init; }
    public string RoomCode { get; init; }
    public long PeerId { get; init; }
    public uint ServerTick { get; init; }
    public ushort TickRate { get; init; }
    public ushort SnapshotRate { get; init; }
    public byte MaxPlayers { get; init; }
    public uint RunId { get; init; }
    public RejectReason RejectReason { get; init; }
    public uint Nonce { get; init; }

    /// <summary>
    /// Without this, a default-constructed record would carry null strings; PeerId, the ticks, the
    /// rates and Nonce are left at zero.
    /// </summary>
    private static ControlMessage Of(PacketKind kind) => new()
    {
        Kind = kind,
        DisplayName = "",
        GeometryHash = "",
        SessionToken = "",
        AuthenticationToken = "",
        GuestIdentity = "",
        RoomCode = "",
    };

    /// <summary>
    /// Client hello carrying identity and room fields only; the tick, rate and peer fields stay
    /// zero. Null arguments are stored as given and are not replaced by empty strings.
    /// </summary>
    public static ControlMessage Hello(string displayName, string geometryHash, string sessionToken,
        string authenticationToken, string guestIdentity, string roomCode) => Of(PacketKind.Hello) with
    {
        DisplayName = displayName,
        GeometryHash = geometryHash,
        SessionToken = sessionToken,
        AuthenticationToken = authenticationToken,
        GuestIdentity = guestIdentity,
        RoomCode = roomCode,
    };

    /// <summary>
    /// Welcome packet carrying peer id, tick and snapshot rates, player limit, run id, geometry
    /// hash and session token. The identity strings that only Hello uses stay empty.
    /// </summary>
    public static ControlMessage Welcome(long peerId, uint serverTick, ushort tickRate, ushort snapshotRate,
        byte maxPlayers, uint runId, string geometryHash, string sessionToken) => Of(PacketKind.Welcome) with
    {
        PeerId = peerId,
        ServerTick = serverTick,
        TickRate = tickRate,
        SnapshotRate = snapshotRate,
        MaxPlayers = maxPlayers,
        RunId = runId,
        GeometryHash = geometryHash,
        SessionToken = sessionToken,
    };

    public static ControlMessage Reject(RejectReason reason) => Of(PacketKind.Reject) with { RejectReason = reason };
    public static ControlMessage PlayerJoined(long peerId) => Of(PacketKind.PlayerJoined) with { PeerId = peerId };
    public static ControlMessage PlayerLeft(long peerId) => Of(PacketKind.PlayerLeft) with { PeerId = peerId };
    /// <summary>
    /// Ping and Pong use the same Nonce field, so a reply can be paired with its request by
    /// comparing nonces.
    /// </summary>
    public static ControlMessage Ping(uint nonce) => Of(PacketKind.Ping) with { Nonce = nonce };
    public static ControlMessage Pong(uint nonce) => Of(PacketKind.Pong) with { Nonce = nonce };
    public static ControlMessage Disconnect() => Of(PacketKind.Disconnect);
    public static ControlMessage InitialSyncComplete() => Of(PacketKind.InitialSyncComplete);
    public static ControlMessage ClientReady() => Of(PacketKind.ClientReady);
}
