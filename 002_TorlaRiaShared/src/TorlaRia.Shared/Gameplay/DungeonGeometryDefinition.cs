/*
 * Holds an immutable dungeon layout: a grid in which some cells are blocked, plus a set of
 * circular obstacles, identified by id, version and a SHA-256 content hash. The constructor
 * filters and orders its inputs before hashing, so equal layouts hash the same whatever order they
 * were given in. IsWalkable tests a point or a circle against the arena bounds, the blocked cells
 * and the obstacles. FindNearestWalkable searches outward over cells using that test.
 * HasLineOfSight hands a zero-radius segment to GridCollision.SegmentHitsBlocked, so walking and
 * sight read the same data.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Shared.Gameplay;

public readonly record struct GeometryCircleObstacle(NetVector2 Center, float Radius)
{
    /// <summary>
    /// The constructor drops obstacles that fail this check, so every stored obstacle has a finite
    /// center and a positive radius.
    /// </summary>
    public bool IsValid => Center.IsFinite && float.IsFinite(Radius) && Radius > 0f;
}

/// <summary>
/// Immutável e versionado. O teste de walkable e o colisor usam exatamente a mesma geometria.
/// Nunca exponha a coleção concreta.
/// </summary>
public sealed class DungeonGeometryDefinition
{
    private readonly HashSet<GridCell> _blockedCells;
    private readonly GeometryCircleObstacle[] _circleObstacles;

    internal DungeonGeometryDefinition(
        string id, ushort version, WorldGridConfig grid,
        IEnumerable<GridCell> blockedCells,
        IEnumerable<GeometryCircleObstacle>? circleObstacles = null)
    {
        Id = id; Version = version; Grid = grid;
        // Cells outside the grid are discarded and duplicates collapse, so the set only holds
        // in-grid cells.
        _blockedCells = blockedCells.Where(grid.Contains).ToHashSet();
        // Sorting by Y, then X, then radius fixes the array order, which ComputeHash relies on to
        // be independent of input order.
        _circleObstacles = (circleObstacles ?? [])
            .Where(obstacle => obstacle.IsValid)
            .OrderBy(obstacle => obstacle.Center.Y)
            .ThenBy(obstacle => obstacle.Center.X)
            .ThenBy(obstacle => obstacle.Radius)
            .ToArray();
        // Must run last, because the hash reads Id, Version, Grid and both collections.
        ContentHash = ComputeHash();
    }

    public string Id { get; }
    public ushort Version { get; }
    public WorldGridConfig Grid { get; }
    public string ContentHash { get; }
    public IReadOnlySet<GridCell> BlockedCells => _blockedCells;
    public IReadOnlyList<GeometryCircleObstacle> CircleObstacles => _circleObstacles;
    /// <summary>
    /// Built anew from the grid bounds on each access, so IsWalkable constructs it several times
    /// per call.
    /// </summary>
    public ArenaConfig Arena => new(Grid.Origin, Grid.Max);

    /// <summary>
    /// Cells outside the grid count as blocked, which lets callers probe neighbours without bounds
    /// checks.
    /// </summary>
    public bool IsBlocked(GridCell cell) => !Grid.Contains(cell) || _blockedCells.Contains(cell);

    public bool IsWalkable(NetVector2 position, float radius = 0f)
    {
        // A negative radius becomes a point test; NaN or infinite values fail the finiteness check
        // below.
        var safeRadius = MathF.Max(0f, radius);
        if (!position.IsFinite || !float.IsFinite(safeRadius)) return false;
        // The whole circle must fit inside the arena, though touching an edge exactly is allowed.
        if (position.X - safeRadius < Arena.Min.X || position.X + safeRadius > Arena.Max.X ||
            position.Y - safeRadius < Arena.Min.Y || position.Y + safeRadius > Arena.Max.Y)
            return false;

        if (safeRadius <= 0f) return IsWalkablePoint(position);

        // Cell index range covered by the circle's bounding box, clamped to the grid. With origin
        // 0, cell size 1, X 2.5 and radius 0.75, columns 1 through 3 are checked.
        var minX = Math.Max(0, (int)MathF.Floor((position.X - safeRadius - Grid.Origin.X) / Grid.CellSize));
        var maxX = Math.Min(Grid.Columns - 1, (int)MathF.Floor((position.X + safeRadius - Grid.Origin.X) / Grid.CellSize));
        var minY = Math.Max(0, (int)MathF.Floor((position.Y - safeRadius - Grid.Origin.Y) / Grid.CellSize));
        var maxY = Math.Min(Grid.Rows - 1, (int)MathF.Floor((position.Y + safeRadius - Grid.Origin.Y) / Grid.CellSize));

        for (var y = minY; y <= maxY; y++)
        for (var x = minX; x <= maxX; x++)
        {
            var cell = new GridCell(x, y);
            // A blocked cell only rejects the circle when the circle truly overlaps the cell's
            // square, not merely its bounding box.
            if (IsBlocked(cell) && CircleTouchesCell(position, safeRadius, cell)) return false;
        }

        foreach (var obstacle in _circleObstacles)
        {
            var radiusSum = safeRadius + obstacle.Radius;
            // Strict comparison, so a circle tangent to an obstacle is still walkable.
            if ((position - obstacle.Center).LengthSquared < radiusSum * radiusSum) return false;
        }

        return true;
    }

    private bool IsWalkablePoint(NetVector2 position)
    {
        // A point that maps to no cell, or to a blocked cell, is rejected; obstacle tests are
        // strict, as in IsWalkable.
        if (!Grid.TryWorldToCell(position, out var cell) || IsBlocked(cell)) return false;
        foreach (var obstacle in _circleObstacles)
            if ((position - obstacle.Center).LengthSquared < obstacle.Radius * obstacle.Radius) return false;
        return true;
    }

    public bool HasLineOfSight(NetVector2 start, NetVector2 end) =>
        !GridCollision.SegmentHitsBlocked(this, start, end, 0f, out _);

    public NetVector2 FindNearestWalkable(NetVector2 position, float radius = 0f)
    {
        // The clamp margin is at least a quarter cell, even for a zero radius.
        var clamped = Arena.Clamp(position, MathF.Max(Grid.CellSize * 0.25f, radius));
        if (IsWalkable(clamped, radius)) return clamped;
        // When the conversion fails, the cell it reported is clamped into the grid to seed the
        // search.
        var origin = Grid.TryWorldToCell(clamped, out var cell) ? cell : Grid.Clamp(cell);
        // Each ring scans its full square, so inner cells are tested again; the first walkable
        // cell center in row order is returned, which need not be the nearest.
        for (var ring = 1; ring < 12; ring++)
        for (var dz = -ring; dz <= ring; dz++)
        for (var dx = -ring; dx <= ring; dx++)
        {
            var candidate = new GridCell(origin.X + dx, origin.Y + dz);
            if (!Grid.Contains(candidate)) continue;
            var point = Grid.CellCenter(candidate);
            if (IsWalkable(point, radius)) return point;
        }
        // Reached when no cell within 11 rings passes; the center is returned without a
        // walkability test.
        return Arena.Center;
    }

    /// <summary>
    /// The default layout has no blocked cells and no circle obstacles.
    /// </summary>
    private static DungeonGeometryDefinition CreateDefault() => new(
        "dallevex_dungeon_pressure_v3", 3,
        WorldGridConfig.DungeonDefault, Array.Empty<GridCell>());

    /// <summary>
    /// Builds a canonical string, with numbers in invariant culture, and hashes it to lowercase
    /// hex.
    /// </summary>
    private string ComputeHash()
    {
        var builder = new StringBuilder()
            .Append(Id).Append('|').Append(Version).Append('|')
            .Append(Grid.Origin.X.ToString(CultureInfo.InvariantCulture)).Append('|')
            .Append(Grid.Origin.Y.ToString(CultureInfo.InvariantCulture)).Append('|')
            .Append(Grid.CellSize.ToString(CultureInfo.InvariantCulture)).Append('|')
            .Append(Grid.Columns).Append('|').Append(Grid.Rows);
        // HashSet order is unspecified, so cells are sorted by Y then X to keep the hash stable.
        foreach (var cell in _blockedCells.OrderBy(value => value.Y).ThenBy(value => value.X))
            builder.Append('|').Append(cell.X).Append(',').Append(cell.Y);
        foreach (var obstacle in _circleObstacles)
            builder.Append("|c:").Append(obstacle.Center.X.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(obstacle.Center.Y.ToString(CultureInfo.InvariantCulture)).Append(',')
                .Append(obstacle.Radius.ToString(CultureInfo.InvariantCulture));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Clamping the center onto the cell's square gives the square's nearest point; the overlap
    /// test is strict, so touching does not count.
    /// </summary>
    private bool CircleTouchesCell(NetVector2 center, float radius, GridCell cell)
    {
        var min = Grid.Origin + new NetVector2(cell.X * Grid.CellSize, cell.Y * Grid.CellSize);
        var max = min + new NetVector2(Grid.CellSize, Grid.CellSize);
        var x = Math.Clamp(center.X, min.X, max.X);
        var y = Math.Clamp(center.Y, min.Y, max.Y);
        var dx = center.X - x;
        var dy = center.Y - y;
        return dx * dx + dy * dy < radius * radius;
    }

    public static DungeonGeometryDefinition Default { get; } = CreateDefault();
}
