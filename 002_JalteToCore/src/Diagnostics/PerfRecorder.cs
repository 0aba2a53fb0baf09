using System.Collections.Concurrent;
using System.Diagnostics;

namespace JalteTo.Core.Diagnostics;

/// <summary>
/// Times named jobs: <c>using var perf = PerfRecorder.Begin("Setups check");</c> records one
/// <see cref="PerfTiming"/> when the scope ends, failed when <see cref="Scope.Fail"/> was called.
/// Keeps the most recent <see cref="Capacity"/> timings.
/// </summary>
public static class PerfRecorder
{
    public const int Capacity = 2000;
    private static readonly ConcurrentQueue<PerfTiming> _timings = new();

    public static Scope Begin(string job) => new(job);

    public static IReadOnlyList<PerfTiming> Timings => _timings.ToArray();

    /// <summary>Runs, last, average and worst time and errors per job, slowest average first.</summary>
    public static IReadOnlyList<PerfJobStat> Stats() =>
        _timings.ToArray().GroupBy(t => t.Job)
            .Select(g => new PerfJobStat(g.Key, g.Count(), g.Last().Ms, g.Average(t => t.Ms), g.Max(t => t.Ms), g.Count(t => !t.Ok)))
            .OrderByDescending(s => s.AvgMs).ToList();

    private static void Add(PerfTiming t)
    {
        _timings.Enqueue(t);
        while (_timings.Count > Capacity && _timings.TryDequeue(out _)) { }
    }

    public sealed class Scope : IDisposable
    {
        private readonly string _job;
        private readonly DateTimeOffset _start = DateTimeOffset.Now;
        private readonly long _ticks = Stopwatch.GetTimestamp();
        private bool _failed, _done;

        internal Scope(string job) => _job = job;

        public void Fail() => _failed = true;

        public void Dispose()
        {
            if (_done) return;
            _done = true;
            Add(new PerfTiming(_job, _start, _start + Stopwatch.GetElapsedTime(_ticks), !_failed));
        }
    }
}
