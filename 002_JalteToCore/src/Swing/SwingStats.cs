using System.Globalization;
using JalteTo.Core.Files;

namespace JalteTo.Core.Swing;

/// <summary>A history summary for a condition: opens, how many reached target first, symbols checked, and text.</summary>
public sealed record SwingCheck(int Met, int Followed, int Symbols, string Text);

/// <summary>
/// Counts how often a condition would have been met over your recent bars, using the same
/// tracker test as the live one, swept bar by bar.
/// </summary>
public static class SwingStats
{
    /// <summary>Met X× in the last N days on your symbols — how many opens (false→true) there
    /// were across crypto and stock series, and how many reached the target first. Pure; the
    /// optional btc/spx series are passed through to the tracker.</summary>
    public static SwingCheck Check(
        SwingCondition c, SwingCube cube,
        IReadOnlyList<SwingSeries> series, DateTimeOffset now,
        int days = 90, SwingSeries? btc = null, SwingSeries? spx = null)
    {
        // A null input reads the same as having no bars.
        if (c == null || cube == null || series == null)
            return new SwingCheck(0, 0, 0, "No bars yet for a history check");
        var byId = SwingCatalog.Find(c.Id);
        // A day count of zero or below becomes one.
        days = Math.Max(1, days);
        var start = now.AddDays(-days);

        int met = 0, reached = 0, symbols = 0;
        bool anyCrypto = false, anyStock = false;
        foreach (var s in series)
        {
            if (s == null || !cube.AppliesToSymbol(s.IsCrypto)) continue;
            // Indicators limited to crypto or to stocks skip series of the other kind.
            if (byId is not null &&
                ((byId.CryptoOnly && !s.IsCrypto) || (byId.StocksOnly && s.IsCrypto))) continue;
            var bars = s.Bars(c.Tf);
            // Only bars closed by now count, so a bar still forming never opens a TRUE.
            int end = s.ClosedCount(c.Tf, now);               // CLOSED bars only
            int start0 = s.ClosedCount(c.Tf, start);
            if (end <= start0) continue;
            symbols++;
            anyCrypto |= s.IsCrypto; anyStock |= !s.IsCrypto;
            // Seeds prev from the bar before the window, so a condition already true there is not
            // counted as an open.
            bool prev = start0 > 0 // the bar before the window, so a condition already true there is not counted as an open
                     && SwingTracker.Evaluate(c, s, s.CloseTime(c.Tf, bars[start0 - 1]), btc, spx) == true;
            for (int j = start0; j < end; j++)
            {
                var at = s.CloseTime(c.Tf, bars[j]);
                // Only an explicit true counts; a null from the tracker counts as false.
                bool now2 = SwingTracker.Evaluate(c, s, at, btc, spx) == true;
                // Counts false→true opens only; a run of true bars is one open.
                if (now2 && !prev) { met++; if (ReachedTarget(cube, s, at)) reached++; }
                prev = now2;
            }
        }
        var where = anyCrypto && anyStock ? "your symbols" : anyCrypto ? "your coins" : "your stocks";
        var head = "Last " + days.ToString(CultureInfo.InvariantCulture) + " days on " + where + ": ";
        // met == 0 with symbols == 0 means no series had closed bars in the window.
        var text = met == 0
            ? (symbols == 0 ? "No bars yet for a history check" : head + "not met")
            : head + "met " + met.ToString(CultureInfo.InvariantCulture)
            + "× · reached target first " + reached.ToString(CultureInfo.InvariantCulture)
            + " of " + met.ToString(CultureInfo.InvariantCulture);
        return new SwingCheck(met, reached, symbols, text);
    }

