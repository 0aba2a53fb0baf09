/*
 * Turns one FilingFacts snapshot into a fixed list of rated metric rows in four groups (risk,
 * earnings quality, stock quality, market), then reshapes those rows into string tables. Compute
 * derives ratios, mostly over total assets, and blends them into composites where higher means
 * riskier. ScoreBand maps each composite to a band: 1 (Strong), 2 (Moderate) or 3 (Risky). Single
 * ratios use their own fixed thresholds instead. Every row goes through Add, which formats the
 * value to three decimals in the invariant culture and shows "-" for a null or NaN value.
 * ToHorizonRows and ToAnalysisCsv only reorder fields of rows that are already computed.
 */
using System.Globalization;

namespace JalteTo.Core.Historical;

/// <summary>Compute risk, earnings, stock and market metrics from filing facts.</summary>
public static class WeeklyAnalysis
{
    /// <summary>
    /// RiskZWeight weights the Z/O composite in R1, and the remaining 0.6 is split evenly (0.2
    /// each) over qty, riskZ and eqZ. EqBeneishWeight only labels row E2. SqEpsCagrWeight weights
    /// the EPS CAGR term inside invest.
    /// </summary>
    public const double RiskZWeight = 0.4;
    public const double EqBeneishWeight = 0.4;
    public const double SqEpsCagrWeight = 0.2;

