/*
 * Playable rectangle math: the default arena copies the dungeon grid bounds, Clamp keeps a circle
 * inside, DistanceToPlayableEdge measures clearance, and SpawnPosition lays out ten points.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Shared.Simulation;

public enum ArenaBoundarySide
{
    Top,
    Bottom,
    Left,
    Right
}

/// <summary>Axis-aligned playable rectangle.</summary>
public readonly record struct ArenaConfig(NetVector2 Min, NetVector2 Max)
{
    public static ArenaConfig Default { get; } = new(WorldGridConfig.DungeonDefault.Origin, WorldGridConfig.DungeonDefault.Max);

    public float Width => Max.X - Min.X;
    public float Height => Max.Y - Min.Y;
    public NetVector2 Center => (Min + Max) * 0.5f;

    /// <summary>
    /// MathF.Max keeps each upper bound at or above the lower one, so an arena narrower than twice
    /// the radius pins the position to Min + radius instead of Math.Clamp throwing.
    /// </summary>
    public NetVector2 Clamp(NetVector2 position, float radius) => new(
        Math.Clamp(position.X, Min.X + radius, MathF.Max(Min.X + radius, Max.X - radius)),
        Math.Clamp(position.Y, Min.Y + radius, MathF.Max(Min.Y + radius, Max.Y - radius)));

    /// <summary>
    /// Negative once the circle crosses an edge; x 10 from Min.X with radius 16 gives -6.
    /// </summary>
    public float DistanceToPlayableEdge(NetVector2 position, float radius) => MathF.Min(
        MathF.Min(position.X - Min.X, Max.X - position.X),
        MathF.Min(position.Y - Min.Y, Max.Y - position.Y)) - radius;

    /// <summary>Two rows of five spawn points around the arena centre.</summary>
    public NetVector2 SpawnPosition(int slot)
    {
        // Math.Abs folds negative slots into 0–9; slot 0 sits at (-128, 0) from the centre and
        // slot 7 at (0, 64).
        var normalized = Math.Abs(slot % 10);
        return Center + new NetVector2((normalized % 5 - 2) * 64f, (normalized / 5) * 64f);
    }
}
