using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using Godot;

namespace EvreLor.Gameplay;

/// <summary>
/// Cached imagined background. The map path is built once and is never supplied to collision.
/// Exterior maps are composed of 8 x 8 precomputed textured chunks; interiors have one chunk.
/// </summary>
public partial class DungeonFloorView : Node2D
{
    /// <summary>
    /// Chunks are square blocks of this many cells; an edge chunk is narrower or shorter when the
    /// grid size is not a multiple of it.
    /// </summary>
    private const int ChunkCells = 8;
    private readonly WorldGridConfig _grid;
    private readonly Texture2D? _microTexture;
    private readonly DungeonKind _kind;
    private bool _chunksBuilt;

    public DungeonFloorView(WorldGridConfig grid, Texture2D? microTexture = null, DungeonKind kind = DungeonKind.Evolving)
    {
        _grid = grid;
        _microTexture = microTexture;
        _kind = kind;
        // Draws beneath the parent's own drawing, and the negative ZIndex keeps the floor under
        // sibling content at the default layer.
        ShowBehindParent = true;
        ZIndex = -2;
    }

    public override void _Ready() => QueueRedraw();

    public override void _Draw()
    {
        // Chunk children are built on the first draw only, so later redraws never add duplicate
        // chunks.
        if (_chunksBuilt) return;
        _chunksBuilt = true;
        // Rounded up so partial edge chunks exist, e.g. 20 columns gives 3 chunk columns of 8, 8
        // and 4 cells.
        var chunkColumns = CeilDiv(_grid.Columns, ChunkCells);
        var chunkRows = CeilDiv(_grid.Rows, ChunkCells);
        for (var chunkY = 0; chunkY < chunkRows; chunkY++)
        {
            for (var chunkX = 0; chunkX < chunkColumns; chunkX++)
            {
                var startX = chunkX * ChunkCells;
                var startY = chunkY * ChunkCells;
                // Clamps the last chunk to the cells that remain, e.g. startX 16 of 20 columns
                // leaves 4.
                var columns = Mathf.Min(ChunkCells, _grid.Columns - startX);
                var rows = Mathf.Min(ChunkCells, _grid.Rows - startY);
                // Each chunk sits at the world point of its own centre, e.g. a full 8 by 8 chunk
                // at (0,0) centres on grid (4,4).
                var origin = _grid.GridToWorld(new Vector2(startX, startY) + new Vector2(columns, rows) * 0.5f);
                var chunk = new DungeonFloorChunkView(_grid, startX, startY, columns, rows, _kind)
                {
                    Name = $"MicroChunk_{chunkX}_{chunkY}",
                    Position = origin
                };
                // Added as internal children, so ordinary child listings of this node do not
                // include them.
                AddChild(chunk, false, InternalMode.Back);
            }
        }
    }

    /// <summary>
    /// A zero or negative extent yields no chunks instead of one.
    /// </summary>
    private static int CeilDiv(int value, int divisor) =>
        value <= 0 ? 0 : (value + divisor - 1) / divisor;
}

internal static class WorldGridPresentation
{
    /// <summary>World point of a (fractional) grid coordinate.</summary>
    public static Vector2 GridToWorld(this WorldGridConfig grid, Vector2 cell) =>
        new Vector2(grid.Origin.X, grid.Origin.Y) + cell * grid.CellSize;
}

/// <summary>Authored remains around the arena. These vector strokes replace repeating texture seams.</summary>
public partial class DungeonWornInlayView : Node2D
{
    private readonly int _side;
    public DungeonWornInlayView(int side) { _side = side; }
    public override void _Ready() => QueueRedraw();
    public override void _Draw()
    {
        var bronze = _side == 0
            ? new Color("8f5a4c", 0.19f)
            : new Color("4f7d83", 0.19f);

        // Weathered arches read as fragments of an older ring rather than tiled bricks.
        for (var index = 0; index < 5; index++)
        {
            var angle = index * Mathf.Tau / 5f + 0.12f;
            DrawArc(Vector2.Zero, 118f, angle, angle + 0.82f, 16, bronze, 4f, true);
            DrawArc(Vector2.Zero, 108f, angle + 0.1f, angle + 0.68f, 12,
                new Color("8f8c6d", 0.10f), 1.4f, true);
        }
        // Mirrors the chevron horizontally so side 0 and the other side point in opposite
        // directions.
        var outward = _side == 0 ? 1f : -1f;
        DrawPolyline(new[]
        {
            new Vector2(-22f * outward, -27f),
            new Vector2(14f * outward, 0f),
            new Vector2(-22f * outward, 27f)
        }, bronze, 4f, true);
        DrawLine(new Vector2(-13f * outward, -17f), new Vector2(9f * outward, 0f),
            new Color("9b9779", 0.12f), 1f, true);
    }
}

/// <summary>Precomputed map surface for one bounded chunk; visibility is isolated from collision.</summary>
public partial class DungeonFloorChunkView : Node2D
{
    private readonly WorldGridConfig _grid;
    private readonly int _startX;
    private readonly int _startY;
    private readonly int _columns;
    private readonly int _rows;
    private readonly DungeonKind _kind;

    public DungeonFloorChunkView(
        WorldGridConfig grid,
        int startX,
        int startY,
        int columns,
        int rows,
        DungeonKind kind = DungeonKind.Evolving)
    {
        _grid = grid;
        _startX = startX;
        _startY = startY;
        _columns = columns;
        _rows = rows;
        _kind = kind;
    }

    public override void _Ready() => QueueRedraw();

    private void DrawWeatheredStone(Vector2 center, int seed)
    {
        // Large low-contrast blooms and sparse deterministic scratches avoid crystalline dots.
        if ((seed & 7) == 0)
        {
            // Rotation comes from seed bits 12 to 14, and the scale flattens the circle into an
            // ellipse.
            DrawSetTransform(center, ((seed >> 12) & 7) * 0.23f, new Vector2(1.8f, 0.70f));
            DrawCircle(Vector2.Zero, 13f + ((seed >> 5) & 7), new Color("1b2b28", 0.13f));
            // Restores the identity transform so the scratches and every later draw are not
            // rotated or squashed.
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }
        if ((seed & 15) != 3) return;
        var start = center + new Vector2(-13f, 7f);
        DrawPolyline(new[]
        {
            start,
            start + new Vector2(9f, -5f),
            start + new Vector2(19f, -3f),
            start + new Vector2(25f, -10f)
        }, new Color("0b1214", 0.31f), 1.7f, true);
        DrawLine(start + new Vector2(10f, -3f), start + new Vector2(19f, -1f),
            new Color("8e9378", 0.12f), 1f, true);
        for (var offset = 0; offset < 2; offset++)
        {
            var point = center + new Vector2(16f + offset * 6f, 11f - offset * 4f);
            DrawLine(point, point + new Vector2(3f, -1f), new Color("7a857c", 0.16f), 1.5f, true);
        }
    }
}
