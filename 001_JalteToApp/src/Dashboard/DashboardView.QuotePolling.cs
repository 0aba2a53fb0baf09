using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Collections.Concurrent;
using JalteTo.App.Commentary;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard
{
    public partial class DashboardView : UserControl, ICommentarySource
    {
        private async Task PollQuotesAsync()
        {
            // Skipped ticks are counted before the guard below, so overlapping polls show up even
            // though they return without doing anything.
            if (_pricePollBusy) NoteSkippedBusy();
            if (_pricePollBusy || _liveSettings == null || _liveHttp == null) return;
            UpdateRealtimeBadge(_liveSettings);
            if (!InPriceActionWindow(_liveSettings))
            {
                // Outside the window no poll runs, so leftover miss notes would otherwise stay on
                // the cards indefinitely.
                ClearPollMisses();
                // Outside the action window: one session-bar fetch per app session, only when the fetch layer is on and there are cards.
                if (!_offHoursBarsLoaded && _liveSettings.RealtimeFetchEnabled && _cards.Count > 0)
                {
                    // The flag is set before the await, so a tick arriving mid-fetch can't start a
                    // second load. A failed or timed-out load is not retried this session.
                    _offHoursBarsLoaded = true;
                    // This fetch takes its own generation, so EndPoll in the finally closes
                    // exactly this one and never a real poll's.
                    int offGen = BeginPoll(); // its own generation — must not orphan/outlive a real poll's.
                    try
                    {
                        using var offCts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                        await FetchSessionBarsIfDueAsync(_liveSettings, _liveHttp, offCts.Token);
                    }
                    catch (OperationCanceledException) { /* normal */ }
                    finally { EndPoll(offGen); }
                }
                return;
            }
            int gen = BeginPoll();
            // The heartbeat is sent before the fetch, so a fetch that hangs still counts as an
            // attempt for the stall tracking.
            _feedHealth.Heartbeat(DateTimeOffset.Now);
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
                await FetchLastPricesAsync(_liveSettings, _liveHttp, cts.Token, gen);
                if (!PollIsCurrent(gen)) return; // late — a newer poll or the watchdog owns the state now.
                // Market chips are throttled to MarketChipInterval and share the 40 s token with
                // the price fetch.
                if (DateTime.UtcNow - _lastMarketFetchUtc >= MarketChipInterval)
                    await FetchMarketChipsAsync(_liveSettings, _liveHttp, cts.Token);
                ApplyCachedBars(_liveSettings);
                ScheduleSessionBars(_liveSettings, _liveHttp);
            }
            catch (OperationCanceledException) { /* 40s poll token expired */ }
            finally { EndPoll(gen); }
        }

        private static bool InPriceActionWindow(IAppSettings settings)
            => JalteTo.Core.Market.SessionSlicePlan
                   .InPriceActionWindow(JalteTo.Core.Market.SessionSlicePlan.EasternNow(), settings.RealtimeStopMinutes);

        /// <summary>True when the moving setup tiles could advance this tick: the fetch layer is on,
        /// the clock's inside the action window, and the feed isn't stalled.</summary>
        private bool SetupsMayRecord()
        {
            var s = _boardSettings;
            return s is not null && s.RealtimeFetchEnabled && InPriceActionWindow(_boardSettings!) && !QuotesStale;
        }

        /// <summary>Shows "Realtime Fetch: Off / Paused / Starts / Stopped / Backup / Stalled / Live" (each with its ET time or next trading day),
        /// and lights the status dot to match.</summary>
        /// <remarks>
        /// A weekday can still be a non-trading day (market holidays), so the pause is gated on
        /// <see cref="JalteTo.Core.Market.MarketCalendar.IsTradingDay"/>, and a holiday status
        /// hands straight to the next trading day, not just the next weekday.
        /// </remarks>
        private void UpdateRealtimeBadge(IAppSettings settings)
        {
            RefreshClockTip(); // the ET clock hover line rides this same poll (no separate timer).
            if (TourOpen) // the walkthrough always shows the live state.
            {
                RealtimeLabel.Text = "Realtime Fetch: Live";
                SetLiveDot("#22DD66", pulse: true);
                return;
            }
            if (!settings.RealtimeFetchEnabled)
            {
                RealtimeLabel.Text = "Realtime Fetch: Off";
                SetLiveDot("#5B6775", pulse: false);
                return;
            }

            var eastern = JalteTo.Core.Market.SessionSlicePlan.EasternNow();
            var etClock = TimeOnly.FromTimeSpan(eastern.TimeOfDay);
            var etToday = DateOnly.FromDateTime(eastern.DateTime);
            if (!JalteTo.Core.Market.MarketCalendar.IsTradingDay(etToday))
            {
                var nextDay = JalteTo.Core.Market.MarketCalendar.NextTradingDay(etToday);
                // Counts calendar days to the next session. From Saturday to Monday is 2, which
                // shows "Monday". From Sunday it is 1, which shows "tomorrow".
                int daysAhead = nextDay.DayNumber - etToday.DayNumber;
                var why = JalteTo.Core.Market.MarketCalendar.HolidayName(etToday) ?? "weekend";
                RealtimeLabel.Text = $"Realtime Fetch: Paused ({why}) · resumes {(daysAhead != 1 ? nextDay.DayOfWeek + " " : "tomorrow ")}{JalteTo.Core.Display.MarketClock.Et(JalteTo.Core.Display.MarketClock.EtAt(eastern, JalteTo.Core.Market.SessionSlicePlan.OpenStart, daysAhead), settings.ShowLocalTime)}";
                SetLiveDot("#E8B84A", pulse: false);
                return;
            }

            // The pre-open check comes before the stop check, so the label reads "Starts" rather
            // than "Stopped" early in the day.
            if (etClock < JalteTo.Core.Market.SessionSlicePlan.OpenStart)
            {
                RealtimeLabel.Text = $"Realtime Fetch: Starts {JalteTo.Core.Display.MarketClock.Et(JalteTo.Core.Display.MarketClock.EtAt(eastern, JalteTo.Core.Market.SessionSlicePlan.OpenStart, 0), settings.ShowLocalTime)}";
                SetLiveDot("#E8B84A", pulse: false);
                return;
            }

            var stopTime = JalteTo.Core.Market.SessionSlicePlan.TimeFromMinutes(settings.RealtimeStopMinutes);
            if (etClock >= stopTime)
            {
                RealtimeLabel.Text = $"Realtime Fetch: Stopped {JalteTo.Core.Display.MarketClock.Et(JalteTo.Core.Display.MarketClock.EtAt(eastern, stopTime, 0), settings.ShowLocalTime)}";
                SetLiveDot("#E8B84A", pulse: false);
                return;
            }

            // The backup face shows only while the backup itself hasn't failed. Otherwise the
            // label falls through to Stalled or Live.
            if (_failover.OnBackup && _failover.Backup is { Length: > 0 } backupFeed && !_failover.BackupFailed(DateTimeOffset.Now))
            {
                RealtimeLabel.Text = $"Realtime Fetch: Backup ({backupFeed}) — {_failover.Primary}{(_feedHealth.Stalled ? " stalled since " + (_feedHealth.StalledSince is { } backupSince ? JalteTo.Core.Display.MarketClock.Et(backupSince, settings.ShowLocalTime) : "now") : " live again, switching back")}";
                SetLiveDot("#F2C94C", pulse: true);
            }
            // Stalled gets its own red face; grey stays reserved for a deliberate off.
            else if (_feedHealth.Stalled) { RealtimeLabel.Text = $"Realtime Fetch: Stalled since {(_feedHealth.StalledSince is { } since ? JalteTo.Core.Display.MarketClock.Et(since, settings.ShowLocalTime) : "now")}"; SetLiveDot("#EB5757", pulse: false); }
            else
            {
                RealtimeLabel.Text = "Realtime Fetch: Live";
                SetLiveDot("#22DD66", pulse: true);
            }
        }

        private void SetLiveDot(string hex, bool pulse)
        {
            // Live is derived from the colour, so green and the backup yellow both count as
            // feeding. Changing either hex here or at a call site changes StockFeedLive.
            bool live = hex == "#22DD66" || hex == "#F2C94C";
            if (TickerCard.StockFeedLive != live)
            {
                TickerCard.StockFeedLive = live;
                // The tips are refreshed only on a change, not on every badge update.
                foreach (var c in _cards) c.RefreshLiveTips(); // the cards' hover tips follow the fetch state
            }
            var color = (Color)ColorConverter.ConvertFromString(hex);
            LiveDot.Fill = new SolidColorBrush(color);
            // An alpha of 85/255 makes the halo about one third opaque in the dot's colour.
            LiveHalo.Fill = new SolidColorBrush(Color.FromArgb(85, color.R, color.G, color.B));
            LiveDot.Effect = new DropShadowEffect { Color = color, BlurRadius = pulse ? 10 : 4, ShadowDepth = 0, Opacity = 0.8 };
            if (pulse)
            {
                var scale = new ScaleTransform(0.6, 0.6);
                LiveHalo.RenderTransformOrigin = new Point(0.5, 0.5);
                LiveHalo.RenderTransform = scale;
                // Grow and fade share the same 1.6 s period, so the halo expands and vanishes in
                // step on every loop.
                var grow = new DoubleAnimation(0.6, 1.25, TimeSpan.FromSeconds(1.6)) { RepeatBehavior = RepeatBehavior.Forever };
                var fade = new DoubleAnimation(0.9, 0, TimeSpan.FromSeconds(1.6)) { RepeatBehavior = RepeatBehavior.Forever };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
                LiveHalo.BeginAnimation(OpacityProperty, fade);
            }
            else
            {
                // Passing null removes the running animation. Without that, the local Opacity = 0
                // below would stay hidden under the animated value.
                LiveHalo.BeginAnimation(OpacityProperty, null);
                LiveHalo.Opacity = 0;
            }
        }

        private void MarkPollMisses(string feed, IReadOnlyDictionary<string, JalteTo.Core.Market.LiveQuote> live, string? whyAll)
        {
            // The cards carry a status line when this poll didn't reach them; it clears the moment a price lands on a later poll.
            _lastPollAt = DateTime.Now;
            _pollAskedCount = 0; _pollMissCount = 0; // count only boxes WITH a ticker — blanks keep their chips clean.
            string? stale = QuotesStale ? FeedStaleText(_feedHealth.Feed) : null;
            foreach (var c in _cards)
            {
                if (string.IsNullOrWhiteSpace(c.TickerName)) continue;
                _pollAskedCount++;
                // A card counts as hit only when no blanket reason is given and a positive price
                // arrived. A zero price counts as a miss.
                if (whyAll == null && live.TryGetValue(c.TickerName, out var q) && q.Price > 0m)
                    c.SetPollMissed(stale); // a price landed: the chip goes quiet (or shows the stalled note).
                else
                {
                    _pollMissCount++;
                    c.SetPollMissed(whyAll ?? feed + " returned no price for " + c.TickerName);
                }
            }
        }

        private void ClearPollMisses() { foreach (var c in _cards) c.SetPollMissed(null); }

        /// <summary>Pulls last-trade prices for the moving setup symbols from the configured realtime feed (or its backup).</summary>
        private async Task FetchLastPricesAsync(JalteTo.Core.Settings.IAppSettings settings, HttpClient http, CancellationToken token, int generation = -1)
        {
            // Blank tickers are dropped and duplicate cards are asked for once. The quote
            // dictionary below ignores case when matching cards.
            var symbols = _cards.Select(c => c.TickerName).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
            if (symbols.Count == 0) return;

            var live = new Dictionary<string, JalteTo.Core.Market.LiveQuote>(StringComparer.OrdinalIgnoreCase);
            string source = "file";
            bool polled = false; // true when a configured realtime feed was actually attempted this cycle
            string? feed = null;
            string? quotesFrom = null; // fed to LogRealtimeCompareAsync below so the compare log names the feed this cycle actually fetched from.
            // Only one feed is used, picked in the order Alpaca, Tiingo, Tradier, FMP.
            if (settings.UseAlpacaRealtime) feed = "Alpaca";
            else if (settings.UseTiingoRealtime) feed = "Tiingo";
            else if (settings.UseTradier) feed = "Tradier";
            else if (settings.UseFmpRealtime) feed = "FMP";

            // With missing credentials, polled stays false, so the miss notes are cleared further
            // down instead of being set.
            if (feed == "Alpaca" && (string.IsNullOrWhiteSpace(settings.AlpacaApiKey) || string.IsNullOrWhiteSpace(settings.AlpacaSecretKey)))
                SetQuoteFeedStatus(JalteTo.Core.Market.RealtimeQuoteStatus.MissingCredentials(feed));
            else if (feed == "Tiingo" && string.IsNullOrWhiteSpace(settings.TiingoToken))
                SetQuoteFeedStatus(JalteTo.Core.Market.RealtimeQuoteStatus.MissingCredentials(feed));
            else if (feed == "Tradier" && string.IsNullOrWhiteSpace(settings.TradierToken))
                SetQuoteFeedStatus(JalteTo.Core.Market.RealtimeQuoteStatus.MissingCredentials(feed));
            else if (feed == "FMP" && string.IsNullOrWhiteSpace(settings.FmpApiKey))
                SetQuoteFeedStatus(JalteTo.Core.Market.RealtimeQuoteStatus.MissingCredentials(feed));
            else if (feed != null)
            {
                polled = true;
                // Adopt/expire the backup FIRST so the badge and the poll below both follow the same, current feed.
                if (EvaluateFailover()) { UpdateRealtimeBadge(settings); RefreshFeedNotice(); }

                if (_failover.OnBackup && _failover.Backup is { Length: > 0 } backupFeed)
                {
                    quotesFrom = backupFeed;
                    var backupLive = await PollOnBackupAsync(settings, http, symbols, feed, backupFeed, token, generation);
                    // Null means the poll went late. Returning here leaves the cards and status
                    // untouched.
                    if (backupLive == null) return; // late (the watchdog reset this poll).
                    foreach (var kv in backupLive) live[kv.Key] = kv.Value;
                    // The blanket reason applies only when the backup returned nothing. Otherwise
                    // each card is judged on its own.
                    MarkPollMisses(backupFeed, live, live.Count == 0 ? "couldn't reach " + backupFeed + " (backup)" : null);
                    if (live.Count > 0) { source = backupFeed.ToLowerInvariant() + " (backup)"; SetQuoteFeedStatus(null); }
                    else SetQuoteFeedStatus(JalteTo.Core.Market.RealtimeQuoteStatus.Unreachable(backupFeed));
                    UpdateRealtimeBadge(settings);
                    RefreshFeedNotice();
                }
                else
                {
                    quotesFrom = feed;
                    bool pollFailed = false;
                    string? pollError = null;
                    var pollWatch = Stopwatch.StartNew();
                    using var perfPoll = JalteTo.Core.Diagnostics.PerfRecorder.Begin("Price poll · " + feed);
                    try
                    {
                        IReadOnlyDictionary<string, JalteTo.Core.Market.LiveQuote> quotes;
                        if (feed == "Alpaca")
                            quotes = await new JalteTo.Core.Market.AlpacaQuoteClient(http).FetchAsync(settings.AlpacaApiKey, settings.AlpacaSecretKey, symbols, token);
                        else if (feed == "Tiingo")
                            quotes = await new JalteTo.Core.Market.TiingoQuoteClient(http).FetchAsync(settings.TiingoToken, symbols, token);
                        else if (feed == "Tradier")
                            quotes = await new JalteTo.Core.Market.TradierQuoteClient(http).FetchAsync(settings.TradierToken, symbols, token);
                        else
                            quotes = await new JalteTo.Core.Market.FmpMarketQuoteClient(http).FetchTickersAsync(settings.FmpApiKey, symbols, token);
                        foreach (var kv in quotes) live[kv.Key] = kv.Value;
                    }
                    catch (OperationCanceledException) // the 40s poll token elapsed
                    {
                        if (PollIsCurrent(generation))
                        {
                            LogPoll(feed, "timeout", pollWatch, symbols.Count, live, "40 s poll token cancelled during the price fetch");
                            RecordFeedPoll(feed, symbols.Count, live, true);
                            MarkPollMisses(feed, live, feed + " didn't answer in time");
                        }
                        else
                            LogPoll(feed, "late", pollWatch, symbols.Count, live, "timed out after the watchdog reset it");
                        // The exception is rethrown so PollQuotesAsync ends the cycle. Its finally
                        // still releases the generation.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        pollFailed = true;
                        pollError = ex.GetType().Name + ": " + ex.Message;
                        SetQuoteFeedStatus(JalteTo.Core.Market.RealtimeQuoteStatus.Unreachable(feed));
                    }
                    // This lateness check sits after the fetch on purpose: a superseded poll must
                    // not write status, misses or prices.
                    if (!PollIsCurrent(generation)) { LogPoll(feed, "late", pollWatch, symbols.Count, live, "finished after the watchdog reset it; ignored"); return; } // late (the watchdog reset this poll) — don't write.
                    // Zero prices count as failed even without an exception, and fewer prices than
                    // symbols count as partial. For example, 3 prices for 5 symbols is "partial".
                    LogPoll(feed, pollFailed ? "failed" : live.Count == 0 ? "failed" : live.Count < symbols.Count ? "partial" : "ok", pollWatch, symbols.Count, live, pollError ?? (live.Count == 0 ? "0 prices" : null));
                    RecordFeedPoll(feed, symbols.Count, live, pollFailed || live.Count == 0);
                    // The perf entry is marked failed whenever no prices came back, whether or not
                    // an exception was thrown.
                    if (live.Count == 0) perfPoll.Fail(); // prices needed, none came.
                    MarkPollMisses(feed, live, live.Count == 0 ? "couldn't reach " + feed : null);
                    if (live.Count > 0) { source = feed.ToLowerInvariant(); SetQuoteFeedStatus(null); }
                    else SetQuoteFeedStatus(JalteTo.Core.Market.RealtimeQuoteStatus.Unreachable(feed));
                }
            }
            else
            {
                SetQuoteFeedStatus(null);
            }

            // No feed polled this cycle — clear any earlier poll's miss notes so they don't linger.
            if (!polled) ClearPollMisses();
            if (live.Count > 0)
            {
                using (JalteTo.Core.Diagnostics.PerfRecorder.Begin("Card update"))
                {
                    foreach (var c in _cards)
                    {
                        // The lookup ignores case, so a card's ticker matches the feed's key
                        // whatever its casing.
                        if (live.TryGetValue(c.TickerName, out var q))
                        {
                            c.ApplyLastPrice(q.Price, source, q.DailyChange(), q.PrevClose);
                            // Only positive prices enter _livePrices, so a zero quote never
                            // overwrites a known price.
                            if (q.Price > 0m) _livePrices[c.TickerName] = q.Price;
                        }
                    }
                    SetPriceStatus(DateTime.Now, source);
                }
            }
            // When both the quotes and the bars come from Alpaca, the snapshot's minute bar feeds the intraday chart too.
            if (quotesFrom == "Alpaca" && live.Count > 0 && BarsFeed(settings) == "Alpaca")
                ApplySnapshotMinuteBars(live, settings);
            // The feed actually fetched from is preferred, so a backup cycle is logged under the
            // backup's name.
            if (settings.CompareRealtimeFeeds) await LogRealtimeCompareAsync(settings, http, symbols, quotesFrom ?? feed, live, token);
            RefreshSetups(); // last-trade prices just landed — tiles moving, pattern badges.

            // Cards without session bars redraw their pattern on the pattern's own interval.
            var pi = PatternInterval(settings);
            // Cards that have session bars are skipped here and redraw their pattern from those
            // bars instead.
            foreach (var c in _cards) if (!_sessionBars.TryGetValue(c.TickerName, out var sb) || sb.Count <= 0) c.RefreshPattern(pi);
        }

        /// <summary>
        /// Realtime comparison: after a poll, ask FMP, Alpaca and Tiingo for their own prices (reusing the poll's own
        /// sample for the feed the UI used) and append one row per symbol to the compare log. Failures never throw into
        /// the dashboard's poll — they go to the compare log's error file instead.
        /// </summary>
        private async Task LogRealtimeCompareAsync(IAppSettings settings, HttpClient http, IReadOnlyList<string> symbols, string? uiFeed, IReadOnlyDictionary<string, JalteTo.Core.Market.LiveQuote> uiLive, CancellationToken token)
        {
            var utc = DateTime.UtcNow;
            var errors = new List<string>();
            try
            {
                var empty = new Dictionary<string, JalteTo.Core.Market.LiveQuote>(StringComparer.OrdinalIgnoreCase);
                var fmpClient = new JalteTo.Core.Market.FmpMarketQuoteClient(http);

                bool IsUiFeed(string name) => uiFeed == name;

                async Task<IReadOnlyDictionary<string, JalteTo.Core.Market.LiveQuote>> Guarded(string name, Func<Task<IReadOnlyDictionary<string, JalteTo.Core.Market.LiveQuote>>> fetch)
                {
                    // A cancellation is rethrown only when it comes from this poll's token. Any
                    // other cancellation, such as an HttpClient timeout, becomes an error line and
                    // an empty result.
                    try { return await fetch(); }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                    catch (Exception ex) { errors.Add(name + ": " + ex.GetType().Name + " " + ex.Message); return empty; }
                }

                // The three sources are fetched concurrently; the feed the UI polled reuses that poll's sample.
                var fmpTask = IsUiFeed("FMP")
                    ? Task.FromResult(uiLive)
                    : Guarded("FMP", () => fmpClient.FetchTickersAsync(settings.FmpApiKey, symbols, token));
                var alpacaTask = IsUiFeed("Alpaca")
                    ? Task.FromResult(uiLive)
                    : !string.IsNullOrWhiteSpace(settings.AlpacaApiKey) && !string.IsNullOrWhiteSpace(settings.AlpacaSecretKey)
                        ? Guarded("Alpaca", () => new JalteTo.Core.Market.AlpacaQuoteClient(http).FetchAsync(settings.AlpacaApiKey, settings.AlpacaSecretKey, symbols, token))
                        : Task.FromResult<IReadOnlyDictionary<string, JalteTo.Core.Market.LiveQuote>>(empty);
                var tiingoTask = IsUiFeed("Tiingo")
                    ? Task.FromResult(uiLive)
                    : !string.IsNullOrWhiteSpace(settings.TiingoToken)
                        ? Guarded("Tiingo", () => new JalteTo.Core.Market.TiingoQuoteClient(http).FetchAsync(settings.TiingoToken, symbols, token))
                        : Task.FromResult<IReadOnlyDictionary<string, JalteTo.Core.Market.LiveQuote>>(empty);
                // Guarded never throws except on a real cancellation, so WhenAll fails only on
                // abort. The awaits below just collect results that are already finished.
                await Task.WhenAll(fmpTask, alpacaTask, tiingoTask);
                var fmp = await fmpTask;
                var alpaca = await alpacaTask;
                var tiingo = await tiingoTask;
                // The FMP client records its own errors instead of throwing.
                errors.InsertRange(0, fmpClient.Errors);
                // The timestamp is taken again after the fetches, so rows carry the time the data
                // landed. The error file uses this same value.
                utc = DateTime.UtcNow;
                var rows = new List<IReadOnlyList<string>>();
                foreach (var sym in symbols)
                {
                    // A symbol missing from a source is logged as null, not as zero.
                    decimal? uiPrice = uiLive.TryGetValue(sym, out var u) ? u.Price : null;
                    decimal? fmpPrice = fmp.TryGetValue(sym, out var f) ? f.Price : null;
                    decimal? alpacaPrice = alpaca.TryGetValue(sym, out var a) ? a.Price : null;
                    decimal? tiingoPrice = tiingo.TryGetValue(sym, out var t) ? t.Price : null;
                    rows.Add(JalteTo.Core.Market.RealtimeCompareLog.Row(utc, sym, uiFeed ?? "file", uiPrice, fmpPrice, alpacaPrice, tiingoPrice));
                }
                JalteTo.Core.Market.RealtimeCompareLog.Append(JalteTo.Core.Market.RealtimeCompareLog.FilePath(DataRoot, utc), rows);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; } // shutdown/abort — don't dress up a cancellation as an error row.
            catch (Exception ex) { errors.Add("compare: " + ex.GetType().Name + " " + ex.Message); }
            // This write runs after both success and a non-cancel failure. A cancellation skips
            // it, because it rethrows above.
            try { JalteTo.Core.Market.RealtimeCompareLog.AppendErrors(JalteTo.Core.Market.RealtimeCompareLog.ErrorPath(DataRoot, utc), utc, errors); }
            catch (IOException) { /* log file locked */ }
        }
    }
}
