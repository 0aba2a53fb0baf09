using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JalteTo.App.Commentary;
using JalteTo.App.Services;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;
using JalteTo.Core.Swing;

namespace JalteTo.App.Dashboard;

public partial class DashboardView : UserControl, ICommentarySource
{
    /// <summary>Repaint every crypto tile from the cached metrics, last prices and bars.</summary>
    private void RepaintCryptoCards()
    {
        // Falls back to today's crypto day start when none is cached, so tiles can still paint
        // before the day start is loaded.
        var dayStart = _cryptoDayStart ?? _crypto.DayStartAt(DateTimeOffset.UtcNow);
        var interval = CryptoInterval();
        foreach (var card in _cryptoCards)
        {
            var product = card.CryptoProduct;
            if (product == null)
                continue;
            _cryptoMetrics.TryGetValue(product, out var metrics);
            decimal? price = null;
            string? source = null;
            if (_cryptoLast.TryGetValue(product, out var last))
            {
                price = last.Item1;
                source = last.Item2;
            }
            PaintCryptoCard(card, product, metrics, CryptoDayOpen(product, dayStart), price, source,
                CryptoBarsFor(product, dayStart), interval);
        }
    }

    /// <summary>Show synthetic convergence rows for UI preview (never saved).</summary>
    public void SimulateDemoConvergence()
    {
        _demoConvergence = DemoConvergence.Build(DemoTickers(), _livePrices, DateTimeOffset.Now);
        if (ConvergenceView.Collapsed)
            ConvergenceView.SetCollapsed(false);
        EnsureDemoWidget("convergence");
        ApplyLayout(_layout);
        // -1 matches no real version, so the next convergence refresh always repaints and replaces
        // the demo rows.
        _renderedConvergenceVersion = -1;
        RenderDemoConvergence();
        LogEvent("demo: convergence rows shown (not saved)");
    }

