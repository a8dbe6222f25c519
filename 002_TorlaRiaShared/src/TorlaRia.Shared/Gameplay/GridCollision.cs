/*
 * Moves circles through a DungeonGeometryDefinition in short substeps. When a step is blocked, the
 * mover bisects back to the last walkable point and then slides along the X and Y axes. The
 * segment tests grow blocked cells and circle obstacles by the moving radius and report the
 * earliest hit along the segment as a fraction from 0 to 1. GridPathWorkspace keeps reusable
 * frontier, came-from and cost tables for a grid path search.
 */
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Shared.Gameplay;

public static class GridCollision
{
    public static NetVector2 MoveCircle(DungeonGeometryDefinition geometry, NetVector2 start, NetVector2 desired, float radius)
    {
        // Non-finite input produces no movement; the circle stays at its start, or at the arena
        // center if the start is not finite, clamped into bounds.
        if (!start.IsFinite || !desired.IsFinite || !float.IsFinite(radius))
            return geometry.Arena.Clamp(start.IsFinite ? start : geometry.Arena.Center, MathF.Max(0f, radius));
        var target = geometry.Arena.Clamp(desired, radius);
        var movement = target - start;
        // Each substep is at most max(8, radius/2) long, with 1 to 64 steps. A 40-unit move at
        // radius 10 takes 5 steps of 8; moves longer than 64 steps get longer steps.
        var steps = Math.Clamp((int)MathF.Ceiling(movement.Length / MathF.Max(8f, radius * 0.5f)), 1, 64);
        var current = geometry.Arena.Clamp(start, radius);
        var stepVector = movement / steps;
        for (var i = 0; i < steps; i++)
        {
            var candidate = current + stepVector;
            candidate = geometry.Arena.Clamp(candidate, radius);
            if (geometry.IsWalkable(candidate, radius)) { current = candidate; continue; }
            // On a blocked substep, back up to the last walkable point, then try the remainder as
            // X-then-Y and as Y-then-X.
            var lastWalkable = FindLastWalkable(geometry, current, candidate, radius);
            var remainder = candidate - lastWalkable;
            var slideX = AdvanceWithSlide(geometry, lastWalkable, new NetVector2(remainder.X, 0f), new NetVector2(0f, remainder.Y), radius);
            var slideY = AdvanceWithSlide(geometry, lastWalkable, new NetVector2(0f, remainder.Y), new NetVector2(remainder.X, 0f), radius);
            // Keeps whichever slide ends closer to the blocked candidate, that is, the one that
            // got furthest along the intended step.
            current = (slideX - candidate).LengthSquared <= (slideY - candidate).LengthSquared ? slideX : slideY;
        }
        return current;
    }

    private static NetVector2 AdvanceWithSlide(
        DungeonGeometryDefinition geometry, NetVector2 start, NetVector2 primary, NetVector2 secondary, float radius)
    {
        var firstAxis = FindLastWalkable(geometry, start, start + primary, radius);
        return FindLastWalkable(geometry, firstAxis, firstAxis + secondary, radius);
    }

    /// <summary>
    /// Returns the target if it is walkable, and the start if the start is not. Otherwise 11
    /// bisections narrow the blocked point to 1/2048 of the segment. The point returned is always a
    /// tested-walkable fraction, or the start itself.
    /// </summary>
    private static NetVector2 FindLastWalkable(DungeonGeometryDefinition geometry, NetVector2 start, NetVector2 target, float radius)
    {
        if (geometry.IsWalkable(target, radius)) return target;
        if (!geometry.IsWalkable(start, radius)) return start;
        var low = 0f;
        var high = 1f;
        var vector = target - start;
        for (var i = 0; i < 11; i++)
        {
            var middle = (low + high) * 0.5f;
            if (geometry.IsWalkable(start + vector * middle, radius)) low = middle;
            else high = middle;
        }
        return start + vector * low;
    }

    /// <summary>
    /// Solves |relative + t*movement|² = r² for t and reports the entry root. For a segment from
    /// (0,0) to (10,0) against a circle at (5,0) with r 1, the roots are 0.4 and 0.6, so fraction
    /// is 0.4.
    /// </summary>
    public static bool SegmentHitsCircle(NetVector2 start, NetVector2 end, NetVector2 center, float combinedRadius, out float fraction)
    {
        fraction = 0f;
        var movement = end - start;
        var relative = start - center;
        var a = movement.LengthSquared;
        var combinedRadiusSquared = combinedRadius * combinedRadius;
        // A start already inside the circle counts as a hit at fraction 0.
        if (relative.LengthSquared <= combinedRadiusSquared) return true;
        if (a <= 0.00001f) return false;
        var b = 2f * (relative.X * movement.X + relative.Y * movement.Y);
        var c = relative.LengthSquared - combinedRadiusSquared;
        var discriminant = b * b - 4f * a * c;
        if (discriminant < 0f) return false;
        var root = MathF.Sqrt(discriminant);
        var first = (-b - root) / (2f * a);
        var second = (-b + root) / (2f * a);
        // No hit when both roots fall before the segment starts or after it ends.
        if (second < 0f || first > 1f) return false;
        fraction = Math.Clamp(first, 0f, 1f);
        return true;
    }

