using JalteTo.Core.Files;

namespace JalteTo.Core.Historical;

/// <summary>
/// The pipeline ticker list, <c>Historical/batch_tickers.csv</c> under a data root, with a
/// ticker (or symbol) column. The first root that has the file wins.
/// </summary>
public static class WatchlistFile
{
    public const string FileName = "batch_tickers.csv";

    public static string? ActiveFile(IEnumerable<string> roots) =>
        roots.Where(r => !string.IsNullOrWhiteSpace(r))
            .Select(r => Path.Combine(r, "Historical", FileName))
            .FirstOrDefault(File.Exists);

    /// <summary>The file's tickers in file order, trimmed, upper-cased and de-duplicated; empty when there is no file.</summary>
    public static IReadOnlyList<string> Load(IEnumerable<string> roots)
    {
        var path = ActiveFile(roots);
        if (path is null) return [];
        return SimpleCsv.ReadRows(path)
            .Select(r => SimpleCsv.Text(r, "ticker", "symbol")?.Trim('"').ToUpperInvariant())
            .Where(t => !string.IsNullOrEmpty(t))
            .Select(t => t!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
