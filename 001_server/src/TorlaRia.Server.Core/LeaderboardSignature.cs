/*
 * Signs a request with HMAC-SHA256 over the timestamp, a newline and the raw body, producing
 * lowercase hex. It also names the headers that carry the timestamp and the signature.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TorlaRia.Server.Core;

public static class LeaderboardSignature
{
    public const string TimestampHeader = "X-Aldeto-Timestamp";
    public const string SignatureHeader = "X-Aldeto-Sig";

    public static string BuildCanonicalString(string timestamp, string rawBody) => timestamp + "\n" + rawBody;

    public static string Compute(byte[] secret, string timestamp, string rawBody)
    {
        var message = Encoding.UTF8.GetBytes(BuildCanonicalString(timestamp, rawBody));
        return Convert.ToHexString(HMACSHA256.HashData(secret, message)).ToLowerInvariant();
    }
}
