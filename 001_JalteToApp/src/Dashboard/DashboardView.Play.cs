using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using JalteTo.App.Commentary;
using JalteTo.Core.Commentary;

namespace JalteTo.App.Dashboard;

// Play-by-Play: the header pill, the hub it drives, its settings, the menu's parts, the result
// chart and the stage page (the hub's overlay chart/slider page in a WebView2 over the board).
public partial class DashboardView
{
    /// <summary>The pill in the header, the layer over the board, and the once-a-second tick
    /// that keeps them in step with the hub.</summary>
    private void InitPlayByPlay()
    {
        if (_pbpNav != null) return;
        var dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0), Visibility = Visibility.Hidden, VerticalAlignment = VerticalAlignment.Center };
        dot.SetResourceReference(Shape.FillProperty, "Hdr.Teal");
        _pbpDot = dot;
        _pbpLabel = new TextBlock { Text = "🎙 Play-by-Play", FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(dot);
        row.Children.Add(_pbpLabel);
        _pbpNav = new Border { Child = row, CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(6, 0, 0, 0), Cursor = Cursors.Hand, BorderThickness = new Thickness(1) };
        _pbpNav.SetResourceReference(Border.BackgroundProperty, "Hdr.ChipBack");
        _pbpNav.SetResourceReference(Border.BorderBrushProperty, "Hdr.PillLine");
        // A click on the pill stops a running demo; otherwise it opens the menu.
        _pbpNav.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            if (_commentary?.PlayDemoRunning == true) _commentary.PlayDemoStop();
            else OpenPlayMenu();
        };
        (NavPill.Child as Panel)?.Children.Add(_pbpNav);
        PreviewKeyDown += (_, e) =>
        {
            // Ctrl+Shift+P starts or stops the show; Esc ends the demo.
            if (e.Key == Key.P && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift)) { e.Handled = true; _ = PlayToggleAsync(); }
            else if (e.Key == Key.Escape && _commentary?.PlayDemoRunning == true) { e.Handled = true; _commentary.PlayDemoStop(); }
        };
        BuildPlayLayer();
        _pbpTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) => PlayTick(), Dispatcher);
        _pbpTimer.Start();
    }

    /// <summary>Subscribes the board to the hub's cues and stage events, once per hub instance.</summary>
    private void HookPlayHub()
    {
        if (_commentary == null || ReferenceEquals(_pbpHooked, _commentary)) return;
        _pbpHooked = _commentary;
        _commentary.PlaySpoken += OnPlayCue;
        _commentary.PlayChanged += PlayTick;
        // Captions closed with ✕ come back when the show next starts.
        _commentary.PlayChanged += () => { if (_commentary?.PlayRunning != true) _pbpCaptionClosed = false; };
        _commentary.PlayChartShown += seconds => ShowStageFor(seconds, slider: false);
        _commentary.PlaySliderShown += seconds => ShowStageFor(seconds, slider: true);
    }

    /// <summary>The hub, made on first use.</summary>
    private CommentaryHub PlayHub()
    {
        _commentary ??= new CommentaryHub(this, DataRoot, Dispatcher);
        HookPlayHub();
        return _commentary;
    }

    /// <summary>The board's tickers, for the follow list.</summary>
    private IReadOnlyList<string> PlayBoard() => ((ICommentarySource)this).CommentaryBoardTickers();

    /// <summary>The commentary settings Play-by-Play edits: the open studio's when it has them,
    /// else the file's; kept until the studio window closes.</summary>
    private CommentarySettings PlaySettings() =>
        _pbpSettings ??= _commentary?.SettingsProvider?.Invoke() ?? CommentarySettings.Load(DataRoot);

    /// <summary>The Play-by-Play part of the settings.</summary>
    private PlayByPlaySettings PlayOptions => PlaySettings().Play;

    /// <summary>Writes the settings and lets the studio's Play tab show the change.</summary>
    public void SavePlaySettings()
    {
        try { PlaySettings().Save(DataRoot); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { LogEvent("Play-by-Play: settings not saved (" + ex.Message + ")"); }
        _commentaryWindow?.RefreshPlayTab();
    }

    /// <summary>The demo on made-up prices; its refusal, if any, shows as a toast.</summary>
    public async Task PlayDemoAsync()
    {
        if (await PlayHub().PlayDemoAsync(PlaySettings()) is { } note) ShowPlayToast(note);
    }

    /// <summary>Start or stop the show (Ctrl+Shift+P and the menu's button).</summary>
    public Task PlayToggleAsync()
    {
        var hub = PlayHub();
        if (hub.PlayDemoRunning) hub.PlayDemoStop();
        else if (hub.PlayRunning) hub.PlayStop("you turned it off");
        else if (hub.Running) PlayError("Play-by-Play is hidden while a Creator Studio show runs.", "Creator Studio is live");
        else hub.PlayStart();
        PlayTick();
        return Task.CompletedTask;
    }

    private void PlayError(string text, string title) =>
        MessageBox.Show(Window.GetWindow(this), text, title, MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>A frozen brush from a hex colour.</summary>
    private static SolidColorBrush PbpBrush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>Menu text in one of the header's theme colours.</summary>
    private static TextBlock MenuText(string text, string brushKey, double size, bool bold)
    {
        var t = new TextBlock { Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap };
        t.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return t;
    }

    private TextBlock Txt(string text, string brushKey, double size, bool bold) => MenuText(text, brushKey, size, bold);

    private PlayMenuBuilder PlayMenu() => new() { owner = this, hub = PlayHub(), settings = PlayOptions, muted = _commentary?.MutedUntil > DateTimeOffset.Now };

    private Border PlayBtn(string text, Action click, bool enabled, bool active) => PlayMenu().MenuButton(text, click, enabled, active);

    private UIElement ChoiceRow<T>(string label, IEnumerable<(string, T)> items, T current, Action<T> set, bool enabled) =>
        PlayMenu().Segmented(label, items, current, set, enabled);

    private Border PlayMenuItem(string text, Action click, bool enabled) => PlayMenu().MenuItem(text, click, enabled);

    /// <summary>Today's closes as a line, with the entry, target and fail levels when the cue has them.</summary>
    private FrameworkElement PlayChartCanvas(CommentaryChartData data, PlayCue cue, double width, double height)
    {
        var canvas = new Canvas { Width = width, Height = height, ClipToBounds = true };
        var closes = data.Today.Select(b => b.C).ToList();
        var levels = new[] { cue.Entry, cue.Target, cue.Fail }.Where(l => l is > 0m).Select(l => l!.Value).ToList();
        decimal lo = closes.Concat(levels).Min(), hi = closes.Concat(levels).Max();
        double span = (double)(hi - lo);
        if (span <= 0) span = 1;
        double Y(decimal v) => height - 4 - (double)(v - lo) / span * (height - 8);
        foreach (var (level, brush) in new[] { (cue.Entry, PbpMuted), (cue.Target, PbpUp), (cue.Fail, PbpDown) })
        {
            if (level is not > 0m) continue;
            canvas.Children.Add(new Line { X1 = 0, X2 = width, Y1 = Y(level.Value), Y2 = Y(level.Value), Stroke = brush, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 3 } });
        }
        var line = new Polyline { Stroke = cue.IsHit ? PbpUp : PbpDown, StrokeThickness = 2 };
        for (int i = 0; i < closes.Count; i++)
            line.Points.Add(new Point(closes.Count == 1 ? 0 : i * width / (closes.Count - 1), Y(closes[i])));
        canvas.Children.Add(line);
        return canvas;
    }

    /// <summary>True when this result's chart was already shown within the hour.</summary>
    private bool RepeatChart(PlayCue cue)
    {
        var key = cue.Ticker.ToUpperInvariant() + "|" + (cue.ArcId.Length > 0 ? cue.ArcId : cue.Kind.ToString());
        var now = DateTimeOffset.Now;
        if (_pbpCharted.TryGetValue(key, out var at) && now - at < TimeSpan.FromHours(1)) return true;
        _pbpCharted[key] = now;
        return false;
    }

    /// <summary>A slider is up on the stage; charts wait for it.</summary>
    private bool SliderOpen => _pbpSliderShown && _pbpWeb is { Visibility: Visibility.Visible };

    /// <summary>The stage (chart or slider page) is up over the board.</summary>
    private bool PlayStageOpen => _pbpWeb is { Visibility: Visibility.Visible };

    /// <summary>The hub points its chart page at the cue; the stage shows it when the page is loaded.</summary>
    private bool ShowPlayStageChart(PlayCue cue)
    {
        if (!_pbpWebReady || _commentary is not { } hub || !hub.PlayShowChart(cue)) return false;
        ShowStageFor(CommentaryHub.PlayChartSeconds, slider: false);
        return true;
    }

    /// <summary>Shows the stage for the given seconds, then takes it down.</summary>
    private void ShowStageFor(double seconds, bool slider)
    {
        if (!_pbpWebReady || _pbpWeb == null) return;
        _pbpSliderShown = slider;
        _pbpWeb.Visibility = Visibility.Visible;
        _pbpChartAt = DateTimeOffset.Now;
        var close = new DispatcherTimer(TimeSpan.FromSeconds(Math.Max(1, seconds)), DispatcherPriority.Background, (s, _) =>
        {
            ((DispatcherTimer)s!).Stop();
            if (_pbpSliderShown == slider) CloseStageChart();
            // A chart held back while the slider was up gets its turn now.
            if (slider) ShowPendingChart();
        }, Dispatcher);
        close.Start();
    }

    private void CloseStageChart()
    {
        if (_pbpWeb != null) _pbpWeb.Visibility = Visibility.Hidden;
        _pbpSliderShown = false;
    }

    /// <summary>Loads the hub's overlay page into the stage. Without the WebView2 runtime the
    /// stage stays off and charts fall back to the board popup.</summary>
    private async Task<bool> LoadStagePageAsync(string url)
    {
        if (_pbpLayer == null) return false;
        _pbpWebLoading = true;
        try
        {
            if (_pbpWeb == null)
            {
                _pbpWeb = new Microsoft.Web.WebView2.Wpf.WebView2
                {
                    Visibility = Visibility.Hidden, IsHitTestVisible = false, DefaultBackgroundColor = System.Drawing.Color.Transparent,
                    Margin = new Thickness(60, 40, 60, 90),
                };
                Panel.SetZIndex(_pbpWeb, 1);
                _pbpLayer.Children.Add(_pbpWeb);
                await _pbpWeb.EnsureCoreWebView2Async().ConfigureAwait(true);
            }
            var wait = new NavigationWait { done = new TaskCompletionSource<bool>() };
            _pbpWeb.CoreWebView2.NavigationCompleted += wait.OnNavigationCompleted;
            _pbpWeb.CoreWebView2.Navigate(url);
            var ok = await wait.done.Task.ConfigureAwait(true);
            _pbpWeb.CoreWebView2.NavigationCompleted -= wait.OnNavigationCompleted;
            _pbpWebReady = ok;
            if (ok) _pbpWebUrl = url;
            return ok;
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            _pbpWebReady = false;
            _pbpWebUrl = url;   // not retried for the same page
            LogEvent("Play-by-Play: stage off (" + ex.GetType().Name + ")");
            return false;
        }
        finally { _pbpWebLoading = false; }
    }
}
