/*
 * Holds init-only counts, paths and a message describing the outcome of one historical build run.
 */
namespace JalteTo.Core.Historical;

public sealed class HistoricalBuildResult
{
    public int Tickers { get; init; }
    public int Wrote { get; init; }
    public int Failed { get; init; }
    public string RunLogPath { get; init; } = "";
    public string DataRoot { get; init; } = "";
    public string Message { get; init; } = "";
}
