using TorlaRia.Server.Core;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Tests.Server;

public class PvpMatchTests
{
    [Fact]
    public void DuelGoesFromLobbyThroughCombatToAForfeitResult()
    {
        var pvp = new PvpMatchSession();
        Assert.True(pvp.Open(new ulong[] { 11, 12 }));
        Assert.Equal(PvpCommandResultCode.Accepted, pvp.SelectTeam(11, PvpTeam.Red));
        // In a duel each team holds one player, so a second Red pick is refused.
        Assert.Equal(PvpCommandResultCode.TeamFull, pvp.SelectTeam(12, PvpTeam.Red));
        Assert.Equal(PvpCommandResultCode.Accepted, pvp.SelectTeam(12, PvpTeam.Blue));
        // CanPrepare stays false until both players are ready.
        Assert.False(pvp.CanPrepare);
        pvp.SetReady(11, true);
        pvp.SetReady(12, true);
        var host = new SimHost(new DungeonSimulation(initialPhase: DungeonRunPhase.Town));
        host.Join(1, 3, 8);
        host.Join(2, 4, 8);
        host.Join(3, 5, 8);
        // The team map leaves out player 3, so the countdown is refused and the simulation stays
        // in town.
        Assert.False(host.Sim.BeginPvpCountdown(new Dictionary<long, PvpTeam> { [1] = PvpTeam.Red, [2] = PvpTeam.Blue }, 60, host.Tick));
        Assert.Equal(DungeonRunPhase.Town, host.Sim.Phase);
        host.Sim.RemovePlayer(3, host.Tick);
        Assert.True(pvp.BeginPreparing(2));
        Assert.True(pvp.BeginCountdown(host.Tick));
        // The simulation countdown uses the session's StartAtTick, so both sides unlock on the
        // same tick.
        Assert.True(host.Sim.BeginPvpCountdown(new Dictionary<long, PvpTeam> { [1] = PvpTeam.Red, [2] = PvpTeam.Blue }, pvp.StartAtTick, host.Tick));
        Assert.True(host.Sim.IsPvp);

        // One step passes before the cast and one after it, so the cast is resolved before the
        // last resolution is read.
        host.Step(1);
        host.Cast(1, AbilityCatalog.PrimaryId, host.Player(2).Position);
        host.Step(1);
        Assert.Equal(AbilityResult.MatchLocked, host.Resolutions[^1].Code);
        // This steps exactly to StartAtTick.
        host.Step((int)(pvp.StartAtTick - host.Tick));
        Assert.Equal(PvpTickResult.Started, pvp.Tick(host.Tick));
        Assert.True(host.Sim.StartPvpCombat(host.Tick));

        // Player 1's stats are raised before the cast so the kill can land within StepUntil's
        // 30-step limit.
        host.Sim.TrySetPlayerMagicDamageStats(1, new MagicDamageStats(500, 0, 500, 100, 0, 0));
        // This places player 1 300 units to the left of player 2 on the same row.
        host.Move(1, host.Player(2).Position - new NetVector2(300f, 0f));
        host.Step(1);
        host.Cast(1, AbilityCatalog.PrimaryId, host.Player(2).Position);
        host.StepUntil(() => host.Events.Any(e => e.TargetDied), 30);
        var kill = host.Events.First(e => e.TargetDied);
        Assert.Equal((1L, 0x80000002u), (kill.CreditedPlayerId, kill.TargetEntityId));
        // The session scores by session ids (11, 12), separately from the simulation player ids
        // (1, 2). A kill on oneself is refused.
        Assert.True(pvp.RecordKill(11, 12));
        Assert.False(pvp.RecordKill(11, 11));

        pvp.SetConnected(12, false);
        // The first tick that sees the disconnect does not forfeit. Completion comes
        // ForfeitGraceTicks later.
        Assert.Equal(PvpTickResult.None, pvp.Tick(host.Tick + 1));
        Assert.Equal(PvpTickResult.Completed, pvp.Tick(host.Tick + 1 + PvpMatchSession.ForfeitGraceTicks));
        // Red wins with the one kill recorded above.
        Assert.Equal((PvpTeam.Red, (ushort)1, PvpPhase.Result), (pvp.Winner, pvp.RedScore, pvp.Phase));
        // The simulation's combat is ended separately from the session's result phase.
        host.Sim.FinishPvpCombat(host.Tick);
        Assert.False(host.Sim.PvpCombatActive);
        Assert.Equal(PvpTickResult.ReturnTown, pvp.Tick(pvp.ResultEndsAtTick));
        Assert.True(host.Sim.TryTravel(TravelDestination.Town, host.Tick));
        pvp.Close();
        Assert.Equal((PvpPhase.Closed, DungeonRunPhase.Town), (pvp.Phase, host.Sim.Phase));
    }

    [Fact]
    public void ReconnectBeforeTheGraceEndsKeepsTheMatchGoing()
    {
        var pvp = new PvpMatchSession();
        pvp.Open(new ulong[] { 11, 12 });
        pvp.SelectTeam(11, PvpTeam.Red);
        pvp.SelectTeam(12, PvpTeam.Blue);
        pvp.SetReady(11, true);
        pvp.SetReady(12, true);
        pvp.BeginPreparing(3);
        pvp.BeginCountdown(100);
        Assert.Equal(PvpTickResult.Started, pvp.Tick(pvp.StartAtTick));
        pvp.SetConnected(12, false);
        pvp.Tick(pvp.StartAtTick + 10);
        // Reconnecting restarts the grace count, so the second disconnect does not forfeit on the
        // tick checked below.
        pvp.SetConnected(12, true);
        pvp.Tick(pvp.StartAtTick + 20);
        pvp.SetConnected(12, false);
        Assert.Equal(PvpTickResult.None, pvp.Tick(pvp.StartAtTick + 30 + PvpMatchSession.ForfeitGraceTicks - 1));
        Assert.Equal(PvpTickResult.Completed, pvp.Tick(pvp.EndsAtTick));
        Assert.Equal(PvpTeam.Red, pvp.Winner);
    }
}
