/*
 * Resolves each player's ability command in this part of the dungeon simulation and advances the
 * world by one server tick. ResolveAbility runs a fixed chain of gates, from sequence and catalog
 * through phase, run state, aim, cooldown and mana, then spends resources and creates the
 * ability's projectile, ground area, beam or player state. Every outcome, accepted or rejected, is
 * queued in _abilityResolutions through the local Resolve helper or RejectAbility. Tick captures a
 * lag-compensation frame, processes commands and then runs the simulation steps in a fixed order,
 * stopping early once the run leaves the Active phase or a drop award is pending. UpdateTimedRun,
 * PullNextWaveForward and BeginTimedStage move timed runs through their stages and waves.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    private AbilityResolution ResolveAbility(long peerId, AbilityCommand rawCommand, uint serverTick)
    {
        var command = AbilityValidator.Sanitize(rawCommand);
        // A missing player is reported as Dead. Resolve looks the player up again and so fills in
        // zero mana, zero cooldown and a zero position.
        if (!_players.TryGetValue(peerId, out var player))
        {
            return Resolve(AbilityResult.Dead, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero);
        }

        // A command that is not newer than the last resolved sequence is dropped. The sequence is
        // recorded just below, before the catalog check, so a command with an unknown ability id
        // still uses up its sequence number.
        if (player.HasAbilitySequence && !SequenceMath.IsNewer(command.Sequence, player.ResolvedAbilitySequence))
        {
            return Resolve(AbilityResult.StaleSequence, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero);
        }

        player.HasAbilitySequence = true;
        player.ResolvedAbilitySequence = command.Sequence;

        SharedAbilityDefinition definition = default;
        if (!AbilityCatalog.TryGet(command.AbilityId, out definition))
        {
            return Resolve(AbilityResult.InvalidAbility, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero);
        }

        // Only the beam accepts a Release. The reply carries the beam id read before StopBeam,
        // because StopBeam cancels the beam owned by the player.
        if (command.Phase == AbilityCommandPhase.Release)
        {
            if (command.AbilityId != AbilityCatalog.ArcaneBeamId) { return Resolve(AbilityResult.InvalidPhase, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero); }
            var releasedId = player.ActiveBeamEntityId;
            StopBeam(player, serverTick, EntityExitReason.Cancelled);
            return Resolve(AbilityResult.Accepted, releasedId, player.Position, player.Aim, player.Position);
        }

        // Any other press cancels a running beam before the run, alive, cooldown and mana gates.
        // The beam therefore stops even when the new ability is rejected later on.
        if (command.AbilityId != AbilityCatalog.ArcaneBeamId && player.ActiveBeamEntityId != 0)
        {
            StopBeam(player, serverTick, EntityExitReason.Cancelled);
        }

        if (Phase != DungeonRunPhase.Active)
        {
            return Resolve(AbilityResult.RunNotActive, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero);
        }

        if (!player.IsAlive)
        {
            return Resolve(AbilityResult.Dead, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero);
        }

        if (_dungeonKind == DungeonKind.Pvp && !_pvpCombatActive)
        {
            return Resolve(AbilityResult.MatchLocked, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero);
        }

        if (_dungeonKind == DungeonKind.Pvp && !IsAtOrAfter(serverTick, player.InvulnerableUntilTick))
        {
            return Resolve(AbilityResult.SpawnProtected, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero);
        }

        // Only direction and ground-point abilities check the aim, and they check the raw command
        // rather than the sanitized copy.
        if ((definition.TargetMode == AbilityTargetMode.Direction || definition.TargetMode == AbilityTargetMode.GroundPoint) &&
            !AbilityValidator.HasValidDirection(rawCommand))
        {
            return Resolve(AbilityResult.InvalidAim, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero);
        }

        if (!IsAtOrAfter(serverTick, player.CooldownFor(command.AbilityId)))
        {
            return Resolve(AbilityResult.Cooldown, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero);
        }

        if (command.AbilityId == AbilityCatalog.ArcaneBeamId && player.ActiveBeamEntityId != 0)
        {
            return Resolve(AbilityResult.AlreadyActive, player.ActiveBeamEntityId, player.Position, player.Aim, player.Position);
        }

        // The catalog cost is multiplied by ManaScale to match the fixed-point ManaFixed pool. The
        // ZephyrStep rune makes Flame Dash free.
        var manaCost = definition.ManaCost * AbilityCatalog.ManaScale;
        if (command.AbilityId == AbilityCatalog.FlameDashId && player.HasRune(RuneKind.ZephyrStep)) { manaCost = 0; }
        // The beam only needs some mana left, not its full cost. The cost is still subtracted at
        // the spend step below.
        if (command.AbilityId == AbilityCatalog.ArcaneBeamId)
        {
            if (player.ManaFixed <= 0) { return Resolve(AbilityResult.InsufficientMana, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero); }
        }
        else if (player.ManaFixed < manaCost)
        {
            return Resolve(AbilityResult.InsufficientMana, 0, NetVector2.Zero, NetVector2.Zero, NetVector2.Zero);
        }

        player.ManaFixed -= manaCost;
        // The cooldown is stored as an absolute tick. With the BlinkStep rune, Flame Dash uses the
        // rune cooldown in place of the catalog value.
        var cooldownTicks = command.AbilityId == AbilityCatalog.FlameDashId && player.HasRune(RuneKind.BlinkStep) ? FlameDashAbilityConfig.RuneCooldownTicks : definition.CooldownTicks;
        player.SetCooldown(command.AbilityId, serverTick + cooldownTicks);
        // An aim of length 0.5 or more (squared length 0.25) is normalized and used. A shorter or
        // zero aim falls back to the player's stored aim, so normalizing a near-zero vector is
        // avoided.
        var direction = command.Aim.LengthSquared >= 0.25f
            ? command.Aim.Normalized()
            : player.Aim;

        var origin = player.Position;
        var clientTarget = command.TargetPosition;
        // When the client viewed an earlier tick and history for that tick exists, abilities cast
        // from castOrigin start at the player's historical position instead of the current one.
        var rewindTicks = ResolveRewindTicks(command.ViewServerTick, serverTick);
        var castOrigin = rewindTicks > 0
                     && TryGetHistoricalPlayer(command.ViewServerTick, player.PeerId, serverTick, out var historicalOrigin)
            ? historicalOrigin.Position
            : player.Position;
        var spawnedEntityId = 0u;

        switch (command.AbilityId)
        {
            case AbilityCatalog.PrimaryId:
                spawnedEntityId = NextAbilityEntityId();
                // Dispersion gets run id, player entity id and command sequence as inputs, so the
                // same command gives the same spread.
                direction = ProjectileDispersion.Apply(direction, PrimaryAbilityConfig.ProjectileSpeed, RunId, PlayerEntityId(player.PeerId), command.Sequence, true).Direction;
                origin = castOrigin;
                // The visual id comes from the first owned rune in the order Primary,
                // PiercingSpark, Markstone, SeekerBolt, FrostBolt, Contagion. Without any of
                // these, the default PrimaryAbilityConfig.VisualId is used.
                var primaryProjectile = new ProjectileState(
                    spawnedEntityId,
                    player.PeerId,
                    true,
                    origin,
                    direction * PrimaryAbilityConfig.ProjectileSpeed,
                    1_135f,
                    PrimaryAbilityConfig.ProjectileRadius,
                    PrimaryAbilityConfig.Damage,
                    player.HasRune(RuneKind.Primary) ? (ushort)204 :
                        player.HasRune(RuneKind.PiercingSpark) ? (ushort)207 :
                        player.HasRune(RuneKind.Markstone) ? (ushort)213 :
                        player.HasRune(RuneKind.SeekerBolt) ? (ushort)225 :
                        player.HasRune(RuneKind.FrostBolt) ? (ushort)219 :
                        player.HasRune(RuneKind.Contagion) ? (ushort)228 :
                        PrimaryAbilityConfig.VisualId,
                    AbilityCatalog.PrimaryId,
                    serverTick,
                    MagicDamageCategory.Normal,
                    true,
                    player.HasRune(RuneKind.FrostBolt) ? RuneCrafting.ScaleTicks(RuneLevelOneConfig.FrostBoltSlowTicks, player.SocketPotency(AbilityCatalog.PrimaryId)) : 0,
                    false,
                    player.HasRune(RuneKind.PiercingSpark) ? RuneLevelOneConfig.PiercingSparkExtraTargets : 0,
                    0,
                    0f,
                    player.HasRune(RuneKind.SeekerBolt) ? player.SocketPotency(AbilityCatalog.PrimaryId) : 0f);
                // The projectile is stored only when CatchUpPrimaryProjectile returns false. The
                // dirty flag marks the projectile order for rebuilding after the insert.
                if (!CatchUpPrimaryProjectile(primaryProjectile, player, command.ViewServerTick, serverTick, rewindTicks))
                {
                    _projectiles.Add(spawnedEntityId, primaryProjectile);
                    _projectileOrderDirty = true;
                }
                // The reported target uses the same 1_135f distance passed to the projectile
                // above, along the dispersed direction.
                clientTarget = origin + direction * 1_135f;
                break;
            case AbilityCatalog.ShieldId:
                // All shield rune flags are overwritten on each cast, so runes from an earlier
                // shield do not carry over. ShieldFromAlly is cleared because this shield is the
                // player's own.
                player.ShieldRuneActive = player.HasRune(RuneKind.Aegis);
                player.ShieldPulseWardActive = player.HasRune(RuneKind.PulseWard);
                player.ShieldBulwarkActive = player.HasRune(RuneKind.Bulwark);
                player.ShieldFromAlly = false;
                var shieldPotency = player.SocketPotency(AbilityCatalog.ShieldId);
                // Aegis or Bulwark use the rune duration scaled by socket potency. Otherwise the
                // catalog shield duration applies.
                player.ShieldEndsAtTick = serverTick +
                    (player.ShieldRuneActive || player.ShieldBulwarkActive
                        ? RuneCrafting.ScaleTicks(RuneLevelOneConfig.AegisDurationTicks, shieldPotency)
                        : ShieldAbilityConfig.DurationTicks);
                if (player.ShieldPulseWardActive)
                {
                    var wardRadius = RuneCrafting.ScaleLength(RuneLevelOneConfig.PulseWardRadius, shieldPotency);
                    foreach (var candidate in _creatures.Values)
                    {
                        // Distances are compared squared against radius squared to avoid a square
                        // root. Dead creatures are skipped.
                        if (candidate.State != CreatureAiState.Dead && (candidate.Position - player.Position).LengthSquared <= wardRadius * wardRadius)
                        {
                            candidate.Impulse = ImpulseField.Clamp(candidate.Impulse + (candidate.Position - player.Position).Normalized() * (RuneCrafting.ScaleLength(RuneLevelOneConfig.PulseWardPushDistance, shieldPotency) * RuneLevelOneConfig.PushSpeedPerPixel));
                            candidate.SlowEndsAtTick = serverTick + RuneCrafting.ScaleTicks(RuneLevelOneConfig.PulseWardSlowTicks, shieldPotency);
                            candidate.ApplyVulnerability(player.PeerId, serverTick, shieldPotency, HunterDashCooldownTicks);
                        }
                    }
                    if (_dungeonKind == DungeonKind.Pvp)
                    {
                        foreach (var opponent in _players.Values)
                        {
                            if (!opponent.IsAlive || opponent.Team == player.Team) { continue; }
                            var offset = opponent.Position - player.Position;
                            // The lower bound of 0.01 on the squared offset skips opponents
                            // standing on the caster, whose zero offset cannot be normalized.
                            if (offset.LengthSquared <= wardRadius * wardRadius && offset.LengthSquared >= 0.01f)
                            {
                                opponent.Impulse += offset.Normalized() * RuneCrafting.ScaleLength(RuneLevelOneConfig.PulseWardPushDistance, shieldPotency) * PvpBalanceConfig.DisplacementMultiplier * RuneLevelOneConfig.PushSpeedPerPixel;
                                // The scaled slow is multiplied by the PvP control multiplier,
                                // rounded, and floored at one tick, so a pulse always slows for at
                                // least one tick.
                                opponent.ApplySlow(serverTick, (uint)Math.Max(1f, MathF.Round(RuneCrafting.ScaleTicks(RuneLevelOneConfig.PulseWardSlowTicks, shieldPotency) * PvpBalanceConfig.ControlDurationMultiplier)));
                            }
                        }
                    }
                }
                foreach (var ally in _players.Values)
                {
                    // The ally shield reaches every other living player in range. In PvP the enemy
                    // team is excluded.
                    if (ally.PeerId == player.PeerId || !ally.IsAlive || (_dungeonKind == DungeonKind.Pvp && ally.Team != player.Team)) { continue; }
                    if ((ally.Position - player.Position).LengthSquared <= ShieldAbilityConfig.AllyRadius * ShieldAbilityConfig.AllyRadius) { ally.ApplyAllyShield(serverTick); }
                }
                clientTarget = player.Position;
                break;
            case AbilityCatalog.FireNovaId:
                // The ground target is clipped from castOrigin, and the nova's origin becomes that
                // clipped point.
                clientTarget = ClipGroundTarget(castOrigin, command.TargetPosition, direction);
                spawnedEntityId = NextAbilityEntityId();
                _groundAreas.Add(spawnedEntityId, new GroundAreaState(spawnedEntityId, player.PeerId, clientTarget, serverTick, serverTick + FireNovaAbilityConfig.TelegraphTicks, player.HasRune(RuneKind.IceNova), player.HasRune(RuneKind.VolcanicNova), player.HasRune(RuneKind.SparkNova), player.HasRune(RuneKind.ChainNova), player.HasRune(RuneKind.VortexNova), player.SocketPotency(AbilityCatalog.FireNovaId)));
                _groundAreaOrderDirty = true;
                origin = clientTarget;
                break;
            case AbilityCatalog.InfernoVolleyId:
                spawnedEntityId = NextAbilityEntityId();
                player.UltimateCastEntityId = spawnedEntityId;
                player.UltimateEndsAtTick = serverTick + InfernoVolleyAbilityConfig.DurationTicks;
                player.NextUltimateShotTick = serverTick;
                player.UltimateShotsFired = 0;
                // The volley seed mixes run id, player entity id and sequence, so the shot pattern
                // can be reproduced.
                player.UltimateSeed = Mix32(RunId ^ PlayerEntityId(player.PeerId) ^ command.Sequence);
                player.UltimateInitialOrigin = castOrigin;
                if (rewindTicks > 0 && TryFindHistoricalUltimateTarget(command.ViewServerTick, serverTick, castOrigin, out var historicalTarget))
                {
                    player.UltimateInitialTargetEntityId = historicalTarget.EntityId;
                    player.UltimateInitialTargetPosition = historicalTarget.Position;
                }
                else
                {
                    player.UltimateInitialTargetEntityId = 0;
                    player.UltimateInitialTargetPosition = NetVector2.Zero;
                }
                player.UltimateRuneActive = player.HasRune(RuneKind.Inferno) || player.HasRune(RuneKind.SunLance) || player.HasRune(RuneKind.HunterStar);
                player.UltimateHunterActive = player.HasRune(RuneKind.HunterStar);
                // The Inferno rune replaces the base duration with its scaled duration.
                if (player.HasRune(RuneKind.Inferno))
                {
                    player.UltimateEndsAtTick = serverTick + RuneCrafting.ScaleTicks(RuneLevelOneConfig.InfernoDurationTicks, player.SocketPotency(AbilityCatalog.InfernoVolleyId));
                    player.NextUltimateShotTick = serverTick;
                }
                // MeteorFall outranks SunLance, which outranks Inferno, when picking the shot
                // count and interval.
                var ultimateEffectiveTotalShots = player.HasRune(RuneKind.MeteorFall) ? RuneLevelOneConfig.MeteorFallShotCount : player.HasRune(RuneKind.SunLance) ? RuneLevelOneConfig.SunLanceShotCount : player.HasRune(RuneKind.Inferno) ? RuneLevelOneConfig.InfernoShotCount : InfernoVolleyAbilityConfig.ShotCount;
                var ultimateEffectiveFireIntervalTicks = player.HasRune(RuneKind.MeteorFall) ? RuneLevelOneConfig.MeteorFallShotIntervalTicks : player.HasRune(RuneKind.SunLance) ? 60u : player.HasRune(RuneKind.Inferno) ? RuneLevelOneConfig.InfernoShotIntervalTicks : InfernoVolleyAbilityConfig.ShotIntervalTicks;
                // The shots span (shots − 1) × interval + 1 ticks. For example, 5 shots 10 ticks
                // apart take 41 ticks. The end tick is only ever moved later to fit all shots,
                // never earlier.
                var ultimateEffectiveDurationTicks = (ultimateEffectiveTotalShots - 1u) * ultimateEffectiveFireIntervalTicks + 1u;
                var ultimateShotsEnd = serverTick + ultimateEffectiveDurationTicks;
                if (IsAtOrAfter(ultimateShotsEnd, player.UltimateEndsAtTick))
                {
                    player.UltimateEndsAtTick = ultimateShotsEnd;
                }
                clientTarget = player.Position;
                break;
            case AbilityCatalog.FlameDashId:
                player.DashDirection = direction;
                // BlinkStep sets a fixed 600-unit distance and doubles dash speed. The reported
                // target is the unobstructed end point.
                var blinkDistance = player.HasRune(RuneKind.BlinkStep) ? 600f : FlameDashAbilityConfig.Distance;
                player.DashSpeedMultiplier = player.HasRune(RuneKind.BlinkStep) ? 2f : 1f;
                player.DashRemaining = blinkDistance;
                player.DashEndsAtTick = serverTick + FlameDashAbilityConfig.DurationTicks;
                clientTarget = player.Position + direction * blinkDistance;
                break;
            case AbilityCatalog.ArcaneBeamId:
                spawnedEntityId = NextAbilityEntityId();
                player.Aim = direction;
                player.LastAimInputTick = serverTick;
                player.ActiveBeamEntityId = spawnedEntityId;
                // The first pulse comes sooner by the rewind, with at least one tick. For example,
                // with a 10-tick interval and 3 rewind ticks, the first pulse lands 7 ticks after
                // the cast.
                player.NextBeamPulseTick = serverTick + Math.Max(1u, ArcaneBeamAbilityConfig.PulseIntervalTicks - rewindTicks);
                var actualEnd = castOrigin + direction * ArcaneBeamAbilityConfig.MuzzleOffset;
                origin = actualEnd;
                // The view tick is passed only when rewinding. Zero means no rewind.
                _beams.Add(spawnedEntityId, new BeamState(spawnedEntityId, player.PeerId, actualEnd, direction, serverTick, player.HasRune(RuneKind.Beam), player.HasRune(RuneKind.PrismBeam), player.HasRune(RuneKind.FocusPrism), player.HasRune(RuneKind.SiphonBeam), player.HasRune(RuneKind.TridentBeam), rewindTicks > 0 ? command.ViewServerTick : 0));
                clientTarget = actualEnd + direction * ArcaneBeamAbilityConfig.Range;
                break;
        }

        // The rune snapshot is stored only for entities that actually exist. A primary shot
        // resolved during catch-up, or a dash or shield with id 0, gets no entry.
        if (spawnedEntityId != 0 && (_projectiles.ContainsKey(spawnedEntityId) || _groundAreas.ContainsKey(spawnedEntityId) || _beams.ContainsKey(spawnedEntityId)))
        {
            _entityRunes[spawnedEntityId] = player.Socket(command.AbilityId);
        }
        EmitRuneEffect(player, command.AbilityId, RuneEffectKind.Cast, PlayerEntityId(peerId), spawnedEntityId, origin, clientTarget, serverTick);
        return Resolve(AbilityResult.Accepted, spawnedEntityId, origin, direction, clientTarget);

        // Every result, including rejections, passes through here and is queued. The owner lookup
        // is repeated so that mana, cooldown and position reflect the state after spending.
        AbilityResolution Resolve(AbilityResult code, uint entityId, NetVector2 resolvedOrigin, NetVector2 resolvedDirection, NetVector2 resolvedTarget)
        {
            _players.TryGetValue(peerId, out var owner);
            var resolution = new AbilityResolution(
                peerId,
                command.Sequence,
                command.AbilityId,
                command.Phase,
                code,
                owner?.ManaRounded ?? 0,
                owner?.CooldownFor(command.AbilityId) ?? 0,
                entityId,
                serverTick,
                resolvedOrigin,
                resolvedDirection,
                resolvedTarget,
                owner?.Position ?? NetVector2.Zero);
            _abilityResolutions.Enqueue(resolution);
            return resolution;
        }
    }

    /// <summary>
    /// This overload reports ability id 1 with the Press phase.
    /// </summary>
    public AbilityResolution RejectAbility(long peerId, uint sequence, AbilityResult code, uint serverTick = 0)
        => RejectAbility(peerId, sequence, 1, AbilityCommandPhase.Press, code, serverTick);

    public AbilityResolution RejectAbility(long peerId, uint sequence, ushort abilityId, AbilityCommandPhase phase, AbilityResult code, uint serverTick = 0)
    {
        // The last resolved sequence only moves forward, but a resolution is queued even for a
        // stale or unknown peer.
        if (_players.TryGetValue(peerId, out var player) &&
            (!player.HasAbilitySequence || SequenceMath.IsNewer(sequence, player.ResolvedAbilitySequence)))
        {
            player.HasAbilitySequence = true;
            player.ResolvedAbilitySequence = sequence;
        }
        var resolution = new AbilityResolution(
            peerId,
            sequence,
            abilityId,
            phase,
            code,
            player?.ManaRounded ?? 0,
            player?.CooldownFor(abilityId) ?? 0,
            0,
            serverTick,
            NetVector2.Zero,
            NetVector2.Zero,
            NetVector2.Zero,
            player?.Position ?? NetVector2.Zero);
        _abilityResolutions.Enqueue(resolution);
        return resolution;
    }

    public void Tick(uint serverTick, float delta)
    {
        // While drop awards are pending, run completion is retried every SpawnStaggerPercent ticks
        // and no simulation runs.
        if (_pendingRunDropAwards is not null)
        {
            if (serverTick >= _pendingRuneRetryAtTick)
            {
                _pendingRuneRetryAtTick = serverTick + SpawnStaggerPercent;
                CompleteRun(_pendingRuneCompletionTick, _pendingRuneCompletionReason);
            }
            return;
        }

        // The frame is captured before any state changes, so rewound casts later on see positions
        // from the start of this tick.
        CaptureLagCompensationFrame(serverTick);
        ExpireEnvironmentalHazards(serverTick);
        if (_players.Count == 0)
        {
            // Once the run has been empty for the grace period, it resets to Town. The empty timer
            // then restarts from this tick, so another reset follows only after a further grace
            // period.
            if (_hasEmptySinceTick && Elapsed(_emptySinceTick, serverTick) >= EmptyRunGraceTicks)
            {
                ResetRun(serverTick, true, DungeonRunPhase.Town);
                _emptySinceTick = serverTick;
                _hasEmptySinceTick = true;
            }
            return;
        }

        // A failed run still resolves queued commands so clients get replies, but nothing is
        // simulated.
        if (Phase == DungeonRunPhase.Failed) { ProcessAbilityCommands(serverTick); return; }

        ProcessAbilityCommands(serverTick);
        if (Phase != DungeonRunPhase.Active || _pendingRunDropAwards is not null) { return; }

        // PvP skips timed stages, revives, creature groups and hazards, and does nothing until
        // combat is unlocked.
        if (_dungeonKind == DungeonKind.Pvp)
        {
            if (!_pvpCombatActive) { return; }
            UpdateDisconnectedPlayers(serverTick);
            SimulateDashes(serverTick);
            RegenerateResources(delta);
            RespawnPlayers(serverTick);
            SimulatePvpStatusEffects(serverTick);
            SimulateGroundAreas(serverTick);
            SimulateUltimateVolleys(serverTick);
            SimulateMeteorStrikes(serverTick);
            SimulateBeams(serverTick);
            SimulateProjectiles(serverTick, delta);
            SimulatePlayerImpulses(serverTick, delta);
            ExpirePlayerAbilityStates(serverTick);
            return;
        }

        // Each of these steps can end the run, so the phase is checked again before the next one.
        UpdateTimedRun(serverTick);
        if (Phase != DungeonRunPhase.Active) { return; }

        UpdateDisconnectedPlayers(serverTick);
        if (Phase != DungeonRunPhase.Active) { return; }

        ProcessDownedAndRevives(serverTick);
        if (Phase != DungeonRunPhase.Active) { return; }

        SimulateDashes(serverTick);
        RegenerateResources(delta);
        RespawnPlayers(serverTick);

        ActivateGroups(serverTick);
        SimulateStatusEffects(serverTick);
        // Any step that kills the last enemy can leave a drop award pending, which stops the rest
        // of the tick.
        if (_pendingRunDropAwards is not null) { return; }
        SimulateGroundAreas(serverTick);
        if (_pendingRunDropAwards is not null) { return; }
        SimulateUltimateVolleys(serverTick);
        if (_pendingRunDropAwards is not null) { return; }
        SimulateMeteorStrikes(serverTick);
        if (_pendingRunDropAwards is not null) { return; }
        SimulateBeams(serverTick);
        if (_pendingRunDropAwards is not null) { return; }
        SimulateCreatures(serverTick, delta);
        if (Phase == DungeonRunPhase.Active)
        {
            // The creature index is rebuilt after creatures move and before projectiles test hits
            // against it.
            RebuildCreatureSpatialIndex();
            SimulateProjectiles(serverTick, delta);
        }

        if (_pendingRunDropAwards is not null) { return; }

        SimulateEnvironmentalHazards(serverTick);
        SimulatePlayerImpulses(serverTick, delta);
        ExpirePlayerAbilityStates(serverTick);
    }

    private void UpdateTimedRun(uint serverTick)
    {
        // A start tick of zero means the timed run has not started.
        if (_runStartedAtTick == 0) { return; }
        // The elapsed time uses unsigned subtraction. The stage is the latest threshold reached:
        // OvertimeStartsAtTick gives Inferno, 10_800 gives StageThree, and StageDurationTicks
        // gives StageTwo.
        var elapsed = serverTick - _runStartedAtTick;
        DungeonStageSlot target =
            elapsed >= EvolvingDungeonCatalog.OvertimeStartsAtTick ? DungeonStageSlot.Inferno :
            elapsed >= 10_800 ? DungeonStageSlot.StageThree :
            elapsed >= EvolvingDungeonCatalog.StageDurationTicks ? DungeonStageSlot.StageTwo :
            DungeonStageSlot.StageOne;
        // Target dungeons do not advance by time. Other kinds move only forward, since
        // BeginTimedStage ignores stages that are not later.
        if (_dungeonKind != DungeonKind.Target && target > _currentStage) { BeginTimedStage(target, serverTick); }
        PullNextWaveForward(serverTick);
        // Clearing the current stage starts the next one early, whatever the timer shows.
        if (_currentStage is DungeonStageSlot.StageOne or DungeonStageSlot.StageTwo && IsStageCleared(_currentStage))
        {
            BeginTimedStage((DungeonStageSlot)((byte)_currentStage + 1), serverTick);
        }
        else if (_currentStage == DungeonStageSlot.StageThree && IsStageCleared(DungeonStageSlot.StageThree))
        {
            BeginTimedStage(DungeonStageSlot.Inferno, serverTick);
        }
        // The timed evolving run fails when its run timer elapses.
        if (_dungeonKind == DungeonKind.Evolving && IsAtOrAfter(serverTick, _runEndsAtTick)) { Fail(serverTick, DungeonCompletionReason.SurvivalTimerElapsed); }
    }

    private void PullNextWaveForward(uint serverTick)
    {
        var nextGroup = (byte)0;
        var nextTick = 0u;
        var hasNext = false;
        var occupiedMonsters = 0;
        foreach (var scheduled in _scheduledGroupReleaseTicks)
        {
            var groupId = scheduled.Key;
            var releaseTick = scheduled.Value;
            // Only groups of the current stage are considered.
            if (!_stageByGroup.TryGetValue(groupId, out var stage) || stage != _currentStage) { continue; }
            // For groups already due: if one is still spawning or queued, or has a locked slot,
            // nothing is pulled forward this tick. Otherwise its slots that are not dead are added
            // to the occupied count.
            if (IsAtOrAfter(serverTick, releaseTick)) { var activeGroup = _spawningGroupId; if (activeGroup == groupId || _queuedActivationGroups.Contains(groupId)) { return; } if (_slotsByGroup.TryGetValue(groupId, out var slots)) { foreach (var slot in slots) { var state = _slotStates[slot.SlotId]; if (state == SpawnSlotState.Locked) { return; } if (state != SpawnSlotState.Dead) { occupiedMonsters++; } } } continue; }
            // Among groups not yet due, this keeps the one with the earliest release tick,
            // comparing with wrap-aware sequence math.
            if (!hasNext || SequenceMath.IsNewer(nextTick, releaseTick))
            {
                hasNext = true;
                nextGroup = groupId;
                nextTick = releaseTick;
            }
        }
        // If at most WaveOverlapThreshold monsters remain alive, the earliest pending group is
        // released at this tick. For example, with a threshold of 4 and 3 live monsters, the next
        // wave releases now.
        if (hasNext && occupiedMonsters <= WaveOverlapThreshold) { _scheduledGroupReleaseTicks[nextGroup] = serverTick; }
    }

    private void BeginTimedStage(DungeonStageSlot stage, uint serverTick)
    {
        // Repeated or backward stage requests are ignored, which keeps a stage from being
        // scheduled twice.
        if (stage <= _currentStage) { return; }
        _currentStage = stage;
        if (_dungeonKind == DungeonKind.Target && stage == DungeonStageSlot.Inferno) { DissolveTargetDungeonMinionsForBoss(serverTick); }
        // The hazard timer restarts from the start of the stage. StageOne is never scheduled here.
        _nextHazardTick = serverTick + SpawnStaggerPercent;
        if (stage is DungeonStageSlot.StageTwo or DungeonStageSlot.StageThree or DungeonStageSlot.Inferno) { ScheduleStage(stage, serverTick); }
    }
}
