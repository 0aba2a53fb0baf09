/*
 * Turns an SEC companyfacts JSON document into FilingFacts. The local Annual helper tries tags in
 * order and returns the latest and prior full-year values from the first tag with qualifying
 * facts. Facts flattens every unit array of one concept into records, skipping entries without a
 * numeric value or a parsable end date. WithMarket takes a finished FilingFacts and returns a copy
 * with price, volume, market cap and free float set.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalteTo.Core.Historical;

/// <summary>
/// Filing facts from an SEC companyfacts document (us-gaap and dei). Annual figures come from
/// 10-K full-year facts, the latest and the prior fiscal year by period end; the EPS list from
/// quarterly (about 90-day) diluted EPS, newest first.
/// </summary>
public static class EdgarFacts
{
    /// <summary>
    /// Filed stays a string and is compared ordinally to choose between restatements.
    /// </summary>
    private sealed record Fact(DateTime End, DateTime? Start, double Val, string Form, string Filed);

    public static FilingFacts ToFilingFacts(string json, int? sic = null)
    {
        using var doc = JsonDocument.Parse(json);
        // Without a "facts" object the element is default (Undefined). Facts then yields nothing,
        // and every figure comes out null.
        var facts = doc.RootElement.TryGetProperty("facts", out var f) ? f : default;

        double?[] Annual(params string[] tags)
        {
            foreach (var tag in tags)
            {
                // The filter keeps 10-K forms (10-K/A also matches the prefix) with a 300 to 400
                // day span, or no start at all, as balance-sheet facts have. For each period end
                // it keeps the latest-filed entry, then takes the two newest ends.
                var list = Facts(facts, "us-gaap", tag)
                    .Where(x => x.Form.StartsWith("10-K", StringComparison.Ordinal)
                                && (x.Start is null || (x.End - x.Start.Value).TotalDays is > 300 and < 400))
                    .GroupBy(x => x.End).Select(g => g.OrderBy(x => x.Filed, StringComparer.Ordinal).Last())
                    .OrderByDescending(x => x.End).Take(2).Select(x => (double?)x.Val).ToList();
                // Tags are not mixed: the first tag with any match supplies both years, and the
                // prior year is null if that tag has only one.
                if (list.Count > 0) return [list[0], list.Count > 1 ? list[1] : null];
            }
            return [null, null];
        }
        // Ignores form and duration and takes the fact with the latest end.
        double? Latest(string ns, string tag) => Facts(facts, ns, tag).OrderBy(x => x.End).LastOrDefault()?.Val;

        var ni = Annual("NetIncomeLoss");
        var rev = Annual("Revenues", "RevenueFromContractWithCustomerExcludingAssessedTax", "SalesRevenueNet");
        var gp = Annual("GrossProfit");
        var eps = Annual("EarningsPerShareDiluted", "EarningsPerShareBasic");
        var sga = Annual("SellingGeneralAndAdministrativeExpense");
        var dep = Annual("DepreciationDepletionAndAmortization", "DepreciationAndAmortization", "Depreciation");
        var cfo = Annual("NetCashProvidedByUsedInOperatingActivities");
        var capex = Annual("PaymentsToAcquirePropertyPlantAndEquipment");
        var assets = Annual("Assets");
        var liab = Annual("Liabilities");
        var ca = Annual("AssetsCurrent");
        var cl = Annual("LiabilitiesCurrent");
        var rec = Annual("AccountsReceivableNetCurrent");
        var ppe = Annual("PropertyPlantAndEquipmentNet");
        // Uses any form with an 80 to 100 day span and needs a start date. It keeps one value per
        // end and at most eight, newest first.
        var quarterlyEps = Facts(facts, "us-gaap", "EarningsPerShareDiluted")
            .Where(x => x.Start is { } s && (x.End - s).TotalDays is > 80 and < 100)
            .GroupBy(x => x.End).Select(g => g.OrderBy(x => x.Filed, StringComparer.Ordinal).Last())
            .OrderByDescending(x => x.End).Take(8).Select(x => x.Val).ToList();

        // Capex is negated because the tag holds payments. WorkingCapital is null when either side
        // is null. Growth divides by the absolute prior, so a prior of 0 gives null.
        return new FilingFacts
        {
            NetIncome = ni[0], PriorNetIncome = ni[1],
            Revenue = rev[0], PriorRevenue = rev[1],
            GrossProfit = gp[0], PriorGrossProfit = gp[1],
            Rd = Annual("ResearchAndDevelopmentExpense")[0],
            Eps = eps[0],
            Sga = sga[0], PriorSga = sga[1],
            Depreciation = dep[0], PriorDepreciation = dep[1],
            CashflowOps = cfo[0], PriorCashflowOps = cfo[1],
            Capex = -capex[0],
            TotalAssets = assets[0], PriorTotalAssets = assets[1],
            TotalEquity = Annual("StockholdersEquity")[0],
            TotalDebt = Annual("LongTermDebt", "LongTermDebtNoncurrent")[0],
            TotalLiabilities = liab[0], PriorTotalLiabilities = liab[1],
            CurrentAssets = ca[0], CurrentLiabilities = cl[0],
            WorkingCapital = ca[0] - cl[0],
            Receivables = rec[0], PriorReceivables = rec[1],
            Ppe = ppe[0], PriorPpe = ppe[1],
            RetainedEarnings = Annual("RetainedEarningsAccumulatedDeficit")[0],
            Ebit = Annual("OperatingIncomeLoss")[0],
            LastDividend = Annual("CommonStockDividendsPerShareDeclared")[0],
            RevenueGrowth = FmpFilings.Growth(rev[0], rev[1]),
            EpsGrowth = FmpFilings.Growth(eps[0], eps[1]),
            SharesOut = Latest("dei", "EntityCommonStockSharesOutstanding"),
            PublicFloatUsd = Latest("dei", "EntityPublicFloat"),
            EpsList = quarterlyEps,
            // Banks, insurers and other finance issuers (SIC 6000–6799): distress scores don't apply.
            SkipDistressScores = sic is >= 6000 and < 6800,
        };
    }

    /// <summary>
    /// Adds the market side: price and average volume, market cap from shares outstanding, and
    /// free float as a percent of market cap (from the public float).
    /// </summary>
    public static FilingFacts WithMarket(FilingFacts facts, double? price, double? avgVolume)
    {
        // The record is round-tripped through a JsonNode to set four properties, so the caller
        // gets a new instance and the input is left unchanged.
        var node = JsonSerializer.SerializeToNode(facts)!.AsObject();
        // Null when either price or shares is null.
        double? cap = price * facts.SharesOut;
        node[nameof(FilingFacts.Price)] = price;
        node[nameof(FilingFacts.AvgVolume)] = avgVolume;
        node[nameof(FilingFacts.MarketCap)] = cap;
        // Free float is a percent capped at 100. A public float of 800M against a cap of 1,000M
        // gives 80. It is null when cap is null or not above zero, or when there is no float.
        node[nameof(FilingFacts.FreeFloat)] = cap is > 0 && facts.PublicFloatUsd is { } pf ? Math.Min(100, pf / cap.Value * 100) : null;
        return node.Deserialize<FilingFacts>()!;
    }

    private static IEnumerable<Fact> Facts(JsonElement facts, string ns, string tag)
    {
        // A missing namespace, tag or "units" node yields an empty sequence rather than throwing.
        if (facts.ValueKind != JsonValueKind.Object || !facts.TryGetProperty(ns, out var space)
            || !space.TryGetProperty(tag, out var concept) || !concept.TryGetProperty("units", out var units))
            yield break;
        // Entries from every unit key are merged into one sequence.
        foreach (var unit in units.EnumerateObject())
            foreach (var e in unit.Value.EnumerateArray())
            {
                if (!e.TryGetProperty("val", out var v) || v.ValueKind != JsonValueKind.Number
                    || !e.TryGetProperty("end", out var end) || !DateTime.TryParse(end.GetString(), out var endAt))
                    continue;
                // An unparsable start becomes null. Annual then treats the entry as instant, and
                // the quarterly EPS filter drops it.
                DateTime? start = e.TryGetProperty("start", out var s) && DateTime.TryParse(s.GetString(), out var st) ? st : null;
                yield return new Fact(endAt, start, v.GetDouble(),
                    e.TryGetProperty("form", out var form) ? form.GetString() ?? "" : "",
                    e.TryGetProperty("filed", out var filed) ? filed.GetString() ?? "" : "");
            }
    }
}
