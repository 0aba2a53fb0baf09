namespace JalteTo.Core.Historical;

/// <summary>Daily OHLCV with optional adjusted close.</summary>
public readonly record struct HistoricalDailyBar(
    DateTime Date,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    decimal Volume,
    decimal? AdjClose = null)
{
    /// <summary>
    /// Returns use the adjusted close when present, otherwise the raw close, so splits and
    /// dividends are taken into account only when the source supplies an adjusted value.
    /// </summary>
    public decimal ReturnClose => AdjClose ?? Close;
}

/// <summary>Prior calendar year: correlation, beta, and alpha vs ^GSPC (C1, C3, C5).</summary>
public readonly record struct HistoricalCorrelation(
    double Corr,
    double Beta,
    double AlphaPct,
    int Days,
    int Year);
