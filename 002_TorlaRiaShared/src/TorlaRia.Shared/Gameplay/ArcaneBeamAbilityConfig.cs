/*
 * Declares the ways an ability can pick its target, and the arcane beam's fixed tuning: mana
 * drain, muzzle offset, range, radius, pulse timing and damage, stale-aim limit.
 */
namespace TorlaRia.Shared.Gameplay;

public enum AbilityTargetMode : byte
{
    Direction,
    Self,
    GroundPoint,
    Automatic,
    ChannelDirection
}

public static class ArcaneBeamAbilityConfig
{
    public const int ManaDrainFixedPerTick = 80;
    public const float MuzzleOffset = 35f;
    public const float Range = 440f;
    public const float Radius = 8f;
    public const uint PulseIntervalTicks = 5;
    public const ushort PulseDamage = 2;
    public const uint StaleAimTicks = 15;
}