    public static IReadOnlyList<WeeklyMetric> Compute(FilingFacts f)
    {
        var rows = new List<WeeklyMetric>();
        var assets = f.TotalAssets ?? 0;
        // With zero or missing total assets, every ratio below would divide by zero, so no rows
        // are returned at all rather than a partial list.
        if (assets == 0) return rows;

        var ni = f.NetIncome ?? 0;
        var ebit = f.Ebit ?? 0;
        var wc = f.WorkingCapital ?? 0;
        var liab = f.TotalLiabilities ?? 0;
        // Div yields null when either side is null or the divisor is zero, so missing or zero
        // equity leaves debt null; each later use decides how null counts.
        var debt = Div(f.TotalDebt, f.TotalEquity);
        var liq = wc / assets;
        var lev = liab / assets;
        var ca = Div(f.CurrentAssets, f.CurrentLiabilities);
        var roa = ni / assets;
        var ebitRatio = ebit / assets;
        // Coefficients are those of the Altman Z-score. A missing market cap or missing or zero
        // liabilities makes the 0.6 term contribute nothing.
        var z = 1.2 * wc / assets + 1.4 * (f.RetainedEarnings ?? 0) / assets + 3.3 * ebit / assets
              + 0.6 * (Div(f.MarketCap, f.TotalLiabilities) ?? 0) + 1.0 * (f.Revenue ?? 0) / assets;
        var o = Ohlson(f, assets, ni, roa, wc, liab);
        // qty is debt-to-equity capped at 1. A missing or negative D/E counts as the worst value,
        // 1. For example, D/E 0.4 gives 0.4, and D/E 2.5 gives 1.
        var qty = debt is double de && de >= 0 ? Math.Min(1, de / 1) : 1;
        // A negative D/E is passed on as null and so rated 3. Otherwise D/E up to 0.5 rates 1 and
        // up to 1 rates 2.
        var debtRating = Band(debt is < 0 ? null : debt, 0.5, 1, true);
        var liqRating = liq > 0.2 ? 1 : liq > 0.1 ? 2 : 3;
        var levRating = lev < 0.5 ? 1 : lev < 0.7 ? 2 : 3;
        // A missing or non-positive current ratio gives the full 0.2. For example, liq 0.1, lev
        // 0.6 and ca 1.5 give 0.36 + 0.24 + 0.05 = 0.65, which is band 2.
        var riskZ = 0.4 * (1 - Math.Min(1, Math.Abs(liq))) + 0.4 * Math.Min(1, lev) + 0.2 * (ca > 0 ? Math.Min(1, 1 - ca.Value / 2) : 1);
        var scoreZ = ScoreBand(riskZ);
        var roaRating = roa > 0.10 ? 1 : roa > 0.05 ? 2 : 3;
        var ebitRating = ebitRatio > 0.15 ? 1 : ebitRatio > 0.1 ? 2 : 3;

        // ROA reaching 10% and an EBIT ratio reaching 15% each drive their part to 0. For example,
        // ROA 0.05 with EBIT ratio 0.15 gives 0.3, which is band 1.
        var eqZ = 0.6 * (1 - Math.Min(1, roa / 0.10)) + 0.4 * (1 - Math.Min(1, ebitRatio / 0.15));
        var eqRating = ScoreBand(eqZ);
        var zRating = z > 3 ? 1 : z > 1.8 ? 2 : 3;
        var oRating = o < 0 ? 1 : o < 1 ? 2 : 3;
        // zPart rises linearly as Z falls below 3 and reaches 1 at Z = 1.8. For example, Z = 2.4
        // gives 0.5. oPart is a positive O clamped into 0..1.
        var zPart = z < 3 ? Clamp((3 - z) / 1.2) : 0;
        var oPart = o > 0 ? Clamp(o) : 0;
        var zoComp = 0.6 * zPart + 0.4 * oPart;
        var zoRating = ScoreBand(zoComp);
        var otherWeight = (1 - RiskZWeight) / 3;
        // Example: zoComp 0.5, qty 0.4, riskZ 0.65 and eqZ 0.3 give 0.2 + 0.2 × 1.35 = 0.47, which
        // is band 2.
        var riskRating = ScoreBand(RiskZWeight * zoComp + otherWeight * (qty + riskZ + eqZ));

        // Composite rows pass their band as the value, so the value column shows it as 1.000,
        // 2.000 or 3.000.
        Add(rows, "R1", "Risk", "R1. Composite Risk", riskRating, riskRating, "-", "-", "1.000");
        Add(rows, "R2", "Risk", "R2. Z-Score/O-Score", zoRating, zoRating, "-", "-", RiskZWeight.ToString("0.000", CultureInfo.InvariantCulture));
        Add(rows, "R3", "Risk", "R3. Debt-to-Equity", debt, debtRating, "-", "-", F3(otherWeight));
        Add(rows, "R4", "Risk", "R4. Profitability Integration (ROA/EBIT Ratio)", roa, eqRating, "-", "-", F3(otherWeight));
        Add(rows, "R5", "Risk", "R5. Basic Solvency Check (Liq/Lev/Cur)", scoreZ, scoreZ, "-", "-", F3(otherWeight));
        Add(rows, "R6", "Risk", "R6. ROA", roa, roaRating, "-", "-", "0.000");
        // The industry column is the company ratio divided by the industry figure. It shows "-"
        // when either is missing or the industry figure is zero.
        Add(rows, "R7", "Risk", "R7. EBIT Ratio", ebitRatio, ebitRating, "-", F3(Div(ebitRatio, f.IndustryEbit)), "0.000");
        // SkipDistressScores blanks the Z and O values and passes rating 0, which Rate shows as
        // "-". The composites above still use z and o.
        Add(rows, "R8", "Risk", "R8. Z-Score", f.SkipDistressScores ? null : (double?)z, f.SkipDistressScores ? 0 : zRating, "-", "-", "0.000");
        Add(rows, "R9", "Risk", "R9. O-Score", f.SkipDistressScores ? null : (double?)o, f.SkipDistressScores ? 0 : oRating, "-", "-", "0.000");
        Add(rows, "R10", "Risk", "R10. Liquidity Ratio", liq, liqRating, "-", "-", "0.000");
        Add(rows, "R11", "Risk", "R11. Leverage Ratio", lev, levRating, "-", F3(Div(lev, f.IndustryLeverage)), "0.000");

        // Sloan-style accruals: net income minus operating cash flow, scaled by total assets. A
        // missing cash flow counts as 0.
        var accruals = ((ni - (f.CashflowOps ?? 0)) / assets);
        var dei = Math.Abs(accruals) < 0.05 ? 1 : Math.Abs(accruals) < 0.10 ? 2 : 3;
        // ebiScore reaches 1 when the absolute accruals reach 0.25.
        var ebiScore = Math.Min(1, Math.Abs(accruals) / 0.25);
        var sgai = RatioOfRatios(f.Sga, f.Revenue, f.PriorSga, f.PriorRevenue);
        // For DEPI the prior depreciation-to-PPE ratio is the numerator, so a falling depreciation
        // rate gives a value above 1.
        var depi = RatioOfRatios(f.PriorDepreciation, f.PriorPpe, f.Depreciation, f.Ppe);
        // SGAI: a missing index falls through to rating 3, as does 1.2 or above. DEPI follows the
        // same rule on the next line.
        var sgRating = sgai is < 1 ? 1 : sgai is < 1.2 ? 2 : sgai is null ? 3 : 3;
        var dpRating = depi is < 1 ? 1 : depi is < 1.2 ? 2 : 3;
        // Index scores rise from 0 at an index of 1 to 1 at an index of 3. Missing indexes score
        // 0.
        var sgScore = sgai is null ? 0 : Clamp((sgai.Value - 1) / 2);
        var dpScore = depi is null ? 0 : Clamp((depi.Value - 1) / 2);
        var idxComp = 0.5 * sgScore + 0.5 * dpScore;
        var indexBased = ScoreBand(idxComp);
        // These are the Beneish M-score inputs. A missing index defaults to the neutral value 1,
        // and AQI does the same inside Aqi.
        var dsri = RatioOfRatios(f.Receivables, f.Revenue, f.PriorReceivables, f.PriorRevenue) ?? 1;
        var gmi = RatioOfRatios(f.PriorGrossProfit, f.PriorRevenue, f.GrossProfit, f.Revenue) ?? 1;
        var aqi = Aqi(f, assets);
        var sgi = Div(f.Revenue, f.PriorRevenue) ?? 1;
        var tata = accruals;
        var lvgi = RatioOfRatios(f.TotalLiabilities, f.TotalAssets, f.PriorTotalLiabilities, f.PriorTotalAssets) ?? 1;
        // These are the eight-variable Beneish coefficients, with total accruals taken from the
        // Sloan ratio above.
        var mscore = -4.84 + 0.920 * dsri + 0.528 * gmi + 0.404 * aqi + 0.892 * sgi + 0.115 * (depi ?? 1) - 0.172 * (sgai ?? 1) + 4.679 * tata - 0.327 * lvgi;
        var ms = mscore < -2.22 ? 1 : mscore < -1.78 ? 2 : 3;
        // mComp rises linearly from 0 at an M-score of -2.22 to 1 at 2.22.
        var mComp = mscore > -2.22 ? Clamp((mscore + 2.22) / 4.44) : 0;
        var earnComp = 0.7 * mComp + 0.3 * ebiScore;
        // ebiScore enters both directly and through earnComp. For example, earnComp 0.2, ebiScore
        // 0.4 and idxComp 0.1 give 0.08 + 0.15 = 0.23, which is band 1.
        var groupComp = 0.4 * earnComp + 0.3 * (ebiScore + idxComp);
        Add(rows, "E1", "Earnings Quality", "E1. Composite Earnings", ScoreBand(groupComp), ScoreBand(groupComp), "-", "-", "1.000");
        Add(rows, "E2", "Earnings Quality", "E2. Beneish M-Score", mscore, ms, "-", "-", F3(EqBeneishWeight));
        Add(rows, "E3", "Earnings Quality", "E3. Index-Based Detection (SGAI/DEPI)", indexBased, indexBased, "-", "-", F3(0.3));
        // The accruals are compared with the industry Sloan ratio by absolute size, so opposite
        // signs do not flip the comparison.
        Add(rows, "E4", "Earnings Quality", "E4. Basic Accruals Check (Sloan Ratio)", accruals, dei, "-", F3(Div(Math.Abs(accruals), Math.Abs(f.IndustrySloan))), F3(0.3));
        Add(rows, "E5", "Earnings Quality", "E5. SGAI", sgai, sgRating, "-", "-", "0.000");
        Add(rows, "E6", "Earnings Quality", "E6. DEPI", depi, dpRating, "-", "-", "0.000");

        // Stock Quality
        var roe = Div(f.NetIncome, f.TotalEquity);
        var betaPe = Div(f.Price, f.Eps);
        var assetTurn = Div(f.Revenue, f.TotalAssets);
        var gm = Div(f.GrossProfit, f.Revenue);
        var nm = Div(f.NetIncome, f.Revenue);
        var priorAssetTurn = Div(f.PriorRevenue, f.PriorTotalAssets);
        var priorGm = Div(f.PriorGrossProfit, f.PriorRevenue);
        var priorNm = Div(f.PriorNetIncome, f.PriorRevenue);
        // Missing margins default to 0, so a missing prior year makes each change equal the
        // current margin.
        var gmc = (gm ?? 0) - (priorGm ?? 0);
        var btGc = (assetTurn ?? 0) - (priorAssetTurn ?? 0);
        var cap = (nm ?? 0) - (priorNm ?? 0);
        var epsVar = Variance(f.EpsList);
        var epsCagr = Cagr(f.EpsList) ?? f.EpsGrowth;
        // Free cash flow adds capex to operating cash flow as given, with no sign change.
        var fcfYld = Div((f.CashflowOps ?? 0) + (f.Capex ?? 0), f.MarketCap);
        var rdSales = Div(f.Rd, f.Revenue) ?? 0;
        // Capex is taken as an absolute value. Missing or non-positive revenue gives NaN, which
        // the next line turns into 0.
        var capexSales = Math.Abs(f.Capex ?? 0) / (f.Revenue is > 0 ? f.Revenue.Value : double.NaN);
        if (double.IsNaN(capexSales)) capexSales = 0;

        var quality = 0.5 * (1 - Math.Min(1, roa / 0.1)) + 0.5 * (1 - Math.Min(1, (roe ?? 0) / 0.2));
        var qualityRating = ScoreBand(quality);
        var gmcRating = gmc > 0.05 ? 1 : gmc > 0 ? 2 : 3;
        var btGcRating = btGc > 0.05 ? 1 : btGc > 0 ? 2 : 3;
        var revGrowth = f.RevenueGrowth ?? 0;
        var revRating = revGrowth > 0.15 ? 1 : revGrowth > 0.05 ? 2 : 3;
        // Each change term scores 1 at zero or below and falls to 0 at +0.05. Revenue growth
        // reaches 0 at 15%.
        var margin = 0.4 * (gmc > 0 ? Clamp(1 - gmc / 0.05) : 1) + 0.4 * (btGc > 0 ? Clamp(1 - btGc / 0.05) : 1) + 0.2 * (1 - Math.Min(1, revGrowth / 0.15));
        var marginRating = ScoreBand(margin);
        var rdRating = rdSales > 0.05 ? 1 : rdSales > 0.02 ? 2 : 3;
        // Capex-to-sales strictly between 3% and 5% rates 1, and strictly between 5% and 10% rates
        // 2. Anything else rates 3, including exactly 0.05 and 0.
        var capexRating = capexSales is > 0.03 and < 0.05 ? 1 : capexSales is > 0.05 and < 0.10 ? 2 : 3;
        var varRating = epsVar < 0.2 ? 1 : epsVar < 0.5 ? 2 : 3;
        // A missing or negative P/E scores the worst value, 1, and so does a P/E of 25 or more.
        var peScore = betaPe is double pe && pe >= 0 ? Math.Min(1, pe / 25) : 1;
        // The free cash flow yield term is multiplied by 0, so invest tops out at 0.8. Its rating
        // still reaches band 3 above 0.66.
        var invest = 0.15 * Math.Min(1, rdSales / 0.05) + 0.15 * Math.Min(1, capexSales / 0.05) + 0.15 * peScore + 0.15 * Math.Min(1, epsVar / 0.5)
                   + SqEpsCagrWeight * (1 - Math.Min(1, (epsCagr ?? 0) / 0.1)) + 0 * (1 - Math.Min(1, (fcfYld ?? 0) / 0.08));
        var investRating = ScoreBand(invest);
        var capRatingChange = cap > 0.05 ? 1 : cap > 0 ? 2 : 3;
        var netMargin = 0.5 * (1 - Math.Min(1, (nm ?? 0) / 0.2)) + 0.5 * (cap > 0 ? Clamp(1 - cap / 0.05) : 1);
        var netMarginRating = ScoreBand(netMargin);

        // These weights match the weight strings written on rows S2 to S5.
        var stock = 0.4 * quality + 0.3 * margin + 0.2 * invest + 0.1 * netMargin;
        Add(rows, "S1", "Stock Quality", "S1. Composite Quality", ScoreBand(stock), ScoreBand(stock), "-", "-", "1.000");
        Add(rows, "S2", "Stock Quality", "S2. ROA/ROE", roa, qualityRating, "-", "-", "0.400");
        Add(rows, "S3", "Stock Quality", "S3. Gross Margin/Asset Turnover", marginRating, marginRating, "-", "-", "0.300");
        Add(rows, "S4", "Stock Quality", "S4. R&D/Capex/P/E", investRating, investRating, "-", "-", "0.200");
        Add(rows, "S5", "Stock Quality", "S5. Net Margin", nm, netMarginRating, "-", "-", "0.100");
        Add(rows, "S6", "Stock Quality", "S6. Gross Margin Change", gmc, gmcRating, "-", "-", "0.000");
        Add(rows, "S7", "Stock Quality", "S7. Asset Turnover Change", btGc, btGcRating, "-", "-", "0.000");
        Add(rows, "S8", "Stock Quality", "S8. R&D to Sales", rdSales, rdRating, "-", "-", "0.000");
        Add(rows, "S9", "Stock Quality", "S9. Capex to Sales", capexSales, capexRating, "-", "-", "0.000");
        Add(rows, "S10", "Stock Quality", "S10. EPS Variance", epsVar, varRating, "-", "-", "0.000");
        Add(rows, "S11", "Stock Quality", "S11. Net Margin Change", cap, capRatingChange, "-", "-", "0.000");
        Add(rows, "S12", "Stock Quality", "S12. EPS CAGR", epsCagr, ScoreBand(1 - Math.Min(1, (epsCagr ?? 0) / 0.1)), "-", "-", "0.000");
        Add(rows, "S13", "Stock Quality", "S13. FCF Yield", fcfYld, ScoreBand(1 - Math.Min(1, (fcfYld ?? 0) / 0.08)), "-", "-", "0.000");
        Add(rows, "S14", "Stock Quality", "S14. Revenue Growth", f.RevenueGrowth, revRating, "-", "-", "0.000");
        var mcap = f.MarketCap ?? 0;
        // Market cap above 200 billion scores 0 and above 10 billion scores 0.5. A missing cap
        // counts as 0 and scores 1.
        var capScore = mcap > 2e11 ? 0d : mcap > 1e10 ? 0.5 : 1d;
        var capRating = ScoreBand(capScore);
        var volScore = 1 - Math.Min(1, (f.AvgVolume ?? 0) / 1_000_000);
        var volRating = ScoreBand(volScore);
        var ff = f.FreeFloat ?? 0;
        // Free float is read as a percentage, so 90 or more scores 0. A missing or zero float
        // scores 1.
        var ffScore = ff > 0 ? 1 - Math.Min(1, ff / 90.0) : 1;
        var ffRating = ff > 90 ? 1 : ff > 70 ? 2 : 3;
        var yieldv = Div(f.LastDividend, f.Price);
        // A dividend yield of 3% or more scores 0. A missing or zero yield scores 1.
        var dyScore = yieldv is > 0 ? 1 - Math.Min(1, yieldv.Value / 0.03) : 1;
        var dyRating = ScoreBand(dyScore);
        var betaScore = Math.Min(1, (f.Beta ?? 0) / 1.0);
        var betaRating = ScoreBand(betaScore);
        var comp6 = 0.2 * capScore + 0.2 * volScore + 0.2 * ffScore + 0.2 * dyScore + 0.2 * betaScore;
        Add(rows, "M1", "Market", "M1. Composite Market", ScoreBand(comp6), ScoreBand(comp6), "-", "-", "1.000");
        Add(rows, "M2", "Market", "M2. Market Cap", f.MarketCap, capRating, "-", "-", "0.200");
        Add(rows, "M3", "Market", "M3. Avg Volume", f.AvgVolume, volRating, "-", "-", "0.200");
        Add(rows, "M4", "Market", "M4. Free Float %", f.FreeFloat, ffRating, "-", "-", "0.200");
        Add(rows, "M5", "Market", "M5. Dividend Yield", yieldv, dyRating, "-", "-", "0.200");
        Add(rows, "M6", "Market", "M6. Beta", f.Beta, betaRating, "-", "-", "0.200");

        return rows;
    }

