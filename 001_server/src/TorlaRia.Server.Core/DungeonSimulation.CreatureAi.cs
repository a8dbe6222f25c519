/*
 * Runs one tick of creature AI for the dungeon simulation. It expires timed effects, orders
 * players and creatures, clears old steering and fills per-player solvers with creature positions.
 * It then walks each creature through target choice, hibernation, stun handling, path refresh and
 * an attack state machine, handing free creatures to the melee or ranged routine. Movement for all
 * creatures is applied together at the end. The index of a player in _alivePlayerOrder is also its
 * slot in _encircleSolvers, _rangedSolvers and _targetPressure, so those arrays only make sense
 * after PreparePlayerOrder has run for this tick.
 */
namespace TorlaRia.Server.Core;

using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

public sealed partial class DungeonSimulation
{
    private void SimulateCreatures(uint serverTick, float delta)
    {
        foreach (var creature in _creatures.Values)
        {
            // Each timed effect uses 0 to mean inactive, so a timer that has been reached is reset
            // to 0; later checks such as the stun branch test only for non-zero.
            if (creature.SlowEndsAtTick != 0 && IsAtOrAfter(serverTick, creature.SlowEndsAtTick)) creature.SlowEndsAtTick = 0;
            if (creature.StunEndsAtTick != 0 && IsAtOrAfter(serverTick, creature.StunEndsAtTick)) creature.StunEndsAtTick = 0;
            if (creature.EmpoweredEndsAtTick != 0 && IsAtOrAfter(serverTick, creature.EmpoweredEndsAtTick))
            {
                creature.EmpoweredEndsAtTick = 0;
            }
            if (creature.GuardEndsAtTick != 0 && IsAtOrAfter(serverTick, creature.GuardEndsAtTick)) creature.GuardEndsAtTick = 0;
            if (creature.GuardTelegraphEndsAtTick != 0 && IsAtOrAfter(serverTick, creature.GuardTelegraphEndsAtTick)) creature.GuardTelegraphEndsAtTick = 0;
        }

        PreparePlayerOrder(_alivePlayerOrder, aliveOnly: true);
        // Before the run has started (_runStartedAtTick still 0), creatures farther than
        // HibernateRadius from their target hibernate; once it starts the limit becomes infinite
        // and no creature hibernates for distance. The value is squared because it is compared
        // with LengthSquared.
        var farAwayLimit = _runStartedAtTick == 0 ? HibernateRadius * HibernateRadius : float.PositiveInfinity;
        PrepareCreatureOrder();
        // Clear previous tick's steering before any blocker reads it so simultaneous updates
        // stay deterministic regardless of entity-id ordering.
        foreach (var clearing in _creatureOrder)
        {
            clearing.DesiredVelocity = NetVector2.Zero;
        }
        // Solvers are filled from creature positions and TargetPeerId as they stand before this
        // tick's loop, so occupants reflect last tick's targeting.
        PrepareEncircleSolvers();
        foreach (var creature in _creatureOrder)
        {
            // If something in this loop takes the run out of Active, the remaining creatures skip
            // their AI for this tick, but ApplyCreatureMovement below still runs.
            if (Phase != DungeonRunPhase.Active)
            {
                break;
            }

            // The lookup searches only alive players, so a target that died or left gives null
            // here, which forces a replan.
            PlayerState? target = creature.TargetPeerId != 0
                ? FindPlayer(_alivePlayerOrder, creature.TargetPeerId)
                : null;
            // Targets are re-picked every 6 ticks, or at once when the creature has no live
            // target.
            var replan = target is null || IsAtOrAfter(serverTick, creature.NextThinkTick);
            if (replan)
            {
                if (creature.State is CreatureAiState.Idle or CreatureAiState.Hibernating) creature.State = CreatureAiState.Acquire;
                // A final target boss that is winding up or mid line dash keeps its current
                // target, so the attack it has telegraphed is not redirected. Otherwise Target
                // dungeons with two or more alive players use pressure-weighted tactical scoring,
                // and every other case takes the nearest player.
                if (target is null || !(IsFinalTargetBoss(creature.Slot.Archetype) && (creature.State == CreatureAiState.Windup || creature.LineDashDirection.LengthSquared >= 0.0001f))) target = _dungeonKind == DungeonKind.Target && _alivePlayerOrder.Count > 1 ? FindTacticalTarget(creature) : FindNearestPlayer(_alivePlayerOrder, creature.Position);
                creature.TargetPeerId = target?.PeerId ?? 0;
                creature.NextThinkTick = serverTick + 6;
            }

            // A creature with no target, or one beyond the pre-run limit, stops and skips the rest
            // of its AI; the next replan moves it from Hibernating back to Acquire.
            if (target is null || (target.Position - creature.Position).LengthSquared > farAwayLimit)
            {
                creature.State = CreatureAiState.Hibernating;
                creature.Velocity = NetVector2.Zero;
                continue;
            }

            creature.TargetPeerId = target.PeerId;
            // Tracks the boss target's velocity from position samples taken on consecutive ticks.
            // The estimate is used only if the same player was sampled 1 to 6 ticks ago, and it is
            // scaled to units per 60 ticks. For example, 5 units moved in 1 tick gives 300; 31
            // units over 3 ticks gives 620, which is above the 600 cap, so it is zeroed. The
            // sample is refreshed on every tick either way.
            if (IsFinalTargetBoss(creature.Slot.Archetype)) { var elapsed = serverTick - creature.BossTargetSampleTick; var estimate = NetVector2.Zero; if (creature.BossTrackedPeerId == target.PeerId && elapsed > 0 && elapsed <= 6) { estimate = (target.Position - creature.BossTargetSamplePosition) * (60f / elapsed); if (estimate.Length > 600f) estimate = NetVector2.Zero; } creature.BossTargetVelocity = estimate; creature.BossTargetSamplePosition = target.Position; creature.BossTargetSampleTick = serverTick; creature.BossTrackedPeerId = target.PeerId; }
            var playerIndex = IndexOfAlivePlayer(target.PeerId);
            // Adds the creature's weight to its target's pressure: elites add 5, bosses add
            // LagHistoryFrameCount, ranged normals add 2 and other normals add 1. Creatures
            // handled later in this loop see pressure from the earlier ones when
            // FindTacticalTarget scores players.
            if (playerIndex >= 0 && playerIndex < _targetPressure.Length)
            {
                _targetPressure[playerIndex] += creature.Rank switch
                {
                    CreatureRank.Elite => 5,
                    CreatureRank.Boss => LagHistoryFrameCount,
                    _ => creature.Definition.IsRanged ? 2 : 1,
                };
            }
            // A stun cancels any windup in progress, putting the pending attack back to Basic and
            // dropping the guard telegraph and boss dash warning. It then holds the creature in
            // Recovery with both ActionTick and NextAttackTick at the stun end, so it cannot act
            // or attack before the stun wears off.
            if (creature.StunEndsAtTick != 0)
            {
                creature.WardenDodgeDirection = NetVector2.Zero;
                if (creature.State == CreatureAiState.Windup)
                {
                    ClearBossDashWarning(creature, serverTick);
                    creature.PendingAttack = CreaturePendingAttack.Basic;
                    creature.GuardTelegraphEndsAtTick = 0;
                }
                creature.State = CreatureAiState.Recovery;
                creature.ActionTick = creature.StunEndsAtTick;
                creature.NextAttackTick = creature.StunEndsAtTick;
                creature.Velocity = NetVector2.Zero;
                creature.DesiredVelocity = NetVector2.Zero;
                continue;
            }
            // A successful support cast uses up the creature's whole tick, so it neither moves nor
            // attacks.
            if (IsSupportFamily(creature.Slot.Archetype) && TryCastShamanSupport(creature, serverTick)) continue;
            var offset = target.Position - creature.Position;
            var distance = offset.Length;
            var direction = distance > 0.001f ? offset / distance : NetVector2.Zero;
            // Facing is frozen while a directional attack is winding up or a line dash is active,
            // so the committed direction is not turned to follow the target.
            if (!(creature.State == CreatureAiState.Windup
                && creature.PendingAttack is CreaturePendingAttack.HunterLineDash or CreaturePendingAttack.HunterLineDash or CreaturePendingAttack.BruteGrapple or CreaturePendingAttack.TargetBossPull or CreaturePendingAttack.TargetBossDash or CreaturePendingAttack.TargetBossRageDash))
            {
                if (creature.LineDashDirection.LengthSquared < 0.0001f)
                {
                    creature.Facing = Facing8Math.FromDirection(direction, creature.Facing);
                }
            }
            if (replan)
            {
                UpdateEncircleDirection(creature, target, distance, serverTick);
            }

            if (IsAtOrAfter(serverTick, creature.NextPathTick) || creature.State is CreatureAiState.Acquire or CreatureAiState.Hibernating)
            {
                // Line of sight is cached here and read by the melee and ranged routines and by
                // UpdateEncircleDirection on later ticks, so between refreshes they see a value
                // that may be several ticks old.
                creature.CachedHasLineOfSight = CurrentGeometry.HasLineOfSight(creature.Position, target.Position);
                var encircleAnchor = target.Position;
                // With line of sight and an encircle slot, the creature heads for a point
                // AttackRange out from the target along its slot direction, which spreads melee
                // creatures around the player. Ranged creatures always have a zero
                // EncircleDirection, so they aim at the target itself here and use StandDirection
                // in their own routine.
                if (creature.CachedHasLineOfSight && creature.EncircleDirection.LengthSquared > 0.0001f)
                {
                    encircleAnchor = target.Position + creature.EncircleDirection * creature.Definition.AttackRange;
                }
                var pathWaypoint = creature.CachedHasLineOfSight
                    ? encircleAnchor
                    : GridPathfinder.FindNextWaypoint(CurrentGeometry, creature.Position, target.Position, creature.Radius, _gridPathWorkspace);
                var steering = pathWaypoint - creature.Position;
                creature.SteeringDirection = steering.LengthSquared > 0.0001f ? steering.Normalized() : direction;
                // Staggers path refreshes so that each creature refreshes on ticks where
                // serverTick % PlayerImpulseTicks equals EntityId % PlayerImpulseTicks. For
                // example, with a period of 10, entity 23 and tick 105: (3 + 10 - 5) % 10 = 8, so
                // the next refresh is tick 113. A phase of 0 waits a full period.
                var refreshPhase = (creature.EntityId % PlayerImpulseTicks + PlayerImpulseTicks - serverTick % PlayerImpulseTicks) % PlayerImpulseTicks;
                creature.NextPathTick = serverTick + (refreshPhase == 0 ? PlayerImpulseTicks : refreshPhase);
            }

            // Windup stands still until ActionTick, then resolves the attack. Recovery stands
            // still until ActionTick and afterwards falls through to the normal movement routines.
            // Attack holds until ActionTick and then switches to Recovery, lasting until
            // NextAttackTick, or a fixed RecoveryTicks for the final boss.
            if (creature.State == CreatureAiState.Windup)
            {
                creature.Velocity = NetVector2.Zero;
                if (IsAtOrAfter(serverTick, creature.ActionTick))
                {
                    ResolveCreatureAttack(creature, target, direction, distance, serverTick);
                }
            }
            else if (creature.State == CreatureAiState.Recovery && !IsAtOrAfter(serverTick, creature.ActionTick))
            {
                creature.Velocity = NetVector2.Zero;
            }
            else if (creature.State == CreatureAiState.Attack)
            {
                if (!IsAtOrAfter(serverTick, creature.ActionTick))
                {
                    creature.Velocity = NetVector2.Zero;
                }
                else
                {
                    creature.State = CreatureAiState.Recovery;
                    creature.ActionTick = IsFinalTargetBoss(creature.Slot.Archetype) ? serverTick + EclipseTempleBossConfig.RecoveryTicks : creature.NextAttackTick;
                }
            }
            else if (creature.Definition.IsRanged)
            {
                SimulateRangedCreature(creature, target, creature.SteeringDirection, distance, serverTick, delta);
            }
            else
            {
                SimulateMeleeCreature(creature, target, creature.SteeringDirection, distance, serverTick, delta);
            }
        }
        // Creatures only set their velocities during the loop; positions are all advanced together
        // here, once every decision for this tick has been made.
        ApplyCreatureMovement(serverTick, delta, _alivePlayerOrder);
    }

