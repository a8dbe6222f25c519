/*
 * Turns each client link report into a snapshot mode for one peer. Update rejects reports whose
 * sequence is not newer than the last accepted one. It then grades the report twice through
 * Signals, once against the bad thresholds and once against the higher heavy ones. Streak counters
 * of bad, heavy and healthy reports carry over between calls and drive every mode change. The
 * returned decision exposes both signal masks and the streaks along with the old and new mode.
 */
using System;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server;

// Per-peer snapshot policy; mapped 1:1 onto SnapshotNetworkMode.
public enum NetworkQualityMode : byte
{
    Normal = 0,
    Recovery = 1,
    Constrained = 2,
}

// One flag per metric of NetworkQualityReportMessage.
[Flags]
public enum NetworkQualitySignal : ushort
{
    None = 0,
    Loss = 1 << 0,
    Jitter = 1 << 1,
    LocalDrops = 1 << 2,
    DecodeTime = 1 << 3,
    ProbeRtt = 1 << 4,
    InputAckRtt = 1 << 5,
    SnapshotAge = 1 << 6,
    InboxDepth = 1 << 7,
    Extrapolation = 1 << 8,
}

/// <summary>
/// Accepted is false for a stale or repeated report; then both masks are None and the counters are
/// the unchanged ones.
/// </summary>
public readonly record struct NetworkQualityDecision(
    bool Accepted,
    bool ModeChanged,
    NetworkQualityMode PreviousMode,
    NetworkQualityMode Mode,
    NetworkQualitySignal BadSignals,
    NetworkQualitySignal HeavySignals,
    int BadReports,
    int HeavyReports,
    int HealthyReports);

// Follows the client's own link measurements (about one report per second): two bad reports in a row
// thin the snapshots (Recovery), two heavy ones cut them to the minimum (Constrained), and five healthy
// reports in a row step back one mode at a time.
public sealed class NetworkQualityController
{
    public const int BadReportsToDegrade = 2;
    public const int HeavyReportsToConstrain = 2;
    public const int HealthyReportsToRecover = 5;

    /// <summary>
    /// Before the first accepted report there is no sequence to compare with, so that report is
    /// taken whatever its sequence.
    /// </summary>
    private bool _hasSequence;
    private uint _lastSequence;
    private int _badReports;
    private int _heavyReports;
    private int _healthyReports;

    public NetworkQualityMode Mode { get; private set; }

    public NetworkQualityDecision Update(NetworkQualityReportMessage report)
    {
        var previous = Mode;
        // A rejected report touches neither the streaks nor the mode.
        if (_hasSequence && !SequenceMath.IsNewer(report.Sequence, _lastSequence))
            return new(false, false, previous, previous, NetworkQualitySignal.None, NetworkQualitySignal.None,
                _badReports, _heavyReports, _healthyReports);
        _hasSequence = true;
        _lastSequence = report.Sequence;

        // Every heavy threshold is above its bad one, so any heavy signal is also a bad signal;
        // when bad is None, heavy is None too.
        var bad = Signals(report, heavy: false);
        var heavy = Signals(report, heavy: true);
        if (bad == NetworkQualitySignal.None)
        {
            _healthyReports++;
            _badReports = 0;
            _heavyReports = 0;
        }
        else
        {
            _healthyReports = 0;
            _badReports++;
            // A bad report without a heavy signal ends the heavy streak but still lengthens the
            // bad streak.
            _heavyReports = heavy == NetworkQualitySignal.None ? 0 : _heavyReports + 1;
        }

        // The heavy check comes first, so Normal can jump straight to Constrained: from Normal,
        // two heavy reports in a row make Constrained on the second. The bad streak only degrades
        // Normal, so more merely bad reports never move Constrained back to Recovery.
        if (_heavyReports >= HeavyReportsToConstrain)
            Mode = NetworkQualityMode.Constrained;
        else if (_badReports >= BadReportsToDegrade && Mode == NetworkQualityMode.Normal)
            Mode = NetworkQualityMode.Recovery;
        else if (_healthyReports >= HealthyReportsToRecover && Mode != NetworkQualityMode.Normal)
        {
            Mode = Mode == NetworkQualityMode.Constrained ? NetworkQualityMode.Recovery : NetworkQualityMode.Normal;
            // The healthy streak restarts after each step, so Constrained needs five healthy
            // reports to reach Recovery and five more to reach Normal.
            _healthyReports = 0;
        }

        return new(true, Mode != previous, previous, Mode, bad, heavy, _badReports, _heavyReports, _healthyReports);
    }

    private static NetworkQualitySignal Signals(NetworkQualityReportMessage report, bool heavy)
    {
        var signals = NetworkQualitySignal.None;
        if (Exceeds(report.LossPercent, 2f, 8f, heavy)) signals |= NetworkQualitySignal.Loss;
        if (Exceeds(report.JitterMsec, 30f, 80f, heavy)) signals |= NetworkQualitySignal.Jitter;
        if (Exceeds(report.DroppedPackets, 4f, 16f, heavy)) signals |= NetworkQualitySignal.LocalDrops;
        if (Exceeds(report.DecodeP95Msec, 4f, 10f, heavy)) signals |= NetworkQualitySignal.DecodeTime;
        if (Exceeds(report.ProbeRttMsec, 180f, 350f, heavy)) signals |= NetworkQualitySignal.ProbeRtt;
        if (Exceeds(report.InputAckRttMsec, 200f, 400f, heavy)) signals |= NetworkQualitySignal.InputAckRtt;
        if (Exceeds(report.SnapshotAgeMsec, 150f, 300f, heavy)) signals |= NetworkQualitySignal.SnapshotAge;
        if (Exceeds(report.InboxDepth, 4f, 12f, heavy)) signals |= NetworkQualitySignal.InboxDepth;
        if (Exceeds(report.ExtrapolationPercent, 10f, 30f, heavy)) signals |= NetworkQualitySignal.Extrapolation;
        return signals;
    }

    /// <summary>
    /// A value equal to the threshold already counts, e.g. exactly 2% loss is bad and exactly 8% is
    /// heavy.
    /// </summary>
    private static bool Exceeds(float value, float bad, float heavy, bool heavyLevel)
        => value >= (heavyLevel ? heavy : bad);
}
