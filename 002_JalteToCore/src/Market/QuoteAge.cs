using System.Globalization;

namespace JalteTo.Core.Market;

/// <summary>
/// How old a quote actually is, judged against the market clock and the source. Delayed code
/// (Yahoo's `=F` continuous futures run 10–20 minutes behind) used to print as plain `LIVE`;
/// this makes the age plain wherever a tile says LIVE.
///
/// Doctrine: a number never says more than it knows. "Live" means seconds old. Outside RTH the
/// market is closed, so an old last trade reads as the close, not a delay. Pure and dependency
/// free — the same rules back the display and the tests.
/// </summary>
public enum QuoteFreshness
{
    /// <summary>A few seconds old during a session — a real, live trade.</summary>
    Live,
    /// <summary>A minute or two old: noticeable, but nobody calls it delayed yet.</summary>
    Recent,
    /// <summary>Out of date by more than this source should be: context, not execution.</summary>
    Delayed,
    /// <summary>The market is closed (or the session is over); the last trade is the close.</summary>
    Closed,
    /// <summary>Nothing ticking — a saved value on screen.</summary>
    Saved,

    // Other names the app uses for the same states.
    Fresh = Live,
    Warn = Delayed,
    Stale = Delayed,
    Unknown = Saved,
}

/// <summary>
/// One label per quote: the short, long and spoken texts all describe the same age, so change them
/// together.
/// </summary>
public sealed record QuoteAgeLabel(
    QuoteFreshness Kind,
    string Short,     // "10m", "PM", "DELAYED"
    string? Badge,    // status word, when warranted
    string Tip,       // hover / long detail
    string Spoken,    // for a screen reader: "about 9 minutes behind"
    TimeSpan? Age)    // null when the source gave no trade time
{
    /// <summary>May anything execution-shaped be drawn from this quote?</summary>
    public bool IsLive => Kind == QuoteFreshness.Live;

    /// <summary>Older than seconds-live and still on screen: context only. Never a signal.</summary>
    public bool ContextOnly => Kind is QuoteFreshness.Delayed or QuoteFreshness.Closed or QuoteFreshness.Saved;
}

public static class QuoteAge
{
    /// <summary>
    /// How far a feed's last trades can lag behind truth, by source. Yahoo v8 `=F` is explicitly
    /// continuous-contract data that lags — it looks like ~10 minutes. Unknown delay (snapshot,
    /// replay) means no gap is declared at all.
    /// </summary>
    public static TimeSpan? KnownDelay(string? source, string? symbol)
    {
        // Only Yahoo symbols ending in =F declare a delay; every other source or a null symbol
        // gets null, meaning no delay is claimed.
        if (!string.Equals(source, "yahoo", StringComparison.OrdinalIgnoreCase) || symbol is null ||
            !symbol.EndsWith("=F", StringComparison.OrdinalIgnoreCase)) return null;
        return TimeSpan.FromMinutes(10);
    }

