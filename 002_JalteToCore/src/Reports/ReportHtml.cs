using System.Globalization;
using System.Text;

namespace JalteTo.Core.Reports;

/// <summary>
/// The daily report as one self-contained HTML page: the header line, the trend of recent days,
/// the setup and cube scoreboards, the convergence funnel, windows and hours, the setup→cube
/// chains, cycle bands, the tuning tips and notes, then every setup row and cube run of the day.
/// Every text from the data is HTML-encoded.
/// </summary>
public static class ReportHtml
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Render(DailyReport report, IReadOnlyList<ReportDaySummary> trend)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Daily report ")
          .Append(report.Day.ToString("yyyy-MM-dd", Inv)).Append("</title>\n<style>")
          .Append("body{font-family:sans-serif;background:#0f161c;color:#e6edf3;margin:24px}")
          .Append("table{border-collapse:collapse;margin:8px 0 20px}td,th{border:1px solid #2a3440;padding:3px 8px;text-align:left}")
          .Append("th{background:#1a232c}.hit{color:#3ddc84}.miss{color:#ff9e9e}.exp{color:#c9a6ff}.muted{color:#8b9bb0}")
          .Append("</style></head><body>\n");
        sb.Append("<h1>Daily report · ").Append(H(report.Day.ToString("dddd, MMM d, yyyy", Inv))).Append("</h1>\n");
        sb.Append("<p class=\"muted\">").Append(H(report.HeaderLine())).Append("</p>\n");
        sb.Append("<p>").Append(H(report.ShareText())).Append("</p>\n");

        Table(sb, "Last days", new[] { "Day", "Setups", "Resolved", "Hits", "Hit rate", "EXP", "Cube hits", "Cube resolved", "Cube EXP", "Open", "Saved" },
            trend.Select(d => new[]
            {
                d.Day.ToString("ddd MMM d", Inv), N(d.Setups), N(d.Resolved), N(d.Hits), Pct(d.HitRate), N(d.Expired),
                N(d.CubeHits), N(d.CubeResolved), N(d.CubeExpired), N(d.OpenRows), d.Saved ? "yes" : "",
            }));

        Table(sb, "Setups", new[] { "Setup", "Fired", "Resolved", "Hits", "Misses", "EXP", "Open", "Hit rate", "Right way", "Avg move", "Target", "Verdict" },
            report.SetupStats().Select(s => new[]
            {
                s.Glyph + " " + s.Name, N(s.Fired), N(s.Resolved), N(s.Hits), N(s.Misses), N(s.Expired), N(s.Open),
                Pct(s.HitRate), Pct(s.DirectionRate), Signed(s.AvgMove), s.Target, s.Verdict,
            }));

        Table(sb, "Convergence cubes", new[] { "Cube", "L1", "L2", "Triggers", "Hits", "Misses", "EXP", "Open", "Avg move", "Progressions", "Cascades", "Verdict" },
            report.CubeStats().Select(c => new[]
            {
                c.Glyph + " " + c.Name, N(c.L1), N(c.L2), N(c.Triggered), N(c.Hits), N(c.Misses), N(c.Expired), N(c.Open),
                Signed(c.AvgMove), c.ProgressionLine, c.CascadeLine, c.Verdict,
            }));

        var f = report.Funnel();
        sb.Append("<p>Convergence funnel: ").Append(N(f.starts)).Append(" starts → ").Append(N(f.confirms))
          .Append(" confirms → ").Append(N(f.triggers)).Append(" triggers → ").Append(N(f.hits)).Append(" hits · ")
          .Append(N(f.expired)).Append(" EXP</p>\n");

        Table(sb, "Windows", new[] { "Window", "Scored", "Hits", "Hit rate" },
            report.Windows().Select(w => new[] { DailyReport.PeriodLabel(w.period), N(w.scored), N(w.hits), Pct(w.rate) }));
        Table(sb, "Hours", new[] { "Hour", "Scored", "Hits" },
            report.Hours().Select(h => new[] { h.hour.ToString("00", Inv) + ":00", N(h.scored), N(h.hits) }));
        Table(sb, "Setup → cube chains", new[] { "Cube", "Setup", "Side", "Cube hits", "Cube misses", "Setup hits" },
            report.SetupChains().Select(c => new[]
            {
                c.glyph + " " + c.cube, c.setup, c.up ? "up" : "down", N(c.hits), N(c.misses), N(c.setupHits) + " / " + N(c.setupScored),
            }));
        Table(sb, "Cycle bands (hit / miss / EXP)", new[] { "Name", "Side", "Easier", "Normal", "Harder" },
            report.CycleBands().Select(b => new[] { b.glyph + " " + b.name + (b.cube ? " (cube)" : ""), b.side > 0 ? "up" : b.side < 0 ? "down" : "neutral" }
                .Concat(Enumerable.Range(0, 3).Select(i => N(b.pass[i]) + " / " + N(b.miss[i]) + " / " + N(b.wait[i]))).ToArray()));

        Table(sb, "How to make it safer", new[] { "Tip", "For", "Why", "Change", "Today", "Would be", "Confidence", "Seen" },
            report.Tuning().Select(t => new[]
            {
                t.Kind, t.Name + (t.IsCube ? " (cube)" : ""), t.Why, t.Change, t.Today,
                t.WouldBe + (t.Estimated ? " (modelled)" : ""), t.Confidence + (t.PoolLabel is { } p ? " · " + p : ""), t.SeenText,
            }));
        foreach (var note in new[] { report.BestWindowNote(), report.CubeTipsNote(), report.FeedGapsLine })
            if (!string.IsNullOrWhiteSpace(note)) sb.Append("<p class=\"muted\">").Append(H(note)).Append("</p>\n");

        Table(sb, "Setup rows", new[] { "Triggered", "Setup", "Ticker", "Direction", "Status", "Move", "Expected", "Window", "Trigger", "Fail" },
            report.Setups.OrderBy(s => s.TriggeredAt).Select(s => new[]
            {
                s.TriggeredAt.ToString("h:mm:ss tt", Inv), s.Glyph + " " + s.Name, s.Ticker, s.Direction,
                (s.Open && !s.ClosedOut ? "open" : s.Status) + (s.Stopped ? " (stopped)" : "") + (s.ClosedOut ? " at close" : ""),
                s.RealizedPct is { } r ? Signed(r) : "", Pct(s.ExpectedPct), DailyReport.PeriodLabel(s.Period),
                Money(s.TriggerPrice), s.FailPrice is { } fp ? Money(fp) : "",
            }));
        Table(sb, "Cube runs", new[] { "Trigger", "Cube", "Ticker", "Status", "Move", "Trigger price", "Target", "Fail", "Cascade" },
            report.Runs.OrderBy(r => r.TriggerAt ?? r.L1At ?? DateTimeOffset.MaxValue).Select(r => new[]
            {
                r.TriggerAt?.ToString("h:mm:ss tt", Inv) ?? "", report.Cubes.TryGetValue(r.CubeId, out var c) ? c.Glyph + " " + c.Name : r.CubeId,
                r.Ticker, r.Status + (r.ClosedOut ? " at close" : ""), r.MovePct is { } m ? Signed(m) : "",
                r.TriggerPrice is { } tp ? Money(tp) : "", r.Target is { } tg ? Money(tg) : "", r.FailPrice is { } fl ? Money(fl) : "",
                r.IsCascade ? "yes" : "",
            }));
        sb.Append("</body></html>\n");
        return sb.ToString();
    }

    /// <summary>A titled table; nothing at all when there are no rows.</summary>
    private static void Table(StringBuilder sb, string title, string[] head, IEnumerable<string[]> rows)
    {
        var list = rows.ToList();
        if (list.Count == 0) return;
        sb.Append("<h2>").Append(H(title)).Append("</h2>\n<table><tr>");
        foreach (var h in head) sb.Append("<th>").Append(H(h)).Append("</th>");
        sb.Append("</tr>\n");
        foreach (var row in list)
        {
            sb.Append("<tr>");
            foreach (var cell in row)
            {
                var css = cell is "hit" or "miss" or DailyReport.Exp ? " class=\"" + cell + "\"" : "";
                sb.Append("<td").Append(css).Append('>').Append(H(cell)).Append("</td>");
            }
            sb.Append("</tr>\n");
        }
        sb.Append("</table>\n");
    }

    private static string H(string? s) => DailyReport.H(s);
    private static string N(int v) => v.ToString(Inv);
    private static string Pct(decimal v) => v.ToString("0.#", Inv) + "%";
    private static string Signed(decimal v) => v.ToString("+0.00;-0.00;0.00", Inv) + "%";
    private static string Money(decimal v) => "$" + v.ToString("0.00##", Inv);
}
