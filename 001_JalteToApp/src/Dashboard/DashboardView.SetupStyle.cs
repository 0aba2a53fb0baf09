using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalteTo.App.Commentary;
using JalteTo.App.Services;
using WpfPanel = System.Windows.Controls.Panel;
using JalteTo.Core.Community;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;
using JalteTo.Core.Trades;
using JalteTo.Core.Display;

namespace JalteTo.App.Dashboard;

public partial class DashboardView : UserControl, ICommentarySource
{
    /// <summary>
    /// Why quotes aren't refreshing right now — shown where the values would be:
    /// before the open, after the stop time, on a weekend or on a market holiday.
    /// </summary>
    private static string PollingPausedLine(IAppSettings st)
    {
        // All clock math below is in Eastern time, so the open, stop and holiday checks follow the
        // exchange day and not the machine's local day.
        var now = SessionSlicePlan.EasternNow();
        var time = TimeOnly.FromTimeSpan(now.TimeOfDay);
        var open = SessionSlicePlan.OpenStart;
        var day = DateOnly.FromDateTime(now.DateTime);
        bool weekend = now.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;
        // Holidays are only looked up on weekdays; a weekend reports as a weekend even when a
        // holiday falls on it.
        var holiday = weekend ? null : MarketCalendar.HolidayName(day);

        // Before the bell: not closed, just not open yet — say when it starts.
        if (!weekend && holiday is null && time < open)
            return "Polling paused (pre-market). Starts today " +
                MarketClock.Et(MarketClock.EtAt(now, open), st.ShowLocalTime);

        // From here on the market is closed for the rest of today: after the stop time, a weekend
        // or a holiday. The resume day is the next trading day, never today.
        var next = MarketCalendar.NextTradingDay(day);
        // Gap in whole days, e.g. Friday to Monday is 3 and gives "Monday"; a weekday evening
        // before a normal day is 1 and gives "tomorrow".
        var gap = next.DayNumber - day.DayNumber;
        string when = gap == 1 ? "tomorrow" : next.DayOfWeek.ToString();
        // The open time moved forward by the gap in days, so the resume moment lands on the next
        // trading day's open.
        var resume = MarketClock.EtAt(now, open, gap);
        string why = weekend ? "Polling paused (weekend)."
            : holiday is not null ? $"Polling paused (market closed for {holiday})."
            : $"Polling paused (closed at {MarketClock.Et(MarketClock.EtAt(now, SessionSlicePlan.TimeFromMinutes(st.RealtimeStopMinutes)), st.ShowLocalTime)}).";
        return $"{why} Resumes {when} {MarketClock.Et(resume, st.ShowLocalTime)}";
    }

    /// <summary>Short clock time, e.g. 9:30a.</summary>
    static string ShortTime(DateTime t) =>
        t.ToString("h:mm", System.Globalization.CultureInfo.InvariantCulture) + (t.Hour < 12 ? "a" : "p");

    /// <summary>Provider name as shown everywhere: Tradier, Alpaca, FMP, Yahoo Finance, File.</summary>
    static string DisplaySource(string source)
    {
        static string Part(string raw)
        {
            // Each part is lower-cased first, so the switch below matches any casing and unknown
            // names come out title-cased.
            var s = raw.Trim().ToLowerInvariant();
            // The length check keeps a bare " (backup)" from being stripped down to nothing. The
            // suffix is peeled off, the name inside is mapped, and the suffix is put back, e.g.
            // "tradier (backup)" becomes "Tradier (backup)".
            if (s.EndsWith(" (backup)", System.StringComparison.Ordinal) && s.Length > " (backup)".Length)
                return Part(s[..^" (backup)".Length]) + " (backup)";
            return s switch
            {
                "tradier" => "Tradier",
                "alpaca" => "Alpaca",
                "fmp" => "FMP",
                "yahoo" => "Yahoo Finance",
                "file" or "saved files" => "File",
                _ => System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(s),
            };
        }
        // A chained source such as "alpaca/yahoo" is mapped part by part to "Alpaca/Yahoo
        // Finance". Blank input and an existing dash both show as the dash.
        return string.IsNullOrWhiteSpace(source) || source == "—"
            ? "—" : string.Join('/', source.Split('/', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).Select(Part));
    }