    /// <summary>
    /// Order matters: saved beats everything, a missing trade time comes next, then closed,
    /// premarket, delayed, recent and finally live.
    /// </summary>
    public static QuoteAgeLabel Describe(
        DateTimeOffset? lastTrade, DateTimeOffset now, string? source, string? symbol = null,
        bool marketOpen = true, bool premarket = false)
    {
        var saved = source is not null &&
                    (source.Equals("file", StringComparison.OrdinalIgnoreCase) ||
                     source.Equals("saved", StringComparison.OrdinalIgnoreCase));
        var age = lastTrade is { } t ? (TimeSpan?)(now - t) : null;
        // A trade stamped after now, for example from clock skew, counts as zero age rather than a
        // negative one.
        if (age is { } a && a < TimeSpan.Zero) age = TimeSpan.Zero;
        var ageText = lastTrade is { } tt ? Clock(tt) : "";

        if (saved)
        {
            return new QuoteAgeLabel(
                QuoteFreshness.Saved, "saved" + (ageText.Length > 0 ? " " + ageText : ""), "SAVED",
                $"Saved value{(ageText.Length > 0 ? $" from {ageText} ET" : "")}; no fresh quote yet.",
                "from the saved value", age);
        }
        // With no trade time the label is Saved with a null Age, so Older treats it as zero age.
        if (age is null)
            return new QuoteAgeLabel(QuoteFreshness.Saved, "no time", null, "The source gave no trade time.", "", null);

        // A declared delay also blocks the Closed branch, so a delayed feed still reads DELAYED
        // after hours.
        var delay = KnownDelay(source, symbol);

        // Outside the session nobody means a delay — the market is shut.
        if (!marketOpen && !premarket && delay == null && age.Value.TotalMinutes > 30)
            return new QuoteAgeLabel(QuoteFreshness.Closed, $"as of {ageText}", "CLOSED",
                $"Last trade {ageText} ET (market closed).", $"as of the last close", age);

        if (premarket)
        {
            // A premarket quote under a minute old falls through to the live check below; at one
            // minute or more it returns here and never reaches the five-minute delayed rule.
            if (age.Value.TotalMinutes >= 1)
            {
                // Past 30 minutes a premarket print is marked STALE with kind Delayed; up to 30 it
                // stays Recent.
                var stale = age.Value.TotalMinutes > 30;
                return new QuoteAgeLabel(stale ? QuoteFreshness.Delayed : QuoteFreshness.Recent,
                    $"PM · last trade {ageText}", stale ? "STALE" : null,
                    $"Premarket: last trade {ageText} ET ({Minutes(age.Value)} ago). Early trades are thin; prices can jump at the open.",
                    $"last premarket trade {SaidAgo(age.Value)}", age);
            }
        }

        // Older than five minutes, or when the source declares a delay, it is delayed — not live.
        if (delay is not null || age.Value.TotalMinutes > 5)
        {
            // Reports the larger of the declared delay and the actual age, so a 3-minute-old =F
            // quote reads about 10m behind and a 25-minute-old one reads 25m.
            var behind = delay is { } d && d > age.Value ? d : age.Value;
            return new QuoteAgeLabel(QuoteFreshness.Delayed, $"DELAYED · {Minutes(behind)}", "DELAYED",
                $"Delayed: last trade {ageText} ET, about {Minutes(behind)} behind" +
                (delay is { } dd ? $" (this source runs ~{Minutes(dd)} behind)." : "."),
                $"about {SaidMinutes(behind)} delayed", behind);
        }

        if (age.Value.TotalMinutes >= 1)
            return new QuoteAgeLabel(QuoteFreshness.Recent, $"{Minutes(age.Value)} ago", null,
                $"Last trade {ageText} ET ({Minutes(age.Value)} ago).", SaidAgo(age.Value), age);

        // Seconds old: the only case where bare LIVE is true, and it needs no text at all.
        return new QuoteAgeLabel(QuoteFreshness.Live, "", null, $"Live: last trade {ageText} ET.", "", age);
    }

    /// <summary>The older of two labels; a missing age counts as zero.</summary>
    public static QuoteAgeLabel Older(QuoteAgeLabel a, QuoteAgeLabel b) =>
        (a.Age ?? TimeSpan.Zero) >= (b.Age ?? TimeSpan.Zero) ? a : b;

    /// <summary>
    /// Formats the trade time on the Eastern clock, so every tip reads in ET whatever the machine's
    /// zone.
    /// </summary>
    private static string Clock(DateTimeOffset t)
    {
        var et = TimeZoneInfo.ConvertTime(t, Display.MarketClock.Eastern);
        return et.ToString("h:mm tt", CultureInfo.InvariantCulture);
    }

    /// <summary>"5m", "2h". Rounds to whole units; never shows seconds for an age.</summary>
    public static string Minutes(TimeSpan t)
    {
        if (t.TotalMinutes < 1) return "<1m";
        // Under 90 minutes the text rounds to whole minutes, so 89.6 shows as 90m; from 90 on it
        // truncates to hours, so 119 minutes shows as 1h.
        if (t.TotalMinutes < 90) return $"{(int)Math.Round(t.TotalMinutes)}m";
        return $"{(int)t.TotalHours}h";
    }

    private static string SaidMinutes(TimeSpan t)
    {
        var m = (int)Math.Round(t.TotalMinutes);
        // Buckets are deliberately coarse for speech: for example 9 minutes is said as "ten
        // minutes" and 25 as "half an hour".
        return m <= 1 ? "a minute" : m is < 7 ? "a few minutes" : m is <= 12 ? "ten minutes"
             : m is <= 20 ? "fifteen minutes" : m is <= 40 ? "half an hour" : "an hour or more";
    }

    /// <summary>
    /// Under two minutes is said as "a minute ago", which also covers the 1 to 2 minute Recent
    /// range.
    /// </summary>
    private static string SaidAgo(TimeSpan t) =>
        t.TotalMinutes < 2 ? "a minute ago" : t.TotalMinutes < 7 ? "a few minutes ago" : SaidMinutes(t) + " ago";
}
