/*
 * Reads and writes one player's stats snapshot as a JSON file named from the external player id.
 * The directory is fixed at construction: the argument, else an environment variable, else the
 * Godot user stats folder.
 */
using System.Diagnostics.CodeAnalysis;
using Godot;
using TorlaRia.Server.Core;

namespace TorlaRia.Server;

public sealed class PlayerStatsStore
{
    private readonly string _directory;

    public PlayerStatsStore(string? directory = null)
    {
        _directory = directory
            ?? System.Environment.GetEnvironmentVariable("DALLEVEX_STATS_DIR")
            ?? ProjectSettings.GlobalizePath("user://stats");
    }

    /// <summary>
    /// The read's error output is discarded, so callers only learn success or failure.
    /// </summary>
    public bool TryLoad(string externalPlayerId, [NotNullWhen(true)] out PlayerStatsSnapshot? stats)
        => JsonFileStore.TryRead(JsonFileStore.PlayerPath(_directory, externalPlayerId), out stats, out _);

    public bool Save(string externalPlayerId, PlayerStatsSnapshot stats)
        => JsonFileStore.Write(JsonFileStore.PlayerPath(_directory, externalPlayerId), stats);
}
