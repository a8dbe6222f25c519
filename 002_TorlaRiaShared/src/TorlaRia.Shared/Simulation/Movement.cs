/*
 * Shared movement math: ComputeVelocity steps a velocity toward the target speed set by the input,
 * and ResolveFacing picks a four-way facing from an aim vector.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Shared.Simulation;

public sealed record MovementConfig(float MaxSpeed, float Acceleration, float Deceleration, float CollisionRadius)
{
    /// <summary>
    /// Arguments in order: max speed, acceleration, deceleration and collision radius.
    /// ComputeVelocity does not read the radius.
    /// </summary>
    public static MovementConfig Default { get; } = new(280f, 2400f, 3000f, 18f);
}

/// <summary>Movement integration shared by client prediction and the server.</summary>
public static class MovementModel
{
    public static NetVector2 ComputeVelocity(NetVector2 velocity, NetVector2 move, float delta, MovementConfig config)
    {
        // Inputs longer than 1 are normalised while shorter ones keep their length, so a
        // half-length move vector targets half of MaxSpeed.
        var direction = move.LengthSquared > 1f ? move.Normalized() : move;
        var target = direction * config.MaxSpeed;
        var rate = direction.LengthSquared > 0f ? config.Acceleration : config.Deceleration;
        var difference = target - velocity;
        var step = rate * delta;
        // Moves by at most rate × delta toward the target and snaps to it once within that step.
        // Example with Default and delta 0.05: from rest with move (1,0) the step is 120, so the
        // speed goes 120, then 240, then 280.
        return difference.Length <= step ? target : velocity + difference.Normalized() * step;
    }

    /// <summary>Four-way facing of an aim; <paramref name="deadZone"/> is the hysteresis in degrees that keeps the current facing near a diagonal.</summary>
    public static Facing4 ResolveFacing(Facing4 current, NetVector2 aim, float deadZone = 0f)
    {
        if (!aim.IsFinite || aim.LengthSquared < 0.0001f) return current;
        var angle = MathF.Atan2(aim.Y, aim.X) * (180f / MathF.PI);
        var currentAngle = current switch { Facing4.Right => 0f, Facing4.Down => 90f, Facing4.Left => 180f, _ => -90f };
        // Smallest angle between the aim and the current facing, from 0 to 180 degrees; Down is
        // +90, so +Y points down. With deadZone 10, a Right facing and an aim at 50 degrees give
        // an offset of 50 ≤ 55, so the facing stays Right.
        var offset = MathF.Abs((angle - currentAngle + 540f) % 360f - 180f);
        if (offset <= 45f + deadZone) return current;
        // When |X| equals |Y| the vertical branch wins.
        return MathF.Abs(aim.X) > MathF.Abs(aim.Y)
            ? aim.X < 0f ? Facing4.Left : Facing4.Right
            : aim.Y < 0f ? Facing4.Up : Facing4.Down;
    }
}
