namespace JalteTo.Core.Market;

/// <summary>Which regular session the intraday chart belongs to, by the Eastern clock.</summary>
public sealed partial class IntradayBarClient
{
    /// <summary>
    /// Today on a trading day from the open onward; null before the open or on a closed day, when
    /// the chart falls back to the latest day that has bars.
    /// </summary>
    public static DateOnly? SessionDateFor(DateTimeOffset easternNow)
    {
        var day = DateOnly.FromDateTime(easternNow.DateTime);
        return MarketCalendar.IsTradingDay(day) && TimeOnly.FromTimeSpan(easternNow.TimeOfDay) >= SessionSlicePlan.OpenStart
            ? day
            : null;
    }

    /// <summary>The regular open (09:30 ET) of the day of <paramref name="easternNow"/>.</summary>
    public static DateTimeOffset SessionOpen(DateTimeOffset easternNow) =>
        Display.MarketClock.EtAt(easternNow, SessionSlicePlan.OpenStart);
}
