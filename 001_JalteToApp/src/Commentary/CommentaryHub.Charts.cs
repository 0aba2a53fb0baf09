using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using JalteTo.Core.Commentary;
using JalteTo.Core.Files;

namespace JalteTo.App.Commentary;

/// <summary>
/// Caster commentary, the live parts: the chart overlay for the OBS browser source, visuals
/// held until the spoken line starts, and the chart cooldown.
/// </summary>
public sealed partial class CommentaryHub : IDisposable
{
    // Shows a chart on the overlay, or returns why it didn't.
    private string? ShowChart(string ticker, string badge, CommentArc? arc = null, bool important = false, bool cycle = false, bool force = false,
        TrapSignal? trap = null, IReadOnlyList<OhlcBar>? trapBars = null, string? result = null, bool resultGood = true,
        int? seconds = null)
    {
        var now = DateTimeOffset.Now;
        // Unless forced, a chart needs charts allowed and no chart still on screen; the cooldown
        // since the last chart applies only to charts that aren't important.
        if (!force && (!ChartAllowed || now < _chartUntil || !(important || now - _lastChart >= TimeSpan.FromSeconds(_s.ChartCooldownSeconds))))
            return !ChartAllowed ? "charts are off, or OBS isn't recording" : "a chart was shown less than " + _s.ChartCooldownSeconds + " s ago";
        var data = _board.CommentaryChart(ticker);
        if (data == null || (data.Daily.Count == 0 && data.Today.Count == 0))
            return "no chart data for " + ticker + " (run Prepare → Daily for the daily bars)";
        // A chosen ARC gets its split; everything else the daily backdrop.
        var mode = _s.ChartLayout switch
        {
            ChartLayout.DailyAndToday => cycle || arc is null ? "daily" : "split",
            ChartLayout.TodayThenDaily => "split",
            _ => "daily",                       // ChartLayout.DailyOnly
        };
        // Fallbacks run in order: a split with under 5 intraday bars drops to daily, and daily
        // with under 10 daily bars drops to today, so a split can end up as today.
        if (mode == "split" && data.Today.Count < 5) mode = "daily";
        if (mode == "daily" && data.Daily.Count < 10) mode = "today"; // fresh ticker
        // A trap reads intraday, so it shows on today's bars.
        if (trap != null && data.Today.Count >= 5) mode = "today";
        // Numbers mode: strip the places a number appears.
        var hide = _s.NoNumbers;
        // Without a stored previous close, the second-to-last daily close stands in, then the
        // first intraday open. If both lists are short this can still be null.
        var prev = data.PrevClose ?? (data.Daily.Count > 1 ? data.Daily[^2].C : data.Today.FirstOrDefault()!.O);
        int? prevIdx = null;
        if (arc != null && data.Today.Count > 0)
        {
            long startMs = arc.Start.ToUnixTimeMilliseconds();
            // Index of the last intraday bar at or before the arc's start, floored at 0. With bars
            // at 9:30, 9:31 and 9:32 and a start at 9:31:30, two bars qualify, giving index 1.
            prevIdx = Math.Max(0, data.Today.Count(b => b.T <= startMs) - 1);
        }
        // The cooldown and the on-screen window are both set before the broadcast, so they apply
        // even when no server is connected.
        _lastChart = now;
        // One second beyond the display time. With ChartSeconds at 8 the next chart can't show for
        // 9 s. Explicit seconds bypass the 5–60 clamp.
        _chartUntil = now.AddSeconds((seconds ?? Math.Clamp(_s.ChartSeconds, 5, 60)) + 1);
        var server = _server;
        if (server != null)
            server.Broadcast(JsonSerializer.Serialize(new
            {
                type = "chart", id = Guid.NewGuid().ToString("N")[..8], ticker, ticker2 = Shown(ticker), mode, badge,
                hide,
                daily = data.Daily.TakeLast(60).ToList().Select(b => new object[] { b.T, b.O, b.H, b.L, b.C, b.V }).ToArray(),
                today = data.Today.Select(b => new object[] { b.T, b.O, b.H, b.L, b.C, b.V }).ToArray(),
                prev = P(data.PrevClose), zl = P(data.ZoneLow), zh = P(data.ZoneHigh), hl = P(data.HigherLow), lh = P(data.LowerHigh),
                score = data.Score, up = data.ScoreUp, label = data.ScoreLabel,
                months = data.Months, weeks = data.Weeks, days = data.Days,
                entry = P(arc?.Entry), target = P(arc?.Target), fail = P(arc?.Fail),
                prevIdx = prevIdx ?? -1, // the bar that opens the arc's day
                kind = arc is not null ? (arc.IsCube ? "complete here" : "fired here")
                    : badge.TrimStart('⚡', ' ').ToLowerInvariant(),
                seconds = seconds ?? Math.Clamp(_s.ChartSeconds, 5, 60), result, resultGood,
                trap = trap != null && trapBars != null && data.Today.Count >= 5 ? TrapPayload(trap, trapBars, data.Today, P) : null,
            }, Json));
        // Play-by-Play's single voice: the dashboard's stage shows the chart page for as long as the chart stays up.
        if (_s.SingleVoice != null) { var shown = seconds ?? Math.Clamp(_s.ChartSeconds, 5, 60); _ui.InvokeAsync(() => PlayChartShown?.Invoke(shown)); }
        // The chart is logged whether or not a server received it.
        lock (_sessionLock)
            _session?.LogEvent(new CommentEvent { Kind = CommentKind.ChartShown, Ticker = ticker, At = now, Rec = RecNow, Detail = "chart: " + badge });
        return null;
    }

