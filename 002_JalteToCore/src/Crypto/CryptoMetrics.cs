/*
 * Turns one product's daily OHLC bars, optional BTC daily bars and Coinbase 24h stats into numeric
 * metrics plus twelve colored chips, then maps those metrics onto a ticker snapshot. Compute
 * cleans and sorts the bars, chooses a price, and derives trend, BTC-relative, range, volume and
 * volatility figures. Each figure is left null when its inputs are too short. Band then turns
 * every figure into a chip with a background, label and tooltip, falling back to the Missing
 * background when the value is null. Meme coins get wider thresholds for ATR, volume ratio and
 * volatility. ToSnapshot copies selected metrics and optional levels into a TickerSnapshot.
 */
using System.Globalization;
using JalteTo.Core.Files;

namespace JalteTo.Core.Crypto;

/// <summary>All crypto stat values + the 12 chips, computed from Coinbase daily bars.</summary>
public sealed class CryptoMetrics
{
    public string Product { get; init; } = "";
    public decimal? Last { get; init; }
    public decimal? Sma20 { get; init; }
    public decimal? Sma200 { get; init; }
    public decimal? Rsi { get; init; }
    public decimal? RsiPrev { get; init; }
    /// <summary>
    /// When more than 15 bars exist this comes from SessionBars.Rsi; otherwise it is just the count
    /// of usable bars.
    /// </summary>
    public int RsiCount { get; init; }
    public decimal? RsVsBtc { get; init; }      // SR
    public decimal? Corr { get; init; }         // C1
    public decimal? Beta { get; init; }         // C3
    public decimal? AlphaPct { get; init; }     // C5 (% /yr)
    public decimal? AtrPct { get; init; }       // AT
    /// <summary>
    /// Fraction of the 24h low-to-high span, but not clamped, so a price outside that span gives a
    /// value below 0 or above 1.
    /// </summary>
    public decimal? Range24Pos { get; init; }   // RG (0..1)
    public decimal? Volume24Usd { get; init; }  // V24
    public decimal? VolumeRatio { get; init; }  // VR
    public decimal? Volatility30Pct { get; init; }
    public decimal? Pos30 { get; init; }        // D30 (0..1)
    public decimal? FromHigh30Pct { get; init; } // HI
    public decimal? FromLow30Pct { get; init; }  // LO
    public decimal? High24 { get; init; }
    public decimal? Low24 { get; init; }
    public decimal? High30 { get; init; }
    public decimal? Low30 { get; init; }
    public DateTimeOffset At { get; init; }
    /// <summary>
    /// Holds the chips in the same order as ChipIds.
    /// </summary>
    public IReadOnlyList<CryptoChip> Chips { get; init; } = Array.Empty<CryptoChip>();

    /// <summary>
    /// Background for chips that have no value, and for the four BTC-relative chips when the
    /// product is BTC itself.
    /// </summary>
    public const string Missing = "#D3D3D3";

    /// <summary>
    /// Lists the twelve ids in the exact order Compute builds the chips, so a consumer can match
    /// them by index.
    /// </summary>
    public static readonly string[] ChipIds = { "SR", "C1", "C3", "C5", "RG", "AT", "V24", "VR", "VO", "D30", "HI", "LO" };

