/*
 * Holder classes for TickerCard's chart windows. Each one keeps references to controls and state
 * that the card fills in before wiring events, and its methods act as those events' handlers. The
 * cycle window session keeps one frame key, Current. Markup is saved and loaded per key, so every
 * frame switch or close writes the outgoing frame's marks before anything else changes. The
 * intraday footer and toolbar update the shared IntradayChart and write view choices to
 * IAppSettings. The post dialog sends a captured JPEG pair with a caption through CommunityClient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.App.Commentary;
using JalteTo.App.Connectivity;
using JalteTo.App.Overlays;
using JalteTo.App.Services;
using JalteTo.Core.Community;
using JalteTo.Core.Files;
using JalteTo.Core.Historical;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard;

public partial class TickerCard
{
    /// <summary>
    /// Drops the time of day and forces the kind to UTC, so the stamp is midnight UTC of the bar's
    /// date whatever kind the source DateTime had. Daily bars have no VWAP, so that slot is null.
    /// </summary>
    private static CommentaryChartBar ToCommentaryBar(HistoricalDailyBar b) =>
        new(new DateTimeOffset(DateTime.SpecifyKind(b.Date.Date, DateTimeKind.Utc)).ToUnixTimeMilliseconds(),
            b.Open, b.High, b.Low, b.Close, default(decimal?));

    /// <summary>
    /// Intraday bars keep their own offset; ToUnixTimeMilliseconds gives the absolute instant, and
    /// the bar's VWAP is carried through.
    /// </summary>
    private static CommentaryChartBar ToCommentaryBar(OhlcBar b) =>
        new(b.Time.ToUnixTimeMilliseconds(), b.Open, b.High, b.Low, b.Close, b.Vwap);

    /// <summary>The cycle chart window: frame tabs, markup tools, zone/volume/average toggles and share.</summary>
    private sealed class CycleMarkupSession
    {
        public TickerCard Card = null!;
        /// <summary>
        /// Frame key shared by FrameFor, LoadMarkup and SaveMarkup. Render treats the values "SPY"
        /// and "Sector" as cross-charts when choosing the empty-state text.
        /// </summary>
        public string Current = "";
        public TextBlock TitleText = null!;
        public bool ShowZone;
        public TextBlock SubText = null!;
        public Grid ChartHost = null!;
        public ContentControl CandleHost = null!;
        public SolidColorBrush Muted = null!;
        public ContentControl VolumeHost = null!;
        public bool ShowAvg;
        public bool ShowVolume;
        public ChartMarkupCanvas Markup = null!;
        public Dictionary<string, Button> FrameButtons = new();
        public Dictionary<ChartMarkupCanvas.Tool, Button> Tools = new();
        public WrapPanel Bar = null!;
        public List<(Border Swatch, Color Color)> Swatches = new();
        public Button ZoneToggle = null!;
        public Button VolToggle = null!;
        public Button AvgToggle = null!;
        public Border Shot = null!;
        public Button Share = null!;
        public Window PopupWindow = null!;

        /// <summary>
        /// Builds the subtitle from the span, the frame label and note, the zone (only while
        /// ShowZone is on), the frame's own note and the card's cycle verdict, joined by " · ". For
        /// example, a zone of (12.5, 14) adds "zone $12.50 – $14.00".
        /// </summary>
        public void Render()
        {
            var frame = Card.FrameFor(Current);
            TitleText.Text = $"${Card.TickerName}   {frame.Title} · cycle";
            var parts = new List<string> { frame.Span };
            if (frame.Frame is not null)
            {
                parts.Add(frame.Frame.Label);
                var note = frame.Frame.Note();
                if (!string.IsNullOrEmpty(note))
                    parts.Add(note);
            }
            if (frame.Zone is { } zone && ShowZone)
                parts.Add($"zone ${zone.Item1.ToString("0.00", CultureInfo.InvariantCulture)} – ${zone.Item2.ToString("0.00", CultureInfo.InvariantCulture)}");
            if (frame.Note is not null)
                parts.Add(frame.Note);
            if (Card._cycleVerdict is { } verdict)
                parts.Add($"cycle {verdict.Best}{(verdict.BestUp ? " ↑" : " ↓")}");
            SubText.Text = string.Join(" · ", parts);

            // Clamped to at least 200×160, so the chart still gets a usable size before layout,
            // when ActualWidth and ActualHeight are still 0.
            var width = Math.Max(200, ChartHost.ActualWidth);
            var height = Math.Max(160, ChartHost.ActualHeight);
            // No frame data means a placeholder message instead of candles. The volume content is
            // cleared, but its Visibility is left as it was because of the early return.
            if (frame.Frame is null)
            {
                var crossChart = Current == "SPY" || Current == "Sector";
                CandleHost.Content = new TextBlock
                {
                    Text = crossChart
                        ? $"No saved bars for {(Current == "SPY" ? "SPY" : Card._snap?.Cycle?.SectorSymbol ?? "the sector ETF")} yet. Run Prepare → Daily once on 1.3.7; it saves SPY and the sector ETFs for the cycle chart."
                        : "Not enough history for this chart yet.",
                    Foreground = Muted,
                    FontSize = 13,
                    Margin = new Thickness(8),
                    TextWrapping = TextWrapping.Wrap,
                };
                VolumeHost.Content = null;
                return;
            }
            // The zone is passed only while ShowZone is on; the level and the average flag are
            // always passed through.
            CandleHost.Content = Card.Candles(frame.Frame, width, height, ShowZone ? frame.Zone : null, frame.Level, ShowAvg);
            // The volume strip is drawn at a fixed 48 px height, matching the candle width.
            VolumeHost.Content = ShowVolume ? VolumeBars(frame.Frame, width, 48) : null;
            VolumeHost.Visibility = ShowVolume ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Reads marks stored under the current key, so Current must already be set to the new
        /// frame before this is called.
        /// </summary>
        public void LoadMarkup() => Markup.Import(Card.LoadMarkup(Current));

        public void SaveMarkup() => Card.SaveMarkup(Current, Markup.Export());

        public void OnSizeChanged(object sender, SizeChangedEventArgs e) => Render();

        /// <summary>
        /// Clicking the tool that is already active switches back to None, so the button acts as a
        /// toggle. Focus moves to the canvas so Esc and the mouse act on it next. The button is
        /// registered in Tools so OnToolSelected can repaint it.
        /// </summary>
        public void AddTool(ChartMarkupCanvas.Tool tool, string glyph, string tip)
        {
            var button = MakeToggleButton(glyph, tip + " · right-click the chart or Esc to stop", 30);
            button.Click += (_, _) =>
            {
                Markup.Current = Markup.Current == tool ? ChartMarkupCanvas.Tool.None : tool;
                Markup.Focus();
            };
            Tools[tool] = button;
            Bar.Children.Add(button);
        }

        /// <summary>
        /// Lights only the button whose tool matches; selecting None leaves every registered button
        /// unlit.
        /// </summary>
        public void OnToolSelected(ChartMarkupCanvas.Tool selected)
        {
            foreach (var (tool, button) in Tools)
                PaintToggle(button, tool == selected);
        }

        public void OnUndo(object sender, RoutedEventArgs e) => Markup.Undo();

        public void OnClear(object sender, RoutedEventArgs e) => Markup.ClearMarks();

        /// <summary>
        /// Each toggle flips its flag, repaints its button and fully re-renders, because the
        /// candles and volume are rebuilt from the flags.
        /// </summary>
        public void OnZoneToggle(object sender, RoutedEventArgs e)
        {
            ShowZone = !ShowZone;
            PaintToggle(ZoneToggle, ShowZone);
            Render();
        }

        public void OnVolumeToggle(object sender, RoutedEventArgs e)
        {
            ShowVolume = !ShowVolume;
            PaintToggle(VolToggle, ShowVolume);
            Render();
        }

        public void OnAvgToggle(object sender, RoutedEventArgs e)
        {
            ShowAvg = !ShowAvg;
            PaintToggle(AvgToggle, ShowAvg);
            Render();
        }

        /// <summary>
        /// The active tool is reset first so an in-progress tool isn't left active during capture.
        /// Only the listed exception types are swallowed; they leave captured null, and the tooltip
        /// reports the failure.
        /// </summary>
        public void OnShare(object sender, RoutedEventArgs e)
        {
            Markup.Current = ChartMarkupCanvas.Tool.None;
            (byte[], byte[])? captured = null;
            try
            {
                captured = ChartJpeg.Encode(Shot);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException or OutOfMemoryException)
            {
            }
            if (captured is not { } images)
            {
                Share.ToolTip = "Couldn't capture the chart. Try again.";
                return;
            }
            // Hands the JPEG pair, the share line for the current frame and this popup window to
            // the card's share flow.
            Card.ShowCycleShare(images, Card.CycleShareLine(Current), PopupWindow);
        }

        public void OnClose(object sender, RoutedEventArgs e) => PopupWindow.Close();

        /// <summary>
        /// Skips an Esc that an earlier handler already marked handled, so the same keypress
        /// doesn't both act there and close the window.
        /// </summary>
        public void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && !e.Handled)
            {
                e.Handled = true;
                PopupWindow.Close();
            }
        }

        /// <summary>
        /// Saves the current frame's marks on every close path. The card's reference is cleared
        /// only if it still points at this window, so a newer window's reference survives.
        /// </summary>
        public void OnClosed(object? sender, EventArgs e)
        {
            Card.SaveMarkup(Current, Markup.Export());
            if (Card._markupWindow == PopupWindow)
                Card._markupWindow = null;
        }
    }

    /// <summary>One frame tab of the cycle chart window.</summary>
    private sealed class CycleFrameTab
    {
        public string FrameKey = "";
        public CycleMarkupSession Session = null!;

        /// <summary>
        /// Saves under the old key before Current changes; in the reverse order the old frame's
        /// marks would be written under the new key. Then the tabs are repainted, the new frame's
        /// marks are loaded and the chart is redrawn.
        /// </summary>
        public void OnClick(object sender, RoutedEventArgs e)
        {
            Session.Card.SaveMarkup(Session.Current, Session.Markup.Export());
            Session.Current = FrameKey;
            foreach (var (key, button) in Session.FrameButtons)
                PaintToggle(button, key == Session.Current);
            Session.LoadMarkup();
            Session.Render();
        }
    }

    /// <summary>One pen-color swatch of the cycle chart window.</summary>
    private sealed class CycleSwatch
    {
        public Color Color;
        public CycleMarkupSession Session = null!;

        /// <summary>
        /// Sets the pen and gives a white border to every swatch whose color equals the chosen one;
        /// all other swatches go transparent.
        /// </summary>
        public void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            Session.Markup.PenColor = Color;
            foreach (var (swatch, color) in Session.Swatches)
                swatch.BorderBrush = color == Color ? Brushes.White : Brushes.Transparent;
        }
    }

    /// <summary>The intraday chart popup's footer: enlarge, refresh, close and the status line.</summary>
    private sealed class ChartPopupFooter
    {
        public TickerCard Card = null!;
        public TextBlock ExpandGlyph = null!;
        public Button Expand = null!;
        public IReadOnlyList<OhlcBar> Bars = Array.Empty<OhlcBar>();
        public bool IsToday;
        public IntradayChart? Chart;
        public TextBlock FooterNote = null!;

        /// <summary>
        /// Closes the intraday popup. OnCloseClick does the same for the footer's close button.
        /// </summary>
        public void OnPopupClose(object sender, RoutedEventArgs e) => Card._chartPopup.IsOpen = false;

        /// <summary>
        /// Flips the size first, then reads the new _chartLarge to pick the glyph and tooltip, so
        /// both show the state after the toggle.
        /// </summary>
        public void OnExpandClick(object sender, RoutedEventArgs e)
        {
            Card.SetChartLarge(!Card._chartLarge);
            ExpandGlyph.Text = Card._chartLarge ? "\uE73F" : "\uE740";
            Expand.ToolTip = Card._chartLarge ? "Back to normal size" : "Enlarge chart (1.5×). Shares still post at normal size.";
        }

        /// <summary>
        /// A forced note from the card overrides everything, and fewer than two bars gives the
        /// empty-state message. For example, 78 bars today with 5-minute candles and VWAP on reads
        /// "Today · 78 bars · ET · dashed = previous close · gold = VWAP · 5-min candles". The VWAP
        /// hint also shows while Chart is null.
        /// </summary>
        public string FooterText() => Card._chartForceNote ?? (Bars.Count >= 2
            ? $"{(IsToday ? "Today" : "Last trading day — the market is closed today or hasn't opened yet")} · {Bars.Count} bars · ET · dashed = previous close{(Chart is null || Chart.ShowVwap ? " · gold = VWAP" : "")}{(Chart is { Kind: IntradayChart.ChartKind.Candles } c ? $" · {c.CandleMinutes}-min candles" : Chart is { Kind: IntradayChart.ChartKind.HeikinAshi } h ? $" · {h.CandleMinutes}-min Heikin-Ashi" : "")}"
            : "No intraday bars yet. They load while Realtime Fetch runs (Settings → Realtime), or after a Prepare run.");

        /// <summary>
        /// Starts the card's forced chart reload and returns without waiting for it.
        /// </summary>
        public void OnRefreshClick(object sender, RoutedEventArgs e) => Card.ForceChartAsync();

        public void OnCloseClick(object sender, RoutedEventArgs e) => Card._chartPopup.IsOpen = false;

        public void UpdateFooter() => FooterNote.Text = FooterText();
    }

    /// <summary>The intraday chart toolbar: view kind, candle size, VWAP/volume, markup tools, pen color and share.</summary>
    private sealed class ChartToolbar
    {
        public SolidColorBrush Ink = null!;
        public SolidColorBrush ActiveBack = null!;
        public IAppSettings? Prefs;
        public TextBlock SizeText = null!;
        public IntradayChart Chart = null!;
        public Button SizeButton = null!;
        /// <summary>
        /// Candle size used when the saved preference is 0, the Session-Slice Plan entry.
        /// </summary>
        public int PlanMinutes;
        public Action ViewChanged = null!;
        public Button LineView = null!;
        public Button CandleView = null!;
        public Button HeikinView = null!;
        public Button VwapToggle = null!;
        public Button VolumeToggle = null!;
        public ChartMarkupCanvas Markup = null!;
        public Dictionary<ChartMarkupCanvas.Tool, Button> Tools = new();
        public WrapPanel Row = null!;
        public Border PenBar = null!;
        public ShadePicker Picker = null!;
        public Popup PickerPop = null!;
        public TickerCard Card = null!;
        public FrameworkElement Shot = null!;
        public Button Share = null!;

        /// <summary>
        /// Parses path markup into a 14×14 stroked icon. Stretch None keeps the geometry at its
        /// drawn coordinates, and fill is optional.
        /// </summary>
        public FrameworkElement Icon(string data, bool fill = false) => new Path
        {
            Data = Geometry.Parse(data),
            Stroke = Ink,
            Fill = fill ? Ink : null,
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Width = 14,
            Height = 14,
            Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        public FrameworkElement Glyph(string glyph) => new TextBlock
        {
            Text = glyph,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = Ink,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        /// <summary>
        /// Clearing the local value instead of assigning a brush lets the button fall back to its
        /// style or default background.
        /// </summary>
        public void SetActive(Button button, bool on)
        {
            if (on)
            {
                button.Background = ActiveBack;
                return;
            }
            button.ClearValue(Control.BackgroundProperty);
        }

        /// <summary>
        /// Does nothing without a settings object; otherwise it applies the change and saves at
        /// once, so each choice is stored as it is made.
        /// </summary>
        public void Persist(Action<IAppSettings> change)
        {
            if (Prefs is not null)
            {
                change(Prefs);
                Prefs.Save();
            }
        }

        /// <summary>
        /// A stored 0 means the plan size is in use, which the tooltip notes. The size button is
        /// disabled and dimmed to 0.45 opacity for line view, where candle size doesn't apply.
        /// </summary>
        public void RefreshSize()
        {
            var saved = Prefs?.ChartCandleMinutes ?? 0;
            SizeText.Text = $"{Chart.CandleMinutes}m";
            SizeButton.ToolTip = $"Candle size: {Chart.CandleMinutes} min{(saved == 0 ? " (Session-Slice Plan)" : "")}. Click to change.";
            SizeButton.IsEnabled = Chart.Kind != IntradayChart.ChartKind.Line;
            SizeButton.Opacity = SizeButton.IsEnabled ? 1 : 0.45;
        }

        /// <summary>
        /// The menu is rebuilt on each click, so its check mark follows the saved value. For
        /// example, with PlanMinutes 5, choosing the plan sets the chart to 5 but stores 0, so the
        /// stored choice keeps following the plan rather than a fixed 5.
        /// </summary>
        public void OnSizeClick(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = SizeButton, Placement = PlacementMode.Bottom };
            var saved = Prefs?.ChartCandleMinutes ?? 0;
            foreach (var minutes in new[] { 0, 1, 3, 5, 15 })
            {
                var item = new MenuItem
                {
                    Header = minutes == 0 ? $"Session-Slice Plan ({PlanMinutes} min)" : $"{minutes} min",
                    IsCheckable = true,
                    IsChecked = minutes == saved,
                };
                item.Click += (_, _) =>
                {
                    // Each foreach iteration has its own minutes variable, so every item's handler
                    // keeps its own value.
                    Chart.CandleMinutes = minutes == 0 ? PlanMinutes : minutes;
                    Persist(p => p.ChartCandleMinutes = minutes);
                    RefreshSize();
                    ViewChanged();
                };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        public void RefreshView()
        {
            SetActive(LineView, Chart.Kind == IntradayChart.ChartKind.Line);
            SetActive(CandleView, Chart.Kind == IntradayChart.ChartKind.Candles);
            SetActive(HeikinView, Chart.Kind == IntradayChart.ChartKind.HeikinAshi);
            RefreshSize();
        }

        /// <summary>
        /// The kind is applied, the buttons (including the size button's enabled state) are
        /// refreshed and the chart is redrawn before the style string is saved. Any kind outside
        /// the two named cases is stored as "line".
        /// </summary>
        public void SetKind(IntradayChart.ChartKind kind)
        {
            Chart.Kind = kind;
            RefreshView();
            ViewChanged();
            Persist(p => p.ChartStyle = kind switch
            {
                IntradayChart.ChartKind.Candles => "candles",
                IntradayChart.ChartKind.HeikinAshi => "heikin",
                _ => "line",
            });
        }

        public void OnLineView(object sender, RoutedEventArgs e) => SetKind(IntradayChart.ChartKind.Line);

        public void OnCandleView(object sender, RoutedEventArgs e) => SetKind(IntradayChart.ChartKind.Candles);

        public void OnHeikinView(object sender, RoutedEventArgs e) => SetKind(IntradayChart.ChartKind.HeikinAshi);

        public void RefreshToggles()
        {
            SetActive(VwapToggle, Chart.ShowVwap);
            SetActive(VolumeToggle, Chart.ShowVolume);
        }

        /// <summary>
        /// The VWAP change is saved, the buttons are repainted and the view is redrawn; the
        /// footer's VWAP hint reads the same flag.
        /// </summary>
        public void OnVwapToggle(object sender, RoutedEventArgs e)
        {
            Chart.ShowVwap = !Chart.ShowVwap;
            Persist(p => p.ChartShowVwap = Chart.ShowVwap);
            RefreshToggles();
            ViewChanged();
        }

        /// <summary>
        /// Flips volume, saves it and repaints the toggles; unlike the VWAP toggle it does not call
        /// ViewChanged.
        /// </summary>
        public void OnVolumeToggle(object sender, RoutedEventArgs e)
        {
            Chart.ShowVolume = !Chart.ShowVolume;
            Persist(p => p.ChartShowVolume = Chart.ShowVolume);
            RefreshToggles();
        }

        /// <summary>
        /// Same toggle behaviour as the cycle window's tools, but it uses bar-style buttons and the
        /// row panel.
        /// </summary>
        public void AddTool(ChartMarkupCanvas.Tool tool, object icon, string tip)
        {
            var button = MakeBarButton(icon, tip + " · right-click the chart or Esc to stop", 0);
            button.Click += (_, _) =>
            {
                Markup.Current = Markup.Current == tool ? ChartMarkupCanvas.Tool.None : tool;
                Markup.Focus();
            };
            Tools[tool] = button;
            Row.Children.Add(button);
        }

        public void OnToolSelected(ChartMarkupCanvas.Tool current)
        {
            foreach (var (tool, button) in Tools)
                SetActive(button, tool == current);
        }

        /// <summary>
        /// Also paints the pen bar with a new brush of that color, since PenSwatch relies on it as
        /// the only visible sign of the chosen pen.
        /// </summary>
        public void SetPen(Color color)
        {
            Markup.PenColor = color;
            PenBar.Background = new SolidColorBrush(color);
        }

        /// <summary>
        /// Strings that ColorConverter cannot parse raise FormatException and are ignored, leaving
        /// the pen unchanged.
        /// </summary>
        public void SetPenHex(string hex)
        {
            try
            {
                SetPen((Color)ColorConverter.ConvertFromString(hex));
            }
            catch (FormatException)
            {
            }
        }

        /// <summary>
        /// Seeds the picker with the pen as "#RRGGBB", dropping alpha. For example, R=255, G=128,
        /// B=0 gives "#FF8000".
        /// </summary>
        public void OnPickerClick(object sender, RoutedEventArgs e)
        {
            var color = Markup.PenColor;
            Picker.SetHex("#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2"), false);
            PickerPop.IsOpen = true;
            Picker.OpenPicker();
        }

        public void OnUndo(object sender, RoutedEventArgs e) => Markup.Undo();

        /// <summary>
        /// The card captures the shot element and handles the share itself; the share button is
        /// passed along with it.
        /// </summary>
        public void OnShare(object sender, RoutedEventArgs e) => Card.ShareMarkupAsync(Shot, Share);
    }

    /// <summary>One pen-color swatch of the intraday chart toolbar.</summary>
    private sealed class PenSwatch
    {
        public Color Color;
        public ChartToolbar Toolbar = null!;

        /// <summary>
        /// Only sets the pen; unlike CycleSwatch, no swatch borders are repainted.
        /// </summary>
        public void OnMouseDown(object sender, MouseButtonEventArgs e) => Toolbar.SetPen(Color);
    }

    /// <summary>The community post dialog: posts the captured chart with the note as its caption.</summary>
    private sealed class CommunityPostDialog
    {
        public bool Busy;
        public Button Post = null!;
        public TextBlock Status = null!;
        public CommunityClient Community = null!;
        public TickerCard Card = null!;
        public TextBox Box = null!;
        public (byte[], byte[])? Jpeg;
        public Window Dialog = null!;

        /// <summary>
        /// The Busy flag stops a click and an Enter from sending the same post twice while one is
        /// in flight. Jpeg must already hold both images, since it is dereferenced without a check.
        /// On success, DialogResult is set to true and the button stays disabled. On failure, the
        /// message (or a fallback) is shown in the danger color and the button is restored.
        /// </summary>
        public async Task PostAsync()
        {
            if (Busy)
                return;
            Busy = true;
            Post.IsEnabled = false;
            Post.Content = "Sharing…";
            Status.Text = "";

            try
            {
                // The caption is built from the ticker name and the note, and both images are sent
                // as base64 strings.
                var res = await Community.PostMarkupAsync(MarkupImages.Caption(Card.TickerName, Box.Text), Card.TickerName,
                    Convert.ToBase64String(Jpeg!.Value.Item1), Convert.ToBase64String(Jpeg.Value.Item2), default, null, null, null);
                if (res.IsOk)
                {
                    Dialog.DialogResult = true;
                    return;
                }
                Status.Text = res.Message ?? "Couldn't share.";
                Status.Foreground = Brush("Brush.Danger", Color.FromRgb(0xE5, 0x73, 0x73));
                Post.Content = "Post";
                Post.IsEnabled = true;
            }
            catch (InvalidOperationException) { }
            finally { Busy = false; }
        }

        /// <summary>
        /// Async void, as the event signature requires; exceptions other than those PostAsync
        /// catches are not observed here.
        /// </summary>
        public async void OnPostClick(object sender, RoutedEventArgs e) => await PostAsync();

        // Enter = post.
        public async void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Marking Enter handled stops it from passing on to other handlers before the post
            // starts.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await PostAsync();
            }
        }
    }
}
