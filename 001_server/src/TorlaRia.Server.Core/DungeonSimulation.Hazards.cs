/*
 * Runs the environmental hazard layer of a dungeon run and its end-of-run bookkeeping. Each tick,
 * SimulateEnvironmentalHazards refreshes the alive-player order and centroid, lets
 * UpdateTargetOvercrowding add tracked pressure blasts, then moves, resolves and pulses every
 * entry in _environmentalHazards, and finally spawns ambient hazards on a stage-based timer
 * through SpawnEnvironmentalHazard and ChooseAmbientHazardPosition. Hazard removal is reported as
 * ProjectileTerminalEvent entries in _projectileTerminals: on EndTick expiry, on health orb
 * collection and on pressure cancellation. Stage tuning comes from per-stage tables for the Target
 * dungeon and from summed blueprint steps for Evolving dungeons. CompleteRun persists rolled drops
 * before it sets Phase to Completed and advances the Evolving blueprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    /// <summary>
    /// Clears the field for a final boss: every live creature that is not a final Target boss is
    /// killed, and every dormant non-boss slot is marked Dead. All pending spawn scheduling is then
    /// dropped, so no further minions can appear.
    /// </summary>
    private void DissolveTargetDungeonMinionsForBoss(uint serverTick)
    {
        // Killed creatures stay in _creatures in the Dead state. Only their slot state and the
        // live counter change, so the loop does not modify the dictionary it enumerates.
        foreach (CreatureState creature in _creatures.Values)
        {
            if (creature.State == CreatureAiState.Dead || IsFinalTargetBoss(creature.Slot.Archetype))
                continue;
            // The pre-kill health is kept so that the combat event below reports how much health
            // the dissolve removed.
            ushort prior = creature.Health;
            creature.Health = 0;
            creature.State = CreatureAiState.Dead;
            creature.Velocity = NetVector2.Zero;
            creature.ClearDamageOverTime();
            _slotStates[creature.Slot.SlotId] = SpawnSlotState.Dead;
            // The live counter drops once per creature killed here; creatures already Dead were
            // skipped above, so none is counted twice.
            _aliveCreatureCount--;
            _combatEvents.Enqueue(new CombatEvent(NextCombatEventId(), serverTick, 0, creature.EntityId,
                1016, DamageKind.Normal, creature.Position, prior, true, CombatEventFlags.None));
        }
        // Only slots still Dormant are retired, and _dormantCount falls by one per slot. Slots
        // that are already spawning, alive or dead keep their state.
        foreach (SpawnSlotDefinition slot in _encounter.Slots)
        {
            if (IsFinalTargetBoss(slot.Archetype) || _slotStates[slot.SlotId] != SpawnSlotState.Dormant)
                continue;
            _slotStates[slot.SlotId] = SpawnSlotState.Dead;
            _dormantCount--;
        }
        // Emptying every group queue and resetting the spawn cursor stops the spawner from
        // activating any group that was still scheduled or queued before the boss.
        _scheduledGroups.Clear();
        _scheduledGroupReleaseTicks.Clear();
        _activatedGroups.Clear();
        _queuedActivationGroups.Clear();
        _spawningGroupId = null;
        _nextSpawnSlotIndex = 0;
        // Both dirty flags force the creature ordering and spatial index to be rebuilt, because
        // many creatures have just changed to Dead at once.
        _creatureOrderDirty = true;
        _creatureSpatialDirty = true;
    }

    /// <summary>
    /// A stage is cleared only when every slot whose group maps to that stage in _stageByGroup is
    /// Dead. Slots whose group has no stage entry are ignored.
    /// </summary>
    private bool IsStageCleared(DungeonStageSlot stage)
    {
        // A stage that owns no slot is not treated as cleared.
        bool anySlot = false;
        foreach (SpawnSlotDefinition slot in _encounter.Slots)
        {
            if (!_stageByGroup.TryGetValue(slot.GroupId, out DungeonStageSlot group) || group != stage)
                continue;
            // Any single slot that is not Dead ends the scan with false at once. For example,
            // three slots in the stage with states Dead, Alive, Dead return false at the second
            // slot.
            anySlot = true;
            if (_slotStates[slot.SlotId] != SpawnSlotState.Dead)
                return false;
        }
        return anySlot;
    }
    /// <summary>
    /// Removes hazards whose EndTick has been reached in two passes: ids are gathered first and
    /// removed afterwards, because removing entries from a Dictionary while enumerating it throws.
    /// </summary>
    private void ExpireEnvironmentalHazards(uint serverTick)
    {
        // The id list is a reused field, so it must be cleared before each collection pass.
        _expiredEnvironmentalHazardIds.Clear();
        foreach (KeyValuePair<uint, EnvironmentalHazardState> pair in _environmentalHazards)
        {
            if (IsAtOrAfter(serverTick, pair.Value.EndTick))
                _expiredEnvironmentalHazardIds.Add(pair.Key);
        }

        foreach (uint id in _expiredEnvironmentalHazardIds)
        {
            // Each removed hazard is announced to clients as an entity exit with reason
            // AbilityEnded at its last position, with no owner peer.
            if (_environmentalHazards.Remove(id, out EnvironmentalHazardState hazard))
                _projectileTerminals.Enqueue(new ProjectileTerminalEvent(
                    id,
                    OwnerPeerId: 0,
                    serverTick,
                    EntityExitReason.AbilityEnded,
                    hazard.Position,
                    NetVector2.Zero,
                    0u));
        }
    }

    /// <summary>
    /// Does nothing until the run has a start tick and the phase is Active. Otherwise, per tick, it
    /// updates pressure hazards, steps every hazard through tracking, resolve and pulse, flushes
    /// collected orbs, and finally tops up ambient hazards.
    /// </summary>
    private void SimulateEnvironmentalHazards(uint serverTick)
    {
        if (_runStartedAtTick == 0 || Phase != DungeonRunPhase.Active)
            return;

        // Later steps, the overcrowding check and ambient placement all read _alivePlayerOrder, so
        // it has to be prepared before any of them.
        PreparePlayerOrder(_alivePlayerOrder, true);
        Array.Clear(_targetPressure);
        // The centroid is the mean position of alive players. With no alive players it stays at
        // zero, because the division is skipped.
        _alivePlayerCentroid = NetVector2.Zero;
        for (int i = 0; i < _alivePlayerOrder.Count; i++)
            _alivePlayerCentroid += _alivePlayerOrder[i].Position;
        if (_alivePlayerOrder.Count > 0)
            _alivePlayerCentroid /= _alivePlayerOrder.Count;
        // This call runs before the hazard loop, so the pressure hazards it adds or cancels are
        // handled in the same tick without altering the dictionary during enumeration.
        UpdateTargetOvercrowding(serverTick);

        foreach (EnvironmentalHazardState hazard in _environmentalHazards.Values)
        {
            // A tracked hazard follows its player only while it is unresolved and that player is
            // alive. After resolving, it stays where it was, so the player can still step out of
            // the blast.
            if (!hazard.HasResolved &&
                hazard.TrackedPeerId != 0 &&
                _players.TryGetValue(hazard.TrackedPeerId, out PlayerState? tracked) &&
                tracked.IsAlive)
            {
                hazard.Position = tracked.Position;
            }

            // Nothing happens at or after resolve until ResolveTick. On the first such tick the
            // hazard is marked resolved and its first pulse is due at once.
            if (IsAtOrAfter(serverTick, hazard.ResolveTick))
            {
                if (!hazard.HasResolved)
                {
                    hazard.HasResolved = true;
                    hazard.NextPulseTick = serverTick;
                    // The venom fissure releases its poison orb ring exactly once, at the moment
                    // it resolves.
                    if (hazard.Kind == EnvironmentalHazardKind.VenomFissure)
                        SpawnEnvironmentalPoisonBurst(hazard, serverTick);
                }

                if (IsAtOrAfter(serverTick, hazard.NextPulseTick))
                {
                    // Burning ground pulses again every PulseIntervalTicks. Every other kind acts
                    // only once, because HasAppliedOneShot is set after its first pulse.
                    if (hazard.Kind == EnvironmentalHazardKind.BurningGround || !hazard.HasAppliedOneShot)
                    {
                        // A health orb goes to the most injured player inside its radius plus 21.
                        // Players already at full health are skipped, and if no one qualifies the
                        // orb waits for a later tick.
                        if (hazard.Kind == EnvironmentalHazardKind.HealthOrb)
                        {
                            PlayerState? collector = null;
                            float collectLimit = (hazard.Radius + 21f) * (hazard.Radius + 21f);
                            foreach (PlayerState player in _alivePlayerOrder)
                            {
                                NetVector2 collectDelta = player.Position - hazard.Position;
                                if (collectDelta.LengthSquared > collectLimit || player.Health >= player.MaxHealthValue)
                                    continue;
                                if (collector == null || player.Health < collector.Health)
                                    collector = player;
                            }
                            if (collector != null)
                                CollectHealthOrb(collector, hazard, serverTick);
                            // This continue skips setting HasAppliedOneShot and NextPulseTick, so
                            // an orb that nobody collected is checked again on every following
                            // tick.
                            continue;
                        }
                        bool hit = false;
                        foreach (PlayerState player in _alivePlayerOrder)
                        {
                            // A tracked hazard damages only its own tracked player, even if other
                            // players stand inside its radius.
                            if (hazard.TrackedPeerId != 0 && player.PeerId != hazard.TrackedPeerId)
                                continue;
                            // Shaman heal and buff hazards end the player scan here without
                            // touching anyone. They still reach the impulse and one-shot
                            // bookkeeping below.
                            if (hazard.Kind is EnvironmentalHazardKind.ShamanHeal or EnvironmentalHazardKind.ShamanBuff)
                                break;
                            NetVector2 delta = player.Position - hazard.Position;
                            if (delta.LengthSquared > hazard.Radius * hazard.Radius)
                                continue;

                            // A hazard with zero damage never counts as a hit and never applies
                            // its slows, because both happen inside this branch.
                            if (hazard.Damage != 0)
                            {
                                bool passThroughBossTrail = hazard.VisualId is EclipseTempleContentCatalog.RageFlameTrailVisualId or EclipseTempleContentCatalog.RageVenomTrailVisualId;
                                // Boss rage trails share one cooldown per player through
                                // NextBossTrailDamageTick. A player standing in two overlapping
                                // trails is therefore hit by only one of them per
                                // TrailHitIntervalTicks; zero means no trail hit has happened yet.
                                if (!passThroughBossTrail || player.NextBossTrailDamageTick == 0 ||
                                    IsAtOrAfter(serverTick, player.NextBossTrailDamageTick))
                                {
                                    // Burning ground is reported as damage over time, and every
                                    // other kind as normal damage. Explosion, MageNova and
                                    // BossDeathBlast kill with the explosive death impact; all
                                    // other kinds use the standard one.
                                    DamagePlayer(player, hazard.EntityId, hazard.Damage, serverTick, hazard.AbilityId,
                                        hazard.Kind == EnvironmentalHazardKind.BurningGround ? DamageKind.DamageOverTime : DamageKind.Normal,
                                        magicRequest: null, suppressRuneTriggers: true,
                                        deathImpact: hazard.Kind is EnvironmentalHazardKind.MageNova
                                            ? DeathImpactProfile.Explosive
                                            : hazard.Kind is EnvironmentalHazardKind.Explosion or EnvironmentalHazardKind.MageNova
                                                or EnvironmentalHazardKind.BossDeathBlast ? DeathImpactProfile.Explosive
                                            : DeathImpactProfile.Standard);
                                    if (passThroughBossTrail)
                                        player.NextBossTrailDamageTick = serverTick + EclipseTempleBossConfig.TrailHitIntervalTicks;
                                    // Slows are applied only if the player survived the damage
                                    // just dealt.
                                    if (hazard.SlowTicks > 0 && player.IsAlive)
                                        player.ApplySlow(serverTick, hazard.SlowTicks);
                                    if (hazard.VisualId == EclipseTempleContentCatalog.PressureVisualId && player.IsAlive)
                                        player.ApplyHeavySlow(serverTick, EclipseTempleContentCatalog.PressureSlowTicks);
                                    hit = true;
                                }
                            }
                        }

                        // The impulse is applied on every pulse, whether or not any player was
                        // hit.
                        ApplyHazardImpulse(hazard, serverTick);

                        // Telegraph statistics count each one-shot blast kind exactly once, on its
                        // first application, and count a hit only if at least one player took
                        // damage.
                        if (!hazard.HasAppliedOneShot &&
                            hazard.Kind is EnvironmentalHazardKind.Explosion or EnvironmentalHazardKind.MageNova or
                                EnvironmentalHazardKind.BossDeathBlast)
                        {
                            RunTelegraphsResolved++;
                            if (hit)
                                RunTelegraphsHit++;
                        }

                        hazard.HasAppliedOneShot = true;
                        // For one-shot kinds this next pulse time is never used, because
                        // HasAppliedOneShot now blocks further pulses.
                        hazard.NextPulseTick = serverTick + hazard.PulseIntervalTicks;
                    }
                }
            }
        }

        // Collected orbs are removed only after the hazard loop, because removing them during the
        // foreach over _environmentalHazards.Values would throw.
        foreach (uint orbId in _collectedHealthOrbIds)
        {
            if (_environmentalHazards.Remove(orbId, out EnvironmentalHazardState hazard))
                _projectileTerminals.Enqueue(new ProjectileTerminalEvent(orbId, 0L, serverTick,
                    EntityExitReason.AbilityEnded, hazard.Position, NetVector2.Zero, 0u));
        }
        _collectedHealthOrbIds.Clear();

        // Ambient hazards run from StageOne for Target and from StageTwo for other dungeons, both
        // through Inferno. The range test depends on the enum order of DungeonStageSlot.
        bool wantsAmbientHazards = _dungeonKind == DungeonKind.Target
            ? _currentStage is >= DungeonStageSlot.StageOne and <= DungeonStageSlot.Inferno
            : _currentStage is >= DungeonStageSlot.StageTwo and <= DungeonStageSlot.Inferno;
        // Target counts only ambient hazards against its cap, so tracked pressure blasts do not
        // block ambient spawns. Other dungeons count every live hazard.
        int ambientCount = _dungeonKind == DungeonKind.Target
            ? _environmentalHazards.Values.Count(hazard => hazard.IsAmbient)
            : _environmentalHazards.Count;
        int ambientLimit = _dungeonKind == DungeonKind.Target ? EclipseTempleContentCatalog.MaxAmbientHazards : EvolvingDungeonCatalog.MaxConcurrentHazards;
        // If any gate fails, _nextHazardTick is left unchanged, so spawning resumes on the first
        // tick that the cap or the stage allows again.
        if (!wantsAmbientHazards ||
            !IsAtOrAfter(serverTick, _nextHazardTick) ||
            ambientCount >= ambientLimit ||
            _alivePlayerOrder.Count == 0)
            return;

        uint intervalTicks = HazardIntervalTicks(_currentStage);
        // The burst is trimmed to the free capacity. For example, a limit of 6 with 4 active
        // hazards and a stage burst of 3 spawns 2.
        int burstCount = Math.Min(
            ambientLimit - ambientCount,
            _dungeonKind == DungeonKind.Target
                ? TargetHazardBurstCount(_currentStage)
                : EvolvingDungeonCatalog.DefaultHazardBurstCount(_currentStage));
        for (int i = 0; i < burstCount; i++)
            SpawnEnvironmentalHazard(serverTick);
        // The next burst is scheduled from this tick even when the burst count was zero.
        _nextHazardTick = serverTick + intervalTicks;
    }

    /// <summary>
    /// Only the Target dungeon applies overcrowding pressure. While live non-boss minions reach
    /// PressureThreshold outside Inferno, every alive player periodically gets a blast that follows
    /// them until it resolves.
    /// </summary>
    private void UpdateTargetOvercrowding(uint serverTick)
    {
        if (_dungeonKind != DungeonKind.Target)
            return;
        int normalMinions = _creatures.Values.Count(c =>
            c.State != CreatureAiState.Dead && !IsFinalTargetBoss(c.Slot.Archetype));
        // Dropping below the threshold, or entering Inferno, resets the pressure timers and
        // cancels pressure blasts that have not resolved yet. Resolved ones are left to expire
        // normally.
        if (_currentStage == DungeonStageSlot.Inferno || normalMinions < EclipseTempleContentCatalog.PressureThreshold)
        {
            _pressureStartedTick = 0;
            _nextPressureTick = 0;
            // ToArray snapshots the ids first, so the removals below do not modify the collection
            // being enumerated.
            foreach (uint id in _environmentalHazards.Values
                .Where(h => h.VisualId == EclipseTempleContentCatalog.PressureVisualId && !h.HasResolved)
                .Select(h => h.EntityId).ToArray())
            {
                EnvironmentalHazardState removed = _environmentalHazards[id];
                _environmentalHazards.Remove(id);
                _projectileTerminals.Enqueue(new ProjectileTerminalEvent(
                    id, OwnerPeerId: 0, serverTick, EntityExitReason.Cancelled, removed.Position,
                    NetVector2.Zero, 0));
            }
            return;
        }
        // A zero start tick means pressure is inactive. The first overcrowded tick starts the
        // grace period before the first blast.
        if (_pressureStartedTick == 0)
        {
            _pressureStartedTick = serverTick;
            _nextPressureTick = serverTick + EclipseTempleContentCatalog.PressureGraceTicks;
        }
        if (!IsAtOrAfter(serverTick, _nextPressureTick))
            return;

        // The tier grows by one for each PressureTierStep minions above the threshold and is
        // capped at 2. For example, with a threshold of 20 and a step of 5, 27 minions give tier 1
        // and 40 give tier 2.
        int capacity = Math.Min(2, (normalMinions - EclipseTempleContentCatalog.PressureThreshold) / EclipseTempleContentCatalog.PressureTierStep);
        foreach (PlayerState player in _alivePlayerOrder)
        {
            uint id = NextAbilityEntityId();
            // Each blast starts at the player's position, resolves after PressureTelegraphTicks
            // and ends 18 ticks later. It is flagged non-ambient and tracks that player's peer id.
            _environmentalHazards.Add(id, new EnvironmentalHazardState(
                id, EnvironmentalHazardKind.Explosion, player.Position, EclipseTempleContentCatalog.PressureRadius,
                (ushort)(EclipseTempleContentCatalog.PressureDamage + capacity * EclipseTempleContentCatalog.PressureDamagePerTier), serverTick,
                serverTick + EclipseTempleContentCatalog.PressureTelegraphTicks, serverTick + EclipseTempleContentCatalog.PressureTelegraphTicks + 18u,
                visualId: EclipseTempleContentCatalog.PressureVisualId, isAmbient: false, trackedPeerId: player.PeerId));
        }
        // Higher tiers bring the next blast sooner, by PressureIntervalReductionTicks per tier.
        _nextPressureTick = serverTick + EclipseTempleContentCatalog.PressureIntervalTicks - (uint)(capacity * EclipseTempleContentCatalog.PressureIntervalReductionTicks);
    }

    /// <summary>
    /// Creates one ambient hazard. The pre-incremented sequence picks its kind and placement, and
    /// the kind's windup and lifetime set ResolveTick as now plus windup and EndTick as resolve
    /// plus lifetime.
    /// </summary>
    private void SpawnEnvironmentalHazard(uint serverTick)
    {
        uint castIndex = ++_hazardSequence;
        // The kind is chosen from the zero-based sequence, castIndex - 1, while placement receives
        // castIndex itself.
        EnvironmentalHazardKind kind = NextEnvironmentalHazardKind(_currentStage, castIndex - 1u, _dungeonKind == DungeonKind.Target);
        float radius = kind switch
        {
            EnvironmentalHazardKind.Explosion => EvolvingDungeonCatalog.ExplosionRadius,
            EnvironmentalHazardKind.BurningGround => EvolvingDungeonCatalog.BurningRadius,
            EnvironmentalHazardKind.TargetBossMeteor => EclipseTempleBossConfig.MeteorRadius,
            _ => EvolvingDungeonCatalog.FissureRadius
        };
        NetVector2 position = ChooseAmbientHazardPosition(serverTick, castIndex, radius);
        float damageMultiplier = HazardDamageMultiplier(_currentStage);
        ushort baseDamage = kind switch
        {
            EnvironmentalHazardKind.Explosion => EvolvingDungeonCatalog.ExplosionDamage,
            EnvironmentalHazardKind.BurningGround => EvolvingDungeonCatalog.BurningPulseDamage,
            EnvironmentalHazardKind.TargetBossMeteor => EclipseTempleBossConfig.MeteorDamage,
            _ => EvolvingDungeonCatalog.FissureDamage
        };
        // Scaled damage is rounded and clamped to at least 1. A hazard with a small multiplier
        // therefore still passes the nonzero damage check in SimulateEnvironmentalHazards.
        ushort damage = (ushort)Math.Clamp(MathF.Round(baseDamage * damageMultiplier), 1f, ushort.MaxValue);
        uint windup = kind switch
        {
            EnvironmentalHazardKind.Explosion => EvolvingDungeonCatalog.ExplosionTelegraphTicks,
            EnvironmentalHazardKind.BurningGround => EvolvingDungeonCatalog.BurningTelegraphTicks,
            EnvironmentalHazardKind.TargetBossMeteor => EclipseTempleBossConfig.MeteorTelegraphTicks,
            _ => EvolvingDungeonCatalog.FissureTelegraphTicks
        };
        uint lifetime = kind switch
        {
            EnvironmentalHazardKind.Explosion => EvolvingDungeonCatalog.ExplosionVisibleTicks,
            EnvironmentalHazardKind.BurningGround => EvolvingDungeonCatalog.BurningLifetimeTicks,
            EnvironmentalHazardKind.TargetBossMeteor => EclipseTempleBossConfig.MeteorActiveTicks,
            _ => EvolvingDungeonCatalog.FissureVisibleTicks
        };
        uint entityId = NextAbilityEntityId();
        _environmentalHazards.Add(entityId, new EnvironmentalHazardState(
            entityId, kind, position, radius, damage, serverTick,
            serverTick + windup, serverTick + windup + lifetime,
            visualId: _dungeonKind == DungeonKind.Target ? TargetHazardVisual(kind) : (ushort)0,
            isAmbient: true));
    }

    /// <summary>
    /// Maps Target hazard kinds to their visuals. Explosion and burning ground share one visual,
    /// and venom fissure falls to the default.
    /// </summary>
    private static ushort TargetHazardVisual(EnvironmentalHazardKind kind) => kind switch
    {
        EnvironmentalHazardKind.Explosion or EnvironmentalHazardKind.BurningGround => EclipseTempleContentCatalog.ShadowPoolVisualId,
        EnvironmentalHazardKind.TargetBossMeteor => EclipseTempleContentCatalog.MeteorCoreVisualId,
        _ => EclipseTempleContentCatalog.DoubleRingVisualId
    };

    private NetVector2 ChooseAmbientHazardPosition(uint serverTick, uint castIndex, float radius)
    {
        // Target places two of every three hazards near a player; the rest, and
        // all other dungeons, use arena-wide positions away from the players.
        if (_dungeonKind == DungeonKind.Target && castIndex % 3 != 0 && _alivePlayerOrder.Count > 0)
        {
            PlayerState anchor = _alivePlayerOrder[(int)((castIndex - 1u) % (uint)_alivePlayerOrder.Count)];
            for (int attempt = 0; attempt < EvolvingDungeonCatalog.HazardPlacementAttempts; attempt++)
            {
                // The roll is built only from the tick, RunId, cast index and attempt number, with
                // no random source, so each attempt within a cast tries a different candidate.
                uint roll = Mix32(serverTick ^ RunId ^ castIndex * 2654435769u ^ unchecked((uint)(attempt * -2048144789)));
                // The low part of the roll sets the angle, from 0 to 2π, and the roll shifted
                // right by 13 sets the distance, from NearHazardMinDistance up to 280 beyond it.
                float angle = (roll % 10000u) / 10000f * MathF.PI * 2f;
                float distance = EclipseTempleContentCatalog.NearHazardMinDistance + ((roll >> 13) % 10000u) / 10000f * 280f;
                NetVector2 candidate = _geometry.FindNearestWalkable(anchor.Position + new NetVector2(MathF.Cos(angle), MathF.Sin(angle)) * distance, radius);
                // A near candidate must stay within NearHazardMaxDistance of its anchor, keep
                // clear of every alive player, and keep a 32-unit gap from every other ambient
                // hazard. If no attempt passes, the arena-wide search below runs instead.
                if ((candidate - anchor.Position).Length <= EclipseTempleContentCatalog.NearHazardMaxDistance &&
                    !_alivePlayerOrder.Any(player => (player.Position - candidate).Length < MathF.Max(EvolvingDungeonCatalog.MinHazardPlayerDistance, radius + 21f + 32f)) &&
                    !_environmentalHazards.Values.Any(hazard => hazard.IsAmbient && (hazard.Position - candidate).Length < hazard.Radius + radius + 32f))
                    return candidate;
            }
        }

        ArenaConfig arena = _geometry.Arena;
        // The margin keeps candidates at least one hazard radius, and never less than 21, inside
        // the arena edges.
        float margin = MathF.Max(radius, 21f);
        NetVector2 fallback = NetVector2.Zero;
        float largestMinimum = -1f;
        for (int attempt = 0; attempt < EvolvingDungeonCatalog.HazardPlacementAttempts; attempt++)
        {
            uint roll = Mix32(serverTick ^ RunId ^ castIndex * 2654435769u ^ unchecked((uint)(attempt * -2048144789)));
            // The usable span is kept at 1 or more so that an arena narrower than two margins
            // still yields a valid range.
            float usableWidth = MathF.Max(1f, arena.Width - margin * 2f);
            float usableHeight = MathF.Max(1f, arena.Height - margin * 2f);
            NetVector2 candidate = _geometry.FindNearestWalkable(new NetVector2(
                arena.Min.X + margin + (roll % 10000u) / 10000f * usableWidth,
                arena.Min.Y + margin + ((roll >> 13) % 10000u) / 10000f * usableHeight), margin);
            float minimumDistance = float.MaxValue;
            foreach (PlayerState player in _alivePlayerOrder)
                minimumDistance = MathF.Min(minimumDistance, (player.Position - candidate).Length);
            // The first candidate far enough from every player wins. With no alive players
            // minimumDistance stays at float.MaxValue, so the first candidate is taken.
            if (minimumDistance >= EvolvingDungeonCatalog.MinHazardPlayerDistance)
                return candidate;
            // Otherwise the candidate whose nearest player is farthest away is remembered. It is
            // returned if no attempt meets the minimum distance.
            if (minimumDistance > largestMinimum)
            {
                largestMinimum = minimumDistance;
                fallback = candidate;
            }
        }
        return fallback;
    }

    /// <summary>
    /// Fires a ring of poison orbs from a resolving venom fissure, owned by the hazard's entity id.
    /// Each orb deals 2 scaled by the stage multiplier, rounded and clamped to at least 1, and
    /// slows on hit.
    /// </summary>
    private void SpawnEnvironmentalPoisonBurst(EnvironmentalHazardState hazard, uint serverTick)
    {
        for (int i = 0; i < EvolvingDungeonCatalog.PoisonOrbCount; i++)
        {
            // Orbs are spaced one sixth of a turn apart, and the whole ring is rotated by
            // (EntityId % 7) * 0.07 radians, so different fissures aim their gaps differently.
            float angle = i * MathF.PI * 2f / 6f + (hazard.EntityId % 7u) * 0.07f;
            NetVector2 direction = new(MathF.Cos(angle), MathF.Sin(angle));
            uint id = NextAbilityEntityId();
            _projectiles.Add(id, new ProjectileState(
                id, hazard.EntityId, false,
                hazard.Position + direction * 11f,
                direction * EvolvingDungeonCatalog.PoisonOrbSpeed, EvolvingDungeonCatalog.PoisonOrbRange, EvolvingDungeonCatalog.PoisonOrbRadius,
                (ushort)Math.Clamp(MathF.Round(2f * HazardDamageMultiplier(_currentStage)), 1f, ushort.MaxValue),
                1007, 1007, serverTick,
                damageCategory: default, canCrit: false,
                homingStrength: 0f, slowTicks: EvolvingDungeonCatalog.PoisonOrbSlowTicks));
            // Marks the projectile ordering for a rebuild after each new orb is added.
            _projectileOrderDirty = true;
        }
    }

    private static int TargetHazardBurstCount(DungeonStageSlot stage) => stage switch
    {
        DungeonStageSlot.StageOne => EclipseTempleContentCatalog.StageOneHazardBurstCount,
        DungeonStageSlot.StageTwo => EclipseTempleContentCatalog.StageTwoHazardBurstCount,
        DungeonStageSlot.StageThree => EclipseTempleContentCatalog.StageThreeHazardBurstCount,
        DungeonStageSlot.Inferno => EclipseTempleContentCatalog.FinaleHazardBurstCount,
        _ => 0
    };

    /// <summary>
    /// Target hazards cycle by sequence: 0 burning ground, 1 venom fissure, 2 explosion, 3 meteor,
    /// then 4 starts again with burning ground. Other dungeons pick by stage, and Inferno cycles
    /// fissure, burning and explosion by sequence modulo 3.
    /// </summary>
    private static EnvironmentalHazardKind NextEnvironmentalHazardKind(DungeonStageSlot stage, uint sequence, bool isTarget)
    {
        return isTarget
            ? (sequence % 4u) switch
            {
                0 => EnvironmentalHazardKind.BurningGround,
                1 => EnvironmentalHazardKind.VenomFissure,
                2 => EnvironmentalHazardKind.Explosion,
                _ => EnvironmentalHazardKind.TargetBossMeteor
            }
            : stage switch
        {
            DungeonStageSlot.StageTwo => EnvironmentalHazardKind.BurningGround,
            DungeonStageSlot.StageThree => EnvironmentalHazardKind.VenomFissure,
            DungeonStageSlot.Inferno => (sequence % 3u) switch
            {
                0 => EnvironmentalHazardKind.VenomFissure,
                1 => EnvironmentalHazardKind.BurningGround,
                _ => EnvironmentalHazardKind.Explosion
            },
            _ => EnvironmentalHazardKind.Explosion
        };
    }

    /// <summary>
    /// Target uses a fixed interval per stage. Evolving shortens a 75-tick base by 15% per summed
    /// frequency step, never below 45: 2 steps give 75 × 0.7 = 52.5, which MathF.Round turns into
    /// 52, while 3 steps give 41.25, which becomes 41 and is raised to 45.
    /// </summary>
    private uint HazardIntervalTicks(DungeonStageSlot stage)
    {
        if (_dungeonKind == DungeonKind.Target)
        {
            return stage switch
            {
                DungeonStageSlot.StageOne => EclipseTempleContentCatalog.StageOneHazardIntervalTicks,
                DungeonStageSlot.StageTwo => EclipseTempleContentCatalog.StageTwoHazardIntervalTicks,
                DungeonStageSlot.StageThree => EclipseTempleContentCatalog.StageThreeHazardIntervalTicks,
                _ => EclipseTempleContentCatalog.FinaleHazardIntervalTicks
            };
        }

        (int intervalSteps, _) = CumulativeHazardSteps(stage);
        return Math.Max(45u, (uint)MathF.Round(75f * (1f - intervalSteps * 0.15f)));
    }

    /// <summary>
    /// Target uses a fixed multiplier per stage. Evolving adds 15% per summed damage step, so 2
    /// steps give 1.3.
    /// </summary>
    private float HazardDamageMultiplier(DungeonStageSlot stage)
    {
        if (_dungeonKind == DungeonKind.Target)
        {
            return stage switch
            {
                DungeonStageSlot.StageOne => EclipseTempleContentCatalog.StageOneHazardDamageMultiplier,
                DungeonStageSlot.StageTwo => EclipseTempleContentCatalog.StageTwoHazardDamageMultiplier,
                DungeonStageSlot.StageThree => EclipseTempleContentCatalog.StageThreeHazardDamageMultiplier,
                _ => EclipseTempleContentCatalog.FinaleHazardDamageMultiplier
            };
        }

        (_, int damageSteps) = CumulativeHazardSteps(stage);
        return 1f + damageSteps * 0.15f;
    }

    /// <summary>
    /// Outside Evolving dungeons, or for stages outside StageOne through Inferno, both sums are
    /// zero. Otherwise the steps of the first (int)stage blueprint stages are summed, capped at the
    /// number of stages the blueprint has.
    /// </summary>
    private (int IntervalSteps, int DamageSteps) CumulativeHazardSteps(DungeonStageSlot stage)
    {
        if (_dungeonKind != DungeonKind.Evolving || stage < DungeonStageSlot.StageOne || stage > DungeonStageSlot.Inferno)
            return (0, 0);

        // For example, a stage whose value is 2 in a blueprint with four stages sums entries 0 and
        // 1.
        int throughStage = Math.Min((int)stage, _evolvingBlueprint.Stages.Count);
        int intervalSteps = 0;
        int damageSteps = 0;
        for (int i = 0; i < throughStage; i++)
        {
            intervalSteps += _evolvingBlueprint.Stages[i].HazardFrequencySteps;
            damageSteps += _evolvingBlueprint.Stages[i].HazardDamageSteps;
        }
        return (intervalSteps, damageSteps);
    }

    /// <summary>
    /// Ends an Active run at most once. The Target dungeon completes only when its final boss is
    /// killed, and every other dungeon goes through drop persistence first.
    /// </summary>
    private void CompleteRun(uint serverTick, DungeonCompletionReason reason)
    {
        if (Phase != DungeonRunPhase.Active)
            return;
        if (_dungeonKind == DungeonKind.Target && reason != DungeonCompletionReason.FinalBossKilled)
            return;

        if (_dungeonKind != DungeonKind.Target && _attemptKind != DungeonAttemptKind.CheckpointReplay)
        {
            // Roll and make item entitlements durable before the client can observe
            // the cleared stage. Persistence failure is not fatal to the active
            // game simulation: keep one canonical pending award list and retry it
            // on later ticks instead of rolling a different RNG outcome.
            if (_pendingRunDropAwards == null)
            {
                // Drops are rolled only when no pending list exists, so a retried completion
                // reuses the same awards instead of rolling again.
                _pendingRunDropAwards = RollRunDrops(serverTick);
                _pendingRuneCompletionTick = serverTick;
                _pendingRuneCompletionReason = reason;
                _pendingRuneRetryAtTick = serverTick + SpawnStaggerPercent;
            }
            if (_pendingRunDropAwards.Length > 0 &&
                PersistRuneRewardEntitlements != null &&
                !PersistRuneRewardEntitlements(_pendingRunDropAwards))
            {
                return;
            }
            foreach (RuneDropAward reward in _pendingRunDropAwards)
                _runeDropAwards.Enqueue(reward);
            _pendingRunDropAwards = null;
        }
        // From here the run is completed: the reason and completion record are stored, ability
        // entities are terminated and the blueprint is restored after a replay.
        _completionReason = reason;
        Phase = DungeonRunPhase.Completed;
        LastCompletion = RunCompletionRecord.Create(_dungeonKind, _attemptKind, _evolvingBlueprint.Level, _runStartedAtTick, serverTick);
        ResultEndsAtTick = 0;
        TerminateAllAbilityEntities(serverTick);
        RestoreBlueprintAfterReplay();

        if (_dungeonKind == DungeonKind.Evolving &&
            _attemptKind == DungeonAttemptKind.Progression &&
            _evolvingBlueprint.Level <= EvolvingDungeonCatalog.MaxLevel)
        {
            // Only progression runs at or below MaxLevel add a committed checkpoint, and at most
            // 10 are kept. Past that, clears still advance the level but add no checkpoint.
            if (_checkpoints.Count < 10)
                _checkpoints.Add(_evolvingBlueprint with { IsCommitted = true });
            // Below MaxLevel the blueprint moves to the next level as uncommitted with a higher
            // revision. At MaxLevel it stays on the same level.
            if (_evolvingBlueprint.Level < EvolvingDungeonCatalog.MaxLevel)
                _evolvingBlueprint = _evolvingBlueprint with
                {
                    Level = (byte)(_evolvingBlueprint.Level + 1),
                    IsCommitted = false,
                    Revision = _evolvingBlueprint.Revision + 1u
                };
        }
    }
}
