using System.Globalization;

namespace JalteTo.Core.Market;

/// <summary>
/// 04:00 to 09:30 US Eastern: one place, so the Session desk, Chart, and the watcher never disagree
/// about "today's premarket".
/// </summary>
public static class PremarketWindow
{
    /// <summary>
    /// Window bounds are minutes past midnight Eastern: 240 is 4:00 and 570 is 9:30.
    /// </summary>
    public const int EarliestStart = 240;
    public const int LatestStop = 570;
    public const int DefaultStart = 240;
    public const int DefaultStop = 570;
    public const int DefaultPollSeconds = 60;
    public const int MinPollSeconds = 15;
    public const int MaxPollSeconds = 300;

    /// <summary>
    /// The start is capped at 555 (9:15), leaving room for the minimum gap before the 9:30 stop.
    /// </summary>
    public static int ClampStart(int minutes) => Math.Clamp(minutes, EarliestStart, 555);
    /// <summary>
    /// The stop must be at least 15 minutes after the clamped start; that gap reuses MinPollSeconds
    /// as a count of minutes. For example, start 555 forces a stop of 570.
    /// </summary>
    public static int ClampStop(int minutes, int start) => Math.Clamp(minutes, ClampStart(start) + MinPollSeconds, LatestStop);
    public static int ClampPoll(int seconds)
    {
        // Integer division floors to a multiple of five before clamping, so 37 becomes 35 and 12
        // becomes 10, then 15.
        var rounded = seconds / 5 * 5;
        return Math.Clamp(rounded, MinPollSeconds, MaxPollSeconds);
    }

    public static bool IsOpen(DateTimeOffset easternNow, int start, int stop)
    {
        var s = ClampStart(start);
        var e = ClampStop(stop, start);
        // Only whole minutes count, so 9:29:59 is still within a 570 stop.
        var minutes = easternNow.Hour * 60 + easternNow.Minute;
        return MarketCalendar.IsTradingDay(easternNow) && minutes >= s && minutes < e;
    }

    /// <summary>
    /// How often the watcher asks, honestly: live feeds take the chosen interval up to 150 symbols and
    /// at least 30 seconds beyond; through Yahoo a symbol is one HTTP call, so the chosen interval holds
    /// up to 20, a minute is the floor up to 40, and two minutes beyond that.
    /// </summary>
    public static int EffectivePoll(int seconds, int tickers, bool alpaca)
    {
        var chosen = ClampPoll(seconds);
        if (alpaca) return tickers <= 150 ? chosen : Math.Max(chosen, 30);
        // Yahoo tiers: up to 20 symbols keep the chosen interval, 21 to 40 get at least 60 s, and
        // more than 40 get at least 120 s.
        if (tickers <= 40) return tickers <= 20 ? chosen : Math.Max(chosen, 60);
        return Math.Max(chosen, 120);
    }

    /// <summary>"4:00 AM ET" from a minutes-past-midnight value. Pure clock — no time zone arithmetic.</summary>
    public static string Clock(int minutes)
    {
        // Only the time-of-day part is used, so today's date and the local zone do not affect the
        // text.
        var clock = DateTime.Today.AddMinutes(minutes);
        return clock.ToString("h:mm tt", CultureInfo.InvariantCulture) + " ET";
    }
}