    public static CryptoMetrics Compute(
        string product,
        IReadOnlyList<OhlcBar> daily,
        IReadOnlyList<OhlcBar>? btcDaily,
        CoinbaseStats? stats,
        decimal? last,
        DateTimeOffset now)
    {
        // Drops non-positive closes and sorts oldest first, so bars[^1] is the latest bar and
        // every later ratio or log of closes has a positive denominator.
        var bars = daily.Where(b => b.Close > 0).OrderBy(b => b.Time).ToList();
        var closes = bars.Select(b => b.Close).ToList();
        // Price falls back in order: the explicit last, then the stats' last, then the newest
        // close; it is null only if all three are missing.
        var px = last ?? stats?.Last ?? (bars.Count > 0 ? bars[^1].Close : (decimal?)null);

        // RSI and ATR with period 14 need at least 16 bars; with fewer, both values stay null and
        // the count is simply the bar count.
        var (rsi, rsiPrev, rsiCount) = bars.Count > 15
            ? SessionBars.Rsi(bars, 14)
            : (null, null, bars.Count);
        decimal? atr = bars.Count > 15 ? SessionBars.Atr(bars, 14) : null;

        // Case-insensitive match, so "btc-usd" is also treated as the benchmark.
        var isBtc = string.Equals(product, "BTC-USD", StringComparison.OrdinalIgnoreCase);
        var meme = CryptoAsset.IsMeme(product);
        var memeNote = meme
            ? $"{Environment.NewLine}Meme coin: wider bands (big swings are normal here)."
            : "";

        decimal? rsVsBtc = null, corr = null, beta = null, alphaPct = null;
        // Skipped for BTC itself, and unless both series have at least 22 bars, which leaves all
        // four BTC-relative values null.
        if (!isBtc && btcDaily is { Count: > 21 } && bars.Count > 21)
        {
            // Keyed by UTC calendar date; ToDictionary throws if two BTC bars fall on the same UTC
            // date.
            var btcMap = btcDaily.Where(b => b.Close > 0)
                                 .ToDictionary(b => b.Time.UtcDateTime.Date, b => b.Close);
            // Keeps only the coin's dates that BTC also has, in the coin's time order, pairing
            // each coin close with BTC's close for that date.
            var pairs = bars
                .Where(b => btcMap.ContainsKey(b.Time.UtcDateTime.Date))
                .Select(b => (coin: b.Close, btc: btcMap[b.Time.UtcDateTime.Date]))
                .ToList();

            if (pairs.Count > 21)
            {
                // pairs[^21] is 20 steps before the latest pair. Example: coin 100 to 110 (1.10)
                // and BTC 50 to 52.5 (1.05) give 1.10 / 1.05 ≈ 1.048, which bands as slightly
                // ahead.
                var l = pairs[^1]; var o = pairs[^21];
                if (o.coin > 0 && o.btc > 0 && l.btc > 0)
                    rsVsBtc = (l.coin / o.coin) / (l.btc / o.btc);

                // Keeps at most the last 91 pairs, which yields at most 90 daily simple returns.
                var pc = pairs.Skip(Math.Max(0, pairs.Count - 91)).ToList();
                var coinRets = new List<double>();
                var btcRets = new List<double>();
                for (var i = 1; i < pc.Count; i++)
                {
                    coinRets.Add((double)(pc[i].coin / pc[i - 1].coin - 1));
                    btcRets.Add((double)(pc[i].btc / pc[i - 1].btc - 1));
                }
                // Needs at least 20 returns; the sums below are the centered cross and squared
                // deviations of the two return series.
                if (coinRets.Count >= 20)
                {
                    var coinAvg = coinRets.Average();
                    var btcAvg = btcRets.Average();
                    double sxy = 0, sxx = 0, syy = 0;
                    for (var i = 0; i < coinRets.Count; i++)
                    {
                        sxy += (coinRets[i] - coinAvg) * (btcRets[i] - btcAvg);
                        sxx += (coinRets[i] - coinAvg) * (coinRets[i] - coinAvg);
                        syy += (btcRets[i] - btcAvg) * (btcRets[i] - btcAvg);
                    }
                    // Both variances must be positive, which avoids dividing by zero when either
                    // series never moved.
                    if (sxx > 0 && syy > 0)
                    {
                        // Pearson correlation is sxy / sqrt(sxx·syy); beta is the slope of coin
                        // returns regressed on BTC returns (sxy / syy).
                        corr = (decimal)Math.Round(sxy / Math.Sqrt(sxx * syy), 3);
                        var b = sxy / syy;
                        beta = (decimal)Math.Round(b, 3);
                        // Alpha is the daily intercept annualized without compounding. Example:
                        // coinAvg 0.002, beta 1.2, btcAvg 0.001 give 0.0008 × 365 × 100 = 29.2.
                        alphaPct = (decimal)Math.Round((coinAvg - b * btcAvg) * 365 * 100, 2);
                    }
                }
            }
        }

        // Takes up to the 30 newest bars; when fewer exist the window is shorter and the high and
        // low cover only those bars.
        var w = bars.Skip(Math.Max(0, bars.Count - 30)).ToList();
        var high30 = w.Count > 0 ? w.Max(b => b.High) : (decimal?)null;
        var low30 = w.Count > 0 ? w.Min(b => b.Low) : (decimal?)null;

        // The h > lw check avoids dividing by zero on a flat window. Example: low 100, high 110,
        // price 105 gives 0.5; from-high is 5/110·100 ≈ 4.5 and from-low is 5.
        decimal? pos30 = px is not null && high30 is { } h && low30 is { } lw && h > lw
            ? (px.Value - lw) / (h - lw) : (decimal?)null;
        decimal? fromHigh30 = px is not null && high30 is > 0
            ? (high30.Value - px.Value) / high30.Value * 100 : null;
        decimal? fromLow30 = px is not null && low30 is > 0
            ? (px.Value - low30.Value) / low30.Value * 100 : null;

        decimal? vol30 = null;
        // Needs at least 10 bars, so at least 9 log returns.
        if (w.Count >= 10)
        {
            var rets = new List<double>();
            for (var i = 1; i < w.Count; i++)
                rets.Add(Math.Log((double)(w[i].Close / w[i - 1].Close)));
            var mean = rets.Average();
            // Sample standard deviation (divides by n−1) of log returns, annualized with
            // sqrt(365). Example: a daily std of 0.03 gives 0.03 × 19.10 × 100 ≈ 57.3.
            var std = Math.Sqrt(rets.Sum(x => (x - mean) * (x - mean)) / Math.Max(1, rets.Count - 1));
            vol30 = (decimal?)Math.Round(std * Math.Sqrt(365) * 100, 1);
        }

        decimal? range24Pos = stats is { } s24 && s24.High > s24.Low && px is { } p24
            ? (p24 - s24.Low) / (s24.High - s24.Low)
            : null;
        // The stats volume is counted in coins, so multiplying by price gives a dollar amount.
        decimal? volume24Usd = stats is { } sv && px is { } pv ? sv.Volume * pv : null;
        // Divides the 30-day volume by 30 to get an average day. Example: 24h volume 200 against a
        // 30-day total of 3000 gives 200 / 100 = 2.0, a spike for non-meme coins.
        decimal? volumeRatio = stats is { } sr && sr.Volume30Day is > 0
            ? sr.Volume / (sr.Volume30Day.Value / 30m)
            : null;
        // Expresses absolute ATR as a percent of price; a null or non-positive price leaves it
        // null.
        decimal? atrPct = atr is { } atrAbs && px is > 0 ? atrAbs / px.Value * 100 : null;

        // For BTC, the four BTC-relative chips are built directly with Missing instead of going
        // through Band, because the benchmark is being compared with itself.
        var chips = new List<CryptoChip>
        {
            isBtc
                ? new CryptoChip("SR", Missing, "RS vs BTC — BTC is the benchmark, so it has no strength vs itself.")
                : Band("SR", rsVsBtc, "RS vs BTC (20-day)",
                    v => v.ToString("0.000", CultureInfo.InvariantCulture),
                    v => v > 1.08m ? ("#006600", "Leading BTC") :
                         v > 1.03m ? ("#77DD77", "Slightly ahead of BTC") :
                         v >= 0.97m ? ("#FFFF00", "In line with BTC") :
                         v >= 0.92m ? ("#FFB347", "Behind BTC") : ("#8B0000", "Lagging BTC"),
                    "20-day return ÷ BTC's 20-day return. Above 1 = beating BTC."),
            isBtc
                ? new CryptoChip("C1", Missing, "C1 correlation vs BTC — BTC is the benchmark.")
                : Band("C1", corr, "C1 correlation vs BTC (90 days)",
                    v => v.ToString("0.00", CultureInfo.InvariantCulture),
                    v => v > 0.70m ? ("#006400", "High") : v > 0.40m ? ("#FCFFA4", "Mid") : ("#FF6666", "Low"),
                    "How closely daily moves follow BTC."),
            isBtc
                ? new CryptoChip("C3", Missing, "C3 beta vs BTC — BTC is the benchmark.")
                : Band("C3", beta, "C3 beta vs BTC (90 days)",
                    v => v.ToString("0.00", CultureInfo.InvariantCulture),
                    v => v < 0.8m ? ("#006400", "Low") : v < 1.3m ? ("#FCFFA4", "Mid") : ("#FF6666", "High"),
                    "Moves per 1% BTC move. Above 1 = swings more than BTC."),
            isBtc
                ? new CryptoChip("C5", Missing, "C5 alpha vs BTC — BTC is the benchmark.")
                : Band("C5", alphaPct, "C5 alpha vs BTC (90 days, yearly)",
                    v => v.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + "%",
                    v => v > 5 ? ("#006400", "Strong") : v > 0 ? ("#77DD77", "Positive") :
                         v > -2 ? ("#FCFFA4", "Flat") : ("#FF6666", "Negative"),
                    "Return beyond what BTC's moves explain."),
            Band("RG", range24Pos is { } rg ? rg * 100 : (decimal?)null, "RG position in the 24h range",
                v => v.ToString("0", CultureInfo.InvariantCulture) + "%",
                v => v >= 80 ? ("#77DD77", "Near the 24h high") :
                     v <= 20 ? ("#FF6666", "Near the 24h low") : ("#FCFFA4", "Mid-range"),
                stats is { } st
                    ? "24h low " + CryptoAsset.Money(st.Low) + " · high " + CryptoAsset.Money(st.High)
                    : "Coinbase 24h stats"),
            Band("AT", atrPct, "AT daily ATR (14) % of price",
                v => v.ToString("0.0", CultureInfo.InvariantCulture) + "%",
                v => meme
                    ? v < 5 ? ("#77DD77", "Calm") : v < 12 ? ("#FCFFA4", "Normal") :
                      v < 20 ? ("#FFB347", "Volatile") : ("#FF6666", "Very volatile")
                    : v < 2 ? ("#77DD77", "Calm") : v < 5 ? ("#FCFFA4", "Normal") :
                      v < 8 ? ("#FFB347", "Volatile") : ("#FF6666", "Very volatile"),
                "Average daily range over 14 days." + memeNote),
            Band("V24", volume24Usd, "V24 24h volume on Coinbase", Usd,
                v => v >= 500_000_000m ? ("#006400", "Very liquid") :
                     v >= 50_000_000m ? ("#77DD77", "Liquid") :
                     v >= 5_000_000m ? ("#FCFFA4", "Moderate") : ("#FF6666", "Thin"),
                "Coins traded on Coinbase in 24h × price."),
            Band("VR", volumeRatio, "VR 24h volume vs 30-day average",
                v => v.ToString("0.00", CultureInfo.InvariantCulture) + "×",
                v => meme
                    ? v >= 3 ? ("#FF0000", "Spike") : v >= 1.8m ? ("#FFAA66", "Elevated") :
                      v <= 0.5m ? ("#77DD77", "Calm") : ("#FCFFA4", "Normal")
                    : v >= 2 ? ("#FF0000", "Spike") : v >= 1.3m ? ("#FFAA66", "Elevated") :
                      v <= 0.6m ? ("#77DD77", "Calm") : ("#FCFFA4", "Normal"),
                "Today's 24h volume ÷ the average day over 30 days." + memeNote),
            Band("VO", vol30, "VO 30-day volatility (yearly)",
                v => v.ToString("0", CultureInfo.InvariantCulture) + "%",
                v => meme
                    ? v < 80 ? ("#77DD77", "Low") : v < 150 ? ("#FCFFA4", "Normal") :
                      v < 250 ? ("#FFB347", "High") : ("#FF6666", "Extreme")
                    : v < 40 ? ("#77DD77", "Low") : v < 80 ? ("#FCFFA4", "Normal") :
                      v < 120 ? ("#FFB347", "High") : ("#FF6666", "Extreme"),
                "Standard deviation of daily moves, scaled to a year." + memeNote),
            Band("D30", pos30 is { } f ? f * 100 : (decimal?)null, "30D position in the 30-day range",
                v => v.ToString("0", CultureInfo.InvariantCulture) + "%",
                v => v >= 80 ? ("#77DD77", "Upper part") :
                     v <= 20 ? ("#FF6666", "Lower part") : ("#FCFFA4", "Middle"),
                high30 is { } hh && low30 is { } ll
                    ? $"30-day low {CryptoAsset.Money(ll)} · high {CryptoAsset.Money(hh)}"
                    : "30 daily candles"),
            Band("HI", fromHigh30, "HI below the 30-day high",
                v => v.ToString("0.0", CultureInfo.InvariantCulture) + "%",
                v => v <= 2 ? ("#77DD77", "At the highs") :
                     v <= 10 ? ("#FCFFA4", "Near") : ("#FFB347", "Well below"),
                high30 is { } h0 ? $"30-day high {CryptoAsset.Money(h0)}" : "30 daily candles"),
            Band("LO", fromLow30, "LO above the 30-day low",
                v => v.ToString("0.0", CultureInfo.InvariantCulture) + "%",
                v => v <= 2 ? ("#FF6666", "At the lows") :
                     v <= 10 ? ("#FCFFA4", "Near") : ("#77DD77", "Well above"),
                low30 is { } l0 ? $"30-day low {CryptoAsset.Money(l0)}" : "30 daily candles"),
        };

        // Assembles the result; the 24h high and low come straight from the stats and stay null
        // without them.
        return new CryptoMetrics
        {
            Product = product,
            Last = px,
            Sma20 = Sma(20), Sma200 = Sma(200),
            Rsi = rsi, RsiPrev = rsiPrev, RsiCount = rsiCount,
            RsVsBtc = rsVsBtc, Corr = corr, Beta = beta, AlphaPct = alphaPct,
            AtrPct = atrPct, Range24Pos = range24Pos, Volume24Usd = volume24Usd, VolumeRatio = volumeRatio,
            Volatility30Pct = vol30, Pos30 = pos30, FromHigh30Pct = fromHigh30, FromLow30Pct = fromLow30,
            High24 = stats?.High, Low24 = stats?.Low,
            High30 = high30, Low30 = low30,
            At = now,
            Chips = chips,
        };

        // Local function over the cleaned closes: the mean of the newest n, or null when fewer
        // than n exist, so Sma200 needs 200 positive closes.
        decimal? Sma(int n) => closes.Count >= n ? closes.Skip(closes.Count - n).Average() : null;
    }