    public static IReadOnlyList<IReadOnlyList<string>> ToHorizonRows(string ticker, string source, IReadOnlyList<WeeklyMetric> metrics)
    {
        // Uses local clock time, taken once, so every row from one call carries the same
        // timestamp.
        var asOf = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        return metrics.Select(m => (IReadOnlyList<string>)new[]
        {
            ticker, m.Id, source, m.Metric, m.Value, asOf, "", m.Rating + " | " + m.Category,
        }).ToList();
    }

    public static IReadOnlyList<IReadOnlyList<string>> ToAnalysisCsv(IReadOnlyList<WeeklyMetric> metrics) =>
        metrics.Select(m => (IReadOnlyList<string>)new[] { m.Id, m.Category, m.Metric, m.Value, m.Rating, m.BasicRating, m.Trend, m.VsIndustry, m.Weight })
               .ToList();

    /// <summary>
    /// Keeps both the labelled rating text and the bare band number; the int overload below only
    /// widens the value.
    /// </summary>
    private static void Add(List<WeeklyMetric> rows, string id, string cat, string metric, double? value, int rating, string trend, string vs, string weight) =>
        rows.Add(new WeeklyMetric
        {
            Id = id,
            Category = cat,
            Metric = metric,
            Value = value is double v && !double.IsNaN(v) ? v.ToString("0.000", CultureInfo.InvariantCulture) : "-",
            Rating = Rate(rating),
            BasicRating = rating.ToString(CultureInfo.InvariantCulture),
            Trend = trend,
            VsIndustry = string.IsNullOrWhiteSpace(vs) ? "-" : vs,
            Weight = weight,
        });

