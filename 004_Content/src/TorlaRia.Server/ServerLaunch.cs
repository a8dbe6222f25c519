using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Godot;
using TorlaRia.Networking;
using TorlaRia.Shared.Protocol;
using Environment = System.Environment;

namespace TorlaRia.Server;

// Start of the dedicated server. The main scene's root node hands over to it at the top of its _Ready, so
// the server's NetBridge sits at the same node path as the client's and their RPCs meet:
//   godot --headless --path . -- --dedicated-server --port=7777 --auth=disabled
// Secrets are better passed through the DALLEVEX_* environment variables than on the command line.
public static class ServerLaunch
{
    public const int DefaultPort = 7777;
    /// <summary>
    /// Held for the whole process. Disposing the registration would remove the SIGTERM handler.
    /// </summary>
    private static PosixSignalRegistration? _terminate;

    /// <summary>
    /// Stores read their folders from these variables. An unset or empty variable gets a subfolder
    /// of the data directory, and one set by the operator is kept.
    /// </summary>
    private static readonly (string Variable, string Folder)[] StoreFolders =
    {
        ("DALLEVEX_PROGRESS_DIR", "progress"),
        ("DALLEVEX_STATS_DIR", "stats"),
        ("DALLEVEX_TARGET_RUN_LEDGER_DIR", "journals"),
    };

    // True when this process is the dedicated server and the caller must
    // not start the client.
    public static bool TryStart(Node host)
    {
        var arguments = OS.GetCmdlineUserArgs();
        if (!arguments.Contains("--dedicated-server"))
            return false;

        ServerSettings settings;
        try
        {
            settings = ParseSettings(arguments, Environment.GetEnvironmentVariable);
        }
        catch (ArgumentException exception)
        {
            GD.PushError("SERVER_ARGUMENTS_INVALID " + exception.Message);
            // Exit code 2 means bad arguments; exit code 1 means the service failed to start.
            host.GetTree().Quit(2);
            return true;
        }
        var dataDirectory = DataDirectory(arguments) ?? ProjectSettings.GlobalizePath("user://server");
        Directory.CreateDirectory(dataDirectory);
        foreach (var (variable, folder) in StoreFolders)
        {
            // This must run before ServerNetworkService is created, because stores such as
            // PlayerStatsStore read their variable when they are constructed.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(variable)))
                Environment.SetEnvironmentVariable(variable, Path.Combine(dataDirectory, folder));
        }

        Engine.PhysicsTicksPerSecond = ServerWorld.TickRate;
        var bridge = NetBridge.EnsureInstalled(host);
        var service = new ServerNetworkService(bridge, settings, dataDirectory) { Name = nameof(ServerNetworkService) };
        host.AddChild(service);
        var error = service.Start();
        if (error != Error.Ok)
        {
            GD.PushError($"SERVER_START_FAILED port={settings.Port} error={error}");
            host.GetTree().Quit(1);
            return true;
        }
        // Progress, stats and the leaderboard outboxes are saved while the service is still in the tree.
        service.TreeExiting += service.Stop;
        // LocalServerHost ends a solo server with SIGTERM: quit through the tree so Stop() saves first.
        _terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal =>
        {
            // Cancelling the default termination keeps the process alive until the deferred quit
            // has run Stop().
            signal.Cancel = true;
            // The handler does not run on the main thread, so the quit is deferred to the main
            // loop.
            Callable.From(() => host.GetTree().Quit()).CallDeferred();
        });
        GD.Print($"SERVER_LISTENING port={settings.Port} auth={settings.AuthMode.ToString().ToLowerInvariant()} " +
            $"max_players={settings.MaxPlayers} data={dataDirectory}");
        return true;
    }

    // --port=, --max-players=, --auth=disabled|dev|local|jwt and the secrets and leaderboard endpoints;
    // each of the last four also from its environment variable, the argument winning.
    public static ServerSettings ParseSettings(IReadOnlyList<string> arguments, Func<string, string?> environment)
    {
        var port = DefaultPort;
        var maxPlayers = ProtocolConstants.MaxPlayers;
        var authMode = ServerAuthMode.Disabled;
        // The environment supplies defaults first. A matching argument later in the loop replaces
        // them.
        var jwtSecret = environment("DALLEVEX_JWT_SECRET") ?? string.Empty;
        var leaderboardEndpoint = environment("DALLEVEX_LEADERBOARD_ENDPOINT") ?? string.Empty;
        var leaderboardSecret = environment("DALLEVEX_LEADERBOARD_SECRET") ?? string.Empty;
        var localLeaderboardEndpoint = environment("DALLEVEX_LOCAL_LEADERBOARD_ENDPOINT") ?? string.Empty;
        foreach (var argument in arguments)
        {
            // Arguments without '=' (such as --dedicated-server) and unknown names are skipped. A
            // repeated name takes its last value.
            var separator = argument.IndexOf('=');
            if (separator < 0)
                continue;
            var value = argument[(separator + 1)..];
            switch (argument[..separator])
            {
                case "--port":
                    // ushort.TryParse already rejects negative values and values above 65535; 0 is
                    // rejected here.
                    port = ushort.TryParse(value, out var parsedPort) && parsedPort > 0
                        ? parsedPort
                        : throw new ArgumentException("--port must be 1-65535: " + value);
                    break;
                case "--max-players":
                    maxPlayers = int.TryParse(value, out var parsedPlayers) && parsedPlayers > 0
                        ? parsedPlayers
                        : throw new ArgumentException("--max-players must be a positive number: " + value);
                    break;
                case "--auth":
                    // The mode name is matched case-insensitively.
                    authMode = value.ToLowerInvariant() switch
                    {
                        "disabled" => ServerAuthMode.Disabled,
                        "dev" => ServerAuthMode.Dev,
                        "local" => ServerAuthMode.Local,
                        "jwt" => ServerAuthMode.Jwt,
                        _ => throw new ArgumentException("--auth must be disabled, dev, local or jwt: " + value),
                    };
                    break;
                case "--jwt-secret":
                    jwtSecret = value;
                    break;
                case "--leaderboard-endpoint":
                    leaderboardEndpoint = value;
                    break;
                case "--leaderboard-secret":
                    leaderboardSecret = value;
                    break;
                case "--local-leaderboard-endpoint":
                    localLeaderboardEndpoint = value;
                    break;
            }
        }
        return new ServerSettings(port, maxPlayers, authMode, false, jwtSecret, leaderboardEndpoint,
            leaderboardSecret, localLeaderboardEndpoint);
    }

    /// <summary>
    /// The last non-empty --data-dir= wins. A bare "--data-dir=" is ignored.
    /// </summary>
    private static string? DataDirectory(IEnumerable<string> arguments)
        => arguments.Where(argument => argument.StartsWith("--data-dir=", StringComparison.Ordinal))
            .Select(argument => argument["--data-dir=".Length..])
            .LastOrDefault(value => value.Length > 0);
}