    /// <summary>Sends a chart for the first watched ticker, so the chart source can be checked.</summary>
    public string PreviewChart()
    {
        if (!Running) return "Start commentary (or the test) first: the chart page only gets data while commentary runs.";
        var t = _s.Priority.FirstOrDefault()?.Ticker ?? _demoBoard?.Tickers.FirstOrDefault();
        if (t is null) return "Add a ticker to the watch list first.";
        var arc = _arcs.Values.FirstOrDefault(a => string.Equals(a.Ticker, t, StringComparison.OrdinalIgnoreCase));
        // force skips the on-screen window and the cooldown, but the data checks still apply.
        var err = ShowChart(t, arc != null ? (arc.Glyph + " " + arc.Name + " · PIN").Trim() : "Preview", arc, important: true, force: true);
        return err == null ? "Chart sent for " + t + ". It shows in the chart source in OBS (and in the preview page)."
                           : "No chart: " + err + ".";
    }

    /// <summary>The sync key for a kind, or null when nothing says this kind out loud.</summary>
    private static string? SyncKey(string ticker, CommentKind kind)
    {
        string? slot = kind switch
        {
            CommentKind.Pin => "pin",
            CommentKind.LevelComplete or CommentKind.LevelFailed or CommentKind.LevelTimeout or CommentKind.SuperBounce or CommentKind.ArcWatch or CommentKind.ArcResult => "result",
            CommentKind.ArcComplete => "complete",
            CommentKind.BounceUp or CommentKind.BounceDown => "level",
            CommentKind.ArcReset => "reset",
            CommentKind.BoardChip => "chip",
            CommentKind.Milestone or CommentKind.SuperMilestone or CommentKind.Strike => "move",
            CommentKind.ReplayPoint => "replay",
            CommentKind.TrapSummary or CommentKind.TrapBail or CommentKind.TrapGrade => "trap",
            CommentKind.NewsInsight or CommentKind.NewsHighlight => "news",
            CommentKind.BuzzSpoken => "buzz",
            _ => null,
        };
        // Ticker case is folded, so a hold and its release match whatever case each side uses.
        // Kinds that share a slot share a key.
        return slot is null ? null : ticker.ToUpperInvariant() + "|" + slot;
    }

