/*
 * Handles three strands of the dungeon simulation: arcane beam side effects (prism branches and
 * stopping a beam), shield endings (retaliation bursts, bulwark pushes, ward healing and other
 * timed player states), and creature spawning. Spawning starts in ActivateGroups. It marks a group
 * active when its scheduled release tick arrives in a timed run, or when a player comes near it
 * otherwise, then feeds one queued group at a time into SpawnSlot in batches. SpawnSlot combines
 * stage scaling, rank, signature-skill and modifier choices with per-run variance and party size
 * to build each creature. It then marks the creature order and spatial index dirty. A nonzero
 * _runStartedAtTick selects the timed-run rules throughout.
 */
namespace TorlaRia.Server.Core;

using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

public sealed partial class DungeonSimulation
{
    /// <summary>
    /// Splits a beam pulse onto up to two extra targets within 48 units of origin, excluding
    /// anchorId, which also serves as the source entity of each branch effect. Candidates are
    /// filtered by distance from origin but ranked by distance from the casting player, with id as
    /// the tie-break so the pick is deterministic. PvP dungeons branch only onto living players of
    /// other teams; every other dungeon kind branches onto living creatures.
    /// </summary>
    private void ApplyPrismBranches(
        PlayerState player,
        BeamState beam,
        uint anchorId,
        NetVector2 origin,
        ushort pulseDamage,
        uint tick)
    {
        const int maximumBranches = 2;
        // Each branch deals half the pulse, rounded to even and floored at 1: a pulse of 7 gives
        // 3.5, which rounds to 4; 5 gives 2.5, which rounds to 2; 1 gives 0.5, which rounds to 0
        // and is raised to 1.
        ushort branchDamage = (ushort)Math.Max(1, MathF.Round(pulseDamage * 0.5f));
        if (_dungeonKind == DungeonKind.Pvp)
        {
            // ToArray fixes the chosen targets before any damage is dealt, so DamagePlayer runs
            // over a finished list rather than a live query over _players.
            foreach (PlayerState target in _players.Values
                .Where(candidate =>
                    candidate.IsAlive
                    && candidate.Team != player.Team
                    && PlayerEntityId(candidate.PeerId) != anchorId
                    && (candidate.Position - origin).LengthSquared <= 48f * 48f)
                .OrderBy(candidate => (candidate.Position - player.Position).LengthSquared)
                .ThenBy(candidate => candidate.PeerId)
                .Take(maximumBranches)
                .ToArray())
            {
                // With FocusPrism, focus from this player is applied to each branch target before
                // its damage, scaled by the beam socket's potency.
                if (player.HasRune(RuneKind.FocusPrism))
                {
                    target.ApplyFocus(player.PeerId, tick, player.SocketPotency(AbilityCatalog.ArcaneBeamId));
                }
                DamagePlayer(
                    target,
                    beam.EntityId,
                    branchDamage,
                    tick,
                    AbilityCatalog.ArcaneBeamId,
                    DamageKind.Beam,
                    player.PeerId,
                    new MagicDamageRequest(
                        branchDamage,
                        MagicDamageCategory.Normal,
                        true,
                        false,
                        false,
                        0));
                EmitRuneEffect(
                    player,
                    AbilityCatalog.ArcaneBeamId,
                    RuneEffectKind.PrismBranch,
                    anchorId,
                    PlayerEntityId(target.PeerId),
                    origin,
                    target.Position,
                    tick);
            }

            return;
        }

        foreach (CreatureState target in _creatures.Values
            .Where(candidate =>
                candidate.State != CreatureAiState.Dead
                && candidate.EntityId != anchorId
                && (candidate.Position - origin).LengthSquared <= 48f * 48f)
            .OrderBy(candidate => (candidate.Position - player.Position).LengthSquared)
            .ThenBy(candidate => candidate.EntityId)
            .Take(maximumBranches)
            .ToArray())
        {
            if (player.HasRune(RuneKind.FocusPrism))
            {
                target.ApplyFocus(player.PeerId, tick, player.SocketPotency(AbilityCatalog.ArcaneBeamId));
            }
            // A creature already under damage over time at this tick takes the branch as
            // DamageOverTime with that request flag set; PvP branches always use the Normal
            // category.
            bool burning = target.IsDamageOverTimeAt(tick);
            DamageCreature(
                target,
                beam.EntityId,
                branchDamage,
                tick,
                AbilityCatalog.ArcaneBeamId,
                DamageKind.Beam,
                CombatEventFlags.None,
                player,
                new MagicDamageRequest(
                    branchDamage,
                    burning ? MagicDamageCategory.DamageOverTime : MagicDamageCategory.Normal,
                    true,
                    burning,
                    false,
                    0));
            EmitRuneEffect(
                player,
                AbilityCatalog.ArcaneBeamId,
                RuneEffectKind.PrismBranch,
                anchorId,
                target.EntityId,
                origin,
                target.Position,
                tick);
        }
    }

