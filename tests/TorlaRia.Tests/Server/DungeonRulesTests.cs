using TorlaRia.Server.Core;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Tests.Server;

public class DungeonRulesTests
{
    // Two players drop a nova on the same brute in the same tick: one with neutral stats, one with the tested ones.
    [Theory]
    [InlineData(100, 0, 0, 2f)]
    [InlineData(0, 100, 0, 1.5f)]
    [InlineData(100, 100, 50, 4f)]
    public void MagicDamageAddsNormalBonusThenCriticalBonus(int normalPercent, int critChance, int critDamage, float factor)
    {
        var host = SimHost.Encounter((CreatureArchetype.Brute, 7, 8), (CreatureArchetype.Brute, 50, 30));
        host.Join(1, 3, 8);
        host.Join(2, 3, 9);
        host.Step(30);
        host.Sim.TrySetPlayerMagicDamageStats(2, new MagicDamageStats(normalPercent, 0, critDamage, critChance, 0, 0));
        var brute = host.Sim.EntitySnapshots().First(entity => entity.Kind == EntityKind.Creature);
        host.Cast(1, AbilityCatalog.FireNovaId, brute.Position);
        host.Cast(2, AbilityCatalog.FireNovaId, brute.Position);
        host.Step(25);

        var neutral = host.Events.Single(e => e.CreditedPlayerId == 1);
        var tested = host.Events.Single(e => e.CreditedPlayerId == 2);
        Assert.Equal(MathF.Round(neutral.Amount * factor, MidpointRounding.AwayFromZero), tested.Amount);
        Assert.Equal(critChance > 0, tested.Flags.HasFlag(CombatEventFlags.CriticalHit));
    }

    [Fact]
    public void AbilitiesAreRefusedOnCooldownAndWithoutMana()
    {
        var host = SimHost.Encounter((CreatureArchetype.SwiftHunter, 50, 30));
        host.Join(1, 3, 8);
        var ahead = host.Cell(8, 8);
        host.Cast(1, AbilityCatalog.PrimaryId, ahead);
        host.Cast(1, AbilityCatalog.PrimaryId, ahead);
        host.Step(1);
        Assert.Equal(new[] { AbilityResult.Accepted, AbilityResult.Cooldown }, host.Resolutions.Select(r => r.Code));

        host.Aim(1, new NetVector2(1f, 0f));
        host.Cast(1, AbilityCatalog.ArcaneBeamId, ahead);
        host.StepUntil(() => host.Player(1).Mana == 0 && host.Player(1).ActiveBeamEntityId == 0, 1000);
        host.Cast(1, AbilityCatalog.ArcaneBeamId, ahead);
        host.Cast(1, AbilityCatalog.FireNovaId, ahead);
        host.Step(1);
        Assert.Equal(new[] { AbilityResult.InsufficientMana, AbilityResult.InsufficientMana }, host.Resolutions.TakeLast(2).Select(r => r.Code));
    }

    [Fact]
    public void AResumedPlayerNumbersItsAbilitiesFromOneAgain()
    {
        var host = SimHost.Encounter((CreatureArchetype.SwiftHunter, 50, 30));
        host.Join(1, 3, 8);
        var ahead = host.Cell(8, 8);
        host.Cast(1, AbilityCatalog.PrimaryId, ahead);
        host.Step(60);
        host.Sim.SetPlayerConnected(1, false, host.Tick);
        host.Sim.SetPlayerConnected(1, true, host.Tick);
        host.Sim.EnqueueAbility(1, new AbilityCommand(1, host.Tick, AbilityCatalog.PrimaryId, AbilityCommandPhase.Press,
            new NetVector2(1f, 0f), ahead, host.Tick), host.Tick);
        host.Step(1);
        Assert.Equal(new[] { AbilityResult.Accepted, AbilityResult.Accepted }, host.Resolutions.Select(r => r.Code));
    }

    [Fact]
    public void InterestEntersInsideTheEnterRadiusAndLeavesOnlyBeyondTheExitRadius()
    {
        var interest = new InterestManager();
        var buffers = new InterestUpdateBuffers();
        SimulationEntitySnapshot[] Entity(float x) => [new(7, EntityKind.Creature, CreatureArchetype.Brute, 2, new NetVector2(x, 0f),
            NetVector2.Zero, 10, 10, CreatureAiState.Chase, 32f, Facing8.Down, 0, 0, 0, 0)];

        interest.Update(1, NetVector2.Zero, Entity(1100f), buffers);
        Assert.Empty(buffers.Relevant);
        interest.Update(1, NetVector2.Zero, Entity(1000f), buffers);
        Assert.Equal(new uint[] { 7 }, buffers.Entered);
        interest.Update(1, NetVector2.Zero, Entity(1200f), buffers);
        Assert.Equal((0, 1), (buffers.Left.Count, buffers.Relevant.Count));
        var update = interest.Update(1, NetVector2.Zero, Entity(1300f));
        Assert.Equal(new uint[] { 7 }, update.Left);
        Assert.False(interest.IsRelevant(1, 7));
    }

    [Fact]
    public void SeparationPushesOverlappingCreaturesApartButNotImmovableOnes()
    {
        var solver = new CreatureSeparationSolver();
        var centre = new NetVector2(800f, 800f);
        solver.Begin();
        int left = solver.Add(new SeparationBody(1, centre, NetVector2.Zero, 20f, 200f, false, 1f));
        int right = solver.Add(new SeparationBody(2, centre + new NetVector2(10f, 0f), NetVector2.Zero, 20f, 200f, false, 1f));
        int anchor = solver.Add(new SeparationBody(3, centre + new NetVector2(0f, 30f), NetVector2.Zero, 20f, 200f, true, 1f));
        solver.Solve(DungeonGeometryDefinition.Default, 1f / 60f, new[] { new SeparationObstacle(0x80000001u, centre - new NetVector2(30f, 0f), 21f) });

        Assert.True((solver.PositionAt(right) - solver.PositionAt(left)).Length > 10f);
        Assert.True(solver.PositionAt(left).X > centre.X - 30f + 21f + 20f - 1f - 10f);
        Assert.Equal(centre + new NetVector2(0f, 30f), solver.PositionAt(anchor));
    }
}
