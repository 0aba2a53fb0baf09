using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using JalteTo.Core.Community;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The Convergence section in the Setups area: the cube cards' L1-L3 ladder,
/// one row per (cube, ticker) run, with the L1 marker (all sets met), the L2
/// sets and the L3 marker, then the outcome. Cubes are built elsewhere (the
/// Convergence settings page behind the gear); this file only paints state.
/// </summary>
public partial class ConvergenceWidget : UserControl
{
    /// <summary>U.S. Eastern, the exchange's own clock.</summary>
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    private static readonly (string Key, ConvergenceStatus? Value, CycleOption Option)[] StatusFilters =
    [
        ("all", null, new CycleOption("all", "All statuses",
            "M7.2,5 A2.2,2.2 0 1 1 2.8,5 A2.2,2.2 0 1 1 7.2,5 Z M13.2,5 A2.2,2.2 0 1 1 8.8,5 A2.2,2.2 0 1 1 13.2,5 Z M7.2,11 A2.2,2.2 0 1 1 2.8,11 A2.2,2.2 0 1 1 7.2,11 Z M13.2,11 A2.2,2.2 0 1 1 8.8,11 A2.2,2.2 0 1 1 13.2,11 Z")),
        ("wait", ConvergenceStatus.Wait, new CycleOption("wait", "WAIT (L1 met, building)", "M13.8,8 A5.8,5.8 0 1 1 2.2,8 A5.8,5.8 0 1 1 13.8,8 Z")),
        ("pin", ConvergenceStatus.Pin, new CycleOption("pin", "PIN (in progress)", "M13.8,8 A5.8,5.8 0 1 1 2.2,8 A5.8,5.8 0 1 1 13.8,8 Z M8,4.8 L8,8 L10.2,9.6")),
        ("hit", ConvergenceStatus.Hit, new CycleOption("hit", "HIT", "M3.2,8.4 L6.2,11.4 L12.8,4.6")),
        ("miss", ConvergenceStatus.Miss, new CycleOption("miss", "MISS (failure level crossed)", "M4,4 L12,12 M12,4 L4,12")),
        ("expired", ConvergenceStatus.Expired, new CycleOption("expired", "EXP (target or L3 not reached in time)", "M4.5,2 L11.5,2 M4.5,14 L11.5,14 M5,2 C5,5.5 11,6 11,8 C11,10 5,10.5 5,14 M11,2 C11,5.5 5,6 5,8 C5,10 11,10.5 11,14")),
    ];

    /// <summary>The panel's own row count choice (the board-wide Entries to keep
    /// stays in the main window so hidden views keep working), group-shared
    /// with the Setup Convergence page.</summary>
    internal static readonly CycleOption[] RowCycle =
    [
        new("50", "Last 50", Text: "50"),
        new("all", "All (up to Entries to keep)", Text: "ALL"),
    ];