    /// <summary>
    /// The beam start point is the player's position pushed MuzzleOffset along Aim; Aim is used
    /// as-is, so its length also scales the offset.
    /// </summary>
    private static NetVector2 BeamMuzzlePosition(PlayerState player) =>
        player.Position + player.Aim * ArcaneBeamAbilityConfig.MuzzleOffset;

    /// <summary>
    /// Rotates a vector with the standard 2D rotation matrix; for example (1, 0) rotated by π/2
    /// gives about (0, 1), and the length is preserved.
    /// </summary>
    private static NetVector2 Rotate(NetVector2 direction, float radians)
    {
        float cos = MathF.Cos(radians);
        float sin = MathF.Sin(radians);
        return new NetVector2(direction.X * cos - direction.Y * sin, direction.X * sin + direction.Y * cos);
    }

    /// <summary>
    /// Player beam fields are reset before the lookup, so even when the beam id is 0 or already
    /// gone from _beams the player ends with no beam, no rune stacks, no siphon pulses and no pulse
    /// schedule.
    /// </summary>
    private void StopBeam(PlayerState player, uint serverTick, EntityExitReason reason)
    {
        uint beamId = player.ActiveBeamEntityId;
        player.ActiveBeamEntityId = 0;
        player.BeamRuneStacks = 0;
        player.SiphonPulses = 0;
        player.NextBeamPulseTick = 0;
        if (beamId == 0 || !_beams.Remove(beamId, out BeamState? beam))
        {
            return;
        }
        // The terminal event reports the beam's far end (position plus direction times extent),
        // the reversed direction and the target the beam was on.
        _projectileTerminals.Enqueue(new ProjectileTerminalEvent(
            beamId,
            player.PeerId,
            serverTick,
            reason,
            beam.Position + beam.Direction * beam.Extent,
            beam.Direction * -1f,
            beam.TargetEntityId));
    }

    /// <summary>
    /// Turns stored retaliation stacks into a single burst around the player. Damage is the stack
    /// count times the per-stack value scaled by shield potency, so 3 stacks at a scaled value of 4
    /// give 12.
    /// </summary>
    private void ReleaseRetaliation(PlayerState player, uint serverTick)
    {
        float shieldPotency = player.SocketPotency(AbilityCatalog.ShieldId);
        ushort damage = (ushort)(player.RetaliationStacks * RuneCrafting.Scale(
            RuneLevelOneConfig.RetaliationDamagePerStack,
            shieldPotency));
        // Stacks are cleared before the zero check, so they are consumed even when the burst deals
        // nothing.
        player.RetaliationStacks = 0;
        if (damage == 0)
        {
            return;
        }

        float radius = RuneCrafting.ScaleLength(RuneLevelOneConfig.RetaliationRadius, shieldPotency);
        EmitRuneEffect(
            player,
            AbilityCatalog.ShieldId,
            RuneEffectKind.ShieldRelease,
            PlayerEntityId(player.PeerId),
            0,
            player.Position,
            player.Position,
            serverTick,
            radius);
        // In PvP the burst hits living players of other teams within the radius and no creatures;
        // in other dungeon kinds it hits only creatures.
        if (_dungeonKind == DungeonKind.Pvp)
        {
            foreach (PlayerState target in _players.Values)
            {
                if (!target.IsAlive
                    || target.Team == player.Team
                    || (target.Position - player.Position).LengthSquared > radius * radius)
                {
                    continue;
                }
                DamagePlayer(
                    target,
                    PlayerEntityId(player.PeerId),
                    damage,
                    serverTick,
                    AbilityCatalog.ShieldId,
                    DamageKind.Normal,
                    player.PeerId,
                    new MagicDamageRequest(
                        damage,
                        MagicDamageCategory.TemporaryEffect,
                        true,
                        false,
                        false,
                        0));
            }
            return;
        }

        // EnsureCreatureSpatialIndex runs before the query because SpawnSlot sets
        // _creatureSpatialDirty. The query results are treated only as candidates: each is looked
        // up again and rechecked for life and exact distance.
        EnsureCreatureSpatialIndex();
        _creatureSpatial.QueryCircle(player.Position, radius, _creatureSpatialCandidates);
        foreach (uint entityId in _creatureSpatialCandidates)
        {
            if (!_creatures.TryGetValue(entityId, out CreatureState? target)
                || target.State == CreatureAiState.Dead
                || (target.Position - player.Position).LengthSquared > radius * radius)
            {
                continue;
            }
            DamageCreature(
                target,
                PlayerEntityId(player.PeerId),
                damage,
                serverTick,
                AbilityCatalog.ShieldId,
                DamageKind.Normal,
                CombatEventFlags.None,
                player,
                new MagicDamageRequest(
                    damage,
                    MagicDamageCategory.TemporaryEffect,
                    true,
                    false,
                    false,
                    0));
        }
    }

