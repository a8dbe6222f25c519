// Stand-in for the Talnodor account portal (the sign-in service behind the game's "GİRİŞ YAP" page),
// which cannot be had here. It plays three parts of it:
//   GET  /account/device-code?name=<display name>  the browser page: signs in the account of that name (without a
//                                                   name, a new account "Oyuncu" for each code, as the game opens it)
//                                                   and shows a one-time 8-character pairing code (valid 10 minutes);
//   POST /api/device/exchange {"code"}              the game trades that code for the account: id, display name
//                                                   and a long-lived device token (a JWT whose subject is the id);
//   POST /api/game-ticket  (Authorization: Bearer <device token>)
//                                                   a 5-minute game ticket for the official server: an HS256 JWT
//                                                   (sub, name, iat, exp) signed with --jwt-secret, the secret the
//                                                   dedicated server runs with in --auth=jwt mode.
// Only codes and device tokens this stand-in issued are accepted; device tokens are signed with a key derived
// from --jwt-secret, so they are never valid game tickets themselves.
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class AccountPortal
{
    private const string CodeAlphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private static readonly Dictionary<string, (string AccountId, string DisplayName, DateTimeOffset ExpiresAt)> Codes =
        new(StringComparer.OrdinalIgnoreCase);

    public static bool TryHandle(HttpListenerContext context, StubOptions options)
    {
        var path = context.Request.Url!.AbsolutePath;
        if (path is not ("/account/device-code" or "/api/device/exchange" or "/api/game-ticket"))
        {
            return false;
        }
        if (options.JwtSecret.Length == 0)
        {
            Reply(context, 503, new JsonObject { ["error"] = "jwt_secret_missing" });
            return true;
        }
        var now = DateTimeOffset.UtcNow;
        if (path == "/account/device-code")
        {
            var given = context.Request.QueryString["name"] is { Length: > 0 and <= 24 } named ? named : null;
            var name = given ?? "Oyuncu";
            var accountId = "acc-" + (given is null
                ? Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8))
                : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(given)))[..16]);
            var code = new string(RandomNumberGenerator.GetItems<char>(CodeAlphabet, 8));
            Codes[code] = (accountId, name, now.AddMinutes(10));
            Console.WriteLine($"PORTAL_CODE_ISSUED account={accountId}");
            Reply(context, 200, new JsonObject
            {
                ["code"] = code, ["accountId"] = accountId, ["displayName"] = name, ["expiresInSeconds"] = 600
            });
            return true;
        }
        if (context.Request.HttpMethod != "POST")
        {
            Reply(context, 405, new JsonObject { ["error"] = "method" });
            return true;
        }
        if (path == "/api/device/exchange")
        {
            string? code;
            try
            {
                code = (string?)JsonNode.Parse(context.Request.InputStream)?["code"];
            }
            catch (Exception exception) when (exception is JsonException or InvalidOperationException)
            {
                code = null;
            }
            if (code is null || !Codes.Remove(code.Trim(), out var pairing) || pairing.ExpiresAt < now)
            {
                Console.WriteLine("PORTAL_EXCHANGE_REFUSED reason=code");
                Reply(context, 404, new JsonObject { ["error"] = "invalid_code" });
                return true;
            }
            var token = Sign(DeviceKey(options), new JsonObject
            {
                ["sub"] = pairing.AccountId, ["name"] = pairing.DisplayName, ["typ"] = "device", ["iat"] = now.ToUnixTimeSeconds()
            });
            Console.WriteLine($"PORTAL_PAIRED account={pairing.AccountId}");
            Reply(context, 200, new JsonObject
            {
                ["accountId"] = pairing.AccountId, ["displayName"] = pairing.DisplayName, ["token"] = token
            });
            return true;
        }
        var authorization = context.Request.Headers["Authorization"] ?? string.Empty;
        if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal)
            || !TryVerify(DeviceKey(options), authorization["Bearer ".Length..], out var device)
            || (string?)device["typ"] != "device")
        {
            Console.WriteLine("PORTAL_TICKET_REFUSED reason=token");
            Reply(context, 401, new JsonObject { ["error"] = "invalid_token" });
            return true;
        }
        var ticket = Sign(Encoding.UTF8.GetBytes(options.JwtSecret), new JsonObject
        {
            ["sub"] = (string?)device["sub"], ["name"] = (string?)device["name"],
            ["iat"] = now.ToUnixTimeSeconds(), ["exp"] = now.AddMinutes(5).ToUnixTimeSeconds()
        });
        Console.WriteLine($"PORTAL_TICKET_ISSUED account={(string?)device["sub"]}");
        Reply(context, 200, new JsonObject { ["ticket"] = ticket });
        return true;
    }

    private static byte[] DeviceKey(StubOptions options)
        => HMACSHA256.HashData(Encoding.UTF8.GetBytes(options.JwtSecret), "talnodor-device-token"u8);

    private static string Sign(byte[] key, JsonObject claims)
    {
        var unsigned = Base64Url.EncodeToString("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"u8)
            + "." + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(claims.ToJsonString()));
        return unsigned + "." + Base64Url.EncodeToString(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(unsigned)));
    }

    private static bool TryVerify(byte[] key, string token, out JsonNode claims)
    {
        claims = new JsonObject();
        var parts = token.Split('.');
        if (parts.Length != 3)
        {
            return false;
        }
        try
        {
            var expected = HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(expected, Base64Url.DecodeFromChars(parts[2])))
            {
                return false;
            }
            claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1])) ?? claims;
            return true;
        }
        catch (Exception exception) when (exception is FormatException or JsonException)
        {
            return false;
        }
    }

    private static void Reply(HttpListenerContext context, int status, JsonObject body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.OutputStream.Write(bytes);
    }
}
