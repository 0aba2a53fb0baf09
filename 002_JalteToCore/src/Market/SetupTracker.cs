namespace JalteTo.Core.Market;

/// <summary>
/// Keeps the hits that every active setup produces on the watchlist cards, and drives
/// them through their lifecycle: active, then hit, miss or expired.
/// </summary>
public sealed class SetupTracker
{
    // Upper bound (and default) of the hit count cap; values are clamped to 10..2000.
    public const int DefaultMaxHits = 2000;

    /// <summary>
    /// The cap can never exceed DefaultMaxHits, so a saved setting above 2000 is silently lowered
    /// and anything below 10 is raised to 10.
    /// </summary>
    public static int ClampMaxHits(int value) => Math.Clamp(value, 10, DefaultMaxHits);

    /// <summary>
    /// Regular hits, always newest-first (inserted at the front, capped at <c>maxHits</c>
    /// by dropping the oldest non-demo rows).
    /// </summary>
    public IReadOnlyList<SetupHit> Hits => _hits;

    /// <summary>
    /// Pre-start hits: matches observed before the setup's own start time. Kept apart from
    /// <see cref="Hits"/>. Newest-first.
    /// </summary>
    public IReadOnlyList<SetupHit> PreStartHits => _preStart;

    /// <summary>Bumped on every hit/status change so overlays repaint.</summary>
    public int Version { get; private set; }

    /// <summary>Restores persisted hits (demo rows are skipped). Preserves the records' order.</summary>
    public void Import(IEnumerable<SetupHitRecord> records)
    {
        // Both lists are emptied before restoring, so importing replaces the book instead of
        // merging into it.
        _hits.Clear();
        _preStart.Clear();
        foreach (SetupHitRecord r in records)
        {
            var hit = SetupHit.Restore(r);
            if (hit.Demo)
                continue;
            if (hit.PreStart)
            {
                _preStart.Add(hit);
                // Seeding the previous-match sets makes a restored match count as continuous, so
                // the first Sync after a restart doesn't record it a second time.
                _prevPreMatching.Add(hit.Key); // already "matching" on the first sync after restart
            }
            else
            {
                _hits.Add(hit);
                _prevMatching.Add(hit.Key);
            }
        }
        Version++;
    }

    /// <summary>
    /// Regular hits come first, then pre-start hits; Import splits them again by the PreStart flag,
    /// so the order within each list survives a round trip.
    /// </summary>
    public List<SetupHitRecord> Export() =>
        _hits.Concat(_preStart).Where(h => !h.Demo).Select(h => h.ToRecord()).ToList();

