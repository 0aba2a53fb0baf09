/*
 * Builds a report of past commentary sessions from the folders they left under one commentary
 * folder. Load keeps each subfolder whose name parses as a start time inside the window and then
 * applies the kind filters. For each kept folder it merges what SessionStats.Load returns, then
 * calls CountEvents to tally that folder's events.csv into the same SessionRow. Totals folds the
 * rows into one row of kind "total". Csv and Html both write every session row followed by that
 * total, so the total row must keep the same fields filled that a session row would.
 */
namespace JalteTo.Core.Commentary;

using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// One commentary session, measured off the files it left behind. Every session writes
/// <c>events.csv</c> as it runs and <c>session.json</c> when it ends, so this needs nothing recorded at the time.
/// </summary>
public sealed class SessionRow
{
    public string Folder = "";
    public string Name = "";
    public string Kind = "";
    public DateTimeOffset Start;
    public DateTimeOffset? End;
    /// <summary>
    /// Null whenever End is null; for the total row End is set to Start plus the summed on-air
    /// time, so this gives that sum.
    /// </summary>
    public TimeSpan? Length => End - Start;
    /// <summary>
    /// These three come only from session stats and stay null when SessionStats.Load returns
    /// nothing for the folder.
    /// </summary>
    public bool? Recorded;
    public bool? Streamed;
    public int? Parts;
    /// <summary>
    /// True when the stats carry a non-empty post or the folder holds youtube.txt.
    /// </summary>
    public bool YouTubePost;
    public SessionStats? Stats;

    // events.csv
    public int Events, BuildUps, Fired, Hits, Misses, Expired;
    /// <summary>
    /// Each counter is bumped once per matching events.csv row in CountEvents; rows of other types
    /// count only toward Events.
    /// </summary>
    public int CubesStarted, CubesCompleted, CubeHits, CubeMisses, Traps, News, Announcements, Explainers, Banter, CatchUps, Replays, Charts, Sliders;
    /// <summary>
    /// The signed value of the SetupHit or CubeHit row with the largest absolute size; BestWhat
    /// joins that row's columns 3 and 5.
    /// </summary>
    public decimal? BestMove;
    public string BestWhat = "";
    /// <summary>
    /// Keyed by the text after "slider: " in Recap rows, valued by how many times it occurred.
    /// </summary>
    public Dictionary<string, int> SliderKinds = new();

    /// <summary>Setups that reached a verdict — hits plus misses.</summary>
    public int Resolved => Hits + Misses;
    /// <summary>
    /// Percent from 0 to 100, with expired setups left out: 3 hits and 1 miss give 75.0. It is null
    /// rather than 0 when nothing resolved.
    /// </summary>
    public double? HitRate => Resolved == 0 ? null : 100.0 * Hits / Resolved;
    /// <summary>Lines constructed per hour of session.</summary>
    public double? LinesPerHour => Lines is > 0 && Length is { TotalHours: > 0 } l ? Lines.Value / l.TotalHours : null;
    /// <summary>
    /// Null whenever Stats is null, which is also how LinesPerHour ends up null.
    /// </summary>
    public int? Lines => Stats is { LinesMax: var m, LinesRiley: var r } ? m + r : null;
    public int? Errors => Stats is { VoiceErrors: var v, AiErrors: var a } ? v + a : null;
    public int CubesClosed => CubeHits + CubeMisses;
    /// <summary>
    /// Same rule as HitRate, over cube hits and misses only.
    /// </summary>
    public double? CubeRate => CubesClosed == 0 ? null : 100.0 * CubeHits / CubesClosed;
}

