using System.Globalization;
using JalteTo.Core.Files;

namespace JalteTo.Core.Crypto;

/// <summary>
/// The crypto day's own candles, kept under the data root:
/// <c>{coin folder}/data/{yyyyMMdd}/current_data.csv</c>, where {yyyyMMdd}
/// is the crypto-day bucket key.
/// </summary>
public static class CryptoBarStore
{
    /// <summary>The coin's candles for one crypto day — every bar since the day's start (empty when none).</summary>
    public static IReadOnlyList<OhlcBar> Load(string dataRoot, string product, DateTimeOffset dayStart)
    {
        try
        {
            string path = PathFor(dataRoot, product, dayStart);
            // Bars before the day's start are filtered out, so a file holding earlier rows still
            // returns only this day.
            return File.Exists(path)
                ? SessionBars.FromRows(SimpleCsv.ReadRows(path)).Where(b => b.Time >= dayStart).ToList()
                : Array.Empty<OhlcBar>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return Array.Empty<OhlcBar>();
        }
    }

    /// <summary>Where one crypto day's candles live.</summary>
    public static string PathFor(string dataRoot, string product, DateTimeOffset dayStart)
        => Path.Combine(CryptoAsset.Folder(dataRoot, product), "data", dayStart.ToString("yyyyMMdd", CultureInfo.InvariantCulture), "current_data.csv");

    /// <summary>Overwrites that day's file (not appends): each poll refetches and folds in the bar still forming, and a rewrite heals any gap the last tick left.</summary>
    public static void Save(string dataRoot, string product, DateTimeOffset dayStart, IReadOnlyList<OhlcBar> bars)
    {
        // An empty bar list never overwrites an existing day file.
        if (bars.Count == 0 || string.IsNullOrWhiteSpace(dataRoot)) return;
        try
        {
            // The layout matches the daily history file. Here VWAP is written when a bar has it
            // and left blank otherwise.
            IEnumerable<IReadOnlyList<string>> rows = bars.OrderBy(b => b.Time).Select(b => (IReadOnlyList<string>)new[]
            {
                b.Time.ToString("yyyy-MM-dd HH:mm:sszzz", CultureInfo.InvariantCulture),
                Number(b.Open), Number(b.High), Number(b.Low), Number(b.Close), Number(b.Volume), b.Vwap is { } v ? Number(v) : ""
            });
            SimpleCsv.Write(PathFor(dataRoot, product, dayStart),
                new[] { "Date", "Open", "High", "Low", "Close", "Volume", "VWAP" }, rows);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* read-only root -> drive off memory */ }
    }

    internal static string Number(decimal v) => v.ToString("0.##########", CultureInfo.InvariantCulture);
}