    /// <summary>The hits shown for the book's filter — all of them, or only one setup's.</summary>
    public IReadOnlyList<SetupHit> Visible(SetupBook book) =>
        string.Equals(book.FilterId, "all", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(book.FilterId)
            ? _hits
            : _hits.Where(h => string.Equals(h.SetupId, book.FilterId, StringComparison.OrdinalIgnoreCase)).ToList();

    /// <summary>Forgets every regular hit; their matches aren't re-recorded until they clear.</summary>
    public void Clear()
    {
        // Each key goes into the cleared set before the list is emptied, so a card that still
        // matches isn't re-recorded on the next Sync.
        foreach (var h in _hits)
            _cleared.Add(h.Key);
        _hits.Clear();
        Version++;
    }

    /// <summary>Removes the named hits outright and suppresses each one's re-observed card,
    /// so clearing a selection can't be undone by the next card sync.</summary>
    public int ClearRows(IEnumerable<string> rowIds)
    {
        // Row ids are compared case-insensitively; duplicate ids in the input collapse to one.
        var ids = new HashSet<string>(rowIds, StringComparer.OrdinalIgnoreCase);
        // Collected into a list first because removing from _hits while enumerating it would
        // throw.
        var removed = _hits.Where(h => ids.Contains(h.RowId)).ToList();
        foreach (var h in removed)
        {
            _hits.Remove(h);
            _cleared.Add(h.Key);
        }
        // Version is bumped even when nothing matched, so callers always repaint after a clear
        // request.
        Version++;
        return removed.Count;
    }

    /// <summary>Removes one hit by its row id (or, failing that, its key).</summary>
    public bool Delete(string id)
    {
        var removed = _hits.Where(h => string.Equals(h.RowId, id, StringComparison.OrdinalIgnoreCase)).ToList();
        if (removed.Count == 0)
            removed = _hits.Where(h => string.Equals(h.Key, id, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var h in removed)
        {
            _hits.Remove(h);
            _cleared.Add(h.Key);
        }
        Version++;
        return removed.Count > 0;
    }

    /// <summary>Inserts demo rows at the front (newest). Returns how many were added.</summary>
    public int InjectDemo(IEnumerable<SetupHit> hits)
    {
        // Replaces any demo rows already here — otherwise stacked re-injects would keep adding.
        ClearDemo();
        int n = 0;
        // Inserting at index n keeps the injected rows in their given order, all ahead of the real
        // hits.
        foreach (var h in hits) { _hits.Insert(n, h); n++; }
        if (n > 0)
            Version++;
        return n;
    }

    /// <summary>Removes every demo row, leaving real hits untouched.</summary>
    public int ClearDemo()
    {
        int n = _hits.RemoveAll(h => h.Demo);
        if (n > 0)
            Version++;
        return n;
    }

    /// <summary>True while injected demo rows are still in the book.</summary>
    public bool HasDemo => _hits.Any(h => h.Demo);

    /// <summary>
    /// Runs every hit (regular and pre-start) against the latest prices: frozen hits are
    /// watched, the others are evaluated for status and current price. Safe to call on every poll.
    /// </summary>
    public void Evaluate(IReadOnlyDictionary<string, decimal?> prices, DateTimeOffset now)
    {
        foreach (var hit in _hits.Concat(_preStart))
        {
            if (hit.Demo)
                continue; // sample rows are never overwritten
            // A ticker missing from the prices leaves price null, and the hit is still watched or
            // evaluated with that null.
            prices.TryGetValue(hit.Ticker, out decimal? price);
            if (hit.IsFrozen)
            {
                if (hit.Watch(price, now))
                    Version++; // watch metrics changed
                continue;
            }
            // The status and price are snapshotted as a tuple so one comparison detects a change
            // in either.
            var before = (hit.Status, hit.CurrentPrice);
            hit.Evaluate(price, now);
            if (before != (hit.Status, hit.CurrentPrice))
                Version++;
        }
    }

    /// <summary>
    /// Observes the current watchlist and records newly-seen matches (dedup by
    /// setup + ticker), then evaluates prices and trims both lists to the cap.
    /// </summary>
    public void Sync(
        IReadOnlyList<(string Ticker, decimal? Last, IReadOnlySet<string> Active)> cards,
        SetupBook book, DateTimeOffset now, int maxHits = DefaultMaxHits,
        DateTimeOffset? sessionClose = null,
        TimeOnly? etClock = null,
        IReadOnlySet<string>? running = null)
    {
        // The cap is clamped here too, so callers can pass raw settings.
        maxHits = ClampMaxHits(maxHits);
        // When no close is given, it is derived from now.
        var close = sessionClose ?? SetupEvaluation.SessionClose(now);
        var matching = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var preMatching = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var startCut = SetupSchedule.Stop(book); // the book-wide stop time

        foreach (var (ticker, last, active) in cards)
        {
            foreach (var setup in book.Setups)
            {
                if (!setup.Active)
                    continue;
                // Runtime scope: a setup that isn't running doesn't watch at all.
                if (running is not null && !running.Contains(setup.Id))
                    continue;
                if (!SetupBook.Matches(setup, active))
                    continue;
                // This key is the dedup identity for a setup on a ticker; it is compared
                // case-insensitively everywhere.
                var key = setup.Id + "|" + ticker;
                if (etClock is { } et)
                {
                    // Past either the book-wide stop or the setup's own stop, the match is neither
                    // recorded nor counted as matching, so a cleared key whose card matches only
                    // after stop is released at the end of this Sync.
                    if (et >= startCut || et >= SetupSchedule.Stop(setup, book))
                        continue;
                    // The stop and start times are applied only when an ET clock is supplied;
                    // without one, every match is treated as in-window.
                    if (et < SetupSchedule.Start(setup, book))
                    {
                        // Before the setup's own start: recorded as a pre-start hit, once per
                        // continuous match, and only when the book logs pre-starts.
                        preMatching.Add(key);
                        // The key is counted as matching even when pre-starts aren't logged, so
                        // turning logging on mid-match doesn't record a stale match.
                        if (book.LogPreStart && !_prevPreMatching.Contains(key)
                            && !_preStart.Any(h => !h.IsFrozen && string.Equals(h.Key, key, StringComparison.OrdinalIgnoreCase)))
                        {
                            Version++;
                            _preStart.Insert(0, SetupHit.Create(setup, ticker, last, now, close, Tags(setup, active), true));
                        }
                        continue;
                    }
                }
                // Added before the checks below, so a skipped match still counts as continuous and
                // keeps its cleared suppression.
                matching.Add(key);
                var existing = _hits.Where(h => string.Equals(h.Key, key, StringComparison.OrdinalIgnoreCase)).ToList();
                // A hit for this match that isn't frozen yet is still being tracked.
                bool live = existing.Any(h => !h.IsFrozen);
                if (live)
                    continue;            // still tracked — leave it alone
                if (_cleared.Contains(key))
                    continue;            // deliberately removed — don't bring it back until the card clears
                // A new hit on an already-seen key is allowed only after the match has lapsed for
                // at least one Sync.
                if (existing.Count > 0 && _prevMatching.Contains(key))
                    continue;            // same continuous match as last sync
                // Cooldown: a setup that fired recently on this ticker doesn't get a second hit yet.
                int cooldown = book.CooldownFor(setup);
                // Cooldown is measured from the newest existing hit for this key, in minutes; zero
                // or less disables it.
                if (cooldown > 0 && existing.Count > 0
                    && now - existing.Max(h => h.TriggeredAt) < TimeSpan.FromMinutes(cooldown))
                    continue;
                // Market mood and cycle board must both allow the setup.
                if (!MarketMood.Allows(setup.Market) || !CycleBoard.Allows(setup.Cycle, setup.CycleMin, ticker, SetupHit.Dir(setup.Direction)))
                    continue;
                Version++;
                // Inserting at the front keeps the list newest-first.
                _hits.Insert(0, SetupHit.Create(setup, ticker, last, now, close, Tags(setup, active)));
            }
        }

        // Removed keys that no longer match can be recorded again once they match anew.
        _cleared.RemoveWhere(key => !matching.Contains(key));

        // Replaced only after the loop, so every check above compares against the previous Sync.
        _prevMatching = matching;
        _prevPreMatching = preMatching;

        // When a ticker appears on several cards, the first card's last price wins.
        var latest = cards.GroupBy(c => c.Ticker, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Last, StringComparer.OrdinalIgnoreCase);
        Evaluate(latest, now);

        // Keep the cap by dropping the oldest non-demo hits.
        while (_hits.Count > maxHits)
        {
            // The search runs from the back because the oldest rows are last; demo rows are never
            // dropped for the cap.
            int victim = _hits.FindLastIndex(h => !h.Demo);
            if (victim < 0)
                break;
            // An evicted key is suppressed like a user removal, so a still-matching card doesn't
            // re-add it at once.
            _cleared.Add(_hits[victim].Key);
            _hits.RemoveAt(victim);
        }

        // Pre-starts use the same cap but aren't added to the cleared set, and demo rows get no
        // special treatment here.
        while (_preStart.Count > maxHits) // pre-starts just drop the oldest
            _preStart.RemoveAt(_preStart.Count - 1);
    }

    /// <summary>The setup's conditions that are active on the card, in catalog order,
    /// joined with a space.</summary>
    private static string Tags(SetupDefinition setup, IReadOnlySet<string> active)
    {
        var pills = SetupConditionIds.Catalog
            .Where(c => setup.Conditions.Contains(c.Id) && active.Contains(c.Id))
            .Select(c => c.Label);
        return string.Join(" ", pills);
    }

    /// <summary>
    /// Newest-first; demo rows are kept at the front by InjectDemo.
    /// </summary>
    private readonly List<SetupHit> _hits = new();
    // Matches seen before the setup's own start time (see PreStartHits).
    private readonly List<SetupHit> _preStart = new();
    // User-removed keys: they don't come back until the card clears and matches again.
    private readonly HashSet<string> _cleared = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last sync's regular matches; Sync uses it to tell a continuous match from a new one.
    /// </summary>
    private HashSet<string> _prevMatching = new(StringComparer.OrdinalIgnoreCase);
    // Last sync's pre-start matches — a persistent one is recorded once.
    private HashSet<string> _prevPreMatching = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Persisted form of one setup hit.
/// </summary>
public sealed class SetupHitRecord
{
    public string RowId { get; set; } = "";
    public string SetupId { get; set; } = "";
    public string SetupName { get; set; } = "";
    public string Ticker { get; set; } = "";
    public string? Glyph { get; set; }
    public string? Color { get; set; }
    public string? Tags { get; set; }
    public decimal? TriggerPrice { get; set; }
    public DateTimeOffset TriggeredAt { get; set; }

    public SetupDirection Direction { get; set; }
    public decimal ExpectedMovePct { get; set; }
    public SetupEvalPeriod EvaluationPeriod { get; set; }

    public decimal? TargetAbove { get; set; }
    public decimal? TargetBelow { get; set; }
    public decimal? FailPrice { get; set; }
    public DateTimeOffset Deadline { get; set; }
    public string? ThresholdsUsed { get; set; }
    public bool StoppedOut { get; set; }

    /// <summary>
    /// Stored as text rather than as the status enum.
    /// </summary>
    public string Status { get; set; } = "active";
    public decimal? CurrentPrice { get; set; }
    public decimal? RealizedPct { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }

    // Persist the pre-start marking and demo flags across restart.
    public bool PreStart { get; set; }
    public bool Demo { get; set; }

    public decimal? BestPct { get; set; }
    public decimal? LongBestPct { get; set; }
    public DateTimeOffset? LongDeadline { get; set; }
    public bool WatchDone { get; set; }
    public string? Market { get; set; }
    public int? Cycle { get; set; }
    public bool? CycleAgainst { get; set; }
}

/// <summary>
/// The session's hits, one JSON file per ET day, so they can be restored after a restart.
/// </summary>
public static class SetupSessionLog
{
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase) },
    };