    private void PrepareEncircleSolvers()
    {
        // Only players with a solver slot get one begun; a creature whose target index is at or
        // past limit is left out of the solvers.
        var limit = Math.Min(_alivePlayerOrder.Count, _encircleSolvers.Length);
        for (var i = 0; i < limit; i++)
        {
            _encircleSolvers[i].Begin(_alivePlayerOrder[i].Position);
            _rangedSolvers[i].Begin(_alivePlayerOrder[i].Position);
        }
        if (limit == 0)
        {
            return;
        }

        foreach (var creature in _creatureOrder)
        {
            // Hibernating and dead creatures take no slot, so they do not push active creatures
            // away from approach or stand directions.
            if (creature.State is CreatureAiState.Hibernating or CreatureAiState.Dead)
            {
                continue;
            }

            var targetIndex = IndexOfAlivePlayer(creature.TargetPeerId);
            if (targetIndex < 0 || targetIndex >= limit)
            {
                continue;
            }

            var distanceSquared = (creature.Position - _alivePlayerOrder[targetIndex].Position).LengthSquared;
            // Ranged creatures are counted in the ranged solver within RangedOccupancyRadius, and
            // melee creatures in the encircle solver within EncircleOccupancyRadius, each for
            // their own target.
            if (creature.Definition.IsRanged)
            {
                if (distanceSquared <= RangedOccupancyRadius * RangedOccupancyRadius)
                {
                    _rangedSolvers[targetIndex].AddOccupant(creature.Position);
                }
            }
            else if (distanceSquared <= EncircleOccupancyRadius * EncircleOccupancyRadius)
            {
                _encircleSolvers[targetIndex].AddOccupant(creature.Position);
            }
        }
    }