    private static void Add(List<WeeklyMetric> rows, string id, string cat, string metric, int value, int rating, string trend, string vs, string weight) =>
        Add(rows, id, cat, metric, (double?)value, rating, trend, vs, weight);

    private static double Ohlson(FilingFacts f, double assets, double ni, double roa, double wc, double liab)
    {
        var ca = f.CurrentAssets is > 0 ? f.CurrentAssets.Value : 1.0;
        var cl = f.CurrentLiabilities ?? 0;
        var cfo = f.CashflowOps ?? 0;
        var priorNi = f.PriorNetIncome ?? 0;
        // ni2 is the change in net income scaled by the sum of the absolute values, so it stays
        // within -1..1. It is 0 when both years are zero.
        var ni2 = Math.Abs(ni) + Math.Abs(priorNi) == 0 ? 0 : (ni - priorNi) / (Math.Abs(ni) + Math.Abs(priorNi));
        var intw = ni < 0 ? 1 : 0;
        // Coefficients follow Ohlson's O-score. Missing or non-positive current assets divide by
        // 1, and the cash-flow term is zero when liabilities are zero.
        return -1.32 - 0.407 * Math.Log(assets) + 6.03 * liab / assets - 1.43 * wc / assets + 0.0757 * cl / ca
               - 1.72 * (liab > assets ? 1 : 0) - 2.37 * roa - 1.83 * (liab == 0 ? 0 : cfo / liab) + 0.285 * intw - 0.521 * ni2;
    }

