/*
 * Checks a JWT game ticket: reads the account id, verifies the HMAC-SHA256 signature over header
 * and payload with the construction-time secret, then requires a numeric exp later than the
 * current UTC time and copies an optional string name claim. A failure leaves subject and display
 * name empty and returns a short reason code.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorlaRia.Server.Core;

// Validates the portal's game tickets locally: HS256 with the dedicated server's shared secret.
public sealed class TalnodorJwtValidator
{
    private readonly byte[] _secret;

    public TalnodorJwtValidator(string secret)
    {
        // An empty secret string makes every validation fail with secret_missing.
        _secret = Encoding.UTF8.GetBytes(secret);
    }

    public bool TryValidate(string token, out string subject, out string displayName, out string failure)
    {
        subject = string.Empty;
        displayName = string.Empty;
        if (_secret.Length == 0)
        {
            failure = "secret_missing";
            return false;
        }
        if (!LocalLeaderboardIdentity.TryReadAccountId(token, out var accountId))
        {
            failure = "malformed";
            return false;
        }
        var parts = token.Split('.');
        // The signed input is the first two segments as written, joined by a dot, encoded as
        // ASCII.
        var expected = HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        if (!LocalLeaderboardIdentity.TryDecodeBase64Url(parts[2], out var signature)
            || !CryptographicOperations.FixedTimeEquals(expected, signature))
        {
            failure = "bad_signature";
            return false;
        }
        LocalLeaderboardIdentity.TryDecodeBase64Url(parts[1], out var payload);
        using var document = JsonDocument.Parse(payload);
        var root = document.RootElement;
        if (!root.TryGetProperty("exp", out var exp) || exp.ValueKind != JsonValueKind.Number
            || !exp.TryGetInt64(out var expiresAt) || expiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            failure = "expired";
            return false;
        }
        if (root.TryGetProperty("name", out var name) && name.ValueKind == JsonValueKind.String)
        {
            displayName = name.GetString() ?? string.Empty;
        }
        subject = accountId;
        failure = string.Empty;
        return true;
    }
}