public static class SessionReport
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Eight digits, an underscore, four to six digits, then an optional underscore and slug; the
    /// slug group takes the rest of the name, underscores included.
    /// </summary>
    static readonly Regex FolderName = new(@"^(\d{8})_(\d{4,6})(?:_(.+))?$", RegexOptions.CultureInvariant);

    /// <summary>A session slug, for a title.</summary>
    public static string Pretty(string slug) =>
        (slug ?? "").Replace('-', ' ').Trim() is var s && s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : "";

    /// <summary>
    /// The window is from inclusive and to exclusive, compared against the folder's start read as
    /// local time. A missing folder yields an empty list, and the result is ordered newest first.
    /// </summary>
    public static List<SessionRow> Load(string commentaryFolder, DateTime from, DateTime to, bool includeTests, bool scheduledOnly)
    {
        var rows = new List<SessionRow>();
        if (!Directory.Exists(commentaryFolder)) return rows;
        foreach (var dir in Directory.EnumerateDirectories(commentaryFolder))
        {
            var m = FolderName.Match(Path.GetFileName(dir));
            // The time digits are right-padded to six, so "0930" becomes "093000" and is read as
            // seconds zero. Folders whose names fail to match or parse are skipped silently.
            if (!m.Success || !DateTime.TryParseExact(m.Groups[1].Value + m.Groups[2].Value.PadRight(6, '0'), "yyyyMMddHHmmss", Inv, DateTimeStyles.AssumeLocal, out var started)) continue;
            if (started < from || started >= to) continue;
            string isSlug = m.Groups[3].Success ? m.Groups[3].Value : "";
            // "test" as the slug means a test, any other slug means scheduled, and no slug means
            // manual. A non-empty kind in the stats then overrides this before either filter runs.
            var kind = isSlug == "test" ? "test" : isSlug.Length > 0 ? "scheduled" : "manual";
            var stats = SessionStats.Load(dir);
            if (stats != null && stats.Kind.Length > 0) kind = stats.Kind;
            if (kind == "test" && !includeTests) continue;
            if (scheduledOnly && kind != "scheduled") continue;

            var row = new SessionRow
            {
                Folder = dir,
                Start = stats?.Start ?? new DateTimeOffset(started),
                Name = stats?.Name is { Length: > 0 } n ? n : kind == "test" ? "5-minute test" : isSlug.Length > 0 ? Pretty(isSlug) : "Commentary",
                Kind = kind,
                Stats = stats,
                End = stats?.End,
                Recorded = stats?.Recorded,
                Streamed = stats?.Streamed,
                Parts = stats?.Parts,
                YouTubePost = stats?.YouTubePost is { Length: > 0 } || File.Exists(Path.Combine(dir, "youtube.txt")),
            };
            // Runs after End is copied from the stats, so the clock-based end CountEvents derives
            // is used only when the stats gave none.
            CountEvents(row, Path.Combine(dir, "events.csv"));
            rows.Add(row);
        }
        return rows.OrderByDescending(r => r.Start).ToList();
    }

    /// <summary>
    /// Adds to the row's existing counts, so calling it twice on one row doubles them. A missing
    /// file, or an IO or access failure on read, leaves the row untouched; other exceptions
    /// propagate.
    /// </summary>
    public static void CountEvents(SessionRow row, string csvPath)
    {
        if (!File.Exists(csvPath)) return;
        string[] lines;
        try { lines = File.ReadAllLines(csvPath); } catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return; }

        TimeSpan? last = null;
        // The first line is treated as a header and skipped.
        foreach (var line in lines.Skip(1))
        {
            var c = Split(line);
            // Rows with fewer than nine columns are dropped entirely and do not count toward
            // Events. Column 2 holds the clock, 4 the event type, 3 and 5 text, and 7 a number.
            if (c.Count < 9) continue;
            row.Events++;
            // Keeps the last parsable clock in file order, not the latest time of day.
            if (TimeSpan.TryParseExact(c[2], @"hh\:mm\:ss", Inv, out var clock)) last = clock;
            // An unparsable column 7 gives null, which Best ignores, so that hit is counted but
            // never becomes the best move.
            decimal? pts = decimal.TryParse(c[7], NumberStyles.Number, Inv, out var s) ? s : (decimal?)null;
            switch (c[4])
            {
                case "BuildUp": row.BuildUps++; break;
                case "SetupPin": row.Fired++; break;
                case "SetupHit": row.Hits++; Best(row, pts, $"{c[3]} {c[5]}"); break;
                case "SetupMiss": row.Misses++; break;
                case "SetupExp": row.Expired++; break;
                case "CubeStart": row.CubesStarted++; break;
                case "CubeComplete": row.CubesCompleted++; break;
                case "CubeHit": row.CubeHits++; Best(row, pts, $"{c[3]} {c[5]}"); break;
                case "CubeMiss": row.CubeMisses++; break;
                // Three event types share the Traps counter.
                case "StopRun" or "Trap" or "Absorption": row.Traps++; break;
                case "News": row.News++; break;
                case "Announcement": row.Announcements++; break;
                case "Explainer": row.Explainers++; break;
                case "Banter": row.Banter++; break;
                case "CatchUp": row.CatchUps++; break;
                case "Replay": row.Replays++; break;
                case "Recap":
                    // "slider: " is eight characters, so [8..] starts right after the prefix.
                    // Recap rows with neither prefix are not counted beyond Events.
                    if (c[5].StartsWith("slider: ", StringComparison.Ordinal))
                    {
                        row.Sliders++;
                        var kind = c[5][8..].Trim();
                        row.SliderKinds[kind] = row.SliderKinds.TryGetValue(kind, out var n) ? n + 1 : 1;
                    }
                    else if (c[5].StartsWith("chart: ", StringComparison.Ordinal)) row.Charts++;
                    break;
            }
        }
        // session.json is written at goodbye; a crash or a window closed mid-session leaves it off.
        if (row.End == null && last is { } l)
        {
            // Puts the last clock time on the start's date and offset. If that lands before the
            // start, the session is taken to have crossed midnight: a 23:50 start with a last
            // clock of 00:20 gives an end on the next day, 30 minutes later. Only one day of wrap
            // is allowed for.
            var end = new DateTimeOffset(row.Start.Date + l, row.Start.Offset);
            row.End = end < row.Start ? end.AddDays(1) : end;
        }
    }

    /// <summary>
    /// Compares by absolute size, so -1.5 replaces +1.2. Ties keep the earlier value, and a null
    /// move never replaces anything.
    /// </summary>
    private static void Best(SessionRow row, decimal? move, string what)
    {
        if (move is { } m && (row.BestMove is null || Math.Abs(m) > Math.Abs(row.BestMove.Value)))
        { row.BestMove = m; row.BestWhat = what.Trim(); }
    }

    /// <summary>
    /// Splits one CSV line; a ',' inside double quotes stays in its field.
    /// </summary>
    public static List<string> Split(string line)
    {
        var cols = new List<string>();
        var cur = new StringBuilder();
        bool q = false;
        foreach (var ch in line)
        {
            if (ch == '"') q = !q;
            else if (ch == ',' && !q) { cols.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(ch);
        }
        cols.Add(cur.ToString());
        return cols;
    }

    /// <summary>Summary row — the whole window.</summary>
    public static SessionRow Totals(IReadOnlyList<SessionRow> rows)
    {
        // Stats are summed only over rows that have them, and the total's Stats is null when none
        // do. Streamed and YouTubePost are not aggregated.
        var stats = rows.Where(r => r.Stats != null).Select(r => r.Stats!).ToList();
        var t = new SessionRow
        {
            Name = $"{rows.Count} {(rows.Count == 1 ? "session" : "sessions")}",
            Kind = "total",
            Start = rows.Count > 0 ? rows.Min(r => r.Start) : default,
            Stats = stats.Count == 0 ? null : new SessionStats
            {
                LinesMax = stats.Sum(s => s.LinesMax), LinesRiley = stats.Sum(s => s.LinesRiley),
                VoiceErrors = stats.Sum(s => s.VoiceErrors), Flashes = stats.Sum(s => s.Flashes),
                RoundupBands = stats.Sum(s => s.RoundupBands), SlidersSkipped = stats.Sum(s => s.SlidersSkipped), Dropped = stats.Sum(s => s.Dropped),
                Roundups = stats.Sum(s => s.Roundups), FollowUps = stats.Sum(s => s.FollowUps), Exchanges = stats.Sum(s => s.Exchanges),
                AiLines = stats.Sum(s => s.AiLines), AiBanter = stats.Sum(s => s.AiBanter), AiErrors = stats.Sum(s => s.AiErrors),
                Headlines = stats.Sum(s => s.Headlines), AnnouncementsPlanned = stats.Sum(s => s.AnnouncementsPlanned),
            },
            Events = rows.Sum(r => r.Events), BuildUps = rows.Sum(r => r.BuildUps), Fired = rows.Sum(r => r.Fired),
            Hits = rows.Sum(r => r.Hits), Misses = rows.Sum(r => r.Misses), Expired = rows.Sum(r => r.Expired),
            CubesStarted = rows.Sum(r => r.CubesStarted), CubesCompleted = rows.Sum(r => r.CubesCompleted),
            CubeHits = rows.Sum(r => r.CubeHits), CubeMisses = rows.Sum(r => r.CubeMisses),
            Traps = rows.Sum(r => r.Traps), News = rows.Sum(r => r.News), Announcements = rows.Sum(r => r.Announcements),
            Explainers = rows.Sum(r => r.Explainers), Banter = rows.Sum(r => r.Banter), CatchUps = rows.Sum(r => r.CatchUps),
            Replays = rows.Sum(r => r.Replays), Charts = rows.Sum(r => r.Charts), Sliders = rows.Sum(r => r.Sliders),
            Recorded = rows.Any(r => r.Recorded == true), Parts = rows.Sum(r => r.Parts ?? 0),
        };
        foreach (var r in rows)
        {
            // The total's best move is the largest absolute value among the sessions' own bests,
            // chosen by the same rule; slider kinds are merged by adding their counts.
            Best(t, r.BestMove, r.BestWhat);
            foreach (var (k, n) in r.SliderKinds) t.SliderKinds[k] = t.SliderKinds.TryGetValue(k, out var x) ? x + n : n;
        }
        // Sessions without an End add nothing. Runs of 90 and 45 minutes make End equal Start plus
        // 2 h 15 min, so Length reads back that sum.
        var onAir = rows.Where(r => r.Length != null).Aggregate(TimeSpan.Zero, (a, r) => a + r.Length!.Value);
        t.End = t.Start + onAir; // total on air, as a duration
        return t;
    }

    /// <summary>
    /// Whole hours and the minutes component, with seconds dropped: 135 minutes prints "2 h 15 min"
    /// and 45 prints "45 min"; null prints an em dash.
    /// </summary>
    public static string Hours(TimeSpan? t) => t is { } v ? v.TotalHours >= 1 ? $"{(int)v.TotalHours} h {v.Minutes} min" : $"{v.Minutes} min" : "—";

    /// <summary>
    /// Null becomes an empty CSV cell.
    /// </summary>
    static string N(int? v) => v?.ToString(Inv) ?? "";

    /// <summary>
    /// The header's column order must match the values joined below one for one; the total row
    /// comes last, with date, start and end blank.
    /// </summary>
    public static string Csv(IReadOnlyList<SessionRow> rows)
    {
        // Only Name and BestWhat go through this. A field containing a comma or quote is wrapped
        // in quotes with its own double quotes turned into single ones, so Split reads it back as
        // one field.
        string Q(string n) => n.Contains(',') || n.Contains('"') ? "\"" + n.Replace("\"", "'") + "\"" : n;
        var sb = new StringBuilder();
        sb.AppendLine("date,start,end,length_min,session,kind,recorded,streamed,obs_files,youtube_post,events,build_ups,setups_fired,hits,misses,timed_out,hit_rate,cubes_started,cubes_completed,cube_hits,cube_misses,traps,headlines,announcements_played,announcements_planned,lines,lines_max,lines_riley,lines_per_hour,dropped,catch_ups,roundups,follow_ups,exchanges,explainers,banter,ai_lines,sliders,flashes,roundup_bands,charts,replays,sliders_skipped,voice_errors,ai_errors,best_move,best");
        foreach (var r in rows.Append(Totals(rows)))
        {
            var s = r.Stats;
            // Booleans print as True or False and the hit rate as an unrounded invariant double.
            // The timed_out column takes Expired and headlines takes News.
            sb.AppendLine(string.Join(",",
                r.Kind == "total" ? "total" : r.Start.ToString("yyyy-MM-dd", Inv),
                r.Kind == "total" ? "" : r.Start.ToString("HH:mm", Inv),
                r.Kind == "total" ? "" : r.End?.ToString("HH:mm", Inv) ?? "",
                r.Length is { } len ? ((int)len.TotalMinutes).ToString(Inv) : "",
                Q(r.Name), r.Kind, r.Recorded?.ToString() ?? "", r.Streamed?.ToString() ?? "", N(r.Parts), r.YouTubePost ? "yes" : "",
                r.Events, r.BuildUps, r.Fired, r.Hits, r.Misses, r.Expired, r.HitRate?.ToString(Inv) ?? "",
                r.CubesStarted, r.CubesCompleted, r.CubeHits, r.CubeMisses, r.Traps, r.News, r.Announcements, N(s?.AnnouncementsPlanned),
                N(r.Lines), N(s?.LinesMax), N(s?.LinesRiley), r.LinesPerHour?.ToString(Inv) ?? "", N(s?.Dropped),
                r.CatchUps, N(s?.Roundups), N(s?.FollowUps), N(s?.Exchanges), r.Explainers, r.Banter, N(s?.AiLines), r.Sliders,
                N(s?.Flashes), N(s?.RoundupBands), r.Charts, r.Replays, N(s?.SlidersSkipped), N(s?.VoiceErrors), N(s?.AiErrors),
                r.BestMove?.ToString(Inv) ?? "", Q(r.BestWhat)));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Produces one standalone page with inline styles, including a print override that switches to
    /// a light palette. Text from rows and the title is HTML-encoded through E, while numbers are
    /// appended directly.
    /// </summary>
    public static string Html(IReadOnlyList<SessionRow> rows, string title, DateTimeOffset made)
    {
        string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        // Computed once and reused for the heading, the tiles and the table's last row.
        var total = Totals(rows);
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>")
          .Append(E(title)).Append("</title><style>")
          .Append(":root{--bg:#0B1418;--panel:#0F1D23;--line:#1F3038;--ink:#E6EEF3;--mute:#7E95A1;--teal:#2EE6C5;--up:#3DDC84;--dn:#FF7A6E;--gold:#FFD36A}")
          .Append("@media print{:root{--bg:#fff;--panel:#fff;--line:#ccc;--ink:#111;--mute:#555}}")
          .Append("body{margin:0;background:var(--bg);color:var(--ink);font:14px/1.45 Segoe UI,system-ui,sans-serif;padding:24px}h1{font-size:22px;margin:0}.sub{color:var(--mute);margin:4px 0 18px}")
          .Append(".tiles{display:grid;grid-template-columns:repeat(auto-fit,minmax(150px,1fr));gap:10px;margin-bottom:20px}.tile{background:var(--panel);border:1px solid var(--line);border-radius:10px;padding:10px 12px}")
          .Append(".tile .v{font-size:24px;font-weight:700}.tile .k{color:var(--mute);font-size:11px;letter-spacing:.08em;text-transform:uppercase}")
          .Append("table{border-collapse:collapse;width:100%;font-size:12.5px}th,td{padding:6px 8px;border-bottom:1px solid var(--line);text-align:right;white-space:nowrap}")
          .Append("th{color:var(--mute);font-weight:600;position:sticky;top:0;background:var(--bg)}td.l,th.l{text-align:left}tr.tot td{font-weight:700;border-top:2px solid var(--line)}")
          .Append(".bar{display:inline-block;height:8px;border-radius:4px;background:#1D2D35;width:70px;vertical-align:middle;overflow:hidden;margin-right:6px}.bar i{display:block;height:100%;background:var(--up)}")
          .Append(".wrap{overflow-x:auto}.up{color:var(--up)}.dn{color:var(--dn)}.muted{color:var(--mute)}</style></head><body>");

        sb.Append("<h1>").Append(E(title)).Append("</h1><div class=\"sub\">").Append(E(rows.Count + " sessions · " + Hours(total.Length) + " on air · made " + made.ToString("MMM d, yyyy h:mm tt", Inv))).Append("</div>");

        sb.Append("<div class=\"tiles\">");
        void Tile(string k, string v) => sb.Append("<div class=\"tile\"><div class=\"v\">").Append(E(v)).Append("</div><div class=\"k\">").Append(E(k)).Append("</div></div>");
        Tile("Sessions", rows.Count.ToString(Inv));
        Tile("On air", Hours(total.Length));
        Tile("Setups fired", total.Fired.ToString(Inv));
        // The percentage is interpolated unrounded in the current culture.
        Tile("Hit / miss", $"{total.Hits} / {total.Misses}" + (total.HitRate is { } hr ? $" ({hr}%)" : ""));
        Tile("Cubes completed", $"{total.CubesCompleted}" + (total.CubeRate is { } cr ? $" ({cr}% hit)" : ""));
        Tile("Traps / stop runs", total.Traps.ToString(Inv));
        Tile("Headlines", total.News.ToString(Inv));
        Tile("Lines spoken", total.Lines?.ToString(Inv) ?? "—");
        Tile("Sliders played", total.Sliders.ToString(Inv));
        // Shows a plus sign for non-negative moves and two decimals, then the row text that
        // produced the move.
        Tile("Best move", (total.BestMove is { } bm ? (bm >= 0 ? "+" : "") + bm.ToString("0.00", Inv) + "% " + total.BestWhat : "—"));
        sb.Append("</div>");

        sb.Append("<div class=\"wrap\"><table><thead><tr><th class=\"l\">Date</th><th class=\"l\">Session</th><th class=\"l\">Time</th><th>Length</th><th>Fired</th><th>HIT</th><th>MISS</th><th>EXP</th>")
          .Append("<th class=\"l\">Hit rate</th><th>Cubes</th><th>Traps</th><th>News</th><th>Lines</th><th>Max / Riley</th><th>Sliders</th><th>Flashes</th><th>Roundups</th><th>Follow-ups</th><th>Exchanges</th><th>Dropped</th><th>Errors</th></tr></thead><tbody>");
        foreach (var r in rows.Append(total))
        {
            var s = r.Stats;
            bool tot = r.Kind == "total";
            sb.Append(tot ? "<tr class=\"tot\">" : "<tr>")
              .Append("<td class=\"l\">").Append(tot ? "Total" : r.Start.ToString("ddd MMM d", Inv)).Append("</td>")
              .Append("<td class=\"l\">").Append(E(r.Name)).Append(r.Kind is "manual" or "test" ? $" <span class=\"muted\">({r.Kind})</span>" : "").Append("</td>")
              .Append("<td class=\"l\">").Append(tot ? "" : r.Start.ToString("h:mm tt", Inv) + (r.End is { } e ? "–" + e.ToString("h:mm tt", Inv) : "")).Append("</td>")
              .Append("<td>").Append(Hours(r.Length)).Append("</td>")
              .Append("<td>").Append(r.Fired).Append("</td><td class=\"up\">").Append(r.Hits).Append("</td><td class=\"dn\">").Append(r.Misses).Append("</td><td>").Append(r.Expired).Append("</td>")
              .Append("<td class=\"l\">").Append(r.HitRate is { } h ? $"<span class=\"bar\"><i style=\"width:{h.ToString(Inv)}%\"></i></span>{h}%" : "<span class=\"muted\">—</span>").Append("</td>")
              .Append("<td>").Append(r.CubesCompleted).Append(r.CubeHits + r.CubeMisses > 0 ? $" ({r.CubeHits}/{r.CubeMisses})" : "").Append("</td>")
              .Append("<td>").Append(r.Traps).Append("</td><td>").Append(r.News).Append("</td><td>").Append(r.Lines?.ToString(Inv) ?? "—").Append("</td>")
              .Append("<td>").Append(s is null ? "—" : $"{s.LinesMax} / {s.LinesRiley}").Append("</td>")
              .Append("<td>").Append(r.Sliders).Append("</td>")
              .Append("<td>").Append(s?.Flashes.ToString(Inv) ?? "—").Append("</td><td>").Append(s?.Roundups.ToString(Inv) ?? "—").Append("</td>")
              .Append("<td>").Append(s?.FollowUps.ToString(Inv) ?? "—").Append("</td><td>").Append(s?.Exchanges.ToString(Inv) ?? "—").Append("</td>")
              .Append("<td>").Append(s?.Dropped.ToString(Inv) ?? "—").Append("</td><td>").Append(r.Errors?.ToString(Inv) ?? "—").Append("</td></tr>");
        }
        sb.Append("</tbody></table></div>");

        // Slider kinds are listed by count, highest first, and the line is left out when there are
        // none.
        if (total.SliderKinds.Count > 0)
            sb.Append("<p class=\"muted\">Sliders: ").Append(E(string.Join(" · ", total.SliderKinds.OrderByDescending(k => k.Value).Select(k => $"{k.Key} {k.Value}")))).Append("</p>");
        sb.Append("<p class=\"muted\">Counts come from each session's events.csv and session.json in the commentary folder. Sessions from before the report existed show — for lines, sliders shown by type, flashes and errors.</p></body></html>");
        return sb.ToString();
    }
}