    private static double Aqi(FilingFacts f, double assets)
    {
        var ppe = f.Ppe ?? 0;
        var prevTa = f.PriorTotalAssets ?? 0;
        var prevPpe = f.PriorPpe ?? 0;
        // AQI compares the current share of non-PPE assets with the prior share. It returns the
        // neutral 1 when a total or the prior share is zero.
        if (assets == 0 || prevTa == 0) return 1;
        var denom = 1 - prevPpe / prevTa;
        return denom != 0 ? (1 - ppe / assets) / denom : 1;
    }

    private static double? RatioOfRatios(double? a, double? b, double? c, double? d)
    {
        var x = Div(a, b);
        var y = Div(c, d);
        // Returns null when either ratio is missing or the second ratio is zero.
        return x is null || y is null or 0 ? null : x.Value / y.Value;
    }

    private static double? Div(double? a, double? b) => a is null || b is null or 0 ? null : a.Value / b.Value;
    private static double? Div(double a, double? b) => Div((double?)a, b);

    private static int Band(double? v, double good, double mid, bool lowerBetter) =>
        v is null ? 3 : lowerBetter ? (v <= good ? 1 : v <= mid ? 2 : 3) : (v >= good ? 1 : v >= mid ? 2 : 3);

    /// <summary>
    /// Example: a score of 0.33 is band 1 and 0.34 is band 2. A score above 0.66 is band 3.
    /// </summary>
    private static int ScoreBand(double score) => score <= 0.33 ? 1 : score <= 0.66 ? 2 : 3;
    private static string Rate(int s) => s switch { 3 => "3 (Risky)", 2 => "2 (Moderate)", 1 => "1 (Strong)", _ => "-" };
    private static double Min(double a, double b) => Math.Min(a, b);
    private static double Clamp(double v) => Math.Max(0, Math.Min(1, v));
    private static string F3(double v) => v.ToString("0.000", CultureInfo.InvariantCulture);
    private static string F3(double? v) => v is double x && !double.IsNaN(x) ? F3(x) : "-";

    private static double Variance(IReadOnlyList<double> values)
    {
        // Population variance, dividing by the count. Fewer than two values give 0.
        if (values.Count < 2) return 0;
        var m = values.Average();
        return values.Average(v => (v - m) * (v - m));
    }

    private static double? Cagr(IReadOnlyList<double> eps)
    {
        // Growth runs from the last element to the first. For example, [1.21, 1.1, 1.0] gives
        // 1.21^(1/2) - 1 = 0.1. A first value of zero gives -1.
        if (eps.Count < 2 || eps[^1] == 0 || eps[0] / eps[^1] < 0) return null;
        // A negative ratio would give NaN from Math.Pow, so it also returns null above.
        return Math.Pow(eps[0] / eps[^1], 1.0 / (eps.Count - 1)) - 1;
    }
}
