/*
 * Builds the two fixed PvP arena geometries, selects one by player count, lists each team's spawn
 * points as world-space cell centers, and exposes one SHA-256 hash over both arenas' content.
 * Static initializers build both geometries once, and the combined hash then reads them. Spawn
 * lists keep a fixed order, so an index always names the same cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Shared.Gameplay;

/// <summary>
/// Géométries d'arène PvP. Les spawns sont stables, face à face, jamais sur la bordure.
/// </summary>
public static class PvpArenaDefinition
{
    public static DungeonGeometryDefinition Duel { get; } = CreateDuel();
    public static DungeonGeometryDefinition Team { get; } = CreateTeam();

    /// <summary>
    /// Static initializers run in textual order, so this must stay below Duel and Team, which the
    /// hash reads.
    /// </summary>
    public static string CombinedContentHash { get; } = ComputeCombinedHash();

    /// <summary>
    /// Only 2 (Duel) and 4 (Team) are accepted; any other count throws.
    /// </summary>
    public static DungeonGeometryDefinition ForPlayerCount(int playerCount) => playerCount switch
    {
        2 => Duel,
        4 => Team,
        _ => throw new ArgumentOutOfRangeException(nameof(playerCount), "PvP supports exactly two or four players.")
    };

    /// <summary>Spawns d'une équipe, ordonnés pour que l'index soit déterministe.</summary>
    public static IReadOnlyList<NetVector2> SpawnCandidates(int playerCount, PvpTeam team)
    {
        var geometry = ForPlayerCount(playerCount);
        // Red and blue spawns mirror across the grid width: in the 32-wide duel, x 3 pairs with 28
        // (3 + 28 = 31); in the 40-wide team arena, 4 pairs with 35 and 7 with 32.
        return (playerCount, team) switch
        {
            (2, PvpTeam.Red) => Cells(geometry, (3, 7), (3, 12)),
            (2, PvpTeam.Blue) => Cells(geometry, (28, 7), (28, 12)),
            (4, PvpTeam.Red) => Cells(geometry, (4, 8), (4, 15), (7, 10), (7, 13)),
            (4, PvpTeam.Blue) => Cells(geometry, (35, 8), (35, 15), (32, 10), (32, 13)),
            _ => throw new ArgumentOutOfRangeException(nameof(team))
        };
    }

    private static DungeonGeometryDefinition CreateDuel()
    {
        var grid = new WorldGridConfig(NetVector2.Zero, 64f, 32, 20);
        var walkable = Rectangle(14, 8, 4, 4);
        return new DungeonGeometryDefinition("dallevex_pvp_duel_v1", 1, grid, walkable, null);
    }

    private static DungeonGeometryDefinition CreateTeam()
    {
        var grid = new WorldGridConfig(NetVector2.Zero, 64f, 40, 24);
        var walkable = new HashSet<GridCell>(Rectangle(18, 9, 4, 6));
        AddRectangle(walkable, 12, 5, 2, 3);
        AddRectangle(walkable, 12, 16, 2, 3);
        AddRectangle(walkable, 26, 5, 2, 3);
        AddRectangle(walkable, 26, 16, 2, 3);
        return new DungeonGeometryDefinition("dallevex_pvp_team_v1", 1, grid, walkable, null);
    }

    private static GridCell[] Rectangle(int x, int y, int width, int height)
    {
        var cells = new HashSet<GridCell>();
        AddRectangle(cells, x, y, width, height);
        // Sorting by Y then X fixes the array order, which the hash set alone does not guarantee.
        return cells.OrderBy(static value => value.Y).ThenBy(static value => value.X).ToArray();
    }

    private static void AddRectangle(HashSet<GridCell> cells, int x, int y, int width, int height)
    {
        for (var dy = 0; dy < height; dy++)
            for (var dx = 0; dx < width; dx++)
                cells.Add(new GridCell(x + dx, y + dy));
    }

    private static NetVector2[] Cells(DungeonGeometryDefinition geometry, params (int X, int Y)[] cells)
    {
        return cells.Select(cell => geometry.Grid.CellCenter(new GridCell(cell.X, cell.Y))).ToArray();
    }

    private static string ComputeCombinedHash()
    {
        var combined = Duel.ContentHash + "|" + Team.ContentHash;
        // Joins both content hashes with a separator, then hashes the UTF-8 bytes with SHA-256
        // into 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(combined))).ToLowerInvariant();
    }
}
