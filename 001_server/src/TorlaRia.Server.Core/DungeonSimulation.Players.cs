/*
 * Manages the people in one dungeon simulation. It handles their joining, leaving and
 * reconnecting, PvP arena setup, co-op revive requests, pose and aim input, rune inventory
 * commands, and reports on the evolving dungeon editor. Every per-player method looks the peer up
 * in the shared _players dictionary first, and quietly refuses when the peer is unknown. A PvP
 * match has a fixed order of calls: BeginPvpCountdown from Town, then StartPvpCombat once the
 * start tick arrives, then FinishPvpCombat. IsMovementAllowed and IsPvp read the flags this
 * sequence sets. The editor methods turn the blueprint and its checkpoints into the flat values
 * and percentages the editor messages carry.
 */
using System.Buffers.Binary;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Server.Core;

public sealed partial class DungeonSimulation
{
    /// <summary>Returns the editor stage that authored a live encounter slot.</summary>
    public DungeonStageSlot StageOfEncounterSlot(ushort slotId)
    {
        // A slot is valid only if it is in range and the list entry at that index carries the same
        // SlotId, so index and id must agree. Any other id falls back to the Base stage.
        if (slotId >= _encounter.Slots.Count || _encounter.Slots[slotId].SlotId != slotId)
        {
            return DungeonStageSlot.Base;
        }
        return _stageByGroup.GetValueOrDefault(_encounter.Slots[slotId].GroupId);
    }

    /// <summary>Returns the rank of one encounter slot.</summary>
    public CreatureRank RankOfEncounterSlot(ushort slotId)
    {
        // This uses the same index-and-id check as StageOfEncounterSlot, and an unknown slot
        // reports Normal rank.
        if (slotId >= _encounter.Slots.Count || _encounter.Slots[slotId].SlotId != slotId)
        {
            return CreatureRank.Normal;
        }
        return ResolveRank(_encounter.Slots[slotId]);
    }

    public DungeonGeometryDefinition Geometry => _geometry;

    /// <summary>
    /// Town always uses the town layout, even after a PvP match. A PvP run uses its chosen arena,
    /// or the Duel arena if none has been set yet.
    /// </summary>
    public DungeonGeometryDefinition CurrentGeometry => Phase switch
    {
        DungeonRunPhase.Town => TownDefinition.Default.Geometry,
        _ when _dungeonKind == DungeonKind.Pvp => _pvpGeometry ?? PvpArenaDefinition.Duel,
        _ => _geometry,
    };

    public bool IsPvp => _dungeonKind == DungeonKind.Pvp && Phase != DungeonRunPhase.Town;
    public bool PvpCombatActive => IsPvp && _pvpCombatActive;

    /// <summary>Starts a 1v1 or 2v2 arena in its spawn phase.</summary>
    public bool BeginPvpCountdown(IReadOnlyDictionary<long, PvpTeam> teams, uint startAtTick, uint serverTick)
    {
        if (Phase != DungeonRunPhase.Town) { return false; }
        // The teams must hold exactly 2 or 4 entries and match the current players one-to-one.
        // Every team must be Red or Blue, split evenly. For 4 players that means 2 Red and 2 Blue;
        // 3 Red and 1 Blue is rejected.
        if ((teams.Count != 2 && teams.Count != 4)
            || teams.Keys.Any(id => !_players.ContainsKey(id))
            || _players.Keys.Any(id => !teams.ContainsKey(id))
            || teams.Values.Any(team => team is not (PvpTeam.Red or PvpTeam.Blue))
            || teams.Values.Count(team => team == PvpTeam.Red) != teams.Count / 2
            || teams.Values.Count(team => team == PvpTeam.Blue) != teams.Count / 2)
        { return false; }

        // Teams, arena and kind are set before spawns are assigned and the run is reset, so both
        // of those steps see the PvP configuration.
        _pvpTeams.Clear();
        foreach (KeyValuePair<long, PvpTeam> pair in teams) { _pvpTeams[pair.Key] = pair.Value; }
        _pvpGeometry = PvpArenaDefinition.ForPlayerCount(teams.Count);
        _dungeonKind = DungeonKind.Pvp;
        _attemptKind = DungeonAttemptKind.Pvp;
        _completionReason = DungeonCompletionReason.None;
        _pvpCombatActive = false;
        AssignPvpInitialSpawns();
        ResetRun(serverTick, true, DungeonRunPhase.Active);
        // An arena has no creatures, so the encounter counters are emptied after the reset.
        _slotStates.Clear();
        _dormantCount = 0;
        _aliveCreatureCount = 0;
        _runStartedAtTick = startAtTick;
        // The match window runs from the agreed start tick for a fixed duration, not from the tick
        // of this call.
        _runEndsAtTick = startAtTick + PvpMatchSession.MatchDurationTicks;
        foreach (PlayerState player in _players.Values)
        {
            player.ConfigurePvp(_pvpTeams[player.PeerId]);
            // Each player gets a fresh state, and a motion update is queued so clients learn the
            // reassigned position.
            player.Restore(serverTick, false, false);
            _playerMotionUpdates.Enqueue(new PlayerMotionUpdate(player.PeerId, player.Position, false));
        }
        return true;
    }

