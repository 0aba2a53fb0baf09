/*
 * Builds the enlarged chart surface for a ticker card. It is a bordered frame whose root stacks an
 * optional tools strip above a body holding a header, a footer, and either the chart with a markup
 * overlay or a placeholder glyph. Header figures come from the bar list and an optional reference
 * price. Chart style, candle minutes, VWAP and volume come from app settings, falling back to the
 * session interval. The footer note is recomputed by a local function that reads the chart
 * variable through its closure, first after the chart gets its data and again whenever the tools
 * report a change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using JalteTo.Core.Files;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard;

public partial class TickerCard
{
    /// <summary>
    /// Null when Application.Current is unset or is not an App. The settings-driven chart options
    /// below then fall back to their defaults.
    /// </summary>
    private static App? ChartApp => System.Windows.Application.Current as App;

    /// <summary>
    /// Builds the enlarged chart surface: header with price, change and the
    /// day's H/L/O/Vol, the chart with its markup layer and tools, and a
    /// footer with Force Chart and Close.
    /// </summary>
    private FrameworkElement BuildChartPanel(IReadOnlyList<OhlcBar> bars, DateOnly? day, decimal? reference, bool isToday)
    {
        // Ink and Muted are called once per element, so each text element gets whatever Brush
        // returns for that key and colour at that call rather than one shared instance.
        SolidColorBrush Ink() => Brush("Brush.CardInk", Color.FromRgb(232, 238, 245));
        SolidColorBrush Muted() => Brush("Brush.CardInkMuted", Color.FromRgb(139, 155, 176));

        var borderBrush = Brush("Brush.CardBorder", Color.FromRgb(42, 52, 64));
        var cardBackground = Brush("Brush.TickerCard", Color.FromRgb(10, 15, 18));
        var root = new DockPanel();
        // The frame always starts at the normal width and height, which is why _chartLarge is
        // reset to false below.
        var frame = new Border
        {
            Width = ChartNormalWidth,
            Height = ChartNormalHeight,
            Margin = new Thickness(14),
            Padding = new Thickness(16, 12, 12, 10),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = borderBrush,
            Background = cardBackground,
            Effect = new DropShadowEffect { BlurRadius = 22, ShadowDepth = 0, Opacity = 0.45, Color = IntradayChart.ThemeUp },
            Child = root,
        };
        // Set on the frame so every text element inside inherits it, with Segoe UI named second in
        // the family list.
        TextElement.SetFontFamily(frame, new FontFamily("Segoe UI Variable Display, Segoe UI"));

        var closeIcon = new Button
        {
            Content = new TextBlock { Text = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 10, Foreground = Muted() },
            Width = 26,
            Height = 26,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Close (Esc)",
        };
        // Both this header icon and the footer Close button route to CloseChart.
        closeIcon.Click += (_, _) => CloseChart();

        // Stored before any handler can run, so CloseChart and ToggleChartSize act on this newly
        // built frame, and the size state restarts at normal for each new panel.
        _chartFrame = frame;
        _chartLarge = false;

        var expandGlyph = new TextBlock { Text = "\uE740", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 11, Foreground = Muted() };
        var expand = new Button
        {
            Content = expandGlyph,
            Width = 26,
            Height = 26,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 2, 0),
            ToolTip = "Enlarge chart (1.5×). Shares still post at normal size.",
        };
        // The button and its glyph are passed in so the toggle can change them as well as the
        // frame.
        expand.Click += (_, _) => ToggleChartSize(expand, expandGlyph);

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // With right docking, the first child added sits rightmost: the close icon is at the far
        // edge with expand to its left. The undocked headerText added last fills the remaining
        // width.
        DockPanel.SetDock(closeIcon, Dock.Right);
        header.Children.Add(closeIcon);
        DockPanel.SetDock(expand, Dock.Right);
        header.Children.Add(expand);

        var title = new TextBlock { FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Ink(), VerticalAlignment = VerticalAlignment.Center };
        title.Inlines.Add(new Run("$" + TickerName));
        if (day is DateOnly shownDay)
        {
            // Long weekday and short month, e.g. "Friday, Mar 7" under an English culture. Omitted
            // entirely when no day is given.
            title.Inlines.Add(new Run("   " + shownDay.ToString("dddd, MMM d", CultureInfo.CurrentCulture))
            {
                FontSize = 13,
                FontWeight = FontWeights.Normal,
                Foreground = Muted(),
            });
        }

        var stats = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
        // Fewer than two bars leaves the stats row empty, matching the placeholder shown instead
        // of a chart below.
        if (bars.Count >= 2)
        {
            var last = bars[bars.Count - 1].Close;
            // Change is measured from the reference price when given, else from the first bar's
            // open. Example: reference 100 and last close 103.5 give change 3.5 and changePct 3.5.
            // A zero basis yields 0% instead of a decimal divide-by-zero exception.
            var basis = reference ?? bars[0].Open;
            var change = last - basis;
            var changePct = basis != 0m ? change / basis * 100m : 0m;
            // A change of exactly zero is coloured as up.
            var changeBrush = new SolidColorBrush(change >= 0m ? IntradayChart.ThemeUp : IntradayChart.ThemeDown);

            stats.Children.Add(new TextBlock
            {
                Text = last.ToString("$#,##0.00", CultureInfo.CurrentCulture),
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ink(),
                Margin = new Thickness(0, 0, 10, 0),
            });
            stats.Children.Add(new TextBlock
            {
                Text = change.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture) + "  (" + changePct.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture) + "%)",
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = changeBrush,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 16, 1),
            });

            // High, low and volume cover every bar passed in. The O figure is the first bar's
            // open, not the reference price.
            var high = bars.Max(b => b.High);
            var low = bars.Min(b => b.Low);
            var volume = bars.Sum(b => b.Volume);
            stats.Children.Add(new TextBlock
            {
                Text = "H " + high.ToString("0.00", CultureInfo.CurrentCulture)
                    + "   L " + low.ToString("0.00", CultureInfo.CurrentCulture)
                    + "   O " + bars[0].Open.ToString("0.00", CultureInfo.CurrentCulture)
                    + "   Vol " + (volume >= 1000000m
                        ? (volume / 1000000m).ToString("0.0", CultureInfo.CurrentCulture) + "M"
                        : volume.ToString("N0", CultureInfo.CurrentCulture)),
                FontSize = 12,
                Foreground = Muted(),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 2),
            });
        }

        var headerText = new StackPanel();
        headerText.Children.Add(title);
        headerText.Children.Add(stats);
        header.Children.Add(headerText);

        // Stays null when there are too few bars. FooterText captures the variable, so calls made
        // after assignment see the real chart.
        IntradayChart? chart = null;
        string FooterText() => ChartFooterText(bars, isToday, chart);

        // A positive session interval is used, otherwise 5; this value feeds candle minutes and
        // the tools.
        var interval = _sessionInterval is > 0 ? _sessionInterval.Value : 5;

        // Reflects _chartForceBusy only at build time: while a fetch is running, the button reads
        // "Fetching…" and is disabled.
        var forceButton = new Button
        {
            Content = _chartForceBusy ? "Fetching…" : "Force Chart",
            IsEnabled = !_chartForceBusy,
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 10, 0),
            FontSize = 12,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Ask the quote feed again for today's 1-minute bars",
        };
        forceButton.Click += (_, _) => ForceChart(isToday);

        var footerNote = new TextBlock
        {
            Text = FooterText(),
            FontSize = 11,
            Foreground = Muted(),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var closeButton = new Button
        {
            Content = "✕ Close",
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 8, 0),
            FontSize = 12,
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(42, 22, 20)),
            Foreground = new SolidColorBrush(Color.FromRgb(255, 158, 158)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(106, 46, 42)),
            ToolTip = "Close the chart (Esc)",
        };
        closeButton.Click += (_, _) => CloseChart();

        var footer = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        // Left docking in add order puts Close leftmost and Force Chart beside it. The note, added
        // last without docking, takes the remaining width and wraps.
        DockPanel.SetDock(closeButton, Dock.Left);
        footer.Children.Add(closeButton);
        DockPanel.SetDock(forceButton, Dock.Left);
        footer.Children.Add(forceButton);
        footer.Children.Add(footerNote);

        // Header and footer are added before the chart area, so the chart or placeholder, added
        // last and undocked, fills the space between them.
        var body = new DockPanel { Background = cardBackground };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(header);
        body.Children.Add(footer);

        ChartMarkupCanvas? markup = null;
        if (bars.Count >= 2)
        {
            IAppSettings? settings = ChartApp?.AppSettings;
            var intradayChart = new IntradayChart
            {
                CandleMinutes = settings != null && settings.ChartCandleMinutes > 0 ? settings.ChartCandleMinutes : interval,
                Kind = settings?.ChartStyle switch
                {
                    "candles" => IntradayChart.ChartKind.Candles,
                    "heikin" => IntradayChart.ChartKind.HeikinAshi,
                    _ => IntradayChart.ChartKind.Line,
                },
                ShowVwap = settings == null || settings.ChartShowVwap,
                ShowVolume = settings == null || settings.ChartShowVolume,
            };
            chart = intradayChart;
            chart.SetData(bars, reference);
            // Recomputed here because the first FooterText call ran while chart was still null.
            footerNote.Text = FooterText();

            markup = new ChartMarkupCanvas { PenColor = IntradayChart.ThemeUp };
            // Both children share the Grid's single cell, and the markup canvas, added second,
            // draws on top of the chart.
            var chartHost = new Grid();
            chartHost.Children.Add(chart);
            chartHost.Children.Add(markup);
            body.Children.Add(chartHost);
        }
        else
        {
            // Placeholder icon shown when there are too few bars to draw.
            body.Children.Add(new TextBlock
            {
                Text = "\uE9D2",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 48,
                Foreground = Muted(),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.4,
            });
        }

        // Tools are built only when a chart and markup layer exist. Their callback keeps the
        // footer note in step with tool changes.
        if (bars.Count >= 2 && markup != null && chart != null)
        {
            var tools = BuildChartTools(markup, chart, interval, body, () => footerNote.Text = FooterText());
            DockPanel.SetDock(tools, Dock.Top);
            root.Children.Add(tools);
        }

        // Added after the tools, so the body fills the root below the tools strip when one is
        // present.
        root.Children.Add(body);
        return frame;
    }
}
