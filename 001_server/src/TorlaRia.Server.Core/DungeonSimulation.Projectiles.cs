/*
 * Advances every live projectile by one tick, sweeping its movement segment against the grid and
 * against the candidates it may strike, and resolving the nearest contact. A target may be a
 * player or a creature, depending on who owns the projectile and on the dungeon kind. Contact can
 * end the projectile or let it pierce, reflect it off a shield as a new projectile, or apply
 * damage, damage over time, slows, knockback and pulls. Every removal goes through
 * TerminateProjectile, which keeps _projectiles, the dirty order flag and the terminal-event queue
 * in step. Run-end teardown feeds ground areas, hazards and meteor strikes into that same queue.
 * The static helpers turn a base damage into a final value using the owner's sanitized stat
 * percentages and a hash-based critical roll.
 */
namespace TorlaRia.Server.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

public sealed partial class DungeonSimulation
{
    /// <summary>
    /// Moves each projectile by velocity times delta, capped at its remaining range, then decides
    /// between a wall hit, an entity hit or a free move. Wall and target distances are both
    /// multiplied by travel to get impact points, so they act as fractions along the segment. On
    /// equal distance the wall wins.
    /// </summary>
    private void SimulateProjectiles(uint serverTick, float delta)
    {
        // Iterating the prepared order list fixes the processing order within a tick. Projectiles
        // removed earlier in the same pass stay in this list, so the dictionary check below skips
        // them.
        PrepareProjectileOrder();
        for (var projectileIndex = 0; projectileIndex < _projectileOrder.Count; projectileIndex++)
        {
            var projectile = _projectileOrder[projectileIndex];
            if (!_projectiles.ContainsKey(projectile.EntityId))
            {
                continue;
            }
            // Damage applied to an earlier projectile can move the run out of the Active phase.
            // The remaining projectiles are then left untouched for this tick.
            if (Phase != DungeonRunPhase.Active) break;
            if (projectile.HomingStrength > 0.0f)
            {
                SteerSeekerBolt(projectile);
            }
            var startPosition = projectile.Position;
            var travel = projectile.Velocity * delta;
            var distance = travel.Length;
            // Clamping keeps the sweep from overshooting the range. With 40 units of range left
            // and a 60-unit step, travel is scaled down to 40 and RemainingRange reaches zero on
            // this move.
            if (distance > projectile.RemainingRange)
            {
                travel = travel.Normalized() * projectile.RemainingRange;
                distance = projectile.RemainingRange;
            }
            var endPosition = startPosition + travel;

            var hitsObstacle = GridCollision.SegmentHitsBlocked(
                CurrentGeometry,
                startPosition,
                endPosition,
                projectile.Radius,
                out var obstacleDistance);
            CreatureState? targetCreature = null;
            PlayerState? targetPlayer = null;
            // Starts at infinity so the first candidate that touches the segment always becomes
            // the nearest.
            var nearestDistance = float.PositiveInfinity;

            if (projectile.IsPlayerOwned)
            {
                // Player-owned projectiles strike other players only in PvP. In other dungeon
                // kinds they strike only creatures.
                if (_dungeonKind == DungeonKind.Pvp)
                {
                    // If the owner is no longer in _players, the attacker is null and the loop
                    // skips every candidate, so the projectile can then only hit walls or run out
                    // of range.
                    var attacker = _players.GetValueOrDefault(projectile.OwnerId);
                    var candidateDistance = 0.0f;
                    foreach (var candidate in _players.Values)
                    {
                        // Skips dead players, the shooter, teammates and anyone this projectile
                        // has already struck, so a piercing shot damages each player at most once.
                        if (!candidate.IsAlive ||
                            attacker is null ||
                            candidate.PeerId == attacker.PeerId ||
                            candidate.Team == attacker.Team ||
                            projectile.HasHit(PlayerEntityId(candidate.PeerId)))
                        {
                            continue;
                        }
                        // Players are treated as circles of radius 21 grown by the projectile
                        // radius.
                        if (!GridCollision.SegmentHitsCircle(
                            startPosition,
                            endPosition,
                            candidate.Position,
                            projectile.Radius + 21.0f,
                            out candidateDistance))
                        {
                            continue;
                        }
                        // Distances within 0.00001 count as a tie and the lower PeerId wins, so
                        // the chosen target does not depend on dictionary enumeration order.
                        if (candidateDistance < nearestDistance ||
                            (MathF.Abs(candidateDistance - nearestDistance) <= 0.00001f &&
                                (targetPlayer is null || candidate.PeerId < targetPlayer.PeerId)))
                        {
                            nearestDistance = candidateDistance;
                            targetPlayer = candidate;
                        }
                    }
                }
                else
                {
                    // The swept-segment query narrows the creatures to nearby candidates. Each one
                    // is still tested exactly against its own radius below.
                    _creatureSpatial.QuerySweptSegment(
                        startPosition,
                        endPosition,
                        projectile.Radius,
                        _creatureSpatialCandidates);
                    var creatureDistance = 0.0f;
                    foreach (var entityId in _creatureSpatialCandidates)
                    {
                        // A candidate id may no longer be in _creatures. Such ids, along with dead
                        // creatures and creatures already struck, are ignored.
                        if (!_creatures.TryGetValue(entityId, out var creature) ||
                            creature.State == CreatureAiState.Dead ||
                            projectile.HasHit(creature.EntityId))
                        {
                            continue;
                        }
                        if (!GridCollision.SegmentHitsCircle(
                            startPosition,
                            endPosition,
                            creature.Position,
                            projectile.Radius + creature.Radius,
                            out creatureDistance))
                        {
                            continue;
                        }
                        // Same tie rule as for players, using the lower creature EntityId.
                        if (creatureDistance < nearestDistance ||
                            (MathF.Abs(creatureDistance - nearestDistance) <= 0.00001f &&
                                (targetCreature is null || creature.EntityId < targetCreature.EntityId)))
                        {
                            nearestDistance = creatureDistance;
                            targetCreature = creature;
                        }
                    }
                }
            }
            else
            {
                // Projectiles not owned by a player test every living player, with no team or
                // already-hit filter, and never test creatures.
                var playerDistance = 0.0f;
                foreach (var player in _players.Values)
                {
                    if (!player.IsAlive) continue;
                    if (!GridCollision.SegmentHitsCircle(
                        startPosition,
                        endPosition,
                        player.Position,
                        projectile.Radius + 21.0f,
                        out playerDistance))
                    {
                        continue;
                    }
                    if (playerDistance < nearestDistance ||
                        (MathF.Abs(playerDistance - nearestDistance) <= 0.00001f &&
                            (targetPlayer is null || player.PeerId < targetPlayer.PeerId)))
                    {
                        nearestDistance = playerDistance;
                        targetPlayer = player;
                    }
                }
            }

            // No entity was touched this step, so only the wall result decides between stopping
            // and advancing.
            if (targetCreature is null && targetPlayer is null)
            {
                if (hitsObstacle)
                {
                    // The wall impact normal is the reverse of the flight direction, not the
                    // surface normal.
                    var impact = startPosition + travel * obstacleDistance;
                    TerminateProjectile(
                        projectile,
                        serverTick,
                        EntityExitReason.HitWall,
                        impact,
                        projectile.Velocity.Normalized() * -1.0f,
                        0);
                }
                else
                {
                    projectile.Position = endPosition;
                    projectile.RemainingRange -= distance;
                    // The 0.001 tolerance ends projectiles whose range is left with a tiny float
                    // remainder instead of letting them creep forward for another tick.
                    if (projectile.RemainingRange <= 0.001f)
                    {
                        TerminateProjectile(
                            projectile,
                            serverTick,
                            EntityExitReason.RangeExpired,
                            endPosition,
                            NetVector2.Zero,
                            0);
                    }
                }
                continue;
            }

            // A wall at or before the nearest entity blocks the hit.
            if (hitsObstacle && obstacleDistance <= nearestDistance)
            {
                var impact = startPosition + travel * obstacleDistance;
                TerminateProjectile(
                    projectile,
                    serverTick,
                    EntityExitReason.HitWall,
                    impact,
                    projectile.Velocity.Normalized() * -1.0f,
                    0);
                continue;
            }

            var impactPosition = startPosition + travel * nearestDistance;
            var targetPosition = targetCreature?.Position ?? targetPlayer!.Position;
            var delta2 = impactPosition - targetPosition;
            // The normal points from the target centre out to the impact point. It is zero if the
            // impact lands exactly on the centre, which the reflection code handles.
            var impactNormal = delta2.Normalized();
            var targetEntity = targetCreature?.EntityId ?? PlayerEntityId(targetPlayer!.PeerId);
            // Piercing needs charges left and either a creature target or a player target in PvP.
            // Any other player hit always ends the projectile.
            var pierces = projectile.PiercesRemaining > 0 &&
                (targetCreature is not null ||
                    (_dungeonKind == DungeonKind.Pvp && targetPlayer is not null));
            // A non-piercing projectile is removed before its effects are applied. Its state is
            // still read below to compute damage and effects.
            if (!pierces)
            {
                TerminateProjectile(
                    projectile,
                    serverTick,
                    EntityExitReason.HitEntity,
                    impactPosition,
                    impactNormal,
                    targetEntity);
            }

            if (targetCreature is not null)
            {
                // poison gates the Inferno Volley combo damage for any owner. The combo flag and
                // Combo category additionally need a player owner or a projectile already in the
                // Combo category.
                var poison = targetCreature.IsDamageOverTimeAt(serverTick);
                var poisonSourced = poison && (projectile.IsPlayerOwned || projectile.DamageCategory == MagicDamageCategory.Combo);
                // Inferno Volley striking a target that is taking damage over time replaces its
                // own damage with a fixed combo amount. The rune variant uses the rune value.
                var baseDamage = projectile.AbilityId == AbilityCatalog.InfernoVolleyId && poison
                    ? projectile.AppliesRuneTimedDamage ? RuneLevelOneConfig.InfernoComboDamage : InfernoVolleyAbilityConfig.DamageOverTimeComboDamage
                    : projectile.Damage;
                var ownerState = projectile.IsPlayerOwned
                    ? _players.GetValueOrDefault(projectile.OwnerId)
                    : null;
                // RemainingRange here is the range left before this step's move, because hits do
                // not subtract distance. A fresh primary bolt has a ratio near 1, and one near the
                // end of its range has a ratio near 0.
                var pushRatio = projectile.AbilityId == AbilityCatalog.PrimaryId
                    ? Math.Clamp(projectile.RemainingRange / PrimaryAbilityConfig.ProjectileRange, 0.0f, 1.0f)
                    : 0.0f;
                if (projectile.AbilityId == AbilityCatalog.PrimaryId)
                {
                    // With half the range left, damage becomes base × (1 + 0.5 ×
                    // BaseProximityDamageBonus), rounded and at least 1.
                    baseDamage = (ushort)Math.Max(1, MathF.Round(baseDamage *
                        (1.0f + PrimaryAbilityConfig.BaseProximityDamageBonus * pushRatio)));
                }
                DamageCreature(
                    targetCreature,
                    projectile.EntityId,
                    baseDamage,
                    serverTick,
                    projectile.AbilityId,
                    DamageKind.Normal,
                    poisonSourced ? CombatEventFlags.ComboBonus : CombatEventFlags.None,
                    ownerState,
                    new MagicDamageRequest(
                        baseDamage,
                        poisonSourced ? MagicDamageCategory.Combo : projectile.DamageCategory,
                        projectile.CanCrit,
                        poisonSourced,
                        projectile.AbilityId == AbilityCatalog.PrimaryId &&
                            (ownerState?.HasRune(RuneKind.Primary) ?? false),
                        projectile.CriticalChanceBonus));
                // For visual 217 this makes its own critical roll with the owner's sanitized
                // chance plus the projectile bonus. Because the roll depends only on these ids and
                // the tick, the same inputs always give the same answer. Each critical adds one
                // Hunter stack, capped at HunterMaxStacks.
                if (projectile.VisualId == 217 && ownerState is not null)
                {
                    var magicStats = ownerState.MagicDamageStats;
                    magicStats = magicStats.Sanitized();
                    if (IsCriticalHit(
                        magicStats.CriticalHitChancePercent +
                            projectile.CriticalChanceBonus,
                        projectile.EntityId,
                        targetCreature.EntityId,
                        projectile.AbilityId,
                        serverTick))
                    {
                        ownerState.HunterCriticalStacks = (byte)Math.Min(RuneLevelOneConfig.HunterMaxStacks,
                            ownerState.HunterCriticalStacks + 1);
                    }
                }
                // Rune timed damage, the frost slow and the push are applied only if the hit above
                // did not kill the creature.
                if (projectile.AppliesRuneTimedDamage &&
                    targetCreature.State != CreatureAiState.Dead)
                {
                    targetCreature.ApplyDamageOverTime(
                        projectile.EntityId,
                        projectile.OwnerId,
                        serverTick,
                        RuneCrafting.Scale(RuneLevelOneConfig.InfernoDamageOverTime,
                            ownerState?.SocketPotency(AbilityCatalog.InfernoVolleyId) ?? 1.0f));
                }
                // The slow end tick is set from the scaled slow duration, replacing any earlier
                // end tick rather than extending it.
                if (projectile.AbilityId == AbilityCatalog.PrimaryId && (ownerState?.HasRune(RuneKind.FrostBolt) ?? false) &&
                    targetCreature.State != CreatureAiState.Dead)
                {
                    targetCreature.SlowEndsAtTick = serverTick +
                        RuneCrafting.ScaleTicks(
                            RuneLevelOneConfig.FrostBoltSlowTicks,
                            ownerState.SocketPotency(AbilityCatalog.PrimaryId));
                }
                if (projectile.AbilityId == AbilityCatalog.PrimaryId &&
                    targetCreature.State != CreatureAiState.Dead)
                {
                    ApplyPrimaryCreaturePush(targetCreature, projectile, ownerState, pushRatio);
                }
                // A piercing projectile survives: it records the target so later steps skip it,
                // loses a charge and has its damage reduced.
                if (pierces)
                {
                    EmitRuneEffect(
                        ownerState,
                        1,
                        RuneEffectKind.ProjectilePierce,
                        projectile.EntityId,
                        targetCreature.EntityId,
                        startPosition,
                        impactPosition,
                        serverTick);
                    projectile.RecordHit(targetCreature.EntityId);
                    projectile.PiercesRemaining--;
                    // Each pierce multiplies the current damage again, so the reductions compound.
                    // The value is rounded and never drops below 1.
                    projectile.Damage = (ushort)Math.Max(1, MathF.Round(projectile.Damage * RuneLevelOneConfig.PiercingSparkDamageMultiplier));
                    // Moving 2 units past the impact along the flight direction lets the next step
                    // start clear of the creature just hit. RemainingRange is left unchanged.
                    projectile.Position = impactPosition + projectile.Velocity.Normalized() * 2.0f;
                }
            }
            else
            {
                // Only shields backed by the shield rune or the bulwark reflect. Any other
                // shielded hit falls through to normal player damage.
                if (targetPlayer!.IsShieldedAt(serverTick))
                {
                    if (targetPlayer.ShieldRuneActive || targetPlayer.ShieldBulwarkActive)
                    {
                        // HasReflected stops a projectile that has already bounced off a shield
                        // from bouncing again, so it damages the player instead.
                        if (!projectile.HasReflected)
                        {
                            // A piercing projectile was not terminated above, so it is ended here.
                            // A reflection therefore always consumes the incoming projectile.
                            if (pierces)
                            {
                                TerminateProjectile(
                                    projectile,
                                    serverTick,
                                    EntityExitReason.HitEntity,
                                    impactPosition,
                                    impactNormal,
                                    targetEntity);
                            }
                            // Reflect exactly once.
                            var normal = impactNormal.LengthSquared > 0.0001f
                                ? impactNormal
                                : projectile.Velocity.Normalized() * -1.0f;
                            // The reflection normal falls back to the reversed flight direction
                            // when the impact sits at the target centre. The new projectile spawns
                            // 3 units out along that normal so it starts outside the shielded
                            // player.
                            var startX = impactPosition + normal * 3.0f;
                            var dot = projectile.Velocity.X * normal.X +
                                projectile.Velocity.Y * normal.Y;
                            // Mirror formula v − 2(v·n)n. With v = (300, 0) and n = (−1, 0), dot
                            // is −300 and the result is (−300, 0).
                            var reflected = projectile.Velocity - normal * (2.0f * dot);
                            // A near-zero result cannot be normalized, so the shot goes straight
                            // out along the normal instead.
                            if (reflected.LengthSquared <= 0.0001f)
                            {
                                reflected = normal;
                            }
                            // The reflected speed is the incoming speed raised to at least 540.
                            // The (−300, 0) example leaves at (−540, 0).
                            const float reflectedMinimumSpeed = 540.0f;
                            var velocityOut = reflected.Normalized() * MathF.Max(
                                reflectedMinimumSpeed, projectile.Velocity.Length);
                            var entityIdReflected = NextAbilityEntityId();
                            // The reflected shot belongs to the shielded player and counts as
                            // player-owned. It has 700 range, a radius of at most 12, and
                            // shield-rune damage scaled by that player's shield socket potency.
                            _projectiles.Add(
                                entityIdReflected,
                                new ProjectileState(
                                    entityIdReflected,
                                    targetPlayer.PeerId,
                                    isPlayerOwned: true,
                                    startX,
                                    velocityOut,
                                    700.0f,
                                    MathF.Min(12.0f, projectile.Radius),
                                    RuneCrafting.Scale(
                                        RuneLevelOneConfig.AegisReflectDamage,
                                        targetPlayer.SocketPotency(AbilityCatalog.ShieldId)),
                                    115,
                                    2,
                                    serverTick,
                                    MagicDamageCategory.TemporaryEffect,
                                    true)
                                {
                                    HasReflected = true
                                });
                            // Ties the new entity to the reflecting player's second socket.
                            _entityRunes[entityIdReflected] = targetPlayer.Socket(2);
                            // Each reflection builds +1 Retaliation stack (max 4).
                            if (targetPlayer.HasRune(RuneKind.RetaliationCore) ||
                                targetPlayer.ShieldBulwarkActive)
                            {
                                // Both a Retaliation Core rune and an active bulwark grant the
                                // stack.
                                targetPlayer.RetaliationStacks = (byte)Math.Min(RuneLevelOneConfig.RetaliationMaxStacks, targetPlayer.RetaliationStacks + 1);
                            }
                            // The effect line runs from the impact point to 80 units along the new
                            // flight direction.
                            EmitRuneEffect(
                                targetPlayer,
                                2,
                                RuneEffectKind.ShieldReflect,
                                PlayerEntityId(targetPlayer.PeerId),
                                entityIdReflected,
                                impactPosition,
                                startX + reflected.Normalized() * 80.0f,
                                serverTick);
                            // The new projectile changes _projectiles, so the order is marked for
                            // rebuilding. The continue skips damage, since a reflected hit deals
                            // none to the shielded player.
                            _projectileOrderDirty = true;
                            continue;
                        }
                    }
                }

                // The owner is looked up only for player-owned shots. A creature-owned shot, or
                // one whose owner has left, sends no magic request and credits no player (id 0).
                var ownerState = projectile.IsPlayerOwned
                    ? _players.GetValueOrDefault(projectile.OwnerId)
                    : null;
                var baseDamage = projectile.Damage;
                // The proximity bonus for primary shots against players applies only when a player
                // fired them.
                if (projectile.AbilityId == AbilityCatalog.PrimaryId && projectile.IsPlayerOwned)
                {
                    var pushRatio = Math.Clamp(projectile.RemainingRange / PrimaryAbilityConfig.ProjectileRange, 0.0f, 1.0f);
                    baseDamage = (ushort)Math.Max(1, MathF.Round(baseDamage *
                        (1.0f + PrimaryAbilityConfig.BaseProximityDamageBonus * pushRatio)));
                }
                DamagePlayer(
                    targetPlayer,
                    projectile.EntityId,
                    baseDamage,
                    serverTick,
                    projectile.AbilityId,
                    damageKind: DamageKind.Normal, creditedPlayerId: projectile.IsPlayerOwned ? projectile.OwnerId : 0,
                    magicRequest: ownerState is null
                        ? null
                        : new MagicDamageRequest(
                            baseDamage,
                            projectile.DamageCategory,
                            projectile.CanCrit,
                            false,
                            projectile.AbilityId == AbilityCatalog.PrimaryId &&
                                ownerState.HasRune(RuneKind.Primary),
                            projectile.CriticalChanceBonus));
                // Pierce handling mirrors the creature branch: the player is recorded so this
                // projectile skips them on later steps.
                if (pierces)
                {
                    EmitRuneEffect(
                        ownerState,
                        1,
                        RuneEffectKind.ProjectilePierce,
                        projectile.EntityId,
                        PlayerEntityId(targetPlayer.PeerId),
                        startPosition,
                        impactPosition,
                        serverTick);
                    projectile.RecordHit(PlayerEntityId(targetPlayer.PeerId));
                    projectile.PiercesRemaining--;
                    projectile.Damage = (ushort)Math.Max(1, MathF.Round(projectile.Damage * RuneLevelOneConfig.PiercingSparkDamageMultiplier));
                    projectile.Position = impactPosition + projectile.Velocity.Normalized() * 2.0f;
                }

                // In PvP the slow length is scaled by ControlDurationMultiplier, rounded and at
                // least 1 tick. For example, a multiplier of 0.5 turns 30 ticks into 15.
                if (projectile.SlowTicks > 0 && targetPlayer.IsAlive)
                {
                    var slowTicks = _dungeonKind == DungeonKind.Pvp
                        ? (uint)Math.Max(1, MathF.Round(projectile.SlowTicks *
                            PvpBalanceConfig.ControlDurationMultiplier))
                        : projectile.SlowTicks;
                    targetPlayer.ApplySlow(serverTick, slowTicks);
                }

                // Primary knockback against players happens only in PvP, only while the target is
                // still alive, and only when the owner is known.
                if (_dungeonKind == DungeonKind.Pvp &&
                    projectile.AbilityId == AbilityCatalog.PrimaryId &&
                    targetPlayer.IsAlive &&
                    ownerState is not null)
                {
                    // Recomputed from the same pre-move RemainingRange, so it equals the damage
                    // ratio used above.
                    var pvpPushRatio = Math.Clamp(projectile.RemainingRange / PrimaryAbilityConfig.ProjectileRange, 0.0f, 1.0f);
                    var energyKnockback = PrimaryAbilityConfig.BaseProximityPushDistance * pvpPushRatio;
                    var magicKnockback = ownerState.HasRune(RuneKind.Primary)
                        ? RuneCrafting.ScaleLength(RuneLevelOneConfig.PrimaryPushDistance, ownerState.SocketPotency(AbilityCatalog.PrimaryId))
                        : 0.0f;
                    // The proximity push and the rune push are summed before the PvP displacement
                    // multiplier is applied. Totals of 0.01 or less add no impulse.
                    var knockback = (energyKnockback + magicKnockback) *
                        PvpBalanceConfig.DisplacementMultiplier;
                    if (knockback > 0.01f)
                    {
                        targetPlayer.Impulse = ImpulseField.Clamp(
                            targetPlayer.Impulse + projectile.Velocity.Normalized() * knockback * RuneLevelOneConfig.PushSpeedPerPixel);
                    }
                }

                // A pull works only when the projectile's owner id names a creature in _creatures.
                // Dashing players are immune.
                if (projectile.PullSpeed > 0.0f &&
                    targetPlayer.IsAlive &&
                    !targetPlayer.IsDashing &&
                    _creatures.TryGetValue((uint)projectile.OwnerId, out var caster))
                {
                    var pull = (caster.Position - targetPlayer.Position).Normalized();
                    if (pull.LengthSquared > 0.0001f)
                    {
                        // The pull replaces the player's impulse rather than adding to it. Its
                        // speed is clamped like the knockback.
                        targetPlayer.Impulse = ImpulseField.Clamp(pull * projectile.PullSpeed);
                        // The final boss archetype uses its configured pull length. Every other
                        // caster holds the pull for 21 ticks.
                        targetPlayer.PulledUntilTick = serverTick +
                            (IsFinalTargetBoss(caster.Slot.Archetype) ? EclipseTempleBossConfig.PullTicks : 21);
                        RunTelegraphsHit++;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Clears the index and re-adds creatures in the prepared creature order, with their current
    /// positions and radii, then clears the dirty flag.
    /// </summary>
    private void RebuildCreatureSpatialIndex()
    {
        PrepareCreatureOrder();
        _creatureSpatial.BeginRebuild();
        foreach (var creature in _creatureOrder)
        {
            _creatureSpatial.Add(creature.EntityId, creature.Position, creature.Radius);
        }
        _creatureSpatialDirty = false;
    }

    /// <summary>
    /// Rebuilds only when flagged dirty, so repeated calls within a tick cost nothing once the
    /// index is current.
    /// </summary>
    private void EnsureCreatureSpatialIndex()
    {
        if (_creatureSpatialDirty)
        {
            RebuildCreatureSpatialIndex();
        }
    }

    /// <summary>
    /// Single exit path for projectiles. It removes the projectile, marks the order dirty and
    /// queues a terminal event carrying the reason, final position, normal and target entity id (0
    /// for none).
    /// </summary>
    private void TerminateProjectile(
        ProjectileState projectile,
        uint serverTick,
        EntityExitReason reason,
        NetVector2 finalPosition,
        NetVector2 impactNormal,
        uint targetEntityId)
    {
        // A projectile already removed produces no second terminal event. This makes repeated
        // termination within one step harmless.
        if (!_projectiles.Remove(projectile.EntityId))
        {
            return;
        }
        _projectileOrderDirty = true;
        _projectileTerminals.Enqueue(new ProjectileTerminalEvent(
            projectile.EntityId,
            projectile.OwnerId,
            serverTick,
            reason,
            finalPosition,
            impactNormal,
            targetEntityId));
    }

    /// <summary>
    /// Ends every projectile at its current position with a RunEnded reason.
    /// </summary>
    private void TerminateAllProjectiles(uint serverTick)
    {
        PrepareProjectileOrder();
        foreach (var projectile in _projectileOrder)
        {
            TerminateProjectile(
                projectile,
                serverTick,
                EntityExitReason.RunEnded,
                projectile.Position,
                NetVector2.Zero,
                0);
        }
    }

    /// <summary>
    /// Teardown at run end. Each projectile, ground area, environmental hazard and meteor strike
    /// present gets one RunEnded terminal event. Each player then loses any beam, ultimate, dash
    /// and shield.
    /// </summary>
    private void TerminateAllAbilityEntities(uint serverTick)
    {
        TerminateAllProjectiles(serverTick);
        PrepareGroundAreaOrder();
        foreach (var area in _groundAreaOrder)
        {
            // Remove guards against queuing an event for an area that is already gone.
            if (_groundAreas.Remove(area.EntityId))
            {
                _groundAreaOrderDirty = true;
                _projectileTerminals.Enqueue(new ProjectileTerminalEvent(
                    area.EntityId,
                    area.OwnerPeerId,
                    serverTick,
                    EntityExitReason.RunEnded,
                    area.Position,
                    NetVector2.Zero,
                    0));
            }
        }
        // Hazards are queued with owner 0 and cleared only after the loop, since a dictionary
        // cannot be cleared while it is being enumerated.
        foreach (var hazard in _environmentalHazards.Values)
        {
            _projectileTerminals.Enqueue(new ProjectileTerminalEvent(
                hazard.EntityId,
                0,
                serverTick,
                EntityExitReason.RunEnded,
                hazard.Position,
                NetVector2.Zero,
                0));
        }
        _environmentalHazards.Clear();
        foreach (var strike in _meteorStrikes.Values)
        {
            _projectileTerminals.Enqueue(new ProjectileTerminalEvent(
                strike.EntityId,
                strike.OwnerPeerId,
                serverTick,
                EntityExitReason.RunEnded,
                strike.Position,
                NetVector2.Zero,
                0));
        }
        _meteorStrikes.Clear();
        // Zeroing ShieldEndsAtTick ends any active shield at once.
        foreach (var player in _players.Values)
        {
            StopBeam(player, serverTick, EntityExitReason.RunEnded);
            player.ClearUltimate();
            player.DashRemaining = 0.0f;
            player.ShieldEndsAtTick = 0;
        }
    }

    /// <summary>
    /// Scales damage in stages: the normal percent is applied first, then a category-specific
    /// percent, then a critical multiplier. Each stage rounds, so the stages compound. With base
    /// 100, normal +20 and damage over time +10, the value goes 100 → 120 → 132.
    /// </summary>
    private static ResolvedMagicDamage ResolveMagicDamage(
        PlayerState source,
        MagicDamageRequest request,
        uint sourceEntityId,
        uint targetEntityId,
        ushort abilityId,
        uint serverTick)
    {
        var stats = source.MagicDamageStats.Sanitized();
        var value = ApplyPercent(request.BaseDamage, stats.NormalDamagePercent);
        value = request.Category switch
        {
            MagicDamageCategory.DamageOverTime => ApplyPercent(value, stats.DamageOverTimePercent),
            MagicDamageCategory.TemporaryEffect => ApplyPercent(value, stats.TemporaryEffectDamagePercent),
            MagicDamageCategory.Combo => ApplyPercent(value, stats.ComboDamagePercent),
            _ => value
        };

        var flags = CombatEventFlags.None;
        if (request.IsCombo)
        {
            flags |= CombatEventFlags.ComboBonus;
        }
        // ForceCritical skips the roll but still needs CanCrit.
        if (request.CanCrit && (request.ForceCritical || IsCriticalHit(
            stats.CriticalHitChancePercent + request.CriticalChanceBonusPercent,
            sourceEntityId,
            targetEntityId,
            abilityId,
            serverTick)))
        {
            // A critical adds 50 percent plus the critical damage stat. With a stat of 0, 132
            // becomes 198.
            value = ApplyPercent(value, 50 + stats.CriticalDamagePercent);
            flags |= CombatEventFlags.CriticalHit;
        }

        // The combined value is clamped to 1..65535 before it is narrowed to ushort.
        return new ResolvedMagicDamage((ushort)Math.Clamp(value, 1, ushort.MaxValue), flags);
    }

    /// <summary>
    /// Scales by (100 + percent) / 100, rounding halves away from zero, so 5 at +10 gives 5.5 and
    /// then 6. The result is kept within 1..65535, so −100 percent on 10 gives 1 rather than 0.
    /// </summary>
    private static int ApplyPercent(int value, int percent)
    {
        return (int)Math.Clamp(
            Math.Round(value * (100.0d + percent) / 100.0d, MidpointRounding.AwayFromZero),
            1.0d,
            ushort.MaxValue);
    }

    /// <summary>
    /// Chances of 0 or less never crit and 100 or more always crit. Anything in between compares a
    /// roll of 0–99 against the chance, so a chance of 25 crits on rolls 0–24.
    /// </summary>
    private static bool IsCriticalHit(
        int chancePercent,
        uint sourceEntityId,
        uint targetEntityId,
        ushort abilityId,
        uint serverTick)
    {
        if (chancePercent <= 0)
        {
            return false;
        }
        if (chancePercent >= 100)
        {
            return true;
        }

        // The roll comes only from the two entity ids, the ability id shifted into the high 16
        // bits and the tick, with no random source here. The same hit evaluated twice in a tick
        // gives the same result.
        var roll = Mix32(sourceEntityId ^ targetEntityId ^ ((uint)abilityId << 16) ^ serverTick) % 100u;
        return roll < chancePercent;
    }
}