    public bool StartPvpCombat(uint serverTick)
    {
        // Combat starts only once per countdown, and only when the current tick has reached the
        // run's start tick.
        if (!IsPvp || _pvpCombatActive || !IsAtOrAfter(serverTick, _runStartedAtTick)) { return false; }
        _pvpCombatActive = true;
        // Zeroing the invulnerability tick clears any protection window left from the spawn phase,
        // so damage applies at once.
        foreach (PlayerState player in _players.Values) { player.InvulnerableUntilTick = 0; }
        return true;
    }

    public void FinishPvpCombat(uint serverTick)
    {
        if (!IsPvp) { return; }
        // Ability entities end before each player's transient abilities are cleared. Because IsPvp
        // stays true, IsMovementAllowed blocks movement after this call.
        _pvpCombatActive = false; TerminateAllAbilityEntities(serverTick);
        foreach (PlayerState player in _players.Values) { player.ClearTransientAbilities(); }
    }
    /// <summary>
    /// Movement needs a known, living player and no pending run-drop awards. In PvP it also needs
    /// combat to be active, which freezes players during the countdown and after the finish.
    /// </summary>
    public bool IsMovementAllowed(long peerId) => _players.TryGetValue(peerId, out PlayerState? player)
        && player.IsAlive && _pendingRunDropAwards is null && (!IsPvp || _pvpCombatActive);
    public PvpTeam PvpTeamOf(long peerId) => _pvpTeams.GetValueOrDefault(peerId);
    public void AddPlayer(long peerId, NetVector2 spawnPosition)
    {
        // The requested spawn is snapped to walkable space in whichever geometry is current. A
        // repeated peer id replaces that peer's existing state, because the dictionary indexer
        // overwrites it.
        NetVector2 safeSpawn = CurrentGeometry.FindNearestWalkable(
            spawnPosition,
            MovementConfig.Default.CollisionRadius);
        _players[peerId] = new PlayerState(peerId, safeSpawn);
        // A player is present again, so any empty-room timer is cancelled.
        _emptySinceTick = 0;
        _hasEmptySinceTick = false;
        // The first arrival starts a waiting room's run; joining a town keeps it a town.
        if (Phase == DungeonRunPhase.Waiting)
        {
            Phase = DungeonRunPhase.Active;
        }

        // Arrivals define the party size until the encounter is sealed.
        if (Phase == DungeonRunPhase.Active && _activatedGroups.Count == 0 && _aliveCreatureCount == 0 && _spawningGroupId is null)
        {
            _runPartySize = Math.Clamp(_players.Count, 1, ProtocolConstants.MaxPartyMembers);
        }
    }