    /// <summary>Did a TRUE that opened at <paramref name="t"/> reach its target before its
    /// invalidation — levels measured from the last closed 1h bar before it.</summary>
    private static bool ReachedTarget(SwingCube cube, SwingSeries s, DateTimeOffset t)
    {
        var h1 = s.H1;
        int i0 = s.ClosedCount(SwingTf.H1, t);
        // With no closed 1h bar before t there is no base price for the levels.
        if (i0 <= 0) return false;                            // no closed bar before t → no level
        // A close of zero or below gives no levels, and the open counts as not reached.
        if (h1[i0 - 1].Close <= 0m) return false;
        var levels = SwingTracker.Levels(cube, h1[i0 - 1].Close,
            SwingTracker.AtrAt(s, cube.AtrTf, t));
        // Every direction but Down is tested as a long.
        bool up = cube.Direction != SwingDirection.Down;
        var evalEnd = SwingClock.AddDays(t, cube.EvalDays, s.IsCrypto);
        // Scans 1h bars from the first one not closed at t, up to EvalDays later as counted by
        // SwingClock for the series kind.
        for (int i = i0; i < h1.Count && h1[i].Time < evalEnd; i++)
        {
            var bar = h1[i];
            // The stop is tested before the target, so a bar that touches both counts as a loss.
            if (up ? bar.Low <= levels.Invalidate : bar.High >= levels.Invalidate) return false;
            if (up ? bar.High >= levels.Target : bar.Low <= levels.Target) return true;
        }
        // Neither level touched before evalEnd counts as not reached.
        return false;
    }
}

/// <summary>
/// Local history: every event appends one CSV line to a monthly file under the data folder.
/// Write errors are ignored.
/// </summary>
public static class SwingHistory
{
    public const string Header = "time,symbol,cube,kind,price,move_pct,text";

    public static string Folder(string dataRoot) => Path.Combine(dataRoot, "swing_history");

    /// <summary>
    /// The month comes from UTC, so a local evening event near month end can land in the next
    /// month's file.
    /// </summary>
    public static string FileFor(string dataRoot, DateTimeOffset at) =>
        Path.Combine(Folder(dataRoot), "swing_" + at.UtcDateTime.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".csv");

    public static void Append(string dataRoot, IEnumerable<SwingEvent> events)
    {
        if (string.IsNullOrWhiteSpace(dataRoot) || events == null) return;
        // Keys ignore case; order keeps files written in the order of their first event.
        var groups = new Dictionary<string, System.Text.StringBuilder>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        foreach (var e in events)
        {
            if (e is null) continue;
            var path = FileFor(dataRoot, e.At);
            if (!groups.TryGetValue(path, out var sb)) { sb = new System.Text.StringBuilder(); groups[path] = sb; order.Add(path); }
            sb.Append(Esc(e.At.ToString("o", CultureInfo.InvariantCulture))).Append(',')
              .Append(Esc(e.Symbol)).Append(',').Append(Esc(e.CubeName)).Append(',').Append(Esc(e.Kind)).Append(',')
              .Append(e.Price?.ToString(CultureInfo.InvariantCulture) ?? "").Append(',')
              .Append(e.MovePct is { } m ? Math.Round(m, 2).ToString(CultureInfo.InvariantCulture) : "").Append(',')
              .Append(Esc(e.Text)).Append('\n');
        }
        if (order.Count == 0) return;
        try
        {
            Directory.CreateDirectory(Folder(dataRoot));
            foreach (var path in order)
            {
                var body = groups[path].ToString();
                // A header goes in only when the file is new. Two writers at once could both add
                // it.
                if (!File.Exists(path)) body = Header + "\n" + body;
                // A failure stops the loop, so later files in this batch are not written.
                File.AppendAllText(path, body);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
        { /* never surfaces in the UI */ }
    }

    private static string Esc(string value)
    {
        // Line breaks become spaces so each event stays one CSV line. A field with a comma or
        // quote gets quoted, with inner quotes doubled.
        var v = (value ?? "").Replace("\r", " ").Replace("\n", " ");
        return v.Contains(',') || v.Contains('"') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }
}
