namespace TorlaRia.Server.Core;

/// <summary>Same bits as the shared <c>DungeonStageModifier</c>; the low nibble is derived automatically from the steps.</summary>
[Flags]
public enum EditableModifierFlags : ushort
{
    /// <summary>
    /// Bits 0-3 match AutomaticModifiers and are derived from the steps; bits 4-7 are chosen in the
    /// editor.
    /// </summary>
    None = 0,
    Haste = 1 << 0,
    Fortify = 1 << 1,
    Frenzy = 1 << 2,
    Aggression = 1 << 3,
    HunterDash = 1 << 4,
    HeavyShockwave = 1 << 5,
    SporeVolley = 1 << 6,
    ChillingSpores = 1 << 7,
}

/// <summary>One editable stage of the evolving dungeon: creature counts and the difficulty steps the editor sets.</summary>
public record struct EditableStageDefinition(
    byte SwiftCount,
    byte BruteCount,
    byte SpitterCount,
    byte MageCount,
    byte ShamanCount,
    byte SpeedSteps,
    byte HealthSteps,
    byte DamageSteps,
    byte AttackFrequencySteps,
    byte HazardFrequencySteps,
    byte HazardDamageSteps,
    EditableModifierFlags Modifiers,
    byte ElitePercent,
    byte SpecialSkillSteps,
    byte HealDropReductionSteps)
{
    /// <summary>
    /// Summed as int, so five full bytes cannot wrap. IsValid also caps the sum at 200, below the
    /// 540 the per-type caps would allow.
    /// </summary>
    public readonly int CreatureCount => SwiftCount + BruteCount + SpitterCount + MageCount + ShamanCount;

    // Step caps are the ranges the editor accepts (speed 0-40 %, health 0-60 %, damage 0-45 %, attack frequency 0-40 %).
    public readonly bool IsValid =>
        SwiftCount <= EvolvingDungeonCatalog.MaxSwiftPerStage &&
        BruteCount <= EvolvingDungeonCatalog.MaxBrutePerStage &&
        SpitterCount <= EvolvingDungeonCatalog.MaxSpitterPerStage &&
        MageCount <= EvolvingDungeonCatalog.MaxMagePerStage &&
        ShamanCount <= EvolvingDungeonCatalog.MaxShamanPerStage &&
        CreatureCount <= EvolvingDungeonCatalog.MaxStageCreatures &&
        SpeedSteps <= 4 && HealthSteps <= 4 && DamageSteps <= 3 && AttackFrequencySteps <= 4 &&
        HazardFrequencySteps <= EvolvingDungeonCatalog.MaxHazardFrequencySteps &&
        HazardDamageSteps <= EvolvingDungeonCatalog.MaxHazardDamageSteps &&
        ElitePercent <= EvolvingDungeonCatalog.MaxElitePercent &&
        ElitePercent % EvolvingDungeonCatalog.ElitePercentStep == 0 &&
        SpecialSkillSteps <= EvolvingDungeonCatalog.MaxSpecialSkillSteps &&
        HealDropReductionSteps <= EvolvingDungeonCatalog.MaxHealDropReductionSteps;
}

/// <summary>The account's evolving dungeon at one level: its three stages and the difficulty they cost.</summary>
public sealed record EvolvingDungeonBlueprint(
    byte Level,
    IReadOnlyList<EditableStageDefinition> Stages,
    ushort SpentDifficulty,
    bool IsCommitted,
    uint Revision)
{
    /// <summary>
    /// ToArray gives each blueprint its own stages, so edits never reach DefaultStages. A new
    /// blueprint is level 1 with nothing spent, uncommitted, at revision 1.
    /// </summary>
    public static EvolvingDungeonBlueprint CreateInitial() =>
        new(1, EvolvingDungeonCatalog.DefaultStages.ToArray(), 0, false, 1);
}
