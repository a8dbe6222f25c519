// Stand-in for both leaderboards: checks what the dedicated server signs or forwards, keeps the latest scores per player,
// and lists them as plain text at GET /leaderboard/dallevex (the page the main menu opens).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaRia.Server.Core;

static class Leaderboards
{
    private const string LocalTokenHeader = "X-DallevexX-Local-Leaderboard";

    public static bool TryHandle(HttpListenerContext context, StubOptions options)
    {
        var request = context.Request;
        if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/leaderboard/dallevex")
        {
            var page = new StringBuilder("Dallevex liderlik tablosu\n\n");
            foreach (var (player, entry) in Load(options))
            {
                page.AppendLine(((string?)entry!["displayName"] ?? player) + "\t"
                    + string.Join("  ", entry["scores"]!.AsObject().Select(score => $"{score.Key}={score.Value}")));
            }
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(page.ToString()));
            return true;
        }
        if (request.HttpMethod != "POST")
        {
            return false;
        }
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            body = reader.ReadToEnd();
        }
        if (request.Headers[LeaderboardSignature.SignatureHeader] is { } signature)
        {
            var timestamp = request.Headers[LeaderboardSignature.TimestampHeader] ?? string.Empty;
            var expected = LeaderboardSignature.Compute(Encoding.UTF8.GetBytes(options.LeaderboardSecret), timestamp, body);
            if (options.LeaderboardSecret.Length == 0
                || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature)))
            {
                Console.WriteLine("REMOTE_SUBMISSION_REFUSED reason=signature");
                context.Response.StatusCode = 401;
                return true;
            }
            var payload = JsonNode.Parse(body)!;
            Record(options, "remote:" + (string)payload["userId"]!, (string?)payload["displayName"], payload["scores"]!);
            context.Response.StatusCode = 204;
            return true;
        }
        if (request.Url!.AbsolutePath.EndsWith("/leaderboard", StringComparison.Ordinal)
            && request.Headers[LocalTokenHeader] is { } token)
        {
            var payload = JsonNode.Parse(body)!;
            var accountId = (string)payload["accountId"]!;
            if (!LocalLeaderboardIdentity.TryReadAccountId(token, out var subject) || subject != accountId)
            {
                Console.WriteLine("LOCAL_SUBMISSION_REFUSED reason=token");
                context.Response.StatusCode = 401;
                return true;
            }
            Record(options, "local:" + accountId + ":" + (string)payload["sourceId"]!, null, payload["scores"]!);
            context.Response.StatusCode = 204;
            return true;
        }
        return false;
    }

    private static void Record(StubOptions options, string player, string? displayName, JsonNode scores)
    {
        var all = Load(options);
        var entry = all[player]?.AsObject() ?? new JsonObject { ["scores"] = new JsonObject() };
        foreach (var (name, value) in scores.AsObject())
        {
            entry["scores"]![name] = value?.DeepClone();
        }
        if (displayName is not null)
        {
            entry["displayName"] = displayName;
        }
        entry["updatedAt"] = DateTimeOffset.UtcNow.ToString("O");
        all[player] = entry;
        var temp = options.ScoresPath + ".tmp";
        File.WriteAllText(temp, all.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, options.ScoresPath, true);
        Console.WriteLine($"SCORES_RECORDED player={player} count={scores.AsObject().Count}");
    }

    private static JsonObject Load(StubOptions options)
        => File.Exists(options.ScoresPath)
            ? JsonNode.Parse(File.ReadAllText(options.ScoresPath))!.AsObject()
            : new JsonObject();
}
