using System.Globalization;

namespace JalteTo.Core.Historical;

/// <summary>
/// What a stored Prepare covers. Daily and Weekly refresh the timely quotes that the loop reads;
/// History rebuilds the derived market data: weekly profiles, session profile, C1, C3, and C5.
/// </summary>
public enum PrepareKind
{
    Daily,
    Weekly,
    History
}

/// <summary>
/// The schedule behind the startup prompt ("should this week's files be prepared now?").
/// Facts are in Eastern time, the market and data clock; the launch (machine) clock only resolves
/// which calendar week <em>today</em> belongs to, because weeks are labelled by their Monday.
/// </summary>
public static class PrepareSchedule
{
    /// <summary>Order the packets are auto-run in when the prompt is accepted: History runs first, Weekly last.</summary>
    public static readonly PrepareKind[] RunOrder = [PrepareKind.History, PrepareKind.Daily, PrepareKind.Weekly];

    /// <summary>Menu order: every option a user can act on from the board.</summary>
    public static readonly PrepareKind[] All = [PrepareKind.Daily, PrepareKind.Weekly, PrepareKind.History];

    /// <summary>Daily and Weekly data is only timely once the exchange has closed for the day.</summary>
    public static readonly TimeSpan CloseTime = new(16, 0, 0);

    /// <summary>Menu / modal label ("One Stop").</summary>
    public static string Label(PrepareKind kind) => kind switch
    {
        PrepareKind.Daily => "Build Daily Files",
        PrepareKind.Weekly => "Build Weekly Files",
        _ => "Build Historical Files"
    };

    /// <summary>
    /// Older titles — the fixed-window banner still names the work in progress; the One Stop modal shows Active / Finished live.
    /// </summary>
    public static string Title(PrepareKind kind) => kind switch
    {
        PrepareKind.Daily => "Building Daily Files…",
        PrepareKind.Weekly => "Building Weekly Files…",
        _ => "Building Historical Files…"
    };

    /// <summary>
    /// Body text shown alongside the label, one sentence per packet.
    /// </summary>
    public static string Purpose(PrepareKind kind) => kind switch
    {
        PrepareKind.Daily =>
            "Refreshes daily levels, price targets, sector strength and other daily values on every card.",
        PrepareKind.Weekly =>
            "Refreshes weekly bars, engulfing patterns and weekly fundamentals (R/E/S/M).",
        _ => "Builds this week's volume-profile history (VA / VL / WC) and C1 / C3 / C5 that the board reads."
    };

    /// <summary>The per-packet file a One Stop/Prepare run leaves under data\Historical\data\yyyyMMdd\.</summary>
    public static string RunFileName(PrepareKind kind) => kind switch
    {
        PrepareKind.Daily => "horizon_daily_run.csv",
        PrepareKind.Weekly => "horizon_weekly_run.csv",
        _ => "horizon_historical_run.csv"
    };

    public static bool IsWeekday(DateTimeOffset now, TimeZoneInfo eastern)
    {
        var day = TimeZoneInfo.ConvertTime(now, eastern).DayOfWeek;
        return day is not (DayOfWeek.Saturday or DayOfWeek.Sunday);
    }

    public static DateTimeOffset LastDailyClose(DateTimeOffset now, TimeZoneInfo eastern) =>
        LastClose(now, eastern, d => d is not (DayOfWeek.Saturday or DayOfWeek.Sunday));

    /// <summary>The week's values are settled at the close of its weekend-bounding day, Friday.</summary>
    public static DateTimeOffset LastWeeklyClose(DateTimeOffset now, TimeZoneInfo eastern) =>
        LastClose(now, eastern, static d => d == DayOfWeek.Friday);

    /// <summary>
    /// Monday 00:00 of <paramref name="now"/>'s week,
    /// in the machine's local zone, offset bound on that day.
    /// </summary>
    public static DateTimeOffset WeekStart(DateTimeOffset now, TimeZoneInfo local)
    {
        var localDate = TimeZoneInfo.ConvertTime(now, local).Date;
        // Days back to Monday: Sunday (0) gives (0+6)%7 = 6, Monday (1) gives 0, Saturday (6)
        // gives 5.
        var monday = localDate.AddDays(-(((int)localDate.DayOfWeek + 6) % 7));
        // The offset is taken for that Monday itself, so a week that crosses a daylight-saving
        // change still labels its start with Monday's own offset.
        return new DateTimeOffset(monday, local.GetUtcOffset(monday));
    }

    /// <summary>
    /// When the newest data this trader has every right to expect came into being. Daily/Weekly:
    /// the last close the exchange has actually produced, or the start of today on a weekday if later.
    /// History: where the week began, weeks relabel on Monday rather than at the close.
    /// </summary>
    public static DateTimeOffset DueSince(PrepareKind kind, DateTimeOffset now, TimeZoneInfo eastern,
        TimeZoneInfo local)
    {
        // History is due from the start of the week, not from a close, so one run per
        // Monday-labelled week is enough.
        if (kind == PrepareKind.History) return WeekStart(now, local);

        var lastClose = LastDailyClose(now, eastern);
        // On weekends the last weekday close stands as the due point, so a Friday evening run
        // stays current until Monday.
        if (!IsWeekday(now, eastern)) return lastClose;

        // The start of today comes from the machine's zone, not Eastern, so on a weekday anything
        // written since local midnight still counts as due.
        var localDate = TimeZoneInfo.ConvertTime(now, local);
        var todaysOpen = localDate.Date;
        var open = new DateTimeOffset(todaysOpen, local.GetUtcOffset(todaysOpen));
        // After today's close, the close is later than midnight and wins; before it, local
        // midnight wins over yesterday's close.
        return lastClose > open ? lastClose : open;
    }

