using System.Diagnostics;

namespace JalteTo.App.Ops;

/// <summary>The app's own health at one moment: CPU since the previous snapshot, memory, threads and uptime.</summary>
public sealed record HealthSnapshot(DateTime At, double CpuPct, long WorkingSetMb, long ManagedMb, int Threads, TimeSpan Uptime);

/// <summary>Measures this process on demand; CPU is the share of all cores used since the last call.</summary>
public static class HealthMonitor
{
    private static readonly object Sync = new();
    private static TimeSpan _lastCpu;
    private static DateTime _lastAt;

    public static HealthSnapshot Snapshot()
    {
        using var p = Process.GetCurrentProcess();
        var now = DateTime.UtcNow;
        var cpu = p.TotalProcessorTime;
        double pct;
        lock (Sync)
        {
            // The first call measures from process start.
            var since = _lastAt == default ? now - p.StartTime.ToUniversalTime() : now - _lastAt;
            var used = cpu - _lastCpu;
            pct = since.TotalMilliseconds <= 0 ? 0
                : Math.Clamp(used.TotalMilliseconds / since.TotalMilliseconds / Environment.ProcessorCount * 100, 0, 100);
            _lastCpu = cpu;
            _lastAt = now;
        }
        return new HealthSnapshot(now, pct, p.WorkingSet64 / (1024 * 1024), GC.GetTotalMemory(false) / (1024 * 1024),
            p.Threads.Count, now - p.StartTime.ToUniversalTime());
    }
}
