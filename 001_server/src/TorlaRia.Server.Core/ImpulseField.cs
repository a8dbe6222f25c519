/*
 * Computes impulse velocities for bodies. Radial yields a push away from a center that weakens
 * linearly with distance, Clamp caps the magnitude and Step decays it each tick until it falls
 * below RestSpeed. Approach moves a velocity toward a target at a capped rate.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public static class ImpulseField
{
    /// <summary>
    /// Friction values are per-second rates fed to Step's exponential decay.
    /// </summary>
    public const float BlastFriction = 6.5f;
    public const float PullFriction = 4.0f;
    public const float RestSpeed = 4.0f;
    public const float StaggerSpeed = 120.0f;
    public const float MaxImpulseSpeed = 1400.0f;
    public const float CreatureAcceleration = 2_200f;
    public const float CreatureDeceleration = 2_800f;

    public static NetVector2 Step(NetVector2 impulse, float frictionPerSecond, float delta)
    {
        // Impulses at or under RestSpeed snap to zero instead of decaying forever.
        if (impulse.LengthSquared <= RestSpeed * RestSpeed) return default;
        // For example, friction 6.5 over 0.1 s multiplies by exp(-0.65) ≈ 0.522, so a speed of 100
        // becomes about 52.
        var next = impulse * MathF.Exp(-frictionPerSecond * delta);
        return next.LengthSquared <= RestSpeed * RestSpeed ? default : next;
    }

    public static NetVector2 Radial(NetVector2 center, NetVector2 bodyPosition, float radius, float strength)
    {
        if (radius <= 0f || strength == 0f) return default;
        NetVector2 delta = bodyPosition - center;
        float distance = delta.Length;
        if (distance >= radius) return default;
        // A body almost exactly at the center gets a fixed diagonal unit direction, which avoids
        // dividing by a near-zero distance.
        NetVector2 direction = distance > 0.001f
            ? delta / distance : new NetVector2(0.70710678f, 0.70710678f);
        // With radius 100, strength 800 and distance 25, the push is 800 × 0.75 = 600.
        return direction * (strength * (1f - distance / radius));
    }

    public static NetVector2 Clamp(NetVector2 impulse)
    {
        float speed = impulse.Length;
        return speed > MaxImpulseSpeed ? impulse / speed * MaxImpulseSpeed : impulse;
    }

    public static NetVector2 Approach(NetVector2 current, NetVector2 desired, float delta)
    {
        // The higher deceleration rate applies when the target is essentially zero.
        float acceleration = desired.LengthSquared > 0.0001f
            ? CreatureAcceleration : CreatureDeceleration;
        NetVector2 difference = desired - current;
        float distance = difference.Length;
        float maxStep = acceleration * delta;
        // Returns the target once it is within one step, otherwise moves a step of acceleration ×
        // delta toward it.
        return distance <= maxStep || distance < 0.00001f ? desired : current + difference / distance * maxStep;
    }
}