    /// <summary>
    /// Ends each timed player state whose end tick has been reached. An end tick of 0 means the
    /// state is inactive, and each expired state is reset to 0 or cleared.
    /// </summary>
    private void ExpirePlayerAbilityStates(uint serverTick)
    {
        foreach (PlayerState player in _players.Values)
        {
            if (player.ShieldEndsAtTick != 0 && IsAtOrAfter(serverTick, player.ShieldEndsAtTick))
            {
                // Retaliation is released while ShieldBulwarkActive still holds its value, because
                // the shield flags are cleared only after every shield-end effect. A bulwark
                // shield releases stacks even without the RetaliationCore rune.
                if ((player.HasRune(RuneKind.RetaliationCore) || player.ShieldBulwarkActive)
                    && player.RetaliationStacks > 0)
                {
                    ReleaseRetaliation(player, serverTick);
                }
                if (player.ShieldBulwarkActive)
                {
                    float radius = RuneCrafting.ScaleLength(RuneLevelOneConfig.BulwarkReleaseRadius, player.SocketPotency(AbilityCatalog.ShieldId));
                    float force = RuneCrafting.ScaleLength(RuneLevelOneConfig.BulwarkReleasePushDistance, player.SocketPotency(AbilityCatalog.ShieldId));
                    // The bulwark push distance becomes a velocity through PushSpeedPerPixel. In
                    // PvP, enemy players also get their own push, scaled by
                    // DisplacementMultiplier.
                    ApplyRadialImpulse(player.Position, radius, force * RuneLevelOneConfig.PushSpeedPerPixel, false, serverTick);
                    if (_dungeonKind == DungeonKind.Pvp)
                    {
                        float radiusSquared = radius * radius;
                        float arenaForce = force * PvpBalanceConfig.DisplacementMultiplier * RuneLevelOneConfig.PushSpeedPerPixel;
                        foreach (PlayerState target in _players.Values)
                        {
                            NetVector2 delta = target.Position - player.Position;
                            if (!target.IsAlive
                                || target.Team == player.Team
                                || delta.LengthSquared < 0.01f
                                || delta.LengthSquared > radiusSquared)
                            {
                                continue;
                            }
                            target.Impulse += delta.Normalized() * arenaForce;
                        }
                    }
                }
                if (player.HasRune(RuneKind.WardBloom) && player.IsAlive)
                {
                    // Ward bloom heals a percentage of max health scaled by potency, at least 1:
                    // 200 max health, 10 percent and potency 1 give 20. The effect is emitted only
                    // when the player is injured, but HealPlayer is called either way.
                    int heal = Math.Max(1, (int)MathF.Round(
                        player.MaxHealthValue * RuneLevelOneConfig.WardBloomHealPercent / 100f * player.SocketPotency(AbilityCatalog.ShieldId)));
                    if (player.Health < player.MaxHealthValue)
                    {
                        EmitRuneEffect(
                            player,
                            AbilityCatalog.ShieldId,
                            RuneEffectKind.HealReturn,
                            PlayerEntityId(player.PeerId),
                            PlayerEntityId(player.PeerId),
                            player.Position,
                            player.Position,
                            serverTick);
                    }
                    HealPlayer(player, heal);
                }
                // All shield flags are cleared together, after every effect above that reads them.
                player.ShieldEndsAtTick = 0;
                player.ShieldRuneActive = false;
                player.ShieldPulseWardActive = false;
                player.ShieldBulwarkActive = false;
                player.ShieldFromAlly = false;
            }
            if (player.DashEndsAtTick != 0 && IsAtOrAfter(serverTick, player.DashEndsAtTick))
            {
                player.DashRemaining = 0;
            }
            if (player.SlowEndsAtTick != 0 && IsAtOrAfter(serverTick, player.SlowEndsAtTick))
            {
                player.SlowEndsAtTick = 0;
            }
            if (player.HeavySlowEndsAtTick != 0 && IsAtOrAfter(serverTick, player.HeavySlowEndsAtTick))
            {
                player.HeavySlowEndsAtTick = 0;
            }
            if (player.UltimateEndsAtTick != 0 && IsAtOrAfter(serverTick, player.UltimateEndsAtTick))
            {
                player.ClearUltimate();
            }
            if (player.InvulnerableUntilTick != 0 && IsAtOrAfter(serverTick, player.InvulnerableUntilTick))
            {
                player.InvulnerableUntilTick = 0;
            }
        }
    }

