/*
 * Constant flame dash tuning; the per-tick step is derived, so 300 units over 9 ticks moves about
 * 33.3 units each tick.
 */
namespace TorlaRia.Shared.Gameplay;

public static class FlameDashAbilityConfig
{
    public const float Distance = 300f;
    public const uint DurationTicks = 9;
    public const float DistancePerTick = Distance / DurationTicks;
    public const uint RuneCooldownTicks = 360;
    public const uint RuneShieldDurationTicks = 210;
}
