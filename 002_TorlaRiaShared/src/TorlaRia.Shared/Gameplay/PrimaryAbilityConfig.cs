namespace TorlaRia.Shared.Gameplay;

/// <summary>
/// Shared tuning for the universal primary magic. Keeping these values in the
/// shared assembly prevents the client preview from drifting away from the
/// authoritative server simulation.
/// </summary>
public static class PrimaryAbilityConfig
{
    public const ushort Id = 1;
    public const ushort VisualId = 100;
    public const ushort ManaCost = 0;
    public const uint CooldownTicks = 18;
    public const ushort Damage = 22;
    public const float ProjectileSpeed = 1450f;
    public const float ProjectileRadius = 12f;
    public const float ProjectileRange = 1100f;
    /// <summary>
    /// Close-target bonus on the existing primary-cast rhythm. The distance falloff
    /// is identical to the Runas primary path, so Runas only add their own effects.
    /// </summary>
    public const float BaseProximityDamageBonus = 0.50f;
    public const float BaseProximityPushDistance = 18f;
    public const float BossPushMultiplier = 0.35f;
    public const float FinalBossPushMultiplier = 0f;
}
