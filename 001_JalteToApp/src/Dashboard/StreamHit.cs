namespace JalteTo.App.Dashboard;

/// <summary>
/// One verified-move hit from the hit stream: its Key, Ticker and Setup, the direction Dir,
/// MovePct as a percent (null = unknown), When the capture time, HitTime when the move
/// happened, Price, and At, the moment the hit was observed.
/// </summary>
public sealed record StreamHit(
    string Key,
    string Ticker,
    string Setup,
    int Dir,
    decimal? MovePct,
    string When,
    string? HitTime,
    decimal? Price,
    DateTimeOffset At)
{
    /// <summary>
    /// Each positional parameter is re-declared as an explicit init-only property. This keeps
    /// "with" copies working, and value equality still compares all nine values, At included.
    /// </summary>
    public string Key { get; init; } = Key;
    public string Ticker { get; init; } = Ticker;
    public string Setup { get; init; } = Setup;
    public int Dir { get; init; } = Dir;
    public decimal? MovePct { get; init; } = MovePct;
    public string When { get; init; } = When;
    public string? HitTime { get; init; } = HitTime;
    public decimal? Price { get; init; } = Price;
    public DateTimeOffset At { get; init; } = At;
}
