using System.Buffers.Binary;
using TorlaRia.Shared;

namespace EvreLor.Networking;

/// <summary>
/// Product-level connection lifecycle.  A TCP connection is only <see cref="Ready"/> after
/// the byte-compatible hello/sync contract; the character is not considered safe to move
/// until the initial room snapshot has been received.
/// </summary>
public enum ClientConnectionPhase
{
    /// <summary>
    /// Values follow declaration order, so a default field reads as Offline.
    /// </summary>
    Offline,
    Connecting,
    Synchronizing,
    Ready,
    Reconnecting,
    Failed,
}
