using System.Text.Json;
using TorlaRia.Server.Core;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;

namespace TorlaRia.Tests.Server;

public class DungeonRunTests
{
    [Fact]
    public void SoloRunKillsTheBossCompletesAndSettlesRuneDrops()
    {
        var host = SimHost.Encounter((CreatureArchetype.SwiftHunter, 6, 8), (CreatureArchetype.HollowSunSovereign, 9, 8));
        Assert.True(host.Sim.ImportProgress(host.Sim.ExportProgress() with
        {
            Stages = [EvolvingDungeonCatalog.DefaultStages[0] with { HazardDamageSteps = 1 }, .. EvolvingDungeonCatalog.DefaultStages[1..]],
        }));
        host.Join(1, 3, 8);
        Assert.Equal(DungeonRunPhase.Active, host.Sim.Phase);
        host.Sim.TrySetPlayerMagicDamageStats(1, new MagicDamageStats(500, 0, 500, 100, 0, 0));
        var persisted = new List<RuneDropAward>();
        int attempts = 0;
        host.Sim.PersistRuneRewardEntitlements = awards => { persisted.AddRange(awards); return ++attempts > 1; };

        host.Move(1, host.Cell(4, 8));
        for (int shot = 0; shot < 40 && host.Sim.Phase == DungeonRunPhase.Active; shot++)
        {
            var target = host.Sim.EntitySnapshots().FirstOrDefault(entity => entity.Kind == EntityKind.Creature);
            if (target.EntityId != 0) host.Cast(1, AbilityCatalog.PrimaryId, target.Position);
            host.Step(20);
        }

        Assert.Contains(host.Events, e => e.TargetDied && e.CreditedPlayerId == 1);
        Assert.Equal(DungeonRunPhase.Completed, host.Sim.Phase);
        Assert.Equal(DungeonCompletionReason.FinalBossKilled, host.Sim.CompletionReason);
        Assert.NotNull(host.Sim.LastCompletion);
        // The refused first write is retried with the same awards, which are released only once stored.
        Assert.Equal(2, attempts);
        var drops = new List<RuneDropAward>();
        host.Sim.DrainRuneDropAwards(drops);
        Assert.NotEmpty(drops);
        Assert.Equal(persisted.Skip(drops.Count), drops);
        Assert.All(drops, drop => Assert.True(DungeonRuneRequirements.CountMet(drop.Rune, host.Sim.GetEditorState().Values) > 0));
    }

    [Fact]
    public void DownedPlayerIsRevivedByPartnerAndDefeatedPartyFailsTheRun()
    {
        var host = SimHost.Encounter((CreatureArchetype.Brute, 9, 8), (CreatureArchetype.Brute, 9, 9), (CreatureArchetype.Brute, 9, 7),
            (CreatureArchetype.HollowSunSovereign, 50, 30));
        host.Join(1, 3, 8);
        host.Join(2, 8, 8);
        host.Sim.TrySetPlayerMagicDamageStats(1, new MagicDamageStats(500, 0, 500, 100, 0, 0));
        host.StepUntil(() => !host.Player(2).IsAlive, 1500);
        Assert.True(host.Player(2).StatusFlags.HasFlag(PlayerStatusFlags.Downed));
        for (int shot = 0; shot < 10 && host.Sim.AliveCreatureCount > 0; shot++)
        {
            host.Cast(1, AbilityCatalog.PrimaryId, host.Sim.EntitySnapshots().First(entity => entity.Kind == EntityKind.Creature).Position);
            host.Step(20);
        }

        host.Move(1, host.Player(2).Position + new NetVector2(40f, 0f));
        host.Step(2);
        var revive = new CoopActionMessage(1, CoopActionKind.BeginRevive, 0, host.Sim.RunId, 0x80000002u);
        Assert.Equal(CoopActionResultCode.Accepted, host.Sim.SubmitCoopAction(1, revive, host.Tick).Result);
        host.Step((int)DungeonSimulation.ReviveHoldTicks + 2);
        var results = new List<CoopActionResolution>();
        host.Sim.DrainCoopActionResults(results);
        Assert.Equal(CoopActionResultCode.Completed, results[^1].Result.Result);
        Assert.True(host.Player(2).IsAlive);

        host.Move(1, host.Cell(49, 30));
        host.Move(2, host.Cell(49, 29));
        host.StepUntil(() => host.Sim.Phase != DungeonRunPhase.Active, 6000);
        Assert.Equal(DungeonRunPhase.Failed, host.Sim.Phase);
        Assert.Equal(DungeonCompletionReason.PartyDefeated, host.Sim.CompletionReason);
        Assert.Null(host.Sim.LastCompletion);
    }

