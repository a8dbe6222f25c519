/*
 * Applies damage to players and runs the life cycle after it: death, downed time, revives,
 * respawns, disconnect timeouts and regeneration. It also resets a run, places spawns and hands
 * out ids. DamagePlayer is the main path. It resolves who gets credit, applies PvP gating and
 * magic damage, applies shield mitigation, subtracts health, records stats and queues a combat
 * event. Rune follow-ups then run, and focus and mark call DamagePlayer again with rune triggers
 * suppressed so they cannot chain. A death sets downed and respawn timers, and in co-op the run
 * fails once no player is alive. Tick checks use wraparound-safe subtraction, and the entity order
 * lists are rebuilt, sorted by id, only when their dirty flag is set.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using System.Runtime;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    /// <summary>
    /// The damage argument is only the starting amount: in PvP a magic request replaces it, and
    /// shields then scale it. creditedPlayerId, when nonzero, takes priority over the source entity
    /// for finding the attacking player.
    /// </summary>
    private void DamagePlayer(PlayerState player, uint sourceEntityId, ushort damage, uint serverTick, ushort abilityId, DamageKind damageKind, long creditedPlayerId = 0, MagicDamageRequest? magicRequest = null, bool suppressRuneTriggers = false, DeathImpactProfile deathImpact = DeathImpactProfile.Standard)
    {
        var source = creditedPlayerId != 0 ? _players.GetValueOrDefault(creditedPlayerId) : ResolvePlayerSource(sourceEntityId);
        // Contagion is taken from the target only for an unsuppressed primary-ability hit whose
        // source has the Contagion rune. Otherwise it stays default, which means no contagion.
        var contagion = suppressRuneTriggers || abilityId != AbilityCatalog.PrimaryId
            || source?.HasRune(RuneKind.Contagion) != true
                ? default
                : player.CaptureContagion(serverTick, source.PeerId);
        // If nothing was captured but the same rune conditions hold, a fresh seed is built
        // instead. The flag remembers this so the seed is applied to the target further down.
        bool startedContagionLocally = contagion.Kind == default(RuneEffectKind)
            && !suppressRuneTriggers
            && abilityId == AbilityCatalog.PrimaryId
            && source?.HasRune(RuneKind.Contagion) == true;
        if (startedContagionLocally) contagion = CreateContagionSeed(source!, sourceEntityId, serverTick);
        var flags = CombatEventFlags.None;
        if (_dungeonKind == DungeonKind.Pvp)
        {
            // A PvP hit is dropped without any event unless combat is active, the source is an
            // enemy player on another team, and the source is alive and past its own
            // invulnerability.
            if (!_pvpCombatActive || source is null || source.PeerId == player.PeerId || source.Team == player.Team ||
                !source.IsAlive || !IsAtOrAfter(serverTick, source.InvulnerableUntilTick)) return;
            if (magicRequest is { } casterRequest)
            {
                // Vulnerability raises base damage by 22% times potency. For example, base 50 with
                // potency 1 gives 50 × 1.22, which rounds to 61, and the result is never below 1.
                var vulnerableRequest = player.IsVulnerableTo(source.PeerId, serverTick) ? casterRequest with { BaseDamage = (ushort)Math.Max(1f, MathF.Round(casterRequest.BaseDamage * (1f + 0.22000003f * player.VulnerabilityPotency))) } : casterRequest;
                // Spark only affects ability ids 1 and 6. It is cleared once used, so its crit
                // bonus applies to a single hit.
                if (!suppressRuneTriggers && player.IsSparkedFor(source.PeerId, serverTick) && abilityId is
                    1 or 6)
                {
                    vulnerableRequest = vulnerableRequest with { CriticalChanceBonusPercent = vulnerableRequest.CriticalChanceBonusPercent + (int)MathF.Round(RuneLevelOneConfig.SparkCriticalChanceBonus * player.SparkPotency) };
                    player.ClearSpark();
                }
                var magic = ResolveMagicDamage(source, vulnerableRequest, sourceEntityId, PlayerEntityId(player.PeerId), abilityId, serverTick);
                damage = magic.Amount;
                flags = magic.Flags;
            }
            // The PvP multiplier applies to magic and plain damage alike, with a floor of 1. The
            // checked cast throws if the scaled value no longer fits in a ushort.
            damage = checked((ushort)Math.Max(1, MathF.Round(damage * PvpBalanceConfig.PlayerDamageMultiplier)));
            creditedPlayerId = source.PeerId;
        }
        // This check runs after the PvP gate, so in co-op it is the only gate: dead or
        // still-invulnerable targets take nothing.
        if (!player.IsAlive || !IsAtOrAfter(serverTick, player.InvulnerableUntilTick)) return;

        // Mitigated values are kept apart from the incoming damage and flags. Everything after
        // this point, including spillover, works from the mitigated amount.
        var storedFlags = flags;
        var storedDamage = damage;
        if (player.IsShieldedAt(serverTick))
        {
            // Retaliation stacks grow by one per shielded hit and stop at RetaliationMaxStacks.
            if (player.HasRune(RuneKind.RetaliationCore) || player.ShieldBulwarkActive)
                player.RetaliationStacks = (byte)Math.Min(RuneLevelOneConfig.RetaliationMaxStacks, player.RetaliationStacks + 1);
            // The first active shield type wins, in this order: bulwark, rune shield, pulse ward,
            // ally shield, then the default shield. Midpoints round away from zero and the floor
            // is 1, so a shielded hit still lands.
            storedDamage = checked((ushort)Math.Max(
                1,
                MathF.Round(damage * (player.ShieldBulwarkActive ? RuneLevelOneConfig.BulwarkDamageMultiplier : player.ShieldRuneActive ? ShieldAbilityConfig.RuneDamageMultiplier : player.ShieldPulseWardActive ? RuneLevelOneConfig.PulseWardDamageMultiplier : player.ShieldFromAlly ? ShieldAbilityConfig.AllyDamageMultiplier : ShieldAbilityConfig.DamageMultiplier), MidpointRounding.AwayFromZero)));
            storedFlags |= CombatEventFlags.ShieldMitigated;
        }

        // Damage is clamped to remaining health so stats and the event show only what was really
        // dealt. For example, health 30 against 50 damage records 30 and leaves health at 0.
        ushort actualDamage = Math.Min(player.Health, storedDamage);
        player.Health = (ushort)(player.Health - actualDamage);
        bool defeated = player.Health == 0;
        if (defeated) storedFlags = storedFlags.WithDeathImpact(ResolveDeathImpact(
            sourceEntityId, abilityId, damageKind, deathImpact));
        // Damage taken is counted per source rank. Any rank other than elite or boss counts as
        // normal.
        switch (SourceRankOf(sourceEntityId))
        {
            case CreatureRank.Elite: RunDamageToPlayersElite += actualDamage; break;
            case CreatureRank.Boss: RunDamageToPlayersBoss += actualDamage; break;
            default: RunDamageToPlayersNormal += actualDamage; break;
        }
        _combatEvents.Enqueue(new CombatEvent(
            NextCombatEventId(), serverTick, sourceEntityId, PlayerEntityId(player.PeerId),
            abilityId, damageKind, player.Position, actualDamage, defeated,
            storedFlags, creditedPlayerId, magicRequest?.Category ?? MagicDamageCategory.Normal));

        if (contagion.Kind != default(RuneEffectKind) && source is not null)
        {
            // A contagion started by this hit is attached to the target and shown only if the
            // target survives. Spreading is attempted either way.
            if (startedContagionLocally && !defeated)
            {
                player.ReceiveContagion(contagion, source.PeerId);
                EmitRuneEffect(
                    source, AbilityCatalog.PrimaryId, contagion.Kind, sourceEntityId, PlayerEntityId(player.PeerId), player.Position,
                    player.Position, serverTick, 0, contagion.EndsAtTick - serverTick);
            }
            SpreadPvpContagion(player, source, serverTick, contagion);
        }

        // An unsuppressed Inferno Volley crit adds one hunter stack to the source while its
        // ultimate hunter is active, up to HunterMaxStacks.
        if (!suppressRuneTriggers && abilityId == AbilityCatalog.InfernoVolleyId
            && source is not null && source.UltimateHunterActive
            && storedFlags.HasFlag(CombatEventFlags.CriticalHit))
        {
            source.HunterCriticalStacks = (byte)Math.Min(
                RuneLevelOneConfig.HunterMaxStacks, source.HunterCriticalStacks + 1);
        }

        if (!defeated)
        {
            if (!suppressRuneTriggers && source is not null)
            {
                if (abilityId == AbilityCatalog.PrimaryId && source.HasRune(RuneKind.Markstone))
                    player.ApplyMark(source.PeerId, serverTick, source.SocketPotency(AbilityCatalog.PrimaryId));
                // The pattern binds before &&, so focus is only checked for Fire Nova or Inferno
                // Volley hits.
                bool wasFocused = abilityId is AbilityCatalog.FireNovaId or AbilityCatalog.InfernoVolleyId &&
                    player.HasFocus(source.PeerId, serverTick);
                if (wasFocused)
                {
                    // Focus is cleared before the recursive call so it is used up once. The
                    // spillover is 35% of the damage dealt times potency; for example, 40 with
                    // potency 1 gives 14.
                    player.ClearFocus();
                    var spillover = (ushort)Math.Max(1, MathF.Round(
                        actualDamage * 0.35000002f * player.FocusPotency));
                    var spilloverRequest = new MagicDamageRequest(
                        spillover,
                        MagicDamageCategory.Combo, false, true, false, 0);
                    // The nested hit is suppressed, so it cannot trigger focus, mark, contagion or
                    // hunter stacks again. It goes back through PvP scaling and the shield.
                    DamagePlayer(
                        player, sourceEntityId, spillover, serverTick, abilityId, DamageKind.Normal,
                        source.PeerId, spilloverRequest, suppressRuneTriggers: true);
                }
                // A mark placed by a primary hit is used by any other ability. A critical hit
                // leaves the mark in place, so it can trigger again.
                bool markWasApplied = abilityId != AbilityCatalog.PrimaryId &&
                    player.IsMarkedFor(source.PeerId, serverTick);
                if (markWasApplied)
                {
                    if (!storedFlags.HasFlag(CombatEventFlags.CriticalHit)) player.ClearMark();
                    ushort markDamage = RuneCrafting.Scale(RuneLevelOneConfig.MarkComboDamage, player.MarkPotency);
                    var markRequest = new MagicDamageRequest(
                        markDamage, MagicDamageCategory.Combo, false, true, false, 0);
                    DamagePlayer(
                        player, sourceEntityId, markDamage, serverTick, abilityId, DamageKind.Normal,
                        source.PeerId, markRequest, suppressRuneTriggers: true);
                }
            }

            // Survivors stop here, and everything below handles death only.
            return;
        }

        player.IsAlive = false;
        if (_dungeonKind == DungeonKind.Pvp)
        {
            // PvP has no downed/revive state.
            player.IsDowned = false;
            player.DownedUntilTick = 0;
            player.RespawnAtTick = serverTick + PvpBalanceConfig.RespawnDelayTicks;
        }
        else
        {
            // In co-op the respawn timer starts only after the downed window ends, which leaves
            // the party time to revive.
            player.IsDowned = true;
            player.DownedUntilTick = serverTick + DownedDurationTicks;
            player.RespawnAtTick = player.DownedUntilTick + RespawnDelayTicks;
        }
        StopBeam(player, serverTick, EntityExitReason.Cancelled);
        player.ClearTransientAbilities();
        if (_dungeonKind == DungeonKind.Pvp)
            TerminateOwnedAbilityEntities(player.PeerId, serverTick);
        if (_dungeonKind == DungeonKind.Pvp) return;
        // Downed players have IsAlive false, so a party that is entirely downed or dead fails the
        // run. PvP never fails this way.
        if (!_players.Values.Any(candidate => candidate.IsAlive)) Fail(serverTick);
    }

    private void RestoreBlueprintAfterReplay()
    {
        // The blueprint is only swapped back for a checkpoint replay that saved one. Clearing the
        // saved copy makes any later call do nothing.
        if (_attemptKind != DungeonAttemptKind.CheckpointReplay || _blueprintBeforeReplay is null) return;
        _evolvingBlueprint = _blueprintBeforeReplay;
        _blueprintBeforeReplay = null;
    }

    private void Fail(uint serverTick, DungeonCompletionReason reason = DungeonCompletionReason.PartyDefeated)
    {
        // Fail only acts on an active run, so repeated deaths in the same tick cannot overwrite
        // the completion reason.
        if (Phase != DungeonRunPhase.Active) return;
        _completionReason = reason;
        Phase = DungeonRunPhase.Failed;
        ResultEndsAtTick = 0;
        TerminateAllAbilityEntities(serverTick);
        RestoreBlueprintAfterReplay();
    }

    private void RespawnPlayers(uint serverTick)
    {
        foreach (var player in _players.Values)
        {
            // Downed players are skipped, so a co-op player respawns only after
            // ProcessDownedAndRevives has ended their downed window and RespawnAtTick is reached.
            if (!player.IsConnected || player.IsAlive || player.IsDowned ||
                !IsAtOrAfter(serverTick, player.RespawnAtTick)) continue;
            if (_dungeonKind == DungeonKind.Pvp)
            {
                player.SpawnPosition = SelectPvpRespawn(player);
                player.Restore(serverTick, true, true);
            }
            else player.Restore(serverTick, true);
        }
    }

    private void ProcessDownedAndRevives(uint serverTick)
    {
        // Ending an expired downed window is what makes the player eligible for RespawnPlayers,
        // whose timer already counts past this point.
        foreach (var player in _players.Values)
            if (player.IsDowned && IsAtOrAfter(serverTick, player.DownedUntilTick))
            {
                player.IsDowned = false;
                player.DownedUntilTick = 0;
            }
        // The keys are copied to an array because entries are removed during the loop.
        foreach (var actorPeerId in _reviveAttempts.Keys.ToArray())
        {
            var attempt = _reviveAttempts[actorPeerId];
            // A revive is interrupted if either player is gone or disconnected, the target is no
            // longer downed, the actor has lost health since starting, has moved more than 1 unit
            // from the start point, or is out of ReviveRange.
            if (!_players.TryGetValue(actorPeerId, out var actor) ||
                !_players.TryGetValue(attempt.TargetPeerId, out var target) ||
                !actor.IsAlive || !actor.IsConnected || !target.IsDowned || !target.IsConnected ||
                actor.Health < attempt.ActorHealth ||
                (actor.Position - attempt.ActorStart).Length > 1f ||
                (actor.Position - target.Position).Length > ReviveRange)
            {
                _reviveAttempts.Remove(actorPeerId);
                _coopActionResults.Enqueue(new CoopActionResolution(actorPeerId,
                    new CoopActionResultMessage(
                        attempt.Sequence, CoopActionKind.BeginRevive,
                        CoopActionResultCode.Interrupted, PlayerEntityId(attempt.TargetPeerId), 0)));
            }
            else if (Elapsed(attempt.StartedAtTick, serverTick) >= ReviveHoldTicks)
            {
                // The revive completes once the hold has lasted ReviveHoldTicks with no
                // interruption, and the result reports that duration.
                ReviveDownedPlayer(target, serverTick);
                _reviveAttempts.Remove(actorPeerId);
                _coopActionResults.Enqueue(new CoopActionResolution(actorPeerId,
                    new CoopActionResultMessage(
                        attempt.Sequence, CoopActionKind.BeginRevive,
                        CoopActionResultCode.Completed, PlayerEntityId(attempt.TargetPeerId), ReviveHoldTicks)));
            }
        }
    }

    private void ReviveDownedPlayer(PlayerState target, uint serverTick)
    {
        if (!target.IsDowned) return;
        target.IsAlive = true;
        target.IsDowned = false;
        target.DownedUntilTick = 0;
        target.RespawnAtTick = 0;
        // Integer math gives 40% of max health rounded down, with a floor of 1. For example, max
        // 125 gives 50 and max 2 gives 1.
        target.Health = checked((ushort)Math.Max(1, target.MaxHealthValue * 40 / 100));
        // The revived player then gets 120 ticks of invulnerability.
        target.InvulnerableUntilTick = serverTick + 120u;
    }

    private void UpdateDisconnectedPlayers(uint serverTick)
    {
        bool playerDied = false;
        foreach (var player in _players.Values)
            if (!player.IsConnected && player.IsAlive && player.DisconnectedAtTick != 0 &&
                Elapsed(player.DisconnectedAtTick, serverTick) >= DisconnectProtectionTicks)
            {
                player.IsAlive = false;
                player.Health = 0;
                player.RespawnAtTick = serverTick + RespawnDelayTicks;
                player.ClearTransientAbilities();
                playerDied = true;
            }
        if (!IsPvp && playerDied && !_players.Values.Any(player => player.IsAlive)) Fail(serverTick);
    }

    private static void HealPlayer(PlayerState player, int rawHealing)
    {
        if (!player.IsAlive || rawHealing <= 0) return;
        // The sum is computed as int before clamping, so it cannot wrap past the ushort range.
        player.Health = (ushort)Math.Min(player.MaxHealthValue, player.Health + rawHealing);
    }

    private void RegenerateResources(float delta)
    {
        foreach (var player in _players.Values)
        {
            // Mana does not regenerate while the player has an active beam.
            if (player.IsAlive && player.ActiveBeamEntityId == 0)
                player.ManaFixed = Math.Min(player.MaxManaFixed, player.ManaFixed + AbilityCatalog.ManaRegenerationPerTick);
            if (player.IsAlive && player.Health < player.MaxHealthValue)
            {
                // Health regenerates in fixed-point steps: progress builds up each tick and pays
                // out 1 HP per full HealthRegenerationScale, keeping the remainder. Progress is
                // reset while the player is dead or at full health.
                player.HealthRegenerationProgress += AbilityCatalog.HealthRegenerationPerTick;
                if (player.HealthRegenerationProgress >= AbilityCatalog.HealthRegenerationScale)
                {
                    HealPlayer(player, 1);
                    player.HealthRegenerationProgress -= AbilityCatalog.HealthRegenerationScale;
                }
            }
            else player.HealthRegenerationProgress = 0;
        }
    }

    private void PreparePlayerOrder(
        List<PlayerState> destination, bool aliveOnly)
    {
        destination.Clear();
        foreach (var player in _players.Values)
            if (!aliveOnly || player.IsAlive && player.IsConnected) destination.Add(player);
        destination.Sort(static (left, right) => left.PeerId.CompareTo(right.PeerId));
    }

    private void PrepareCreatureOrder()
    {
        // The list is only rebuilt when something set the dirty flag. It leaves out dead creatures
        // and is sorted by entity id.
        if (!_creatureOrderDirty) return;
        _creatureOrder.Clear();
        foreach (var creature in _creatures.Values)
            if (creature.State != CreatureAiState.Dead) _creatureOrder.Add(creature);
        _creatureOrder.Sort(static (left, right) =>
            left.EntityId.CompareTo(right.EntityId));
        _creatureOrderDirty = false;
    }

    private void PrepareProjectileOrder()
    {
        if (!_projectileOrderDirty) return;
        _projectileOrder.Clear();
        foreach (var projectile in _projectiles.Values) _projectileOrder.Add(projectile);
        _projectileOrder.Sort(static (left, right) =>
            left.EntityId.CompareTo(right.EntityId));
        _projectileOrderDirty = false;
    }

    private void PrepareGroundAreaOrder()
    {
        if (!_groundAreaOrderDirty) return;
        _groundAreaOrder.Clear();
        foreach (var area in _groundAreas.Values) _groundAreaOrder.Add(area);
        _groundAreaOrder.Sort(static (left, right) =>
            left.EntityId.CompareTo(right.EntityId));
        _groundAreaOrderDirty = false;
    }

    private void ResetRun(uint serverTick, bool keepPlayers, DungeonRunPhase nextPhase)
    {
        // RunId skips 0 when it wraps.
        RunId++;
        if (RunId == 0) RunId = 1;
        RunEliteSpawns = 0;
        RunBossSpawns = 0;
        RunEliteKills = 0;
        RunBossKills = 0;
        _runEliteKillTicksTotal = 0;
        _runBossKillTicksTotal = 0;
        RunHealthOrbsDropped = 0;
        RunHealthOrbsCollected = 0;
        RunDamageToPlayersNormal = 0;
        RunDamageToPlayersElite = 0;
        RunDamageToPlayersBoss = 0;
        RunTelegraphsResolved = 0;
        RunTelegraphsHit = 0;
        // Every encounter slot goes back to dormant and all per-run entities, queues and counters
        // are cleared. That is why all order and spatial dirty flags are raised.
        foreach (var slot in _encounter.Slots) _slotStates[slot.SlotId] = SpawnSlotState.Dormant;
        _dormantCount = _encounter.Slots.Count;
        _aliveCreatureCount = 0;
        _activatedGroups.Clear();
        _queuedActivationGroups.Clear();
        _spawningGroupId = null;
        _nextSpawnSlotIndex = 0;
        _nextSpawnBatchTick = 0;
        _creatures.Clear(); _projectiles.Clear(); _groundAreas.Clear();
        _meteorStrikes.Clear(); _landedMeteorIds.Clear(); _creatureOrderDirty = true; _creatureSpatialDirty = true;
        _projectileOrderDirty = true; _groundAreaOrderDirty = true; _beams.Clear();
        _environmentalHazards.Clear(); _expiredEnvironmentalHazardIds.Clear();
        _nextHazardTick = 0; _hazardSequence = 0;
        _scheduledGroups.Clear();
        _scheduledGroupReleaseTicks.Clear();
        _abilityResolutions.Clear();
        _combatEvents.Clear();
        _runeEffectEvents.Clear(); _entityRunes.Clear(); _runeProcCounts.Clear();
        _nextRuneEffectId = 1; _projectileTerminals.Clear();
        _playerMotionUpdates.Clear();
        _nextAbilityEntityId = 100000u;
        _nextCombatEventId = 1;
        foreach (var frame in _lagHistory) frame.Clear();
        ResultEndsAtTick = 0;
        LastCompletion = null;
        if (!keepPlayers) _players.Clear();
        else foreach (var player in _players.Values)
        {
            // Kept players are restored and a motion update is queued for each, so their new
            // positions are sent out.
            player.Restore(serverTick, true);
            _playerMotionUpdates.Enqueue(
                new PlayerMotionUpdate(player.PeerId, player.Position, false));
        }
        // A run with no players falls back to Town whatever nextPhase was asked for. Party size is
        // fixed only for an active run, clamped to between 1 and the protocol maximum.
        Phase = _players.Count > 0 ? nextPhase : DungeonRunPhase.Town;
        _runPartySize = Phase == DungeonRunPhase.Active ? Math.Clamp(_players.Count, 1, ProtocolConstants.MaxPartyMembers) : 1;
        _emptySinceTick = _players.Count == 0 ? serverTick : 0;
        _hasEmptySinceTick = _players.Count == 0;
    }

    private void AssignPlayerSpawns(Func<int, NetVector2> spawnForSlot)
    {
        // Spawn slots are given out in PeerId order, including disconnected players.
        PreparePlayerOrder(_playerOrder, false);
        for (int slot = 0; slot < _playerOrder.Count; slot++)
            _playerOrder[slot].SpawnPosition = spawnForSlot(slot);
    }

    private void AssignPvpInitialSpawns()
    {
        foreach (var team in new[] { PvpTeam.Red, PvpTeam.Blue })
        {
            // Within each team, players sorted by peer id take candidates in order. There must be
            // at least as many candidates as team members.
            var candidates = PvpArenaDefinition.SpawnCandidates(_pvpTeams.Count, team);
            var players = _pvpTeams.Where(pair => pair.Value == team)
                .Select(pair => pair.Key).Order().ToArray();
            for (int i = 0; i < players.Length; i++)
                _players[players[i]].SpawnPosition = candidates[i];
        }
    }

    private NetVector2 SelectPvpRespawn(PlayerState player)
    {
        var candidates = PvpArenaDefinition.SpawnCandidates(_pvpTeams.Count, player.Team);
        var enemies = _players.Values.Where(value => value.IsAlive && value.Team != player.Team)
            .OrderBy(value => value.PeerId).ToArray();
        // This picks the candidate whose nearest living enemy is farthest away, using squared
        // distances. With no enemies every candidate scores MaxValue, so the first one is kept
        // because ties never replace it. The chosen point is then moved to the nearest walkable
        // spot.
        NetVector2 best = candidates[0]; float bestDistance = -1;
        for (int i = 0; i < candidates.Count; i++)
        {
            var candidate = candidates[i];
            float nearestEnemy = enemies.Length == 0 ? float.MaxValue : enemies.Min(
                enemy => (enemy.Position - candidate).LengthSquared);
            if (nearestEnemy > bestDistance) { bestDistance = nearestEnemy; best = candidate; }
        }
        return CurrentGeometry.FindNearestWalkable(best, MovementConfig.Default.CollisionRadius);
    }

    private uint NextAbilityEntityId()
    {
        var value = _nextAbilityEntityId++;
        // After the uint counter wraps, numbering restarts at 100000, so ability entity ids never
        // fall below that value.
        if (_nextAbilityEntityId < 100000u)
            _nextAbilityEntityId = 100000u;
        return value;
    }

    private uint NextCombatEventId()
    {
        var value = _nextCombatEventId++;
        // Event ids skip 0 when the counter wraps.
        if (_nextCombatEventId == 0) _nextCombatEventId = 1;
        return value;
    }

    /// <summary>
    /// Player entity ids have the high bit set on the low 32 bits of the peer id; for example, peer
    /// 5 becomes 0x80000005.
    /// </summary>
    private static uint PlayerEntityId(long peerId) => 0x80000000u | (uint)peerId;
    private static uint Elapsed(uint start, uint current) => current - start;
    /// <summary>
    /// Signed subtraction survives tick wraparound. For example, current 2 against target
    /// 0xFFFFFFFE gives 4, so the result is true. This holds while the two ticks are less than 2^31
    /// apart.
    /// </summary>
    private static bool IsAtOrAfter(uint current, uint target) => (int)(current - target) >= 0;

    /// <summary>
    /// Eight points at 45° steps on a circle of radius 30, since 21.213 is 30/√2.
    /// </summary>
    private static readonly NetVector2[] UltimateHardpoints =
    {
        new(0, -30), new(21.213f, -21.213f), new(30, 0), new(21.213f, 21.213f),
        new(0, 30), new(-21.213f, 21.213f), new(-30, 0), new(-21.213f, -21.213f)
    };

    private static readonly CreatureArchetype[] FinaleMixOrder =
    {
        CreatureArchetype.SwiftHunter, CreatureArchetype.Brute,
        CreatureArchetype.Spitter, CreatureArchetype.ArcaneMage,
        CreatureArchetype.SupportShaman
    };

    /// <summary>
    /// This is what ResolveMagicDamage returns, and DamagePlayer uses it in place of the incoming
    /// damage and flags.
    /// </summary>
    private readonly record struct ResolvedMagicDamage(ushort Amount, CombatEventFlags Flags);
}
