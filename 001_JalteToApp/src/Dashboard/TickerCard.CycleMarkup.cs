/*
 * Opens a window for drawing marks over one ticker's cycle charts, and keeps those marks as a JSON
 * file for each ticker and chart. FrameFor picks a chart's bars from the current snapshot and adds
 * its caption, zone, level and note. OpenCycleMarkup builds the window and keeps the shown chart
 * key and the zone, volume and average flags in locals that its button handlers share. Through
 * those locals, render redraws the chart and reloads its marks, place then sizes the drawing layer
 * over the chart, and share_ posts a picture of it. Every change to the marks is written through
 * SaveMarkup to the file of the chart on show, and closing the window saves once more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard
{
    public partial class TickerCard : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector
    {
        // ---- cycle markup -------------------------------------------------------------
        //
        // A chart for every frame of the read, with drawing tools whose marks are saved
        // per ticker and chart.

        MarkupFrame FrameFor(string key)
        {
            // When there is no snapshot, c is null, so every key yields a MarkupFrame with a null
            // frame rather than failing.
            var c = _snap?.Cycle;
            // Any key other than the four names, "Sector" included, falls through to the sector's
            // weekly bars, and "SPY" reads the market's weekly bars.
            var f = key switch
            {
                "Months" => c?.Months,
                "Weeks" => c?.Weeks,
                "Days" => c?.Days,
                "SPY" => c?.Market?.Weeks,
                _ => c?.Sector?.Weeks,
            };
            // The second switch on the same key adds the title, the span caption and the optional
            // zone, level and note. Weeks gets a zone only when both bounds exist, and a ratio of
            // 1.24 reads "volume after the leg 1.2× the leg". Days takes HigherLow as its level,
            // or LowerHigh when that is null. The sector note always carries a sign, so 3.44 gives
            // "+3.4%", -2 gives "-2.0%" and 0 gives "0.0%".
            return key switch
            {
                "Months" => new MarkupFrame(f, "Months", "2 years · monthly bars"),
                "Weeks" => new MarkupFrame(f, "Weeks", "6 months · weekly bars",
                    c?.ZoneLow is decimal zl && c.ZoneHigh is decimal zh ? (zl, zh) : null,
                    null,
                    c?.PullbackVolumeRatio is decimal pr ? $"volume after the leg {pr.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}× the leg" : null),
                "Days" => new MarkupFrame(f, "Days", "3 months · daily bars",
                    null, c?.HigherLow ?? c?.LowerHigh,
                    c?.Compression == true ? $"compression day ({c.CompressionKind})" : null),
                "SPY" => new MarkupFrame(f, "SPY", "market · weekly bars"),
                _ => new MarkupFrame(f, c?.SectorSymbol ?? "Sector", "sector · weekly bars",
                    null, null, c?.VsSectorPct is decimal ts
                        ? $"{TickerName} vs {c.SectorSymbol} 13 weeks {ts.ToString("+0.0;-0.0;0.0", System.Globalization.CultureInfo.InvariantCulture)}%"
                        : null),
            };
        }

        /// <summary>
        /// The file name is the ticker and the chart key, under a "markups" folder in the data
        /// root.
        /// </summary>
        string MarkupPath(string key)
        {
            // With no data root the path comes out relative. LoadMarkup still reads that path,
            // while SaveMarkup returns early.
            var root = _snap?.DataRoot ?? "";
            // Keeps only letters and digits, so "brk.b" with key "Weeks" becomes
            // "BRKB_Weeks.json". A null ticker name becomes "X".
            var sym = new string((TickerName ?? "X").Where(char.IsLetterOrDigit).ToArray());
            return System.IO.Path.Combine(root, "markups", sym.ToUpperInvariant() + "_" + key + ".json");
        }

        /// <summary>
        /// Returns an empty list, never null, so callers can assign the result straight to the
        /// canvas.
        /// </summary>
        List<ChartMarkupCanvas.MarkData> LoadMarkup(string key)
        {
            try
            {
                var p = MarkupPath(key);
                // A chart that has no file yet loads as no marks, and no file is created here.
                if (!System.IO.File.Exists(p)) return new List<ChartMarkupCanvas.MarkData>();
                // A file that holds the JSON literal null also comes back as an empty list.
                return System.Text.Json.JsonSerializer.Deserialize<List<ChartMarkupCanvas.MarkData>>(
                           System.IO.File.ReadAllText(p)) ?? new List<ChartMarkupCanvas.MarkData>();
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
            { return new List<ChartMarkupCanvas.MarkData>(); }
        }

        /// <summary>
        /// Writes the marks for one chart. The window calls it on each change, on Clear and on
        /// close.
        /// </summary>
        void SaveMarkup(string key, List<ChartMarkupCanvas.MarkData> marks)
        {
            // Without a data root nothing is written, so drawings last only while the window is
            // open.
            if (string.IsNullOrWhiteSpace(_snap?.DataRoot)) return;
            try
            {
                var p = MarkupPath(key);
                // The path always has the "markups" folder as its parent, so the directory name is
                // not null.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
                // An empty set overwrites an existing file with "[]". If no file exists, none is
                // created for an empty chart.
                if (marks.Count == 0) { if (System.IO.File.Exists(p)) System.IO.File.WriteAllText(p, "[]"); return; }
                System.IO.File.WriteAllText(p, System.Text.Json.JsonSerializer.Serialize(marks));
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Builds the one-line summary shown under the title and sent with a share. Its parts are
        /// joined with " · ", as in "Cycle X ↑ · Weeks: label · trio · zone $12.30–$14.10".
        /// </summary>
        private string CycleShareLine(string key)
        {
            // The verdict is optional, but without cycle data the whole line is empty.
            var c = _snap?.Cycle; var v = _cycleVerdict;
            if (c is null) return "";
            var f = FrameFor(key);
            var ln = new List<string>();
            if (v is not null) ln.Add("Cycle " + v.Best + (v.BestUp ? " ↑" : " ↓"));
            if (f.Frame is not null) ln.Add(f.Title + ": " + f.Frame.Label.ToLowerInvariant());
            // The trio and the zone come from the cycle as a whole, so they read the same for
            // every chart key.
            ln.Add(CycleScore.Trio(c).ToLowerInvariant());
            if (c.ZoneLow is decimal zl && c.ZoneHigh is decimal zh) ln.Add("zone $" + zl.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "–$" + zh.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            return string.Join(" · ", ln);
        }

        /// <summary>
        /// Only one markup window exists at a time. Opening again replaces the previous window and
        /// starts on the given chart key.
        /// </summary>
        void OpenCycleMarkup(string key)
        {
            // Close the popup first.
            if (_cyclePopup is { IsOpen: true }) _cyclePopup.IsOpen = false;
            // Closing the old window runs its Closed handler, which saves its marks before this
            // window loads any.
            if (_markupWindow is not null) _markupWindow.Close();

            // Local factory for the thin vertical separators between the groups on the tool bar.
            System.Windows.Controls.Border Divider() => new()
            {
                Width = 1, Height = 20,
                Background = CycleBrush("#2A3440"),
                Margin = new System.Windows.Thickness(4, 4, 8, 8),
            };

            var muted = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x8B, 0x9B, 0xB0));
            System.Windows.Media.SolidColorBrush primary =
                new(System.Windows.Media.Color.FromRgb(0xE8, 0xEE, 0xF5));
            var chartBg = Brush("Brush.TickerCard",
                System.Windows.Media.Color.FromRgb(0x0A, 0x0F, 0x12));
            // The size is capped by 90% of the work area. On a 1280×720 area that gives 1120 wide
            // and 648 high.
            var wa = System.Windows.SystemParameters.WorkArea;
            var win = new System.Windows.Window
            {
                Title = "$" + TickerName + " · cycle markup",
                Width = Math.Min(1120, wa.Width * 0.9),
                Height = Math.Min(760, wa.Height * 0.9),
                MinWidth = 640, MinHeight = 420,
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
                Owner = System.Windows.Window.GetWindow(this),
                ShowInTaskbar = false,
            };
            JalteTo.App.Overlays.WizardWindow.Apply(win);

            // These locals are the window's state. The button handlers change them, and render,
            // the save handlers and share_ read them.
            var current = key;
            var showZone = true;
            var showVolume = true;
            var showAvg = true;
            var root = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(14, 12, 14, 10) };
            // Title and note above the chart.
            var titleText = new System.Windows.Controls.TextBlock
            {
                FontSize = 18, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = primary,
            };
            var subText =
                new System.Windows.Controls.TextBlock
                {
                    FontSize = 12, Foreground = muted, TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 2, 0, 0),
                };
            var header = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            header.Children.Add(titleText);
            header.Children.Add(subText);

            // Volume strip, chart and the drawing canvas over it.
            var chartHost = new System.Windows.Controls.Grid { MinHeight = 200 };
            // Candles FIRST, canvas after: Z-order is insertion order only, so the canvas
            // (and its drawings) would otherwise sit under the candles.
            var candleHost = new System.Windows.Controls.ContentControl();
            // The drawing layer shares the grid cell with the candles. place sizes it to match the
            // chart.
            var markup = new ChartMarkupCanvas();
            chartHost.Children.Add(candleHost);
            chartHost.Children.Add(markup);
            var volumeHost = new System.Windows.Controls.ContentControl
            {
                Height = 50,
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
            };

            // Header on top and volume at the bottom, with the chart host added last so it fills
            // the middle.
            var shot = new System.Windows.Controls.DockPanel();
            shot.Children.Add(header);
            System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
            System.Windows.Controls.DockPanel.SetDock(volumeHost, System.Windows.Controls.Dock.Bottom);
            shot.Children.Add(volumeHost);
            shot.Children.Add(chartHost);
            // This border is what share_ captures, so the posted picture holds the header, chart,
            // drawings and volume but not the tool bar.
            var frame = new System.Windows.Controls.Border
            {
                Background = chartBg,
                Padding = new System.Windows.Thickness(10),
                CornerRadius = new System.Windows.CornerRadius(8),
                Child = shot,
            };

            // Every change is saved at once to the chart on show, so switching charts needs no
            // separate save.
            markup.MarksChanged += () => SaveMarkup(current, markup.Marks);
            // A resize re-fits the drawing layer over the chart.
            chartHost.SizeChanged += (_, _) => candleHost.Dispatcher.BeginInvoke(
                new System.Action(place),
                System.Windows.Threading.DispatcherPriority.Loaded);

            var bar = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 0, 0, 8) };

            // One button per chart.
            var frameButtons = new System.Collections.Generic.Dictionary<string, System.Windows.Controls.Button>();
            // One toggle per chart key. The dictionary lets render highlight the current one.
            foreach (var k in MarkupFrames)
            {
                // The sector chart is labelled by its ticker, not the word "Sector".
                var label = k == "Sector" ? (_snap?.Cycle?.SectorSymbol ?? "Sector") : k;
                // Each button sets the shared current key and redraws, and render then loads that
                // chart's own marks.
                var b = MakeToggleButton(label, "Show " + label, 62);
                var kk = k;
                b.Click += (_, _) => { current = kk; render(); };
                frameButtons[k] = b;
                bar.Children.Add(b);
            }
            bar.Children.Add(Divider());
            var tools = new System.Collections.Generic.Dictionary<ChartMarkupCanvas.Tool, System.Windows.Controls.Button>();
            // A tool button only sets the canvas tool. Its highlight comes from the ToolChanged
            // handler below, not from the click.
            void addTool(ChartMarkupCanvas.Tool t, string label, string tip)
            {
                var b = MakeToggleButton(label, tip, 30);
                tools[t] = b;
                b.Click += (_, _) => markup.Current = t;
                bar.Children.Add(b);
            }
            addTool(ChartMarkupCanvas.Tool.Select, "⬉", "Select: move, or Delete a drawing");
            addTool(ChartMarkupCanvas.Tool.Line, "╱", "Trend line");
            addTool(ChartMarkupCanvas.Tool.Horiz, "─", "Horizontal line");
            addTool(ChartMarkupCanvas.Tool.Arrow, "↗", "Arrow");
            addTool(ChartMarkupCanvas.Tool.Rect, "▭", "Box");
            addTool(ChartMarkupCanvas.Tool.Text, "T", "Text note");
            // The tool highlight must follow whatever a click did - including a drawing
            // being selected on its own, which leaves the tool unchanged.
            markup.ToolChanged += t =>
            {
                // Select stays lit while a drawing is selected, even when the canvas reports a
                // different tool.
                foreach (var kv in tools)
                    PaintToggle(kv.Value, kv.Key == t
                        || (kv.Key == ChartMarkupCanvas.Tool.Select && markup.Selected is not null));
            };
            bar.Children.Add(Divider());

            // Pen colours, then undo and clear. Undo is also bound to Ctrl+Z below.
            var swatches = new System.Collections.Generic.List<(
                System.Windows.Controls.Border, System.Windows.Media.Color)>();
            // Five fixed pen colours. Clicking one sets the pen, recolours any selected drawing,
            // and moves the white ring to that swatch.
            foreach (var hex in new[] { "#2EE6C5", "#F2C94C", "#FF7A6E", "#3DDC84", "#FFFFFF" })
            {
                var col = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                var sw = new System.Windows.Controls.Border
                {
                    Width = 18, Height = 18, CornerRadius = new System.Windows.CornerRadius(9),
                    Margin = new System.Windows.Thickness(0, 5, 6, 5),
                    Background = new System.Windows.Media.SolidColorBrush(col),
                    Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Pen color",
                    BorderThickness = new System.Windows.Thickness(2),
                };
                swatches.Add((sw, col));
                sw.MouseLeftButtonUp += (_, _) =>
                {
                    markup.PenColor = col;
                    if (markup.Selected is not null) markup.RecolorSelected(col);
                    // Only the swatch whose colour equals the chosen one gets the white ring, and
                    // the others are cleared.
                    foreach (var (b, c) in swatches)
                        b.BorderBrush = c == col ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent;
                };
                bar.Children.Add(sw);
            }
            // The pen starts on the first colour so it matches the ring set below.
            markup.PenColor = swatches[0].Item2;
            // Start with the first colour ringed, or nothing looks selected at all.
            swatches[0].Item1.BorderBrush = System.Windows.Media.Brushes.White;
            var undoBtn = MakeToggleButton("↶", "Undo the last drawing (Ctrl+Z)", 30);
            undoBtn.Click += (_, _) => markup.Undo();
            bar.Children.Add(undoBtn);
            var wipe = MakeToggleButton("Clear", "Remove every drawing on this chart", 52);
            // Saves only when Clear reports that it removed something.
            wipe.Click += (_, _) => { if (markup.Clear()) SaveMarkup(current, markup.Marks); };
            bar.Children.Add(wipe);

            bar.Children.Add(Divider());
            // Each toggle flips its captured flag, repaints itself and redraws. All three start
            // lit because the flags start true.
            System.Windows.Controls.Button zoneToggle, volToggle, avgToggle;
            zoneToggle = MakeToggleButton("Z", "Show / hide the 38–62% zone", 30);
            volToggle = MakeToggleButton("▮", "Show / hide volume", 30);
            avgToggle = MakeToggleButton("~", "Show / hide the average", 30);
            zoneToggle.Click += (_, _) => { showZone = !showZone; PaintToggle(zoneToggle, showZone); render(); };
            volToggle.Click += (_, _) => { showVolume = !showVolume; PaintToggle(volToggle, showVolume); render(); };
            avgToggle.Click += (_, _) => { showAvg = !showAvg; PaintToggle(avgToggle, showAvg); render(); };
            PaintToggle(zoneToggle, true);
            PaintToggle(volToggle, true);
            PaintToggle(avgToggle, true);
            bar.Children.Add(zoneToggle);
            bar.Children.Add(volToggle);
            bar.Children.Add(avgToggle);
            // Sharing needs the community chat; otherwise the tooltip says why.
            var canShare = ChatButton.Visibility == System.Windows.Visibility.Visible;
            var share = new System.Windows.Controls.Button
            {
                Content = "Share",
                Padding = new System.Windows.Thickness(14, 3, 14, 3),
                Height = 28,
                Margin = new System.Windows.Thickness(8, 0, 0, 4),
                Cursor = System.Windows.Input.Cursors.Hand,
                IsEnabled = canShare,
                ToolTip = canShare
                    ? "Post this chart (with drawings) to #Markup"
                    : "Join the community to share a markup",
            };
            share.SetResourceReference(System.Windows.Controls.Button.StyleProperty, "PrimaryButton");
            // The task is discarded on purpose here, since share_ catches and logs its own
            // failures.
            share.Click += (_, _) => _ = share_(current);
            bar.Children.Add(share);

            // Close at the bottom, always in reach.
            var closeBtn = new System.Windows.Controls.Button
            {
                Content = "✕ Close",
                Padding = new System.Windows.Thickness(10, 4, 10, 4),
                Margin = new System.Windows.Thickness(0, 0, 10, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = CycleBrush("#2A1614"),
                Foreground = CycleBrush("#FF9E9E"),
                BorderBrush = CycleBrush("#6A2E2A"),
                ToolTip = "Close (Esc)",
            };
            closeBtn.Click += (_, _) => win.Close();
            var footer = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            // The close button docks left, and the hint text fills the rest of the footer.
            System.Windows.Controls.DockPanel.SetDock(closeBtn, System.Windows.Controls.Dock.Left);
            footer.Children.Add(closeBtn);
            footer.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Drawings are saved with this ticker and chart · Esc closes · right-click stops the drawing tool",
                FontSize = 11, Foreground = muted,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            });

            // Tool bar on top, footer at the bottom, the chart fills the rest.
            System.Windows.Controls.DockPanel.SetDock(bar, System.Windows.Controls.Dock.Top);
            // The last child of root fills what is left, so the chart frame must be added after
            // the bar and the footer.
            System.Windows.Controls.DockPanel.SetDock(footer, System.Windows.Controls.Dock.Bottom);

            root.Children.Add(bar);
            root.Children.Add(footer);
            root.Children.Add(frame);
            win.Content = root;
            // Ctrl+Z works wherever the keyboard is.
            win.KeyDown += (_, ke) =>
            {
                // Undo fires only for Ctrl alone, so Ctrl+Shift+Z does nothing here. Escape closes
                // the window.
                if (ke.Key == System.Windows.Input.Key.Z
                    && ke.KeyboardDevice.Modifiers == System.Windows.Input.ModifierKeys.Control)
                { markup.Undo(); ke.Handled = true; }
                else if (ke.Key == System.Windows.Input.Key.Escape)
                { win.Close(); ke.Handled = true; }
            };
            // Flush runs first so that a drawing still in progress is part of the final save for
            // the chart on show.
            win.Closed += (_, _) => { markup.Flush(); SaveMarkup(current, markup.Marks); };
            foreach (var (k, b) in frameButtons)
                PaintToggle(b, k == current);

            // Redraws everything for the current key. It updates the highlight, title and summary,
            // then loads the marks from disk. If the chart has bars it draws candles, and the
            // volume strip when that is on. If not, it falls back to CycleDetail and shows no
            // volume.
            void render()
            {
                var f = FrameFor(current);
                foreach (var (k, b) in frameButtons)
                    PaintToggle(b, k == current);
                titleText.Text = TickerName + " · " + f.Title;
                subText.Text = CycleShareLine(current);
                markup.Marks = LoadMarkup(current);
                candleHost.Content = f.Frame is { Bars.Count: > 0 } fb
                    ? JalteTo.App.CandleChart.Render(fb, f.Zone, f.Level,
                        showZone, showVolume, showAvg)
                    : (System.Windows.UIElement)CycleDetail(f);
                volumeHost.Content = f.Frame is { Bars.Count: > 0 } fv && showVolume
                    ? JalteTo.App.CandleChart.Volume(fv) : null;
                // Fitting is put off until layout has run, so place reads the new chart's size.
                candleHost.Dispatcher.BeginInvoke(
                    new System.Action(place),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
            // Fit the drawing layer over the chart.
            void place()
            {
                // The drawing layer takes the chart's Width plus 12, and its height only when the
                // chart is a Canvas: Ceiling(MinHeight + 7). A chart 800 wide with a MinHeight of
                // 300.4 gives an 812×308 layer. Anything else gives 0×0, so there is no drawing
                // area.
                var src = candleHost.Content as System.Windows.FrameworkElement;
                var w = src is null || src.Width <= 0 ? 0 : src.Width + 12;
                var canvas = src as System.Windows.Controls.Canvas;
                var h = w <= 0 || canvas is null ? 0
                    : System.Math.Ceiling(System.Math.Max(canvas.MinHeight, 0) + 7);
                markup.Width = w;
                markup.Height = h;
                // Pinning both the chart and the layer to the top-left gives them the same origin,
                // so the marks line up with the bars.
                src?.SetValue(System.Windows.FrameworkElement.HorizontalAlignmentProperty,
                    System.Windows.HorizontalAlignment.Left);
                src?.SetValue(System.Windows.FrameworkElement.VerticalAlignmentProperty,
                    System.Windows.VerticalAlignment.Top);
                markup.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                markup.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            }
            // Posts the captured frame with its marks and summary. It stops before doing anything
            // when the client has no pool.
            async System.Threading.Tasks.Task share_(string key)
            {
                var pool = _client?.Pool;
                if (string.IsNullOrWhiteSpace(pool)) return;
                share.IsEnabled = false;
                var prev = share.Content;
                share.Content = "Posting…";
                try
                {
                    var f = FrameFor(key);
                    var png = await CaptureTemplatePngAsync(frame);
                    // The client is checked again after the capture await. If it is gone, the
                    // finally block puts back the old label.
                    if (_client is not { } client) return;
                    var args = new JalteTo.App.Ops.ChatPanel.ChatShareArgs(
                        png, pool, TickerName, showZone, showVolume, showAvg);
                    await JalteTo.App.Ops.ChatPanel.Share(client,
                        args, markup.Marks, f.Title, f.Frame?.Label, CycleShareLine(key));
                    // "Posted ✓" stays, because the finally block only replaces the "Posting…"
                    // text.
                    share.Content = "Posted ✓";
                }
                catch (Exception ex) { logSafe("Cycle markup share: " + ex.Message); share.Content = prev; }
                finally
                {
                    share.IsEnabled = true;
                    // Covers the early return above. After a failure the catch has already
                    // restored the label.
                    if (share.Content as string == "Posting…") share.Content = prev;
                }
            }
            // The first chart is drawn before the window shows, so it opens with content and marks
            // in place.
            render();
            // Kept so the next call can close this window first.
            _markupWindow = win;
            win.Show();
            // A direct fit after Show, next to the one that render put off, so the layer is sized
            // as soon as the window appears.
            place();
        }
    }
}