    /// <summary>
    /// Called only on replan ticks. It clears the encircle direction first, then sends ranged
    /// creatures to the formation logic. A direction is assigned only to normal-rank melee
    /// creatures that have line of sight, are within EncircleOccupancyRadius and share their target
    /// with at least one other occupant. A lone attacker gets a zero direction and heads straight
    /// at the target.
    /// </summary>
    private void UpdateEncircleDirection(CreatureState creature, PlayerState target, float distance, uint serverTick)
    {
        creature.EncircleDirection = NetVector2.Zero;
        if (creature.Definition.IsRanged)
        {
            UpdateRangedFormation(creature, target, serverTick);
            return;
        }
        if (creature.Rank != CreatureRank.Normal)
        {
            return;
        }
        if (!creature.CachedHasLineOfSight || distance > EncircleOccupancyRadius)
        {
            return;
        }
        var targetIndex = IndexOfAlivePlayer(target.PeerId);
        if (targetIndex < 0 || targetIndex >= _encircleSolvers.Length)
        {
            return;
        }

        if (_encircleSolvers[targetIndex].TotalOccupants <= 1)
        {
            return;
        }
        creature.EncircleDirection = _dungeonKind == DungeonKind.Target
            ? _encircleSolvers[targetIndex].ReserveApproachDirection(creature.EntityId, creature.Position)
            : _encircleSolvers[targetIndex].ResolveApproachDirection(creature.EntityId, creature.Position);
    }