    /// <summary>Compact dollar format: $1.23B / $45.2M / $320.0K / $1234.</summary>
    private static string Usd(decimal v) => v switch
    {
        >= 1_000_000_000m => "$" + (v / 1_000_000_000m).ToString("0.00", CultureInfo.InvariantCulture) + "B",
        >= 1_000_000m => "$" + (v / 1_000_000m).ToString("0.0", CultureInfo.InvariantCulture) + "M",
        >= 1_000m => "$" + (v / 1_000m).ToString("0.0", CultureInfo.InvariantCulture) + "K",
        _ => "$" + v.ToString("0", CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Takes the chip id, the value (null means unavailable), the title, a value formatter, a
    /// function that picks a background and label, and the explanation text appended to the
    /// tooltip.
    /// </summary>
    private static CryptoChip Band(
        string id, decimal? value, string title, Func<decimal, string> format,
        Func<decimal, (string bg, string label)> band, string how)
    {
        // A null value yields the Missing background and a "Not enough data yet" tooltip; neither
        // format nor band is called.
        if (value is not { } v)
            return new CryptoChip(id, Missing, title + Environment.NewLine + "Not enough data yet." + Environment.NewLine + how);
        // The band function runs only on a real value; its background and label, plus the
        // formatted value, make up the first tooltip line.
        var (bg, label) = band(v);
        return new CryptoChip(id, bg, title + ": " + format(v) + " · " + label + Environment.NewLine + how);
    }

    /// <summary>Builds a ticker snapshot for a crypto product from its metrics, price and levels.</summary>
    public static TickerSnapshot? ToSnapshot(string dataRoot, string product, CryptoMetrics? m,
        decimal? dayOpen, decimal? last, CryptoLevels? levels = null)
        => new()
        {
            Ticker = product,
            DataRoot = CryptoAsset.Root(dataRoot),
            PrevClose = dayOpen,
            LastPrice = last,
            LastSource = last is null ? null : "Coinbase",
            Sma20 = m?.Sma20,
            Sma200 = m?.Sma200,
            Rsi = m?.Rsi,
            RsiPrev = m?.RsiPrev,
            RsiCount = m?.RsiCount ?? 0,
            FreqS1 = levels?.FreqS1,
            FreqS2 = levels?.FreqS2,
            FibFreq = levels?.FibFreq,
            Vah = levels?.Vah,
            Val = levels?.Val,
            Poc = levels?.Poc,
            IndicatorsAt = levels?.BuiltAt.LocalDateTime,
            ProfileAt = levels?.BuiltAt.LocalDateTime,
        };
}