    /// <summary>
    /// One file per ET day, named from the date as yyyyMMdd.
    /// </summary>
    public static string FilePath(string dataRoot, DateOnly etDate) =>
        Path.Combine(dataRoot, "setups_session_" + etDate.ToString("yyyyMMdd") + ".json");

    public static List<SetupHitRecord> Load(string dataRoot, DateOnly etDate)
    {
        try
        {
            string path = FilePath(dataRoot, etDate);
            if (!File.Exists(path))
                return new List<SetupHitRecord>();
            // A missing, empty, unreadable or malformed file all yield an empty list rather than
            // an exception.
            return System.Text.Json.JsonSerializer.Deserialize<List<SetupHitRecord>>(File.ReadAllText(path), Json) ?? new List<SetupHitRecord>();
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return new List<SetupHitRecord>();
        }
    }

    /// <summary>Overwrites the whole ET day with this exact row set (written to a temp
    /// file first, then moved into place).</summary>
    public static void Save(string dataRoot, DateOnly etDate, IReadOnlyList<SetupHitRecord> rows)
    {
        Directory.CreateDirectory(dataRoot);
        string path = FilePath(dataRoot, etDate);
        // Writing to a temp file and moving it into place means a crash mid-write leaves the
        // previous day file intact.
        string temp = path + ".tmp";
        // Failures here are not caught and reach the caller, unlike in Load.
        File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(rows, Json));
        File.Move(temp, path, overwrite: true);
    }
}
