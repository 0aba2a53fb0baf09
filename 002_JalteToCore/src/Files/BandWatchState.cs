namespace JalteTo.Core.Files;

/// <summary>
/// Band-watch state for a support/resistance level.
/// </summary>
public sealed class BandWatchState
{
    public bool IsSupport { get; init; }
    public decimal Level { get; init; }
    public string LevelType { get; init; } = "";
    public DateTimeOffset StartTime { get; init; }
    /// <summary>
    /// Status and Phase change while a watch runs; level, side and start time are fixed at
    /// creation.
    /// </summary>
    public string Status { get; set; } = "watching";
    public string Phase { get; set; } = "initial_touch";
}
