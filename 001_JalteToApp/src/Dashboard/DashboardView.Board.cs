using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using JalteTo.App.Commentary;
using JalteTo.Core.Community;
using JalteTo.Core.Crypto;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Historical;
using JalteTo.Core.Market;
using JalteTo.Core.Reports;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard;

// The board's plumbing: the event and poll diaries, session bars between polls, pre-market
// quotes, the crypto cards and their daily build, the Prepare chips, the header notices and
// keys chip, the report notice, and the commentary stream panels.
public partial class DashboardView
{
    public event Action<string?>? OpenNews;
    public event Action? OpenReports;

    private DispatcherTimer? _extTimer;
    private DateTimeOffset _barsPausedUntil;
    private DateOnly? _reportFocusDay;
    private ReportsOptions? _reportsOptions;
    private readonly HashSet<PrepareKind> _prepRunning = new();

    #region Diaries

    /// <summary>One line in the day's event diary (logs\events_yyyyMMdd.log under the data folder).</summary>
    public void LogEvent(string text)
    {
        var line = DateTimeOffset.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + text;
        Debug.WriteLine(line);
        if (string.IsNullOrWhiteSpace(DataRoot)) return;
        try
        {
            var dir = Path.Combine(DataRoot, "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "events_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"), line + Environment.NewLine);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private void EnsurePollLog() => Polls.DataFolder = string.IsNullOrWhiteSpace(DataRoot) ? null : DataRoot;

    private void LogPoll(string feed, string outcome, Stopwatch watch, int asked, IReadOnlyDictionary<string, LiveQuote> live, string? note)
    {
        var newest = live.Values.Select(q => q.PriceAt).Where(t => t.HasValue).Max();
        Polls.Poll(DateTimeOffset.Now, feed, outcome, watch.ElapsedMilliseconds, asked, live.Count,
            live.Count(kv => kv.Value.Price > 0m && (!_livePrices.TryGetValue(kv.Key, out var p) || p != kv.Value.Price)), newest, _feedHealth.Stalled, note);
    }

    private void LogBars(string outcome, Stopwatch watch, int asked, int got, string? note)
    {
        // A 429 pauses the scheduled bar runs for the backoff's length.
        if (outcome == "backoff") _barsPausedUntil = DateTimeOffset.Now + _barBackoff.Duration;
        Polls.Poll(DateTimeOffset.Now, "bars", outcome, watch.ElapsedMilliseconds, asked, got, got, null, false, note);
    }

    /// <summary>A tick found the last poll still running: noted once a minute at most.</summary>
    private void NoteSkippedBusy()
    {
        if (DateTime.UtcNow - _lastSkipLogUtc < SkipLogEvery) return;
        _lastSkipLogUtc = DateTime.UtcNow;
        LogEvent("poll skipped: the previous poll is still running"
                 + (_pollBusySinceUtc is { } since ? " (busy " + (DateTime.UtcNow - since).TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s)" : ""));
    }

    private string? LastPollText() =>
        _feedHealth.LastPollCompleted is { } t ? MarketClock.Et(t, ShowLocalTime) + " · " + ChipTip.Age(t) : null;

    private string? LastNewPriceText() =>
        _feedHealth.LastFreshAt is { } t ? MarketClock.Et(t, ShowLocalTime) + " · " + ChipTip.Age(t) : null;

    #endregion

    #region Session bars

    /// <summary>The board's tickers, once each.</summary>
    private List<string> BoardSymbols() => _cards.Select(c => c.TickerName.Trim().ToUpperInvariant())
        .Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The held bars when they are this session's; none otherwise.</summary>
    private IReadOnlyList<OhlcBar> TodayBars(string ticker, DateOnly day) =>
        CacheIsSession(ticker, day) ? _sessionBars[ticker] : Array.Empty<OhlcBar>();

    private DateTimeOffset? LastBarTime(string ticker, DateOnly day) =>
        TodayBars(ticker, day) is { Count: > 0 } bars ? bars.Max(b => b.Time) : null;

    private bool BarsBehind(string ticker, DateOnly day, DateTimeOffset now) =>
        IntradayBarMerge.IsBehind(LastBarTime(ticker, day), _barsAskedThrough.TryGetValue(ticker, out var asked) ? asked : null, now);

    private void ApplyBarsToCards(string ticker, IReadOnlyList<OhlcBar> bars, int? interval)
    {
        foreach (var card in _cards.Where(c => string.Equals(c.TickerName, ticker, StringComparison.OrdinalIgnoreCase)))
            card.ApplySessionBars(bars, interval);
    }

    /// <summary>The feed the minute bars come from.</summary>
    private static string? BarsFeed(IAppSettings settings) => IntradayBarClient.FeedName(settings);

    private static string Invariant(decimal v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>A new set of tickers: every ticker's bars are read again in full.</summary>
    private void ResetIncrementalBars()
    {
        _barsAskedThrough.Clear();
        _barsFileTried.Clear();
        _barsGapFillWanted = true;
    }

    /// <summary>After a poll: the Alpaca gap fill once a minute (or when asked), else the
    /// per-ticker incremental run once a minute; nothing while a run is going or a 429 pause holds.</summary>
    private void ScheduleSessionBars(IAppSettings settings, HttpClient http)
    {
        if (_barsBusy || !settings.RealtimeFetchEnabled || DateTimeOffset.Now < _barsPausedUntil) return;
        if (BarsFeed(settings) is not { } feed || IntradayBarClient.SessionDateFor(SessionSlicePlan.EasternNow()) is not { } day) return;
        var now = DateTime.UtcNow;
        bool gapFill = feed == "Alpaca" && (_barsGapFillWanted || now - _lastGapFillUtc >= GapFillEvery);
        if (!gapFill && now - _lastBarRunUtc < BarsEvery) return;
        _ = RunSessionBarsAsync(settings, http, feed, day, gapFill);
    }

    /// <summary>Alpaca's snapshot carries the current minute bar: it extends the held series
    /// between bar runs when it follows on from the last bar.</summary>
    private void ApplySnapshotMinuteBars(IReadOnlyDictionary<string, LiveQuote> live, IAppSettings settings)
    {
        if (IntradayBarClient.SessionDateFor(SessionSlicePlan.EasternNow()) is not { } day) return;
        var interval = PatternInterval(settings);
        foreach (var (ticker, quote) in live)
        {
            if (quote.MinuteBar is not { } bar) continue;
            var held = TodayBars(ticker, day);
            if (!IntradayBarMerge.Contiguous(held, bar)) continue;
            var merged = IntradayBarMerge.Merge(held, [bar], bar.Time);
            if (!merged.Changed) continue;
            _sessionBars[ticker] = merged.Bars;
            ApplyBarsToCards(ticker, merged.Bars, interval);
        }
    }

    /// <summary>Last prices for the report's resolve-at-close.</summary>
    private IReadOnlyDictionary<string, decimal> ClosingPrices() =>
        new Dictionary<string, decimal>(_livePrices, StringComparer.OrdinalIgnoreCase);

    private IReadOnlyList<MarketQuote> FuturesQuotes() =>
        _marketQuotes.Values.Where(q => MarketInstruments.IsFutures(q.Folder)).ToList();

    #endregion

    #region Pre-market

    /// <summary>Pre-market prices: inside the configured window the board's minute bars are read
    /// and summarized per ticker for the cards' PM chip and the commentary's pre-market slide.</summary>
    private void StartExtendedHours()
    {
        _extTimer?.Stop();
        var s = _boardSettings;
        if (s == null || !s.RealtimeFetchEnabled || !s.PremarketFetchEnabled) return;
        // The honest interval: one request per symbol off Alpaca, so large boards ask less often.
        var poll = PremarketWindow.EffectivePoll(s.PremarketPollSeconds, BoardSymbols().Count, IntradayBarClient.FeedName(s) == "Alpaca");
        _extTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(poll) };
        _extTimer.Tick += async (_, _) => await PollPremarketAsync();
        _extTimer.Start();
    }

    private async Task PollPremarketAsync()
    {
        var s = _liveSettings ?? _boardSettings;
        var et = SessionSlicePlan.EasternNow();
        if (s == null || !PremarketWindow.IsOpen(et, s.PremarketStartMinutes, s.PremarketStopMinutes)) return;
        var symbols = BoardSymbols();
        if (symbols.Count == 0) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(40));
            // Read from 04:00 ET: the client's default start is a session open, which holds no pre-open bars.
            var client = new IntradayBarClient(ExtHttp);
            var feed = IntradayBarClient.FeedName(s) ?? "";
            var from = MarketClock.EtAt(et, TimeOnly.FromTimeSpan(Premarket.Start));
            var day = DateOnly.FromDateTime(et.DateTime);
            foreach (var ticker in symbols)
            {
                var list = (await client.FetchSinceAsync(ticker, s, feed, from, cts.Token).ConfigureAwait(true)).Bars;
                var cards = _cards.Where(c => string.Equals(c.TickerName, ticker, StringComparison.OrdinalIgnoreCase)).ToList();
                if (Premarket.Summarize(ticker, Premarket.Filter(list, day), cards.FirstOrDefault()?.PremarketPrevClose(), feed) is not { } snap) continue;
                _premarket[ticker] = snap;
                foreach (var card in cards) card.ApplyPremarket(snap, et);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException) { }
    }

    private PremarketSnapshot? PremarketFor(string ticker) => _premarket.TryGetValue(ticker, out var s) ? s : null;

    #endregion

    #region Crypto

    /// <summary>Loads the crypto settings and picks the coins the plan has room for; coins take
    /// their slots before the stocks.</summary>
    private List<string> PrepareCryptoCoins(int maxTickers)
    {
        if (!string.IsNullOrWhiteSpace(DataRoot)) _crypto = CryptoSettings.Load(DataRoot);
        _cryptoCoins = _crypto.ActiveCoins().Take(Math.Max(0, maxTickers)).ToList();
        return _cryptoCoins;
    }

    /// <summary>One card per coin in the crypto section; prices come from the crypto poll.</summary>
    private void BuildCryptoCards(List<string> coins)
    {
        CryptoHost.Children.Clear();
        _cryptoCards.Clear();
        foreach (var product in coins)
        {
            var card = new TickerCard();
            card.SetCryptoMode(product, _crypto.DayLabel);
            card.TradeRequested += c => OpenTrade?.Invoke(c);
            card.ChatRequested += c => OpenTickerChat?.Invoke(c.TickerName);
            card.ForceChartRequested += ForceCryptoChartAsync;
            card.ChatActivity = Discussion.TickerActivity;
            card.SetChatVisible(_communityMember);
            CryptoHost.Children.Add(card);
            _cryptoCards.Add(card);
        }
        ApplyCryptoSections();
        RepaintCryptoCards();
        EnsureCryptoTimer(_liveSettings ?? _boardSettings, coins.Count > 0);
        CheckCryptoBuild();
    }

    /// <summary>Settings → Crypto was saved: the board takes the new coins.</summary>
    public void ReloadCrypto() => ReloadBoard();

    /// <summary>The crypto daily build, with its progress on the notice chip.</summary>
    private async Task RunCryptoBuildAsync(bool automatic)
    {
        if (_cryptoBuildRunning || string.IsNullOrWhiteSpace(DataRoot)) return;
        _cryptoBuildRunning = true;
        PrepCryptoChip.Visibility = Visibility.Visible;
        PrepCryptoChip.IsEnabled = false;
        PrepCryptoChip.Spinning = true;
        PrepCryptoChip.Content = CryptoRunningLabel;
        PrepCryptoChip.Meta = null;
        PrepCryptoChip.SetResourceReference(NoticePill.AccentProperty, "Notice.Teal");
        var build = new CryptoBuildProgress
        {
            owner = this, started = DateTime.Now, automatic = automatic, step = new Regex(@"(\d+)\s*(?:/|of)\s*(\d+)"),
            chip = PrepCryptoChip, lastCount = "", root = DataRoot, settings = _crypto, keepDays = CryptoKeepDays(),
        };
        build.progress = new Progress<string>(build.OnProgress);
        build.UpdateTip("Starting…", "");
        PaintCryptoTipBuild();
        LogEvent("crypto: daily build started (" + (automatic ? "automatic" : "you") + ")");
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        var run = new CryptoBuildRun { client = new CoinbaseClient(_liveHttp ?? ExtHttp), cts = cts, build = build };
        try
        {
            var result = await run.RunAsync().ConfigureAwait(true);
            _cryptoBuildFailure = result.Failed > 0 && result.Built == 0 ? result.Message : null;
            LogEvent("crypto: daily build done · built " + result.Built + ", failed " + result.Failed + ", pruned " + result.Pruned);
        }
        catch (Exception ex) when (ex is OperationCanceledException or HttpRequestException or IOException or UnauthorizedAccessException)
        {
            _cryptoBuildFailure = ex.Message;
            LogEvent("crypto: daily build failed · " + ex.Message);
        }
        finally
        {
            _cryptoBuildRunning = false;
            PrepCryptoChip.Spinning = false;
            PrepCryptoChip.Progress = double.NaN;
            _cryptoLevels.Clear();   // the build wrote new levels.json files
            RepaintCryptoCards();
            CheckCryptoBuild();
            PaintCryptoTipBuild();
        }
    }

    #endregion

    #region Prepare

    private NoticePill PrepChip(PrepareKind kind) => kind switch
    {
        PrepareKind.Daily => PrepDailyChip,
        PrepareKind.Weekly => PrepWeeklyChip,
        _ => PrepHistoryChip,
    };

    /// <summary>The running chip's title, e.g. "Building Daily Files…".</summary>
    private static string RunningLabel(PrepareKind kind) => PrepareSchedule.Title(kind);

    /// <summary>Shows a chip for each Prepare packet that is due; the chip's click runs it.</summary>
    private void CheckPrepareDue()
    {
        var now = DateTimeOffset.Now;
        foreach (var kind in PrepareSchedule.All)
        {
            var chip = PrepChip(kind);
            if (_prepRunning.Contains(kind)) continue;
            PrepareDue due;
            try { due = PrepareSchedule.Check(DataRoot, kind, _licensedTickers, now, MarketClock.Eastern, TimeZoneInfo.Local); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            chip.Visibility = due.Due ? Visibility.Visible : Visibility.Collapsed;
            if (!due.Due) { _prepTips.Remove(kind); continue; }
            bool failed = _autoFailure.ContainsKey(kind);
            chip.Content = PrepareSchedule.Label(kind);
            chip.Meta = failed ? "Retry" : null;
            chip.SetResourceReference(NoticePill.AccentProperty, failed ? "Notice.Red" : "Notice.Amber");
            _prepTips[kind] = new ChipTip { Title = PrepareSchedule.Label(kind) }
                .Badge(failed ? "NEEDS YOU" : "DUE", failed ? NoticeRedHex : NoticeAmberHex)
                .Row("Error", _autoFailure.TryGetValue(kind, out var error) ? error : null)
                .Note(PrepareSchedule.Purpose(kind))
                .FootNote("Click to run it now. The notice hides when it's done.");
            if (chip.Tag is null)
            {
                chip.Tag = kind;
                chip.Click += async (_, _) => await RunPrepareAsync(kind, automatic: false);
                LazyTip(chip, () => _prepTips.TryGetValue(kind, out var tip) ? tip : new ChipTip { Title = PrepareSchedule.Label(kind) });
            }
            // Switched on in Settings, a due packet runs by itself once per due-episode, as the
            // crypto build does; a later check in the same episode leaves the chip to the user.
            var settings = _liveSettings ?? _boardSettings;
            bool auto = kind switch
            {
                PrepareKind.Daily => settings?.AutoBuildDaily == true && PrepareSchedule.IsWeekday(now, MarketClock.Eastern),
                PrepareKind.Weekly => settings?.AutoBuildWeekly == true,
                _ => settings?.AutoBuildHistory == true,
            };
            string key = due.DueSince.ToString("O", CultureInfo.InvariantCulture) + "|" + due.UnranCount.ToString(CultureInfo.InvariantCulture);
            if (auto && _autoTried.GetValueOrDefault(kind) != key)
            {
                _autoTried[kind] = key;   // one shot per due-episode
                _ = RunPrepareAsync(kind, automatic: true);
            }
        }
    }

    /// <summary>Runs every Prepare packet in order behind the board (the wizard's first builds).</summary>
    public async void RunAllPrepareInBackground()
    {
        foreach (var kind in PrepareSchedule.RunOrder)
            await RunPrepareAsync(kind, automatic: true);
    }

    private async Task RunPrepareAsync(PrepareKind kind, bool automatic)
    {
        var settings = _liveSettings ?? _boardSettings;
        if (settings == null || string.IsNullOrWhiteSpace(DataRoot) || !_prepRunning.Add(kind)) return;
        var chip = PrepChip(kind);
        var progress = new PrepareProgress { owner = this, kind = kind, started = DateTime.Now, automatic = automatic, step = new Regex(@"(\d+)\s*(?:/|of)\s*(\d+)"), chip = chip };
        chip.Visibility = Visibility.Visible;
        chip.Spinning = true;
        chip.Content = RunningLabel(kind);
        chip.SetResourceReference(NoticePill.AccentProperty, "Notice.Teal");
        progress.UpdateTip("Starting…", "");
        var report = new Progress<string>(progress.OnProgress);
        var http = _liveHttp ?? ExtHttp;
        try
        {
            // Each packet has its own build job; the Daily build writes horizon_daily.csv and its run log.
            var result = kind switch
            {
                PrepareKind.Daily => await DailyBuildJob.RunAsync(DataRoot, settings.HorizonTicks, settings.FmpApiKey, http, report).ConfigureAwait(true),
                PrepareKind.Weekly => await WeeklyBuildJob.RunAsync(DataRoot, settings.HorizonTicks, settings.FmpApiKey, http, report,
                    options: new WeeklyBuildOptions
                    {
                        AccountEmail = settings.AccountEmail, TradierToken = settings.TradierToken, AlpacaApiKey = settings.AlpacaApiKey,
                        AlpacaSecretKey = settings.AlpacaSecretKey, TiingoToken = settings.TiingoToken,
                        QuoteFeed = settings.UseAlpacaRealtime ? "alpaca" : settings.UseTiingoRealtime ? "tiingo" : settings.UseTradier ? "tradier" : "",
                    }).ConfigureAwait(true),
                _ => await HistoricalBuildJob.RunAsync(DataRoot, settings.HorizonTicks, settings.FmpApiKey, http, report).ConfigureAwait(true),
            };
            if (result.Failed > 0 && result.Wrote == 0) _autoFailure[kind] = result.Message;
            else _autoFailure.Remove(kind);
            LogEvent("prepare " + kind + ": wrote " + result.Wrote + ", failed " + result.Failed);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or OperationCanceledException)
        {
            _autoFailure[kind] = ex.Message;
            LogEvent("prepare " + kind + " failed: " + ex.Message);
        }
        finally
        {
            _prepRunning.Remove(kind);
            chip.Spinning = false;
            chip.Progress = double.NaN;
            ReloadBoard();   // the cards take the files the build wrote
            CheckPrepareDue();
        }
    }

    #endregion

    #region Header notices and keys

    /// <summary>Shows or hides a notice pill in the header's notice slot.</summary>
    private static void ShowNotice(NoticePill pill, bool show) =>
        pill.Visibility = show ? Visibility.Visible : Visibility.Collapsed;

    private static bool HasAlpacaKeys(IAppSettings? s) =>
        !string.IsNullOrWhiteSpace(s?.AlpacaApiKey) && !string.IsNullOrWhiteSpace(s?.AlpacaSecretKey);

    /// <summary>Settings or a feed setup changed: the keys chip and the header notices follow.</summary>
    public void RefreshKeysChip(IAppSettings settings)
    {
        _boardSettings = settings;
        RefreshHeaderNotices();
    }

    /// <summary>The keys chip shows while no quote feed has the keys it needs.</summary>
    private void ApplyKeysChip()
    {
        var s = _boardSettings;
        bool missing = s != null && (ActiveFeed(s) is not { } feed || !FeedHasKeys(s, feed));
        KeysChip.Content = "Add a data feed key";
        ShowNotice(KeysChip, missing);
    }

    /// <summary>Settings' notice test: shows one notice now, whatever its schedule says.</summary>
    public void TestHeaderNotice(HeaderNoticeKind kind)
    {
        _testPin = kind;
        RefreshHeaderNotices();
    }

    /// <summary>The notice's feed was set up: its test pin, if any, ends.</summary>
    public void ClearNoticeTestPin(HeaderNoticeKind kind)
    {
        if (_testPin != kind) return;
        _testPin = null;
        RefreshHeaderNotices();
    }

    /// <summary>Unread news: the news pill, and the important pill for the newest important item.</summary>
    public void ShowNews(IReadOnlyList<Announcement> unread)
    {
        _newsUnread = unread.ToList();
        var important = _newsUnread.Where(a => a.Important).OrderByDescending(a => a.CreatedUtc).FirstOrDefault();
        ImportantNotice.Content = important?.Title;
        ImportantNotice.Tag = important?.Id;
        ShowNotice(ImportantNotice, important != null);
        NewsNotice.Content = _newsUnread.Count == 1 ? "1 new message" : _newsUnread.Count + " new messages";
        ShowNotice(NewsNotice, _newsUnread.Count > (important != null ? 1 : 0));
    }

    /// <summary>The notice pills' clicks: each opens what its notice is about.</summary>
    private void WireNoticeTips()
    {
        FeedNotice.Click += FeedNotice_Click;
        LazyTip(FeedNotice, () => FeedNoticeTip() ?? new ChipTip { Title = "Live quotes" });
        KeysChip.Click += (_, _) => OpenSettingsTab?.Invoke("Data feeds");
        UpdateNotice.Click += (_, _) => OpenAbout?.Invoke();
        AlpacaNotice.Click += (_, _) => OpenFeedSetup?.Invoke(HeaderNoticeKind.SetupAlpaca);
        TiingoNotice.Click += (_, _) => OpenFeedSetup?.Invoke(HeaderNoticeKind.SetupTiingo);
        TradierNotice.Click += (_, _) => OpenFeedSetup?.Invoke(HeaderNoticeKind.SuggestTradier);
        PromoteNotice.Click += (_, _) => OpenPromote?.Invoke();
        NewsNotice.Click += (_, _) => OpenNews?.Invoke(null);
        ImportantNotice.Click += (_, _) => OpenNews?.Invoke(ImportantNotice.Tag as string);
        ReportNotice.Click += (_, _) => { _reportFocusDay = _reportNoticeDay; OpenReports?.Invoke(); };
        PrepCryptoChip.Click += PrepCryptoChip_Click;
        LazyTip(PrepCryptoChip, () => _cryptoBuildTip ?? new ChipTip { Title = CryptoDailyBuild.Label });
        // A closed update notice stays away this session; a closed reminder for a week.
        UpdateNotice.CloseClick += (_, _) => { _updateNoticeDismissed = true; RefreshHeaderNotices(); };
        foreach (var (pill, kind) in new[] { (AlpacaNotice, HeaderNoticeKind.SetupAlpaca), (TiingoNotice, HeaderNoticeKind.SetupTiingo),
                     (PromoteNotice, HeaderNoticeKind.Promote), (TradierNotice, HeaderNoticeKind.SuggestTradier) })
            pill.CloseClick += (_, _) => { Notices.Hide(kind, DateTimeOffset.UtcNow); RefreshHeaderNotices(); };
    }

    #endregion

    #region Reports

    /// <summary>The daily report's options, read once from the data folder.</summary>
    private ReportsOptions ReportsOptions => _reportsOptions ??= ReportsOptions.Load(DataRoot ?? "");

    private void Reports_Click(object sender, RoutedEventArgs e) => OpenReports?.Invoke();

    /// <summary>The day the Reports view should open on (the notice's day), once.</summary>
    public DateOnly? TakeReportFocusDay()
    {
        var day = _reportFocusDay;
        _reportFocusDay = null;
        return day;
    }

    /// <summary>The day-changed notice: today's report is saved and not yet opened or dismissed.</summary>
    private void ApplyReportNotice()
    {
        if (ReportNotice is null) return;
        var today = ReportToday();
        var stamp = today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        bool show = ReportsAvailable && !string.IsNullOrWhiteSpace(DataRoot)
                    && File.Exists(DailyReport.HtmlPath(DataRoot, today))
                    && ReportsOptions.LastSeen != stamp && ReportsOptions.NoticeDone != stamp;
        _reportNoticeDay = show ? today : null;
        ReportNotice.Content = "Today's report is ready";
        ShowNotice(ReportNotice, show);
    }

    #endregion

    #region Commentary stream panels

    private StreamHitsPanel ConvergenceStreamPanel() =>
        _clConvPanel ??= new StreamHitsPanel("Convergence hits", "convergence", "M2,12 L6,8 L9,10 L14,4") { Rows = _clHitRows };

    private StreamHitsPanel SetupsStreamPanel() =>
        _clSetPanel ??= new StreamHitsPanel("Setup hits", "setups", "M3.2,8.4 L6.2,11.4 L12.8,4.6") { Rows = _clHitRows };

    /// <summary>Today's hits into the stream panels that exist, with the on-air state.</summary>
    private void RefreshStreamPanels()
    {
        var today = EtDay(DateTimeOffset.Now);
        var date = TimeZoneInfo.ConvertTime(DateTimeOffset.Now, StreamEastern).ToString("ddd MMM d", CultureInfo.InvariantCulture);
        _clConvPanel?.Update(ConvergenceStreamHits(today), _clPrices, _clOnAir, date);
        _clSetPanel?.Update(SetupStreamHits(today), _clPrices, _clOnAir, date);
    }

    #endregion

    #region Board counts

    private static string BoardCountText(int stocks, int coins) =>
        coins > 0 ? stocks.ToString(CultureInfo.InvariantCulture) + " + " + coins.ToString(CultureInfo.InvariantCulture)
                  : stocks.ToString(CultureInfo.InvariantCulture);

    private static string BoardCountHeadline(int stocks, int coins) =>
        (stocks == 1 ? "1 stock" : stocks + " stocks") + (coins > 0 ? " · " + (coins == 1 ? "1 coin" : coins + " coins") : "");

    /// <summary>The plan's note when the list holds more tickers than the plan shows.</summary>
    private static string? BoardPlanNote(string plan, int maxTickers, int fitted, int listed, int coins) =>
        listed > fitted
            ? $"{plan} shows {maxTickers} tickers ({coins} coins first): {listed - fitted} more on this list aren't shown"
            : null;

    /// <summary>The Setup Lab's inputs: the board's tickers, today's session date and the plan's unit budget.</summary>
    public (IReadOnlyList<string>, string, int?) SetupLabInputs() =>
        (BoardSymbols(), EtDate(DateTimeOffset.Now).ToString("yyyyMMdd", CultureInfo.InvariantCulture), UnitBudget);

    /// <summary>Pills follow the header's colours when the setup style asks for it.</summary>
    private void ApplyPillColors()
    {
        foreach (var key in new[] { "Back", "Ink", "Accent" })
        {
            if (_pillsUseHeader) Resources["SetupPill." + key] = Resources["SetupHdr." + key];
            else Resources.Remove("SetupPill." + key);
        }
    }

    #endregion
}
