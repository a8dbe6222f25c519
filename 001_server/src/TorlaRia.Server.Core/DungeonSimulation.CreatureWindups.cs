/*
 * Sets up a creature's attack windup by choosing the attack to telegraph, aiming it and scheduling
 * the tick it resolves on. BeginWindup raises the attack counter unless an attack is forced, then
 * asks SelectPendingAttack for a pick based on archetype, rank and counters. It then overrides
 * that pick for range cases on bosses, leads dash attacks ahead of the target and snaps some
 * attacks to one of eight facings. It finishes by storing the aim, ground target and Windup state,
 * stopping the creature and setting ActionTick from WindupTicksFor, while PhasedCount and
 * SignatureCadence shift when signature skills come up.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    /// <summary>
    /// A forced attack skips the counter increment, the rotation-flag reset and the
    /// HollowSunSovereign in-range Basic override, so it is used as given apart from the range
    /// swaps below.
    /// </summary>
    private void BeginWindup(CreatureState creature, PlayerState target, uint serverTick, CreaturePendingAttack? forced = null)
    {
        if (!forced.HasValue)
        {
            // The count rises before selection, so SelectPendingAttack sees the new value; a
            // creature's first windup is chosen with AttackCount 1.
            creature.AttackCount++;
            creature.BossNeedsRotationAttack = false;
        }
        creature.PendingAttack = forced ?? SelectPendingAttack(creature);
        var toTarget = target.Position - creature.Position;
        // A near-zero offset gives a zero aim instead of normalizing a vector with no direction.
        var aim = toTarget.LengthSquared > 0.0001f
            ? toTarget.Normalized()
            : NetVector2.Zero;
        // On odd counts within melee range this boss swaps its rotation skill for a Basic hit;
        // count 3 would pick Ring but becomes Basic when the target is within AttackRange.
        if (creature.Slot.Archetype == CreatureArchetype.HollowSunSovereign &&
            !forced.HasValue &&
            toTarget.Length <= creature.Definition.AttackRange &&
            creature.AttackCount % 2 != 0)
        {
            creature.PendingAttack = CreaturePendingAttack.Basic;
        }
        // Runs after the override above, so a Basic chosen while the target is out of melee range
        // becomes a ranged flame barrage instead.
        if (IsFinalTargetBoss(creature.Slot.Archetype) &&
            creature.PendingAttack == CreaturePendingAttack.Basic &&
            toTarget.Length > creature.Definition.AttackRange)
        {
            creature.PendingAttack = CreaturePendingAttack.TargetBossFlameBarrage;
        }
        // A ring that could not reach a target beyond RingRadius is replaced by meteor rain.
        if (IsFinalTargetBoss(creature.Slot.Archetype) &&
            creature.PendingAttack == CreaturePendingAttack.TargetBossRing &&
            toTarget.Length > EclipseTempleBossConfig.RingRadius)
        {
            creature.PendingAttack = CreaturePendingAttack.TargetBossMeteorRain;
        }
        if (creature.PendingAttack is CreaturePendingAttack.TargetBossDash or CreaturePendingAttack.TargetBossRageDash)
        {
            // The dash aims where the target is heading, by its tracked velocity times
            // DashLeadSeconds, with the lead capped at DashMaxLeadDistance.
            var predicted = creature.BossTargetVelocity * EclipseTempleBossConfig.DashLeadSeconds;
            if (predicted.Length > EclipseTempleBossConfig.DashMaxLeadDistance)
            {
                predicted = predicted.Normalized() * EclipseTempleBossConfig.DashMaxLeadDistance;
            }
            // The led point is moved onto walkable ground, and toTarget is replaced so the dash
            // distance below is measured to this point.
            var predictedTarget = CurrentGeometry.FindNearestWalkable(target.Position + predicted, 21f);
            toTarget = predictedTarget - creature.Position;
            // If the predicted point sits on the creature, the aim toward the real target is kept.
            if (toTarget.LengthSquared > 0.0001f)
            {
                aim = toTarget.Normalized();
            }
            creature.Facing = Facing8Math.FromDirection(aim, creature.Facing);
        }
        // These attacks snap their aim to the creature's eight-way facing, so the telegraphed
        // direction matches the direction the creature is drawn facing.
        if ((creature.PendingAttack is CreaturePendingAttack.BruteConeSlam or CreaturePendingAttack.HunterLineDash or
            CreaturePendingAttack.BruteGrapple or CreaturePendingAttack.TargetBossPull) &&
            aim.LengthSquared > 0.0001f)
        {
            creature.Facing = Facing8Math.FromDirection(aim, creature.Facing);
            aim = Facing8Math.ToDirection(creature.Facing);
        }
        creature.PendingAttackDirection = aim;
        // The ground target is the target's current position even for dashes, whose aim uses the
        // predicted point.
        creature.PendingAttackGroundTarget = target.Position;
        creature.State = CreatureAiState.Windup;
        creature.Velocity = NetVector2.Zero;

        var windup = WindupTicksFor(creature);
        if (creature.PendingAttack == CreaturePendingAttack.SwiftGuard)
        {
            // The guard telegraph ends on the same tick the action fires.
            creature.GuardTelegraphEndsAtTick = serverTick + windup;
        }
        creature.ActionTick = serverTick + windup;
        if (creature.PendingAttack == CreaturePendingAttack.TargetBossBlink)
        {
            // Blink places an area effect at the boss's current position that lasts for the
            // windup, using the blink visual id.
            SpawnCreatureAreaEffect(
                EnvironmentalHazardKind.MageNova,
                creature.Position,
                100f,
                0,
                serverTick,
                windup,
                18,
                0,
                EclipseTempleContentCatalog.BlinkVisualId,
                NetVector2.Zero);
        }
        if (creature.PendingAttack is CreaturePendingAttack.TargetBossDash or CreaturePendingAttack.TargetBossRageDash)
        {
            var rage = creature.PendingAttack == CreaturePendingAttack.TargetBossRageDash;
            // Reach is speed times the dash multiplier times its duration in ticks divided by 60;
            // speed 300, multiplier 2 and 30 ticks give 300.
            var maxDistance = creature.Definition.Speed * (rage ? EclipseTempleBossConfig.RageDashSpeedMultiplier : EclipseTempleBossConfig.DashSpeedMultiplier) *
                (rage ? EclipseTempleBossConfig.RageDashDurationTicks : EclipseTempleBossConfig.DashDurationTicks) / 60f;
            var minimum = rage ? 600f : 140f;
            // The dash stops 60 short of the target but covers at least the minimum; a target 400
            // away on a normal dash gives 340 if that is under maxDistance.
            creature.BossDashDistance = Math.Clamp(toTarget.Length - 60f, minimum, maxDistance);
            SpawnBossDashWarning(creature, serverTick, windup, rage);
        }
    }

    /// <summary>
    /// Picks the next attack from AttackCount alone for the three named bosses and from the
    /// cadence-shifted count for other archetypes.
    /// </summary>
    private CreaturePendingAttack SelectPendingAttack(CreatureState creature)
    {
        if (creature.Slot.Archetype == CreatureArchetype.HollowSunSovereign)
        {
            // Six-step rotation: the first windup at count 1 is FlameBarrage, and count 6 wraps to
            // BurningGround.
            return (creature.AttackCount % 6) switch
            {
                1 => CreaturePendingAttack.TargetBossFlameBarrage,
                2 => CreaturePendingAttack.TargetBossMeteorRain,
                3 => CreaturePendingAttack.TargetBossRing,
                4 => CreaturePendingAttack.TargetBossNovaBarrage,
                5 => CreaturePendingAttack.Basic,
                _ => CreaturePendingAttack.TargetBossBurningGround
            };
        }
        if (creature.Slot.Archetype == CreatureArchetype.TargetBoss)
        {
            return (creature.AttackCount % 6) switch
            {
                1 => CreaturePendingAttack.TargetBossFlameBarrage,
                2 or 4 => CreaturePendingAttack.Basic,
                3 => CreaturePendingAttack.TargetBossBurningGround,
                5 => CreaturePendingAttack.TargetBossMeteorRain,
                _ => CreaturePendingAttack.TargetBossRing
            };
        }
        if (creature.Slot.Archetype == CreatureArchetype.ThresholdWarden)
        {
            // The warden slams on every fourth attack, at counts 3, 7, 11 and so on.
            return creature.AttackCount % 4 == 3
                ? CreaturePendingAttack.BruteConeSlam
                : CreaturePendingAttack.Basic;
        }
        // A signature skill fires only for creatures that have one, when the phased count is a
        // multiple of the shortened cadence.
        bool SignatureDue(uint authoredCadence) =>
            creature.HasSignatureSkill && PhasedCount(creature) % SignatureCadence(creature, authoredCadence) == 0;
        // The rank extra skill is checked before any archetype choice, so it takes every fifth
        // phased count.
        if (CreatureRankPolicy.HasBossExtraSkill(creature.Rank) &&
            PhasedCount(creature) % 5 == 0)
        {
            return CreaturePendingAttack.BossRingSlam;
        }
        var phasedCount = PhasedCount(creature);
        // Ranks other than Normal shorten the divisors by one; an elite NightBulwark slams every
        // second attack instead of every third.
        var eliteAdvantage = creature.Rank == CreatureRank.Normal ? 0u : 1u;
        // Arms are tried in order, so a due SwiftGuard wins over HunterLineDash for hunters, and a
        // hunter only guards when GuardEndsAtTick is 0.
        return creature.Slot.Archetype switch
        {
            CreatureArchetype.EclipseWeaver when SignatureDue(EvolvingDungeonCatalog.MageFieldCadence) =>
                CreaturePendingAttack.MageNova,
            CreatureArchetype.EclipseWeaver =>
                creature.AttackCount % 2 == 0 ? CreaturePendingAttack.MageIce : CreaturePendingAttack.MageBolt,
            CreatureArchetype.ArcaneMage when SignatureDue(EvolvingDungeonCatalog.MageFieldCadence) =>
                CreaturePendingAttack.MageNova,
            CreatureArchetype.ArcaneMage =>
                creature.AttackCount % 2 == 0 ? CreaturePendingAttack.MageIce : CreaturePendingAttack.MageBolt,
            CreatureArchetype.Brute when phasedCount % (3 - eliteAdvantage) == 0 &&
                creature.StageModifiers.HasFlag(EditableModifierFlags.HeavyShockwave) =>
                CreaturePendingAttack.BruteConeSlam,
            CreatureArchetype.NightBulwark when phasedCount % (3 - eliteAdvantage) == 0 =>
                CreaturePendingAttack.BruteConeSlam,
            CreatureArchetype.CrescentHunter when creature.GuardEndsAtTick == 0 && SignatureDue(EvolvingDungeonCatalog.SwiftGuardCadence) =>
                CreaturePendingAttack.SwiftGuard,
            CreatureArchetype.CrescentHunter when phasedCount % (4 - eliteAdvantage) == 0 =>
                CreaturePendingAttack.HunterLineDash,
            CreatureArchetype.SwiftHunter
                when creature.GuardEndsAtTick == 0 && SignatureDue(EvolvingDungeonCatalog.SwiftGuardCadence) =>
                CreaturePendingAttack.SwiftGuard,
            CreatureArchetype.SwiftHunter when phasedCount % (4 - eliteAdvantage) == 0 &&
                creature.StageModifiers.HasFlag(EditableModifierFlags.HunterDash) =>
                CreaturePendingAttack.HunterLineDash,
            CreatureArchetype.Spitter when SignatureDue(EvolvingDungeonCatalog.SpitterBurstCadence) &&
                (creature.StageModifiers.HasFlag(EditableModifierFlags.SporeVolley) ||
                    creature.StageModifiers.HasFlag(EditableModifierFlags.ChillingSpores)) =>
                CreaturePendingAttack.SpitterGroundBurst,
            CreatureArchetype.VeilSpitter when SignatureDue(EvolvingDungeonCatalog.SpitterBurstCadence) =>
                CreaturePendingAttack.SpitterGroundBurst,
            _ => CreaturePendingAttack.Basic
        };
    }

    /// <summary>
    /// Each cadence shift step takes 120 ticks off the downed duration, counting at most 2 steps,
    /// so a shift of 5 removes 240.
    /// </summary>
    private static uint GrappleCooldownTicks(CreatureState creature) =>
        DownedDurationTicks - Math.Min(creature.SignatureCadenceShift, 2u) * 120;

    /// <summary>
    /// CadencePhase offsets the count, so count 3 with phase 2 gives 5 and meets a cadence of 5.
    /// </summary>
    private static uint PhasedCount(CreatureState creature) =>
        creature.AttackCount + creature.CadencePhase;

    /// <summary>
    /// The authored cadence is shortened by the shift but never below MinSpecialSkillCadence;
    /// authored 4 with shift 1 gives 3, and a shift of 4 or more falls back to the minimum.
    /// </summary>
    private static uint SignatureCadence(CreatureState creature, uint authoredCadence) =>
        Math.Max(EvolvingDungeonCatalog.MinSpecialSkillCadence, authoredCadence > creature.SignatureCadenceShift
            ? authoredCadence - creature.SignatureCadenceShift
            : EvolvingDungeonCatalog.MinSpecialSkillCadence);

    /// <summary>
    /// Listed attacks have fixed or configured windups, every TargetBoss skill not listed
    /// separately uses MinimumTelegraphTicks, and anything else uses the creature definition's
    /// WindupTicks.
    /// </summary>
    private static uint WindupTicksFor(CreatureState creature) =>
        creature.PendingAttack switch
        {
            CreaturePendingAttack.BruteConeSlam => 36,
            CreaturePendingAttack.HunterLineDash => 30,
            CreaturePendingAttack.SpitterGroundBurst => SpawnBatchIntervalTicks,
            CreaturePendingAttack.ShamanChannelHeal => 48,
            CreaturePendingAttack.SwiftGuard => 30,
            CreaturePendingAttack.BruteGrapple => 40,
            CreaturePendingAttack.BossRingSlam => 54,
            CreaturePendingAttack.TargetBossRageDash => EclipseTempleBossConfig.RageTelegraphTicks,
            CreaturePendingAttack.TargetBossBlink => EclipseTempleBossConfig.BlinkWindupTicks,
            CreaturePendingAttack.TargetBossFlameBarrage or
                CreaturePendingAttack.TargetBossBurningGround or
                CreaturePendingAttack.TargetBossMeteorRain or
                CreaturePendingAttack.TargetBossRing or
                CreaturePendingAttack.TargetBossPull or
                CreaturePendingAttack.TargetBossDash or
                CreaturePendingAttack.TargetBossNovaBarrage => EclipseTempleBossConfig.MinimumTelegraphTicks,
            _ => creature.Definition.WindupTicks
        };
}
