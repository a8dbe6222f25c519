/*
 * Covers three host rules. NetworkQualityController changes mode over sequences of numbered
 * reports. ServerLaunch.ParseSettings combines arguments with an environment lookup.
 * TimingCounterSnapshot.DeltaFrom gives the change between two counter snapshots. The controller
 * tests depend on each report carrying a higher sequence than the last one, which the Feed helper
 * ensures.
 */
using TorlaRia.Server;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Tests.Host;

public class HostRulesTests
{
    /// <summary>
    /// Healthy is the baseline. Lossy changes only LossPercent (4) and is reported as a bad Loss
    /// signal. Broken also raises loss to 12 and SnapshotAgeMsec to 400, and both are reported as
    /// heavy.
    /// </summary>
    private static readonly NetworkQualityReportMessage Healthy = new(0, 0.5f, 8f, 0, 1f, 60f, 70f, 50f, 1, 2f);
    private static readonly NetworkQualityReportMessage Lossy = Healthy with { LossPercent = 4f };
    private static readonly NetworkQualityReportMessage Broken = Healthy with { LossPercent = 12f, SnapshotAgeMsec = 400f };

    /// <summary>
    /// The sequence is passed by ref and pre-incremented, so numbering continues across calls. Only
    /// the last decision is returned.
    /// </summary>
    private static NetworkQualityDecision Feed(NetworkQualityController controller, ref uint sequence,
        NetworkQualityReportMessage report, int count)
    {
        NetworkQualityDecision decision = default;
        for (var i = 0; i < count; i++)
            decision = controller.Update(report with { Sequence = ++sequence });
        return decision;
    }

    [Fact]
    public void GoodLinkStaysNormalAndOneBadReportIsNotEnough()
    {
        var controller = new NetworkQualityController();
        uint sequence = 0;
        Assert.Equal(NetworkQualityMode.Normal, Feed(controller, ref sequence, Healthy, 10).Mode);
        // One lossy report is flagged but does not change the mode, and one healthy report
        // afterwards keeps it Normal.
        var single = Feed(controller, ref sequence, Lossy, 1);
        Assert.Equal(NetworkQualitySignal.Loss, single.BadSignals);
        Assert.False(single.ModeChanged);
        Assert.Equal(NetworkQualityMode.Normal, Feed(controller, ref sequence, Healthy, 1).Mode);
    }

    [Fact]
    public void DegradedLinkThinsSnapshotsThenConstrainsThem()
    {
        var controller = new NetworkQualityController();
        uint sequence = 0;
        // The first drop after BadReportsToDegrade lossy reports goes from Normal to the mode
        // named Recovery.
        var degraded = Feed(controller, ref sequence, Lossy, NetworkQualityController.BadReportsToDegrade);
        Assert.True(degraded.ModeChanged);
        Assert.Equal((NetworkQualityMode.Normal, NetworkQualityMode.Recovery), (degraded.PreviousMode, degraded.Mode));
        var constrained = Feed(controller, ref sequence, Broken, NetworkQualityController.HeavyReportsToConstrain);
        Assert.Equal(NetworkQualityMode.Constrained, constrained.Mode);
        Assert.Equal(NetworkQualitySignal.Loss | NetworkQualitySignal.SnapshotAge, constrained.HeavySignals);
    }

    [Fact]
    public void RecoveringLinkStepsBackOneModeAtATime()
    {
        var controller = new NetworkQualityController();
        uint sequence = 0;
        // Heavy reports alone reach Constrained from Normal.
        Feed(controller, ref sequence, Broken, NetworkQualityController.HeavyReportsToConstrain);
        // One report short of HealthyReportsToRecover keeps Constrained, and one more steps down
        // to Recovery. Reaching Normal then takes a whole new run of healthy reports.
        Assert.Equal(NetworkQualityMode.Constrained,
            Feed(controller, ref sequence, Healthy, NetworkQualityController.HealthyReportsToRecover - 1).Mode);
        Assert.Equal(NetworkQualityMode.Recovery, Feed(controller, ref sequence, Healthy, 1).Mode);
        Assert.Equal(NetworkQualityMode.Normal,
            Feed(controller, ref sequence, Healthy, NetworkQualityController.HealthyReportsToRecover).Mode);
    }

    [Fact]
    public void StaleOrReplayedReportsDoNotMoveTheMode()
    {
        var controller = new NetworkQualityController();
        uint sequence = 10;
        Feed(controller, ref sequence, Lossy, 1);
        // A report with the last sequence (a replay) or an older one is refused, and the mode
        // stays Normal. A newer sequence is accepted again and changes the mode.
        var replayed = controller.Update(Lossy with { Sequence = sequence });
        var stale = controller.Update(Lossy with { Sequence = sequence - 1 });
        Assert.False(replayed.Accepted);
        Assert.False(stale.Accepted);
        Assert.Equal(NetworkQualityMode.Normal, controller.Mode);
        Assert.True(controller.Update(Lossy with { Sequence = sequence + 1 }).ModeChanged);
    }

    [Fact]
    public void CommandLineBecomesServerSettings()
    {
        var environment = new Dictionary<string, string>
        {
            ["DALLEVEX_JWT_SECRET"] = "from-env",
            ["DALLEVEX_LEADERBOARD_SECRET"] = "board-env",
        };
        // An empty lookup gives port 7777, ProtocolConstants.MaxPlayers and auth Disabled.
        var defaults = ServerLaunch.ParseSettings(["--dedicated-server"], _ => null);
        Assert.Equal((7777, ProtocolConstants.MaxPlayers, ServerAuthMode.Disabled), (defaults.Port, defaults.MaxPlayers, defaults.AuthMode));
        var settings = ServerLaunch.ParseSettings(
            ["--dedicated-server", "--port=7799", "--max-players=4", "--auth=JWT", "--leaderboard-secret=board-arg",
             "--data-dir=/srv/x"],
            name => environment.GetValueOrDefault(name));
        // The JWT secret comes from the environment, while the argument's leaderboard secret wins
        // over "board-env". "JWT" is read as Jwt. --data-dir is accepted, yet "/srv/x" appears in
        // none of the compared fields.
        Assert.Equal(new ServerSettings(7799, 4, ServerAuthMode.Jwt, false, "from-env", string.Empty, "board-arg", string.Empty),
            settings);
    }

    /// <summary>
    /// A misspelt auth mode, port 0, a port above 65535 and a non-numeric player count each throw.
    /// </summary>
    [Theory]
    [InlineData("--auth=jtw")]
    [InlineData("--port=0")]
    [InlineData("--port=70000")]
    [InlineData("--max-players=none")]
    public void InvalidServerArgumentsStopTheStart(string argument)
        => Assert.Throws<ArgumentException>(() => ServerLaunch.ParseSettings(["--dedicated-server", argument], _ => null));

    [Fact]
    public void TimingCountersReportTheIncreaseAndRestartWhenAWorldIsReplaced()
    {
        var before = new TimingCounterSnapshot(5, 4, 3, 2, 1);
        // The change is taken field by field: (7,4,4,2,1) − (5,4,3,2,1) = (2,0,1,0,0).
        Assert.Equal(new TimingCounterSnapshot(2, 0, 1, 0, 0), new TimingCounterSnapshot(7, 4, 4, 2, 1).DeltaFrom(before));
        // When the counters have fallen below the earlier snapshot, the new values themselves are
        // returned as the change.
        Assert.Equal(new TimingCounterSnapshot(1, 1, 0, 0, 0), new TimingCounterSnapshot(1, 1, 0, 0, 0).DeltaFrom(before));
    }
}
