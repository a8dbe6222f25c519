/*
 * Reasons a request can be rejected; numbering starts at 1, and no member has the value 0.
 */
namespace TorlaRia.Shared.Protocol;

public enum RejectReason : byte
{
    ServerFull = 1,
    ProtocolMismatch = 2,
    InvalidPacket = 3,
    ContentMismatch = 4,
    RunInProgress = 5,
    AuthenticationFailed = 6,
    LoginRequired = 7,
    InvalidPartyCode = 8,
}