    public void RemovePlayer(long peerId, uint serverTick)
    {
        // The beam is stopped and abilities cleared while the state can still be reached; removing
        // an unknown peer is a no-op.
        if (_players.TryGetValue(peerId, out PlayerState? player))
        {
            StopBeam(player, serverTick, EntityExitReason.Cancelled);
            player.ClearTransientAbilities();
        }
        _players.Remove(peerId);
        // Unlike AddPlayer, a departure lowers the party size during any active run with players
        // left, even after the encounter is sealed.
        if (Phase == DungeonRunPhase.Active && _players.Count > 0)
        {
            _runPartySize = Math.Clamp(_players.Count, 1, ProtocolConstants.MaxPartyMembers);
        }

        // An empty room records when it became empty and skips the failure check below.
        if (_players.Count == 0)
        {
            _emptySinceTick = serverTick;
            _hasEmptySinceTick = true;
            return;
        }

        // If every remaining player in an active run is down, the run fails.
        if (!IsPvp && Phase == DungeonRunPhase.Active && !_players.Values.Any(player => player.IsAlive))
        {
            Fail(serverTick, DungeonCompletionReason.None);
        }
    }

    /// <summary>
    /// Returns false only for an unknown peer. Asking for the state the player is already in
    /// returns true and changes nothing.
    /// </summary>
    public bool SetPlayerConnected(long peerId, bool connected, uint serverTick)
    {
        if (!_players.TryGetValue(peerId, out PlayerState? player))
        {
            return false;
        }
        if (player.IsConnected == connected)
        {
            return true;
        }

        player.IsConnected = connected;
        if (!connected)
        {
            // Hold the disconnected player harmlessly in place for the protection window.
            StopBeam(player, serverTick, EntityExitReason.Cancelled);
            player.ClearTransientAbilities();
            player.DisconnectedAtTick = serverTick;
            // The tick addition wraps rather than throwing if it passes the uint maximum.
            unchecked
            {
                player.InvulnerableUntilTick = serverTick + DisconnectProtectionTicks;
            }
        }
        else
        {
            player.DisconnectedAtTick = 0;
            // A resumed client numbers its abilities from 1 again.
            player.HasAbilitySequence = false;
            player.ResolvedAbilitySequence = 0;
            // A dead player whose respawn time has passed is revived on reconnect with protection.
            // In PvP the player keeps ability cooldowns.
            if (!player.IsAlive && IsAtOrAfter(serverTick, player.RespawnAtTick))
            {
                player.Restore(serverTick, protect: true,
                    preserveCooldowns: _dungeonKind == DungeonKind.Pvp);
            }
        }
        return true;
    }

    public CoopActionResultMessage SubmitCoopAction(
        long actorPeerId,
        CoopActionMessage command,
        uint serverTick)
    {
        // The request is checked in this order: phase, then actor, then command kind, then target.
        // The first failure decides the code.
        CoopActionResultCode result = CoopActionResultCode.InvalidTarget;
        if (Phase != DungeonRunPhase.Active)
        {
            result = CoopActionResultCode.PhaseLocked;
        }
        else if (!_players.TryGetValue(actorPeerId, out PlayerState? actor) || !actor.IsAlive || !actor.IsConnected)
        {
            result = CoopActionResultCode.InvalidTarget;
        }
        else if (command.Kind == CoopActionKind.CancelRevive)
        {
            // Cancelling always reports Interrupted, even when no revive was in progress, because
            // removing a missing key does nothing.
            _reviveAttempts.Remove(actorPeerId);
            result = CoopActionResultCode.Interrupted;
        }
        else
        {
            // The target must carry the high bit, and the low 31 bits give the peer id. For
            // example, 0x80000005 names peer 5, while 0x00000005 is rejected as not a player.
            long targetPeerId = command.TargetEntityId & 0x7FFFFFFF;
            if ((command.TargetEntityId & 0x80000000) == 0 || targetPeerId == actorPeerId
                || !_players.TryGetValue(targetPeerId, out PlayerState? target)
                || !target.IsDowned || !target.IsConnected)
            {
                result = CoopActionResultCode.InvalidTarget;
            }
            else if ((actor.Position - target.Position).Length > ReviveRange)
            {
                result = CoopActionResultCode.OutOfRange;
            }
            else
            {
                // A new command supersedes any partner revive still in progress.
                _reviveAttempts[actorPeerId] = new ReviveAttempt(
                    command.Sequence, targetPeerId, serverTick, actor.Position, actor.Health);
                result = CoopActionResultCode.Accepted;
            }
        }
        // The same result is both queued for broadcast and returned to the caller. The trailing
        // field is always 0 here.
        CoopActionResultMessage resultMessage = new(
            command.Sequence, command.Kind, result, command.TargetEntityId, 0u);
        _coopActionResults.Enqueue(new CoopActionResolution(actorPeerId, resultMessage));
        return resultMessage;
    }

