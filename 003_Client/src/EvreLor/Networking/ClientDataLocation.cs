/*
 * Calls ClientBrandMigration.Import once with a sibling EvreLor folder and the Godot user data
 * directory.
 */
using TorlaRia.Shared.Persistence;
using Godot;
using System.IO;

namespace EvreLor.Networking;

internal static class ClientDataLocation
{
    private static bool _imported;

    internal static void EnsureImported()
    {
        if (_imported) return;
        string target=ProjectSettings.GlobalizePath("user://");
        string? parent=Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(target))
            ?? throw new IOException("Cannot locate the application data parent directory.");
        ClientBrandMigration.Import(Path.Combine(parent,"EvreLor"),target);
        // Set only after Import returns, so a throw lets a later call retry.
        _imported=true;
    }
}
