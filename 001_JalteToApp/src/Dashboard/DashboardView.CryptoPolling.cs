/*
 * Polls Coinbase for the coins on the crypto board on a dispatcher timer and keeps each coin's
 * card, today's 1-minute bars and its daily metrics current. EnsureCryptoTimer starts, re-creates
 * or stops the timer from the settings and the price-timer hold. Each tick runs PollCryptoAsync,
 * which fetches a ticker and new minute bars per coin, merges and saves the bars, lets the feed
 * state choose between Coinbase and backup prices, and now and then calls RefreshCryptoDailyAsync
 * for daily candles, stats and metrics. Per-coin state lives in dictionaries keyed by product;
 * bars and last prices are cleared when the crypto day turns. _cryptoBusy keeps two polls from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using JalteTo.App.Commentary;
using JalteTo.Core.Crypto;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard
{
    public partial class DashboardView : UserControl, ICommentarySource
    {
        /// <summary>
        /// Lights up a card as a crypto coin: tape, conviction bar, today's stats, and the badge
        /// that says where its price comes from.
        /// </summary>
        private void PaintCryptoCard(TickerCard card, string product, CryptoMetrics? metrics,
            decimal? dayOpen, decimal? last, string? source,
            IReadOnlyList<OhlcBar>? bars, int? interval)
        {
            // The snapshot is applied first, and the later calls layer onto it: crypto mode and
            // day label, today's bars, then the last price and metrics only when they exist, and
            // the source badge last.
            card.ApplySnapshot(CryptoMetrics.ToSnapshot(DataRoot, product, metrics, dayOpen, last,
                CryptoLevelsFor(product)));
            card.SetCryptoMode(product, _crypto.DayLabel);
            card.ApplySessionBars(bars, interval);
            // The pattern rejects both null and non-positive prices, so a zero never reaches the
            // card. A price with no recorded source is labelled "Coinbase".
            if (last is > 0)
            {
                card.ApplyLastPrice(last.Value, source ?? "Coinbase", null, dayOpen);
            }
            if (metrics is not null)
            {
                card.ApplyCryptoMetrics(metrics);
            }
            // The badge follows the feed's current mode, not the source of the price passed in, so
            // a card can show a Coinbase price under a Backup badge.
            card.SetCryptoSource(_cryptoFeed.Mode, CryptoSourceText());
        }

        /// <summary>The card already on the board for a coin, if it is there.</summary>
        private TickerCard? CryptoCard(string product)
            => _cryptoCards.FirstOrDefault(c =>
                string.Equals(c.CryptoProduct, product, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// One coin's card on the crypto board.
        /// Returns nothing when the name is no coin or that coin is not on the board.
        /// </summary>
        public TickerCard? FindCryptoCard(string product)
        {
            // Normalize returns null for a name that is no coin. The card lookup then matches the
            // normalized product case-insensitively.
            string? normal = CryptoAsset.Normalize(product);
            return normal is null ? null : CryptoCard(normal);
        }

        /// <summary>
        /// Last price for a coin so the board can reprice it: its card's current price when it
        /// has one (flagged as a backup unless the primary feed last priced it from Coinbase),
        /// or its last recorded price otherwise (flagged as a backup). (null, false) when
        /// nothing is known.
        /// </summary>
        public (decimal? Price, bool Backup) CryptoPriceFor(string product)
        {
            string? normal = CryptoAsset.Normalize(product);
            if (normal is null)
            {
                return (null, false);
            }
            // had is false once ResetCryptoDay has cleared _cryptoLast for a new day, even if the
            // card still shows a price.
            bool had = _cryptoLast.TryGetValue(normal, out (decimal Price, string Source) sample);
            decimal? live = CryptoCard(normal)?.CurrentLast;
            // Worked cases: card at 65000, feed Primary, last sample from "Coinbase" gives (65000,
            // false); the same card with the feed in Backup, or with a "Backup" sample, gives
            // (65000, true); no card price but a sample of 64000 gives (64000, true); neither
            // gives (null, false).
            if (live is > 0)
            {
                bool fresh = _cryptoFeed.Mode == CryptoFeedMode.Primary
                    && had && sample.Source == "Coinbase";
                return (live.Value, !fresh);
            }
            return had && sample.Price > 0 ? (sample.Price, true) : (null, false);
        }

        /// <summary>A coin's 1-minute bars for today, read once and kept for the session.</summary>
        private IReadOnlyList<OhlcBar> CryptoBarsFor(string product, DateTimeOffset dayStart)
        {
            // The cache is keyed by product alone, and dayStart is used only on the first read. A
            // stale day is therefore avoided only because ResetCryptoDay clears the cache when the
            // day changes.
            if (_cryptoBars.TryGetValue(product, out IReadOnlyList<OhlcBar>? bars))
            {
                return bars;
            }
            // Without a data root an empty list is cached, so later calls that day do not try the
            // disk again.
            bars = string.IsNullOrWhiteSpace(DataRoot)
                ? Array.Empty<OhlcBar>()
                : CryptoBarStore.Load(DataRoot, product, dayStart);
            _cryptoBars[product] = bars;
            return bars;
        }

        /// <summary>
        /// Returns the bar with the greatest Time in any order, or null for an empty list. Because
        /// the comparison is strict, the earlier of two bars with equal times is kept.
        /// </summary>
        private static OhlcBar? LatestBar(IReadOnlyList<OhlcBar> bars)
        {
            OhlcBar? latest = null;
            foreach (OhlcBar b in bars)
            {
                if (latest is null || b.Time > latest.Value.Time)
                {
                    latest = b;
                }
            }
            return latest;
        }

        /// <summary>
        /// Today's open for a coin: the open of its first bar today when there is one, and
        /// the open from its Coinbase stats before then.
        /// </summary>
        private decimal? CryptoDayOpen(string product, DateTimeOffset dayStart)
        {
            // Only bars already in the cache are checked; this never reads the disk, so a coin
            // whose bars were not loaded yet falls back to its stats.
            if (_cryptoBars.TryGetValue(product, out IReadOnlyList<OhlcBar>? bars))
            {
                OhlcBar? first = null;
                foreach (OhlcBar b in bars)
                {
                    // Bars before dayStart are ignored. The earliest bar wins even if its open is
                    // zero.
                    if (b.Time >= dayStart && (first is null || b.Time < first.Value.Time))
                    {
                        first = b;
                    }
                }
                // An earliest bar with Open 0 does not hand over to a later bar. The method drops
                // straight to the stats open. Example: bars at 00:01 with open 0 and 00:02 with
                // open 100 give the stats open, not 100.
                if (first is { Open: > 0 } firstBar)
                {
                    return firstBar.Open;
                }
            }
            // Null when stats were never fetched or their open is not positive.
            return _cryptoStats.TryGetValue(product, out CoinbaseStats stats) && stats.Open > 0
                ? stats.Open
                : null;
        }

        private int? CryptoInterval()
        {
            // Live settings take precedence over board settings. With neither there is no
            // interval, and cards get a null interval.
            IAppSettings? settings = _liveSettings ?? _boardSettings;
            return settings is null ? null : PatternInterval(settings);
        }

        /// <summary>Forget yesterday's bars and last prices.</summary>
        private void ResetCryptoDay(DateTimeOffset dayStart)
        {
            // Stats, daily candles and metrics are not cleared, so cards keep showing them until
            // the next daily refresh replaces them.
            _cryptoDayStart = dayStart;
            _cryptoBars.Clear();
            _cryptoLast.Clear();
        }

        /// <summary>
        /// Merge a fetch into a coin's day and save it when anything changed.
        /// </summary>
        private bool MergeCryptoBars(string product, DateTimeOffset dayStart,
            IReadOnlyList<OhlcBar> incoming, DateTimeOffset since)
        {
            // The current day is loaded (from cache or disk) before merging, so a fetch is merged
            // against what was saved earlier and not against an empty list.
            IReadOnlyList<OhlcBar> current = CryptoBarsFor(product, dayStart);
            // Bars stamped before the start of the crypto day are dropped, even if Coinbase
            // returned them.
            List<OhlcBar> fetched = incoming.Where(b => b.Time >= dayStart).ToList();
            // since is passed only when the day already has bars. An empty day gets null.
            BarMergeResult merged = IntradayBarMerge.Merge(current, fetched,
                current.Count > 0 ? since : null);
            // An unchanged merge writes nothing and returns false, and callers use that to skip
            // redrawing the chart.
            if (!merged.Changed)
            {
                return false;
            }
            // The cache is replaced first, so the board sees the merged bars even when there is no
            // data root to save into.
            _cryptoBars[product] = merged.Bars;
            if (!string.IsNullOrWhiteSpace(DataRoot))
            {
                CryptoBarStore.Save(DataRoot, product, dayStart, merged.Bars);
            }
            return true;
        }

        /// <summary>
        /// One coin's chart reads Coinbase's 1-minute bars for all of today, even when the
        /// background poll is paused, and redraws the card. Returns the failure it reports,
        /// null on success.
        /// </summary>
        private async Task<string?> ForceCryptoChartAsync(TickerCard card)
        {
            // Problems come back as message text, not exceptions, so the caller can show them as
            // they are.
            string? product = card.CryptoProduct;
            if (string.IsNullOrWhiteSpace(product))
            {
                return "This card has no coin.";
            }
            HttpClient? http = _liveHttp;
            if (http is null)
            {
                return "Realtime fetch is not running.";
            }
            DateTimeOffset now = DateTimeOffset.UtcNow;
            DateTimeOffset dayStart = _crypto.DayStartAt(now);
            // The same day check as the poll, so a manual fetch right after midnight does not
            // merge today's bars into yesterday's cache.
            if (_cryptoDayStart != dayStart)
            {
                ResetCryptoDay(dayStart);
            }
            // This fetch has its own 25-second limit, independent of the poll's budget.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            var coinbase = new CoinbaseClient(http);
            IReadOnlyList<OhlcBar>? latest;
            try
            {
                // 60-second candles from the day start to now. Resuming back onto the UI context
                // matters because the card is touched afterwards.
                latest = await coinbase.CandlesAsync(product, 60,
                    dayStart, now, cts.Token, 150).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return "Coinbase timed out.";
            }
            catch (HttpRequestException)
            {
                return "Could not reach Coinbase.";
            }
            // Null means the client failed and its LastError explains why. An empty list is a
            // reachable Coinbase that has no bars yet, reported separately.
            if (latest is null)
            {
                return coinbase.LastError ?? "Could not reach Coinbase.";
            }
            if (latest.Count == 0)
            {
                return "Coinbase returned no 1-minute bars since " + _crypto.DayLabel + ".";
            }
            // The whole day was requested, so dayStart is passed as the since point. The bool
            // result is ignored and the card is redrawn from the cache either way.
            MergeCryptoBars(product, dayStart, latest, dayStart);
            card.ApplySessionBars(CryptoBarsFor(product, dayStart), CryptoInterval());
            LogEvent("crypto: chart fetched for " + product + " (" + latest.Count.ToString(CultureInfo.InvariantCulture) + " bars)");
            return null;
        }

        /// <summary>
        /// Make the crypto timer match the toggles: run it while coins are on the board,
        /// realtime fetch is on and running, and the price timer is not held; stop it otherwise.
        /// </summary>
        private void EnsureCryptoTimer(IAppSettings? settings = null, bool pollNow = false)
        {
            // An explicit settings argument wins, then the live settings, then the board settings.
            settings ??= _liveSettings ?? _boardSettings;
            // With no coins the timer only stops. The feed and badges are not marked paused
            // because no card shows them.
            if (_cryptoCards.Count == 0)
            {
                StopCryptoTimer("no coins on the board");
                return;
            }
            if (_priceTimerHeld || settings is null || !settings.RealtimeFetchEnabled
                || _liveHttp is null)
            {
                // The hold takes precedence in the message. If fetch is enabled but no HTTP client
                // exists yet the badge says it is waiting, and otherwise it says fetch is off.
                string why = _priceTimerHeld ? "Paused: realtime fetch is not running"
                    : settings is not null && settings.RealtimeFetchEnabled
                        ? "Waiting for realtime fetch to start"
                        : "Realtime fetch is off";
                StopCryptoTimer(why);
                MarkCryptoPaused(why);
                return;
            }
            // The poll period is clamped by CryptoSettings.ClampPoll. A running timer with the
            // same interval is kept. pollNow matters only in that case, because a new timer always
            // polls at once.
            TimeSpan interval = TimeSpan.FromSeconds(CryptoSettings.ClampPoll(_crypto.PollSeconds));
            if (_cryptoTimer is not null && _cryptoTimer.Interval == interval)
            {
                if (pollNow)
                {
                    // The task is discarded. The poll runs on its own and paints the cards when it
                    // finishes.
                    _ = PollCryptoAsync();
                }
                return;
            }
            // recreate only picks the log wording.
            bool recreate = _cryptoTimer is not null;
            // Passing null stops the old timer without writing a stop line, since the create line
            // follows.
            StopCryptoTimer(null);
            _cryptoTimer = new DispatcherTimer { Interval = interval };
            _cryptoTimer.Tick += CryptoTimer_Tick;
            _cryptoTimer.Start();
            LogEvent("crypto: timer " + (recreate ? "re-created" : "created")
                + " every " + interval.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)
                + " s (" + _cryptoCards.Count.ToString(CultureInfo.InvariantCulture) + " coins)");
            _ = PollCryptoAsync();
        }

        private void StopCryptoTimer(string? why)
        {
            if (_cryptoTimer is null)
            {
                return;
            }
            _cryptoTimer.Stop();
            // The handler is detached so a stopped timer holds no reference to this view and
            // cannot tick into it.
            _cryptoTimer.Tick -= CryptoTimer_Tick;
            _cryptoTimer = null;
            if (why is not null)
            {
                LogEvent("crypto: timer stopped (" + why + ")");
            }
        }

        private void HoldCrypto()
        {
            // The timer stops even with no coins on the board. The paused badge is set only when
            // there are cards to show it.
            StopCryptoTimer("license locked");
            if (_cryptoCards.Count > 0)
            {
                MarkCryptoPaused("Paused: realtime fetch is not running");
            }
        }

        /// <summary>Put the feed and every coin's badge into the paused state.</summary>
        private void MarkCryptoPaused(string text)
        {
            // Sets the feed state, the stored badge text and every coin's badge to Paused, then
            // refreshes the status line and sections. The next successful poll overwrites the
            // text.
            _cryptoFeed.SetPaused();
            _cryptoSourceText = text;
            foreach (TickerCard tile in _cryptoCards)
            {
                tile.SetCryptoSource(CryptoFeedMode.Paused, text);
            }
            UpdateCryptoStatus();
            ApplyCryptoSections();
        }

        /// <summary>
        /// An async void handler, so every exception is caught here. _cryptoBusy is cleared too, so
        /// a failure outside the poll's own finally cannot leave later ticks skipping forever.
        /// </summary>
        private async void CryptoTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                await PollCryptoAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _cryptoBusy = false;
                LogEvent("crypto: poll error " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// One crypto poll: each coin's ticker and new 1-minute bars from Coinbase, backup
        /// prices when the feed falls back, and the daily metrics when they are due. Does
        /// nothing while a poll is already running, and pauses outside crypto hours or while
        /// realtime fetch is off.
        /// </summary>
        private async Task PollCryptoAsync()
        {
            // A busy poll makes the tick a no-op rather than queuing another. The pattern copies
            // the HTTP client into a local that the rest of the poll uses.
            if (_cryptoBusy || _cryptoCards.Count == 0 || _liveHttp is not { } http)
            {
                return;
            }
            IAppSettings? settings = _liveSettings ?? _boardSettings;
            // The toggles are checked again because they can change between ticks. Turning fetch
            // off stops the timer here, and EnsureCryptoTimer must start it again.
            if (_priceTimerHeld || settings is null || !settings.RealtimeFetchEnabled)
            {
                StopCryptoTimer("realtime fetch is off");
                MarkCryptoPaused(_priceTimerHeld ? "Paused: realtime fetch is not running"
                    : "Realtime fetch is off");
                return;
            }
            DateTimeOffset opsNow = SessionSlicePlan.EasternNow();
            // Outside crypto hours (judged in Eastern time) the timer keeps running. Each tick
            // re-checks, and polling resumes by itself when MayPoll allows it.
            if (!_crypto.MayPoll(opsNow))
            {
                DateTimeOffset? resume = _crypto.NextStart(opsNow);
                // The log line is written only on the move into Paused, not on every tick while
                // paused.
                if (_cryptoFeed.Mode != CryptoFeedMode.Paused)
                {
                    LogEvent("crypto: paused (outside crypto hours)");
                }
                // The badge shows the resume time when the crypto settings know one, for example
                // "Paused until Mon 6:00 PM ET".
                MarkCryptoPaused(resume is { } at
                    ? "Paused until " + at.ToString("ddd h:mm tt", CultureInfo.InvariantCulture) + " ET"
                    : "Paused (outside crypto hours)");
                return;
            }
            // The busy flag is set before the first await. The coin list is copied so board
            // changes during the awaits do not disturb the loop.
            _cryptoBusy = true;
            var coins = _cryptoCoins.ToList();
            int pollSeconds = CryptoSettings.ClampPoll(_crypto.PollSeconds);
            var coinbase = new CoinbaseClient(http);
            try
            {
                // One budget covers the whole poll, including the spacing delays, backup prices
                // and the daily refresh. Running out raises OperationCanceledException.
                using var cts = new CancellationTokenSource(CryptoPollBudget);
                CancellationToken token = cts.Token;
                DateTimeOffset now = DateTimeOffset.UtcNow;
                DateTimeOffset dayStart = _crypto.DayStartAt(now);
                bool newDay = false;
                // On the very first poll _cryptoDayStart is null, so the reset happens without a
                // log line. On a real day change, _cryptoDailyAtUtc is reset to force a daily
                // refresh and newDay forces every chart to redraw.
                if (_cryptoDayStart != dayStart)
                {
                    if (_cryptoDayStart is not null)
                    {
                        LogEvent("crypto: new crypto day from " + dayStart.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture));
                    }
                    ResetCryptoDay(dayStart);
                    _cryptoDailyAtUtc = DateTime.MinValue;
                    newDay = true;
                }
                int? interval = CryptoInterval();
                var prices = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                var changedBars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string? error = null;
                for (int i = 0; i < coins.Count; i++)
                {
                    string product = coins[i];
                    // Requests are spaced: a delay before each coin after the first, and another
                    // between a coin's ticker and its candles.
                    if (i > 0)
                    {
                        await Task.Delay(CryptoSpacingMs, token).ConfigureAwait(true);
                    }
                    CoinbaseTicker? ticker = await coinbase.TickerAsync(product, token).ConfigureAwait(true);
                    // Only positive ticker prices count. A failed coin keeps the latest non-null
                    // error, so error ends up as the last reported failure.
                    if (ticker is { Price: > 0 } tick)
                    {
                        prices[product] = tick.Price;
                    }
                    else
                    {
                        error = coinbase.LastError ?? error;
                    }
                    await Task.Delay(CryptoSpacingMs, token).ConfigureAwait(true);
                    // Resume where the bars already are.
                    IReadOnlyList<OhlcBar> current = CryptoBarsFor(product, dayStart);
                    // If the cached bars give a Since time after dayStart, the fetch resumes
                    // there. Otherwise (no bars, null, or not later) the whole day is requested.
                    DateTimeOffset since = IntradayBarMerge.Since(current) is { } have
                        && have > dayStart
                        ? have
                        : dayStart;
                    IReadOnlyList<OhlcBar>? fresh = await coinbase.CandlesAsync(product,
                        60, since, DateTimeOffset.UtcNow, token,
                        150).ConfigureAwait(true);
                    // An empty reply is not an error, because there may simply be no new minute
                    // yet. Only a null reply records LastError.
                    if (fresh is not null && fresh.Count > 0)
                    {
                        if (MergeCryptoBars(product, dayStart, fresh, since))
                        {
                            changedBars.Add(product);
                        }
                    }
                    else if (fresh is null)
                    {
                        error = coinbase.LastError ?? error;
                    }
                }
                // anyOk means at least one coin got a positive ticker price this poll.
                bool anyOk = prices.Count > 0;
                DateTimeOffset tickAt = DateTimeOffset.UtcNow;
                // The primary result is recorded first, then Evaluate picks the mode from the poll
                // period and the BackupOnStall setting. Only a change made by Evaluate is logged.
                _cryptoFeed.Primary(anyOk, tickAt, anyOk ? null : error ?? "Coinbase returned no prices");
                CryptoFeedMode before = _cryptoFeed.Mode;
                CryptoFeedMode next = _cryptoFeed.Evaluate(tickAt, pollSeconds, _crypto.BackupOnStall);
                if (next != before)
                {
                    LogEvent("crypto: feed " + before + " → " + next + (error is not null ? " (" + error + ")" : ""));
                }
                // In Backup mode this poll's Coinbase prices are not applied and charts are not
                // redrawn. Prices come from the backup client, with blank Alpaca keys passed as
                // null.
                if (next == CryptoFeedMode.Backup)
                {
                    var backup = new CryptoBackupClient(http, Blank(settings.AlpacaApiKey),
                        Blank(settings.AlpacaSecretKey));
                    IReadOnlyDictionary<string, decimal> backupPrices = await backup
                        .PricesAsync(coins, token).ConfigureAwait(true);
                    _cryptoFeed.Backup(backupPrices.Count > 0, DateTimeOffset.UtcNow);
                    if (backupPrices.Count == 0)
                    {
                        LogEvent("crypto: backup prices failed"
                            + (backup.LastError is not null ? " (" + backup.LastError + ")" : ""));
                    }
                    foreach (string product in coins)
                    {
                        // Only positive prices for coins that have a card are applied. They are
                        // recorded with source "Backup", so CryptoPriceFor flags them as backups.
                        if (backupPrices.TryGetValue(product, out decimal bPrice) && bPrice > 0
                            && CryptoCard(product) is { } bCard)
                        {
                            bCard.ApplyLastPrice(bPrice, "Backup", null,
                                CryptoDayOpen(product, dayStart));
                            _cryptoLast[product] = (bPrice, "Backup");
                        }
                    }
                    // The last-update time moves only when the backup actually returned prices.
                    if (backupPrices.Count > 0)
                    {
                        _cryptoLastUpdate = DateTimeOffset.UtcNow;
                    }
                }
                else
                {
                    foreach (string product in coins)
                    {
                        if (CryptoCard(product) is not { } card)
                        {
                            continue;
                        }
                        // A chart is redrawn only when its merge changed something or the day just
                        // turned, which clears yesterday's bars from the card.
                        if (changedBars.Contains(product) || newDay)
                        {
                            card.ApplySessionBars(CryptoBarsFor(product, dayStart), interval);
                        }
                        // A coin whose ticker failed keeps its previous price and recorded sample.
                        if (prices.TryGetValue(product, out decimal price))
                        {
                            card.ApplyLastPrice(price, "Coinbase", null,
                                CryptoDayOpen(product, dayStart));
                            _cryptoLast[product] = (price, "Coinbase");
                        }
                    }
                    if (anyOk)
                    {
                        _cryptoLastUpdate = tickAt;
                    }
                }
                // The daily refresh runs only after at least one good ticker price, and at most
                // once per CryptoDailyEvery. The MinValue set on a new day makes it due right
                // away.
                if (anyOk && DateTime.UtcNow - _cryptoDailyAtUtc >= CryptoDailyEvery)
                {
                    await RefreshCryptoDailyAsync(coinbase, coins, dayStart, interval, token)
                        .ConfigureAwait(true);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException
                or IOException or System.Text.Json.JsonException or InvalidOperationException
                or FormatException or UnauthorizedAccessException)
            {
                // A cancellation is reported as the poll budget running out. Other failures give
                // their type and message.
                string why = ex is OperationCanceledException
                    ? "timed out after " + CryptoPollBudget.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s"
                    : ex.GetType().Name + ": " + ex.Message;
                LogEvent("crypto: poll failed (" + why + ")");
                DateTimeOffset tickAt = DateTimeOffset.UtcNow;
                // A failed poll counts as a failed primary tick, so repeated failures can move the
                // feed mode just like empty replies do.
                _cryptoFeed.Primary(false, tickAt, "Coinbase " + why);
                CryptoFeedMode before = _cryptoFeed.Mode;
                CryptoFeedMode next = _cryptoFeed.Evaluate(tickAt, pollSeconds, _crypto.BackupOnStall);
                if (next != before)
                {
                    LogEvent("crypto: feed " + before + " → " + next);
                }
            }
            finally
            {
                // Cleared on every path out of the try, so the next tick can poll again.
                _cryptoBusy = false;
            }
            // Badges, status and sections are refreshed after every poll that got past the guards,
            // whether it succeeded or failed. The build check runs last.
            _cryptoSourceText = _cryptoFeed.Describe(_cryptoLastUpdate);
            foreach (TickerCard tile in _cryptoCards)
            {
                tile.SetCryptoSource(_cryptoFeed.Mode, _cryptoSourceText);
            }
            UpdateCryptoStatus();
            ApplyCryptoSections();
            CheckCryptoBuild();
        }

        /// <summary>
        /// Whitespace-only or null text becomes null, and other text is trimmed.
        /// </summary>
        private static string? Blank(string? text) =>
            string.IsNullOrWhiteSpace(text) ? null : text.Trim();

        /// <summary>
        /// The slower half of a crypto poll: BTC's daily candles, each coin's daily candles and
        /// 24-hour stats, and the metrics computed from them.
        /// </summary>
        private async Task RefreshCryptoDailyAsync(CoinbaseClient coinbase, IReadOnlyList<string> coins,
            DateTimeOffset dayStart, int? interval, CancellationToken token)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // The daily window reaches 299 days back from now.
            DateTimeOffset from = now.AddDays(-299);
            // BTC's daily candles are the reference passed into every coin's metrics. They are
            // refetched only when missing or older than CryptoBtcDailyEvery, and are also stored
            // as BTC-USD's own candles.
            if (_btcDaily is null || DateTime.UtcNow - _btcDailyAtUtc >= CryptoBtcDailyEvery)
            {
                IReadOnlyList<OhlcBar>? daily = await CryptoDailyCandlesAsync(coinbase, "BTC-USD", from, now,
                    token).ConfigureAwait(true);
                if (daily is { Count: > 0 })
                {
                    _btcDaily = daily;
                    _btcDailyAtUtc = DateTime.UtcNow;
                    _cryptoDaily["BTC-USD"] = daily;
                }
            }
            int done = 0;
            foreach (string product in coins)
            {
                // BTC-USD reuses the cached BTC candles instead of fetching again. It is fetched
                // here only if no BTC candles exist at all.
                if (!string.Equals(product, "BTC-USD", StringComparison.OrdinalIgnoreCase) || _btcDaily is null)
                {
                    await Task.Delay(CryptoSpacingMs, token).ConfigureAwait(true);
                    IReadOnlyList<OhlcBar>? daily = await CryptoDailyCandlesAsync(coinbase, product, from, now,
                        token).ConfigureAwait(true);
                    if (daily is { Count: > 0 })
                    {
                        _cryptoDaily[product] = daily;
                    }
                }
                await Task.Delay(CryptoSpacingMs, token).ConfigureAwait(true);
                // Stats are fetched for each coin on each refresh. A failed fetch keeps the
                // previous stats.
                CoinbaseStats? stats = await coinbase.StatsAsync(product, token).ConfigureAwait(true);
                if (stats is not null)
                {
                    _cryptoStats[product] = stats.Value;
                }
                // Metrics are computed for any coin with daily candles, new or kept from an
                // earlier refresh. The reference price is the last recorded price, or null when
                // nothing was recorded today.
                if (_cryptoDaily.TryGetValue(product, out IReadOnlyList<OhlcBar>? candles))
                {
                    decimal? reference = _cryptoLast.TryGetValue(product, out (decimal Price, string Source) last)
                        ? last.Price
                        : null;
                    CoinbaseStats? coinStats = _cryptoStats.TryGetValue(product, out CoinbaseStats st) ? st : null;
                    CryptoMetrics metrics = CryptoMetrics.Compute(product, candles, _btcDaily, coinStats,
                        reference, DateTimeOffset.UtcNow);
                    _cryptoMetrics[product] = metrics;
                    done++;
                    // The whole card is repainted so the snapshot, bars, price and badge agree
                    // with the new metrics.
                    if (CryptoCard(product) is { } card)
                    {
                        PaintCryptoCard(card, product, metrics,
                            CryptoDayOpen(product, dayStart), reference,
                            _cryptoLast.TryGetValue(product, out (decimal Price, string Source) src) ? src.Source : null,
                            CryptoBarsFor(product, dayStart), interval);
                    }
                }
            }
            // The refresh time moves only when at least one coin got metrics. If none did, the
            // refresh runs again on the next successful poll.
            if (done > 0)
            {
                _cryptoDailyAtUtc = DateTime.UtcNow;
                LogEvent("crypto: daily metrics for " + done.ToString(CultureInfo.InvariantCulture)
                    + " of " + coins.Count.ToString(CultureInfo.InvariantCulture) + " coins");
            }
        }

        /// <summary>
        /// One coin's daily candles, merged over what is saved on disk, so a short Coinbase
        /// reply cannot leave the metrics with fewer candles than were already saved. When
        /// saved days exist, only the last two days before the newest one onward are fetched
        /// again.
        /// </summary>
        private async Task<IReadOnlyList<OhlcBar>?> CryptoDailyCandlesAsync(CoinbaseClient coinbase,
            string product, DateTimeOffset from, DateTimeOffset now, CancellationToken token)
        {
            // Saved daily candles are read from disk. There are none without a data root.
            IReadOnlyList<OhlcBar> saved = string.IsNullOrWhiteSpace(DataRoot)
                ? Array.Empty<OhlcBar>()
                : CryptoDailyBuild.LoadDaily(DataRoot, product);
            // With nothing saved, the full window is fetched and returned as is.
            if (saved.Count == 0)
            {
                return await coinbase.CandlesAsync(product,
                    86400, from, now, token, 150).ConfigureAwait(true);
            }
            // Example: if the newest saved day is the 10th, days from the 8th onward are fetched
            // again, though never from before the window start.
            DateTimeOffset refreshFrom = saved.Max(b => b.Time) - TimeSpan.FromDays(2);
            IReadOnlyList<OhlcBar>? fresh = await coinbase.CandlesAsync(product,
                86400, refreshFrom < from ? from : refreshFrom, now, token,
                150).ConfigureAwait(true);
            // A failed fetch returns null rather than the saved candles, so the caller keeps
            // whatever daily candles it already had.
            if (fresh is null)
            {
                return null;
            }
            // Keyed by Unix seconds, so a fetched candle replaces a saved one for the same day.
            // The sorted keys return candles oldest first. Saved days before the window are
            // dropped, and nothing is written back to disk here.
            var merged = new SortedDictionary<long, OhlcBar>();
            foreach (OhlcBar saved1 in saved)
            {
                if (saved1.Time >= from)
                {
                    merged[saved1.Time.ToUnixTimeSeconds()] = saved1;
                }
            }
            foreach (OhlcBar bar in fresh)
            {
                merged[bar.Time.ToUnixTimeSeconds()] = bar;
            }
            return merged.Values.ToList();
        }
    }
}
