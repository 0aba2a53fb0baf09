/*
 * Builds the crypto and cycle widgets of a ticker card in code and attaches them next to existing
 * header controls such as ChartButton and TickerCluster. On the crypto side, AddCryptoSection lays
 * out captioned columns of IndicatorBlock items, reusing blocks through the shared _blocks map
 * keyed by item key. Further members build the 24H badge, the MEME chip and the source row, and
 * colour the price chip by its 30-day range. On the cycle side, ApplyCycle calls
 * EnsureCycleButton, then RefreshCycle, which calls PaintCycleChip. ShowCycle refreshes the
 * verdict, then opens a popup that closes on Escape while a window key handler is attached.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.Core.Display;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

public partial class TickerCard : UserControl
{
    /// <summary>One labelled column of the crypto table: a caption chip above a
    /// row of indicator blocks. The caption is returned so it can be restyled.</summary>
    private TextBlock AddCryptoSection(Grid table, int column, string title, int columns,
                                       (string Key, string Text)[] items,
                                       string? titleFill = null, string? titleInk = null)
    {
        // Left alignment keeps each column only as wide as its own content inside the shared
        // table.
        var panel = new StackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        Grid.SetColumn(panel, column);

        var caption = new TextBlock { Text = title, FontSize = 10, FontWeight = FontWeights.SemiBold };
        // An explicit ink is a fixed frozen brush; otherwise the resource reference follows the
        // card's theme brush when that resource changes.
        if (titleInk != null)
            caption.Foreground = CryptoBrush(titleInk);
        else
            caption.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInk");

        // The header is a highlighted chip with the caption inside it.
        var captionChip = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(3, 1, 3, 1),
            Margin = new Thickness(0, 0, 0, 4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Background = titleFill != null
                ? CryptoBrush(titleFill)
                : System.Windows.Media.Brushes.Transparent,
            Child = caption
        };

        // UniformGrid gives every block an equal cell and wraps by Columns, so 5 items with
        // columns 3 form rows of 3 and 2.
        var stripRow = new System.Windows.Controls.Primitives.UniformGrid
        {
            // The strip sits in the shared table. Without this every label is
            // padded to the longest caption in the whole table, which left blank
            // space between the chips and the word they belong to.
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Columns = columns
        };

        foreach (var (key, text) in items)
        {
            IndicatorBlock block;
            // A block already known by this key is reused, so a rebuild keeps whatever it was last
            // set to show and only gets the new label.
            if (_blocks.TryGetValue(key, out block))
            {
                (block.Parent as Panel)?.Children.Remove(block);
                block.SetLabel(text);
            }
            else
            {
                // New blocks start empty, and every key except "VW" gets a tip saying data is
                // still pending.
                block = new IndicatorBlock(text);
                block.SetEmpty();
                if (key != "VW")
                    block.SetTip(text + " · waiting for Coinbase data");
                // Registering the block lets later rebuilds and value updates find it by the same
                // key.
                _blocks[key] = block;
            }
            stripRow.Children.Add(block);
        }

        panel.Children.Add(captionChip);
        panel.Children.Add(stripRow);
        table.Children.Add(panel);

        // The caption is kept in _cryptoTitles so the crypto captions can be restyled together
        // later.
        _cryptoTitles.Add(caption);
        return caption;
    }

    private void BuildCryptoBadge()
    {
        // Built at most once; repeat calls leave the existing badge in place.
        if (_cryptoBadge != null) return;
        _cryptoBadge = new Border
        {
            Background = CryptoBrush("#3B5BA9"), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "24H", FontSize = 9, FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        // The badge starts collapsed and stays hidden in TickerCluster until other code makes it
        // visible.
        ToolTipService.SetInitialShowDelay(_cryptoBadge, 200);
        _cryptoBadge.Visibility = Visibility.Collapsed;
        TickerCluster.Children.Add(_cryptoBadge);
    }

    /// <summary>Paint the price chip by where the last price sits in its
    /// 30-day range. Tones come from the shared price highlights.</summary>
    private void PaintCryptoPriceHighlight(decimal last)
    {
        // Without metrics, both range bounds are passed as null, and PriceHighlights.KeyForRange
        // decides the key from the price alone.
        var key = PriceHighlights.KeyForRange(last, _cryptoMetrics?.Low30, _cryptoMetrics?.High30);
        TryFill(PriceChip, PriceHighlights.FillFor(key), PriceLabel);
        var ink = PriceHighlights.TextFor(key);
        // When the key has no text colour, the label keeps its current foreground.
        if (ink != null) TryInk(PriceLabel, ink);
    }

    /// <summary>Show or hide the MEME chip. Meme coins commonly move 20–50% in
    /// a day, so the chip marks the unit and explains the wider bands.</summary>
    private void ShowMemeBadge(bool show)
    {
        // Once the badge exists, showing or hiding it only flips its visibility.
        if (_memeBadge != null)
        {
            _memeBadge.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            return;
        }
        // No badge is built just to be hidden.
        if (!show) return;

        var parent = ChartButton.Parent as Panel;
        // The badge needs the chart button's panel to sit inside a Grid; if it does not, nothing
        // is built and the next show request tries again.
        if (parent?.Parent is not Grid grid) return;

        _memeBadge = new Border
        {
            Background = CryptoBrush("#3E6B2E"), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1), Margin = new Thickness(0, 2, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = "Meme coin: a token built around a joke, mascot or community, driven by attention and hype."
                + Environment.NewLine + "Moves of 20–50% in a day are common. AT, VO and VR use wider bands on this card.",
            Child = new TextBlock
            {
                Text = "🐸 MEME", FontSize = 9.5, FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        };
        // The badge takes the same grid row as the panel holding the chart button, and its column
        // is left at the default.
        Grid.SetRow(_memeBadge, Grid.GetRow(parent));
        grid.Children.Add(_memeBadge);
    }

    private void BuildCryptoSource()
    {
        // The row field guards the build, so the dot and text are created only once.
        if (_cryptoSourceRow != null) return;
        _cryptoSourceDot = new Ellipse
        {
            Width = 7, Height = 7, Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Fill = CryptoBrush("#8B9BB0")
        };
        _cryptoSourceText = new TextBlock
        {
            FontSize = 10.5, VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        _cryptoSourceText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInkMuted");
        _cryptoSourceRow = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0),
            Background = System.Windows.Media.Brushes.Transparent
        };
        ToolTipService.SetInitialShowDelay(_cryptoSourceRow, 200);
        _cryptoSourceRow.Children.Add(_cryptoSourceDot);
        _cryptoSourceRow.Children.Add(_cryptoSourceText);
        // The row goes first in the chart button's panel. If that button has no panel parent, the
        // row is built but never shown, and the guard stops later calls from retrying.
        if (ChartButton.Parent is Panel host) host.Children.Insert(0, _cryptoSourceRow);
        // Whether the row's tooltip shows follows the dashboard's hover-tooltip setting.
        EnableTip(_cryptoSourceRow, Services.DashboardTheme.ShowHoverTooltips);
    }

    private static System.Windows.Media.SolidColorBrush CryptoBrush(string hex)
    {
        try
        {
            var b = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush immutable, so one instance can be shared without change
            // tracking.
            b.Freeze();
            return b;
        }
        catch (FormatException)
        {
            // Only a bad hex literal belongs here; a range or unsupported-color
            // failure is not a format problem and must not be mislabelled.
            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
        }
    }

    /// <summary>The latest cycle verdict.</summary>
    public CycleVerdict? CycleVerdict => _cycleVerdict;

    /// <summary>Score the cycle read against the current price and repaint
    /// the chip.</summary>
    public CycleVerdict? RefreshCycle()
    {
        // Crypto cards and snapshots without cycle data clear the verdict; the repaint then hides
        // the chip.
        if (IsCrypto || _snap?.Cycle is not { } cycle)
        {
            _cycleVerdict = null;
            PaintCycleChip();
            return null;
        }
        // Today's date comes from SessionSlicePlan.EasternNow rather than the machine's local
        // clock, so near midnight it can differ from the local date.
        var ny = SessionSlicePlan.EasternNow().DateTime;
        var today = DateOnly.FromDateTime(ny);
        _cycleVerdict = CycleScore.Compute(cycle, LastPrice, _snap.EarningsDate, today, MarketMood.ChangePct);
        PaintCycleChip();
        return _cycleVerdict;
    }

    /// <summary>This session's low and high from the prepared bars.</summary>
    private (decimal? Low, decimal? High) CycleSessionRange()
    {
        // With no prepared bars both ends are null; Min on an empty sequence would throw. Bars
        // with lows 10 and 9.5 and highs 11 and 10.8 give (9.5, 11).
        if (_sessionPrepared.Count == 0) return (null, null);
        return (_sessionPrepared.Min(b => b.Low), _sessionPrepared.Max(b => b.High));
    }

    /// <summary>Add the cycle signals to a card's signal set: the price against
    /// its cycle and against this session's range.</summary>
    private void AddCycleSignals(HashSet<string> s)
    {
        // This is the same guard as in RefreshCycle: crypto cards, or cards with no cycle data,
        // add no cycle signals.
        if (IsCrypto || _snap?.Cycle is not { } cycle) return;
        var (sLow, sHigh) = CycleSessionRange();
        CycleSignals.Add(s, cycle, LastPrice, sLow, sHigh);
    }

    private void ApplyCycle()
    {
        if (IsCrypto) return;
        // The button is created only when cycle data exists; afterwards its visibility tracks
        // whether the current snapshot has a cycle.
        if (_snap?.Cycle != null) EnsureCycleButton();
        if (_cycleButton != null) _cycleButton.Visibility = _snap?.Cycle != null ? Visibility.Visible : Visibility.Collapsed;
        // The refresh comes last so PaintCycleChip finds the chip that EnsureCycleButton may have
        // just created.
        RefreshCycle();
    }

    private void EnsureCycleButton()
    {
        if (_cycleButton != null) return;
        // Without a panel around the chart button nothing is built, and PaintCycleChip then
        // returns early.
        if (ChartButton.Parent is not Panel parent) return;

        _cycleChipText = new TextBlock
        {
            FontSize = 9.5, FontWeight = FontWeights.Bold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        _cycleChip = new Border
        {
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 0, 5, 0),
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = _cycleChipText,
            Visibility = Visibility.Collapsed
        };
        // The chip is the one clear way in to the cycle chart, so it has to
        // open it.
        _cycleChip.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowCycle(); };
        ToolTipService.SetInitialShowDelay(_cycleChip, 200);

        // A rising line: where the stock has come from, and what the score is
        // reading. The same role as the chart icon, so the two sit as a pair.
        var glyph = new Path
        {
            Data = System.Windows.Media.Geometry.Parse("M1,11 C3,4 5,4 7,10 S11,15 15,5 M1,14 H15"),
            StrokeThickness = 1.5, Width = 16, Height = 16,
            Stretch = System.Windows.Media.Stretch.None,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        glyph.SetResourceReference(Shape.StrokeProperty, "Brush.CardInkMuted");

        _cycleButton = new Border
        {
            Padding = new Thickness(4, 2, 4, 2),
            CornerRadius = new CornerRadius(6),
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 0, 2, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            Child = glyph,
            ToolTip = "Cycle chart: months → weeks → days, and today's score"
        };
        // Hover shows the theme's icon-slot background, and leaving the button restores a
        // transparent one.
        _cycleButton.MouseEnter += (_, _) => _cycleButton.SetResourceReference(Border.BackgroundProperty, "Brush.IconSlot");
        _cycleButton.MouseLeave += (_, _) => _cycleButton.Background = System.Windows.Media.Brushes.Transparent;
        _cycleButton.MouseLeftButtonUp += (_, e) => { e.Handled = true; ShowCycle(); };
        ToolTipService.SetInitialShowDelay(_cycleButton, 300);

        // Beside the chart icon: the two header controls that open a chart.
        var index = parent.Children.IndexOf(ChartButton);
        // Both inserts use the same index, so the chip lands before the button and the order
        // becomes chip, button, chart icon. If IndexOf returns -1, both go to the front.
        parent.Children.Insert(Math.Max(0, index), _cycleButton);
        parent.Children.Insert(Math.Max(0, index), _cycleChip);
    }

    private void PaintCycleChip()
    {
        if (_cycleChip == null || _cycleChipText == null) return;
        // Without a verdict the chip is hidden, and the button's tooltip says how to produce the
        // daily bars.
        if (_cycleVerdict is not { } v)
        {
            _cycleChip.Visibility = Visibility.Collapsed;
            if (_cycleButton != null) _cycleButton.ToolTip = "Cycle chart: run Prepare → Daily once to save the daily bars it needs.";
            return;
        }
        // Bands 1 and 2 get their own colour pairs, and any other band value falls through to the
        // third pair.
        var (bg, fg) = CycleVerdict.Band(v.Best) switch
        {
            1 => ("#2A2410", "#F2C94C"),
            2 => ("#12321F", "#3DDC84"),
            _ => ("#3A1A18", "#FF7A6E"),
        };
        _cycleChip.Background = CycleBrush(bg);
        _cycleChip.BorderBrush = CycleBrush(fg);
        _cycleChip.BorderThickness = new Thickness(0.8);
        _cycleChipText.Foreground = CycleBrush(fg);
        // Invariant culture keeps the number's format independent of locale; a Best of 7 with
        // BestUp set reads "7 ↑".
        _cycleChipText.Text = v.Best.ToString(System.Globalization.CultureInfo.InvariantCulture) + (v.BestUp ? " ↑" : " ↓");
        // The tooltip has one line for the summary, one for long and short, then one line per
        // reason in Mark, Title and Detail form.
        _cycleChip.ToolTip = "Cycle " + v.Best + " · " + v.Label + Environment.NewLine
            + "Long " + v.Long + " · short " + v.Short + Environment.NewLine
            + string.Join(Environment.NewLine, v.Reasons.Select(r => r.Mark + " " + r.Title + ": " + r.Detail))
            + Environment.NewLine + "Click for the cycle chart. A guide, not a prediction.";
        _cycleChip.Visibility = Visibility.Visible;
        // Once a verdict exists, the button's normal tooltip replaces the one asking for daily
        // bars.
        if (_cycleButton != null) _cycleButton.ToolTip = "Cycle chart: months → weeks → days, and today's score";
    }

    private void ShowCycle()
    {
        // The verdict is rescored first so the panel built below reflects the current price.
        RefreshCycle();
        // The popup is created once, and its content is rebuilt on every open.
        _cyclePopup ??= new System.Windows.Controls.Primitives.Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Center,
            PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade
        };
        _cyclePopup.Child = BuildCyclePanel();
        if (System.Windows.Window.GetWindow(this) is { } win)
        {
            // The popup is centred on the card's window when there is one.
            _cyclePopup.PlacementTarget = win;
            // The key handler is attached only when none is attached yet; the Closed handler
            // detaches it and clears the field, so the next open attaches it again.
            if (_cycleEscWindow == null)
            {
                _cycleEscWindow = win;
                win.PreviewKeyDown += CycleEscape;
                _cyclePopup.Closed += (_, _) =>
                {
                    if (_cycleEscWindow != null) { _cycleEscWindow.PreviewKeyDown -= CycleEscape; _cycleEscWindow = null; }
                };
            }
        }
        _cyclePopup.IsOpen = true;
    }

    private void CycleEscape(object sender, KeyEventArgs e)
    {
        // Keys other than Escape, and Escape while no popup is open, are ignored.
        if (e.Key != Key.Escape || _cyclePopup is not { IsOpen: true } p) return;
        // PreviewKeyDown runs before focused controls see the key, and marking it handled stops
        // Escape from reaching them.
        e.Handled = true;
        p.IsOpen = false;
    }
}