    [Fact]
    public void EditorAcceptsValidEditsRefusesOutOfRangeAndStartsTheCommittedRun()
    {
        var sim = new DungeonSimulation(initialPhase: DungeonRunPhase.Town);
        sim.AddPlayer(1, TownDefinition.Default.SpawnPosition(0));
        DungeonEditorResultMessage Send(DungeonEditorCommandKind kind, DungeonEditorProperty property = default, int value = 0,
            DungeonCreatureKind creature = DungeonCreatureKind.None) =>
            sim.ApplyEditorCommand(1, new DungeonEditorCommandMessage(1, sim.GetEditorStateStamp().Revision, kind,
                new DungeonEditorValue(DungeonStageSlot.StageOne, 0, creature, property, value)), 10);

        var accepted = Send(DungeonEditorCommandKind.SetValue, DungeonEditorProperty.SpeedPercent, 20);
        Assert.Equal(DungeonEditorResultCode.Accepted, accepted.Result);
        Assert.Equal(2u, accepted.Revision);
        Assert.Equal(DungeonEditorResultCode.InvalidValue, Send(DungeonEditorCommandKind.SetValue, DungeonEditorProperty.SpeedPercent, 50).Result);
        Assert.Equal(DungeonEditorResultCode.InvalidValue,
            Send(DungeonEditorCommandKind.SetValue, DungeonEditorProperty.CreatureCount, 121, DungeonCreatureKind.FastHunter).Result);
        Assert.Equal(DungeonEditorResultCode.StaleRevision, sim.ApplyEditorCommand(1,
            new DungeonEditorCommandMessage(2, 1, DungeonEditorCommandKind.SubmitDraft, default), 10).Result);
        var state = sim.GetEditorState();
        Assert.Contains(state.Values, v => v.Property == DungeonEditorProperty.SpeedPercent && v.Value == 20);
        Assert.Contains(state.RuneEligibility, e => e.Rune == RuneKind.EmberTrail && e.RequirementsMet == 1 && e.DropWeight > 0);

        Assert.Equal(DungeonEditorResultCode.Accepted, Send(DungeonEditorCommandKind.SubmitDraft).Result);
        Assert.Equal(DungeonBlueprintStatus.Locked, sim.GetEditorStateStamp().Status);
        Assert.Equal(DungeonEditorResultCode.DraftLocked, Send(DungeonEditorCommandKind.SetValue, DungeonEditorProperty.SpeedPercent, 10).Result);
        Assert.Equal(DungeonAttemptKind.Progression, Send(DungeonEditorCommandKind.StartProgression).StartedAttempt);
        var run = sim.Snapshot();
        Assert.Equal((DungeonRunPhase.Active, DungeonKind.Evolving, DungeonStageSlot.StageOne), (run.Phase, run.DungeonKind, run.Stage));
        Assert.True(run.RemainingCount > 0);
    }