    /// <summary>
    /// Whether to offer a Prepare. Any trigger is enough: the last stored run is older than
    /// the window became due, some of <paramref name="tickers"/> are missing from the last run log,
    /// or (Daily only) the daily files are outdated.
    /// </summary>
    public static PrepareDue Check(string? dataRoot, PrepareKind kind, IReadOnlyCollection<string> tickers,
        DateTimeOffset now, TimeZoneInfo eastern, TimeZoneInfo local)
    {
        var dueSince = DueSince(kind, now, eastern, local);
        // With no data root or no tickers there is nothing to check, so no prompt is offered and
        // the counts stay zero.
        if (string.IsNullOrWhiteSpace(dataRoot) || tickers.Count == 0)
            return new PrepareDue(kind, false, dueSince, null, 0, false);

        var latest = LatestRunLog(dataRoot, kind);
        // A packet that has never run is due, and every ticker counts as not yet run.
        if (latest is null)
            return new PrepareDue(kind, true, dueSince, null, tickers.Count, false);

        // The file's write time, not the folder's date, is taken as the run time and compared to
        // DueSince in UTC.
        var ranAt = new DateTimeOffset(File.GetLastWriteTimeUtc(latest), TimeSpan.Zero);
        var logged = RunTickers(latest);
        // Names are trimmed before lookup; the set from RunTickers ignores case, so "aapl" matches
        // "AAPL".
        var unranCount = tickers.Count(t => !logged.Contains(t.Trim()));
        // Only Daily checks file content; Weekly and History rely on the run time and the ticker
        // list alone.
        var onlyOutdated = kind == PrepareKind.Daily && DailyFilesOutdated(dataRoot, tickers);
        return new PrepareDue(kind, ranAt < dueSince || unranCount > 0 || onlyOutdated, dueSince,
            ranAt, unranCount, onlyOutdated);
    }

    /// <summary>
    /// Whether any of the first three tickers has a horizon_daily.csv that holds no PXD candle row,
    /// so Daily Files must rerun even when the last run is current.
    /// </summary>
    public static bool DailyFilesOutdated(string dataRoot, IReadOnlyCollection<string> tickers)
    {
        // Only the first three tickers are sampled to keep the startup check cheap; outdated files
        // further down the list go unnoticed.
        foreach (var ticker in tickers.Take(3))
        {
            var path = Path.Combine(dataRoot, ticker.Trim(), "horizon_daily.csv");
            try
            {
                // A missing file does not count as outdated here; only an existing file with no
                // ",PXD," row does.
                if (File.Exists(path) && !File.ReadLines(path).Any(l => l.Contains(",PXD,", StringComparison.Ordinal)))
                    return true;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return false;
    }

    /// <summary>Newest data\Historical\data\yyyyMMdd\&lt;file&gt; that exists, if any packet has ever run.</summary>
    public static string? LatestRunLog(string dataRoot, PrepareKind kind)
    {
        var root = Path.Combine(dataRoot, "Historical", "data");
        if (!Directory.Exists(root)) return null;

        var file = RunFileName(kind);
        foreach (var name in Directory.EnumerateDirectories(root)
                     .Select(Path.GetFileName)
                     .Where(n => n is { Length: 8 } && DateTime.TryParseExact(n, "yyyyMMdd",
                         CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                     .OrderByDescending(n => n, StringComparer.Ordinal))
        {
            var candidate = Path.Combine(root, name!, file);
            // A newer date folder without this packet's file is skipped in favour of an older one
            // that has it.
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    /// <summary>Tickers a run log actually contains (first CSV column past the header), case-insensitive.</summary>
    public static HashSet<string> RunTickers(string path)
    {
        var tickers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // The first line is taken as a header and skipped, even when it holds a ticker.
            foreach (var line in File.ReadLines(path).Skip(1))
            {
                var comma = line.IndexOf(',');
                // Quotes around the first field are removed, so "MSFT" and MSFT both count.
                var ticker = (comma < 0 ? line : line[..comma]).Trim().Trim('"');
                if (ticker.Length > 0) tickers.Add(ticker);
            }
        }
        catch (IOException) { }

        return tickers;
    }

    /// <summary>
    /// The most recent <paramref name="isCloseDay"/> day at or before <paramref name="now"/>'s date whose
    /// close has already passed — today's close only counts once its 16:00 has arrived.
    /// </summary>
    private static DateTimeOffset LastClose(DateTimeOffset now, TimeZoneInfo eastern, Func<DayOfWeek, bool> isCloseDay)
    {
        var date = TimeZoneInfo.ConvertTime(now, eastern).Date;
        // Eight days is enough to reach any weekday, including Friday from a Friday before 16:00,
        // which needs seven steps back.
        for (var i = 0; i < 8; i++)
        {
            if (isCloseDay(date.DayOfWeek))
            {
                var at = date + CloseTime;
                var stamp = new DateTimeOffset(at, eastern.GetUtcOffset(at));
                // Today's close is skipped until 16:00 Eastern has passed, so the search moves on
                // to the day before.
                if (stamp <= now) return stamp;
            }

            date = date.AddDays(-1);
        }

        // Reached only if no day in eight matched the predicate; it then returns the close of the
        // eighth day back, which is not checked against the predicate.
        var fallback = date + CloseTime;
        return new DateTimeOffset(fallback, eastern.GetUtcOffset(fallback));
    }
}

/// <summary>One Check verdict: whether to ask, what the ask is based on, and how stale the evidence is.</summary>
public sealed record PrepareDue(
    PrepareKind Kind,
    bool Due,
    DateTimeOffset DueSince,
    DateTimeOffset? RanAt,
    int UnranCount,
    bool OnlyOutdated);
