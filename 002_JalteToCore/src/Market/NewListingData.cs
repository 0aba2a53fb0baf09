namespace JalteTo.Core.Market;

/// <summary>One chart flag: its id, fill colour and tooltip text.</summary>
public sealed record NewListingChip(string Id, string Fill, string Tip);

/// <summary>
/// The listing facts shown for a newly traded ticker, derived from its daily history.
/// </summary>
public sealed class NewListingInfo
{
    public DateOnly FirstTrade { get; init; }
    public int Days { get; init; }                     // sessions traded so far
    public decimal? FirstOpen { get; init; }
    public decimal? Day1High { get; init; }
    public decimal? Day1Low { get; init; }
    public decimal? Avwap { get; init; }
    public decimal? RangeHigh { get; init; }
    public decimal? RangeLow { get; init; }
    public decimal? AtrPct { get; init; }
    public decimal? Sma20 { get; init; }
    public decimal? DollarVolume { get; init; }
    public decimal? VolatilityPct { get; init; }
    public decimal? Return5Pct { get; init; }
    public decimal? Corr { get; init; }
    public decimal? Beta { get; init; }
    /// <summary>
    /// Count of sessions used for the correlation and beta figures; stays zero when no days pair
    /// up.
    /// </summary>
    public int PairedDays { get; init; }
    /// <summary>
    /// Calendar days, not sessions: a first trade on a Monday gives a quiet end 25 days later, on a
    /// Friday.
    /// </summary>
    public DateOnly QuietEnd => FirstTrade.AddDays(25);
    /// <summary>
    /// Also counted in calendar days from the first trade, so weekends and holidays are included.
    /// </summary>
    public DateOnly LockupEnd => FirstTrade.AddDays(180);
}
