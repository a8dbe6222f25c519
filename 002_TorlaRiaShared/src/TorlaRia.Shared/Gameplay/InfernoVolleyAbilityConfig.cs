/*
 * Constant tuning for a timed volley of projectiles, each with a direct hit, a smaller area blast,
 * pushes, a stun and a falling-meteor presentation.
 */
namespace TorlaRia.Shared.Gameplay;

public static class InfernoVolleyAbilityConfig
{
    public const uint DurationTicks = 360;
    public const byte ShotCount = 10;
    /// <summary>
    /// Integer division: 360 / 10 gives 36 ticks between shots; a count that does not divide the
    /// duration evenly drops the remainder.
    /// </summary>
    public const uint ShotIntervalTicks = DurationTicks / ShotCount;
    public const ushort Damage = 42;
    public const ushort DamageOverTimeComboDamage = 63;
    public const float ProjectileSpeed = 720f;
    public const float ProjectileRadius = 34f;
    public const float ProjectileRange = 950f;
    public const float ImpactPushDistance = 30f;
    public const float BlastRadius = 90f;
    public const float BlastDamageMultiplier = 0.50f;
    public const float BlastPushDistance = 60f;
    public const uint StunTicks = 90;
    public const uint MeteorFallTicks = 24;
    public const float MeteorScatterRadius = 46f;
    public const float MeteorCoreFraction = 0.45f;
    public const float MeteorFallHeight = 420f;
}
