/*
 * Builds two parts of the commentary settings window in code: the ticker watch table and the
 * streaming-prices group. RenderWatch rebuilds the whole grid from _s.Tickers each time it runs.
 * The reorder and remove buttons change the list and then call RenderWatch again, so the table is
 * never patched in place. Every editor writes straight into its CommentaryTicker or _s through
 * event handlers, so the settings live in the model, not in the controls. In PricesGroup, a local
 * Refresh recomputes the status line whenever the price mode or the consent box changes.
 */
using System.Windows;
using System.Windows.Controls;
using JalteTo.Core.Commentary;
using Microsoft.Win32;

namespace JalteTo.App.Commentary;

public sealed partial class CommentaryWindow : Window
{
    /// <summary>The ticker watch table: rows 1–8 get full play-by-play;
    /// rows 9–12 are fillers that appear in the Spotlight in quiet
    /// moments.</summary>
    private void RenderWatch()
    {
        // Returns a checkbox that starts at y and calls set with the new value on each toggle;
        // there is no binding, so set must write the model itself.
        CheckBox Box(bool y, Action<bool> set)
        {
            var b = new CheckBox { IsChecked = y };
            b.Checked += (_, _) => set(true);
            b.Unchecked += (_, _) => set(false);
            return b;
        }

        // The "of 12" is fixed text here; nothing in this method limits the list to 12.
        _watchCount.Text = _s.Tickers.Count + " of 12 tickers";
        // An empty list shows a placeholder card and returns before any grid is built.
        if (_s.Tickers.Count == 0)
        {
            _watchTable.Content = new Border
            {
                Child = Text("No tickers yet. Click + Add ticker to start.", Muted, 12.5),
                Padding = new Thickness(14, 12, 14, 12),
                BorderBrush = LineBrush, BorderThickness = new(1), CornerRadius = new(8),
                Background = CardBrush
            };
            return;
        }
        // Each entry is one column, and its position in the array is its column index, so the
        // Cell(n, …) calls below depend on this order; the last, empty entry is the column for the
        // move and remove buttons.
        var heads = new[]
        {
            ("Ticker", "The ticker to narrate"),
            ("Name", "What the voices call it (e.g. SpaceX, Nvidia). Blank = the ticker. See Lines → Tickers are said as"),
            ("VWAP", "Price crosses VWAP"),
            ("Day H/L", "New high or low of the day"),
            ("Fast move", "A move of at least this % within these minutes"),
            ("Chips", "Card chips to announce when they turn on"),
            ("PIN", "A setup fires"),
            ("HIT", "A setup reaches its target"),
            ("MISS", "A setup crosses its fail level"),
            ("EXP", "A setup runs out of time"),
            ("Updates", "Halfway, near target, near fail, time running low"),
            ("Build-up", "A setup is one condition away"),
            ("Levels", "A cube starts or reaches a new level"),
            ("Result", "A cube completes, then HIT / MISS / EXP"),
            ("Reset", "A cube times out before completing"),
            ("Gap", "Least time between lines about this ticker"),
            ("", ""),
        };
        var g = new Grid();
        foreach (var _ in heads) g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Row 0 holds the group labels and row 1 the column titles, so ticker rows start at grid
        // row 2.
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var bg = new Border { Background = HeadBrush, CornerRadius = new(8, 8, 0, 0) };
        // The header background is added first and spans both header rows, so later children draw
        // above it.
        Grid.SetRowSpan(bg, 2); Grid.SetColumnSpan(bg, heads.Length); g.Children.Add(bg);
        // The grouped header rows say what each column feeds.
        void Group(int col, int span, string name)
        {
            g.Children.Add(new Border
            {
                Background = HeadBrush, BorderBrush = LineBrush, BorderThickness = new Thickness(0, 0, 0, 1),
                Child = new TextBlock { Text = name, Foreground = Muted, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(10, 5, 10, 5) },
                Tag = col
            });
            // g.Children[^1] is the border that was just added above.
            Grid.SetRow((Border)g.Children[^1], 0); Grid.SetColumn((Border)g.Children[^1], col);
            Grid.SetColumnSpan((Border)g.Children[^1], span);
        }
        // CARD covers columns 2–5 (VWAP to Chips), SETUPS covers 6–11 (PIN to Build-up) and
        // CONVERGENCE covers 12–14 (Levels to Reset); Ticker, Name, Gap and the button column get
        // no group label.
        Group(2, 4, "CARD");
        Group(6, 6, "SETUPS");
        Group(12, 3, "CONVERGENCE");
        for (int c = 0; c < heads.Length; c++)
        {
            var h = new TextBlock { Text = heads[c].Item1, Foreground = Muted, FontSize = 11, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(10, 4, 10, 7), HorizontalAlignment = c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Center,
                ToolTip = heads[c].Item2.Length > 0 ? heads[c].Item2 : null };
            Grid.SetRow(h, 1); Grid.SetColumn(h, c); g.Children.Add(h);
        }
        // row is shared by the DisplayTier and Cell closures; DisplayTier advances it itself,
        // while Cell leaves that to the end of each loop pass.
        int row = 2;
        void DisplayTier(string text)
        {
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var tier = new TextBlock { Text = text, Foreground = Muted, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(10, 8, 10, 4) };
            Grid.SetRow(tier, row); Grid.SetColumnSpan(tier, heads.Length); g.Children.Add(tier);
            row++;
        }
        void Cell(int col, UIElement e)
        {
            Grid.SetRow(e, row); Grid.SetColumn(e, col); g.Children.Add(e);
        }
        // The arrow buttons edit this copy and hand it to ApplyOrderFromScreen; removal works on
        // _s.Tickers directly.
        var order = _s.Tickers.ToList();
        for (int i = 0; i < order.Count; i++)
        {
            var t = order[i];
            // Copied per pass so each button's closure keeps its own row position.
            int index = i;
            // Rows from index 8 on are fillers, and PriorityOnly disables their controls; Ticker,
            // Name, Fast move, PIN, HIT, MISS, Result, Gap and the row buttons stay enabled for
            // them.
            bool filler = i >= 8;
            UIElement PriorityOnly(UIElement e)
            {
                if (filler) e.IsEnabled = false;
                return e;
            }
            // Each tier heading takes its own grid row and appears only if a ticker exists at
            // index 0 or 8.
            if (i == 0) DisplayTier("PRIORITY · rows 1–8 · full play-by-play, the 8 Commentary layout cards");
            else if (i == 8) DisplayTier("FILLERS · rows 9–12 · results and big moves in quiet moments, shown in the Spotlight (slot 6)");
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Zebra striping.
            var stripe = new Border
            {
                Background = row % 2 == 0 ? CardBrush : Frozen("#132028"),
                BorderBrush = LineBrush, BorderThickness = new Thickness(0, 1, 0, 0)
            };
            Grid.SetRow(stripe, row); Grid.SetColumnSpan(stripe, heads.Length);
            g.Children.Add(stripe);
            var ticker = new ComboBox { Width = 96, IsEditable = true, Text = t.Ticker };
            // The dropdown lists the board tickers, but the box is editable, so any text can still
            // be typed.
            foreach (var b in _board) ticker.Items.Add(b);
            // Saved tickers come from the connected feed, so one the board
            // doesn't cover is flagged rather than silently never narrated.
            if (t.Ticker.Length > 0 && !_board.Contains(t.Ticker, StringComparer.OrdinalIgnoreCase))
            {
                ticker.BorderBrush = Frozen("#F2A65A");
                ticker.ToolTip = t.Ticker + " is not on your dashboard board, so commentary can't follow it. Add it to the board (Manage tickers) first.";
            }
            bool replaced = false; // the on-screen list replaced this row
            // Typed text is saved trimmed and upper-cased when focus leaves, unless the replaced
            // flag is set.
            ticker.LostFocus += (_, _) => { if (!replaced) t.Ticker = ticker.Text.Trim().ToUpperInvariant(); };
            // Picking a different ticker from the list calls SwapTickers; if it returns false, the
            // text reverts to the saved ticker.
            ticker.SelectionChanged += (_, _) =>
            {
                // A swap rebuilds the watch table.
                if (ticker.SelectedItem is string picked && picked != t.Ticker)
                    if (!SwapTickers(t, picked)) ticker.Text = t.Ticker;
            };
            Cell(0, ticker);
            var name = Field(120, t.Name);
            name.Height = 26;
            name.ToolTip = "What the voices call " + (t.Ticker.Length > 0 ? t.Ticker : "it") + " (blank = the ticker)";
            // The name is only trimmed, so a blank entry is stored as an empty string.
            name.LostFocus += (_, _) => t.Name = name.Text.Trim();
            Cell(1, name);
            Cell(2, PriorityOnly(Box(t.Vwap, y => t.Vwap = y)));
            Cell(3, PriorityOnly(Box(t.DayHighLow, y => t.DayHighLow = y)));
            // The percent is shown with at most two decimals in the invariant culture; on leaving
            // the field, Pct parses it and falls back to the current value.
            var pct = Field(46, t.BigMovePct.ToString("0.##", Inv));
            pct.Height = 26;
            pct.LostFocus += (_, _) => t.BigMovePct = Pct(pct.Text, t.BigMovePct);
            var move = new StackPanel { Orientation = Orientation.Horizontal };
            // The fast-move checkbox is not wrapped in PriorityOnly, so filler rows can still use
            // it.
            move.Children.Add(Box(t.BigMove, y => t.BigMove = y));
            move.Children.Add(new Border { Width = 6 });
            move.Children.Add(pct);
            move.Children.Add(Text(" % in ", Muted, 11.5));
            move.Children.Add(Pick(Ints(new[] { 2, 5, 10, 15, 30 }), t.BigMoveMinutes, v => t.BigMoveMinutes = v, 56));
            move.Children.Add(Text(" min", Muted, 11.5));
            Cell(4, move);
            var chips = SmallButton(ChipsLabel(t));
            chips.ToolTip = ChipsTip(t);
            chips.MinWidth = 110;
            // PickChips receives the button as well as the ticker.
            chips.Click += (_, _) => PickChips(t, chips);
            Cell(5, PriorityOnly(chips));
            Cell(6, Box(t.Pin, y => t.Pin = y));
            Cell(7, Box(t.Hit, y => t.Hit = y));
            Cell(8, Box(t.Miss, y => t.Miss = y));
            Cell(9, PriorityOnly(Box(t.Exp, y => t.Exp = y)));
            Cell(10, PriorityOnly(Box(t.Milestones, y => t.Milestones = y)));
            Cell(11, PriorityOnly(Box(t.BuildUp, y => t.BuildUp = y)));
            Cell(12, PriorityOnly(Box(t.CubeLevels, y => t.CubeLevels = y)));
            Cell(13, Box(t.CubeComplete, y => t.CubeComplete = y));
            Cell(14, PriorityOnly(Box(t.CubeReset, y => t.CubeReset = y)));
            // If the saved GapSeconds is not one of the Gaps options, the picker starts at 30.
            var gap = Pick(Gaps, Gaps.Any(p => p.Seconds == t.GapSeconds) ? t.GapSeconds : 30, s => t.GapSeconds = s, 84);
            Cell(15, gap);
            var up = SmallButton("▲");
            up.Padding = new Thickness(6, 2, 6, 2);
            // Up is disabled on the first row and down on the last, so the Insert calls below
            // always stay in range.
            up.IsEnabled = i > 0;
            // On row 9, moving up swaps it with row 8, which promotes it into the priority tier.
            up.ToolTip = i == 8 ? "Move into the priority rows (swaps with row " + 8 + ")" : "Move up";
            up.Click += (_, _) =>
            {
                // For example, at index 3 the ticker is removed and reinserted at 2, swapping it
                // with the one above; the new order is then applied and the table rebuilt.
                order.RemoveAt(index); order.Insert(index - 1, t);
                ApplyOrderFromScreen(order);
                RenderWatch();
            };
            var dn = SmallButton("▼");
            dn.Padding = new Thickness(6, 2, 6, 2);
            dn.IsEnabled = i < order.Count - 1;
            dn.ToolTip = "Move down";
            dn.Click += (_, _) =>
            {
                order.RemoveAt(index); order.Insert(index + 1, t);
                ApplyOrderFromScreen(order);
                RenderWatch();
            };
            var rm = SmallButton("✕");
            rm.ToolTip = "Remove " + t.Ticker;
            rm.Click += (_, _) =>
            {
                // Removal writes to _s.Tickers directly rather than to the order copy, then
                // rebuilds.
                _s.Tickers.Remove(t);
                RenderWatch();
            };
            Cell(16, Line(up, dn, rm));
            row++;
        }
        // Replaces whatever the table host showed before with the new bordered grid.
        _watchTable.Content = new Border { Child = g, BorderBrush = LineBrush, BorderThickness = new Thickness(1),
            CornerRadius = new(8), HorizontalAlignment = HorizontalAlignment.Left };
    }

