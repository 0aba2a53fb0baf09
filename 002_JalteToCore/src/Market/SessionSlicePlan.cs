using System.Globalization;

namespace JalteTo.Core.Market;

/// <summary>One part of the regular session and the bar length (minutes) its patterns are graded on.</summary>
public sealed record SessionSlice(string Id, string Title, TimeOnly StartEt, TimeOnly EndEt, int LengthMinutes);

/// <summary>
/// The Eastern session clock: the open, the default end of the price-action window, the polling
/// window, and the four session slices (open, mid-morning, afternoon, close) with their bar lengths.
/// </summary>
public static class SessionSlicePlan
{
    public static readonly TimeOnly OpenStart = new(9, 30);

    /// <summary>The regular close, where price action (and polling) stops unless the user moves it.</summary>
    public static readonly TimeOnly PriceActionStopDefault = new(16, 0);

    public const int MinPollSeconds = 5;
    public const int MaxPollSeconds = 300;
    public const int MinLength = 1;
    public const int MaxLength = 60;

    /// <summary>Now on the New York clock (offset −05:00 or −04:00).</summary>
    public static DateTimeOffset EasternNow() => TimeZoneInfo.ConvertTime(SimClock.Now ?? DateTimeOffset.UtcNow, SessionSlicePlanEastern.Zone);

    /// <summary>A trading day, from the open up to (not including) <paramref name="stopMinutes"/> after midnight, Eastern.</summary>
    public static bool InPriceActionWindow(DateTimeOffset et, int stopMinutes)
    {
        var t = TimeOnly.FromTimeSpan(et.TimeOfDay);
        return MarketCalendar.IsTradingDay(et) && t >= OpenStart && t < TimeFromMinutes(stopMinutes);
    }

    /// <summary>Minutes after midnight as a clock time, kept inside the day.</summary>
    public static TimeOnly TimeFromMinutes(int minutes) => TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(Math.Clamp(minutes, 0, 24 * 60 - 1)));

    public static int ClampPollSeconds(int seconds) => Math.Clamp(seconds, MinPollSeconds, MaxPollSeconds);

    public static int ClampLength(int minutes) => Math.Clamp(minutes, MinLength, MaxLength);

    /// <summary>"15 sec", "1 min", "1 min 30 sec".</summary>
    public static string PollLabel(int seconds)
    {
        if (seconds < 60) return seconds.ToString(CultureInfo.InvariantCulture) + " sec";
        var text = (seconds / 60).ToString(CultureInfo.InvariantCulture) + " min";
        return seconds % 60 == 0 ? text : text + " " + (seconds % 60).ToString(CultureInfo.InvariantCulture) + " sec";
    }

    /// <summary>The day's four slices — open 9:30, mid-morning 10:00, afternoon 12:00, close 15:00 — with clamped bar lengths.</summary>
    public static IReadOnlyList<SessionSlice> Build(int openMinutes, int midMorningMinutes, int afternoonMinutes, int closeMinutes) =>
    [
        new("open", "Open", OpenStart, new TimeOnly(10, 0), ClampLength(openMinutes)),
        new("midmorning", "Mid-morning", new TimeOnly(10, 0), new TimeOnly(12, 0), ClampLength(midMorningMinutes)),
        new("afternoon", "Afternoon", new TimeOnly(12, 0), new TimeOnly(15, 0), ClampLength(afternoonMinutes)),
        new("close", "Close", new TimeOnly(15, 0), PriceActionStopDefault, ClampLength(closeMinutes)),
    ];

    /// <summary>The slice holding <paramref name="easternNow"/> on a trading day; null outside the session.</summary>
    public static SessionSlice? Current(DateTimeOffset easternNow, IReadOnlyList<SessionSlice> plan)
    {
        if (!MarketCalendar.IsTradingDay(easternNow)) return null;
        var t = TimeOnly.FromTimeSpan(easternNow.TimeOfDay);
        return plan.FirstOrDefault(s => t >= s.StartEt && t < s.EndEt);
    }
}
