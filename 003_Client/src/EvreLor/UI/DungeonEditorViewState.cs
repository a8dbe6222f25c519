using System;
using System.Collections.Generic;
using System.Linq;
using TorlaRia.Shared.Gameplay;

namespace EvreLor.UI;

/// <summary>Stable symbolic mutation identifiers exposed by the restart/check actions.</summary>
public enum DungeonEditorMutationKind : byte
{
    /// <summary>
    /// Values are explicit so adding or reordering members never shifts existing ones, and the byte
    /// backing limits them to 0–255.
    /// </summary>
    FastCreature = 0, HeavyCreature = 1, RangedCreature = 2, MageCreature = 3, ShamanCreature = 4,
    Speed = 5, Vitality = 6, Damage = 7, HazardFrequency = 8, HazardDamage = 9,
    AttackFrequency = 10, Haste = 11, Fortify = 12, Frenzy = 13, Aggression = 14,
    Elite = 15, SideSkill = 16, HealDropReduction = 17,
}

/// <summary>One editor intent of a stage: a step by <see cref="Delta"/> or a jump to <see cref="AbsoluteValue"/>.</summary>
public readonly record struct DungeonEditorMutation(DungeonEditorMutationKind Kind, byte StageIndex, int Delta = 0, int? AbsoluteValue = null);

/// <summary>What the dungeon editor panel shows, built from the server's editor state.</summary>
public sealed class DungeonEditorViewState
{
    public byte Level { get; init; } = 1;
    public byte MaxLevel { get; init; } = 10;
    public string StatusText { get; init; } = string.Empty;
    public bool IsLocked { get; init; }
    public bool IsTestRunning { get; init; }
    /// <summary>
    /// Derived on the client rather than sent: a locked editor and a test already running each
    /// block a new test.
    /// </summary>
    public bool CanTest => !IsLocked && !IsTestRunning;
    public bool CanCommit { get; init; }
    public bool CanStart { get; init; }
    public bool CanRestorePreviousSettings { get; init; }
    public bool MatchesPreviousSettings { get; init; }
    public float RequiredDifficultyPercent { get; init; }
    public float SpentDifficultyPercent { get; init; }
    /// <summary>
    /// Clamped so overspending shows zero remaining; required 40 and spent 45 gives 0, not -5.
    /// </summary>
    public float RemainingDifficultyPercent => MathF.Max(0f, RequiredDifficultyPercent - SpentDifficultyPercent);
    public int CreatureTotal { get; init; }
    public int CreatureCapacity { get; init; }
    public float PopulationHealthBonusPercent { get; init; }
    public float PopulationDamageBonusPercent { get; init; }
    /// <summary>
    /// The cap widens at ExpandedCapLevel itself, since the comparison is inclusive.
    /// </summary>
    public int DropCap => Level >= RuneDropBalance.ExpandedCapLevel ? RuneDropBalance.LateCap : RuneDropBalance.EarlyCap;
    /// <summary>Chance of each drop slot in tenths of a percent.</summary>
    public IReadOnlyList<ushort> EffectiveDropSlots { get; init; } = Array.Empty<ushort>();
    /// <summary>Chance of exactly 0, 1, 2 … drops in tenths of a percent.</summary>
    public ushort[] DropOutcomes => RuneDropOdds.OutcomeChances(EffectiveDropSlots);
    /// <summary>
    /// Slot chances are in tenths of a percent, so their sum divided by 1000 is the expected drop
    /// count; slots 1000, 500 and 250 give 1.75. An empty list gives 0.
    /// </summary>
    public float ExpectedDrops => EffectiveDropSlots.Sum(chance => chance) / 1000f;
    public IReadOnlyList<DungeonDifficultySegmentView> SpendBreakdown { get; init; } = Array.Empty<DungeonDifficultySegmentView>();
    public IReadOnlyList<DungeonEditorStageView> Stages { get; init; } = Array.Empty<DungeonEditorStageView>();
    public IReadOnlyList<DungeonRuneConditionView> RuneConditions { get; init; } = Array.Empty<DungeonRuneConditionView>();
    public IReadOnlyList<DungeonCheckpointView> Checkpoints { get; init; } = Array.Empty<DungeonCheckpointView>();
}

public sealed record DungeonEditorStageView(
    byte Index,
    string TimeRange,
    string Subtitle,
    IReadOnlyList<DungeonEditorModifierView> Modifiers,
    DungeonStageAllocationView Allocation,
    bool IsAutomatic);

/// <summary>A stepped stage modifier; toggles are switched on by their linked modifier's threshold.</summary>
public sealed record DungeonEditorModifierView(
    DungeonEditorMutationKind Kind,
    string Name,
    string Value,
    string Cost,
    bool IsToggle,
    int MaxDecreaseSteps,
    int MaxIncreaseSteps,
    int TotalSteps,
    int PreviousSteps,
    int ModifierThresholdSteps,
    string Description);

public sealed record DungeonStageAllocationView(
    IReadOnlyList<DungeonStageAllocationEntryView> Entries,
    int StageTotal,
    int StageCapacity,
    int RunTotal,
    int RunCapacity)
{
    /// <summary>
    /// Uses &gt;= so a total above capacity still reads as full, and a zero capacity is always
    /// full.
    /// </summary>
    public bool IsStageFull => StageTotal >= StageCapacity;
    public bool IsRunFull => RunTotal >= RunCapacity;
}

/// <summary>One creature kind of a stage; PreviousTotal is negative when there is no previous layout.</summary>
public sealed record DungeonStageAllocationEntryView(
    DungeonEditorMutationKind Kind,
    string Name,
    string Subtitle,
    string AccentHex,
    int Total,
    int Baseline,
    int PreviousTotal,
    int Maximum,
    int PointCost,
    bool CanIncrease,
    bool CanDecrease,
    ushort VisualId);

public sealed record DungeonRuneConditionView(
    RuneKind Rune,
    string RuneName,
    IReadOnlyList<DungeonRuneRequirementView> Requirements,
    int RequirementsMet,
    int RequirementsTotal,
    int Weight,
    float SelectionPercent,
    float FinalPercent)
{
    /// <summary>
    /// A condition with no requirements is never met, even though its met count equals its total.
    /// </summary>
    public bool IsMet => RequirementsTotal > 0 && RequirementsMet >= RequirementsTotal;
    /// <summary>
    /// Pool membership depends on weight alone, independent of IsMet.
    /// </summary>
    public bool IsInPool => Weight > 0;
}

/// <summary>One rune requirement; Target is the mutation that fulfils it, when one does.</summary>
public sealed record DungeonRuneRequirementView(string Text, bool IsMet, DungeonEditorMutation? Target);

public sealed record DungeonDifficultySegmentView(string Label, int Points, string AccentHex);

public sealed record DungeonCheckpointView(byte Level, string Summary, bool IsCurrent, bool CanReplay);
