/*
 * Builds and refreshes the Swings dashboard card in WPF. Render takes the book, tracker, clock,
 * away events and footer from the caller and stores them, so later filter, expand or style changes
 * can replay through Redraw. Each open or resulted run becomes a row, cached with a fingerprint of
 * what it shows, and SyncRows reorders RowHost to match without rebuilding unchanged rows. Filter
 * chips write back into the book and raise FiltersChanged, and row clicks toggle the expanded set
 * _open. Share, help, add-position and dismiss actions leave the control only as events, and the
 * host answers through SeriesFor and SharedAt.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Documents;
using System.Globalization;
using JalteTo.Core.Community;
using JalteTo.Core.Crypto;
using JalteTo.Core.Market;
using JalteTo.Core.Swing;
using Hyperlink = System.Windows.Documents.Hyperlink;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The Swings card on the dashboard: a header with the open count, the
/// filter chips and the ⚙ button; each row is one swing with its cube,
/// the L1/L2/L3 bars, the day arc, the live move or price, the status
/// pill and the time left. Clicking a row expands a chart of the swing
/// with its marks and actions. A "while you were away" strip lists swings
/// that resolved since the last visit.
/// </summary>
public partial class SwingsWidget : UserControl
{
    /// <summary>
    /// The keys here are the strings the code compares against: SyncFilters turns any View other
    /// than "results" into "open", and Render takes the Results path only for "results".
    /// </summary>
    private static readonly CycleOption[] ViewOptions =
    [
        new("open", "Open (building and PIN)", Glyph: "OPEN"),
        new("results", "Results (HIT / MISS / EXP)", Glyph: "RESULTS")
    ];

    /// <summary>
    /// KindMatches filters only on the keys "crypto" and "stocks"; any other key, including "all",
    /// keeps every run. The first option carries path geometry data as its icon instead of a text
    /// glyph.
    /// </summary>
    private static readonly CycleOption[] KindOptions =
    [
        new("all", "Crypto and stocks",
            "M7.2,5 A2.2,2.2 0 1 1 2.8,5 A2.2,2.2 0 1 1 7.2,5 Z M13.2,5 A2.2,2.2 0 1 1 8.8,5 A2.2,2.2 0 1 1 13.2,5 Z M7.2,11 A2.2,2.2 0 1 1 2.8,11 A2.2,2.2 0 1 1 7.2,11 Z M13.2,11 A2.2,2.2 0 1 1 8.8,11 A2.2,2.2 0 1 1 13.2,11 Z"),
        new("crypto", "₿ Crypto only", Glyph: "₿"),
        new("stocks", "Stocks only", Glyph: "STK")
    ];

    /// <summary>
    /// Only the key "on" sets EndingSoon in Filters_Changed; "off" keeps the default order, with
    /// PIN rows first and then by phase.
    /// </summary>
    private static readonly CycleOption[] EndingOptions =
    [
        new("off", "Off (PIN first, then building)",
            "M4.5,2 L11.5,2 M4.5,14 L11.5,14 M5,2 C5,5.5 11,6 11,8 C11,10 5,10.5 5,14 M11,2 C11,5.5 5,6 5,8 C5,10 11,10.5 11,14"),
        new("on", "On (least time left first)",
            "M4.5,2 L11.5,2 M4.5,14 L11.5,14 M5,2 C5,5.5 11,6 11,8 C11,10 5,10.5 5,14 M11,2 C11,5.5 5,6 5,8 C5,10 11,10.5 11,14")
    ];

    /// <summary>
    /// Mirrors the body's visibility; SetCollapsed is its only writer.
    /// </summary>
    private bool _collapsed;
    /// <summary>
    /// _now, _away and _footer hold the arguments of the last Render, so Redraw can replay it after
    /// a filter, expand or style change without the caller.
    /// </summary>
    private DateTimeOffset _now = DateTimeOffset.Now;
    private IReadOnlyList<SwingEvent> _away = [];
    private string _footer = "";
    /// <summary>
    /// Book and tracker stay null until the first Render, and Redraw does nothing while either is
    /// null.
    /// </summary>
    private SwingBook? _book;
    private SwingTracker? _tracker;
    /// <summary>
    /// Holds the AwayKey of the batch the user closed; the strip stays hidden only while the
    /// current batch produces the same key.
    /// </summary>
    private string? _awayHidden;
    private SetupWidgetStyle _style = SetupWidgetStyle.Current;
    /// <summary>
    /// Keys of expanded rows, compared by ordinal. The set survives renders, so an expanded row
    /// stays expanded across polls and after switching views, because both row kinds look up the
    /// same r.Key.
    /// </summary>
    private readonly HashSet<string> _open = new(StringComparer.Ordinal);

    public SwingsWidget()
    {
        // Each chip starts on its default key; SyncFilters later overrides the selection from the
        // book without notifying.
        InitializeComponent();
        ViewChip.SetOptions("View", ViewOptions, "open");
        KindChip.SetOptions("Kind", KindOptions, "all");
        EndingChip.SetOptions("Ending soon", EndingOptions, "off");
        // The non-default options use the same colour as every other dash
        // widget icon (WidgetIcon.<widget>.Glyph in themes).
        ViewChip.SetColor("results", "WidgetIcon.swings.Glyph");
        KindChip.SetColor("crypto", "WidgetIcon.swings.Glyph");
        KindChip.SetColor("stocks", "WidgetIcon.swings.Glyph");
        EndingChip.SetColor("on", "WidgetIcon.swings.Glyph");
        // All three chips route into one handler, which copies every chip's key back into the
        // book, not only the one that changed.
        ViewChip.Changed += _ => Filters_Changed();
        KindChip.Changed += _ => Filters_Changed();
        EndingChip.Changed += _ => Filters_Changed();
    }

    /// <summary>
    /// Raised from Manage_Click.
    /// </summary>
    public event Action? ManageRequested;

    /// <summary>
    /// Raised after the chip keys are copied into the book and before the redraw.
    /// </summary>
    public event Action? FiltersChanged;

    /// <summary>
    /// Carries the full symbol, not the shortened crypto display name.
    /// </summary>
    public event Action<string>? SymbolClicked;

    /// <summary>
    /// Raised only for a user click, with the new state; a call to SetCollapsed from the host does
    /// not raise it.
    /// </summary>
    public event Action<bool>? CollapsedChanged;

    /// <summary>
    /// Raised from the expanded panel's Add position action, which is offered only for open runs.
    /// </summary>
    public event Action<SwingRun>? AddPositionRequested;

    /// <summary>
    /// Raised from Ask for guidance, both in the expanded panel and on the larger card.
    /// </summary>
    public event Action<SwingRun>? HelpRequested;

    /// <summary>
    /// Raised for Share this HIT. ShareSlot's help-kind button for MISS and EXP runs also raises
    /// it, as does the larger card's Ask #Help action.
    /// </summary>
    public event Action<SwingRun>? ShareRequested;

    /// <summary>
    /// Raised only after the user confirms the dismiss message box.
    /// </summary>
    public event Action<SwingRun>? DismissRequested;

    /// <summary>
    /// When the swing was shared to a board, or null.
    /// </summary>
    public Func<string, DateTimeOffset?>? SharedAt { get; set; }

    /// <summary>Redraw the rows from the current book and tracker state.</summary>
    public void RefreshRows()
    {
        // Dropping the cache makes the next Render rebuild every row, even rows whose fingerprint
        // is unchanged, so state the fingerprint does not capture is picked up too.
        _rowCache.Clear();
        Redraw();
    }

    /// <summary>
    /// The 4H series for a symbol, for the matching swing chart; null
    /// until one exists.
    /// </summary>
    public Func<string, SwingSeries?>? SeriesFor { get; set; }

    /// <summary>
    /// Exposed so the host can start a drag from the card's grip element.
    /// </summary>
    public FrameworkElement? Grip => DragGrip;

    public bool Collapsed => _collapsed;

    public void SetFill(bool fill)
    {
        // Full Swings mode: the rows area flexes so the card drops to
        // the bottom edge.
        RowScroller.MaxHeight = fill ? double.PositiveInfinity : 300;
    }

    public void SetCollapsed(bool collapsed)
    {
        // Only the visuals change here. CollapsedChanged is raised by Collapse_Click alone, so the
        // host can restore a saved state without an echo.
        _collapsed = collapsed;
        BodyPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        // Collapsed, the band keeps a negative bottom margin and full rounding, so it stands alone
        // as the whole card. Expanded, it gets a 6 unit gap, top-only rounding and a bottom
        // divider line above the body.
        HeaderBand.Margin = collapsed
            ? new System.Windows.Thickness(-8, -8, -8, -6)
            : new System.Windows.Thickness(-8, -8, -8, 6);
        HeaderBand.CornerRadius = collapsed
            ? new System.Windows.CornerRadius(11)
            : new System.Windows.CornerRadius(11, 11, 0, 0);
        HeaderBand.BorderThickness = collapsed
            ? new System.Windows.Thickness(0)
            : new System.Windows.Thickness(0, 0, 0, 1);
    }

    private void Collapse_Click(object sender, MouseButtonEventArgs e)
    {
        // Marks the click handled so ancestors with their own mouse handlers do not also react to
        // it.
        e.Handled = true;
        SetCollapsed(!_collapsed);
        CollapsedChanged?.Invoke(_collapsed);
    }

    private void Manage_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ManageRequested?.Invoke();
    }

    private void AwayClose_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Records the current batch's key before hiding, so RenderAway keeps the strip hidden on
        // later renders until a different set of events arrives.
        _awayHidden = AwayKey(_away);
        AwayLine.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Identity of the "while you were away" strip, so the ✕ dismisses
    /// that batch and the strip returns when new results arrive.
    /// </summary>
    private static string AwayKey(IReadOnlyList<SwingEvent> away) =>
        string.Join(";", away.Select(a =>
            a.Symbol + "|" + a.CubeId + "|" + a.Kind + "|" +
            a.At.UtcTicks.ToString(CultureInfo.InvariantCulture)));

    private void Filters_Changed()
    {
        // Without a book there is nowhere to store the selection, but FiltersChanged still fires
        // and Redraw then does nothing.
        if (_book != null)
        {
            _book.View = ViewChip.Key;
            _book.Kind = KindChip.Key;
            // EndingSoon is a bool in the book; the chip's two keys map onto it here and back
            // again in SyncFilters.
            _book.EndingSoon = EndingChip.Key == "on";
        }

        FiltersChanged?.Invoke();
        Redraw();
    }

    private void SyncFilters(SwingBook book)
    {
        // Normalises the book first: an unknown View becomes "open" and an unknown Kind becomes
        // "all", so the chips always have a key they can select.
        if (book.View != "results") book.View = "open";
        book.Kind = book.Kind is "crypto" or "stocks" ? book.Kind : "all";
        // notify: false keeps the chips from raising Changed, which would re-enter Filters_Changed
        // and redraw from inside Render.
        ViewChip.Select(book.View, notify: false);
        KindChip.Select(book.Kind, notify: false);
        EndingChip.Select(book.EndingSoon ? "on" : "off", notify: false);
        var open = book.View == "open";
        // Ending soon only affects the order of the open list, so the chip and its divider are
        // hidden in Results view.
        EndingChip.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        EndingDivider.Visibility = EndingChip.Visibility;
    }

    private void Redraw()
    {
        // Replays the last Render arguments; calls from filters or row clicks before the first
        // Render are ignored.
        if (_book != null && _tracker != null)
        {
            Render(_book, _tracker, _now, _away, _footer);
        }
    }

    /// <summary>
    /// Adopt the alert colors for the card body or revert to the dash
    /// theme. A null ink keeps the theme ink: the color sets the card
    /// background only, the letters keep their own color.
    /// </summary>
    public void ApplyBody(System.Windows.Media.Brush? back, System.Windows.Media.SolidColorBrush? ink)
    {
        // A null back restores the themed card background by dynamic reference, so later theme
        // changes still reach it; a brush is set as a local value instead.
        if (back == null)
            BodyBorder.SetResourceReference(Border.BackgroundProperty, "Brush.TickerCard");
        else
            BodyBorder.Background = back;
        // Clears same-named entries at the control level, so the only override left is the one
        // scoped to BodyPanel below.
        Resources.Remove("Brush.CardInk");
        Resources.Remove("Brush.CardInkMuted");
        if (ink == null)
        {
            // Removing the BodyPanel entries lets lookups under the body fall back to the theme's
            // inks.
            BodyPanel.Resources.Remove("Brush.CardInk");
            BodyPanel.Resources.Remove("Brush.CardInkMuted");
        }
        else
        {
            BodyPanel.Resources["Brush.CardInk"] = ink;
            // The muted ink is the same color at alpha 160 of 255, about 63 percent opaque; a
            // white ink, for example, gives a translucent white.
            BodyPanel.Resources["Brush.CardInkMuted"] = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(160, ink.Color.R, ink.Color.G, ink.Color.B));
        }

        // Cached rows were built with the old brushes, so the cache is dropped to force a full
        // rebuild.
        _rowCache.Clear();
        Redraw();
    }

    /// <summary>The Swings colors, fonts and behaviors (Settings).</summary>
    public void ApplyStyle(SetupWidgetStyle style)
    {
        // The style drives the colors, hover behavior and tooltips baked into each row, so every
        // cached row is discarded before redrawing.
        _style = style;
        _rowCache.Clear();
        Redraw();
    }

    /// <summary>Tooltips are closed islands: give the tip content the colors.</summary>
    private static void BoardTips(DependencyObject root)
    {
        // Only plain string tooltips are wrapped; tooltips that are already ToolTip objects or
        // other content are left as they are.
        if (root is FrameworkElement fe && fe.ToolTip is string plain)
        {
            fe.ToolTip = BoardTip(plain);
        }

        // Walks the logical tree, so elements reachable only through templates are not visited.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            BoardTips(child);
        }
    }

    private static ToolTip BoardTip(object content)
    {
        var tip = new ToolTip { Content = content };
        // The brushes are copied from application resources, not from this control, so a body
        // color set through ApplyBody does not reach the tooltips.
        var app = System.Windows.Application.Current;
        if (app != null)
        {
            foreach (var key in new[] { "Brush.CardInk", "Brush.CardInkMuted", "Brush.TickerCard", "Brush.CardBorder" })
            {
                // Keys the application lacks are skipped, and the tip keeps its default look for
                // those.
                if (app.TryFindResource(key) is { } found)
                {
                    tip.Resources[key] = found;
                }
            }
        }

        return tip;
    }

    /// <summary>Solid brush from a hex string (falls back safely).</summary>
    private static System.Windows.Media.SolidColorBrush Hex(
        string? hex, string fallback = "#8B9BB0", byte? alpha = null)
    {
        // Empty or whitespace input goes straight to the fallback; a string the converter rejects
        // with FormatException also gets the fallback.
        System.Windows.Media.Color color;
        try
        {
            color = (System.Windows.Media.Color)
                System.Windows.Media.ColorConverter.ConvertFromString(
                    string.IsNullOrWhiteSpace(hex) ? fallback : hex);
        }
        catch (FormatException)
        {
            color = (System.Windows.Media.Color)
                System.Windows.Media.ColorConverter.ConvertFromString(fallback);
        }

        // When given, the alpha replaces whatever alpha the parsed color had, including one read
        // from an eight-digit hex string.
        if (alpha is { } a)
        {
            color = System.Windows.Media.Color.FromArgb(a, color.R, color.G, color.B);
        }

        return new System.Windows.Media.SolidColorBrush(color);
    }

    /// <summary>
    /// Readable ink over any fill: dark navy on pale colors, near-white on
    /// dark ones — the letters must stay visible on whatever Settings
    /// puts behind them.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush ReadableInk(System.Windows.Media.Color c)
    {
        // Linearises an sRGB channel: values at or below 0.03928 scale linearly, and higher ones
        // follow the 2.4 power curve.
        static double Lin(byte v)
        {
            var x = v / 255.0;
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }

        // Relative luminance weights green most. Pure white gives 1.0 and takes the dark ink. A
        // mid gray of 128 per channel linearises to about 0.216, below the 0.4 cut, so it takes
        // the near-white ink.
        var lum = 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
        return new System.Windows.Media.SolidColorBrush(lum > 0.4
            ? System.Windows.Media.Color.FromRgb(0x1A, 0x1F, 0x29)
            : System.Windows.Media.Color.FromRgb(0xF2, 0xF4, 0xF7));
    }

    /// <summary>Main ink (symbol, values) from the themed setup.</summary>
    private System.Windows.Media.Brush Ink() =>
        TryFindResource("Setups.Ink") as System.Windows.Media.Brush ??
        TryFindResource("Brush.CardInk") as System.Windows.Media.Brush ??
        System.Windows.Media.Brushes.White;

    /// <summary>
    /// Uses the same three-step lookup as Ink: the setup theme key, then the card theme key, then a
    /// fixed gray; the search runs from this control upward.
    /// </summary>
    private System.Windows.Media.Brush Muted() =>
        TryFindResource("Setups.Muted") as System.Windows.Media.Brush ??
        TryFindResource("Brush.CardInkMuted") as System.Windows.Media.Brush ??
        System.Windows.Media.Brushes.Gray;

    /// <summary>
    /// Crypto runs show the base asset from CryptoAsset.Base instead of the full symbol; stock
    /// symbols show as they are.
    /// </summary>
    private static string Display(SwingRun r) =>
        r.IsCrypto ? CryptoAsset.Base(r.Symbol) : r.Symbol;

    /// <summary>Everything a row shows, so a row rebuilds only when one of these moves.</summary>
    private string Fingerprint(SwingCube? cube, SwingRun r, bool results)
    {
        // An expanded row adds the series' H1 count, so new candles rebuild the chart under it. A
        // collapsed row adds nothing here, and toggling a row changes this part either way.
        var expanded = _open.Contains(r.Key)
            ? "open:" + (SeriesFor?.Invoke(r.Symbol)?.H1.Count ?? 0)
            : "";
        // The identity hash of the style object makes a new style instance rebuild rows.
        // Time-based values enter as their displayed text, so a row rebuilds when its day number
        // or time-left text changes, not on every clock tick.
        return string.Join("|", new object?[]
        {
            System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(_style),
            results,
            cube?.Name,
            cube?.Glyph,
            cube?.Shape,
            r.CubeName,
            r.Status,
            r.Phase,
            r.Step,
            r.BestSetHits,
            r.NeedHits,
            r.Marks.Count,
            r.Entry,
            r.Target,
            r.Fail,
            r.Deadline,
            r.WindowEnd,
            r.Last,
            r.BestPct,
            r.WorstPct,
            r.MovePct,
            r.ResultAt,
            r.Note,
            r.DayNumber(_now),
            r.DayCount,
            SwingClock.Left(r.TimeLeft(_now)),
            SharedAt?.Invoke(ShareMarks.SwingKey(r.Key)),
            expanded
        });
    }

    /// <summary>Puts the desired rows into RowHost in order, moving kept rows instead of rebuilding them.</summary>
    private void SyncRows(List<UIElement> desired)
    {
        // Walks desired in order, keeping children[0..i) equal to desired[0..i). Example: with
        // children A, B, C and desired C, A, at i = 0 C is found at index 2, removed and inserted
        // at 0, giving C, A, B. At i = 1, A already matches, and the trailing B is removed
        // afterwards.
        var children = RowHost.Children;
        for (var i = 0; i < desired.Count; i++)
        {
            if (i < children.Count && ReferenceEquals(children[i], desired[i]))
            {
                continue;
            }

            // An element already in RowHost must be removed before it is inserted again, since a
            // UIElementCollection rejects an element that already has a parent. IndexOf gives -1
            // for a new or rebuilt cell, which is then inserted directly.
            var at = children.IndexOf(desired[i]);
            if (at > i)
            {
                children.RemoveAt(at);
            }

            if (i < children.Count)
            {
                children.Insert(i, desired[i]);
            }
            else
            {
                children.Add(desired[i]);
            }
        }

        // Rows past the desired count are no longer shown, so they are dropped from the panel.
        while (children.Count > desired.Count)
        {
            children.RemoveAt(children.Count - 1);
        }
    }

    /// <summary>
    /// Any kind other than "crypto" or "stocks" matches every run.
    /// </summary>
    private bool KindMatches(SwingRun r, string kind) => kind switch
    {
        "crypto" => r.IsCrypto,
        "stocks" => !r.IsCrypto,
        _ => true
    };

    /// <summary>
    /// Call this with the full current state. The values are stored so Redraw can repeat the call,
    /// and the book's filters are normalised and pushed into the chips first.
    /// </summary>
    public void Render(
        SwingBook book,
        SwingTracker tracker,
        DateTimeOffset now,
        IReadOnlyList<SwingEvent> away,
        string footer)
    {
        // The rows re-render on every tracker/board poll, but most polls
        // change nothing a row shows. So each row's visual tree is cached
        // under its open/results key together with a fingerprint of
        // exactly what it renders; only a row whose fingerprint moved (or
        // that is new) is rebuilt, and unchanged rows are reparented into
        // a kept-alive container. The empty state, the count badge and
        // the strip still rebuild whole — they are tiny.
        _book = book;
        _tracker = tracker;
        _now = now;
        _away = away;
        _footer = footer;
        SyncFilters(book);

        // Cube ids match case-insensitively, and with duplicate ids the later cube wins. A run
        // whose CubeId is missing here renders with a null cube and falls back to its own
        // CubeName.
        var cubeById = new Dictionary<string, SwingCube>(StringComparer.OrdinalIgnoreCase);
        foreach (SwingCube c in book.Cubes)
        {
            cubeById[c.Id] = c;
        }

        var results = book.View == "results";
        // Materialised once, because the open list feeds the row list as well as the counts and
        // the empty text below.
        var open = tracker.Open.ToList();

        // The header counts cubes that are switched on and ready, across
        // all assets.
        var cubesActive = book.Cubes.Count(c => c.Active && c.IsReady);

        // desired is the row order handed to SyncRows, and seen becomes the new cache. Keys carry
        // an "r|" or "o|" prefix, so a swing listed in both views keeps separate trees.
        var desired = new List<UIElement>();
        var seen = new Dictionary<string, (string Fp, UIElement El)>(StringComparer.Ordinal);
        if (results)
        {
            // A ResultDays of zero or less is treated as one day. Results since now minus that
            // many days are fetched, then narrowed by the Kind filter.
            var days = Math.Max(1, book.ResultDays);
            var resultRows = tracker.Results(now.AddDays(-days))
                .Where(r => KindMatches(r, book.Kind))
                .ToList();
            // The per-cube summary table is rebuilt on every render and shown only when there is
            // at least one result row.
            TableHost.Content = resultRows.Count > 0
                ? BuildTable(resultRows, cubeById)
                : null;
            foreach (var r in resultRows)
            {
                cubeById.TryGetValue(r.CubeId, out var rowCube);
                var rowKey = "r|" + r.Key;
                var fp = Fingerprint(rowCube, r, results: true);
                // A row is rebuilt when it is not cached or its fingerprint string differs;
                // otherwise the same element is reused as it is.
                if (!_rowCache.TryGetValue(rowKey, out var cached) || cached.Fp != fp)
                {
                    var cell = new System.Windows.Controls.StackPanel();
                    cell.Children.Add(BuildResultRow(rowCube, r));
                    // An expanded row's detail panel lives in the same cell, so the two move
                    // together during SyncRows.
                    if (_open.Contains(r.Key))
                    {
                        cell.Children.Add(DetailPanel(rowCube, r));
                    }

                    // Tooltips are wrapped only on a fresh build; reused cells already carry their
                    // wrapped tips.
                    BoardTips(cell);
                    cached = (fp, cell);
                }

                seen[rowKey] = cached;
                desired.Add(cached.El);
            }
        }
        else
        {
            // The summary table belongs to Results view only.
            TableHost.Content = null;
            var builderRows = open.Where(r => KindMatches(r, book.Kind));
            List<SwingRun> order;
            // Ending soon sorts by time left, ascending. Runs with no time-left value sort last
            // through TimeSpan.MaxValue, and ties break by symbol, ignoring case.
            if (book.EndingSoon)
            {
                order = builderRows
                    .OrderBy(r => r.TimeLeft(now) ?? TimeSpan.MaxValue)
                    .ThenBy(r => r.Symbol, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            else
            {
                // Default order: PIN runs first, then higher Phase values before lower ones, then
                // symbol.
                order = builderRows
                    .OrderBy(r => r.Status == SwingStatus.Pin ? 0 : 1)
                    .ThenByDescending(r => r.Phase)
                    .ThenBy(r => r.Symbol, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            foreach (var r in order)
            {
                cubeById.TryGetValue(r.CubeId, out var rowCube);
                var rowKey = "o|" + r.Key;
                var fp = Fingerprint(rowCube, r, results: false);
                // Uses the same rebuild test as the Results loop, with the open-row builder.
                if (!_rowCache.TryGetValue(rowKey, out var cached) || cached.Fp != fp)
                {
                    var cell = new System.Windows.Controls.StackPanel();
                    cell.Children.Add(BuildOpenRow(rowCube, r));
                    if (_open.Contains(r.Key))
                    {
                        cell.Children.Add(DetailPanel(rowCube, r));
                    }

                    BoardTips(cell);
                    cached = (fp, cell);
                }

                seen[rowKey] = cached;
                desired.Add(cached.El);
            }
        }

        // Rows that left both lists are not kept warm: a row re-created
        // later rebuilds from a fresh hover state, like the first build.
        _rowCache.Clear();
        // The new cache holds exactly the rows shown in this render.
        foreach (var (key, cached) in seen)
        {
            _rowCache[key] = cached;
        }

        // Reorders RowHost to match; cached elements are moved, not recreated.
        SyncRows(desired);

        // An empty text is chosen only when no row is shown. Results view with ResultDays 3 and
        // Kind crypto gives "No results in the last 3 days for this filter.". In open view, a
        // PollMinutes of 2 shows "every 5 min", because the value is clamped to 5 through 60.
        var emptyText = desired.Count > 0
            ? ""
            : cubesActive == 0 && open.Count == 0 && !results
                ? "No active swing cubes. Click ⚙ to build one."
                : results
                    ? "No results in the last " + Math.Max(1, book.ResultDays) + " days" +
                      (book.Kind == "all" ? "." : " for this filter.")
                    : open.Count > 0
                        ? "No swings match the " + (book.Kind == "crypto" ? "₿ Crypto" : "Stocks") + " filter."
                        : "No swings open. Cubes check every " +
                          Math.Clamp(book.PollMinutes, 5, 60) + " min.";
        EmptyLabel.Text = emptyText;
        EmptyLabel.Visibility = emptyText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The badge and the status line count every open run, not only those that pass the Kind
        // filter.
        CountText.Text = open.Count.ToString(CultureInfo.InvariantCulture);
        CountBadge.Visibility = open.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var pin = open.Count(r => r.Status == SwingStatus.Pin);
        // Example: four open runs, one of them PIN, and one ready active cube give "4 open (1 PIN)
        // · 1 swing cube active".
        IconStatus.Text = open.Count + " open (" + pin + " PIN) · " +
            cubesActive + (cubesActive == 1 ? " swing cube active" : " swing cubes active");

        // The strip is rebuilt on every render, apart from the row cache.
        RenderAway();
        // In Results view the footer ignores the caller's text and names a CSV file stamped with
        // the UTC year and month of now; an empty footer hides the label.
        FooterLeft.Text = results
            ? "Hit rate = HIT ÷ (HIT + MISS); EXP shown apart · swing_" +
              now.UtcDateTime.ToString("yyyyMM", CultureInfo.InvariantCulture) + ".csv"
            : footer;
        FooterLeft.Visibility = FooterLeft.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RenderAway()
    {
        // Only resolved kinds are listed in the text; other event kinds still count in AwayKey.
        var away = _away
            .Where(a => a.Kind is "hit" or "miss" or "exp" or "unknown")
            .ToList();
        // The strip hides when nothing resolved or when the user already closed this exact batch.
        if (away.Count == 0 || _awayHidden == AwayKey(_away))
        {
            AwayLine.Visibility = Visibility.Collapsed;
            return;
        }

        // The strip uses the configured background and font colors;
        // without a font color a readable ink is picked for the background.
        var back = Hex(_style.SwingAwayBack, "#FFF4C2");
        // A non-empty configured font color wins; otherwise ReadableInk picks dark or light ink
        // from the background's luminance.
        var ink = _style.SwingAwayFont is { Length: > 0 } af
            ? Hex(af)
            : ReadableInk(back.Color);
        AwayLine.Background = back;
        AwayText.Foreground = ink;
        AwayCloseGlyph.Foreground = ink;
        // The inlines are rebuilt from scratch on each render, so a fresh link and handler replace
        // the old ones.
        AwayText.Inlines.Clear();
        AwayText.Inlines.Add("🌙 While you were away: ");
        // At most six events are written; with eight events, six are listed and "+2 more" follows.
        for (var i = 0; i < away.Count && i < 6; i++)
        {
            if (i > 0)
            {
                AwayText.Inlines.Add(" · ");
            }

            var a = away[i];
            // Only symbols ending in -USD, matched case-insensitively, are shortened to their base
            // asset.
            var symbol = a.Symbol.EndsWith("-USD", StringComparison.OrdinalIgnoreCase)
                ? CryptoAsset.Base(a.Symbol)
                : a.Symbol;
            var verdict = a.Kind == "unknown" ? "unknown" : a.Kind.ToUpperInvariant();
            // HIT and MISS entries add the move percent when present, and their time after it; EXP
            // and unknown entries show the verdict alone. unknown stays lower case, and the other
            // kinds are upper-cased.
            var seg = symbol + " " + verdict + (a.Kind is "hit" or "miss" && a.MovePct is { } movePct
                ? " " + SwingChart.Pct(movePct)
                : "");
            AwayText.Inlines.Add(new System.Windows.Documents.Bold(
                new System.Windows.Documents.Run(seg)));
            if (a.Kind is "hit" or "miss")
            {
                AwayText.Inlines.Add(" (" + SwingChart.When(a.At) + ")");
            }
        }

        if (away.Count > 6)
        {
            AwayText.Inlines.Add(" · +" + (away.Count - 6) + " more");
        }

        AwayText.Inlines.Add(" · ");
        var link = new Hyperlink(new System.Windows.Documents.Run("open Results"))
        {
            Foreground = ink,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // Selecting with notify true raises the chip's Changed, which runs Filters_Changed, stores
        // "results" in the book and redraws.
        link.Click += (_, _) => ViewChip.Select("results", notify: true);
        AwayText.Inlines.Add(link);

        AwayLine.Visibility = Visibility.Visible;
    }

    /// <summary>The filled level bar's color (convergence-tinted when the style asks for it).</summary>
    private System.Windows.Media.Brush LevelMet()
    {
        // By default the filled bar takes the swing build color; with convergence on, it takes the
        // convergence met font color.
        if (!_style.SwingLevelsUseConvergence)
        {
            return Hex(_style.SwingBuild, "#7B6CF6");
        }

        return Hex(_style.ConvMetFont, "#3DDC84");
    }

    /// <summary>
    /// The in-progress bar always uses the convergence wait font color.
    /// </summary>
    private System.Windows.Media.Brush LevelWait() =>
        Hex(_style.ConvWaitFont, "#F2C94C");

    /// <summary>Shared row shell: icon, content, pill (a grid the rest hangs on).</summary>
    private Grid RowGrid(SwingRun r)
    {
        // A transparent background, not a null one, makes the whole row hit-testable, so clicks in
        // the gaps between children still toggle it.
        var grid = new Grid
        {
            Margin = new System.Windows.Thickness(0, 3, 0, 3),
            Background = System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Toggles the run's key in _open: Remove returns false when the row was collapsed, so the
        // key is added instead. The fingerprint's expanded part then changes, and Redraw rebuilds
        // that row with or without its detail panel.
        grid.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (!_open.Remove(r.Key))
            {
                _open.Add(r.Key);
            }

            Redraw();
        };
        // Rows highlight on hover when the style asks for it, using the
        // themed hover ground.
        if (_style.HoverHighlight)
        {
            // SetResourceReference keeps the hover color following the theme; leaving the row sets
            // a local transparent brush back.
            grid.MouseEnter += (_, _) =>
                grid.SetResourceReference(Panel.BackgroundProperty, "Setups.HoverBack");
            grid.MouseLeave += (_, _) =>
                grid.Background = System.Windows.Media.Brushes.Transparent;
        }

        return grid;
    }

    /// <summary>The cube tile: its own icon (default 🗓) in the cleared tile.</summary>
    private Border Tile(SwingCube? cube, SwingRun r)
    {
        // Stock tiles default to #2F6B4F, crypto tiles to #5B4FCF.
        var tileBrush = r.IsCrypto ? Hex(_style.SwingCryptoTile, "#5B4FCF") : Hex(_style.SwingStockTile, "#2F6B4F");
        // A fixed 22 by 22 tile at the top of the 30-wide first column.
        var tile = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new System.Windows.CornerRadius(6),
            Background = tileBrush,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new System.Windows.Thickness(0, 1, 0, 0)
        };
        // A cube without a glyph, or no cube at all, shows the default calendar glyph.
        tile.Child = new System.Windows.Controls.TextBlock
        {
            Text = string.IsNullOrEmpty(cube?.Glyph) ? "🗓" : cube!.Glyph,
            FontSize = 12,
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        return tile;
    }

    /// <summary>Symbol, crypto badge, then the cube name line.</summary>
    private System.Windows.Controls.StackPanel TitleLine(
        SwingCube? cube, SwingRun r, System.Windows.Media.Brush ink, System.Windows.Media.Brush muted)
    {
        var line = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal
        };
        // The symbol text is its own click target.
        var symbol = new System.Windows.Controls.TextBlock
        {
            Text = Display(r),
            FontWeight = System.Windows.FontWeights.Bold,
            FontSize = 13,
            Foreground = ink,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Show " + Display(r) + " on the dashboard"
        };
        // Handling the event stops it from bubbling to the row grid, so clicking the symbol opens
        // the card without toggling the row.
        symbol.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            SymbolClicked?.Invoke(r.Symbol);
        };
        line.Children.Add(symbol);

        if (r.IsCrypto)
        {
            // 24/7 crypto: days are clock days, not sessions.
            var badge = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(3),
                Padding = new System.Windows.Thickness(3, 0, 3, 0),
                Margin = new System.Windows.Thickness(5, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Background = Hex(_style.SwingCryptoTile, "#5B4FCF"),
                ToolTip = "Crypto trades 24 hours: days are clock days"
            };
            // The badge background reuses the crypto tile color so it matches the tile.
            badge.Child = new System.Windows.Controls.TextBlock
            {
                Text = "24H",
                FontSize = 8.5,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White
            };
            line.Children.Add(badge);
        }

        // The name falls back from the cube's name to the run's stored CubeName, then to "Swing"
        // when that is empty.
        var cubeName = new System.Windows.Controls.TextBlock
        {
            Text = cube?.Name ?? (r.CubeName.Length > 0 ? r.CubeName : "Swing"),
            FontSize = 11.5,
            Foreground = muted,
            Margin = new System.Windows.Thickness(6, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
        };
        // BoldRows affects only the cube name; the symbol is always bold.
        if (_style.BoldRows)
        {
            cubeName.FontWeight = System.Windows.FontWeights.SemiBold;
        }

        line.Children.Add(cubeName);

        return line;
    }

    /// <summary>Small rounded status pill.</summary>
    private System.Windows.Controls.Border Pill(
        string text, System.Windows.Media.Brush color, bool solid)
    {
        // A brush that is not a solid color, or a null one, is treated as gray for both the fill
        // and the text.
        var c = (color as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Gray;
        // A filled pill takes the configured status font color; otherwise
        // the pill's own hue is the ink.
        var ink = solid && _style.StatusFontColor is { Length: > 0 } fc
            ? Hex(fc)
            : new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
        // Filled pills use the configured status fill alpha. Outlined pills use 58 of 255, about
        // 23 percent, so the hue shows as a tint behind opaque text of the same hue.
        var fill = solid ? _style.StatusFillAlpha : (byte)58;
        var pill = new System.Windows.Controls.Border
        {
            MinWidth = 44,
            Height = 18,
            CornerRadius = new System.Windows.CornerRadius(9),
            Padding = new System.Windows.Thickness(6, 0, 6, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromArgb(fill, c.R, c.G, c.B))
        };
        pill.Child = new System.Windows.Controls.TextBlock
        {
            Text = text,
            FontSize = 10,
            FontWeight = System.Windows.FontWeights.Bold,
            Foreground = ink,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        return pill;
    }

    private static string BuildPillText(SwingRun r)
    {
        // Example: Phase BuildingLevel2 with BestSetHits 1 and NeedHits 3 gives "L2 1/3", and
        // NeedHits 0 gives "L2". Every phase except Idle and BuildingLevel2 shows "L3".
        return r.Phase switch
        {
            SwingPhase.Idle => "L1",
            SwingPhase.BuildingLevel2 => r.NeedHits > 0
                ? "L2 " + r.BestSetHits + "/" + r.NeedHits
                : "L2",
            _ => "L3"
        };
    }

    /// <summary>An open run's row: the three 4H dashes + day arc on the left, price/pill on the right.</summary>
    private System.Windows.FrameworkElement BuildOpenRow(SwingCube? cube, SwingRun r)
    {
        // Row colors are resolved at each build; cached rows keep the brushes they were built with
        // until the cache is cleared.
        var ink = Ink();
        var muted = Muted();
        var up = Hex(_style.MoveUpColor, "#3DDC84");
        var down = Hex(_style.MoveDownColor, "#FF6666");
        var levelMet = Hex(_style.SwingBuild, "#7B6CF6");
        // A PIN run shows every level bar as met, a PIN pill and the move from entry instead of a
        // price. When its lines are known, it also shows the range strip.
        var pin = r.Status == SwingStatus.Pin;
        var row = RowGrid(r);

        // Left: symbol / cube + gate validation / setup engine.
        var left = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0)
        };
        left.Children.Add(TitleLine(cube, r, ink, muted));

        var engine = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new System.Windows.Thickness(0, 3, 0, 0)
        };

        var dots = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0)
        };
        // Bars not yet reached use the muted ink at alpha 56 of 255, the same faint fill that
        // backs the day arc.
        var metColor = (muted as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.Gray;
        var metFill = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromArgb(56, metColor.R, metColor.G, metColor.B));
        // The bar fills come from LevelMet and LevelWait, which follow the convergence setting;
        // the pill and arc below use levelMet, taken from the swing build color.
        var levelMetBrush = LevelMet();
        var levelWaitBrush = LevelWait();
        // 1 = met, 2 = in progress, 0 = not yet.
        var met = new[]
        {
            r.L1At.HasValue || r.Phase != SwingPhase.Idle || pin ? 1 : 2,
            pin || r.Phase is SwingPhase.BuildingLevel3 or SwingPhase.StrikeWindow
                ? 1
                : r.Phase == SwingPhase.BuildingLevel2 ? 2 : 0,
            pin ? 1 : r.Phase == SwingPhase.BuildingLevel3 ? 2 : 0
        };
        // Trace: an Idle run without L1At that is not PIN gives 2, 0, 0; BuildingLevel2 gives 1,
        // 2, 0; BuildingLevel3 gives 1, 1, 2; StrikeWindow gives 1, 1, 0; any PIN run gives 1, 1,
        // 1.
        string[] metLabels = { "L1", "L2", "L3" };
        for (var i = 0; i < 3; i++)
        {
            var dot = new System.Windows.Controls.Border
            {
                Width = 14,
                Height = 6,
                CornerRadius = new System.Windows.CornerRadius(2),
                Margin = new System.Windows.Thickness(0, 0, 2, 0),
                Background = met[i] == 1 ? levelMetBrush : met[i] == 2 ? levelWaitBrush : metFill,
                ToolTip = metLabels[i] + (met[i] == 1 ? " met" : met[i] == 2 ? " in progress" : " not yet")
            };
            dots.Children.Add(dot);
        }

        engine.Children.Add(dots);

        // Both values are floored at 1, so a zero day count cannot divide by zero and a run before
        // its first day still reads day 1.
        var dayNumber = Math.Max(1, r.DayNumber(_now));
        var dayCount = Math.Max(1, r.DayCount);
        // A day is a session for stocks and a clock day for crypto; the
        // arc tracks day N of the window.
        var dayUnit = r.IsCrypto ? "day" : "session";
        // Example: day 3 of 5 gives 0.6 and a 32.4 wide fill in the 54 wide arc; a day number past
        // the count is clamped to a full arc.
        var fraction = Math.Clamp((double)dayNumber / dayCount, 0, 1);
        var arc = new System.Windows.Controls.Border
        {
            Width = 54,
            Height = 5,
            CornerRadius = new System.Windows.CornerRadius(3),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Background = metFill,
            ClipToBounds = true,
            Margin = new System.Windows.Thickness(0, 0, 5, 0)
        };
        // The arc fill uses the day bar color while PIN and the build color otherwise.
        var arcFill = new System.Windows.Controls.Border
        {
            Width = 54 * fraction,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            CornerRadius = new System.Windows.CornerRadius(3),
            Background = pin ? Hex(_style.SwingDayBar, "#5A55D6") : levelMet
        };
        arc.Child = arcFill;
        engine.Children.Add(arc);
        // Reads, for example, "build session 2 of 5" for a stock still building, or "day 4 of 7"
        // for a PIN crypto run.
        engine.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = (pin ? "" : "build ") + dayUnit + " " + dayNumber + " of " + dayCount,
            FontSize = 11,
            Foreground = muted,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        left.Children.Add(engine);

        // While PIN, a strip shows the entry, target and fail lines with a
        // dot on the current price.
        if (pin && r.Entry is { } sEntry && r.Target is { } sTarget
            && r.Fail is { } sFail && sTarget != sFail)
        {
            // Without a last price, the dot sits on the entry line. The caller's check that target
            // differs from fail keeps Strip's range from being zero.
            left.Children.Add(Strip(sEntry, sTarget, sFail, r.Last ?? sEntry, ink));
        }

        // Right: live move + pill over the time-left column.
        var right = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        // PIN rows get a filled pill; building rows get an outlined pill with the level text.
        right.Children.Add(pin ? Pill("PIN", Hex(_style.PinColor, "#F2C94C"), true) : Pill(BuildPillText(r), levelMet, false));

        var move = new System.Windows.Controls.TextBlock
        {
            FontSize = 12,
            FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(0, 2, 0, 0)
        };
        // Example: entry 50 and last 53 give (53 / 50 - 1) * 100 = 6, shown in the up color. A
        // missing or non-positive entry falls back to showing the last price in the main ink.
        if (pin && r.Entry is { } entry && entry > 0 && r.Last is { } last)
        {
            var pct = (last / entry - 1m) * 100m;
            move.Text = SwingChart.Pct(pct);
            move.Foreground = pct >= 0 ? up : down;
        }
        else
        {
            move.Text = SwingChart.Money(r.Last);
            move.Foreground = ink;
        }

        right.Children.Add(move);
        // Time left is formatted by SwingClock.Left, the same text that feeds the fingerprint.
        right.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = SwingClock.Left(r.TimeLeft(_now)),
            FontSize = 10.5,
            Foreground = muted,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        });

        // Columns: 0 holds the tile, 1 the title and engine, 2 the pill and prices, and 3 the
        // share slot.
        var tile = Tile(cube, r);
        System.Windows.Controls.Grid.SetColumn(tile, 0);
        System.Windows.Controls.Grid.SetColumn(left, 1);
        System.Windows.Controls.Grid.SetColumn(right, 2);
        row.Children.Add(tile);
        row.Children.Add(left);
        row.Children.Add(right);
        var shareCell = ShareSlot(r);
        System.Windows.Controls.Grid.SetColumn(shareCell, 3);
        row.Children.Add(shareCell);

        // With hover details on, the whole row carries the Tip text, and BoardTips later wraps it
        // in a themed ToolTip.
        if (_style.HoverDetails)
        {
            row.ToolTip = Tip(cube, r);
        }

        return row;
    }

    /// <summary>The share slot for a row; an empty fixed box when the swing can't be shared.</summary>
    private FrameworkElement ShareSlot(SwingRun r)
    {
        var muted = Muted();
        // SwingPost.CanShare decides from the status alone.
        if (!SwingPost.CanShare(r.Status))
        {
            return ShareButton.Build(ShareButton.Kind.None, muted, null, null);
        }

        // HITs go to #Swings; MISS and EXP go to #Help.
        var hit = r.Status == SwingStatus.Hit;
        var thread = hit ? "#Swings" : "#Help";
        // The lookup uses ShareMarks.SwingKey of the run key, the same value the fingerprint
        // reads. Posting therefore changes the fingerprint, and the row rebuilds into the done
        // state.
        var shared = SharedAt?.Invoke(ShareMarks.SwingKey(r.Key));
        // Once shared, the button shows a done state with the post time in local h:mm tt and no
        // click action. Before that, the HIT and help buttons raise ShareRequested with the run.
        return shared is { } at
            ? ShareButton.Build(
                ShareButton.Kind.Done,
                muted,
                "Posted to " + thread + " at " +
                    at.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture),
                null)
            : ShareButton.Build(
                hit ? ShareButton.Kind.Hit : ShareButton.Kind.Help,
                hit ? Hex(_style.HitColor, "#3DDC84") : ShareButton.HelpBrush(),
                hit
                    ? "Share this HIT to #Swings"
                    : "Ask #Help about this " +
                      (r.Status == SwingStatus.Miss ? "MISS" : "EXP (target not reached in time)"),
                () => ShareRequested?.Invoke(r));
    }

    /// <summary>Range strip: target and fail zones either side of the entry line, with a dot on the current price.</summary>
    private System.Windows.FrameworkElement Strip(
        decimal entry, decimal target, decimal fail, decimal now, System.Windows.Media.Brush ink)
    {
        // Precondition: target and fail differ, so hi - lo is never zero.
        var lo = Math.Min(target, fail);
        var hi = Math.Max(target, fail);
        const double width = 96;
        // Pos maps a price linearly onto 0..96 between the lower and the higher of target and
        // fail, clamping prices outside that range. Example: fail 95, target 110 and entry 100
        // give Pos(100) = 96 * 5 / 15 = 32.
        double Pos(decimal p) => width * Math.Clamp((double)((p - lo) / (hi - lo)), 0, 1);
        // invert is true when fail lies above target; it swaps which brush fills the left segment
        // and which fills the right.
        var invert = fail > target;
        var entryPos = Pos(entry);

        var strip = new System.Windows.Controls.Canvas
        {
            Width = width,
            Height = 10,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };

        var targetFill = Hex(_style.SwingStripFail, "#F0A860");
        var failFill = Hex(_style.SwingStripTarget, "#8F8FFF");
        // The left segment spans from 0 to the entry position and the right one from the entry
        // position to the full width.
        var gold = new System.Windows.Controls.Border
        {
            Width = Math.Max(0, entryPos),
            Height = 6,
            CornerRadius = new System.Windows.CornerRadius(3, 0, 0, 3),
            Background = invert ? failFill : targetFill,
            Opacity = 0.75
        };
        var violet = new System.Windows.Controls.Border
        {
            Width = Math.Max(0, width - entryPos),
            Height = 6,
            CornerRadius = new System.Windows.CornerRadius(0, 3, 3, 0),
            Background = invert ? targetFill : failFill,
            Opacity = 0.45
        };
        System.Windows.Controls.Canvas.SetTop(gold, 2);
        System.Windows.Controls.Canvas.SetTop(violet, 2);
        System.Windows.Controls.Canvas.SetLeft(violet, entryPos);
        strip.Children.Add(gold);
        strip.Children.Add(violet);

        var line = new System.Windows.Controls.Border
        {
            Width = 2,
            Height = 10,
            Background = ink,
            Opacity = 0.5
        };
        // The 2 wide entry line is centred on entryPos and kept inside the strip.
        System.Windows.Controls.Canvas.SetLeft(line, Math.Clamp(entryPos - 1, 0, width - 2));
        strip.Children.Add(line);

        var dot = new System.Windows.Shapes.Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = ink,
            Stroke = System.Windows.Media.Brushes.White,
            StrokeThickness = 2
        };
        // The 10 wide dot is centred on the current price and may overhang by 2 units at either
        // end. Continuing the example, now 105 gives Pos 64 and a left of 59; now 120 clamps Pos
        // to 96 and the left to 88.
        System.Windows.Controls.Canvas.SetLeft(dot, Math.Clamp(Pos(now) - 5, -2, width - 8));
        strip.Children.Add(dot);

        // The tooltip lists the prices from fail to target, whichever side of entry each lies on.
        strip.ToolTip = "fail " + SwingChart.Money(fail) + " ← entry " + SwingChart.Money(entry) +
            " → target " + SwingChart.Money(target) + " · now " + SwingChart.Money(now);
        return strip;
    }

    /// <summary>Hover tooltip for a row: the swing in one popup.</summary>
    private string Tip(SwingCube? cube, SwingRun r)
    {
        // The first line is the cube's name and shape, or only the run's stored CubeName when the
        // cube is missing.
        var parts = new List<string>
        {
            (cube?.Name ?? r.CubeName) + (cube is null ? "" : " · " + cube.Shape)
        };

        // Percent of a price against entry, or null when there is no positive entry or no price;
        // entry 200 and target 210 give 5.
        decimal? PctOf(decimal? px) =>
            r.Entry is > 0 and { } e && px is { } p ? (p / e - 1m) * 100m : null;

        // Before an entry is recorded, and when not PIN, the tip explains the window for L3
        // instead of the entry lines.
        if (r.Status != SwingStatus.Pin && r.EntryAt is null)
        {
            parts.Add("L1 met " + SwingChart.When(r.L1At) + " · L3 must happen by " + SwingChart.When(r.WindowEnd) +
                " (" + SwingClock.Left(r.TimeLeft(_now)) + ")");
            parts.Add("Target and fail are set at entry (L3)" +
                (r.Last is { } p0 ? " · now " + SwingChart.Money(p0) : ""));
        }
        else
        {
            parts.Add("Entry " + SwingChart.Money(r.Entry) + " at " + SwingChart.When(r.EntryAt) +
                " · target " + SwingChart.Money(r.Target) + " (" + SwingChart.Pct(PctOf(r.Target)) +
                ") · fail " + SwingChart.Money(r.Fail) + " (" + SwingChart.Pct(PctOf(r.Fail)) + ")");
            // The deadline, day and live price lines are added only while the run is open.
            if (r.IsOpen)
            {
                parts.Add("Deadline " + SwingChart.When(r.Deadline) + " · " +
                    (r.IsCrypto ? "day " : "session ") + Math.Max(1, r.DayNumber(_now)) + " of " +
                    r.DayCount + " · " + SwingClock.Left(r.TimeLeft(_now)));
                parts.Add("Now " + SwingChart.Money(r.Last) + " (" + SwingChart.Pct(PctOf(r.Last)) +
                    ") · best " + SwingChart.Pct(r.BestPct) + " · worst " + SwingChart.Pct(r.WorstPct));
            }
        }

        // Each mark adds its level, its time and, when present, the conditions it met.
        foreach (var m in r.Marks)
        {
            parts.Add(m.Level + " " + SwingChart.When(m.At) + (m.Met.Count > 0 ? ": " + string.Join(", ", m.Met) : ""));
        }

        if (!string.IsNullOrWhiteSpace(r.Note))
        {
            parts.Add(r.Note!);
        }

        // The lines are joined with the platform newline; BoardTips wraps the resulting string
        // later.
        return string.Join(Environment.NewLine, parts);
    }

    /// <summary>Human span: minutes under an hour, hours under a day, else days + hours.</summary>
    private static string SpanText(TimeSpan t)
    {
        // Examples: 20 seconds or any negative span shows "1 min", 45 minutes shows "45 min", 5 h
        // 30 min shows "5h", and 2 days 3 h shows "2d 3h". Values are truncated, not rounded.
        if (t.TotalHours < 1) return Math.Max(1, (int)t.TotalMinutes) + " min";
        if (t.TotalDays < 1) return (int)t.TotalHours + "h";
        return (int)t.TotalDays + "d " + t.Hours + "h";
    }

    private (string Text, System.Windows.Media.Brush Color) ResultPill(SwingRun r)
    {
        // The hit and miss colors are configurable and EXP uses a fixed color; any other status
        // shows N/A in the muted ink.
        var hit = Hex(_style.HitColor, "#3DDC84");
        var miss = Hex(_style.MissColor, "#FF9E9E");
        var exp = Hex("#C9A6FF", "#8B9BB0");
        return r.Status switch
        {
            SwingStatus.Hit => ("HIT", hit),
            SwingStatus.Miss => ("MISS", miss),
            SwingStatus.Exp => ("EXP", exp),
            _ => ("N/A", Muted())
        };
    }

    /// <summary>A Results row: result pill, result date, hold time / reason, move.</summary>
    private System.Windows.FrameworkElement BuildResultRow(SwingCube? cube, SwingRun r)
    {
        var ink = Ink();
        var muted = Muted();
        var up = Hex(_style.MoveUpColor, "#3DDC84");
        var down = Hex(_style.MoveDownColor, "#FF6666");
        var row = RowGrid(r);
        var (pillText, pillColor) = ResultPill(r);

        var left = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 0, 8, 0)
        };
        left.Children.Add(TitleLine(cube, r, ink, muted));

        // Detail by status: HIT shows the time from entry to result, and MISS prefers its note
        // over that hold time. EXP shows its best move, and any other status shows its note or a
        // data-gap message.
        var detail = r.Status switch
        {
            SwingStatus.Hit => r.EntryAt is { } ea && r.ResultAt is { } ra ? "after " + SpanText(ra - ea) : "",
            SwingStatus.Miss => !string.IsNullOrWhiteSpace(r.Note) ? r.Note! : r.EntryAt is { } ea2 && r.ResultAt is { } ra2
                ? "after " + SpanText(ra2 - ea2) : "",
            SwingStatus.Exp => "best " + SwingChart.Pct(r.BestPct),
            _ => r.Note ?? "result can't be told (data gap)"
        };
        // Reads, for example, "HIT <time> · after 5h"; an Unknown run says Unknown instead of its
        // N/A pill text.
        left.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = (r.Status == SwingStatus.Unknown ? "Unknown" : pillText) + " " +
                SwingChart.When(r.ResultAt) +
                (detail.Length > 0 ? " · " + detail : ""),
            FontSize = 11,
            Foreground = muted,
            Margin = new System.Windows.Thickness(0, 3, 0, 0),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
        });

        var right = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        // Only Unknown runs get an outlined pill; resolved runs get a filled one.
        right.Children.Add(Pill(pillText, pillColor, r.Status != SwingStatus.Unknown));
        // The move appears only when the run has a MovePct.
        if (r.MovePct is { } pct)
        {
            right.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = SwingChart.Pct(pct),
                FontSize = 12,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = pct >= 0 ? up : down,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            });
        }

        // Uses the same four-column layout as BuildOpenRow, so open and result rows line up.
        var tile = Tile(cube, r);
        System.Windows.Controls.Grid.SetColumn(tile, 0);
        System.Windows.Controls.Grid.SetColumn(left, 1);
        System.Windows.Controls.Grid.SetColumn(right, 2);
        row.Children.Add(tile);
        row.Children.Add(left);
        row.Children.Add(right);
        var shareCell = ShareSlot(r);
        System.Windows.Controls.Grid.SetColumn(shareCell, 3);
        row.Children.Add(shareCell);

        if (_style.HoverDetails)
        {
            row.ToolTip = Tip(cube, r);
        }

        return row;
    }

    private System.Windows.FrameworkElement BuildTable(
        List<SwingRun> runs, Dictionary<string, SwingCube> cubes)
    {
        var ink = Ink();
        var muted = Muted();
        var up = Hex(_style.MoveUpColor, "#3DDC84");
        var down = Hex(_style.MoveDownColor, "#FF6666");
        var grid = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // row is shared with the local Cell function, which places each element on the current
        // row; it is incremented before each cube's cells.
        var row = 0;

        void Cell(System.Windows.UIElement el, int col)
        {
            System.Windows.Controls.Grid.SetRow(el, row);
            System.Windows.Controls.Grid.SetColumn(el, col);
            grid.Children.Add(el);
        }

        // The header row sits at index 0.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Cell(Text("Cube", muted), 0);
        Cell(Text("Hit rate", muted, alignRight: true), 1);
        Cell(Text("Avg", muted, alignRight: true), 2);
        Cell(Text("Runs", muted, alignRight: true), 3);

        // One line per cube id, grouped case-insensitively, in the order each cube first appears
        // among the runs.
        foreach (var byCube in runs.GroupBy(r => r.CubeId, StringComparer.OrdinalIgnoreCase))
        {
            row++;
            var cubeRuns = byCube.ToList();
            cubes.TryGetValue(byCube.Key, out var cube);
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A cube missing from the book shows the first run's CubeName.
            var name = cube?.Name ?? cubeRuns[0].CubeName;
            Cell(Text((string.IsNullOrEmpty(cube?.Glyph) ? "🗓" : cube!.Glyph) + " " + name, ink), 0);

            var hits = cubeRuns.Count(r => r.Status == SwingStatus.Hit);
            var misses = cubeRuns.Count(r => r.Status == SwingStatus.Miss);
            // EXP and unknown runs are left out of the rate. Example: 3 hits and 1 miss give 75
            // percent, shown in the up color with "(3 of 4)"; 1 hit and 2 misses give 33 percent
            // in the main ink.
            var scored = hits + misses;
            if (scored > 0)
            {
                var rate = (int)Math.Round(100.0 * hits / scored);
                var block = Text("", ink, alignRight: true);
                block.Inlines.Add(new System.Windows.Documents.Bold(new System.Windows.Documents.Run(rate + "%"))
                {
                    Foreground = rate >= 50 ? up : ink
                });
                block.Inlines.Add(new System.Windows.Documents.Run(" (" + hits + " of " + scored + ")")
                {
                    Foreground = muted
                });
                Cell(block, 1);
            }
            else
            {
                // A cube with no HIT or MISS in the window shows a dash.
                Cell(Text("—", muted, alignRight: true), 1);
            }

            // The average covers runs flagged IsResult that have a move, whatever their status;
            // the Runs column below counts every run in the group.
            var moves = cubeRuns.Where(r => r.IsResult && r.MovePct != null)
                .Select(r => r.MovePct!.Value).ToList();
            if (moves.Count > 0)
            {
                var avg = moves.Average();
                Cell(Text(SwingChart.Pct(avg), avg >= 0 ? up : down, alignRight: true), 2);
            }
            else
            {
                Cell(Text("—", muted, alignRight: true), 2);
            }

            Cell(Text(cubeRuns.Count.ToString(CultureInfo.InvariantCulture), ink, alignRight: true), 3);
        }

        // The line under the table uses the theme's card border, or dim gray when the theme lacks
        // one.
        var border = TryFindResource("Brush.CardBorder") as System.Windows.Media.Brush
            ?? System.Windows.Media.Brushes.DimGray;
        return new Border
        {
            BorderBrush = border,
            BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
            Padding = new System.Windows.Thickness(2, 0, 2, 4),
            Margin = new System.Windows.Thickness(0, 0, 0, 4),
            Child = grid
        };
    }

    /// <summary>
    /// The panel under an expanded row: a mini 4H chart of the matching
    /// swing, timeline and mark list, and the row's actions.
    /// </summary>
    private System.Windows.FrameworkElement DetailPanel(SwingCube? cube, SwingRun r)
    {
        // Indented 30 units so the panel starts under the content column, past the tile.
        var panel = new System.Windows.Controls.StackPanel
        {
            Margin = new System.Windows.Thickness(30, 0, 0, 8)
        };
        var ink = Ink();
        var muted = Muted();
        // The chart is scaled uniformly to at most 220 units tall; a null series from SeriesFor is
        // passed on to SwingChart.Build as it is.
        panel.Children.Add(new System.Windows.Controls.Viewbox
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            StretchDirection = System.Windows.Controls.StretchDirection.Both,
            MaxHeight = 220,
            Child = SwingChart.Build(
                r, SeriesFor?.Invoke(r.Symbol), _style, ink, muted, _now),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        });

        var meta = new System.Windows.Controls.WrapPanel
        {
            Margin = new System.Windows.Thickness(0, 4, 0, 0)
        };

        void Add(string text)
        {
            meta.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 11,
                Foreground = muted,
                Margin = new System.Windows.Thickness(0, 0, 10, 0)
            });
        }

        // The span line appears only when SwingChart.StartOf yields a start. Closed runs end at
        // SwingChart.EndOf, and open ones end at "now".
        if (SwingChart.StartOf(r) is { } start)
        {
            Add("4H candles · " + start.ToLocalTime().ToString("MMM d", CultureInfo.InvariantCulture) +
                " → " + (r.IsOpen ? "now" : SwingChart.EndOf(r, _now).ToLocalTime().ToString("MMM d", CultureInfo.InvariantCulture)));
        }

        // Marks show as their level and weekday; the entry time, when known, is added after the
        // whole list.
        var marks = r.Marks.Select(m =>
            m.Level + " " + m.At.ToLocalTime().ToString("ddd", CultureInfo.InvariantCulture)).ToList();
        if (marks.Count > 0)
        {
            Add(string.Join(" · ", marks) +
                (r.EntryAt is { } entryAt ? " " + entryAt.ToLocalTime().ToString("h:mm tt", CultureInfo.InvariantCulture) : ""));
        }

        // Shown when either extreme exists; SwingChart.Pct formats the one that is missing.
        if (r.BestPct != null || r.WorstPct != null)
        {
            Add("best " + SwingChart.Pct(r.BestPct) + " · worst " + SwingChart.Pct(r.WorstPct));
        }

        if (!string.IsNullOrWhiteSpace(r.Note))
        {
            Add(r.Note!);
        }

        panel.Children.Add(meta);

        var actions = new System.Windows.Controls.WrapPanel
        {
            Margin = new System.Windows.Thickness(0, 6, 0, 0)
        };

        System.Windows.Controls.Button Act(string text, string tip, Action click)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = text,
                FontSize = 11.5,
                Padding = new System.Windows.Thickness(9, 2, 9, 2),
                Margin = new System.Windows.Thickness(0, 0, 6, 4),
                ToolTip = tip
            };
            // SetResourceReference keeps the button on the theme's SecondaryButton style when the
            // theme changes.
            button.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "SecondaryButton");
            button.Click += (_, e) =>
            {
                // Marks Click handled so ancestors listening for Click do not also react.
                e.Handled = true;
                click();
            };
            return button;
        }

        actions.Children.Add(Act("Open card", "Show " + Display(r) + " on the dashboard", () => SymbolClicked?.Invoke(r.Symbol)));
        // Add position and Dismiss are offered only for open runs, and Share this HIT only for HIT
        // runs.
        if (r.IsOpen)
        {
            actions.Children.Add(Act("Add position", "Open a paper position for " + Display(r), () => AddPositionRequested?.Invoke(r)));
        }

        actions.Children.Add(Act("Ask for guidance", "Post this swing to #Help with your question", () => HelpRequested?.Invoke(r)));
        if (r.Status == SwingStatus.Hit)
        {
            actions.Children.Add(Act("Share this HIT", "Share this HIT to #Swings with a tip", () => ShareRequested?.Invoke(r)));
        }

        actions.Children.Add(Act("⤢ Larger", "Open the share card for this swing in its own window",
            () => OpenLarger(cube, r)));
        if (r.IsOpen)
        {
            actions.Children.Add(Act("Dismiss", "Hide this swing (it is logged as dismissed)", () =>
            {
                // The message adds the cool-down note only when the cube is known and does not
                // rearm.
                if (System.Windows.MessageBox.Show(
                        "Dismiss " + Display(r) + " · " + (cube?.Name ?? r.CubeName) + "?" +
                        "\n\nIt stops showing and isn't scored." +
                        (cube is { Rearm: false }
                            ? " The cube waits its cool-down before it watches " + Display(r) + " again."
                            : ""),
                        "Swings",
                        System.Windows.MessageBoxButton.OKCancel,
                        System.Windows.MessageBoxImage.Question) ==
                    System.Windows.MessageBoxResult.OK)
                {
                    // The key leaves _open before the event, so the run starts collapsed if it is
                    // listed again.
                    _open.Remove(r.Key);
                    DismissRequested?.Invoke(r);
                }
            }));
        }

        panel.Children.Add(actions);

        return panel;
    }

    /// <summary>
    /// At most one larger card window is open at a time.
    /// </summary>
    private Window? _larger;

    private void OpenLarger(SwingCube? cube, SwingRun r)
    {
        // Opening another card closes the previous one first.
        _larger?.Close();
        var actions = new List<(string Text, string Tip, bool Primary, Action Click)>();
        // Guidance is offered once the run has marks or an L1 time, and it is the primary action
        // for anything but a HIT.
        var hasHelp = r.Marks.Count > 0 || r.L1At != null;
        if (hasHelp)
        {
            actions.Add(("Ask for guidance", "Post this card to #Help with your question", r.Status != SwingStatus.Hit,
                () => HelpRequested?.Invoke(r)));
        }

        if (r.Status == SwingStatus.Hit)
        {
            actions.Add(("Share this HIT", "Share this HIT to #Swings with a tip", true,
                () => ShareRequested?.Invoke(r)));
        }
        else if (r.Status is SwingStatus.Miss or SwingStatus.Exp && !hasHelp)
        {
            // MISS and EXP runs with no marks and no L1 time get a primary Ask #Help action. It
            // raises ShareRequested, the same event as ShareSlot's help button.
            actions.Add(("Ask #Help", "Ask #Help about this " + (r.Status == SwingStatus.Miss ? "MISS" : "EXP"),
                true, () => ShareRequested?.Invoke(r)));
        }

        // The series and the style are passed as delegates, not current values, together with
        // RefreshRows as a callback and the action list.
        var win = SwingCard.ShowLarger(Window.GetWindow(this), cube, r,
            () => SeriesFor?.Invoke(r.Symbol), () => _style, RefreshRows, actions);
        _larger = win;
        win.Closed += (_, _) =>
        {
            // The guard stops a late Closed from an older window from clearing the field after a
            // newer window has replaced it.
            if (ReferenceEquals(_larger, win)) _larger = null;
        };
    }

    // -- the per-row render cache -------------------------------------

    // The last built visual tree of every row, by Results/open key,
    // with the fingerprint of the state that built it. Render rebuilds
    // only rows whose fingerprint moved (or that are new); unchanged
    // rows are reparented into RowHost.
    private readonly Dictionary<string, (string Fp, UIElement El)> _rowCache = new(StringComparer.Ordinal);

    /// <summary>
    /// A small text cell for the results table.
    /// </summary>
    internal static System.Windows.Controls.TextBlock Text(
        string text, System.Windows.Media.Brush brush, bool bold = false, bool alignRight = false) =>
        new()
        {
            Text = text,
            FontSize = 11.5,
            Foreground = brush,
            FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
            Margin = new System.Windows.Thickness(alignRight ? 10 : 0, 2, 0, 2),
            TextAlignment = alignRight ? System.Windows.TextAlignment.Right : System.Windows.TextAlignment.Left,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
        };
}
