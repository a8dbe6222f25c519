/*
 * Tests TalnodorAccountService against a small fake account portal served by an HttpListener on a
 * free loopback port. Each test gets its own temporary folder, which holds the account file and is
 * removed in Dispose. WithPortal starts the client call first and then answers that call's
 * requests until it finishes, so one portal lives only as long as one call. The tests cover guest
 * creation, pairing with a code, buying a game ticket, signing out and the error tags for a
 * refused code and an unreachable portal.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using EvreLor.Networking;
using TorlaRia.Server.Core;
using TorlaRia.Tests.Persistence;

namespace TorlaRia.Tests.Account;

public sealed class AccountServiceTests : IDisposable
{
    /// <summary>
    /// The fake exchange accepts any body that contains this code, so added spaces around it still
    /// match.
    /// </summary>
    private const string Code = "K7M2P9QX";
    /// <summary>
    /// The exchange returns this token, and the ticket route accepts only "Bearer " followed by it.
    /// </summary>
    private const string DeviceToken = "header.eyJzdWIiOiJhY2MtMSJ9.signature";
    /// <summary>
    /// The ticket comes from SignInAndStatsTests, so its subject is "acc-42" from that helper and
    /// not the portal's "acc-1".
    /// </summary>
    private static readonly string GameTicket = SignInAndStatsTests.Ticket(SignInAndStatsTests.Secret, SignInAndStatsTests.InOneHour);
    /// <summary>
    /// xUnit builds a new instance for each test, so each test writes to a fresh folder.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("torlaria-account-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string AccountPath => Path.Combine(_root, "golgufus.json");

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is read back and released for a listener
    /// or, in the unreachable case, left unused.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // The portal as the client expects it: one known code, one known device token.
    private static async Task<T> WithPortal<T>(Func<string, Task<T>> call)
    {
        // The trailing slash is needed because HttpListener prefixes must end in one.
        var url = $"http://127.0.0.1:{FreePort()}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // The call starts before any request is served, so its requests wait in the listener until
        // the loop below takes them.
        var task = call(url);
        // WhenAny yields the context task when a request arrives first, which the pattern matches.
        // Once the client call finishes first, the pattern fails and the loop ends.
        while (await Task.WhenAny(task, listener.GetContextAsync()) is Task<HttpListenerContext> next)
        {
            var context = await next;
            using var response = context.Response;
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            // An exchange without the code falls to the last arm, so it gets a 404 invalid_code
            // rather than a 401.
            var (status, reply) = context.Request.Url!.AbsolutePath switch
            {
                "/api/device/exchange" when body.Contains(Code) =>
                    (200, $"{{\"accountId\":\"acc-1\",\"displayName\":\"Ayla\",\"token\":\"{DeviceToken}\"}}"),
                "/api/game-ticket" when context.Request.Headers["Authorization"] == "Bearer " + DeviceToken =>
                    (200, $"{{\"ticket\":\"{GameTicket}\"}}"),
                "/api/game-ticket" => (401, "{\"error\":\"invalid_token\"}"),
                _ => (404, "{\"error\":\"invalid_code\"}")
            };
            response.StatusCode = status;
            response.OutputStream.Write(Encoding.UTF8.GetBytes(reply));
        }
        return await task;
    }

    [Fact]
    public async Task PairedAccountIsStoredAndBuysAGameTicketUntilSignOut()
    {
        // With no account file, Load gives a guest. A second Load returns an equal value, which
        // shows the first one stored it.
        var guest = TalnodorAccountService.Load(AccountPath);
        Assert.False(guest.IsSignedIn);
        Assert.Equal(guest, TalnodorAccountService.Load(AccountPath));

        var result = await WithPortal(url => TalnodorAccountService.ExchangeAsync(" " + Code + " ", guest, url, AccountPath));
        Assert.True(result.Succeeded);
        var stored = TalnodorAccountService.Load(AccountPath);
        Assert.True(stored.IsSignedIn);
        // Pairing takes the portal's display name but keeps the guest's GuestId.
        Assert.Equal(("Ayla", guest.GuestId), (stored.DisplayName, stored.GuestId));
        Assert.Equal(DeviceToken, TalnodorAccountService.LocalAccountLabel(stored));
        var ticket = await WithPortal(url => TalnodorAccountService.GetGameTicketAsync(stored, url));
        Assert.True(new TalnodorJwtValidator(SignInAndStatsTests.Secret).TryValidate(ticket!, out var subject, out _, out _));
        Assert.Equal("acc-42", subject);

        // SignOut returns a value equal to the first guest and stores it. With that value, the
        // ticket call gives null even while a portal is running.
        var signedOut = TalnodorAccountService.SignOut(stored, AccountPath);
        Assert.Equal(guest, signedOut);
        Assert.False(TalnodorAccountService.Load(AccountPath).IsSignedIn);
        Assert.Null(await WithPortal(url => TalnodorAccountService.GetGameTicketAsync(signedOut, url)));
    }

    [Fact]
    public async Task RefusedCodeAndUnreachablePortalGiveTheirOwnTurkishErrors()
    {
        var guest = TalnodorAccountService.Load(AccountPath);
        var refused = await WithPortal(url => TalnodorAccountService.ExchangeAsync("WRONG123", guest, url, AccountPath));
        // A new port with nothing bound to it makes the connection fail, which is the unreachable
        // case.
        var unreachable = await TalnodorAccountService.ExchangeAsync(Code, guest, $"http://127.0.0.1:{FreePort()}", AccountPath);

        Assert.False(refused.Succeeded || unreachable.Succeeded);
        // Each ErrorTag maps to its own Turkish message, checked only by its opening words.
        Assert.StartsWith("Kod geçersiz", TalnodorAccountService.FriendlyError(refused.ErrorTag));
        Assert.StartsWith("Hesap sunucusuna ulaşılamadı", TalnodorAccountService.FriendlyError(unreachable.ErrorTag));
        // Neither failed exchange changes the stored account.
        Assert.Equal(guest, TalnodorAccountService.Load(AccountPath));
    }

    [Fact]
    public void UnreadableAccountFileStartsAFreshGuest()
    {
        // "not-hex" is not the 32 lowercase hex digits expected below, so Load replaces it with a
        // new id and writes that id back.
        File.WriteAllText(AccountPath, "{\"GuestId\":\"not-hex\"}");
        var guest = TalnodorAccountService.Load(AccountPath);
        Assert.Matches("^[0-9a-f]{32}$", guest.GuestId);
        Assert.Equal(guest.GuestId, JsonDocument.Parse(File.ReadAllText(AccountPath)).RootElement.GetProperty("GuestId").GetString());
    }
}
