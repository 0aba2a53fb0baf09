/*
 * Builds the WPF card for one swing run: a header with a status word and live move, the entry,
 * target and fail numbers, a 4-hour chart, the cube's levels with met chips, the cube's rules, a
 * tinted status banner and a footer. Build resolves every brush first, from a fixed clear palette,
 * from the style's body color, or from app resources with fixed fallbacks. Its nested Row, Mark
 * and Connector helpers then use those same brushes while appending to one StackPanel. ColorToggle
 * draws the two-part colors switch. ShowLarger hosts the card in its own window and rebuilds it
 * through a local Fill each time the toggle flips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTo.Core.Market;
using JalteTo.Core.Swing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The Swings widget card, and its full-size window.
/// </summary>
public static class SwingCard
{
    /// <summary>
    /// Resolved once, when the class is first used. Long, Short and the footer's date range all
    /// convert through this zone, so the "times ET" label is only true when the lookup succeeds.
    /// </summary>
    private static readonly TimeZoneInfo Eastern = FindEastern();

    /// <summary>Default width, and the minimum once the detail window is resized.</summary>
    public const double DefaultWidth = 560;

    /// <summary>Opened up. The 4H chart gets the extra room, not the levels list.</summary>
    public const double LargeWidth = 860;

    /// <summary>
    /// Looks the zone up by its Windows id. When that fails, labels still render, but in the
    /// machine's local zone.
    /// </summary>
    private static TimeZoneInfo FindEastern()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            // Crashing here would take the whole widget sheet down over a display label.
            return TimeZoneInfo.Local;
        }
    }

    /// <summary>
    /// A frozen brush is read-only, so one instance can be shared across many elements. Every brush
    /// this class creates passes through here.
    /// </summary>
    private static SolidColorBrush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Uses the fallback when hex is blank or fails to parse. The fallback itself is parsed without
    /// a guard, so it must always be a valid color string. A given alpha replaces the parsed alpha
    /// and keeps R, G and B; for example, alpha 32 gives a faint tint of the same color.
    /// </summary>
    private static SolidColorBrush Hex(string? hex, string fallback, byte? alpha = null)
    {
        Color c;
        try { c = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? fallback : hex)!; }
        catch (FormatException) { c = (Color)ColorConverter.ConvertFromString(fallback)!; }
        if (alpha is { } a) c = Color.FromArgb(a, c.R, c.G, c.B);
        return Freeze(c);
    }

    /// <summary>
    /// Returns null rather than a fallback on blank or malformed input, so callers can chain ?? to
    /// the next color source.
    /// </summary>
    private static SolidColorBrush? TryHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try { return Freeze((Color)ColorConverter.ConvertFromString(hex)!); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Keeps a solid brush's RGB and swaps in the given alpha. Any other kind of brush becomes gray
    /// at that alpha. For example, Alpha(ink, 168) is the ink at about 66% opacity.
    /// </summary>
    private static SolidColorBrush Alpha(Brush b, byte a)
    {
        var c = (b as SolidColorBrush)?.Color ?? Colors.Gray;
        return Freeze(Color.FromArgb(a, c.R, c.G, c.B));
    }

    /// <summary>
    /// Computes the sRGB relative luminance (the WCAG weighting of linearized channels) and picks
    /// dark ink above 0.4, light ink otherwise. White gives luminance 1 and so dark ink. A
    /// near-black background gives close to 0 and so light ink.
    /// </summary>
    private static Color ReadableInk(Color c)
    {
        // Undoes the sRGB gamma curve. Very small channel values use the linear segment and the
        // rest use the power curve.
        static double Lin(byte v)
        {
            double x = v / 255.0;
            return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
        }

        double lum = 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
        return lum > 0.4 ? Color.FromRgb(0x1C, 0x1C, 0x14) : Color.FromRgb(0xE8, 0xEE, 0xF5);
    }

    /// <summary>
    /// Yields null when there is no current Application, the key isn't found, or the resource isn't
    /// a Brush. Callers fall back to fixed colors in each of those cases.
    /// </summary>
    private static Brush? AppBrush(string key) => Application.Current?.TryFindResource(key) as Brush;

    /// <summary>
    /// Day name, month, day and 12-hour time, formatted with the invariant culture so names stay
    /// English whatever the user's locale. A null time shows a dash.
    /// </summary>
    private static string Long(DateTimeOffset? t) => t is { } v
        ? TimeZoneInfo.ConvertTime(v, Eastern).ToString("ddd MMM d h:mm tt", CultureInfo.InvariantCulture)
        : "—";

    /// <summary>
    /// Same as Long without the month and day, for times that sit close to now.
    /// </summary>
    private static string Short(DateTimeOffset? t) => t is { } v
        ? TimeZoneInfo.ConvertTime(v, Eastern).ToString("ddd h:mm tt", CultureInfo.InvariantCulture)
        : "—";

    /// <summary>
    /// Truncates, never rounds. A negative span clamps to zero. Under an hour shows minutes with a
    /// floor of 1, so 20 seconds reads "1 min". 5h40m reads "5h", and 2 days 3h50m reads "2d 3h".
    /// </summary>
    public static string Span(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        if (t.TotalHours < 1) return Math.Max(1, (int)t.TotalMinutes) + " min";
        if (t.TotalDays < 1) return (int)t.TotalHours + "h";
        return (int)t.TotalDays + "d " + t.Hours + "h";
    }

    /// <summary>
    /// Always one decimal, and a second only when it isn't zero: 2 gives "2.0" and 1.25 gives
    /// "1.25".
    /// </summary>
    private static string X(decimal v) => v.ToString("0.0#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Where an open run's price sits against its entry right now — the number under the
    /// PIN chip.
    /// </summary>
    private static decimal? MoveOf(SwingRun r)
    {
        // Results and N/A runs use the stored MovePct. A pinned run computes the move live: entry
        // 50 and last 52 give (52/50 − 1) × 100 = 4%. Building runs, or a missing or non-positive
        // price, give null, and then the header shows no percent.
        if (r.IsResult || r.Status == SwingStatus.NotApplicable) return r.MovePct;
        return r.Status == SwingStatus.Pinned && r.Entry is > 0 and var en
            && r.Last is > 0 and var la
                ? (la / en - 1m) * 100m : null;
    }

    /// <summary>
    /// Building, and any status not listed, falls to the last arm. In phase L2 with NeedHits above
    /// zero it shows best versus needed hits, for example "L2 2/3".
    /// </summary>
    private static string StatusWord(SwingRun r) => r.Status switch
    {
        SwingStatus.Hit => "HIT",
        SwingStatus.Missed => "MISS",
        SwingStatus.Ended => "EXP",
        SwingStatus.Pinned => "PIN",
        SwingStatus.NotApplicable => "N/A",
        SwingStatus.Expired => "EXPIRED",
        SwingStatus.Dismissed => "DISMISSED",
        // Building
        _ => r.Phase == SwingPhase.L1 ? "L1"
            : r.Phase == SwingPhase.L2 ? (r.NeedHits > 0 ? $"L2 {r.BestSetHits}/{r.NeedHits}" : "L2")
            : "L3",
    };

    // ---------------- card ----------------

    /// <param name="clear">
    /// The "Clear view" look: dark charcoal with high-contrast green/red, under any color scheme.
    /// </param>
    /// <param name="width">
    /// The dashboard sheet uses the default; the detail window uses <see cref="LargeWidth"/>.
    /// </param>
    public static FrameworkElement Build(SwingCube? cube, SwingRun r, SwingSeries series,
        SetupWidgetStyle style, bool clear, DateTimeOffset now, double width = DefaultWidth)
    {
        // Clamps the width to at least 360. The card's padding of 12 and border of 1 on each side
        // take 26, which is why inner is width − 26.
        width = Math.Max(360, width);
        Brush back, line, ink, muted;
        SolidColorBrush met, pctUp, pctDn, metLine, metFill, link;

        // The clear palette overwrites the style's color fields on the clone. The later Hex calls
        // then read them exactly as they read scheme colors.
        if (clear)
        {
            style = style.Clone();
            style.ConvMetFont = "#2EE6C5";
            style.SwingBuild = "#2EE6C5";
            style.ConvWaitFont = "#F2C94C";
            style.MoveUpColor = "#5FE0A0";
            style.MoveDownColor = "#FF8A8A";
            style.HitColor = "#5FE0A0";
            style.MissColor = "#FF8A8A";
            style.PinColor = "#F2C94C";
            ink = Freeze(Color.FromRgb(0xE8, 0xEE, 0xF5));
            muted = Freeze(Color.FromRgb(0x8B, 0x9B, 0xB0));
            line = Freeze(Color.FromRgb(0x2A, 0x3A, 0x44));
            // Shares the background used by ConvergenceCard, so both cards look the same in clear
            // view.
            back = ConvergenceCard.ClearBack;
        }
        else
        {
            // The ticker card's own colors. The fallbacks are the dark scheme's, so nothing
            // resolves to black on white when a theme doesn't define them.
            var body = style.HeaderMatchTop ? null : TryHex(style.BodyBackground);
            if (body is not null)
            {
                back = body;
                // One direction, not three: the ink is derived from the background. See ReadableInk.
                var readable = Freeze(ReadableInk(body.Color));
                // A chosen font color still wins; the derived ink decides what separates the
                // sections and what the notes sit on.
                ink = TryHex(style.FontColor) ?? readable;
                // Muted and line come from the derived ink, not from the chosen font color, so
                // they stay readable on this background whatever the font color is.
                muted = Alpha(readable, 168);
                line = Alpha(readable, 56);
            }
            else
            {
                // Each brush tries an app resource first and then a fixed color, independently of
                // the others.
                back = AppBrush("Brush.TickerCard") ?? Freeze(Color.FromRgb(0x13, 0x1B, 0x22));
                ink = (TryHex(style.FontColor) ?? AppBrush("Brush.CardInk")) ?? Freeze(Color.FromRgb(0xE8, 0xEE, 0xF5));
                muted = AppBrush("Brush.CardInkMuted") ?? Freeze(Color.FromRgb(0x8B, 0x9B, 0xB0));
                line = AppBrush("Brush.CardBorder") ?? Freeze(Color.FromRgb(0x2A, 0x34, 0x40));
            }
        }

        // Met levels use the convergence color when the scheme asks for it, the swing
        // build color otherwise.
        met = style.SwingLevelsUseConvergence
            ? Hex(style.ConvMetFont, "#3DDC84")
            : Hex(style.SwingBuild, "#7B6CF6");
        // A faint fill and a stronger outline of the met color. Lit chips use them.
        metFill = Alpha(met, 32);
        metLine = Alpha(met, 119);
        pctUp = Hex(style.MoveUpColor, "#3DDC84");
        pctDn = Hex(style.MoveDownColor, "#FF6666");
        link = Hex(style.SwingBuild, "#7B6CF6");
        // Ended has a fixed color. N/A, Expired, Dismissed and any other status use the muted ink.
        Brush statusColor = r.Status switch
        {
            SwingStatus.Hit => Hex(style.HitColor, "#3DDC84"),
            SwingStatus.Missed => Hex(style.MissColor, "#FF9E9E"),
            SwingStatus.Ended => Hex("#C9A6FF", "#C9A6FF"),
            SwingStatus.Pinned => Hex(style.PinColor, "#F2C94C"),
            SwingStatus.Building => Hex(style.SwingBuild, "#7B6CF6"),
            _ => muted,
        };

        double inner = width - 26;
        // Prefers the live cube's name, then the name stored on the run, then "Swing".
        // ShowLarger's window title repeats this chain.
        string name = cube?.Name ?? (r.CubeName.Length > 0 ? r.CubeName : "Swing");
        string glyph = cube?.Glyph is { Length: > 0 } g ? g : "🗓";
        // Crypto counts calendar days and stocks count trading sessions. The word feeds the rules
        // rows and the day counter.
        string unit = r.IsCrypto ? "day" : "session";

        var panel = new StackPanel();

        var header = new DockPanel();
        // The pill is docked right and added before the title, so the title fills the space left
        // over and trims with an ellipsis.
        var pill = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 14, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        pill.Inlines.Add(new Run(StatusWord(r)) { Foreground = statusColor });
        decimal? move = MoveOf(r);
        if (move is { } mv)
        {
            pill.Inlines.Add(new Run(" " + SwingChart.Pct(mv)) { Foreground = mv < 0 ? pctDn : pctUp });
        }
        DockPanel.SetDock(pill, Dock.Right);
        header.Children.Add(pill);
        header.Children.Add(new TextBlock
        {
            Text = $"${r.Symbol} · {glyph} {name}",
            FontWeight = FontWeights.Bold, FontSize = 14, Foreground = ink,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(header);

        // ---------- the numbers ----------
        var nums = new List<string>();
        // A positive Entry means the run has entered. Without one, only the pre-entry lines are
        // shown.
        if (r.Entry is > 0)
        {
            nums.Add($"Entry {SwingChart.Money(r.Entry)} {Long(r.EntryAt)}");
            // The target's distance from entry; for example, entry 100 and target 108 show +8%.
            string tg = $"target {SwingChart.Money(r.Target)} ({SwingChart.Pct(PctFromEntry(r.Target, ref r))})";
            if (r.Status == SwingStatus.Hit) tg += $" reached {Short(r.ResultAt)}";
            nums.Add(tg);
            // A duration appears only for results with both timestamps. Its wording depends on
            // whether the run missed, ended or hit.
            if (r.IsResult && r.EntryAt is { } a1 && r.ResultAt is { } a2)
                nums.Add((r.Status == SwingStatus.Missed ? "stopped after " : r.Status == SwingStatus.Ended ? "ended after " : "after ") + Span(a2 - a1));
            else if (r.Status == SwingStatus.Pinned)
                nums.Add($"deadline {Short(r.Deadline)}");
            var fail = r.FailStart is > 0 ? r.FailStart : r.Fail;   // what the level was when the run started
            // "was" marks a hit's fail level as history. The trailed note appears only when the
            // current Fail differs from the starting one; for example, a start of 95 and a current
            // 98 add ", trailed to" 98.
            nums.Add($"fail {(r.Status == SwingStatus.Hit ? "was " : "")}{SwingChart.Money(fail)} ({SwingChart.Pct(PctFromEntry(fail, ref r))}){(r.Fail is { } cur && fail is { } was && cur != was ? $", trailed to {SwingChart.Money(cur)}" : "")}");
        }
        else
        {
            // Before entry there is no target or fail to show, so these lines show the L1 time and
            // the L3 deadline.
            nums.Add($"L1 met {Long(r.L1At)}");
            nums.Add($"L3 (entry) needed by {Short(r.WindowEnd)}");
            nums.Add("target and fail are set at entry");
        }
        panel.Children.Add(new TextBlock
        {
            Text = string.Join(" · ", nums),
            FontSize = 11.5, Foreground = muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 4),
        });

        // ---------- the run ----------
        panel.Children.Add(Section("THE RUN", "4-hour candles · L1 → " + (r.IsOpen ? "now" : "result"), muted));
        // The chart's height keeps a 200:520 ratio to the inner width. At 560 the inner width is
        // 534, giving 534 × 200 / 520 ≈ 205. At 860 the inner width is 834, giving ≈ 321.
        panel.Children.Add(SwingChart.Build(r, series, style, ink, muted, now, inner, Math.Round(inner * 200d / 520d), true, true));

        // ---------- the levels ----------
        panel.Children.Add(Section("THE CUBE", cube is not null ? "this run painted on" : "cube deleted · levels this run met", muted));

        var levels = new StackPanel();
        // Shared with Row: the first row gets no top margin, divider or padding, and every row
        // after it does.
        bool first = true;

        // One row of the levels list: numbered badge, title and rule, chips, and when.
        void Row(int number, bool isMet, string title, string? rule,
            IReadOnlyList<(string Text, bool On)> chips, string when, bool dim)
        {
            // Three columns: a 24-wide badge, the body filling the rest, and the time text sized
            // to its content.
            var row = new Grid { Margin = new Thickness(0, first ? 0 : 2, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // A met level gets a filled badge, with number ink from ConvergenceChart.TextOn
            // against the met color. An unmet level gets an outlined badge in muted ink.
            var badge = new Border
            {
                Width = 17, Height = 17, CornerRadius = new CornerRadius(8.5),
                VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 1, 0, 0), Background = isMet ? met : Brushes.Transparent,
                BorderBrush = isMet ? met : muted, BorderThickness = new Thickness(isMet ? 0 : 1.5),
                Child = new TextBlock
                {
                    Text = number.ToString(CultureInfo.InvariantCulture), FontSize = 9.5, FontWeight = FontWeights.Bold,
                    Foreground = isMet ? ConvergenceChart.TextOn(met) : muted,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            };

            var body = new StackPanel();
            var titleRun = new TextBlock { FontSize = 12, Foreground = isMet ? met : ink, TextWrapping = TextWrapping.Wrap };
            titleRun.Inlines.Add(new Run((isMet ? "✓ " : "") + title) { FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrEmpty(rule))
                titleRun.Inlines.Add(new Run("  " + rule) { Foreground = muted, FontSize = 11 });
            body.Children.Add(titleRun);

            // Each chip is lit (met fill and outline) or plain (faint outline, text at 75%
            // opacity). The wrap panel flows them onto as many lines as needed.
            var chipWrap = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
            foreach (var (text, on) in chips)
            {
                var chip = new Border
                {
                    Margin = new Thickness(0, 0, 4, 4), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
                    Padding = new Thickness(6, 1, 6, 1),
                    BorderBrush = on ? metLine : Alpha(muted, 96),
                    Background = on ? metFill : Brushes.Transparent,
                };
                chip.Child = new TextBlock
                {
                    Text = text, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                    Foreground = on ? met : ink, Opacity = on ? 1 : 0.75,
                };
                chipWrap.Children.Add(chip);
            }
            body.Children.Add(chipWrap);

            var right = new TextBlock
            {
                Text = when, FontSize = 11, Foreground = muted,
                Margin = new Thickness(8, 1, 0, 0), VerticalAlignment = VerticalAlignment.Top,
            };

            Grid.SetColumn(badge, 0);
            Grid.SetColumn(body, 1);
            Grid.SetColumn(right, 2);
            row.Children.Add(badge);
            row.Children.Add(body);
            row.Children.Add(right);

            // Every row after the first gets a faint top divider. Dimmed rows drop to 0.6 opacity,
            // or to 0.80 in clear view so they stay legible on the dark background.
            levels.Children.Add(new Border
            {
                BorderBrush = first ? Brushes.Transparent : Alpha(muted, 64),
                BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0),
                Padding = new Thickness(0, first ? 0 : 5, 0, 1),
                Opacity = dim ? (clear ? 0.80 : 0.6) : 1,
                Child = row,
            });
            // Connector doesn't touch this flag, so only Row calls decide which row is the first.
            first = false;
        }

        // With the cube present, rows follow the cube's definition and the run's marks decide what
        // is met. Without it, rows come from the marks alone.
        if (cube is not null)
        {
            // L1
            var l1 = Mark("L1");
            // No L1 row when the cube has no Top condition. The row is met, and shows its time,
            // only when the run has an "L1" mark; otherwise it reads "waiting".
            if (cube.Top is { } t)
                Row(1, l1 is not null, "L1 · Start", t.Touch ? "any touch" : null,
                    new[] { (JalteTo.Core.Swing.SwingCatalog.Describe(t), l1 is not null) },
                    l1 is not null ? Short(l1.At) : "waiting", dim: false);

            // Which sets belong to which step, and how the sets are linked.
            var steps = cube.Steps();
            var links = cube.NormLinks();

            // L2
            bool anyOpenMet = false;
            for (int s = 0; s < cube.Sets.Count; s++)
            {
                var set = cube.Sets[s];
                // Null sets and sets with no conditions get no row and no connector.
                if (set?.Conditions is not { Count: > 0 }) continue;

                if (anyOpenMet && s > 0 && s - 1 < links.Count)
                {
                    // "next" reads as THEN; any other link value reads as OR. The bounds check
                    // skips the connector when links is shorter than the list of sets.
                    Connector(links[s - 1] == "next" ? "THEN (NEXT)" : "OR");
                }
                anyOpenMet = true;

                // Finds the step that holds this set and looks for its mark, numbered from 1; for
                // example, a set in the second step looks up "L2·2". A set in no step gets si = −1
                // and no mark.
                int si = steps.FindIndex(st => st.Contains(s));
                var stepMark = si >= 0 ? Mark("L2·" + (si + 1).ToString(CultureInfo.InvariantCulture)) : null;

                // The described condition strings are both the chip text and the keys matched
                // against the mark's Met and the run's Seen.
                var all = set.Conditions.Select(JalteTo.Core.Swing.SwingCatalog.Describe).ToList();

                // The keys the logger actually saw for this set.
                r.Seen.TryGetValue(s, out var seenKeys);

                // A step counts as done only from its stored mark.
                bool stepDone = stepMark is not null
                    && all.Count((string? k) => stepMark.Met.Contains(k)) >= Math.Max(1, set.EffectiveRequired);

                var chips = new List<(string Text, bool On)>();
                foreach (var k in all)
                {
                    // With a mark, a chip lights only if the step is done and the key is in the
                    // mark. Without a mark, keys the logger saw light only while the run is open,
                    // so a closed run shows them all off.
                    bool on = stepMark is not null ? stepDone && stepMark.Met.Contains(k)
                        : seenKeys is not null && seenKeys.Contains(k) && r.IsOpen;
                    chips.Add((k, on));
                }

                bool later = false;
                string when;
                // A mark that exists while this set's own keys fall short reads "not needed" and
                // is dimmed. An open run in L2 on this step reads "working". Anything else reads
                // "not reached", dimmed only once the run is closed.
                if (stepDone && stepMark is not null) when = Short(stepMark.At);
                else if (stepMark is not null) { when = "not needed"; later = true; }
                else if (r.IsOpen && r.Phase == SwingPhase.L2 && r.Step == si) when = "working";
                else { when = "not reached"; later = !r.IsOpen; }

                // For example, three conditions needing two with cumulative counting read "need 2
                // of 3 · adds up". A single condition gets no suffix.
                string rule = $"need {set.EffectiveRequired} of {set.Conditions.Count}" + (set.Conditions.Count > 1 ? (cube.Counting == SwingCounting.Cumulative ? " · adds up" : " · together") : "");
                // Every set row uses badge number 2. The title carries the set's 1-based index.
                Row(2, stepDone, $"L2 · Set {s + 1}", rule, chips, when, later);
            }

            // L3
            var l3 = Mark("L3");
            // The rule text shows whether entry is on any touch or on bar close. When reached, the
            // time is followed by the price if it is positive. The row dims only when L3 wasn't
            // reached and the run is closed.
            if (cube.Bottom is { } b)
            {
                string ruleB = JalteTo.Core.Swing.SwingCatalog.Describe(b);
                Row(3, l3 is not null, "L3 · Entry", b.Touch ? "any touch" : "bar close",
                    new[] { (ruleB, l3 is not null) },
                    l3 is not null ? $"{Short(l3.At)}{(l3.Price is > 0 ? " @ " + SwingChart.Money(l3.Price) : "")}" : "not reached",
                    dim: l3 is null && !r.IsOpen);
            }
        }
        else
        {
            // The cube is gone, so the run's own marks are all there is to show.
            if (r.Marks.Count == 0) levels.Children.Add(new TextBlock { Text = "No levels recorded.", FontSize = 11.5, Foreground = muted });
            // Every mark becomes a met row with all of its keys lit. LevelNumber picks the title,
            // and any number other than 1 or 3 is treated as an L2 step, with "L2·" stripped so
            // "L2·2" reads "L2 · Step 2".
            foreach (var m in r.Marks)
            {
                string title = SwingChart.LevelNumber(m.Level) switch
                {
                    1 => "L1 · Start",
                    3 => "L3 · Entry",
                    _ => "L2 · Step " + m.Level.Replace("L2·", ""),
                };
                var chips = m.Met.Select(t => (t, true)).ToList();
                Row(SwingChart.LevelNumber(m.Level), true, title, null, chips, Short(m.At), dim: false);
            }
        }

        panel.Children.Add(Boxed(levels, line));

        // ---------- the cube that made these calls ----------
        if (cube is not null)
        {
            panel.Children.Add(Section("RULES", null, muted));
            // Any AppliesTo value other than the two single-market ones reads as both markets.
            string appliesTo = cube.AppliesTo == SwingApplies.CryptoOnly ? "Crypto"
                : cube.AppliesTo == SwingApplies.StocksOnly ? "Stocks" : "Crypto + Stocks";
            // In ATR mode, target 2 and fail 1 read "2.0× / 1.0× ATR" plus the timeframe label. In
            // percent mode, 5 and 2.5 read "+5.0% / −2.5%".
            string targets = cube.TargetMode == SwingTargetMode.Atr
                ? $"{X(cube.TargetAtr)}× / {X(cube.FailAtr)}× ATR {SwingTfs.Label(cube.AtrTf)}"
                : $"+{X(cube.TargetPct)}% / −{X(cube.FailPct)}%";
            // The unit word is pluralized unless the count is 1. Crypto adds hours when
            // WindowHours is above zero, for example "L1 → L3 in 2 days 6h".
            string window = $"L1 → L3 in {cube.WindowDays} {unit}{(cube.WindowDays == 1 ? "" : "s")}{(r.IsCrypto && cube.WindowHours > 0 ? $" {cube.WindowHours}h" : "")}";
            string eval = $"{cube.EvalDays} {unit}{(cube.EvalDays == 1 ? "" : "s")}{(r.IsCrypto ? " (clock time)" : " (trading sessions)")}";
            string stop = cube.Stop == SwingStopStyle.Trailing ? $"trails {X(cube.TrailAtr)}× ATR after +{X(cube.TrailAfterAtr)}× ATR" : "fixed fail level";
            // The two-column UniformGrid fills left to right, so these eight pairs make four rows
            // of two. When Rearm is off, the last row shows the cool-down length instead of
            // "watches again".
            var ruleRows = new (string Label, string Value)[]
            {
                ("Direction", cube.Direction == SwingDirection.Down ? "↓ down" : "↑ up"),
                ("Applies to", appliesTo),
                ("Target / fail", targets),
                ("Window", window),
                ("Evaluate for", eval),
                ("Stop", stop),
                ("Counting", cube.Counting == SwingCounting.Cumulative ? "adds up over the step" : "at the same time"),
                ("After a result", !cube.Rearm ? "cool-down " + cube.CooldownDays + " " + unit + (cube.CooldownDays == 1 ? "" : "s") : "watches again"),
            };
            var rulesGrid = new UniformGrid { Columns = 2 };
            foreach (var (ctx, cue) in ruleRows)
            {
                var cell = new TextBlock
                {
                    FontSize = 11.5, Foreground = ink, Margin = new Thickness(0, 1, 10, 1),
                    TextWrapping = TextWrapping.Wrap,
                };
                cell.Inlines.Add(new Run(ctx + "  ") { Foreground = muted });
                cell.Inlines.Add(new Run(cue));
                rulesGrid.Children.Add(cell);
            }
            panel.Children.Add(Boxed(rulesGrid, line));
        }

        // ---------- status and who ----------
        int dayN = Math.Max(1, r.DayNumber(now));
        string dayOf = $"{unit} {dayN} of {Math.Max(1, r.DayCount)}";
        string swings = $"best {SwingChart.Pct(r.BestPct)} · worst {SwingChart.Pct(r.WorstPct)}";
        string reason = string.IsNullOrWhiteSpace(r.Note) ? "" : " · " + r.Note;
        // Pinned uses the live move from MoveOf, not the stored MovePct. Ended leaves out the day
        // counter. Any other status prints its enum name with the note.
        string statusLine = r.Status switch
        {
            SwingStatus.Hit => $"✓ HIT · {swings} · {dayOf}",
            SwingStatus.Missed => $"✕ MISS {SwingChart.Pct(r.MovePct)}{reason} · {swings} · {dayOf}",
            SwingStatus.Ended => $"⏱ EXP · ended {SwingChart.Pct(r.MovePct)} · {swings} · target not reached in time (not a MISS)",
            SwingStatus.Pinned => $"● PIN · now {SwingChart.Pct(move)} · {swings} · {dayOf} · {SwingClock.Left(r.TimeLeft(now))}",
            SwingStatus.Building => $"● Building · {StatusWord(r)} · build {dayOf} · {SwingClock.Left(r.TimeLeft(now))}",
            SwingStatus.NotApplicable => $"? Result can't be told{reason}",
            _ => $"● {r.Status}{reason}",
        };

        // Tints the banner with the status color: the outline at alpha 102 and the fill at alpha
        // 34. A non-solid status brush falls back to gray.
        var c = (statusColor as SolidColorBrush)?.Color ?? Colors.Gray;
        panel.Children.Add(new Border
        {
            Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(9, 6, 9, 6), CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(1),
            BorderBrush = Freeze(Color.FromArgb(102, c.R, c.G, c.B)),
            Background = Freeze(Color.FromArgb(34, c.R, c.G, c.B)),
            Child = new TextBlock { Text = statusLine, FontSize = 12, Foreground = ink, TextWrapping = TextWrapping.Wrap },
        });

        var foot = new DockPanel { Margin = new Thickness(0, 7, 0, 0) };
        // Where the bars came from and the dates they cover, on the right.
        var start = SwingChart.StartOf(r);
        // The end is worked out even when there is no start, but it only appears in the label when
        // a start exists.
        var end = SwingChart.EndOf(r, now);
        string range = "";
        if (start is { } startAt)
        {
            var fromEt = TimeZoneInfo.ConvertTime(startAt, Eastern);
            var toEt = TimeZoneInfo.ConvertTime(end, Eastern);
            // When both ends fall in the same month and year, the month is written once and the
            // end shows only its day. Otherwise both ends carry the month.
            range = fromEt.Month != toEt.Month || fromEt.Year != toEt.Year
                ? fromEt.ToString("MMM d", CultureInfo.InvariantCulture) + "–" + toEt.ToString("MMM d", CultureInfo.InvariantCulture)
                : fromEt.ToString("MMM d", CultureInfo.InvariantCulture) + "–" + toEt.Day.ToString(CultureInfo.InvariantCulture);
        }
        // The data-source name depends on IsCrypto. "times ET" matches the Eastern conversions
        // used for every time on the card.
        var source = new TextBlock
        {
            Text = (r.IsCrypto ? "Coinbase 4H" : "Yahoo 4H") + (range.Length > 0 ? " · " + range : "") + " · times ET",
            FontSize = 10, Foreground = muted,
        };
        DockPanel.SetDock(source, Dock.Right);
        foot.Children.Add(source);
        foot.Children.Add(new TextBlock
        {
            Text = "JalteTo · Swings", FontSize = 10, Foreground = muted,
        });
        panel.Children.Add(foot);

        // The fixed width, together with padding 12 and border 1, matches the inner width that the
        // chart and rows were sized to.
        var card = new Border
        {
            Width = width, Padding = new Thickness(12),
            CornerRadius = new CornerRadius(12),
            Background = back, BorderBrush = line, BorderThickness = new Thickness(1),
            Child = panel,
        };
        card.SnapsToDevicePixels = true;
        return card;

        // ---- local helpers (need the resolved brushes) ----

        decimal? PctFromEntry(decimal? px, ref SwingRun rr) => rr.Entry is > 0 && px is { } v
            ? (v / rr.Entry.Value - 1m) * 100m : null;

        // Matches the level label exactly and with ordinal comparison. If several marks share a
        // label, the first one wins; if none matches, the result is null.
        SwingMark? Mark(string level) => r.Marks.FirstOrDefault(m =>
            string.Equals(m.Level, level, StringComparison.Ordinal));

        // The left margin of 24 equals the badge column, so the connector lines up with the row
        // bodies.
        void Connector(string text) => levels.Children.Add(new TextBlock
        {
            Text = text, FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = link,
            Margin = new Thickness(24, 0, 0, 3),
        });
    }

    /// <summary>
    /// The "Card colors" toggle: scheme colors or the Clear view, with an optional
    /// "Larger" link on the right.
    /// </summary>
    /// <param name="larger">Opens the card full size; no link is shown when null.</param>
    public static FrameworkElement ColorToggle(
        bool              clear,
        Action<bool>      changed,
        Brush             ink,
        Brush             muted,
        Brush             line,
        Action?           larger = null)
    {
        // One pair, shared by both segments.
        var onBrush  = Freeze(Color.FromRgb(0x1F, 0xB8, 0x9D));
        var onInk    = Freeze(Color.FromRgb(0x04, 0x21, 0x1B));

        // Clicking the half that is already active does nothing, since changed runs only when
        // value differs from clear. Marking the event handled stops the click from bubbling to
        // parent handlers.
        Border seg(string text, bool active, string tip, bool value, CornerRadius corner)
        {
            var b = new Border
            {
                Padding         = new Thickness(9, 2, 9, 3),
                CornerRadius    = corner,
                Cursor          = System.Windows.Input.Cursors.Hand,
                ToolTip         = tip,
                Background      = active ? onBrush : Brushes.Transparent,
                Child = new TextBlock
                {
                    Text          = text,
                    FontSize      = 11.5,
                    Foreground    = active ? onInk : ink,
                    FontWeight    = active ? FontWeights.SemiBold : FontWeights.Normal,
                },
            };
            // The whole segment, not just its text — whichever half of the pill was clicked.
            b.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (value != clear) changed(value); };
            return b;
        }

        // LastChildFill is off, so the right-docked link stays at the right edge and the toggle
        // group keeps its natural width.
        var row = new DockPanel
        {
            Margin        = new Thickness(0, 0, 0, 6),
            LastChildFill = false,
        };

        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(new TextBlock
        {
            Text = "Card colors", FontSize = 11.5, Foreground = muted,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        });

        var track = new StackPanel { Orientation = Orientation.Horizontal };
        // The outer corners are rounded and the inner ones are square, so the two segments read as
        // one pill inside the radius-8 border.
        track.Children.Add(seg("Scheme colors", !clear, "Your widget colors (Settings → Color Schemes)", false, new CornerRadius(7, 0, 0, 7)));
        track.Children.Add(seg("Clear view", clear, "Dark, high contrast, whatever the color scheme (remembered, same as Convergence)", true, new CornerRadius(0, 7, 7, 0)));
        left.Children.Add(new Border { BorderBrush = line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = track });

        DockPanel.SetDock(left, Dock.Left);
        row.Children.Add(left);

        // The link appears only when a callback is given. It also marks its click as handled.
        if (larger is not null)
        {
            var link = new TextBlock
            {
                Text = "⤢ Larger", FontSize = 11.5, Foreground = ink, Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Open this card full size in its own window",
            };
            link.MouseLeftButtonUp += (_, e) => { e.Handled = true; larger(); };
            DockPanel.SetDock(link, Dock.Right);
            row.Children.Add(link);
        }

        return row;
    }

    /// <summary>
    /// The same card at <see cref="LargeWidth"/> in its own window, with the Clear toggle
    /// above it and optional action buttons below. Flipping the toggle stores the choice
    /// (<see cref="ConvergenceViewPrefs"/>), rebuilds this window and calls
    /// <paramref name="viewChanged"/>.
    /// </summary>
    public static Window ShowLarger(
        Window                                                           owner,
        SwingCube?                                                       cube,
        SwingRun                                                         r,
        Func<SwingSeries>                                                series,
        Func<SetupWidgetStyle>                                           style,
        Action?                                                          viewChanged = null,
        IReadOnlyList<(string Text, string Tip, bool Primary, Action Run)>? buttons    = null)
    {
        // Both scroll bars are on auto because the card's fixed width of 860 can be wider than the
        // window, which can shrink to 560.
        var host = new ScrollViewer
        {
            VerticalScrollBarVisibility   = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding                       = new Thickness(14, 10, 14, 6),
        };

        // Refilled each time the Clear toggle flips.
        var foot = new DockPanel
        {
            Margin        = new Thickness(14, 4, 14, 12),
            LastChildFill = true,
        };

        // The footer is docked to the bottom and added first. The last child, host, then fills the
        // remaining space.
        var wrapper = new DockPanel();
        DockPanel.SetDock(foot, Dock.Bottom);
        wrapper.Children.Add(foot);
        wrapper.Children.Add(host);

        // The window is owned, kept off the taskbar, and centered on its owner when there is one,
        // or on the screen otherwise.
        var win = new Window
        {
            Title = $"${r.Symbol} · {(cube?.Name ?? (r.CubeName.Length > 0 ? r.CubeName : "Swing"))}",
            Width = 920, Height = 940, MinWidth = DefaultWidth, MinHeight = 420,
            Content = wrapper,
            Owner = owner,
            WindowStartupLocation = owner is not null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            ShowInTaskbar = false,
        };

        // Rebuilds everything from scratch. It reads the stored view choice and calls series() and
        // style() again, so each rebuild sees the latest bars, colors and time.
        void Fill()
        {
            bool clear = ConvergenceViewPrefs.Current.ClearView;
            var card = Build(cube, r, series(), style(), clear, DateTimeOffset.Now, LargeWidth);

            // In scheme mode the window takes the card's background. Clear view uses its own fixed
            // darker color.
            var back = (card as Border)?.Background ?? ConvergenceCard.ClearBack;
            var clearBack = Freeze(Color.FromRgb(0x0D, 0x13, 0x18));
            win.Background = clear ? clearBack : back;

            // Toggle ink is derived from the card's background through InkOf, and muted and line
            // are alpha variants of it.
            var ink   = clear ? Freeze(Color.FromRgb(0xE8, 0xEE, 0xF5)) : InkOf(back);
            var muted = Alpha(ink, 168);
            var line  = Alpha(ink, 68);

            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            // Stores the new choice while keeping the current FitPrice, then calls Fill again,
            // which replaces this toggle and the card, and only then notifies the caller.
            stack.Children.Add(ColorToggle(clear, value =>
            {
                ConvergenceViewPrefs.Set(value, ConvergenceViewPrefs.Current.FitPrice);
                Fill();
                viewChanged?.Invoke();
            }, ink, muted, line));
            stack.Children.Add(card);
            host.Content = stack;

            // The footer is cleared first so a rebuild doesn't stack a second set of buttons and a
            // second note.
            foot.Children.Clear();
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            DockPanel.SetDock(right, Dock.Right);
            // Starts as false and becomes true after each button, so every button after the first
            // gets an 8-wide left gap.
            bool first = false;
            foreach (var (text, tip, primary, click) in buttons ?? Array.Empty<(string, string, bool, Action)>())
            {
                var button = new System.Windows.Controls.Button
                {
                    Content    = text,
                    MinWidth   = 130,
                    Margin     = new Thickness(first ? 8 : 0, 0, 0, 0),
                    ToolTip    = tip,
                };
                // A resource reference, so the PrimaryButton or SecondaryButton style is looked up
                // from resources and follows changes to them.
                button.SetResourceReference(FrameworkElement.StyleProperty,
                    primary ? "PrimaryButton" : "SecondaryButton");
                button.Click += (_, _) => click();
                right.Children.Add(button);
                first = true;
            }
            foot.Children.Add(right);

            // Added after the right-docked buttons, so with LastChildFill on this note takes the
            // remaining width and wraps.
            foot.Children.Add(new TextBlock
            {
                Text = "Members see the card and your note. Chip values and threshold settings aren't shared.",
                Foreground = muted, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
            });
        }

        // Fill runs before Show, so the window opens with its content in place. Show is non-modal,
        // and the window is returned to the caller.
        Fill();
        win.Show();
        return win;
    }

    /// <summary>
    /// Readable ink for the card's own background.
    /// </summary>
    private static Brush InkOf(Brush back)
    {
        // A background that isn't a solid brush gets the default light ink.
        if (back is not SolidColorBrush s) return Freeze(Color.FromRgb(0xE8, 0xEE, 0xF5));
        return Freeze(ReadableInk(s.Color));
    }

    /// <summary>
    /// The note is docked right and added before the title, so the title sits on the left and fills
    /// the rest of the row.
    /// </summary>
    private static FrameworkElement Section(string title, string? note, Brush muted)
    {
        var d = new DockPanel { Margin = new Thickness(0, 9, 0, 5) };
        if (note is not null)
        {
            var right = new TextBlock { Text = note, FontSize = 10.5, Foreground = muted };
            DockPanel.SetDock(right, Dock.Right);
            d.Children.Add(right);
        }
        d.Children.Add(new TextBlock { Text = title, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = muted });
        return d;
    }

    /// <summary>
    /// The shared framed box around the levels list and the rules grid. The outline uses the card's
    /// line brush.
    /// </summary>
    private static Border Boxed(UIElement child, Brush line) => new()
    {
        Padding = new Thickness(9, 6, 9, 6), CornerRadius = new CornerRadius(9),
        BorderBrush = line, BorderThickness = new Thickness(1), Child = child,
    };
}
