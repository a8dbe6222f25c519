using System;
using Godot;

namespace EvreLor.Gameplay;

/// <summary>
/// Presents remote entities on a short adaptive delay behind the estimated server tick.
/// Wrapped tick serials are unwrapped into a single monotonic tick sequence, so serial
/// wrapping and ordinary network timing variance cannot introduce a second spatial path.
/// </summary>
public sealed class NetworkRenderClock
{
    /// <summary>
    /// 600 samples, one per recorded frame; this covers ten seconds only when frames arrive at 60
    /// per second.
    /// </summary>
    private const int ExtrapolationWindowFrames = 600;
    private const float TickRate = 60f;
    private const int SnapshotIntervalTicks = 3;
    /// <summary>
    /// The delay starts at the snapshot interval, and the clamp in Advance never lets it go below
    /// that.
    /// </summary>
    private int _delayTicks = SnapshotIntervalTicks;
    private uint _latestTick;
    private double _latestUnwrappedTick;
    private double _latestArrivalSeconds;
    private double _jitterSeconds;
    private bool _hasObservation;
    private bool _hasRenderTick;
    private double _stableSeconds;
    private double _reductionSeconds;
    private double _frameSeconds;
    // Rolling count of frames whose display tick lies after the last received unique state.
    private readonly byte[] _extrapolationWindow = new byte[ExtrapolationWindowFrames];
    private int _extrapolationCursor;
    private int _extrapolationSampleCount;
    private int _extrapolationSampleTotal;

    public double RenderTick { get; private set; }

    /// <summary>
    /// Projects forward from the last accepted arrival at TickRate. The Max keeps an arrival stamp
    /// later than the current frame clock from moving the estimate backwards.
    /// </summary>
    public double EstimatedServerTick => _hasObservation
        ? _latestUnwrappedTick + Math.Max(0, Time.GetTicksMsec() / 1000.0 - _latestArrivalSeconds) * TickRate
        : 0;

    /// <summary>
    /// Wrapped counterpart of EstimatedServerTick. The unchecked add rolls past uint.MaxValue back
    /// to small serials.
    /// </summary>
    public uint EstimatedServerTickSequence => _hasObservation
        ? unchecked(_latestTick + (uint)Math.Floor(Math.Max(0, Time.GetTicksMsec() / 1000.0 - _latestArrivalSeconds) * TickRate))
        : 0;

    public int DelayTicks => _delayTicks;
    public double ClockErrorTicks { get; private set; }

    /// <summary>
    /// Rolling percentage of the last ten seconds of frames whose displayed tick was
    /// ahead of the latest unique received world tick. Duplicate snapshot deliveries
    /// are not counted as new tick coverage.
    /// </summary>
    public double ExtrapolationPercent => _extrapolationSampleCount == 0
        ? 0
        : _extrapolationSampleTotal * 100.0 / _extrapolationSampleCount;

    /// <summary>Resets time-base state.</summary>
    public void Reset(uint serverTick = 0)
    {
        _latestTick = serverTick;
        _latestUnwrappedTick = serverTick;
        _latestArrivalSeconds = Time.GetTicksMsec() / 1000.0;
        _jitterSeconds = 0;
        _frameSeconds = 0;
        // A serial of zero counts as no observation, so the first real Observe sets the unwrapped
        // base directly.
        _hasObservation = serverTick != 0;
        _hasRenderTick = false;
        _delayTicks = SnapshotIntervalTicks;
        _stableSeconds = 0;
        _reductionSeconds = 0;
        Array.Clear(_extrapolationWindow);
        _extrapolationCursor = 0;
        _extrapolationSampleCount = 0;
        _extrapolationSampleTotal = 0;
        ClockErrorTicks = 0;
        RenderTick = 0;
    }

    /// <summary>Adds packet jitter at packet granularity; every frame simply advances from the adjusted tick.</summary>
    public void Observe(uint serverTick, ulong receivedAtMsec)
    {
        double received = receivedAtMsec / 1000.0;
        // Stale and duplicate serials return before jitter, arrival time or the unwrapped tick
        // change. A repeated delivery therefore adds no tick coverage.
        if (_hasObservation && !TorlaRia.Shared.Protocol.SequenceMath.IsNewer(serverTick, _latestTick)) return;

        if (_hasObservation)
        {
            // Forward distance across a wrap. For example, latest 4294967294 and new 1 give 3.
            uint deltaTicks = unchecked(serverTick - _latestTick);
            float expected = deltaTicks / TickRate;
            double actual = Math.Max(0, received - _latestArrivalSeconds);
            // Frame clocks have approximately one-frame noise even with perfect packet
            // spacing. Feeding that noise into the render clock makes replicated motion
            // appear to accelerate/decelerate, so only packet deviation beyond the
            // frame-pacing deadband is observed as jitter.
            double framePacingDeadband = FramePacingDeadband();
            double excessJitter = Math.Max(0, Math.Abs(actual - expected) - framePacingDeadband);
            // Exponential average with weight 0.1, so one late packet moves jitter by a tenth of
            // its excess.
            _jitterSeconds += (excessJitter - _jitterSeconds) * 0.1;
            _latestUnwrappedTick += deltaTicks;
        }
        else
            _latestUnwrappedTick = serverTick;
        _latestTick = serverTick;
        _latestArrivalSeconds = received;
        _hasObservation = true;
    }

