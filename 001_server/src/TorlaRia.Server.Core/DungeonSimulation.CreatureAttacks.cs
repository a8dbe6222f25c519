/*
 * Turns a creature's pending attack into its effects once its wind-up ends: projectiles, area
 * effects, direct melee damage, dashes, guards and blinks, chosen by CreatureState.PendingAttack.
 * Most cases fall through to a shared tail that puts the creature in Attack state and starts its
 * attack cooldown. The dash cases and the shaman heal return early and set their own state and
 * timers instead. SpawnCreatureProjectile supplies speed, range and visual defaults for every
 * shot. The impulse methods push creatures and players outward from a point, and
 * SimulatePlayerImpulses then moves players by that push each tick with friction and wall
 * collision. EffectiveSpecialDamage and EffectiveCreatureDamage scale base damage by the
 * creature's stat ratio and its empowered state.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    /// <summary>
    /// Called with the creature's current target, the direction and distance to it, and the tick.
    /// Ground-targeted cases read PendingAttackGroundTarget and PendingAttackDirection as already
    /// stored on the creature, not the target's live position. Cases that need line of sight skip
    /// their effect when it is blocked, but still run the shared cooldown tail.
    /// </summary>
    private void ResolveCreatureAttack(CreatureState creature, PlayerState target, NetVector2 direction, float distance, uint serverTick)
    {
        switch (creature.PendingAttack)
        {
            case CreaturePendingAttack.MageNova:
                if (CurrentGeometry.HasLineOfSight(creature.Position, target.Position))
                {
                    // Rank scales both the nova radius (160 × scale) and the last duration
                    // argument (90 × scale, rounded). At scale 1.5 that is 240 units and 135.
                    float scale = CreatureRankPolicy.SpecialScale(creature.Rank);
                    SpawnCreatureAreaEffect(EnvironmentalHazardKind.MageNova, target.Position, 160 * scale, EffectiveSpecialDamage(creature, 5), serverTick, 42, 18, (uint)MathF.Round(90 * scale), creature.Slot.Archetype == CreatureArchetype.EclipseWeaver ? EclipseTempleContentCatalog.DoubleRingVisualId : (ushort)0);
                }
                break;
            case CreaturePendingAttack.SwiftGuard:
                float guardScale = CreatureRankPolicy.SpecialScale(creature.Rank);
                // Clearing the telegraph tick ends the wind-up. The guard then runs for 90 × scale
                // ticks.
                creature.GuardTelegraphEndsAtTick = 0;
                creature.GuardEndsAtTick = serverTick + (uint)MathF.Round(90 * guardScale);
                // The clamp keeps the value between 0.15 and 1. Scale 1 gives 0.4, scale 2 gives
                // 0.2, scale 4 gives 0.1 and is raised to 0.15, and scale 0.3 gives 1.33 and is
                // capped at 1.
                creature.GuardDamageTaken = Math.Clamp(0.4f / guardScale, 0.15f, 1f);
                RunTelegraphsResolved++;
                break;
            case CreaturePendingAttack.BruteGrapple:
                float gripScale = CreatureRankPolicy.SpecialScale(creature.Rank);
                // The grapple cooldown starts even when line of sight fails, so a blocked grapple
                // still costs the full cooldown.
                creature.NextGrappleTick = serverTick + GrappleCooldownTicks(creature);
                if (CurrentGeometry.HasLineOfSight(creature.Position, target.Position))
                {
                    // Falls back to the live direction when the stored direction has length 0.01
                    // or less, which avoids normalizing a near-zero vector. The shot is not
                    // dispersed, so it follows ropeDirection exactly.
                    NetVector2 ropeDirection = creature.PendingAttackDirection.LengthSquared > 0.0001f ? creature.PendingAttackDirection : direction;
                    SpawnCreatureProjectile(creature, ropeDirection, serverTick, EffectiveSpecialDamage(creature, 5), 12f, 0, creature.Slot.Archetype == CreatureArchetype.ThresholdWarden ? EclipseTempleContentCatalog.PullLaneVisualId : (ushort)1032, creature.Slot.Archetype == CreatureArchetype.ThresholdWarden ? EclipseTempleContentCatalog.PullLaneVisualId : (ushort)1032, RangedOccupancyRadius, 520 * gripScale, 760 * gripScale, false);
                }
                RunTelegraphsResolved++;
                break;
            case CreaturePendingAttack.BossRingSlam:
                SpawnCreatureAreaEffect(EnvironmentalHazardKind.BossRingSlam, creature.Position, 300f, EffectiveSpecialDamage(creature, LagHistoryFrameCount), serverTick, 54, 14, 0, creature.Slot.Archetype == CreatureArchetype.ThresholdWarden ? EclipseTempleContentCatalog.DoubleRingVisualId : (ushort)0);
                RunTelegraphsResolved++;
                break;
            case CreaturePendingAttack.TargetBossBlink:
                NetVector2 oldPosition = creature.Position;
                NetVector2 awayFromTarget = (target.Position - oldPosition).Normalized();
                // Tries up to 8 landing spots spaced 45° apart around the target, each
                // BlinkLandingDistance from it. The first spot lies on the line from the target
                // back toward the boss's old position. The first spot that passes both checks
                // wins.
                for (int rayIndex = 0; rayIndex < 8; rayIndex++)
                {
                    float angle = MathF.Atan2(awayFromTarget.Y, awayFromTarget.X) + rayIndex * MathF.PI * 2 / 8;
                    NetVector2 landing = target.Position - new NetVector2(MathF.Cos(angle), MathF.Sin(angle)) * EclipseTempleBossConfig.BlinkLandingDistance;
                    // A spot is rejected if it is not walkable for the boss's radius, or if any
                    // living player stands closer than the boss radius plus 21. With radius 40, a
                    // player 60 units away blocks the spot.
                    if (!CurrentGeometry.IsWalkable(landing, creature.Radius) || _alivePlayerOrder.Any(p => (p.Position - landing).Length < creature.Radius + 21f))
                    {
                        continue;
                    }
                    creature.Position = landing;
                    // All velocities are zeroed and NextPathTick is reset, so motion from the old
                    // position does not carry over after the teleport.
                    creature.Velocity = NetVector2.Zero;
                    creature.MotionVelocity = NetVector2.Zero;
                    creature.DesiredVelocity = NetVector2.Zero;
                    creature.NextPathTick = 0;
                    target.ApplyHeavySlow(serverTick, EclipseTempleBossConfig.BlinkSlowTicks);
                    SpawnCreatureAreaEffect(EnvironmentalHazardKind.BossRingSlam, landing, EclipseTempleBossConfig.BlinkNovaRadius, EffectiveSpecialDamage(creature, 18), serverTick, EclipseTempleBossConfig.BlinkNovaTelegraphTicks, 18, 0, EclipseTempleContentCatalog.BossNovaVisualId);
                    // A zero-damage effect marks the departure point, while the damaging nova is
                    // placed at the landing point.
                    SpawnCreatureAreaEffect(EnvironmentalHazardKind.BossRingSlam, oldPosition, 100, 0, serverTick, 0, 18, 0, EclipseTempleContentCatalog.BlinkVisualId);
                    creature.BlinkMeleeEndsAtTick = serverTick + 120;
                    break;
                }
                // Cooldown and the rotation flag are set whether or not any of the 8 spots was
                // accepted. If none was, the boss stays put and no effects spawn.
                creature.NextBlinkTick = serverTick + EclipseTempleBossConfig.BlinkCooldownTicks;
                creature.BossNeedsRotationAttack = true;
                break;
            case CreaturePendingAttack.TargetBossFlameBarrage:
                if (CurrentGeometry.HasLineOfSight(creature.Position, target.Position))
                {
                    // For a unit direction, each side shot leans off by
                    // atan(CrescentVolleySpread). Adding and subtracting the perpendicular vector
                    // gives one shot on each side of the center shot.
                    NetVector2 side = new NetVector2(-direction.Y, direction.X) * EclipseTempleBossConfig.CrescentVolleySpread;
                    SpawnCreatureProjectile(creature, direction, serverTick, EffectiveSpecialDamage(creature, EclipseTempleBossConfig.CrescentVolleyDamage), 15, 0, EclipseTempleContentCatalog.VeilOrbVisualId, EclipseTempleContentCatalog.VeilOrbVisualId, 820, 760, 0, false);
                    SpawnCreatureProjectile(creature, (direction + side).Normalized(), serverTick, EffectiveSpecialDamage(creature, EclipseTempleBossConfig.CrescentVolleyDamage), 15, 0, EclipseTempleContentCatalog.VeilOrbVisualId, EclipseTempleContentCatalog.VeilOrbVisualId, 820, 760, 0, false);
                    SpawnCreatureProjectile(creature, (direction - side).Normalized(), serverTick, EffectiveSpecialDamage(creature, EclipseTempleBossConfig.CrescentVolleyDamage), 15, 0, EclipseTempleContentCatalog.VeilOrbVisualId, EclipseTempleContentCatalog.VeilOrbVisualId, 820, 760, 0, false);
                }
                RunTelegraphsResolved++;
                break;
            case CreaturePendingAttack.TargetBossBurningGround:
                SpawnCreatureAreaEffect(
                    EnvironmentalHazardKind.BurningGround,
                    creature.PendingAttackGroundTarget,
                    EclipseTempleBossConfig.ShadowPoolRadius,
                    EffectiveSpecialDamage(creature, EclipseTempleBossConfig.ShadowPulseDamage),
                    serverTick,
                    54,
                    EclipseTempleBossConfig.ShadowPoolLifetimeTicks,
                    0,
                    EclipseTempleContentCatalog.ShadowPoolVisualId);
                RunTelegraphsResolved++;
                break;
            case CreaturePendingAttack.TargetBossMeteorRain:
                SpawnTargetBossMeteorRain(creature, serverTick);
                RunTelegraphsResolved++;
                break;
            case CreaturePendingAttack.TargetBossNovaBarrage:
                // Three impacts are spread along the line perpendicular to PendingAttackDirection,
                // at offsets −1, 0 and +1 times NovaSpread from the ground target. Each impact's
                // telegraph argument grows by 10, so they land 0, 10 and 20 ticks after
                // NovaTelegraphTicks.
                for (int impactIndex = 0; impactIndex < 3; impactIndex++)
                {
                    NetVector2 side = new(-creature.PendingAttackDirection.Y, creature.PendingAttackDirection.X);
                    NetVector2 local = creature.PendingAttackGroundTarget + side * ((impactIndex - 1) * EclipseTempleBossConfig.NovaSpread);
                    SpawnCreatureAreaEffect(
                        EnvironmentalHazardKind.MageNova,
                        local,
                        EclipseTempleBossConfig.NovaRadius,
                        EffectiveSpecialDamage(creature, EclipseTempleBossConfig.NovaDamage),
                        serverTick,
                        (uint)(EclipseTempleBossConfig.NovaTelegraphTicks + impactIndex * 10),
                        18,
                        0,
                        EclipseTempleContentCatalog.BossNovaVisualId);
                }
                RunTelegraphsResolved++;
                break;
            case CreaturePendingAttack.TargetBossRing:
                SpawnCreatureAreaEffect(EnvironmentalHazardKind.BossRingSlam, creature.Position, EclipseTempleBossConfig.RingRadius, EffectiveSpecialDamage(creature, EclipseTempleBossConfig.RingDamage), serverTick, 78, 14, 0, EclipseTempleContentCatalog.DoubleRingVisualId);
                RunTelegraphsResolved++;
                break;
            case CreaturePendingAttack.TargetBossPull:
                creature.BossNeedsRotationAttack = true;
                // The pull cooldown is stored in NextGrappleTick and starts even if line of sight
                // fails. The projectile gets PullForce as its pullSpeed, and the stored direction
                // is normalized inside SpawnCreatureProjectile because dispersion is off.
                creature.NextGrappleTick = serverTick + EclipseTempleBossConfig.PullCooldownTicks;
                if (CurrentGeometry.HasLineOfSight(creature.Position, target.Position))
                {
                    SpawnCreatureProjectile(creature, creature.PendingAttackDirection, serverTick, EffectiveSpecialDamage(creature, EclipseTempleBossConfig.PullDamage), EclipseTempleBossConfig.PullRadius, 0, EclipseTempleContentCatalog.PullLaneVisualId, EclipseTempleContentCatalog.PullLaneVisualId, EclipseTempleBossConfig.PullSpeed, EclipseTempleBossConfig.PullRange, EclipseTempleBossConfig.PullForce, false);
                }
                RunTelegraphsResolved++;
                break;
            case CreaturePendingAttack.TargetBossDash:
            case CreaturePendingAttack.TargetBossRageDash:
                creature.State = CreatureAiState.Chase;
                // Both dash kinds share this setup, and only IsRageDash tells them apart for the
                // speed multiplier and the rage bookkeeping below.
                creature.IsRageDash = creature.PendingAttack == CreaturePendingAttack.TargetBossRageDash;
                creature.BossNeedsRotationAttack = true;
                creature.LineDashDirection = creature.PendingAttackDirection;
                creature.LineDashHasHit = false;
                float speed = creature.Definition.Speed * (creature.IsRageDash ? EclipseTempleBossConfig.RageDashSpeedMultiplier : EclipseTempleBossConfig.DashSpeedMultiplier);
                // Duration is distance over speed, times 60, rounded up. A 600-unit dash at speed
                // 200 gives 3 × 60 = 180 ticks.
                creature.DashEndsAtTick = serverTick + (uint)MathF.Ceiling(creature.BossDashDistance / speed * 60f);
                if (creature.IsRageDash)
                {
                    creature.NextRageTick = serverTick + EclipseTempleBossConfig.RageCooldownTicks;
                    creature.RageDashCount++;
                    creature.LastRageTrailPosition = creature.Position;
                }
                creature.NextDashTick = serverTick + EclipseTempleBossConfig.DashCooldownTicks;
                creature.NextAttackTick = serverTick + creature.Definition.AttackCooldownTicks;
                RunTelegraphsResolved++;
                // Returns before the shared tail, so the boss stays in Chase for the dash and
                // ActionTick is left as it was.
                return;
            case CreaturePendingAttack.MageBolt:
            case CreaturePendingAttack.MageIce:
                if (!CurrentGeometry.HasLineOfSight(creature.Position, target.Position))
                {
                    break;
                }
                bool chill = creature.PendingAttack == CreaturePendingAttack.MageIce;
                // Ice shots use base damage 4, radius 12, a 60-tick slow, speed 800 and range 675.
                // Bolts use 5, 10, no slow, 840 and 710. EclipseWeaver replaces both visuals with
                // the veil orb. Dispersion is on for both.
                SpawnCreatureProjectile(creature, direction, serverTick, EffectiveSpecialDamage(creature, chill ? (ushort)4 : (ushort)5), chill ? 12f : 10f, chill ? 60u : 0u, creature.Slot.Archetype == CreatureArchetype.EclipseWeaver ? EclipseTempleContentCatalog.VeilOrbVisualId : chill ? (ushort)1011 : (ushort)1010, creature.Slot.Archetype == CreatureArchetype.EclipseWeaver ? EclipseTempleContentCatalog.VeilOrbVisualId : chill ? (ushort)1011 : (ushort)1010, chill ? 800 : 840, chill ? 675 : 710, 0, true);
                break;
            case CreaturePendingAttack.SpitterGroundBurst:
                if (!CurrentGeometry.HasLineOfSight(creature.Position, target.Position))
                {
                    break;
                }
                SpawnCreatureAreaEffect(
                    EnvironmentalHazardKind.SpitterAcidPool,
                    creature.PendingAttackGroundTarget,
                    95,
                    EffectiveSpecialDamage(creature, 6),
                    serverTick,
                    30,
                    15,
                    0,
                    creature.Slot.Archetype == CreatureArchetype.VeilSpitter ? EclipseTempleContentCatalog.ShadowPoolVisualId : (ushort)0);
                // This flat 3 damage skips EffectiveSpecialDamage. Because slowTicks is 90 and the
                // other arguments are 0, the shot takes the slow defaults in
                // SpawnCreatureProjectile: speed 760 and range 640.
                if (creature.StageModifiers.HasFlag(EditableModifierFlags.ChillingSpores))
                {
                    SpawnCreatureProjectile(creature, direction, serverTick, 3, 15f, 90u, 0, 0, 0, 0, 0, true);
                }
                // The two spore shots lean off by atan(0.22), about 12.4°, for a unit direction.
                // With no slow and no speed or range given, they use the creature definition's
                // projectile speed and range. This can stack with ChillingSpores.
                if (creature.StageModifiers.HasFlag(EditableModifierFlags.SporeVolley))
                {
                    NetVector2 side = new NetVector2(-direction.Y, direction.X) * 0.22f;
                    SpawnCreatureProjectile(creature, (direction + side).Normalized(), serverTick, 2, 9, 0, 0, 0, 0, 0, 0, true);
                    SpawnCreatureProjectile(creature, (direction - side).Normalized(), serverTick, 2, 9, 0, 0, 0, 0, 0, 0, true);
                }
                break;
            case CreaturePendingAttack.BruteConeSlam:
                bool hit = false;
                // Every living player is tested, not just the target. Each player inside the cone
                // is damaged once.
                foreach (PlayerState player in _players.Values)
                {
                    if (!player.IsAlive)
                    {
                        continue;
                    }
                    NetVector2 toPlayer = player.Position - creature.Position;
                    float playerDistance = toPlayer.Length;
                    // Players more than 150 away, or without line of sight, are excluded. The
                    // 0.001 floor avoids dividing by zero when a player stands on the creature.
                    if (playerDistance > 150 || playerDistance <= 0.001f || !CurrentGeometry.HasLineOfSight(creature.Position, player.Position))
                    {
                        continue;
                    }
                    NetVector2 playerDirection = toPlayer / playerDistance;
                    // A dot product of at least 0.766 means within about 40° of the slam
                    // direction, an 80° cone in total. This assumes PendingAttackDirection is a
                    // unit vector.
                    if (playerDirection.X * creature.PendingAttackDirection.X + playerDirection.Y * creature.PendingAttackDirection.Y >= 0.766f)
                    {
                        DamagePlayer(player, creature.EntityId, EffectiveSpecialDamage(creature, 8), serverTick, creature.Slot.Archetype is CreatureArchetype.NightBulwark or CreatureArchetype.ThresholdWarden ? EclipseTempleContentCatalog.ConeShockVisualId : (ushort)1031, DamageKind.Melee);
                        hit = true;
                    }
                }
                RunTelegraphsResolved++;
                if (hit)
                {
                    // Counted once per slam, however many players were hit.
                    RunTelegraphsHit++;
                }
                break;
            case CreaturePendingAttack.HunterLineDash:
                creature.State = CreatureAiState.Chase;
                creature.LineDashDirection = creature.PendingAttackDirection;
                creature.LineDashHasHit = false;
                // ThresholdWarden takes its dash duration and cooldown from ThresholdWardenConfig.
                // Every other archetype uses the shared constants.
                creature.DashEndsAtTick = serverTick + (creature.Slot.Archetype == CreatureArchetype.ThresholdWarden ? ThresholdWardenConfig.DashDurationTicks : LagHistoryFrameCount);
                creature.NextDashTick = serverTick + (creature.Slot.Archetype == CreatureArchetype.ThresholdWarden ? ThresholdWardenConfig.DashCooldownTicks : HunterDashCooldownTicks);
                creature.NextAttackTick = serverTick + creature.Definition.AttackCooldownTicks;
                RunTelegraphsResolved++;
                return;
            case CreaturePendingAttack.ShamanChannelHeal:
                ResolveShamanChannelHeal(creature, serverTick);
                // The heal method owns all state changes, and the return skips the shared tail.
                return;
            case CreaturePendingAttack.Basic:
            default:
                // Ranged creatures need line of sight and pick their projectile by family. Melee
                // creatures hit only the given target, with 6 units of slack beyond AttackRange:
                // range 50 accepts a distance of up to 56.
                if (creature.Definition.IsRanged)
                {
                    if (CurrentGeometry.HasLineOfSight(creature.Position, target.Position))
                    {
                        if (IsSupportFamily(creature.Slot.Archetype))
                        {
                            SpawnCreatureProjectile(creature, direction, serverTick, EffectiveCreatureDamage(creature, creature.Damage), 10, 0, creature.Slot.Archetype == CreatureArchetype.TwilightCantor ? EclipseTempleContentCatalog.VeilOrbVisualId : (ushort)1020, creature.Slot.Archetype == CreatureArchetype.TwilightCantor ? EclipseTempleContentCatalog.VeilOrbVisualId : (ushort)1020, 760, 850, 0, true);
                        }
                        else if (creature.Slot.Archetype == CreatureArchetype.VeilSpitter)
                        {
                            SpawnCreatureProjectile(creature, direction, serverTick, EffectiveCreatureDamage(creature, creature.Damage), 11, 0, EclipseTempleContentCatalog.VeilOrbVisualId, EclipseTempleContentCatalog.VeilOrbVisualId, 0, 0, 0, true);
                        }
                        else
                        {
                            SpawnCreatureProjectile(creature, direction, serverTick, EffectiveCreatureDamage(creature, creature.Damage), 11, 0, disperse: true);
                        }
                    }
                }
                else if (distance <= creature.Definition.AttackRange + 6f)
                {
                    DamagePlayer(target, creature.EntityId, EffectiveCreatureDamage(creature, creature.Damage), serverTick, 1000, DamageKind.Melee);
                }
                break;
        }
        // Shared tail for every case that breaks. ActionTick is set one tick ahead.
        creature.State = CreatureAiState.Attack;
        creature.NextAttackTick = serverTick + creature.Definition.AttackCooldownTicks;
        creature.ActionTick = serverTick + 1;
    }

    /// <summary>
    /// Speed, range, visual and ability each use the explicit argument when it is positive.
    /// Otherwise a slowing shot (slowTicks &gt; 0) gets 760, 640 and visual and ability ID 1003,
    /// and any other shot gets the definition's speed and range, visual 101 and ability 1001.
    /// </summary>
    private void SpawnCreatureProjectile(CreatureState creature, NetVector2 direction, uint serverTick, ushort damage, float radius, uint slowTicks, ushort visualId = 0, ushort abilityId = 0, float projectileSpeed = 0, float projectileRange = 0, float pullSpeed = 0, bool disperse = true)
    {
        uint projectileEntityId = NextAbilityEntityId();
        float speed = projectileSpeed > 0 ? projectileSpeed : slowTicks > 0 ? 760f : creature.Definition.ProjectileSpeed;
        // Dispersion applies only in authored timed runs. It receives RunId, the creature's entity
        // id and AttackCount as inputs. Without it, the direction is only normalized.
        if (disperse && IsAuthoredTimedRun)
        {
            (direction, speed) = ProjectileDispersion.Apply(direction, speed, RunId, creature.EntityId, creature.AttackCount, false);
        }
        else
        {
            direction = direction.Normalized();
        }
        _projectiles.Add(projectileEntityId, new ProjectileState(
            projectileEntityId,
            creature.EntityId,
            false,
            creature.Position + direction * (creature.Radius + radius + 2),
            direction * speed,
            projectileRange > 0 ? projectileRange : slowTicks > 0 ? 640f : creature.Definition.ProjectileRange,
            radius,
            damage,
            visualId > 0 ? visualId : slowTicks > 0 ? (ushort)1003 : (ushort)101,
            abilityId > 0 ? abilityId : slowTicks > 0 ? (ushort)1003 : (ushort)1001,
            serverTick,
            MagicDamageCategory.Normal,
            false,
            slowTicks,
            false,
            0,
            0,
            pullSpeed));
        // Raised after every insert into _projectiles.
        _projectileOrderDirty = true;
    }

    private void ApplyHazardImpulse(EnvironmentalHazardState hazard, uint serverTick)
    {
        // Only explosions, boss ring slams and boss death blasts push anything. Every other hazard
        // kind gets strength 0 and returns.
        float strength = hazard.Kind switch
        {
            EnvironmentalHazardKind.Explosion => 320f,
            EnvironmentalHazardKind.BossRingSlam => 300f,
            EnvironmentalHazardKind.BossDeathBlast => 420f,
            _ => 0f
        };
        if (strength <= 0f)
        {
            return;
        }

        // Explosions push creatures only, while the two boss blasts also push players.
        bool includePlayers = hazard.Kind is EnvironmentalHazardKind.BossRingSlam or EnvironmentalHazardKind.BossDeathBlast;
        ApplyRadialImpulse(hazard.Position, hazard.Radius, strength, includePlayers, serverTick);
    }

    private void ApplyRadialImpulse(
        NetVector2 center, float radius, float strength, bool includePlayers, uint serverTick)
    {
        // The spatial index is brought up to date before the circle query, which fills
        // _creatureSpatialCandidates.
        EnsureCreatureSpatialIndex();
        _creatureSpatial.QueryCircle(center, radius, _creatureSpatialCandidates);
        foreach (uint candidateId in _creatureSpatialCandidates)
        {
            // Candidate ids may no longer be in _creatures, so missing and dead creatures are
            // skipped.
            if (!_creatures.TryGetValue(candidateId, out CreatureState? creature)
                || creature.State == CreatureAiState.Dead)
            {
                continue;
            }
            NetVector2 impulse = ImpulseField.Radial(
                center, creature.Position, radius, strength);
            // Control-immune archetypes and pushes with length 0.01 or less are ignored. Other
            // pushes are added to any impulse already present and then clamped, so overlapping
            // blasts stack only up to the clamp.
            if (IsControlImmune(creature.Slot.Archetype) || impulse.LengthSquared <= 0.0001f)
            {
                continue;
            }
            creature.Impulse = ImpulseField.Clamp(creature.Impulse + impulse);
        }
        if (!includePlayers)
        {
            return;
        }
        foreach (PlayerState player in _players.Values)
        {
            // Dashing players are not pushed. A pushed player is marked as pulled for
            // PlayerImpulseTicks.
            if (!player.IsAlive || player.IsDashing)
            {
                continue;
            }
            NetVector2 impulse = ImpulseField.Radial(center, player.Position, radius, strength);
            if (impulse.LengthSquared <= 0.0001f)
            {
                continue;
            }
            player.Impulse = ImpulseField.Clamp(player.Impulse + impulse);
            player.PulledUntilTick = serverTick + PlayerImpulseTicks;
        }
    }

    private void SimulatePlayerImpulses(uint serverTick, float delta)
    {
        // Players are processed in the order prepared in _playerOrder, which sets the order of the
        // motion updates.
        PreparePlayerOrder(_playerOrder, false);
        foreach (PlayerState player in _playerOrder)
        {
            if (player.Impulse.LengthSquared <= 0.0001f)
            {
                // A player with no impulse keeps PulledUntilTick until that tick is reached, then
                // it is cleared.
                if (player.PulledUntilTick != 0
                    && IsAtOrAfter(serverTick, player.PulledUntilTick))
                {
                    player.PulledUntilTick = 0;
                }
                continue;
            }
            // Dead or dashing players lose any leftover impulse and pulled mark at once.
            if (!player.IsAlive || player.IsDashing)
            {
                player.Impulse = NetVector2.Zero;
                player.PulledUntilTick = 0;
                continue;
            }
            NetVector2 from = player.Position;
            // Moves by impulse × delta with wall collision at the default collision radius. An
            // impulse of 300 over a 1/60 s step asks for a 5-unit move.
            NetVector2 to = GridCollision.MoveCircle(
                CurrentGeometry,
                from,
                from + player.Impulse * delta,
                MovementConfig.Default.CollisionRadius);
            player.Position = to;
            // Moving 0.1 units or less means the player is blocked, so the impulse is dropped
            // instead of pushing into the wall. Otherwise it decays by PullFriction.
            if ((to - from).LengthSquared <= 0.01f)
            {
                player.Impulse = NetVector2.Zero;
            }
            else
            {
                player.Impulse = ImpulseField.Step(player.Impulse, ImpulseField.PullFriction, delta);
            }
            if (player.Impulse.LengthSquared <= 0.0001f)
            {
                player.PulledUntilTick = 0;
            }
            // Queued for every player who had an impulse and was alive and not dashing, even when
            // a wall blocked the move.
            _playerMotionUpdates.Enqueue(new PlayerMotionUpdate(
                player.PeerId, to, player.IsDashing));
        }
    }

    /// <summary>
    /// Empowered creatures, those with a nonzero EmpoweredEndsAtTick, deal 15% more. The result is
    /// rounded and kept between 1 and 65535. Base 20 gives 23, and base 0 still gives 1.
    /// </summary>
    private ushort EffectiveCreatureDamage(CreatureState creature, ushort baseDamage)
        => (ushort)Math.Clamp(
            MathF.Round(
                baseDamage * (creature.EmpoweredEndsAtTick != 0 ? 1.15f : 1f)),
            1f,
            ushort.MaxValue);

    /// <summary>
    /// Scales a special's base damage by how far the creature's Damage differs from its archetype
    /// default (floored at 1), then applies empowerment. Definition 10, creature 15 and base 8 give
    /// 8 × 1.5 = 12, or 13.8 rounded to 14 when empowered.
    /// </summary>
    private ushort EffectiveSpecialDamage(CreatureState creature, ushort baseDamage)
    {
        int archetypeDamage = Math.Max(
            1, (int)CreatureDefinition.For(creature.Slot.Archetype).Damage);
        float damageRatio = creature.Damage / (float)archetypeDamage;
        return EffectiveCreatureDamage(
            creature,
            (ushort)Math.Clamp(
                MathF.Round(baseDamage * damageRatio),
                1f,
                ushort.MaxValue));
    }
}
