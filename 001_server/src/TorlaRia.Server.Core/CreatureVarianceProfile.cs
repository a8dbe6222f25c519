namespace TorlaRia.Server.Core;

/// <summary>
/// Deterministic per-entity variance profile applied once at spawn. The same
/// run always produces the same profile for every slot, so lineups are
/// identical whenever a stable runId is supplied.
/// </summary>
public static class CreatureVarianceProfile
{
    private const uint VarianceSalt = 0xC2B2AE35;
    public const float SpreadFraction = 0.10f;
    public const float CadenceSpreadFraction = 0.15f;

    /// <summary>
    /// A deterministic variance signal in [-1, 1] for the given run and slot.
    /// </summary>
    public static float Resolve(uint runId, uint slotId)
    {
        // The multiply binds before the XORs. Remainder 0..2000 maps to -1..1 in steps of 0.001: 0
        // gives -1, 1000 gives 0.
        var signal = Mix32(runId ^ slotId * 668265263u ^ VarianceSalt) % 2001;
        return signal / 1000.0f - 1.0f;
    }

    public static float HealthScale(float variance)
    {
        return 1.0f + SpreadFraction * variance;
    }

    public static float DamageScale(float variance)
    {
        return 1.0f + SpreadFraction * variance;
    }

    public static float RadiusScale(float variance)
    {
        return 1.0f + SpreadFraction * variance;
    }

    /// <summary>
    /// Inverted relative to the others, so high variance is 10% slower while health, damage and
    /// radius are 10% larger.
    /// </summary>
    public static float SpeedScale(float variance)
    {
        return 1.0f - SpreadFraction * variance;
    }

    public static float AttackCadenceScale(float variance)
    {
        // Cadence spreads wider, over 0.85..1.15.
        return 1.0f + CadenceSpreadFraction * variance;
    }

    private static uint Mix32(uint value)
    {
        value ^= value >> 16;
        value *= 0x7FEB352D;
        value ^= value >> 15;
        value *= 0x846CA68B;
        value ^= value >> 16;

        return value;
    }
}
