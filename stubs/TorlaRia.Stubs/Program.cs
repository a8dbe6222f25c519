// TorlaRia.Stubs: a local stand-in for the HTTP services the game talks to, for runs and tests on this machine.
// It listens on loopback only and stands in for:
//   * the remote (Aldeto) leaderboard: signed score submissions from the dedicated server, and the scores page
//     GET /leaderboard/dallevex (Leaderboards.cs);
//   * the local leaderboard: POST <endpoint>/leaderboard with the X-DallevexX-Local-Leaderboard token (Leaderboards.cs);
//   * the Talnodor account portal: device pairing and game tickets signed with --jwt-secret (AccountPortal.cs).
// Start:  dotnet run --project stubs/TorlaRia.Stubs -- --port=8787 --leaderboard-secret=<secret> [--jwt-secret=<secret>] [--scores=<file>]
// Print:  dotnet run --project stubs/TorlaRia.Stubs -- print [--scores=<file>]
using System.Net;

var print = args.Length > 0 && args[0] == "print";
var settings = new Dictionary<string, string>(StringComparer.Ordinal);
foreach (var argument in print ? args[1..] : args)
{
    var separator = argument.IndexOf('=');
    if (!argument.StartsWith("--", StringComparison.Ordinal) || separator < 0)
    {
        Console.Error.WriteLine("usage: [print] --port=<n> --leaderboard-secret=<s> --jwt-secret=<s> --scores=<file>");
        return 2;
    }
    settings[argument[2..separator]] = argument[(separator + 1)..];
}
var options = new StubOptions(
    int.Parse(settings.GetValueOrDefault("port", "8787")),
    settings.GetValueOrDefault("leaderboard-secret", string.Empty),
    settings.GetValueOrDefault("jwt-secret", string.Empty),
    Path.GetFullPath(settings.GetValueOrDefault("scores", "leaderboard-scores.json")));

if (print)
{
    Console.WriteLine(File.Exists(options.ScoresPath) ? File.ReadAllText(options.ScoresPath) : "{}");
    return 0;
}

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{options.Port}/");
listener.Prefixes.Add($"http://localhost:{options.Port}/");
listener.Start();
Console.CancelKeyPress += (_, cancel) =>
{
    cancel.Cancel = true;
    listener.Stop();
};
Console.WriteLine($"STUBS_LISTENING port={options.Port} scores={options.ScoresPath}");
while (listener.IsListening)
{
    HttpListenerContext context;
    try
    {
        context = listener.GetContext();
    }
    catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
    {
        break;
    }
    using (context.Response)
    {
        try
        {
            // Router: each stand-in answers the requests it recognises.
            if (!AccountPortal.TryHandle(context, options) && !Leaderboards.TryHandle(context, options))
            {
                context.Response.StatusCode = 404;
            }
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine($"STUB_REQUEST_FAILED path={context.Request.Url?.AbsolutePath} error={exception.Message}");
            // A response the listener already closed (e.g. its own 411 for a POST without a length) stays closed.
            if (exception is not ObjectDisposedException)
            {
                context.Response.StatusCode = 500;
            }
        }
    }
}
return 0;

sealed record StubOptions(int Port, string LeaderboardSecret, string JwtSecret, string ScoresPath);
