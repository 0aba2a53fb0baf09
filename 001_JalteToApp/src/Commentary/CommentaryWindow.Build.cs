/*
 * Builds the Creator Studio window and the small control factories its tabs are made from. The
 * constructor creates every shared control first, loads the settings object, points the hub at the
 * window and starts a one-second refresh timer. Each tab builder composes Text, Form, Group,
 * Check, Pick and the other factories, and most controls write straight into the loaded settings
 * through setter lambdas. SaveSettings writes that object to the data folder and then calls the
 * hub's idle sync. RenderUrls, RefreshSchedule, RenderTargets, RenderMusic and RenderReport
 * rebuild their panels from the current settings, so they can be called again after any change.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using JalteTo.App.Overlays;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;
using JalteTo.Core.Security;
using Path = System.IO.Path;

namespace JalteTo.App.Commentary;

/// <summary>
/// The window's construction, the small UI builders every tab uses, the tabs not built
/// elsewhere, and saving and status.
/// </summary>
public sealed partial class CommentaryWindow : Window
{
    // ── construction ──────────────────────────────────────────────────────

    /// <summary>The Control Room over a hub, for the board's tickers.</summary>
    public CommentaryWindow(CommentaryHub hub, string dataRoot, IReadOnlyList<string> cardTickers, Window? owner)
    {
        _hub = hub;
        _dataRoot = dataRoot;
        _board = cardTickers;
        // The settings are loaded once per window. Every picker and check box below reads its
        // start value from this object and writes back into it. Nothing reaches disk until
        // SaveSettings runs.
        _s = CommentarySettings.Load(dataRoot);
        // One shared client for the window. Any request through it gives up after ten seconds
        // instead of waiting on an unreachable host.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _speech = new SpeechEngines();
        _tabBar = new StackPanel { Orientation = Orientation.Horizontal };
        _pane = new ContentControl();
        _watchTable = new ContentControl();
        _watchCount = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        // Read-only and fixed at 460 pixels high, with its own vertical scroll bar. OnLogged
        // appends to it and scrolls to the end, so the newest line stays in view.
        _logBox = new TextBox
        {
            IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 460, FontFamily = new FontFamily("Consolas"),
            FontSize = 11.5, Background = CardBrush, Foreground = Soft, BorderBrush = LineBrush, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // The footer status line. Trimming keeps a long log line or error message from wrapping
        // and pushing the footer taller.
        _status = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        // The footer buttons get no click handlers here. RefreshStatus relabels and enables them,
        // and the handlers are attached wherever the footer is assembled.
        _startButton = FooterButton("Start commentary");
        _startNoRecButton = FooterButton("Start without recording");
        _startStreamButton = FooterButton("Go live");
        _recapButton = FooterButton("Recap now");
        _testButton = FooterButton("Test");
        _demoButton = FooterButton("Test session");
        _previewButton = FooterButton("Preview");
        // These start empty and are filled in by RefreshStatus and the render methods, each on
        // their own schedule.
        _chkCommentary = Text("", Muted, 12);
        _chkPages = Text("", Muted, 12);
        _chkObs = Text("", Muted, 12);
        _diag = Text("", Muted, 11);
        _urls = new StackPanel();
        // The stored OBS password is kept only in its protected form. It is unprotected here for
        // display, and OverlayTab protects it again when the box loses focus.
        _obsPassword = new PasswordBox { Width = 200, Height = 26, Password = SecretProtector.Unprotect(_s.ObsPasswordEncrypted) };
        _annRows = new StackPanel();
        _annNext = Text("", Soft, 12);
        _annToday = Text("", Muted, 12);
        // Filled by LayoutTab, one border per layout mode, so MarkLayoutTile can recolour the
        // tiles without rebuilding them.
        _layoutTiles = new Dictionary<CommentaryLayoutMode, Border>();
        _layoutNote = Text("", Soft, 12);
        _musicHost = new ContentControl();
        _musicNote = Text("", Muted, 11.5);
        _reportTiles = new WrapPanel();
        _reportGrid = new DataGrid
        {
            AutoGenerateColumns = true, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column, MaxHeight = 380,
            Background = CardBrush, RowBackground = CardBrush, AlternatingRowBackground = PanelBrush, Foreground = Soft, BorderBrush = LineBrush,
        };
        _reportNote = Text("", Muted, 11.5);
        // Seven matches the "Last 7 days" choice, so the range picker opens with that entry
        // selected. A value that is not among the choices would leave the picker blank.
        _reportDays = 7;
        _schedNext = Text("", Soft, 12.5);
        _schedToday = Text("", Muted, 12);
        _schedChecks = Text("", Soft, 12);
        _schedTargets = new ContentControl();
        // Made once here rather than inside ScheduleTab, because RefreshSchedule relabels it and
        // can run before or after that tab is built.
        _skipButton = SmallButton("Skip the rest of today");
        // Keyed by session Id, so a session's enabled check box can be found again without walking
        // the schedule grid.
        _sessionOn = new Dictionary<string, CheckBox>();
        _sliderNote = Text("", Soft, 12);
        _ceoList = new StackPanel();
        _ceoNewsStatus = Text("", Muted, 11.5);
        _xStatus = Text("", Muted, 11.5);
        _packsBody = new StackPanel();
        _avatarFound = Text("", Soft, 12);
        // A dispatcher timer ticks on the UI thread, so its handler can touch controls directly.
        // It is created here but only started as the constructor's last step.
        _refresh = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };

        Title = "Creator Studio";
        Width = 1180;
        Height = 860;
        MinWidth = 900;
        MinHeight = 600;
        Background = HeadBrush;
        Foreground = Ink;
        // The property pattern is false both for a null owner and for a hidden one. In either case
        // the window keeps the default start position and has no owner.
        if (owner is { IsVisible: true }) { Owner = owner; WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        // Gives the hub a way to ask this window for its settings whenever it needs them.
        _hub.SettingsProvider = CurrentSettings;
        // The handler posts through the Dispatcher, so the hub can raise Logged from any thread.
        _hub.Logged += OnLogged;
        Closed += OnClosed;
        KeyDown += OnKeyDown;
        _refresh.Tick += OnRefreshTick;
        // Build runs only after every field above exists, so any tab it creates can place the
        // shared controls.
        Content = Build();
        // These three calls fill the address rows, the schedule lines and the status checks right
        // away, so the window is not blank for the first second before the timer ticks.
        RenderUrls();
        RefreshSchedule();
        RefreshStatus();
        // The timer starts last, so no tick can run against a window whose content is not built
        // yet.
        _refresh.Start();
    }

    private static Button FooterButton(string text) => new()
    {
        Content = text, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 6, 0), MinHeight = 28,
    };

    // ── UI builders ───────────────────────────────────────────────────────

    /// <summary>A frozen brush from "#RRGGBB".</summary>
    internal static SolidColorBrush Frozen(string hex)
    {
        // ColorConverter accepts "#RRGGBB" and other colour strings. An unparsable string throws
        // here. Freezing makes the brush immutable, which lets one instance be shared by many
        // elements.
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>A wrapping text line, semi-bold when asked.</summary>
    private static TextBlock Text(string text, Brush? brush = null, double size = 12.5, bool bold = false) => new()
    {
        Text = text, Foreground = brush ?? Soft, FontSize = size, TextWrapping = TextWrapping.Wrap,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A caption of a fixed width in front of a row.</summary>
    private static TextBlock Label(string text, double width) => new()
    {
        Text = text, Width = width, Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>Help paragraphs: muted, one block per paragraph.</summary>
    private static StackPanel Help(params string[] paragraphs)
    {
        // The bottom margin of 8 separates the help block from the control that follows. Each
        // paragraph below it adds 4 more.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var p in paragraphs)
        {
            var t = Text(p, Muted, 11.5);
            t.Margin = new Thickness(0, 0, 0, 4);
            panel.Children.Add(t);
        }
        return panel;
    }

    /// <summary>Controls side by side.</summary>
    private static StackPanel Line(params UIElement[] items)
    {
        // The vertical margin of 2 keeps stacked rows from touching. Form replaces this margin
        // when a Line is placed in one of its rows.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        foreach (var item in items)
        {
            // Only elements whose margin is still all zero get an 8-pixel gap on their right. Any
            // other margin, including one set by another builder, is left alone.
            if (item is FrameworkElement f && f.Margin == default) f.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(item);
        }
        return row;
    }

    /// <summary>Labelled rows: the label on the left, the control on the right.</summary>
    private static Grid Form(params (string Label, UIElement Control)[] rows)
    {
        // Two columns: a fixed 170-pixel label column and a star column for the controls. Every
        // row is auto-sized, so a tall control such as a multi-line text box gets its full height.
        var g = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < rows.Length; i++)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = Text(rows[i].Label, Muted, 12);
            label.Margin = new Thickness(0, 4, 10, 4);
            Grid.SetRow(label, i);
            g.Children.Add(label);
            // Form overwrites each control's margin and left-aligns it. Anything set on the
            // control before, such as the Line margin or the Field width alignment, is replaced.
            if (rows[i].Control is FrameworkElement f) { f.Margin = new Thickness(0, 3, 0, 3); f.HorizontalAlignment = HorizontalAlignment.Left; }
            Grid.SetRow(rows[i].Control, i);
            Grid.SetColumn(rows[i].Control, 1);
            g.Children.Add(rows[i].Control);
        }
        return g;
    }

    /// <summary>A titled card holding the given controls.</summary>
    private static Border Group(string title, params UIElement[] body)
    {
        // The card is a bordered stack: the teal bold title first, then the body elements in the
        // order they were given.
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = title, Foreground = Teal, FontSize = 11, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap,
        });
        foreach (var e in body) panel.Children.Add(e);
        return new Border
        {
            Child = panel, Background = CardBrush, BorderBrush = LineBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 12),
        };
    }

    /// <summary>A check box that writes its state through <paramref name="set"/>.</summary>
    private static CheckBox Check(string text, bool value, Action<bool> set, string? tip = null)
    {
        // IsChecked is set in the initializer, before the handlers are attached. Building the box
        // therefore never calls set.
        var box = new CheckBox
        {
            Content = text, IsChecked = value, Foreground = Soft, VerticalAlignment = VerticalAlignment.Center, ToolTip = tip,
        };
        // The setter only runs when the state flips later, whether by a click or by code. An
        // indeterminate state would call neither handler.
        box.Checked += (_, _) => set(true);
        box.Unchecked += (_, _) => set(false);
        return box;
    }

    /// <summary>A drop-down of labelled choices, showing <paramref name="current"/>; a pick writes through <paramref name="set"/>.</summary>
    internal static ComboBox Pick<T>(IEnumerable<(string, T)> choices, T current, Action<T>? set = null, double width = 160)
    {
        // The choices are copied to a list once, so the index found here and the index read in the
        // handler point into the same sequence even if the source enumerable is lazy.
        var list = choices.ToList();
        var box = new ComboBox { Width = width, Height = 26, VerticalContentAlignment = VerticalAlignment.Center };
        foreach (var (label, _) in list) box.Items.Add(label);
        // FindIndex gives -1 when current is not among the choices. SelectedIndex -1 shows an
        // empty box. For example, a news rate of 3 against the choices 2, 4, 6 and 10 opens blank.
        var at = list.FindIndex(c => EqualityComparer<T>.Default.Equals(c.Item2, current));
        box.SelectedIndex = at;
        // The handler is attached after the first selection is made, so building the box does not
        // call set. A selection that is cleared to -1 is ignored.
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedIndex >= 0) set?.Invoke(list[box.SelectedIndex].Item2);
        };
        return box;
    }

    /// <summary>Whole numbers as their own labels.</summary>
    private static (string, int)[] Ints(IEnumerable<int> values) => values.Select(v => (v.ToString(CultureInfo.InvariantCulture), v)).ToArray();

    /// <summary>A text box of a fixed width.</summary>
    internal static TextBox Field(double width, string text = "") => new()
    {
        Width = width, Height = 26, Text = text, Padding = new Thickness(6, 3, 6, 3), VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>A small secondary button.</summary>
    private static Button SmallButton(string text) => new()
    {
        Content = text, Padding = new Thickness(10, 3, 10, 3), MinHeight = 26, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A small button that runs <paramref name="click"/>.</summary>
    private static Button Btn(string text, Action click)
    {
        // A SmallButton whose click runs the given action with no arguments, so tab code can pass
        // a lambda without handling sender or event data.
        var b = SmallButton(text);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>"Browse…": picks a file for the box, with the file dialog's filter.</summary>
    private static Button BrowseButton(TextBox box, string filter, Action<string> picked)
    {
        var b = SmallButton("Browse…");
        b.Click += (_, _) =>
        {
            // CheckFileExists makes the dialog refuse names that do not exist. The dialog starts
            // in the folder of the current path only when that path is an existing file.
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter, CheckFileExists = true };
            if (File.Exists(box.Text)) dialog.InitialDirectory = Path.GetDirectoryName(box.Text);
            // The chosen full path goes to picked. The box itself is not written here, so the
            // callback decides what to store.
            if (dialog.ShowDialog() == true) picked(dialog.FileName);
        };
        return b;
    }

    /// <summary>What the color bar under a host shows.</summary>
    private static readonly (string, string)[] FocusChoices =
    [
        ("Both hosts", CommentaryVoice.FocusBoth), ("Everything", CommentaryVoice.FocusAll), ("Only this host", "self"),
        ("Off", CommentaryVoice.FocusNone),
    ];

    /// <summary>The line under the dashboard's Creator Studio offer: what the studio works with.</summary>
    internal static UIElement StudioSupports() => Text(
        "Works with OBS Studio 28 or later (its built-in WebSocket server) and any streaming platform OBS streams to. "
        + "Voices: the Windows voices, Piper on this PC, or a local Kokoro / Chatterbox server.", Muted, 11.5);

    // ── settings, status and log ──────────────────────────────────────────

    /// <summary>Saves the settings and hands them to the hub while it is idle.</summary>
    private void SaveSettings()
    {
        // Only I/O and permission errors are caught and shown in the status line. Any other
        // exception leaves the method before the hub is synced.
        try { _s.Save(_dataRoot); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _status.Text = "Couldn't save the settings: " + e.Message; }
        // This runs whether or not the save succeeded, so the hub can still receive the in-memory
        // settings when the file could not be written.
        _hub.SyncIdleSettings();
    }

    /// <summary>
    /// Each line is queued on the UI thread in the order it arrives. The same line also becomes the
    /// footer status, so the latest event shows without opening the Log tab.
    /// </summary>
    private void OnLogged(string line) => Dispatcher.InvokeAsync(() =>
    {
        _logBox.AppendText(line + Environment.NewLine);
        _logBox.ScrollToEnd();
        _status.Text = line;
    });

    /// <summary>The footer buttons and the checks on the Overlay tab, once a second.</summary>
    private void RefreshStatus()
    {
        // Runs once from the constructor and then, per its summary, once a second. Each state
        // below is recomputed from the hub and the licence every time rather than remembered.
        var running = _hub.Running;
        _startButton.Content = running ? "Stop commentary" : "Start commentary";
        // The licence check compares the licensed plan with Floor. A lower plan leaves every start
        // action disabled.
        var studio = PlayByPlaySettings.Licensed >= PlayPlan.Floor;
        // The main button stays enabled while a show runs, because the same button then reads
        // "Stop commentary" and stops it.
        _startButton.IsEnabled = studio;
        // The no-recording and Go Live starts are disabled while running, since starting again
        // makes no sense until the show stops.
        _startNoRecButton.IsEnabled = _startStreamButton.IsEnabled = studio && !running;
        // Test and Recap need a running show, so they follow Running alone.
        _testButton.IsEnabled = _recapButton.IsEnabled = running;
        // While a test session runs, DemoAsync's progress callback fills _demoProgress and this
        // copies it onto the button. An empty string restores the normal label.
        _demoButton.Content = _demoProgress.Length > 0 ? _demoProgress : "Test session";
        _chkCommentary.Text = running ? "● Commentary running" : "○ Commentary stopped";
        _chkCommentary.Foreground = running ? Teal : Muted;
        // A null client count means the overlay server is not started. One client reads "1 overlay
        // page connected" and three read "3 overlay pages connected".
        _chkPages.Text = _hub.OverlayClients is { } n ? $"{n} overlay page{(n == 1 ? "" : "s")} connected" : "Overlay server not started";
        _chkObs.Text = "OBS: " + _hub.ObsText;
        _diag.Text = CommentaryHub.DiagnosticsText();
        // The next-announcement text is refreshed only while running. When stopped it keeps
        // whatever it last showed.
        if (_hub.Running) _annNext.Text = _hub.NextAnnouncementText(_s);
    }

    /// <summary>Start or stop from the footer: record and stream as asked (streaming only with today's Go Live).</summary>
    private async Task StartStopAsync(bool record, bool stream)
    {
        // The settings are saved first in both branches, so a start uses exactly what is on screen
        // and a stop persists any pending edits.
        SaveSettings();
        // One method serves as both start and stop. While a show runs it stops it and ignores
        // record and stream.
        if (_hub.Running)
        {
            await _hub.StopByUserAsync();
            RefreshStatus();
            return;
        }
        _status.Text = "Starting…";
        // StartAsync returns an error message, or null when the show started.
        var error = await _hub.StartAsync(_s, true, record, "", stream);
        // With no error, the message depends only on the record flag. A start with stream but
        // without record reads "Commentary on."
        _status.Text = error ?? (record ? "Commentary on, recording." : "Commentary on.");
        // The address rows are rebuilt from the settings as they stand after the start.
        RenderUrls();
        RefreshStatus();
    }

    /// <summary>The test session: live commentary on made-up prices, with its progress on the button.</summary>
    private async Task DemoAsync(bool session)
    {
        SaveSettings();
        // The button is disabled for the whole run so a second test session cannot start on top of
        // the first. The finally block turns it back on even if DemoAsync throws.
        _demoButton.IsEnabled = false;
        try
        {
            // The progress callback may be called off the UI thread, so it only stores the text
            // through the Dispatcher. The next refresh puts that text on the button.
            var error = await _hub.DemoAsync(_s, p => Dispatcher.InvokeAsync(() => _demoProgress = p), _demoWithOllama, session);
            _status.Text = error ?? "Test session finished.";
        }
        finally
        {
            // Clearing the progress before RefreshStatus makes the button read "Test session"
            // again right away.
            _demoProgress = "";
            _demoButton.IsEnabled = true;
            RefreshStatus();
        }
    }

    // ── overlay addresses ─────────────────────────────────────────────────

    /// <summary>An overlay page's address for OBS.</summary>
    private string UrlFor(string view, string? ticker)
        => $"http://localhost:{_s.OverlayPort.ToString(CultureInfo.InvariantCulture)}/overlay?view={view}"
           + (ticker != null ? "&t=" + Uri.EscapeDataString(ticker) : "") + "&k=" + _s.AccessCode;

    /// <summary>
    /// Shell execution hands the string to Windows, so an http address opens in the default browser
    /// and a file path opens in its default program. A missing handler or a failed start is
    /// ignored.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    /// <summary>The Browser-source addresses: the full overlay, the slider, the avatars and one per watch-list slot.</summary>
    private void RenderUrls()
    {
        // The rows are cleared before being added again, so calling this after every port or
        // watch-list change never duplicates them.
        _urls.Children.Clear();
        // Each row captures its own url string, so Copy and Open act on the address shown on that
        // row.
        void Row(string label, string url)
        {
            var box = Field(520, url);
            box.IsReadOnly = true;
            var copy = Btn("Copy", () => Clipboard.SetText(url));
            var open = Btn("Open", () => OpenUrl(url));
            _urls.Children.Add(Line(Label(label, 150), box, copy, open));
        }
        Row("Everything", UrlFor("all", null));
        Row("Slider", UrlFor("slider", null));
        Row("Stage (centre)", UrlFor("stage", null));
        // The two avatar rows differ only in the voice parameter, which is appended after the
        // access code.
        Row("Avatar · Max", UrlFor("avatar", null) + "&voice=max");
        Row("Avatar · Riley", UrlFor("avatar", null) + "&voice=riley");
        Row("Voices (audio)", UrlFor("audio", null));
        // At most five slot rows, numbered from one by position in the watch list. Three tickers
        // give slots 1 to 3, and eight tickers still give only five.
        for (int i = 0; i < Math.Min(5, _s.Tickers.Count); i++)
            Row($"Slot {i + 1} · {_s.Tickers[i].Ticker}", UrlFor("slot", null) + "&n=" + (i + 1).ToString(CultureInfo.InvariantCulture));
    }

    // ── the watch list ────────────────────────────────────────────────────

    /// <summary>
    /// A ticker picked on a row: when another row watches it the two rows trade places, otherwise
    /// the row takes the ticker (and its guessed name). False for an empty pick.
    /// </summary>
    private bool SwapTickers(CommentaryTicker t, string picked)
    {
        // A blank pick changes nothing and returns false.
        if (string.IsNullOrWhiteSpace(picked)) return false;
        var a = _s.Tickers.IndexOf(t);
        // Looks for a different row object, compared by reference, that already watches the picked
        // symbol, ignoring case. For example, picking "nvda" finds a row holding "NVDA".
        var b = _s.Tickers.FindIndex(x => !ReferenceEquals(x, t) && string.Equals(x.Ticker, picked, StringComparison.OrdinalIgnoreCase));
        // When both rows are in the list, the two entries trade positions and each keeps its own
        // ticker. Otherwise this row takes the pick trimmed and upper-cased (" tsla " becomes
        // "TSLA") and gets a guessed name.
        if (b >= 0 && a >= 0) (_s.Tickers[a], _s.Tickers[b]) = (_s.Tickers[b], _s.Tickers[a]);
        else { t.Ticker = picked.Trim().ToUpperInvariant(); t.Name = CommentaryNames.Guess(t.Ticker); }
        // Both the watch rows and the slot addresses follow list position, so both are redrawn
        // after either kind of change.
        RenderWatch();
        RenderUrls();
        return true;
    }

    // ── plan and tabs ─────────────────────────────────────────────────────

    /// <summary>Shows a plan or Play-by-Play change made outside the window: the plan bar and the
    /// footer buttons.</summary>
    public void RefreshPlayTab()
    {
        // The bar exists only after ApplyPlanTabs has built it, so it is checked for null first.
        // The footer buttons are re-evaluated by RefreshStatus either way.
        if (_studioBar != null)
            _studioBar.Visibility = PlayByPlaySettings.Licensed >= PlayPlan.Floor ? Visibility.Collapsed : Visibility.Visible;
        RefreshStatus();
    }

    /// <summary>Brings the Control Room to the front, on its first tab.</summary>
    public void ShowControlRoom()
    {
        // A minimized window is restored before Show and Activate so it comes back at normal size
        // and in front.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        SelectTab("Watch list");
    }

    /// <summary>
    /// Creator Studio's shows come with the Floor plan (the licence decides, not the file): below
    /// it the settings stay editable, the start buttons are off, and a bar over the footer says so.
    /// </summary>
    private void ApplyPlanTabs(TextBlock header, Border footer)
    {
        // The licence is read once here, when the footer is built. Later plan changes reach the
        // bar through RefreshPlayTab and reach the start buttons through the per-second
        // RefreshStatus.
        var studio = PlayByPlaySettings.Licensed >= PlayPlan.Floor;
        _startButton.IsEnabled = _startNoRecButton.IsEnabled = _startStreamButton.IsEnabled = _demoButton.IsEnabled = studio;
        _studioBar = new Border
        {
            Visibility = studio ? Visibility.Collapsed : Visibility.Visible,
            Background = Frozen("#2A2113"), BorderBrush = Frozen("#6B5423"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 8),
            Child = Text("Creator Studio's shows (live commentary, recording, streaming, the schedule and the test session) come with the Floor plan. "
                + "The settings can be prepared here on any plan.", Soft, 12),
        };
        DockPanel.SetDock(_studioBar, Dock.Top);
        // The bar is docked to the top of the footer's DockPanel as its first child. If the
        // footer's child is not a DockPanel, the bar is created but never placed.
        if (footer.Child is DockPanel bar) bar.Children.Insert(0, _studioBar);
    }

    private UIElement LinesTab()
    {
        var root = new StackPanel();
        // These pickers and check boxes only change the settings object. The changes are written
        // the next time SaveSettings runs, for example when a bound field loses focus or a show
        // starts.
        root.Children.Add(Group("WHO WRITES THE LINES",
            Form(
                ("Lines written by", Pick(new[] { ("Templates (built in)", LineWriter.Templates), ("Ollama on this PC", LineWriter.Ollama) }, _s.Writer, v => _s.Writer = v, 220)),
                ("Ollama address", Line(BoundField(200, () => _s.OllamaUrl, v => _s.OllamaUrl = v), Text("Model", Muted, 11.5), BoundField(160, () => _s.OllamaModel, v => _s.OllamaModel = v))),
                ("Extras", Line(Check("Banter between the hosts", _s.Banter, v => _s.Banter = v),
                    Check("Emotion cues ([laughs] …)", _s.EmotionCues, v => _s.EmotionCues = v))),
                ("Teaching", Line(Check("Explain terms now and then", _s.Explainers, v => _s.Explainers = v),
                    Check("Plain English", _s.PlainEnglish, v => _s.PlainEnglish = v))))));
        root.Children.Add(AirTimeGroup());
        root.Children.Add(CatchUpGroup());
        // A stored news rate outside 2, 4, 6 and 10 leaves that picker blank until a choice is
        // made.
        root.Children.Add(Group("NEWS, TRAPS AND THE MARKET",
            Form(
                ("News", Line(Check("Headlines on the watch list", _s.News, v => _s.News = v),
                    Pick(new[] { ("at most 2 an hour", 2), ("4 an hour", 4), ("6 an hour", 6), ("10 an hour", 10) }, _s.NewsPerHour, v => _s.NewsPerHour = v, 150))),
                ("Traps", Check("Failed breakouts and stop runs", _s.Traps, v => _s.Traps = v)),
                ("Before the bell", Line(Check("Pre-market movers", _s.PremarketTalk, v => _s.PremarketTalk = v),
                    Check("Futures", _s.FuturesTalk, v => _s.FuturesTalk = v))),
                ("Filler stories", Line(Check("Prepared news in quiet stretches", _s.FillerNews, v => _s.FillerNews = v),
                    Pick(Ints(new[] { 5, 8, 10, 15 }), _s.FillerCount, v => _s.FillerCount = v, 70))))));
        root.Children.Add(PricesGroup());
        // The phrase book is read once when the tab is built, so edits made to its file later show
        // in this status only when the tab is built again.
        root.Children.Add(Group("YOUR PHRASES", Text(PhraseStatus(PhraseBook.Load(_dataRoot)), Soft, 12),
            Text("Edit " + PhraseBook.PathFor(_dataRoot) + " to put your own wording in the lines.", Muted, 11.5)));
        return root;
    }

    /// <summary>A text box bound to a setting: saved when it loses focus.</summary>
    private TextBox BoundField(double width, Func<string?> get, Action<string> set)
    {
        // A null setting shows as an empty box. Each time the box loses focus, the trimmed text
        // goes to the setter and the settings are saved immediately.
        var box = Field(width, get() ?? "");
        box.LostFocus += (_, _) => { set(box.Text.Trim()); SaveSettings(); };
        return box;
    }

    private UIElement VoicesTab()
    {
        var root = new StackPanel();
        root.Children.Add(Help("Two voices: Max calls what happens, Riley adds the colour. Pick an engine per voice, press Play test to hear it."));
        // The two host cards share one row of equal-width columns.
        var cards = new TwoColumnCards();
        cards.Add(VoiceCard(_s.Max, "MAX", "Play-by-play", ["Calm", "Lively", "Standby"],
            "There it is, VWAP Push on NVDA at 182.40, 40 cents to target.", "am_michael"));
        cards.Add(VoiceCard(_s.Riley, "RILEY", "Colour", ["Analyst", "Coach", "Dry wit"],
            "And it's on 1.8 times normal volume, with the market green. Good company to fire in.", "af_bella"));
        root.Children.Add(cards.Panel);
        // An empty 12-pixel border works as a spacer between the cards and the Timing group.
        root.Children.Add(new Border { Height = 12 });
        root.Children.Add(Group("TIMING",
            MsSlider("Pause before each line", _s.VoiceLeadInMs, v => _s.VoiceLeadInMs = v, "Silence before a line starts, so its first word isn't clipped"),
            MsSlider("Pause after each line", _s.VoiceTailMs, v => _s.VoiceTailMs = v, "Silence after a line, before the next one")));
        root.Children.Add(SoundsGroup());
        root.Children.Add(AvatarsGroup());
        root.Children.Add(AvatarPacksGroup());
        return root;
    }

    /// <summary>Two columns of cards.</summary>
    private sealed class TwoColumnCards
    {
        /// <summary>
        /// A UniformGrid with two columns makes every cell the same width. A third card would start
        /// a second row.
        /// </summary>
        public readonly System.Windows.Controls.Primitives.UniformGrid Panel = new() { Columns = 2 };
        public void Add(UIElement e)
        {
            // Every card gets a 10-pixel right margin, including the one in the last column.
            if (e is FrameworkElement f) f.Margin = new Thickness(0, 0, 10, 0);
            Panel.Children.Add(e);
        }
    }

    /// <summary>The hosts' introductions at a session's start.</summary>
    private UIElement HostIntrosGroup()
    {
        // Each host's intro list is shown one line per entry, joined with the system newline.
        var max = new TextBox { Text = string.Join(Environment.NewLine, _s.HostIntroMax), AcceptsReturn = true, Height = 70, Width = 520, TextWrapping = TextWrapping.Wrap };
        var riley = new TextBox { Text = string.Join(Environment.NewLine, _s.HostIntroRiley), AcceptsReturn = true, Height = 70, Width = 520, TextWrapping = TextWrapping.Wrap };
        // On focus loss the text is split back into lines through ParseLines and saved at once,
        // unlike the pickers on the same card.
        max.LostFocus += (_, _) => { _s.HostIntroMax = ParseLines(max, []); SaveSettings(); };
        riley.LostFocus += (_, _) => { _s.HostIntroRiley = ParseLines(riley, []); SaveSettings(); };
        // The intro mode picker lists every HostIntroMode value, labelled by its enum name.
        return Group("HOST INTRODUCTIONS",
            Form(
                ("Introduce the hosts", Pick(Enum.GetValues<HostIntroMode>().Select(m => (m.ToString(), m)), _s.HostIntros, v => _s.HostIntros = v, 200)),
                ("Disclaimer", Line(Check("After the introductions", _s.HostIntroDisclaimer, v => _s.HostIntroDisclaimer = v),
                    Pick(Ints(new[] { 5, 8, 12, 20 }), _s.HostIntroDisclaimerSeconds, v => _s.HostIntroDisclaimerSeconds = v, 70))),
                ("Max's lines", max),
                ("Riley's lines", riley)),
            Text("One line per intro; one is picked at random. Empty uses the built-in ones.", Muted, 11.5));
    }

    // ── schedule ──────────────────────────────────────────────────────────

    private UIElement ScheduleTab()
    {
        // Every handler below gets this same schedule object, so their changes land in the
        // settings that SaveSettings writes.
        var sch = _s.Schedule;
        var root = new StackPanel();
        // Switching the schedule on or off is left to ScheduleOn_Changed rather than set directly,
        // unlike the plain setters on other tabs.
        var on = Check("Run the schedule on trading days", sch.On, v => ScheduleOn_Changed(sch, v));
        _skipButton.Click += (_, _) => SkipToday_Click(sch);
        var copy = SmallButton("Copy title and description");
        copy.Click += CopyBroadcastText_Click;
        root.Children.Add(Group("SCHEDULE", on, _schedNext, _schedToday, Line(_skipButton, copy),
            Form(
                ("Join sessions closer than", Pick(new[] { ("2 min", 2), ("5 min", 5), ("10 min", 10), ("15 min", 15) }, sch.GapMinutes, v => Gap_Changed(sch, v), 110)),
                ("Wrap-up", Pick(new[] { ("2 min before the end", 2), ("5 min before", 5), ("10 min before", 10) }, sch.WrapUpMinutes, v => WrapUp_Changed(sch, v), 180)),
                ("Recap looks back", Pick(new[] { ("The whole session", 0), ("15 min", 15), ("30 min", 30), ("60 min", 60) }, sch.RecapMinutes, v => Recap_Changed(sch, v), 160)),
                ("Scoreboard", Check("Scoreboard card at the wrap-up", sch.ScoreboardCard, v => ScoreboardCard_Changed(sch, v))),
                ("Announcements", Line(Pick(new[] { ("Spread evenly", AnnounceSpacing.Even), ("Early in the session", AnnounceSpacing.FrontLoad) }, sch.Spacing, v => Spacing_Changed(sch, v), 180),
                    Check("Up to the sign-off", sch.AnnounceBeforeSignOff, v => AnnounceBeforeSignOff_Changed(sch, v)),
                    Check("Carry what didn't fit", sch.CarryOver, v => CarryOver_Changed(sch, v)))))));

        // Fourteen header labels, one auto-width column each. Row 0 holds the headers and each
        // session adds one row, with its cells in the same column order.
        var sessions = new Grid();
        string[] heads = ["On", "Name", "Start", "End", "Output", "Wrap-up", "Recap", "Announce", "Max set", "Riley set", "Chattiness", "Intro music", "Outro music", ""];
        foreach (var _ in heads) sessions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        sessions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < heads.Length; c++) AddToScheduleGrid(sessions, 0, c, Text(heads[c], Muted, 11, false));
        // The track list and the pack names are read once per build, so files added later appear
        // after the tab is rebuilt.
        var tracks = SliderMusic.Tracks(_hub.MusicFolder);
        // The empty string is the first choice and means the session uses the show's own set.
        // Every other entry uses the pack name as both label and value.
        var packs = new[] { ("(show's)", "") }.Concat(_hub.AvatarPackNames.Select(p => (p, p))).ToArray();
        var music = new[] { ("(default)", "") }.Concat(tracks.Select(t => (t, t))).ToArray();
        // Session rows start at 1, below the header row.
        int row = 1;
        foreach (var ss in sch.Sessions)
        {
            sessions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var enabled = Check("", ss.Enabled, v => SessionEnabled_Changed(ss, v));
            _sessionOn[ss.Id] = enabled;
            var name = Field(140, ss.Name);
            name.LostFocus += (_, _) => SessionName_LostFocus(ss, name);
            var now = SmallButton("Start now");
            now.Click += (_, _) => SessionStartNow_Click(ss, now);
            // Removing a session saves, resets the hub's schedule and rebuilds the whole tab,
            // since the grid's rows were laid out for the old list.
            var remove = Btn("✕", () => { sch.Sessions.Remove(ss); ScheduleChanged(); RebuildTab("Schedule", ScheduleTab); });
            // The output value is derived from two flags: both set gives "both", stream alone
            // gives "stream", record alone gives "record", and neither gives "voice".
            UIElement[] cells =
            [
                enabled, name, SessionStartBox(ss), SessionEndBox(ss),
                Pick(new[] { ("Voice only", "voice"), ("Record", "record"), ("Stream live", "stream"), ("Record + stream", "both") },
                    ss.Record && ss.Stream ? "both" : ss.Stream ? "stream" : ss.Record ? "record" : "voice", v => SessionCapture_Changed(ss, v), 130),
                Pick(new[] { ("(schedule's)", -1), ("2 min", 2), ("5 min", 5), ("10 min", 10) }, ss.WrapUpMinutes ?? -1, v => SessionWrapUp_Changed(ss, v), 110),
                Pick(new[] { ("(schedule's)", -1), ("whole", 0), ("15 min", 15), ("30 min", 30) }, ss.RecapMinutes ?? -1, v => SessionRecap_Changed(ss, v), 110),
                Check("", ss.Announcements, v => SessionAnnouncements_Changed(ss, v)),
                Pick(packs, ss.AvatarPackMax, v => SessionAvatarPackMax_Changed(ss, v), 110),
                Pick(packs, ss.AvatarPackRiley, v => SessionAvatarPackRiley_Changed(ss, v), 110),
                Pick(new[] { ("(show's)", "") }.Concat(Enum.GetNames<Chattiness>().Select(n => (n, n))), ss.Chattiness?.ToString() ?? "", v => SessionChattiness_Changed(ss, v), 100),
                Pick(music, ss.IntroMusic, v => SessionIntroMusic_Changed(ss, v), 130),
                Pick(music, ss.OutroMusic, v => SessionOutroMusic_Changed(ss, v), 130),
                Line(now, remove),
            ];
            // The cells go into the grid in the same order as the header labels, so each value
            // sits under its heading.
            for (int c = 0; c < cells.Length; c++) AddToScheduleGrid(sessions, row, c, cells[c]);
            row++;
        }
        // A new session starts with ScheduledSession's defaults and goes through the same save,
        // reset and rebuild path as a removal.
        var add = Btn("+ Add session", () => { sch.Sessions.Add(new ScheduledSession()); ScheduleChanged(); RebuildTab("Schedule", ScheduleTab); });
        // The grid is wide with fourteen columns, so it sits in a horizontal scroll viewer instead
        // of stretching the window.
        root.Children.Add(Group("SESSIONS (EASTERN TIME)", new ScrollViewer { Content = sessions, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto }, add));

        root.Children.Add(Group("ANNOUNCEMENTS PER SESSION", _schedTargets));
        // The targets table is filled only after its host control is placed in a group.
        RenderTargets();

        var open = SmallButton("Open music folder");
        open.Click += Music_OpenFolder;
        var refresh = SmallButton("Look again");
        refresh.Click += Music_Refresh;
        var testIntro = SmallButton("▶ Test opening");
        testIntro.Click += Music_TestSegment;
        var testOutro = SmallButton("▶ Test closing");
        testOutro.Click += Music_TestOutro;
        root.Children.Add(Group("MUSIC", Line(open, refresh, testIntro, testOutro), _musicHost, _musicNote));
        RenderMusic();

        var check = SmallButton("Check the setup");
        check.Click += CheckSetup_Click;
        var dry = SmallButton("Dry run (test session)");
        dry.Click += DryRun_Click;
        var videos = SmallButton("Open videos folder");
        videos.Click += Videos_OpenFolder;
        root.Children.Add(Group("BEFORE GOING LIVE", Line(check, dry, videos), _schedChecks));
        return root;
    }

    /// <summary>Builds a tab's pane again (after rows were added or removed).</summary>
    private void RebuildTab(string name, Func<UIElement> build)
    {
        // Only a tab whose content is a ScrollViewer can be rebuilt. The viewer stays in place and
        // only its content is replaced, so the tab itself keeps its place in the tab bar.
        if (!_tabs.TryGetValue(name, out var entry) || entry.Content is not ScrollViewer sv) return;
        sv.Content = build();
    }

    /// <summary>Saves a schedule change and re-arms the hub's timer with it.</summary>
    private void ScheduleChanged()
    {
        // Saving comes before resetting, so the hub re-arms from the same values the file now
        // holds. The schedule texts are refreshed last.
        SaveSettings();
        _hub.ResetSchedule();
        RefreshSchedule();
    }

    /// <summary>The schedule's next session and today's list.</summary>
    private void RefreshSchedule()
    {
        _schedNext.Text = _hub.NextSessionText(_s);
        var today = TodaySessions(_s);
        // With no sessions today, a fixed sentence is shown. Otherwise today's sessions are joined
        // with middle dots after "Today:".
        _schedToday.Text = today.Count == 0 ? "No sessions today." : "Today: " + string.Join(" · ", today);
        // SkipDay is compared with today's Eastern date in yyyy-MM-dd form. When they match, the
        // button offers to undo the skip.
        _skipButton.Content = _s.Schedule.SkipDay == SessionSlicePlan.EasternNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            ? "Run today after all" : "Skip the rest of today";
    }

    /// <summary>Times each announcement plays in each session, with its total per day.</summary>
    private void RenderTargets()
    {
        var sch = _s.Schedule;
        var g = new Grid();
        // A 260-pixel column for the announcement text, one auto column per session and a final
        // total column.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        foreach (var _ in sch.Sessions) g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < sch.Sessions.Count; c++)
        {
            var hs = sch.Sessions[c];
            // Each session's column header is a check box bound to its enabled state.
            AddToGrid(g, 0, c + 1, Check(hs.Title, hs.Enabled, v => HostSessionEnabled_Changed(hs, v)));
        }
        AddToGrid(g, 0, sch.Sessions.Count + 1, Text("Total", Muted, 11, false));
        int row = 1;
        // Announcements with blank text get no row.
        foreach (var a in _s.Announcements.Where(x => !string.IsNullOrWhiteSpace(x.Text)))
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Texts longer than 40 characters are cut to their first 40 and end with an ellipsis.
            var text = Text(a.Text.Length > 40 ? a.Text[..40] + "…" : a.Text, Soft, 12, false);
            AddToGrid(g, row, 0, text);
            var total = Text("", Muted, 12);
            for (int c = 0; c < sch.Sessions.Count; c++)
            {
                var sess = sch.Sessions[c];
                // Each cell shows the stored count for this announcement and session. The edit is
                // handled on focus loss, and the row's total block is passed in so it can be
                // updated.
                var box = Field(44, sch.Target(a.Id, sess.Id).ToString(CultureInfo.InvariantCulture));
                box.LostFocus += (_, _) => TargetBox_LostFocus(box, sch, a, sess, total);
                AddToGrid(g, row, c + 1, box);
            }
            RefreshTargetTotal(total, sch, a);
            AddToGrid(g, row, sch.Sessions.Count + 1, total);
            row++;
        }
        // If row is still 1, no announcement produced a row, so a hint replaces the empty table.
        _schedTargets.Content = row == 1 ? Text("Write announcements on the Announcements tab first.", Muted, 12) : g;
    }

    /// <summary>The music library: the default opening and closing tracks, the cap, and a track per slider kind.</summary>
    private void RenderMusic()
    {
        // Opening and closing music use the empty string for "(none)", and the slider rows use it
        // for "(any)".
        var tracks = SliderMusic.Tracks(_hub.MusicFolder);
        var choices = new[] { ("(none)", "") }.Concat(tracks.Select(t => (t, t))).ToArray();
        var rows = new List<(string, UIElement)>
        {
            ("Opening music", Pick(choices, _s.IntroMusicDefault, IntroMusic_Changed, 260)),
            ("Closing music", Pick(choices, _s.OutroMusicDefault, OutroMusic_Changed, 260)),
            ("Play at most", Pick(new[] { ("15 s", 15), ("30 s", 30), ("45 s", 45), ("60 s", 60), ("90 s", 90) }, _s.SegmentMusicMaxSeconds, SegmentCap_Changed, 110)),
        };
        // One picker per slider kind, keyed in the settings by the kind's ToString name. A kind
        // with no stored track shows "(any)".
        foreach (var kind in SliderKinds.All)
        {
            var k = kind;
            rows.Add(("Slider · " + SliderKinds.Title(k), Pick(new[] { ("(any)", "") }.Concat(tracks.Select(t => (t, t))),
                _s.SliderTracks.GetValueOrDefault(k.ToString()) ?? "", v => SliderTrack_Changed(k, v), 260)));
        }
        _musicHost.Content = Form(rows.ToArray());
        // The note names the music folder whether or not it holds tracks, so the user knows where
        // to put files.
        _musicNote.Text = tracks.Count == 0 ? "No tracks yet: put MP3 or WAV files in " + _hub.MusicFolder + "." : tracks.Count + " tracks in " + _hub.MusicFolder + ".";
    }

    // ── overlay and OBS ───────────────────────────────────────────────────

    private UIElement OverlayTab()
    {
        var root = new StackPanel();
        root.Children.Add(Group("STATUS", _chkCommentary, _chkPages, _chkObs, _diag));
        root.Children.Add(Group("BROWSER SOURCES FOR OBS",
            Steps("In OBS: Sources → + → Browser.", "Paste an address below and size the source like the area it covers.",
                "Start commentary (or the test session): the sources fill in."),
            Help("The access code in each address keeps other people on your network out."),
            _urls));
        // The password is stored only in protected form, and it is saved as soon as the box loses
        // focus.
        _obsPassword.LostFocus += (_, _) => { _s.ObsPasswordEncrypted = SecretProtector.Protect(_obsPassword.Password); SaveSettings(); };
        // The port fields parse whole numbers and keep the old value for anything else. A valid
        // overlay port also rebuilds the address rows, since every address carries the port.
        root.Children.Add(Group("OBS",
            Help("In OBS: Tools → WebSocket Server Settings → Enable, and copy the password here."),
            Form(
                ("Address", Line(BoundField(160, () => _s.ObsHost, v => _s.ObsHost = v),
                    BoundField(70, () => _s.ObsPort.ToString(CultureInfo.InvariantCulture), v => { if (int.TryParse(v, out var p)) _s.ObsPort = p; }))),
                ("Password", _obsPassword),
                ("Recording", Check("Start and stop OBS recording with the commentary", _s.ObsControlRecording, v => _s.ObsControlRecording = v)),
                ("Sync", Check("Follow OBS: talk while it records or streams", _s.ObsSync, v => _s.ObsSync = v)),
                ("Sources", Check("Point the overlay sources at this PC's addresses", _s.ObsRefreshSources, v => _s.ObsRefreshSources = v)),
                ("Overlay port", BoundField(70, () => _s.OverlayPort.ToString(CultureInfo.InvariantCulture), v => { if (int.TryParse(v, out var p)) { _s.OverlayPort = p; RenderUrls(); } })))));
        root.Children.Add(SlidersGroup());
        root.Children.Add(Group("CEO POSTS", CeoPostForm(), _ceoList, CeoNewsForm(), _ceoNewsStatus));
        // The CEO post list is filled after its host panel is placed in the group.
        RenderCeoPosts();
        root.Children.Add(Group("X ACCOUNTS", XAutoForm(), _xStatus));
        return root;
    }

    // ── layout ────────────────────────────────────────────────────────────

    private UIElement LayoutTab()
    {
        var tiles = new WrapPanel();
        // Each mode gets a 160 by 90 sketch tile. Off draws no card blocks.
        foreach (var mode in new[] { CommentaryLayoutMode.Off, CommentaryLayoutMode.Tickers, CommentaryLayoutMode.Board, CommentaryLayoutMode.BigBoard, CommentaryLayoutMode.Commentary })
        {
            var m = mode;
            var canvas = new Canvas { Width = 160, Height = 90, Background = PanelBrush };
            var cols = mode == CommentaryLayoutMode.Off ? 0 : CommentaryLayouts.CardColumns(mode);
            // Tickers and Board draw two 30-pixel side panes, teal at the left edge and magenta at
            // the right.
            if (mode is CommentaryLayoutMode.Tickers or CommentaryLayoutMode.Board)
            {
                LayoutBlock(canvas, 4, 6, 30, 50, "#2EE6C5", true);
                LayoutBlock(canvas, 126, 6, 30, 50, "#FF4DD8", true);
            }
            double left = mode is CommentaryLayoutMode.Tickers or CommentaryLayoutMode.Board ? 38 : 6;
            // The card area is split by integer division. With side panes and 3 columns each block
            // column is 84/3 = 28 wide, so blocks start at 39, 67 and 95 with width 26. Without
            // panes, 148/3 gives 49. Math.Max keeps the divisor at least 1 when Off has zero
            // columns.
            double width = (mode is CommentaryLayoutMode.Tickers or CommentaryLayoutMode.Board ? 84 : 148) / Math.Max(1, cols);
            for (int c = 0; c < cols; c++)
                for (int r = 0; r < 2; r++)
                    LayoutBlock(canvas, left + c * width + 1, 8 + r * 38, width - 2, 34, "#2A3A44");
            var body = new StackPanel();
            body.Children.Add(canvas);
            body.Children.Add(Text(CommentaryLayouts.Title(mode), Soft, 12, false));
            var tile = new Border
            {
                Child = body, Padding = new Thickness(8), Margin = new Thickness(0, 0, 10, 10), CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2), Cursor = System.Windows.Input.Cursors.Hand,
            };
            // The click handler uses the copied mode, so each tile applies its own layout.
            tile.MouseLeftButtonUp += (_, _) => LayoutTile_Click(m);
            _layoutTiles[mode] = tile;
            tiles.Children.Add(tile);
        }
        // The saved layout is outlined once all tiles exist. Its description comes from the same
        // saved value.
        MarkLayoutTile();
        _layoutNote.Text = CommentaryLayouts.Describe(_s.Layout);
        var show = SmallButton("Show it now");
        // Show saves first, then applies the saved layout, turning it on unless the layout is Off.
        // Hide applies without saving.
        show.Click += async (_, _) => { SaveSettings(); await _hub.ApplyCommentaryLayout(_s, _s.Layout != CommentaryLayoutMode.Off); };
        var hide = SmallButton("Back to the dashboard");
        hide.Click += async (_, _) => await _hub.ApplyCommentaryLayout(_s, false);
        // The display helper gets the window and its own note and title controls. The title is
        // applied on focus loss through SetCustom.
        var display = new DisplaySettings { w = this, previewNote = Text("", Muted, 11.5), title = Field(320, _s.SessionTitle) };
        display.title.LostFocus += display.SetCustom;
        var preview = SmallButton("Preview a chart");
        preview.Click += display.PreviewChart;
        return new StackPanel
        {
            Children =
            {
                Group("DASHBOARD LAYOUT WHILE ON AIR", tiles, _layoutNote, Line(show, hide),
                    Form(
                        ("Switch", Check("Switch to it when commentary starts", _s.LayoutAuto, v => _s.LayoutAuto = v)),
                        ("Avatars", Pick(new[] { ("Small", 120), ("Medium", 160), ("Large", 220) }, _s.LayoutAvatarSize, v => _s.LayoutAvatarSize = v, 110)),
                        ("Cards", Line(Check("Prices on cards", _s.LayoutPrices, v => _s.LayoutPrices = v),
                            Check("Cycle the chart", _s.LayoutCycle, v => _s.LayoutCycle = v),
                            Check("Outlines", _s.LayoutOutlines, v => _s.LayoutOutlines = v))),
                        ("Side panes", Line(Check("Hits only", _s.LayoutHitsOnly, v => _s.LayoutHitsOnly = v),
                            Pick(new[] { ("3 rows", 3), ("4 rows", 4) }, _s.LayoutHitRows, v => _s.LayoutHitRows = v, 90))))),
                Group("ON THE OVERLAY",
                    Form(("Session title", display.title), ("Chart", Line(preview, display.previewNote)))),
            },
        };
    }

    /// <summary>Outlines the tile of the saved layout.</summary>
    private void MarkLayoutTile()
    {
        // Only the tile for the saved layout gets the teal border and the card background. Every
        // other tile is reset, so calling this after a change leaves exactly one marked.
        foreach (var (mode, tile) in _layoutTiles)
        {
            var on = mode == _s.Layout;
            tile.BorderBrush = on ? Teal : LineBrush;
            tile.Background = on ? CardBrush : Brushes.Transparent;
        }
    }

    // ── report and log ────────────────────────────────────────────────────

    private UIElement ReportTab()
    {
        // Each range or filter change stores the new value and reloads the report at once.
        var range = Pick(new[] { ("Today", 1), ("Last 7 days", 7), ("Last 30 days", 30), ("Last 90 days", 90) }, _reportDays, v => { _reportDays = v; RenderReport(); }, 140);
        var tests = Check("Include tests", _reportTests, v => { _reportTests = v; RenderReport(); });
        var scheduled = Check("Scheduled only", _reportScheduled, v => { _reportScheduled = v; RenderReport(); });
        var html = Btn("Save as web page", SaveReportHtml);
        var reload = Btn("Refresh", RenderReport);
        // The report is loaded before the tab is returned, so it opens with data.
        RenderReport();
        return new StackPanel { Children = { Group("SESSIONS", Line(range, tests, scheduled, reload, html), _reportTiles, _reportGrid, _reportNote) } };
    }

    /// <summary>Reads the session folders of the chosen days into the tiles and the table.</summary>
    private void RenderReport()
    {
        // The window ends at tomorrow's local midnight. One day covers today only. Seven covers
        // the six previous days plus today.
        var to = DateTime.Now.Date.AddDays(1);
        _reportRows = SessionReport.Load(CommentarySettings.FolderFor(_dataRoot), to.AddDays(-_reportDays), to, _reportTests, _reportScheduled);
        _reportTiles.Children.Clear();
        var total = SessionReport.Totals(_reportRows);
        Tile("Sessions", _reportRows.Count.ToString(CultureInfo.InvariantCulture));
        // Sessions with no recorded length count as zero time on air.
        Tile("On air", SessionReport.Hours(TimeSpan.FromTicks(_reportRows.Sum(r => r.Length?.Ticks ?? 0))));
        Tile("Setups fired", total.Fired.ToString(CultureInfo.InvariantCulture));
        // A missing hit rate shows a dash. Otherwise it is rounded to a whole percent, so 66.7
        // shows as 67%.
        Tile("Hit rate", total.HitRate is { } hr ? hr.ToString("0", CultureInfo.InvariantCulture) + "%" : "—", Teal);
        Tile("Cubes", total.CubesCompleted.ToString(CultureInfo.InvariantCulture));
        Tile("Lines", total.Lines?.ToString(CultureInfo.InvariantCulture) ?? "—");
        // Rows are listed newest first. Missing counts and missing stats show a dash instead of
        // zero.
        _reportGrid.ItemsSource = _reportRows.OrderByDescending(r => r.Start).Select(r => new ReportLine(
            r.Start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), r.Name, r.Start.ToString("HH:mm", CultureInfo.InvariantCulture),
            SessionReport.Hours(r.Length), N(r.Fired), N(r.Hits), N(r.Misses), N(r.Expired),
            r.HitRate is { } h ? h.ToString("0", CultureInfo.InvariantCulture) + "%" : "—", N(r.CubesCompleted), N(r.Traps), N(r.News),
            r.Lines?.ToString(CultureInfo.InvariantCulture) ?? "—",
            r.Stats is { } st ? st.LinesMax + " / " + st.LinesRiley : "—", N(r.Sliders), r.Stats?.Flashes.ToString(CultureInfo.InvariantCulture) ?? "—",
            r.Stats?.Roundups.ToString(CultureInfo.InvariantCulture) ?? "—", r.Stats?.FollowUps.ToString(CultureInfo.InvariantCulture) ?? "—",
            r.Stats?.Exchanges.ToString(CultureInfo.InvariantCulture) ?? "—", r.Stats?.Dropped.ToString(CultureInfo.InvariantCulture) ?? "—",
            r.Errors?.ToString(CultureInfo.InvariantCulture) ?? "—", r.BestWhat, Path.GetFileName(r.Folder))).ToList();
        _reportNote.Text = _reportRows.Count == 0 ? "No sessions in this range yet." : "From " + CommentarySettings.FolderFor(_dataRoot) + ".";
        // Whole numbers are always written with invariant digits.
        static string N(int n) => n.ToString(CultureInfo.InvariantCulture);
    }

    private void SaveReportHtml()
    {
        // The page is written into the sessions folder under a fixed name, replacing the previous
        // report, and then opened through the shell.
        var path = Path.Combine(CommentarySettings.FolderFor(_dataRoot), "report.html");
        try
        {
            File.WriteAllText(path, SessionReport.Html(_reportRows, "Creator Studio report", DateTimeOffset.Now));
            OpenUrl(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _reportNote.Text = "Couldn't save the report: " + e.Message; }
    }

    private UIElement LogTab()
    {
        // Copy takes the whole log box text, and Clear empties only the box.
        var copy = Btn("Copy", () => Clipboard.SetText(_logBox.Text));
        var clear = Btn("Clear", () => _logBox.Clear());
        return new StackPanel { Children = { Group("LOG", Line(copy, clear), _logBox) } };
    }

    // ── the voice cards ───────────────────────────────────────────────────

    /// <summary>Fills a voice box with the engine's voices: the Windows ones, the bundled Piper ones, or the server's list.</summary>
    private async Task LoadVoiceListAsync(ComboBox box, SpeechEngine engine, CommentaryVoice v, IReadOnlyList<string> windowsVoices)
    {
        // Piper lists the bundled pack voices, Server asks the server and falls back to an empty
        // list on error, and any other engine uses the Windows voices passed in.
        IEnumerable<string> names = engine switch
        {
            SpeechEngine.Piper => SpeechEngines.AvailablePackVoices().Select(x => x.Voice),
            SpeechEngine.Server => (await _speech.ServerVoicesAsync(v.ServerUrl)) is var (list, error) && error == null ? list : [],
            _ => windowsVoices,
        };
        // The typed text is kept across clearing the items, so a voice name the user entered by
        // hand survives the refresh.
        var typed = box.Text;
        box.Items.Clear();
        foreach (var n in names) box.Items.Add(n);
        box.Text = typed;
        // The drop-down opens only when there is something to choose.
        if (box.Items.Count > 0) box.IsDropDownOpen = true;
    }

    /// <summary>"Check engine": whether the typed engine settings can speak, without saving them.</summary>
    private async Task<string> TestVoiceAsync(CommentaryVoice v, SpeechEngine engine, string piperExe, string piperModel,
        string serverUrl, string serverModel, string fallback, string kokoroVoice)
        => await _speech.StatusAsync(Trial(v, engine, piperExe, piperModel, serverUrl, serverModel, fallback, kokoroVoice));

    /// <summary>"Play test": speaks the sample with the typed engine settings and plays it.</summary>
    private async void TestVoice(CommentaryVoice v, SpeechEngine engine, string piperExe, string piperModel,
        string serverUrl, string serverModel, string fallback, string sample, string kokoroVoice)
    {
        // The sample is spoken with the card's unsaved values. An error replaces the status, and
        // with no audio nothing plays.
        var (wav, error) = await _speech.SpeakAsync(Trial(v, engine, piperExe, piperModel, serverUrl, serverModel, fallback, kokoroVoice), sample, CancellationToken.None);
        _status.Text = error ?? "Playing the test line.";
        if (wav == null) return;
        // PlaySync blocks until playback ends, so it runs on a pool thread to keep the window
        // responsive. Playback errors are ignored.
        await Task.Run(() =>
        {
            try { using var ms = new MemoryStream(wav); using var sp = new System.Media.SoundPlayer(ms); sp.PlaySync(); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException) { }
        });
    }

    /// <summary>A copy of the voice with the card's typed values; a server voice left blank takes the Kokoro sample voice.</summary>
    private static CommentaryVoice Trial(CommentaryVoice v, SpeechEngine engine, string piperExe, string piperModel,
        string serverUrl, string serverModel, string fallback, string kokoroVoice)
    {
        // The card's typed values are trimmed and set on the object returned by WithEmotion, which
        // starts from the voice's current emotion.
        var t = v.WithEmotion(v.Emotion);
        t.Engine = engine;
        t.PiperExe = piperExe.Trim();
        t.PiperModel = piperModel.Trim();
        t.ServerUrl = serverUrl.Trim();
        t.ServerModel = serverModel.Trim();
        t.FallbackVoice = fallback.Trim();
        // Only the Server engine takes the sample voice name, and only when no voice is set.
        if (engine == SpeechEngine.Server && string.IsNullOrWhiteSpace(t.Voice)) t.Voice = kokoroVoice;
        return t;
    }

    /// <summary>
    /// A set's own voice card for one host: its name, voice and delivery, coloured like the host,
    /// with the focus row last (the caller adds a tooltip to it).
    /// </summary>
    private Border BuildVoice(string title, string? voice, string? pitch, string? energy, string? ear, string? mouth, string color, string key)
    {
        // The values are shown read-only. Any missing one appears as a dash, and ear and mouth
        // share one line.
        var editor = new StackPanel();
        editor.Children.Add(Text(title.ToUpperInvariant() + " · OWN VOICE", Frozen(color), 12, true));
        editor.Children.Add(Form(
            ("Voice", Text(voice ?? "—", Soft, 12)),
            ("Pitch", Text(pitch ?? "—", Soft, 12)),
            ("Energy", Text(energy ?? "—", Soft, 12)),
            ("Ear · mouth", Text((ear ?? "—") + " · " + (mouth ?? "—"), Soft, 12))));
        // An empty Grid is the panel's last child. The Tag carries the key, so code holding the
        // card can find it by key.
        editor.Children.Add(new Grid());
        return new Border
        {
            Child = editor, BorderBrush = Frozen(color), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 6, 0, 0), Tag = key,
        };
    }

    /// <summary>A set's persona around its voice editor: the name on screen, the voice choice and the focus bar, saved on change.</summary>
    private UIElement BuildPersona(string personaName, AvatarPackVoice? pv, UIElement? editor, string key, Action<AvatarPackVoice> changed,
        TextBlock status, Func<ComboBox> voiceBox, Func<ComboBox> focusPick)
    {
        var panel = new StackPanel();
        // The entry is the given pack voice, else the one stored under the key, else a new empty
        // one.
        var entry = pv ?? (_s.PackVoices.TryGetValue(key, out var now) ? now : new AvatarPackVoice());
        var name = Field(170, entry.ShownName);
        // On focus loss the trimmed name is written to the entry, which is put back under the key
        // and reported through changed. Nothing is saved to disk here.
        name.LostFocus += (_, _) => { entry.ShownName = name.Text.Trim(); _s.PackVoices[key] = entry; changed(entry); };
        panel.Children.Add(Form(("Name on screen", name), ("Voice", voiceBox()), ("Focus bar", focusPick())));
        if (editor != null) panel.Children.Add(editor);
        status.Text = $"{personaName} in this set speaks with its own voice card.";
        return panel;
    }

    // ── avatars ───────────────────────────────────────────────────────────

    /// <summary>The hub read the avatar folders again (or a set's voice changed): the sets are drawn again.</summary>
    private void AvatarsChanged() => QueueRenderAvatarPacks();

    /// <summary>What the avatars folder holds, per voice.</summary>
    private void RenderAvatarSets()
    {
        // A null catalog means the avatars folder does not exist, so the folder path is shown
        // instead.
        var cat = _hub.AvatarPackCatalog("");
        if (cat is null) { _avatarFound.Text = "No avatars folder yet: " + _hub.AvatarFolder; return; }
        // Zero gives "no looks", one gives "1 look (moods)", and three give "3 looks (moods)".
        string Voice(string v) => cat.Count(v) == 0 ? "no looks" : cat.Count(v) + (cat.Count(v) == 1 ? " look" : " looks") + " (" + string.Join(", ", cat.Moods(v)) + ")";
        // At most six catalog notes are shown, each on its own line.
        _avatarFound.Text = "Max: " + Voice("max") + " · Riley: " + Voice("riley") + (cat.Notes.Count > 0 ? Environment.NewLine + string.Join(Environment.NewLine, cat.Notes.Take(6)) : "");
    }

    // ── watch-list helpers ────────────────────────────────────────────────

    /// <summary>A typed percentage; the old value when the text isn't a positive number.</summary>
    private static decimal Pct(string text, decimal old)
        => decimal.TryParse(text.Trim().TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture, out var p) && p > 0 ? p : old;

    /// <summary>Opens the chip picker and shows the chosen chips on the row's button.</summary>
    private void PickChips(CommentaryTicker t, Button chips)
    {
        // The picker is modal. Cancelling leaves the ticker's chips and the button unchanged.
        var picker = new ChipPickerWindow(t.Ticker, t.Chips, this);
        if (picker.ShowDialog() != true) return;
        t.Chips = picker.Selected;
        chips.Content = ChipsLabel(t);
        chips.ToolTip = ChipsTip(t);
    }

    /// <summary>The rows' order on screen becomes the watch list's order.</summary>
    private void ApplyOrderFromScreen(List<CommentaryTicker> order)
    {
        // The list is cleared and refilled in screen order. The slot addresses follow position, so
        // they are rebuilt.
        _s.Tickers.Clear();
        _s.Tickers.AddRange(order);
        RenderUrls();
    }

    /// <summary>The other part of the X check: where its results go.</summary>
    private sealed partial class XCheck
    {
        /// <summary>
        /// Keeps the window, the check button and the panel that receives the result lines.
        /// </summary>
        private readonly CommentaryWindow w;
        private readonly Button check;
        private readonly StackPanel results;

        public XCheck(CommentaryWindow w, Button check, StackPanel results)
        {
            this.w = w;
            this.check = check;
            this.results = results;
        }

        /// <summary>
        /// Clears the previous results before a new check adds its lines.
        /// </summary>
        private void ClearResults() => results.Children.Clear();

        /// <summary>One result line: green when it worked, red when it failed, plain while it runs.</summary>
        private void ShowResult(bool? ok, string text) => results.Children.Add(Text((ok switch { true => "✓ ", false => "⚠ ", _ => "" }) + text,
            ok switch { true => Teal, false => Brushes.IndianRed, _ => Muted }, 12));
    }
}
