/*
 * Fetches intraday bars for the board's tickers, merges them into a per-ticker session cache,
 * saves them and pushes them to the cards. After each run it logs a one-line summary and refreshes
 * setups if any ticker changed. The same class serves the commentary hub: it hands out setup hits,
 * setups, convergence runs, card facts, charts, bars, news, movers and futures, and it accepts
 * callbacks that mask the data source, drive the REC pill and lay out commentary cards. It also
 * opens the commentary window, arms the scheduled commentary and asks for the daily Go Live
 * confirmation. One lazily created hub in _commentary is shared by the window, the schedule and
 * the confirmation. Bar runs share _sessionBars, _barsAskedThrough and the _barsBusy guard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.App.Commentary;
using JalteTo.App.Overlays;
using JalteTo.App.Services;
using JalteTo.Core.Commentary;
using JalteTo.Core.Diagnostics;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard
{
    /// <summary>
    /// Day-trade dashboard view: live setup cards across the tracked tickers, and the source
    /// the live commentary reads from.
    /// </summary>
    public partial class DashboardView : UserControl, ICommentarySource
    {
    private async Task RunSessionBarsAsync(IAppSettings settings, HttpClient http, string feed, DateOnly day, bool gapFill)
    {
        // A second call while a run is in progress returns at once and logs nothing. The check and
        // the set both come before the first await, so two runs cannot overlap. The flag is
        // cleared in the finally block.
        if (_barsBusy) return;
        _barsBusy = true;
        var watch = Stopwatch.StartNew();
        var stats = new BarRunStats();
        var asked = 0;
        var outcome = "ok";
        string? why = null;
        var mode = gapFill ? "gapfill" : "incremental";
        // The perf scope is labelled with the mode and closes when the method ends. It is marked
        // failed only for an unexpected exception, not for a timeout or backoff.
        using var perfBars = PerfRecorder.Begin("Intraday bars · " + mode);
        try
        {
            // The token cancels after BarsBudget. That cancellation lands in the
            // OperationCanceledException handler as a timeout, and bars already applied to the
            // cache stay in place.
            using var cts = new CancellationTokenSource(BarsBudget);
            var token = cts.Token;
            var client = new IntradayBarClient(http);
            var interval = PatternInterval(settings);
            var symbols = BoardSymbols();

            if (gapFill)
            {
                _lastGapFillUtc = DateTime.UtcNow;
                var gapNow = DateTimeOffset.Now;
                // Gap fill works only on tickers that BarsBehind flags at this moment. If none are
                // behind but a gap fill was requested through _barsGapFillWanted, every board
                // symbol is fetched instead. The request flag is cleared either way.
                var attention = symbols.Where(t => BarsBehind(t, day, gapNow)).ToList();
                if (attention.Count == 0 && _barsGapFillWanted)
                {
                    attention = symbols;
                }
                _barsGapFillWanted = false;
                asked = attention.Count;
                // Maps each ticker, case-insensitively, to the time of its last held bar for the
                // day. PlanFill groups the tickers by a shared start time, measured from today's
                // session open. Each group carries Start, Symbols and FullDay.
                var through = new Dictionary<string, DateTimeOffset?>(StringComparer.OrdinalIgnoreCase);
                foreach (var t in attention)
                {
                    through[t] = LastBarTime(t, day);
                }
                var groups = IntradayBarMerge.PlanFill(through, IntradayBarClient.SessionOpen(SessionSlicePlan.EasternNow()));
                foreach (var group in groups)
                {
                    // A 429 inside the chunk loop breaks only that loop, so this check stops the
                    // remaining groups as well.
                    if (outcome == "backoff") break;
                    // Multi-symbol requests take at most 50 tickers. For example, a group of 120
                    // symbols is sent as chunks of 50, 50 and 20, which is three requests.
                    for (var i = 0; i < group.Symbols.Count; i += 50)
                    {
                        token.ThrowIfCancellationRequested();
                        var chunk = group.Symbols.Skip(i).Take(50).ToList();
                        // The time is taken before the request, so the asked-through mark never
                        // covers minutes that arrived while the request was in flight.
                        var askedAt = DateTimeOffset.Now;
                        var r = await client.FetchAlpacaManyAsync(
                            chunk, settings.AlpacaApiKey, settings.AlpacaSecretKey, group.Start, token).ConfigureAwait(true);
                        stats.Requests += r.Requests;
                        if (r.RateLimited)
                        {
                            _barBackoff.Hit(DateTimeOffset.Now);
                            outcome = "backoff";
                            why = "HTTP 429 from Alpaca: no bar requests for "
                                + _barBackoff.Duration.TotalSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s";
                            break;
                        }
                        // When a request fails and returns no bars, the whole chunk counts as
                        // failed. A non-OK answer that still carried bars is applied, but the
                        // asked-through mark below is not advanced for it.
                        if (!r.Ok && r.Bars.Count == 0)
                        {
                            stats.Failed += chunk.Count;
                            // ??= keeps the first error message, so later failures don't overwrite
                            // it.
                            why ??= "Alpaca bars HTTP " + r.Status.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            continue;
                        }
                        foreach (var ticker in chunk)
                        {
                            var got = r.Bars.TryGetValue(ticker, out var list) ? list : Array.Empty<OhlcBar>();
                            // A full-day group passes no since hint, so the merge treats the
                            // fetched bars as the whole day. Otherwise the group's start bounds
                            // the merge.
                            var sinceHint = group.FullDay ? null : (DateTimeOffset?)group.Start;
                            ApplyFetchedBars(ticker, day, got, sinceHint, interval, stats);
                            if (r.Ok) _barsAskedThrough[ticker] = askedAt;
                        }
                    }
                }
            }
            else
            {
                // Incremental mode sends one request per ticker, starting after the bars already
                // held. The BarPace delay comes between requests, not before the first one.
                _lastBarRunUtc = DateTime.UtcNow;
                asked = symbols.Count;
                var first = true;
                foreach (var ticker in symbols)
                {
                    token.ThrowIfCancellationRequested();
                    if (!first) await Task.Delay(BarPace, token).ConfigureAwait(true);
                    first = false;
                    DateTimeOffset? since = IntradayBarMerge.Since(TodayBars(ticker, day));
                    var askedAt = DateTimeOffset.Now;
                    var result = await client.FetchSinceAsync(ticker, settings, feed, since, token).ConfigureAwait(true);
                    stats.Requests += result.Requests;
                    if (result.RateLimited)
                    {
                        _barBackoff.Hit(DateTimeOffset.Now);
                        outcome = "backoff";
                        why = "HTTP 429 from " + feed + " at " + ticker
                            + ": no bar requests for " + _barBackoff.Duration.TotalSeconds.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s";
                        break;
                    }
                    if (!result.Ok)
                    {
                        stats.Failed++;
                        // A status of 0 means no HTTP answer came back, and the message says so.
                        why ??= feed + " bars " + (result.Status == 0 ? "no answer" : "HTTP " + result.Status.ToString(System.Globalization.CultureInfo.InvariantCulture))
                            + " (" + ticker + ")";
                        continue;
                    }
                    ApplyFetchedBars(ticker, day, result.Bars, since, interval, stats);
                    _barsAskedThrough[ticker] = askedAt;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // This branch is reached only through the budget token, since the token is the only
            // one passed to the awaits.
            outcome = "timeout";
            why = "45 s bar budget used up; bars fetched so far were kept";
        }
        catch (Exception ex)
        {
            outcome = "failed";
            why = ex.GetType().Name + ": " + ex.Message;
            perfBars.Fail();
        }
        finally
        {
            _barsBusy = false;
        }
        if (outcome == "ok" && stats.Failed > 0)
        {
            // The outcome is reclassified only when nothing else already set it. For example, with
            // asked = 10 and Failed = 3 the result is "partial", and with Failed = 10 it is
            // "failed". In gap fill Failed grows by whole chunk sizes, so it can reach asked.
            outcome = stats.Failed >= asked ? "failed" : "partial";
        }
        LogBars(outcome, watch, asked, stats.Updated, BarsNote(mode, feed, stats) + (why != null ? "; " + why : ""));
        // The fetch time is recorded and setups are recomputed only when at least one ticker's
        // bars actually changed.
        if (stats.Updated > 0)
        {
            _lastBarFetch = DateTime.UtcNow;
            RefreshSetups(false);
        }
    }

    /// <summary>Apply one ticker's fetched bars to the session file, cache and charts — the full day's
    /// bars from a per-ticker fetch, or the new minutes of an incremental update.</summary>
    private void ApplyFetchedBars(
        string ticker, DateOnly day, IReadOnlyList<OhlcBar> got, DateTimeOffset? since,
        int? interval, BarRunStats stats)
    {
        // An empty fetch changes anything only when the cache holds bars that CacheIsSession says
        // don't belong to this day. Those stale bars are dropped and the cards cleared, which
        // counts as one update. Otherwise the call does nothing.
        if (got.Count == 0)
        {
            if (_sessionBars.TryGetValue(ticker, out var held) && held.Count > 0 && !CacheIsSession(ticker, day))
            {
                _sessionBars.Remove(ticker);
                ApplyBarsToCards(ticker, Array.Empty<OhlcBar>(), interval);
                stats.Updated++;
            }
            return;
        }
        var held2 = TodayBars(ticker, day);
        // The since bound is passed only when bars are already held. With an empty cache the merge
        // gets null and takes the fetched bars as they are.
        var merged = IntradayBarMerge.Merge(held2, got, held2.Count > 0 ? since : null);
        // An unchanged merge skips the save, the card refresh and the counters.
        if (!merged.Changed) return;
        _sessionBars[ticker] = merged.Bars;
        SaveSessionBars(ticker, merged.Bars);
        ApplyBarsToCards(ticker, merged.Bars, interval);
        stats.Updated++;
        stats.Added += merged.Added;
        stats.Replaced += merged.Replaced;
    }

    /// <summary>
    /// Numbers use the invariant culture so logs read the same on any locale. The failed count
    /// appears only when it is above zero.
    /// </summary>
    private static string BarsNote(string mode, string feed, BarRunStats stats)
    {
        return "mode=" + mode + " feed=" + feed
            + " requests=" + stats.Requests.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " updated=" + stats.Updated.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " added=" + stats.Added.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + " replaced=" + stats.Replaced.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + (stats.Failed > 0 ? " failed=" + stats.Failed.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
    }
    public void OpenLiveCommentary()
    {
        // Only one commentary window is open at a time; a second call brings the existing one to
        // the front.
        if (_commentaryWindow != null) { _commentaryWindow.Activate(); return; }
        if (_commentary == null) _commentary = new CommentaryHub(this, DataRoot, Dispatcher);
        HookPlayHub();
        // The window gets the card tickers, with blank ones skipped and duplicates removed
        // case-insensitively.
        var cardTickers = _cards.Select(c => c.TickerName)
            .Where(t => !string.IsNullOrWhiteSpace(t))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        _commentaryWindow = new CommentaryWindow(_commentary, DataRoot, cardTickers, Window.GetWindow(this));
        // Closing clears the window reference and _pbpSettings, so the next call builds a fresh
        // window, and then calls PlayTick.
        _commentaryWindow.Closed += (_, _) => { _commentaryWindow = null; _pbpSettings = null; PlayTick(); };
        _commentaryWindow.Show();
    }
    private void ArmCommentarySchedule()
    {
        try
        {
            // Without a data root, or with the schedule switched off, any existing hub is disarmed
            // and no hub is created.
            if (string.IsNullOrWhiteSpace(DataRoot) || !CommentarySettings.Load(DataRoot).Schedule.On)
            {
                _commentary?.DisarmSchedule();
                return;
            }
            _commentary ??= new CommentaryHub(this, DataRoot, Dispatcher);
            _commentary.ArmSchedule();
            // Hooking after the hub exists lets the hub's own confirmation requests reach
            // AskStreamsToday.
            HookStreamConfirm();
            // Ask for today's streaming confirmation once the UI is up.
            var onceUp = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            onceUp.Tick += (_, _) =>
            {
                onceUp.Stop();
                AskStreamsToday();
            };
            onceUp.Start();
        }
        catch (Exception ex)
        {
            LogEvent("Commentary schedule: " + ex.Message);
        }
    }
    /// <summary>Hooks the streaming confirmation once per hub instance, not once per dashboard.</summary>
    private void HookStreamConfirm()
    {
        // _streamHooked remembers which hub is subscribed. The same hub is never subscribed twice,
        // and a new hub instance gets its own subscription.
        if (_commentary == null || ReferenceEquals(_streamHooked, _commentary)) return;
        _streamHooked = _commentary;
        _commentary.StreamConfirmNeeded += AskStreamsToday;
    }
    /// <summary>Go Live confirmation: asked when today has sessions and no choice was made yet today.</summary>
    private void AskStreamsToday()
    {
        try
        {
            // The confirmation is skipped when there is no data root or a choice was already made
            // today.
            if (string.IsNullOrWhiteSpace(DataRoot) || StreamingConsent.TodayChoice != null) return;
            // The hub's live settings provider comes first; the settings file on disk is the
            // fallback.
            var settings = _commentary?.SettingsProvider?.Invoke()
                          ?? CommentarySettings.Load(DataRoot);
            var sessions = CommentaryWindow.TodaySessions(settings);
            if (sessions.Count == 0) return;
            GoLiveWindow.ShowToday(Window.GetWindow(this), sessions, settings.Prices.ToString(),
                CommentaryWindow.StreamsToday(settings));
        }
        catch (Exception ex)
        {
            LogEvent("Go Live confirmation: " + ex.Message);   // never block the dashboard
        }
    }
    /// <summary>Go Live test — shows today's sessions as a preview without arming anything.</summary>
    public void ShowGoLiveTest()
    {
        try
        {
            // Without a data root, settings stay null and the preview shows no sessions, prices
            // "Hidden" and streaming on.
            var settings = string.IsNullOrWhiteSpace(DataRoot) ? null
                : _commentary?.SettingsProvider?.Invoke() ?? CommentarySettings.Load(DataRoot);
            var sessions = settings == null ? new List<string>() : CommentaryWindow.TodaySessions(settings);
            GoLiveWindow.ShowTest(Window.GetWindow(this), sessions,
                settings?.Prices.ToString() ?? "Hidden",
                settings == null || CommentaryWindow.StreamsToday(settings));
        }
        catch (Exception ex)
        {
            LogEvent("Go Live test: " + ex.Message);
        }
    }
    public void StopLiveCommentary()
    {
        _commentary?.DisarmSchedule();   // a manual Stop disarms the schedule
        _commentary?.Stop();
    }
    IReadOnlyList<SetupHit> ICommentarySource.CommentaryHits() => _setupTracker.Hits;
    IReadOnlyList<SetupDefinition> ICommentarySource.CommentarySetups() => Setups.Setups;
    IReadOnlyList<(ConvergenceRun Run, ConvergenceCube? Cube)> ICommentarySource.CommentaryRuns()
    {
        // Each run is paired with the cube whose Id matches case-insensitively, or with null if
        // none does. ToList snapshots the runs before they are projected.
        var cubes = ConvergenceCubes.Cubes;
        return _convergence.Runs.ToList()
            .Select(r => (r, cubes.FirstOrDefault(c => string.Equals(c.Id, r.CubeId, StringComparison.OrdinalIgnoreCase)))).ToList();
    }
    CommentaryFacts? ICommentarySource.CommentaryCard(string ticker)
        => _cards.FirstOrDefault(c => string.Equals(c.TickerName, ticker, StringComparison.OrdinalIgnoreCase))?.CommentaryFacts();
    CommentaryChartData? ICommentarySource.CommentaryChart(string ticker)
        => _cards.FirstOrDefault(c => string.Equals(c.TickerName, ticker, StringComparison.OrdinalIgnoreCase))?.CommentaryChart();
    PremarketSnapshot? ICommentarySource.CommentaryPremarket(string ticker) => PremarketFor(ticker);
    /// <summary>
    /// Crypto cards and blank tickers are left out, and duplicates are removed case-insensitively.
    /// </summary>
    IReadOnlyList<string> ICommentarySource.CommentaryBoardTickers()
        => _cards.Where(c => !c.IsCrypto && !string.IsNullOrWhiteSpace(c.TickerName))
            .Select(c => c.TickerName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    Task<(IReadOnlyList<MarketMover> Movers, string Status)> ICommentarySource.CommentaryMoversAsync(MoverList list, CancellationToken token)
        => new MarketMoversClient(NewsHttp).FetchAsync(list, _boardSettings?.FmpApiKey, token);
    IReadOnlyList<MarketQuote> ICommentarySource.CommentaryFutures() => FuturesQuotes();
    /// <summary>The Commentary window's staleness notice — names the gap when a report's window
    /// reaches before the realtime feed's pre-market switch-on.</summary>
    string? ICommentarySource.PremarketCoverage(int startMinutes, int endMinutes)
    {
        // Returns null when there are no board settings or when the fetch window covers the
        // session. A fetch switched off returns a fixed notice instead.
        var s = _boardSettings;
        if (s == null) return null;
        if (!s.RealtimeFetchEnabled)
            return "Realtime fetch is off (Settings → Realtime), so there are no pre-market prices for this session.";
        if (!s.PremarketFetchEnabled)
            return "Pre-market prices are off (Settings → Realtime → Pre-market), so this session has no pre-market moves to call.";
        var fetched = PremarketWindow.ClampStart(s.PremarketStartMinutes);
        var stop = PremarketWindow.ClampStop(s.PremarketStopMinutes, s.PremarketStartMinutes);
        // The end of the session window is capped at 570 minutes, so only the part of the session
        // up to that point is checked. For example, start 480, end 600, fetched from 240 and
        // stopping at 570 gives until = 570, which is covered, so the result is null. Fetching
        // from 500 instead would return the notice.
        var until = Math.Min(endMinutes, 570);
        if (fetched <= startMinutes && stop >= until) return null;
        return "Pre-market prices are fetched " + PremarketWindow.Clock(fetched) + " – " + PremarketWindow.Clock(stop)
            + ", which doesn't cover this session (" + PremarketWindow.Clock(startMinutes) + " – "
            + PremarketWindow.Clock(until) + "). Change it under Settings → Realtime → Pre-market.";
    }
    IReadOnlyList<OhlcBar> ICommentarySource.CommentaryBars(string ticker)
        => _cards.FirstOrDefault(c => string.Equals(c.TickerName, ticker, StringComparison.OrdinalIgnoreCase))?.TodayBars()
           ?? Array.Empty<OhlcBar>();
    /// <summary>The user's own FMP key (if set), for the report's Key setups section.</summary>
    string? ICommentarySource.CommentaryFmpKey() => string.IsNullOrWhiteSpace(_boardSettings?.FmpApiKey) ? null : _boardSettings.FmpApiKey;
    Task<(IReadOnlyList<NewsItem> Items, string Status)> ICommentarySource.CommentaryNewsAsync(IReadOnlyList<string> symbols, DateTimeOffset since, CancellationToken token)
        => new AlpacaNewsClient(NewsHttp).FetchAsync(_boardSettings?.AlpacaApiKey, _boardSettings?.AlpacaSecretKey, symbols, since, token);
    /// <summary>
    /// Returns an empty string when the source has no prices, and "File" when prices exist but no
    /// source name is set.
    /// </summary>
    string ICommentarySource.CommentaryPriceSource() => _sourceHasPrices ? (string.IsNullOrWhiteSpace(_sourceFrom) ? "File" : _sourceFrom) : "";

    /// <summary>
    /// Text is rewritten only while the source is hidden and the text is non-empty.
    /// </summary>
    private string MaskSource(string text) => _hideSource && !string.IsNullOrEmpty(text) ? Providers.Replace(text, "the data feed") : text;

    void ICommentarySource.SetSourceHidden(bool hide)
    {
        // Repeated calls with the same value do nothing. Only hiding rewrites the feed status and
        // notice texts; unhiding restores just the board label and chip.
        if (_hideSource == hide) return;
        _hideSource = hide;
        BoardStatusLabel.Text = hide ? "Live data" : (String.IsNullOrWhiteSpace(_sourceFrom) ? "—" : _sourceFrom);
        SourceChip.IsHitTestVisible = !hide;
        if (hide)
        {
            QuoteFeedStatusLabel.Text = MaskSource(QuoteFeedStatusLabel.Text);   // "Live · Alpaca IEX" hides too
            FeedWarnChip.ToolTip = null;

            if (FeedNotice.Content is String noticeText)
            {
                FeedNotice.Content = MaskSource(noticeText);
            }
            if (FeedNotice.Meta is { } meta)
            {
                FeedNotice.Meta = MaskSource(meta);
            }
        }
    }

    /// <summary>
    /// A frozen brush can't be changed afterwards and can be shared freely across elements and
    /// threads.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b) { var br = new SolidColorBrush(Color.FromRgb(r, g, b)); br.Freeze(); return br; }

    /// <summary>REC pill dot and label — not recording shows a dim dot, Off a steady one,
    /// Slow a slow blink and anything else a fast blink.</summary>
    void ICommentarySource.SetCommentaryRec(string? text, bool recording, RecBlink blink, bool onAirStyle)
    {
        // Returns before the REC controls exist. A null text collapses the pill.
        if (CommentaryRec == null) return;
        CommentaryRec.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        CommentaryRecText.Text = text ?? "";
        CommentaryRecText.Foreground = (onAirStyle && recording) ? OnAirInk : RecInk;
        CommentaryRecText.FontWeight = onAirStyle ? FontWeights.Bold : FontWeights.Normal;
        CommentaryRec.ToolTip = onAirStyle
            ? "On air: OBS is recording or streaming (Creator Studio → Overlay & OBS → REC pill)"
            : "Creator Studio is on (Settings → Creator Studio)";
        // The blink phase comes from the wall-clock second at the moment of the call, so it
        // animates only when this is called repeatedly. Slow at second 5 gives 5 % 4 = 1, under 2,
        // so 1.0; at second 6 it gives 0.55. Fast shows 1.0 on even seconds and 0.35 on odd ones.
        CommentaryRecDot.Opacity = !recording ? 0.35
            : blink == RecBlink.Slow ? ((DateTime.Now.Second % 4) < 2 ? 1.0 : 0.55)
            : blink == RecBlink.Off ? 1.0
            : ((DateTime.Now.Second % 2) == 0 ? 1.0 : 0.35);
    }

    /// <summary>Remembers the active commentary feed, unless it is this board itself.</summary>
    void ICommentarySource.SetCommentaryFeed(ICommentarySource? feed)
        => _clFeed = ReferenceEquals(feed, this) ? null : feed;
    void ICommentarySource.SetCommentaryCardInfo(IReadOnlyList<(string Ticker, string Name)> tickers,
                                                 bool prices, bool cycle, int hitRows)
    {
        // The list is copied, so later changes to the caller's list don't reach the cards.
        _clList = tickers.ToList();
        _clPrices = prices; _clCycle = cycle;
        // Hit rows are held between 3 and 4; for example, 6 becomes 4 and 1 becomes 3. Panels that
        // already exist take the new count at once.
        _clHitRows = Math.Clamp(hitRows, 3, 4);
        if (_clConvPanel != null) _clConvPanel.Rows = _clHitRows;
        if (_clSetPanel != null) _clSetPanel.Rows = _clHitRows;
    }

    /// <summary>Cards mode: hide the stock and crypto sections and show the commentary cards
    /// above them. They live in one StackPanel (<c>_clPanel</c>), inserted once at the top.</summary>
    private void ShowCommentaryCards(int columns)
    {
        // The panel tree is built once and reused on later calls.
        if (_clPanel == null)
        {
            _clMain = new UniformGrid { VerticalAlignment = VerticalAlignment.Top };
            _clNew = new UniformGrid { VerticalAlignment = VerticalAlignment.Top };
            _clNewSection = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
            _clNewSection.Children.Add(new TextBlock
            {
                Text = "NEW LISTINGS", FontSize = 11.5, FontWeight = FontWeights.Bold,
                Margin = new Thickness(6, 0, 0, 4),
                Foreground = new SolidColorBrush(Color.FromRgb(0xB3, 0x88, 0xFF)),
            });
            _clNewSection.Children.Add(_clNew);
            _clPanel = new StackPanel();
            _clPanel.Children.Add(_clMain);
            _clPanel.Children.Add(_clNewSection);
        }
        // The panel is inserted at the top only if it isn't already there, so repeated calls don't
        // add it twice.
        if (!BoardSections.Children.Contains(_clPanel)) BoardSections.Children.Insert(0, _clPanel);
        StocksSection.Visibility = Visibility.Collapsed;
        CryptoSection.Visibility = Visibility.Collapsed;
        _clMain.Columns = columns;
        _clNew.Columns = columns;
        HideScrollBars(true);
        RefreshCommentaryCards();         // don't wait for the next refresh
    }
    }
}
