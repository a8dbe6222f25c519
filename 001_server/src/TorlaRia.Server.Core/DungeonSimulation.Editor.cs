/*
 * Runs the evolving-dungeon blueprint editor: importing saved progress, applying client edit
 * commands in town, pricing a stage layout in difficulty points and starting attempts. It also
 * builds sorted snapshots and queues ability input for the tick loop. Edits, submits, restores and
 * imports replace _evolvingBlueprint with a new value whose Revision is one higher, and commands
 * must carry the revision they expect. Stage data is checked against the catalog's default stages,
 * which fix the number of stages and the minimum creature counts, and against a cap on the total
 * creature count.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    /// <summary>
    /// Accepts schema versions 1 to 7, and only while waiting or in town, so the blueprint of a
    /// running attempt is never swapped. All checks run before any state changes, so a rejection
    /// leaves the blueprint and checkpoints untouched. At most 10 checkpoints are accepted.
    /// </summary>
    public bool ImportProgress(EvolvingProgressSnapshot snapshot)
    {
        if (snapshot is null || snapshot.SchemaVersion is < 1 or > 7)
        {
            return false;
        }

        if (Phase is not (DungeonRunPhase.Waiting or DungeonRunPhase.Town))
        {
            return false;
        }

        if (snapshot.Level is < 1 or > EvolvingDungeonCatalog.MaxLevel)
        {
            return false;
        }

        if (!TrySanitizeStages(snapshot.Stages, out var stages))
        {
            return false;
        }

        if (snapshot.Checkpoints is null || snapshot.Checkpoints.Count > 10)
        {
            return false;
        }

        var checkpoints = new List<EvolvingDungeonBlueprint>(snapshot.Checkpoints.Count);
        foreach (var checkpoint in snapshot.Checkpoints)
        {
            if (checkpoint is null || checkpoint.Level is < 1 or > EvolvingDungeonCatalog.MaxLevel || !TrySanitizeStages(checkpoint.Stages, out var checkpointStages))
            {
                return false;
            }

            // Each checkpoint becomes a committed blueprint at revision 1, and its difficulty is
            // recomputed from its stages. The checked cast throws on a total above 65535 instead
            // of wrapping.
            checkpoints.Add(new EvolvingDungeonBlueprint(
                checkpoint.Level,
                checkpointStages,
                checked((ushort)CalculateDifficulty(checkpointStages)),
                true,
                1));
        }

        _checkpoints.Clear();
        _checkpoints.AddRange(checkpoints);
        // Revision continues from the current blueprint, so a client that still holds an older
        // revision gets StaleRevision.
        _evolvingBlueprint = new EvolvingDungeonBlueprint(
            snapshot.Level,
            stages,
            checked((ushort)CalculateDifficulty(stages)),
            snapshot.IsCommitted,
            _evolvingBlueprint.Revision + 1);
        RecalculateRuneWeights();
        return true;
    }

    /// <summary>
    /// Each stage is first normalized by WithDerivedModifiers, so incoming automatic modifier bits
    /// are replaced with freshly derived ones. Creature counts may not fall below the default
    /// stage's counts, and the summed count must stay within MaxCreatures. On failure, sanitized is
    /// an empty array.
    /// </summary>
    private static bool TrySanitizeStages(IReadOnlyList<EditableStageDefinition> source, out EditableStageDefinition[] sanitized)
    {
        sanitized = [];
        if (source is null || source.Count != EvolvingDungeonCatalog.DefaultStages.Length)
        {
            return false;
        }

        var stages = new EditableStageDefinition[source.Count];
        for (var index = 0; index < source.Count; index++)
        {
            var stage = WithDerivedModifiers(source[index]);
            var baseline = EvolvingDungeonCatalog.DefaultStages[index];
            if (stage.SwiftCount < baseline.SwiftCount ||
                stage.BruteCount < baseline.BruteCount ||
                stage.SpitterCount < baseline.SpitterCount ||
                stage.MageCount < baseline.MageCount ||
                stage.ShamanCount < baseline.ShamanCount ||
                !stage.IsValid)
            {
                return false;
            }

            stages[index] = stage;
        }

        if (stages.Sum(stage => stage.CreatureCount) > EvolvingDungeonCatalog.MaxCreatures)
        {
            return false;
        }

        sanitized = stages;

        return true;
    }

    /// <summary>
    /// Returns to the catalog's initial blueprint and drops all checkpoints. Rune weights are not
    /// recalculated here; the ResetProgression command does that right afterwards.
    /// </summary>
    public void ResetProgression()
    {
        _evolvingBlueprint = EvolvingDungeonBlueprint.CreateInitial();
        _checkpoints.Clear();
    }

    /// <summary>
    /// The order of the checks decides which error a client sees: ownership, then town phase, then
    /// revision, then commit lock. Every reply, including a rejection, carries the current
    /// revision, the required points and the spent points.
    /// </summary>
    public DungeonEditorResultMessage ApplyEditorCommand(
        long peerId,
        DungeonEditorCommandMessage command,
        uint serverTick)
    {
        if (!_players.ContainsKey(peerId))
        {
            return EditorResult(command, DungeonEditorResultCode.NotOwner);
        }

        if (Phase != DungeonRunPhase.Town)
        {
            return EditorResult(command, DungeonEditorResultCode.NotInTown);
        }

        // Varje löpande kommando skickas med aktuell revision. Om svaret på detta arbete inte hinner fram
        // kan klienten inte råka redigera ett nytt blueprint med ett gammalt ord eller åberopa fel replay.
        if (command.ExpectedRevision != _evolvingBlueprint.Revision)
        {
            return EditorResult(command, DungeonEditorResultCode.StaleRevision);
        }

        // Once the draft is committed, edits and resubmits are refused, but test runs, replays,
        // resets and restores reach their own handling.
        if (_evolvingBlueprint.IsCommitted && command.Kind is DungeonEditorCommandKind.SetValue or DungeonEditorCommandKind.SubmitDraft)
        {
            return EditorResult(command, DungeonEditorResultCode.DraftLocked);
        }

        switch (command.Kind)
        {
            case DungeonEditorCommandKind.SetValue:
                if (!TryApplyEditorValue(command.Value))
                {
                    return EditorResult(command, DungeonEditorResultCode.InvalidValue);
                }

                return EditorResult(command, DungeonEditorResultCode.Accepted);
            case DungeonEditorCommandKind.SubmitDraft:
                // Submission needs at least the level's required points; spending more is allowed.
                if (_evolvingBlueprint.SpentDifficulty < EvolvingDungeonCatalog.RequiredDifficultyPointsForLevel(_evolvingBlueprint.Level))
                {
                    return EditorResult(command, DungeonEditorResultCode.PointBudgetMismatch);
                }

                // Committing bumps the revision, so edits sent against the draft's revision become
                // stale.
                _evolvingBlueprint = _evolvingBlueprint with { IsCommitted = true, Revision = _evolvingBlueprint.Revision + 1 };
                RecalculateRuneWeights();
                return EditorResult(command, DungeonEditorResultCode.Accepted);
            // A test run plays the current draft; the progression run (below) needs the submitted, locked draft.
            case DungeonEditorCommandKind.StartTest:
                // A failed start is reported as NotInTown, the only case in which
                // TryStartEvolvingAttempt returns false.
                return TryStartEvolvingAttempt(serverTick, DungeonAttemptKind.PreparationTest)
                    ? EditorResult(command, DungeonEditorResultCode.Accepted, DungeonAttemptKind.PreparationTest)
                    : EditorResult(command, DungeonEditorResultCode.NotInTown);
            case DungeonEditorCommandKind.StartProgression:
                // An uncommitted draft is reported as PointBudgetMismatch. A committed draft that
                // fails to start is reported as NotInTown.
                if (!_evolvingBlueprint.IsCommitted || !TryStartEvolvingAttempt(serverTick, DungeonAttemptKind.Progression))
                {
                    return EditorResult(command, _evolvingBlueprint.IsCommitted ? DungeonEditorResultCode.NotInTown : DungeonEditorResultCode.PointBudgetMismatch);
                }

                return EditorResult(command, DungeonEditorResultCode.Accepted, DungeonAttemptKind.Progression);
            case DungeonEditorCommandKind.StartCheckpointReplay:
                // For this command, command.Value.Value carries the checkpoint index.
                var checkpointIndex = command.Value.Value;
                if (checkpointIndex < 0 || checkpointIndex >= _checkpoints.Count)
                {
                    return EditorResult(command, DungeonEditorResultCode.InvalidValue);
                }

                // The checkpoint is swapped in before the start because the encounter is built
                // from _evolvingBlueprint. On success the draft is kept in _blueprintBeforeReplay;
                // on failure it is put back at once.
                var previousBlueprint = _evolvingBlueprint;
                _evolvingBlueprint = _checkpoints[checkpointIndex];
                var replayStarted = TryStartEvolvingAttempt(serverTick, DungeonAttemptKind.CheckpointReplay);
                if (replayStarted)
                {
                    _blueprintBeforeReplay = previousBlueprint;
                }
                else
                {
                    _evolvingBlueprint = previousBlueprint;
                }

                return EditorResult(command, replayStarted ? DungeonEditorResultCode.Accepted : DungeonEditorResultCode.NotInTown, DungeonAttemptKind.CheckpointReplay);
            case DungeonEditorCommandKind.ResetProgression:
                ResetProgression();
                RecalculateRuneWeights();
                return EditorResult(command, DungeonEditorResultCode.Accepted);
            case DungeonEditorCommandKind.RestorePreviousSettings:
                if (_evolvingBlueprint.IsCommitted)
                {
                    return EditorResult(command, DungeonEditorResultCode.DraftLocked);
                }

                // Takes the last checkpoint's stages, or the defaults when there is none, and
                // keeps the current level. ToArray gives the draft its own array.
                var restoredStages = (_checkpoints.Count == 0
                    ? EvolvingDungeonCatalog.DefaultStages
                    : _checkpoints[^1].Stages).ToArray();
                _evolvingBlueprint = _evolvingBlueprint with
                {
                    Stages = restoredStages,
                    SpentDifficulty = checked((ushort)CalculateDifficulty(restoredStages)),
                    Revision = _evolvingBlueprint.Revision + 1
                };
                RecalculateRuneWeights();
                return EditorResult(command, DungeonEditorResultCode.Accepted);
            default:
                return EditorResult(command, DungeonEditorResultCode.InvalidCommand);
        }
    }

    private DungeonEditorResultMessage EditorResult(
        DungeonEditorCommandMessage command,
        DungeonEditorResultCode result,
        DungeonAttemptKind attempt = DungeonAttemptKind.PreparationTest)
    {
        return new DungeonEditorResultMessage(
            command.Sequence,
            _evolvingBlueprint.Revision,
            result,
            EvolvingDungeonCatalog.RequiredDifficultyPointsForLevel(_evolvingBlueprint.Level),
            _evolvingBlueprint.SpentDifficulty,
            attempt);
    }

    /// <summary>
    /// StageOne..StageThree map to indexes 0..2. A percentage is accepted only as a multiple of its
    /// step within its range and is stored as a step count: SpeedPercent 30 becomes SpeedSteps 3,
    /// and MaxHealthPercent 45 becomes HealthSteps 3. A creature count must lie between the default
    /// stage's count and the per-stage maximum. Any other combination yields null and the edit is
    /// refused.
    /// </summary>
    private bool TryApplyEditorValue(DungeonEditorValue value)
    {
        if (value.Stage is < DungeonStageSlot.StageOne or > DungeonStageSlot.StageThree)
        {
            return false;
        }

        var stageIndex = (int)value.Stage - 1;
        // The edit works on a copy, so the blueprint stays unchanged until every check has passed.
        var stages = _evolvingBlueprint.Stages.ToArray();
        var existing = stages[stageIndex];
        var baseline = EvolvingDungeonCatalog.DefaultStages[stageIndex];
        var updated = value.Property switch
        {
            DungeonEditorProperty.CreatureCount when value.CreatureKind == DungeonCreatureKind.FastHunter && value.Value >= baseline.SwiftCount && value.Value <= EvolvingDungeonCatalog.MaxSwiftPerStage => existing with { SwiftCount = checked((byte)value.Value) },
            DungeonEditorProperty.CreatureCount when value.CreatureKind == DungeonCreatureKind.HeavyBrute && value.Value >= baseline.BruteCount && value.Value <= EvolvingDungeonCatalog.MaxBrutePerStage => existing with { BruteCount = checked((byte)value.Value) },
            DungeonEditorProperty.CreatureCount when value.CreatureKind == DungeonCreatureKind.RangedSpitter && value.Value >= baseline.SpitterCount && value.Value <= EvolvingDungeonCatalog.MaxSpitterPerStage => existing with { SpitterCount = checked((byte)value.Value) },
            DungeonEditorProperty.CreatureCount when value.CreatureKind == DungeonCreatureKind.ArcaneMage && value.Value >= baseline.MageCount && value.Value <= EvolvingDungeonCatalog.MaxMagePerStage => existing with { MageCount = checked((byte)value.Value) },
            DungeonEditorProperty.CreatureCount when value.CreatureKind == DungeonCreatureKind.SupportShaman && value.Value >= baseline.ShamanCount && value.Value <= EvolvingDungeonCatalog.MaxShamanPerStage => existing with { ShamanCount = checked((byte)value.Value) },
            DungeonEditorProperty.SpeedPercent when value.Value is >= 0 and <= 40 && value.Value % 10 == 0 => existing with { SpeedSteps = checked((byte)(value.Value / 10)) },
            DungeonEditorProperty.MaxHealthPercent when value.Value is >= 0 and <= 60 && value.Value % 15 == 0 => existing with { HealthSteps = checked((byte)(value.Value / 15)) },
            DungeonEditorProperty.DamagePercent when value.Value is >= 0 and <= 45 && value.Value % 15 == 0 => existing with { DamageSteps = checked((byte)(value.Value / 15)) },
            DungeonEditorProperty.AttackFrequencyPercent when value.Value is >= 0 and <= 40 && value.Value % 10 == 0 => existing with { AttackFrequencySteps = checked((byte)(value.Value / 10)) },
            DungeonEditorProperty.HazardFrequencyPercent when value.Value is >= 0 and <= 45 && value.Value % EvolvingDungeonCatalog.HazardFrequencyPercentPerStep == 0 => existing with { HazardFrequencySteps = checked((byte)(value.Value / EvolvingDungeonCatalog.HazardFrequencyPercentPerStep)) },
            DungeonEditorProperty.HazardDamagePercent when value.Value is >= 0 and <= 45 && value.Value % EvolvingDungeonCatalog.HazardDamagePercentPerStep == 0 => existing with { HazardDamageSteps = checked((byte)(value.Value / EvolvingDungeonCatalog.HazardDamagePercentPerStep)) },
            DungeonEditorProperty.ElitePercent when value.Value is >= 0 and <= EvolvingDungeonCatalog.MaxElitePercent && value.Value % EvolvingDungeonCatalog.ElitePercentStep == 0 => existing with { ElitePercent = checked((byte)value.Value) },
            DungeonEditorProperty.SpecialSkillPercent when value.Value is >= 0 and <= 100 && value.Value % EvolvingDungeonCatalog.SpecialSkillPercentPerStep == 0 => existing with { SpecialSkillSteps = checked((byte)(value.Value / EvolvingDungeonCatalog.SpecialSkillPercentPerStep)) },
            DungeonEditorProperty.HealDropReductionPercent when value.Value is >= 0 and <= 100 && value.Value % EvolvingDungeonCatalog.HealDropReductionPercentPerStep == 0 => existing with { HealDropReductionSteps = checked((byte)(value.Value / EvolvingDungeonCatalog.HealDropReductionPercentPerStep)) },
            _ => (EditableStageDefinition?)null
        };

        if (updated is null)
        {
            return false;
        }

        // Re-deriving the modifiers can make an otherwise accepted value invalid.
        var stage = WithDerivedModifiers(updated.Value);
        if (!stage.IsValid)
        {
            return false;
        }

        stages[stageIndex] = stage;
        // The cap applies to all stages together, so raising one stage can fail because of the
        // counts in the others.
        if (stages.Sum(entry => entry.CreatureCount) > EvolvingDungeonCatalog.MaxCreatures)
        {
            return false;
        }

        var spentDifficulty = checked((ushort)CalculateDifficulty(stages));
        _evolvingBlueprint = _evolvingBlueprint with { Stages = stages, SpentDifficulty = spentDifficulty, Revision = _evolvingBlueprint.Revision + 1 };
        RecalculateRuneWeights();
        return true;
    }

    /// <summary>
    /// Keeps the high modifier bits as set by hand and replaces the low four bits with bits derived
    /// from the stage's values. For example, from stored bits 0x0013 the 0x0010 bit survives and
    /// 0x0003 is dropped before the derived bits are OR-ed in.
    /// </summary>
    private static EditableStageDefinition WithDerivedModifiers(EditableStageDefinition stage)
    {
        const EditableModifierFlags ManualModifierMask = (EditableModifierFlags)0xFFF0;

        return stage with
        {
            Modifiers = (stage.Modifiers & ManualModifierMask) | EvolvingDungeonCatalog.DeriveAutomaticModifiers(stage)
        };
    }

    public static int ComputeSpentDifficulty(IReadOnlyList<EditableStageDefinition> stages)
    {
        return CalculateDifficulty(stages);
    }

    /// <summary>
    /// Prices a layout. Creatures cost only above the default stage's counts. Each tuning step
    /// costs a fixed amount: 2 each for speed, health and attack frequency, and 3 for damage. Elite
    /// percent is charged per step above the default, and each set modifier flag adds its own cost.
    /// For example, SpeedSteps 2 with DamageSteps 1 adds 2×2 + 1×3 = 7 points. The stage index also
    /// indexes DefaultStages, so the list must not be longer than the defaults.
    /// </summary>
    private static int CalculateDifficulty(IReadOnlyList<EditableStageDefinition> stages)
    {
        var total = 0;
        for (var index = 0; index < stages.Count; index++)
        {
            var stage = stages[index];
            var baseline = EvolvingDungeonCatalog.DefaultStages[index];
            total += Math.Max(0, stage.SwiftCount - baseline.SwiftCount) * EvolvingDungeonCatalog.UnitCost(CreatureArchetype.SwiftHunter);
            total += Math.Max(0, stage.BruteCount - baseline.BruteCount) * EvolvingDungeonCatalog.UnitCost(CreatureArchetype.Brute);
            total += Math.Max(0, stage.SpitterCount - baseline.SpitterCount) * EvolvingDungeonCatalog.UnitCost(CreatureArchetype.Spitter);
            total += Math.Max(0, stage.MageCount - baseline.MageCount) * EvolvingDungeonCatalog.UnitCost(CreatureArchetype.ArcaneMage);
            total += Math.Max(0, stage.ShamanCount - baseline.ShamanCount) * EvolvingDungeonCatalog.UnitCost(CreatureArchetype.SupportShaman);
            total += stage.SpeedSteps * 2 + stage.HealthSteps * 2 + stage.DamageSteps * 3 + stage.AttackFrequencySteps * 2 + stage.HazardFrequencySteps * EvolvingDungeonCatalog.HazardFrequencyStepCost + stage.HazardDamageSteps * EvolvingDungeonCatalog.HazardDamageStepCost + (Math.Max(0, stage.ElitePercent - baseline.ElitePercent) / EvolvingDungeonCatalog.ElitePercentStep) * EvolvingDungeonCatalog.EliteCostPerStep + stage.SpecialSkillSteps * EvolvingDungeonCatalog.SpecialSkillStepCost + stage.HealDropReductionSteps * EvolvingDungeonCatalog.HealDropReductionStepCost;
            foreach (var modifier in Enum.GetValues<EditableModifierFlags>())
            {
                // None is skipped because HasFlag(None) is true for every value.
                if (modifier != EditableModifierFlags.None && stage.Modifiers.HasFlag(modifier))
                {
                    total += EvolvingDungeonCatalog.ModifierCost(modifier);
                }
            }
        }

        return total;
    }

    /// <summary>
    /// The order of steps matters: the encounter is configured from the current blueprint, the
    /// players are placed at the arena spawn, the run is reset into Active, and only then does the
    /// timer start with the attempt kind.
    /// </summary>
    private bool TryStartEvolvingAttempt(uint serverTick, DungeonAttemptKind attempt)
    {
        if (Phase != DungeonRunPhase.Town)
        {
            return false;
        }

        var encounter = CreateEvolvingEncounter(_evolvingBlueprint);
        ConfigureEncounter(encounter, false);
        AssignPlayerSpawns(ArenaConfig.Default.SpawnPosition);
        ResetRun(serverTick, true, DungeonRunPhase.Active);
        BeginTimedRun(DungeonKind.Evolving, attempt, serverTick);
        return true;
    }

    public IReadOnlyList<PlayerCombatSnapshot> PlayerSnapshots()
    {
        // Ordered by peer id so repeated calls list players in the same order. Each call returns a
        // new array.
        return _players.Values
            .OrderBy(static player => player.PeerId)
            .Select(static player => player.Snapshot())
            .ToArray();
    }

    public IReadOnlyList<SimulationEntitySnapshot> EntitySnapshots()
    {
        // The same buffer is reused on every call, so the returned list is cleared and refilled by
        // the next call. Dead creatures are left out.
        _entitySnapshotBuffer.Clear();
        foreach (var creature in _creatures.Values)
        {
            if (creature.State == CreatureAiState.Dead)
            {
                continue;
            }

            _entitySnapshotBuffer.Add(creature.Snapshot());
        }

        foreach (var projectile in _projectiles.Values)
        {
            _entitySnapshotBuffer.Add(projectile.Snapshot());
        }

        foreach (var area in _groundAreas.Values)
        {
            _entitySnapshotBuffer.Add(area.Snapshot());
        }

        foreach (var strike in _meteorStrikes.Values)
        {
            _entitySnapshotBuffer.Add(strike.Snapshot());
        }

        foreach (var beam in _beams.Values)
        {
            _entitySnapshotBuffer.Add(beam.Snapshot());
        }

        foreach (var hazard in _environmentalHazards.Values)
        {
            _entitySnapshotBuffer.Add(hazard.Snapshot());
        }

        // Sorting by entity id gives a stable order whatever the dictionaries' enumeration order
        // is.
        _entitySnapshotBuffer.Sort(static (left, right) => left.EntityId.CompareTo(right.EntityId));
        return _entitySnapshotBuffer;
    }

    public AbilityResolution SubmitAbility(long peerId, uint sequence, ushort abilityId, NetVector2 aim, uint serverTick)
    {
        // Resolves a press at once instead of queueing it. The target point is set 700 units along
        // the normalized aim from the caster, or to zero for an unknown peer.
        var sameFrameAim = _players.TryGetValue(peerId, out var caster)
            ? caster.Position + aim.Normalized() * 700f
            : NetVector2.Zero;

        return ResolveAbility(
            peerId,
            new AbilityCommand(sequence, serverTick, abilityId, AbilityCommandPhase.Press, aim, sameFrameAim, serverTick),
            serverTick);
    }

    public void EnqueueAbility(long peerId, AbilityCommand command, uint receivedAtServerTick)
    {
        if (!_players.TryGetValue(peerId, out var player))
        {
            RejectAbility(peerId, command.Sequence, command.AbilityId, command.Phase, AbilityResult.InvalidAbility, receivedAtServerTick);
            return;
        }

        // The queue holds 32 commands, but an Arcane Beam release may take one extra slot, so that
        // release is not rejected as QueueFull when the queue is already full.
        var releaseMayOverflow = command.AbilityId == AbilityCatalog.ArcaneBeamId && command.Phase == AbilityCommandPhase.Release;
        if (player.PendingAbilities.Count >= 32 + (releaseMayOverflow ? 1 : 0))
        {
            RejectAbility(peerId, command.Sequence, command.AbilityId, command.Phase, AbilityResult.QueueFull, receivedAtServerTick);
            return;
        }

        player.PendingAbilities.Enqueue(command);
    }
}