    /// <summary>
    /// Returns a deterministic delay in [0, window), where window is SpawnStaggerPercent of period
    /// and at least 1. With period 60 and a percent of 25 the window is 15. With period 3 it
    /// becomes 1, so the offset is always 0.
    /// </summary>
    private uint SpawnStaggerOffset(uint entityId, uint salt, uint period)
    {
        uint window = Math.Max(1, period * SpawnStaggerPercent / 100);
        // Multiplication binds tighter than XOR, so only entityId is multiplied (wrapping in uint)
        // before being mixed with RunId and salt. Different salts give separate offsets for the
        // same creature within a run.
        uint mixed = Mix32(RunId ^ entityId * 0x9E37_79B9u ^ salt);
        return mixed % window;
    }

    /// <summary>
    /// Spreads the input bits across the whole word by alternating xor-shifts and multiplications.
    /// The result depends only on the input, and 0 maps to 0.
    /// </summary>
    private static uint Mix32(uint value)
    {
        value ^= value >> 16;
        value *= 0x7FEB_352Du;
        value ^= value >> 15;
        value *= 0x846C_A68Bu;
        value ^= value >> 16;
        return value;
    }

    /// <summary>
    /// Activates groups, then spawns queued groups in rate-limited batches. With no living players,
    /// nothing activates or spawns.
    /// </summary>
    private void ActivateGroups(uint serverTick)
    {
        PreparePlayerOrder(_alivePlayerOrder, aliveOnly: true);
        if (_alivePlayerOrder.Count == 0)
        {
            return;
        }
        const float activationRadius = ActivationRadius * ActivationRadius;
        foreach (byte groupId in _groupOrder)
        {
            // Skips groups without spawn slots. In a timed run it also skips staged groups that
            // are not in _scheduledGroups; unstaged groups are still considered there.
            if (!_slotsByGroup.ContainsKey(groupId)
                || (_runStartedAtTick != 0
                    && _stageByGroup.ContainsKey(groupId)
                    && !_scheduledGroups.Contains(groupId)))
            {
                continue;
            }
            NetVector2 center = _encounter.GroupCenters[groupId];
            uint releaseTick = 0;
            // A timed run activates a group only once its scheduled release tick is reached.
            // Without a run start, a living player within ActivationRadius of the group center
            // activates it. _activatedGroups makes activation happen only once per group.
            bool scheduledDue = _runStartedAtTick != 0
                && _scheduledGroupReleaseTicks.TryGetValue(groupId, out releaseTick)
                && IsAtOrAfter(serverTick, releaseTick);
            bool legacyDue = _runStartedAtTick == 0 && _alivePlayerOrder.Any(player => (player.Position - center).LengthSquared <= activationRadius);
            if (!_activatedGroups.Contains(groupId) && (scheduledDue || legacyDue))
            {
                _activatedGroups.Add(groupId);
                _queuedActivationGroups.Add(groupId);
            }
        }

        // Batches are rate-limited by _nextSpawnBatchTick, which advances only after a batch has
        // been spawned.
        if (!IsAtOrAfter(serverTick, _nextSpawnBatchTick))
        {
            return;
        }
        if (_spawningGroupId is null)
        {
            if (_queuedActivationGroups.Count == 0)
            {
                return;
            }
            // The lowest queued group id is taken first, so groups activated in the same tick
            // spawn in id order.
            _spawningGroupId = _queuedActivationGroups.Min;
            _queuedActivationGroups.Remove(_spawningGroupId.Value);
            _nextSpawnSlotIndex = 0;
        }

        List<SpawnSlotDefinition> slots = _slotsByGroup[_spawningGroupId.Value];
        // A timed run spawns the whole group in one batch. Otherwise the first batch uses
        // InitialSpawnBatchSize and later ones use FollowupSpawnBatchSize. With 10 slots, an
        // initial size of 4 and a followup size of 3, batches of 4, 3 and 3 spawn on successive
        // intervals.
        int batchSize = _runStartedAtTick != 0
            ? slots.Count
            : _nextSpawnSlotIndex == 0
                ? InitialSpawnBatchSize
                : FollowupSpawnBatchSize;
        int end = Math.Min(slots.Count, _nextSpawnSlotIndex + batchSize);
        while (_nextSpawnSlotIndex < end)
        {
            SpawnSlot(slots[_nextSpawnSlotIndex], serverTick);
            _nextSpawnSlotIndex++;
        }
        // The group is released once every slot index has been visited, so the next queued group
        // starts at a later batch tick.
        if (_nextSpawnSlotIndex >= slots.Count)
        {
            _spawningGroupId = null;
        }
        _nextSpawnBatchTick = serverTick + SpawnBatchIntervalTicks;
    }

