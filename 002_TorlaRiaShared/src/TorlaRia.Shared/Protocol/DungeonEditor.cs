/*
 * Messages for the dungeon editor and party activity notices. A client sends an editor command
 * with a sequence, the revision it expects, a command kind and one value keyed by stage, spawn
 * group, creature kind and property; the result message returns a revision, a result code, point
 * totals and any attempt started. The state message carries the full value list, per-rune
 * eligibility and drop-slot chances.
 */
using TorlaRia.Shared.Gameplay;

namespace TorlaRia.Shared.Protocol;

public enum PartyActivityKind : byte
{
    TestRun = 1,
    ProgressionRun = 2,
    CheckpointRun = 3,
    TargetRun = 4,
}

public record struct PartyActivityNoticeMessage(long RequesterPlayerId, PartyActivityKind Activity, byte CheckpointLevel);

public record struct DungeonEditorValue(
    DungeonStageSlot Stage,
    byte SpawnGroupId,
    DungeonCreatureKind CreatureKind,
    DungeonEditorProperty Property,
    int Value);

public record struct DungeonEditorCommandMessage(
    uint Sequence,
    uint ExpectedRevision,
    DungeonEditorCommandKind Kind,
    DungeonEditorValue Value);

public record struct DungeonRuneEligibility(
    RuneKind Rune,
    byte RequirementsMet,
    byte RequirementsTotal,
    ushort DropWeight,
    ushort SelectionPercentTenths,
    ushort FinalPercentTenths);

/// <summary>Editor state; the two optional lists read as empty when null.</summary>
public sealed record DungeonEditorStateMessage(
    uint Revision,
    byte DungeonLevel,
    byte HighestCheckpoint,
    DungeonBlueprintStatus Status,
    ushort RequiredDifficultyPoints,
    ushort SpentDifficultyPoints,
    ushort TotalCreatures,
    IReadOnlyList<DungeonEditorValue> Values,
    IReadOnlyList<DungeonRuneEligibility> RuneEligibility,
    ushort RequiredDifficultyPercentTenths,
    ushort SpentDifficultyPercentTenths,
    ushort DropSlotOneChanceTenths,
    ushort DropSlotTwoChanceTenths,
    IReadOnlyList<ushort>? EffectiveDropSlotChances,
    IReadOnlyList<DungeonEditorValue>? EffectivePreviousValues,
    ushort PopulationHealthBonusPercentTenths,
    ushort PopulationDamageBonusPercentTenths)
{
    /// <summary>
    /// The positional parameter is nullable, but this initializer substitutes an empty array for
    /// null, so readers built through the constructor get an empty list.
    /// </summary>
    public IReadOnlyList<ushort> EffectiveDropSlotChances { get; init; } = EffectiveDropSlotChances ?? Array.Empty<ushort>();
    /// <summary>
    /// Same null-to-empty substitution for the previous values.
    /// </summary>
    public IReadOnlyList<DungeonEditorValue> EffectivePreviousValues { get; init; } = EffectivePreviousValues ?? Array.Empty<DungeonEditorValue>();
}

public record struct DungeonEditorResultMessage(
    uint Sequence,
    uint Revision,
    DungeonEditorResultCode Result,
    ushort RequiredDifficultyPoints,
    ushort SpentDifficultyPoints,
    DungeonAttemptKind StartedAttempt);
