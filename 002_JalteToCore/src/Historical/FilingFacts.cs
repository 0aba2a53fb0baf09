namespace JalteTo.Core.Historical;

/// <summary>
/// Inputs assembled by the weekly build: income and balance-sheet levels from SEC
/// XBRL (dei / us-gaap), plus price-side facts from the upstream equity profile. Every
/// field is optional so partial filings still score.
/// </summary>
public sealed class FilingFacts
{
    // Income statement
    public double? NetIncome { get; init; }
    /// <summary>
    /// Prior values are the previous period's figure for the field just above, kept for
    /// year-over-year comparisons.
    /// </summary>
    public double? PriorNetIncome { get; init; }
    public double? Revenue { get; init; }
    public double? PriorRevenue { get; init; }
    public double? GrossProfit { get; init; }
    public double? PriorGrossProfit { get; init; }
    public double? Rd { get; init; }
    /// <summary>Latest annual diluted EPS.</summary>
    public double? Eps { get; init; }

    public double? Sga { get; init; }
    public double? PriorSga { get; init; }
    public double? Depreciation { get; init; }
    public double? PriorDepreciation { get; init; }

    // Cash flow / ratios
    public double? CashflowOps { get; init; }
    public double? PriorCashflowOps { get; init; }
    public double? Capex { get; init; }

    // Balance sheet
    public double? TotalAssets { get; init; }
    public double? PriorTotalAssets { get; init; }
    public double? TotalEquity { get; init; }
    public double? TotalDebt { get; init; }
    public double? TotalLiabilities { get; init; }
    public double? PriorTotalLiabilities { get; init; }
    public double? CurrentAssets { get; init; }
    public double? CurrentLiabilities { get; init; }
    public double? Receivables { get; init; }
    public double? PriorReceivables { get; init; }
    public double? Ppe { get; init; }
    public double? PriorPpe { get; init; }
    public double? WorkingCapital { get; init; }
    /// <summary>
    /// This is the only fact that can be set after construction; every other field is init-only.
    /// </summary>
    public double? RetainedEarnings { get; set; }

    /// <summary>Earnings before interest and taxes, if disclosed directly.</summary>
    public double? Ebit { get; init; }

    // Table level facts
    public double? MarketCap { get; init; }
    public double? Price { get; init; }
    public double? AvgVolume { get; init; }
    public double? Beta { get; init; }
    public double? LastDividend { get; init; }
    /// <summary>
    /// A ratio, not a dollar amount; the dollar figure is PublicFloatUsd.
    /// </summary>
    public double? FreeFloat { get; init; }
    public double? RevenueGrowth { get; init; }
    public double? EpsGrowth { get; init; }

    /// <summary>Shares outstanding.</summary>
    public double? SharesOut { get; init; }

    /// <summary>The stock's tradable float in dollars. Not FreeFloat, which is a ratio.</summary>
    public double? PublicFloatUsd { get; init; }

    /// <summary>Quarterly EPS values.</summary>
    public IReadOnlyList<double> EpsList { get; init; } = Array.Empty<double>();

    /// <summary>Industry averages used for comparisons. Defaults are neutral.</summary>
    public double IndustryLeverage { get; init; } = 0.5;

    /// <summary>
    /// These defaults are used when no industry figure is supplied.
    /// </summary>
    public double IndustryEbit { get; init; } = 0.1;
    public double IndustrySloan { get; init; } = 0.05;

    /// <summary>Whether the distress scores are left blank for this issuer.</summary>
    public bool SkipDistressScores { get; init; }
}