    public void UpdatePlayerPose(long peerId, NetVector2 position)
    {
        UpdatePlayerPose(peerId, position, NetVector2.Zero, 0, updateAim: false);
    }

    public void UpdatePlayerPose(long peerId, NetVector2 position, NetVector2 aim, uint inputTick)
    {
        UpdatePlayerPose(peerId, position, aim, inputTick, updateAim: true);
    }

    /// <summary>
    /// The position and the aim are checked separately, so a rejected position can still come with
    /// an accepted aim.
    /// </summary>
    private void UpdatePlayerPose(
        long peerId,
        NetVector2 position,
        NetVector2 aim,
        uint inputTick,
        bool updateAim)
    {
        if (_players.TryGetValue(peerId, out PlayerState? player) && player.IsAlive)
        {
            // Ignore positions reported mid-dash or outside walkable space.
            if (!player.IsDashing && CurrentGeometry.IsWalkable(position, MovementConfig.Default.CollisionRadius))
            {
                player.Position = position;
            }
            // The aim must be finite with a length of at least 0.5, which is why its squared
            // length is compared with 0.25. It must also be no older than the last aim accepted.
            // For example, (0.3, 0.3) has a squared length of 0.18 and is ignored. A
            // LastAimInputTick of 0 means no aim has been taken yet.
            if (updateAim && aim.IsFinite && aim.LengthSquared >= 0.25f
                && (player.LastAimInputTick == 0 || IsAtOrAfter(inputTick, player.LastAimInputTick)))
            {
                player.Aim = aim.Normalized();
                player.LastAimInputTick = inputTick;
            }
        }
    }

