/*
 * Reads the "sub" claim from the middle segment of a three-part dot-separated token by decoding it
 * as base64url and parsing it as JSON. The first and third segments are not examined. Every
 * rejection returns false with an empty id.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace TorlaRia.Server.Core;

public static class LocalLeaderboardIdentity
{
    public static bool TryReadAccountId(string token, out string accountId)
    {
        accountId = string.Empty;
        // Overlong tokens are rejected before any splitting or decoding work.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 1536)
        {
            return false;
        }
        var parts = token.Split('.');
        if (parts.Length != 3 || !TryDecodeBase64Url(parts[1], out var payload))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind != JsonValueKind.Object || !document.RootElement.TryGetProperty("sub", out var value) || value.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            var subject = value.GetString() ?? string.Empty;
            // The subject must be 1 to 64 characters with no control characters.
            if (subject.Length is < 1 or > 64 || subject.Any(char.IsControl))
            {
                return false;
            }
            accountId = subject;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static bool TryDecodeBase64Url(string value, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // Only letters, digits, '-' and '_' are accepted, so padded input containing '=' is
        // rejected.
        if (value.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_'))
        {
            return false;
        }
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Padding restores a multiple of four: a 6-character segment gets "==". A remainder of 1
        // can never be valid, so "!" makes FromBase64String throw and the method returns false.
        base64 += (base64.Length % 4) switch { 0 => "", 2 => "==", 3 => "=", _ => "!" };
        try { bytes = Convert.FromBase64String(base64); return true; }
        catch (FormatException) { return false; }
    }
}
