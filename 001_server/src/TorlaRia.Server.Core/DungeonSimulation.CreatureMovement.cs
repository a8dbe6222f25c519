/*
 * Runs the per-tick creature-side work of this simulation: shaman heal and buff casts, health-orb
 * drops and pickups, short-lived area effects, the temple boss's meteor rain and dash warnings,
 * creature steering, and seeker-bolt homing. Shaman and boss actions run in two stages: one method
 * sets state, timers and pending data on a CreatureState, and a second method or a later tick acts
 * on it. ApplyCreatureMovement first lets stuck pairs yield in narrow passages, then feeds every
 * creature and player into the shared separation solver, then writes the solved positions back.
 * Area effects, orbs and warnings all become entries in _environmentalHazards under ids from
 * NextAbilityEntityId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    /// <summary>
    /// Returns true only when the shaman commits to an action this tick: either it starts a heal
    /// windup or it applies a buff. The heal check comes first, and the buff is tried only when no
    /// heal starts. The windup only marks ShamanChannelHeal as pending; ResolveShamanChannelHeal is
    /// the method that does the healing.
    /// </summary>
    private bool TryCastShamanSupport(CreatureState shaman, uint serverTick)
    {
        // Both timers at zero means they were never set, so the first call only schedules them and
        // casts nothing. The EntityId modulo term staggers shamans that spawn on the same tick;
        // for example, outside Target at tick 1000 the first heal is due at 1180 plus that jitter.
        if (shaman.NextHealTick == 0 && shaman.NextBuffTick == 0)
        {
            bool final = _dungeonKind == DungeonKind.Target;
            shaman.NextHealTick = serverTick + (uint)(final ? 420 : 180) + shaman.EntityId % RangedRepositionJitterTicks;
            shaman.NextBuffTick = serverTick + (uint)(final ? 780 : 360) + shaman.EntityId % RangedRepositionTicks;
            return false;
        }
        // No support cast while the shaman is mid-attack or still inside the recovery window set
        // by an earlier cast.
        if (shaman.State is CreatureAiState.Windup or CreatureAiState.Attack
            || !IsAtOrAfter(serverTick, shaman.SupportRecoveryEndsAtTick))
            return false;

        // A heal is only worth starting if some living creature below max health is within 650
        // units (compared squared). If none is, NextHealTick is left as it is, so the check
        // repeats every tick and the code falls through to the buff.
        if (IsAtOrAfter(serverTick, shaman.NextHealTick))
        {
            float radius2 = 650f * 650f;
            bool hurtTargetInRange = false;
            foreach (CreatureState other in _creatureOrder)
            {
                if (other.State == CreatureAiState.Dead || other.Health >= other.MaxHealth)
                    continue;
                NetVector2 offset = other.Position - shaman.Position;
                if (offset.LengthSquared <= radius2)
                {
                    hurtTargetInRange = true;
                    break;
                }
            }
            if (hurtTargetInRange)
            {
                // The shaman stands still during a 48-tick windup. NextHealTick is advanced only
                // when the heal resolves.
                shaman.PendingAttack = CreaturePendingAttack.ShamanChannelHeal;
                shaman.State = CreatureAiState.Windup;
                shaman.Velocity = NetVector2.Zero;
                shaman.ActionTick = serverTick + 48u;
                return true;
            }
        }

        // Every living creature within 700 units, the shaman included if it is in _creatureOrder,
        // gets 300 ticks of empowerment; MoveCreature turns a nonzero EmpoweredEndsAtTick into a
        // 1.18 speed factor. If nothing is in range, the cooldown is not consumed and the buff
        // retries next tick.
        if (!IsAtOrAfter(serverTick, shaman.NextBuffTick))
            return false;
        float radius = 700f * 700f;
        bool supportedAny = false;
        foreach (CreatureState other in _creatureOrder)
        {
            if (other.State == CreatureAiState.Dead)
                continue;
            NetVector2 offset = other.Position - shaman.Position;
            if (offset.LengthSquared > radius)
                continue;
            other.EmpoweredEndsAtTick = serverTick + 300u;
            supportedAny = true;
        }
        if (!supportedAny)
            return false;
        // The buff cooldown is 1320 ticks in Target dungeons and 720 elsewhere. The 24-tick
        // recovery is what the SupportRecoveryEndsAtTick check above uses to block back-to-back
        // casts.
        shaman.NextBuffTick = serverTick + (uint)(_dungeonKind == DungeonKind.Target ? 1320 : 720);
        shaman.SupportRecoveryEndsAtTick = serverTick
            + 24u;
        shaman.State = CreatureAiState.Recovery;
        shaman.ActionTick = shaman.SupportRecoveryEndsAtTick;
        // A damage-free marker with no telegraph that stays active for 42 ticks; only
        // TwilightCantor shamans get a custom visual id.
        SpawnCreatureAreaEffect(EnvironmentalHazardKind.ShamanBuff, shaman.Position, 700f, 0, serverTick,
            0, 42, 0,
            shaman.Slot.Archetype == CreatureArchetype.TwilightCantor ? EclipseTempleContentCatalog.EmpowerVeilVisualId : (ushort)0);
        return true;
    }

    /// <summary>
    /// Heals the creatures that are in range and hurt when the windup ends, which may not be the
    /// same ones found at cast time. Each heal is the larger of a floor and a rounded share of
    /// MaxHealth. With MaxHealth 200, that is 20 outside Target (10%) and 6 in Target (3%). With
    /// MaxHealth 40 in Target, the share rounds to 1, so the floor of 2 applies.
    /// </summary>
    private void ResolveShamanChannelHeal(CreatureState shaman, uint serverTick)
    {
        float radius = 650f * 650f;
        foreach (CreatureState target in _creatureOrder)
        {
            if (target.State == CreatureAiState.Dead || target.Health >= target.MaxHealth)
                continue;
            NetVector2 offset = target.Position - shaman.Position;
            if (offset.LengthSquared > radius)
                continue;
            float ratio = _dungeonKind == DungeonKind.Target ? 0.03f : 0.10f;
            int healing = System.Math.Max(_dungeonKind == DungeonKind.Target ? 2 : 4,
                (int)System.MathF.Round(target.MaxHealth * ratio));
            // Clamping to MaxHealth first keeps the ushort cast from wrapping.
            target.Health = (ushort)System.Math.Min(target.MaxHealth, target.Health + healing);
        }
        // Resets the pending attack so the shaman's next windup is an ordinary one, and starts the
        // longer post-heal cooldown of 1200 or 480 ticks.
        shaman.PendingAttack = CreaturePendingAttack.Basic;
        shaman.NextHealTick = serverTick + (uint)(_dungeonKind == DungeonKind.Target ? 1200 : 480);
        shaman.SupportRecoveryEndsAtTick = serverTick
            + 24u;
        shaman.State = CreatureAiState.Recovery;
        shaman.ActionTick = shaman.SupportRecoveryEndsAtTick;
        SpawnCreatureAreaEffect(EnvironmentalHazardKind.ShamanHeal, shaman.Position,
            650f, 0, serverTick, 0,
            36, 0,
            shaman.Slot.Archetype == CreatureArchetype.TwilightCantor ? EclipseTempleContentCatalog.HealingSealVisualId : (ushort)0);
    }

    /// <summary>
    /// Starts from source itself, so the result is never null despite the nullable type. It picks
    /// the living ally in radius with the lowest absolute Health (not a fraction of max), and ties
    /// go to the lower PeerId. In Pvp, only the source's team counts. For example, a source at 80
    /// with an ally at 60 in range selects the ally.
    /// </summary>
    private PlayerState? MostWoundedWithin(PlayerState source, float radius)
    {
        PlayerState? selected = source;
        float radius2 = radius * radius;
        foreach (PlayerState candidate in _players.Values)
        {
            if (!candidate.IsAlive || candidate.PeerId == source.PeerId)
                continue;
            if (_dungeonKind == DungeonKind.Pvp && candidate.Team != source.Team)
                continue;
            if ((candidate.Position - source.Position).LengthSquared > radius2)
                continue;
            if (candidate.Health < selected.Health || (candidate.Health == selected.Health
                && candidate.PeerId < selected.PeerId))
                selected = candidate;
        }
        return selected;
    }

    private void CollectHealthOrb(PlayerState collector, EnvironmentalHazardState orb, uint serverTick)
    {
        // A full-health collector gets nothing, and the orb id is not added to
        // _collectedHealthOrbIds.
        if (collector.Health >= collector.MaxHealthValue)
            return;
        // Integer percent of max health with a floor of 1; for example, MaxHealthValue 150 at a
        // percent of 20 heals 30.
        int healing = System.Math.Max(1, collector.MaxHealthValue * EvolvingDungeonCatalog.HealthOrbHealPercent / 100);
        HealPlayer(collector, healing);
        RunHealthOrbsCollected++;
        _collectedHealthOrbIds.Add(orb.EntityId);
    }

    /// <summary>
    /// The drop roll is derived from RunId, the creature id and a salt, so a given creature in a
    /// given run always makes the same drop decision. The chance is out of 1000: a value of 150
    /// drops when roll % 1000 is 0 to 149, which is 15%.
    /// </summary>
    private void TryDropHealthOrb(CreatureState creature, uint serverTick)
    {
        ushort chanceTenths = EvolvingDungeonCatalog.HealthOrbChanceTenths_AfterReduction(
            HealDropReductionSteps(_currentStage));
        if (chanceTenths == 0)
            return;
        uint roll = Mix32(RunId ^ creature.EntityId ^ HealthOrbSalt);
        if (roll % 1000u >= chanceTenths)
            return;
        uint id = NextAbilityEntityId();
        RunHealthOrbsDropped++;
        // The orb is placed at the nearest walkable point within 40 units, carries no damage, is
        // active from the drop tick, and expires after HealthOrbLifetimeTicks.
        _environmentalHazards.Add(id, new EnvironmentalHazardState(id, EnvironmentalHazardKind.HealthOrb,
            CurrentGeometry.FindNearestWalkable(creature.Position, 40f), EvolvingDungeonCatalog.HealthOrbRadius, 0, serverTick, serverTick,
            serverTick + EvolvingDungeonCatalog.HealthOrbLifetimeTicks));
    }

    /// <summary>
    /// Non-Evolving dungeons never reduce the drop chance. Otherwise the numeric stage value counts
    /// the stages already reached, and Inferno counts all of them; the result is the largest
    /// HealDropReductionSteps among those stages. For example, a stage value of 2 looks at
    /// Stages[0] and Stages[1], and zero stages returns 0.
    /// </summary>
    private int HealDropReductionSteps(DungeonStageSlot stage)
    {
        if (_dungeonKind != DungeonKind.Evolving)
            return 0;
        int completed = stage == DungeonStageSlot.Inferno
            ? _evolvingBlueprint.Stages.Count
            : System.Math.Min((int)stage, _evolvingBlueprint.Stages.Count);
        int reduction = 0;
        for (int i = 0; i < completed; i++)
            reduction = System.Math.Max(reduction,
                _evolvingBlueprint.Stages[i].HealDropReductionSteps);
        return reduction;
    }

    /// <summary>
    /// The effect is snapped to walkable ground within 21 units. The constructor gets three ticks
    /// in order: spawn, spawn plus telegraph, and spawn plus telegraph plus active. For example, at
    /// tick 1000 with telegraph 30 and active 42 these are 1000, 1030 and 1072.
    /// </summary>
    private void SpawnCreatureAreaEffect(EnvironmentalHazardKind kind, NetVector2 position, float radius, ushort damage,
        uint serverTick, uint telegraphTicks, uint activeTicks, uint slowTicks = 0, ushort visualId = 0,
        NetVector2 direction = default)
    {
        uint id = NextAbilityEntityId();
        NetVector2 origin = CurrentGeometry.FindNearestWalkable(position, 21f);
        _environmentalHazards.Add(id, new EnvironmentalHazardState(id, kind, origin, radius, damage, serverTick,
            serverTick + telegraphTicks, serverTick + telegraphTicks + activeTicks, slowTicks, visualId, false, direction));
    }

    /// <summary>
    /// The first meteor lands on the ground target, and the rest sit on a ring at MeteorSpread,
    /// spaced evenly by angle. The whole ring is rotated by (EntityId % 5) × 0.19 radians, so
    /// different bosses use different layouts. Each meteor's damage goes through
    /// EffectiveSpecialDamage.
    /// </summary>
    private void SpawnTargetBossMeteorRain(CreatureState creature, uint serverTick)
    {
        NetVector2 center = creature.PendingAttackGroundTarget;
        for (int index = 0; index < EclipseTempleBossConfig.MeteorCount; index++)
        {
            float angle = MathF.PI * 2f * index / EclipseTempleBossConfig.MeteorCount + creature.EntityId % 5 * 0.19f;
            float distance = index == 0 ? 0f : EclipseTempleBossConfig.MeteorSpread;
            var target = new NetVector2(MathF.Cos(angle), MathF.Sin(angle)) * distance;
            SpawnCreatureAreaEffect(EnvironmentalHazardKind.TargetBossMeteor, center + target, EclipseTempleBossConfig.MeteorRadius,
                EffectiveSpecialDamage(creature, EclipseTempleBossConfig.MeteorDamage), serverTick, EclipseTempleBossConfig.MeteorTelegraphTicks,
                EclipseTempleBossConfig.MeteorActiveTicks, visualId: EclipseTempleContentCatalog.MeteorCoreVisualId);
        }
    }

    /// <summary>
    /// Ids whose hazard is already gone are skipped. Each one still present is removed and reported
    /// through an AbilityEnded terminal event at its position. The id list is then emptied so the
    /// same ids are not processed twice.
    /// </summary>
    private void ClearBossDashWarning(CreatureState creature, uint serverTick)
    {
        foreach (uint id in creature.BossDashWarningIds)
        {
            if (!_environmentalHazards.Remove(id, out EnvironmentalHazardState hazard))
                continue;
            _projectileTerminals.Enqueue(new ProjectileTerminalEvent(id, 0, serverTick,
                EntityExitReason.AbilityEnded, hazard.Position));
        }
        creature.BossDashWarningIds.Clear();
    }

    private void SpawnBossDashWarning(CreatureState creature, uint serverTick, uint windup, bool rage)
    {
        // Old markers are cleared first so repeated windups do not stack warning lines.
        ClearBossDashWarning(creature, serverTick);
        NetVector2 start = creature.Position;
        // Places markers every DashWarningSpacing units along the dash direction, moving the
        // collision circle from the previous marker each time. The marker that collision pushed
        // more than 1 unit off its intended point is still placed, and the loop then stops, so the
        // line ends at the first wall. Each marker is active for a single tick after the windup.
        for (float distance = 0f; distance <= creature.BossDashDistance; distance += EclipseTempleBossConfig.DashWarningSpacing)
        {
            NetVector2 desired = creature.Position + creature.PendingAttackDirection * distance;
            NetVector2 attempted = GridCollision.MoveCircle(CurrentGeometry, start, desired, creature.Radius);
            uint id = NextAbilityEntityId();
            _environmentalHazards.Add(id, new EnvironmentalHazardState(id,
                EnvironmentalHazardKind.BurningGround, attempted,
                creature.Radius + 21f, 0, serverTick,
                serverTick + windup, serverTick + windup + 1, visualId: rage
                    ? EclipseTempleContentCatalog.RageDashWarningVisualId
                    : EclipseTempleContentCatalog.DashWarningVisualId, direction: creature.PendingAttackDirection));
            creature.BossDashWarningIds.Add(id);
            if ((attempted - desired).LengthSquared > 1f)
                break;
            start = attempted;
        }
    }

    private void ResolveBossDashMovement(CreatureState creature, NetVector2 previous, uint serverTick)
    {
        // LineDashHasHit limits each dash to one player hit. The swept test runs from last tick's
        // position to the new one, so fast movement cannot skip over a player. The hit radius adds
        // the 21 units used for player obstacles plus 2.
        if (!creature.LineDashHasHit)
        {
            float hitFraction = 0f;
            foreach (PlayerState candidate in _alivePlayerOrder)
            {
                if (!GridCollision.SegmentHitsCircle(previous, creature.Position, candidate.Position,
                    creature.Radius + 21f + 2f, out hitFraction))
                    continue;
                DamagePlayer(candidate, creature.EntityId, EffectiveSpecialDamage(creature, EclipseTempleBossConfig.DashDamage),
                    serverTick, EclipseTempleContentCatalog.CrescentTrailVisualId, DamageKind.Normal);
                creature.LineDashHasHit = true;
                RunTelegraphsHit++;
                break;
            }
        }
        // A trail patch is dropped each time the boss travels TrailSpacing units, as long as fewer
        // than MaxTrailPatches hazards with either rage-trail visual exist. The visual alternates
        // with the parity of RageDashCount. The distance mark moves even when the cap blocks a
        // patch, so spacing does not collapse once patches expire.
        if (creature.IsRageDash && (creature.Position - creature.LastRageTrailPosition).Length >= EclipseTempleBossConfig.TrailSpacing)
        {
            int activeTrail = _environmentalHazards.Values.Count(h => h.VisualId is EclipseTempleContentCatalog.RageFlameTrailVisualId or EclipseTempleContentCatalog.RageVenomTrailVisualId);
            if (activeTrail < EclipseTempleBossConfig.MaxTrailPatches)
            {
                SpawnCreatureAreaEffect(EnvironmentalHazardKind.BurningGround, creature.Position, EclipseTempleBossConfig.TrailRadius,
                    EffectiveSpecialDamage(creature, EclipseTempleBossConfig.TrailPulseDamage), serverTick, EclipseTempleBossConfig.TrailTelegraphTicks,
                    EclipseTempleBossConfig.TrailLifetimeTicks,
                    visualId: creature.RageDashCount % 2 == 0 ? EclipseTempleContentCatalog.RageVenomTrailVisualId : EclipseTempleContentCatalog.RageFlameTrailVisualId,
                    direction: creature.LineDashDirection);
            }
            creature.LastRageTrailPosition = creature.Position;
        }
        // Moving less than 0.5 units in a tick (0.25 squared) ends the dash now, which covers the
        // case where the boss is pinned against a wall.
        if ((creature.Position - previous).LengthSquared < 0.25f)
            creature.DashEndsAtTick = serverTick;
    }

    /// <summary>
    /// Only sets the intended velocity and facing; ApplyCreatureMovement later does the actual
    /// move. Speed is Speed × multiplier, × 1.18 when empowered, and × 0.45 when slowed, except
    /// during a final boss line dash. For example, Speed 100 with both empowered and slowed gives
    /// 53.1.
    /// </summary>
    private void MoveCreature(CreatureState creature, NetVector2 direction, float delta, float speedMultiplier = 1f)
    {
        if (direction.LengthSquared <= 0.0001f)
        {
            creature.DesiredVelocity = NetVector2.Zero;
            return;
        }
        var normalized = direction.Normalized();
        float empowerment = creature.EmpoweredEndsAtTick == 0 ? 1f : 1.18f;
        bool lineDash = IsFinalTargetBoss(creature.Slot.Archetype) && creature.LineDashDirection.LengthSquared > 0.0001f;
        creature.DesiredVelocity = normalized * (creature.Definition.Speed * speedMultiplier * empowerment
            * (creature.SlowEndsAtTick != 0 && !lineDash ? 0.45f : 1f));
        creature.Facing = Facing8Math.FromDirection(normalized, creature.Facing);
    }

    private void ApplyCreatureMovement(uint serverTick, float delta, List<PlayerState> alivePlayers)
    {
        // Yield decisions have to rewrite DesiredVelocity before it is copied into the solver
        // bodies below.
        ApplyNarrowPassageRightOfWay(serverTick, alivePlayers);
        _separation.Begin();
        for (int index = 0; index < _creatureOrder.Count; index++)
        {
            var creature = _creatureOrder[index];
            // Creatures in action states, and crowd-anchor ranks that are not trying to move,
            // enter the solver as frozen bodies; a frozen body is unfrozen again when it carries
            // impulse, so knockback still moves it.
            bool controlSuppressed = creature.State == CreatureAiState.Windup
                || creature.State == CreatureAiState.Attack
                || creature.State == CreatureAiState.Recovery || creature.State == CreatureAiState.Hibernating;
            bool frozen = controlSuppressed || (CreatureRankPolicy.IsCrowdAnchor(creature.Rank)
                && creature.DesiredVelocity.LengthSquared <= 0.0001f);
            bool dashing = creature.DashEndsAtTick != 0 && !IsAtOrAfter(serverTick, creature.DashEndsAtTick);
            // Control-immune archetypes discard every impulse.
            if (IsControlImmune(creature.Slot.Archetype))
                creature.Impulse = NetVector2.Zero;
            // An impulse above stagger speed cancels the creature's own steering, except while it
            // is dashing.
            if (!dashing && creature.Impulse.LengthSquared > ImpulseField.StaggerSpeed * ImpulseField.StaggerSpeed)
                creature.DesiredVelocity = NetVector2.Zero;
            // Dashes use the desired velocity directly; other movement eases toward it through
            // ImpulseField.Approach.
            creature.MotionVelocity = dashing
                ? creature.DesiredVelocity
                : ImpulseField.Approach(creature.MotionVelocity, creature.DesiredVelocity, delta);
            creature.Impulse = ImpulseField.Step(creature.Impulse, ImpulseField.BlastFriction, delta);
            if (frozen && creature.Impulse.LengthSquared > 0.0001f)
                frozen = false;
            var movementVelocity = creature.MotionVelocity + creature.Impulse;
            // The solver speed cap is 3.2× Speed while dashing. Taking the larger of that and the
            // actual speed keeps impulse-driven movement from being clipped.
            float desiredMovementSpeed = dashing ? creature.Definition.Speed * 3.2f : creature.Definition.Speed;
            float obstacleSpeed = movementVelocity.Length;
            creature.SolverIndex = _separation.Add(new SeparationBody(creature.EntityId, creature.Position,
                movementVelocity, creature.Radius, MathF.Max(desiredMovementSpeed, obstacleSpeed), frozen,
                _dungeonKind == DungeonKind.Target
                    ? creature.Definition.IsRanged ? 2.7f
                        : EclipseTempleContentCatalog.NormalSeparationScale
                    : creature.Definition.IsRanged ? RangedComfortGapScale
                        : 1f));
        }

        // Players are fixed 21-unit obstacles; any players beyond the buffer's length are left
        // out.
        int playerObstacles = 0;
        for (int i = 0; i < alivePlayers.Count && playerObstacles < _playerObstacles.Length; i++)
        {
            PlayerState player = alivePlayers[i];
            _playerObstacles[playerObstacles++] = new SeparationObstacle(PlayerEntityId(player.PeerId), player.Position,
                21f);
        }
        _separation.Solve(CurrentGeometry, delta, _playerObstacles.AsSpan(0, playerObstacles));
        foreach (var creature in _creatureOrder)
        {
            var previous = creature.Position;
            var solved = _separation.PositionAt(creature.SolverIndex);
            // A ranged creature already inside its preferred range band keeps only the sideways
            // part of its solved step. For example, with away (1,0) and step (3,4), the toward
            // part is 3 and the lateral step is (0,4). That step is then collided again from the
            // current position.
            if (creature.Definition.IsRanged)
            {
                PlayerState? target = FindPlayer(alivePlayers, creature.TargetPeerId);
                if (target is not null)
                {
                    var away = creature.Position - target.Position;
                    float distance = away.Length;
                    if (distance >= creature.Definition.PreferredMinRange
                        && distance <= creature.Definition.PreferredMaxRange && distance > 0.001f)
                    {
                        away /= distance;
                        var alternate = solved - creature.Position;
                        float towardTarget = alternate.X * away.X + alternate.Y * away.Y;
                        var lateral = alternate - away * towardTarget;
                        solved = GridCollision.MoveCircle(CurrentGeometry, creature.Position,
                            creature.Position + lateral, creature.Radius);
                    }
                }
            }
            creature.Position = solved;
            // Velocity comes from the real displacement after collision, and it is zero when delta
            // is zero.
            creature.Velocity = delta > 0f ? (creature.Position - previous) / delta : NetVector2.Zero;
            if (IsFinalTargetBoss(creature.Slot.Archetype) && creature.LineDashDirection.LengthSquared > 0.0001f
                && creature.DesiredVelocity.LengthSquared > 1f
                && creature.DashEndsAtTick != 0 && !IsAtOrAfter(serverTick, creature.DashEndsAtTick))
                ResolveBossDashMovement(creature, previous, serverTick);
            // Impulse that moved the creature 0.1 units or less is treated as blocked and dropped.
            if (creature.Impulse.LengthSquared > 0.0001f && (creature.Position - previous).LengthSquared <= 0.0100f)
                creature.Impulse = NetVector2.Zero;
            // A creature counts as stuck when it is chasing and wants to move but gained less than
            // 0.5 units. The counter saturates at ushort.MaxValue, and any other outcome resets
            // it; ApplyNarrowPassageRightOfWay reads this counter.
            if (creature.State == CreatureAiState.Chase && creature.DesiredVelocity.LengthSquared > 1f
                && (creature.Position - previous).LengthSquared < 0.25f)
            {
                creature.StuckTicks = (ushort)System.Math.Min(ushort.MaxValue, creature.StuckTicks + 1);
                continue;
            }
            creature.StuckTicks = 0;
        }
    }

    private void ApplyNarrowPassageRightOfWay(uint serverTick, List<PlayerState> alivePlayers)
    {
        // Creatures with an active yield keep backing off at 35% speed along YieldDirection every
        // tick until YieldUntilTick.
        foreach (var creature in _creatureOrder)
        {
            if (creature.State == CreatureAiState.Chase && !IsAtOrAfter(serverTick, creature.YieldUntilTick))
                creature.DesiredVelocity = creature.YieldDirection * (creature.Definition.Speed * 0.35f);
        }

        for (int firstIndex = 0; firstIndex < _creatureOrder.Count; firstIndex++)
        {
            var first = _creatureOrder[firstIndex];
            // A pair qualifies when both creatures are chasing, both have been stuck for at least
            // 6 ticks, both want to move, they are within their radii plus 24 units, and their
            // headings are nearly opposite (dot product at most -0.75, about 139 degrees or more
            // apart).
            if (first.State != CreatureAiState.Chase || first.StuckTicks < 6
                || first.DesiredVelocity.LengthSquared < 1f)
                continue;

            for (int secondIndex = firstIndex + 1; secondIndex < _creatureOrder.Count; secondIndex++)
            {
                var second = _creatureOrder[secondIndex];
                if (second.State != CreatureAiState.Chase || second.StuckTicks < 6
                    || second.DesiredVelocity.LengthSquared < 1f)
                    continue;
                float maxDistance = first.Radius + second.Radius
                    + 8f + 16f;
                if ((first.Position - second.Position).LengthSquared > maxDistance * maxDistance)
                    continue;

                var firstDirection = first.DesiredVelocity.Normalized();
                var secondDirection = second.DesiredVelocity.Normalized();
                float alignment = firstDirection.X * secondDirection.X + firstDirection.Y * secondDirection.Y;
                if (alignment > -0.75f)
                    continue;

                PlayerState? firstTarget = FindPlayer(alivePlayers, first.TargetPeerId);
                PlayerState? secondTarget = FindPlayer(alivePlayers, second.TargetPeerId);
                float firstTargetDistance = firstTarget is null
                    ? float.PositiveInfinity
                    : (firstTarget.Position - first.Position).LengthSquared;
                float secondTargetDistance = secondTarget is null
                    ? float.PositiveInfinity
                    : (secondTarget.Position - second.Position).LengthSquared;
                // The creature farther from its target gives way, and one with no live target
                // counts as infinitely far. When the distances are within 0.001, the higher
                // EntityId yields. For example, squared distances of 100 and 400 make the second
                // creature yield.
                var yielding = firstTargetDistance < secondTargetDistance - 0.001f
                    || (MathF.Abs(firstTargetDistance - secondTargetDistance) <= 0.001f
                        && first.EntityId < second.EntityId) ? second : first;
                yielding.YieldDirection = yielding.DesiredVelocity.Normalized() * -1f;
                yielding.YieldUntilTick = serverTick + SpawnBatchIntervalTicks;
                yielding.DesiredVelocity = yielding.YieldDirection * (yielding.Definition.Speed * 0.35f);
                yielding.StuckTicks = 0;
                // Each first creature resolves at most one partner per tick.
                break;
            }
        }
    }

    /// <summary>
    /// Linear scan by PeerId that returns null when the peer is not in the list.
    /// </summary>
    private static PlayerState? FindPlayer(List<PlayerState> players, long peerId)
    {
        for (int index = 0; index < players.Count; index++)
            if (players[index].PeerId == peerId)
                return players[index];
        return null;
    }

    /// <summary>
    /// A strict comparison keeps the earliest player on ties; an empty list returns null.
    /// </summary>
    private static PlayerState? FindNearestPlayer(List<PlayerState> players, NetVector2 position)
    {
        PlayerState? nearest = null;
        float nearestDistance = float.PositiveInfinity;
        for (int index = 0; index < players.Count; index++)
        {
            var candidate = players[index];
            float distanceSquared = (candidate.Position - position).LengthSquared;
            if (distanceSquared >= nearestDistance)
                continue;
            nearest = candidate;
            nearestDistance = distanceSquared;
        }
        return nearest;
    }

    /// <summary>
    /// Homes toward the nearest valid target that is within acquire range and ahead of the bolt
    /// (positive dot product with its direction). Bolts slower than 0.001 are left alone.
    /// </summary>
    private void SteerSeekerBolt(ProjectileState projectile)
    {
        float speed = projectile.Velocity.Length;
        if (speed < 0.001f)
            return;
        var direction = projectile.Velocity / speed;

        if (_dungeonKind == DungeonKind.Pvp)
        {
            PlayerState? owner = _players.GetValueOrDefault(projectile.OwnerId);
            float bestPvpDistanceSquared = float.MaxValue;
            var bestPvpOffset = NetVector2.Zero;
            foreach (var player in _players.Values)
            {
                // In Pvp, only living players not on the owner's team and not already hit count;
                // if the owner is not in _players, nothing qualifies.
                if (!player.IsAlive || owner is null || player.Team == owner.Team
                    || projectile.HasHit(PlayerEntityId(player.PeerId)))
                    continue;
                var offset = player.Position - projectile.Position;
                float distanceSquared = offset.LengthSquared;
                if (distanceSquared >= bestPvpDistanceSquared || distanceSquared
                    > RuneLevelOneConfig.SeekerAcquireRange * RuneLevelOneConfig.SeekerAcquireRange)
                    continue;
                if (offset.X * direction.X + offset.Y * direction.Y <= 0f)
                    continue;
                bestPvpDistanceSquared = distanceSquared;
                bestPvpOffset = offset;
            }
            // float.MaxValue still set means no target passed the filters, so the bolt flies
            // straight.
            if (bestPvpDistanceSquared == float.MaxValue)
                return;
            ApplySeekerTurn(projectile, direction, speed, bestPvpOffset, MathF.Sqrt(bestPvpDistanceSquared));
            return;
        }
        EnsureCreatureSpatialIndex();
        // Candidates from the circle query still get an exact range check. Ids no longer in
        // _creatures, dead creatures, and creatures already hit are skipped.
        _creatureSpatial.QueryCircle(projectile.Position,
            RuneLevelOneConfig.SeekerAcquireRange, _creatureSpatialCandidates);
        float bestDistanceSquared = float.MaxValue;
        var bestOffset = NetVector2.Zero;
        foreach (uint creatureId in _creatureSpatialCandidates)
        {
                if (!_creatures.TryGetValue(creatureId, out var creature) || creature.State == CreatureAiState.Dead
                    || projectile.HasHit(creature.EntityId))
                    continue;
                var offset = creature.Position - projectile.Position;
                float distanceSquared = offset.LengthSquared;
                if (distanceSquared >= bestDistanceSquared || distanceSquared
                    > RuneLevelOneConfig.SeekerAcquireRange * RuneLevelOneConfig.SeekerAcquireRange)
                    continue;
                if (offset.X * direction.X + offset.Y * direction.Y <= 0f)
                    continue;
                bestDistanceSquared = distanceSquared;
                bestOffset = offset;
        }
        if (bestDistanceSquared == float.MaxValue)
            return;
        float distance = MathF.Sqrt(bestDistanceSquared);
        ApplySeekerTurn(projectile, direction, speed, bestOffset, distance);
    }

    /// <summary>
    /// The turn per tick is capped at the base rate × HomingStrength × (1 + nearness), where
    /// nearness goes from 0 at the edge of range to 1 at the target. So the cap doubles close in.
    /// The signed angle to the target comes from atan2(cross, dot) and is clamped to that cap, then
    /// the direction is rotated by it and rescaled to the original speed. For example, a target 90
    /// degrees to the left with a cap of 0.1 turns the bolt by 0.1 radians.
    /// </summary>
    private static void ApplySeekerTurn(ProjectileState projectile, NetVector2 direction, float speed,
        NetVector2 bestOffset, float distance)
    {
        float nearness = 1f - Math.Clamp(distance / RuneLevelOneConfig.SeekerAcquireRange, 0f, 1f);
        float maximumTurn = RuneLevelOneConfig.SeekerTurnRadiansPerTick * projectile.HomingStrength * (1f + nearness);
        var targetDirection = bestOffset / distance;
        float cross = direction.X * targetDirection.Y - direction.Y * targetDirection.X;
        float facing = Math.Clamp(direction.X * targetDirection.X + direction.Y * targetDirection.Y, -1f, 1f);
        float turn = Math.Clamp(MathF.Atan2(cross, facing), -maximumTurn, maximumTurn);
        float sin = MathF.Sin(turn);
        float cos = MathF.Cos(turn);
        projectile.Velocity = new NetVector2(direction.X * cos - direction.Y * sin,
            direction.X * sin + direction.Y * cos) * speed;
    }
}