    /// <summary>
    /// Every RangedRepositionTicks plus an entity-based jitter, it bumps FormationSeed and picks a
    /// new preferred stand distance from the definition's min and max range. A NextFormationTick of
    /// 0 marks a first call. The stand direction is worked out again on every call using the
    /// current seed.
    /// </summary>
    private void UpdateRangedFormation(CreatureState creature, PlayerState target, uint serverTick)
    {
        var targetIndex = IndexOfAlivePlayer(target.PeerId);
        if (targetIndex < 0 || targetIndex >= _rangedSolvers.Length)
        {
            return;
        }

        if (creature.NextFormationTick == 0 || IsAtOrAfter(serverTick, creature.NextFormationTick))
        {
            creature.FormationSeed++;
            creature.NextFormationTick = serverTick + RangedRepositionTicks + creature.EntityId % RangedRepositionJitterTicks;
            creature.PreferredStandDistance = RangedFormationSolver.PreferredDistance(
                creature.EntityId,
                creature.FormationSeed,
                creature.Definition.PreferredMinRange,
                creature.Definition.PreferredMaxRange);
        }
        creature.StandDirection = _dungeonKind == DungeonKind.Target
            ? _rangedSolvers[targetIndex].ReserveStandDirection(creature.EntityId, creature.Position, creature.FormationSeed)
            : _rangedSolvers[targetIndex].ResolveStandDirection(creature.EntityId, creature.Position, creature.FormationSeed);
    }

