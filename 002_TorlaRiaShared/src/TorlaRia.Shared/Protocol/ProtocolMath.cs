/*
 * Converts between direction vectors and eight-way facings, with positive Y meaning down.
 * FromDirection snaps a vector to the nearest 45-degree sector, and ToDirection returns that
 * sector's unit vector.
 */
using System;

namespace TorlaRia.Shared.Protocol;

public static class Facing8Math
{
    public static Facing8 FromDirection(NetVector2 direction, Facing8 fallback = Facing8.Down)
    {
        // Non-finite or near-zero vectors (length under 0.01) have no usable angle, so the
        // caller's fallback is returned.
        if (!direction.IsFinite || direction.LengthSquared < 0.0001f)
        {
            return fallback;
        }

        // Atan2 spans -π to π, so the rounded octant runs from -4 to 4. For example (1,1) gives
        // π/4, then 1, then DownRight, and both ±4 mean Left.
        var positiveOctant = (int)MathF.Round(MathF.Atan2(direction.Y, direction.X) / (MathF.PI / 4f));
        return positiveOctant switch
        {
            0 => Facing8.Right,
            1 => Facing8.DownRight,
            2 => Facing8.Down,
            3 => Facing8.DownLeft,
            4 or -4 => Facing8.Left,
            -3 => Facing8.UpLeft,
            -2 => Facing8.Up,
            -1 => Facing8.UpRight,
            _ => fallback,
        };
    }

    public static NetVector2 ToDirection(Facing8 facing)
    {
        return facing switch
        {
            Facing8.Down => new NetVector2(0f, 1f),
            Facing8.DownLeft => new NetVector2(-0.70710678f, 0.70710678f),
            Facing8.Left => new NetVector2(-1f, 0f),
            Facing8.UpLeft => new NetVector2(-0.70710678f, -0.70710678f),
            Facing8.Up => new NetVector2(0f, -1f),
            Facing8.UpRight => new NetVector2(0.70710678f, -0.70710678f),
            Facing8.Right => new NetVector2(1f, 0f),
            Facing8.DownRight => new NetVector2(0.70710678f, 0.70710678f),
            _ => new NetVector2(0f, 1f),
        };
    }
}
