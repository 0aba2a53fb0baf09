using System.Globalization;
using System.Text;

namespace JalteTo.Core.Market;

/// <summary>The status-strip line for a realtime feed that cannot be polled.</summary>
public static class RealtimeQuoteStatus
{
    public static string MissingCredentials(string feed) => $"{feed} realtime is on but its key is missing — add it in Data feeds.";

    public static string Unreachable(string feed) => $"{feed} did not answer — prices may be stale.";
}

/// <summary>
/// Side-by-side realtime prices per symbol (the polled feed, FMP, Alpaca, Tiingo) appended to a
/// daily CSV, with a companion log of the fetch errors, so the feeds can be compared afterwards.
/// </summary>
public static class RealtimeCompareLog
{
    public const string Header = "time_utc,symbol,ui_feed,ui,fmp,alpaca,tiingo";

    public static string FilePath(string dataRoot, DateTime utc) =>
        Path.Combine(dataRoot, "realtime_compare_" + utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv");

    public static string ErrorPath(string dataRoot, DateTime utc) =>
        Path.Combine(dataRoot, "realtime_compare_errors_" + utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");

    /// <summary>One CSV row; a source without a price leaves its cell empty.</summary>
    public static IReadOnlyList<string> Row(DateTime utc, string symbol, string uiFeed, decimal? ui, decimal? fmp, decimal? alpaca, decimal? tiingo) =>
    [
        utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), symbol, uiFeed,
        Cell(ui), Cell(fmp), Cell(alpaca), Cell(tiingo),
    ];

    /// <summary>Appends the rows, writing the header first on a new file.</summary>
    public static void Append(string path, IEnumerable<IReadOnlyList<string>> rows)
    {
        var sb = new StringBuilder();
        if (!File.Exists(path)) sb.Append(Header).Append('\n');
        foreach (var row in rows) sb.Append(string.Join(",", row.Select(c => c.Replace(",", " ", StringComparison.Ordinal)))).Append('\n');
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, sb.ToString());
    }

    /// <summary>One timestamped line per error; nothing is written when there were none.</summary>
    public static void AppendErrors(string path, DateTime utc, IReadOnlyList<string> errors)
    {
        if (errors.Count == 0) return;
        var stamp = utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllLines(path, errors.Select(e => stamp + " " + e.Replace('\n', ' ')));
    }

    private static string Cell(decimal? v) => v?.ToString(CultureInfo.InvariantCulture) ?? "";
}
