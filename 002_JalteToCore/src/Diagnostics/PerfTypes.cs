/*
 * Immutable records holding one job run's timing, a detected lag event with the jobs active during
 * it, and per-job totals.
 */
namespace JalteTo.Core.Diagnostics;

public readonly record struct PerfTiming(string Job, DateTimeOffset Start, DateTimeOffset End, bool Ok)
{
    /// <summary>
    /// Yields a negative value when End precedes Start.
    /// </summary>
    public double Ms => (End - Start).TotalMilliseconds;
}

public sealed record PerfSlow(DateTimeOffset At, double LagMs, IReadOnlyList<string> During);

public sealed record PerfJobStat(string Job, int Runs, double LastMs, double AvgMs, double MaxMs, int Errors);