    public bool TryGetPlayer(long peerId, out PlayerCombatSnapshot snapshot)
    {
        if (_players.TryGetValue(peerId, out PlayerState? player))
        {
            snapshot = player.Snapshot();
            return true;
        }
        snapshot = default;
        return false;
    }
    public bool TrySetPlayerMagicDamageStats(long peerId, MagicDamageStats stats)
    {
        if (!_players.TryGetValue(peerId, out PlayerState? player)) { return false; }
        player.SetBaseMagicDamageStats(stats);
        return true;
    }
    public bool TryGetInventory(long peerId, out PlayerInventorySnapshot inventory)
    {
        if (_players.TryGetValue(peerId, out PlayerState? player))
        {
            inventory = player.InventorySnapshot();
            return true;
        }
        // On failure the caller gets an empty snapshot at revision 0 rather than null.
        inventory = new(0, Array.Empty<RuneStack>(), 0, Array.Empty<EquippedRune>());
        return false;
    }
    public bool RestoreInventory(long peerId, PlayerInventorySnapshot inventory)
    {
        if (!_players.TryGetValue(peerId, out PlayerState? player)) { return false; }
        // Older inventory forms are expanded first, then validated. The player's inventory changes
        // only when both steps succeed.
        PlayerInventorySnapshot? canonical = FinalDungeonRewardSettlement.ExpandLegacyInventory(inventory);
        if (canonical == null || !FinalDungeonRewardSettlement.IsValidInventory(canonical)) { return false; }
        player.RestoreInventory(canonical);
        return true;
    }
    /// <summary>Clears one player's rune inventory.</summary>
    public bool ClearRuneInventory(long peerId)
    {
        if (!_players.TryGetValue(peerId, out PlayerState? player)) { return false; }
        player.ClearRuneInventory();
        return true;
    }
    /// <summary>Returns the inventory only when its revision differs from the known one.</summary>
    public bool TryGetInventoryIfNewer(long peerId, uint knownRevision, out PlayerInventorySnapshot inventory)
    {
        if (_players.TryGetValue(peerId, out PlayerState? player) && player.InventoryRevision != knownRevision)
        {
            inventory = player.InventorySnapshot();
            return true;
        }
        inventory = new(knownRevision, Array.Empty<RuneStack>(), 0, Array.Empty<EquippedRune>());
        return false;
    }
    /// <summary>
    /// The checkpoint count is narrowed to a byte for the stamp.
    /// </summary>
    public DungeonEditorStateStamp GetEditorStateStamp() => new(
        _evolvingBlueprint.Revision,
        _evolvingBlueprint.Level,
        (byte)_checkpoints.Count,
        _evolvingBlueprint.IsCommitted ? DungeonBlueprintStatus.Locked : DungeonBlueprintStatus.Draft);
    public bool TryChangeRuneEquipment(long peerId, InventoryCommand command)
    {
        if (!_players.TryGetValue(peerId, out PlayerState? player))
        {
            return false;
        }
        // A move is allowed in any phase. Combining runes requires Town.
        if (command.Kind == InventoryCommandKind.Move)
        {
            return player.MoveRune(command.BagSlot, command.TargetSlot);
        }
        if (command.Kind == InventoryCommandKind.Combine)
        {
            return Phase == DungeonRunPhase.Town
                && player.CombineRunes(
                    command.BagSlot,
                    command.TargetSlot,
                    Mix32(RunId
                        ^ unchecked(PlayerEntityId(peerId) * 668265263u)
                        ^ player.InventoryRevision
                        ^ 0x6E624EB7u));
        }
        // Equip and Unequip require Town and an ability id known to AbilityCatalog. Any other
        // command kind is refused.
        if ((Phase != DungeonRunPhase.Town || command.Kind is not (InventoryCommandKind.Equip or InventoryCommandKind.Unequip))
            || AbilityCatalog.ToIndex(command.AbilityId) < 0)
        {
            return false;
        }
        return command.Kind == InventoryCommandKind.Equip
            ? player.EquipRune(command.AbilityId, command.BagSlot)
            : player.UnequipRune(command.AbilityId);
    }

