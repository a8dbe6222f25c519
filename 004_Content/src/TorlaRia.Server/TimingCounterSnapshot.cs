namespace TorlaRia.Server;

// Cumulative ServerWorld timing counters; the metrics line reports the change since the last report.
public readonly record struct TimingCounterSnapshot(
    ulong SchedulerLate,
    ulong ExecutionMisses,
    ulong SchedulerSevereStalls,
    ulong ExecutionSevereStalls,
    ulong SevereStalls)
{
    // A counter that went backwards (the room's world was replaced) counts from zero.
    public TimingCounterSnapshot DeltaFrom(TimingCounterSnapshot previous) => new(
        Delta(SchedulerLate, previous.SchedulerLate),
        Delta(ExecutionMisses, previous.ExecutionMisses),
        Delta(SchedulerSevereStalls, previous.SchedulerSevereStalls),
        Delta(ExecutionSevereStalls, previous.ExecutionSevereStalls),
        Delta(SevereStalls, previous.SevereStalls));

    /// <summary>
    /// Example: previous 12, current 5 gives 5; previous 5, current 12 gives 7.
    /// </summary>
    private static ulong Delta(ulong current, ulong previous) => current >= previous ? current - previous : current;
}
