/*
 * Tests LeaderboardService, which sends signed remote submissions, and LocalLeaderboardService,
 * which sends local submissions with a token. A loopback HttpListener on a free port stands in for
 * the server, and both services keep a JSON outbox in a temporary folder. Submit queues an entry
 * in the outbox, and the flush calls try to send the entries that are due. The tests check the
 * request's headers and body, and what the outbox holds after success, failure or the lack of an
 * endpoint.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TorlaRia.Server;
using TorlaRia.Server.Core;

namespace TorlaRia.Tests.Persistence;

public sealed class LeaderboardTests : IDisposable
{
    /// <summary>
    /// The service and the check in the first test use the same secret, so the signature the
    /// service sends can be recomputed here.
    /// </summary>
    private const string Secret = "test-leaderboard-secret";
    private readonly string _root = Directory.CreateTempSubdirectory("torlaria-leaderboard-").FullName;
    /// <summary>
    /// ExternalPlayerId "user:p-1" is the key of this player's entry in the outbox.
    /// </summary>
    private static readonly GolgufusIdentity Player = new("user:p-1", "Aylin", null);
    private static readonly Dictionary<string, ulong> Scores = new() { ["total_kills"] = 12, ["total_deaths"] = 3 };

    public void Dispose() => Directory.Delete(_root, true);

    private string Outbox => Path.Combine(_root, "outbox.json");

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static HttpListener Listen(out string endpoint)
    {
        var port = FreePort();
        endpoint = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(endpoint);
        listener.Start();
        return listener;
    }

    /// <summary>
    /// The wait fails with a timeout after 10 s. A 204 is sent and the response closed so that the
    /// service sees its send succeed.
    /// </summary>
    private static async Task<(HttpListenerRequest Request, string Body)> ReceiveAsync(HttpListener listener)
    {
        var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(10));
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var body = await reader.ReadToEndAsync();
        context.Response.StatusCode = 204;
        context.Response.Close();
        return (context.Request, body);
    }

    /// <summary>
    /// The outbox is one JSON object keyed by player id.
    /// </summary>
    private Dictionary<string, T> ReadOutbox<T>()
        => JsonSerializer.Deserialize<Dictionary<string, T>>(File.ReadAllText(Outbox))!;

    // Keeps flushing until the outbox on disk satisfies the condition.
    private void FlushUntil(Action flush, Func<bool> done)
    {
        // Each pass flushes again and waits 20 ms. File.Exists is checked first, so done() never
        // reads a missing outbox, and the test fails after 10 s.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!(File.Exists(Outbox) && done()))
        {
            Assert.True(DateTime.UtcNow < deadline, "outbox never reached the expected state");
            flush();
            Thread.Sleep(20);
        }
    }

    [Fact]
    public async Task RemoteSubmissionArrivesSignedForTheSharedSecret()
    {
        using var listener = Listen(out var endpoint);
        var service = new LeaderboardService(endpoint + "scores", Secret, Outbox);
        service.Submit(Player, Scores);
        service.FlushDue();
        var (request, body) = await ReceiveAsync(listener);
        service.Dispose();

        var timestamp = request.Headers[LeaderboardSignature.TimestampHeader]!;
        // The signature is recomputed from the timestamp header and the raw body, with the same
        // secret.
        Assert.Equal(LeaderboardSignature.Compute(Encoding.UTF8.GetBytes(Secret), timestamp, body),
            request.Headers[LeaderboardSignature.SignatureHeader]);
        using var payload = JsonDocument.Parse(body);
        Assert.Equal(12ul, payload.RootElement.GetProperty("scores").GetProperty("total_kills").GetUInt64());
        Assert.Equal("Aylin", payload.RootElement.GetProperty("displayName").GetString());
    }

    [Fact]
    public void UnreachableEndpointKeepsTheEntryForTheNextFlush()
    {
        // Nothing listens on this new port, so every send fails.
        var service = new LeaderboardService($"http://127.0.0.1:{FreePort()}/scores", Secret, Outbox);
        service.Submit(Player, Scores);
        // Attempt reaching 1 marks one failed send that was recorded in the outbox.
        FlushUntil(service.FlushDue, () => ReadOutbox<LeaderboardPendingEntry>().GetValueOrDefault(Player.ExternalPlayerId)?.Attempt == 1);
        service.Dispose();

        var entry = ReadOutbox<LeaderboardPendingEntry>()[Player.ExternalPlayerId];
        Assert.Equal(Scores, entry.Scores);
        // The failed entry keeps its scores unchanged and is given a next attempt in the future.
        Assert.True(entry.NextAttemptUnixSeconds > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    [Fact]
    public void EmptyEndpointQueuesDurablyAndNeverSends()
    {
        // An empty endpoint means no server to send to.
        var service = new LeaderboardService(string.Empty, Secret, Outbox);
        // SubmitDurably reports true and writes the entry at once. BuildReset produces 12 scores.
        Assert.True(service.SubmitDurably(Player, PlayerLeaderboardScores.BuildReset()));
        Assert.Equal(12, ReadOutbox<LeaderboardPendingEntry>()[Player.ExternalPlayerId].Scores.Count);
        service.FlushPlayer(Player);
        service.Dispose();
        // With no endpoint, FlushPlayer leaves Attempt at 0, so no send was tried.
        Assert.Equal(0, ReadOutbox<LeaderboardPendingEntry>()[Player.ExternalPlayerId].Attempt);
    }

    [Fact]
    public async Task AcceptedLocalSubmissionEmptiesTheOutbox()
    {
        using var listener = Listen(out var endpoint);
        // The endpoint has no trailing slash, and the request arrives at /leaderboard.
        var service = new LocalLeaderboardService(endpoint.TrimEnd('/'), Outbox);
        // The token goes in the X-DallevexX-Local-Leaderboard header and the account id in the
        // body.
        var credential = new LocalLeaderboardCredential("acc-1", "install-1", "token-1");
        service.Submit(credential, Scores);
        service.FlushDue();
        var (request, body) = await ReceiveAsync(listener);
        Assert.Equal("/leaderboard", request.Url!.AbsolutePath);
        Assert.Equal("token-1", request.Headers["X-DallevexX-Local-Leaderboard"]);
        Assert.Contains("\"accountId\":\"acc-1\"", body);

        // Polls until the accepted entry has gone from the file, flushing on each pass.
        FlushUntil(service.FlushDue, () => ReadOutbox<LocalLeaderboardPendingEntry>().Count == 0);
        service.Dispose();
        Assert.Empty(ReadOutbox<LocalLeaderboardPendingEntry>());
    }
}