    public static bool SegmentHitsBlocked(
        DungeonGeometryDefinition geometry, NetVector2 start, NetVector2 end, float radius, out float fraction)
    {
        // Stays +infinity when nothing is hit; each later hit is kept only if it comes earlier.
        fraction = float.PositiveInfinity;
        var hit = false;
        // The arena shrinks inward by the radius and cells grow outward by it, so the circle can
        // be tested as a point. The grown cells keep square corners, so they are slightly larger
        // than a true rounded offset.
        var arenaMin = geometry.Grid.Origin + new NetVector2(radius, radius);
        var arenaMax = geometry.Grid.Max - new NetVector2(radius, radius);
        // Only the end point is checked against the arena; the hit fraction is where the segment
        // leaves the shrunken bounds.
        if (!PointInsideAabb(end, arenaMin, arenaMax))
        {
            fraction = ExitFraction(start, end, arenaMin, arenaMax);
            hit = true;
        }
        // Scans every blocked cell, so cost grows with the number of blocked cells rather than
        // with segment length.
        foreach (var cell in geometry.BlockedCells)
        {
            var min = geometry.Grid.Origin + new NetVector2(cell.X * geometry.Grid.CellSize - radius, cell.Y * geometry.Grid.CellSize - radius);
            var max = min + new NetVector2(geometry.Grid.CellSize + radius * 2f, geometry.Grid.CellSize + radius * 2f);
            if (!SegmentHitsAabb(start, end, min, max, out var entry)) continue;
            if (entry >= fraction) continue;
            fraction = entry;
            hit = true;
        }
        foreach (var obstacle in geometry.CircleObstacles)
        {
            if (!SegmentHitsCircle(start, end, obstacle.Center, obstacle.Radius + radius, out var entry)) continue;
            if (entry >= fraction) continue;
            fraction = entry;
            hit = true;
        }
        return hit;
    }

    /// <summary>
    /// Slab clipping: entry starts at 0 and exit at 1, so a start inside the box yields entry 0.
    /// </summary>
    private static bool SegmentHitsAabb(NetVector2 start, NetVector2 end, NetVector2 min, NetVector2 max, out float entry)
    {
        entry = 0f;
        var exit = 1f;
        var delta = end - start;
        if (!ClipAxis(start.X, delta.X, min.X, max.X, ref entry, ref exit)) return false;
        if (!ClipAxis(start.Y, delta.Y, min.Y, max.Y, ref entry, ref exit)) return false;
        return exit >= 0f && entry <= 1f;
    }

    private static bool ClipAxis(float start, float delta, float min, float max, ref float entry, ref float exit)
    {
        // An axis with almost no motion hits only if the start already lies inside that slab.
        if (MathF.Abs(delta) <= 0.00001f) return start >= min && start <= max;
        var first = (min - start) / delta;
        var second = (max - start) / delta;
        // A negative delta reverses the slab crossings, so the two values are swapped to keep
        // first as the entry.
        if (first > second) (first, second) = (second, first);
        entry = MathF.Max(entry, first);
        exit = MathF.Min(exit, second);
        return entry <= exit;
    }

    /// <summary>
    /// Finds the fraction at which the segment crosses the bound it moves toward on each axis. With
    /// start X 5, end X 15 and max X 10, the result is 0.5; a start already outside clamps the
    /// result to 0.
    /// </summary>
    private static float ExitFraction(NetVector2 start, NetVector2 end, NetVector2 min, NetVector2 max)
    {
        var delta = end - start;
        var fraction = 1f;
        if (delta.X > 0f) fraction = MathF.Min(fraction, (max.X - start.X) / delta.X);
        else if (delta.X < 0f) fraction = MathF.Min(fraction, (min.X - start.X) / delta.X);
        if (delta.Y > 0f) fraction = MathF.Min(fraction, (max.Y - start.Y) / delta.Y);
        else if (delta.Y < 0f) fraction = MathF.Min(fraction, (min.Y - start.Y) / delta.Y);
        return Math.Clamp(fraction, 0f, 1f);
    }

    private static bool PointInsideAabb(NetVector2 point, NetVector2 min, NetVector2 max) =>
        point.X >= min.X && point.X <= max.X && point.Y >= min.Y && point.Y <= max.Y;
}

public sealed class GridPathWorkspace
{
    /// <summary>
    /// Frontier priorities are integer costs; all three collections belong to one search at a time.
    /// </summary>
    internal readonly PriorityQueue<GridCell, int> Frontier = new();
    internal readonly Dictionary<GridCell, GridCell> CameFrom = new();
    internal readonly Dictionary<GridCell, int> Cost = new();
    /// <summary>
    /// Must be called before each new search, or entries from the last search remain.
    /// </summary>
    internal void Reset() { Frontier.Clear(); CameFrom.Clear(); Cost.Clear(); }
}
