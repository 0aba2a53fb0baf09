/*
 * Drives the dashboard's Play-by-Play overlay: it toggles which tickers a card follows, marks
 * cards as followed or speaking, and shows a caption strip, a toast and HIT/MISS chart popups.
 * BuildPlayLayer must run first to create the overlay grid. Without it, captions and charts are
 * skipped and toasts go to the event log. OnPlayCue handles each incoming cue: it animates the
 * avatar, fills the caption, sets the speaking ticker with a timer that clears it, and then either
 * shows a result chart at once or parks it as a pending cue with a catch-up timer. Fields such as
 * _pbpCardsKey, _pbpSpeaking, _pbpChart and _pbpChartAt carry state between these steps, and each
 * timer is stopped before it is replaced.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.App.Commentary;
using JalteTo.Core.Commentary;
using Microsoft.Win32;

namespace JalteTo.App.Dashboard;

public partial class DashboardView : UserControl, ICommentarySource
{
    /// <summary>Follow-state change from a card's 🎙 — full set validation (cap, plans), toast on refusal, board refresh.</summary>
    private void OnPlayFollowClicked(TickerCard card)
    {
        var options = PlayOptions;
        var board = PlayBoard();
        // Toggle returns false when it refuses the change, and the toast text is then built from
        // the plan. For the Analyst plan it adds the suggestion to follow the FullPbp count with
        // Desk; other plans end with a full stop.
        if (!PlayFeatures.Toggle(options, card.TickerName, board))
        {
            var plan = options.Plan;
            ShowPlayToast(PlayFeatures.Name(plan) + " follows " + PlayFeatures.FullTickers(plan) + " tickers. Turn one off first" +
                (plan == PlayPlan.Analyst ? ", or follow " + PlayFeatures.FullTickers(PlayPlan.FullPbp) + " with Desk." : "."));
            return;
        }
        // Settings are saved and the hub is told only after the toggle was accepted.
        SavePlaySettings();
        _commentary?.PlayFollowChanged(PlaySettings());
        // Clearing the cache key forces RefreshPlayCards to rebuild every card. When Play is not
        // running the follow list is empty, so the key alone would not change after a toggle.
        _pbpCardsKey = "";
        RefreshPlayCards();
    }

    /// <summary>🎙 per card (sync with the hub's Play state): speaking / will-follow / low-alpha.</summary>
    private void RefreshPlayCards()
    {
        bool playing = _commentary?.PlayRunning == true || _commentary?.PlayDemoRunning == true;
        // When neither live nor demo Play runs, the empty list clears the follow mark on every
        // card.
        var follow = playing ? PlayFeatures.FollowedOn(PlayOptions, PlayBoard()) : new List<string>();
        // The key sums up everything the card pass depends on, for example
        // "True|AAPL,MSFT|AAPL|5". Including the card count means an added or removed card also
        // triggers a rebuild.
        string key = playing + "|" + string.Join(",", follow) + "|" + _pbpSpeaking + "|" + _cards.Count;
        if (key == _pbpCardsKey)
            return;                       // nothing changed — skip the per-card rebuild on idle ticks
        _pbpCardsKey = key;
        foreach (var card in _cards)
        {
            // Card names are trimmed and upper-cased before the follow lookup. The speaking check
            // compares without regard to case and only counts while Play runs.
            var t = card.TickerName.Trim().ToUpperInvariant();
            card.SetPlayFollow(playing, follow.Contains(t),
                playing && string.Equals(t, _pbpSpeaking, StringComparison.OrdinalIgnoreCase));
        }
    }

    private void BuildPlayLayer()
    {
        // Builds the layer at most once, and only when the view's content is a Grid to host it.
        if (_pbpLayer != null || Content is not Grid body)
            return;
        _pbpLayer = new Grid { IsHitTestVisible = true, Background = null };   // only captions block, clicks fall through
        // Spanning all rows lets the overlay cover the whole body. Math.Max keeps the span at 1
        // when the grid has no row definitions.
        Grid.SetRowSpan(_pbpLayer, Math.Max(1, body.RowDefinitions.Count));
        // The high Z index keeps captions, toast and chart above board children with a lower
        // index.
        Panel.SetZIndex(_pbpLayer, 900);

        _pbpCaptionText = new TextBlock { Foreground = PbpInk, FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        _pbpCaptionNext = new TextBlock { Foreground = PbpMuted, FontSize = 12.5, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        _pbpDemoTag = new Border
        {
            Child = new TextBlock { Text = "Demo · made-up prices", Foreground = PbpTeal, FontSize = 11, FontWeight = FontWeights.SemiBold },
            BorderBrush = PbpGold, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed
        };
        var skip = PlayStripButton("⏭", "Skip this line", () => _commentary?.SkipCurrent());
        // The flag makes OnPlayCue stop filling and showing the caption strip.
        var close = PlayStripButton("✕", "Hide captions until Play-by-Play starts again", () =>
        {
            _pbpCaptionClosed = true;
            HidePlayCaption();
        });
        // The tools dock right and the demo tag docks left. The caption text is added last, so
        // LastChildFill gives it the remaining width.
        var strip = new DockPanel { LastChildFill = true };
        var tools = new StackPanel { Orientation = Orientation.Horizontal };   // ⏭ hugs the text, ✕ keeps the fixed slot at the edge
        tools.Children.Add(_pbpCaptionNext);
        tools.Children.Add(skip);
        tools.Children.Add(close);
        DockPanel.SetDock(tools, Dock.Right);
        DockPanel.SetDock(_pbpDemoTag, Dock.Left);
        strip.Children.Add(tools);
        strip.Children.Add(_pbpDemoTag);
        strip.Children.Add(_pbpCaptionText);

        _pbpCaption = new Border
        {
            Child = strip,
            Background = PbpPanel, BorderBrush = PbpEdge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 8, 10, 8),
            Margin = new Thickness(24, 0, 24, 14), VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18, ShadowDepth = 0, Opacity = 0.55 }
        };
        _pbpLayer.Children.Add(_pbpCaption);

        // The toast is not hit-test visible, so it never catches clicks meant for the board
        // beneath it.
        _pbpToast = new Border
        {
            Background = PbpPanel, BorderBrush = PbpGold, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 10, 16, 10),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 80), Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Child = new TextBlock { Foreground = PbpSoft, FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 }
        };
        _pbpLayer.Children.Add(_pbpToast);
        _pbpLayer.IsHitTestVisible = true;
        body.Children.Add(_pbpLayer);
    }

    private static Button PlayStripButton(string glyph, string tip, Action click)
    {
        var b = new Button
        {
            Content = glyph, ToolTip = tip, Width = 30, Height = 26, Margin = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0), Foreground = PbpSoft, Cursor = System.Windows.Input.Cursors.Hand, FontSize = 13
        };
        // The handler ignores the sender and arguments and just runs the given action.
        b.Click += (_, _) => click();
        return b;
    }

    private void HidePlayCaption()
    {
        if (_pbpCaption != null)
            _pbpCaption.Visibility = Visibility.Collapsed;
    }

    private void ShowPlayToast(string text)
    {
        // Soft notice over the board; without the layer it goes to the event log instead.
        if (_pbpToast?.Child is not TextBlock tb)
        {
            LogEvent("Play-by-Play: " + text);
            return;
        }
        tb.Text = text;
        _pbpToast.Visibility = Visibility.Visible;
        // Stopping the earlier timer keeps an older toast's countdown from hiding a newer message
        // early. Each toast gets its own 3.5 s.
        _pbpToastTimer?.Stop();
        _pbpToastTimer = new DispatcherTimer(TimeSpan.FromSeconds(3.5), DispatcherPriority.Normal, (s, _) =>
        {
            ((DispatcherTimer)s!).Stop();
            _pbpToast.Visibility = Visibility.Collapsed;
        }, Dispatcher);
        _pbpToastTimer.Start();
    }

    /// <summary>Play cue: avatar animation, the Play-by-Play caption strip with its demo tag, per-ticker speaking
    /// state, and the HIT/MISS chart popups for followed tickers (or all of them with board charts on).</summary>
    private void OnPlayCue(PlayCue cue)
    {
        var s = PlayOptions;
        // The avatar speaks only when it has frames, the avatar setting is on, and the plan allows
        // an avatar.
        if (_pbpAvatar is { HasFrames: true } avatar && s.Avatar && PlayFeatures.Avatar(s.Plan))
        {
            // Results the viewer sees as followed (or all results with board charts on) get "hit"
            // or "miss", and news gets "news". The first demo cue that is neither gets "wave"
            // once. Later demo cues, and everything else, get no animation.
            var anim = cue.IsResult && (cue.Followed || s.BoardCharts) ? (cue.IsHit ? "hit" : "miss")
                : cue.Kind == CommentKind.News ? "news"
                : cue.Demo && !_pbpAvatarWaved ? "wave"
                : null;
            if (anim == "wave")
                _pbpAvatarWaved = true;
            avatar.Speak(cue.Env, anim);
            RefreshAvatar(true);
        }
        var strip = _pbpCaption;
        if (strip != null && _pbpCaptionText != null && s.Captions && !_pbpCaptionClosed)
        {
            _pbpCaptionText.Inlines.Clear();
            _pbpCaptionText.Inlines.Add(new System.Windows.Documents.Run("🎙 " + cue.Who + "  ") { FontWeight = FontWeights.SemiBold, Foreground = HdrBrush("Hdr.Teal", PbpTeal) });
            _pbpCaptionText.Inlines.Add(new System.Windows.Documents.Run(cue.Text));
            // An unfollowed result with a ticker gets a muted hint. Live cues point to the card's
            // 🎙, while demo cues note that only HIT / MISS is spoken.
            if (cue.IsResult && !cue.Followed && cue.Ticker.Length > 0 && !cue.Demo)
                _pbpCaptionText.Inlines.Add(new System.Windows.Documents.Run("   · not followed: 🎙 on its card to follow") { Foreground = PbpMuted, FontSize = 12.5 });
            else if (cue.IsResult && !cue.Followed && cue.Ticker.Length > 0)
                _pbpCaptionText.Inlines.Add(new System.Windows.Documents.Run("   · not followed (HIT / MISS only)") { Foreground = PbpMuted, FontSize = 12.5 });
            _pbpCaptionText.ToolTip = cue.Text;           // full text when the caption is narrower (CharacterEllipsis)
            if (_pbpDemoTag != null)
            {
                _pbpDemoTag.Visibility = cue.Demo ? Visibility.Visible : Visibility.Collapsed;
                var hdr = HdrBrush("Hdr.Teal", PbpTeal);
                _pbpDemoTag.BorderBrush = hdr;             // demo tag keeps the header colour family
                if (_pbpDemoTag.Child is TextBlock dt) dt.Foreground = hdr;
            }
            if (_pbpCaptionNext != null)
                _pbpCaptionNext.Text = cue.Waiting > 0 ? "+" + cue.Waiting + " next" : "";
            strip.Visibility = Visibility.Visible;
        }
        // The upper-cased ticker drives the speaking highlight. Cues without a ticker clear it.
        _pbpSpeaking = cue.Ticker.Length > 0 ? cue.Ticker.ToUpperInvariant() : null;
        _pbpSpeakTimer?.Stop();
        // The highlight lasts the cue's length plus 300 ms, but at least 1.5 s. For example, Ms
        // 800 gives 1500 ms and Ms 2000 gives 2300 ms.
        _pbpSpeakTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(Math.Max(1500, cue.Ms + 300)),
            DispatcherPriority.Background, (sender, _) =>
            {
                ((DispatcherTimer)sender!).Stop();
                _pbpSpeaking = null;
                RefreshPlayCards();
            }, Dispatcher);
        _pbpSpeakTimer.Start();
        // Refreshes right away so the speaking card lights up before the timer fires.
        RefreshPlayCards();

        // Result chart: deferred while the speed slider is open or another chart/stage has been up only briefly,
        // otherwise shown right away (repeats are skipped).
        var chartAge = DateTimeOffset.Now - _pbpChartAt;
        bool behindOpenChart = PlayStageOpen || _pbpChart != null;    // chart or stage open over the board
        // A chart is considered only for a result with a ticker, with popup charts on, for a
        // followed cue or with board charts on, and when RepeatChart does not mark it as a repeat.
        if (cue.IsResult && s.PopupCharts && (cue.Followed || s.BoardCharts) && cue.Ticker.Length > 0 && !RepeatChart(cue))
        {
            // The cue is deferred while the speed slider is open, or while a chart or stage has
            // been open for less than ChartMinSeconds. A newer deferred cue replaces any earlier
            // one.
            if (SliderOpen || (behindOpenChart && chartAge < ChartMinSeconds))
            {
                _pbpPendingChart = cue;
                _pbpPendingAt = DateTimeOffset.Now;
                // While the slider is open, no catch-up timer is started here, so the pending cue
                // stays parked.
                if (!SliderOpen)
                    ShowPendingAfter(ChartMinSeconds - chartAge);      // wait out the open chart first
                return;
            }
            else
            {
                ShowChartNow(cue);
                return;
            }
        }
        // With more cues queued and no new chart shown, a chart or stage that has been up for
        // ChartLongSeconds or more is closed.
        if (!SliderOpen && behindOpenChart && cue.Waiting > 0 && chartAge >= ChartLongSeconds)
            ClosePlayChart();    // a lower-alpha board chart never stays visible behind a long idle
    }

    /// <summary>Opens a chart on the Featured Character stage when it takes it, otherwise as a board overlay.</summary>
    private void ShowChartNow(PlayCue cue)
    {
        // The timestamp feeds OnPlayCue's age checks for deferring or closing charts.
        _pbpChartAt = DateTimeOffset.Now;
        // The stage gets the first chance to show the chart. The board overlay is used only when
        // ShowPlayStageChart returns false.
        if (!ShowPlayStageChart(cue))
            ShowPlayChart(cue);
    }

    /// <summary>Catches up on a pending chart after the given wait (at least 100 ms).</summary>
    private void ShowPendingAfter(TimeSpan wait)
    {
        _pbpPendingTimer?.Stop();
        // A zero or negative wait (chart already old enough) is raised to 100 ms, so the catch-up
        // still runs on a later tick.
        _pbpPendingTimer = new DispatcherTimer(wait > TimeSpan.FromMilliseconds(100) ? wait : TimeSpan.FromMilliseconds(100),
            DispatcherPriority.Background, (sender, _) =>
            {
                ((DispatcherTimer)sender!).Stop();
                ShowPendingChart();
            }, Dispatcher);
        _pbpPendingTimer.Start();
    }

    /// <summary>Shows the deferred chart if it is still fresh and the speed slider is closed — otherwise drops it
    /// (the next cue decides).</summary>
    private void ShowPendingChart()
    {
        var cue = _pbpPendingChart;
        // With the slider still open, the pending cue is kept untouched for a later attempt.
        if (cue == null || SliderOpen)
            return;
        // The pending cue is cleared before the age check, so one older than 45 s is dropped
        // rather than shown late.
        _pbpPendingChart = null;
        if (DateTimeOffset.Now - _pbpPendingAt < TimeSpan.FromSeconds(45))
            ShowChartNow(cue);
    }

    private void ClosePlayChart()
    {
        // Closes both the stage chart and the board popup, and stops the auto-close timer, so
        // callers need only this one call.
        CloseStageChart();
        _pbpChartTimer?.Stop();
        if (_pbpChart != null && _pbpLayer != null)
            _pbpLayer.Children.Remove(_pbpChart);
        _pbpChart = null;
    }

    /// <summary>The board popup: ticker + today's closes; a small ✕ closes it early, otherwise it closes after 12 s.</summary>
    private void ShowPlayChart(PlayCue cue)
    {
        if (_pbpLayer == null)
            return;
        var data = _commentary?.PlayChart(cue.Ticker);
        // At least two of today's closes are needed to draw a line. Otherwise no chart appears and
        // any open chart stays.
        if (data == null || data.Today.Count < 2)
            return;
        // Only one board chart exists at a time; the old one and its timer go first.
        ClosePlayChart();
        bool hit = cue.IsHit;
        var accent = hit ? PbpUp : PbpDown;
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        // The badge pairs the result with the direction, for example "MISS ▲" when the call was
        // wrong on an upward move.
        var badge = new Border
        {
            Child = new TextBlock { Text = (hit ? "HIT " : "MISS ") + (cue.Up ? "▲" : "▼"), Foreground = accent, FontWeight = FontWeights.Bold, FontSize = 12 },
            BorderBrush = accent, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 1, 7, 1), VerticalAlignment = VerticalAlignment.Center
        };
        var close = new Button
        {
            Content = "✕", Width = 24, Height = 22, Padding = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0), Foreground = PbpMuted, Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(8, 0, 0, 0)
        };
        close.Click += (_, _) => ClosePlayChart();
        // The ✕ is added first, so it takes the far right. The badge docks to its left, and the
        // title fills the rest.
        DockPanel.SetDock(close, Dock.Right);
        DockPanel.SetDock(badge, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(badge);
        var title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        title.Inlines.Add(new System.Windows.Documents.Run(cue.Ticker.ToUpperInvariant()) { FontSize = 17, FontWeight = FontWeights.Bold, Foreground = PbpInk });
        if (cue.Name.Length > 0)
            title.Inlines.Add(new System.Windows.Documents.Run("  " + cue.Name) { FontSize = 12.5, Foreground = PbpMuted });
        head.Children.Add(title);
        var canvas = PlayChartCanvas(data, cue, 384, 170);
        var foot = new TextBlock { Text = "Today · closes by itself", Foreground = PbpMuted, FontSize = 11, Margin = new Thickness(0, 6, 0, 0) };
        var stack = new StackPanel();
        stack.Children.Add(head);
        stack.Children.Add(canvas);
        stack.Children.Add(foot);
        _pbpChart = new Border
        {
            Child = stack,
            Width = 410, Background = PbpPanel, BorderBrush = accent, BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 10, 12, 10),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 28, 74), Opacity = 0,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 0, Opacity = 0.6 }
        };
        _pbpLayer.Children.Add(_pbpChart);
        // The border starts at Opacity 0 and fades in over 220 ms.
        _pbpChart.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        // The chart closes itself after 12 s unless the ✕ or a later chart closes it first. Either
        // way ClosePlayChart stops this timer.
        _pbpChartTimer = new DispatcherTimer(TimeSpan.FromSeconds(12), DispatcherPriority.Background, (sender, _) =>
        {
            ((DispatcherTimer)sender!).Stop();
            ClosePlayChart();
        }, Dispatcher);
        _pbpChartTimer.Start();
    }
}
