/*
 * Parses intraday OHLC bar JSON from several data feeds into lists of OhlcBar, and picks which
 * day's bars a chart should show. Each Read method parses with JsonDocument and maps rows through
 * the shared TryBar and Num helpers; Yahoo instead uses its own reader over parallel column
 * arrays. Each Read method catches its listed parse exceptions, so a malformed payload yields the
 * bars read before the error, and returns bars sorted by time. Feeds whose timestamps are Eastern
 * wall times without an offset are re-stamped with the Eastern offset. ForChart and RegularSession
 * then bucket those bars by Eastern calendar day and trim them to the regular-session window.
 */
using System.Globalization;
using System.Text.Json;
using JalteTo.Core.Display;
using JalteTo.Core.Files;

namespace JalteTo.Core.Market;

/// <summary>
/// Normalises OHLC rows from Tradier, Alpaca, Yahoo chart JSON, Tiingo IEX, and FMP /chart.
/// </summary>
public static class IntradayBarParser
{
    /// <summary>
    /// Reads Tradier timesales JSON. series.data may be an array of rows or a single row object,
    /// and either shape yields bars; a non-object root or a missing series or data gives an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<OhlcBar> ReadTradierTimesales(string json)
    {
        var list = new List<OhlcBar>();
        // A JsonException or InvalidOperationException leaves the bars parsed before the failure
        // in list, and those are still re-stamped and sorted below.
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("series", out var series)
                || series.ValueKind != JsonValueKind.Object
                || !series.TryGetProperty("data", out var data))
                return list;

