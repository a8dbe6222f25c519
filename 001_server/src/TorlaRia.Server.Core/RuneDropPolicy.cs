/*
 * Decides server-side rune drops. Each slot's award chance comes from level, difficulty and kill
 * counts. Each slot is rolled with a deterministic hash of run, player and slot. Candidate runes
 * are weighted by how many of their requirements were met, and FinalRuneChanceTenths turns weights
 * and slot chances into one rune's overall drop chance. Chances are in tenths of a percent, so
 * 1000 means certain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaRia.Shared.Gameplay;

namespace TorlaRia.Server.Core;

public static class RuneDropPolicy
{
    private const uint DropSalt = 0x2545_F491u;

    public const int SlotCount = 6;
    /// <summary>
    /// Level is clamped into 1..MaxLevel first, so any level below ExpandedCapLevel, including zero
    /// or negative, gets EarlyCap.
    /// </summary>
    public static int CapForLevel(int level) => Math.Clamp(level, 1, EvolvingDungeonCatalog.MaxLevel) >= RuneDropBalance.ExpandedCapLevel ? RuneDropBalance.LateCap : RuneDropBalance.EarlyCap;

    /// <summary>
    /// Without a pool each slot still gets an entry, but with chance 0.
    /// </summary>
    public static ushort[] SlotChances(int level, int difficultyPercentTenths, int eliteKills, int bossKills,
        int fullyQualifiedRunes, bool hasPool) =>
        Enumerable.Range(0, CapForLevel(level))
            .Select(slot => hasPool ? SlotChanceTenths(slot, difficultyPercentTenths, eliteKills, bossKills, fullyQualifiedRunes) : (ushort)0).ToArray();

    /// <summary>Tenths of one percent.</summary>
    public static ushort SlotChanceTenths(int slotIndex, int difficultyPercentTenths, int eliteKills, int bossKills,
        int fullyQualifiedRunes = 0)
    {
        if (slotIndex is < 0 or >= SlotCount) return 0;
        if (slotIndex == 0) return 1000;
        // Difficulty is clamped to 0..1000 tenths, so 1000 adds 100 times the coefficient, and
        // boss kills count at most once.
        var pct = RuneDropBalance.BaseQualityPercent + RuneDropBalance.DifficultyPercentCoefficient * Math.Clamp(difficultyPercentTenths, 0, 1000) / 10.0 +
            RuneDropBalance.EliteQualityPercent * Math.Clamp(eliteKills, 0, RuneDropBalance.MaximumCountedElites) + RuneDropBalance.BossQualityPercent * Math.Clamp(bossKills, 0, 1) + RuneDropBalance.FullConditionQualityPercent * Math.Clamp(fullyQualifiedRunes, 0, RuneDropBalance.MaximumFullConditionBonuses);
        // The capped percent is scaled by the slot multiplier, then by 10: 12.5% at multiplier 1.0
        // gives 125.
        return (ushort)Math.Round(Math.Clamp(pct, 0, RuneDropBalance.MaximumQualityPercent) * SlotMultipliers[slotIndex] * 10.0);
    }

    /// <summary>
    /// The hash modulo 1000 is compared with the chance, so 250 wins on 250 of 1000 residues, and
    /// the same run, player and slot always roll alike.
    /// </summary>
    public static bool SlotAwards(uint runId, uint playerEntityId, int slotIndex, ushort chanceTenths) =>
        chanceTenths != 0 && Mix32(runId ^ playerEntityId ^ (uint)(slotIndex * unchecked((int)0x9E3779B9)) ^ DropSalt) % 1000 < chanceTenths;

    /// <summary>
    /// A different slot multiplier keeps this seed's hash input distinct from the award roll's.
    /// </summary>
    public static uint SelectionSeed(uint runId, uint playerEntityId, int slotIndex) =>
        Mix32(runId ^ playerEntityId ^ (uint)(slotIndex * unchecked((int)0x85EBCA6B)) ^ DropSalt);

    public static ushort Weight(int requirementsMet, int requirementsTotal)
    {
        if (requirementsTotal <= 0 || requirementsMet <= 0) return 0;
        // Partial matches grow linearly with the met count, while meeting every requirement
        // switches to a base plus per-requirement weight.
        return requirementsMet < requirementsTotal ? (ushort)(RuneDropBalance.PartialWeightPerRequirement * requirementsMet) : (ushort)(RuneDropBalance.FullBaseWeight + RuneDropBalance.FullWeightPerRequirement * requirementsTotal);
    }

    public static ushort FinalRuneChanceTenths(int targetIndex, IReadOnlyList<ushort> weights, IReadOnlyList<ushort> chances)
    {
        if (targetIndex < 0 || targetIndex >= weights.Count || weights[targetIndex] == 0) return 0;
        var totalWeight = weights.Sum(value => value);
        // state[i] is the chance that rune i was the last pick, and the extra entry means nothing
        // picked yet. Mass that picks the target is dropped, so the leftover sum is the chance it
        // never drops.
        var state = new double[weights.Count + 1];
        state[weights.Count] = 1.0;
        foreach (var chance in chances)
        {
            var nextState = new double[state.Length];
            var drop = chance / 1000.0;
            for (var progress = 0; progress < state.Length; progress++)
            {
                nextState[progress] += state[progress] * (1.0 - drop);
                var remainingWeight = totalWeight - (progress < weights.Count ? weights[progress] : 0);
                // If only the previous rune has weight, a drop selects nothing and the state
                // stays.
                if (remainingWeight == 0)
                {
                    if (progress != targetIndex) nextState[progress] += state[progress] * drop;
                    continue;
                }
                for (var selected = 0; selected < weights.Count; selected++)
                {
                    // A pick never repeats the previous rune, whose weight is already left out of
                    // the divisor.
                    if (selected == progress || selected == targetIndex || weights[selected] == 0) continue;
                    nextState[selected] += state[progress] * drop * weights[selected] / remainingWeight;
                }
            }
            state = nextState;
        }
        return (ushort)Math.Clamp((int)Math.Round((1.0 - state.Sum()) * 1000.0), 0, 1000);
    }

    private static uint Mix32(uint value)
    {
        value ^= value >> 16;
        value *= 0x7FEB352Du;
        value ^= value >> 15;
        value *= 0x846CA68Bu;
        value ^= value >> 16;
        return value;
    }

    private static readonly double[] SlotMultipliers = { 1.0, RuneDropBalance.SecondSlotMultiplier, RuneDropBalance.ThirdSlotMultiplier, RuneDropBalance.FourthSlotMultiplier, RuneDropBalance.FifthSlotMultiplier, RuneDropBalance.SixthSlotMultiplier };
}
