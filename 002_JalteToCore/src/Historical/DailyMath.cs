using JalteTo.Core.Market;

namespace JalteTo.Core.Historical;

/// <summary>
/// Indicator math over a daily bar series. Pure, exact decimal, and side-effect free so the
/// forward engine shares the same arithmetic as the backtest.
/// </summary>
public static class DailyMath
{
    /// <summary>Simple moving average of the closes over the trailing <paramref name="period"/> bars.</summary>
    public static decimal? Sma(IReadOnlyList<HistoricalDailyBar> bars, int period)
    {
        // With fewer bars than the period, the average falls back to every bar present, so a 3-bar
        // series with period 20 returns the mean of those 3 closes; only an empty series yields
        // null.
        if (bars.Count < period)
        {
            return bars.Count == 0 ? null : bars.Average(b => b.Close);
        }

        // Keeps the last period bars, e.g. 30 bars with period 20 skip the first 10.
        return bars.Skip(bars.Count - period).Average(b => b.Close);
    }

    /// <summary>Close of the most recent completed trading day, if any.</summary>
    public static decimal? PrevClose(IReadOnlyList<HistoricalDailyBar> bars)
        => bars.Count == 0 ? null : bars.Count >= 2 ? bars[^2].Close : bars[^1].Close;

    /// <summary>
    /// Anchor chart: each day <c>i</c> uses the close of day <c>i-1</c>. On a trading day from the open
    /// onwards, when <paramref name="dailyCloseDate"/> lies before Eastern "today", the anchor rolls to
    /// <paramref name="dailyClose"/>. Otherwise <paramref name="prevClose"/> is kept unchanged.
    /// </summary>
    public static decimal? PrevCloseForSession(
        decimal? prevClose,
        decimal? dailyClose,
        DateOnly? dailyCloseDate,
        DateTimeOffset easternNow)
    {
        // A missing date, a missing close or a non-positive close leaves the incoming anchor
        // untouched.
        if (dailyCloseDate is not { } d || dailyClose is not { } c || c <= 0m)
        {
            return prevClose;
        }

        // Takes the calendar date and clock time from the offset as given, so easternNow must
        // already be in Eastern time.
        var easternToday = DateOnly.FromDateTime(easternNow.DateTime);
        var et = System.TimeOnly.FromTimeSpan(easternNow.TimeOfDay);
        var rthOrAfterHours = MarketCalendar.IsTradingDay(easternNow) && et >= SessionSlicePlan.OpenStart;
        // Rolls only when both hold: the session has reached the open on a trading day, and the
        // daily close belongs to an earlier date.
        return rthOrAfterHours && d < easternToday ? dailyClose : prevClose;
    }

    /// <summary>
    /// Rolling 60-session breach frequencies: share of days where |close-open| beat yesterday's
    /// whole range, where |close-open| beat yesterday's, or — far more demanding — where the bar's
    /// range reached 161.8% of yesterday's, i.e. a Fibonacci extension.
    /// </summary>
    public static (decimal? Range, decimal? Body, decimal? Fibonacci) BreachFrequencies(IReadOnlyList<HistoricalDailyBar> bars)
    {
        // Under 10 bars the shares would rest on too few comparisons, so all three are null.
        if (bars.Count < 10)
        {
            return (null, null, null);
        }

        var lookback = Math.Min(60, bars.Count);
        // The denominator is the full lookback although only lookback-1 days are compared, so a
        // share never reaches 1; e.g. 30 hits over 60 bars gives 0.5.
        decimal Share(int n) => Math.Round((decimal)n / lookback, 3);

        // The streak needs a predecessor, so measure from startIndex+1.
        var startIndex = bars.Count - lookback;
        var expands = 0;
        var breaches = 0;
        var fibonacci = 0;
        // The first bar in the window serves only as the predecessor of the second, which keeps
        // i-1 inside the window.
        for (var i = startIndex + 1; i < bars.Count; i++)
        {
            var body = Math.Abs(bars[i].Close - bars[i].Open);
            var range = bars[i].High - bars[i].Low;
            var priorBody = Math.Abs(bars[i - 1].Close - bars[i - 1].Open);
            var priorRange = bars[i - 1].High - bars[i - 1].Low;
            // A strict comparison, so a body exactly equal to the prior range is not counted.
            if (body > priorRange)
            {
                expands++;
            }

            if (body > priorBody)
            {
                breaches++;
            }

            // 161.8% extension.
            if (range > priorRange * 1.618m)
            {
                fibonacci++;
            }
        }

        return (Share(expands), Share(breaches), Share(fibonacci));
    }

    /// <summary>The most recent close, if any.</summary>
    public static decimal? LastClose(IReadOnlyList<HistoricalDailyBar> bars)
        => bars.Count == 0 ? null : bars[^1].Close;

    /// <summary>
    /// Wilder's RSI over the close series. Bars before the seed window carry <c>null</c> so the
    /// pane draws only the real part of the curve. The seed is the simple mean of the first
    /// <paramref name="period"/> gains and losses; every later close is smoothed recursively.
    /// </summary>
    public static IReadOnlyList<(DateTime Date, decimal Close, decimal? Rsi)> WilderRsi(
        IReadOnlyList<HistoricalDailyBar> bars,
        int period = 14)
    {
        var output = new List<(DateTime, decimal, decimal?)>();
        if (bars.Count == 0)
        {
            return output;
        }

        decimal? avgGain = null;
        decimal? avgLoss = null;
        // The first bar has no prior close to compare against, so it never carries an RSI.
        output.Add((bars[0].Date, bars[0].Close, null));

        var gains = new List<decimal>();
        var losses = new List<decimal>();
        for (var i = 1; i < bars.Count; i++)
        {
            var change = bars[i].Close - bars[i - 1].Close;
            var gain = change > 0m ? change : 0m;
            var loss = change < 0m ? -change : 0m;
            decimal? rsi = null;
            // With the default period of 14, bars 1 to 13 only collect changes and print null.
            if (i < period)
            {
                // Still accumulating the seed window.
                gains.Add(gain);
                losses.Add(loss);
            }
            else if (i == period)
            {
                gains.Add(gain);
                losses.Add(loss);
                avgGain = gains.Average();
                avgLoss = losses.Average();
                rsi = ToRsi(avgGain.Value, avgLoss.Value);
            }
            else
            {
                // Wilder smoothing: with period 14, new = (old * 13 + current) / 14. Reaching here
                // needs i > period, so the seed is always set.
                avgGain = (avgGain!.Value * (period - 1) + gain) / period;
                avgLoss = (avgLoss!.Value * (period - 1) + loss) / period;
                rsi = ToRsi(avgGain.Value, avgLoss.Value);
            }

            output.Add((bars[i].Date, bars[i].Close, rsi));
        }

        return output;
    }

    /// <summary>
    /// The 0–100 oscillator from the two smoothed averages. With no losses at all it prints 100
    /// rather than dividing by zero.
    /// </summary>
    private static decimal ToRsi(decimal avgGain, decimal avgLoss)
    {
        // A flat series with neither gains nor losses also lands here and prints 100.
        if (avgLoss == 0m)
        {
            return 100m;
        }

        var relativeStrength = avgGain / avgLoss;
        // E.g. average gain 2 and average loss 1 give RS 2 and RSI 100 - 100/3 ≈ 66.67.
        return 100m - (100m / (1m + relativeStrength));
    }
}
