/*
 * Times each world tick with Stopwatch timestamps. BeginTick records the interval since the
 * previous tick and returns a start stamp. The End methods take that stamp to time the simulation,
 * event publishing, snapshot publishing and the whole tick, so BeginTick must run first. Intervals
 * and durations go into fixed windows that give mean, max and percentiles on demand. The miss and
 * stall counters keep growing for the world's whole lifetime.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace TorlaRia.Server;

// Timing of the world's own physics tick for the host's SERVER_METRICS line: the interval between ticks
// (scheduler) and the time spent inside one tick (execution), over the last ten seconds of samples.
public partial class ServerWorld
{
    /// <summary>
    /// Budget for one tick: with a TickRate of 60 it is about 16.7 ms, so a deadline miss needs an
    /// interval above 25 ms.
    /// </summary>
    private const double TickBudgetMsec = 1000d / TickRate;
    private const double SevereStallMsec = 100d;

    private readonly TimingWindow _physicsIntervals = new();
    private readonly TimingWindow _tickDurations = new();
    private readonly TimingWindow _simulationDurations = new();
    /// <summary>
    /// Zero means no tick has run yet, so the first BeginTick records no interval.
    /// </summary>
    private long _lastPhysicsTimestamp;

    public ulong PhysicsDeadlineMisses { get; private set; }
    public ulong ExecutionBudgetMisses { get; private set; }
    public ulong SchedulerSevereStalls { get; private set; }
    public ulong ExecutionSevereStalls { get; private set; }
    public ulong SevereStalls { get; private set; }
    public ulong PhysicsIntervalSamples { get; private set; }
    /// <summary>
    /// Derived from the mean interval: a 20 ms mean gives 50 Hz, and with no samples it reports 0
    /// instead of dividing by zero.
    /// </summary>
    public double PhysicsEffectiveRateHz => _physicsIntervals.Mean > 0d ? 1000d / _physicsIntervals.Mean : 0d;
    public double PhysicsIntervalMeanMsec => _physicsIntervals.Mean;
    public double PhysicsIntervalP95Msec => _physicsIntervals.Percentile(0.95);
    public double PhysicsIntervalP99Msec => _physicsIntervals.Percentile(0.99);
    public double PhysicsIntervalMaxMsec => _physicsIntervals.Max;
    public double LastPhysicsIntervalMsec => _physicsIntervals.Last;
    public double LastTickMsec => _tickDurations.Last;
    public double TickP95Msec => _tickDurations.Percentile(0.95);
    public double TickP99Msec => _tickDurations.Percentile(0.99);
    public double TickMaxMsec => _tickDurations.Max;
    public double LastSimulationMsec => _simulationDurations.Last;
    public double SimulationP95Msec => _simulationDurations.Percentile(0.95);
    public double SimulationP99Msec => _simulationDurations.Percentile(0.99);
    public double LastEventPublishMsec { get; private set; }
    public double LastSnapshotPublishMsec { get; private set; }

    private static long Stamp() => Stopwatch.GetTimestamp();

    private static double ElapsedMsec(long started) => Stopwatch.GetElapsedTime(started).TotalMilliseconds;

    private long BeginTick()
    {
        var now = Stamp();
        if (_lastPhysicsTimestamp != 0)
        {
            var interval = Stopwatch.GetElapsedTime(_lastPhysicsTimestamp, now).TotalMilliseconds;
            _physicsIntervals.Add(interval);
            PhysicsIntervalSamples++;
            // Scheduler misses allow 50% slack over the budget, while a severe stall uses the
            // fixed 100 ms; one long interval can count as both.
            if (interval > TickBudgetMsec * 1.5d)
                PhysicsDeadlineMisses++;
            if (interval >= SevereStallMsec)
            {
                SchedulerSevereStalls++;
                SevereStalls++;
            }
        }
        _lastPhysicsTimestamp = now;
        return now;
    }

    private void EndSimulation(long started) => _simulationDurations.Add(ElapsedMsec(started));

    private void EndEvents(long started) => LastEventPublishMsec = ElapsedMsec(started);

    private void EndSnapshots(long started) => LastSnapshotPublishMsec = ElapsedMsec(started);

    private void EndTick(long started)
    {
        var duration = ElapsedMsec(started);
        _tickDurations.Add(duration);
        // Execution has no slack: any tick longer than the budget is a miss.
        if (duration > TickBudgetMsec)
            ExecutionBudgetMisses++;
        if (duration >= SevereStallMsec)
        {
            ExecutionSevereStalls++;
            // SevereStalls adds up both kinds, so one tick can add two when both its interval and
            // its duration reach 100 ms.
            SevereStalls++;
        }
    }

    private sealed class TimingWindow
    {
        /// <summary>
        /// TickRate × 10 slots hold ten seconds of one-per-tick samples; once full, each new sample
        /// overwrites the oldest.
        /// </summary>
        private readonly double[] _samples = new double[TickRate * 10];
        private int _count;
        private int _cursor;

        public double Last { get; private set; }
        /// <summary>
        /// Only the first _count slots are read, which are exactly the samples added so far; once
        /// the window has wrapped, slot order no longer matters to mean or max.
        /// </summary>
        public double Mean => _count == 0 ? 0d : _samples.Take(_count).Average();
        public double Max => _count == 0 ? 0d : _samples.Take(_count).Max();

        public void Add(double value)
        {
            Last = value;
            _samples[_cursor] = value;
            _cursor = (_cursor + 1) % _samples.Length;
            _count = Math.Min(_samples.Length, _count + 1);
        }

        public double Percentile(double fraction)
        {
            if (_count == 0)
                return 0d;
            var sorted = _samples.Take(_count).Order().ToArray();
            // Nearest rank on a sorted copy: with 100 samples and 0.95, ceiling(95) − 1 gives
            // index 94. The clamp turns fraction 0 into index 0. Each call sorts the whole window
            // again.
            return sorted[Math.Clamp((int)Math.Ceiling(_count * fraction) - 1, 0, _count - 1)];
        }
    }
}
