using System.Diagnostics.CodeAnalysis;
using Godot;
using TorlaRia.Server.Core;

namespace TorlaRia.Server;

public sealed class DungeonProgressStore
{
    private readonly string _directory;

    public DungeonProgressStore(string? directory = null)
    {
        _directory = directory
            ?? System.Environment.GetEnvironmentVariable("DALLEVEX_PROGRESS_DIR")
            ?? ProjectSettings.GlobalizePath("user://progress");
    }

    // Not the profile directory itself: the journal store reads every *.json of its directory.
    public string RuneRewardLedgerDirectory => Path.Combine(_directory, "rune-rewards");

    public bool Save(string externalPlayerId, EvolvingProgressSnapshot snapshot)
        => JsonFileStore.Write(JsonFileStore.PlayerPath(_directory, externalPlayerId), snapshot);

    /// <summary>
    /// Discards the unavailable flag, so false can mean either a missing file or an unreadable one.
    /// </summary>
    public bool TryLoad(string externalPlayerId, [NotNullWhen(true)] out EvolvingProgressSnapshot? snapshot)
        => TryLoad(externalPlayerId, out snapshot, out _);

    // An unreadable profile is reported unavailable so the service never overwrites it;
    // schema and content checks are the service's.
    public bool TryLoad(string externalPlayerId, [NotNullWhen(true)] out EvolvingProgressSnapshot? snapshot,
        out bool unavailable)
        => JsonFileStore.TryRead(JsonFileStore.PlayerPath(_directory, externalPlayerId), out snapshot, out unavailable);
}
