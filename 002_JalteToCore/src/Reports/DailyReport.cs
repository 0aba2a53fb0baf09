/*
 * Builds one trading day's report on setup fires and convergence cube runs from JSON session files
 * and a CSV event log in a data folder, then turns it into stats, verdicts, tuning tips, a share
 * line, CSV and HTML. Load fills the lists in a fixed order: cube book, setup book, the day's
 * fires, the day's runs, then the log. It then optionally settles still-open items against closing
 * prices, and Stamp tracks the earliest and latest times seen. The stats methods read only the
 * loaded lists. TodayTips adds a cube pool built from up to four earlier trading days' run files,
 * and Tuning loads earlier reports to count repeat tips. Tuning and the cube pool are cached on
 * first call, so later changes to the lists do not reach them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using JalteTo.Core.Community;
using JalteTo.Core.Market;

namespace JalteTo.Core.Reports;

public sealed class DailyReport
{
    /// <summary>
    /// Status for fires and runs that ran out of time. Readers rewrite "expired", "timedout" and
    /// flagged old timeouts to it, and ResolveOpen uses it for items that neither hit nor stopped
    /// by the close.
    /// </summary>
    public const string Exp = "exp";
    /// <summary>
    /// Tip kind names. TipLowerTarget and TipReview also come back as verdicts from Verdict and
    /// CubeVerdict, and KindOrder ranks tips by these strings.
    /// </summary>
    public const string TipLowerTarget = "LOWER TARGET";
    public const string TipRaiseTarget = "RAISE TARGET";
    public const string TipLongerWindow = "LONGER WINDOW";
    public const string TipTimeOfDay = "TIME OF DAY";
    public const string TipStoppedOut = "STOPPED OUT";
    public const string TipReview = "REVIEW";
    public const string TipMarket = "MARKET";
    public const string TipCycle = "ADD CYCLE FILTER";

    /// <summary>
    /// CycleMinGap is the number of percentage points a cycle filter's hit rate must beat the
    /// unfiltered rate by. CycleMinKept is the fewest scored fires a filter may keep. Both are
    /// checked in CycleOption.
    /// </summary>
    public const decimal CycleMinGap = 10m;
    public const int CycleMinKept = 8;

    /// <summary>How many trading days (today included) feed the cube tuning tips.</summary>
    public const int CubePoolDays = 5;

    /// <summary>Finished non-cascade runs a cube needs across the pooled
    /// trading days before it can get a REVIEW tip.</summary>
    public const int CubeMinRuns = 8;

    /// <summary>
    /// Fewest finished runs or fires the winning market side needs before MarketSide will report
    /// it.
    /// </summary>
    public const int MarketMinSide = 5;
    // The bar for a MARKET tip, setups and cubes alike: the better side beats
    // the overall rate by at least 20 points while the other side wins below
    // the overall rate.
    public const decimal MarketMinGap = 20m;

    /// <summary>
    /// Texts picked by ReviewChange. The other-way text wins when the cube's direction disagrees
    /// with the sign of its average move. Otherwise the market text is used when any run carries a
    /// market reading, and the no-market text when none does.
    /// </summary>
    internal const string ReviewMarketText = "Check the trigger against the day's market direction";
    internal const string ReviewNoMarketText = "Check the trigger and direction (↑/↓) against what price did";
    internal const string ReviewOtherWayText = "Price moved the other way: check the cube's direction (↑ / ↓)";

    /// <summary>
    /// Tuning compares today's tips with at most SeenDays - 1 earlier report days, so a tip's
    /// SeenOf is never above this.
    /// </summary>
    public const int SeenDays = 5;

    /// <summary>
    /// Filled by the first Tuning call and never cleared, so later calls return the same list.
    /// </summary>
    private IReadOnlyList<TuningTip>? _tuning;
    /// <summary>
    /// Cache for CubePool: finished non-cascade runs keyed by cube name, startup-cascade counts by
    /// cube name, and the number of days that added any finished run (at least 1).
    /// </summary>
    private (Dictionary<string, List<ReportCubeRun>> runs, Dictionary<string, int> cascades, int days)? _cubePool;

    /// <summary>
    /// Set only through object initializers in Load and the snapshot and pool builders.
    /// </summary>
    public DateOnly Day { get; private init; }

    /// <summary>
    /// An empty root turns off every look-back. Tuning then finds no earlier days and CubePool uses
    /// only today's runs.
    /// </summary>
    public string DataRoot { get; private init; } = "";

    /// <summary>
    /// One row per non-demo fire that has a triggeredAt time, in file order.
    /// </summary>
    public List<ReportSetupRow> Setups { get; } = new();

    public List<ReportCubeRun> Runs { get; } = new();

    /// <summary>
    /// Keyed by cube id, ignoring case. A later entry with the same id in the book replaces an
    /// earlier one.
    /// </summary>
    public Dictionary<string, ReportCube> Cubes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Setup ids whose book entry already filters on market "up" or "down". SetupMarketTip skips
    /// these.
    /// </summary>
    public Dictionary<string, string> SetupMarkets { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Setup ids whose book entry has a cycle setting other than empty or "ignore". SetupCycleTip
    /// skips these.
    /// </summary>
    public Dictionary<string, string> SetupCycles { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, string> SetupNames { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Log counts keyed first by the log's third column and then by its fourth. CubeStats looks
    /// rows up by cube name, and Funnel sums the "l1", "l2", "pin" and "exp" keys.
    /// </summary>
    public Dictionary<string, Dictionary<string, int>> Events { get; } = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyList<FeedGap> FeedGaps { get; private set; } = Array.Empty<FeedGap>();

    /// <summary>
    /// Earliest and latest times passed to Stamp: setup trigger and resolution times, and cube l1At
    /// and resultAt times. Both stay null when nothing was stamped.
    /// </summary>
    public DateTimeOffset? FirstSignal { get; private set; }

    public DateTimeOffset? LastUpdate { get; private set; }

    /// <summary>
    /// Turns true once ResolveOpen settles at least one fire or pinned run from a closing price.
    /// </summary>
    public bool ResolvedAtClose { get; private set; }

    public string FeedGapsLine => FeedHealth.GapsLine(FeedGaps);

    /// <summary>
    /// Links each cube whose Top names a setup face to that setup. It pairs the cube's hit and miss
    /// counts for the day with the setup's overall hits and scored count. Cubes whose runs include
    /// no hit, miss or EXP are left out, so a cube with only waiting or pinned runs gets no row.
    /// </summary>
    public IReadOnlyList<(string cube, string glyph, string setup, bool up, int hits, int misses, int setupHits, int setupScored)> SetupChains()
    {
        var list = new List<(string, string, string, bool, int, int, int, int)>();
        var stats = SetupStats().ToDictionary(s => s.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var cube in Cubes.Values)
        {
            if (!ConvergenceSetupFaces.TryParse(cube.Top, out bool up, out string setupId)) continue;
            var runs = Runs.Where(x => string.Equals(x.CubeId, cube.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            var hits = runs.Count(x => x.Status == "hit");
            var misses = runs.Count(x => x.Status == "miss");
            if (hits + misses + runs.Count(x => x.Status == Exp) == 0) continue;
            // An unknown setup id gives the literal "setup" as its name. The stats lookup then
            // usually finds nothing, and the setup counts fall back to 0 / 0.
            var setup = SetupNames.GetValueOrDefault(setupId, "setup");
            var stat = stats.GetValueOrDefault(setup);
            list.Add((cube.Name, cube.Glyph, setup, up, hits, misses, stat?.Hits ?? 0, stat?.Scored ?? 0));
        }
        return list;
    }

    public static string ReportsFolder(string dataRoot) => Path.Combine(dataRoot, "reports");

    /// <summary>
    /// The HTML file is "report_" plus the day as eight digits in yyyyMMdd order. CsvPath only
    /// swaps the extension, so both outputs share a stem, and Prune's "report_*.*" pattern relies
    /// on that.
    /// </summary>
    public static string HtmlPath(string dataRoot, DateOnly day) =>
        Path.Combine(ReportsFolder(dataRoot), "report_" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".html");

    public static string CsvPath(string dataRoot, DateOnly day) =>
        Path.ChangeExtension(HtmlPath(dataRoot, day), ".csv");

    /// <summary>
    /// The cube run file is the "convergence_session_" JSON. The plain "convergence_" CSV from
    /// LogFile is the event log that ReadLog reads.
    /// </summary>
    private static string SetupsFile(string root, DateOnly day) =>
        Path.Combine(root, "setups_session_" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".json");

    private static string CubesFile(string root, DateOnly day) =>
        Path.Combine(root, "convergence_session_" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".json");

    private static string LogFile(string root, DateOnly day) =>
        Path.Combine(root, "convergence_" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv");

    /// <summary>
    /// Lists days that have a setups or convergence session file, newest first, at most max of
    /// them. The date is the text after the last underscore in the file name; names that don't
    /// parse as yyyyMMdd are skipped. A day with both files appears once because the set removes
    /// duplicates. A missing folder gives an empty list.
    /// </summary>
    public static IReadOnlyList<DateOnly> Days(string dataRoot, int max = 30)
    {
        var days = new SortedSet<DateOnly>();
        if (!Directory.Exists(dataRoot)) return Array.Empty<DateOnly>();
        foreach (var pattern in new[] { "setups_session_*.json", "convergence_session_*.json" })
        {
            foreach (var file in Directory.EnumerateFiles(dataRoot, pattern))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                if (DateOnly.TryParseExact(name.Substring(name.LastIndexOf('_') + 1), "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                    days.Add(day);
            }
        }
        // The sorted set runs oldest to newest, so Reverse then Take keeps the newest max days.
        return days.Reverse().Take(max).ToList();
    }

    /// <summary>
    /// The cube and setup books have no date in their names, so every day loaded this way uses the
    /// current cube names, glyphs and filters. ResolveOpen must come after ReadSetups and ReadRuns
    /// because it works on what they add.
    /// </summary>
    public static DailyReport Load(string dataRoot, DateOnly day, IReadOnlyDictionary<string, decimal>? closes = null)
    {
        var report = new DailyReport { Day = day, DataRoot = dataRoot };
        report.ReadCubes(Path.Combine(dataRoot, "convergence.json"));
        report.ReadSetupBook(Path.Combine(dataRoot, "setups.json"));
        report.ReadSetups(SetupsFile(dataRoot, day));
        report.ReadRuns(CubesFile(dataRoot, day));
        report.ReadLog(LogFile(dataRoot, day));
        report.FeedGaps = FeedHealth.LoadGaps(dataRoot, day);
        // Closes map an upper-case ticker to a closing price. A null or empty map leaves open
        // items open.
        if (closes is { Count: > 0 }) report.ResolveOpen(closes);
        return report;
    }

    /// <summary>
    /// Builds the trend-row numbers. Scored setups are resolved fires that hit or missed. Cube
    /// scored means runs that hit or missed. The open count adds still-open fires to waiting or
    /// pinned runs not settled at the close. The caller says whether the HTML was saved.
    /// </summary>
    public ReportDaySummary Summary(bool saved)
    {
        var scored = Scored.Count;
        var cubeScored = Runs.Count(x => x.Status is "hit" or "miss");
        return new ReportDaySummary(Day, Setups.Count, scored,
            Setups.Count(s => s.Status == "hit"),
            Runs.Count(x => x.Status == "hit"),
            cubeScored,
            OpenSetups + OpenRuns,
            saved,
            Setups.Count(s => s.Status == Exp),
            Runs.Count(x => x.Status == Exp));
    }

    /// <summary>
    /// Fires settled by ResolveOpen keep Open set but get ClosedOut, so this excludes them.
    /// </summary>
    public int OpenSetups => Setups.Count(s => s.Open && !s.ClosedOut);

    /// <summary>
    /// Only "wait" and "pin" runs count as open; a run settled at the close drops out through
    /// ClosedOut.
    /// </summary>
    public int OpenRuns => Runs.Count(x => x.Status is "wait" or "pin" && !x.ClosedOut);

    /// <summary>
    /// Returns null for a missing, unreadable or malformed file, so each reader simply adds
    /// nothing. Trailing commas are accepted, and the caller disposes the document.
    /// </summary>
    private static JsonDocument? Json(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions { AllowTrailingCommas = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Gives "" for a missing property or one that isn't a JSON string. Callers test Length &gt; 0
    /// instead of null.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        !e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String ? "" : v.GetString() ?? "";

    /// <summary>
    /// Accepts a JSON number or a numeric string, parsed with invariant culture and
    /// NumberStyles.Any, so "1,234.5" reads as 1234.5. Any other kind, an unparseable string or a
    /// number outside decimal range gives null.
    /// </summary>
    private static decimal? Dec(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.Number => v.TryGetDecimal(out var n) ? n : (decimal?)null,
            JsonValueKind.String => decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var s)
                ? s
                : (decimal?)null,
            _ => null,
        };
    }

    /// <summary>
    /// Parses a string timestamp with invariant culture. A string with no offset gets the local
    /// offset, as DateTimeStyles.None implies for DateTimeOffset.
    /// </summary>
    private static DateTimeOffset? Time(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String
            || !DateTimeOffset.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            return null;
        return t;
    }

    /// <summary>
    /// Returns the "at" time of the first object in the "marks" array whose level matches and whose
    /// time parses. ReadRuns uses it as a fallback for trigger and L1 times.
    /// </summary>
    private static DateTimeOffset? MarkTime(JsonElement e, string level)
    {
        if (!e.TryGetProperty("marks", out var marks) || marks.ValueKind != JsonValueKind.Array) return null;
        foreach (var mark in marks.EnumerateArray())
        {
            if (mark.ValueKind == JsonValueKind.Object && Str(mark, "level") == level && Time(mark, "at") is { } at)
                return at;
        }
        return null;
    }

    /// <summary>
    /// Reads the market direction, ignoring case. Any value other than up or down gives null,
    /// meaning the market side is unknown.
    /// </summary>
    private static string? MarketOf(JsonElement e)
    {
        var market = Str(e, "market").ToLowerInvariant();
        return market is "up" or "down" ? market : null;
    }

    /// <summary>
    /// Three-state read: JSON true or false, else null. Bool, by contrast, treats everything but a
    /// literal true as false.
    /// </summary>
    private static bool? BoolOrNull(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    private static bool Bool(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Accepts either an object with a "cubes" array or a bare array. An object without "cubes"
    /// falls through as the list and then fails the array check. Entries without an id are skipped,
    /// and a missing name falls back to the id. Market, direction and cycle are lowercased, while
    /// Top is kept as written for ConvergenceSetupFaces.TryParse.
    /// </summary>
    private void ReadCubes(string path)
    {
        using var doc = Json(path);
        if (doc is null) return;
        var root = doc.RootElement;
        var list = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("cubes", out var cubes) ? cubes : root;
        if (list.ValueKind != JsonValueKind.Array) return;
        foreach (var c in list.EnumerateArray())
        {
            var id = Str(c, "id");
            if (id.Length == 0) continue;
            var name = Str(c, "name");
            Cubes[id] = new ReportCube(id, name.Length > 0 ? name : id, Str(c, "glyph"))
            {
                Market = Str(c, "market").ToLowerInvariant(),
                Direction = Str(c, "direction").ToLowerInvariant(),
                Top = Str(c, "top"),
                Cycle = Str(c, "cycle").ToLowerInvariant(),
            };
        }
    }

    /// <summary>
    /// Reads setup names and the filters that setups already apply. A setup gets a SetupCycles or
    /// SetupMarkets entry only when its filter would make the matching tip pointless.
    /// </summary>
    private void ReadSetupBook(string path)
    {
        using var doc = Json(path);
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("setups", out var setups) || setups.ValueKind != JsonValueKind.Array)
            return;
        foreach (var s in setups.EnumerateArray())
        {
            if (s.ValueKind != JsonValueKind.Object) continue;
            var id = Str(s, "id");
            if (id.Length > 0)
            {
                var name = Str(s, "name");
                if (name.Length > 0) SetupNames[id] = name;
            }
            var cycle = Str(s, "cycle").ToLowerInvariant();
            // An empty or "ignore" cycle means no filter, so the setup stays open to cycle tips.
            if (id.Length > 0 && cycle.Length > 0 && cycle != "ignore") SetupCycles[id] = cycle;
            var market = Str(s, "market").ToLowerInvariant();
            if (id.Length > 0 && market is "up" or "down") SetupMarkets[id] = market;
        }
    }

    /// <summary>
    /// Turns the day's fire records into rows. Demo fires and fires without a parseable triggeredAt
    /// are dropped. Statuses are normalised: "failed" becomes a stopped miss, and "expired" or a
    /// miss that SetupHit.IsOldTimeout flags becomes EXP.
    /// </summary>
    private void ReadSetups(string path)
    {
        using var doc = Json(path);
        if (doc is null || doc.RootElement.ValueKind != JsonValueKind.Array) return;
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            if (Bool(e, "demo") || Time(e, "triggeredAt") is not { } triggered) continue;
            var status = Str(e, "status").ToLowerInvariant();
            var stopped = Bool(e, "stoppedOut");
            var deadline = Time(e, "deadline");
            var resolved = Time(e, "resolvedAt");
            // A failed fire counts as a miss that hit its failure level, so StoppedOut and
            // ResolveOpen treat it as a stop.
            if (status == "failed")
            {
                status = "miss";
                stopped = true;
            }
            // The timeout check needs a deadline. A miss without one stays a miss.
            if (status == "expired"
                || (status == "miss" && deadline is { } due && SetupHit.IsOldTimeout(SetupStatus.Miss, stopped, resolved, due)))
                status = Exp;
            var direction = Str(e, "direction").ToLowerInvariant();
            var row = new ReportSetupRow
            {
                Name = Str(e, "setupName"),
                SetupId = Str(e, "setupId"),
                BestPct = Dec(e, "bestPct"),
                LongBestPct = Dec(e, "longBestPct"),
                Glyph = Str(e, "glyph"),
                Ticker = Str(e, "ticker").ToUpperInvariant(),
                Up = !string.Equals(Str(e, "direction"), "down", StringComparison.OrdinalIgnoreCase),
                Direction = direction is "down" or "neutral" ? direction : "up",
                ExpectedPct = Dec(e, "expectedMovePct") ?? 0m,
                Period = Str(e, "evaluationPeriod"),
                Status = status,
                Stopped = stopped,
                RealizedPct = Dec(e, "realizedPct"),
                TriggerPrice = Dec(e, "triggerPrice") ?? 0m,
                FailPrice = Dec(e, "failPrice"),
                TriggeredAt = triggered,
                ResolvedAt = resolved,
                Deadline = deadline,
                Open = status is not ("hit" or "miss" or Exp),
                Market = MarketOf(e),
                Cycle = (int?)Dec(e, "cycle"),
                CycleAgainst = BoolOrNull(e, "cycleAgainst"),
            };
            Setups.Add(row);
            // Only trigger and resolution times feed the report's first and last times.
            Stamp(triggered);
            if (row.ResolvedAt is { } at) Stamp(at);
        }
    }

    /// <summary>
    /// Reads the day's cube runs from the "runs" array. The root must be a JSON object. On any
    /// other root, TryGetProperty throws InvalidOperationException, which the look-back callers
    /// catch.
    /// </summary>
    private void ReadRuns(string path)
    {
        using var doc = Json(path);
        if (doc is null || !doc.RootElement.TryGetProperty("runs", out var runs) || runs.ValueKind != JsonValueKind.Array)
            return;
        foreach (var r in runs.EnumerateArray())
        {
            // Names that parse as ConvergenceStatus, ignoring case, are put in canonical form
            // through EnumNames.Canon. Anything else is kept lowercased.
            var status = Enum.TryParse<ConvergenceStatus>(Str(r, "status"), true, out var named)
                ? EnumNames.Canon(named) : Str(r, "status").ToLowerInvariant();
            // "timedout" and misses that ConvergenceRun.LooksTimedOut flags from their times and
            // prices are both counted as EXP.
            if (status == "timedout"
                || (status == "miss" && ConvergenceRun.LooksTimedOut(Time(r, "resultAt"), Time(r, "deadline"),
                    Dec(r, "triggerPrice"), Dec(r, "target"), Dec(r, "failPrice"), Dec(r, "movePct"))))
                status = Exp;
            var run = new ReportCubeRun
            {
                Ticker = Str(r, "ticker").ToUpperInvariant(),
                CubeId = Str(r, "cubeId"),
                Status = status,
                Phase = Str(r, "phase"),
                MovePct = Dec(r, "movePct"),
                TriggerPrice = Dec(r, "triggerPrice"),
                Target = Dec(r, "target"),
                FailPrice = Dec(r, "failPrice"),
                TriggerAt = Time(r, "triggerAt") ?? MarkTime(r, "L3"),
                Deadline = Time(r, "deadline"),
                ResultAt = Time(r, "resultAt"),
                L1At = Time(r, "l1At") ?? MarkTime(r, "L1"),
                Market = MarketOf(r),
                Cycle = (int?)Dec(r, "cycle"),
                CycleAgainst = BoolOrNull(r, "cycleAgainst"),
            };
            Runs.Add(run);
            // Only an explicit l1At is stamped, not the mark fallback, and the trigger time is
            // never stamped.
            if (Time(r, "l1At") is { } l1) Stamp(l1);
            if (Time(r, "resultAt") is { } result) Stamp(result);
        }
    }

    /// <summary>
    /// Counts log rows by their third and fourth columns after skipping the header. Rows with fewer
    /// than four cells are ignored. A read error part-way keeps the counts gathered so far.
    /// </summary>
    private void ReadLog(string path)
    {
        if (!File.Exists(path)) return;
        try
        {
            foreach (var line in File.ReadLines(path).Skip(1))
            {
                var cells = SplitCsv(line);
                if (cells.Count < 4) continue;
                if (!Events.TryGetValue(cells[2], out var counts))
                    Events[cells[2]] = counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                counts[cells[3]] = counts.GetValueOrDefault(cells[3]) + 1;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Splits one CSV line. A quote toggles quoted mode, a doubled quote inside quotes becomes one
    /// literal quote, and commas split cells only outside quotes. The quote marks themselves are
    /// dropped. Example: x,"a,""b""",c gives x, then a,"b", then c. The last cell is always added,
    /// so a trailing comma gives a final empty cell and an empty line gives one empty cell.
    /// </summary>
    private static List<string> SplitCsv(string line)
    {
        var cells = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cell.Append('"');
                    i++;
                }
                else
                {
                    quoted = !quoted;
                }
            }
            else if (ch == ',' && !quoted)
            {
                cells.Add(cell.ToString());
                cell.Clear();
            }
            else
            {
                cell.Append(ch);
            }
        }
        cells.Add(cell.ToString());
        return cells;
    }

    /// <summary>
    /// Widens the first and last times to include t. The first call sets both.
    /// </summary>
    private void Stamp(DateTimeOffset t)
    {
        if (FirstSignal is null || t < FirstSignal) FirstSignal = t;
        if (LastUpdate is null || t > LastUpdate) LastUpdate = t;
    }

    /// <summary>
    /// Settles open items against closing prices. An open fire gets its realized percent from the
    /// close. It becomes a miss if the close is past its failure level, a hit if its DirMove
    /// reaches the expected percent, and EXP otherwise. Only "pin" runs are settled; "wait" runs
    /// stay open. Settled items get ClosedOut, and Open is left unchanged.
    /// </summary>
    private void ResolveOpen(IReadOnlyDictionary<string, decimal> closes)
    {
        foreach (var s in Setups.Where(s => s.Open))
        {
            // Skips tickers with no close, and non-positive prices that would break the percent or
            // divide by zero.
            if (!closes.TryGetValue(s.Ticker, out var close) || close <= 0m || s.TriggerPrice <= 0m) continue;
            // Example: trigger 50, close 51 gives (51 - 50) / 50 × 100 = 2.00.
            s.RealizedPct = Math.Round((close - s.TriggerPrice) / s.TriggerPrice * 100m, 2);
            s.Stopped = s.FailPrice is { } fail && (s.Up ? close <= fail : close >= fail);
            // A stop outranks a hit, so a fire whose close is past its failure level is a miss
            // even when DirMove reaches the target.
            s.Status = s.Stopped ? "miss" : s.DirMove >= s.ExpectedPct ? "hit" : Exp;
            s.ClosedOut = true;
            ResolvedAtClose = true;
        }
        foreach (var run in Runs.Where(x => x.Status == "pin"))
        {
            if (!closes.TryGetValue(run.Ticker, out var close)
                || run.TriggerPrice is not { } trigger || trigger <= 0m
                || run.Target is not { } target)
                continue;
            // The run's direction comes from its prices: a target at or above the trigger means
            // up.
            var up = target >= trigger;
            run.MovePct = Math.Round((close - trigger) / trigger * 100m, 2);
            var reached = up ? close >= target : close <= target;
            var failed = run.FailPrice is { } fail && (up ? close <= fail : close >= fail);
            // Example, up run with trigger 100, target 102 and fail 99: a close of 102.5 is a hit
            // with MovePct 2.50, 98.8 is a miss, and 101 is EXP.
            run.Status = reached && !failed ? "hit" : failed ? "miss" : Exp;
            run.ClosedOut = true;
            ResolvedAtClose = true;
        }
    }

    /// <summary>
    /// Includes fires settled at the close, which still carry Open.
    /// </summary>
    public IReadOnlyList<ReportSetupRow> Resolved => Setups.Where(s => !s.Open || s.ClosedOut).ToList();

    /// <summary>
    /// EXP rows are resolved but not scored, so they stay out of hit rates.
    /// </summary>
    public IReadOnlyList<ReportSetupRow> Scored => Resolved.Where(s => s.Status is "hit" or "miss").ToList();

    public int CubeExpired => Runs.Count(x => x.Status == Exp);

    /// <summary>
    /// Builds one stat per setup name, using the default case-sensitive grouping. Finished rows are
    /// those not open or settled at the close. Right-way counts positive DirMove. A near miss is a
    /// non-hit at least half-way to its target. Targets lists each distinct target and window pair.
    /// The verdict is filled in afterwards because Verdict reads the built stat. The result is
    /// sorted by hit rate, then by times fired.
    /// </summary>
    public IReadOnlyList<SetupStat> SetupStats()
    {
        var list = new List<SetupStat>();
        foreach (var group in Setups.GroupBy(s => s.Name))
        {
            var all = group.ToList();
            var done = all.Where(s => !s.Open || s.ClosedOut).ToList();
            var hits = done.Count(s => s.Status == "hit");
            var misses = done.Count(s => s.Status == "miss");
            var expired = done.Count(s => s.Status == Exp);
            // EXP rows split into those that moved the right way and the rest. The rest, zero
            // moves included, become ExpDown.
            var expUp = done.Count(s => s.Status == Exp && s.DirMove > 0m);
            var rightWay = done.Count(s => s.DirMove > 0m);
            var nearMiss = done.Count(s => s.Status != "hit" && s.ExpectedPct > 0m && s.DirMove >= s.ExpectedPct / 2m);
            var stops = done.Count(s => s.Stopped);
            var avgMove = done.Count == 0 ? 0m : done.Average(s => s.DirMove);
            var targets = all.Select(s => Pct(s.ExpectedPct) + " · " + PeriodLabel(s.Period)).Distinct().ToList();
            // Positional arguments: name, glyph, fired, resolved, hits, misses, expired, still
            // open, right way, near misses, stops, average move, targets, an empty verdict, EXP up
            // and EXP down.
            var stat = new SetupStat(group.Key, all[0].Glyph, all.Count, done.Count, hits, misses, expired,
                all.Count - done.Count, rightWay, nearMiss, stops, avgMove, string.Join(", ", targets), "",
                expUp, expired - expUp);
            list.Add(stat with { Verdict = Verdict(stat) });
        }
        return list.OrderByDescending(s => s.HitRate).ThenByDescending(s => s.Fired).ToList();
    }

    /// <summary>
    /// The first matching rule wins. Example: 10 resolved, 0 hits, average move +0.05, 3 EXP up
    /// gives LOWER TARGET, since 3 ≥ max(2, 0). Example: 16 resolved, 1 hit, 6 misses, 2 EXP down,
    /// average move -0.02, 1 EXP up, 1 near miss fails KEEP and LOWER TARGET, then (6 + 2) × 2 = 16
    /// ≥ 16 gives REVIEW.
    /// </summary>
    public static string Verdict(SetupStat s)
    {
        if (s.Resolved < 8) return "TOO FEW";
        if (s.Hits > 0 && s.AvgMove >= 0.10m && s.DirectionRate >= 50m) return "KEEP";
        if (s.AvgMove > 0m && (s.ExpUp >= Math.Max(2, s.Hits) || s.NearMiss >= Math.Max(2, s.Hits)))
            return TipLowerTarget;
        if (s.AvgMove <= -0.10m
            || (s.Resolved >= 15 && (s.Misses + s.ExpDown) * 2 >= s.Resolved)
            || (s.Hits == 0 && s.Resolved >= 15))
            return TipReview;
        return "WATCH";
    }

    public IReadOnlyList<CubeStat> CubeStats()
    {
        var ids = Runs.Select(x => x.CubeId).Concat(Cubes.Keys).Distinct(StringComparer.OrdinalIgnoreCase);
        var list = new List<CubeStat>();
        foreach (var id in ids)
        {
            var runs = Runs.Where(x => string.Equals(x.CubeId, id, StringComparison.OrdinalIgnoreCase)).ToList();
            var cube = Cubes.TryGetValue(id, out var known) ? known : new ReportCube(id, id, "");
            Events.TryGetValue(cube.Name, out var events);
            events ??= new Dictionary<string, int>();
            if (runs.Count == 0 && events.Count == 0) continue;
            var hits = runs.Count(x => x.Status == "hit");
            var misses = runs.Count(x => x.Status == "miss");
            var expired = runs.Count(x => x.Status == Exp);
            var moved = runs.Where(x => x.Status is "hit" or "miss" or Exp && x.MovePct.HasValue).ToList();
            var avgMove = moved.Count == 0 ? 0m : moved.Average(x => x.MovePct!.Value);
            // The log's "pin" count and the finished-run count can disagree, so the larger is
            // taken as the trigger count.
            var triggers = Math.Max(events.GetValueOrDefault("pin"), hits + misses + expired);
            var cascades = runs.Where(x => x.IsCascade).ToList();
            var progressions = runs.Where(x => !x.IsCascade).ToList();
            var verdict = CubeVerdict(
                progressions.Count(x => x.Status == "hit"),
                progressions.Count(x => x.Status == "miss"),
                progressions.Count(x => x.Status == Exp));
            var movedProgressions = moved.Where(x => !x.IsCascade).ToList();
            var progressionAvg = movedProgressions.Count == 0 ? 0m : movedProgressions.Average(x => x.MovePct!.Value);
            list.Add(new CubeStat(cube.Name, cube.Glyph,
                events.GetValueOrDefault("l1"), events.GetValueOrDefault("l2"), triggers,
                hits, misses, expired,
                runs.Count(x => x.Status is "wait" or "pin" && !x.ClosedOut),
                avgMove, verdict,
                runs.Count(x => x.Completed && !x.IsCascade),
                cascades.Count,
                cascades.Count(x => x.Status == "hit"),
                cascades.Count(x => x.Status == "miss"),
                cascades.Count(x => x.Status == Exp),
                progressionAvg));
        }
        return list.OrderByDescending(x => x.Hits).ThenByDescending(x => x.L1).ToList();
    }

    /// <summary>
    /// EXP runs count toward the sample size but not the rate. Example: 1 hit, 3 misses, 2 EXP
    /// gives 6 ≥ 5 runs and 1 / 4 = 25% ≥ 20%, so KEEP. Example: 0 hits, 10 misses, 6 EXP gives 16
    /// runs with no hit, so REVIEW. With 1 hit and 9 misses over 16 runs the rate is 10%, and the
    /// result is WATCH.
    /// </summary>
    public static string CubeVerdict(int hits, int misses, int expired)
    {
        if (hits + misses + expired < 5) return "TOO FEW";
        if (hits + misses > 0 && (decimal)hits / (hits + misses) >= 0.2m) return "KEEP";
        if (hits == 0 && hits + misses + expired >= 15) return TipReview;
        return "WATCH";
    }

    /// <summary>
    /// Totals across all cubes: starts and confirms come from the log's l1 and l2 events. Triggers
    /// are the larger of logged pins and finished runs. Hits come from the runs, and EXP from the
    /// log's "exp" events rather than from run statuses.
    /// </summary>
    public (int starts, int confirms, int triggers, int hits, int expired) Funnel()
    {
        int Total(string key) => Events.Values.Sum(e => e.GetValueOrDefault(key));
        var hits = Runs.Count(x => x.Status == "hit");
        return (Total("l1"), Total("l2"),
            Math.Max(Total("pin"), Runs.Count(x => x.Status is "hit" or "miss" or Exp)),
            hits, Total(Exp));
    }

    /// <summary>
    /// Hit rate by evaluation window over scored fires, as a percent, ordered by window length with
    /// unknown windows last.
    /// </summary>
    public IReadOnlyList<(string period, int scored, int hits, decimal rate)> Windows() =>
        Scored.GroupBy(s => s.Period)
            .Select(g => (g.Key, g.Count(), g.Count(s => s.Status == "hit"),
                g.Count() == 0 ? 0m : g.Count(s => s.Status == "hit") * 100m / g.Count()))
            .OrderBy(w => PeriodMinutes(w.Item1))
            .ToList();

    /// <summary>
    /// Groups by the hour of each trigger time in the offset it was read with.
    /// </summary>
    public IReadOnlyList<(int hour, int scored, int hits)> Hours() =>
        Scored.GroupBy(s => s.TriggeredAt.Hour)
            .Select(g => (g.Key, g.Count(), g.Count(s => s.Status == "hit")))
            .OrderBy(h => h.Item1)
            .ToList();

    /// <summary>
    /// Used only for sorting. The day-long windows share 390, and unknown codes get 999 so they
    /// sort last.
    /// </summary>
    private static int PeriodMinutes(string p) => p switch
    {
        "min5" => 5,
        "min10" => 10,
        "min15" => 15,
        "min30" => 30,
        "hour1" => 60,
        "hour2" => 120,
        "hour4" => 240,
        "day1" or "day" or "endOfDay" => 390,
        _ => 999,
    };

    /// <summary>
    /// Unknown codes are shown as written.
    /// </summary>
    public static string PeriodLabel(string p) => p switch
    {
        "min5" => "5 min",
        "min10" => "10 min",
        "min15" => "15 min",
        "min30" => "30 min",
        "hour1" => "1 hour",
        "hour2" => "2 hours",
        "hour4" => "4 hours",
        "day1" or "day" => "1 day",
        "endOfDay" => "end of day",
        _ => p,
    };

    /// <summary>
    /// Pct trims trailing zeros: 0.5 gives "0.5%" and 2 gives "2%". Signed always shows two
    /// decimals and a sign for non-zero values: 0.5 gives "+0.50%", -0.1 gives "-0.10%" and 0 gives
    /// "0.00%".
    /// </summary>
    private static string Pct(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture) + "%";

    private static string Signed(decimal v) => v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Null becomes an empty string before HTML encoding. Every piece of free text going into
    /// markup passes through this.
    /// </summary>
    internal static string H(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static string Clock(DateTimeOffset t) => t.ToString("h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a one-paragraph summary. The best setups are the first two in SetupStats order, by
    /// hit rate, that have at least 8 resolved and some scored fires. The cube rate divides hits by
    /// hit-plus-miss runs and is left out when there are none. Text over 480 characters is cut to
    /// 477 plus an ellipsis, so a 500-character text becomes 478.
    /// </summary>
    public string ShareText()
    {
        var scored = Scored;
        var hits = scored.Count(s => s.Status == "hit");
        var rate = scored.Count == 0 ? 0m : hits * 100m / scored.Count;
        var expired = Setups.Count(s => s.Status == Exp);
        var best = SetupStats()
            .Where(s => s.Resolved >= 8 && s.Scored > 0)
            .Take(2)
            .Select(s => $"{s.Glyph} {s.Name} {s.HitRate:0}%");
        var funnel = Funnel();
        var cubeScored = Runs.Count(x => x.Status is "hit" or "miss");
        var text = $"📊 Daily report {Day:ddd MMM d}: {Setups.Count} setups, {hits} hits / {scored.Count} ({rate:0.0}%)"
            + (expired > 0 ? $", {expired} EXP." : ".")
            + $" Convergence: {funnel.starts} starts → {funnel.triggers} triggers → {funnel.hits} hits"
            + (cubeScored > 0 ? $" ({funnel.hits * 100m / cubeScored:0.0}%)" : "")
            + (CubeExpired > 0 ? $", {CubeExpired} EXP." : ".")
            + (best.Any() ? " Best: " + string.Join(" · ", best) + "." : "");
        return text.Length > 480 ? text.Substring(0, 477) + "…" : text;
    }

    /// <summary>
    /// Writes setup rows sorted by trigger time, then cube runs in file order, under one
    /// twelve-column header. Only the name column is quoted. Unresolved fires show "open". Cube
    /// rows leave direction, expected percent, window and stopped empty, and mark cascades with
    /// "yes".
    /// </summary>
    public string RenderCsv()
    {
        // Wraps a value in quotes and doubles inner quotes: He said "x" becomes "He said ""x""".
        static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
        var sb = new StringBuilder();
        sb.AppendLine("kind,name,ticker,direction,triggered_et,status,realized_pct,expected_pct,window,stopped,at_close,cascade");
        foreach (var s in Setups.OrderBy(s => s.TriggeredAt))
        {
            sb.AppendLine(string.Join(",", new[]
            {
                "setup",
                Q(s.Name),
                s.Ticker,
                s.Up ? "up" : "down",
                s.TriggeredAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                s.Open && !s.ClosedOut ? "open" : s.Status,
                s.RealizedPct?.ToString(CultureInfo.InvariantCulture) ?? "",
                s.ExpectedPct.ToString(CultureInfo.InvariantCulture),
                PeriodLabel(s.Period),
                s.Stopped ? "yes" : "no",
                s.ClosedOut ? "yes" : "no",
                "",
            }));
        }
        foreach (var run in Runs)
        {
            // Falls back to the raw cube id when the book has no such cube.
            var name = Cubes.TryGetValue(run.CubeId, out var cube) ? cube.Name : run.CubeId;
            sb.AppendLine(string.Join(",", new[]
            {
                "cube",
                Q(name),
                run.Ticker,
                "",
                run.TriggerAt?.ToString("HH:mm:ss", CultureInfo.InvariantCulture) ?? "",
                run.Status,
                run.MovePct is { } move ? Math.Round(move, 2).ToString(CultureInfo.InvariantCulture) : "",
                "",
                "",
                "",
                run.ClosedOut ? "yes" : "no",
                run.IsCascade ? "yes" : "",
            }));
        }
        return sb.ToString();
    }

    public string RenderHtml(IReadOnlyList<ReportDaySummary> trend) => ReportHtml.Render(this, trend);

    /// <summary>
    /// Writes the HTML and the CSV for this day under the given root's reports folder, creating it
    /// if needed and overwriting earlier files. It returns the HTML path. The root passed in is
    /// used rather than DataRoot.
    /// </summary>
    public string Save(string dataRoot, IReadOnlyList<ReportDaySummary> trend)
    {
        Directory.CreateDirectory(ReportsFolder(dataRoot));
        var path = HtmlPath(dataRoot, Day);
        File.WriteAllText(path, RenderHtml(trend));
        File.WriteAllText(CsvPath(dataRoot, Day), RenderCsv());
        return path;
    }

    /// <summary>
    /// Loads each of the newest days in full, without closes, and returns their summaries oldest
    /// first. The saved flag is whether that day's HTML file exists.
    /// </summary>
    public static IReadOnlyList<ReportDaySummary> Trend(string dataRoot, int days = 10) =>
        Days(dataRoot, days).Reverse()
            .Select(d => Load(dataRoot, d).Summary(File.Exists(HtmlPath(dataRoot, d))))
            .ToList();

    /// <summary>
    /// Deletes report files dated before today minus keepDays, with today taken from the local
    /// clock. Example: keepDays 7 keeps the file dated exactly seven days back and deletes the one
    /// before it. Names that don't parse as a date, and files that fail to delete, are left alone.
    /// A keepDays of zero or less deletes nothing.
    /// </summary>
    public static void Prune(string dataRoot, int keepDays)
    {
        var folder = ReportsFolder(dataRoot);
        if (!Directory.Exists(folder) || keepDays <= 0) return;
        var cutoff = DateOnly.FromDateTime(DateTime.Now).AddDays(-keepDays);
        foreach (var file in Directory.EnumerateFiles(folder, "report_*.*"))
        {
            if (!DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(file).Substring("report_".Length), "yyyyMMdd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) || day >= cutoff)
                continue;
            try
            {
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Joins the parts with " · ". First and last times are shown in the offset they were read
    /// with, while "generated" uses the local clock.
    /// </summary>
    internal string HeaderLine()
    {
        var parts = new List<string> { "Setups + Convergence" };
        if (FirstSignal is { } first) parts.Add("first signal " + Clock(first) + " ET");
        if (LastUpdate is { } last) parts.Add("last update " + Clock(last) + " ET");
        if (FeedGaps.Count > 0)
            parts.Add("feed gaps " + FeedGaps.Sum(g => g.Minutes).ToString(CultureInfo.InvariantCulture) + " min");
        parts.Add("generated " + DateTime.Now.ToString("h:mm tt", CultureInfo.InvariantCulture));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Returns today's tips with a count of how often each one also came up recently. Seen is 1
    /// plus the number of earlier days whose tips share its key, and SeenOf is 1 plus the number of
    /// earlier days loaded. Example: 4 earlier days loaded, 2 of them with the same key, gives Seen
    /// 3 and SeenOf 5. Each earlier day is fully loaded, including its own cube pool.
    /// </summary>
    public IReadOnlyList<TuningTip> Tuning()
    {
        if (_tuning is not null) return _tuning;
        var today = TodayTips();
        var keys = new List<HashSet<string>>();
        if (today.Count > 0 && DataRoot.Length > 0)
        {
            // Only the newest 15 report days are searched, and they are not limited to trading
            // days. A Day far in the past can therefore find fewer earlier days.
            foreach (var day in Days(DataRoot, 15).Where(d => d < Day).Take(SeenDays - 1))
            {
                try
                {
                    // A day that fails to load is skipped and does not raise SeenOf.
                    keys.Add(Load(DataRoot, day).TodayTips().Select(t => t.Key).ToHashSet(StringComparer.OrdinalIgnoreCase));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                }
            }
        }
        _tuning = today
            .Select(t => t with { Seen = 1 + keys.Count(k => k.Contains(t.Key)), SeenOf = 1 + keys.Count })
            .ToList();
        return _tuning;
    }

    /// <summary>
    /// Turns each tip into an HTML fragment with the name in bold, a "(cube)" marker for cube tips,
    /// and the lowercased kind, reason and change. Every text part is HTML-encoded.
    /// </summary>
    public IReadOnlyList<string> Suggestions() =>
        Tuning()
            .Select(t => $"<b>{H(t.Name)}</b>{(t.IsCube ? " (cube)" : "")}: {H(t.Kind.ToLowerInvariant())}. {H(t.Why)}. {H(t.Change)}.")
            .ToList();

    /// <summary>
    /// Needs at least two windows with 10 or more scored fires. MaxBy returns the first window with
    /// the top rate.
    /// </summary>
    public string? BestWindowNote()
    {
        var windows = Windows().Where(w => w.scored >= 10).ToList();
        if (windows.Count < 2) return null;
        var best = windows.MaxBy(w => w.rate);
        return $"The {PeriodLabel(best.period)} window hit best today ({best.rate:0.0}% of {best.scored}).";
    }

    /// <summary>
    /// Setup tips come first. For each setup name with at least 8 resolved rows there is one
    /// verdict-driven tip, then five independent checks. Cube market and cycle tips follow from the
    /// pooled runs. Last come REVIEW tips for pooled cubes with enough runs and no hits. All tips
    /// are sorted by how many finished rows back them, then by KindOrder.
    /// </summary>
    public IReadOnlyList<TuningTip> TodayTips()
    {
        var tips = new List<TuningTip>();
        // Ordinal lookup matches SetupStats' default grouping by name.
        var stats = SetupStats().ToDictionary(s => s.Name, StringComparer.Ordinal);
        foreach (var group in Resolved.GroupBy(s => s.Name))
        {
            if (!stats.TryGetValue(group.Key, out var stat) || stat.Resolved < 8) continue;
            // Rows are the resolved fires of this name, EXP and closed-out rows included. 15 or
            // more resolved rows mark the finding as Clear.
            var c = new TipContext(stat, group.ToList(), stat.Resolved >= 15 ? "Clear" : "Early sign");
            switch (stat.Verdict)
            {
                case TipLowerTarget:
                    AddTip(tips, LowerTarget(c));
                    break;
                case TipReview:
                    // A setup REVIEW tip gives no projected score, shown as "—".
                    tips.Add(c.Tip(TipReview, $"fired {stat.Fired} times, {stat.Hits} hit{(stat.Hits == 1 ? "" : "s")}, average move {Signed(stat.AvgMove)}",
                        "Rework the trigger or the target", "—"));
                    break;
                case "KEEP":
                    AddTip(tips, RaiseTarget(c));
                    break;
            }
            // These checks run whatever the verdict was, WATCH included, and each adds a tip only
            // when its own bar is met.
            AddTip(tips, LongerWindow(c));
            AddTip(tips, TimeOfDay(c));
            AddTip(tips, StoppedOut(c));
            AddTip(tips, SetupMarketTip(c));
            AddTip(tips, SetupCycleTip(c));
        }

        var pool = CubePool();
        var marketTips = CubeMarketTips(pool);
        tips.AddRange(marketTips);
        tips.AddRange(CubeCycleTips(pool));
        foreach (var (name, runs) in pool.runs)
        {
            // A cube needs CubeMinRuns pooled non-cascade runs, none of them a hit, and no MARKET
            // tip from this call. The loop therefore never gives one cube both a MARKET and a
            // REVIEW tip.
            if (runs.Count < CubeMinRuns || runs.Any(x => x.Status == "hit")
                || marketTips.Any(t => string.Equals(t.Name, name, StringComparison.Ordinal)))
                continue;
            // Null when the pooled name is a raw id missing from the book. The tip then has no
            // glyph, and ReviewChange gets an empty direction.
            var cube = Cubes.Values.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal));
            // Runs without a move are left out of the average. The average is 0 when no run has
            // one.
            var avgMove = runs.Where(x => x.MovePct.HasValue).Select(x => x.MovePct!.Value).DefaultIfEmpty(0m).Average();
            var cascades = pool.cascades.GetValueOrDefault(name);
            var skipped = cascades <= 0 ? "" : $" ({cascades} startup cascade{(cascades == 1 ? "" : "s")} not counted)";
            tips.Add(new TuningTip(TipReview, name, cube?.Glyph ?? "", true,
                PoolPrefix(pool.days) + $"{runs.Count} triggers, 0 hits{skipped}, average move {Signed(avgMove)}",
                ReviewChange(cube?.Direction ?? "", avgMove, runs),
                "0 / " + runs.Count.ToString(CultureInfo.InvariantCulture), "—",
                runs.Count >= 15 ? "Clear" : "Early sign", "", runs.Count)
            { PoolDays = pool.days });
        }
        return tips.OrderByDescending(t => t.Finished).ThenBy(t => KindOrder(t.Kind)).ToList();
    }

    /// <summary>
    /// Kinds not listed, RAISE TARGET among them, rank last among tips with equal support.
    /// </summary>
    private static int KindOrder(string kind) => kind switch
    {
        TipReview => 0,
        TipLowerTarget => 1,
        TipLongerWindow => 2,
        TipTimeOfDay => 3,
        TipStoppedOut => 4,
        TipMarket => 5,
        TipCycle => 6,
        _ => 7,
    };

    /// <summary>
    /// Falls back to the id, so runs of cubes missing from the book are grouped under their id.
    /// </summary>
    private string CubeNameOf(string cubeId) => Cubes.TryGetValue(cubeId, out var cube) ? cube.Name : cubeId;

    /// <summary>
    /// Finished non-cascade runs of the named cube for this day only, matched by name through
    /// CubeNameOf.
    /// </summary>
    private List<ReportCubeRun> FinishedProgressions(string cubeName) =>
        Runs.Where(x => !x.IsCascade && x.Status is "hit" or "miss" or Exp
                        && string.Equals(CubeNameOf(x.CubeId), cubeName, StringComparison.Ordinal))
            .ToList();

    /// <summary>
    /// Example: an up cube with an average move of -0.3 gets the other-way text. An up cube at +0.2
    /// gets the market or no-market text, depending on whether any run has a market reading.
    /// </summary>
    private static string ReviewChange(string direction, decimal avgMove, IReadOnlyList<ReportCubeRun> done)
    {
        if ((direction == "up" && avgMove < 0m) || (direction == "down" && avgMove > 0m)) return ReviewOtherWayText;
        return done.Any(x => x.Market != null) ? ReviewMarketText : ReviewNoMarketText;
    }

    /// <summary>
    /// One day gives no prefix; 3 days gives "last 3 trading days: ".
    /// </summary>
    private static string PoolPrefix(int days) => days <= 1 ? "" : $"last {days} trading days: ";

    /// <summary>
    /// Gathers per-day results for one cube over the newest five trading days up to today, oldest
    /// first, reading only the run files. Each day counts non-cascade finished runs, split by
    /// market side where known, while cascades are only totalled. Moves are turned to the cube's
    /// favour before averaging. An empty root or cube id returns a snapshot with only the date
    /// taken.
    /// </summary>
    public static CubeResultsSnapshot CubeSnapshot(string dataRoot, string cubeId, string direction, DateOnly today)
    {
        var snapshot = new CubeResultsSnapshot { Taken = today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) };
        if (string.IsNullOrWhiteSpace(dataRoot) || string.IsNullOrWhiteSpace(cubeId)) return snapshot;
        var moves = new List<decimal>();
        // Days arrive newest first, so Take(5) picks the five latest trading days, and Reverse
        // puts them oldest first.
        foreach (var day in Days(dataRoot, 20).Where(d => d <= today && MarketCalendar.IsTradingDay(d)).Take(5).Reverse())
        {
            var result = new CubeResultDay { Day = day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) };
            try
            {
                var report = new DailyReport { Day = day, DataRoot = dataRoot };
                report.ReadRuns(CubesFile(dataRoot, day));
                var runs = report.Runs
                    .Where(x => string.Equals(x.CubeId, cubeId, StringComparison.OrdinalIgnoreCase)
                                && x.Status is "hit" or "miss" or Exp)
                    .ToList();
                snapshot.Cascades += runs.Count(x => x.IsCascade);
                foreach (var run in runs.Where(x => !x.IsCascade))
                {
                    var hit = run.Status == "hit";
                    var miss = run.Status == "miss";
                    result.Hits += hit ? 1 : 0;
                    result.Misses += miss ? 1 : 0;
                    result.Expired += run.Status == Exp ? 1 : 0;
                    if (run.Market == "up")
                    {
                        result.UpHits += hit ? 1 : 0;
                        result.UpMisses += miss ? 1 : 0;
                    }
                    else if (run.Market == "down")
                    {
                        result.DownHits += hit ? 1 : 0;
                        result.DownMisses += miss ? 1 : 0;
                    }
                    if (run.MovePct is { } move)
                        moves.Add(direction == "down" ? -move : direction == "neutral" ? Math.Abs(move) : move);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
            }
            snapshot.Days.Add(result);
        }
        snapshot.AvgMove = moves.Count == 0 ? null : Math.Round(moves.Average(), 2);
        return snapshot;
    }

    /// <summary>
    /// The same five-day view for one setup, loading each day in full. Fired counts every matching
    /// row, open ones included. Only finished rows add to the per-day counts and to the DirMove
    /// average. No closes are passed, so rows still open on a day stay uncounted.
    /// </summary>
    public static CubeResultsSnapshot SetupSnapshot(string dataRoot, string setupId, string setupName, DateOnly today)
    {
        var snapshot = new CubeResultsSnapshot { Taken = today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) };
        if (string.IsNullOrWhiteSpace(dataRoot)) return snapshot;
        var moves = new List<decimal>();
        foreach (var day in Days(dataRoot, 20).Where(d => d <= today && MarketCalendar.IsTradingDay(d)).Take(5).Reverse())
        {
            var result = new CubeResultDay { Day = day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) };
            try
            {
                var rows = Load(dataRoot, day).Setups
                    .Where(s => (setupId.Length > 0 && string.Equals(s.SetupId, setupId, StringComparison.OrdinalIgnoreCase))
                                || (s.SetupId.Length == 0 && string.Equals(s.Name, setupName, StringComparison.OrdinalIgnoreCase)))
                    .ToList();
                snapshot.Fired += rows.Count;
                foreach (var row in rows.Where(s => (!s.Open || s.ClosedOut) && s.Status is "hit" or "miss" or Exp))
                {
                    var hit = row.Status == "hit";
                    var miss = row.Status == "miss";
                    result.Hits += hit ? 1 : 0;
                    result.Misses += miss ? 1 : 0;
                    result.Expired += row.Status == Exp ? 1 : 0;
                    if (row.Market == "up")
                    {
                        result.UpHits += hit ? 1 : 0;
                        result.UpMisses += miss ? 1 : 0;
                    }
                    else if (row.Market == "down")
                    {
                        result.DownHits += hit ? 1 : 0;
                        result.DownMisses += miss ? 1 : 0;
                    }
                    moves.Add(row.DirMove);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
            }
            snapshot.Days.Add(result);
        }
        snapshot.AvgMove = moves.Count == 0 ? null : Math.Round(moves.Average(), 2);
        return snapshot;
    }

    /// <summary>
    /// Pools finished runs by cube name over today and up to four earlier trading days taken from
    /// the newest 20 report days. Cascades go into a separate count. Because runs are keyed by the
    /// current book's names, two ids sharing a name are merged. The day count includes only days
    /// that added a finished run, with a floor of 1. The result is cached.
    /// </summary>
    private (Dictionary<string, List<ReportCubeRun>> runs, Dictionary<string, int> cascades, int days) CubePool()
    {
        if (_cubePool is { } cached) return cached;
        var runs = new Dictionary<string, List<ReportCubeRun>>(StringComparer.Ordinal);
        var cascades = new Dictionary<string, int>(StringComparer.Ordinal);

        bool Add(IEnumerable<ReportCubeRun> source)
        {
            var any = false;
            foreach (var run in source.Where(x => x.Status is "hit" or "miss" or Exp))
            {
                any = true;
                var name = CubeNameOf(run.CubeId);
                if (run.IsCascade)
                {
                    cascades[name] = cascades.GetValueOrDefault(name) + 1;
                }
                else
                {
                    if (!runs.TryGetValue(name, out var list)) runs[name] = list = new List<ReportCubeRun>();
                    list.Add(run);
                }
            }
            return any;
        }

        // Today counts as a pool day only if it has a finished run. Example: nothing finished
        // today but three earlier days with finished runs gives 3 days.
        var days = Add(Runs) ? 1 : 0;
        if (DataRoot.Length > 0)
        {
            // Take limits the earlier days looked at, not the days that contribute, so a day with
            // no finished runs still uses up one of the four.
            foreach (var day in Days(DataRoot, 20).Where(d => d < Day && MarketCalendar.IsTradingDay(d)).Take(CubePoolDays - 1))
            {
                try
                {
                    var report = new DailyReport { Day = day, DataRoot = DataRoot };
                    report.ReadRuns(CubesFile(DataRoot, day));
                    if (Add(report.Runs)) days++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
                {
                }
            }
        }
        _cubePool = (runs, cascades, Math.Max(1, days));
        return _cubePool.Value;
    }

    /// <summary>
    /// Explains an empty cube section. It returns null when there is a cube tip or no cube activity
    /// at all. With CubeMinRuns or more pooled runs on some cube it reports that nothing needed
    /// changing. Otherwise it states the range of pooled run counts, so counts 3 and 6 give "3–6"
    /// and a single count 5 gives "5".
    /// </summary>
    public string? CubeTipsNote()
    {
        if (Tuning().Any(t => t.IsCube) || (Runs.Count == 0 && Events.Count == 0)) return null;
        var pool = CubePool();
        var span = pool.days > 1 ? $" over the last {pool.days} trading days" : "";
        // Book cubes seen in the pool or in today's log; a cube known only from the log counts 0
        // runs.
        var finished = Cubes.Values
            .Where(c => pool.runs.ContainsKey(c.Name) || Events.ContainsKey(c.Name))
            .Select(c => pool.runs.TryGetValue(c.Name, out var runs) ? runs.Count : 0)
            .ToList();
        // When no book cube matched, the pool's own counts are used, including those grouped under
        // raw ids.
        if (finished.Count == 0) finished = pool.runs.Values.Select(l => l.Count).ToList();
        var best = finished.Count == 0 ? 0 : finished.Max();
        if (best >= CubeMinRuns)
            return $"No Convergence suggestions: the cubes with {CubeMinRuns}+ clean finished runs" +
                $"{span} showed nothing to change.";
        var low = finished.Count == 0 ? 0 : finished.Min();
        var range = low == best ? best.ToString(CultureInfo.InvariantCulture) : $"{low}–{best}";
        return $"No Convergence suggestions yet: a cube needs {CubeMinRuns}+ clean finished runs" +
            $"{span} (startup cascades don't count); yours had {range}.";
    }

    /// <summary>The side whose win rate clears the market bar, with its hits and
    /// count and the other side's, or null. The side needs at least
    /// <see cref="MarketMinSide"/> finished runs and must beat the overall rate by
    /// <see cref="MarketMinGap"/> points, while the other side has runs and wins
    /// below the overall rate.</summary>
    internal static (string side, int hits, int count, int otherHits, int otherCount)?
        MarketSide(int hits, int finished, int upHits, int upCount, int downHits, int downCount)
    {
        // Runs with no market reading count in finished but on neither side. Example: 4 hits in 10
        // gives 40% overall. Up 4 of 5 is 80%, which beats it by 40 points, and down 0 of 5 is 0%,
        // below 40%. So the result is ("up", 4, 5, 0, 5).
        if (finished <= 0) return null;
        var overall = (decimal)hits / finished * 100m;
        // At most one side can win, since each test needs the other side below the overall rate.
        if (SideWins(upHits, upCount, downHits, downCount, overall))
            return ("up", upHits, upCount, downHits, downCount);
        if (SideWins(downHits, downCount, upHits, upCount, overall))
            return ("down", downHits, downCount, upHits, upCount);
        return null;
    }

    private static bool SideWins(int sideHits, int sideCount, int otherHits, int otherCount, decimal overall) =>
        sideCount >= MarketMinSide
        && (decimal)sideHits / sideCount * 100m - overall >= MarketMinGap
        // An empty other side is not a finding.
        && otherCount > 0
        && (decimal)otherHits / otherCount * 100m < overall;

    /// <summary>
    /// Example: "hit 4 of 5 when the market was up, 0 of 5 when it was down".
    /// </summary>
    private static string MarketWhy((string side, int hits, int count, int otherHits, int otherCount) pick)
    {
        var otherSide = pick.side == "up" ? "down" : "up";
        return $"hit {pick.hits} of {pick.count} when the market was {pick.side}, " +
               $"{pick.otherHits} of {pick.otherCount} when it was {otherSide}";
    }

    private static string MarketChange(string side) =>
        "Ignore market → " + (side == "up" ? "Market up today" : "Market down today");

    /// <summary>
    /// Formats a score as "hits / count", for example "3 / 8".
    /// </summary>
    private static string MarketScore(int hits, int count) =>
        hits.ToString(CultureInfo.InvariantCulture) + " / " + count.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Skips setups whose book entry already filters on market. The current score comes from the
    /// stat's hits over the resolved rows, EXP included, and the projected score is the winning
    /// side's hits over its count.
    /// </summary>
    private TuningTip? SetupMarketTip(TipContext c)
    {
        if (c.SetupId.Length > 0 && SetupMarkets.ContainsKey(c.SetupId)) return null;
        var up = c.Rows.Where(r => r.Market == "up").ToList();
        var down = c.Rows.Where(r => r.Market == "down").ToList();
        if (MarketSide(c.Stat.Hits, c.Finished,
            up.Count(r => r.Status == "hit"), up.Count,
            down.Count(r => r.Status == "hit"), down.Count) is not { } pick) return null;
        return c.Tip(TipMarket, MarketWhy(pick), MarketChange(pick.side),
            MarketScore(pick.hits, pick.count));
    }

    /// <summary>The best cycle filter for a set of runs, or null when no
    /// option qualifies: keep at least CycleMinKept scored fires, keep
    /// fewer than all, and beat the unfiltered hit rate by CycleMinGap.
    /// With several options clearing the bar, the biggest improvement wins
    /// (ties keep the first, the list's order).</summary>
    public static (string option, int hits, int kept, int allHits, int allCount)? CycleOption(
        IReadOnlyList<(string status, int? cycle, bool? against)> rows)
    {
        // Only hit and miss count, so EXP rows play no part in the filter choice.
        var scored = rows.Where(r => r.status == "hit" || r.status == "miss").ToList();
        if (scored.Count == 0) return null;
        var allHits = scored.Count(r => r.status == "hit");
        var allRate = (decimal)allHits / scored.Count * 100m;
        (string option, int hits, int kept, int allHits, int allCount)? best = null;
        decimal bestRate = 0m;
        // A null score fails both score tests, and a null trend flag fails the trend test, so rows
        // with unknown cycle data are always filtered out. Example: 20 scored, 6 hits (30%).
        // Friendly-only keeps 9 with 4 hits, 44.4%, 14.4 points better, so it qualifies. Score-50
        // keeps 14 with 5 hits, 35.7%, only 5.7 points better, so it is rejected.
        foreach (var (option, keep) in new (string, Func<(string status, int? cycle, bool? against), bool>)[]
        {
            ("Ignore cycle → Friendly only (70+)", r => r.cycle >= 70),
            ("Ignore cycle → Not against the trend", r => r.against == false),
            ("Ignore cycle → Score at least 50", r => r.cycle >= 50),
        })
        {
            var kept = scored.Where(keep).ToList();
            // A filter that keeps every scored fire changes nothing, so it is skipped.
            if (kept.Count < CycleMinKept || kept.Count == scored.Count) continue;
            var hits = kept.Count(r => r.status == "hit");
            var rate = (decimal)hits / kept.Count * 100m;
            if (rate - allRate < CycleMinGap) continue;
            // Strict > keeps the earlier option when two rates tie.
            if (best is null || rate > bestRate)
            {
                best = (option, hits, kept.Count, allHits, scored.Count);
                bestRate = rate;
            }
        }
        return best;
    }

    /// <summary>
    /// Example: "hit 4 of 9 scored fires that pass the filter, 6 of 20 overall".
    /// </summary>
    private static string CycleWhy((string option, int hits, int kept, int allHits, int allCount) p) =>
        $"hit {p.hits} of {p.kept} scored fires that pass the filter, " +
        $"{p.allHits} of {p.allCount} overall";

    /// <summary>
    /// Skips setups whose book entry already has a cycle filter. The tip is built directly rather
    /// than through TipContext.Tip, so both scores are over scored fires rather than all resolved
    /// rows, and confidence depends on the scored count.
    /// </summary>
    private TuningTip? SetupCycleTip(TipContext c)
    {
        if (c.SetupId.Length > 0 && SetupCycles.ContainsKey(c.SetupId)) return null;
        if (CycleOption(c.Rows.Select(r => (r.Status, r.Cycle, r.CycleAgainst)).ToList()) is not { } p)
            return null;
        return new TuningTip(TipCycle, c.Stat.Name, c.Stat.Glyph, false, CycleWhy(p), p.option,
            MarketScore(p.allHits, p.allCount), MarketScore(p.hits, p.kept),
            p.allCount >= 15 ? "Clear" : "Early sign",
            c.SetupId, c.Finished);
    }

    /// <summary>
    /// Only cubes with no cycle setting, or "ignore", are checked, using their pooled runs. The
    /// tip's support figure is the pooled run count.
    /// </summary>
    private List<TuningTip> CubeCycleTips((Dictionary<string, List<ReportCubeRun>> runs, Dictionary<string, int> cascades, int days) pool)
    {
        var tips = new List<TuningTip>();
        foreach (var cube in Cubes.Values)
        {
            if (cube.Cycle.Length > 0 && cube.Cycle != "ignore") continue;
            var runs = pool.runs.TryGetValue(cube.Name, out var found) ? found : new List<ReportCubeRun>();
            if (CycleOption(runs.Select(x => (x.Status, x.Cycle, x.CycleAgainst)).ToList()) is not { } p) continue;
            tips.Add(new TuningTip(TipCycle, cube.Name, cube.Glyph, true, PoolPrefix(pool.days) + CycleWhy(p), p.option,
                MarketScore(p.allHits, p.allCount), MarketScore(p.hits, p.kept),
                p.allCount >= 15 ? "Clear" : "Early sign", "", runs.Count)
            { PoolDays = pool.days });
        }
        return tips;
    }

    /// <summary>Hits, misses and EXP per cycle band, in the order Easier,
    /// Normal, Harder, for each setup side and each cube with any scored
    /// cycle.</summary>
    public IReadOnlyList<(string name, string glyph, bool cube, int side, int[] pass, int[] miss, int[] wait)> CycleBands()
    {
        // Each group fills three-slot arrays at index 2 minus the band from CycleVerdict.Band.
        // Rows with no cycle score, or with a status other than hit, miss or EXP, are ignored. A
        // group with no counted row is left out.
        var list = new List<(string, string, bool, int, int[], int[], int[])>();
        void Add(string name, string glyph, bool cube, int side, IEnumerable<(string status, int? cycle)> rows)
        {
            var pass = new int[3]; var miss = new int[3]; var wait = new int[3];
            var any = false;
            foreach (var (status, cycle) in rows)
            {
                if (cycle is not int score) continue;
                var column = 2 - CycleVerdict.Band(score);
                if (status == "hit") { pass[column]++; any = true; }
                else if (status == "miss") { miss[column]++; any = true; }
                else if (status == Exp) { wait[column]++; any = true; }
            }
            if (any) list.Add((name, glyph, cube, side, pass, miss, wait));
        }
        // Setups are grouped by name and side (-1, 0 or 1), so one setup firing both ways gets two
        // rows. Open rows are included but skipped by the status test.
        foreach (var group in Setups.GroupBy(s => (s.Name, Side: Side(s.Direction))))
        {
            var s0 = group.First();
            Add(group.Key.Name, s0.Glyph, false, group.Key.Side, group.Select(r => (r.Status, r.Cycle)));
        }
        // Cube groups use non-cascade runs by name. The side comes from the book's direction,
        // defaulting to up when the cube isn't in the book.
        foreach (var group in Runs.Where(r => !r.IsCascade).GroupBy(r => CubeNameOf(r.CubeId)))
        {
            var cube = Cubes.Values.FirstOrDefault(c => c.Name == group.Key);
            Add(group.Key, cube?.Glyph ?? "", true, Side(cube?.Direction ?? "up"),
                group.Select(r => (r.Status, r.Cycle)));
        }
        return list;
    }

    /// <summary>
    /// Checks pooled runs of each cube not already filtered on market. The current score is all
    /// pooled hits over pooled runs, and the projected one is the winning side's.
    /// </summary>
    private List<TuningTip> CubeMarketTips((Dictionary<string, List<ReportCubeRun>> runs, Dictionary<string, int> cascades, int days) pool)
    {
        var tips = new List<TuningTip>();
        foreach (var cube in Cubes.Values)
        {
            if (cube.Market is "up" or "down") continue;
            var runs = pool.runs.TryGetValue(cube.Name, out var found) ? found : new List<ReportCubeRun>();
            if (runs.Count == 0) continue;
            var hits = runs.Count(x => x.Status == "hit");
            var up = runs.Where(x => x.Market == "up").ToList();
            var down = runs.Where(x => x.Market == "down").ToList();
            if (MarketSide(hits, runs.Count,
                up.Count(x => x.Status == "hit"), up.Count,
                down.Count(x => x.Status == "hit"), down.Count) is not { } pick) continue;
            tips.Add(new TuningTip(TipMarket, cube.Name, cube.Glyph, true, PoolPrefix(pool.days) + MarketWhy(pick),
                MarketChange(pick.side), MarketScore(hits, runs.Count), MarketScore(pick.hits, pick.count),
                runs.Count >= 15 ? "Clear" : "Early sign", "", runs.Count)
            { PoolDays = pool.days });
        }
        return tips;
    }

    /// <summary>
    /// Uses the recorded best move when present. Otherwise a hit counts at least its target, and
    /// anything else counts its DirMove floored at 0. Example: a hit with target 1.0 and DirMove
    /// 0.8 counts 1.0.
    /// </summary>
    internal static decimal Best(ReportSetupRow r)
    {
        if (r.BestPct is { } best) return best;
        return r.Status == "hit" ? Math.Max(r.ExpectedPct, r.DirMove) : Math.Max(0m, r.DirMove);
    }

    /// <summary>
    /// Counts rows whose best move reaches factor times their own target. Rows with no positive
    /// target never count. Example: target 1.0 and factor 0.5 need a best move of 0.5 or more.
    /// </summary>
    internal static int HitsAt(IEnumerable<ReportSetupRow> rows, decimal factor) =>
        rows.Count(r => r.ExpectedPct > 0m && Best(r) >= r.ExpectedPct * factor);

    /// <summary>
    /// Rounds to the nearest 0.05, halves away from zero, with 0.05 as the floor. Example: 0.78
    /// becomes 0.80, 0.45 stays 0.45, and 0.02 rounds to 0 and is raised to 0.05.
    /// </summary>
    private static decimal RoundTarget(decimal pct) =>
        Math.Max(0.05m, Math.Round(pct * 20m, MidpointRounding.AwayFromZero) / 20m);

    /// <summary>
    /// Picks the gentlest cut from 0.75 down to 0.4 that would have made at least 40% of finished
    /// rows hits. Failing that, it takes the cut with the most projected hits, preferring the
    /// larger factor on ties. Example: 10 finished, target 1.0, 3 rows reach 0.75 and 4 reach 0.6,
    /// so it suggests 1% → 0.6%. The projection is marked estimated when no row has a recorded best
    /// move.
    /// </summary>
    private static TuningTip? LowerTarget(TipContext c)
    {
        var s = c.Stat;
        if (c.Target <= 0m) return null;
        var factors = new[] { 0.75m, 0.6m, 0.5m, 0.4m };
        var factor = factors.FirstOrDefault(f => HitsAt(c.Rows, f) >= 0.4m * c.Finished);
        if (factor == 0m)
            factor = factors.OrderByDescending(f => HitsAt(c.Rows, f)).ThenByDescending(f => f).First();
        var hits = HitsAt(c.Rows, factor);
        var why = s.RightRate >= 60m
            ? $"went the right way {s.RightRate:0}% of the time but rarely reached {Pct(c.Target)}"
            : $"{s.NearMiss} near misses (half-way to target) against {s.Hits} hit{(s.Hits == 1 ? "" : "s")}";
        var change = Pct(c.Target) + " → " + Pct(RoundTarget(c.Target * factor));
        // When the cut would not add hits, the tip gives general advice and no number.
        if (hits <= s.Hits)
            return c.Tip(TipLowerTarget, why, "A smaller target or a longer window", "—");
        return c.Tip(TipLowerTarget, why, change, c.Score(hits), c.Estimated);
    }

    /// <summary>
    /// Suggests a larger target only when the setup hits well and at least half of its hits with a
    /// recorded best move went past twice the target. Example: 6 such hits, 4 of them doubled,
    /// passes because 4 × 2 ≥ 6. The factor is the largest from 2 down to 1.25 that would still
    /// keep 75% of current hits.
    /// </summary>
    private static TuningTip? RaiseTarget(TipContext c)
    {
        var s = c.Stat;
        var hits = c.Rows.Where(r => r.Status == "hit" && r.BestPct.HasValue).ToList();
        if (s.Scored < 8 || s.HitRate < 50m || hits.Count < 5 || c.Target <= 0m) return null;
        var doubled = hits.Count(r => r.BestPct >= r.ExpectedPct * 2m);
        if (doubled * 2 < hits.Count) return null;
        var factor = new[] { 2m, 1.75m, 1.5m, 1.25m }.FirstOrDefault(f => HitsAt(c.Rows, f) >= 0.75m * s.Hits);
        if (factor == 0m) return null;
        return c.Tip(TipRaiseTarget, $"{doubled} of {hits.Count} hits kept going past 2× the target",
            Pct(c.Target) + " → " + Pct(RoundTarget(c.Target * factor)), c.Score(HitsAt(c.Rows, factor)));
    }

    /// <summary>
    /// Needs at least max(4, finished / 2) EXP rows, using integer division (11 finished need 5),
    /// plus a longer window to move to and a target. When at least half the rows have a
    /// longer-window best move, it projects hits from those. Otherwise it needs two or more EXP
    /// rows that got half-way, and it gives no projected score.
    /// </summary>
    private static TuningTip? LongerWindow(TipContext c)
    {
        var s = c.Stat;
        if (s.Expired < Math.Max(4, c.Finished / 2) || LongerPeriod(c.Period) is not { } longer || c.Target <= 0m)
            return null;
        var change = PeriodLabel(c.Period) + " → " + PeriodLabel(longer);
        var why = $"{s.Expired} of {c.Finished} ran out of time (EXP)";
        if (c.Rows.Count(r => r.LongBestPct.HasValue) * 2 >= c.Finished)
        {
            var hits = c.Rows.Count(r => r.Status == "hit" || (r.LongBestPct is { } best && best >= r.ExpectedPct));
            // A projection that adds no hits gives no tip.
            if (hits <= s.Hits) return null;
            return c.Tip(TipLongerWindow, why, change, c.Score(hits));
        }
        var halfWay = c.Rows.Count(r => r.Status == Exp && r.ExpectedPct > 0m && r.DirMove >= r.ExpectedPct / 2m);
        if (halfWay < 2) return null;
        return c.Tip(TipLongerWindow, why + $"; {halfWay} of those were past half-way", change, "—");
    }

    /// <summary>
    /// Tries splitting the day at each hour from 10 through 15, with at least 4 rows on each side.
    /// A side qualifies if its hit rate is at least 40% and three times the other side's rate is no
    /// more than it. The split with the widest gap wins. Rates divide hits by all rows, EXP
    /// included. Example: split at 13, 3 of 5 before (0.6) and 1 of 6 after (0.167), gives "Stop at
    /// 1:00 PM".
    /// </summary>
    private static TuningTip? TimeOfDay(TipContext c)
    {
        if (c.Finished < 10) return null;
        (int hour, bool early, decimal gap, int hits, int count, int otherHits, int otherCount)? best = null;
        for (var hour = 10; hour <= 15; hour++)
        {
            var before = c.Rows.Where(r => r.TriggeredAt.Hour < hour).ToList();
            var after = c.Rows.Where(r => r.TriggeredAt.Hour >= hour).ToList();
            if (before.Count < 4 || after.Count < 4) continue;
            var beforeHits = before.Count(r => r.Status == "hit");
            var afterHits = after.Count(r => r.Status == "hit");
            var beforeRate = (decimal)beforeHits / before.Count;
            var afterRate = (decimal)afterHits / after.Count;
            // Both conditions can't hold at one hour, so the continue only skips a check that
            // would fail.
            if (beforeRate >= 0.4m && afterRate * 3m <= beforeRate
                && (best is null || beforeRate - afterRate > best.Value.gap))
            {
                best = (hour, true, beforeRate - afterRate, beforeHits, before.Count, afterHits, after.Count);
                continue;
            }
            if (afterRate >= 0.4m && beforeRate * 3m <= afterRate
                && (best is null || afterRate - beforeRate > best.Value.gap))
                best = (hour, false, afterRate - beforeRate, afterHits, after.Count, beforeHits, before.Count);
        }
        if (best is not { } b) return null;
        var at = new TimeOnly(b.hour, 0).ToString("h:mm tt", CultureInfo.InvariantCulture);
        var why = b.early
            ? $"hit {b.hits} of {b.count} before {at}, {b.otherHits} of {b.otherCount} after"
            : $"hit {b.otherHits} of {b.otherCount} before {at}, {b.hits} of {b.count} after";
        var change = b.early ? "Stop at " + at : "Start at " + at;
        return c.Tip(TipTimeOfDay, why, change,
            b.hits.ToString(CultureInfo.InvariantCulture) + " / " + b.count.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Flags setups that mostly hit their failure level: stops of at least max(4, finished / 2
    /// rounded up) with a hit rate under 20%. Example: 9 finished need 5 stops. The average best
    /// move before the stop is added only when at least 3 stopped rows recorded one.
    /// </summary>
    private static TuningTip? StoppedOut(TipContext c)
    {
        var s = c.Stat;
        if (s.Stops < Math.Max(4, (c.Finished + 1) / 2) || s.HitRate >= 20m) return null;
        var stopped = c.Rows.Where(r => r.Stopped && r.BestPct.HasValue).ToList();
        var best = stopped.Count >= 3
            ? "; best move before the stop averaged " + Signed(stopped.Average(r => r.BestPct!.Value))
            : "";
        return c.Tip(TipStoppedOut, $"{s.Stops} of {c.Finished} hit the failure level first{best}",
            "Wait for confirmation, or widen the failure level", "—");
    }

    /// <summary>
    /// Each window steps to the next longer one. End of day and the day-long codes have no next
    /// step, so those setups never get a LONGER WINDOW tip.
    /// </summary>
    internal static string? LongerPeriod(string period) => period switch
    {
        "min5" => "min10",
        "min10" => "min15",
        "min15" => "min30",
        "min30" => "hour1",
        "hour1" => "hour2",
        "hour2" => "hour4",
        "hour4" => "endOfDay",
        _ => null,
    };

    internal static void AddTip(List<TuningTip> list, TuningTip? tip)
    {
        if (tip is not null) list.Add(tip);
    }

    /// <summary>
    /// Only "down" gives -1 and only "neutral" gives 0; any other value, empty included, counts as
    /// up.
    /// </summary>
    internal static int Side(string direction) =>
        direction == "down" ? -1 : direction == "neutral" ? 0 : 1;

    /// <summary>
    /// Holds one setup's stat, its resolved rows and the confidence label, and derives what the tip
    /// builders share from them.
    /// </summary>
    private sealed record TipContext(SetupStat Stat, List<ReportSetupRow> Rows, string Confidence)
    {
        public int Finished => Rows.Count;

        /// <summary>
        /// The most common positive target among the rows. On a tie, the group seen first wins
        /// because the sort is stable. With no positive target it is 0, which each target-based
        /// check treats as no target.
        /// </summary>
        public decimal Target => Rows
            .Where(r => r.ExpectedPct > 0m)
            .GroupBy(r => r.ExpectedPct)
            .OrderByDescending(x => x.Count())
            .Select(x => x.Key)
            .FirstOrDefault();

        public string Period => Rows
            .GroupBy(r => r.Period)
            .OrderByDescending(x => x.Count())
            .Select(x => x.Key)
            .FirstOrDefault() ?? "";

        /// <summary>
        /// Takes the first non-empty id. Rows with no id give "", which turns off the book-filter
        /// checks.
        /// </summary>
        public string SetupId => Rows.Select(r => r.SetupId).FirstOrDefault(id => id.Length > 0) ?? "";

        /// <summary>
        /// True when no row recorded a best move, so projections rest on Best's fallback from
        /// DirMove.
        /// </summary>
        public bool Estimated => Rows.All(r => !r.BestPct.HasValue);

        public string Score(int hits) =>
            hits.ToString(CultureInfo.InvariantCulture) + " / " + Finished.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Every tip made here shows the current score as the stat's hits over the resolved rows;
        /// wouldBe carries the projected score.
        /// </summary>
        public TuningTip Tip(string kind, string why, string change, string wouldBe, bool estimated = false) =>
            new(kind, Stat.Name, Stat.Glyph, false, why, change, Score(Stat.Hits), wouldBe, Confidence, SetupId, Finished)
            {
                Estimated = estimated,
            };
    }
}
