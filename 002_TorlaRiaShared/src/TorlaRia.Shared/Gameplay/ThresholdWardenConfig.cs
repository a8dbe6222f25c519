/*
 * Constant tuning for one enemy: health, body radius and speed, a melee attack with windup, a dash
 * limited to a distance band with its own recovery, and a dodge whose look-ahead and reaction
 * times are in seconds while its other timings are in ticks.
 */
namespace TorlaRia.Shared.Gameplay;

/// <summary>
/// Authoritative Threshold Warden tuning. Values are retail-equivalent world
/// distances and ticks; players receive no combat bonus.
/// </summary>
public static class ThresholdWardenConfig
{
    public const bool ControlImmune = true;
    public const ushort Health = 520;
    public const float Radius = 29f;
    public const float Speed = 255f;
    public const ushort MeleeDamage = 26;
    public const uint AttackCooldownTicks = 50;
    public const uint MeleeWindupTicks = 24;
    public const float MeleeRange = 94f;
    /// <summary>
    /// The 155–270 dash band starts above the 94 melee range, so the two bands never overlap.
    /// </summary>
    public const float DashMinRange = 155f;
    public const float DashMaxRange = 270f;
    public const uint DashDurationTicks = 18;
    public const float DashSpeedMultiplier = 3.1f;
    public const ushort DashDamage = 18;
    public const uint DashCooldownTicks = 150;
    public const uint DodgeCooldownTicks = 180;
    public const uint DodgeDurationTicks = 12;
    public const float DodgeSpeedMultiplier = 2.4f;
    public const float DodgeLookAheadSeconds = 0.45f;
    public const float DodgeReactionSeconds = 0.14f;
    public const uint DashRecoveryTicks = 20;
}
