/*
 * Moves the party between town and dungeon runs, hands queued simulation events to callers, and
 * resolves hits against past creature positions to make up for lag. TryTravel checks the current
 * phase, places players at a spawn, resets the run and sets the run-kind fields. For target runs,
 * BeginTimedRun and ScheduleStage set the run window and the release tick of each stage group. The
 * drain methods empty queues that the simulation fills, so each event goes out once. A ring of
 * per-tick pose frames lets the lag-compensated methods test hits against where creatures stood at
 * the client's requested tick, with the rewind capped at MaxLagCompensationTicks.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
/// <summary>
/// Returns true only when the move changed state. It returns false while run drop awards are still
/// pending, when the current phase does not allow the move, or when the destination is not one of
/// the three handled values.
/// </summary>
public bool TryTravel(TravelDestination destination, uint serverTick)
{
    if (_pendingRunDropAwards is not null)
    {
        return false;
    }

    if (destination == TravelDestination.Town)
    {
        // Town can be reached only from Active, Completed or Failed, so a second travel request to
        // Town while already there returns false.
        if (Phase is not (DungeonRunPhase.Active or DungeonRunPhase.Completed or DungeonRunPhase.Failed))
        {
            return false;
        }

        var town = TownDefinition.Default;
        AssignPlayerSpawns(town.SpawnPosition);
        ResetRun(serverTick, keepPlayers: true,
            nextPhase: DungeonRunPhase.Town);
        // PvP state is cleared together with the run reset, so players in town are back to a PvE
        // setup with no teams and no PvP geometry.
        _pvpCombatActive = false;
        _pvpTeams.Clear();
        _pvpGeometry = null;
        _dungeonKind = DungeonKind.Evolving;
        _attemptKind = DungeonAttemptKind.PreparationTest;
        // Each player is switched to PvE and restored without spawn protection. A non-warp motion
        // update is queued for each player so the new town position reaches the consumer of
        // DrainPlayerMotionUpdates.
        foreach (var player in _players.Values)
        {
            player.ConfigurePve();
            player.Restore(serverTick, protect: false);
            _playerMotionUpdates.Enqueue(new PlayerMotionUpdate(
                player.PeerId, player.Position, Warp: false));
        }
        return true;
    }

    if (destination == TravelDestination.Dungeon)
    {
        if (Phase != DungeonRunPhase.Town)
        {
            return false;
        }

        // The default encounter is rebuilt when none is loaded, or when a stage map is present,
        // such as one left by the TargetDungeon branch, which configures with clearStageMap false.
        // Without this, a plain dungeon run could start with target-run stage groups.
        if (_encounter.Slots.Count == 0 || _stageByGroup.Count > 0)
        {
            ConfigureEncounter(DungeonEncounterDefinition.CreateDefault(_geometry),
                clearStageMap: true);
        }
        AssignPlayerSpawns(ArenaConfig.Default.SpawnPosition);
        ResetRun(serverTick, keepPlayers: true, nextPhase: DungeonRunPhase.Active);
        _dungeonKind = DungeonKind.Evolving;
        _attemptKind = DungeonAttemptKind.PreparationTest;
        _completionReason = DungeonCompletionReason.None;
        // Zero start and end ticks mark this run as untimed. Snapshot reports these zeros
        // unchanged.
        _runStartedAtTick = 0;
        _runEndsAtTick = 0;
        return true;
    }

    if (destination == TravelDestination.TargetDungeon)
    {
        if (Phase != DungeonRunPhase.Town)
        {
            return false;
        }

        // The stage map is kept here because BeginTimedRun calls ScheduleStage, which reads
        // _stageByGroup to find the groups of stage one.
        ConfigureEncounter(CreateTargetEncounter(), clearStageMap: false);
        AssignPlayerSpawns(ArenaConfig.Default.SpawnPosition);
        ResetRun(serverTick, keepPlayers: true, nextPhase: DungeonRunPhase.Active);
        // Runs after ResetRun, so the timers, stage and hazard schedule set here describe the
        // freshly reset run.
        BeginTimedRun(DungeonKind.Target, DungeonAttemptKind.Target, serverTick);
        return true;
    }

    return false;
}

/// <summary>
/// Applies the same rules as dungeon travel, so a new run can start only from Town.
/// </summary>
public bool TryStartNewRun(uint serverTick)
{
    return TryTravel(TravelDestination.Dungeon, serverTick);
}

/// <summary>
/// Sets the timed window. For example, started at tick 1000, the run ends at 1000 +
/// RunDurationTicks and the first hazard is due at 1120. _scheduledGroups is cleared before stage
/// one is scheduled, so that ScheduleStage's Add succeeds for every group of the new run.
/// </summary>
private void BeginTimedRun(DungeonKind kind, DungeonAttemptKind attempt, uint serverTick)
{
    _dungeonKind = kind;
    _attemptKind = attempt;
    _completionReason = DungeonCompletionReason.None;
    _currentStage = DungeonStageSlot.StageOne;
    _runStartedAtTick = serverTick;
    _runEndsAtTick = serverTick + EvolvingDungeonCatalog.RunDurationTicks;
    _nextHazardTick = serverTick + 120u;
    _hazardSequence = 0;
    _pressureStartedTick = 0;
    _nextPressureTick = 0;
    _bossEntityId = 0;
    _scheduledGroups.Clear();
    _environmentalHazards.Clear();
    ScheduleStage(DungeonStageSlot.StageOne, serverTick);
    RecalculateRuneWeights();
}

/// <summary>
/// Releases the groups of one stage in ascending id order, spaced by TimedWaveIntervalTicks. For
/// example, groups 7, 3 and 5 with a first tick of 500 get 3→500, 5→500+interval and
/// 7→500+2×interval. A group that is already scheduled is skipped and does not use up an offset. A
/// stage with no groups schedules nothing.
/// </summary>
private void ScheduleStage(DungeonStageSlot stage, uint firstReleaseTick)
{
    var offset = 0u;
    var groupIds = _stageByGroup
        .Where(pair => pair.Value == stage)
        .Select(pair => pair.Key)
        .OrderBy(groupId => groupId)
        .ToArray();
    foreach (var groupId in groupIds)
    {
        if (_scheduledGroups.Add(groupId))
        {
            _scheduledGroupReleaseTicks[groupId] = firstReleaseTick + offset;
            offset += EvolvingDungeonCatalog.TimedWaveIntervalTicks;
        }
    }
}

/// <summary>
/// The array overloads copy the queue and then clear it. The list overloads go through DrainTo,
/// which reuses the caller's list.
/// </summary>
public AbilityResolution[] DrainAbilityResolutions()
{
    var result = _abilityResolutions.ToArray();
    _abilityResolutions.Clear();
    return result;
}
public void DrainAbilityResolutions(List<AbilityResolution> destination) => DrainTo(_abilityResolutions, destination);

public CombatEvent[] DrainCombatEvents()
{
    var result = _combatEvents.ToArray();
    _combatEvents.Clear();
    return result;
}
public void DrainCombatEvents(List<CombatEvent> destination) => DrainTo(_combatEvents, destination);
public void DrainRuneEffectEvents(List<RuneEffectEvent> destination) => DrainTo(_runeEffectEvents, destination);
/// <summary>
/// An entity with no rune entry yields the kinds of the default rune value.
/// </summary>
public (RuneKind Primary, RuneKind Secondary) GetEntityRunePair(uint entityId)
{
    var rune = _entityRunes.GetValueOrDefault(entityId);
    return (rune.Kind, rune.SecondaryKind);
}

/// <summary>
/// Queues a rune effect event only when there is an owner and the resolved rune is not empty. It
/// also counts procs per effect kind.
/// </summary>
private void EmitRuneEffect(
    PlayerState? owner,
    ushort ability,
    RuneEffectKind kind,
    uint sourceId,
    uint targetId,
    NetVector2 source,
    NetVector2 target,
    uint tick,
    float radius = 0,
    uint durationTicks = 0)
{
    if (owner is null)
    {
        return;
    }

    // A rune stored for the source entity takes priority over the owner's socketed rune for the
    // ability. The socket is still read as the default argument.
    var rune = _entityRunes.GetValueOrDefault(sourceId, owner.Socket(ability));
    if (rune.IsEmpty)
    {
        return;
    }
    _runeEffectEvents.Enqueue(new RuneEffectEvent(
        _nextRuneEffectId++, tick, sourceId, targetId, ability, rune.Kind,
        rune.SecondaryKind, kind, source, target, radius, durationTicks));
    // When the id counter wraps past uint.MaxValue to 0, it is moved to 1, so a wrap never hands
    // out id 0.
    if (_nextRuneEffectId == 0) _nextRuneEffectId = 1;
    _runeProcCounts[kind] = _runeProcCounts.GetValueOrDefault(kind) + 1;
}
/// <summary>
/// Each drained terminal also removes its entity's rune entry, so ended projectiles do not keep
/// runes in _entityRunes.
/// </summary>
public ProjectileTerminalEvent[] DrainProjectileTerminals()
{
    var result = _projectileTerminals.ToArray();
    _projectileTerminals.Clear();
    foreach (var terminal in result)
    {
        _entityRunes.Remove(terminal.EntityId);
    }
    return result;
}
public void DrainProjectileTerminals(List<ProjectileTerminalEvent> destination)
{
    DrainTo(_projectileTerminals, destination);
    // After DrainTo the destination holds exactly the drained terminals, because DrainTo clears
    // the list first.
    foreach (var terminal in destination)
    {
        _entityRunes.Remove(terminal.EntityId);
    }
}

public PlayerMotionUpdate[] DrainPlayerMotionUpdates()
{
    var result = _playerMotionUpdates.ToArray();
    _playerMotionUpdates.Clear();
    return result;
}
public void DrainPlayerMotionUpdates(List<PlayerMotionUpdate> destination) => DrainTo(_playerMotionUpdates, destination);
public void DrainCoopActionResults(List<CoopActionResolution> destination) => DrainTo(_coopActionResults, destination);
public void DrainRuneDropAwards(List<RuneDropAward> destination) => DrainTo(_runeDropAwards, destination);

/// <summary>
/// Clears the destination first, so the caller's list holds only this drain, in queue order.
/// </summary>
private static void DrainTo<T>(Queue<T> source, List<T> destination)
{
    destination.Clear();
    while (source.TryDequeue(out var item))
    {
        destination.Add(item);
    }
}

/// <summary>
/// Looks in projectiles, then ground areas, then beams, and the first match wins. It gives 0 and
/// false when the id is in none of them.
/// </summary>
public bool TryGetProjectileOwner(uint entityId, out long ownerPeerId)
{
    if (_projectiles.TryGetValue(entityId, out var projectile))
    {
        ownerPeerId = projectile.OwnerId;
        return true;
    }

    if (_groundAreas.TryGetValue(entityId, out var area))
    {
        ownerPeerId = area.OwnerPeerId;
        return true;
    }

    if (_beams.TryGetValue(entityId, out var beam))
    {
        ownerPeerId = beam.OwnerPeerId;
        return true;
    }

    ownerPeerId = 0;
    return false;
}

/// <summary>
/// In Town, counts and ticks are reported as zero and the stage as Base. Otherwise the checked
/// casts throw OverflowException if a count exceeds 65535.
/// </summary>
public DungeonRunSnapshot Snapshot() => Phase == DungeonRunPhase.Town
    ? new DungeonRunSnapshot(
        RunId,
        Phase,
        RemainingCount: 0,
        AliveCreatureCount: 0,
        DormantCount: 0,
        ResultEndsAtTick: 0,
        _dungeonKind,
        _attemptKind,
        DungeonStageSlot.Base,
        _evolvingBlueprint.Level,
        _completionReason,
        RunStartedAtTick: 0,
        RunEndsAtTick: 0,
        BossEntityId: 0)
    : new DungeonRunSnapshot(
        RunId,
        Phase,
        checked((ushort)RemainingCount),
        checked((ushort)AliveCreatureCount),
        checked((ushort)DormantCount),
        ResultEndsAtTick,
        _dungeonKind,
        _attemptKind,
        _currentStage,
        _evolvingBlueprint.Level,
        _completionReason,
        _runStartedAtTick,
        _runEndsAtTick,
        _bossEntityId);

private void ProcessAbilityCommands(uint serverTick)
{
    // Only alive players are processed, in the prepared order. Each player's whole pending queue
    // is resolved before the next player starts.
    PreparePlayerOrder(_playerOrder, aliveOnly: true);
    foreach (var player in _playerOrder)
    {
        while (player.PendingAbilities.Count > 0)
        {
            ResolveAbility(player.PeerId, player.PendingAbilities.Dequeue(), serverTick);
        }
    }
}

/// <summary>
/// Frames are allocated once and then overwritten in place by CaptureLagCompensationFrame.
/// </summary>
private static LagHistoryFrame[] CreateLagHistory()
{
    var result = new LagHistoryFrame[LagHistoryFrameCount];
    for (var i = 0; i < result.Length; ++i)
    {
        result[i] = new LagHistoryFrame();
    }

    return result;
}

private void CaptureLagCompensationFrame(uint serverTick)
{
    // The slot is chosen by tick modulo the frame count, so each slot is reused every
    // LagHistoryFrameCount ticks. Tick and RunId are stamped on the frame so that readers can
    // reject a slot written for a different tick or run.
    var frame = _lagHistory[serverTick % LagHistoryFrameCount];
    frame.Tick = serverTick;
    frame.RunId = RunId;
    frame.PlayerCount = 0;
    foreach (var player in _players.Values)
    {
        // The frame has a fixed capacity, and players beyond it are left out of this frame.
        if (frame.PlayerCount >= frame.Players.Length)
        {
            break;
        }

        frame.Players[frame.PlayerCount++] = new HistoricalPlayerPose(
            player.PeerId,
            player.Position,
            player.IsAlive && player.IsConnected);
    }

    frame.CreatureCount = 0;
    frame.CreatureIndex.Clear();
    foreach (var creature in _creatures.Values)
    {
        if (frame.CreatureCount >= frame.Creatures.Length)
        {
            break;
        }

        // CreatureIndex maps each entity id to its slot in this frame's Creatures array.
        frame.CreatureIndex[creature.EntityId] = frame.CreatureCount;
        frame.Creatures[frame.CreatureCount++] = new HistoricalCreaturePose(
            creature.EntityId,
            creature.Position,
            creature.Radius,
            creature.State != CreatureAiState.Dead);
    }
}

/// <summary>
/// A requested tick of 0, or one at or after the current tick, means no rewind. Otherwise the
/// rewind is the tick difference, capped; for example, 990 requested at 1000 gives 10 ticks.
/// </summary>
private static uint ResolveRewindTicks(uint requestedTick, uint currentTick)
{
    if (requestedTick == 0 || IsAtOrAfter(requestedTick, currentTick))
    {
        return 0;
    }

    return Math.Min(MaxLagCompensationTicks, currentTick - requestedTick);
}

private bool TryGetHistoryFrame(uint requestedTick, uint currentTick, out LagHistoryFrame frame)
{
    var rewindTicks = ResolveRewindTicks(requestedTick, currentTick);
    var historicalTick = currentTick - rewindTicks;
    frame = _lagHistory[historicalTick % LagHistoryFrameCount];
    // The frame is usable only if it was captured for this exact tick in this run. A slot that was
    // overwritten later or left from an earlier run returns false.
    return frame.RunId == RunId && frame.Tick == historicalTick;
}

private bool TryGetHistoricalPlayer(
    uint requestedTick,
    long peerId,
    uint currentTick,
    out HistoricalPlayerPose pose)
{
    if (TryGetHistoryFrame(requestedTick, currentTick, out var frame))
    {
        for (var i = 0; i < frame.PlayerCount; ++i)
        {
            var candidate = frame.Players[i];
            if (candidate.PeerId == peerId && candidate.IsAlive)
            {
                pose = candidate;
                return true;
            }
        }
    }

    pose = default;
    return false;
}

private bool TryFindHistoricalUltimateTarget(
    uint requestedTick,
    uint currentTick,
    NetVector2 origin,
    out HistoricalCreaturePose target)
{
    target = default;
    if (!TryGetHistoryFrame(requestedTick, currentTick, out var frame))
    {
        return false;
    }

    // Chooses the nearest alive creature, in the historical frame, that is within range and in
    // line of sight from the origin.
    const float range = InfernoVolleyAbilityConfig.ProjectileRange;
    var maxDistanceSquared = range * range;
    var found = false;
    for (var i = 0; i < frame.CreatureCount; ++i)
    {
        var candidate = frame.Creatures[i];
        if (!candidate.IsAlive || !CurrentGeometry.HasLineOfSight(origin, candidate.Position))
        {
            continue;
        }

        var distanceSquared = (candidate.Position - origin).LengthSquared;
        if (distanceSquared > maxDistanceSquared)
        {
            continue;
        }

        // Each accepted candidate shrinks the search radius to its own distance. A clearly nearer
        // candidate replaces the current best; one within 0.0001 of the best wins only with a
        // lower entity id, which keeps the choice deterministic.
        if (!found
            || MathF.Abs(distanceSquared - maxDistanceSquared) > 0.0001f
            || candidate.EntityId < target.EntityId)
        {
            target = candidate;
            maxDistanceSquared = distanceSquared;
            found = true;
        }
    }

    return found;
}

/// <summary>
/// Replays the projectile one tick at a time for the rewind span. Each step is tested against the
/// creature poses of tick baseTick + offset and against current walls. For example, a rewind of 5
/// at tick 1000 tests frames 995 to 999. Returns true when a terminal event was queued, and false
/// when there was no rewind or the projectile is still flying.
/// </summary>
private bool CatchUpPrimaryProjectile(
    ProjectileState projectile,
    PlayerState? owner,
    uint requestedTick,
    uint currentTick,
    uint rewindTicks)
{
    if (rewindTicks == 0)
    {
        return false;
    }

    var baseTick = currentTick - rewindTicks;
    // One tick's movement is the velocity divided by 60.
    var stepVelocity = projectile.Velocity / 60f;
    var t = 0f;
    for (var offset = 0u; offset < rewindTicks && projectile.RemainingRange > 0.001f; ++offset)
    {
        var segmentStart = projectile.Position;
        var stepVector = stepVelocity;
        var stepLength = stepVector.Length;
        // The last step is cut to the remaining range, so the projectile never travels past its
        // range.
        if (stepLength > projectile.RemainingRange)
        {
            stepVector = stepVector.Normalized() * projectile.RemainingRange;
            stepLength = projectile.RemainingRange;
        }

        var segmentEnd = segmentStart + stepVector;
        var wallHit = GridCollision.SegmentHitsBlocked(
            CurrentGeometry, segmentStart, segmentEnd, projectile.Radius, out var wallT);
        var creatureHitT = float.PositiveInfinity;
        HistoricalCreaturePose creatureHit = default;
        var historicalTick = baseTick + offset;
        var historyIndex = historicalTick % LagHistoryFrameCount;
        var frame = _lagHistory[historyIndex];
        // If the frame is missing or stale, this step checks no creatures but still checks walls.
        if (frame.RunId == RunId && frame.Tick == historicalTick)
        {
            for (var i = 0; i < frame.CreatureCount; ++i)
            {
                var candidate = frame.Creatures[i];
                if (!candidate.IsAlive || projectile.HasHit(candidate.EntityId))
                {
                    continue;
                }

                if (!GridCollision.SegmentHitsCircle(
                    segmentStart,
                    segmentEnd,
                    candidate.Position,
                    projectile.Radius + candidate.Radius,
                    out t))
                {
                    continue;
                }

                // Keeps the earliest hit along the segment. Near-equal hit times go to the lower
                // entity id.
                if (t < creatureHitT || (MathF.Abs(t - creatureHitT) <= 0.00001f
                    && candidate.EntityId < creatureHit.EntityId))
                {
                    creatureHitT = t;
                    creatureHit = candidate;
                }
            }
        }

        // A creature hit counts only if it comes before any wall hit and the creature still exists
        // and is alive now, so damage lands on its current state.
        if (creatureHit.EntityId != 0 && (!wallHit || creatureHitT < wallT)
            && _creatures.TryGetValue(creatureHit.EntityId, out var creature)
            && creature.State != CreatureAiState.Dead)
        {
            var point = segmentStart + stepVector * creatureHitT;
            ApplyHistoricalPrimaryHit(projectile, owner, creature, currentTick);
            // With no pierces left, the projectile ends at the first hit. Otherwise it records the
            // creature so it cannot hit it again, scales its damage (minimum 1; for example, a
            // 0.75 multiplier turns 40 into 30), and moves 2 units past the hit point, taking that
            // extra distance off its range.
            if (projectile.PiercesRemaining <= 0)
            {
                _projectileTerminals.Enqueue(new ProjectileTerminalEvent(
                    projectile.EntityId,
                    projectile.OwnerId,
                    currentTick,
                    EntityExitReason.HitEntity,
                    point,
                    Normal: (point - creatureHit.Position).Normalized(),
                    creatureHit.EntityId));
                return true;
            }

            projectile.RecordHit(creatureHit.EntityId);
            projectile.PiercesRemaining--;
            projectile.Damage = (ushort)Math.Max(1,
                MathF.Round(projectile.Damage * RuneLevelOneConfig.PiercingSparkDamageMultiplier));
            projectile.Position = point + projectile.Velocity.Normalized()
                * 2f;
            projectile.RemainingRange = MathF.Max(
                0f,
                projectile.RemainingRange - stepLength * creatureHitT - 2f);
            // After a pierce, the rest of this tick's segment is not travelled; the next tick
            // starts from the new position.
            continue;
        }

        if (wallHit)
        {
            var point = segmentStart + stepVector * wallT;
            _projectileTerminals.Enqueue(new ProjectileTerminalEvent(
                projectile.EntityId,
                projectile.OwnerId,
                currentTick,
                EntityExitReason.HitWall,
                point,
                Normal: projectile.Velocity.Normalized() * -1f,
                HitEntityId: 0));
            return true;
        }

        projectile.Position = segmentEnd;
        projectile.RemainingRange -= stepLength;
    }

    // Range remains, so the projectile is still alive and no terminal event is queued.
    if (projectile.RemainingRange > 0.001f)
    {
        return false;
    }

    _projectileTerminals.Enqueue(new ProjectileTerminalEvent(
        projectile.EntityId,
        projectile.OwnerId,
        currentTick,
        EntityExitReason.RangeExpired,
        projectile.Position,
        NetVector2.Zero,
        0u));
    return true;
}

/// <summary>
/// Proximity is the share of range still left, clamped to 0 to 1, so early hits deal more damage.
/// For example, with 300 of 400 range left and a 0.5 bonus, 40 damage becomes 40 × 1.375 = 55.
/// Damage counts as damage over time when the creature is under such an effect at this tick.
/// </summary>
private void ApplyHistoricalPrimaryHit(
    ProjectileState projectile,
    PlayerState? owner,
    CreatureState creature,
    uint serverTick)
{
    var proximity = Math.Clamp(projectile.RemainingRange / PrimaryAbilityConfig.ProjectileRange, 0f, 1f);
    var damage = (ushort)Math.Max(1, MathF.Round(projectile.Damage * (1f + (PrimaryAbilityConfig.BaseProximityDamageBonus * proximity))));
    var dot = creature.IsDamageOverTimeAt(serverTick);
    DamageCreature(creature, projectile.EntityId, damage, serverTick, abilityId: projectile.AbilityId,
        damageKind: DamageKind.Normal, damageFlags: dot ? CombatEventFlags.AppliedDamageOverTime : CombatEventFlags.None, source: owner,
        magicDamage: new MagicDamageRequest(damage, dot ? MagicDamageCategory.DamageOverTime : MagicDamageCategory.Normal, projectile.CanCrit, dot,
            owner?.HasRune(RuneKind.Primary) ?? false));
    // A creature killed by this hit gets no slow and no push.
    if (creature.State == CreatureAiState.Dead)
    {
        return;
    }
    if (owner?.HasRune(RuneKind.FrostBolt) == true)
    {
        creature.SlowEndsAtTick = serverTick + RuneCrafting.ScaleTicks(RuneLevelOneConfig.FrostBoltSlowTicks, owner.SocketPotency(AbilityCatalog.PrimaryId));
    }
    ApplyPrimaryCreaturePush(creature, projectile, owner, proximity);
}

/// <summary>
/// Pushes the creature along the projectile's flight direction, scaled by proximity, with extra
/// distance from a primary rune. ThresholdWarden creatures are never pushed. Final target bosses
/// and other bosses use reduced multipliers. MoveCircle stops the push at walls.
/// </summary>
private void ApplyPrimaryCreaturePush(
    CreatureState creature, ProjectileState projectile, PlayerState? owner, float proximity)
{
    if (creature.Slot.Archetype == CreatureArchetype.ThresholdWarden)
    {
        return;
    }

    var push = PrimaryAbilityConfig.BaseProximityPushDistance * proximity;
    if (owner?.HasRune(RuneKind.Primary) == true)
    {
        push += RuneCrafting.ScaleLength(RuneLevelOneConfig.PrimaryPushDistance, owner.SocketPotency(AbilityCatalog.PrimaryId));
    }
    var resistance = IsFinalTargetBoss(creature.Slot.Archetype) ? PrimaryAbilityConfig.FinalBossPushMultiplier
        : creature.Rank == CreatureRank.Boss
        ? PrimaryAbilityConfig.BossPushMultiplier : 1f;
    push *= resistance;
    if (push > 0)
        creature.Position = GridCollision.MoveCircle(
            CurrentGeometry,
            creature.Position,
            creature.Position + projectile.Velocity.Normalized() * push,
            creature.Radius);
}

/// <summary>
/// Clamps a ground-target point to the cast range and keeps it short of walls and on walkable
/// ground. An invalid or near-zero offset falls back to the full cast range along
/// fallbackDirection.
/// </summary>
private NetVector2 ClipGroundTarget(NetVector2 origin, NetVector2 requested, NetVector2 fallbackDirection)
{
    var delta = requested - origin;
    if (!delta.IsFinite || delta.LengthSquared < 0.0001f)
    {
        delta = fallbackDirection * FireNovaAbilityConfig.CastRange;
    }

    if (delta.Length > FireNovaAbilityConfig.CastRange)
    {
        delta = delta.Normalized() * FireNovaAbilityConfig.CastRange;
    }

    var candidate = origin + delta;
    if (GridCollision.SegmentHitsBlocked(CurrentGeometry, origin, candidate, 0, out var t))
    {
        // Pulls the point 2 units back from the wall hit. For example, with a 100-unit offset and
        // a hit at t = 0.5, the step is 0.02 and the point ends 48 units out.
        var step = delta.Length > 0.001f ? (2f / delta.Length) : 0f;
        candidate = origin + delta * MathF.Max(0f, t - step);
    }

    // A point that is still not walkable is moved to the nearest walkable position.
    if (!CurrentGeometry.IsWalkable(candidate, 0))
    {
        return CurrentGeometry.FindNearestWalkable(candidate, 0);
    }
    return candidate;
}
}
