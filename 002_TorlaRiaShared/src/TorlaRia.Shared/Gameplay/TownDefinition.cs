/*
 * Defines a fixed safe-town layout on the default world grid: tree cells, a generated wall ring
 * with gaps and interior segments, and campfire and lantern points. One shared instance turns the
 * walls and tree circles into a geometry definition. It then hashes that geometry's content hash
 * together with the default dungeon geometry's hash and the target portal position into one
 * combined string. Spawn points are taken from a 5 by 2 block of cells chosen by a slot index.
 */
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using System.Security.Cryptography;
using System.Text;

namespace TorlaRia.Shared.Gameplay;

public sealed class TownDefinition
{
    public const float PortalInteractionRadius = 150f;
    private static readonly GridCell[] Trees =
    {
        new(11, 10), new(15, 12), new(20, 9), new(60, 9), new(65, 12), new(69, 10), new(12, 23),
        new(17, 27), new(11, 34), new(68, 23), new(63, 27), new(69, 34), new(24, 36), new(29, 39),
        new(51, 39), new(56, 36), new(22, 16), new(58, 16), new(34, 16), new(46, 16), new(29, 30),
        new(51, 30), new(34, 33), new(46, 33)
    };
    private static readonly GridCell[] Walls = BuildWalls();
    private static readonly NetVector2[] Campfires = { CellCenter(27, 17), CellCenter(53, 17), CellCenter(20, 31), CellCenter(60, 31) };
    private static readonly NetVector2[] Lanterns =
    {
        CellCenter(34, 12), CellCenter(46, 12), CellCenter(30, 23), CellCenter(50, 23),
        CellCenter(31, 34), CellCenter(49, 34), CellCenter(38, 30), CellCenter(42, 30)
    };

    /// <summary>
    /// Static initializers run in textual order, so this must stay below the arrays the constructor
    /// reads, or it would see them as null.
    /// </summary>
    public static TownDefinition Default { get; } = new();

    private TownDefinition()
    {
        // Each tree becomes a circular obstacle of radius 54 centred on its cell.
        IEnumerable<GeometryCircleObstacle> trees = Trees.Select(cell => new GeometryCircleObstacle(
            GeometryCellCenter(cell),
            54f));
        Geometry = new DungeonGeometryDefinition(
            "dallevex_safe_town_v3",
            3,
            WorldGridConfig.Default,
            Walls,
            trees);
        CombinedContentHash = ComputeCombinedHash(
            DungeonGeometryDefinition.Default.ContentHash,
            Geometry.ContentHash,
            TargetPortalPosition);
    }

    public DungeonGeometryDefinition Geometry { get; }

    public IReadOnlyList<GridCell> TreeCells => Trees;
    public IReadOnlyList<GridCell> WallCells => Walls;
    public IReadOnlyList<NetVector2> CampfirePositions => Campfires;
    public IReadOnlyList<NetVector2> LanternPositions => Lanterns;
    public NetVector2 PlazaCenter => CellCenter(40, 23);
    /// <summary>
    /// The portal and the fountain share the plaza centre.
    /// </summary>
    public NetVector2 PortalPosition => PlazaCenter;
    public NetVector2 TargetPortalPosition => CellCenter(55, 17);
    public NetVector2 PvpPortalPosition => CellCenter(24, 23);
    public NetVector2 FountainPosition => PlazaCenter;
    public string CombinedContentHash { get; }

    public NetVector2 SpawnPosition(int slot)
    {
        // The remainder lies in -9..9 and Abs maps it to 0..9, so slots ten apart share a spot.
        // For example, slot -7 gives 7, which is column 2, row 1, cell (40, 40).
        int normalized = Math.Abs(slot % 10);
        int column = normalized % 5;
        int row = normalized / 5;
        return Geometry.Grid.CellCenter(new GridCell(36 + column * 2, 38 + row * 2));
    }

    private static GridCell[] BuildWalls()
    {
        var cells = new HashSet<GridCell>();
        // Gaps are left at x 38..42 on row 5, x 37..43 on row 43, and y 34..37 on both side
        // columns. The rows cover x 6 and 73, so the corners are included.
        for (int x = 6; x <= 73; x++)
        {
            if (x < 38 || x > 42)
            {
                cells.Add(new GridCell(x, 5));
            }
            if (x < 37 || x > 43)
            {
                cells.Add(new GridCell(x, 43));
            }
        }

        for (int y = 6; y < 43; y++)
        {
            if (y < 34 || y > 37)
            {
                cells.Add(new GridCell(6, y));
                cells.Add(new GridCell(73, y));
            }
        }

        // The HashSet drops any cell a segment shares with another wall.
        AddSegment(cells, 25, 19, 8, true);
        AddSegment(cells, 48, 19, 8, true);
        AddSegment(cells, 25, 27, 8, true);
        AddSegment(cells, 48, 27, 8, true);
        AddSegment(cells, 31, 14, 5, false);
        AddSegment(cells, 49, 14, 5, false);
        // Sorting by Y, then X, gives a fixed order that does not depend on how the HashSet
        // enumerates.
        return cells.OrderBy(cell => cell.Y).ThenBy(cell => cell.X).ToArray();
    }

    private static void AddSegment(HashSet<GridCell> cells, int x, int y, int length, bool horizontal)
    {
        for (int i = 0; i < length; i++)
        {
            cells.Add(horizontal ? new GridCell(x + i, y) : new GridCell(x, y + i));
        }
    }

    private static NetVector2 CellCenter(int x, int y) => WorldGridConfig.Default.CellCenter(new GridCell(x, y));
    private static NetVector2 GeometryCellCenter(GridCell cell) => WorldGridConfig.Default.CellCenter(cell);

    private static string ComputeCombinedHash(
        string dungeonHash,
        string townHash,
        NetVector2 targetPortal)
    {
        // Invariant formatting with at most three decimals keeps the input text, and so the
        // lowercase 64-character SHA-256 hex, the same under every culture.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            FormattableString.Invariant(
                $"{dungeonHash}|{townHash}|target:{targetPortal.X:0.###},{targetPortal.Y:0.###}"))))
            .ToLowerInvariant();
    }
}
