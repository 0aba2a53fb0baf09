using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JalteTo.Core.Files;
using JalteTo.Core.Swing;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The swing bars kept between runs: <c>swing_bars/{SYMBOL}_h1.csv</c> and <c>_d1.csv</c> under the
/// data root, in the daily-history layout (Date, Open, High, Low, Close, Volume). Stock bars are
/// stamped in Eastern time, crypto bars in UTC, as <see cref="SwingSeries"/> expects.
/// </summary>
public static class SwingBarStore
{
    public static string Folder(string dataRoot) => Path.Combine(dataRoot ?? "", "swing_bars");

    /// <summary>One symbol's file for a timeframe ("h1" or "d1"); characters a file name can't hold become "_".</summary>
    public static string PathFor(string dataRoot, string symbol, string tf)
    {
        var safe = new string((symbol ?? "").Trim().ToUpperInvariant()
            .Select(c => char.IsLetterOrDigit(c) || c is '-' or '.' ? c : '_').ToArray());
        return Path.Combine(Folder(dataRoot), safe + "_" + tf + ".csv");
    }

    /// <summary>The saved bars as a series; empty when none are saved or the files can't be read.</summary>
    public static SwingSeries LoadSeries(string dataRoot, string symbol, bool isCrypto)
        => new(symbol, isCrypto, Load(PathFor(dataRoot, symbol, "h1")), Load(PathFor(dataRoot, symbol, "d1")));

    /// <summary>Overwrite the symbol's files with the series' bars. A read-only folder is skipped.</summary>
    public static void Save(string dataRoot, SwingSeries series)
    {
        if (string.IsNullOrWhiteSpace(dataRoot)) return;
        try
        {
            Write(PathFor(dataRoot, series.Symbol, "h1"), series.H1);
            Write(PathFor(dataRoot, series.Symbol, "d1"), series.D1);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static IReadOnlyList<OhlcBar> Load(string path)
    {
        try
        {
            return File.Exists(path) ? SessionBars.FromRows(SimpleCsv.ReadRows(path)) : Array.Empty<OhlcBar>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            return Array.Empty<OhlcBar>();
        }
    }

    private static void Write(string path, IReadOnlyList<OhlcBar> bars)
    {
        if (bars.Count == 0) return;
        SimpleCsv.Write(path, ["Date", "Open", "High", "Low", "Close", "Volume"],
            bars.Select(b => (IReadOnlyList<string>)
            [
                b.Time.ToString("yyyy-MM-dd HH:mm:sszzz", CultureInfo.InvariantCulture),
                N(b.Open), N(b.High), N(b.Low), N(b.Close), N(b.Volume),
            ]));
    }

    private static string N(decimal v) => v.ToString("0.##########", CultureInfo.InvariantCulture);
}
