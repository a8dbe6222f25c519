using TorlaRia.Server.Core;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Tests.Server;

public class PartySessionTests
{
    /// <summary>
    /// Builds a two-member party with both ready. 11 is added first and acts as leader.
    /// </summary>
    private static PartySession ReadyParty()
    {
        var party = new PartySession(7, "ABC234");
        Assert.True(party.AddMember(11));
        Assert.True(party.AddMember(12));
        // Adding a member who is already in the party is refused rather than duplicated.
        Assert.False(party.AddMember(11));
        Assert.True(party.SetReady(11, true));
        // One ready member is not enough; Ready is reached only once every member is ready.
        Assert.Equal(PartySessionPhase.Hub, party.Phase);
        Assert.True(party.SetReady(12, true));
        Assert.Equal(PartySessionPhase.Ready, party.Phase);
        return party;
    }

    [Fact]
    public void PartyPreparesWaitsForEveryLoadAndStartsTogether()
    {
        var party = ReadyParty();
        // Only the leader may begin preparing.
        Assert.Equal(PartyCommandResultCode.NotLeader, party.BeginPreparing(12, 5, 100));
        Assert.Equal(PartyCommandResultCode.Accepted, party.BeginPreparing(11, 5, 100));
        // The roster is frozen in join order when preparation begins.
        Assert.Equal(new ulong[] { 11, 12 }, party.FrozenRoster);
        Assert.Equal(PartyPhase.Preparing, party.ProtocolPhase);
        // Readiness is locked while preparing.
        Assert.False(party.SetReady(11, false));

        // A load report is refused when its value differs from the one passed to BeginPreparing.
        Assert.False(party.MarkLoaded(11, 4, 110));
        Assert.True(party.MarkLoaded(11, 5, 110));
        Assert.Equal(PartySessionPhase.Preparing, party.Phase);
        Assert.True(party.MarkLoaded(12, 5, 120));
        Assert.Equal(PartySessionPhase.Starting, party.Phase);
        // The start fires exactly at StartAtTick and not a tick earlier.
        Assert.Equal(PartyTickResult.None, party.Tick(party.StartAtTick - 1));
        Assert.Equal(PartyTickResult.Started, party.Tick(party.StartAtTick));
        Assert.Equal(PartyPhase.Active, party.ProtocolPhase);

        party.Complete(true);
        Assert.Equal(PartyPhase.Completed, party.ProtocolPhase);
        // Returning to town clears readiness and the frozen roster.
        party.ReturnTown();
        Assert.Equal(PartySessionPhase.Hub, party.Phase);
        Assert.False(party.IsReady(11));
        Assert.Empty(party.FrozenRoster);
    }

    [Fact]
    public void LoadTimeoutCancelsThePreparationAndReturnsToTheHub()
    {
        var party = ReadyParty();
        Assert.Equal(PartyCommandResultCode.Accepted, party.BeginPreparing(11, 5, 100));
        Assert.True(party.MarkLoaded(11, 5, 110));
        Assert.Equal(PartyTickResult.None, party.Tick(party.LoadDeadlineTick - 1));
        // The deadline is inclusive: cancellation happens on LoadDeadlineTick itself.
        Assert.Equal(PartyTickResult.Cancelled, party.Tick(party.LoadDeadlineTick));
        Assert.Equal(PartySessionPhase.LoadFailed, party.Phase);
        // Loads reported after cancellation are ignored.
        Assert.False(party.MarkLoaded(12, 5, 700));
        // The tick after LoadFailed drops back to the hub with readiness cleared, so a new
        // preparation can begin.
        party.Tick(party.LoadDeadlineTick + 1);
        Assert.Equal(PartySessionPhase.Hub, party.Phase);
        Assert.False(party.IsReady(12));
        Assert.Equal(PartyCommandResultCode.Accepted, party.BeginPreparing(11, 6, 800));
    }

    [Fact]
    public void LeadershipAndReadinessFollowTheConnectedMembers()
    {
        var party = ReadyParty();
        // A configuration change resets readiness to the hub.
        party.NotifyConfigurationChanged();
        Assert.Equal(PartySessionPhase.Hub, party.Phase);
        party.SetReady(11, true);
        // A disconnected member no longer blocks the Ready phase.
        party.SetConnected(12, false);
        Assert.Equal(PartySessionPhase.Ready, party.Phase);
        // A disconnected member cannot mark themselves ready.
        Assert.False(party.SetReady(12, true));
        // Removing the leader hands leadership to the remaining member.
        party.RemoveMember(11);
        Assert.Equal(12ul, party.LeaderSessionId);
        Assert.Equal(1, party.MemberCount);
    }
}
