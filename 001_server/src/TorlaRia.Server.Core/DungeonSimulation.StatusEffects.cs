/*
 * Advances the per-tick timed effects of a dungeon run: dash movement and the rune effects that
 * ride on each dash step, periodic damage-over-time on creatures and players, expiry of player
 * status timers, and detonation of pending nova ground areas. Each Simulate method takes the
 * current server tick and walks a collection prepared just before the loop, so entities resolve in
 * a set order. _dungeonKind decides whether players (PvP) or creatures are the targets. Creature
 * hits first ask _creatureSpatial for candidates in the shared _creatureSpatialCandidates buffer,
 * then confirm with exact geometry. Results leave through DamagePlayer/DamageCreature,
 * EmitRuneEffect and the motion and terminal queues.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Numerics;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    /// <summary>
    /// Moves every alive, dashing player one step along DashDirection, ends dashes that hit a wall,
    /// run out of distance or reach their end tick, and applies the on-dash rune effects along the
    /// segment swept this tick. Each processed player gets exactly one motion update per call.
    /// </summary>
    private void SimulateDashes(uint serverTick)
    {
        // Fills _playerOrder before iteration so dashes resolve in a repeatable order each tick.
        PreparePlayerOrder(_playerOrder, false);
        foreach (var player in _playerOrder)
        {
            if (!player.IsAlive || !player.IsDashing)
            {
                continue;
            }

            // Once the end tick is reached, the dash is reset and reported as stopped; continue
            // skips movement and every rune effect for this player.
            if (IsAtOrAfter(serverTick, player.DashEndsAtTick))
            {
                player.DashRemaining = 0f;
                player.DashSpeedMultiplier = 1f;
                _playerMotionUpdates.Enqueue(new PlayerMotionUpdate(player.PeerId, player.Position, false));
                continue;
            }

            // The step is the per-tick distance scaled by the speed multiplier, capped by what is
            // left of the dash. If the scaled distance were 30 with 12 remaining, the step would
            // be 12, so the last step never overshoots.
            var dashStep = MathF.Min(FlameDashAbilityConfig.DistancePerTick * player.DashSpeedMultiplier, player.DashRemaining);
            var before = player.Position;
            // MoveCircle returns where the collision circle actually ends up; traveled below can
            // be shorter than dashStep when geometry blocks the path.
            var moved = GridCollision.MoveCircle(CurrentGeometry, before, before + player.DashDirection * dashStep, MovementConfig.Default.CollisionRadius);
            var delta = moved - before;
            var traveled = delta.Length;
            player.Position = moved;
            // Remaining distance drops by the distance actually covered, not the requested step,
            // and is clamped at zero.
            player.DashRemaining = MathF.Max(0f, player.DashRemaining - traveled);

            // The dash ends now if it was blocked (covered more than 0.001 short of the step), has
            // almost no distance left, or would reach its end tick next tick. Example: step 30,
            // traveled 12 means 12.001 < 30, so it ends.
            var endedByWall = traveled + 0.001f < dashStep
                || player.DashRemaining <= 0.001f
                || IsAtOrAfter(serverTick + 1, player.DashEndsAtTick);
            if (endedByWall)
            {
                player.DashRemaining = 0f;
                // Setting the end tick to the current tick lets the end-tick check above treat the
                // dash as finished on the next call.
                player.DashEndsAtTick = serverTick;
                if (player.HasRune(RuneKind.Dash))
                {
                    player.ActivateDashRuneShield(serverTick);
                }

                // ZephyrStep clears both slow timers and grants slow immunity for 90 ticks from
                // this tick.
                if (player.HasRune(RuneKind.ZephyrStep))
                {
                    player.SlowEndsAtTick = 0;
                    player.HeavySlowEndsAtTick = 0;
                    player.SlowImmuneUntilTick = serverTick + 90;
                }

                player.DashSpeedMultiplier = 1f;
            }

            if (player.HasRune(RuneKind.EmberTrail))
            {
                if (_dungeonKind == DungeonKind.Pvp)
                {
                    // Trail damage scales with the Flame Dash socket potency and is computed once
                    // per step for all enemies.
                    var trailDamage = RuneCrafting.Scale(RuneLevelOneConfig.EmberTrailDamageOverTime, player.SocketPotency(AbilityCatalog.FlameDashId));
                    foreach (var enemy in _players.Values)
                    {
                        if (!enemy.IsAlive || enemy.Team == player.Team)
                        {
                            continue;
                        }

                        var ignoredContactTime = 0f;
                        // Enemies count as hit when this tick's swept segment passes within 59
                        // units of their position; the contact time is not used.
                        if (!GridCollision.SegmentHitsCircle(before, player.Position, enemy.Position, 59f, out ignoredContactTime))
                        {
                            continue;
                        }

                        // Damage is dealt directly on each tick the trail crosses an enemy, tagged
                        // as damage-over-time.
                        DamagePlayer(
                            enemy,
                            PlayerEntityId(player.PeerId),
                            trailDamage,
                            serverTick,
                            5,
                            DamageKind.DamageOverTime,
                            player.PeerId,
                            new MagicDamageRequest(
                                trailDamage,
                                MagicDamageCategory.DamageOverTime));
                    }
                }

                // The creature part runs in every dungeon kind, PvP included. The spatial query
                // uses the same 38-unit margin as the exact test below, which adds the creature's
                // own radius.
                EnsureCreatureSpatialIndex();
                _creatureSpatial.QuerySweptSegment(before, player.Position, 38f, _creatureSpatialCandidates);
                foreach (var entityId in _creatureSpatialCandidates)
                {
                    if (!_creatures.TryGetValue(entityId, out var creature) || creature.State == CreatureAiState.Dead)
                    {
                        continue;
                    }

                    var ignoredContactTime = 0f;
                    if (!GridCollision.SegmentHitsCircle(before, player.Position, creature.Position, creature.Radius + 38f, out ignoredContactTime))
                    {
                        continue;
                    }

                    // Creatures receive a damage-over-time effect, credited to the dasher's entity
                    // id, rather than an immediate hit.
                    creature.ApplyDamageOverTime(
                        PlayerEntityId(player.PeerId),
                        player.PeerId,
                        serverTick,
                        RuneCrafting.Scale(RuneLevelOneConfig.EmberTrailDamageOverTime, player.SocketPotency(AbilityCatalog.FlameDashId)));
                }

                // Outside PvP, steps longer than 1 unit (squared length above 1) leave two
                // BurningGround areas, one at the step midpoint and one at the new position.
                if (_dungeonKind != DungeonKind.Pvp)
                {
                    var travelDelta = player.Position - before;
                    if (travelDelta.LengthSquared > 1f)
                    {
                        SpawnCreatureAreaEffect(
                            EnvironmentalHazardKind.BurningGround,
                            before + (player.Position - before) * 0.5f,
                            76f,
                            0,
                            serverTick,
                            0,
                            240,
                            0,
                            RuneDefinition.For(RuneKind.EmberTrail).VisualId);
                        SpawnCreatureAreaEffect(
                            EnvironmentalHazardKind.BurningGround,
                            player.Position,
                            76f,
                            0,
                            serverTick,
                            0,
                            240,
                            0,
                            RuneDefinition.For(RuneKind.EmberTrail).VisualId);
                    }
                }
            }

            // Any other connected, downed player whose circle the dash segment crosses is revived;
            // no team check is made here. The contact radius is 21 plus the movement collision
            // radius.
            foreach (var target in _players.Values)
            {
                if (target.IsDowned && target.PeerId != player.PeerId && target.IsConnected)
                {
                    var hitTime = 0f;
                    if (GridCollision.SegmentHitsCircle(before, player.Position, target.Position, 21f + MovementConfig.Default.CollisionRadius, out hitTime))
                    {
                        ReviveDownedPlayer(target, serverTick);
                    }
                }
            }

            if (player.HasRune(RuneKind.TempestDash))
            {
                var pushDirection = player.Position - before;
                // A near-zero step produces no push, so a dash that was fully blocked this tick
                // pushes nothing.
                if (pushDirection.LengthSquared > 0.0001f)
                {
                    var pushPotency = player.SocketPotency(AbilityCatalog.FlameDashId);
                    // Creatures are pushed through ApplyRadialImpulse with players excluded; PvP
                    // players are handled separately below with the displacement multiplier.
                    ApplyRadialImpulse(
                        player.Position,
                        RuneCrafting.ScaleLength(RuneLevelOneConfig.TempestDashPushRadius, pushPotency),
                        RuneCrafting.ScaleLength(RuneLevelOneConfig.TempestDashPushDistance, pushPotency) * RuneLevelOneConfig.PushSpeedPerPixel,
                        includePlayers: false,
                        serverTick);
                    if (_dungeonKind == DungeonKind.Pvp)
                    {
                        var pushRadius = RuneCrafting.ScaleLength(RuneLevelOneConfig.TempestDashPushRadius, pushPotency);
                        foreach (var target in _players.Values)
                        {
                            var contactDelta = target.Position - player.Position;
                            // Skips dead players, teammates, anyone beyond the scaled push radius,
                            // and anyone almost on top of the dasher, where the push direction
                            // would be undefined.
                            if (!target.IsAlive || target.Team == player.Team || contactDelta.LengthSquared > pushRadius * pushRadius || contactDelta.LengthSquared < 0.01f)
                            {
                                continue;
                            }

                            // Impulse is the outward direction times the scaled push distance, the
                            // PvP displacement multiplier and the pixel-to-speed factor.
                            target.Impulse += contactDelta.Normalized() * RuneCrafting.ScaleLength(RuneLevelOneConfig.TempestDashPushDistance, pushPotency) * PvpBalanceConfig.DisplacementMultiplier * RuneLevelOneConfig.PushSpeedPerPixel;
                        }
                    }
                }
            }

            if (player.HasRune(RuneKind.RiftStone))
            {
                if (_dungeonKind == DungeonKind.Pvp)
                {
                    foreach (var target in _players.Values)
                    {
                        if (!target.IsAlive || target.Team == player.Team)
                        {
                            continue;
                        }

                        var ignoredContactTime = 0f;
                        if (!GridCollision.SegmentHitsCircle(before, player.Position, target.Position, 59f, out ignoredContactTime))
                        {
                            continue;
                        }

                        // Vulnerability strength comes from the Flame Dash socket potency and
                        // lasts RiftVulnerabilityTicks; enemy players use the same 59-unit segment
                        // test as the ember trail.
                        target.ApplyVulnerability(player.PeerId, serverTick, player.SocketPotency(AbilityCatalog.FlameDashId), RuneLevelOneConfig.RiftVulnerabilityTicks);
                    }
                }

                EnsureCreatureSpatialIndex();
                _creatureSpatial.QuerySweptSegment(before, player.Position, 38f, _creatureSpatialCandidates);
                foreach (var entityId in _creatureSpatialCandidates)
                {
                    if (!_creatures.TryGetValue(entityId, out var creature) || creature.State == CreatureAiState.Dead)
                    {
                        continue;
                    }

                    var ignoredContactTime = 0f;
                    if (!GridCollision.SegmentHitsCircle(before, player.Position, creature.Position, creature.Radius + 38f, out ignoredContactTime))
                    {
                        continue;
                    }

                    creature.ApplyVulnerability(player.PeerId, serverTick, player.SocketPotency(AbilityCatalog.FlameDashId), RuneLevelOneConfig.RiftVulnerabilityTicks);
                }
            }

            // Reports the new position together with whether the player is still dashing after
            // this step.
            _playerMotionUpdates.Enqueue(new PlayerMotionUpdate(player.PeerId, player.Position, player.IsDashing));
        }
    }
    /// <summary>
    /// Ticks damage-over-time on creatures in _creatureOrder and clears effects that have expired.
    /// A DamageOverTimeEndsAtTick of zero marks no active effect.
    /// </summary>
    private void SimulateStatusEffects(uint serverTick)
    {
        PrepareCreatureOrder();
        foreach (var creature in _creatureOrder)
        {
            if (creature.State == CreatureAiState.Dead || creature.DamageOverTimeEndsAtTick == 0)
            {
                continue;
            }

            // Damage fires when the next damage tick is reached and serverTick has not passed the
            // end tick, so the end tick itself can still deal damage.
            if (IsAtOrAfter(serverTick, creature.NextDamageOverTimeTick) && !IsAtOrAfter(serverTick, creature.DamageOverTimeEndsAtTick + 1))
            {
                var damageSource = _players.GetValueOrDefault(creature.DamageOverTimeSourcePeerId);
                DamageCreature(
                    creature,
                    creature.DamageOverTimeSourceEntityId,
                    creature.DamageOverTimeDamage,
                    serverTick,
                    3,
                    DamageKind.DamageOverTime,
                    CombatEventFlags.None,
                    damageSource,
                    new MagicDamageRequest(
                        creature.DamageOverTimeDamage,
                        MagicDamageCategory.DamageOverTime));
                // Advancing from the previous scheduled tick keeps the cadence fixed: with next at
                // 100 and an interval of 30, the following hit is due at 130.
                creature.NextDamageOverTimeTick += FireNovaAbilityConfig.DamageOverTimeTickIntervalTicks;
            }

            // Checked after damage so a creature killed by this hit, or one at its end tick, is
            // cleared in the same pass; at serverTick equal to the end tick, one last hit lands
            // and then the effect is cleared.
            if (creature.State == CreatureAiState.Dead || IsAtOrAfter(serverTick, creature.DamageOverTimeEndsAtTick))
            {
                creature.ClearDamageOverTime();
            }
        }
    }
    /// <summary>
    /// For every player, applies damage-over-time hits and clears the DoT, mark, focus, spark and
    /// vulnerability once their end ticks are reached. An end tick of zero means the effect is
    /// inactive and is skipped.
    /// </summary>
    private void SimulatePvpStatusEffects(uint serverTick)
    {
        foreach (var state in _players.Values)
        {
            // DoT hits need an active effect not yet past its end tick, a living and connected
            // player, and the next damage tick to be due.
            if (state.DamageOverTimeEndsAtTick != 0 && !IsAtOrAfter(serverTick, state.DamageOverTimeEndsAtTick + 1) && state.IsAlive && state.IsConnected && IsAtOrAfter(serverTick, state.NextDamageOverTimeTick))
            {
                DamagePlayer(
                    state,
                    state.DamageOverTimeSourceEntityId,
                    state.DamageOverTimeDamage,
                    serverTick,
                    3,
                    DamageKind.DamageOverTime,
                    state.DamageOverTimeSourcePeerId,
                    new MagicDamageRequest(
                        state.DamageOverTimeDamage,
                        MagicDamageCategory.DamageOverTime),
                    true);
                // As for creatures, the next hit is scheduled from the previous one rather than
                // from the current tick.
                state.NextDamageOverTimeTick += FireNovaAbilityConfig.DamageOverTimeTickIntervalTicks;
            }

            if (state.DamageOverTimeEndsAtTick != 0 && IsAtOrAfter(serverTick, state.DamageOverTimeEndsAtTick))
            {
                state.ClearDamageOverTime();
            }

            if (state.MarkEndsAtTick != 0 && IsAtOrAfter(serverTick, state.MarkEndsAtTick))
            {
                state.ClearMark();
            }

            if (state.FocusEndsAtTick != 0 && IsAtOrAfter(serverTick, state.FocusEndsAtTick))
            {
                state.ClearFocus();
            }

            if (state.SparkEndsAtTick != 0 && IsAtOrAfter(serverTick, state.SparkEndsAtTick))
            {
                state.ClearSpark();
            }

            if (state.VulnerableEndsAtTick != 0 && IsAtOrAfter(serverTick, state.VulnerableEndsAtTick))
            {
                state.ClearVulnerability();
            }
        }
    }
    /// <summary>
    /// Detonates each ground area whose resolve tick has arrived: removes it, announces the
    /// detonation, then strikes enemy players in PvP or creatures elsewhere with damage, slow,
    /// burn, spark, push or pull according to its rune flags. Areas not yet due are left untouched.
    /// </summary>
    private void SimulateGroundAreas(uint serverTick)
    {
        PrepareGroundAreaOrder();
        for (var areaIndex = 0; areaIndex < _groundAreaOrder.Count; areaIndex++)
        {
            var area = _groundAreaOrder[areaIndex];
            if (IsAtOrAfter(serverTick, area.ResolveAtTick))
            {
                // The terminal event is only sent when the area was still registered, and the
                // order list is flagged for rebuilding.
                if (_groundAreas.Remove(area.EntityId))
                {
                    _groundAreaOrderDirty = true;
                    _projectileTerminals.Enqueue(new ProjectileTerminalEvent(area.EntityId, area.OwnerPeerId, serverTick, EntityExitReason.Detonated, area.Position, NetVector2.Zero, 0));
                }

                var potency = area.Potency;
                var radius = NovaRadius(area);
                var initialDamage = NovaInitialDamage(area);
                // Vortex novas show a pull effect and all others an explosion; it is emitted
                // before any target is resolved.
                EmitRuneEffect(_players.GetValueOrDefault(area.OwnerPeerId), AbilityCatalog.FireNovaId, area.IsVortexRune ? RuneEffectKind.Pull : RuneEffectKind.Explosion, area.EntityId, 0, area.Position, area.Position, serverTick, radius);
                if (_dungeonKind == DungeonKind.Pvp)
                {
                    var owner = _players.GetValueOrDefault(area.OwnerPeerId);
                    // Without a live owner entry, the PvP damage step is skipped for this area,
                    // though it was already removed and its effect emitted.
                    if (owner is null)
                    {
                        continue;
                    }

                    // Ordering by PeerId keeps the hit order the same from run to run.
                    foreach (var target in _players.Values.OrderBy(value => value.PeerId))
                    {
                        if (!target.IsAlive || target.Team == owner.Team)
                        {
                            continue;
                        }

                        // Players are treated as circles of radius 21, so they are hit when within
                        // the nova radius plus 21 and in line of sight.
                        var radiusWithCollision = radius + 21f;
                        var delta = target.Position - area.Position;
                        if (delta.LengthSquared > radiusWithCollision * radiusWithCollision || !CurrentGeometry.HasLineOfSight(area.Position, target.Position))
                        {
                            continue;
                        }

                        // Volcanic novas give a directional death impact inside an inner core.
                        // With radius 100 the core reaches 100 × 0.4 + 21 = 61 units.
                        DamagePlayer(target, area.EntityId, initialDamage, serverTick, 3, DamageKind.Normal, owner.PeerId,
                            new MagicDamageRequest(initialDamage, MagicDamageCategory.Normal, MagicAreaOfEffect: true),
                            deathImpact: (area.IsVolcanicRune && delta.LengthSquared <= MathF.Pow(radius * 0.4f + 21f, 2f)) ? DeathImpactProfile.Directional : DeathImpactProfile.Standard);
                        if (!target.IsAlive)
                        {
                            continue;
                        }

                        if (area.IsIceRune)
                        {
                            // Slow length is the potency-scaled ice slow times the PvP control
                            // multiplier, rounded, and never less than 1 tick.
                            target.ApplySlow(serverTick, (uint)Math.Max(1f, MathF.Round(RuneCrafting.ScaleTicks(RuneLevelOneConfig.IceNovaSlowTicks, potency) * PvpBalanceConfig.ControlDurationMultiplier)));
                        }

                        // Every non-ice nova burns, and an ice nova that is also volcanic burns as
                        // well.
                        if (!area.IsIceRune || area.IsVolcanicRune)
                        {
                            target.ApplyDamageOverTime(area.EntityId, owner.PeerId, serverTick, FireNovaAbilityConfig.DamageOverTimeDamage);
                        }

                        if (area.IsSparkRune)
                        {
                            target.ApplySpark(owner.PeerId, serverTick, potency);
                        }

                        // Precedence is vortex, then ice, then volcanic, then the plain push. A
                        // negative value pulls toward the centre; an ice nova, even if also
                        // volcanic, does not displace.
                        var pvpImpulsePerTick = area.IsVortexRune ? -RuneCrafting.ScaleLength(RuneLevelOneConfig.VortexPullDistance, potency) : area.IsIceRune ? 0f : area.IsVolcanicRune ? RuneCrafting.ScaleLength(RuneLevelOneConfig.VolcanicNovaPushDistance, potency) : FireNovaAbilityConfig.PushDistance;
                        if (MathF.Abs(pvpImpulsePerTick) > 0.01f && delta.LengthSquared > 0.01f)
                        {
                            target.Impulse += delta.Normalized() * pvpImpulsePerTick * PvpBalanceConfig.DisplacementMultiplier * RuneLevelOneConfig.PushSpeedPerPixel;
                            // Pulled state lasts 18 ticks scaled by the control multiplier, with a
                            // minimum of 1.
                            target.PulledUntilTick = serverTick + (_dungeonKind == DungeonKind.Pvp ? (uint)Math.Max(1f, MathF.Round(18 * PvpBalanceConfig.ControlDurationMultiplier)) : 18);
                        }
                    }

                    if (area.IsChainRune)
                    {
                        ApplyPvpChainNovaArcs(area, radius, serverTick, owner);
                    }

                    // PvP areas never reach the creature handling below.
                    continue;
                }

                EnsureCreatureSpatialIndex();
                _creatureSpatial.QueryCircle(area.Position, radius, _creatureSpatialCandidates);
                foreach (var entityId in _creatureSpatialCandidates)
                {
                    if (!_creatures.TryGetValue(entityId, out var creature) || creature.State == CreatureAiState.Dead)
                    {
                        continue;
                    }

                    var radiusWithCollision = radius + creature.Radius;
                    if ((creature.Position - area.Position).LengthSquared > radiusWithCollision * radiusWithCollision || !CurrentGeometry.HasLineOfSight(area.Position, creature.Position))
                    {
                        continue;
                    }

                    // slowedAtStrike holds whether a damage-over-time is active on the creature at
                    // this tick; if so, the hit is flagged ComboBonus and counted as a chained
                    // Combo.
                    var slowedAtStrike = creature.IsDamageOverTimeAt(serverTick);
                    DamageCreature(
                        creature,
                        area.EntityId,
                        initialDamage,
                        serverTick,
                        3,
                        DamageKind.Normal,
                        CombatEventFlags.None | (slowedAtStrike ? CombatEventFlags.ComboBonus : CombatEventFlags.None),
                        _players.GetValueOrDefault(area.OwnerPeerId),
                        new MagicDamageRequest(
                            initialDamage,
                            slowedAtStrike ? MagicDamageCategory.Combo : MagicDamageCategory.Normal,
                            MagicAreaOfEffect: true,
                            MagicChained: slowedAtStrike),
                        deathImpact: area.IsVolcanicRune && (creature.Position - area.Position).LengthSquared <= MathF.Pow(radius * 0.4f + creature.Radius, 2f) ? DeathImpactProfile.Directional : DeathImpactProfile.Standard);
                    if (creature.State == CreatureAiState.Dead)
                    {
                        continue;
                    }

                    if (area.IsIceRune)
                    {
                        // Ice slow overwrites the creature's slow end rather than extending it.
                        creature.SlowEndsAtTick = serverTick + RuneCrafting.ScaleTicks(RuneLevelOneConfig.IceNovaSlowTicks, potency);
                    }

                    if (!area.IsIceRune || area.IsVolcanicRune)
                    {
                        creature.ApplyDamageOverTime(area.EntityId, area.OwnerPeerId, serverTick, FireNovaAbilityConfig.DamageOverTimeDamage);
                    }

                    if (area.IsSparkRune)
                    {
                        creature.ApplySpark(area.OwnerPeerId, serverTick, potency);
                    }
                }

                if (area.IsVortexRune)
                {
                    // Vortex pulls creatures in by passing a negative impulse.
                    ApplyRadialImpulse(area.Position, radius, -RuneCrafting.ScaleLength(RuneLevelOneConfig.VortexPullDistance, potency) * RuneLevelOneConfig.PushSpeedPerPixel, includePlayers: false, serverTick);
                }
                else
                {
                    // Here volcanic is checked before ice, so an ice and volcanic nova pushes
                    // creatures with the volcanic distance; a pure ice nova does not push.
                    var impulsePerTick = area.IsVolcanicRune ? RuneCrafting.ScaleLength(RuneLevelOneConfig.VolcanicNovaPushDistance, potency) : area.IsIceRune ? 0f : FireNovaAbilityConfig.PushDistance;
                    if (impulsePerTick > 0f)
                    {
                        ApplyRadialImpulse(area.Position, radius, impulsePerTick * RuneLevelOneConfig.PushSpeedPerPixel, includePlayers: false, serverTick);
                    }
                }

                // Chain arcs run after the main strike and may hit creatures already struck by it.
                if (area.IsChainRune)
                {
                    ApplyChainNovaArcs(area, radius, serverTick);
                }
            }
        }
    }

    /// <summary>
    /// Builds a ContagionBurn payload lasting ContagionSeedDurationTicks, with its first tick one
    /// DoT interval after tick and per-tick damage scaled by the primary ability's socket potency.
    /// </summary>
    private static TimedRunePayload CreateContagionSeed(PlayerState source, uint sourceEntityId, uint tick) =>
        new TimedRunePayload(RuneEffectKind.ContagionBurn, tick + RuneLevelOneConfig.ContagionSeedDurationTicks, tick + FireNovaAbilityConfig.DamageOverTimeTickIntervalTicks, RuneCrafting.Scale(RuneLevelOneConfig.ContagionSeedDamagePerTick, source.SocketPotency(AbilityCatalog.PrimaryId)), sourceEntityId, source.PeerId, 1f);

    /// <summary>
    /// Passes the struck creature's contagion to the nearest living creatures within
    /// ContagionSpreadRadius, up to ContagionExtraTargets, each taking the payload plus an
    /// immediate infection hit.
    /// </summary>
    private void SpreadContagion(CreatureState struck, PlayerState source, uint serverTick, TimedRunePayload payload)
    {
        // A payload whose Kind is the enum default carries no contagion, so nothing spreads.
        if (payload.Kind == default(RuneEffectKind))
        {
            return;
        }

        EnsureCreatureSpatialIndex();
        _creatureSpatial.QueryCircle(struck.Position, RuneLevelOneConfig.ContagionSpreadRadius, _creatureSpatialCandidates);
        // Ranks candidates by squared distance to the struck creature, ties broken by EntityId,
        // excluding the struck creature and the dead. ToArray fixes the selection before damage is
        // applied in the loop.
        var nextTarget = _creatureSpatialCandidates
            .Select(value => _creatures.TryGetValue(value, out var creature) ? creature : null)
            .Where(value => value is not null && value.State != CreatureAiState.Dead && value.EntityId != struck.EntityId)
            .OrderBy(value => (value!.Position - struck.Position).LengthSquared)
            .ThenBy(value => value!.EntityId)
            .Take(RuneLevelOneConfig.ContagionExtraTargets)
            .ToArray();
        foreach (var next in nextTarget!)
        {
            // The payload is handed over before the infection hit, and the hit names the struck
            // creature as its source entity.
            next!.ReceiveContagion(payload, source.PeerId);
            var damage = RuneCrafting.Scale(RuneLevelOneConfig.ContagionInfectionDamage, source.SocketPotency(AbilityCatalog.PrimaryId));
            DamageCreature(
                next!,
                struck.EntityId,
                damage,
                serverTick,
                1,
                DamageKind.Normal,
                CombatEventFlags.ComboBonus,
                source,
                new MagicDamageRequest(
                    damage,
                    MagicDamageCategory.Combo,
                    MagicChained: true),
                true);
            // Effect duration is the payload's remaining ticks, its end tick minus serverTick.
            EmitRuneEffect(source, AbilityCatalog.PrimaryId, payload.Kind, struck.EntityId, next!.EntityId, struck.Position, next.Position, serverTick, 0, payload.EndsAtTick - serverTick);
        }
    }

    /// <summary>
    /// PvP variant: spreads to the nearest living enemies of the source's team within the contagion
    /// radius of the struck player, excluding that player, with ties broken by PeerId.
    /// </summary>
    private void SpreadPvpContagion(PlayerState struck, PlayerState source, uint serverTick, TimedRunePayload payload)
    {
        if (payload.Kind == default(RuneEffectKind))
        {
            return;
        }

        foreach (var next in _players.Values
            .Where(value => value.IsAlive && value.PeerId != struck.PeerId && value.Team != source.Team)
            .Where(value => (value.Position - struck.Position).LengthSquared <= RuneLevelOneConfig.ContagionSpreadRadius * RuneLevelOneConfig.ContagionSpreadRadius)
            .OrderBy(value => (value.Position - struck.Position).LengthSquared)
            .ThenBy(value => value.PeerId)
            .Take(RuneLevelOneConfig.ContagionExtraTargets)
            .ToArray())
        {
            next.ReceiveContagion(payload, source.PeerId);
            var damage = RuneCrafting.Scale(RuneLevelOneConfig.ContagionInfectionDamage, source.SocketPotency(AbilityCatalog.PrimaryId));
            DamagePlayer(next, PlayerEntityId(struck.PeerId), damage, serverTick, 1, DamageKind.Normal, source.PeerId,
                new MagicDamageRequest(damage, MagicDamageCategory.Combo, MagicChained: true), true);
            EmitRuneEffect(source, AbilityCatalog.PrimaryId, payload.Kind, PlayerEntityId(struck.PeerId), PlayerEntityId(next.PeerId), struck.Position, next.Position, serverTick, 0, payload.EndsAtTick - serverTick);
        }
    }

    /// <summary>
    /// Strikes the nearest living creatures within ChainNovaSearchRadius of the area, up to
    /// ChainNovaExtraTargets, with a reduced combo hit and a ChainNova effect for each.
    /// </summary>
    private void ApplyChainNovaArcs(GroundAreaState area, float areaRadius, uint serverTick)
    {
        var sourcePeerId = _players.GetValueOrDefault(area.OwnerPeerId);
        // Arc damage is the nova's initial damage times ChainNovaDamageMultiplier, rounded, at
        // least 1: 40 × 0.5 gives 20.
        var arcDamage = (ushort)Math.Max(1f, MathF.Round(NovaInitialDamage(area) * RuneLevelOneConfig.ChainNovaDamageMultiplier));
        EnsureCreatureSpatialIndex();
        _creatureSpatial.QueryCircle(area.Position, RuneLevelOneConfig.ChainNovaSearchRadius, _creatureSpatialCandidates);
        foreach (var target in _creatureSpatialCandidates
            .Select(value => _creatures.TryGetValue(value, out var creature) ? creature : null)
            .Where(value => value is not null && value.State != CreatureAiState.Dead)
            .OrderBy(value => (value!.Position - area.Position).LengthSquared)
            .ThenBy(value => value!.EntityId)
            .Take(RuneLevelOneConfig.ChainNovaExtraTargets)
            .ToArray())
        {
            if (target is null || target.State == CreatureAiState.Dead)
            {
                continue;
            }

            DamageCreature(
                target,
                area.EntityId,
                arcDamage,
                serverTick,
                3,
                DamageKind.Normal,
                CombatEventFlags.ComboBonus,
                sourcePeerId,
                new MagicDamageRequest(
                    arcDamage,
                    MagicDamageCategory.Combo,
                    MagicAreaOfEffect: true,
                    MagicChained: true));
            EmitRuneEffect(sourcePeerId, AbilityCatalog.FireNovaId, RuneEffectKind.ChainNova, area.EntityId, target.EntityId, area.Position, target.Position, serverTick);
        }
    }

    /// <summary>
    /// A nova with no ice, volcanic or vortex flag uses the base fire radius; otherwise the base is
    /// dropped and the largest potency-scaled radius among its set flags wins, so an ice and vortex
    /// nova takes the larger of those two.
    /// </summary>
    private static float NovaRadius(GroundAreaState area)
    {
        var radius = area.IsIceRune || area.IsVolcanicRune || area.IsVortexRune ? 0f : FireNovaAbilityConfig.Radius;
        if (area.IsIceRune)
        {
            radius = MathF.Max(radius, RuneCrafting.ScaleLength(RuneLevelOneConfig.IceNovaRadius, area.Potency));
        }

        if (area.IsVolcanicRune)
        {
            radius = MathF.Max(radius, RuneCrafting.ScaleLength(RuneLevelOneConfig.VolcanicNovaRadius, area.Potency));
        }

        if (area.IsVortexRune)
        {
            radius = MathF.Max(radius, RuneCrafting.ScaleLength(RuneLevelOneConfig.VortexRadius, area.Potency));
        }

        return radius;
    }

    /// <summary>
    /// Starts from the potency-scaled base damage and lets the ice or volcanic damage raise it,
    /// never lower it; the vortex flag does not change damage.
    /// </summary>
    private static ushort NovaInitialDamage(GroundAreaState area)
    {
        var damage = RuneCrafting.Scale(FireNovaAbilityConfig.InitialDamage, area.Potency);
        if (area.IsIceRune)
        {
            damage = Math.Max(damage, RuneCrafting.Scale(RuneLevelOneConfig.IceNovaDamage, area.Potency));
        }

        if (area.IsVolcanicRune)
        {
            damage = Math.Max(damage, RuneCrafting.Scale(RuneLevelOneConfig.VolcanicNovaDamage, area.Potency));
        }

        return damage;
    }
}
