/*
 * Saves and loads daily quote CSV files laid out as root/folder/data/yyyyMMdd/historical_data.csv,
 * one per instrument and day. Save writes a header plus a single row. Load walks the roots
 * produced by CandidateRoots and, for each instrument in MarketInstruments.All, finds the newest
 * dated file via FindLatestPath and parses it with TryRead. A root listed earlier wins for any
 * instrument it covers. Missing files, unparsable rows and I/O or permission errors yield null
 * rather than an exception.
 */
using System.Globalization;

namespace JalteTo.Core.Market;

/// <summary>
/// Market quotes stored on disk. Each supported instrument gets dated folders under the data root,
/// with one <c>historical_data.csv</c> per day.
/// </summary>
public static class MarketQuoteFiles
{
    public const string FileName = "historical_data.csv";

    /// <summary>
    /// The roots to search for quote files: the resolved folder, trimmed, if it is not blank.
    /// </summary>
    public static IReadOnlyList<string> CandidateRoots(string resolvedFolder)
    {
        var list = new List<string>();
        Add(list, resolvedFolder);
        return list;
    }

    /// <summary>Indices/commodities: one instrument per <see cref="MarketInstruments.All"/> symbol folder.</summary>
    public static IReadOnlyDictionary<string, MarketQuote> Load(IEnumerable<string> roots)
    {
        // Quotes are keyed by instrument folder, ignoring case, so a folder is filled at most once
        // across all roots.
        var result = new Dictionary<string, MarketQuote>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
            foreach (var instrument in MarketInstruments.All)
            {
                // Skipping folders already found makes the first root that has a quote for an
                // instrument take precedence over later ones.
                if (result.ContainsKey(instrument.Folder)) continue;
                var quote = TryReadLatest(root, instrument.Folder);
                if (quote is not null) result[instrument.Folder] = quote;
            }
            // Once every instrument has a quote, the remaining roots are not searched.
            if (result.Count == MarketInstruments.All.Length) break;
        }
        return result;
    }

    /// <summary>
    /// Writes <c>workspace/{Folder}/data/{yyyyMMdd}/historical_data.csv</c> (local calendar day). Returns the path written.
    /// </summary>
    public static string Save(string dataRoot, MarketQuote quote, DateTime? day = null)
    {
        // Without a day, today's local date names the folder, for example 20240105.
        var wall = day ?? DateTime.Now;
        var folder = Path.Combine(dataRoot, quote.Folder, "data", wall.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, FileName);
        // Commas are stripped from the symbol so the row still splits into exactly three fields.
        var symbol = quote.Symbol.Replace(",", "", StringComparison.Ordinal);
        // A null change leaves the last field empty, giving a row like "ABC,101.5,", which TryRead
        // reads back as no change.
        var line = string.Concat(symbol, ",", quote.Price.ToString(CultureInfo.InvariantCulture), ",", quote.Change?.ToString(CultureInfo.InvariantCulture));
        File.WriteAllText(path, "symbol,price,change" + Environment.NewLine + line + Environment.NewLine);
        return path;
    }

    public static MarketQuote? TryReadLatest(string dataRoot, string folder)
    {
        var path = FindLatestPath(dataRoot, folder);
        return path is null ? null : TryRead(path, folder);
    }

    /// <summary>
    /// Returns today's file if it exists; otherwise it returns the file in the newest eight-digit
    /// dated subfolder that actually contains one, or null.
    /// </summary>
    public static string? FindLatestPath(string dataRoot, string folder)
    {
        var direct = Path.Combine(dataRoot, folder, "data", DateTime.Now.ToString("yyyyMMdd"), FileName);
        if (File.Exists(direct)) return direct;

        var dataDir = Path.Combine(dataRoot, folder, "data");
        if (!Directory.Exists(dataDir)) return null;

        string? best = null;
        // Starting from an empty stamp, the first valid folder name always compares greater and is
        // taken.
        var bestStamp = string.Empty;
        foreach (var sub in Directory.EnumerateDirectories(dataDir))
        {
            var name = Path.GetFileName(sub);
            if (name.Length != 8 || !name.All(char.IsDigit)) continue;
            // For fixed-width yyyyMMdd names, ordinal order matches date order, so 20240105 beats
            // 20231231; folders that are not newer are skipped.
            if (string.CompareOrdinal(name, bestStamp) <= 0) continue;
            var candidate = Path.Combine(sub, FileName);
            if (!File.Exists(candidate)) continue;
            bestStamp = name;
            best = candidate;
        }
        return best;
    }

    public static MarketQuote? TryRead(string path, string folder)
    {
        try
        {
            var lines = File.ReadAllLines(path);
            // A header plus at least one data line is required.
            if (lines.Length < 2) return null;

            var header = SplitCsv(lines[0]);
            var priceIdx = IndexOf(header, "price");
            if (priceIdx < 0) return null;
            var symbolIdx = IndexOf(header, "symbol");
            var changeIdx = IndexOf(header, "change");

            string[]? row = null;
            // The newest row is taken to be the last non-blank line after the header.
            for (var i = lines.Length - 1; i >= 1; i--)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                row = SplitCsv(lines[i]);
                break;
            }
            if (row is null || priceIdx >= row.Length) return null;

            // Prices that fail to parse, or are zero or negative, reject the whole file.
            if (!decimal.TryParse(row[priceIdx], NumberStyles.Number, CultureInfo.InvariantCulture, out var price)
                || price <= 0m)
            {
                return null;
            }

            decimal? change = null;
            if (changeIdx >= 0 && changeIdx < row.Length
                && decimal.TryParse(row[changeIdx], NumberStyles.Number, CultureInfo.InvariantCulture, out var ch))
            {
                change = ch;
            }

            // When there is no symbol column, the folder name stands in as the symbol.
            var symbol = symbolIdx >= 0 && symbolIdx < row.Length ? row[symbolIdx].Trim() : folder;
            // The observation time is the file's last write time, not a date read from its
            // contents.
            var observed = File.GetLastWriteTime(path);
            return new MarketQuote(folder, symbol, price, change, observed, "file");
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Header names are matched after trimming and ignoring case; -1 means the column is absent.
    /// </summary>
    private static int IndexOf(string[] header, string name)
    {
        for (var i = 0; i < header.Length; i++)
        {
            if (string.Equals(header[i].Trim(), name, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Splits a CSV line preserving explicit empty fields and trimming each one.
    /// </summary>
    private static string[] SplitCsv(string line) => line.Split(',').Select(s => s.Trim()).ToArray();

    private static void Add(List<string> list, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var trimmed = path.Trim();
        // Duplicate paths that differ only in case are added once.
        if (list.Any(p => string.Equals(p, trimmed, StringComparison.OrdinalIgnoreCase))) return;
        list.Add(trimmed);
    }
}
