/*
 * Immutable two-float vector with the length, normalisation, rotation and arithmetic helpers used
 * by the movement and grid code.
 */
namespace TorlaRia.Shared.Protocol;

/// <summary>Engine-free 2D vector shared by the simulation, the codec and both peers.</summary>
public readonly record struct NetVector2(float X, float Y)
{
    public static NetVector2 Zero => default;

    public bool IsFinite => float.IsFinite(X) && float.IsFinite(Y);
    public float LengthSquared => X * X + Y * Y;
    public float Length => MathF.Sqrt(LengthSquared);

    /// <summary>Unit vector, or <see cref="Zero"/> for a zero or non-finite vector.</summary>
    public NetVector2 Normalized()
    {
        var length = Length;
        // The 1e-6 floor and the finite check return Zero instead of dividing by a tiny, infinite
        // or NaN length. Very large finite components can also overflow LengthSquared to infinity
        // and end up here.
        return length > 1e-6f && float.IsFinite(length) ? new NetVector2(X / length, Y / length) : Zero;
    }

    public NetVector2 Rotated(float radians)
    {
        var cos = MathF.Cos(radians);
        var sin = MathF.Sin(radians);
        // Standard 2D rotation in which positive radians turn +X toward +Y; for example, (1,0)
        // rotated by π/2 gives about (0,1).
        return new NetVector2(X * cos - Y * sin, X * sin + Y * cos);
    }

    public static NetVector2 operator +(NetVector2 left, NetVector2 right) => new(left.X + right.X, left.Y + right.Y);
    public static NetVector2 operator -(NetVector2 left, NetVector2 right) => new(left.X - right.X, left.Y - right.Y);
    public static NetVector2 operator -(NetVector2 value) => new(-value.X, -value.Y);
    public static NetVector2 operator *(NetVector2 value, float scale) => new(value.X * scale, value.Y * scale);
    public static NetVector2 operator *(float scale, NetVector2 value) => new(value.X * scale, value.Y * scale);
    /// <summary>
    /// No guard here: dividing by zero gives infinite or NaN components, which IsFinite reports.
    /// </summary>
    public static NetVector2 operator /(NetVector2 value, float divisor) => new(value.X / divisor, value.Y / divisor);
}