    /// <summary>
    /// Builds and registers the creature for one slot. A slot that isn't Dormant is ignored, so
    /// repeated calls never spawn it twice.
    /// </summary>
    private void SpawnSlot(SpawnSlotDefinition slot, uint serverTick)
    {
        if (_slotStates[slot.SlotId] != SpawnSlotState.Dormant)
        {
            return;
        }
        // Stage scaling comes first; the rank, variance and party-size multipliers below compound
        // on the scaled definition.
        CreatureDefinition definition = ApplyStageScaling(CreatureDefinition.For(slot.Archetype), slot.GroupId);
        CreatureRank rank = ResolveRank(slot);
        bool authoredRun = IsAuthoredTimedRun;
        // Variance is nonzero only in timed evolving runs and is fixed for each run and slot.
        float variance = authoredRun ? CreatureVarianceProfile.Resolve(RunId, slot.SlotId) : 0f;
        switch (rank)
        {
            case CreatureRank.Elite:
                RunEliteSpawns++;
                break;
            case CreatureRank.Boss:
                RunBossSpawns++;
                break;
            default:
                break;
        }
        // Elite slots in a Target dungeon use the minion elite radius multiplier instead of the
        // rank multiplier.
        definition.Radius = definition.Radius
            * CreatureVarianceProfile.RadiusScale(variance)
            * (_dungeonKind == DungeonKind.Target && _targetEliteSlots.Contains(slot.SlotId)
                ? EclipseTempleContentCatalog.MinionEliteRadiusMultiplier
                : CreatureRankPolicy.RadiusMultiplier(rank));
        definition.Speed *= CreatureVarianceProfile.SpeedScale(variance);
        definition.AttackCooldownTicks = Math.Max(
            1,
            (uint)MathF.Round(
                definition.AttackCooldownTicks * CreatureVarianceProfile.AttackCadenceScale(variance)));
        EditableModifierFlags modifiers = StageModifiersForGroup(slot.GroupId);
        float rankHealthScale = CreatureRankPolicy.HealthMultiplier(rank);
        float rankDamageScale = CreatureRankPolicy.DamageMultiplier(rank);
        // Each party member beyond the first adds 70% health and 12% damage. A party of 3 gives
        // 2.4× health and 1.24× damage before the global, rank and variance factors.
        float healthMultiplier = EvolvingDungeonCatalog.GlobalCreatureHealthMultiplier * (1f + 0.7f * Math.Max(0, _runPartySize - 1))
            * rankHealthScale
            * CreatureVarianceProfile.HealthScale(variance);
        float damageMultiplier = (1f + 0.12f * Math.Max(0, _runPartySize - 1))
            * rankDamageScale
            * CreatureVarianceProfile.DamageScale(variance);
        // Entity ids are the slot id plus one, which keeps 0 free; 0 is used as "no entity", as
        // with ActiveBeamEntityId.
        uint entityId = slot.SlotId + 1u;
        (bool hasSignatureSkill, uint signatureWindowTicks) = ResolveSignatureSkill(slot, rank);
        // Health and damage are rounded and clamped to 1..ushort.MaxValue, so no creature spawns
        // with 0 health or 0 damage.
        var state = new CreatureState(
            entityId,
            slot,
            definition,
            modifiers,
            rank,
            (ushort)Math.Clamp((int)MathF.Round(definition.MaxHealth * healthMultiplier), 1, ushort.MaxValue),
            (ushort)Math.Clamp((int)MathF.Round(definition.Damage * damageMultiplier), 1, ushort.MaxValue),
            serverTick,
            hasSignatureSkill,
            signatureWindowTicks);
        // Timed runs spread first attacks, grapples, dashes and the cadence phase over a hashed
        // part of each cooldown, with a separate salt for each. Creatures spawned together
        // therefore start out of step. The final target boss instead gets fixed opening delays.
        if (authoredRun)
        {
            state.NextAttackTick = serverTick + SpawnStaggerOffset(
                entityId,
                AttackStaggerSalt,
                definition.AttackCooldownTicks);
            state.CadencePhase = (byte)SpawnStaggerOffset(entityId, CadenceStaggerSalt, 6);
            state.NextGrappleTick = serverTick + SpawnStaggerOffset(
                entityId,
                GrappleStaggerSalt,
                GrappleCooldownTicks(state));
            state.NextDashTick = serverTick + SpawnStaggerOffset(entityId, DashStaggerSalt, HunterDashCooldownTicks);
        }
        else if (IsFinalTargetBoss(slot.Archetype))
        {
            state.NextGrappleTick = serverTick + 120;
            state.NextDashTick = serverTick + 75;
            state.NextRageTick = serverTick + EclipseTempleBossConfig.RageOpeningDelayTicks;
            state.NextBlinkTick = serverTick + 480;
        }
        state.PreferredStandDistance = RangedFormationSolver.PreferredDistance(
            entityId,
            0,
            definition.PreferredMinRange,
            definition.PreferredMaxRange);
        // After the insert, the slot becomes Alive, the dormant and alive counts each move by one,
        // and the creature order and spatial index are marked for rebuild.
        _creatures.Add(entityId, state);
        if (IsFinalTargetBoss(slot.Archetype))
        {
            _bossEntityId = entityId;
        }
        _slotStates[slot.SlotId] = SpawnSlotState.Alive;
        _dormantCount--;
        _aliveCreatureCount++;
        _creatureOrderDirty = true;
        _creatureSpatialDirty = true;
    }

