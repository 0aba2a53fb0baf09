/*
 * Scores a stock's daily cycle from one side, long or short, by running Side once for each side
 * and keeping the better one. Each side adds up parts with fixed maximums: months 15, weeks 30,
 * days 20, zone 15, market 10 and earnings 10, for 100 in total, and the sum is clamped to 0–100.
 * Compute takes the parts, reasons and label of the winning side, and its fail level: HigherLow
 * for long, LowerHigh for short. Trio and Word only turn the frames into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

/// <summary>
/// Today's daily cycle check for a stock: a long and a short score out of 100 from the three
/// frames, where the price sits against the 38–62% zone, the market and the earnings date. The
/// parts and reasons shown are the better side's. A guide, not a prediction.
/// </summary>
public static class CycleScore
{
    /// <summary>Score both sides against the current price.</summary>
    public static CycleVerdict Compute(CycleInfo c, decimal? last, DateOnly? earnings, DateOnly today, decimal? marketPct)
    {
        var up = Side(c, last, earnings, today, marketPct, true);
        var down = Side(c, last, earnings, today, marketPct, false);
        // A tie goes to long.
        bool longBest = up.Score >= down.Score;
        var best = longBest ? up : down;
        return new CycleVerdict
        {
            Long = up.Score,
            Short = down.Score,
            AgainstLong = c.BigDown,
            AgainstShort = c.BigUp,
            FailLevel = longBest ? c.HigherLow : c.LowerHigh,
            Label = CycleVerdict.Band(best.Score) switch { 2 => "Fits " + (longBest ? "long" : "short"), 1 => "Mixed", _ => "Weak" },
            Parts = best.Parts,
            Reasons = best.Reasons,
        };
    }

    /// <summary>The plain-English trio: "months uptrend · weeks pullback in uptrend · days sideways".</summary>
    public static string Trio(CycleInfo c) =>
        "Months " + Word(c.Months) + " · weeks " + Word(c.Weeks) + " · days " + Word(c.Days);

    /// <summary>
    /// A missing frame reads "n/a" in the trio.
    /// </summary>
    private static string Word(CycleFrame? f) => f is null ? "n/a" : f.Label.ToLowerInvariant();

    /// <summary>
    /// Returns the side's score together with two parallel lists, one entry in each per part, built
    /// by the local Add.
    /// </summary>
    private static (int Score, List<(string Name, int Points, int Max)> Parts, List<(string Group, char Mark, string Title, string Detail)> Reasons) Side(
        CycleInfo c, decimal? last, DateOnly? earnings, DateOnly today, decimal? marketPct, bool up)
    {
        var parts = new List<(string Name, int Points, int Max)>();
        var reasons = new List<(string Group, char Mark, string Title, string Detail)>();
        void Add(string name, string group, int points, int max, string title, string detail)
        {
            parts.Add((name, points, max));
            // Marks are judged against each part's max; for Weeks (max 30), 21 or more is ✓, 12 to
            // 20 is '!', and below 12 is ✗.
            char mark = points >= max * 0.7 ? '✓' : points >= max * 0.4 ? '!' : '✗';
            reasons.Add((group, mark, title, detail));
        }

        string side = up ? "long" : "short";
        foreach (var (f, name, max) in new[] { (c.Months, "Months", 15), (c.Weeks, "Weeks", 30), (c.Days, "Days", 20) })
        {
            // Integer math truncates: a weekly pullback scores 75 × 30 / 100 = 22, not 22.5.
            int pts = Frame(f, up, name == "Days") * max / 100;
            Add(name, "Trend", pts, max, name + ": " + (f?.Label ?? "not enough history"),
                f is null ? "Counted as neutral." : (f.Note() is { Length: > 0 } n ? n : f.Label) + " · fits " + side + " " + pts + "/" + max);
        }

        int zone;
        string zoneText;
        // Missing data scores 5; inside the zone scores 15 when the zone's direction matches the
        // side, else 5; within one daily ATR of the nearer edge scores 8; farther away scores 0.
        if (last is not { } p || c.ZoneLow is not { } lo || c.ZoneHigh is not { } hi)
            (zone, zoneText) = (5, "No zone or price to place yet.");
        else if (c.InZone(p))
            (zone, zoneText) = (c.ZoneUp == up ? 15 : 5, "Price " + Money(p) + " is inside the 38–62% zone " + Money(lo) + "–" + Money(hi) + ".");
        else if (c.DailyAtr is { } atr && atr > 0m && Math.Min(Math.Abs(p - lo), Math.Abs(p - hi)) <= atr)
            (zone, zoneText) = (8, "Price " + Money(p) + " is within one daily ATR of the zone " + Money(lo) + "–" + Money(hi) + ".");
        else
            (zone, zoneText) = (0, "Price " + Money(p) + " is away from the zone " + Money(lo) + "–" + Money(hi) + ".");
        Add("Zone", "Price", zone, 15, "Zone", zoneText);

        // The weekly market trend gives 6 when it backs the side, 0 when it opposes it, and 3 when
        // it is neutral or missing. Today's move adds 4 when it agrees (a flat 0% agrees with both
        // sides), 2 when unknown, and 0 against, up to 10 in all.
        int frames = c.Market is null ? 3 : (up ? c.Market.BigUp : c.Market.BigDown) ? 6 : (up ? c.Market.BigDown : c.Market.BigUp) ? 0 : 3;
        int day = marketPct is not { } m ? 2 : (up ? m >= 0m : m <= 0m) ? 4 : 0;
        Add("Market", "Context", frames + day, 10, "Market",
            "SPY weekly " + Word(c.Market?.Weeks) + (marketPct is { } mp ? " · today " + mp.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%" : ""));

        int? days = earnings is { } e ? e.DayNumber - today.DayNumber : null;
        // Earnings within 0–3 days score 0 and within 4–10 days score 5; later, past or unknown
        // dates score the full 10.
        int earn = days is >= 0 and <= 3 ? 0 : days is >= 0 and <= 10 ? 5 : 10;
        Add("Earnings", "Context", earn, 10, "Earnings",
            days is >= 0 ? "Earnings in " + days + " day(s): event risk." : "No earnings in the next days.");

        int score = 0;
        foreach (var part in parts) score += part.Points;
        // The maximums add up to 100, so the clamp only guards the range.
        return (Math.Clamp(score, 0, 100), parts, reasons);
    }

    /// <summary>A frame's fit for the side, in percent: the full trend 100, its pullback 75 (the
    /// daily pullback is the entry, so 100 there), sideways or missing 40, the other side 0.</summary>
    private static int Frame(CycleFrame? f, bool up, bool daily)
    {
        // Sideways and missing frames are neutral at 40.
        if (f is null || f.Trend == CycleTrend.Sideways) return 40;
        // On the daily frame the trend itself scores 80, below its pullback, which scores 100.
        if (f.Trend == (up ? CycleTrend.Up : CycleTrend.Down)) return daily ? 80 : 100;
        if (f.Trend == (up ? CycleTrend.PullbackUp : CycleTrend.BounceDown)) return daily ? 100 : 75;
        // A trend against the side scores 0 only when the frame marks an up or down side;
        // otherwise it stays neutral at 40.
        return f.UpSide || f.DownSide ? 0 : 40;
    }

    /// <summary>
    /// Prices in reasons always use two decimals and an invariant dot, e.g. "$12.50".
    /// </summary>
    private static string Money(decimal v) => "$" + v.ToString("0.00", CultureInfo.InvariantCulture);
}
