/*
 * Constant tuning for a fire nova: a telegraphed circle within cast range that hits once, pushes
 * targets away and then deals damage over time.
 */
namespace TorlaRia.Shared.Gameplay;

public static class FireNovaAbilityConfig
{
    public const float CastRange = 700f;
    public const float Radius = 160f;
    public const uint TelegraphTicks = 18;
    public const float PushDistance = 110f;
    public const ushort InitialDamage = 20;
    public const ushort DamageOverTimeDamage = 4;
    public const byte DamageOverTimeTickCount = 4;
    public const uint DamageOverTimeTickIntervalTicks = 60;
    /// <summary>
    /// Four ticks spaced 60 ticks apart add up to exactly this 240-tick duration, so change the
    /// count, interval and duration together.
    /// </summary>
    public const uint DamageOverTimeDurationTicks = 240;
}