    /// <summary>Grants, in town, every rune that unlocks the given ability.</summary>
    public bool TryGrantDeveloperRunes(long peerId, ushort abilityId)
    {
        if (Phase != DungeonRunPhase.Town || !_players.TryGetValue(peerId, out PlayerState? player))
        {
            return false;
        }
        bool granted = false;
        // Every RuneKind value is checked, so every rune bound to the ability is granted. The
        // result is true if at least one was.
        foreach (RuneKind kind in Enum.GetValues<RuneKind>())
        {
            if (RuneDefinition.For(kind).AbilityId == abilityId)
            {
                player.GrantRune(kind);
                granted = true;
            }
        }
        return granted;
    }
    public bool PlayerHasRune(long peerId, RuneKind kind) => _players.TryGetValue(peerId, out PlayerState? player) && player.HasRune(kind);
    public MagicDamageStats PlayerMagicDamageStats(long peerId) => _players.TryGetValue(peerId, out PlayerState? player) ? player.MagicDamageStats : MagicDamageStats.Neutral;
    public DungeonEditorStateMessage GetEditorState()
    {
        // Rune weights are recalculated first, so the eligibility and drop figures below use
        // current values.
        RecalculateRuneWeights();
        DungeonEditorValue[] draft = EditorValues(_evolvingBlueprint.Stages);
        // The released view shows the latest checkpoint's stages, or the catalog defaults when no
        // checkpoint exists.
        DungeonEditorValue[] released = EditorValues(_checkpoints.Count > 0
            ? _checkpoints[^1].Stages
            : EvolvingDungeonCatalog.DefaultStages);
        ushort difficulty = EvolvingDungeonCatalog.DifficultyPercentTenths(_evolvingBlueprint.SpentDifficulty);
        (int eliteKills, int eliteRequired) = ProjectedRankKills();
        int totalRuneWeight = 0;
        foreach (ushort weight in _runeWeights) { totalRuneWeight += weight; }
        // Rune slot index i corresponds to RuneKind i + 1. A type qualifies when its met
        // requirements reach its required count.
        int qualifiedRuneTypes = Enumerable.Range(0, _runeWeights.Length)
            .Count(index => RuneRequirementsMet(index + 1) >= RuneRequirementCount(index));
        ushort[] drops = RuneDropPolicy.SlotChances(
            _evolvingBlueprint.Level,
            difficulty,
            eliteKills,
            eliteRequired,
            qualifiedRuneTypes,
            totalRuneWeight > 0);
        DungeonRuneEligibility[] eligibility = new DungeonRuneEligibility[_runeWeights.Length];
        for (int runeSlot = 0; runeSlot < eligibility.Length; runeSlot++)
        {
            byte requiredUnits = (byte)RuneRequirementCount(runeSlot);
            ushort weight = _runeWeights[runeSlot];
            // The weight's share of the total is given in tenths of a percent. For example, a
            // weight of 30 out of 120 gives 250. With zero total weight every share is 0.
            ushort metTenths = totalRuneWeight > 0
                ? (ushort)Math.Clamp(Math.Round(weight * 1000.0 / totalRuneWeight), 0, 1000)
                : (ushort)0;
            eligibility[runeSlot] = new(
                (RuneKind)(runeSlot + 1),
                (byte)RuneRequirementsMet(runeSlot + 1),
                requiredUnits,
                weight,
                metTenths,
                RuneDropPolicy.FinalRuneChanceTenths(runeSlot, _runeWeights, drops));
        }
        // The first two drop chances are sent as separate fields, and the whole array is sent as
        // well.
        return new(
            _evolvingBlueprint.Revision,
            _evolvingBlueprint.Level,
            // A checkpoint replay plays an earlier level's blueprint.
            (byte)Math.Min(_checkpoints.Count, _evolvingBlueprint.Level),
            _evolvingBlueprint.IsCommitted ? DungeonBlueprintStatus.Locked : DungeonBlueprintStatus.Draft,
            EvolvingDungeonCatalog.RequiredDifficultyPointsForLevel(_evolvingBlueprint.Level),
            _evolvingBlueprint.SpentDifficulty,
            (ushort)_evolvingBlueprint.Stages.Sum(stage => stage.CreatureCount),
            draft, eligibility,
            (ushort)(EvolvingDungeonCatalog.RequiredDifficultyPercentForLevel(_evolvingBlueprint.Level) * 10),
            difficulty,
            drops[0],
            drops[1],
            drops,
            released,
            (ushort)Math.Round(
                (EvolvingDungeonCatalog.PopulationHealthScale(_evolvingBlueprint.Stages.Sum(stage => stage.CreatureCount)) - 1f)
                * 1_000f),
            (ushort)Math.Round(
                (EvolvingDungeonCatalog.PopulationDamageScale(_evolvingBlueprint.Stages.Sum(stage => stage.CreatureCount)) - 1f)
                * 1_000f));
    }
    private static DungeonEditorValue[] EditorValues(IReadOnlyList<EditableStageDefinition> stages)
    {
        // Each stage produces exactly 15 values: five creature counts and ten stage properties.
        List<DungeonEditorValue> values = new(stages.Count * 15);
        for (int slot = 0; slot < stages.Count; slot++)
        {
            EditableStageDefinition stage = stages[slot];
            // Stage slots are numbered from 1 in list order.
            DungeonStageSlot stageSlot = (DungeonStageSlot)(byte)(slot + 1);
            values.Add(new(stageSlot, 0, DungeonCreatureKind.FastHunter, DungeonEditorProperty.CreatureCount, stage.SwiftCount));
            values.Add(new(stageSlot, 0, DungeonCreatureKind.HeavyBrute, DungeonEditorProperty.CreatureCount, stage.BruteCount));
            values.Add(new(stageSlot, 0, DungeonCreatureKind.RangedSpitter, DungeonEditorProperty.CreatureCount, stage.SpitterCount));
            values.Add(new(stageSlot, 0, DungeonCreatureKind.ArcaneMage, DungeonEditorProperty.CreatureCount, stage.MageCount));
            values.Add(new(stageSlot, 0, DungeonCreatureKind.SupportShaman, DungeonEditorProperty.CreatureCount, stage.ShamanCount));
            values.Add(new(
                stageSlot,
                0,
                DungeonCreatureKind.None,
                DungeonEditorProperty.SpeedPercent,
                stage.SpeedSteps * 10));
            values.Add(new(
                stageSlot,
                0,
                DungeonCreatureKind.None,
                DungeonEditorProperty.MaxHealthPercent,
                stage.HealthSteps * 15));
            values.Add(new(
                stageSlot,
                0,
                DungeonCreatureKind.None,
                DungeonEditorProperty.DamagePercent,
                stage.DamageSteps * 15));
            values.Add(new(
                stageSlot,
                0,
                DungeonCreatureKind.None,
                DungeonEditorProperty.AttackFrequencyPercent,
                stage.AttackFrequencySteps * 10));
            values.Add(new(
                stageSlot,
                0,
                DungeonCreatureKind.None,
                DungeonEditorProperty.HazardFrequencyPercent,
                stage.HazardFrequencySteps * EvolvingDungeonCatalog.HazardFrequencyPercentPerStep));
            values.Add(new(
                stageSlot,
                0,
                DungeonCreatureKind.None,
                DungeonEditorProperty.HazardDamagePercent,
                stage.HazardDamageSteps * EvolvingDungeonCatalog.HazardDamagePercentPerStep));
            values.Add(new(
                stageSlot,
                0,
                DungeonCreatureKind.None,
                DungeonEditorProperty.StageModifiers,
                (ushort)stage.Modifiers));
            values.Add(new(stageSlot, 0, DungeonCreatureKind.None, DungeonEditorProperty.ElitePercent,
                stage.ElitePercent));
            values.Add(new(
                stageSlot,
                0,
                DungeonCreatureKind.None,
                DungeonEditorProperty.SpecialSkillPercent,
                stage.SpecialSkillSteps * EvolvingDungeonCatalog.SpecialSkillPercentPerStep));
            values.Add(new(
                stageSlot,
                0,
                DungeonCreatureKind.None,
                DungeonEditorProperty.HealDropReductionPercent,
                stage.HealDropReductionSteps * EvolvingDungeonCatalog.HealDropReductionPercentPerStep));
        }
        return values.ToArray();
    }

