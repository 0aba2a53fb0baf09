/*
 * Loads FilingFacts from FMP. LoadAsync makes five sequential throttled GETs: two annual income,
 * balance-sheet and cash-flow statements, eight quarterly income statements and the profile. Each
 * answer becomes an array of cloned JSON rows. V reads row 0 as the current year and row 1 as the
 * prior one, trying alternate field names in order. Growth is shared with EdgarFacts.
 */
using System.Text.Json;

namespace JalteTo.Core.Historical;

/// <summary>
/// Filing facts from FMP's statements (two latest annual income, balance-sheet and cash-flow
/// statements, eight quarters of EPS) and the company profile. Every call goes through
/// <see cref="FmpThrottle"/>.
/// </summary>
public static class FmpFilings
{
    /// <summary>
    /// Get appends the endpoint path and query to this root.
    /// </summary>
    public const string BaseUrl = "https://financialmodelingprep.com/stable/";

    public static async Task<FilingFacts> LoadAsync(HttpClient http, string ticker, string key, CancellationToken cancellationToken)
    {
        // Clone keeps the elements valid after the document is disposed. A non-array answer
        // becomes an empty array, so every value read from it is null.
        async Task<JsonElement[]> Get(string path, string query)
        {
            var url = $"{BaseUrl}{path}?symbol={Uri.EscapeDataString(ticker)}{query}&apikey={Uri.EscapeDataString(key)}";
            var json = await FmpThrottle.GetStringAsync(http, url, cancellationToken).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToArray()
                : [];
        }

        // An HTTP error thrown by the throttle escapes LoadAsync, so no partial facts are
        // returned.
        var income = await Get("income-statement", "&limit=2").ConfigureAwait(false);
        var balance = await Get("balance-sheet-statement", "&limit=2").ConfigureAwait(false);
        var cash = await Get("cash-flow-statement", "&limit=2").ConfigureAwait(false);
        var quarters = await Get("income-statement", "&period=quarter&limit=8").ConfigureAwait(false);
        var profile = await Get("profile", "").ConfigureAwait(false);

        // Index 0 is the latest statement and 1 the prior one. The profile is read only at row 0.
        double? I(int i, params string[] names) => V(income, i, names);
        double? B(int i, params string[] names) => V(balance, i, names);
        double? C(int i, params string[] names) => V(cash, i, names);
        double? P(params string[] names) => V(profile, 0, names);

        // Field-name variants are tried in order, and the first numeric one wins.
        var eps = I(0, "epsDiluted", "epsdiluted", "eps");
        var priorEps = I(1, "epsDiluted", "epsdiluted", "eps");
        var revenue = I(0, "revenue");
        var priorRevenue = I(1, "revenue");
        var ca = B(0, "totalCurrentAssets");
        var cl = B(0, "totalCurrentLiabilities");
        // Quarters without a numeric EPS are dropped by OfType, so EpsList can hold fewer than
        // eight values.
        return new FilingFacts
        {
            NetIncome = I(0, "netIncome"), PriorNetIncome = I(1, "netIncome"),
            Revenue = revenue, PriorRevenue = priorRevenue,
            GrossProfit = I(0, "grossProfit"), PriorGrossProfit = I(1, "grossProfit"),
            Rd = I(0, "researchAndDevelopmentExpenses"),
            Eps = eps,
            Sga = I(0, "sellingGeneralAndAdministrativeExpenses"), PriorSga = I(1, "sellingGeneralAndAdministrativeExpenses"),
            Depreciation = I(0, "depreciationAndAmortization"), PriorDepreciation = I(1, "depreciationAndAmortization"),
            Ebit = I(0, "ebit", "operatingIncome"),
            CashflowOps = C(0, "operatingCashFlow", "netCashProvidedByOperatingActivities"),
            PriorCashflowOps = C(1, "operatingCashFlow", "netCashProvidedByOperatingActivities"),
            Capex = C(0, "capitalExpenditure"),
            TotalAssets = B(0, "totalAssets"), PriorTotalAssets = B(1, "totalAssets"),
            TotalEquity = B(0, "totalStockholdersEquity", "totalEquity"),
            TotalDebt = B(0, "totalDebt"),
            TotalLiabilities = B(0, "totalLiabilities"), PriorTotalLiabilities = B(1, "totalLiabilities"),
            CurrentAssets = ca, CurrentLiabilities = cl,
            WorkingCapital = ca - cl,
            Receivables = B(0, "netReceivables"), PriorReceivables = B(1, "netReceivables"),
            Ppe = B(0, "propertyPlantEquipmentNet"), PriorPpe = B(1, "propertyPlantEquipmentNet"),
            RetainedEarnings = B(0, "retainedEarnings"),
            MarketCap = P("marketCap", "mktCap"),
            Price = P("price"),
            AvgVolume = P("averageVolume", "volAvg"),
            Beta = P("beta"),
            LastDividend = P("lastDividend", "lastDiv"),
            RevenueGrowth = Growth(revenue, priorRevenue),
            EpsGrowth = Growth(eps, priorEps),
            EpsList = quarters.Select(q => V([q], 0, "epsDiluted", "epsdiluted", "eps")).OfType<double>().ToList(),
        };
    }

    /// <summary>FMP reports a missing retained-earnings figure as blank or zero.</summary>
    public static bool MissingRetained(double? retained) => retained is null or 0;

    /// <summary>
    /// Relative change against the absolute prior. Now 120 and prior -100 gives 2.2. A null input
    /// or a prior of 0 gives null.
    /// </summary>
    internal static double? Growth(double? now, double? prior) =>
        now is { } n && prior is { } p && p != 0 ? (n - p) / Math.Abs(p) : null;

    private static double? V(JsonElement[] rows, int index, params string[] names)
    {
        // An index past the end or a non-object row gives null, so a one-year answer leaves every
        // prior figure null.
        if (index >= rows.Length || rows[index].ValueKind != JsonValueKind.Object) return null;
        foreach (var name in names)
            if (rows[index].TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number)
                return e.GetDouble();
        return null;
    }
}
