/*
 * Loads and saves the day's setup hits and convergence runs, runs the periodic setup and
 * convergence checks, and draws both panels. RefreshSetups refreshes each card's cycle and feeds
 * live prices and signals to the setup tracker. It then saves, redraws when the render key
 * changed, and calls RefreshConvergence, which steps the convergence tracker, appends its events
 * to the log, saves, and redraws. Each save compares the tracker's Version with the last saved
 * version, so setting the saved version to -1 forces the next save. Writes are queued to
 * BackgroundSave, except in FlushSetupSession, which drains that queue and then writes
 * synchronously.
 */
using System.IO;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JalteTo.App.Commentary;
using JalteTo.App.Services;
using JalteTo.Core.Community;
using JalteTo.Core.Diagnostics;
using JalteTo.Core.Display;
using JalteTo.Core.License;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard;

public partial class DashboardView : UserControl, ICommentarySource
{
    private void LoadSetupSession()
    {
        // The session date is recorded before the guards below, so it is set even when nothing is
        // loaded.
        var et = EtDate(DateTimeOffset.Now);
        _sessionDate = et;
        // Restores only when saving is enabled, a data root exists and the tracker holds no
        // non-demo hits yet, so a reload never overwrites hits recorded live.
        if (!SetupWidgetStyle.Current.SaveSession
            || _setupTracker.Hits.Any(h => !h.Demo)
            || string.IsNullOrEmpty(DataRoot))
        {
            return;
        }

        _setupTracker.Import(SetupSessionLog.Load(DataRoot, et));
        // Matching the saved version to the imported state keeps the next save from writing the
        // same rows straight back.
        _savedSetupVersion = _setupTracker.Version;
    }

    public void FlushSetupSession()
    {
        // One more evaluation at the current time, with no prices, runs before anything is
        // written.
        _setupTracker.Evaluate(
            new Dictionary<string, decimal?>(), DateTimeOffset.Now);
        // Queued background writes are drained first, waiting up to three seconds, so they run
        // before the synchronous writes below.
        BackgroundSave.Flush(TimeSpan.FromSeconds(3));
        // A saved version of -1 makes the version check in SaveSetupSession differ from the
        // tracker's version, so the write happens even if nothing changed since the last save.
        _savedSetupVersion = -1;
        SaveSetupSession(sync: true);
        _savedConvergenceVersion = -1;
        SaveConvergenceSession(sync: true);
    }

    private void LoadConvergenceSession()
    {
        // The flag makes the restore run once per view. A missing data root returns before the
        // flag is set, so a later call can still restore.
        if (_convergenceRestored || string.IsNullOrEmpty(DataRoot))
        {
            return;
        }

        _convergenceRestored = true;
        var et = EtDate(DateTimeOffset.Now);
        _convergence.Restore(et, ConvergenceSession.Load(DataRoot, et));
        _savedConvergenceVersion = _convergence.Version;
    }

