/*
 * Edits the app's settings in one tabbed panel and pushes the results to the live app. Load copies
 * IAppSettings and several per-folder sidecar files into the controls while _loading mutes the
 * change handlers. Save_Click reads the controls back, writes the settings and sidecars, reapplies
 * the look and raises Saved. Other buttons save their own sidecar, run connection tests or data
 * builds with progress in the status line, or only raise events for the host window. Colour boxes
 * preview by changing shared static state before anything is saved.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using JalteTo.App.Services;
using JalteTo.Core.Connections;
using JalteTo.Core.Crypto;
using JalteTo.Core.Display;
using JalteTo.Core.Historical;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.App.Overlays;

/// <summary>
/// Settings: data feeds and keys, realtime and pre-market polling, crypto and history builds,
/// thresholds, color schemes, the Play-by-Play and Creator Studio tabs (their panels are put in
/// <see cref="PlayByPlayHost"/> and <see cref="CreatorStudioHost"/> by the window), the account,
/// and the demo and test switches. Save writes the settings and raises Saved; colour edits preview
/// live through the *Preview events. The test resets only raise their events: the window asks
/// and resets, and the licence checks that follow stay as they are.
/// </summary>
public partial class SettingsOverlay : UserControl
{
    /// <summary>
    /// Set by Load; handlers that need settings return early while this is null.
    /// </summary>
    private IAppSettings? _settings;
    private FmpConnectionTester? _fmp;
    private TradierConnectionTester? _tradier;
    /// <summary>
    /// Resolved from the settings in Load. Empty means no data folder, and sidecar reads and writes
    /// are then skipped.
    /// </summary>
    private string _dataRoot = "";
    /// <summary>
    /// The header style being edited. Accent edits change it in memory, and Save writes it to the
    /// data folder.
    /// </summary>
    private HeaderStyle _header = new();
    private SetupWidgetStyle? _setupStyle;
    /// <summary>
    /// One box per threshold key, rebuilt by LoadThresholds. SaveThresholds looks up every catalog
    /// key here, so the two must stay in step.
    /// </summary>
    private readonly Dictionary<string, TextBox> _thresholdBoxes = new(StringComparer.Ordinal);
    /// <summary>
    /// True while code fills the controls, so change handlers don't preview or push values back.
    /// </summary>
    private bool _loading;

    public event Action? Closed;
    public event Action? Saved;
    public event Action<HeaderStyle>? HeaderPreview;
    public event Action<SetupWidgetStyle>? SetupPreview;
    public event Action? PriceHighlightPreview;
    public event Action? DiscussionTagPreview;
    public event Action<HeaderNoticeKind>? TestHeaderNotice;
    public event Action? CryptoSaved;
    public event Action? PrepareCompleted;
    public event Action<string>? OpenLibrary;
    public event Action? ManageSubscription;
    public event Action? ResetDisclaimer;
    public event Action? ResetSubscription;
    public event Action? OpenLiveCommentary;
    public event Action? GoLiveTestRequested;
    public event Action? SimulateDemoSetups;
    public event Action? SimulateDemoDiscussion;
    public event Action? SimulateDemoConvergence;
    public event Action? SimulateDemoSwings;
    public event Action? ClearDemo;
    public event Action<bool>? TourOpenChanged;

    /// <summary>The member's community handle, shown on the Account tab (null when not joined).</summary>
    public string? CommunityUsername { get; set; }

    /// <summary>Reads and writes the Play-by-Play plan preview ("", "focus", "desk", "floor").</summary>
    public Func<string>? GetTestPlan { get; set; }
    public Action<string>? SetTestPlan { get; set; }

    public SettingsOverlay()
    {
        InitializeComponent();
    }

    /// <summary>Fills every tab from <paramref name="settings"/> and shows the panel.</summary>
    public void Load(IAppSettings settings, FmpConnectionTester fmp, TradierConnectionTester tradier)
    {
        // Muting comes first because filling the accent, highlight, tag and plan controls below
        // would otherwise fire their change handlers.
        _loading = true;
        _settings = settings;
        _fmp = fmp;
        _tradier = tradier;
        _dataRoot = DataFolder.Resolve(settings);
        StatusText.Text = "";

        FmpBox.Password = settings.FmpApiKey ?? "";
        TradierBox.Password = settings.TradierToken ?? "";
        (settings.UseAlpacaRealtime ? FeedAlpaca : settings.UseTiingoRealtime ? FeedTiingo
            : settings.UseTradier ? FeedTradier : settings.UseFmpRealtime ? FeedFmp : FeedNone).IsChecked = true;
        // The feed choice above checks the first set flag in this order: the Alpaca feed, then
        // Tiingo, Tradier, FMP, else None.
        BackupFeedBox.IsChecked = settings.BackupFeedOnStall;
        CompareFeedsBox.IsChecked = settings.CompareRealtimeFeeds;
        LogSignalsBox.IsChecked = settings.LogSignals;
        LogIconsBox.IsChecked = settings.LogProfileIcons;

        RealtimeBox.IsChecked = settings.RealtimeFetchEnabled;
        RealtimePollBox.Text = Int(settings.RealtimePollSeconds);
        RealtimeStopBox.Text = Int(settings.RealtimeStopMinutes);
        PremarketBox.IsChecked = settings.PremarketFetchEnabled;
        PremarketStartBox.Text = Int(settings.PremarketStartMinutes);
        PremarketStopBox.Text = Int(settings.PremarketStopMinutes);
        PremarketPollBox.Text = Int(settings.PremarketPollSeconds);
        AutoDailyBox.IsChecked = settings.AutoBuildDaily;
        AutoWeeklyBox.IsChecked = settings.AutoBuildWeekly;
        AutoHistoryBox.IsChecked = settings.AutoBuildHistory;
        KeepDaysBox.Text = Int(settings.KeepDailyFilesDays);
        // Crypto options live in their own file in the data folder, not in IAppSettings. Only the
        // crypto button saves them.
        var crypto = CryptoSettings.Load(_dataRoot);
        CryptoPollBox.Text = Int(crypto.PollSeconds);
        CryptoBackupBox.IsChecked = crypto.BackupOnStall;
        CryptoBuildBox.IsChecked = crypto.AutoBuild;

        // Builds the threshold rows before the look controls; these rows have no change handlers.
        LoadThresholds();

        var book = AppearanceTemplateBook.Load(_dataRoot);
        SchemeCombo.ItemsSource = book.All.ToList();
        // Falls back to the first template when the saved name isn't found.
        SchemeCombo.SelectedItem = book.Find(settings.AppearanceTemplateName ?? "") ?? book.All.FirstOrDefault();
        // Index 1 is Light; any other stored theme shows as Dark.
        DialogThemeCombo.SelectedIndex = string.Equals(settings.DialogTheme, "Light", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        _header = HeaderStyle.Load(_dataRoot);
        _setupStyle = SetupWidgetStyle.Load(_dataRoot);
        HeaderAccentBox.Text = _header.HeaderAccent ?? "";
        SetupAccentBox.Text = _setupStyle.HeaderAccent ?? "";
        PriceHighlightBox.Text = settings.PriceHighlightColors ?? "";
        TagColorsBox.Text = settings.DiscussionTagColors ?? "";
        LocalTimeBox.IsChecked = settings.ShowLocalTime;
        TooltipsBox.IsChecked = settings.ShowHoverTooltips;

        FirstNameBox.Text = settings.FirstName ?? "";
        EmailBox.Text = settings.AccountEmail ?? "";
        CommunityText.Text = string.IsNullOrWhiteSpace(CommunityUsername)
            ? "Community: not joined" : "Community: @" + CommunityUsername;
        ShareScoringBox.IsChecked = settings.ShareFluxScoring;
        ShareIdeasBox.IsChecked = settings.ShareTradeIdeas;
        ShareChatBox.IsChecked = settings.ShareGlobalChat;
        RenderHidden();
        FolderText.Text = "Data folder: " + _dataRoot;
        // Cleared before the panel shows, so the user's later edits preview normally.
        _loading = false;
        Visibility = Visibility.Visible;
    }

    /// <summary>Selects the plan preview the dashboard has in effect.</summary>
    public void LoadTestPlan()
    {
        _loading = true;
        // An unset getter reads as "". A tag with no matching item falls back to the first item.
        var current = GetTestPlan?.Invoke() ?? "";
        TestPlanCombo.SelectedItem = TestPlanCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == current)
                                     ?? TestPlanCombo.Items[0];
        _loading = false;
    }

    /// <summary>Selects the tab whose header is <paramref name="header"/> (case-insensitive).</summary>
    public void ShowTab(string header)
    {
        // Only string headers can match, so a tab with a non-string header can't be selected this
        // way.
        var tab = Tabs.Items.OfType<TabItem>().FirstOrDefault(t =>
            string.Equals(t.Header as string, header, StringComparison.OrdinalIgnoreCase));
        if (tab != null) Tabs.SelectedItem = tab;
    }

    // ------------------------------------------------------------------ save

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_settings is not { } s) return;
        // Keys and token are trimmed so pasted whitespace isn't stored.
        s.FmpApiKey = FmpBox.Password.Trim();
        s.TradierToken = TradierBox.Password.Trim();
        // Each feed flag is written from its own radio button.
        s.UseFmpRealtime = FeedFmp.IsChecked == true;
        s.UseAlpacaRealtime = FeedAlpaca.IsChecked == true;
        s.UseTiingoRealtime = FeedTiingo.IsChecked == true;
        s.UseTradier = FeedTradier.IsChecked == true;
        s.BackupFeedOnStall = BackupFeedBox.IsChecked == true;
        s.CompareRealtimeFeeds = CompareFeedsBox.IsChecked == true;
        s.LogSignals = LogSignalsBox.IsChecked == true;
        s.LogProfileIcons = LogIconsBox.IsChecked == true;
        s.RealtimeFetchEnabled = RealtimeBox.IsChecked == true;
        // ReadInt keeps the current value when the box doesn't hold a whole number.
        s.RealtimePollSeconds = ReadInt(RealtimePollBox, s.RealtimePollSeconds);
        s.RealtimeStopMinutes = ReadInt(RealtimeStopBox, s.RealtimeStopMinutes);
        s.PremarketFetchEnabled = PremarketBox.IsChecked == true;
        s.PremarketStartMinutes = ReadInt(PremarketStartBox, s.PremarketStartMinutes);
        s.PremarketStopMinutes = ReadInt(PremarketStopBox, s.PremarketStopMinutes);
        s.PremarketPollSeconds = ReadInt(PremarketPollBox, s.PremarketPollSeconds);
        s.AutoBuildDaily = AutoDailyBox.IsChecked == true;
        s.AutoBuildWeekly = AutoWeeklyBox.IsChecked == true;
        s.AutoBuildHistory = AutoHistoryBox.IsChecked == true;
        s.KeepDailyFilesDays = ReadInt(KeepDaysBox, s.KeepDailyFilesDays);
        s.DialogTheme = DialogThemeCombo.SelectedIndex == 1 ? "Light" : "Dark";
        s.PriceHighlightColors = PriceHighlightBox.Text.Trim();
        s.DiscussionTagColors = TagColorsBox.Text.Trim();
        s.ShowLocalTime = LocalTimeBox.IsChecked == true;
        s.ShowHoverTooltips = TooltipsBox.IsChecked == true;
        s.FirstName = FirstNameBox.Text.Trim();
        s.AccountEmail = EmailBox.Text.Trim();
        s.ShareFluxScoring = ShareScoringBox.IsChecked == true;
        s.ShareTradeIdeas = ShareIdeasBox.IsChecked == true;
        s.ShareGlobalChat = ShareChatBox.IsChecked == true;
        try
        {
            // The header, setup-style and threshold files are written only with a data folder.
            // Swapping HeaderStyle.Current makes the live header use the saved style at once.
            if (_dataRoot.Length > 0)
            {
                _header.Save(_dataRoot);
                HeaderStyle.Current = _header;
                _setupStyle?.Save(_dataRoot);
                SaveThresholds();
            }
            // The order is sidecars, settings, dialog palette, live look, then a settings copy
            // into the data folder. An IO or access failure anywhere shows the error and skips the
            // Saved event.
            s.Save();
            DialogPalette.Apply(s.DialogTheme);
            ApplyLook(s);
            if (_dataRoot.Length > 0) SettingsSnapshot.WriteCopy(_dataRoot, s);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status("Couldn't save: " + ex.Message, ok: false);
            return;
        }
        Status("Saved.", ok: true);
        Saved?.Invoke();
    }

    // ------------------------------------------------------------------ data feeds

    private async void TestFmp_Click(object sender, RoutedEventArgs e)
    {
        if (_fmp is null) return;
        // Tests the key typed in the box, which may not be saved yet.
        await Test(FmpTestButton, "FMP", () => _fmp.TestAsync(FmpBox.Password.Trim()));
    }

    private async void TestTradier_Click(object sender, RoutedEventArgs e)
    {
        if (_tradier is null) return;
        await Test(TradierTestButton, "Tradier", () => _tradier.TestAsync(TradierBox.Password.Trim()));
    }

    /// <summary>
    /// Disables the clicked button for the run and re-enables it in every case. The result's own
    /// message and success flag set the status. Network failures and timeouts show a
    /// could-not-reach line instead.
    /// </summary>
    private async Task Test(Button button, string name, Func<Task<ConnectionTestResult>> run)
    {
        button.IsEnabled = false;
        Status("Testing " + name + "…", ok: true);
        try
        {
            var result = await run();
            Status(result.Message, result.Success);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Status("Could not reach " + name + ".", ok: false);
        }
        finally { button.IsEnabled = true; }
    }

    // ------------------------------------------------------------------ crypto and builds

    private void SaveCrypto_Click(object sender, RoutedEventArgs e)
    {
        if (_dataRoot.Length == 0) { Status("Pick a data folder first.", ok: false); return; }
        try
        {
            // Reloads the file first, so only these three options change. The poll interval is
            // clamped, and the box is rewritten with the clamped value, so an out-of-range entry
            // snaps to the limit.
            var crypto = CryptoSettings.Load(_dataRoot);
            crypto.PollSeconds = CryptoSettings.ClampPoll(ReadInt(CryptoPollBox, crypto.PollSeconds));
            crypto.BackupOnStall = CryptoBackupBox.IsChecked == true;
            crypto.AutoBuild = CryptoBuildBox.IsChecked == true;
            crypto.Save(_dataRoot);
            CryptoPollBox.Text = Int(crypto.PollSeconds);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status("Couldn't save crypto.json: " + ex.Message, ok: false);
            return;
        }
        Status("Crypto settings saved.", ok: true);
        CryptoSaved?.Invoke();
    }

    /// <summary>
    /// Builds with the key typed in the box and the other keys as saved. The quote feed name
    /// follows Load's order; the FMP feed or None sends an empty name. _settings can't be null here
    /// because Build returns before calling this lambda when it is.
    /// </summary>
    private async void BuildWeekly_Click(object sender, RoutedEventArgs e) =>
        await Build("Weekly", (http, progress) => WeeklyBuildJob.RunAsync(_dataRoot, _settings!.HorizonTicks ?? "", FmpBox.Password.Trim(), http, progress,
            options: new WeeklyBuildOptions
            {
                AccountEmail = _settings.AccountEmail, TradierToken = _settings.TradierToken, AlpacaApiKey = _settings.AlpacaApiKey,
                AlpacaSecretKey = _settings.AlpacaSecretKey, TiingoToken = _settings.TiingoToken,
                QuoteFeed = _settings.UseAlpacaRealtime ? "alpaca" : _settings.UseTiingoRealtime ? "tiingo" : _settings.UseTradier ? "tradier" : "",
            }));

    private async void BuildHistory_Click(object sender, RoutedEventArgs e) =>
        await Build("Historical", (http, progress) => HistoricalBuildJob.RunAsync(_dataRoot, _settings!.HorizonTicks ?? "", FmpBox.Password.Trim(), http, progress));

    /// <summary>Runs one build with its progress in the status line; PrepareCompleted follows a finished run.</summary>
    private async Task Build(string name, Func<HttpClient, IProgress<string>, Task<HistoricalBuildResult>> run)
    {
        if (_settings is null) return;
        // Both build buttons stay disabled during either build, so this panel runs one build at a
        // time.
        BuildWeeklyButton.IsEnabled = BuildHistoryButton.IsEnabled = false;
        // Progress created on the UI thread posts its reports back to it, so the status line can
        // be set from the build's callbacks.
        var progress = new Progress<string>(m => Status(name + ": " + m, ok: true));
        try
        {
            // The sixty-second timeout applies to each request the build makes on this client.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
            var result = await run(http, progress);
            // Shown as success only when no ticker failed. PrepareCompleted fires after any run
            // that finishes, failures included.
            Status($"{name} files: {result.Wrote} written, {result.Failed} failed of {result.Tickers}. {result.Message}".Trim(), result.Failed == 0);
            PrepareCompleted?.Invoke();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        {
            Status(name + " build stopped: " + ex.Message, ok: false);
        }
        finally { BuildWeeklyButton.IsEnabled = BuildHistoryButton.IsEnabled = true; }
    }

    // ------------------------------------------------------------------ thresholds

    private void LoadThresholds()
    {
        // Without a data folder, the boxes show the thresholds already in effect.
        var current = _dataRoot.Length > 0 ? Thresholds.Load(_dataRoot) : Thresholds.Current;
        ThresholdHost.Children.Clear();
        _thresholdBoxes.Clear();
        // GroupBy keeps first-seen order, so sections appear in the order their first entry has in
        // the catalog.
        foreach (var section in ThresholdCatalog.All.GroupBy(d => d.Section))
        {
            ThresholdHost.Children.Add(new TextBlock { Text = section.Key.ToUpperInvariant(), FontWeight = FontWeights.Bold, FontSize = 10, Margin = new Thickness(0, 10, 0, 4) });
            foreach (var def in section)
            {
                // Invariant formatting here matches the invariant parse in SaveThresholds, so
                // decimals round-trip.
                var box = new TextBox { Width = 80, Text = current.Get(def.Key).ToString(CultureInfo.InvariantCulture), Margin = new Thickness(8, 0, 0, 0) };
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4), ToolTip = $"{def.What}\nLower: {def.Lower}\nHigher: {def.Higher}\nAffects: {def.Affects}" };
                DockPanel.SetDock(box, Dock.Right);
                row.Children.Add(box);
                row.Children.Add(new TextBlock
                {
                    Text = $"{def.Label} ({def.Min.ToString(CultureInfo.InvariantCulture)}–{def.Max.ToString(CultureInfo.InvariantCulture)} {def.Unit}, default {def.Default.ToString(CultureInfo.InvariantCulture)})",
                    VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                });
                _thresholdBoxes[def.Key] = box;
                ThresholdHost.Children.Add(row);
            }
        }
    }

    /// <summary>Values outside a threshold's range are clamped to it; unreadable ones keep the default.</summary>
    private void SaveThresholds()
    {
        // Example: for a range 1–10 with default 5, "25" saves 10, "-3" saves 1, and "abc" saves
        // 5.
        var values = ThresholdCatalog.All.Select(d =>
        {
            var v = decimal.TryParse(_thresholdBoxes[d.Key].Text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var x) ? x : d.Default;
            return new KeyValuePair<string, decimal>(d.Key, Math.Clamp(v, d.Min, d.Max));
        });
        var t = Thresholds.FromValues(values);
        t.Save(_dataRoot);
        // Code reading Thresholds.Current sees the new values at once.
        Thresholds.Current = t;
    }

    private void ResetThresholds_Click(object sender, RoutedEventArgs e)
    {
        // Only the boxes change; nothing is written until Save.
        foreach (var def in ThresholdCatalog.All)
            _thresholdBoxes[def.Key].Text = def.Default.ToString(CultureInfo.InvariantCulture);
        Status("Defaults filled in. Save to keep them.", ok: true);
    }

    private void ThresholdLibrary_Click(object sender, RoutedEventArgs e) => OpenLibrary?.Invoke("thresholds");

    // ------------------------------------------------------------------ color schemes

    private void ApplyScheme_Click(object sender, RoutedEventArgs e)
    {
        if (_settings is null || SchemeCombo.SelectedItem is not AppearanceTemplate t) return;
        try
        {
            // Writes the template into the settings and sidecar files. The look is applied before
            // the panel reloads from them.
            AppearanceSession.Write(t, _dataRoot, _settings);
            ApplyLook(_settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status("Couldn't apply the scheme: " + ex.Message, ok: false);
            return;
        }
        // Load refills every tab from the written values. _fmp and _tradier were set by the same
        // Load that set _settings, so they are not null here.
        Load(_settings, _fmp!, _tradier!);
        // The previews carry the reloaded styles to the live views, and Saved tells the host the
        // settings changed.
        HeaderPreview?.Invoke(_header);
        if (_setupStyle != null) SetupPreview?.Invoke(_setupStyle);
        PriceHighlightPreview?.Invoke();
        DiscussionTagPreview?.Invoke();
        Status($"Applied \"{t.Name}\".", ok: true);
        Saved?.Invoke();
    }

    /// <summary>Keeps the look in effect (settings and the header, card and setups sidecars) as a
    /// template of the typed name in appearance_templates.json; a built-in's name is refused.</summary>
    private void SaveScheme_Click(object sender, RoutedEventArgs e)
    {
        var name = SchemeNameBox.Text.Trim();
        if (_settings is not { } s || _dataRoot.Length == 0 || name.Length == 0) return;
        // The template takes the settings values held in memory, which box edits reach only on
        // Save. It also takes the header, card and setups files as they are on disk.
        var book = AppearanceTemplateBook.Load(_dataRoot);
        // A built-in scheme's name can't be reused for a saved one.
        if (book.Find(name) is { BuiltIn: true }) { Status($"\"{name}\" is a built-in scheme; pick another name.", ok: false); return; }
        book.Upsert(new AppearanceTemplate
        {
            Name = name, WindowColor = s.DashboardBackground, CardColor = s.TickerCardBackground, DarkCardText = s.DarkCardText,
            BoldTickerName = s.BoldTickerName, BoldDailyChange = s.BoldDailyChange, PriceChangeWeight = s.PriceChangeWeight,
            PriceChangeHeight = s.PriceChangeHeight, TickerHeight = s.TickerHeight, EmptyChipFill = s.EmptyChipFill,
            EmptyChipText = s.EmptyChipText, SectionStocksText = s.SectionStocksText, SectionCryptoText = s.SectionCryptoText,
            BoldColumnTitles = s.BoldColumnTitles, ShowHoverTooltips = s.ShowHoverTooltips, CardSideGap = s.CardSideGap,
            CardRowGap = s.CardRowGap, PriceHighlightColors = s.PriceHighlightColors, DiscussionTagColors = s.DiscussionTagColors,
            Header = HeaderStyle.Load(_dataRoot), Card = CardPalette.Load(_dataRoot), Setups = SetupWidgetStyle.Load(_dataRoot),
        });
        try
        {
            book.Save(_dataRoot);
            // The saved template becomes the current scheme, and the settings are saved with its
            // name.
            s.AppearanceTemplateName = name;
            s.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status("Couldn't save the scheme: " + ex.Message, ok: false);
            return;
        }
        // Refreshes the list so the new or replaced template shows, then selects it.
        SchemeCombo.ItemsSource = book.All.ToList();
        SchemeCombo.SelectedItem = book.Find(name);
        Status($"Saved \"{name}\".", ok: true);
    }

    private void SchemeLibrary_Click(object sender, RoutedEventArgs e) => OpenLibrary?.Invoke("appearance");

    private void HeaderAccent_Changed(object sender, TextChangedEventArgs e)
    {
        // Ignored while loading, or when IconPickerPopup.Brush can't read the text as a colour.
        // The accepted accent stays in memory until Save writes the header file.
        if (_loading || IconPickerPopup.Brush(HeaderAccentBox.Text) is null) return;
        _header.HeaderAccent = HeaderAccentBox.Text.Trim();
        HeaderPreview?.Invoke(_header);
    }

    private void SetupAccent_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading || _setupStyle is null || IconPickerPopup.Brush(SetupAccentBox.Text) is null) return;
        _setupStyle.HeaderAccent = SetupAccentBox.Text.Trim();
        // The preview gets Clone's result rather than the field itself.
        SetupPreview?.Invoke(_setupStyle.Clone());
    }

    private void PriceHighlight_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading || _settings is null) return;
        // Replaces the shared highlight colours at once, before anything is saved. The settings
        // value itself is written only by Save.
        PriceHighlights.Current = PriceHighlights.Decode(PriceHighlightBox.Text.Trim());
        PriceHighlightPreview?.Invoke();
    }

    private void TagColors_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loading || _settings is null) return;
        // Applies the tag colours to the shared tag state at once. The settings value is written
        // only by Save.
        DiscussionTags.Apply(TagColorsBox.Text.Trim());
        DiscussionTagPreview?.Invoke();
    }

    // ------------------------------------------------------------------ play-by-play / studio

    private void TestPlan_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The muting in LoadTestPlan keeps its own selection from being pushed back here.
        if (_loading || TestPlanCombo.SelectedItem is not ComboBoxItem { Tag: string plan }) return;
        SetTestPlan?.Invoke(plan);
    }

    private void LiveCommentary_Click(object sender, RoutedEventArgs e) => OpenLiveCommentary?.Invoke();
    private void GoLiveTest_Click(object sender, RoutedEventArgs e) => GoLiveTestRequested?.Invoke();

    // ------------------------------------------------------------------ account

    private void RenderHidden()
    {
        // Rebuilt from the hidden-member store on each call. Each Unhide button removes its name
        // and redraws the list.
        HiddenHost.Children.Clear();
        var names = HiddenMembers.List();
        if (names.Count == 0) HiddenHost.Children.Add(new TextBlock { Text = "Nobody is hidden." });
        foreach (var name in names)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
            var unhide = new Button { Content = "Unhide", Padding = new Thickness(8, 0, 8, 0) };
            DockPanel.SetDock(unhide, Dock.Right);
            unhide.Click += (_, _) => { HiddenMembers.Unhide(name); RenderHidden(); };
            row.Children.Add(unhide);
            row.Children.Add(new TextBlock { Text = "@" + name, VerticalAlignment = VerticalAlignment.Center });
            HiddenHost.Children.Add(row);
        }
    }

    private void ManageSubscription_Click(object sender, RoutedEventArgs e) => ManageSubscription?.Invoke();

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        if (_settings is null || _dataRoot.Length == 0) return;
        // The default file name carries today's local date.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Zip (*.zip)|*.zip", FileName = $"JalteTo-settings-{DateTime.Now:yyyyMMdd}.zip",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        try
        {
            // Secrets go into the zip only when the box is checked. The count leaves out the
            // settings entry itself.
            var files = SettingsSnapshot.CreateBackup(dialog.FileName, _dataRoot, _settings, BackupSecretsBox.IsChecked == true);
            Status($"Backed up the settings and {files.Count(f => f != SettingsSnapshot.BackupSettingsEntry)} data files.", ok: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status("Backup failed: " + ex.Message, ok: false);
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_settings is null || _dataRoot.Length == 0) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Zip (*.zip)|*.zip" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // Nothing is restored unless the user confirms.
        if (MessageBox.Show("Replace the current settings and data files with this backup? The current ones are copied to a backups folder first.",
                "Restore settings", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        try
        {
            // The restore returns a note for the status line. After it, the look is reapplied,
            // every tab refilled and Saved raised. A damaged zip or bad JSON shows as a failure.
            var note = SettingsSnapshot.RestoreBackup(dialog.FileName, _dataRoot, _settings);
            ApplyLook(_settings);
            Load(_settings, _fmp!, _tradier!);
            Status(note, ok: true);
            Saved?.Invoke();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            Status("Restore failed: " + ex.Message, ok: false);
        }
    }

    // ------------------------------------------------------------------ demo and tests

    private void Tour_Click(object sender, RoutedEventArgs e) => TourOpenChanged?.Invoke(TourBox.IsChecked == true);
    private void DemoSetups_Click(object sender, RoutedEventArgs e) => SimulateDemoSetups?.Invoke();
    private void DemoDiscussion_Click(object sender, RoutedEventArgs e) => SimulateDemoDiscussion?.Invoke();
    private void DemoConvergence_Click(object sender, RoutedEventArgs e) => SimulateDemoConvergence?.Invoke();
    private void DemoSwings_Click(object sender, RoutedEventArgs e) => SimulateDemoSwings?.Invoke();
    private void ClearDemo_Click(object sender, RoutedEventArgs e) => ClearDemo?.Invoke();

    private void TestNotice_Click(object sender, RoutedEventArgs e)
    {
        // Each test button's Tag names a header notice kind; a tag that isn't one is ignored.
        if ((sender as Button)?.Tag is string tag && Enum.TryParse<HeaderNoticeKind>(tag, out var kind))
            TestHeaderNotice?.Invoke(kind);
    }

    private void ResetDisclaimer_Click(object sender, RoutedEventArgs e) => ResetDisclaimer?.Invoke();
    private void ResetSubscription_Click(object sender, RoutedEventArgs e) => ResetSubscription?.Invoke();

    private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();

    // ------------------------------------------------------------------ helpers

    /// <summary>Puts the saved look on the live windows, as App.OnStartup does at launch (the
    /// palette and header sidecars, chip and section colours, highlights, tags and the theme).</summary>
    private void ApplyLook(IAppSettings s)
    {
        // The palette and header sidecars are reloaded only with a data folder; otherwise the
        // current ones stay.
        if (_dataRoot.Length > 0)
        {
            CardPalette.Current = CardPalette.Load(_dataRoot);
            HeaderStyle.Current = HeaderStyle.Load(_dataRoot);
        }
        DashboardTheme.SetPriceChangeWeight(s.PriceChangeWeight);
        DashboardTheme.SetPriceChangeHeight(s.PriceChangeHeight);
        DashboardTheme.SetTickerHeight(s.TickerHeight);
        DashboardTheme.SetEmptyChipColors(s.EmptyChipFill, s.EmptyChipText);
        DashboardTheme.SetSectionColors(s.SectionStocksText, s.SectionCryptoText);
        PriceHighlights.Current = PriceHighlights.Decode(s.PriceHighlightColors);
        DiscussionTags.Apply(s.DiscussionTagColors);
        DashboardTheme.SetIconColors(s.WidgetIconColors);
        // Apply takes the colours, gaps, bold flags and layout after the individual setters above.
        DashboardTheme.Apply(s.DashboardBackground, s.TickerCardBackground, s.DarkCardText, s.CardSideGap, s.CardRowGap,
            s.BoldTickerName, s.BoldDailyChange, s.BoldColumnTitles, s.ShowHoverTooltips, s.DashboardLayout);
    }

    private static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Trimmed whole numbers in the invariant culture: " 45 " gives 45, while "4.5" or "" return
    /// the fallback.
    /// </summary>
    private static int ReadInt(TextBox box, int fallback) =>
        int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    private void Status(string text, bool ok)
    {
        StatusText.Text = text;
        // A resource reference rather than a fixed brush, so the colour follows a later theme
        // switch. ok picks the muted brush, and failure picks the danger brush.
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Brush.Muted" : "Brush.Danger");
    }
}
