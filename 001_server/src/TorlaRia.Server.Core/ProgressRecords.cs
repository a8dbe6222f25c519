using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

/// <summary>The account profile the server persists (System.Text.Json, default options).</summary>
public sealed record EvolvingProgressSnapshot(
    int SchemaVersion,
    byte Level,
    bool IsCommitted,
    IReadOnlyList<EditableStageDefinition> Stages,
    IReadOnlyList<EvolvingCheckpointSnapshot> Checkpoints,
    PlayerInventorySnapshot? OwnerInventory,
    FinalRewardStacks PermanentRewards = default,
    Guid LastFinalRewardAttemptId = default,
    IReadOnlyList<FinalRewardReceipt>? FinalRewardReceipts = null,
    bool HasDallevexSlayerTitle = false,
    IReadOnlyList<EvolvingRuneRewardReceipt>? EvolvingRuneRewardReceipts = null);

/// <summary>
/// One saved level of the evolving dungeon, holding the stage list it had at that level.
/// </summary>
public sealed record EvolvingCheckpointSnapshot(byte Level, IReadOnlyList<EditableStageDefinition> Stages);

/// <summary>
/// One final-dungeon victory. <see cref="LegacyReward"/> is the retired buff of old profiles;
/// <see cref="IsBundle"/> marks a victory paid as the <see cref="GrantedRunes"/> bundle.
/// </summary>
public sealed record FinalRewardReceipt(
    Guid AttemptId,
    RuneKind Rune,
    bool RuneDelivered,
    int LegacyReward,
    IReadOnlyList<RuneStack>? GrantedRunes = null,
    int DeliveredRuneCount = 0,
    bool IsBundle = false,
    bool TitleWasNew = false)
{
    /// <summary>Every rune of the receipt has reached the owner's bag (read by the reward QA).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AllRunesDelivered => GrantedRunes is null ? RuneDelivered : DeliveredRuneCount >= GrantedRunes.Count;
}

/// <summary>Retired permanent buff stacks, one counter per <see cref="FinalRewardKind"/>.</summary>
public readonly record struct FinalRewardStacks(
    byte NormalDamage,
    byte DamageOverTime,
    byte CriticalDamage,
    byte CriticalHitChance,
    byte TemporaryEffectDamage,
    byte ComboDamage)
{
    /// <summary>
    /// All six counters are zero.
    /// </summary>
    public static FinalRewardStacks Empty => default;
}

/// <summary>A run that ended in victory; the host turns it into stats and leaderboard scores.</summary>
public sealed record RunCompletionRecord(
    DungeonKind Kind,
    DungeonAttemptKind Attempt,
    byte CompletedLevel,
    uint StartedAtTick,
    uint CompletedAtTick)
{
    /// <summary>
    /// The unsigned subtraction wraps, so a tick counter that rolls over mid-run still gives the
    /// true span. The divisor counts 60 ticks per second: start 4294967000 and end 200 give 496
    /// ticks, which is 8 s.
    /// </summary>
    public uint ElapsedSeconds => (CompletedAtTick - StartedAtTick) / 60u;
    /// <summary>
    /// Uses &gt;= so a level above MaxLevel also counts as the final clear.
    /// </summary>
    public bool IsFinalClear => CompletedLevel >= EvolvingDungeonCatalog.MaxLevel;

    /// <summary>A timed run records its start tick (see BeginTimedRun).</summary>
    public bool Timed => StartedAtTick != 0;

    public static RunCompletionRecord Create(DungeonKind kind, DungeonAttemptKind attempt, byte level, uint startedTick, uint completedTick) =>
        new(kind, attempt, level, startedTick, completedTick);
}

/// <summary>One rune a player won in a run's drop slot; the attempt id groups one player's drops of one run.</summary>
public readonly record struct RuneDropAward(long PeerId, Guid AttemptId, uint RunId, byte SlotIndex, RuneKind Rune);