            if (data.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in data.EnumerateArray())
                    if (TryBar(item, "time", "open", "high", "low", "close", "volume", out var bar))
                        list.Add(bar);
            }
            else if (data.ValueKind == JsonValueKind.Object
                     && TryBar(data, "time", "open", "high", "low", "close", "volume", out var single))
                list.Add(single);
        }
        catch (JsonException)
        {
        }
        catch (InvalidOperationException)
        {
        }

        // Tradier's "time" is an offset-less Eastern wall time: re-stamp it as ReadFmpChart does.
        for (var i = 0; i < list.Count; i++)
            list[i] = list[i] with { Time = new DateTimeOffset(list[i].Time.DateTime, MarketClock.Eastern.GetUtcOffset(list[i].Time.DateTime)) };
        // List.Sort is not stable, so bars with equal times may come back in either order; the
        // same holds for every sort in this class.
        list.Sort((a, b) => a.Time.CompareTo(b.Time));
        return list;
    }

    /// <summary>FMP historical-chart: flat array, newest first, Eastern wall <c>date</c> ("yyyy-MM-dd HH:mm:ss").</summary>
    public static IReadOnlyList<OhlcBar> ReadFmpChart(string json)
    {
        var list = new List<OhlcBar>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A root that is not an array, such as an error object, gives an empty list.
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return list;

            foreach (var item in doc.RootElement.EnumerateArray())
                if (TryBar(item, "date", "open", "high", "low", "close", "volume", out var bar))
                    list.Add(bar);
        }
        catch (JsonException)
        {
        }

        // Re-stamp the naive Eastern wall time with the Eastern offset for that instant,
        // so every downstream consumer (ConvertTime, bucketing, staleness) agrees.
        for (var i = 0; i < list.Count; i++)
        {
            // Time.DateTime keeps the wall-clock digits and drops the host-local offset that
            // TryBar's AssumeLocal attached, so the result does not depend on the host's time
            // zone; 09:30 gets -04:00 in summer and -05:00 in winter.
            var d = list[i].Time.DateTime;
            var offset = MarketClock.Eastern.GetUtcOffset(d);
            list[i] = list[i] with { Time = new DateTimeOffset(d, offset) };
        }
        // Sorting turns the feed's newest-first order into oldest-first.
        list.Sort((a, b) => a.Time.CompareTo(b.Time));
        return list;
    }

    /// <summary>Bars inside the Eastern regular-session window for one session day (latest day when none is given).</summary>
    public static IReadOnlyList<OhlcBar> RegularSession(IReadOnlyList<OhlcBar> bars, DateOnly? sessionDate = null)
    {
        var rows = new List<(OhlcBar Bar, DateOnly Day)>();
        foreach (var b in bars)
        {
            // Conversion uses each bar's true instant, so a bar stamped 14:30Z reads as 10:30
            // Eastern in summer and 09:30 in winter.
            var et = TimeZoneInfo.ConvertTime(b.Time, MarketClock.Eastern);
            var local = et.DateTime;
            var tod = TimeOnly.FromDateTime(local);
            // The window is half-open: a bar exactly at OpenStart is kept, and one exactly at
            // PriceActionStopDefault is dropped.
            if (tod < SessionSlicePlan.OpenStart || tod >= SessionSlicePlan.PriceActionStopDefault)
                continue;
            rows.Add((b, DateOnly.FromDateTime(local)));
        }

        if (rows.Count == 0)
            return Array.Empty<OhlcBar>();

        // Without sessionDate, the latest Eastern day with any in-window bar is chosen. A
        // sessionDate with no in-window bars gives an empty list rather than another day.
        var day = sessionDate ?? rows.Max(r => r.Day);
        return rows.Where(r => r.Day == day).Select(r => r.Bar).OrderBy(b => b.Time).ToList();
    }

    /// <summary>
    /// Chooses one Eastern day of bars for a chart and returns it with that day and whether it is
    /// today.
    /// </summary>
    public static ChartBars ForChart(IReadOnlyList<OhlcBar> source, DateTimeOffset easternNow)
    {
        var today = DateOnly.FromDateTime(easternNow.DateTime);
        var expectSession = IntradayBarClient.SessionDateFor(easternNow);
        // When SessionDateFor returns a date, that day is used even if it has no bars, giving an
        // empty list labelled with that day instead of an older day's bars.
        if (expectSession is { } exp)
        {
            var onDay = OnDay(source, exp);
            if (onDay.Count == 0)
                return new ChartBars(Array.Empty<OhlcBar>(), exp, IsToday: true);
            var session = RegularSession(onDay, exp);
            // Fewer than two regular-session bars falls back to every bar on the day, including
            // those outside the window; one session bar plus three earlier bars shows all four.
            var shown = session.Count >= 2 ? session : onDay;
            return new ChartBars(shown, exp, IsToday: true);
        }

        // SortedDictionary keeps Eastern days ascending, so the loop below ends with the latest
        // qualifying day in pick.
        var byDay = new SortedDictionary<DateOnly, List<OhlcBar>>();
        foreach (var b in source)
        {
            var day = EasternDay(b.Time);
            if (!byDay.TryGetValue(day, out var list))
            {
                list = new List<OhlcBar>();
                byDay[day] = list;
            }

            list.Add(b);
        }

        DateOnly? pick = null;
        foreach (var d in byDay.Keys)
        {
            // A day qualifies only if it is not after today and MarketCalendar reports it as a
            // trading day.
            if (d <= today && MarketCalendar.IsTradingDay(d))
                pick = d;
        }

        // If no day qualifies, for example when every bar falls after today, the latest day
        // present is used instead.
        if (pick is null && byDay.Count > 0)
            pick = byDay.Keys.Last();

        // Reached only when source is empty.
        if (pick is null)
            return new ChartBars(Array.Empty<OhlcBar>(), null, IsToday: false);

        var rows = byDay[pick.Value].OrderBy(b => b.Time).ToList();
        var sessionBars = RegularSession(rows, pick);
        var render = sessionBars.Count >= 2 ? sessionBars : rows;
        // IsToday compares against the Eastern date of easternNow. That date assumes
        // easternNow already carries Eastern wall time.
        return new ChartBars(render, pick, IsToday: pick == today);
    }

    /// <summary>Alpaca v2 /bars JSON. Returns bars and optional next_page_token (single-symbol responses).</summary>
    public static (IReadOnlyList<OhlcBar> Bars, string? NextPageToken) ReadAlpacaBars(string json)
    {
        var list = new List<OhlcBar>();
        string? next = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return (list, null);

            // An absent or non-string token leaves next null, and blank tokens become null on
            // return, so a null token alone signals the last page.
            if (doc.RootElement.TryGetProperty("next_page_token", out var tok) && tok.ValueKind == JsonValueKind.String)
                next = tok.GetString();

            if (doc.RootElement.TryGetProperty("bars", out var bars) && bars.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in bars.EnumerateArray())
                    if (TryBar(item, "t", "o", "h", "l", "c", "v", out var bar))
                        list.Add(bar);
            }
        }
        catch (JsonException)
        {
        }
        catch (InvalidOperationException)
        {
        }

        list.Sort((a, b) => a.Time.CompareTo(b.Time));
        return (list, string.IsNullOrWhiteSpace(next) ? null : next);
    }

    /// <summary>
    /// Alpaca v2 /bars when <c>symbols</c> is a comma-separated list — <c>bars</c> is a JSON object mapping each ticker
    /// to an array of bars (same <c>t,o,h,l,c,v</c> as single-symbol). Symbol keys are matched case-insensitively.
    /// </summary>
    public static (IReadOnlyDictionary<string, IReadOnlyList<OhlcBar>> BarsBySymbol, string? NextPageToken)
        ReadAlpacaMultiBars(string json)
    {
        // OrdinalIgnoreCase makes keys such as "aapl" and "AAPL" in one payload share a list, and
        // the sort below interleaves their bars by time.
        var accum = new Dictionary<string, List<OhlcBar>>(StringComparer.OrdinalIgnoreCase);
        string? next = null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("next_page_token", out var tok) && tok.ValueKind == JsonValueKind.String)
                    next = tok.GetString();

                if (doc.RootElement.TryGetProperty("bars", out var barsEl) && barsEl.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in barsEl.EnumerateObject())
                    {
                        // A ticker whose value is not an array gets no entry; a ticker with an
                        // empty array gets an entry with no bars.
                        if (prop.Value.ValueKind != JsonValueKind.Array)
                            continue;
                        if (!accum.TryGetValue(prop.Name, out var list))
                        {
                            list = new List<OhlcBar>();
                            accum[prop.Name] = list;
                        }

                        foreach (var item in prop.Value.EnumerateArray())
                            if (TryBar(item, "t", "o", "h", "l", "c", "v", out var bar))
                                list.Add(bar);
                    }
                }
            }
        }
        catch (JsonException)
        {
        }
        catch (InvalidOperationException)
        {
            // Malformed JSON or missing property edge cases — return partial accum.
        }

        var outMap = new Dictionary<string, IReadOnlyList<OhlcBar>>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in accum)
        {
            kv.Value.Sort((a, b) => a.Time.CompareTo(b.Time));
            outMap[kv.Key] = kv.Value;
        }

        return (outMap, string.IsNullOrWhiteSpace(next) ? null : next);
    }

    /// <summary>
    /// Yahoo Finance v8 chart JSON. Yahoo omits quotes for non-trading bars — skip nulls and zero/negative prices
    /// so every <see cref="OhlcBar"/> has positive OHLC values.
    /// </summary>
    public static IReadOnlyList<OhlcBar> ReadYahooChartBars(string json)
    {
        var list = new List<OhlcBar>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("chart", out var chart) || chart.ValueKind != JsonValueKind.Object)
                return list;
            if (!chart.TryGetProperty("result", out var results) || results.ValueKind != JsonValueKind.Array
                || results.GetArrayLength() == 0)
                return list;

            // Only the first result and its first quote block are read; any further entries are
            // ignored.
            var result0 = results[0];
            if (result0.ValueKind != JsonValueKind.Object)
                return list;

            if (!result0.TryGetProperty("timestamp", out var tsEl) || tsEl.ValueKind != JsonValueKind.Array)
                return list;
            if (!result0.TryGetProperty("indicators", out var indicators) || indicators.ValueKind != JsonValueKind.Object)
                return list;
            if (!indicators.TryGetProperty("quote", out var quotes) || quotes.ValueKind != JsonValueKind.Array
                || quotes.GetArrayLength() == 0)
                return list;

            var quote0 = quotes[0];
            // The timestamp array drives the loop. A price column shorter than it yields null at
            // the missing indexes, so those bars are skipped.
            var n = tsEl.GetArrayLength();
            for (var i = 0; i < n; i++)
            {
                var tsElem = tsEl[i];
                if (tsElem.ValueKind != JsonValueKind.Number || !tsElem.TryGetInt64(out var tsSec) || tsSec <= 0)
                    continue;

                var o = ReadYahooQuoteDecimalAt(quote0, "open", i);
                var h = ReadYahooQuoteDecimalAt(quote0, "high", i);
                var l = ReadYahooQuoteDecimalAt(quote0, "low", i);
                var c = ReadYahooQuoteDecimalAt(quote0, "close", i);
                if (o is null || h is null || l is null || c is null)
                    continue;
                if (o.Value <= 0m || h.Value <= 0m || l.Value <= 0m || c.Value <= 0m)
                    continue;

                // A missing or non-numeric volume becomes 0 instead of dropping the bar, and
                // volume goes through the same four-place rounding as prices.
                var v = ReadYahooQuoteDecimalAt(quote0, "volume", i) ?? 0m;
                // FromUnixTimeSeconds gives a UTC-offset time and throws
                // ArgumentOutOfRangeException for seconds outside its range, which ends parsing
                // with the bars added so far.
                list.Add(new OhlcBar(
                    DateTimeOffset.FromUnixTimeSeconds(tsSec),
                    o.Value,
                    h.Value,
                    l.Value,
                    c.Value,
                    v));
            }
        }
        catch (JsonException)
        {
        }
        catch (InvalidOperationException)
        {
            // Missing property enumerators — return empty.
        }
        catch (ArgumentOutOfRangeException)
        {
            // Misaligned quote arrays vs timestamps (defensive).
        }

        list.Sort((a, b) => a.Time.CompareTo(b.Time));
        return list;

        static decimal? ReadYahooQuoteDecimalAt(JsonElement quoteRoot, string name, int index)
        {
            if (!quoteRoot.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array
                || index >= arr.GetArrayLength())
                return null;

            var el = arr[index];
            // decimal.Round uses banker's rounding, so 12.34565 becomes 12.3456 while 12.34575
            // becomes 12.3458.
            if (el.ValueKind != JsonValueKind.Number || !el.TryGetDecimal(out var d))
                return null;

            // Round to four decimal places.
            return decimal.Round(d, 4);
        }
    }

    /// <summary>
    /// Tiingo IEX intraday: JSON array of objects with <c>date</c> (ISO UTC), <c>open</c>, <c>high</c>, <c>low</c>,
    /// <c>close</c>, <c>volume</c>. Zeros are valid for IEX prints (unlike Yahoo gaps).
    /// </summary>
    public static IReadOnlyList<OhlcBar> ReadTiingoIexPrices(string json)
    {
        var list = new List<OhlcBar>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return list;
            // TryBar applies no sign check, so zero prices are kept here.
            foreach (var item in doc.RootElement.EnumerateArray())
                if (TryBar(item, "date", "open", "high", "low", "close", "volume", out var bar))
                    list.Add(bar);
        }
        catch (JsonException)
        {
        }
        catch (InvalidOperationException)
        {
        }

        list.Sort((a, b) => a.Time.CompareTo(b.Time));
        return list;
    }

    /// <summary>
    /// Keeps the bars whose Eastern date equals day and sorts them; ForChart relies on that order
    /// when it falls back to all of the day's bars.
    /// </summary>
    private static List<OhlcBar> OnDay(IReadOnlyList<OhlcBar> source, DateOnly day)
    {
        var list = new List<OhlcBar>();
        foreach (var b in source)
            if (EasternDay(b.Time) == day)
                list.Add(b);
        list.Sort((a, c) => a.Time.CompareTo(c.Time));
        return list;
    }

    /// <summary>
    /// An instant's Eastern calendar date; 02:00Z belongs to the previous Eastern day, since it is
    /// 21:00 or 22:00 there.
    /// </summary>
    private static DateOnly EasternDay(DateTimeOffset time)
    {
        var et = TimeZoneInfo.ConvertTime(time, MarketClock.Eastern);
        return DateOnly.FromDateTime(et.DateTime);
    }

    /// <summary>
    /// Builds a bar from one JSON object using the provider's column names. A false return only
    /// skips that row; the callers keep reading the rest.
    /// </summary>
    private static bool TryBar(
        JsonElement item,
        string timeName,
        string openName,
        string highName,
        string lowName,
        string closeName,
        string volumeName,
        out OhlcBar bar)
    {
        bar = default;
        if (item.ValueKind != JsonValueKind.Object
            || !item.TryGetProperty(timeName, out var tel)
            || tel.ValueKind != JsonValueKind.String)
            return false;

        var timeStr = tel.GetString();
        if (string.IsNullOrWhiteSpace(timeStr))
            return false;

        // AssumeLocal gives an offset-less string the host's local offset, while strings carrying
        // an offset or Z keep it. The Tradier and FMP readers later replace that offset; the other
        // readers keep it.
        if (!DateTimeOffset.TryParse(
                timeStr,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite |
                DateTimeStyles.AssumeLocal,
                out var when))
        {
            // Second attempt when the DateTimeOffset parse fails; a string that neither parse
            // accepts drops the row.
            if (!DateTime.TryParse(timeStr, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var ndt))
                return false;
            when = new DateTimeOffset(ndt);
        }

        // All four prices are required, and a missing or unparseable one drops the row. Values are
        // not range-checked, so zero or negative prices pass.
        if (!Num(item, openName, out var o) || !Num(item, highName, out var h) ||
            !Num(item, lowName, out var l) || !Num(item, closeName, out var c))
            return false;

        // Volume is optional: Num leaves 0 when it is missing or unparseable, and its return value
        // is ignored.
        Num(item, volumeName, out var v);
        bar = new OhlcBar(when, o, h, l, c, v);
        return true;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string. NumberStyles.Number with the invariant culture
    /// allows a sign, a decimal point and thousands separators, so "1,234.50" reads as 1234.50; a
    /// value outside decimal's range fails.
    /// </summary>
    private static bool Num(JsonElement item, string name, out decimal value)
    {
        value = 0;
        if (!item.TryGetProperty(name, out var el))
            return false;
        if (el.ValueKind == JsonValueKind.Number)
            return el.TryGetDecimal(out value);
        return el.ValueKind == JsonValueKind.String
               && decimal.TryParse(el.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }
}