    [Fact]
    public void EditorRestoresResetsAndReplaysACheckpointThroughTheCodec()
    {
        var sim = new DungeonSimulation(initialPhase: DungeonRunPhase.Town);
        sim.AddPlayer(1, TownDefinition.Default.SpawnPosition(0));
        var stages = EvolvingDungeonCatalog.DefaultStages;
        var progress = sim.ExportProgress() with { Level = 3, Checkpoints = [new(1, stages), new(2, stages)] };
        Assert.True(sim.ImportProgress(progress));
        DungeonEditorResultMessage Send(DungeonEditorCommandKind kind, DungeonEditorValue value = default)
        {
            var packet = PacketCodec.EncodeDungeonEditorCommand(new(1, sim.GetEditorStateStamp().Revision, kind, value));
            Assert.True(PacketCodec.TryDecodeDungeonEditorCommand(packet, out var command));
            return sim.ApplyEditorCommand(1, command, 10);
        }
        int Speed() => sim.GetEditorState().Values.First(v => v.Stage == DungeonStageSlot.StageOne && v.Property == DungeonEditorProperty.SpeedPercent).Value;

        Send(DungeonEditorCommandKind.SetValue, new(DungeonStageSlot.StageOne, 0, DungeonCreatureKind.None, DungeonEditorProperty.SpeedPercent, 20));
        Assert.Equal(20, Speed());
        Assert.Equal(DungeonEditorResultCode.Accepted, Send(DungeonEditorCommandKind.RestorePreviousSettings).Result);
        Assert.Equal(0, Speed());
        Assert.Equal(DungeonEditorResultCode.Accepted, Send(DungeonEditorCommandKind.ResetProgression).Result);
        Assert.Equal(new DungeonEditorStateStamp(sim.GetEditorStateStamp().Revision, 1, 0, DungeonBlueprintStatus.Draft), sim.GetEditorStateStamp());

        // A replay of level 1 reports no checkpoint beyond the level it plays, which the codec accepts,
        // and a save taken during it keeps the room's own level and stages.
        Assert.True(sim.ImportProgress(progress));
        Send(DungeonEditorCommandKind.SetValue, new(DungeonStageSlot.StageOne, 0, DungeonCreatureKind.None, DungeonEditorProperty.SpeedPercent, 20));
        var own = sim.ExportProgress();
        Assert.Equal(DungeonAttemptKind.CheckpointReplay, Send(DungeonEditorCommandKind.StartCheckpointReplay,
            new(DungeonStageSlot.Base, 0, DungeonCreatureKind.None, DungeonEditorProperty.None, 0)).StartedAttempt);
        Assert.True(PacketCodec.TryDecodeDungeonEditorState(PacketCodec.EncodeDungeonEditorState(sim.GetEditorState()), out var replay));
        Assert.Equal((1, 1), ((int)replay.DungeonLevel, (int)replay.HighestCheckpoint));
        var saved = sim.ExportProgress();
        Assert.Equal((3, 2, true), ((int)saved.Level, saved.Checkpoints.Count, saved.Stages.SequenceEqual(own.Stages)));
    }

    [Fact]
    public void ExportedProgressSurvivesJsonAndImportsIntoAFreshRoom()
    {
        var sim = new DungeonSimulation(initialPhase: DungeonRunPhase.Town);
        sim.AddPlayer(1, TownDefinition.Default.SpawnPosition(0));
        sim.TryGrantDeveloperRunes(1, AbilityCatalog.ShieldId);
        sim.ApplyEditorCommand(1, new DungeonEditorCommandMessage(1, 1, DungeonEditorCommandKind.SetValue,
            new DungeonEditorValue(DungeonStageSlot.StageTwo, 0, DungeonCreatureKind.None, DungeonEditorProperty.ElitePercent, 10)), 5);
        var exported = sim.ExportProgress(1);

        var restored = JsonSerializer.Deserialize<EvolvingProgressSnapshot>(JsonSerializer.Serialize(exported))!;
        Assert.Equal(exported.Stages, restored.Stages);
        Assert.Equal(exported.OwnerInventory!.Bag, restored.OwnerInventory!.Bag);
        var fresh = new DungeonSimulation(initialPhase: DungeonRunPhase.Town);
        Assert.True(fresh.ImportProgress(restored));
        Assert.Equal(sim.GetEditorState().Values, fresh.GetEditorState().Values);
        fresh.AddPlayer(1, TownDefinition.Default.SpawnPosition(0));
        Assert.True(fresh.RestoreInventory(1, restored.OwnerInventory!));
    }

