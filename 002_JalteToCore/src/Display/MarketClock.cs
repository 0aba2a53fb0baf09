using System.Globalization;
using JalteTo.Core.Market;

namespace JalteTo.Core.Display;

/// <summary>The exchange clock: the New York zone and how times are shown ("9:42 AM ET", optionally with local time).</summary>
public static class MarketClock
{
    public static TimeZoneInfo Eastern => SessionSlicePlanEastern.Zone;

    /// <summary>
    /// "9:42 AM ET"; with <paramref name="local"/> the machine's time follows when its zone differs
    /// ("9:42 AM ET · 3:42 PM local"). <paramref name="format"/> overrides the "h:mm tt" clock format.
    /// </summary>
    public static string Et(DateTimeOffset at, bool local = false, string? format = null)
    {
        format ??= "h:mm tt";
        var et = TimeZoneInfo.ConvertTime(at, Eastern);
        var text = et.ToString(format, CultureInfo.InvariantCulture) + " ET";
        var mine = at.ToLocalTime();
        return local && mine.Offset != et.Offset
            ? text + " · " + mine.ToString(format, CultureInfo.InvariantCulture) + " local"
            : text;
    }

    /// <summary>The status-strip clock: local time when asked for, else Eastern with seconds.</summary>
    public static string Chip(DateTimeOffset at, bool local = false) =>
        local
            ? at.ToLocalTime().ToString("h:mm:ss tt", CultureInfo.InvariantCulture)
            : TimeZoneInfo.ConvertTime(at, Eastern).ToString("h:mm:ss tt", CultureInfo.InvariantCulture) + " ET";

    /// <summary>The moment the Eastern clock reads <paramref name="time"/> on <paramref name="eastern"/>'s date plus <paramref name="days"/>.</summary>
    public static DateTimeOffset EtAt(DateTimeOffset eastern, TimeOnly time, int days = 0)
    {
        var wall = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(eastern, Eastern).DateTime).AddDays(days).ToDateTime(time);
        return new DateTimeOffset(wall, Eastern.GetUtcOffset(wall));
    }
}
