using System.Globalization;

namespace JalteTo.Core.Market;

/// <summary>
/// Today's S&amp;P 500 move and the up/down market gate setups and cubes pass before they
/// fire. Inside a <see cref="SimClock"/> scope the replayed move stands in for the live one.
/// </summary>
public static class MarketMood
{
    /// <summary>The instrument folder whose quote measures the mood.</summary>
    public const string Benchmark = "SP500";

    private static decimal? _pct;
    private static DateTimeOffset? _at;

    /// <summary>Today's change in percent; null when unknown.</summary>
    public static decimal? ChangePct => SimClock.Active ? SimClock.MarketPct : _pct;

    /// <summary>"up" or "down" for today's move; null when flat or unknown.</summary>
    public static string? Direction => ChangePct switch
    {
        > 0m => "up",
        < 0m => "down",
        _ => null,
    };

    public static void Set(decimal? changePct, DateTimeOffset at) => (_pct, _at) = (changePct, at);

    public static void Clear() => (_pct, _at) = (null, null);

    /// <summary>Whether an instrument's quote sets the mood.</summary>
    public static bool Measures(string folder) => string.Equals(folder, Benchmark, StringComparison.OrdinalIgnoreCase);

    /// <summary>The move a quote carries, in percent.</summary>
    public static decimal? PctOf(MarketQuote quote) => quote.Change;

    /// <summary>Now's move in words, e.g. "up 0.42% (10:31)".</summary>
    public static string Describe() => ChangePct is not { } p
        ? "unknown"
        : (p > 0 ? "up " : p < 0 ? "down " : "flat ") + Math.Abs(p).ToString("0.00", CultureInfo.InvariantCulture) + "%"
          + (!SimClock.Active && _at is { } at ? " (" + at.ToString("h:mm", CultureInfo.InvariantCulture) + ")" : "");

    /// <summary>No gate (Ignore, or a value this version doesn't know) becomes null.</summary>
    public static MarketFilter? Normalize(MarketFilter? filter) =>
        filter is MarketFilter.Up or MarketFilter.Down ? filter : null;

    /// <summary>An up or down gate passes only on a day moving that way; no gate always passes.</summary>
    public static bool Allows(MarketFilter? filter) => Normalize(filter) switch
    {
        MarketFilter.Up => Direction == "up",
        MarketFilter.Down => Direction == "down",
        _ => true,
    };

    public static string Label(MarketFilter filter) => Normalize(filter) switch
    {
        MarketFilter.Up => "S&P 500 up",
        MarketFilter.Down => "S&P 500 down",
        _ => "Any market",
    };
}
