using System.Text.Json;
using System.Text.Json.Serialization;
using JalteTo.Core.Market;

namespace JalteTo.Core.Swing;

/// <summary>US Eastern time for the equity side of swing mode: the session's open, midday split
/// and close, and conversions between instants and ET trading dates.</summary>
public static class SwingDataEt
{
    public static readonly TimeSpan Open = new(9, 30, 0);
    /// <summary>Where the session's first 4-hour bar ends and the second begins.</summary>
    public static readonly TimeSpan Mid = new(13, 30, 0);
    public static readonly TimeSpan Close = new(16, 0, 0);

    public static DateTimeOffset ToEt(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, SessionSlicePlanEastern.Zone);

    /// <summary>The ET calendar date of an instant.</summary>
    public static DateOnly Date(DateTimeOffset t) => DateOnly.FromDateTime(ToEt(t).DateTime);

    public static DateTimeOffset At(DateOnly day, int hour, int minute) => At(day, new TimeSpan(hour, minute, 0));

    /// <summary>The instant of an ET wall-clock time on an ET date, with that day's offset (EST or EDT).</summary>
    public static DateTimeOffset At(DateOnly day, TimeSpan time)
    {
        var local = day.ToDateTime(TimeOnly.MinValue).Add(time);
        return new DateTimeOffset(local, SessionSlicePlanEastern.Zone.GetUtcOffset(local));
    }
}

/// <summary>Day arithmetic for swing windows: crypto counts calendar days, stocks count trading
/// sessions (weekends and market holidays skipped).</summary>
public static class SwingClock
{
    public static DateTimeOffset AddDays(DateTimeOffset from, int days, bool isCrypto)
    {
        if (isCrypto || days <= 0) return from.AddDays(Math.Max(0, days));
        var et = SwingDataEt.ToEt(from);
        var day = DateOnly.FromDateTime(et.DateTime);
        for (int n = 0, guard = 0; n < days && guard < 800; guard++)
        {
            day = day.AddDays(1);
            if (MarketCalendar.IsTradingDay(day)) n++;
        }
        return SwingDataEt.At(day, et.TimeOfDay);
    }

    /// <summary>Which day of a window that started at <paramref name="start"/> it is at
    /// <paramref name="now"/>, from 1: calendar days for crypto, sessions for stocks.</summary>
    public static int DayNumber(DateTimeOffset start, DateTimeOffset now, bool isCrypto)
    {
        if (now <= start) return 1;
        if (isCrypto) return (int)Math.Floor((now - start).TotalDays) + 1;
        int n = 1;
        var end = SwingDataEt.Date(now);
        for (var d = SwingDataEt.Date(start).AddDays(1); d <= end && n < 800; d = d.AddDays(1))
            if (MarketCalendar.IsTradingDay(d)) n++;
        return n;
    }

    /// <summary>"2d 5h left", "3h left", "40m left"; "—" when there is no clock.</summary>
    public static string Left(TimeSpan? left) => left is { } t ? SwingText.Duration(t) + " left" : "—";

    /// <summary>The regular US session is on (a trading day, 9:30 to 16:00 ET).</summary>
    public static bool StockMarketOpen(DateTimeOffset now)
    {
        var et = SwingDataEt.ToEt(now);
        return MarketCalendar.IsTradingDay(DateOnly.FromDateTime(et.DateTime))
               && et.TimeOfDay >= SwingDataEt.Open && et.TimeOfDay < SwingDataEt.Close;
    }
}

/// <summary>Labels and bar lengths of the swing timeframes.</summary>
public static class SwingTfs
{
    public static string Label(SwingTf tf) => tf switch { SwingTf.H1 => "1H", SwingTf.H4 => "4H", _ => "1D" };

    public static TimeSpan Length(SwingTf tf) => tf switch
    {
        SwingTf.H1 => TimeSpan.FromHours(1),
        SwingTf.H4 => TimeSpan.FromHours(4),
        _ => TimeSpan.FromDays(1),
    };
}

/// <summary>The one JSON shape of the swing files (swing.json, swing_runs.json).</summary>
public static class SwingJson
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };
}
