/*
 * Builds a window that measures this PC once it loads and shows how well the stock app and each of
 * three plans fit it. Render rebuilds the whole scrolling body from scratch on every call and
 * reads the shared _pc field. While _pc is null, only the heading and a "Checking…" box appear.
 * Once CheckAsync fills _pc, Render adds hardware tiles, the stock app's verdict with its
 * requirement lines, and one card per plan. PlanFit supplies every verdict and line, and this
 * class only turns Fit values into colours, dots and pills. Choosing a plan is passed back through
 * the optional callback given to the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.App.Commentary;
using JalteTo.App.Services;
using JalteTo.App.Windows;
using JalteTo.Core.Commentary;
using JalteTo.Core.Plans;
using Border = System.Windows.Controls.Border;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;

// The Plans panel. Every plan's requirements checked against this PC,
// each line tinted green/amber/red. Stock JalteTo first, the add-ons
// on top of it.
namespace JalteTo.App.Overlays;

public sealed class PlansWindow : Window
{
    private readonly string _dataRoot;
    private readonly PlayPlan _current;
    /// <summary>
    /// Optional callback run by a card's Choose button; when it is null every Choose button is
    /// disabled.
    /// </summary>
    private readonly Action? _seePlans;
    private readonly StackPanel _body = new() { Margin = new Thickness(22, 18, 22, 22) };
    /// <summary>
    /// Measured hardware, or null while a check is running; Render branches on this to show either
    /// the placeholder or the full panel.
    /// </summary>
    private PcSpecs? _pc;

    public PlansWindow(string dataRoot, PlayPlan current, Action? seePlans, Window owner)
    {
        _dataRoot = dataRoot;
        _current = current;
        _seePlans = seePlans;
        Title = "JalteTo · Plans and your PC";
        // Window is capped at 1220×900 but shrinks to 94% of the work area on smaller screens,
        // e.g. a 1280-wide work area gives about 1203 wide.
        Width = Math.Min(1220, SystemParameters.WorkArea.Width * 0.94);
        Height = Math.Min(900, SystemParameters.WorkArea.Height * 0.94);
        MinWidth = 900; MinHeight = 560;
        Owner = owner;
        WindowStartupLocation = owner is null
            ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner;
        WizardWindow.Apply(this);
        Background = Bg;
        Content = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // The first check starts only after the window is shown, so the Render call below paints
        // the "Checking…" state first.
        Loaded += async (_, _) => await CheckAsync();
        Render();
    }

    private static readonly Brush Ink = Frozen("#E8EEF5"), Soft = Frozen("#C9D6E2"), Muted = Frozen("#8B9BB0");
    private static readonly Brush Edge = Frozen("#1F2E34"), Card = Frozen("#121B20");
    private static readonly Brush Slot = Frozen("#17232A"), Deep = Frozen("#0F181D");
    private static readonly Brush Teal = Frozen("#2EC4B6"), Up = Frozen("#2BD4A4");
    private static readonly Brush Warn = Frozen("#E8B04B"), Down = Frozen("#FF5E6C");
    private static readonly Brush Desk = Frozen("#E8B04B"), Floor = Frozen("#A98BFF");
    private static readonly Brush Bg = Frozen("#0B1115");

    private static SolidColorBrush Frozen(string hex)
    {
        // The hex strings are fixed here, so the cast and null-forgiving operator assume
        // BrushConverter always yields a SolidColorBrush for them.
        var b = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        // A frozen brush can't be changed, and WPF lets it be shared between threads, so one
        // instance serves every element that uses it.
        b.Freeze();
        return b;
    }

    private async System.Threading.Tasks.Task CheckAsync()
    {
        // Clearing _pc and rendering first shows the placeholder again on every recheck, not only
        // on the first load.
        _pc = null;
        Render();
        // The measurement runs on the thread pool so the UI stays responsive, and the await
        // resumes on the UI thread so the Render after it may touch _body. Task.Run unwraps the
        // async lambda, so this awaits the finished PcSpecs.
        _pc = await System.Threading.Tasks.Task.Run(() => SystemCheck.RunAsync(_dataRoot));
        Render();
    }

    private void Render()
    {
        // Everything is rebuilt on each call, so no element survives between the placeholder pass
        // and the result pass.
        _body.Children.Clear();

        _body.Children.Add(T("Plans", Ink, 22, true));
        _body.Children.Add(Wrap(T(
            "Two checks on this PC, nothing sent anywhere: first the JalteTo stock app itself (every " +
            "plan), then each plan's add-on, counted on top of the app because they run at the same time. " +
            "Advice only: every plan can be chosen on any PC.", Muted, 13)));

        var again = new Button
        {
            Content = "↻ Check again",
            Padding = new Thickness(10, 3, 10, 3),
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Each click starts a fresh CheckAsync, which blanks the panel again until the new result
        // arrives.
        again.Click += async (_, _) => await CheckAsync();
        var mine = new DockPanel { LastChildFill = true };
        // The button is added first and docked right, so the title row fills whatever width is
        // left.
        DockPanel.SetDock(again, Dock.Right);
        mine.Children.Add(again);
        mine.Children.Add(Row(T("🖥 Your PC", Ink, 15, true),
            T(_pc is null ? "Checking…" : "Checked just now · nothing leaves this PC", Muted, 12)));

        var grid = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        if (_pc is not null)
            foreach (var el in Tiles(_pc)) grid.Children.Add(el);
        _body.Children.Add(Box(mine, grid));

        // Without results, the sections that depend on the measurement are left out entirely.
        if (_pc is null) return;

        // Stock JalteTo first: every plan is built on it.
        _body.Children.Add(Section("1 · JALTETO STOCK APP · EVERY PLAN"));
        var app = PlanFit.App(_pc);
        var appPan = new StackPanel();
        appPan.Children.Add(Row(T(app.Name, Ink, 15, true), Verdict(app.Fit)));
        appPan.Children.Add(Wrap(T(app.About, Soft, 13)));
        if (app.Note != null) appPan.Children.Add(Wrap(T(app.Note, Muted, 12.5), 6));
        var appGrid = new Grid();
        // The left column holds the description and the right column the requirement lines, split
        // about 1.1:1 with an 18-pixel gap between them.
        appGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) });
        appGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        appGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Passing true adds a fourth column showing the value this PC has, since this section has
        // room for it.
        var appLines = Lines(app.Lines, true);
        Grid.SetColumn(appLines, 2);
        appGrid.Children.Add(appPan);
        appGrid.Children.Add(appLines);
        _body.Children.Add(Box(appGrid));

        _body.Children.Add(Section("2 · PLAN ADD-ONS · ON TOP OF THE APP"));
        var cards = new Grid();
        for (int i = 0; i < 3; i++)
            cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int col = 0;
        foreach (var plan in new[] { PlayPlan.Desk, PlayPlan.Booth, PlayPlan.Floor })
        {
            var card = PlanCard(plan, _pc);
            // Each inner edge gets 7, so neighbouring cards are 14 apart while the outer edges
            // stay flush with the panel.
            card.Margin = new Thickness(col == 0 ? 0 : 7, 0, col == 2 ? 0 : 7, 0);
            Grid.SetColumn(card, col++);
            cards.Children.Add(card);
        }
        _body.Children.Add(cards);

        _body.Children.Add(Wrap(T(
            "Memory is read from Windows; graphics and video memory through DirectX, so cards over " +
            "4 GB read correctly. The numbers are starting points and will be tuned as real use is measured.",
            Muted, 11.5), 14));
    }

    private IEnumerable<UIElement> Tiles(PcSpecs p)
    {
        var g = p.Gpu;
        // Shared-memory graphics show no size; a dedicated card shows its size, e.g. 8.0 gives
        // "8.0 GB"? No: Gb turns it into "8 GB video".
        string gpuMain = g is null ? "None found" : g.Shared ? "Shared memory" : $"{Gb(g.DedicatedGb)} video";
        string gpuSub = g is null ? "" : g.Name +
            (!g.Shared && g.FreeGb is { } f ? $" · {Gb(f)} free now" : "");
        string? others = p.OtherGpus.Count > 0
            ? "Also: " + string.Join(", ", p.OtherGpus.Select(o => o.Name + (o.Integrated ? " (built-in)" : "")))
            : null;

        yield return Tile("MEMORY", Gb(p.RamGb),
            p.RamFreeGb is { } free ? Gb(free) + " free now" : "",
            p.RamGb is { } r ? FitBrush(Grade(r >= 15.5, r >= 7.5)) : Muted);

        yield return Tile("PROCESSOR", p.Cores is int cores ? $"{cores} cores" : "Unknown", p.Cpu,
            p.Cores is { } c ? FitBrush(Grade(c >= 6, c >= 4)) : Muted);

        yield return Tile("GRAPHICS", gpuMain, gpuSub + (others != null ? "\n" + others : ""),
            g == null ? Down : FitBrush(Grade(!g.Shared && g.DedicatedGb >= 7.5, !g.Shared && g.DedicatedGb >= 3.5)),
            g == null ? "" : g.Vendor switch { GpuVendor.Nvidia => "NVIDIA", GpuVendor.Amd => "AMD", GpuVendor.Intel => "Intel", _ => "" });

        yield return Tile("SCREEN", p.ScreenW is int sw ? $"{sw}×{p.ScreenH}" : "Unknown",
            p.SpaceW is int spw
                ? (p.ScreenScalePct is int sc && sc != 100 ? $"{sc}% scale · " : "") + $"{spw}×{p.SpaceH} for the app"
                : "",
            p.SpaceW is int pw ? FitBrush(Grade(pw >= 1600 && p.SpaceH >= 900, pw >= 1280)) : Muted);

        yield return Tile("INTERNET", p.NetMs is int ms ? $"{ms} ms" : "Not measured", "to the quote feed",
            p.NetMs is int ms2 ? FitBrush(Grade(ms2 < 150, ms2 < 400)) : Muted);

        yield return Tile("DISK", $"{Gb(p.DiskFreeGb)} free", "",
            p.DiskFreeGb is { } d ? FitBrush(Grade(d >= 40, d >= 2)) : Muted);

        yield return Tile("ADD-ON TOOLS",
            p.WebView2 != null ? "WebView2 ✓" : "WebView2 –",
            $"Ollama {(p.Ollama == OllamaState.InstalledNotRunning ? "(not running)" : p.Ollama == OllamaState.Running ? "✓" : "–")} · OBS {(p.Obs ? "✓" : "–")}",
            p.WebView2 != null ? Up : Warn);
    }

    private Border PlanCard(PlayPlan plan, PcSpecs pc)
    {
        var res = PlanFit.For(plan, pc);
        // The current plan gets a "YOUR PLAN" chip, a thicker teal border and a disabled button.
        bool current = plan == _current;
        (string price, string tag, Brush acc) = plan switch
        {
            PlayPlan.Desk => ("$29", "PLAY-BY-PLAY", Teal),
            PlayPlan.Booth => ("$49", "PLAY-BY-PLAY (ADVANCED)", Desk),
            _ => ("$79", "PLAY-BY-PLAY (ADVANCED) + CREATOR STUDIO", Floor)
        };

        var inner = new StackPanel();

        // Header: price + name + the chip beside it.
        var head = new DockPanel { LastChildFill = false };
        var key = new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Ink };
        key.Inlines.Add(new Run(price));
        // The "/mo" suffix is a separate Run, so it can be smaller and muted in the same line as
        // the price.
        key.Inlines.Add(new Run("/mo") { FontSize = 12, FontWeight = FontWeights.Normal, Foreground = Muted });
        // The price is docked right before the name is added, which keeps it in the top-right
        // corner even when a chip follows the name.
        DockPanel.SetDock(key, Dock.Right);
        head.Children.Add(key);
        head.Children.Add(T(PlayFeatures.Name(plan), Ink, 20, true));
        if (current)
        {
            var chip = Chip("YOUR PLAN", Teal);
            chip.Margin = new Thickness(8, 4, 0, 0);
            head.Children.Add(chip);
        }
        inner.Children.Add(head);

        var tagC = Chip(tag, acc);
        tagC.Margin = new Thickness(0, 6, 0, 10);
        tagC.HorizontalAlignment = HorizontalAlignment.Left;
        inner.Children.Add(tagC);

        // The PC sentences: stock app first, then the plan's own parts.
        // The plan's own parts only count what runs ON TOP of the app.
        for (int i = 0; i < res.Parts.Count; i++)
        {
            var part = res.Parts[i];
            var piece = new StackPanel();
            piece.Children.Add(Row(T((i == 0 ? "" : "+ ") + part.Name + (i == 0 ? " app" : ""),
                Ink, 13, true), Verdict(part.Fit)));
            piece.Children.Add(Wrap(T(i == 0 ? "From section 1" : part.About, Muted, 12)));
            if (i > 0)
            {
                // The Ollama and OBS badges are added only to parts whose name starts with
                // "Creator Studio", compared ordinally.
                if (part.Name.StartsWith("Creator Studio", StringComparison.Ordinal))
                    piece.Children.Add(Supports());
                // Passing false keeps this narrow card to three columns and moves the measured
                // value into a tooltip.
                piece.Children.Add(Lines(part.Lines, false));
                if (part.Note != null) piece.Children.Add(Wrap(T(part.Note, Warn, 11.5), 4));
            }
            inner.Children.Add(new Border
            {
                Background = i == 0 ? Frozen("#0D1519") : Deep,
                BorderBrush = Edge,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Child = piece
            });
        }

        // This PC: overall verdict and the button.
        var mine = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        mine.Children.Add(new Rectangle { Height = 1, Fill = Edge, Margin = new Thickness(0, 0, 0, 8) });
        mine.Children.Add(Row(T("This PC, all together", Ink, 13, true), Verdict(res.Overall)));
        mine.Children.Add(Wrap(T(res.Why, Muted, 12), 4));
        var choose = new Button
        {
            Content = current ? "Current plan" : "Choose " + PlayFeatures.Name(plan),
            IsEnabled = !current && _seePlans != null,
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 10, 0, 0),
            FontWeight = FontWeights.Bold
        };
        // The click only invokes the callback; this window never changes the plan itself.
        choose.Click += (_, _) => _seePlans?.Invoke();
        mine.Children.Add(choose);

        var body = new DockPanel { LastChildFill = false };
        // The cards share one grid row and stretch to the tallest, so docking the verdict and
        // button to the bottom lines them up across all three cards.
        DockPanel.SetDock(mine, Dock.Bottom);   // the button owns the bottom,
        body.Children.Add(mine);
        DockPanel.SetDock(inner, Dock.Top);     // the sentences own the top,
        body.Children.Add(inner);

        return new Border
        {
            Child = body, Background = Card,
            BorderBrush = current ? Teal : Edge,
            BorderThickness = new Thickness(current ? 1.5 : 1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(16)
        };
    }

    // The tools the add-on works with, each as a small badge.
    private static WrapPanel Supports()
    {
        var row = new WrapPanel { Margin = new Thickness(0, 6, 0, 2) };
        var badges = new[]
        {
            ("🧠", "Supports Ollama", " · AI-written lines on this PC"),
            ("🎥", "Supports OBS", " · record and stream"),
        };
        foreach (var (icon, name, rest) in badges)
        {
            var text = new TextBlock { FontSize = 11.5, Foreground = Soft };
            text.Inlines.Add(new Run(icon + " "));
            text.Inlines.Add(new Run(name) { FontWeight = FontWeights.Bold, Foreground = Ink });
            text.Inlines.Add(new Run(rest) { Foreground = Muted });
            var badge = new Border
            {
                Child = text,
                BorderBrush = Frozen("#2B414B"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(0, 0, 6, 4), Background = Frozen("#122028")
            };
            row.Children.Add(badge);
        }
        return row;
    }

    // ---- little helpers ----------------------------------------------------

    private static string Gb(double? v) => v is null ? "Unknown" : (v >= 10 ? v.Value.ToString("0") : v.Value.ToString("0.#")) + " GB";

    private static TextBlock T(string text, Brush color, double size, bool bold = false) =>
        new() { Text = text, Foreground = color, FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Mutates and returns the same TextBlock, so it can wrap a T call inline; the top margin
    /// defaults to 2.
    /// </summary>
    private static TextBlock Wrap(TextBlock t, double top = 2) { t.TextWrapping = TextWrapping.Wrap; t.Margin = new Thickness(0, top, 0, 0); return t; }

    private static TextBlock Section(string text) =>
        new() { Text = text, Foreground = Teal, FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 22, 0, 8) };

    /// <summary>
    /// Stacks any number of elements inside the standard rounded card with a 14-pixel gap above it.
    /// </summary>
    private static Border Box(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var c in children) panel.Children.Add(c);
        return new Border
        {
            Child = panel, Background = Card, BorderBrush = Edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 14, 0, 0)
        };
    }

    private static DockPanel Row(UIElement left, UIElement right)
    {
        var panel = new DockPanel { LastChildFill = false };
        // Docking the right element before adding the left one is what pins it right while
        // LastChildFill is false.
        DockPanel.SetDock(right, Dock.Right);
        panel.Children.Add(right);
        // Only framework elements can take the 10-pixel gap; other UIElements are added without
        // one.
        if (left is FrameworkElement fe) fe.Margin = new Thickness(0, 0, 10, 0);
        panel.Children.Add(left);
        return panel;
    }

    private static Border Chip(string text, Brush ink) =>
        new()
        {
            Child = new TextBlock { Text = text, Foreground = ink, FontSize = 10.5, FontWeight = FontWeights.Bold },
            BorderBrush = ink, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 1, 7, 1), VerticalAlignment = VerticalAlignment.Center
        };

    private static Border Verdict(Fit f)
    {
        // Good maps to green and Slower to amber; any other Fit value falls through to red. Each
        // wash is a translucent fill behind the bold label.
        var (ink, wash) = f switch
        {
            Fit.Good => (Up, Frozen("#1F2BD4A4")),
            Fit.Slower => (Warn, Frozen("#1FE8B04B")),
            _ => (Down, Frozen("#1FFF5E6C"))
        };
        return new Border
        {
            Child = new TextBlock { Text = PlanFit.Label(f), Foreground = ink, FontSize = 12, FontWeight = FontWeights.Bold },
            Background = wash, CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 1, 8, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static Ellipse Dot(Fit f, bool optional) => new()
    {
        Width = 8, Height = 8, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        Fill = f == Fit.Good ? Up : (f == Fit.Slower || optional) ? Warn : Down
    };

    private static StackPanel Lines(IEnumerable<FitLine> lines, bool showHas)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        foreach (var l in lines)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The fixed 130-pixel fourth column holds this PC's value, right-aligned and trimmed
            // with an ellipsis if it is too long.
            if (showHas) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });

            var dot = Dot(l.Fit, l.Optional);
            var what = T(l.What + (l.Optional ? "" : ""), Soft, 12.5);
            // The requirement name sits in the star column, so it is the part that gets trimmed
            // when the row is tight.
            what.TextTrimming = TextTrimming.CharacterEllipsis;
            var need = T(l.Needs, Muted, 12);
            need.Margin = new Thickness(8, 0, 0, 0);

            Grid.SetColumn(what, 1);
            Grid.SetColumn(need, 2);
            grid.Children.Add(dot);
            grid.Children.Add(what);
            grid.Children.Add(need);

            if (showHas)
            {
                var has = T(l.Has, Ink, 12.5);
                has.TextAlignment = TextAlignment.Right;
                has.HorizontalAlignment = HorizontalAlignment.Right;
                has.TextTrimming = TextTrimming.CharacterEllipsis;
                Grid.SetColumn(has, 3);
                grid.Children.Add(has);
            }
            else grid.ToolTip = "This PC: " + l.Has;
            panel.Children.Add(grid);
        }
        return panel;
    }

    private static Border Tile(string key, string value, string sub, Brush dot, string tag = "")
    {
        // The category row, with the brand of whatever was detected on it.
        var keyRow = new StackPanel { Orientation = Orientation.Horizontal };
        keyRow.Children.Add(new Ellipse
        {
            Width = 8, Height = 8, Fill = dot,
            Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
        });
        keyRow.Children.Add(new TextBlock { Text = key, Foreground = Muted, FontSize = 11, FontWeight = FontWeights.Bold });
        if (tag.Length > 0)
            keyRow.Children.Add(new TextBlock { Text = "  " + tag, Foreground = Soft, FontSize = 11 });
        var panel = new StackPanel();
        panel.Children.Add(keyRow);
        panel.Children.Add(new TextBlock { Text = value, Foreground = Ink, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 0) });
        if (sub.Length > 0)
            panel.Children.Add(new TextBlock { Text = sub, Foreground = Muted, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 190 });
        return new Border
        {
            Child = panel, Background = Slot, BorderBrush = Edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(11, 9, 11, 9),
            Margin = new Thickness(0, 0, 10, 10), Width = 214
        };
    }

    /// <summary>
    /// Anything not Slower or Good, including Fit.No, maps to red.
    /// </summary>
    internal static Brush FitBrush(Fit f) => f == Fit.Slower ? Warn : f == Fit.Good ? Up : Down;
    /// <summary>
    /// The good test wins over the slower one, so callers pass the stricter condition first; e.g.
    /// Grade(false, false) yields Fit.No.
    /// </summary>
    internal static Fit Grade(bool good, bool slower) => good ? Fit.Good : slower ? Fit.Slower : Fit.No;
}