    static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Once frozen, the brush is read-only and can be shared and used across threads without
        // change notifications.
        brush.Freeze();
        return brush;
    }


    private void Upgrade_Click(object sender, RoutedEventArgs e) => UpgradeFromDemo?.Invoke();
    private void Settings_Click(object sender, RoutedEventArgs e) => OpenSettings?.Invoke();
    private void Trades_Click(object sender, RoutedEventArgs e) => OpenTrades?.Invoke();
    private void Community_Click(object sender, RoutedEventArgs e) => OpenCommunity?.Invoke();
    public event System.Action? OpenAbout;
    private void About_Click(object sender, RoutedEventArgs e) => OpenAbout?.Invoke();



    /// <summary>Show/hide the red update dot on the About button — called when a
    /// new release becomes available or goes away.</summary>
    public void ShowUpdateAvailable(bool available, string? tip = null)
    {
        UpdateDot.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        UpdateDot.ToolTip = tip;
        // The flag and tip are kept as well as painted onto the dot, because RefreshHeaderNotices
        // rebuilds the header notices from this stored state.
        _updateAvailable = available;
        _updateNoticeTip = tip;
        RefreshHeaderNotices();
    }

    /// <summary>New items in the community library: the red dot on the Community
    /// button. Zero clears the dot.</summary>
    public void ShowLibraryNew(int count)
    {
        // The stored count is clamped at zero. The dot and its tooltip test the raw count, so a
        // negative count also clears them.
        _libraryNew = Math.Max(0, count);
        LibraryDot.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        LibraryDot.ToolTip = count > 0 ? $"{count} new in the community library" : null;
    }

    /// <summary>Who is signed in (null when solo).</summary>
    public string? CommunityUsername { get; private set; }
    /// <summary>The signed-in member's tier name (null when solo).</summary>
    public string? CommunityTierName { get; private set; }

    /// <summary>Counter click: open the Boards editor.</summary>
    public event System.Action? ManageTickers;

    /// <summary>The ticker file in effect.</summary>
    public string? ActiveTickerFile { get; private set; }

    /// <summary>Write the Boards screen's edits to the ticker file and put the
    /// dashboard on them now — no save-and-restart dance.</summary>
    public void SaveBoardEdits(BoardTickers edits)
    {
        // Saving happens first, so a failed write throws before the board switches over to edits
        // that were never stored.
        edits.Save(DataRoot);
        BoardEdits = edits;
        ReloadBoard();
    }

    /// <summary>The count chip: open the Boards editor to edit which tickers are active.</summary>
    private void CountChip_Click(object sender, MouseButtonEventArgs e) => ManageTickers?.Invoke();

    public event System.Action<string>? OpenSettingsTab;
    /// <summary>The source chip: open Settings straight to the data feeds tab.</summary>
    private void SourceChip_Click(object sender, MouseButtonEventArgs e) => OpenSettingsTab?.Invoke("Data feeds");

    /// <summary>Light the community tag for a member, or hide it for a solo user —
    /// the app calls this once the sign-in resolves. Clicking the tag opens
    /// the community view.</summary>
    public void ShowCommunityMember(string? username, string? tier, int? points = null)
    {
        // A blank or whitespace username counts as solo. Points, username and tier are all
        // cleared, so no stale member data lingers after sign-out.
        _communityMember = !string.IsNullOrWhiteSpace(username);
        _communityPoints = _communityMember ? points : null;
        CommunityUsername = _communityMember ? username : null;
        CommunityTierName = _communityMember ? tier : null;
        // Crypto cards get the chat toggle too, not just the watchlist cards.
        foreach (var card in _cards.Concat(_cryptoCards))
            card.SetChatVisible(_communityMember);  // members open a ticker's discussion from its card
        Discussion.SetMember(_communityMember);
        // This runs before the early return, so the header notices also update when a member signs
        // out.
        RefreshHeaderNotices();
        if (string.IsNullOrWhiteSpace(username))
        {
            CommunityTag.Visibility = Visibility.Collapsed;
            return;
        }
        CommunityName.Text = $"@{username}";
        _tierText = string.IsNullOrWhiteSpace(tier) ? "" : $"  ·  {tier}";
        CommunityTier.Text = _tierText;
        // The tag's text has just changed width, so the compact tier is recomputed before the tag
        // is shown.
        ApplyCompactToolbar(ActualWidth);   // toolbar is width-tiered — measure it now
        CommunityTag.Visibility = Visibility.Visible;
    }

    private void CommunityTag_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;   // don't let the bar's drag-to-move grab the click
        OpenCommunity?.Invoke();
    }

    /// <summary>Open the product website in the system browser.</summary>
    private void Brand_Click(object sender, MouseButtonEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://vendor-site.example") { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        { MessageBox.Show($"Couldn't open the browser: {ex.Message}", "JalteTo"); }
    }

    // ── watchlists ──────────────────────────────────────────────────────────

    /// <summary>Write the lists book under the data root.</summary>
    public void SaveLists() => Lists.Save(DataRoot);

    /// <summary>Rebuild the board — cards and selection — after the lists changed.</summary>
    public void ReloadBoard()
    {
        LogEvent($"ReloadBoard");
        // _boardSettings is null until Apply has run once — switching the watchlist
        // before then just gets picked up by that first Apply, so no-op here.
        if (_boardSettings is null) return;
        // Setting this to MinValue makes the next poll treat bars as stale and fetch them at once.
        _lastBarFetch = DateTime.MinValue;   // refetch for the new set
        _sessionBars.Clear();
        ResetIncrementalBars();          // full bars refetch for the new set
        ShowWatchlistCards(_boardSettings);
        // Repaint the new cards with the last values we already hold — without this
        // they'd show "no quote" for up to a refresh interval. Cached only (no
        // fetch, no error), so it can't knock the feed onto its backup.
        ApplyMarketQuotes(MarketQuoteFiles.Load(MarketQuoteFiles.CandidateRoots(DataRoot)));
        // A poll is only started once live settings and an HTTP client exist; before that, the
        // cached repaint above is all the new cards get.
        if (_liveSettings is not null && _liveHttp is not null) PollQuotesAsync();
    }

    /// <summary>Clear the filter back to the whole pool.</summary>
    public void ShowAllTickers()
    {
        Lists.SelectAll();
        SaveLists();
        ReloadBoard();
    }

    private void FillWatchlistCombo()
    {
        // This guard stops WatchlistCombo_Changed from reacting to the clearing and selecting done
        // here, which would otherwise save and reload the board in a loop.
        _syncingWatchlistCombo = true;
        WatchlistCombo.Items.Clear();
        WatchlistCombo.Items.Add(new WatchComboItem("all", "All Tickers"));
        foreach (var list in Lists.Lists)
            WatchlistCombo.Items.Add(new WatchComboItem(list.Id, list.Name));
        WatchlistCombo.Items.Add(new WatchComboItem("manage", "Manage lists…"));

        // The ids "all" and "manage" are reserved entries. A saved selection that no longer
        // matches any list falls back to the first item, "All Tickers".
        var currentId = Lists.IsAll ? "all" : Lists.SelectedId;
        foreach (WatchComboItem item in WatchlistCombo.Items)
            if (string.Equals(item.Id, currentId, StringComparison.OrdinalIgnoreCase)) { WatchlistCombo.SelectedItem = item; break; }
        if (WatchlistCombo.SelectedItem is null) WatchlistCombo.SelectedItem = WatchlistCombo.Items[0];
        _syncingWatchlistCombo = false;
    }

    private void WatchlistCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingWatchlistCombo || WatchlistCombo.SelectedItem is not WatchComboItem item) return;

        if (item.Id == "manage")
        {
            // "Manage lists…" is an action, not a list. The combo is re-synced before the editor
            // opens so it never stays showing that entry as the selection.
            FillWatchlistCombo();            // snap back to the real selection first
            ManageWatchlists?.Invoke();
            return;
        }

        Lists.SelectedId = item.Id;
        SaveLists();
        ReloadBoard();
    }

    private void ShowAllWatchlists_Click(object sender, RoutedEventArgs e) => ShowAllTickers();

    /// <summary>Recolor the price highlight on the live cards — Settings calls this
    /// for live preview and on Save.</summary>
    public void RepaintPriceHighlights()
    {
        foreach (var card in _cards.Concat(_cryptoCards)) card.RepaintPriceHighlight();
    }

    /// <summary>The board card for a ticker, or null when that ticker isn't on the board.</summary>
    public TickerCard? FindCard(string ticker) =>
        _cards.FirstOrDefault(c => string.Equals(c.TickerName, ticker, StringComparison.OrdinalIgnoreCase));

    /// <summary>The ticker's last price as currently shown on the board, or null
    /// when it has no card or no live value.</summary>
    public decimal? LastFor(string ticker) => FindCard(ticker)?.CurrentLast;

    // ── trading journal ─────────────────────────────────────────────────────

    /// <summary>Write the journal under the data root.</summary>
    public void SaveBook() => Book.Save(DataRoot);

    /// <summary>Write the positions book under the data root.</summary>
    public void SavePositions() => Positions.Save(DataRoot);

    /// <summary>Load the positions book, or start empty. A book that can't be
    /// read is set aside untouched rather than treated as empty and saved over.</summary>
    /// <param name="legacy">The shared trade book as loaded — the positions book
    /// takes over its entries once, then records that it has.</param>
    private static JalteTo.Core.Trades.PositionBook LoadPositions(string root, TradeBook legacy)
    {
        JalteTo.Core.Trades.PositionBook loaded;
        try { loaded = JalteTo.Core.Trades.PositionBook.Load(root); }
        catch (System.Text.Json.JsonException)
        {
            var path = JalteTo.Core.Trades.PositionBook.FilePath(root);
            var backup = System.IO.Path.ChangeExtension(path, ".unreadable.json");
            // The message below names the backup file only when the copy was made; without one,
            // an empty book saved later replaces the only copy, so the user is told to keep it.
            try { System.IO.File.Copy(path, backup, overwrite: true); }
            catch (System.IO.IOException)
            {
                System.Windows.MessageBox.Show(
                    "flux_positions.json could not be read, and no copy of it could be made, so Positions starts empty. Copy the file somewhere safe before changing positions, or it will be replaced.",
                    "Positions", MessageBoxButton.OK, MessageBoxImage.Warning);
                return new() { MigratedLegacy = true };
            }
            System.Windows.MessageBox.Show(
                $"flux_positions.json could not be read, so Positions starts empty. A copy was kept as {System.IO.Path.GetFileName(backup)}.",
                "Positions", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marked as already migrated so the legacy trade book is not poured into this fresh
            // empty book, and saving it can't bring back entries the user never saw here.
            return new() { MigratedLegacy = true };
        }
        // The migration runs at most once. The book is saved right away so the MigratedLegacy flag
        // persists; a failed save only means the migration runs again next launch.
        if (!loaded.MigratedLegacy && loaded.MigrateFrom(legacy) >= 0)
            try { loaded.Save(root); } catch (System.IO.IOException) { }
        return loaded;
    }

    /// <summary>Write the setup tracker's record under the data root.</summary>
    public void SaveSetups() => Setups.Save(DataRoot);

    /// <summary>The Settings editor calls this after saving the list or the style —
    /// rebuild its rows from the new list, status tints and highlight.</summary>
    public void ReloadSetupsUi()
    {
        FillSetupFilter();
        RefreshSetups(false);
    }

    /// <summary>PRIVATE feature tour — fill the setups list with sample hits without
    /// evaluating the active rules. Real setups are untouched.</summary>
    public void SimulateDemoSetups()
    {
        EnsureDemoFeaturePane();
        // Current live prices are passed in so the sample hits sit near the real quotes.
        _setupTracker.InjectDemo(DemoSetups.Build(DemoTickers(), _livePrices, DateTimeOffset.Now));
        RenderSetups();
    }

    /// <summary>PRIVATE feature tour — paint sample convergence swings into the discussion's
    /// chat the way the live monitor would.</summary>
    public void SimulateDemoDiscussion()
    {
        EnsureDemoFeaturePane();
        Discussion.ShowDemoFeed(DemoFeed.Build(DemoTickers(), System.DateTimeOffset.UtcNow));
    }

    /// <summary>Remove the feature-tour samples — demo hits, demo prices, the
    /// closed-ticker memory, and the sample convergence swings in the discussion.</summary>
    public void ClearDemo()
    {
        ClearDemoConvergenceAndSwings();
        // The tour is closed before the demo state is torn down, so the guide window's demos go
        // along with it.
        SetTourOpen(false);   // the guide window's demos go with them
        _setupTracker.ClearDemo();
        Discussion.ClearDemoFeed();
        // The layout is only restored if the demo switched it; a user whose layout already showed
        // the features keeps it unchanged.
        if (_demoLayout is not null)
        {
            _demoLayout = null;
            ApplyLayout(DashboardTheme.Layout);   // back to whatever the user really has
        }
        RenderSetups();
    }

    /// <summary>Every watchlist ticker that has a board card — else the whole pool.</summary>
    private List<string> DemoTickers()
    {
        var onBoard = _cards.Select(c => c.TickerName).Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // When no card has a ticker, the whole pool is used, so the demo always has tickers to
        // work with.
        return onBoard.Count > 0 ? onBoard : AllBoardTickers.ToList();
    }

    private void EnsureDemoFeaturePane()
    {
        if (DashboardLayout.ShowFeatures(_layout)) return;
        // This temporary layout is kept in _demoLayout, so ClearDemo knows to switch back to the
        // user's own layout.
        _demoLayout = "threeRight";
        ApplyLayout(_demoLayout);
    }

    /// <summary>Re-read the saved setup style and rebuild, for when Settings isn't
    /// open to hand over its editor.</summary>
    public void ReloadSetupStyle()
    {
        _setupPreview = null;
        SetupWidgetStyle.Current = SetupWidgetStyle.Load(DataRoot);
        // The Swings view's columns/coloring live in the same data folder.
        ConvergenceViewPrefs.Load(DataRoot);
        RefreshSetups(false);
        ReloadHeaderStyle();
    }

    // The setup-card status filter: cycle order + the glyph + tooltip each state
    // shows on the chip.
    private static readonly (string Key, SetupStatus? Filter, CycleOption Option)[] StatusFilters =
    [
        ("all", null, new CycleOption("all", "All statuses",
            "M7.2,5 A2.2,2.2 0 1 1 2.8,5 A2.2,2.2 0 1 1 7.2,5 Z M13.2,5 A2.2,2.2 0 1 1 8.8,5 A2.2,2.2 0 1 1 13.2,5 Z " +
            "M7.2,11 A2.2,2.2 0 1 1 2.8,11 A2.2,2.2 0 1 1 7.2,11 Z M13.2,11 A2.2,2.2 0 1 1 8.8,11 A2.2,2.2 0 1 1 13.2,11 Z")),
        ("pin", SetupStatus.Pin, new CycleOption("pin", "PIN (in progress)",
            "M13.8,8 A5.8,5.8 0 1 1 2.2,8 A5.8,5.8 0 1 1 13.8,8 Z M8,4.8 L8,8 L10.2,9.6")),
        ("hit", SetupStatus.Hit, new CycleOption("hit", "HIT", "M3.2,8.4 L6.2,11.4 L12.8,4.6")),
        ("miss", SetupStatus.Miss, new CycleOption("miss", "MISS (failure level crossed)",
            "M4,4 L12,12 M12,4 L4,12")),
        ("expired", SetupStatus.Expired, new CycleOption("expired", "EXP (window ended, no HIT)",
            "M4.5,2 L11.5,2 M4.5,14 L11.5,14 M5,2 C5,5.5 11,6 11,8 C11,10 5,10.5 5,14 M11,2 C11,5.5 5,6 5,8 C5,10 11,10.5 11,14"))
    ];

    private void FillSetupFilter()
    {
        // Pill pickers: options are built once; only their colors restyle later.
        if (SetupRowsChip is null) return;
        // An empty key or title means the options were never set. The Changed handlers are
        // attached only on that first pass, so repeated calls don't stack duplicate handlers.
        if (SetupStatusChip.Key.Length == 0 || SetupRowsChip.Title.Length == 0)
        {
            SetupRowsChip.SetOptions("Rows", ConvergenceWidget.RowCycle, "50");
            SetupRowsChip.SetColor("all", "WidgetIcon.setups.Glyph");
            SetupStatusChip.SetOptions("Status", StatusFilters.Select(f => f.Option).ToList(), "all");
            SetupRowsChip.Changed += _ => SetupRows_Changed();
            SetupStatusChip.Changed += _ => SetupStatus_Changed();
            PaintSetupStatusColors(SetupWidgetStyle.Current);
        }
        // Restore the persisted filters before the first render — this runs off
        // the first RefreshSetups, so the restored rows/status take effect on it.
        Setups.DisplayRows = WidgetFilters.Rows(Setups.DisplayRows);
        Setups.DisplayStatus = WidgetFilters.Status(Setups.DisplayStatus,
            StatusFilters.Select(f => f.Key));
        // Rows are stored as a count where 0 means all; any other value maps to the "50" pill.
        SetupRowsChip.Select(Setups.DisplayRows == 0 ? "all" : "50", notify: false);
        SetupStatusChip.Select(Setups.DisplayStatus, notify: false);
        // Selecting with notify off doesn't raise Changed, so the status filter used for rendering
        // is set here by hand.
        _statusFilter = StatusFilters.First(f => f.Key == SetupStatusChip.Key).Filter;
    }
    private void PaintSetupStatusColors(SetupWidgetStyle style)
    {
        if (SetupStatusChip is null) return;
        SetupStatusChip.SetColor("pin", SetupRow.HexBrush(style.PinColor ?? "#F2C94C"));
        SetupStatusChip.SetColor("hit", SetupRow.HexBrush(style.HitColor ?? "#3DDC84"));
        SetupStatusChip.SetColor("miss", SetupRow.HexBrush(style.MissColor ?? "#FF9E9E"));
        SetupStatusChip.SetColor("expired", SetupRow.HexBrush("#C9A6FF"));
    }
    private void SaveSetupFilters()
    {
        // Saving the filter choice is best effort; an IO failure keeps the in-memory choice and
        // doesn't interrupt the click.
        try { Setups.Save(DataRoot); } catch (System.IO.IOException) { }
    }

    private void SetupRows_Changed()
    {
        Setups.DisplayRows = SetupRowsChip.Key == "all" ? 0 : 50;
        SaveSetupFilters();
        RefreshSetups(false);
    }

    private void SetupFilterFrame_RightClick(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        SetupFilterBox.Clear();
    }

    /// <summary>Swap the search chip between its hint and a clear button.</summary>
    private void SetupFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        bool empty = string.IsNullOrEmpty(SetupFilterBox.Text);
        SetupFilterHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        SetupFilterClear.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        RefreshSetups(false);
    }

    private void SetupFilterClear_Click(object sender, RoutedEventArgs e)
    {
        SetupFilterBox.Clear();
        SetupFilterBox.Focus();
    }

    private void SetupStatus_Changed()
    {
        _statusFilter = StatusFilters.First(f => f.Key == SetupStatusChip.Key).Filter;
        Setups.DisplayStatus = SetupStatusChip.Key;
        SaveSetupFilters();
        RefreshSetups(false);
    }

    /// <summary>Hits that survive the ticker filter, for the displayed rows.</summary>
    private List<SetupHit> FilteredSetupHits()
    {
        string filter = SetupFilterBox?.Text.Trim() ?? "";
        return _setupTracker.Hits
            .Where(h => filter.Length == 0 || h.Ticker.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
            .Where(h => !_statusFilter.HasValue || h.Status == _statusFilter.Value)
            .ToList();
    }

    /// <summary>The setup rows' style for this repaint — the live-preview clone
    /// while Settings is open, otherwise the saved style.</summary>
    private SetupWidgetStyle ShownSetup => _setupPreview ?? SetupWidgetStyle.Current;

    /// <summary>Settings calls this to show unsaved tint/highlight colors live.</summary>
    public void PreviewSetupStyle(SetupWidgetStyle style)
    {
        // A clone is stored so that Settings can keep editing its own copy without touching the
        // preview.
        _setupPreview = style.Clone();
        RenderSetups();
    }

    /// <summary>Restyle the setups widget header from a style — the committed one
    /// normally, or a live preview clone while Settings is open. Blank colors fall
    /// back to the widget's themed defaults, so nothing renders blank.
    /// </summary>
    private void ApplySetupHeader(SetupWidgetStyle style)
    {
        static SolidColorBrush Alpha(System.Windows.Media.Color c, byte a) =>
            new(System.Windows.Media.Color.FromArgb(a, c.R, c.G, c.B));

        Resources["SetupHdr.Weight"] = style.HeaderBold ? FontWeights.Bold : FontWeights.Normal;

        Brush back, ink, muted;
        System.Windows.Media.Color accent;
        bool rule;
        // All three top-bar resources must be present with the expected types; if any is missing,
        // the custom branch is used even when HeaderMatchTop is set.
        if (style.HeaderMatchTop
            && HeaderBar.Resources["Hdr.Back"] is Brush topBack
            && HeaderBar.Resources["Hdr.Ink"] is SolidColorBrush topInk
            && HeaderBar.Resources["Hdr.Teal"] is SolidColorBrush topAccent)
        {
            // Mirror the top bar's heading exactly: back, ink, muted, accent.
            back = topBack;
            ink = topInk;
            // Muted text is the ink at alpha 160 of 255, about 63% opacity.
            muted = Alpha(topInk.Color, 160);
            accent = topAccent.Color;
            rule = true;
        }
        else
        {
            // Each slot falls back to its widget default on its own.
            var titleFont = BrushOrNull(style.HeaderFont);
            var backFill = BrushOrNull(style.HeaderBackground);
            var accentFill = BrushOrNull(style.HeaderAccent);
            back = backFill ?? System.Windows.Media.Brushes.Transparent;
            ink = titleFont ?? TryFindResource("Brush.CardInk") as Brush ?? System.Windows.Media.Brushes.White;
            muted = titleFont is not null
                ? Alpha(titleFont.Color, 160)                                   // explicit ink → this look
                : TryFindResource("Brush.CardInkMuted") as Brush ?? System.Windows.Media.Brushes.Gray;
            accent = (accentFill ?? BrushOrNull("#3DDC84")!).Color;
            // The divider rule is only drawn when the user picked a header fill or accent; with
            // pure defaults it stays transparent.
            rule = backFill is not null || accentFill is not null;
        }

        Resources["SetupHdr.Back"] = back;
        Resources["SetupHdr.Ink"] = ink;
        Resources["SetupHdr.Muted"] = muted;
        Resources["SetupHdr.Accent"] = new SolidColorBrush(accent);
        Resources["SetupHdr.AccentSoft"] = Alpha(accent, 0x33);
        Resources["SetupHdr.Rule"] = rule
            ? Alpha(accent, 0x70) : System.Windows.Media.Brushes.Transparent;
        _pillsUseHeader = style.PillsUseHeader;
        ApplyPillColors();

        // The panes inside the block: a chosen body fill gets a readable ink;
        // without one the body keeps the themed card background.
        SolidColorBrush? bodyBrush = null, inkBrush = null;
        // In match-top mode the body fill is ignored and falls back to the themed card background.
        if (!style.HeaderMatchTop && BrushOrNull(style.BodyBackground) is { } body)
        {
            SetupBodyBorder.Background = body;
            bodyBrush = body;
            inkBrush = ReadableInk(body.Color);
        }
        else
        {
            SetupBodyBorder.SetResourceReference(Border.BackgroundProperty, "Brush.TickerCard");
        }

        Discussion?.ApplyBody(bodyBrush, inkBrush);
        ConvergenceView?.ApplyBody(bodyBrush, inkBrush);
        SwingsView?.ApplyBody(bodyBrush, inkBrush);

        // The body text color: the chosen font color, else the readable ink for
        // the chosen fill, else the theme's. The Setups.* keys are shared by all
        // three panes.
        var font = BrushOrNull(style.FontColor) ?? inkBrush;
        // Precedence: explicit font color, then the readable ink for a custom body fill, then the
        // theme's card ink, then white.
        Resources["Setups.Ink"] = font ?? TryFindResource("Brush.CardInk") as Brush ?? System.Windows.Media.Brushes.White;
        Resources["Setups.Muted"] = inkBrush is not null
            ? Alpha(inkBrush.Color, 160) : TryFindResource("Brush.CardInkMuted") as Brush ?? System.Windows.Media.Brushes.Gray;
    }

    /// <summary>The opaque dark or light ink that reads on a custom fill.</summary>
    private static SolidColorBrush ReadableInk(System.Windows.Media.Color c)
    {
        static double Lin(byte v)
        {
            double b = v / 255d;
            // This is the sRGB-to-linear conversion used for relative luminance, e.g. a channel of
            // 128 comes out about 0.216.
            return b <= 0.03928 ? b / 12.92 : Math.Pow((b + 0.055) / 1.055, 2.4);
        }
        double luminance = 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
        // Fills above 0.4 luminance get dark ink, darker fills get light ink; mid-grey 128,128,128
        // (about 0.216) gets the light ink.
        return new SolidColorBrush(luminance > 0.4
            ? System.Windows.Media.Color.FromRgb(0x1A, 0x1F, 0x29)
            : System.Windows.Media.Color.FromRgb(0xF2, 0xF4, 0xF7));
    }

    private void ApplySetupStyle(SetupWidgetStyle style)
    {
        _appliedSetupStyle = style;
        // Cached rows hold brushes baked from the old style, so they must be dropped, or they
        // would keep the old colors.
        _setupRowCache.Clear();   // the row brushes are baked below — new style, fresh rows
        PaintSetupStatusColors(style);
        // The header is applied before reading Setups.Ink below, because ApplySetupHeader is what
        // writes that resource.
        ApplySetupHeader(style);
        // In text-color mode the highlight colors the text (made opaque) and the
        // fill stays off; otherwise the highlight fills the row behind the
        // widget's normal ink.
        var ink = Resources["Setups.Ink"] as Brush ?? System.Windows.Media.Brushes.White;
        var hl = SetupRow.HexBrush(style.HighlightColor);
        if (style.HighlightMode == SetupHighlightMode.TextColor)
        {
            Resources["Setups.HighlightBack"] = System.Windows.Media.Brushes.Transparent;   // fill off, color on
            Resources["Setups.HighlightText"] = SetupRow.Opaque(hl);
        }
        else
        {
            Resources["Setups.HighlightBack"] = hl;
            Resources["Setups.HighlightText"] = ink;
        }
        _setupRowLayout = style.RowLayout;
        Resources["Setups.RowWeight"] = style.BoldRows ? FontWeights.Bold : FontWeights.Normal;
        ApplySetupRowLayout();
        // Hover reuses the highlight resources set just above, so it has to come after them.
        Resources["Setups.HoverBack"] = style.HoverHighlight
            ? Resources["Setups.HighlightBack"] : System.Windows.Media.Brushes.Transparent;
        Resources["Setups.HoverText"] = style.HoverHighlight ? Resources["Setups.HighlightText"] : ink;
        ConvergenceView?.ApplyStyle(style);
        SwingsView?.ApplyStyle(style);
    }

    /// <summary>The Eastern calendar date of a moment, for pruning yesterday's hits.</summary>
    private static DateOnly EtDate(DateTimeOffset t) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(t, Eastern).DateTime);
}