    /// <summary>Show synthetic swing runs for UI preview (never saved).</summary>
    public void SimulateDemoSwings()
    {
        // Copied with case-insensitive keys, so a crypto product price below replaces a live price
        // whose key differs only in case.
        var prices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _livePrices)
            prices[kv.Key] = kv.Value;
        foreach (var product in new[] { "BTC-USD", "ETH-USD", "SOL-USD", "DOGE-USD" })
        {
            // Only positive crypto prices override the copied live prices; missing or zero prices
            // leave the demo to work without them.
            if (CryptoPriceFor(product).Item1 is { } price && price > 0m)
                prices[product] = price;
        }
        var demo = DemoSwings.Build(DemoTickers(), prices, DateTimeOffset.Now, SwingCubes);
        demo.Book.Collapsed = false;
        _demoSwings = demo;
        SwingsView.SetCollapsed(false);
        EnsureDemoWidget("swings");
        ApplyLayout(_layout);
        RenderSwings();
        LogEvent("demo: swing runs shown (not saved)");
    }

    private void ClearDemoConvergenceAndSwings()
    {
        var hadConvergence = _demoConvergence != null;
        var hadSwings = _demoSwings != null;
        _demoConvergence = null;
        _demoSwings = null;
        if (hadConvergence)
        {
            ConvergenceView.SetCollapsed(_boardSettings?.ConvergenceCollapsed ?? false);
            _renderedConvergenceVersion = -1;
            RefreshConvergence(false);
        }
        if (hadSwings)
        {
            SwingsView.SetCollapsed(SwingCubes.Collapsed);
            RenderSwings();
        }
        // The layout goes back to the pre-demo theme layout only when something demo was actually
        // shown.
        if (hadConvergence || hadSwings)
            ApplyLayout(_demoLayout ?? DashboardTheme.Layout);
    }

    private void RenderDemoConvergence()
    {
        var demo = _demoConvergence;
        if (demo == null || ConvergenceView == null)
            return;
        ConvergenceView.Render(demo.Book, demo.Tracker, "Demo data · not saved",
            SetupTracker.ClampMaxHits(_boardSettings?.SetupListMax ?? 2000));
    }

    private IReadOnlyList<OhlcBar>? DemoConvergenceBars(string ticker)
    {
        if (_demoConvergence == null || string.IsNullOrEmpty(ticker))
            return null;
        return _demoConvergence.Bars.TryGetValue(ticker, out var bars) ? bars : null;
    }

    private static void DemoActionOff(string what)
    {
        MessageBox.Show("Demo data: " + what + " is turned off.", "Demo",
            MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Make a hidden widget visible for the demo (swings go right after convergence).</summary>
    private void EnsureDemoWidget(string id)
    {
        // Layout edits build on the demo layout once one exists, so a second demo widget keeps the
        // first one's placement.
        var current = _demoLayout ?? _layout;
        var placement = DashboardLayout.Parse(current);
        if (!placement.IsHidden(id))
            return;
        var left = placement.Left.ToList();
        var right = placement.Right.ToList();
        string moved;
        // Swings are placed right after convergence in whichever column holds it; otherwise the
        // widget goes to the top of the right column, unless only the left column has widgets.
        if (id == "swings" && left.Contains("convergence"))
            moved = DashboardLayout.Move(current, id, "left", left.IndexOf("convergence") + 1);
        else if (id == "swings" && right.Contains("convergence"))
            moved = DashboardLayout.Move(current, id, "right", right.IndexOf("convergence") + 1);
        else
            moved = DashboardLayout.Move(current, id, right.Count > 0 || left.Count == 0 ? "right" : "left", 0);
        _demoLayout = moved;
        ApplyLayout(_demoLayout);
    }

    /// <summary>
    /// Quotes count as stale only when the primary is stalled and the backup is not covering for it
    /// at this moment.
    /// </summary>
    private bool QuotesStale => _feedHealth.Stalled && !_failover.BackupDelivering(DateTimeOffset.Now);

    /// <summary>
    /// Feed failover — push the current settings (primary, backup, enabled) into the failover.
    /// </summary>
    private void SyncFailover(IAppSettings st)
    {
        var primary = ActiveFeed(st);
        // A backup is chosen only when the primary itself has credentials; with no usable primary,
        // failover is configured with no backup.
        var backup = primary != null && FeedHasKeys(st, primary)
            ? FeedFailover.ChooseBackup(primary, f => FeedHasKeys(st, f))
            : null;
        _failover.Configure(st.BackupFeedOnStall, primary, backup);
    }

    /// <summary>
    /// Feed failover — once per health tick. Watch window gone also clears failover
    /// (like Stop). Returns true when the backup flag or effective feed flipped.
    /// </summary>
    private bool EvaluateFailover()
    {
        try
        {
            var st = _liveSettings;
            if (st != null)
                SyncFailover(st);
            // Polling intentionally off (window closed, no earnings, feed missing): do not keep a
            // "backup" poll going just because the stale clock never cleared.
            var change = _feedHealth.ActiveSince == null
                ? _failover.Stop()
                : _failover.Update(DateTimeOffset.Now, _feedHealth.Stalled);
            if (change == FailoverChange.None)
                return false;
            if (change == FailoverChange.UsingBackup)
            {
                _feedHealth.Note = "backup: " + _failover.Backup;
                LogEvent("failover: prices from " + _failover.Backup + " while " + _failover.Primary
                         + " is stalled (" + _feedHealth.Reason + ")");
            }
            else
            {
                LogEvent("failover: back on " + _failover.Primary
                         + (_feedHealth.ActiveSince == null
                             ? " (price window ended / polling off)"
                             : !_failover.Enabled ? " (backup turned off)"
                             : " after a minute of fresh prices"));
            }
            // Switching source in either direction leaves a stretch of bars nobody fetched, so the
            // next bars load is asked to fill the gap.
            _barsGapFillWanted = true;
            return true;
        }
        catch (Exception)
        {
            return false;   // never let the failover hook break the health tick
        }
    }

    /// <summary>Fetch one source's whole quote map (the same split the primary step uses).</summary>
    private static async Task<Dictionary<string, LiveQuote>> FetchFeedQuotesAsync(
        string feed, IAppSettings settings, HttpClient http,
        IReadOnlyList<string> symbols, CancellationToken token)
    {
        var live = feed switch
        {
            "Alpaca" => await new AlpacaQuoteClient(http)
                .FetchAsync(settings.AlpacaApiKey, settings.AlpacaSecretKey, symbols, token)
                .ConfigureAwait(true),
            "Tiingo" => await new TiingoQuoteClient(http)
                .FetchAsync(settings.TiingoToken, symbols, token).ConfigureAwait(true),
            "Tradier" => await new TradierQuoteClient(http)
                .FetchAsync(settings.TradierToken, symbols, token).ConfigureAwait(true),
            "FMP" => await new FmpMarketQuoteClient(http)
                .FetchTickersAsync(settings.FmpApiKey, symbols, token).ConfigureAwait(true),
            "Yahoo" => await new YahooMarketQuoteClient(http)
                .FetchTickersAsync(symbols, token).ConfigureAwait(true),
            _ => new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase),
        };
        // Re-keying into a fresh case-insensitive dictionary gives every source the same lookup
        // rules, whatever comparer its client used.
        var dict = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in live)
            dict[kv.Key] = kv.Value;
        return dict;
    }


    /// <summary>One backup poll (+ its diary line + primary probe, when due).</summary>
    private async Task<Dictionary<string, LiveQuote>?> PollOnBackupAsync(
        IAppSettings settings, HttpClient http, IReadOnlyList<string> symbols,
        string primary, string backup, CancellationToken token, int generation)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var live = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
        var failed = false;
        string? error = null;
        try
        {
            live = await FetchFeedQuotesAsync(backup, settings, http, symbols, token)
                .ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // The cancel is only recorded as a backup miss while this poll is still current; the
            // exception is rethrown either way so the caller sees the cancellation.
            if (PollIsCurrent(generation))
            {
                _failover.RecordBackup(DateTimeOffset.Now, live, true);
                LogPoll(backup, "timeout", watch, symbols.Count, live, "backup for " + primary + ": 40 s poll token cancelled");
                MarkPollMisses(backup, live, backup + " (backup) didn't answer in time");
            }
            throw;
        }
        catch (Exception ex)
        {
            failed = true;
            error = ex.GetType().Name + ": " + ex.Message;
        }

        // A freed poll still reaches here after its fetch ends; it must neither record into the
        // failover nor touch the badge, because a newer poll owns them now.
        if (!PollIsCurrent(generation))
        {
            // The watchdog freed this poll while it was stuck; its late result must not
            // overwrite the badge (the same rule the primary path has).
            LogPoll(backup, "late", watch, symbols.Count, live,
                "backup poll finished after the watchdog reset it; ignored");
            return null;
        }

        // A failure and an empty answer both count as a miss for the backup, so a backup that
        // answers with zero quotes is not treated as delivering.
        var deliveredBackup = _failover.RecordBackup(DateTimeOffset.Now, live, failed || live.Count == 0);
        LogPoll(backup, failed || live.Count == 0 ? "failed"
            : live.Count < symbols.Count ? "partial" : "ok", watch, symbols.Count, live,
            "backup for " + primary + (deliveredBackup ? "" : ", no new prices")
            + (error != null ? "; " + error : (live.Count == 0 ? "; 0 prices" : "")));

        // While on backup, occasionally test the primary so the next poll can swing back the
        // instant it's fresh — rate-limited.
        if (_failover.ShouldProbePrimary(DateTimeOffset.Now))
        {
            var probeWatch = System.Diagnostics.Stopwatch.StartNew();
            var probe = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
            var probeFailed = false;
            string? probeError = null;
            // The probe token is linked to the poll token, so cancelling the whole poll also stops
            // the probe, while CancelAfter bounds the probe alone by ProbeBudget.
            using (var probeCts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                probeCts.CancelAfter(ProbeBudget);
                try
                {
                    probe = await FetchFeedQuotesAsync(primary, settings, http, symbols, probeCts.Token)
                        .ConfigureAwait(true);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    // A probe stall is just "not recovered yet" — give up and stay on backup.
                    probeFailed = true;
                    probeError = "probe timed out (12 s)";
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    probeFailed = true;
                    probeError = ex.GetType().Name + ": " + ex.Message;
                }
            }
            // The probe awaits again, so the watchdog may have freed this poll meanwhile; a late
            // probe must not feed the failover or the feed health.
            if (!PollIsCurrent(generation)) return null;
            var probeMissed = probeFailed || probe.Count == 0;
            var fresh = _failover.RecordProbe(DateTimeOffset.Now, probe, probeMissed);
            LogPoll(primary, probeMissed ? "failed"
                    : probe.Count < symbols.Count ? "partial" : "ok",
                probeWatch, symbols.Count, probe,
                "probe while on backup " + backup + (fresh ? ": fresh" : ": not fresh")
                + (probeError != null ? "; " + probeError : ""));
            // The probe result also counts as a poll of the primary in feed health, which is how a
            // stalled primary can be seen as recovered while on backup.
            RecordFeedPoll(primary, symbols.Count, probe, probeMissed);
        }
        return live;
    }

    private void EnsureFeedWatchdog()
    {
        // Only one watchdog timer is ever created, so calling this again never stacks extra Tick
        // handlers.
        if (_feedWatchdog != null)
            return;
        _feedWatchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _feedWatchdog.Tick += FeedWatchdog_Tick;
        _feedWatchdog.Start();
    }

    /// <summary>Mark the start of a poll task; returns the poll's generation.</summary>
    private int BeginPoll()
    {
        _pricePollBusy = true;
        _pollBusySinceUtc = DateTime.UtcNow;
        // Each poll gets a fresh generation, so a result or EndPoll from an older poll can be told
        // apart from the current one by comparing against _pollGeneration.
        return ++_pollGeneration;
    }

    private void EndPoll(int generation)
    {
        // A poll freed by the watchdog has a stale generation, so its late EndPoll must not clear
        // the busy flag that a newer poll set.
        if (generation != _pollGeneration) return;
        _pricePollBusy = false;
        _pollBusySinceUtc = null;
    }

    /// <param name="generation">-1 = the watchdog's timer-restore path, not tied to one poll.</param>
    private bool PollIsCurrent(int generation) => generation < 0 || generation == _pollGeneration;

    private void FeedWatchdog_Tick(object? sender, EventArgs e)
    {
        // Swallowing here keeps the DispatcherTimer ticking; a throw from a tick handler would
        // reach the dispatcher and could stop all later health checks.
        try { CheckFeedHealth(); }
        catch (Exception) { /* keep the recovery clock running */ }
    }

    /// <summary>
    /// Independent recovery heartbeat. One raising tick must not stop future health checks — the
    /// exact failure mode that left Demo stalled with no watcher firing.
    /// </summary>
    private void CheckFeedHealth()
    {
        var st = _liveSettings;
        var now = DateTimeOffset.Now;
        if (st == null || _liveHttp == null) return;

        SyncFeedHealthSettings(st);
        var feed = ActiveFeed(st);
        var board = _cards.Any(c => !string.IsNullOrWhiteSpace(c.TickerName));
        // The instant polling is off, drop any leftover backup poll — otherwise a
        // half-recovered failover could keep a "backup" poll going after the window closed.
        if (!st.RealtimeFetchEnabled || _priceTimerHeld
            || feed == null || !FeedHasKeys(st, feed) || !board)
        {
            ApplyFeedHealth(_feedHealth.Stop(now));
            return;
        }

        // The hung-poll reset and timer restore run only inside the watch window; outside it only
        // Evaluate runs.
        if (_feedHealth.InWindow(now))
        {
            // A poll that has been "busy" far longer than any request should take is hung:
            // its task swallowed a cancellation or never could poll. Free the flag and
            // advance the generation so the timer can poll again and the leaked task's
            // late result can't overwrite a newer badge.
            // Stale detection / failover still run below.
            if (_pricePollBusy && _pollBusySinceUtc is { } since
                && DateTime.UtcNow - since > HungPollAfter)
            {
                Polls.Poll(now, feed, "hung-reset", (long)(DateTime.UtcNow - since).TotalMilliseconds,
                    0, 0, 0, null, _feedHealth.Stalled,
                    "watchdog freed a poll busy > 90 s (gen " + _pollGeneration + ")");
                // Advancing the generation makes the hung task's PollIsCurrent false, so whatever
                // it returns later is logged as late and dropped instead of painted.
                ++_pollGeneration;
                _pricePollBusy = false;
                _pollBusySinceUtc = null;
                ++_hungPolls;
            }

            // The timer can be missing (a stray Stop, or a feed-settings Apply racing
            // the schedule) while polling is still on; put it back so the watchdog
            // and the poller can never end up both silent.
            if (_priceTimer == null || !_priceTimer.IsEnabled)
            {
                ++_timerRestarts;
                StartPriceTimer(st, "watchdog: price timer was "
                                + (_priceTimer == null ? "missing" : "stopped"));
            }
        }

        // Evaluate runs after the reset and restore, so stale detection still sees this tick even
        // when a poll was just freed.
        ApplyFeedHealth(_feedHealth.Evaluate(now));
    }

    private void SyncFeedHealthSettings(IAppSettings st)
    {
        _feedHealth.PollInterval = TimeSpan.FromSeconds(JalteTo.Core.Market.SessionSlicePlan.ClampPollSeconds(
            st.RealtimePollSeconds));
        _feedHealth.StopMinutes = st.RealtimeStopMinutes;
        _feedHealth.DataFolder = string.IsNullOrWhiteSpace(DataRoot) ? null : DataRoot;
        Polls.DataFolder = _feedHealth.DataFolder;
    }

    /// <summary>Does this source have the credentials it needs?</summary>
    private static bool FeedHasKeys(IAppSettings st, string feed) => feed switch
    {
        "Alpaca" => !string.IsNullOrWhiteSpace(st.AlpacaApiKey)
                    && !string.IsNullOrWhiteSpace(st.AlpacaSecretKey),
        "Tiingo" => !string.IsNullOrWhiteSpace(st.TiingoToken),
        "Tradier" => !string.IsNullOrWhiteSpace(st.TradierToken),
        "FMP" => !string.IsNullOrWhiteSpace(st.FmpApiKey),
        _ => false,
    };

    private void RecordFeedPoll(string feed, int asked,
        IReadOnlyDictionary<string, LiveQuote> live, bool failed)
    {
        try
        {
            var st = _liveSettings;
            // Settings are synced before recording so poll interval and stop minutes match the
            // settings in effect for this poll.
            if (st != null) SyncFeedHealthSettings(st);
            ApplyFeedHealth(_feedHealth.Record(DateTimeOffset.Now, feed, asked, live, failed));
        }
        catch (Exception)
        {
            // Feed-quality accounting must not break a poll that otherwise landed.
        }
    }

    private void ApplyFeedHealth(FeedHealthChange change)
    {
        // The stalled flag is read before EvaluateFailover runs, and it is what gets compared with
        // the shown state below.
        var stalled = _feedHealth.Stalled;
        // A recovery makes the bar cache gap-filled again: the ticker's bars include the
        // outage, but nobody fetched them after it ended (the tap was erroring).
        if (change == FeedHealthChange.Recovered)
            _barsGapFillWanted = true;
        var backupChanged = EvaluateFailover();
        switch (change)
        {
            case FeedHealthChange.None:
                break;
            case FeedHealthChange.Stalled:
                LogEvent("feed stalled: " + _feedHealth.Reason);
                break;
            case FeedHealthChange.Recovered:
                LogEvent("feed recovered"
                         + (_feedHealth.LastRecovery is { } r
                             ? " after " + r.Minutes + " min (" + r.Reason + ")"
                             : ""));
                break;
            default:
                LogEvent("feed watch ended (window closed / polling off) while stalled");
                break;
        }

        // The badge and tiles are repainted only on a real change, whether a health change, a
        // change in stalled state, or a failover switch, not on every tick.
        if (change != FeedHealthChange.None || stalled != _shownStalled || backupChanged)
        {
            _shownStalled = stalled;
            if (_liveSettings is { } st) UpdateRealtimeBadge(st);

            // Tiles get the stale text only when no backup is delivering; while the backup covers,
            // their prices are still current.
            if (stalled && !_failover.BackupDelivering(DateTimeOffset.Now))
            {
                var stale = FeedStaleText(_feedHealth.Feed);
                foreach (var card in _cards)
                {
                    if (!string.IsNullOrWhiteSpace(card.TickerName))
                        card.SetPollMissed(stale);
                }
            }
        }

        RefreshFeedNotice();
    }

    private string FeedStaleText(string feed)
    {
        // Prefers the last fresh price time and falls back to when the stall began; with neither
        // known, no time is appended.
        var since = _feedHealth.LastFreshAt ?? _feedHealth.StalledSince;
        return "No new price from " + (string.IsNullOrWhiteSpace(feed) ? "the feed" : feed)
               + (since is { } t ? " since " + MarketClock.Et(t, ShowLocalTime) : "");
    }

    private void RefreshFeedNotice()
    {
        if (FeedNotice == null) return;
        // The backup notice takes precedence over the stalled notice, but only while the backup
        // itself is not failing; otherwise the red stalled notice shows.
        if (_failover.OnBackup && _failover.Backup is { Length: > 0 } backup
            && !_failover.BackupFailed(DateTimeOffset.Now))
        {
            FeedNotice.Content = MaskSource("Using " + backup + " while " + _failover.Primary
                                            + (_feedHealth.Stalled ? " is stalled" : " recovers"));
            FeedNotice.Meta = "backup";
            FeedNotice.Glyph = "\uE946";  // info
            FeedNotice.SetResourceReference(NoticePill.AccentProperty, "Notice.Amber");
            ShowNotice(FeedNotice, true);
            return;
        }
        if (_feedHealth.Stalled)
        {
            FeedNotice.Content = "Live quotes stalled";
            FeedNotice.Meta = _feedHealth.Feed.Length > 0 ? MaskSource(_feedHealth.Feed) : null;
            FeedNotice.Glyph = "\uE7BA";  // warning
            FeedNotice.SetResourceReference(NoticePill.AccentProperty, "Notice.Red");
            ShowNotice(FeedNotice, true);
            return;
        }
        // The "Quotes back" notice lasts RecoveredNoticeFor after a recovery and only while the
        // window is open.
        if (_feedHealth.LastRecovery is { } last
            && DateTimeOffset.Now - last.End < RecoveredNoticeFor
            && _feedHealth.InWindow(DateTimeOffset.Now))
        {
            FeedNotice.Content = "Quotes back";
            FeedNotice.Meta = last.Minutes.ToString(CultureInfo.InvariantCulture) + " min gap";
            FeedNotice.Glyph = "\uE73E";  // check
            FeedNotice.SetResourceReference(NoticePill.AccentProperty, "Notice.Amber");
            ShowNotice(FeedNotice, true);
            return;
        }
        ShowNotice(FeedNotice, false);
    }
}
