using JalteTo.Core.Historical;

namespace JalteTo.Core.Market;

/// <summary>
/// The whole panel for one stock on one day. The daily-named fields are the daily
/// frame's; <see cref="Months"/> and <see cref="Weeks"/> stand beside the daily
/// frame.
/// </summary>
public sealed class CycleInfo
{
    // The two bigger frames, same reads at their scale; either may be absent.
    public CycleFrame? Months { get; init; }

    public CycleFrame? Weeks { get; init; }

    // The date the panel is telling the story up to.
    public DateOnly AsOf { get; init; }

    // The daily frame, under its own names -- the bigger frames stand beside it.
    public CycleFrame Days { get; init; } = new();

    /// <summary>
    /// Sma20 is the daily frame's average at whatever AvgPeriod that frame was built with. The name
    /// does not fix the period.
    /// </summary>
    public decimal? Sma20 => Days.Avg;             // average of the daily frame
    public decimal? DailyAtr => Days.Atr;          // average true range, in price

    // Today's range over the usual range of the days before it; over 1 today
    // ran for more ground than a usual day does.
    public decimal? RangeRatio { get; init; }

    // The last completed swing.
    public decimal? PrevHigh { get; init; }
    public decimal? PrevLow { get; init; }

    // The recent swings.
    public decimal? HigherLow { get; init; }   // the recent swing low
    public decimal? LowerHigh { get; init; }   // the recent swing high

    // The zone, rendered on the chart as a shaded box.
    public decimal? ZoneLow { get; init; }

    public decimal? ZoneHigh { get; init; }

    // Direction of the zone -- whether it is an up zone or a down zone.
    public bool ZoneUp { get; init; }

    public decimal? PullbackVolumeRatio { get; init; }

    // The market's read, standing beside this stock's own.
    public CycleInfo? Market { get; set; }

    // The stock's sector read. Null when there is none.
    public CycleInfo? Sector { get; set; }

    // The sector's symbol and the stock's return against it, in percentage
    // points -- positive means the stock outran its sector.
    public string? SectorSymbol { get; set; }

    public decimal? VsSectorPct { get; set; }

    // Whether the recent bars' ranges are compressing.
    public bool Compression { get; init; }

    // The daily bars behind the panel.
    public IReadOnlyList<HistoricalDailyBar> DailyBars { get; init; } = Array.Empty<HistoricalDailyBar>();

    // The kind of range change in the recent bars, or null.
    public string? CompressionKind { get; init; }

    /// <summary>
    /// The weekly and daily frames must both be present and on the up side. A missing weekly frame
    /// makes this false, but a missing monthly frame does not.
    /// </summary>
    public bool AlignedUp => Up(Weeks) && Up(Days) && (Months is null || Up(Months));

    /// <summary>
    /// This is the mirror of AlignedUp. Both are false when any required frame is Sideways or Na.
    /// </summary>
    public bool AlignedDown => Down(Weeks) && Down(Days) && (Months is null || Down(Months));

    /// <summary>
    /// The side reads over the BIGGER frames only (monthly and weekly -- never
    /// the daily): BigUp when the weekly is on the up side and the monthly, if
    /// present, is too; BigDown the mirror.
    /// </summary>
    public bool BigUp => Up(Weeks) && (Months is null || Up(Months));

    /// <summary>
    /// Like BigUp, a missing Weeks frame makes this false. Without a monthly frame, the weekly read
    /// decides alone.
    /// </summary>
    public bool BigDown => Down(Weeks) && (Months is null || Down(Months));

    // The price is in the zone when it is inside its band, edges included.
    public bool InZone(decimal price) => ZoneLow is { } lo && ZoneHigh is { } hi && price >= lo && price <= hi;

    /// <summary>
    /// A null frame counts as neither up nor down, because the null-conditional yields null and
    /// null is not true.
    /// </summary>
    private static bool Up(CycleFrame? f) => f?.UpSide == true;
    private static bool Down(CycleFrame? f) => f?.DownSide == true;
}
