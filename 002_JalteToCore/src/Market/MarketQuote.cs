namespace JalteTo.Core.Market;

/// <summary>
/// One header market value (index, future, yield, coin), keyed by its instrument folder.
/// <see cref="AsOf"/> is the observation time; <see cref="Source"/> is "fmp", "yahoo" or "file".
/// </summary>
public sealed record MarketQuote(string Folder, string Symbol, decimal Price, decimal? Change, DateTime? AsOf, string Source);

/// <summary>
/// A header instrument: its data folder, its FMP symbol, and how its value is shown
/// (<see cref="Prefix"/> + value formatted with <see cref="Format"/> + <see cref="Suffix"/>).
/// </summary>
public sealed record MarketInstrument(
    string Folder,
    string Symbol,
    string DisplayName,
    string Description,
    string Prefix = "",
    string Format = "#,0.00",
    string Suffix = "");

/// <summary>The header instruments the app knows, in picker order.</summary>
public static class MarketInstruments
{
    public static readonly MarketInstrument[] All =
    [
        new("SP500", "^GSPC", "S&P 500", "S&P 500 index"),
        new("NASDAQ", "^IXIC", "Nasdaq", "Nasdaq Composite index"),
        new("DOW", "^DJI", "Dow", "Dow Jones Industrial Average"),
        new("RUT", "^RUT", "Russell", "Russell 2000 small caps"),
        new("VIX", "^VIX", "VIX", "CBOE volatility index"),
        new("TNX", "^TNX", "10Y", "US 10-year Treasury yield", Format: "0.000", Suffix: "%"),
        new("ES", "ESUSD", "ES", "S&P 500 E-mini futures"),
        new("NQ", "NQUSD", "NQ", "Nasdaq 100 E-mini futures"),
        new("RTY", "RTYUSD", "RTY", "Russell 2000 E-mini futures"),
        new("GOLD", "GCUSD", "Gold", "Gold futures", Prefix: "$"),
        new("OIL", "CLUSD", "Oil", "WTI crude oil futures", Prefix: "$"),
        new("BTC", "BTCUSD", "BTC", "Bitcoin", Prefix: "$", Format: "#,0"),
        new("ETH", "ETHUSD", "ETH", "Ethereum", Prefix: "$", Format: "#,0"),
    ];

    /// <summary>Folders shown when the header picker was never set.</summary>
    public static IEnumerable<string> Defaults => ["SP500", "NASDAQ", "DOW", "VIX", "TNX"];

    public static MarketInstrument? Find(string? folder) =>
        All.FirstOrDefault(i => string.Equals(i.Folder, folder?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>CME futures, which follow <see cref="FuturesHours"/> instead of the stock session.</summary>
    public static bool IsFutures(string? folder) => folder?.Trim().ToUpperInvariant() is "ES" or "NQ" or "RTY" or "GOLD" or "OIL";
}