    /// <summary>
    /// Outside timed evolving stages one to three, every creature gets the signature skill with a
    /// window of 0. Inside them, the stage's SpecialSkillSteps picks a percent and a window, and
    /// the stage enum value minus one indexes the blueprint stages. Elite and Boss creatures always
    /// get the skill plus one extra window tick. A Normal creature gets it only when its hashed
    /// 0–99 roll is below the percent, so 30 lets rolls 0–29 through.
    /// </summary>
    private (bool HasSignatureSkill, uint SignatureWindowTicks) ResolveSignatureSkill(
        SpawnSlotDefinition slot,
        CreatureRank rank)
    {
        if (!IsAuthoredTimedRun
            || !_stageByGroup.TryGetValue(slot.GroupId, out DungeonStageSlot stage)
            || stage is < DungeonStageSlot.StageOne or > DungeonStageSlot.StageThree)
        {
            return (true, 0);
        }

        (int typicalPercent, uint bossWindowTicks) = EvolvingDungeonCatalog.SpecialSkillProfile(
            _evolvingBlueprint.Stages[(int)stage - 1].SpecialSkillSteps);
        uint hashedWindowTicks = rank == CreatureRank.Normal ? bossWindowTicks : bossWindowTicks + 1u;
        uint roll = EvolvingDungeonCatalog.Mix32(
            RunId ^ slot.SlotId * 0x045D_9F3Bu ^ SignatureSalt) % 100u;
        return (rank != CreatureRank.Normal || roll < typicalPercent, hashedWindowTicks);
    }

    /// <summary>
    /// True for an evolving dungeon whose run has started; a run start tick of 0 means the run has
    /// not started.
    /// </summary>
    private bool IsAuthoredTimedRun =>
        _dungeonKind == DungeonKind.Evolving && _runStartedAtTick != 0;

    /// <summary>
    /// Target dungeons rank by slot: the final boss is Boss, and the ThresholdWarden and listed
    /// elite slots are Elite. Timed evolving stages one to three roll the rank through
    /// CreatureRankPolicy using the stage's elite percent.
    /// </summary>
    private CreatureRank ResolveRank(SpawnSlotDefinition slot)
    {
        if (_dungeonKind == DungeonKind.Target && IsFinalTargetBoss(slot.Archetype))
        {
            return CreatureRank.Boss;
        }
        if (_dungeonKind == DungeonKind.Target)
        {
            return slot.Archetype == CreatureArchetype.ThresholdWarden || _targetEliteSlots.Contains(slot.SlotId)
                ? CreatureRank.Elite
                : CreatureRank.Normal;
        }
        if (_dungeonKind != DungeonKind.Evolving || _runStartedAtTick == 0
            || !_stageByGroup.TryGetValue(slot.GroupId, out DungeonStageSlot stage)
            || stage is < DungeonStageSlot.StageOne or > DungeonStageSlot.Inferno)
        {
            return CreatureRank.Normal; // Arena and grandfathered non-authored creatures stay Normal.
        }

        if (stage == DungeonStageSlot.Inferno)
        {
            // Selected Stage 4 target is Boss; all other spawnable Stage 4 creatures are Elite.
            return slot.SlotId == _finaleBossSlotId ? CreatureRank.Boss : CreatureRank.Elite;
        }
        byte elitePercent = _evolvingBlueprint.Stages[(int)stage - 1].ElitePercent;
        return CreatureRankPolicy.Resolve(RunId, slot.SlotId, elitePercent, true);
    }

