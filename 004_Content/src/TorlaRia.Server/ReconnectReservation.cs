using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server;

// What a dropped player leaves behind for ReconnectGraceMsec, keyed by the hash of its session token.
public sealed record ReconnectReservation(
    string DisplayName,
    PlayerInventorySnapshot Inventory,
    ulong ExpiresAtMsec,
    long PlayerId,
    ulong PlayerSessionId,
    GolgufusIdentity Identity,
    bool IsPartyReady,
    ulong JoinOrdinal,
    string RoomCode);
