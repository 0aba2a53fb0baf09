namespace JalteTo.Core.Diagnostics;

/// <summary>
/// One sample of processor and memory load. Pure value.
/// </summary>
public readonly record struct PerfSample(DateTimeOffset At, double CpuPct, long MemoryBytes, int Threads, int Gen2);
