/*
 * Sets up a server-side dungeon run and builds its creature encounters, and holds the state fields
 * the rest of the run works on. The constructor picks geometry and an encounter, and
 * ConfigureEncounter turns the encounter's slot list into dormant slot states and per-group slot
 * lists. CreateEvolvingEncounter and CreateTargetEncounter lay out three stages of creatures
 * through AddStageSlots, which fills consecutive groups up to a per-group cap. They then place a
 * boss in group 21 at a fixed grid cell. While building, they write _stageByGroup,
 * _targetEliteSlots and _finaleBossSlotId, so ConfigureEncounter's clearStageMap flag decides
 * whether the stage map survives.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    /// <summary>
    /// Group id shared by the finale boss and its guards in both built encounters; the center map
    /// is grown to hold ids 0 through 21, so this id always has a center.
    /// </summary>
    private const byte TargetBossGroupId = 21;
    private int _runPartySize = 1;
    public int RunPartySize => _runPartySize;
    public uint RunId { get; private set; } = 1;
    /// <summary>
    /// The geometry must be assigned before the default encounter is created, because CreateDefault
    /// reads it. Phase is set last, after slots and rune weights are ready.
    /// </summary>
    public DungeonSimulation(
        DungeonGeometryDefinition? geometry = null,
        DungeonEncounterDefinition? encounter = null,
        DungeonRunPhase initialPhase = DungeonRunPhase.Waiting,
        uint initialRunId = 1)
    {
        RunId = initialRunId;
        _geometry = geometry ?? DungeonGeometryDefinition.Default;
        _encounter = encounter ?? DungeonEncounterDefinition.CreateDefault(_geometry);
        _slotStates = new Dictionary<ushort, SpawnSlotState>();
        _slotsByGroup = new Dictionary<byte, List<SpawnSlotDefinition>>();
        _groupOrder = new List<byte>();
        ConfigureEncounter(_encounter, clearStageMap: true);
        RecalculateRuneWeights();
        Phase = initialPhase;
    }

    /// <summary>
    /// Rebuilds every encounter index from scratch: each slot starts Dormant, the dormant count
    /// equals the slot count and no creature is alive. Existing stage assignments are kept when
    /// clearStageMap is false.
    /// </summary>
    private void ConfigureEncounter(DungeonEncounterDefinition encounter, bool clearStageMap)
    {
        _encounter = encounter;
        // ToDictionary throws if two slots share a SlotId, so an encounter must use unique slot
        // ids.
        _slotStates = encounter.Slots.ToDictionary(slot => slot.SlotId, _ => SpawnSlotState.Dormant);
        _dormantCount = encounter.Slots.Count;
        _aliveCreatureCount = 0;
        _slotsByGroup = new Dictionary<byte, List<SpawnSlotDefinition>>();
        foreach (var slot in encounter.Slots)
        {
            if (!_slotsByGroup.TryGetValue(slot.GroupId, out var slots))
            {
                slots = new List<SpawnSlotDefinition>();
                _slotsByGroup.Add(slot.GroupId, slots);
            }

            slots.Add(slot);
        }

        // Sorting by SlotId gives each group a stable order that does not depend on the order of
        // the encounter's slot list.
        foreach (var slots in _slotsByGroup.Values)
        {
            slots.Sort((left, right) => left.SlotId.CompareTo(right.SlotId));
        }

        // Group order comes from the keys of the center map, not from the slot groups, so a group
        // with a center but no slots still appears here, in ascending id order.
        _groupOrder = encounter.GroupCenters.Keys.OrderBy(static value => value).ToList();
        if (clearStageMap)
        {
            _stageByGroup.Clear();
        }
    }

    /// <summary>
    /// Builds the evolving dungeon from a blueprint's three stages. Each stage gets just enough
    /// consecutive groups for its creature count, and the final stage's mix then decides the
    /// finale. Slot ids run from 0 with no gaps.
    /// </summary>
    private DungeonEncounterDefinition CreateEvolvingEncounter(EvolvingDungeonBlueprint blueprint)
    {
        var centers = DungeonEncounterDefinition.CreateDefault(_geometry).GroupCenters.ToDictionary(
            pair => pair.Key,
            pair => pair.Value);
        // Adds centers for any group ids missing below 22, then overrides group 21 with the boss
        // cell.
        EnsureEvolvingGroupCenters(centers, TargetBossGroupId + 1);
        centers[TargetBossGroupId] = _geometry.Grid.CellCenter(new GridCell(28, 28));
        var slots = new List<SpawnSlotDefinition>(600);
        _stageByGroup.Clear();
        // Resets to the "no finale boss" sentinel until AddEvolvingFinale assigns the real id.
        _finaleBossSlotId = ushort.MaxValue;
        ushort slotId = 0;
        var groupStart = 0;
        for (byte stage = 0; stage < 3; stage++)
        {
            var source = blueprint.Stages[stage];
            // Ceiling division. For example, with a cap of 10 per group, 23 creatures need (23 +
            // 9) / 10 = 3 groups.
            var groupCount = (source.CreatureCount + EvolvingDungeonCatalog.MaxCreaturesPerGroup - 1) / EvolvingDungeonCatalog.MaxCreaturesPerGroup;
            for (var i = 0; i < groupCount; i++)
            {
                // Stage 0 maps to stage slot 1, and so on, so every group a stage occupies is
                // tagged with that stage.
                _stageByGroup[(byte)(groupStart + i)] = (DungeonStageSlot)(stage + 1);
            }

            AddStageSlots(source.SwiftCount, CreatureArchetype.SwiftHunter, groupStart, groupCount, centers, slots, ref slotId);
            AddStageSlots(source.BruteCount, CreatureArchetype.Brute, groupStart, groupCount, centers, slots, ref slotId);
            AddStageSlots(source.SpitterCount, CreatureArchetype.Spitter, groupStart, groupCount, centers, slots, ref slotId);
            AddStageSlots(source.MageCount, CreatureArchetype.ArcaneMage, groupStart, groupCount, centers, slots, ref slotId);
            AddStageSlots(source.ShamanCount, CreatureArchetype.SupportShaman, groupStart, groupCount, centers, slots, ref slotId);
            // The next stage begins at the first group after this one, so stages never share a
            // group.
            groupStart += groupCount;
        }

        AddEvolvingFinale(blueprint.Stages[2], centers, slots, ref slotId);
        return new DungeonEncounterDefinition(slots, centers);
    }

    /// <summary>
    /// Adds the finale boss and a ring of guards to group 21, both shaped by the final stage's
    /// archetype counts. FinaleMixOrder[i] is paired with counts[i].
    /// </summary>
    private void AddEvolvingFinale(
        EditableStageDefinition finalStage,
        IReadOnlyDictionary<byte, NetVector2> centers,
        List<SpawnSlotDefinition> slots,
        ref ushort slotId)
    {
        _stageByGroup[TargetBossGroupId] = DungeonStageSlot.Inferno;
        int[] counts =
        {
            finalStage.SwiftCount,
            finalStage.BruteCount,
            finalStage.SpitterCount,
            finalStage.MageCount,
            finalStage.ShamanCount
        };
        var totalGuards = finalStage.CreatureCount;
        var dominantArchetype = CreatureArchetype.Brute;
        var dominantCount = 0;
        // The boss takes the archetype with the largest count. A strict greater-than keeps the
        // earliest archetype on ties, and Brute remains if every count is zero.
        for (var i = 0; i < counts.Length; i++)
        {
            if (counts[i] > dominantCount)
            {
                dominantCount = counts[i];
                dominantArchetype = FinaleMixOrder[i];
            }
        }

        var bossCenter = centers[TargetBossGroupId];
        _finaleBossSlotId = slotId;
        // The boss is placed using its archetype radius scaled by the boss multiplier, so it
        // spawns where a larger body fits.
        slots.Add(new SpawnSlotDefinition(
            slotId++,
            TargetBossGroupId,
            dominantArchetype,
            _geometry.FindNearestWalkable(bossCenter, CreatureDefinition.For(dominantArchetype).Radius * EvolvingDungeonCatalog.BossRadiusMultiplier)));

        var guardCount = EvolvingDungeonCatalog.FinaleGuardCount(finalStage);
        for (var guard = 0; guard < guardCount; guard++)
        {
            // Spreads guards over the cumulative archetype counts in proportion. With counts
            // {4,2,0,0,0}, 6 total and 3 guards, the indexes are 0, 2 and 4, giving Swift, Swift
            // and Brute.
            var index = totalGuards * guard / guardCount;
            // Fallback used when the index lies beyond the sum of counts.
            var guardArchetype = FinaleMixOrder[^1];
            var cursor = 0;
            for (var type = 0; type < counts.Length; type++)
            {
                cursor += counts[type];
                if (index < cursor)
                {
                    guardArchetype = FinaleMixOrder[type];
                    break;
                }
            }

            // Guards are evenly spaced around the boss; with 4 guards the angles are 0°, 90°, 180°
            // and 270°. A guard count of zero skips the loop, so no division by zero happens.
            var angle = (2f * MathF.PI * guard) / guardCount;
            var offset = new NetVector2(MathF.Cos(angle), MathF.Sin(angle)) * EvolvingDungeonCatalog.FinaleGuardRingRadius;
            slots.Add(new SpawnSlotDefinition(
                slotId++,
                TargetBossGroupId,
                guardArchetype,
                _geometry.FindNearestWalkable(bossCenter + offset, CreatureDefinition.For(guardArchetype).Radius)));
        }
    }

    /// <summary>
    /// Builds the fixed temple encounter from catalog counts. Per stage, it picks evenly spaced
    /// elite slots, and after stage two it adds a ThresholdWarden. The run ends with a
    /// HollowSunSovereign boss in group 21.
    /// </summary>
    private DungeonEncounterDefinition CreateTargetEncounter()
    {
        // Elite slots are rebuilt for each call, so earlier picks never carry over.
        _targetEliteSlots.Clear();
        var centers = DungeonEncounterDefinition.CreateDefault(_geometry).GroupCenters.ToDictionary(
            pair => pair.Key,
            pair => pair.Value);
        EnsureEvolvingGroupCenters(centers, TargetBossGroupId + 1);
        centers[TargetBossGroupId] = _geometry.Grid.CellCenter(new GridCell(28, 28));
        var slots = new List<SpawnSlotDefinition>(600);
        _stageByGroup.Clear();
        ushort slotId = 0;
        (int Swift, int Brute, int Ranged, int Mage, int Shaman)[] stageCounts =
        {
            (EclipseTempleContentCatalog.StageOneCrescentHunters, EclipseTempleContentCatalog.StageOneNightBulwarks, EclipseTempleContentCatalog.StageOneVeilSpitters, EclipseTempleContentCatalog.StageOneEclipseWeavers, EclipseTempleContentCatalog.StageOneTwilightCantors),
            (EclipseTempleContentCatalog.StageTwoCrescentHunters, EclipseTempleContentCatalog.StageTwoNightBulwarks, EclipseTempleContentCatalog.StageTwoVeilSpitters, EclipseTempleContentCatalog.StageTwoEclipseWeavers, EclipseTempleContentCatalog.StageTwoTwilightCantors),
            (EclipseTempleContentCatalog.StageThreeCrescentHunters, EclipseTempleContentCatalog.StageThreeNightBulwarks, EclipseTempleContentCatalog.StageThreeVeilSpitters, EclipseTempleContentCatalog.StageThreeEclipseWeavers, EclipseTempleContentCatalog.StageThreeTwilightCantors)
        };
        var groupCursor = 0;
        for (var stage = 0; stage < stageCounts.Length; stage++)
        {
            // Despite its name, this holds the slot index where this stage's creatures begin, and
            // elite indexes are counted from it.
            var firstGroup = slots.Count;
            var groupCount = (stageCounts[stage].Swift + stageCounts[stage].Brute + stageCounts[stage].Ranged +
                              stageCounts[stage].Mage + stageCounts[stage].Shaman + EvolvingDungeonCatalog.MaxCreaturesPerGroup - 1) / EvolvingDungeonCatalog.MaxCreaturesPerGroup;
            for (var slot = 0; slot < groupCount; slot++)
            {
                _stageByGroup[(byte)(groupCursor + slot)] = (DungeonStageSlot)(stage + 1);
            }

            // Counts are narrowed to byte to match AddStageSlots.
            AddStageSlots((byte)stageCounts[stage].Swift, CreatureArchetype.CrescentHunter, groupCursor, groupCount, centers, slots, ref slotId);
            AddStageSlots((byte)stageCounts[stage].Brute, CreatureArchetype.NightBulwark, groupCursor, groupCount, centers, slots, ref slotId);
            AddStageSlots((byte)stageCounts[stage].Ranged, CreatureArchetype.VeilSpitter, groupCursor, groupCount, centers, slots, ref slotId);
            AddStageSlots((byte)stageCounts[stage].Mage, CreatureArchetype.EclipseWeaver, groupCursor, groupCount, centers, slots, ref slotId);
            AddStageSlots((byte)stageCounts[stage].Shaman, CreatureArchetype.TwilightCantor, groupCursor, groupCount, centers, slots, ref slotId);

            var eliteCount = stage switch { 0 => EclipseTempleContentCatalog.StageOneEliteCount, 1 => EclipseTempleContentCatalog.StageTwoEliteCount, _ => EclipseTempleContentCatalog.StageThreeEliteCount };
            var stageSlotCount = slots.Count - firstGroup;
            // Capping at the stage's slot count keeps every elite index inside this stage.
            eliteCount = Math.Min(eliteCount, stageSlotCount);
            for (var elite = 0; elite < eliteCount; elite++)
            {
                // Picks the midpoints of eliteCount equal segments. With 10 stage slots and 2
                // elites, the offsets are 10/4 = 2 and 30/4 = 7.
                var index = firstGroup + (((2 * elite) + 1) * stageSlotCount) / (2 * eliteCount);
                _targetEliteSlots.Add(slots[index].SlotId);
            }

            // The warden is added after elites are chosen, so it is never an elite. It joins the
            // last group of the second stage directly, without the per-group cap check.
            if (stage == 1)
            {
                var guardGroup = (byte)(groupCursor + groupCount - 1);
                // The warden is placed 110 units along y from its group's center, then moved to
                // the nearest walkable point.
                var doorNode = centers[guardGroup] + new NetVector2(0f, 110f);
                var walkableDoor = _geometry.FindNearestWalkable(
                    doorNode,
                    CreatureDefinition.For(CreatureArchetype.ThresholdWarden).Radius);
                slots.Add(new SpawnSlotDefinition(
                    slotId++,
                    guardGroup,
                    CreatureArchetype.ThresholdWarden,
                    walkableDoor));
            }

            groupCursor += groupCount;
        }

        _stageByGroup[TargetBossGroupId] = DungeonStageSlot.Inferno;
        slots.Add(new SpawnSlotDefinition(
            slotId++,
            TargetBossGroupId,
            CreatureArchetype.HollowSunSovereign,
            _geometry.FindNearestWalkable(
                centers[TargetBossGroupId],
                CreatureDefinition.For(CreatureArchetype.HollowSunSovereign).Radius)));
        return new DungeonEncounterDefinition(slots, centers);
    }

    /// <summary>
    /// Places count creatures of one archetype into the first group in range that is below the
    /// per-group cap. When every group is full, it stops, and the remaining creatures of this call
    /// get no slot.
    /// </summary>
    private void AddStageSlots(
        byte count,
        CreatureArchetype archetype,
        int groupStart,
        int groupCount,
        IReadOnlyDictionary<byte, NetVector2> centers,
        List<SpawnSlotDefinition> slots,
        ref ushort slotId)
    {
        // With no groups there is nowhere to place creatures, and without this check the loop
        // below would leave group unchecked.
        if (groupCount <= 0)
        {
            return;
        }

        for (var slot = 0; slot < count; slot++)
        {
            var group = (byte)groupStart;
            var groupPopulation = int.MaxValue;
            for (var offset = 0; offset < groupCount; offset++)
            {
                var candidate = (byte)(groupStart + offset);
                // Population is recounted by scanning the whole slot list, so slots from earlier
                // archetypes and stages count toward a group.
                var candidatePopulation = slots.Count(value => value.GroupId == candidate);
                if (candidatePopulation >= EvolvingDungeonCatalog.MaxCreaturesPerGroup)
                {
                    continue;
                }

                group = candidate;
                groupPopulation = candidatePopulation;
                break;
            }

            // A population still at int.MaxValue means no candidate had room.
            if (groupPopulation == int.MaxValue)
            {
                break;
            }

            const float border = 96f;
            // Lays creatures out in rows of five, 96 apart, with rows 92 apart. Population 0 gives
            // (-192, -46), and population 7 gives (0, 46) because 7/5 is integer division.
            var rawOffset = new NetVector2(
                ((groupPopulation % 5) - 2) * border,
                ((groupPopulation / 5) - 0.5f) * 92f);
            var createdPosition = _geometry.FindNearestWalkable(
                centers[group] + rawOffset,
                CreatureDefinition.For(archetype).Radius);
            slots.Add(new SpawnSlotDefinition(slotId++, group, archetype, createdPosition));
        }
    }

    /// <summary>
    /// Fills centers for group ids from the current count up to requiredGroupCount - 1. It takes
    /// the existing keys to be 0..Count-1, since it starts at Count.
    /// </summary>
    private void EnsureEvolvingGroupCenters(
        Dictionary<byte, NetVector2> centers,
        int requiredGroupCount)
    {
        var baseCells = new[]
        {
            new GridCell(7, 31),
            new GridCell(16, 31), new GridCell(25, 31), new GridCell(34, 31),
            new GridCell(43, 31), new GridCell(50, 31)
        };
        for (var group = centers.Count; group < requiredGroupCount; group++)
        {
            // Clamps group - 9 into 0..5. Group 9 maps to cell (7,31), group 12 to (34,31), and
            // group 14 or higher shares (50,31).
            var sector = Math.Min(Math.Max(0, group - 9), baseCells.Length - 1);
            var cell = baseCells[sector];
            centers[(byte)group] = _geometry.Grid.CellCenter(cell);
        }
    }

    public DungeonRunPhase Phase { get; private set; }
    public uint ResultEndsAtTick { get; private set; }
    public DungeonKind DungeonKind => _dungeonKind;
    public DungeonAttemptKind AttemptKind => _attemptKind;
    public DungeonCompletionReason CompletionReason => _completionReason;
    public DungeonStageSlot CurrentStage => _currentStage;
    public byte DungeonLevel => _evolvingBlueprint.Level;
    public uint RunStartedAtTick => _runStartedAtTick;
    public uint RunEndsAtTick => _runEndsAtTick;
    public RunCompletionRecord? LastCompletion { get; private set; }
    public uint BossEntityId => _bossEntityId;
    public int PlayerCount => _players.Count;
    public int DormantCount => _dormantCount;
    public int AliveCreatureCount => _aliveCreatureCount;
    /// <summary>
    /// Counts creatures not yet killed: those still dormant plus those alive.
    /// </summary>
    public int RemainingCount => DormantCount + AliveCreatureCount;
    public int RunEliteSpawns { get; private set; }
    public int RunBossSpawns { get; private set; }
    public int RunEliteKills { get; private set; }
    public int RunBossKills { get; private set; }

    /// <summary>
    /// Integer mean of kill durations, with 0 when there are no kills instead of a division by
    /// zero. For example, 900 total ticks over 4 kills gives 225.
    /// </summary>
    public uint RunEliteAverageKillTicks => RunEliteKills <= 0
        ? 0u
        : (uint)(_runEliteKillTicksTotal / (ulong)RunEliteKills);
    public uint RunBossAverageKillTicks => RunBossKills <= 0
        ? 0u
        : (uint)(_runBossKillTicksTotal / (ulong)RunBossKills);
    public int RunHealthOrbsDropped { get; private set; }
    public int RunHealthOrbsCollected { get; private set; }
    public ulong RunDamageToPlayersNormal { get; private set; }
    public ulong RunDamageToPlayersElite { get; private set; }
    public ulong RunDamageToPlayersBoss { get; private set; }
    public int RunTelegraphsResolved { get; private set; }
    public int RunTelegraphsHit { get; private set; }
    public IReadOnlyList<SpawnSlotDefinition> EncounterSlots => _encounter.Slots;
    private readonly TorlaRia.Shared.Gameplay.DungeonGeometryDefinition _geometry;
    private DungeonEncounterDefinition _encounter;
    private TorlaRia.Shared.Gameplay.DungeonGeometryDefinition _pvpGeometry;
    private bool _pvpCombatActive;
    private readonly Dictionary<long, PlayerState> _players = new();
    private readonly Dictionary<long, PvpTeam> _pvpTeams = new();
    private readonly Dictionary<uint, CreatureState> _creatures = new();
    private readonly Dictionary<uint, ProjectileState> _projectiles = new();
    private readonly Dictionary<uint, GroundAreaState> _groundAreas = new();
    private readonly Dictionary<uint, MeteorStrikeState> _meteorStrikes = new();
    private readonly List<uint> _landedMeteorIds = new(16);
    private readonly Dictionary<uint, BeamState> _beams = new();
    /// <summary>
    /// This and the next two fields are replaced as a whole by ConfigureEncounter rather than being
    /// cleared in place.
    /// </summary>
    private Dictionary<ushort, SpawnSlotState> _slotStates;
    private Dictionary<byte, List<SpawnSlotDefinition>> _slotsByGroup;
    private List<byte> _groupOrder;
    private readonly HashSet<byte> _activatedGroups = new();
    private readonly SortedSet<byte> _queuedActivationGroups = new();
    /// <summary>
    /// Maps group id to stage slot. The encounter builders fill it, and ConfigureEncounter clears
    /// it only when asked.
    /// </summary>
    private readonly Dictionary<byte, DungeonStageSlot> _stageByGroup = new();
    /// <summary>
    /// Slot ids marked elite by CreateTargetEncounter, counted from each stage's start.
    /// </summary>
    private readonly HashSet<ushort> _targetEliteSlots = new();
    private readonly HashSet<byte> _scheduledGroups = new();
    private readonly Dictionary<byte, uint> _scheduledGroupReleaseTicks = new();
    private readonly Dictionary<uint, EnvironmentalHazardState> _environmentalHazards = new();
    private readonly List<uint> _expiredEnvironmentalHazardIds = new(12);
    private readonly List<uint> _collectedHealthOrbIds = new(8);
    private readonly ushort[] _runeWeights = new ushort[32];
    private uint _pressureStartedTick;
    private uint _nextPressureTick;
    private EvolvingDungeonBlueprint _evolvingBlueprint = EvolvingDungeonBlueprint.CreateInitial();
    private readonly List<EvolvingDungeonBlueprint> _checkpoints = new();
    private DungeonKind _dungeonKind;
    private DungeonAttemptKind _attemptKind = DungeonAttemptKind.PreparationTest;
    private EvolvingDungeonBlueprint? _blueprintBeforeReplay;
    private DungeonCompletionReason _completionReason;
    private DungeonStageSlot _currentStage;
    private uint _runStartedAtTick;
    private uint _runEndsAtTick;
    private uint _nextHazardTick;
    private uint _hazardSequence;
    private uint _bossEntityId;
    /// <summary>
    /// At the 60 Hz rate noted below, these delays are 15 s, 60 s, 10 s, 2 s, 12 s and 2 s.
    /// </summary>
    public const uint RespawnDelayTicks = 900;
    public const uint EmptyRunGraceTicks = 3600;
    public const uint DisconnectProtectionTicks = 600;
    public const uint SpawnProtectionTicks = 120;
    public const uint DownedDurationTicks = 720;
    public const uint ReviveHoldTicks = 120;
    public const float ReviveRange = 72f;
    private readonly EncircleSolver[] _encircleSolvers = Enumerable
        .Range(0, 4)
        .Select(_ => new EncircleSolver())
        .ToArray();
    private readonly RangedFormationSolver[] _rangedSolvers = Enumerable
        .Range(0, 4)
        .Select(_ => new RangedFormationSolver())
        .ToArray();
    private readonly int[] _targetPressure = new int[4];
    /// <summary>
    /// ushort.MaxValue means no finale boss slot. CreateEvolvingEncounter resets it, while
    /// CreateTargetEncounter leaves it as it is.
    /// </summary>
    private ushort _finaleBossSlotId = ushort.MaxValue;
    private NetVector2 _alivePlayerCentroid;
    private const float EncircleOccupancyRadius = 260f;
    private const float RangedOccupancyRadius = 900f;
    private const float RangedComfortGapScale = 2f;
    /// <summary>
    /// The hibernate radius is 256 larger than the activation radius.
    /// </summary>
    public const float ActivationRadius = 1024f;
    public const float HibernateRadius = 1280f;
    public const int InitialSpawnBatchSize = 3;
    public const int FollowupSpawnBatchSize = 2;
    public const uint SpawnBatchIntervalTicks = 12;

    private readonly Queue<AbilityResolution> _abilityResolutions = new();
    private readonly Queue<CombatEvent> _combatEvents = new();
    private readonly Queue<RuneEffectEvent> _runeEffectEvents = new();
    private readonly Dictionary<uint, EquippedRune> _entityRunes = new();
    private uint _nextRuneEffectId = 1;
    private readonly Dictionary<RuneEffectKind, int> _runeProcCounts = new();
    public IReadOnlyDictionary<RuneEffectKind, int> RuneProcCounts => _runeProcCounts;
    public Func<IReadOnlyList<RuneDropAward>, bool>? PersistRuneRewardEntitlements { get; set; }
    private readonly Queue<ProjectileTerminalEvent> _projectileTerminals = new();
    private readonly Queue<PlayerMotionUpdate> _playerMotionUpdates = new();
    private readonly Queue<CoopActionResolution> _coopActionResults = new();
    private readonly Queue<RuneDropAward> _runeDropAwards = new();
    private readonly Dictionary<long, ReviveAttempt> _reviveAttempts = new();
    private ulong _runEliteKillTicksTotal;
    private ulong _runBossKillTicksTotal;
    private RuneDropAward[] _pendingRunDropAwards;
    private uint _pendingRuneCompletionTick;
    private uint _pendingRuneRetryAtTick;
    private DungeonCompletionReason _pendingRuneCompletionReason;
    private int _dormantCount;
    private int _aliveCreatureCount;
    private readonly CreatureSeparationSolver _separation = new();
    private readonly CreatureSpatialIndex _creatureSpatial = new();
    private readonly List<uint> _creatureSpatialCandidates = new(600);
    private bool _creatureSpatialDirty = true;
    private readonly TorlaRia.Shared.Gameplay.GridPathWorkspace _gridPathWorkspace = new();
    private readonly List<CreatureState> _creatureOrder = new(600);
    private readonly List<ProjectileState> _projectileOrder = new(512);
    private readonly List<GroundAreaState> _groundAreaOrder = new(10);
    private readonly List<PlayerState> _playerOrder = new(10);
    private readonly List<PlayerState> _alivePlayerOrder = new(10);
    private readonly LagHistoryFrame[] _lagHistory = CreateLagHistory();
    private const int LagHistoryFrameCount = 12; // 200ms at 60 Hz.
    /// <summary>
    /// 9 ticks is 150 ms at 60 Hz, within the 12-frame history.
    /// </summary>
    private const uint MaxLagCompensationTicks = 9;
    private bool _creatureOrderDirty = true;
    private bool _projectileOrderDirty = true;
    private bool _groundAreaOrderDirty = true;
    private readonly List<SimulationEntitySnapshot> _entitySnapshotBuffer = new(640);
    private readonly SeparationObstacle[] _playerObstacles = new SeparationObstacle[10];
    private uint _nextAbilityEntityId = 100000;
    private uint _nextCombatEventId = 1;
    private const int WaveOverlapThreshold = 6;
    private const uint SpawnStaggerPercent = 60;
    private uint _nextSpawnBatchTick;
    private byte? _spawningGroupId;
    private int _nextSpawnSlotIndex;
    private uint _emptySinceTick;
    private bool _hasEmptySinceTick;
    private const uint AttackStaggerSalt = 756759626;
    private const uint CadenceStaggerSalt = 2124046099;
    private const uint GrappleStaggerSalt = 1013904242;
    private const uint DashStaggerSalt = 2773480762;
    private const uint MaxSignatureCadence = 5;
    private const uint HunterDashCooldownTicks = 210; // 3.5s response profile.
    private const uint SignatureSalt = 461845907;
    private const uint RangedRepositionTicks = 240; // 4.0s band maintenance.
    private const uint RangedRepositionJitterTicks = 180; // 0–3.0s stagger.
    private const uint MageSnapShotSalt = 1821285621;
    private const float RangedArrivalRadius = 48f;
    private const uint PlayerImpulseTicks = 15; // 0.25s tactile acceleration.
    private const uint HealthOrbSalt = 1369948382;

    /// <summary>
    /// Both final target bosses and the ThresholdWarden count as control immune.
    /// </summary>
    private static bool IsControlImmune(CreatureArchetype archetype)
    {
        return IsFinalTargetBoss(archetype) ||
               archetype == CreatureArchetype.ThresholdWarden;
    }

    private static bool IsFinalTargetBoss(CreatureArchetype archetype)
    {
        return archetype == CreatureArchetype.TargetBoss ||
               archetype == CreatureArchetype.HollowSunSovereign;
    }

    private static bool IsSwiftFamily(CreatureArchetype archetype)
    {
        return archetype == CreatureArchetype.SwiftHunter ||
               archetype == CreatureArchetype.CrescentHunter;
    }

    /// <summary>
    /// The ThresholdWarden belongs to the brute family as well as being control immune.
    /// </summary>
    private static bool IsBruteFamily(CreatureArchetype archetype)
    {
        return archetype is CreatureArchetype.Brute or
               CreatureArchetype.NightBulwark or
               CreatureArchetype.ThresholdWarden;
    }

    private static bool IsMageFamily(CreatureArchetype archetype)
    {
        return archetype == CreatureArchetype.ArcaneMage ||
               archetype == CreatureArchetype.EclipseWeaver;
    }

    private static bool IsSupportFamily(CreatureArchetype archetype)
    {
        return archetype == CreatureArchetype.SupportShaman ||
               archetype == CreatureArchetype.TwilightCantor;
    }

}