    private (int Kills, int Required) ProjectedRankKills()
    {
        int kills = 0;
        foreach (EditableStageDefinition stage in _evolvingBlueprint.Stages)
        {
            // Integer division rounds each stage down. For example, 7 creatures at 30 percent
            // elite gives 210 / 100 = 2.
            kills += stage.CreatureCount * stage.ElitePercent / 100;
        }
        // The finale guard count comes from the last stage, so the blueprint must have at least
        // one stage. The required count is always 1.
        kills += EvolvingDungeonCatalog.FinaleGuardCount(_evolvingBlueprint.Stages[^1]);
        return (kills, 1);
    }

    public EvolvingProgressSnapshot ExportProgress(long ownerPeerId = 0)
    {
        // An inventory is included only when a nonzero owner id is given and that owner is
        // present.
        PlayerInventorySnapshot? inventory = ownerPeerId != 0
            && TryGetInventory(ownerPeerId, out PlayerInventorySnapshot exported)
            ? exported : null;
        // During a checkpoint replay, the blueprint saved before the replay is exported instead of
        // the replayed earlier one.
        EvolvingDungeonBlueprint blueprint = _blueprintBeforeReplay ?? _evolvingBlueprint;
        return new(
            7,
            blueprint.Level,
            blueprint.IsCommitted,
            [..blueprint.Stages],
            [.._checkpoints.Select(checkpoint => new EvolvingCheckpointSnapshot(
                checkpoint.Level,
                [..checkpoint.Stages]))], inventory, default, Guid.Empty, null, false, null);
    }
}
