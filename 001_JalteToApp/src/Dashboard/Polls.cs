using System;
using System.Globalization;
using System.IO;
using System.Text;
using JalteTo.Core.Display;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The price-poll diary: one CSV row per finished (or freed) quote poll in
/// <c>polls_yyyyMMdd.csv</c> under <see cref="DataFolder"/>, by the Eastern day. Without a data
/// folder nothing is written. Writing never throws.
/// </summary>
public static class Polls
{
    public const string CsvHeader = "time_et,feed,outcome,ms,asked,got,moved,newest_quote_et,stalled,note";

    private static readonly object Gate = new();

    /// <summary>The day files' folder (the data root); null turns the diary off.</summary>
    public static string? DataFolder { get; set; }

    public static string FilePath(string dataRoot, DateOnly day) =>
        Path.Combine(dataRoot, "polls_" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv");

    /// <summary>Append one poll: its feed, outcome ("ok", "partial", "failed", "timeout", "late",
    /// "hung-reset" …), time taken, symbols asked, quotes got, prices that moved, the newest quote
    /// time, whether the feed was stalled, and a note.</summary>
    public static void Poll(DateTimeOffset at, string feed, string outcome, long ms, int asked, int got, int moved,
        DateTimeOffset? newestQuote, bool stalled, string? note)
    {
        var root = DataFolder;
        if (string.IsNullOrWhiteSpace(root)) return;
        var et = TimeZoneInfo.ConvertTime(at, MarketClock.Eastern);
        var row = new StringBuilder()
            .Append(et.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append(',')
            .Append(Field(feed)).Append(',').Append(Field(outcome)).Append(',')
            .Append(ms.ToString(CultureInfo.InvariantCulture)).Append(',')
            .Append(asked.ToString(CultureInfo.InvariantCulture)).Append(',')
            .Append(got.ToString(CultureInfo.InvariantCulture)).Append(',')
            .Append(moved.ToString(CultureInfo.InvariantCulture)).Append(',')
            .Append(newestQuote is { } q ? TimeZoneInfo.ConvertTime(q, MarketClock.Eastern).ToString("HH:mm:ss", CultureInfo.InvariantCulture) : "")
            .Append(',').Append(stalled ? "1" : "0").Append(',').Append(Field(note)).Append('\n');
        try
        {
            var path = FilePath(root, DateOnly.FromDateTime(et.DateTime));
            lock (Gate)
            {
                // The header goes only onto a new file.
                File.AppendAllText(path, (File.Exists(path) ? "" : CsvHeader + "\n") + row);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Commas, quotes and line breaks in free text are quoted CSV-style.</summary>
    private static string Field(string? s)
    {
        s ??= "";
        return s.IndexOfAny([',', '"', '\n', '\r']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