    /// <summary>
    /// Show now, or hold until the voice line starts: held up to VisualWaitSeconds (at most 30),
    /// then shown anyway. Held visuals all release at the line's start.
    /// </summary>
    private void HoldForVoice(string ticker, CommentKind kind, bool lineExpected, Action show)
    {
        // No waiting when the wait is 0 or less, voice is off, or no line is expected.
        var key = _s.VisualWaitSeconds <= 0 || !lineExpected || !_s.VoiceOn ? null : SyncKey(ticker, kind);
        // A kind that never says anything has nothing to wait for.
        if (key is null) { show(); return; }
        // Several entries can share a key. Each release takes only the first match, so the others
        // wait for a later line or the timeout.
        _held.Add((key, DateTimeOffset.Now.AddSeconds(Math.Min(_s.VisualWaitSeconds, 30)), show));
    }

    /// <summary>
    /// The line decides when a result chart shows: the chart is held and released when the line
    /// starts; if the line is overdue the chart is dropped, never shown silent.
    /// Voice off, or no line expected: the chart shows at once.
    /// </summary>
    private void ChartWithVoice(string ticker, CommentKind kind, bool lineExpected, Action show)
    {
        // Unlike HoldForVoice, this ignores VisualWaitSeconds, so a chart is held even when visual
        // waiting is off.
        var key = _s.VoiceOn && lineExpected ? SyncKey(ticker, kind) : null;
        if (key is null) { show(); return; }
        // The deadline is the late-line limit plus 5 s, or 90 s when that limit is 0 or less. Once
        // it passes, ReleaseOverdue drops the chart unshown.
        _heldCharts.Add((key, DateTimeOffset.Now.AddSeconds(_s.LateLineSeconds > 0 ? _s.LateLineSeconds + 5 : 90), show));
    }

    // Who an event is about: its ticker, or nothing for the kinds that aren't about one.
    private static string About(CommentEvent e) => e.Kind is
        CommentKind.ChartShown or CommentKind.SessionStart or CommentKind.SessionEnd or CommentKind.CoachCue
        or CommentKind.OperatorNote or CommentKind.MicLine or CommentKind.Lesson or CommentKind.Recap ? "" : e.Ticker ?? "";

    /// <summary>
    /// Releases the visuals and charts held for this event's lines (its own and the ones merged
    /// into it) once the line is due to start.
    /// </summary>
    private void ReleaseWhenSpoken(CommentEvent e, DateTimeOffset startsAt)
    {
        // The event and its merged events can map to the same key. Distinct releases that key once
        // per event.
        var keys = new[] { e }.Concat(e.Merged).Select(x => SyncKey(x.Ticker, x.Kind)).Where(k => k is not null)
            .Distinct().ToList()!;
        if (keys.Count == 0) return;
        var wait = startsAt - DateTimeOffset.Now;
        // A start time already past releases at once. The release runs on the UI thread, the same
        // place that uses _held and _heldCharts.
        Task.Delay(wait > TimeSpan.Zero ? wait : TimeSpan.Zero)
            .ContinueWith(_ => _ui.InvokeAsync(() =>
            {
                foreach (var k in keys!)
                {
                    var i = _held.FindIndex(h => h.Key == k);
                    if (i >= 0) { var show = _held[i].Show; _held.RemoveAt(i); show(); }
                    var c = _heldCharts.FindIndex(h => h.Key == k);
                    if (c >= 0) { var show = _heldCharts[c].Show; _heldCharts.RemoveAt(c); show(); }
                }
            }), TaskScheduler.Default);
    }

    private void ReleaseOverdue(DateTimeOffset now)
    {
        // Overdue charts are discarded, not shown.
        _heldCharts.RemoveAll(c => c.Until <= now);
        for (var i = 0; i < _held.Count; i++)
            if (_held[i].Until <= now) { var show = _held[i].Show; _held.RemoveAt(i--); show(); }
    }
}
