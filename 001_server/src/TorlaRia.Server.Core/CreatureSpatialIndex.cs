/*
 * Buckets entity IDs by the cell that holds their centre, in an unbounded grid keyed by integer
 * cell coordinates, and answers box queries with a sorted list of candidates that callers must
 * still test exactly. BeginRebuild must run before each round of Add calls, because Add only
 * appends; emptied lists are pooled for reuse. Each query pads its box by the largest radius added
 * since the last rebuild, so a circle whose centre lies outside the box but which reaches into it
 * is still returned.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

/// <summary>
/// Uniform-grid spatial hash returning candidate IDs in ascending order.
/// Queries are padded by the largest radius added since the last rebuild.
/// </summary>
public sealed class CreatureSpatialIndex
{
    public const float CellSize = 128.0f;
    private readonly Dictionary<(int X, int Y), List<uint>> _cells = new(256);
    private readonly Stack<List<uint>> _pool = new();
    private float _maximumRadius;

    public void BeginRebuild()
    {
        foreach (var cell in _cells.Values)
        {
            cell.Clear();
            _pool.Push(cell);
        }

        _cells.Clear();
        _maximumRadius = 0.0f;
    }

    public void Add(uint entityId, NetVector2 position, float radius)
    {
        var key = (Cell(position.X), Cell(position.Y));
        if (!_cells.TryGetValue(key, out var cell))
        {
            cell = _pool.Count > 0 ? _pool.Pop() : new List<uint>(8);
            _cells.Add(key, cell);
        }

        cell.Add(entityId);
        _maximumRadius = MathF.Max(_maximumRadius, radius);
    }

    public void QuerySweptSegment(
        NetVector2 start,
        NetVector2 end,
        float queryRadius,
        List<uint> destination)
    {
        var padding = MathF.Max(0.0f, queryRadius) + _maximumRadius;
        QueryCells(
            MathF.Min(start.X, end.X) - padding,
            MathF.Min(start.Y, end.Y) - padding,
            MathF.Max(start.X, end.X) + padding,
            MathF.Max(start.Y, end.Y) + padding,
            destination);
    }

    public void QueryCircle(
        NetVector2 center,
        float radius,
        List<uint> destination)
    {
        // Centre (200, 200), radius 10 and a largest radius of 30 give padding 40 and a box from
        // 160 to 240, so only cell (1, 1) is read.
        var padding = MathF.Max(0.0f, radius) + _maximumRadius;
        QueryCells(
            center.X - padding,
            center.Y - padding,
            center.X + padding,
            center.Y + padding,
            destination);
    }

    public void QueryAabb(
        NetVector2 min,
        NetVector2 max,
        float padding,
        List<uint> destination)
    {
        // min and max may arrive swapped; Min and Max put the box back in order.
        padding = MathF.Max(0.0f, padding) + _maximumRadius;
        QueryCells(
            MathF.Min(min.X, max.X) - padding,
            MathF.Min(min.Y, max.Y) - padding,
            MathF.Max(min.X, max.X) + padding,
            MathF.Max(min.Y, max.Y) + padding,
            destination);
    }

    private void QueryCells(
        float worldMinX,
        float worldMinY,
        float worldMaxX,
        float worldMaxY,
        List<uint> destination)
    {
        // Cleared first, so callers can reuse one list across queries.
        destination.Clear();
        var minX = Cell(worldMinX);
        var maxX = Cell(worldMaxX);
        var minY = Cell(worldMinY);
        var maxY = Cell(worldMaxY);

        for (var y = minY; y <= maxY; y++)
        for (var x = minX; x <= maxX; x++)
        {
            if (_cells.TryGetValue((x, y), out var ids))
            {
                destination.AddRange(ids);
            }
        }

        destination.Sort();
    }

    private static int Cell(float value)
    {
        // Floor keeps negative coordinates in their own cells: -1 maps to cell -1, not 0.
        return (int)MathF.Floor(value / CellSize);
    }
}
