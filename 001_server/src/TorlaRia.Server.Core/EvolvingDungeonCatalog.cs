/*
 * Holds the dungeon's fixed tuning numbers and the small pure functions that turn level,
 * population, modifier steps and seeds into scales, counts, costs and picks. Every function clamps
 * or switches on its input, so out-of-range levels and steps fall back to the nearest valid value
 * and unknown enum values get a fixed fallback. Nothing here keeps state, apart from the shared
 * DefaultStages array, so results depend only on the arguments.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

/// <summary>
/// Server-authoritative tuning for the evolving dungeon: level scaling, creature limits,
/// hazard and healing-drop settings, modifier costs and the default stage definitions.
/// </summary>
public static class EvolvingDungeonCatalog
{
    /// <summary>
    /// Indexed directly by level; entry 0 is never read because levels are clamped to at least 1,
    /// and levels 1 and 2 both need 0 percent.
    /// </summary>
    private static readonly byte[] RequiredPercentByLevel = [0, 0, 10, 21, 33, 45, 56, 66, 74, 80, 85];

    public const byte MaxLevel = 10;
    public const uint StageDurationTicks = 5_400;
    public const uint RunDurationTicks = 21_600;
    /// <summary>
    /// With the 60 ticks per second implied by the tick comments, a run lasts 360 s and a stage 90
    /// s, so overtime starts at tick 16,200, one stage before the run ends.
    /// </summary>
    public const uint OvertimeStartsAtTick = RunDurationTicks - StageDurationTicks;
    public const uint TimedWaveIntervalTicks = 1_080;
    public const int DifficultyScalePoints = 400;
    public const float LevelOneHealthScale = 0.90f;
    public const float HealthScalePerLevel = 0.045f;
    public const float LevelOneDamageScale = 0.92f;
    public const float DamageScalePerLevel = 0.019f;
    public const float LevelOneCooldownScale = 1.06f;
    public const float CooldownScalePerLevel = 0.011f;
    public const float MaxPopulationHealthBonus = 4f;
    public const float MaxPopulationDamageBonus = 0.45f;
    public const ushort BaseCreaturePool = 260;
    // Populations stop scaling at 600.
    public const ushort MaxCreatures = 600;
    public const byte MaxCreaturesPerGroup = 30;
    public const byte MaxStageCreatures = 200;
    public const byte MaxSwiftPerStage = 120;
    public const byte MaxBrutePerStage = 120;
    public const byte MaxSpitterPerStage = 100;
    public const byte MaxMagePerStage = 100;
    public const byte MaxShamanPerStage = 100;
    public const byte MaxElitePercent = 40;
    public const byte ElitePercentStep = 5;
    public const int EliteCostPerStep = 2;
    public const byte BossShareOfElitesPercent = 5;
    public const float GlobalCreatureHealthMultiplier = 1.10f;
    public const float EliteHealthMultiplier = 2.6f;
    public const float EliteDamageMultiplier = 1.35f;
    public const float EliteRadiusMultiplier = 1.45f;
    public const float BossHealthMultiplier = 9f;
    public const float BossDamageMultiplier = 1.8f;
    public const float BossRadiusMultiplier = 1.3f;
    public const float BossDeathBlastRadius = 210f;
    public const ushort BossDeathBlastDamage = 26;
    public const uint BossDeathBlastTelegraphTicks = 36; // 0.6 s
    public const byte MaxHazardFrequencySteps = 3;
    public const byte MaxHazardDamageSteps = 3;
    public const byte MaxSpecialSkillSteps = 5;
    public const int SpecialSkillPercentPerStep = 20;
    public const int SpecialSkillStepCost = 2;
    public const int SpecialSkillBaseSharePercent = 40;
    public const int SpecialSkillMaxSharePercent = 100;
    public const uint MaxSpecialSkillCadenceShift = 2;
    public const uint MinSpecialSkillCadence = 2;
    // Base distinct-action cadences at zero special-skill steps.
    public const uint MageFieldCadence = 4;
    public const uint SpitterBurstCadence = 3;
    public const uint SwiftGuardCadence = 4;
    public const int HazardFrequencyPercentPerStep = 15;
    public const int HazardDamagePercentPerStep = 15;
    public const int HazardFrequencyStepCost = 2;
    public const int HazardDamageStepCost = 2;
    public const int MaxConcurrentHazards = 12;
    public const float MinHazardPlayerDistance = 210f;
    public const int HazardPlacementAttempts = 8;
    public const ushort HealthOrbChanceTenths = 60;
    public const int HealthOrbHealPercent = 20;
    public const float HealthOrbRadius = 40f;
    public const uint HealthOrbLifetimeTicks = 300; // 5 s
    public const byte MaxHealDropReductionSteps = 5;
    public const int HealDropReductionPercentPerStep = 20;
    public const int HealDropReductionStepCost = 2;
    public const uint ExplosionTelegraphTicks = 66;      // 1.1 s
    public const uint ExplosionVisibleTicks = 15;        // 0.25 s
    public const float ExplosionRadius = 132f;
    public const ushort ExplosionDamage = 11;
    public const uint BurningTelegraphTicks = 54;
    public const uint BurningLifetimeTicks = 240;        // 4 s
    public const uint BurningPulseIntervalTicks = 60;    // 1 s
    public const float BurningRadius = 76f;
    public const ushort BurningPulseDamage = 1;
    public const uint FissureTelegraphTicks = 54;
    public const uint FissureVisibleTicks = 45;
    public const float FissureRadius = 92f;
    public const ushort FissureDamage = 4;
    public const byte PoisonOrbCount = 6;
    public const float PoisonOrbSpeed = 590f;
    public const float PoisonOrbRange = 430f;
    public const float PoisonOrbRadius = 8f;
    public const ushort PoisonOrbDamage = 2;
    public const uint PoisonOrbSlowTicks = 36;           // 0.6 s
    public const byte FinaleGroupId = 21;
    public const int FinaleGuardPerStageCreatures = 14;
    public const int MinFinaleGuards = 3;
    public const int MaxFinaleGuards = 9;
    public const float FinaleGuardRingRadius = 210f;
    public const byte DefaultElitePercent = 5;
    public const byte AutomaticModifierMidpointSteps = 2;
    public const EditableModifierFlags AutomaticModifiers =
        EditableModifierFlags.Haste | EditableModifierFlags.Fortify | EditableModifierFlags.Frenzy | EditableModifierFlags.Aggression;

    /// <summary>
    /// A level of 0 reads the level-1 entry, and anything above 10 reads the level-10 entry.
    /// </summary>
    public static byte RequiredDifficultyPercentForLevel(byte level)
        => RequiredPercentByLevel[Math.Clamp((int)level, 1, MaxLevel)];
    /// <summary>
    /// Converts the percent into points out of 400; level 5 needs 45 percent, which is 180 points.
    /// </summary>
    public static ushort RequiredDifficultyPointsForLevel(byte level)
        => (ushort)Math.Ceiling(RequiredDifficultyPercentForLevel(level) * DifficultyScalePoints / 100.0);
    /// <summary>
    /// Expresses points as tenths of a percent of 400, clamped to 0 to 1000; 180 points gives 450.
    /// </summary>
    public static ushort DifficultyPercentTenths(int points)
        => (ushort)Math.Clamp((int)Math.Round(points * 1000.0 / DifficultyScalePoints), 0, 1000);
    /// <summary>
    /// At level 10 this gives 0.90 + 9 × 0.045 = 1.305; damage reaches 1.091 and cooldown falls to
    /// 0.961 on the next lines.
    /// </summary>
    public static float LevelHealthScale(byte level) => LevelOneHealthScale + (Math.Clamp((int)level, 1, MaxLevel) - 1) * HealthScalePerLevel;
    public static float LevelDamageScale(byte level) => LevelOneDamageScale + (Math.Clamp((int)level, 1, MaxLevel) - 1) * DamageScalePerLevel;
    public static float LevelCooldownScale(byte level) => LevelOneCooldownScale - (Math.Clamp((int)level, 1, MaxLevel) - 1) * CooldownScalePerLevel;
    public static float PopulationHealthScale(int creatureCount) => 1f + PopulationRatio(creatureCount) * MaxPopulationHealthBonus;
    public static float PopulationDamageScale(int creatureCount) => 1f + PopulationRatio(creatureCount) * MaxPopulationDamageBonus;
    /// <summary>
    /// Rises linearly from 0 at 260 creatures or fewer to 1 at 600 (260 + 340); at 430 the ratio is
    /// 0.5, giving health 3.0 and damage 1.225.
    /// </summary>
    private static float PopulationRatio(int creatureCount) => Math.Clamp((creatureCount - BaseCreaturePool) / 340f, 0f, 1f);

    /// <summary>
    /// Any stage not listed, including stage one, gets no hazard bursts.
    /// </summary>
    public static int DefaultHazardBurstCount(DungeonStageSlot stage) => stage switch
    {
        DungeonStageSlot.StageTwo => 1,
        DungeonStageSlot.StageThree => 2,
        DungeonStageSlot.Inferno => 7,
        _ => 0,
    };

    /// <summary>
    /// Each reduction step removes 20 percent of the base chance; 2 steps give 60 × 0.6 = 36
    /// tenths, 5 steps give 0, and negative steps are treated as 0.
    /// </summary>
    public static ushort HealthOrbChanceTenths_AfterReduction(int reductionSteps)
    {
        int percent = Math.Clamp(reductionSteps, 0, MaxHealDropReductionSteps)
            * HealDropReductionPercentPerStep;
        return (ushort)Math.Clamp(
            (int)MathF.Round(HealthOrbChanceTenths * (1f - percent / 100f)),
            0,
            HealthOrbChanceTenths);
    }
    /// <summary>
    /// One guard per 14 stage creatures, kept between 3 and 9: 42 creatures give 3, 20 give 1
    /// raised to 3, and 200 give 14 cut to 9. An empty final stage has no guards.
    /// </summary>
    public static int FinaleGuardCount(EditableStageDefinition finalStage)
    {
        if (finalStage.CreatureCount == 0) return 0;
        return Math.Clamp(finalStage.CreatureCount / FinaleGuardPerStageCreatures,
            MinFinaleGuards, MaxFinaleGuards);
    }

    /// <summary>
    /// Integer math rounds down: 1 step gives share 52 and shift 0, 3 steps give 76 and shift 1,
    /// and 5 steps give 100 and shift 2.
    /// </summary>
    public static (int SharePercent, uint CadenceShift) SpecialSkillProfile(byte steps)
    {
        int clamped = Math.Clamp((int)steps, 0, MaxSpecialSkillSteps);
        int share = SpecialSkillBaseSharePercent
            + (SpecialSkillMaxSharePercent - SpecialSkillBaseSharePercent)
            * clamped / MaxSpecialSkillSteps;
        uint shift = (uint)(MaxSpecialSkillCadenceShift * clamped / MaxSpecialSkillSteps);
        return (share, shift);
    }

    // Live-cap cost per archetype: 1-2-3-3-3.
    public static int UnitCost(CreatureArchetype archetype) => archetype switch
    {
        CreatureArchetype.SwiftHunter => 1,
        CreatureArchetype.Spitter => 2,
        CreatureArchetype.Brute => 3,
        CreatureArchetype.ArcaneMage => 3,
        CreatureArchetype.SupportShaman => 3,
        _ => int.MaxValue,
    };

    /// <summary>
    /// The three default stages all use DefaultElitePercent and no modifier flags, and the first
    /// two are identical.
    /// </summary>
    public static readonly EditableStageDefinition[] DefaultStages =
    [
        new(30, 20, 10,  8,  6, 0,                          0, 0, 0, 0, 0, EditableModifierFlags.None, DefaultElitePercent, 0, 0),
        new(30, 20, 10,  8,  6, 0,                          0, 0, 0, 0, 0, EditableModifierFlags.None, DefaultElitePercent, 0, 0),
        new(42, 26, 22, 12, 10, 0,                          0, 0, 0, 0, 0, EditableModifierFlags.None, DefaultElitePercent, 0, 0),
    ];

    /// <summary>
    /// Each of the four step counts at 2 or more turns on its own flag, so the result is always a
    /// subset of AutomaticModifiers.
    /// </summary>
    public static EditableModifierFlags DeriveAutomaticModifiers(EditableStageDefinition stage)
    {
        EditableModifierFlags flags = EditableModifierFlags.None;
        if (stage.SpeedSteps >= AutomaticModifierMidpointSteps) flags |= EditableModifierFlags.Haste;
        if (stage.HealthSteps >= AutomaticModifierMidpointSteps) flags |= EditableModifierFlags.Fortify;
        if (stage.DamageSteps >= AutomaticModifierMidpointSteps) flags |= EditableModifierFlags.Frenzy;
        if (stage.AttackFrequencySteps >= AutomaticModifierMidpointSteps) flags |= EditableModifierFlags.Aggression;
        return flags;
    }

    /// <summary>
    /// Matches a single flag exactly, so None, combined flags and unlisted flags cost 0.
    /// </summary>
    public static int ModifierCost(EditableModifierFlags flag) => flag switch
    {
        EditableModifierFlags.Haste => 2,
        EditableModifierFlags.Fortify => 2,
        EditableModifierFlags.Frenzy => 2,
        EditableModifierFlags.Aggression => 3,
        EditableModifierFlags.HunterDash => 3,
        EditableModifierFlags.HeavyShockwave => 3,
        EditableModifierFlags.SporeVolley => 3,
        EditableModifierFlags.ChillingSpores => 3,
        _ => 0,
    };

    // Deterministic weighted pick from a seed, optionally skipping one rune.
    public static ushort WeightedRuneRoll(uint seed, IReadOnlyList<ushort> weights, ushort excludedRune = 0)
    {
        // Weight i belongs to rune i + 1, so rune 0 means "none", and an excludedRune of 0 skips
        // nothing.
        int total = 0;
        for (int i = 0; i < weights.Count; ++i) if (i + 1 != excludedRune) total += weights[i];
        // When nothing else has weight, the excluded rune is returned if it has weight of its own;
        // otherwise the result is 0.
        if (total <= 0)
            return excludedRune != 0 && excludedRune <= weights.Count && weights[excludedRune - 1] > 0 ? excludedRune : (ushort)0;

        // Walks the cumulative weights; with weights [3, 0, 5] the total is 8, and a cursor of 4
        // drops to 1, stays 1, then goes to -4, picking rune 3. A zero weight can never push the
        // cursor below zero, so such runes are never picked.
        int cursor = (int)(Mix32(seed) % (uint)total);
        for (int i = 0; i < weights.Count; ++i)
        {
            if (i + 1 == excludedRune) continue;
            cursor -= weights[i];
            if (cursor < 0) return (ushort)(i + 1);
        }
        return 0;
    }

    /// <summary>
    /// Scrambles the bits with alternating xor-shift and multiply steps, so neighbouring seeds give
    /// unrelated values while the same seed always gives the same value.
    /// </summary>
    internal static uint Mix32(uint value)
    {
        unchecked
        {
            value ^= value >> 16;
            value *= 0x7FEB352Du;
            value ^= value >> 15;
            value *= 0x846CA68Bu;
            value ^= value >> 16;
            return value;
        }
    }
}