    [Fact]
    public void InventoryEquipsUnequipsAndCraftsInTown()
    {
        var sim = new DungeonSimulation(initialPhase: DungeonRunPhase.Town);
        sim.AddPlayer(1, TownDefinition.Default.SpawnPosition(0));
        sim.TryGrantDeveloperRunes(1, AbilityCatalog.PrimaryId);
        sim.TryGrantDeveloperRunes(1, AbilityCatalog.PrimaryId);
        InventoryCommand Command(InventoryCommandKind kind, byte bagSlot, byte targetSlot = 0) =>
            new(1, kind, AbilityCatalog.PrimaryId, bagSlot, targetSlot);

        Assert.True(sim.TryChangeRuneEquipment(1, Command(InventoryCommandKind.Equip, 2)));
        Assert.True(sim.PlayerHasRune(1, RuneKind.Markstone));
        Assert.False(sim.TryChangeRuneEquipment(1, Command(InventoryCommandKind.Equip, 0)));
        Assert.True(sim.PlayerMagicDamageStats(1).ComboDamagePercent > 0);
        Assert.True(sim.TryChangeRuneEquipment(1, Command(InventoryCommandKind.Unequip, 0)));
        Assert.False(sim.PlayerHasRune(1, RuneKind.Markstone));

        Assert.True(sim.TryChangeRuneEquipment(1, Command(InventoryCommandKind.Combine, 0, 0)));
        Assert.True(sim.TryChangeRuneEquipment(1, Command(InventoryCommandKind.Combine, 1, 3)));
        sim.TryGetInventory(1, out var inventory);
        Assert.Contains(inventory.Bag, stack => stack.Kind == RuneKind.Primary && stack.Level == 2);
        Assert.Contains(inventory.Bag, stack => stack.Kind == RuneKind.PiercingSpark && stack.SecondaryKind == RuneKind.FrostBolt);
        Assert.True(sim.TryTravel(TravelDestination.Dungeon, 20));
        Assert.False(sim.TryChangeRuneEquipment(1, Command(InventoryCommandKind.Equip, 2)));
    }
}

/// <summary>Drives a <see cref="DungeonSimulation"/> the way the room host does: poses, commands, then one tick.</summary>
internal sealed class SimHost
{
    private readonly Dictionary<long, NetVector2> _poses = new();
    private readonly Dictionary<long, NetVector2> _aims = new();
    private uint _sequence;

    public SimHost(DungeonSimulation sim) => Sim = sim;

    public DungeonSimulation Sim { get; }
    public uint Tick { get; private set; } = 1;
    public List<CombatEvent> Events { get; } = new();
    public List<AbilityResolution> Resolutions { get; } = new();

    public static SimHost Encounter(params (CreatureArchetype Archetype, int X, int Y)[] creatures)
    {
        var geometry = DungeonGeometryDefinition.Default;
        // One group per creature, centred on it: a creature wakes when a player comes near.
        var slots = creatures.Select((creature, index) => new SpawnSlotDefinition((ushort)index, (byte)index, creature.Archetype,
            geometry.FindNearestWalkable(geometry.Grid.CellCenter(new GridCell(creature.X, creature.Y)), 40f))).ToArray();
        var centers = slots.ToDictionary(slot => slot.GroupId, slot => slot.Position);
        return new SimHost(new DungeonSimulation(geometry, new DungeonEncounterDefinition(slots, centers)));
    }

    public NetVector2 Cell(int x, int y) => Sim.CurrentGeometry.FindNearestWalkable(Sim.CurrentGeometry.Grid.CellCenter(new GridCell(x, y)), 20f);

    public void Join(long peer, int x, int y)
    {
        Sim.AddPlayer(peer, Cell(x, y));
        Sim.TryGetPlayer(peer, out var player);
        _poses[peer] = player.Position;
    }

    public void Move(long peer, NetVector2 position) => _poses[peer] = position;

    public void Aim(long peer, NetVector2 aim) => _aims[peer] = aim;

    public PlayerCombatSnapshot Player(long peer)
    {
        Sim.TryGetPlayer(peer, out var player);
        return player;
    }

    public void Cast(long peer, ushort abilityId, NetVector2 target)
    {
        Sim.TryGetPlayer(peer, out var player);
        var aim = (target - player.Position).Normalized();
        Sim.EnqueueAbility(peer, new AbilityCommand(++_sequence, Tick, abilityId, AbilityCommandPhase.Press, aim, target, Tick), Tick);
    }

    public void StepUntil(Func<bool> done, int maxTicks)
    {
        for (int i = 0; i < maxTicks && !done(); i++) Step(1);
        Assert.True(done());
    }

    public void Step(int ticks)
    {
        for (int i = 0; i < ticks; i++)
        {
            foreach (var motion in Sim.DrainPlayerMotionUpdates())
            {
                _poses[motion.PeerId] = motion.Position;
            }

            foreach (var (peer, position) in _poses)
            {
                if (_aims.TryGetValue(peer, out var aim)) Sim.UpdatePlayerPose(peer, position, aim, Tick + 1);
                else Sim.UpdatePlayerPose(peer, position);
            }

            Sim.Tick(++Tick, 1f / 60f);
            Events.AddRange(Sim.DrainCombatEvents());
            Resolutions.AddRange(Sim.DrainAbilityResolutions());
        }
    }
}
