/*
 * Checks the NYSE calendar and the session helpers built on it, using Eastern times fixed at
 * UTC−5. It covers holiday names and trading-day status, the next trading day, the price-action
 * window and the latest session open.
 */
using JalteTo.Core.Market;

namespace JalteTo.Core.Tests.Market;

public class CalendarTests
{
    [Theory]
    [InlineData("2026-01-01", "New Year's Day")]
    [InlineData("2026-01-19", "Martin Luther King Jr. Day")]
    [InlineData("2025-04-18", "Good Friday")]
    [InlineData("2026-04-03", "Good Friday")]
    [InlineData("2026-05-25", "Memorial Day")]
    [InlineData("2026-07-03", "Independence Day")]   // July 4 on a Saturday is observed Friday
    [InlineData("2026-11-26", "Thanksgiving Day")]
    [InlineData("2022-12-26", "Christmas Day")]      // Christmas on a Sunday is observed Monday
    [InlineData("2021-12-31", null)]                 // New Year's on a Saturday is not moved back
    [InlineData("2021-06-18", null)]                 // before Juneteenth became an exchange holiday
    [InlineData("2026-03-02", null)]
    public void Nyse_holidays_follow_their_rules(string date, string? holiday)
    {
        // Every named holiday must be a non-trading day, and every null case here falls on a
        // weekday, so it must be a trading day.
        var day = DateOnly.Parse(date);
        Assert.Equal(holiday, MarketCalendar.HolidayName(day));
        Assert.Equal(holiday is null, MarketCalendar.IsTradingDay(day));
    }

    /// <summary>
    /// Thursday 2 April 2026 is followed by Good Friday and a weekend, so Monday 6 April comes
    /// next.
    /// </summary>
    [Fact]
    public void Next_trading_day_skips_good_friday_and_the_weekend() =>
        Assert.Equal(new DateOnly(2026, 4, 6), MarketCalendar.NextTradingDay(new DateOnly(2026, 4, 2)));

    /// <summary>
    /// The window includes 09:30:00 and 15:59 and excludes 09:29:59 and 16:00. It is closed all day
    /// on a holiday.
    /// </summary>
    [Theory]
    [InlineData("2026-03-02T09:29:59", false)]
    [InlineData("2026-03-02T09:30:00", true)]
    [InlineData("2026-03-02T15:59:00", true)]
    [InlineData("2026-03-02T16:00:00", false)]
    [InlineData("2026-04-03T11:00:00", false)]   // Good Friday
    public void Price_action_window_runs_from_the_open_to_the_stop_on_trading_days(string eastern, bool inside) =>
        Assert.Equal(inside, SessionSlicePlan.InPriceActionWindow(new DateTimeOffset(DateTime.Parse(eastern), TimeSpan.FromHours(-5)), 960));

    /// <summary>
    /// The expected value is 09:30 on the chosen session day. Only the wall-clock DateTime is
    /// compared, so the offset of the returned value is not checked.
    /// </summary>
    [Theory]
    [InlineData("2026-03-02T10:00:00", "2026-03-02")]   // in session: today's
    [InlineData("2026-03-02T08:00:00", "2026-02-27")]   // before the open: Friday's
    [InlineData("2026-04-04T12:00:00", "2026-04-02")]   // Saturday after Good Friday
    public void Bars_are_read_from_the_latest_session_that_has_opened(string eastern, string session) =>
        Assert.Equal(DateOnly.Parse(session).ToDateTime(new TimeOnly(9, 30)),
            IntradayBarClient.LatestSessionOpen(new DateTimeOffset(DateTime.Parse(eastern), TimeSpan.FromHours(-5))).DateTime);
}
