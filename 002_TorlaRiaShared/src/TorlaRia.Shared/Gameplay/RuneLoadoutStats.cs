/*
 * Computes magic damage stats from equipped rune sockets, and separately rebalances passive stats.
 * Calculate starts from a baseline and folds in each socket through AddSocket. AddSocket scales
 * the primary rune's stat bonus by the socket's potency and, for hybrids, the secondary rune's
 * bonus too, then adds them. The total is sanitized once, at the end. ForSocket runs the same path
 * for one socket, starting from neutral stats. RunePassiveBalance multiplies each percentage
 * except crit chance, which it leaves unchanged.
 */
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Shared.Gameplay;

public static class RuneLoadoutStats
{
    public static MagicDamageStats Calculate(
        IReadOnlyList<EquippedRune> equippedRunes,
        MagicDamageStats baseline = default)
    {
        MagicDamageStats total = baseline;
        foreach (EquippedRune socket in equippedRunes)
        {
            total = AddSocket(total, socket);
        }

        return total.Sanitized();
    }

    public static MagicDamageStats ForSocket(EquippedRune socket)
    {
        return AddSocket(MagicDamageStats.Neutral, socket).Sanitized();
    }

    public static float Potency(EquippedRune socket)
    {
        // A socket with a secondary kind gets HybridPotency whatever its level; a single-kind
        // socket gets TierTwoPotency from level 2 and 1 below that.
        return socket.SecondaryKind == RuneKind.None ? socket.Level >= 2 ? RuneCrafting.TierTwoPotency : 1f : RuneCrafting.HybridPotency;
    }

    private static MagicDamageStats AddSocket(MagicDamageStats stats, EquippedRune socket)
    {
        if (socket.IsEmpty)
        {
            return stats;
        }

        float potency = Potency(socket);
        stats = Fold(stats, RuneDefinition.For(socket.Kind).StatBonus, potency);
        if (socket.SecondaryKind != RuneKind.None)
        {
            stats = Fold(stats, RuneDefinition.For(socket.SecondaryKind).StatBonus, potency);
        }

        return stats;
    }

    private static MagicDamageStats Fold(MagicDamageStats stats, MagicDamageStats bonus, float potency)
    {
        return new MagicDamageStats(
            stats.NormalDamagePercent + Scale(bonus.NormalDamagePercent, potency),
            stats.DamageOverTimePercent + Scale(bonus.DamageOverTimePercent, potency),
            stats.CriticalDamagePercent + Scale(bonus.CriticalDamagePercent, potency),
            stats.CriticalHitChancePercent + Scale(bonus.CriticalHitChancePercent, potency),
            stats.TemporaryEffectDamagePercent + Scale(bonus.TemporaryEffectDamagePercent, potency),
            stats.ComboDamagePercent + Scale(bonus.ComboDamagePercent, potency));
    }

    /// <summary>
    /// Each bonus is rounded per rune before it is added, so a hybrid's two rounded bonuses can
    /// differ from rounding their sum.
    /// </summary>
    private static int Scale(int value, float potency) => (int)MathF.Round(value * potency);
}

public static class RunePassiveBalance
{
    public const float NormalMultiplier = 1.25f;
    public const float SpecializedMultiplier = 1.5f;

    public static MagicDamageStats Apply(MagicDamageStats baseline)
    {
        return new MagicDamageStats(
            Scale(baseline.NormalDamagePercent, NormalMultiplier),
            Scale(baseline.DamageOverTimePercent, SpecializedMultiplier),
            Scale(baseline.CriticalDamagePercent, SpecializedMultiplier),
            baseline.CriticalHitChancePercent,
            Scale(baseline.TemporaryEffectDamagePercent, SpecializedMultiplier),
            Scale(baseline.ComboDamagePercent, SpecializedMultiplier));
    }

    /// <summary>
    /// MathF.Round rounds halves to even: 3 times 1.5 gives 4.5, which is stored as 4.
    /// </summary>
    private static int Scale(int value, float multiplier) => (int)MathF.Round(value * multiplier);
}