    /// <summary>
    /// Returns a rescaled copy of the definition built with with-expressions; the final target boss
    /// is returned unchanged.
    /// </summary>
    private CreatureDefinition ApplyStageScaling(CreatureDefinition definition, byte groupId)
    {
        if (IsFinalTargetBoss(definition.Archetype))
        {
            return definition; // Authored encounter contract owns Stage 4 Boss stats.
        }
        if (_dungeonKind == DungeonKind.Target)
        {
            DungeonStageSlot stage = _stageByGroup.GetValueOrDefault(groupId);
            // Stage two gets its own minion health scale, and stage three shares one with Inferno.
            // Any other stage value uses MinionHealthScale.
            float stageMultiplier = stage == DungeonStageSlot.StageTwo ? EclipseTempleContentCatalog.StageTwoMinionHealthScale : stage is DungeonStageSlot.StageThree or DungeonStageSlot.Inferno ? EclipseTempleContentCatalog.StageThreeMinionHealthScale : EclipseTempleContentCatalog.MinionHealthScale;
            definition = definition with
            {
                MaxHealth = (ushort)Math.Max(1f, MathF.Round(definition.MaxHealth * stageMultiplier)),
                Damage = (ushort)Math.Max(1f, MathF.Round(definition.Damage * EclipseTempleContentCatalog.MinionDamageScale)),
                Speed = definition.Speed * EclipseTempleContentCatalog.MinionSpeedScale,
                AttackCooldownTicks = (uint)Math.Max(
                    1f,
                    MathF.Round(definition.AttackCooldownTicks * EclipseTempleContentCatalog.MinionCooldownScale))
            };
            if (definition.Archetype == CreatureArchetype.ThresholdWarden)
            {
                return definition; // Existing boss scaling owns the exploration Warden.
            }
            (float speed, float health, float damage, float cooldown) =
                _stageByGroup.TryGetValue(groupId, out DungeonStageSlot scaledStage)
                    ? scaledStage switch
                    {
                        DungeonStageSlot.StageOne => (1.16f, 1.55f, 1.18f, 0.9f),
                        DungeonStageSlot.StageTwo => (1.28f, 1.9f, 1.32f, 0.8f),
                        DungeonStageSlot.StageThree => (1.38f, 2.35f, 1.48f, 0.72f),
                        _ => (1.38f, 2.7f, 1.48f, 0.72f)
                    }
                    : (1f, 1f, 1f, 1f);
            // Archetype profiles lower health and damage for ranged and support types. They
            // multiply with the stage tuple, so a Spitter in stage two ends at base ×
            // StageTwoMinionHealthScale × 1.9 × 0.7 health. A group without a stage gets stage
            // factors of 1. Inferno shares stage three's factors except for health, which is 2.7.
            float healthProfile = definition.Archetype switch
            {
                CreatureArchetype.Spitter or CreatureArchetype.VeilSpitter => 0.7f,
                CreatureArchetype.ArcaneMage or CreatureArchetype.EclipseWeaver => 0.62f,
                CreatureArchetype.SupportShaman or CreatureArchetype.TwilightCantor => 0.78f,
                _ => 1f
            };
            float damageProfile = definition.Archetype switch
            {
                CreatureArchetype.Spitter
                    or CreatureArchetype.ArcaneMage
                    or CreatureArchetype.VeilSpitter
                    or CreatureArchetype.EclipseWeaver => 0.82f,
                CreatureArchetype.SupportShaman or CreatureArchetype.TwilightCantor =>
                    0.9f,
                _ => 1f
            };
            // This second pass compounds on the first one, and hunters also get
            // MeleeSpeedMultiplier.
            return definition with
            {
                MaxHealth = (ushort)Math.Clamp(
                    MathF.Round(definition.MaxHealth * health * healthProfile),
                    1,
                    ushort.MaxValue),
                Speed = definition.Speed * speed * (definition.Archetype
                    is CreatureArchetype.SwiftHunter or CreatureArchetype.CrescentHunter
                    ? EclipseTempleContentCatalog.MeleeSpeedMultiplier
                    : 1f),
                Damage = (ushort)Math.Clamp(MathF.Round(definition.Damage * damage * damageProfile), 1, ushort.MaxValue),
                AttackCooldownTicks = Math.Max(1, (uint)MathF.Round(definition.AttackCooldownTicks * cooldown))
            };
        }
        // Every other dungeon kind scales only groups staged at StageOne or later, even without a
        // run start. The sums below cover the first stageIndex blueprint stages, capped at the
        // stage count.
        if (!_stageByGroup.TryGetValue(groupId, out DungeonStageSlot stageSlot)
            || stageSlot < DungeonStageSlot.StageOne)
        {
            return definition;
        }

        int stageIndex = Math.Min((int)stageSlot, _evolvingBlueprint.Stages.Count);
        int speedSteps = 0;
        int healthSteps = 0;
        int damageSteps = 0;
        int frequencySteps = 0;
        EditableModifierFlags modifiers = EditableModifierFlags.None;
        for (int index = 0; index < stageIndex; index++)
        {
            EditableStageDefinition stage = _evolvingBlueprint.Stages[index];
            speedSteps += stage.SpeedSteps;
            healthSteps += stage.HealthSteps;
            damageSteps += stage.DamageSteps;
            frequencySteps += stage.AttackFrequencySteps;
            modifiers |= stage.Modifiers;
        }
        // Speed grows 10% per step plus 12% for Haste: steps of 1 and 2 with Haste give 1 + 0.3 +
        // 0.12 = 1.42.
        float speedMultiplier = (1f + speedSteps * 0.1f
            + (modifiers.HasFlag(EditableModifierFlags.Haste)
                ? 0.12f
                : 0f));
        // Population sums the creature counts of every blueprint stage, not only the stages
        // reached.
        int population = _evolvingBlueprint.Stages.Sum(stage => stage.CreatureCount);
        float healthMultiplier = (1f + healthSteps * 0.15f
            + (modifiers.HasFlag(EditableModifierFlags.Fortify)
                ? 0.18f
                : 0f))
            * EvolvingDungeonCatalog.LevelHealthScale(_evolvingBlueprint.Level)
            * EvolvingDungeonCatalog.PopulationHealthScale(population);
        float damageMultiplier = (1f + damageSteps * 0.15f
            + (modifiers.HasFlag(EditableModifierFlags.Frenzy)
                ? 0.15f
                : 0f))
            * EvolvingDungeonCatalog.LevelDamageScale(_evolvingBlueprint.Level)
            * EvolvingDungeonCatalog.PopulationDamageScale(population);
        // The 0.55 floor applies before the level scale: 6 frequency steps with Aggression give 1
        // − 0.6 − 0.12 = 0.28, which is raised to 0.55.
        float cooldownMultiplier = Math.Max(
            0.55f,
            1f - frequencySteps * 0.1f
                - (modifiers.HasFlag(EditableModifierFlags.Aggression)
                    ? 0.12f
                    : 0f))
            * EvolvingDungeonCatalog.LevelCooldownScale(_evolvingBlueprint.Level);
        return definition with
        {
            MaxHealth = (ushort)Math.Clamp(
                MathF.Round(definition.MaxHealth * healthMultiplier),
                1,
                ushort.MaxValue),
            Speed = definition.Speed * speedMultiplier,
            Damage = (ushort)Math.Clamp(
                MathF.Round(definition.Damage * damageMultiplier),
                1,
                ushort.MaxValue),
            AttackCooldownTicks = Math.Max(
                1,
                (uint)MathF.Round(definition.AttackCooldownTicks * cooldownMultiplier))
        };
    }

