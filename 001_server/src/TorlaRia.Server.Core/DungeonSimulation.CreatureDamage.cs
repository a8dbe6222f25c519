/*
 * Applies damage to creatures and handles what follows: magic scaling, guard mitigation, kill
 * bookkeeping, run completion and rune combos. The file also holds helpers that find who dealt
 * damage, cancel a player's pending ability entities, steer the Warden's dodge and roll rune
 * drops. DamageCreature calls itself for combo spillover with rune triggers suppressed, so each
 * such hit nests only one level deep. _runeWeights is refreshed by RecalculateRuneWeights after
 * blueprint changes, and RollRunDrops reads those weights together with the elite and boss kill
 * counters updated here.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    // Counterpart of DamagePlayer: the source's magic bonuses, guard, kill bookkeeping and rune triggers.
    private void DamageCreature(CreatureState creature, uint sourceEntityId, ushort damage, uint serverTick, ushort abilityId,
        DamageKind damageKind, CombatEventFlags damageFlags, PlayerState? source, MagicDamageRequest? magicDamage,
        bool suppressRuneTriggers = false, DeathImpactProfile deathImpact = DeathImpactProfile.Standard)
    {
        // A creature that is already dead takes no further hits. This also covers a nested combo
        // hit that arrives after an earlier hit in the same chain killed it.
        if (creature.State == CreatureAiState.Dead) return;
        // Contagion is only considered for a primary-ability hit from a player who holds the
        // Contagion rune. In that case the creature is asked for a contagion it already carries;
        // otherwise the value stays default.
        var contagion = suppressRuneTriggers || abilityId != AbilityCatalog.PrimaryId || source?.HasRune(RuneKind.Contagion) != true
            ? default
            : creature.CaptureContagion(serverTick, source.PeerId);
        // If the creature carried none (default kind), this hit seeds a fresh contagion from the
        // source instead. The flag later decides whether the creature itself also receives it.
        bool startedContagionLocally = contagion.Kind == default(RuneEffectKind)
            && !suppressRuneTriggers
            && abilityId == AbilityCatalog.PrimaryId
            && source?.HasRune(RuneKind.Contagion) == true;
        if (startedContagionLocally) contagion = CreateContagionSeed(source!, sourceEntityId, serverTick);

        var flags = damageFlags;
        // Magic scaling applies only when there is both a player source and a magic request;
        // otherwise the caller's raw damage stands.
        if (source is not null && magicDamage is { } request)
        {
            // Vulnerability raises base damage by 22% times potency, with a floor of 1: base 50 at
            // potency 1 gives round(50 × 1.22) = 61.
            if (creature.IsVulnerableTo(source.PeerId, serverTick))
                request = request with { BaseDamage = (ushort)Math.Max(1f, MathF.Round(request.BaseDamage * (1f + 0.22000003f * creature.VulnerabilityPotency))) };
            // A spark held for this player adds a critical chance bonus to a primary or beam hit,
            // and that hit consumes the spark.
            if (!suppressRuneTriggers && abilityId is AbilityCatalog.PrimaryId or AbilityCatalog.ArcaneBeamId && creature.IsSparkedFor(source.PeerId, serverTick))
            {
                request = request with { CriticalChanceBonusPercent = request.CriticalChanceBonusPercent + (int)MathF.Round(RuneLevelOneConfig.SparkCriticalChanceBonus * creature.SparkPotency) };
                creature.ClearSpark();
            }
            // The resolved amount replaces the damage argument completely, and its flags are added
            // to the caller's flags.
            var magic = ResolveMagicDamage(source, request, sourceEntityId, creature.EntityId, abilityId, serverTick);
            damage = magic.Amount;
            flags |= magic.Flags;
        }
        // Guard scales whatever damage remains, magic or not, and never lowers it below 1: 40
        // damage at a GuardDamageTaken of 0.5 becomes 20.
        if (creature.IsGuardedAt(serverTick))
        {
            damage = (ushort)Math.Max(1f, MathF.Round(damage * creature.GuardDamageTaken));
            flags |= CombatEventFlags.ShieldMitigated;
        }

        // Damage is clamped to the remaining health so the event reports what was actually
        // removed: 30 damage against 12 health records 12 and leaves 0.
        ushort actualDamage = Math.Min(creature.Health, damage);
        creature.Health = (ushort)(creature.Health - actualDamage);
        bool killed = creature.Health == 0;
        // The death impact is folded into the flags before the event is queued, so the kill event
        // carries its impact profile.
        if (killed) flags = flags.WithDeathImpact(ResolveDeathImpact(sourceEntityId, abilityId, damageKind, deathImpact));
        _combatEvents.Enqueue(new CombatEvent(
            NextCombatEventId(), serverTick, sourceEntityId, creature.EntityId, abilityId, damageKind, creature.Position,
            actualDamage, killed, flags, source?.PeerId ?? 0, magicDamage?.Category ?? MagicDamageCategory.Normal));

        // Dead before the spread, so the contagion never jumps back onto its own corpse.
        if (killed)
        {
            // The state change, slot state, alive count and dirty flags are updated together, so
            // the creature order and the spatial index get rebuilt without the corpse.
            creature.State = CreatureAiState.Dead;
            creature.Velocity = NetVector2.Zero;
            creature.ClearDamageOverTime();
            ClearBossDashWarning(creature, serverTick);
            _slotStates[creature.Slot.SlotId] = SpawnSlotState.Dead;
            _aliveCreatureCount--;
            _creatureOrderDirty = true;
            _creatureSpatialDirty = true;
            // Elite and boss kills are counted together with their time alive. The kill counts
            // feed the slot chances in RollRunDrops.
            switch (creature.Rank)
            {
                case CreatureRank.Elite:
                    RunEliteKills++;
                    _runEliteKillTicksTotal += Elapsed(creature.SpawnedAtTick, serverTick);
                    break;
                case CreatureRank.Boss:
                    RunBossKills++;
                    _runBossKillTicksTotal += Elapsed(creature.SpawnedAtTick, serverTick);
                    // In evolving dungeons, a boss that is not the final boss leaves a telegraphed
                    // area blast where it died.
                    if (_dungeonKind == DungeonKind.Evolving && !IsFinalTargetBoss(creature.Slot.Archetype))
                        SpawnCreatureAreaEffect(EnvironmentalHazardKind.BossDeathBlast, creature.Position,
                            EvolvingDungeonCatalog.BossDeathBlastRadius, EvolvingDungeonCatalog.BossDeathBlastDamage, serverTick,
                            EvolvingDungeonCatalog.BossDeathBlastTelegraphTicks, EvolvingDungeonCatalog.ExplosionVisibleTicks);
                    break;
            }
        }

        // Contagion spreads from this creature whether it died or not. The creature itself takes a
        // locally seeded contagion only when it survived.
        if (contagion.Kind != default(RuneEffectKind) && source is not null)
        {
            if (startedContagionLocally && !killed)
            {
                creature.ReceiveContagion(contagion, source.PeerId);
                EmitRuneEffect(source, AbilityCatalog.PrimaryId, contagion.Kind, sourceEntityId, creature.EntityId, creature.Position,
                    creature.Position, serverTick, 0, contagion.EndsAtTick - serverTick);
            }
            SpreadContagion(creature, source, serverTick, contagion);
        }

        // A critical Inferno Volley hit while the Hunter ultimate is active adds one stack, capped
        // at HunterMaxStacks.
        if (!suppressRuneTriggers && abilityId == AbilityCatalog.InfernoVolleyId && source is not null && source.UltimateHunterActive
            && flags.HasFlag(CombatEventFlags.CriticalHit))
        {
            source.HunterCriticalStacks = (byte)Math.Min(RuneLevelOneConfig.HunterMaxStacks, source.HunterCriticalStacks + 1);
        }

        if (!killed)
        {
            if (!suppressRuneTriggers && source is not null)
            {
                // A primary hit with the Markstone rune marks the creature for this player, scaled
                // by the primary socket's potency.
                if (abilityId == AbilityCatalog.PrimaryId && source.HasRune(RuneKind.Markstone))
                    creature.ApplyMark(source.PeerId, serverTick, source.SocketPotency(AbilityCatalog.PrimaryId));
                // Focus turns into a one-time spillover of 35% of the damage actually dealt, times
                // focus potency: 40 dealt at potency 1 gives round(14) = 14, with a floor of 1.
                if (abilityId is AbilityCatalog.FireNovaId or AbilityCatalog.InfernoVolleyId && creature.HasFocus(source.PeerId, serverTick))
                {
                    creature.ClearFocus();
                    var spillover = (ushort)Math.Max(1, MathF.Round(actualDamage * 0.35000002f * creature.FocusPotency));
                    DamageCreature(creature, sourceEntityId, spillover, serverTick, abilityId, DamageKind.Normal,
                        CombatEventFlags.ComboBonus, source,
                        new MagicDamageRequest(spillover, MagicDamageCategory.Combo, false, true, false, 0), true);
                }
                // A non-primary hit cashes in a mark for fixed combo damage, but a critical hit
                // leaves the mark in place so it can fire again. The Dead check is needed because
                // the focus spillover above may already have killed the creature.
                if (abilityId != AbilityCatalog.PrimaryId && creature.State != CreatureAiState.Dead && creature.IsMarkedFor(source.PeerId, serverTick))
                {
                    if (!flags.HasFlag(CombatEventFlags.CriticalHit)) creature.ClearMark();
                    ushort markDamage = RuneCrafting.Scale(RuneLevelOneConfig.MarkComboDamage, creature.MarkPotency);
                    DamageCreature(creature, sourceEntityId, markDamage, serverTick, abilityId, DamageKind.Normal,
                        CombatEventFlags.ComboBonus, source,
                        new MagicDamageRequest(markDamage, MagicDamageCategory.Combo, false, true, false, 0), true);
                }
            }
            // A surviving creature ends here. Orb drops and run completion only happen after a
            // kill.
            return;
        }

        // Health orbs never drop in PvP.
        if (_dungeonKind != DungeonKind.Pvp) TryDropHealthOrb(creature, serverTick);

        // The final boss ends its run; any other run ends when nothing is left to spawn or kill.
        if (IsFinalTargetBoss(creature.Slot.Archetype))
            CompleteRun(serverTick, DungeonCompletionReason.FinalBossKilled);
        else if (RemainingCount == 0)
            CompleteRun(serverTick, DungeonCompletionReason.CreaturesCleared);
    }

    /// <summary>
    /// Finds the player behind an entity id. An id with the top bit set is a player entity whose
    /// low 31 bits hold the peer id. Any other id is looked up in projectiles, ground areas, beams
    /// and meteor strikes, in that order, and yields the owner or null. A creature-owned projectile
    /// yields null.
    /// </summary>
    private PlayerState? ResolvePlayerSource(uint sourceEntityId)
    {
        if ((sourceEntityId & 0x80000000u) != 0) return _players.GetValueOrDefault(sourceEntityId & 0x7FFFFFFFu);
        if (_projectiles.TryGetValue(sourceEntityId, out var projectile))
            return projectile.IsPlayerOwned ? _players.GetValueOrDefault(projectile.OwnerId) : null;
        if (_groundAreas.TryGetValue(sourceEntityId, out var area)) return _players.GetValueOrDefault(area.OwnerPeerId);
        if (_beams.TryGetValue(sourceEntityId, out var beam)) return _players.GetValueOrDefault(beam.OwnerPeerId);
        return _meteorStrikes.TryGetValue(sourceEntityId, out var strike) ? _players.GetValueOrDefault(strike.OwnerPeerId) : null;
    }

    // An explicit profile wins; otherwise creature melee crushes, bolts throw the body and blasts burst it.
    private DeathImpactProfile ResolveDeathImpact(uint sourceEntityId, ushort abilityId, DamageKind damageKind, DeathImpactProfile requested)
    {
        if (requested != DeathImpactProfile.Standard) return requested;
        // The melee case needs a creature as the source, so melee damage from any other source
        // falls through to the ability mapping.
        if (damageKind == DamageKind.Melee && _creatures.ContainsKey(sourceEntityId)) return DeathImpactProfile.Crushing;
        return abilityId switch
        {
            AbilityCatalog.PrimaryId => DeathImpactProfile.Directional,
            AbilityCatalog.FireNovaId or AbilityCatalog.InfernoVolleyId => DeathImpactProfile.Explosive,
            _ => DeathImpactProfile.Standard,
        };
    }

    /// <summary>Rank of the creature that dealt the damage, directly or through its projectile.</summary>
    private CreatureRank SourceRankOf(uint sourceEntityId)
    {
        // A creature projectile is traced back to its owner id. A player projectile or an unknown
        // id ends up as Normal rank.
        if (_projectiles.TryGetValue(sourceEntityId, out var projectile) && !projectile.IsPlayerOwned)
            sourceEntityId = (uint)projectile.OwnerId;
        return _creatures.TryGetValue(sourceEntityId, out var creature) ? creature.Rank : CreatureRank.Normal;
    }

    /// <summary>
    /// Cancels a player's projectiles, ground areas and meteor strikes. Each one ends with a
    /// Cancelled terminal event at its current position.
    /// </summary>
    private void TerminateOwnedAbilityEntities(long peerId, uint serverTick)
    {
        PrepareProjectileOrder();
        foreach (var projectile in _projectileOrder)
        {
            if (projectile.IsPlayerOwned && projectile.OwnerId == peerId)
                TerminateProjectile(projectile, serverTick, EntityExitReason.Cancelled, projectile.Position, NetVector2.Zero, 0);
        }
        PrepareGroundAreaOrder();
        foreach (var area in _groundAreaOrder)
        {
            // Remove both tests membership and deletes, so each area is reported once. The order
            // list is only marked dirty because the loop is still iterating it.
            if (area.OwnerPeerId != peerId || !_groundAreas.Remove(area.EntityId)) continue;
            _groundAreaOrderDirty = true;
            _projectileTerminals.Enqueue(new ProjectileTerminalEvent(area.EntityId, peerId, serverTick,
                EntityExitReason.Cancelled, area.Position));
        }
        // ToArray copies the matching strikes first, because removing entries from the dictionary
        // while enumerating its values would throw.
        foreach (var strike in _meteorStrikes.Values.Where(value => value.OwnerPeerId == peerId).ToArray())
        {
            _meteorStrikes.Remove(strike.EntityId);
            _projectileTerminals.Enqueue(new ProjectileTerminalEvent(strike.EntityId, peerId, serverTick,
                EntityExitReason.Cancelled, strike.Position));
        }
    }

    // The Warden sidesteps a player missile that would reach it within its look-ahead but not before it can react.
    private static bool TryWardenDodge(NetVector2 position, float radius, NetVector2 missilePosition, NetVector2 missileVelocity,
        float missileRadius, float remainingRange, out NetVector2 direction)
    {
        direction = NetVector2.Zero;
        float speed = missileVelocity.Length;
        // A missile that is nearly stationary cannot threaten the Warden.
        if (speed <= 0.001f) return false;
        var heading = missileVelocity / speed;
        // The look-ahead segment is cut to the range the missile has left, so a missile about to
        // expire is not treated as reaching further.
        float reach = MathF.Min(remainingRange, speed * ThresholdWardenConfig.DodgeLookAheadSeconds);
        // The Warden dodges only when the swept segment, widened by both radii, hits it and the
        // impact distance (fraction × reach) is at least the distance the missile covers during
        // the reaction time. Closer impacts are ignored.
        if (!GridCollision.SegmentHitsCircle(missilePosition, missilePosition + heading * reach, position,
                radius + missileRadius, out float fraction)
            || fraction * reach < speed * ThresholdWardenConfig.DodgeReactionSeconds) return false;
        // side is the heading rotated 90°. The sign of its dot product with the missile-to-Warden
        // offset picks the perpendicular pointing away from the missile's line.
        var side = new NetVector2(-heading.Y, heading.X);
        var offset = position - missilePosition;
        direction = offset.X * side.X + offset.Y * side.Y >= 0f ? side : -side;
        return true;
    }

    /// <summary>
    /// Weight index i belongs to rune kind i + 1 because rune kinds are numbered from 1. A weighted
    /// roll that returns 0 means no rune.
    /// </summary>
    private void RecalculateRuneWeights()
    {
        for (int index = 0; index < _runeWeights.Length; index++)
            _runeWeights[index] = RuneDropPolicy.Weight(RuneRequirementsMet(index + 1), RuneRequirementCount(index));
    }

    private static int RuneRequirementCount(int runeIndex) => DungeonRuneRequirements.For((RuneKind)(runeIndex + 1)).Count;

    private int RuneRequirementsMet(int runeKind) =>
        DungeonRuneRequirements.CountMet((RuneKind)runeKind, EditorValues(_evolvingBlueprint.Stages));

    // Each player rolls every drop slot of the level once; a slot never repeats the previous slot's rune.
    private RuneDropAward[] RollRunDrops(uint serverTick)
    {
        // Counts the rune types whose requirements are all met by the current stages.
        int qualifiedRuneTypes = Enumerable.Range(0, _runeWeights.Length)
            .Count(index => RuneRequirementsMet(index + 1) >= RuneRequirementCount(index));
        ushort[] chances = RuneDropPolicy.SlotChances(
            _evolvingBlueprint.Level,
            EvolvingDungeonCatalog.DifficultyPercentTenths(_evolvingBlueprint.SpentDifficulty),
            RunEliteKills,
            RunBossKills,
            qualifiedRuneTypes,
            _runeWeights.Any(weight => weight > 0));
        var awards = new List<RuneDropAward>();
        foreach (var player in _players.Values.OrderBy(value => value.PeerId))
        {
            // One attempt id groups all of this player's awards from this roll.
            var attemptId = Guid.NewGuid();
            uint playerEntityId = PlayerEntityId(player.PeerId);
            ushort previous = 0;
            for (int slot = 0; slot < chances.Length; slot++)
            {
                // Both the award check and the rune choice are keyed on run id, player entity id
                // and slot.
                if (!RuneDropPolicy.SlotAwards(RunId, playerEntityId, slot, chances[slot])) continue;
                // previous advances only on an actual award, so a skipped slot does not clear the
                // exclusion.
                ushort rune = EvolvingDungeonCatalog.WeightedRuneRoll(
                    RuneDropPolicy.SelectionSeed(RunId, playerEntityId, slot), _runeWeights, previous);
                if (rune == 0) continue;
                awards.Add(new RuneDropAward(player.PeerId, attemptId, RunId, (byte)slot, (RuneKind)rune));
                previous = rune;
            }
        }
        return awards.ToArray();
    }
}
