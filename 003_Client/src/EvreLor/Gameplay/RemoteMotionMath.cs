namespace EvreLor.Gameplay;

public static class RemoteMotionMath
{
    /// <summary>
    /// angularVelocity is caller-held state carried between frames and zeroed on arrival. The
    /// result is wrapped to [-π, π].
    /// </summary>
    public static float SmoothFacingWithMomentum(float current, float target, float delta,
        ref float angularVelocity)
    {
        // Clamped so one long frame cannot move the facing or velocity far.
        var dt = System.Math.Clamp(delta, 0f, 0.05f);
        // IEEERemainder wraps the error into [-π, π], so rotation always goes the shorter way.
        var shortestError = System.MathF.IEEERemainder(target - current,
            System.MathF.Tau);
        // Desired angular speed from distance: it eases to zero near the target and is capped
        // at one full turn per second far away.
        var desiredVelocity = System.Math.Clamp(shortestError * 10f,
            -System.MathF.Tau, System.MathF.Tau);
        // Acceleration is capped at 24 rad/s², about 0.4 rad/s of change per 60 fps frame.
        var angularAcceleration = System.Math.Clamp(desiredVelocity - angularVelocity,
            -24f * dt, 24f * dt);
        angularVelocity += angularAcceleration;

        var step = angularVelocity * dt;
        // Do not overshoot or oscillate around the server yaw. Once the step reaches
        // the target, snap to it and clear the momentum for the next facing change.
        if (System.MathF.Abs(step) >= System.MathF.Abs(shortestError) &&
            step * shortestError >= 0f)
        {
            angularVelocity = 0f;
            return target;
        }

        return System.MathF.IEEERemainder(current + step, System.MathF.Tau);
    }

    public static float SmoothFacingAngle(float current, float target, float delta)
    {
        var dt = System.Math.Clamp(delta, 0f, 0.05f);
        // Shortest-path rotate toward target with an exponential follow; never overshoots.
        var step = System.MathF.IEEERemainder(target - current, System.MathF.Tau) *
            (1f - System.MathF.Exp(-12f * dt));
        // The turn rate is capped at one full turn per second. At 60 fps, the exponential term
        // covers 1 - e^(-0.2) ≈ 0.18 of the error.
        step = System.Math.Clamp(step, -System.MathF.Tau * dt,
            System.MathF.Tau * dt);
        return System.MathF.IEEERemainder(current + step, System.MathF.Tau);
    }

    // Tick extrapolation easing: constant speed for the first three 60Hz ticks, then a
    // bounded cubic ease-out up to six ticks, continuous at the three-tick boundary.
    public static float ExtrapolationSeconds(double extraTicks)
    {
        // Ticks past six give the same 0.075 s; negative ticks give zero.
        var t = (float)System.Math.Clamp(extraTicks, 0d, 6d);
        if (t <= 3f)
        {
            return t / 60f;
        }

        var x = (t - 3f) / 3f; // 0..1 across the eased tail
        // Integral of s(x) = 1 - 3x^2 + 2x^3, an inverted smoothstep with s(0)=1 and s(1)=0.
        var x3 = x * x * x;
        // At x = 1 the tail adds 3 × 0.5 = 1.5 ticks, so six ticks extrapolate 4.5 ticks, or 0.075
        // s.
        var distanceTicks = 3f + 3f * (x - x3 + 0.5f * x3 * x);
        return distanceTicks / 60f;
    }
}
