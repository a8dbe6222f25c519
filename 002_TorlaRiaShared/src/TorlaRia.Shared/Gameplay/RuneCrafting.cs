/*
 * Decides how two rune stacks combine and scales a rune's stats by a potency factor.
 */
using System;

namespace TorlaRia.Shared.Gameplay;

public static class RuneCrafting
{
    public enum Outcome : byte { Refused = 0, TierUp = 1, Hybrid = 2, Reroll = 3 }
    public const byte MaxLevel = 2;
    public const float TierTwoPotency = 1.35f;
    public const float HybridPotency = 0.80f;

    /// <summary>
    /// Only non-empty, non-hybrid level-1 stacks combine: the same kind tiers up, different kinds
    /// sharing an ability become a hybrid, and otherwise the result is a reroll.
    /// </summary>
    public static Outcome Classify(RuneStack source, RuneStack target)
    {
        if (source.IsEmpty || target.IsEmpty) return Outcome.Refused;
        if (source.Level != 1 || target.Level != 1) return Outcome.Refused;
        if (source.IsHybrid || target.IsHybrid) return Outcome.Refused;
        if (source.Kind == target.Kind) return Outcome.TierUp;
        if (RuneDefinition.For(source.Kind).AbilityId != RuneDefinition.For(target.Kind).AbilityId) return Outcome.Reroll;
        return Outcome.Hybrid;
    }

    /// <summary>
    /// For example, 100 at 1.35 rounds to 135, and 0 is clamped up to 1.
    /// </summary>
    public static ushort Scale(int value, float potency) => (ushort)Math.Clamp((int)MathF.Round(value * potency), 1, 65_535);
    /// <summary>
    /// Rounds and floors at one tick, with no upper clamp.
    /// </summary>
    public static uint ScaleTicks(uint value, float potency) => Math.Max(1u, (uint)MathF.Round(value * potency));
    public static float ScaleLength(float value, float potency) => value * potency;
}