    // Frame-clock noise of up to one tick interval is not counted as packet jitter.
    private double FramePacingDeadband() => Math.Min(_frameSeconds, 1.0 / TickRate);

    public void Advance(double delta)
    {
        if (!_hasObservation) return;
        double adapted = Math.Max(0, delta);
        // The first frame seeds the average. Later frames move it a tenth of the way toward the
        // new delta.
        _frameSeconds = _frameSeconds == 0 ? adapted : _frameSeconds + (adapted - _frameSeconds) * .1;
        // Twice the jitter in ticks is added to the base delay. For example, 0.02 s jitter gives
        // 0.02 * 60 * 2 = 2.4, which rounds to 2, for a target of 5. The result is kept within
        // 3..9.
        int targetDelay = Math.Clamp(SnapshotIntervalTicks + (int)Math.Round(_jitterSeconds * TickRate * 2, MidpointRounding.AwayFromZero),
                                SnapshotIntervalTicks,
                                9);
        // Delay grows at once, but shrinks only after the target has stayed lower for 3 s, and
        // then by one tick per further second. Going from 9 to 3 takes about 9 s.
        if (targetDelay > _delayTicks)
        {
            _delayTicks = targetDelay;
            _stableSeconds = 0;
            _reductionSeconds = 0;
        }
        else if (targetDelay < _delayTicks)
        {
            _stableSeconds += adapted;
            if (_stableSeconds >= 3)
            {
                _reductionSeconds += adapted;
                if (_reductionSeconds >= 1)
                {
                    _delayTicks--;
                    _reductionSeconds = 0;
                }
            }
        }
        else
        {
            _stableSeconds = 0;
            _reductionSeconds = 0;
        }
        double target = EstimatedServerTick - DelayTicks;
        // The first rendered frame snaps to the target and records no extrapolation sample.
        if (!_hasRenderTick)
        {
            RenderTick = target;
            _hasRenderTick = true;
            return;
        }

        double error = target - RenderTick;
        ClockErrorTicks = error;
        // A clock restart, rather than ordinary timing error, is the only case that jumps.
        if (error > 12)
        {
            RenderTick = target;
            RecordExtrapolationFrame();
            return;
        }

        const double exactAdjustmentTicksPerTickPerSecond = 0.02;
        // Each tick of error shifts speed by 2%. For example, error 2 gives 1.04, error 4 or more
        // hits the 1.08 cap, and -4 or less hits 0.92.
        double speed = Math.Clamp(1 + error * exactAdjustmentTicksPerTickPerSecond,
                                  0.92,
                                  1.08);
        RenderTick += adapted * TickRate * speed;
        RecordExtrapolationFrame();
    }

    private void RecordExtrapolationFrame()
    {
        // Ring buffer: once full, the sample about to be overwritten is taken out of the running
        // total first.
        if (_extrapolationSampleCount == _extrapolationWindow.Length)
            _extrapolationSampleTotal -= _extrapolationWindow[_extrapolationCursor];
        else
            _extrapolationSampleCount++;

        byte extrapolated = RenderTick > _latestUnwrappedTick ? (byte)1 : (byte)0;
        _extrapolationWindow[_extrapolationCursor] = extrapolated;
        _extrapolationSampleTotal += extrapolated;
        _extrapolationCursor = (_extrapolationCursor + 1) % _extrapolationWindow.Length;
    }

    /// <summary>Maps a wrapped serial to the monotonic tick sequence held by visual samples.</summary>
    public double Unwrap(uint serverTick) => _hasObservation ? _latestUnwrappedTick + unchecked((int)(serverTick - _latestTick)) : serverTick;
    public bool RenderReached(uint serverTick) => RenderTick >= Unwrap(serverTick);
    public bool EstimatedReached(uint serverTick) => EstimatedServerTick >= Unwrap(serverTick);
}

/// <summary>Advances the render clock once per processed frame.</summary>
public sealed partial class NetworkRenderClockDriver : Node
{
    private readonly NetworkRenderClock _clock;
    public NetworkRenderClockDriver(NetworkRenderClock clock)
    {
        _clock = clock;
        // Advance before any same-frame rendering reads the render tick.
        ProcessPriority = -100;
    }

    public override void _Process(double delta) => _clock.Advance(delta);
}
