/*
 * Turns movement status flags into a single speed multiplier.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Shared.Gameplay;

/// <summary>
/// Source unique des status de mouvement.
/// </summary>
public static class MovementStatusConfig
{
    public const float SlowSpeedMultiplier = 0.62f;
    public const float HeavySlowSpeedMultiplier = 0.32f;

    public static float SpeedMultiplier(PlayerStatusFlags flags)
    {
        // Heavy slow is checked first, so flags carrying both slows yield 0.32 rather than 0.62.
        if (flags.HasFlag(PlayerStatusFlags.HeavySlowed)) return HeavySlowSpeedMultiplier;
        if (flags.HasFlag(PlayerStatusFlags.Slowed)) return SlowSpeedMultiplier;
        return 1f;
    }
}