    /// <summary>
    /// A count of 0 gives "Pick chips ▾", 1 gives "1 chip ▾" and 3 gives "3 chips ▾".
    /// </summary>
    private static string ChipsLabel(CommentaryTicker t) => t.Chips.Count == 0 ? "Pick chips ▾" : t.Chips.Count + (t.Chips.Count == 1 ? " chip ▾" : " chips ▾");

    /// <summary>The streaming price controls: mode, the consent checkbox
    /// and a one-line provider notice. Hidden stays the safe default; live
    /// is allowed but never automatic.</summary>
    private Border PricesGroup()
    {
        // Refresh fills this status line in.
        var state = Text("", Muted, 11.5);
        var allow = new CheckBox
        {
            Content = "My data plan allows showing real-time prices publicly (on a stream or recording others will see)",
            IsChecked = _s.LivePricesAllowed,
            Margin = new Thickness(0, 3, 14, 3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Both consent handlers store the choice and then recompute the status line.
        allow.Checked += (_, _) => { _s.LivePricesAllowed = true; Refresh(); };
        allow.Unchecked += (_, _) => { _s.LivePricesAllowed = false; Refresh(); };
        var price = Pick<PriceMode>(new[]
        {
            ("Hidden: no prices, moves in % and words (safe default)", PriceMode.Off),
            ("Delayed 15 min: price panels show 15-minute-old prices", PriceMode.Delayed),
            ("Live: real-time prices (needs the box below)", PriceMode.Live),
        }, _s.Prices, v => { _s.Prices = v; Refresh(); }, 400);
        // The picker and checkbox callbacks call this later; the call near the end of the method
        // sets the first state.
        void Refresh()
        {
            // off means Live is chosen but consent has not been given.
            bool off = _s.Prices == PriceMode.Live && !_s.LivePricesAllowed;
            // The consent box only matters in Live mode, so it is disabled otherwise.
            allow.IsEnabled = _s.Prices == PriceMode.Live;
            // Plain (non-terms) feeds get a blunter line; under these
            // sources no data plan grants broadcast use.
            bool plain = _hub.PriceSource.Contains("Alpaca", StringComparison.OrdinalIgnoreCase)
                || _hub.PriceSource.Contains("Tiingo", StringComparison.OrdinalIgnoreCase)
                || _hub.PriceSource.Contains("IEX", StringComparison.OrdinalIgnoreCase);
            // There are three outcomes: not Live, Live without consent (prices stay hidden) and
            // Live with consent (prices shown). Each has a longer wording when plain is true.
            state.Text = _s.Prices != PriceMode.Live ? (plain
                    ? "✅ Saved settings won't show real-time prices. This feed never allows public broadcast, and JalteTo checks it anyway."
                    : "✅ Saved settings won't show real-time prices.")
                : off ? (plain
                    ? "⚠️ Will stay hidden until you turn the box on (and JalteTo confirms your feed)."
                    : "⚠️ Will stay hidden until you turn the box on.")
                : plain
                    ? "✅ Will show prices on the stream and recordings. This feed never allows public broadcast, so JalteTo hides prices when it can see that."
                    : "⚠️ Will show prices on the stream and recordings (to anyone watching, and in streaming recordings).";
        }
        var source = _hub.PriceSource;
        // The provider note is chosen once, when the group is built, and Refresh does not update
        // it.
        string providerNote = source.Contains("Yahoo", StringComparison.OrdinalIgnoreCase)
            ? "Your board's prices come from Yahoo, which is for personal use. Keep prices Hidden (or Delayed) on public streams."
            : source.Contains("Alpaca", StringComparison.OrdinalIgnoreCase)
                || source.Contains("Tiingo", StringComparison.OrdinalIgnoreCase) || source.Contains("IEX", StringComparison.OrdinalIgnoreCase)
                ? "Your board's prices come from " + source + ". Free real-time plans usually don't allow showing prices publicly; check your plan before choosing Live."
            : source.Length > 0
                ? "Your board's prices come from " + source + ". Check your plan's terms for public display before choosing Live."
                : "Check your data provider's terms for public display before choosing Live.";
        Refresh();
        // Rows with an empty label place the consent box and the status line under the Prices
        // picker.
        return Group("PRICES ON STREAM", Form(
                ("Prices", price),
                ("", allow),
                ("", state),
                ("Data source", Check("Hide the data provider's name on the dashboard while recording (the header source chip shows \"Live data\"; feed notices say \"the data feed\")",
                    _s.HideSourceWhileRecording, v => _s.HideSourceWhileRecording = v))),
            Text(providerNote + " JalteTo can't check your plan; Hidden is always safe. (Not legal advice.)", Muted, 11.5));
    }

    /// <summary>
    /// The tooltip lists one ConvergenceIndicators label per line, one for each chosen chip.
    /// </summary>
    private static string ChipsTip(CommentaryTicker t) =>
        t.Chips.Count > 0 ? string.Join("\n", t.Chips.Select(Core.Market.ConvergenceIndicators.Label))
                          : "No chips: click to pick card chips to announce";
}