    private void SaveConvergenceSession(bool sync = false)
    {
        // No write when the tracker's version matches the one last saved.
        if (string.IsNullOrEmpty(DataRoot) || _convergence.Version == _savedConvergenceVersion)
        {
            return;
        }

        using var perf = PerfRecorder.Begin("Convergence save");
        // Root, day and snapshot are captured now, so a queued write uses this moment's state and
        // never reads fields that change later.
        var root = DataRoot;
        var day = EtDate(DateTimeOffset.Now);
        var snapshot = ConvergenceSession.Snapshot(day, _convergence);
        // The version is marked saved before writing. Only a failed synchronous write resets it
        // below, and a queued write that fails leaves it marked saved.
        _savedConvergenceVersion = _convergence.Version;
        if (!sync)
        {
            BackgroundSave.Queue("convergence",
                () => ConvergenceSession.Write(root, day, snapshot));
            return;
        }

        try
        {
            ConvergenceSession.Write(root, day, snapshot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // -1 makes the next call retry the write.
            _savedConvergenceVersion = -1;
        }
    }

    private void SaveSetupSession(bool sync = false)
    {
        // With session saving turned off, nothing is written at all.
        if (!SetupWidgetStyle.Current.SaveSession
            || string.IsNullOrEmpty(DataRoot)
            || _setupTracker.Version == _savedSetupVersion)
        {
            return;
        }

        var today = EtDate(DateTimeOffset.Now);
        try
        {
            using var perf = PerfRecorder.Begin("Setups save");
            // Rows take both live and pre-start hits, leaving out demo hits and hits triggered on
            // another ET date. For example, a hit from 11 PM ET yesterday stays out, so each log
            // holds one day only.
            var rows = _setupTracker.Hits
                .Concat(_setupTracker.PreStartHits)
                .Where(h => !h.Demo && EtDate(h.TriggeredAt) == today)
                .Select(h => h.ToRecord()).ToList();
            var root = DataRoot;
            if (sync)
            {
                SetupSessionLog.Save(root, today, rows);
            }
            else
            {
                BackgroundSave.Queue("setups",
                    () => SetupSessionLog.Save(root, today, rows));
            }
            // Reached only when the save ran or was queued. An IO failure in sync mode skips this,
            // so the next call retries.
            _savedSetupVersion = _setupTracker.Version;
            _sessionDate = today;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// A quiet refresh still updates the tracker and saves, but it redraws only when the render key
    /// changed.
    /// </summary>
    private void RefreshSetups(bool quiet = false)
    {
        if (SetupList is null)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        // This scope is disposed by hand below, so its timing covers the check but not the save or
        // the redraw.
        var setupsScope = PerfRecorder.Begin("Setups check");
        foreach (var c in _cards)
        {
            if (!string.IsNullOrWhiteSpace(c.TickerName))
            {
                // Each card with a ticker publishes its refreshed cycle, whether or not setups may
                // record.
                CycleBoard.Set(c.TickerName, c.RefreshCycle());
            }
        }

        // When setups may record, the tracker syncs against cards that have a live price. The hit
        // cap comes from SetupListMax, clamped, with 2000 when no board settings exist. Session
        // close, ET time of day and the running-setup budget are passed as well. Otherwise
        // existing hits are only evaluated against prices.
        if (SetupsMayRecord())
        {
            var inputs = _cards
                .Where(c => !string.IsNullOrWhiteSpace(c.TickerName)
                    && _livePrices.ContainsKey(c.TickerName))
                .Select(c => (c.TickerName, (decimal?)_livePrices[c.TickerName],
                    (IReadOnlySet<string>)c.ReadConvergenceSignals()))
                .ToList();
            var nowEt = SessionSlicePlan.EasternNow();
            _setupTracker.Sync(inputs, Setups, now,
                SetupTracker.ClampMaxHits(_boardSettings?.SetupListMax ?? 2000),
                SetupEvaluation.SessionClose(nowEt), TimeOnly.FromTimeSpan(nowEt.TimeOfDay),
                CurrentUnits().RunningSetups);
        }
        else
        {
            // The price map ignores case, so a ticker matches however it is cased.
            var priceMap = _livePrices.ToDictionary(
                p => p.Key, p => (decimal?)p.Value, StringComparer.OrdinalIgnoreCase);
            _setupTracker.Evaluate(priceMap, now);
        }
        setupsScope.Dispose();
        SaveSetupSession();
        // A quiet refresh redraws only when the render key changed.
        if (!quiet || SetupRenderKey() != _setupRenderKey)
        {
            RenderSetups();
        }

        RefreshConvergence(quiet);
    }

    /// <summary>
    /// Every card's signals paired with its ticker, in board order.
    /// Ticker and signals always come from the same card: pairing separate
    /// lists breaks as soon as a card has a signal row but a blank ticker.
    /// </summary>
    public IReadOnlyList<(string Ticker, IReadOnlySet<string> Signals)> BoardSignals() =>
        _cards
            .Where(c => !string.IsNullOrWhiteSpace(c.TickerName))
            .Select(c => (c.TickerName, (IReadOnlySet<string>)c.ReadConvergenceSignals()))
            .ToList();

    /// <summary>Each active cube's target set, display-ready and race-free.</summary>
    public IReadOnlyList<(string Ticker, string CubeId, string Stage)> ConvergenceProgress()
    {
        // Only runs that are Running and not Holding or AwaitingReset are listed. A run whose cube
        // id is missing from the book (compared ignoring case) is dropped.
        var rows = new List<(string Ticker, string CubeId, string Stage)>();
        var book = ConvergenceCubes;
        // Iterating a copy of Runs keeps enumeration intact if the tracker changes the list
        // meanwhile.
        foreach (var run in _convergence.Runs.ToList())
        {
            if (run.Status != ConvergenceRunStatus.Running
                || run.Phase is ConvergencePhase.Holding or ConvergencePhase.AwaitingReset)
            {
                continue;
            }

            var cube = book.Cubes.FirstOrDefault(c =>
                string.Equals(c.Id, run.CubeId, StringComparison.OrdinalIgnoreCase));
            if (cube is not null)
            {
                rows.Add((run.Ticker, run.CubeId, ConvergenceStage(cube, run)));
            }
        }

        return rows;
    }

    /// <summary>
    /// What a running cube is chasing right now: the set with the most hits at
    /// its current step, so the CUBE line reads as a target instead of a
    /// bare step number.
    /// </summary>
    private static string ConvergenceStage(ConvergenceCube cube, ConvergenceRun run)
    {
        // WaitingConfirm and an out-of-range step return fixed text. Otherwise the set with the
        // most hits wins, and a tie keeps the earlier set because the comparison is strict.
        if (run.Phase == ConvergencePhase.WaitingConfirm)
        {
            return "L2 met, waiting for L3";
        }

        var steps = cube.Steps();
        if (run.Step < 0 || run.Step >= steps.Count)
        {
            return "L1 met";
        }

        int best = -1;
        int bestHits = -1;
        foreach (var setIndex in steps[run.Step])
        {
            // Invalid set indexes are skipped. If every index is invalid, best stays -1 and the
            // stage reads "L1 met".
            if (setIndex < 0 || setIndex >= cube.Sets.Count)
            {
                continue;
            }

            var hits = ConvergenceTracker.Hits(cube, run, setIndex, run.LastSignals);
            if (hits > bestHits)
            {
                best = setIndex;
                bestHits = hits;
            }
        }

        if (best < 0)
        {
            return "L1 met";
        }

        var required = cube.Sets[best].EffectiveRequired;
        // Hits are capped at the requirement. If the step lists sets 0 and 2 with 1 and 3 hits and
        // set 2 requires 2, the result is "L2 set 3, 2 of 2".
        return $"L2 set {best + 1}, {Math.Min(bestHits, required)} of {required}";
    }

    /// <summary>A key that changes whenever the rendered setup rows would.</summary>
    private string SetupRenderKey()
    {
        // The key covers tracker version, filter text, status filter, row limit, and whether the
        // saved or a preview style is shown.
        return string.Join("|", _setupTracker.Version, SetupFilterBox?.Text ?? "",
            _statusFilter?.ToString() ?? "", Setups.DisplayRows,
            ReferenceEquals(ShownSetup, SetupWidgetStyle.Current) ? "saved" : "preview");
    }

    private void RefreshConvergence(bool quiet = false)
    {
        if (ConvergenceView is null)
        {
            return;
        }

        var convergenceScope = PerfRecorder.Begin("Convergence check");
        var nowEt = SessionSlicePlan.EasternNow();
        var et = TimeOnly.FromTimeSpan(nowEt.TimeOfDay);

        var book = ConvergenceCubes;
        // Starts wait for live quotes in session: a feed stall pauses new
        // runs rather than firing cubes against frozen signals.
        var startsAllowed = SetupsMayRecord() && et >= book.Start && et < book.Stop;

        // Setup faces are registered again only when the Setups object itself is replaced.
        if (!ReferenceEquals(_setupFacesFor, Setups))
        {
            _setupFacesFor = Setups;
            ConvergenceSetupFaces.Register(Setups.Setups);
        }

        // Setups that fired within the cube book's hold window, by ticker, are merged into each
        // card's own signals below.
        var setupFaces = ConvergenceSetupFaces.Signals(
            _setupTracker.Hits, DateTimeOffset.Now, ConvergenceSetupFaces.HoldMinutes(book));
        var cards = _cards
            .Where(c => !string.IsNullOrWhiteSpace(c.TickerName) && _livePrices.ContainsKey(c.TickerName))
            .Select(c =>
            {
                IReadOnlySet<string> signals = c.ReadConvergenceSignals();
                if (setupFaces.TryGetValue(c.TickerName!, out var fired))
                {
                    // The merge goes into a new case-insensitive set, so the set the card returned
                    // is not modified.
                    signals = new HashSet<string>(signals, StringComparer.OrdinalIgnoreCase);
                    ((HashSet<string>)signals).UnionWith(fired);
                }

                return (c.TickerName!, (decimal?)_livePrices[c.TickerName!], signals);
            })
            .ToList();
        // Step receives whether starts are allowed, the session close and the running-cube budget.
        // The events it returns go to the log below.
        var events = _convergence.Step(
            book, cards, DateTimeOffset.Now, DateOnly.FromDateTime(nowEt.DateTime),
            startsAllowed, SetupEvaluation.SessionClose(nowEt), CurrentUnits().RunningCubes);
        convergenceScope.Dispose();
        ConvergenceTracker.AppendLog(DataRoot, events);
        SaveConvergenceSession();
        // Signals are recorded only when LogSignals is on (live settings first, then board
        // settings) and the market is open. Otherwise the signal log is reset.
        if ((_liveSettings ?? _boardSettings)?.LogSignals == true && !MarketClosedNow())
        {
            _signalLog.Record(DataRoot, DateTimeOffset.Now, cards);
        }
        else
        {
            _signalLog.Reset();
        }

        // The note is chosen in priority order: stalled quotes, no recording, before start, after
        // stop, warm-up, then plain watching. The warm-up time adds the remaining wait to ET now.
        // For example, 9:32 ET with four minutes left shows 9:36 AM.
        var statusNote = QuotesStale
            ? "Paused — live quotes stalled"
              + (_feedHealth.Feed.Length > 0 ? $" ({_feedHealth.Feed})" : "")
              + ". No new cubes start until prices update."
            : !SetupsMayRecord()
                ? "Watching starts with live quotes (Settings → Realtime) during market hours."
                : et < book.Start
                    ? $"Convergence starts at {DateTime.Today.Add(book.Start.ToTimeSpan()).ToString("h:mm tt", CultureInfo.InvariantCulture)} ET."
                    : et >= book.Stop
                        ? $"No new cubes after {DateTime.Today.Add(book.Stop.ToTimeSpan()).ToString("h:mm tt", CultureInfo.InvariantCulture)} ET."
                        : _convergence.WarmUpUntil is { } warm && DateTimeOffset.Now < warm
                            ? $"Warming up — cubes can start at {(nowEt + (warm - DateTimeOffset.Now)).ToString("h:mm tt", CultureInfo.InvariantCulture)}"
                              + (_convergence.BaselineReleased ? " ET." : " ET (signals already on at start don't count).")
                            : $"Watching {cards.Count} tickers — nothing has met L1 yet.";

        // A quiet call skips the redraw when version and note are unchanged and the last redraw
        // was under five seconds ago.
        if (quiet
            && _convergence.Version == _renderedConvergenceVersion
            && statusNote == _renderedConvergenceNote
            && DateTime.UtcNow - _renderedConvergenceAt < TimeSpan.FromSeconds(5))
        {
            return;
        }
        _renderedConvergenceVersion = _convergence.Version;
        _renderedConvergenceNote = statusNote;
        _renderedConvergenceAt = DateTime.UtcNow;

        using var redrawScope = PerfRecorder.Begin("Convergence redraw");
        // A demo run replaces the real drawing.
        if (_demoConvergence is not null)
        {
            RenderDemoConvergence();
            return;
        }

        ConvergenceView.Render(book, _convergence, statusNote,
            SetupTracker.ClampMaxHits(_boardSettings?.SetupListMax ?? 2000));
    }

    /// <summary>How many tickers the activity budget runs at once.</summary>
    public int UnitBudget
    {
        get
        {
            var app = System.Windows.Application.Current as App;
            var settings = _liveSettings ?? app?.AppSettings;
            // Without any settings the budget is 60.
            return settings is null ? 60 : ActivityUnits.Budget(TickerPlan.For(settings, app?.Paddle));
        }
    }

    /// <summary>The running setups and cubes the activity budget grants this instant.</summary>
    public UnitPlan CurrentUnits() => ActivityUnits.Plan(Setups, ConvergenceCubes, UnitBudget);

    /// <summary>
    /// Publishes each dashboard widget's icon colors as XAML dynamic resources.
    /// A widget's icons look the colors up by the widget's own id, so the
    /// settings can retint one widget without touching any other.
    /// </summary>
    private void ApplyWidgetIcons()
    {
        // Each widget gets three frozen brushes of one hue: solid, alpha 0x2E (about 18%) for the
        // fill, and alpha 0x66 (40%) for the border.
        foreach (var id in DashboardLayout.All)
        {
            var itemHex = WidgetIconColors.For(DashboardTheme.IconColors, id);
            var rgb = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(itemHex);
            System.Windows.Media.Brush Tint(byte alpha)
            {
                var brush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(alpha, rgb.R, rgb.G, rgb.B));
                brush.Freeze();
                return brush;
            }
            // Solid item color.
            Resources[$"WidgetIcon.{id}.Glyph"] = Tint(255);
            // Tinted background: the same hue at a low opacity.
            Resources[$"WidgetIcon.{id}.Fill"] = Tint(0x2E);
            // Tinted border, one step stronger than the fill.
            Resources[$"WidgetIcon.{id}.Line"] = Tint(0x66);
        }
    }

    public void SaveConvergence(ConvergenceBook book)
    {
        // After saving, a full refresh runs without quiet, so the view redraws.
        ConvergenceCubes = book;
        book.Save(DataRoot);
        RefreshConvergence();
    }

    private void RenderSetups()
    {
        if (SetupList is null)
        {
            return;
        }

        using var setupsScope = PerfRecorder.Begin("Setups redraw");
        // The key is taken at draw time, so the next quiet refresh compares against what is shown
        // now.
        _setupRenderKey = SetupRenderKey();

        var shown = ShownSetup;
        var styleChanged = !ReferenceEquals(shown, _appliedSetupStyle);
        if (styleChanged)
        {
            ApplySetupStyle(shown);
        }

        var definitions = Setups.Setups.ToDictionary(d => d.Id, StringComparer.OrdinalIgnoreCase);
        var matched = FilteredSetupHits();
        // A row limit of zero or less means every matched hit is shown.
        var take = Setups.DisplayRows > 0 ? Setups.DisplayRows : int.MaxValue;
        var templates = new List<SetupRow>();
        var rebuilt = new Dictionary<string, (string Fingerprint, SetupRow Row)>(StringComparer.Ordinal);
        foreach (var hit in matched.Take(take))
        {
            definitions.TryGetValue(hit.SetupId, out var definition);

            // The fingerprint covers everything the constructor reads, so a row
            // can move out of its sorted place and still keep its snapshot.
            var shareAt = SharedAt(ShareMarks.SetupKey(hit.RowId));
            var fingerprint = string.Join("|",
                hit.Status, hit.CurrentPrice, hit.RealizedPrice, hit.RealizedPct,
                hit.IsFrozen, shareAt, definition?.Name, definition?.Glyph, definition?.Color,
                DashboardTheme.BoldTickerName);
            // A row is rebuilt only when it is new or its fingerprint changed. Otherwise the same
            // row object is reused.
            if (!_setupRowCache.TryGetValue(hit.RowId, out var cached) || cached.Fingerprint != fingerprint)
            {
                var row = new SetupRow(hit, definition, shown, shareAt);
                row.ShareFactory = new SetupShareCell { row = row, view = this }.BuildShareButton;
                cached = (fingerprint, row);
            }

            rebuilt[hit.RowId] = cached;
            templates.Add(cached.Row);
        }

        // The cache is replaced by this draw's rows, so hits no longer shown drop out.
        _setupRowCache.Clear();
        foreach (var (key, value) in rebuilt)
        {
            _setupRowCache[key] = value;
        }

        if (!ReferenceEquals(SetupList.ItemsSource, _setupRows))
        {
            SetupList.ItemsSource = _setupRows;
        }

        // Rows are updated position by position rather than replacing the whole list. Surplus rows
        // are removed from the end.
        for (var i = 0; i < templates.Count; i++)
        {
            if (i < _setupRows.Count)
            {
                // Same row at this position means no change, so swapping it
                // in would only scroll the list.
                if (!ReferenceEquals(_setupRows[i], templates[i]))
                {
                    _setupRows[i] = templates[i];
                }
            }
            else
            {
                _setupRows.Add(templates[i]);
            }
        }

        while (_setupRows.Count > templates.Count)
        {
            _setupRows.RemoveAt(_setupRows.Count - 1);
        }

        // Before the day's setups go live the empty label names the wait,
        // since a blank panel reads as broken otherwise.
        var nowEt = SessionSlicePlan.EasternNow();
        var openIn = TimeOnly.FromTimeSpan(nowEt.TimeOfDay);
        var firstSetups = SetupSchedule.EarliestStart(Setups);
        // With hits present, an empty list means the filters hide them. Between 4:00 and the
        // earliest setup start, the label gives that start, for example at 8:15 with setups from
        // 9:30.
        SetupEmptyLabel.Text = _setupTracker.Hits.Count > 0
            ? "No setups match the filters"
            : openIn >= new TimeOnly(4, 0) && openIn < firstSetups
                ? $"Setups start at {SetupSchedule.Label(firstSetups)} ET"
                : "No setups firing";
        SetupEmptyLabel.Visibility = templates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        _setupMatchCount = matched.Count;
        PaintSetupCountBadge();
        // Matched rows beyond the row limit: 250 matched with a limit of 200 offers "50 more rows
        // match".
        var coldRows = matched.Count - templates.Count;
        // The filter frame takes the accent border only while filter text is present.
        if (string.IsNullOrEmpty(SetupFilterBox.Text))
        {
            SetupFilterFrame.ClearValue(Border.BorderBrushProperty);
        }
        else
        {
            SetupFilterFrame.SetResourceReference(Border.BorderBrushProperty, "SetupHdr.Accent");
        }
        SetupRowsChip.Extra = coldRows > 0 ? $"{coldRows} more rows match: click for All" : null;
        SetupRowsChip.Refresh();
    }

    /// <summary>
    /// Each layout id's host element, so the layout manager can reorder and
    /// reset the widgets.
    /// </summary>
    private FrameworkElement? Widget(string id) => id switch
    {
        "setups" => SetupBodyBorder,
        "discussion" => Discussion,
        "convergence" => ConvergenceView,
        "swings" => SwingsView,
        _ => null
    };
}
