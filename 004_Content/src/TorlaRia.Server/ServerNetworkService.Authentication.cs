/*
 * Turns a peer's hello into an identity for the configured auth mode, or returns false with the
 * reason the peer is rejected.
 */
using Godot;
using TorlaRia.Server.Core;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server;

public partial class ServerNetworkService : Node
{
    // Disabled: guests only. Dev: the name the client supplies. Local (loopback only, checked in TryAdmit):
    // the local account's token names it by its `sub`, otherwise a guest. Jwt: a signed Talnodor ticket.
    private bool TryAuthenticate(long peerId, ControlMessage hello, out GolgufusIdentity identity, out RejectReason failure)
    {
        // identity is only meaningful when true is returned. failure stays AuthenticationFailed
        // unless a Jwt hello has no token.
        identity = null!;
        failure = RejectReason.AuthenticationFailed;
        // A peer refused here returns without registering another failure.
        if (!CanAttemptAuthentication(peerId))
            return false;
        string reason;
        switch (_settings.AuthMode)
        {
            case ServerAuthMode.Dev:
                var name = SanitizeDisplayName(hello.DisplayName);
                identity = new GolgufusIdentity("dev:" + name, name, null);
                return true;
            // The hello's guest identity becomes the credential's SourceId, stored alongside the
            // raw token.
            case ServerAuthMode.Local when LocalLeaderboardIdentity.TryReadAccountId(hello.AuthenticationToken, out var accountId):
                identity = new GolgufusIdentity("local:" + accountId, hello.DisplayName,
                    new LocalLeaderboardCredential(accountId, hello.GuestIdentity, hello.AuthenticationToken));
                return true;
            // This case must precede the plain Jwt case, so a missing token gives LoginRequired
            // and is not registered as an authentication failure.
            case ServerAuthMode.Jwt when string.IsNullOrEmpty(hello.AuthenticationToken):
                failure = RejectReason.LoginRequired;
                return false;
            case ServerAuthMode.Jwt:
                // The null-forgiving operator relies on the validator existing whenever the mode
                // is Jwt. A blank name in the token falls back to the client's name.
                if (_jwtValidator!.TryValidate(hello.AuthenticationToken, out var subject, out var displayName, out reason))
                {
                    identity = new GolgufusIdentity("user:" + subject,
                        string.IsNullOrWhiteSpace(displayName) ? hello.DisplayName : displayName, null);
                    return true;
                }
                break;
            // Reached by Disabled and also by Local when no account id can be read from the token.
            default:
                if (TryNormalizeGuestIdentity(hello.GuestIdentity, out var guest))
                {
                    identity = guest!;
                    return true;
                }
                reason = "guest_identity";
                break;
        }
        // A failed Jwt validation, with the validator's reason, and a bad guest identity, as
        // guest_identity, are both counted here.
        RegisterAuthenticationFailure(peerId, reason);
        return false;
    }
}