    /// <summary>
    /// Without a timed evolving run, the fixed set includes Aggression. In a timed run, unstaged
    /// groups and stages past three get the same base set without Aggression. Stages one to three
    /// add the modifiers of the first (int)stageSlot blueprint stages.
    /// </summary>
    private EditableModifierFlags StageModifiersForGroup(byte groupId)
    {
        if (_dungeonKind != DungeonKind.Evolving || _runStartedAtTick == 0)
        {
            return EditableModifierFlags.Aggression
                | EditableModifierFlags.HunterDash
                | EditableModifierFlags.HeavyShockwave
                | EditableModifierFlags.SporeVolley
                | EditableModifierFlags.ChillingSpores;
        }
        if (!_stageByGroup.TryGetValue(groupId, out DungeonStageSlot stageSlot)
            || stageSlot is < DungeonStageSlot.StageOne or > DungeonStageSlot.StageThree)
        {
            return EditableModifierFlags.HunterDash
                | EditableModifierFlags.HeavyShockwave
                | EditableModifierFlags.SporeVolley
                | EditableModifierFlags.ChillingSpores;
        }
        EditableModifierFlags active = EditableModifierFlags.HunterDash
            | EditableModifierFlags.HeavyShockwave
            | EditableModifierFlags.SporeVolley
            | EditableModifierFlags.ChillingSpores;
        for (int index = 0; index < (int)stageSlot; index++)
        {
            active |= _evolvingBlueprint.Stages[index].Modifiers;
        }
        return active;
    }
}
