/*
 * Computes a new-listing snapshot for one ticker from its daily bars, optionally measured against
 * SPY bars, and turns it into display chips. Compute sorts the bars and derives anchored VWAP,
 * post-day-1 range, ATR, SMA, dollar volume, volatility, 5-bar return and SPY correlation and beta
 * into a NewListingInfo. Rows flattens that info into coded string rows, and FromRows rebuilds it
 * from the same codes, so the two must agree on codes and on which column holds counts. Chips
 * reads an info, a last price, an optional earnings date and today's date, and produces coloured
 * chips, using grey when an input is missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTo.Core.Historical;

namespace JalteTo.Core.Market
{
    /// <summary>
    /// The "new listing" lens for one ticker: metrics and chips computed from
    /// daily bars alone, with an optional SPY benchmark.
    /// </summary>
    public static class NewListing
    {
        /// <summary>From this many daily bars on, the ticker is no longer
        /// treated as a new listing.</summary>
        public const int MaxDays = 250;

        /// <summary>Approximate length of the quiet period after listing, in days.</summary>
        public const int QuietDays = 25;

        /// <summary>Typical lock-up length after the IPO, in days.</summary>
        public const int LockupDays = 180;

        /// <summary>
        /// Grey colour given to every chip whose data or price is not yet available.
        /// </summary>
        private const string Missing = "#D3D3D3";

        /// <summary>
        /// Everything the section needs, from daily bars alone. Returns null when
        /// there are no bars, or when there are <see cref="MaxDays"/> or more.
        /// </summary>
        public static NewListingInfo? Compute(
            IReadOnlyList<HistoricalDailyBar> daily,
            IReadOnlyList<HistoricalDailyBar>? spy = null)
        {
            // The limit applies to the raw count, so a ticker with 250 or more bars gets no info
            // at all rather than a partial one.
            if (daily.Count == 0 || daily.Count >= MaxDays) return null;
            // Sorting by date makes first, last and every tail window chronological whatever order
            // the caller passes.
            var b = daily.OrderBy(x => x.Date).ToList();
            var first = b[0];
            var last  = b[^1];

            // VWAP anchored at the first trade.
            decimal vpSum = 0m, vvol = 0m;
            // Each bar's typical price (high + low + close) / 3 is weighted by its volume over
            // every bar since listing. For example, bars with typical prices 10 and 12 and volumes
            // 100 and 300 give (1000 + 3600) / 400 = 11.5.
            foreach (var x in b)
            {
                vpSum += ((x.High + x.Low + x.Close) / 3m) * x.Volume;
                vvol  += x.Volume;
            }
            // Bars after day 1 define the post-listing range, which needs at least two of them, so
            // three bars in all.
            var after = b.Skip(1).ToList();

            // ATR(14) as a % of price.
            decimal? atrPct = null;
            // With fewer than 5 bars, or a non-positive last close to divide by, AtrPct stays
            // null.
            if (b.Count >= 5 && last.Close > 0)
            {
                var trs = new List<decimal>();
                // The loop starts at 1 because each true range needs the previous close, and it
                // covers at most the last 14 bars. With 30 bars i runs 16..29, giving 14 ranges,
                // and with 5 bars i runs 1..4, giving 4.
                for (int i = Math.Max(1, b.Count - 14); i < b.Count; i++)
                {
                    var pc = b[i - 1].Close;
                    trs.Add(Math.Max(b[i].High - b[i].Low,
                            Math.Max(Math.Abs(b[i].High - pc), Math.Abs(b[i].Low  - pc))));
                }
                // Mean true range as a percentage of the last close, so an average range of 0.50
                // on a 10.00 close gives 5.00.
                atrPct = Math.Round(trs.Average() / last.Close * 100m, 2);
            }

            // Last 20 bars, or every bar when there are fewer. SMA uses this window only once 20
            // bars exist, while dollar volume uses it at any size.
            var l20 = b.Skip(Math.Max(0, b.Count - 20)).ToList();

            // HV: annualised sample stdev of the last 20 daily returns.
            decimal? vol = null;
            if (b.Count >= 10)
            {
                // Up to the last 21 closes give up to 20 returns. Returns drops any return whose
                // previous close is not positive, hence the second count check.
                var rets = Returns(b.Skip(Math.Max(0, b.Count - 21)).Select(x => x.Close).ToList());
                if (rets.Count >= 2)
                {
                    double m = rets.Average();
                    // Sample standard deviation, dividing by n - 1.
                    double sd = Math.Sqrt(rets.Sum(x => (x - m) * (x - m)) / (rets.Count - 1));
                    // Annualised with the square root of 252 trading days, so a daily standard
                    // deviation of 0.02 gives about 0.02 × 15.87 × 100 = 31.7%.
                    vol = (decimal)Math.Round(sd * Math.Sqrt(252.0) * 100.0, 1);
                }
            }

            // 5D return over 5 bars.
            decimal? ret5 = b.Count >= 6 && b[^6].Close > 0
                ? Math.Round((last.Close / b[^6].Close - 1m) * 100m, 2) : null;

            // paired is the number of return pairs used, not the number of shared dates.
            var (corr, beta, paired) = VsBenchmark(b, spy);

            // FirstOpen falls back to the first close when the first open is zero or negative, and
            // Avwap is null when total volume is zero.
            return new NewListingInfo
            {
                FirstTrade = DateOnly.FromDateTime(first.Date),
                Days = b.Count,
                FirstOpen = first.Open > 0 ? first.Open : first.Close,
                Day1High = first.High,
                Day1Low  = first.Low,
                Avwap    = vvol > 0 ? Math.Round(vpSum / vvol, 4) : null,
                RangeHigh = after.Count >= 2 ? after.Max(x => x.High) : null,
                RangeLow  = after.Count >= 2 ? after.Min(x => x.Low)  : null,
                AtrPct   = atrPct,
                Sma20    = b.Count >= 20 ? Math.Round(l20.Average(x => x.Close), 4) : null,
                DollarVolume = l20.Count > 0 ? Math.Round(l20.Average(x => x.Close * x.Volume), 0) : null,
                VolatilityPct = vol,
                Return5Pct = ret5,
                Corr = corr,
                Beta = beta,
                PairedDays = paired,
            };
        }

        /// <summary>
        /// Simple returns close[i] / close[i-1] - 1, skipping any step whose earlier close is not
        /// positive, so the result can hold fewer than closes.Count - 1 values.
        /// </summary>
        private static List<double> Returns(IReadOnlyList<decimal> closes)
        {
            var r = new List<double>();
            for (int i = 1; i < closes.Count; i++)
                if (closes[i - 1] > 0m) r.Add((double)(closes[i] / closes[i - 1]) - 1.0);
            return r;
        }

        /// <summary>Pearson correlation of daily returns and beta = cov / SPY var,
        /// over the days both series have a bar. Null without a benchmark, with
        /// too few shared days, or with zero variance in either series.</summary>
        private static (decimal? Corr, decimal? Beta, int Paired) VsBenchmark(
            IReadOnlyList<HistoricalDailyBar> bars, IReadOnlyList<HistoricalDailyBar>? bench)
        {
            // Without benchmark bars, both statistics are null with zero pairs.
            if (bench is null || bench.Count == 0) return (null, null, 0);
            var d = new Dictionary<DateTime, decimal>();
            // Keyed by calendar date, so a later benchmark bar on the same date overwrites an
            // earlier one.
            foreach (var s in bench) d[s.Date.Date] = s.Close;

            var pairs = new List<(decimal T, decimal M)>();
            foreach (var x in bars)
                if (d.TryGetValue(x.Date.Date, out var m)) pairs.Add((x.Close, m));

            var r = new List<double>();
            var sp = new List<double>();
            // Both returns of a step are skipped together whenever either previous close is not
            // positive, which keeps r and sp aligned index for index.
            for (int i = 1; i < pairs.Count; i++)
            {
                if (pairs[i - 1].T <= 0m || pairs[i - 1].M <= 0m) continue;
                r.Add((double)(pairs[i].T / pairs[i - 1].T) - 1.0);
                sp.Add((double)(pairs[i].M / pairs[i - 1].M) - 1.0);
            }
            // At least 20 return pairs, meaning 21 shared dates, are required. The pair count is
            // still returned so the caller can show it.
            if (r.Count < 20) return (null, null, r.Count); // C1 floor

            double mr = r.Average(), ms = sp.Average();
            double cov = 0.0, vr = 0.0, vs = 0.0;
            for (int i = 0; i < r.Count; i++)
            {
                cov += (r[i] - mr) * (sp[i] - ms);
                vr += (r[i] - mr) * (r[i] - mr);
                vs += (sp[i] - ms) * (sp[i] - ms);
            }
            // A flat series in either list would divide by zero, so both statistics become null.
            if (vr <= 0.0 || vs <= 0.0) return (null, null, r.Count);
            // The n - 1 factors cancel, so raw sums serve for both. Correlation is cov / sqrt(vr ×
            // vs) and beta is cov / vs, so cov 0.02, vr 0.04 and vs 0.01 give correlation 1.00 and
            // beta 2.00.
            return ((decimal)Math.Round(cov / Math.Sqrt(vr * vs), 2),
                    (decimal)Math.Round(cov / vs, 2), r.Count);
        }

        /// <summary>
        /// Null becomes an empty cell. Otherwise the value is written with the invariant culture,
        /// so FromRows can read it back regardless of locale.
        /// </summary>
        private static string F(decimal? v)
        {
            if (v is null) return "";
            decimal x = (decimal)v;
            return x.ToString(CultureInfo.InvariantCulture);
        }

        // One row per metric: ticker, code, source, field, value, as-of date,
        // count and description.
        public static IReadOnlyList<IReadOnlyList<string>> Rows(
            string ticker, string source, string asOf, NewListingInfo info)
        {
            // The day count goes into the count column of the NLD and NAV rows. FromRows reads
            // Days back from the NLD row's count, and PairedDays from the NC1 row's count.
            string span = info.Days.ToString(CultureInfo.InvariantCulture);
            return new List<IReadOnlyList<string>>
            {
                new List<string> { ticker, "NLD", source, "first_trade",
                    info.FirstTrade.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), asOf,
                    span, "New listing: date of the first daily bar" },
                new List<string> { ticker, "NLO", source, "first_open", F(info.FirstOpen), asOf, "",
                    "Open of the first daily bar (stands in for the IPO price)" },
                new List<string> { ticker, "NLH", source, "day1_high", F(info.Day1High), asOf, "",
                    "High of the first daily bar" },
                new List<string> { ticker, "NLL", source, "day1_low", F(info.Day1Low), asOf, "",
                    "Low of the first daily bar" },
                new List<string> { ticker, "NAV", source, "avwap_listing", F(info.Avwap), asOf, span,
                    "VWAP anchored at the first trade (daily bars)" },
                new List<string> { ticker, "NRH", source, "range_high", F(info.RangeHigh), asOf, "",
                    "High after day 1" },
                new List<string> { ticker, "NRL", source, "range_low", F(info.RangeLow), asOf, "",
                    "Low after day 1" },
                new List<string> { ticker, "NAT", source, "atr_pct", F(info.AtrPct), asOf, "",
                    "ATR (up to 14 days) % of the last close" },
                new List<string> { ticker, "NMA", source, "sma20", F(info.Sma20), asOf, "",
                    "SMA 20 (needs 20 bars)" },
                new List<string> { ticker, "NDV", source, "dollar_volume", F(info.DollarVolume), asOf, "",
                    "Average daily $ volume, last 20 bars" },
                new List<string> { ticker, "NHV", source, "volatility_pct", F(info.VolatilityPct), asOf, "",
                    "Daily volatility, last 20 returns, yearly %" },
                new List<string> { ticker, "NR5", source, "return5_pct", F(info.Return5Pct), asOf, "",
                    "Return over the last 5 bars %" },
                new List<string> { ticker, "NC1", source, "corr_spy", F(info.Corr), asOf,
                    info.PairedDays.ToString(CultureInfo.InvariantCulture),
                    "Correlation vs SPY on the days listed" },
                new List<string> { ticker, "NC3", source, "beta_spy", F(info.Beta), asOf, "",
                    "Beta vs SPY on the days listed" },
            };
        }

        /// <summary>
        /// Inverse of Rows: num reads a row's value as a number, text as a string, and bars reads
        /// the count column, each by row code. Missing numbers stay null, while missing counts
        /// become 0.
        /// </summary>
        public static NewListingInfo FromRows(
            Func<string, decimal?> num, Func<string, string> text, Func<string, decimal?> bars)
        {
            // The first-trade date is the only required field. If it cannot be parsed as
            // yyyy-MM-dd, no info is built.
            if (!DateOnly.TryParseExact(text("NLD") ?? "", "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly ft))
                return null!;
            return new NewListingInfo
            {
                FirstTrade = ft,
                Days = (int)bars("NLD").GetValueOrDefault(),
                FirstOpen = num("NLO"), Day1High = num("NLH"), Day1Low = num("NLL"),
                Avwap = num("NAV"), RangeHigh = num("NRH"), RangeLow = num("NRL"),
                AtrPct = num("NAT"), Sma20 = num("NMA"), DollarVolume = num("NDV"),
                VolatilityPct = num("NHV"), Return5Pct = num("NR5"),
                Corr = num("NC1"), Beta = num("NC3"),
                PairedDays = (int)bars("NC1").GetValueOrDefault(),
            };
        }

        // Chip colours.
        private const string DarkGreen = "#006600";
        private const string Green = "#77DD77";
        private const string Yellow = "#FCFFA4";
        private const string Orange = "#FFB347";
        private const string Red = "#FF6666";

        /// <summary>
        /// Two decimals, with thousands separators only from 1000 up, so 1234.5 shows as $1,234.50
        /// and 12.3 as $12.30.
        /// </summary>
        private static string Money(decimal v)
            => "$" + v.ToString(v >= 1000m ? "#,0.00" : "0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Always signed except for zero, with one decimal, so 3.456 gives +3.5% and -0.04 gives
        /// -0.0%.
        /// </summary>
        private static string Pct(decimal v)
            => v.ToString("+0.0;-0.0;0.0", CultureInfo.InvariantCulture) + "%";

        /// <summary>
        /// Distance in calendar days. A date 3 days past shows as "Mar 5 (3d ago)", and one 4 days
        /// ahead as "Mar 12 (in 4d)".
        /// </summary>
        private static string When(DateOnly date, DateOnly today)
        {
            int d = date.DayNumber - today.DayNumber;
            string s = date.ToString("MMM d", CultureInfo.InvariantCulture);
            return d == 0 ? s + " (today)" : d < 0 ? s + " (" + (-d) + "d ago)" : s + " (in " + d + "d)";
        }

        /// <summary>The ticker's new-listing chip row: one chip per metric,
        /// coloured by band, or grey while the data is missing, followed by the
        /// quiet-period, earnings and lock-up dates.</summary>
        public static IReadOnlyList<NewListingChip> Chips(
            NewListingInfo info, decimal? last, DateOnly? earnings, DateOnly today)
        {
            // Grey chip whose text is the title followed by the reason on the next line.
            static NewListingChip Wait(string st, string title, string why)
                => new NewListingChip(st, Missing, title + Environment.NewLine + why);
            // Each section below appends exactly one chip, so the list always has the same sixteen
            // chips in the same order, grey or coloured.
            var s = new List<NewListingChip>();
            // A zero or negative last price counts as no price, so every price-based chip goes
            // grey.
            decimal? price = last is decimal p && p > 0m ? p : null;

            // IP: close vs the first trade, which stands in for the offering price.
            string ip = $"Listed {info.FirstTrade.ToString("MMM d, yyyy", CultureInfo.InvariantCulture)} · {info.Days} trading days.";
            if (price is decimal c && info.FirstOpen is decimal o && o > 0m)
            {
                // A close of 11 against a first open of 10 gives +10.0%, which meets the 10
                // threshold and so reads "well above" in dark green.
                decimal dIp = (c / o - 1m) * 100m;
                string col, word = dIp >= 10m ? "well above" : dIp > 0m ? "above"
                    : dIp > -10m ? "below" : "well below";
                col = dIp >= 10m ? DarkGreen : dIp > 0m ? Green : dIp > -10m ? Orange : Red;
                s.Add(new NewListingChip("NIP", col,
                    $"IP vs first trade {Money(o)}: {Pct(dIp)} · {word}{Environment.NewLine}{ip}{Environment.NewLine}The offering price isn't in the daily bars, so the first day's open stands in for it."));
            }
            else s.Add(Wait("NIP", "IP vs first trade", "Waiting for a price."));

            // DH: close vs day-1 high.
            if (price is decimal cc && info.Day1High is decimal dh && dh > 0m)
            {
                // At or below the day-1 high, only a close more than 5% under it turns orange, so
                // a close 3% under it stays yellow.
                decimal d = (cc / dh - 1m) * 100m;
                string col, word = d > 0m ? "above the day-1 high"
                    : d > -5m ? "just under the day-1 high" : "under the day-1 high";
                col = d > 0m ? DarkGreen : d > -5m ? Yellow : Orange;
                s.Add(new NewListingChip("NDH", col,
                    $"DH vs day-1 high {Money(dh)}: {Pct(d)} · {word}{Environment.NewLine}A close above the first day's high is a common breakout level for new stocks."));
            }
            else s.Add(Wait("NDH", "DH vs day-1 high", "Waiting for a price."));

            // DL: close vs day-1 low.
            if (price is decimal cl && info.Day1Low is decimal dl && dl > 0m)
            {
                // Mirrors the day-1 high chip from the downside: below the low is red, under 5%
                // above it is orange, and higher is green.
                decimal d = (cl / dl - 1m) * 100m;
                string col, word = d < 0m ? "below the day-1 low"
                    : d < 5m ? "just above the day-1 low" : "above the day-1 low";
                col = d < 0m ? Red : d < 5m ? Orange : Green;
                s.Add(new NewListingChip("NDL", col,
                    $"DL vs day-1 low {Money(dl)}: {Pct(d)} · {word}{Environment.NewLine}Losing the first day's low often means the IPO buyers are under water."));
            }
            else s.Add(Wait("NDL", "DL vs day-1 low", "Waiting for a price."));

            // AV: close vs AVWAP since the first trade.
            if (price is decimal ca && info.Avwap is decimal av && av > 0m)
            {
                // A band of ±0.5% around AVWAP counts as "at", so a close 0.3% above still shows
                // yellow.
                decimal d = (ca / av - 1m) * 100m;
                string col, word = d > 0.5m ? "above" : d < -0.5m ? "below" : "at";
                col = d > 0.5m ? Green : d < -0.5m ? Red : Yellow;
                s.Add(new NewListingChip("NAV", col,
                    $"AV VWAP since the first trade {Money(av)}: {Pct(d)} · {word}{Environment.NewLine}The average price everyone has paid since listing. Above = most holders are in profit."));
            }
            else s.Add(Wait("NAV", "AV VWAP since the first trade", "Waiting for a price."));

            // RG: close within the range of the days after day 1.
            if (price is decimal ck && info.RangeHigh is decimal hi && info.RangeLow is decimal lo && hi > lo)
            {
                // Position of the close within the post-day-1 range. It goes past 100 or below 0
                // when the close breaks out. For example, low 8, high 12 and close 11.5 give 87.5,
                // shown as 88% and "near the top".
                decimal pos = (ck - lo) / (hi - lo) * 100m;
                string col, word = pos > 100m ? "above the range" : pos >= 80m ? "near the top"
                    : pos > 20m ? "mid-range" : pos > 0m ? "near the bottom" : "below the range";
                col = pos > 100m ? DarkGreen : pos >= 80m ? Green : pos > 20m ? Yellow
                    : pos > 0m ? Orange : Red;
                s.Add(new NewListingChip("NRG", col,
                    $"RG post-IPO range {Money(lo)} – {Money(hi)}: {Math.Round(pos).ToString(CultureInfo.InvariantCulture)}% · {word}{Environment.NewLine}High and low of the days after day 1. A break above the range is the classic new-issue breakout."));
            }
            else s.Add(Wait("NRG", "RG post-IPO range", "Needs 3 trading days."));

            // DY: days listed.
            (string daysColor, string daysWord) = info.Days < 5 ? (Red, "first week: very wide swings")
                : info.Days < QuietDays ? (Orange, "first month")
                : info.Days < 90 ? (Yellow, "first quarter") : (Green, "settling in");
            // Always coloured, because Days is always set. Under 5 days is red, under QuietDays
            // (25) is orange, under 90 is yellow, and from then on green.
            s.Add(new NewListingChip("NDY", daysColor,
                $"DY days listed: {info.Days} · {daysWord}{Environment.NewLine}{ip}{Environment.NewLine}Moves to the Stocks section when its first filings arrive, or after {MaxDays} days."));

            // AT daily ATR % (up to 14 days).
            s.Add(info.AtrPct is decimal at
                ? Band("NAT", "AT daily ATR % of price: " + at.ToString("0.0", CultureInfo.InvariantCulture) + "%",
                    at < 2m ? (Green, "calm") : at < 5m ? (Yellow, "normal")
                    : at < 8m ? (Orange, "volatile") : (Red, "very volatile"),
                    "Average daily range (up to 14 days). Size positions and stops to it.")
                : Wait("NAT", "AT daily ATR % of price", "Needs 5 trading days."));

            // MA vs the 20-day average, which stands in for the 200-day average
            // a newly listed stock doesn't have yet.
            s.Add(price is decimal cm && info.Sma20 is decimal ma && ma > 0m
                ? Band("NMA", "MA vs 20-day average " + Money(ma) + ": " + Pct((cm / ma - 1m) * 100m),
                    cm > ma * 1.005m ? (Green, "above") : cm < ma * 0.995m ? (Red, "below") : (Yellow, "at"),
                    "Stands in for SM's 200-day average, which a new stock doesn't have yet.")
                : Wait("NMA", "MA vs 20-day average", "Needs 20 trading days."));

            // C1 / C3: short-window versions of the normal correlation and beta.
            string n = info.PairedDays > 0 ? $" ({info.PairedDays} days)" : "";
            // Correlation above 0.7 is dark green and above 0.4 is yellow. Anything else,
            // including negative values, is red.
            s.Add(info.Corr is decimal cr
                ? Band("NC1", "C1 correlation vs SPY" + n + ": " + cr.ToString("0.00", CultureInfo.InvariantCulture),
                    cr > 0.7m ? ("#006400", "moves with the market") : cr > 0.4m ? (Yellow, "partly")
                    : (Red, "trades on its own news"),
                    "Short-window version of C1. The normal C1 needs a full prior year.")
                : Wait("NC1", "C1 correlation vs SPY", "Needs 20 trading days."));
            s.Add(info.Beta is decimal be
                ? Band("NC3", "C3 beta vs SPY" + n + ": " + be.ToString("0.00", CultureInfo.InvariantCulture),
                    be < 0.8m ? ("#006400", "low") : be < 1.3m ? (Yellow, "mid") : (Red, "high"),
                    "Moves per 1% move in SPY. Short-window version of C3.")
                : Wait("NC3", "C3 beta vs SPY", "Needs 20 trading days."));

            // DV: 20-day average daily $ volume.
            s.Add(info.DollarVolume is decimal dv
                ? Band("NDV", "DV average daily $ volume: " + Usd(dv),
                    dv >= 1_000_000_000m ? ("#006400", "very liquid") : dv >= 100_000_000m ? (Green, "liquid")
                    : dv >= 20_000_000m ? (Yellow, "moderate") : (Red, "thin"),
                    "Close × volume, averaged over the last 20 days (or fewer).")
                : Wait("NDV", "DV average daily $ volume", "Waiting for daily bars."));

            // HV: annualised volatility of the daily returns.
            s.Add(info.VolatilityPct is decimal hv
                ? Band("NHV", "HV volatility (yearly): " + hv.ToString("0", CultureInfo.InvariantCulture) + "%",
                    hv < 30m ? (Green, "calm") : hv < 60m ? (Yellow, "normal for a new stock")
                    : hv < 100m ? (Orange, "volatile") : (Red, "very volatile"),
                    "Daily return swings over the last 20 days, yearly.")
                : Wait("NHV", "HV volatility", "Needs 10 trading days."));

            // 5D: return over 5 trading days.
            s.Add(info.Return5Pct is decimal r5
                ? Band("NR5", "5D return over 5 days: " + Pct(r5),
                    r5 > 5m ? (DarkGreen, "strong") : r5 > 0m ? (Green, "up")
                    : r5 > -5m ? (Orange, "down") : (Red, "weak"),
                    "Close vs the close 5 trading days ago.")
                : Wait("NR5", "5D return over 5 days", "Needs 6 trading days."));

            // Dates.
            DateOnly qp = info.QuietEnd;
            // Quiet period end comes from the info. It stays yellow until it is 5 or fewer days
            // away, turns orange, and turns green once the date has passed.
            int qd = qp.DayNumber - today.DayNumber;
            s.Add(Band("NQP", "QP quiet period ends " + When(qp, today),
                qd < 0 ? (Green, "ended") : qd <= 5 ? (Orange, "ending soon: analyst coverage often starts")
                    : (Yellow, "still on"),
                "About " + QuietDays + " days after listing, the IPO banks' analysts may start coverage, which can move the stock. Estimated."));

            // The earnings chip is orange from the day itself through 7 days ahead, and green once
            // the date is in the past.
            if (earnings is DateOnly ed)
            {
                int d = ed.DayNumber - today.DayNumber;
                s.Add(Band("NER", "ER earnings " + When(ed, today),
                    d < 0 ? (Green, "reported") : d <= 7 ? (Orange, "this week or next") : (Yellow, "scheduled"),
                    "Its first earnings fill the Stability, Earnings and Quality tables once the weekly build picks up the filing."));
            }
            else s.Add(Wait("NER", "ER earnings", "No date in upcoming_earnings.csv yet."));

            // The lock-up chip turns red within 14 days of the lock-up end taken from the info,
            // and orange within 45 days.
            DateOnly lk = info.LockupEnd;
            int ld = lk.DayNumber - today.DayNumber;
            s.Add(Band("NLK", "LK lockup ends about " + When(lk, today),
                ld < 0 ? (Green, "likely over") : ld <= 14 ? (Red, "close: insider selling risk")
                : ld <= 45 ? (Orange, "coming up") : (Yellow, "months away"),
                "Insiders usually can't sell for about " + LockupDays +
                " days after the IPO. Estimated; check the prospectus for the exact date."));

            // The list is returned typed as read-only.
            return s;
        }

        /// <summary>
        /// Builds a coloured chip whose text is "title · word", followed by the explanation on the
        /// next line.
        /// </summary>
        private static NewListingChip Band(string id, string title, (string Color, string Word) band, string how)
            => new NewListingChip(id, band.Color, title + " · " + band.Word + Environment.NewLine + how);

        /// <summary>
        /// Scales to billions, millions or thousands, so 2,500,000,000 shows as $2.50B, 250,000,000
        /// as $250.0M and 45,000 as $45K.
        /// </summary>
        private static string Usd(decimal v) => v >= 1_000_000_000m
            ? "$" + (v / 1_000_000_000m).ToString("0.00", CultureInfo.InvariantCulture) + "B"
            : v >= 1_000_000m
            ? "$" + (v / 1_000_000m).ToString("0.0", CultureInfo.InvariantCulture) + "M"
            : "$" + (v / 1_000m).ToString("0", CultureInfo.InvariantCulture) + "K";
    }
}
