namespace JalteTo.Core.Commentary;

/// <summary>The stock market's day, Eastern time, as the delivery changes with it.</summary>
public static class DayPhases
{
    private static readonly TimeZoneInfo Et = Find("America/New_York") ?? Find("Eastern Standard Time") ?? TimeZoneInfo.Utc;

    private static TimeZoneInfo? Find(string id)
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { return null; }
    }

    public static DateTimeOffset Eastern(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, Et);

    /// <summary>
    /// The phase at an Eastern time: pre-market from 4:00, the open 9:30–10:30, midday to 15:00,
    /// the close to 16:00, after hours to 20:00; weekends and overnight are Closed.
    /// </summary>
    public static DayPhase At(DateTimeOffset eastern)
    {
        if (eastern.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return DayPhase.Closed;
        var m = eastern.Hour * 60 + eastern.Minute;
        return m switch
        {
            < 4 * 60 => DayPhase.Closed,
            < 9 * 60 + 30 => DayPhase.PreMarket,
            < 10 * 60 + 30 => DayPhase.Open,
            < 15 * 60 => DayPhase.Midday,
            < 16 * 60 => DayPhase.Close,
            < 20 * 60 => DayPhase.After,
            _ => DayPhase.Closed,
        };
    }

    /// <summary>Minutes between plain-English explainers, or null for none: beginners hear them
    /// most, pros least; never in the busy open when the delivery follows the day, nor when closed.</summary>
    public static int? ExplainerMinutes(AudienceLevel audience, DayPhase phase, bool timeOfDayStyle)
    {
        if (phase == DayPhase.Closed || (timeOfDayStyle && phase == DayPhase.Open)) return null;
        int m = audience switch { AudienceLevel.Beginner => 6, AudienceLevel.Pro => 30, _ => 12 };
        // The midday lull leaves more room.
        return timeOfDayStyle && phase == DayPhase.Midday ? m * 2 / 3 : m;
    }
}