    /// <summary>
    /// Peer id 0 means no target, so it is never matched. Otherwise it is a linear scan returning
    /// the alive-order index, or -1 if the peer is not alive.
    /// </summary>
    private int IndexOfAlivePlayer(long peerId)
    {
        if (peerId == 0)
        {
            return -1;
        }
        for (var i = 0; i < _alivePlayerOrder.Count; i++)
        {
            if (_alivePlayerOrder[i].PeerId == peerId)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Scores each player as squared distance plus pressure × 90000, so one pressure point counts
    /// as 300 units of distance. For example, a player 200 away with pressure 1 scores 130000 and
    /// beats one 400 away with pressure 0 at 160000; at pressure 2 the nearer player scores 220000
    /// and loses. The lowest score wins, and ties within 0.001 go to the lower PeerId. Only players
    /// that have a pressure slot are considered, and the result is null when none are alive.
    /// </summary>
    private PlayerState? FindTacticalTarget(CreatureState creature)
    {
        const float pressureWeight = 90000f;
        PlayerState? best = null;
        var bestScore = float.PositiveInfinity;
        for (var i = 0; i < _alivePlayerOrder.Count && i < _targetPressure.Length; i++)
        {
            var player = _alivePlayerOrder[i];
            var score = (player.Position - creature.Position).LengthSquared + _targetPressure[i] * pressureWeight;
            // The boss's current target gets a 25% discount, so it only switches to a clearly
            // better target.
            if (IsFinalTargetBoss(creature.Slot.Archetype) && player.PeerId == creature.TargetPeerId) score *= 0.75f;
            if (creature.Slot.Archetype == CreatureArchetype.CrescentHunter)
            {
                // Crescent hunters subtract a quarter of the player's squared distance from the
                // alive-player centroid, which favours players standing away from the group.
                score -= (player.Position - _alivePlayerCentroid).LengthSquared * 0.25f;
            }
            if (score < bestScore - 0.001f || (MathF.Abs(score - bestScore) <= 0.001f && best is not null && player.PeerId < best.PeerId))
            {
                best = player;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// The checks run in priority order and the first match uses the tick. Order: warden evasion,
    /// an active line dash, brute grapple, warden dash, boss blink, the post-blink melee window,
    /// sovereign rage dash, boss dash, boss pull, boss ranged basic, hunter dash, plain melee, then
    /// chase. The direction parameter is the creature's path steering direction, not the raw
    /// direction to the target.
    /// </summary>
    private void SimulateMeleeCreature(CreatureState creature, PlayerState target, NetVector2 direction, float distance, uint serverTick, float delta)
    {
        if (creature.Slot.Archetype == CreatureArchetype.ThresholdWarden && SimulateWardenEvasion(creature, serverTick, delta)) return;
        if (creature.LineDashDirection.LengthSquared > 0.0001f)
        {
            // While the dash timer runs, the creature moves along the fixed LineDashDirection.
            // Non-boss dashers deal contact damage to the first alive player within their radius +
            // 21, and only once per dash.
            if (creature.DashEndsAtTick != 0 && !IsAtOrAfter(serverTick, creature.DashEndsAtTick))
            {
                creature.State = CreatureAiState.Chase;
                var boss = IsFinalTargetBoss(creature.Slot.Archetype);
                MoveCreature(creature, creature.LineDashDirection, delta, boss
                    ? creature.IsRageDash ? EclipseTempleBossConfig.RageDashSpeedMultiplier : EclipseTempleBossConfig.DashSpeedMultiplier
                    : creature.Slot.Archetype == CreatureArchetype.ThresholdWarden ? ThresholdWardenConfig.DashSpeedMultiplier : 3.1f);
                if (!boss && !creature.LineDashHasHit)
                {
                    foreach (var player in _alivePlayerOrder)
                    {
                        var delta2 = player.Position - creature.Position;
                        var hit = creature.Radius + 21f;
                        if (delta2.LengthSquared <= hit * hit)
                        {
                            DamagePlayer(player, creature.EntityId, EffectiveSpecialDamage(creature, boss ? EclipseTempleBossConfig.DashDamage : creature.Slot.Archetype == CreatureArchetype.ThresholdWarden ? ThresholdWardenConfig.DashDamage : (ushort)7), serverTick,
                                boss || creature.Slot.Archetype == CreatureArchetype.CrescentHunter ? EclipseTempleContentCatalog.CrescentTrailVisualId : (ushort)1030,
                                DamageKind.Melee);
                            creature.LineDashHasHit = true;
                            RunTelegraphsHit++;
                            break;
                        }
                    }
                }
                return;
            }
            // When a dash ends, wardens and the final boss go into Recovery for their configured
            // ticks. Any other archetype falls straight through to the attack choices below on the
            // same tick.
            creature.LineDashDirection = NetVector2.Zero;
            if (creature.Slot.Archetype == CreatureArchetype.ThresholdWarden)
            {
                creature.State = CreatureAiState.Recovery;
                creature.ActionTick = serverTick + ThresholdWardenConfig.DashRecoveryTicks;
                return;
            }
            if (IsFinalTargetBoss(creature.Slot.Archetype))
            {
                creature.IsRageDash = false;
                creature.State = CreatureAiState.Recovery;
                creature.ActionTick = serverTick + EclipseTempleBossConfig.RecoveryTicks;
                return;
            }
        }
        // The brute grapple fires from EncircleOccupancyRadius out to 520 scaled by the rank's
        // special scale. For example, a scale of 1.5 allows it up to 780 units.
        if (IsBruteFamily(creature.Slot.Archetype) && creature.Slot.Archetype != CreatureArchetype.ThresholdWarden
            && creature.HasSignatureSkill && IsAtOrAfter(serverTick, creature.NextGrappleTick)
            && distance >= EncircleOccupancyRadius && distance <= 520f * CreatureRankPolicy.SpecialScale(creature.Rank)
            && creature.CachedHasLineOfSight)
        {
            BeginWindup(creature, target, serverTick, CreaturePendingAttack.BruteGrapple);
            return;
        }
        if (creature.Slot.Archetype == CreatureArchetype.ThresholdWarden && distance >= ThresholdWardenConfig.DashMinRange && distance <= ThresholdWardenConfig.DashMaxRange && creature.CachedHasLineOfSight && IsAtOrAfter(serverTick, creature.NextDashTick) && IsAtOrAfter(serverTick, creature.NextAttackTick))
        {
            BeginWindup(creature, target, serverTick, CreaturePendingAttack.HunterLineDash);
            return;
        }
        // While BossNeedsRotationAttack is set, blink, rage dash, dash and pull are all skipped.
        // The boss ranged basic below has no such check, so it is what the boss falls back to.
        if (IsFinalTargetBoss(creature.Slot.Archetype) && !creature.BossNeedsRotationAttack && creature.CachedHasLineOfSight && distance >= EclipseTempleBossConfig.BlinkMinRange && distance <= EclipseTempleBossConfig.BlinkMaxRange && IsAtOrAfter(serverTick, creature.NextBlinkTick) && IsAtOrAfter(serverTick, creature.NextAttackTick))
        {
            BeginWindup(creature, target, serverTick, CreaturePendingAttack.TargetBossBlink);
            return;
        }
        // After a blink, the boss may open with a basic melee as soon as the target is in range
        // and the attack cooldown allows. That window closes at BlinkMeleeEndsAtTick, or right
        // away once the attack is used.
        if (creature.BlinkMeleeEndsAtTick != 0 && !IsAtOrAfter(serverTick, creature.BlinkMeleeEndsAtTick))
        {
            if (distance <= creature.Definition.AttackRange && IsAtOrAfter(serverTick, creature.NextAttackTick))
            {
                creature.BlinkMeleeEndsAtTick = 0;
                BeginWindup(creature, target, serverTick, CreaturePendingAttack.Basic);
                return;
            }
        }
        if (creature.Slot.Archetype == CreatureArchetype.HollowSunSovereign && !creature.BossNeedsRotationAttack && creature.CachedHasLineOfSight && distance >= EclipseTempleBossConfig.RageMinRange && distance <= EclipseTempleBossConfig.RageMaxRange
            && IsAtOrAfter(serverTick, creature.NextRageTick) && IsAtOrAfter(serverTick, creature.NextAttackTick))
        {
            BeginWindup(creature, target, serverTick, CreaturePendingAttack.TargetBossRageDash);
            return;
        }
        if (IsFinalTargetBoss(creature.Slot.Archetype) && creature.CachedHasLineOfSight && !creature.BossNeedsRotationAttack && distance >= EclipseTempleBossConfig.DashMinRange && distance <= EclipseTempleBossConfig.DashMaxRange
            && IsAtOrAfter(serverTick, creature.NextDashTick) && IsAtOrAfter(serverTick, creature.NextAttackTick))
        {
            BeginWindup(creature, target, serverTick, CreaturePendingAttack.TargetBossDash);
            return;
        }
        if (IsFinalTargetBoss(creature.Slot.Archetype) && creature.CachedHasLineOfSight && !creature.BossNeedsRotationAttack && distance >= EclipseTempleBossConfig.PullMinRange && distance <= EclipseTempleBossConfig.PullMaxRange
            && IsAtOrAfter(serverTick, creature.NextGrappleTick) && IsAtOrAfter(serverTick, creature.NextAttackTick))
        {
            BeginWindup(creature, target, serverTick, CreaturePendingAttack.TargetBossPull);
            return;
        }
        if (IsFinalTargetBoss(creature.Slot.Archetype) && creature.CachedHasLineOfSight
            && distance <= EclipseTempleBossConfig.RangedAttackRange && IsAtOrAfter(serverTick, creature.NextAttackTick))
        {
            BeginWindup(creature, target, serverTick, null);
            return;
        }
        if (IsSwiftFamily(creature.Slot.Archetype)
            && creature.StageModifiers.HasFlag(EditableModifierFlags.HunterDash))
        {
            if (creature.DashEndsAtTick != 0 && !IsAtOrAfter(serverTick, creature.DashEndsAtTick))
            {
                creature.State = CreatureAiState.Chase;
                MoveCreature(creature, direction, delta, 2.65f);
                return;
            }
            // The hunter dash triggers between 96 and 385 units with line of sight and lasts
            // SpawnBatchIntervalTicks. During it the creature moves at 2.65× along its path
            // steering direction rather than in a fixed line.
            if (distance > 96f && distance < 385f && creature.CachedHasLineOfSight && IsAtOrAfter(serverTick, creature.NextDashTick))
            {
                creature.DashEndsAtTick = serverTick + SpawnBatchIntervalTicks;
                creature.NextDashTick = serverTick + HunterDashCooldownTicks;
                creature.State = CreatureAiState.Chase;
                MoveCreature(creature, direction, delta, 2.65f);
                return;
            }
        }
        if (distance <= creature.Definition.AttackRange && IsAtOrAfter(serverTick, creature.NextAttackTick))
        {
            BeginWindup(creature, target, serverTick, null);
            return;
        }
        creature.State = CreatureAiState.Chase;
        // The boss and the warden stop at 80% of their attack range instead of pressing into the
        // target while waiting for the cooldown. For example, with a range of 100 they stop within
        // 80.
        if (IsFinalTargetBoss(creature.Slot.Archetype) || creature.Slot.Archetype == CreatureArchetype.ThresholdWarden)
        {
            if (distance <= creature.Definition.AttackRange * 0.8f)
            {
                creature.Velocity = NetVector2.Zero;
                return;
            }
        }
        MoveCreature(creature, direction, delta, 1.0f);
    }

    /// <summary>
    /// Returns true when evasion used the tick. An active dodge runs until DashEndsAtTick, a timer
    /// it shares with the line dash, and then ends in a 20-tick Recovery. A new dodge needs no line
    /// dash in progress, an expired dodge cooldown and no slow.
    /// </summary>
    private bool SimulateWardenEvasion(CreatureState creature, uint serverTick, float delta)
    {
        if (creature.WardenDodgeDirection.LengthSquared > 0.0001f)
        {
            if (!IsAtOrAfter(serverTick, creature.DashEndsAtTick))
            {
                creature.State = CreatureAiState.Chase;
                MoveCreature(creature, creature.WardenDodgeDirection, delta, ThresholdWardenConfig.DodgeSpeedMultiplier);
                return true;
            }
            creature.WardenDodgeDirection = NetVector2.Zero;
            creature.State = CreatureAiState.Recovery;
            creature.ActionTick = serverTick + 20;
            return true;
        }
        if (creature.LineDashDirection.LengthSquared > 0.0001f || !IsAtOrAfter(serverTick, creature.NextWardenDodgeTick) || creature.SlowEndsAtTick != 0) return false;
        foreach (var missile in _projectiles.Values)
        {
            if (!missile.IsPlayerOwned || missile.HasHit(creature.EntityId) || !TryWardenDodge(creature.Position, creature.Radius, missile.Position, missile.Velocity, missile.Radius, missile.RemainingRange, out var direction) || !CurrentGeometry.HasLineOfSight(creature.Position, missile.Position)) continue;
            // The expected dodge travel is Speed × DodgeSpeedMultiplier × DodgeDurationTicks / 60.
            // For example, speed 120, a multiplier of 3 and 10 ticks give 60 units.
            var dodgeDistance = creature.Definition.Speed * ThresholdWardenConfig.DodgeSpeedMultiplier * ThresholdWardenConfig.DodgeDurationTicks / 60f;
            var desired = creature.Position + direction * dodgeDistance;
            // A landing point is rejected if the nearest walkable position is more than 1 unit
            // from it, or if it is out of sight. The opposite direction is tried next; if that
            // also fails, the next projectile is checked.
            if ((CurrentGeometry.FindNearestWalkable(desired, creature.Radius) - desired).LengthSquared > 1f || !CurrentGeometry.HasLineOfSight(creature.Position, desired))
            {
                direction *= -1f;
                desired = creature.Position + direction * dodgeDistance;
                if ((CurrentGeometry.FindNearestWalkable(desired, creature.Radius) - desired).LengthSquared > 1f || !CurrentGeometry.HasLineOfSight(creature.Position, desired)) continue;
            }
            creature.WardenDodgeDirection = direction;
            creature.DashEndsAtTick = serverTick + ThresholdWardenConfig.DodgeDurationTicks;
            creature.NextWardenDodgeTick = serverTick + ThresholdWardenConfig.DodgeCooldownTicks;
            creature.State = CreatureAiState.Chase;
            MoveCreature(creature, direction, delta, ThresholdWardenConfig.DodgeSpeedMultiplier);
            return true;
        }
        return false;
    }

    private void SimulateRangedCreature(CreatureState creature, PlayerState target, NetVector2 direction, float distance, uint serverTick, float delta)
    {
        var hasLos = creature.CachedHasLineOfSight;
        // A ranged creature attacks only inside its preferred band, with line of sight and the
        // cooldown ready. Otherwise it repositions.
        if (distance >= creature.Definition.PreferredMinRange && distance <= creature.Definition.PreferredMaxRange && hasLos
            && IsAtOrAfter(serverTick, creature.NextAttackTick))
        {
            BeginWindup(creature, target, serverTick, null);
            return;
        }
        creature.State = CreatureAiState.Chase;
        // During a mage's hold phase it stands still. On the tick the hold begins it may fire a
        // snap shot, which alternates ice and bolt by AttackCount parity. The snap shot checks
        // only the upper range bound, so a mage closer than PreferredMinRange can still fire here.
        if (IsMageFamily(creature.Slot.Archetype) && AdvanceMageMoveCycle(creature, serverTick, out var snapShot))
        {
            if (snapShot && hasLos && distance <= creature.Definition.PreferredMaxRange)
            {
                BeginWindup(creature, target, serverTick, creature.AttackCount % 2 == 0
                    ? CreaturePendingAttack.MageIce
                    : CreaturePendingAttack.MageBolt);
                return;
            }
            MoveCreature(creature, NetVector2.Zero, delta, 1.0f);
            return;
        }
        NetVector2 steering;
        // With line of sight and a formation slot, it steers toward target + StandDirection ×
        // PreferredStandDistance and stops within RangedArrivalRadius. Without one, it kites: it
        // backs away when too close, closes in when too far or out of sight, and otherwise holds.
        if (hasLos && creature.StandDirection.LengthSquared > 0.0001f)
        {
            var formationOffset = target.Position + creature.StandDirection * creature.PreferredStandDistance - creature.Position;
            steering = formationOffset.LengthSquared > RangedArrivalRadius * RangedArrivalRadius ? formationOffset.Normalized() : NetVector2.Zero;
        }
        else
        {
            steering = distance < creature.Definition.PreferredMinRange
                ? direction * -1f
                : distance > creature.Definition.PreferredMaxRange || !hasLos
                    ? direction
                    : NetVector2.Zero;
        }
        // Mages move at 70% speed, both in formation and while kiting.
        MoveCreature(creature, steering, delta, IsMageFamily(creature.Slot.Archetype) ? 0.7f : 1.0f);
    }

    /// <summary>
    /// Alternates a moving phase and a holding phase and returns true while holding. The first call
    /// (end tick 0) always starts a moving phase. The move phase runs 45 ticks ± 4, so an EntityId
    /// % 9 of 0 to 8 gives 41 to 49 ticks; the hold phase runs 15 ± 1, so 14 to 16 ticks. snapShot
    /// can be true only on the tick a hold starts: always for elites and bosses, and on a 50% roll
    /// for normals that is fixed by run, entity and tick.
    /// </summary>
    private bool AdvanceMageMoveCycle(CreatureState creature, uint serverTick, out bool snapShot)
    {
        snapShot = false;
        if (creature.MovePhaseEndsAtTick == 0 || IsAtOrAfter(serverTick, creature.MovePhaseEndsAtTick))
        {
            creature.MoveHolding = creature.MovePhaseEndsAtTick != 0 && !creature.MoveHolding;
            var phaseTicks = (uint)(creature.MoveHolding ? 15 : 45);
            var phaseJitterLimit = phaseTicks * 10u / 100u;
            var phaseJitter = phaseJitterLimit == 0 ? 0u : creature.EntityId % (phaseJitterLimit * 2u + 1u);
            creature.MovePhaseEndsAtTick = serverTick + Math.Max(1u, phaseTicks + phaseJitter - phaseJitterLimit);
            snapShot = creature.MoveHolding
                && (creature.Rank != CreatureRank.Normal
                    || Mix32(RunId ^ creature.EntityId * 0x27D4EB2Fu ^ serverTick ^ MageSnapShotSalt) % 100u < 50u);
        }
        return creature.MoveHolding;
    }
}