    private ConvergenceBook? _book;
    private ConvergenceTracker? _tracker;
    private string _emptyNote = "";
    private int _keep = 2000;
    private SetupWidgetStyle _style = SetupWidgetStyle.Current;
    private readonly HashSet<string> _open = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Fp, UIElement El)> _rowCache = new(StringComparer.OrdinalIgnoreCase);

    public ConvergenceWidget()
    {
        InitializeComponent();
        RowsChip.SetOptions("Rows", RowCycle, "50");
        RowsChip.SetColor("all", "WidgetIcon.convergence.Glyph"); // the cube's gold uniform look
        StatusChip.SetOptions("Status", StatusFilters.Select(f => f.Option).ToList(), "all");
        RowsChip.Changed += _ => Rows_Changed();
        StatusChip.Changed += _ => Status_Changed();
        PaintStatusColors();
    }

    /// <summary>Fires when the card collapses to its header (on / off).</summary>
    public event Action<bool>? CollapsedChanged;

    /// <summary>Fires when the dashboard's Rows chip changes, with the rows shown here (0 = All).</summary>
    public event Action<int>? RowsChanged;

    /// <summary>Fires when the dashboard's Status chip changes, with the filter key.</summary>
    public event Action<string>? StatusChanged;

    private void SyncFilters(ConvergenceBook book)
    {
        // The stored filter values are normalized first, so the First lookup below always finds a
        // key that the status list contains.
        book.DisplayRows = WidgetFilters.Rows(book.DisplayRows);
        book.DisplayStatus = WidgetFilters.Status(book.DisplayStatus, StatusFilters.Select(f => f.Key));
        // notify false keeps a render from firing Changed, which would write the book and redraw
        // again in a loop.
        RowsChip.Select(book.DisplayRows == 0 ? "all" : "50", notify: false);
        StatusChip.Select(book.DisplayStatus, notify: false);
        _statusFilter = StatusFilters.First(f => f.Key == StatusChip.Key).Value;
    }

    private void Rows_Changed()
    {
        // 0 stands for All in the book and in the RowsChanged event, matching the DisplayRows rule
        // in Render.
        var shown = RowsChip.Key == "all" ? 0 : 50;
        if (_book is not null) _book.DisplayRows = shown;
        RowsChanged?.Invoke(shown);
        Redraw();
    }

    private void Status_Changed()
    {
        // A null Value (the "all" key) turns the status filter off.
        _statusFilter = StatusFilters.First(f => f.Key == StatusChip.Key).Value;
        if (_book is not null) _book.DisplayStatus = StatusChip.Key;
        StatusChanged?.Invoke(StatusChip.Key);
        Redraw();
    }

    /// <summary>The outcome chip colors from the Style group, re-pressed after a theme flip or an Apply.</summary>
    private void PaintStatusColors()
    {
        StatusChip.SetColor("wait", Hex(_style.ConvWaitFont, "#F2C94C"));
        StatusChip.SetColor("pin", Hex(_style.PinColor, "#F2C94C"));
        StatusChip.SetColor("hit", Hex(_style.HitColor, "#3DDC84"));
        StatusChip.SetColor("miss", Hex(_style.MissColor, "#FF9E9E"));
        StatusChip.SetColor("expired", Hex("#C9A6FF", "#8B9BB0"));
    }

    /// <summary>Right-click clears the ticker filter (the palette rule).</summary>
    private void FilterFrame_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Handled stops the right-click from reaching the text box, which would open its context
        // menu.
        e.Handled = true;
        FilterBox.Clear();
    }

    /// <summary>An empty filter returns to the grey ring and restores the placeholder.</summary>
    private void Filter_TextChanged(object sender, TextChangedEventArgs e)
    {
        var empty = string.IsNullOrEmpty(FilterBox.Text);
        FilterHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        FilterClear.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        if (empty)
            FilterFrame.ClearValue(Border.BorderBrushProperty);
        else
            FilterFrame.SetResourceReference(Border.BorderBrushProperty, "SetupHdr.Accent");
        Redraw();
    }

    private void FilterClear_Click(object sender, RoutedEventArgs e)
    {
        // Clearing raises TextChanged, which resets the ring and the hint and redraws the rows.
        FilterBox.Clear();
        FilterBox.Focus();
    }

    /// <summary>The row filters read fields directly, so a filter change needs its own redraw pass.</summary>
    private void Redraw()
    {
        if (_book is not null && _tracker is not null)
            Render(_book, _tracker, _emptyNote, _keep);
    }

    /// <summary>The opaque-card sync for themed dashboards: the body gets the
    /// card body solid and an ink derived from the body text color, so card
    /// rows match a solid-bodied palette (the backdrop card keeps both null:
    /// transparent body with the whole backdrop stack under it).</summary>
    public void ApplyBody(Brush? back, SolidColorBrush? ink)
    {
        // Null restores the dynamic theme brush instead of freezing the current one.
        if (back is null)
            BodyBorder.SetResourceReference(Border.BackgroundProperty, "Brush.TickerCard");
        else
            BodyBorder.Background = back;
        // The ink pair lives on the body panel only; drop any copy on the control itself.
        Resources.Remove("Brush.CardInk");
        Resources.Remove("Brush.CardInkMuted");
        if (ink is null)
        {
            BodyPanel.Resources.Remove("Brush.CardInk");
            BodyPanel.Resources.Remove("Brush.CardInkMuted");
        }
        else
        {
            BodyPanel.Resources["Brush.CardInk"] = ink;
            // The muted ink is the body ink at alpha 160 of 255, about 63% opacity.
            BodyPanel.Resources["Brush.CardInkMuted"] = new SolidColorBrush(Color.FromArgb(160, ink.Color.R, ink.Color.G, ink.Color.B));
        }
    }

    /// <summary>
    /// Applies the Cube Cards page's Style group, then repaints the board.
    /// Every cached row is dropped, since the style feeds each row's colors.
    /// </summary>
    public void ApplyStyle(SetupWidgetStyle style)
    {
        _style = style;
        PaintStatusColors();
        _rowCache.Clear();
        Redraw();
    }

    // -------------------------------------------------------- tips on theme --

    /// <summary>
    /// Wraps every plain-string tooltip under <paramref name="root"/> in a
    /// themed <see cref="ToolTip"/>, so the rows' tips share the card's brushes.
    /// </summary>
    private static void BoardTips(DependencyObject? root)
    {
        // Only plain-string tips are wrapped. A tip that is already a ToolTip is left as it is, so
        // running this twice does not nest them.
        if (root is FrameworkElement f && f.ToolTip is string s)
            f.ToolTip = BoardTip(s);
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            BoardTips(child);
    }

    /// <summary>Themed tip content: the card brushes copied onto the tip's own resources.</summary>
    private static ToolTip BoardTip(object content)
    {
        var tip = new ToolTip { Content = content };
        // Without an application there are no theme brushes to copy, so the tip keeps the default
        // look.
        if (Application.Current is not { } app) return tip;
        foreach (var k in new[] { "Brush.CardInk", "Brush.CardInkMuted", "Brush.TickerCard", "Brush.CardBorder" })
            if (app.TryFindResource(k) is { } b) tip.Resources[k] = b;
        return tip;
    }

    /// <summary>Ask the dashboard to switch everything (screener, cube cards, indicators) to <paramref name="ticker"/>.</summary>
    public event Action<string>? TickerClicked;

    /// <summary>Ask the main window to open the Setup Convergence settings page.</summary>
    public event Action? ManageRequested;

    /// <summary>Ask the main window to post this row to Community: a met HIT to #Setups, or another shareable row to #Help.</summary>
    public event Action<ConvergenceCube, ConvergenceRun>? ShareRequested;

    /// <summary>Ask the main window to open the guidance-request composer for this row: the card attached to a #Help post with a type-your-question field, reachable from the larger view once a level is met.</summary>
    public event Action<ConvergenceCube, ConvergenceRun>? HelpRequested;

    /// <summary>Posted-state (creation time) per share key, for the rows' "Posted to" note; null keeps every button clickable.</summary>
    public Func<string, DateTimeOffset?>? SharedAt { get; set; }

    /// <summary>For-sharing filter: the dashboard's HIT-only screenshot mode.</summary>
    public bool HitsOnly { get; set; }

    /// <summary>Drop every painted row and repaint from the last render (the larger view's toggles change the card level, so every cached row is stale).</summary>
    public void RefreshRows()
    {
        _rowCache.Clear();
        Redraw();
    }

    /// <summary>The ticker's bar history for the detail panel's mini chart.</summary>
    public Func<string, IReadOnlyList<OhlcBar>>? BarsFor { get; set; }

    /// <summary>The rows host's row-store key.</summary>
    private static string RowKey(ConvergenceRun r) => r.Ticker + "|" + r.CubeId;

    /// <summary>The painted row's identity: the style object, the cube's cosmetics, the run's render inputs and its posted state; an open row also carries its current signals.</summary>
    private string Fingerprint(ConvergenceCube cube, ConvergenceRun r)
    {
        // The style is part of the identity by reference (RuntimeHelpers.GetHashCode), not by
        // value. Applying a new style object invalidates every row even when its values are
        // unchanged.
        var parts = new object?[]
        {
            RuntimeHelpers.GetHashCode(_style),
            cube.Name, cube.Glyph, cube.Color,
            r.Status, r.Phase, r.Step,
            r.SetMet.Count, r.Seen.Values.Sum(s => s.Count),
            r.Marks.Count, r.MovePct, r.LastPrice,
            r.TriggerPrice, r.Target, r.Deadline,
            r.ExpiredAt, r.ResultAt,
            SharedAt?.Invoke(ShareMarks.ConvergenceKey(r.Ticker, r.CubeId, r.TriggerAt ?? r.L1At)),
            _open.Contains(RowKey(r)) ? "open:" + string.Join(",", r.LastSignals.OrderBy(x => x, StringComparer.Ordinal)) : "",
        };
        return string.Join("|", parts);
    }

    private FrameworkElement DetailPanel(ConvergenceCube cube, ConvergenceRun r)
    {
        var bars = BarsFor?.Invoke(r.Ticker) ?? [];
        var ink = TryFindResource("Setups.Ink") as Brush ?? TryFindResource("Brush.CardInk") as Brush ?? Brushes.White;
        var muted = TryFindResource("Setups.Muted") as Brush ?? TryFindResource("Brush.CardInkMuted") as Brush ?? Brushes.Gray;
        var edge = TryFindResource("Brush.CardBorder") as Brush ?? Brushes.DimGray;
        var prefs = ConvergenceViewPrefs.Current;
        var view = new ConvergenceCardView(prefs.ClearView, prefs.FitPrice, SetView, () => OpenLarger(cube, r));
        return ConvergenceCard.Build(cube, r, bars, _style, ink, muted, edge, null, false, view);
    }

    /// <summary>The larger view's toggles write the SAME shared prefs as this row's and the detailed page's chips and repaint both surfaces from them.</summary>
    private void SetView(bool clear, bool fitPrice)
    {
        // The prefs are shared, so both the cached rows and the larger view must repaint.
        ConvergenceViewPrefs.Set(clear, fitPrice);
        RefreshRows();
        _refreshLarger?.Invoke();
    }

    private Window? _larger;
    private Action? _refreshLarger;

    /// <summary>
    /// The enlarged card in its own modeless window: the full card over the
    /// current view prefs, and a footer with the guidance button (and the share
    /// button on a HIT). Opening another one closes the previous.
    /// </summary>
    private void OpenLarger(ConvergenceCube cube, ConvergenceRun r)
    {
        // Only one larger view is open at a time. The previous one is closed before the new one is
        // built.
        _larger?.Close();
        var host = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(14, 14, 14, 6) };
        DockPanel foot = new() { Margin = new Thickness(14, 4, 14, 12), LastChildFill = true };
        var body = new DockPanel();
        DockPanel.SetDock(foot, Dock.Bottom);
        body.Children.Add(foot);
        body.Children.Add(host);
        Window win = new()
        {
            Title = "$" + r.Ticker + " · " + cube.Name,
            Width = 860, Height = 900, MinWidth = 520, MinHeight = 400,
            Content = body, Owner = Window.GetWindow(this), WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
        };
        // Compose rebuilds the whole window from the current prefs. It is stored as the refresh
        // hook, so a view toggle repaints the larger view as well as the rows.
        void Compose()
        {
            var prefs = ConvergenceViewPrefs.Current;
            var bars = BarsFor?.Invoke(r.Ticker) ?? [];
            var ink = TryFindResource("Setups.Ink") as Brush ?? TryFindResource("Brush.CardInk") as Brush ?? Brushes.White;
            var muted = TryFindResource("Setups.Muted") as Brush ?? TryFindResource("Brush.CardInkMuted") as Brush ?? Brushes.Gray;
            var edge = TryFindResource("Brush.CardBorder") as Brush ?? Brushes.DimGray;
            var back = prefs.ClearView ? ConvergenceCard.ClearBack
                : _style.BodyBackground is { Length: > 0 } s ? Hex(s, "#FBF8EE") : TryFindResource("Brush.TickerCard") as Brush ?? Brushes.White;
            // The clear view puts a fixed dark color behind the window; otherwise the window uses
            // the card back.
            win.Background = prefs.ClearView ? new SolidColorBrush(Color.FromRgb(13, 19, 24)) : back;
            host.Content = ConvergenceCard.Build(cube, r, bars, _style, ink, muted, edge, back, false,
                new ConvergenceCardView(prefs.ClearView, prefs.FitPrice, SetView, null));
            foot.Children.Clear();
            var sub = prefs.ClearView ? new SolidColorBrush(Color.FromRgb(139, 155, 176)) : muted;
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(row, Dock.Right);
            // Guidance needs a met level, meaning L1 or at least one mark. Before that the button
            // stays disabled and the tooltip says why.
            var question = r.Marks.Count > 0 || r.L1At is not null; // the card attaches to a Help question only once a level is met
            var ask = new Button { Content = "Ask for guidance", MinWidth = 140, IsEnabled = question, ToolTip = question ? "Post this card to #Help with your question" : "Available once a level is met" };
            // On a HIT the share button takes the primary style, so the guidance button steps down
            // to secondary.
            ask.SetResourceReference(StyleProperty, r.Status == ConvergenceStatus.Hit ? "SecondaryButton" : "PrimaryButton");
            ask.Click += (_, _) => HelpRequested?.Invoke(cube, r);
            row.Children.Add(ask);
            if (r.Status == ConvergenceStatus.Hit)
            {
                var share = new Button { Content = "Share this HIT", MinWidth = 120, Margin = new Thickness(8, 0, 0, 0), ToolTip = "Share this HIT to #Setups with a tip" };
                share.SetResourceReference(StyleProperty, "PrimaryButton");
                share.Click += (_, _) => ShareRequested?.Invoke(cube, r);
                row.Children.Add(share);
            }
            foot.Children.Add(row);
            foot.Children.Add(new TextBlock
            {
                Text = "Members see the card and your question. Chip values and threshold settings aren't shared.",
                Foreground = sub, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
            });
        }
        Compose();
        _larger = win;
        _refreshLarger = Compose;
        win.Closed += (_, _) =>
        {
            // Only clear the fields if they still point at this window, so a Closed from a
            // replaced window cannot wipe out the newer one's refresh hook.
            if (_larger == win)
            {
                _larger = null;
                _refreshLarger = null;
            }
        };
        win.Show();
    }

    /// <summary>The Moveable header grip, or null when this is an embedded use of the panel (the detailed page's embed has no header and must never count as a Movable widget).</summary>
    public FrameworkElement? Grip => DragGrip;

    /// <summary>The card body's height policy: true floats (Moveables placement, grows as deep as the rows want), false caps at the original ~10-row height (Embedded placement, and the standard layout inside the detailed page's card, whose body scrolls).</summary>
    public void SetFill(bool fill) => RowScroller.MaxHeight = fill ? double.PositiveInfinity : 300;

    private bool _collapsed;
    private ConvergenceStatus? _statusFilter;

    public bool Collapsed => _collapsed;

    public void SetCollapsed(bool collapsed)
    {
        _collapsed = collapsed;
        BodyPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        ChevronGlyph.Text = collapsed ? "\uE76C" : "\uE70D"; // Forward / ChevronDown: right now means expand
        // A collapsed widget is its header band rounded on every corner; expanded, the
        // band keeps its list-radius top and a divider.
        HeaderBand.Margin = collapsed ? new Thickness(-8, -8, -8, -6) : new Thickness(-8, -8, -8, 6);
        HeaderBand.CornerRadius = collapsed ? new CornerRadius(11) : new CornerRadius(11, 11, 0, 0);
        HeaderBand.BorderThickness = collapsed ? new Thickness(0) : new Thickness(0, 0, 0, 1);
    }

    private void Collapse_Click(object sender, MouseButtonEventArgs e)
    {
        // The event is marked handled so it does not bubble to parent handlers.
        e.Handled = true; // the grip's own double-click hide must not also toggle here
        SetCollapsed(!_collapsed);
        CollapsedChanged?.Invoke(_collapsed);
    }

    private void Manage_Click(object sender, RoutedEventArgs e) => ManageRequested?.Invoke();

    /// <summary>The sort key per run: the latest activity on the row's clock.</summary>
    private static DateTimeOffset LastActivity(ConvergenceRun r)
    {
        // A run with no marks at all sorts as MinValue, which places it last.
        var a = DateTimeOffset.MinValue;
        foreach (var t in new[] { r.ResultAt, r.TriggerAt, r.L1At, r.ExpiredAt })
            if (t is { } v && v > a) a = v;
        foreach (var m in r.SetMet.Values)
            if (m > a) a = m;
        return a;
    }

    /// <summary>The L3 chip's span: L3 marker to outcome, or the L3 marker alone while no outcome is shown.</summary>
    private static string L3Span(DateTimeOffset l3, DateTimeOffset? result) =>
        result is { } re ? Clock(l3) + "–" + Clock(re) : Clock(l3);

    /// <summary>Duration between two marks for the row's move column, as the natural-language "in ..." note. Empty when either mark is missing.</summary>
    private static string Took(DateTimeOffset? from, DateTimeOffset? to)
    {
        // A missing mark or a reversed span yields an empty string, and the caller then falls back
        // to the clock time.
        if (from is not { } a || to is not { } b || b < a) return "";
        // For example, 95 minutes reads "in 1h 35m" and 42 minutes reads "in 42 min". Minutes are
        // rounded, so 30 seconds gives "in 0 min".
        var m = (int)Math.Round((b - a).TotalMinutes);
        return m >= 60
            ? "in " + (m / 60) + "h " + (m % 60).ToString("00", CultureInfo.InvariantCulture) + "m"
            : "in " + m + " min";
    }

    /// <summary>An exchange mark in U.S. Eastern (the exchange's own clock).</summary>
    private static string Clock(DateTimeOffset? t) =>
        t is not { } v ? "" : TimeZoneInfo.ConvertTime(v, Eastern).ToString("h:mm", CultureInfo.InvariantCulture);

    private static string Money(decimal? v) => v is { } x ? x.ToString("$0.00", CultureInfo.InvariantCulture) : "—";

    /// <summary>Signed percent move for the row's end column (+0.42% / -0.42%).</summary>
    private static string Pct(decimal v) => (v >= 0 ? "+" : "") + v.ToString("0.00", CultureInfo.InvariantCulture) + "%";

    /// <summary>"#RRGGBB" to a brush for the row's status badges; an empty or malformed stored value falls back to <paramref name="fallback"/>.</summary>
    private static SolidColorBrush Hex(string hex, string fallback = "#8B9BB0")
    {
        // Only a FormatException falls back. The fallback itself must always parse.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? fallback : hex)); }
        catch (FormatException) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback)); }
    }

    public void Render(ConvergenceBook book, ConvergenceTracker tracker, string emptyNote, int keep)
    {
        _book = book;
        _tracker = tracker;
        _emptyNote = emptyNote;
        // keep is clamped before it is used as the row cap, so a stored out-of-range value cannot
        // size the list.
        _keep = SetupTracker.ClampMaxHits(keep);
        SyncFilters(book);
        // Runs whose cube is no longer in the book are dropped here. The active lookup below also
        // relies on this, so it never misses.
        var active = book.Cubes.ToDictionary(c => c.Id, StringComparer.OrdinalIgnoreCase);
        // Only started runs are listed. Newest activity comes first, and ties are ordered by
        // ticker, so the order is stable between renders.
        var items = tracker.Runs
            .Where(r => r.Started && active.ContainsKey(r.CubeId))
            .OrderByDescending(LastActivity)
            .ThenBy(r => r.Ticker, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Filters in the order someone types: ticker prefix first, then the optional HIT-only
        // screenshot filter, then the status chip.
        var filter = FilterBox.Text.Trim();
        var filtered = items
            .Where(r => filter.Length == 0 || r.Ticker.StartsWith(filter, StringComparison.OrdinalIgnoreCase))
            .Where(r => !HitsOnly || r.Status == ConvergenceStatus.Hit)
            .Where(r => _statusFilter is not { } s || r.Status == s || (s == ConvergenceStatus.Expired && r.Status == ConvergenceStatus.MissUnanswered))
            .ToList();

        // DisplayRows of 0 means All, which is still capped by keep. For example, DisplayRows 50
        // with keep 2000 gives 50, and DisplayRows 0 gives 2000.
        var limit = book.DisplayRows > 0 ? Math.Min(book.DisplayRows, _keep) : _keep;
        var shown = filtered.Take(limit).ToList();
        // The count of matching rows cut off by the limit feeds the Rows chip's "more rows match"
        // hint.
        var hidden = filtered.Count - shown.Count;
        RowsChip.Extra = hidden > 0 ? $"{hidden} more rows match: click for All" : null;
        RowsChip.Refresh();

        // Unchanged rows are reused by identity, so the host reconcile below only
        // moves what changed and an open detail panel stays in place.
        var ordered = new List<UIElement>(shown.Count);
        var keep2 = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var run in shown)
        {
            var cube = active[run.CubeId];
            // Rows are keyed by ticker plus cube id, compared case-insensitively, so one (cube,
            // ticker) run keeps the same cached element and open state across renders.
            var key = RowKey(run);
            keep2.Add(key);
            var fp = Fingerprint(cube, run);
            if (!_rowCache.TryGetValue(key, out var ce) || ce.Fp != fp)
            {
                var box = new StackPanel();
                box.Children.Add(BuildRow(cube, run));
                if (_open.Contains(key))
                    box.Children.Add(DetailPanel(cube, run));
                BoardTips(box);
                ce = (fp, box);
            }
            _rowCache[key] = ce;
            ordered.Add(ce.El);
        }
        // Drop cache entries for rows that are no longer shown. A row that returns later is
        // rebuilt from scratch rather than revived stale.
        _rowCache.Keys.Where(k => !keep2.Contains(k)).ToList().ForEach(k => _rowCache.Remove(k));
        // Reconcile the host against the ordered list by reference. An unchanged row is never
        // detached, so its open detail panel and its scroll position survive.
        for (var i = 0; i < ordered.Count; i++)
        {
            if (i >= RowHost.Children.Count || !ReferenceEquals(RowHost.Children[i], ordered[i]))
            {
                // A WPF element can have only one parent. A cached element already in the host
                // further down must be removed before it is inserted at i, or the insert throws.
                var at = RowHost.Children.IndexOf(ordered[i]);
                // If at is below i, the element is not in the host (IndexOf gives -1), because
                // earlier slots already hold the earlier ordered rows. It is simply inserted.
                if (at > i) RowHost.Children.RemoveAt(at);
                if (i < RowHost.Children.Count) RowHost.Children.Insert(i, ordered[i]);
                else RowHost.Children.Add(ordered[i]);
            }
        }
        // Anything left past the ordered count is a row that fell out of the filter or the limit.
        while (RowHost.Children.Count > ordered.Count)
            RowHost.Children.RemoveAt(RowHost.Children.Count - 1);

        // The header counts only cubes that are both Active and IsReady, while the row lookup
        // above accepts every cube in the book.
        var active2 = book.Cubes.Count(c => c.Active && c.IsReady);
        EmptyLabel.Text = active2 == 0
            ? "No active cubes. Click ⚙ to build one: drag indicators onto the cube faces."
            : shown.Count == 0
                ? items.Count > 0 ? "No rows match the ticker / status filter." : emptyNote
                : "";
        EmptyLabel.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // In progress = Wait + Pin; the grip badge counts them and the subline reads "N in progress · N cubes active".
        var inProgress = items.Count(r => r.Status is ConvergenceStatus.Wait or ConvergenceStatus.Pin);
        CountText.Text = inProgress.ToString(CultureInfo.InvariantCulture);
        CountBadge.Visibility = inProgress > 0 ? Visibility.Visible : Visibility.Collapsed;
        IconStatus.Text = inProgress + " in progress · " + active2 + (active2 == 1 ? " cube active" : " cubes active");
    }

    private FrameworkElement BuildRow(ConvergenceCube cube, ConvergenceRun r)
    {
        var ink = TryFindResource("Setups.Ink") as Brush ?? TryFindResource("Brush.CardInk") as Brush ?? Brushes.White;
        var muted = TryFindResource("Setups.Muted") as Brush ?? TryFindResource("Brush.CardInkMuted") as Brush ?? Brushes.Gray;
        // The move colors and the chip fills, from the Style group.
        var moveUp = Hex(_style.MoveUpColor, "#3DDC84");
        var moveDown = Hex(_style.MoveDownColor, "#FF6666");
        var metFont = Hex(_style.ConvMetFont, "#3DDC84");
        var metFill = Hex(_style.ConvMetFill, "#303DDC84");
        var waitFont = Hex(_style.ConvWaitFont, "#F2C94C");
        var waitFill = Hex(_style.ConvWaitFill, "#30F2C94C");

        // Grid columns: cube glyph, ticker, cube name with the L1 / L2 / L3 chips,
        // the move text, the status badge, then the share button.
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 3), Background = Brushes.Transparent };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto), MinWidth = 46 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0, GridUnitType.Auto) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        grid.Cursor = Cursors.Hand;
        grid.MouseLeftButtonUp += (_, e) =>
        {
            // Handled keeps clicks on the row from reaching the card's collapse handlers.
            e.Handled = true;
            var key = RowKey(r);
            // Remove returns false when the key is absent, so this one line toggles the row open
            // or closed.
            if (!_open.Remove(key)) _open.Add(key);
            Redraw();
        };

        var glyph = new TextBlock { Text = cube.Glyph, FontSize = 14, Foreground = Hex(cube.Color), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        var tickerLabel = new TextBlock
        {
            Text = r.Ticker,
            FontWeight = FontWeights.Bold, FontSize = 12, Foreground = ink, Margin = new Thickness(2, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, ToolTip = "Show this ticker on the dashboard",
        };
        tickerLabel.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true; // don't also collapse the adjacent detail panel
            TickerClicked?.Invoke(r.Ticker);
        };

        var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        middle.Children.Add(new TextBlock { Text = cube.Name, FontSize = 11, Foreground = muted, TextTrimming = TextTrimming.CharacterEllipsis });
        var chips = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        void AddChip(string text, int state)
        {
            // state: 0 pending, 1 met/done, 2 in-progress (the card's three gauge states).
            if (chips.Children.Count > 0)
                chips.Children.Add(new TextBlock { Text = "→", FontSize = 10, Foreground = muted, Margin = new Thickness(2, 0, 2, 0), VerticalAlignment = VerticalAlignment.Center });
            var color = (muted as SolidColorBrush)?.Color ?? Colors.Gray;
            chips.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(5), Padding = new Thickness(5, 0, 5, 1),
                Background = state switch { 2 => waitFill, 1 => metFill, _ => new SolidColorBrush(Color.FromArgb(34, color.R, color.G, color.B)) },
                Child = new TextBlock { Text = text, FontSize = 10.5, Foreground = state switch { 2 => waitFont, 1 => metFont, _ => muted } },
            });
        }
        AddChip(r.L1At is { } l1 ? "L1 ✓ " + Clock(l1) : "L1", r.L1At is { } ? 1 : 0);
        var steps = cube.Steps();
        for (var i = 0; i < steps.Count; i++)
        {
            // Set indices are non-negative, so the -1 default means no set in this step is met.
            // Any one met set completes the step.
            if (steps[i].FirstOrDefault(s => r.SetMet.ContainsKey(s), -1) >= 0)
                AddChip($"L2·{i + 1} ✓", 1);
            else if (r.Phase == ConvergencePhase.Step && r.Step == i)
            {
                // The in-progress chip shows the best hit count across the step's sets, over the
                // smallest requirement among them. For example, sets at 3 of 5 and 2 of 4 read
                // "3/4".
                var max = steps[i].Max(s => ConvergenceTracker.Hits(cube, r, s, r.LastSignals));
                var req = steps[i].Min(s => cube.Sets[s].EffectiveRequired);
                AddChip($"L2·{i + 1} {max}/{req}", 2);
            }
            else AddChip($"L2·{i + 1}", 0);
        }
        // The L3 span runs to the result time only for outcomes that have one. Pin and Expired
        // show the L3 time alone.
        var l3Chip = r.TriggerAt is { } l3At ? "L3 ✓ " + L3Span(l3At, r.Status is ConvergenceStatus.Hit or ConvergenceStatus.Miss or ConvergenceStatus.MissUnanswered ? r.ResultAt : null) : "L3";
        // L3 counts as in progress while the run is Armed.
        AddChip(l3Chip, r.TriggerAt is not null ? 1 : r.Phase == ConvergencePhase.Armed ? 2 : 0);
        // Cascade runs get a bolt chip carrying the L1 → L3 time.
        if (r.TriggerAt is { } && r.IsCascade && r.L1ToL3 is { } gap)
            chips.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(58, 47, 18)), CornerRadius = new CornerRadius(5), Padding = new Thickness(4, 0, 4, 1), Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Cascade: L1 → L3 in " + Math.Round(gap.TotalSeconds).ToString("0", CultureInfo.InvariantCulture) + " s", Child = new TextBlock { Text = "⚡", FontSize = 10.5, Foreground = new SolidColorBrush(Color.FromRgb(242, 201, 76)) } });
        middle.Children.Add(chips);

        // Move column: entry → move (and target or duration) per status.
        var metric = new TextBlock { FontSize = 10.5, Foreground = muted, TextAlignment = TextAlignment.Right, Margin = new Thickness(6, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        switch (r.Status)
        {
            // The Pin branch needs a positive entry, because the move divides by it. Without one,
            // the row falls through to the last price.
            case ConvergenceStatus.Pin when r.TriggerPrice is { } tp0 && tp0 > 0:
                var last = r.LastPrice ?? tp0;
                // For example, entry 10.00 and last 10.50 give +5.00%. With no last price yet, the
                // entry is used and the move reads +0.00%.
                var movePct = (last / tp0 - 1) * 100;
                metric.Inlines.Add(Money(tp0) + " → " + Money(last) + " ");
                metric.Inlines.Add(new Run(Pct(movePct)) { Foreground = movePct >= 0 ? moveUp : moveDown, FontWeight = FontWeights.SemiBold });
                metric.Inlines.Add(new LineBreak());
                metric.Inlines.Add("target " + Money(r.Target) + (r.Target2 is { } t2x ? " / " + Money(t2x) : "") + " by " + Clock(r.Deadline));
                break;
            case ConvergenceStatus.Hit:
            case ConvergenceStatus.Miss:
                metric.Inlines.Add(Money(r.TriggerPrice) + " → ");
                metric.Inlines.Add(new Run(Pct(r.MovePct ?? 0)) { Foreground = (r.MovePct ?? 0) >= 0 ? moveUp : moveDown, FontWeight = FontWeights.SemiBold });
                metric.Inlines.Add(new LineBreak());
                metric.Inlines.Add(Took(r.TriggerAt, r.ResultAt) is { Length: > 0 } took ? took : Clock(r.ResultAt));
                break;
            case ConvergenceStatus.MissUnanswered:
                metric.Inlines.Add(Money(r.TriggerPrice) + " → ");
                metric.Inlines.Add(new Run(Pct(r.MovePct ?? 0)) { Foreground = (r.MovePct ?? 0) >= 0 ? moveUp : moveDown, FontWeight = FontWeights.SemiBold });
                metric.Inlines.Add(new LineBreak());
                metric.Inlines.Add("ended " + Clock(r.ResultAt));
                break;
            case ConvergenceStatus.Expired:
                metric.Text = "expired " + Clock(r.ExpiredAt);
                break;
            default:
                metric.Text = Money(r.LastPrice);
                break;
        }
        var statusInfo = r.Status switch
        {
            ConvergenceStatus.Pin when r.TriggerPrice > 0 => ("PIN", Hex(_style.PinColor, "#F2C94C")),
            ConvergenceStatus.Hit => ("HIT", Hex(_style.HitColor, "#3DDC84")),
            ConvergenceStatus.Miss => ("MISS", Hex(_style.MissColor, "#FF9E9E")),
            ConvergenceStatus.Expired or ConvergenceStatus.MissUnanswered => ("EXP", Hex("#C9A6FF", "#8B9BB0")),
            _ => ("WAIT", muted),
        };
        // The identity color for this status (the badge's own accent), then the
        // Style group's font override recolors the BADGE TEXT on the outcome rows.
        var accent = (statusInfo.Item2 as SolidColorBrush)?.Color ?? Colors.Gray;
        var outcomeRow = r.Status is ConvergenceStatus.Pin or ConvergenceStatus.Hit or ConvergenceStatus.Miss
            or ConvergenceStatus.MissUnanswered;
        // The font override applies only to outcome rows. WAIT and EXP keep their identity color.
        var fontBrush = outcomeRow && _style.StatusFontColor is { Length: > 0 } f
            ? Hex(f) // one font brush across the outcome rows only; the others keep their identity color
            : new SolidColorBrush(Color.FromRgb(accent.R, accent.G, accent.B));
        // Rows that are not outcome rows use a fixed fill alpha of 58 of 255. Outcome rows take
        // the alpha from the Style group.
        var fillAlpha = outcomeRow ? _style.StatusFillAlpha : (byte)58;
        var statusBadge = new Border
        {
            MinWidth = 40, Height = 18,
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(6, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(fillAlpha, accent.R, accent.G, accent.B)), // translucent, so it rides over whatever host brush the rows use
            Child = new TextBlock
            {
                Text = statusInfo.Item1, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = fontBrush,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        if (_style.BoldRows)
        {
            // The bold rule: the move text and the cube name line.
            metric.FontWeight = FontWeights.SemiBold;
            foreach (var line in middle.Children.OfType<TextBlock>())
                line.FontWeight = FontWeights.SemiBold;
        }
        if (_style.HoverHighlight)
        {
            // The hover highlight on just this row, cleared again when the pointer leaves.
            grid.MouseEnter += (_, _) => grid.SetResourceReference(Panel.BackgroundProperty, "Setups.HoverBack");
            grid.MouseLeave += (_, _) => grid.Background = Brushes.Transparent;
        }
        Grid.SetColumn(glyph, 0);
        Grid.SetColumn(tickerLabel, 1);
        Grid.SetColumn(middle, 2);
        Grid.SetColumn(metric, 3);
        Grid.SetColumn(statusBadge, 4);
        grid.Children.Add(glyph);
        grid.Children.Add(tickerLabel);
        grid.Children.Add(middle);
        grid.Children.Add(metric);
        grid.Children.Add(statusBadge);

        // Share column: a HIT goes to #Setups, other shareable rows to #Help. Either way the
        // click just asks the host to open the share composer (MainWindow owns identity and
        // the connection); an already posted row shows a "Posted to" note instead.
        var canShare = ConvergencePost.CanShare(r.Status);
        var isHit = r.Status == ConvergenceStatus.Hit;
        // The share key uses the entry time, or the L1 time when there is no entry, the same key
        // the fingerprint reads.
        var whenPosted = canShare ? SharedAt?.Invoke(ShareMarks.ConvergenceKey(r.Ticker, r.CubeId, r.TriggerAt ?? r.L1At)) : null;
        var shareCol = !canShare
            ? ShareButton.Build(ShareButton.Kind.None, muted, null, null)
            : whenPosted is { } posted
                ? ShareButton.Build(ShareButton.Kind.Done, muted, "Posted to " + (isHit ? "#Setups" : "#Help") + " at " + posted.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture), null)
                : ShareButton.Build(
                    isHit ? ShareButton.Kind.Hit : ShareButton.Kind.Help,
                    isHit ? Hex(_style.HitColor, "#3DDC84") : ShareButton.HelpBrush(),
                    isHit ? "Share this HIT to #Setups with a tip" : "Ask #Help about this " + r.Status switch { ConvergenceStatus.Miss => "MISS", ConvergenceStatus.MissUnanswered => "EXP (target not reached in time)", _ => "expired cube" },
                    () => ShareRequested?.Invoke(cube, r));
        Grid.SetColumn(shareCol, 5);
        grid.Children.Add(shareCol);

        // The hover note is opt-in from the Style group.
        if (!_style.HoverDetails)
            return grid;
        grid.ToolTip = cube.Name + " · " + cube.Shape + Environment.NewLine + StatusTip(cube, r)
            + (r.Market is not null ? Environment.NewLine + "Market: " + r.Market + " today (S&P 500 at L1)" : "");
        return grid;
    }

    /// <summary>The row's hover note: what the cube expected, what happened, and how the move went.</summary>
    private static string StatusTip(ConvergenceCube cube, ConvergenceRun r)
    {
        // This local Pct shadows the static one and wraps it in parentheses, returning empty for
        // null. The class prefix reaches the static version.
        string Pct(decimal? pct) => pct is { } x ? "(" + ConvergenceWidget.Pct(x) + ")" : "";
        var up = cube.Direction == ConvergenceDirection.Up;
        var down = cube.Direction == ConvergenceDirection.Down;
        var e = cube.ExpectedPct;
        var entry = r.TriggerPrice is { } p && p > 0 ? (decimal?)p : null;
        // This is the percent from entry. For example, entry 20 and price 21 give 5.00%. It is
        // null when either value is missing.
        decimal? MovePct(decimal? hi) => entry is { } t && hi is { } x ? (x / t - 1) * 100 : null;
        var triggerLine = "Entry " + Money(entry) + " at " + Clock(r.TriggerAt);
        var failLine = r.FailPrice is { } fw ? " · fails @ " + Money(fw) + " " + Pct(MovePct(fw)) : "";
        switch (r.Status)
        {
            case ConvergenceStatus.Pin:
                string toGo = "";
                // Distance to go is shown only for one-way cubes with a live price and a target. A
                // Both cube has two targets.
                if (cube.Direction != ConvergenceDirection.Both && r.LastPrice is { } lp && lp > 0 && r.Target is { } targetPrice)
                {
                    var dist = up ? targetPrice - lp : lp - targetPrice;
                    // For example, an Up cube with target 21 and last 20.50 shows "$0.50 to go
                    // (+2.44%)". A zero or negative distance reads "reached".
                    toGo = dist > 0 ? " — " + Money(dist) + " to go " + Pct((targetPrice / lp - 1) * 100) : " — reached";
                }
                return "PIN · Target " + Money(r.Target)
                    + (cube.Direction == ConvergenceDirection.Both ? " above " + Pct(e) + " or " + Money(r.Target2) + " below " + Pct(-e)
                       : (down ? " or lower " : " ") + Pct(down ? -e : e)) + toGo + " · by " + Clock(r.Deadline)
                    + Environment.NewLine + triggerLine + (r.LastPrice is { } lp2 ? " · now " + Money(lp2) + " " + Pct(MovePct(lp2)) : "") + failLine;
            case ConvergenceStatus.Hit:
            {
                // The price reached is rebuilt from entry and move. For example, entry 20 and +3%
                // give 20.60.
                var entryHot = entry is { } et2 && r.MovePct is { } mp2 ? (decimal?)(et2 * (1 + mp2 / 100)) : null;
                // Minutes here are truncated, unlike Took's rounding, so 59.9 minutes reads 59.
                var spanS = r.TriggerAt is { } a && r.ResultAt is { } b ? " · " + ((int)(b - a).TotalMinutes) + " min after entry" : "";
                return "HIT · reached " + Money(entryHot) + " " + Pct(r.MovePct) + " at " + Clock(r.ResultAt) + spanS + Environment.NewLine
                    + "Target was " + Money(r.Target) + (r.Target2 is { } target2 ? " / " + Money(target2) : "") + " · " + triggerLine;
            }
            case ConvergenceStatus.Miss:
            {
                var run = entry is { } et3 && r.MovePct is { } mp3 ? (decimal?)(et3 * (1 + mp3 / 100)) : null;
                return "MISS · " + (down ? "rose to " : "fell to ") + Money(run) + " " + Pct(r.MovePct) + " at " + Clock(r.ResultAt)
                    + " · hit the fail level @ " + Money(r.FailPrice) + Environment.NewLine
                    + triggerLine + " · target was " + Money(r.Target)
                    + (r.Target2 is { } target2 ? " / " + Money(target2) : "") + " " + Pct(down ? -e : e);
            }
            case ConvergenceStatus.MissUnanswered:
            {
                var run = entry is { } et4 && r.MovePct is { } mp4 ? (decimal?)(et4 * (1 + mp4 / 100)) : null;
                return "EXP · ended at " + Money(run) + " " + Pct(r.MovePct) + " at " + Clock(r.ResultAt)
                    + " · target was " + Money(r.Target)
                    + (r.Target2 is { } target2 ? " / " + Money(target2) : "") + " "
                    + Pct(down ? -e : e)
                    + Environment.NewLine + triggerLine + " · time ran out (not counted as a MISS)";
            }
            case ConvergenceStatus.Expired:
                return "EXPIRED " + Clock(r.ExpiredAt) + " · L3 wasn't reached within " + cube.WindowMinutes + " min of L1"
                    + Environment.NewLine + "No entry, so no target or move";
            default:
                return "WAIT · L1 met " + Clock(r.L1At) + " · has " + cube.WindowMinutes + " min to reach L3" + Environment.NewLine
                    + "Target and entry are set when L3 completes ("
                    + (down ? "↓ " : up ? "↑ " : "↕ ") + e.ToString("0.00", CultureInfo.InvariantCulture) + "%)";
        }
    }
}
