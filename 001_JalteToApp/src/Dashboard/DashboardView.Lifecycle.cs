/*
 * Hosts the dashboard view's lifecycle, holding the state that its other partial-class parts
 * share. The constructor wires widget events, grips, pane hooks and the 15-second setup clock,
 * then applies the theme layout. RefreshFrom reloads every book, style and session from the data
 * folder that the settings resolve to, then rebuilds the board. ApplyLayout re-parents the widgets
 * into the left and right panes. Live quotes start with RefreshMarketQuotesLiveAsync, which
 * fetches the header chips and then starts a DispatcherTimer whose ticks poll quotes.
 * StopPriceTimer and StartPriceTimer tear down and rebuild that timer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using JalteTo.App.Commentary;
using JalteTo.App.Services;
using JalteTo.Core;
using JalteTo.Core.Community;
using JalteTo.Core.Crypto;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Historical;
using JalteTo.Core.License;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;
using JalteTo.Core.Swing;
using JalteTo.Core.Trades;
using Velopack;

namespace JalteTo.App.Dashboard;

public partial class DashboardView : UserControl, ICommentarySource
    {
        /// <summary>
        /// Replaced by the normalized name on each successful ApplyLayout call. The convergence
        /// collapse handler passes it back in to redraw the same layout.
        /// </summary>
        private string _layout = "four";

        /// <summary>
        /// Every handler is attached once, here, and none is detached in this code. The final
        /// ApplyLayout places the widgets before any settings are loaded. _boardSettings stays null
        /// until RefreshFrom runs, so collapse changes made before then are not saved.
        /// </summary>
        public DashboardView()
        {
            InitializeComponent();
            HookHeaderPills();
            DashboardTheme.Changed += ApplyLayoutFromTheme;
            DashboardTheme.IconColorsChanged += ApplyWidgetIcons;
            ApplyWidgetIcons();
            Discussion.JoinRequested += () => OpenCommunity?.Invoke();
            Discussion.TickerClicked += t => OpenTickerChat?.Invoke(t);
            HookWidgetGrip(SetupGrip, "setups");
            HookWidgetGrip(Discussion.Grip, "discussion");
            HookWidgetGrip(ConvergenceView.Grip, "convergence");
            InitSwings();
            InitPlayByPlay();
            ConvergenceView.ManageRequested += () => ManageConvergence?.Invoke();
            ConvergenceView.TickerClicked += ShowTickerOnBoard;
            // Lookup order is demo bars first, then the first card whose ticker matches ignoring
            // case (for example "aapl" finds the "AAPL" card). If neither yields bars, an empty
            // array is returned, so the delegate never hands back null.
            ConvergenceView.BarsFor = ticker => DemoConvergenceBars(ticker)
                                                ?? _cards.FirstOrDefault(c => string.Equals(c.TickerName, ticker, StringComparison.OrdinalIgnoreCase))?.TodayBars()
                                                ?? Array.Empty<OhlcBar>();
            ConvergenceView.ShareRequested += (cube, run) => ShowConvergenceShare(cube, run, false);
            ConvergenceView.HelpRequested += (cube, run) => ShowConvergenceShare(cube, run, true);
            Discussion.CubeOffered += UseSharedCube;
            Discussion.SetupOffered += UseSharedSetup;
            ConvergenceView.SharedAt = SharedAt;
            // While demo convergence data is shown, status changes only touch the view and are not
            // written to the cube book. An IOException on save is swallowed, so the on-screen
            // change stays even if the file was not updated.
            ConvergenceView.StatusChanged += status => { if (_demoConvergence == null) { ConvergenceCubes.DisplayStatus = status; try { ConvergenceCubes.Save(DataRoot); } catch (IOException) { } } };
            // Follows the same rule as the status handler: rows are persisted only outside demo
            // mode, and IOException is ignored.
            ConvergenceView.RowsChanged += rows => { if (_demoConvergence == null) { ConvergenceCubes.DisplayRows = rows; try { ConvergenceCubes.Save(DataRoot); } catch (IOException) { } } };
            ConvergenceView.CollapsedChanged += collapsed =>
            {
                // Collapsing or expanding changes how much room the convergence widget needs, so
                // the current layout is applied again.
                ApplyLayout(_layout);
                if (_boardSettings != null) { _boardSettings.ConvergenceCollapsed = collapsed; _boardSettings.Save(); }
            };
            HookWidgetPane(FeaturePane, "left");
            HookWidgetPane(RightPane, "right");
            // These are the initial row height and weight for the setup list. ApplySetupRowLayout
            // is run now and again whenever the list's width changes.
            Resources["Setups.RowHeight"] = 44d;
            Resources["Setups.RowWeight"] = FontWeights.Normal;
            SetupList.SizeChanged += (_, e) => { if (e.WidthChanged) ApplySetupRowLayout(); };
            ApplySetupRowLayout();
            Discussion.CollapsedChanged += collapsed =>
            {
                ApplyDiscussionRow(collapsed);
                if (_boardSettings != null) { _boardSettings.DiscussionCollapsed = collapsed; _boardSettings.Save(); }
            };
            // Every 15 seconds the setups are refreshed with the flag set to true. The last-update
            // label is redrawn only when ClockWhenShown has a value and the label exists.
            _setupClock.Tick += (_, _) =>
            {
                RefreshSetups(true);
                if (ClockWhenShown is { } shown && LastUpdateLabel != null) LastUpdateLabel.Text = ClockText(shown);
            };
            _setupClock.Start();
            ApplyLayout(DashboardTheme.Layout);
        }

        private readonly RateLimitBackoff _barBackoff = new();
        /// <summary>
        /// Keys are tickers compared ignoring case, so "msft" and "MSFT" share one entry.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> _barsAskedThrough = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _barsFileTried = new(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastBarRunUtc = DateTime.MinValue;
        private DateTime _lastGapFillUtc = DateTime.MinValue;
        /// <summary>
        /// Volatile because it may be read or written off the UI thread. It starts true, so a gap
        /// fill is wanted from the start.
        /// </summary>
        private volatile bool _barsGapFillWanted = true;

        private List<(string, string)> _clList = new();
        private bool _clPrices = true;
        private bool _clCycle = true;
        private int _clHitRows = 3;
        private readonly Dictionary<string, CommentaryTickerCard> _clCards = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<ScrollViewer, (ScrollBarVisibility V, ScrollBarVisibility H)> _clScrollBars = new();
        private readonly List<FrameworkElement> _clBlanks = new();
        private HashSet<string> _clTickers = new(StringComparer.OrdinalIgnoreCase);
        private int _clAvatar = 500;
        private bool _clOutlines = true;
        private bool _clHitsOnly = true;
        private readonly List<FrameworkElement> _clExtras = new();

        private CryptoSettings _crypto = new();
        private readonly List<TickerCard> _cryptoCards = new();
        private List<string> _cryptoCoins = new();
        private readonly Dictionary<string, IReadOnlyList<OhlcBar>> _cryptoBars = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IReadOnlyList<OhlcBar>> _cryptoDaily = new(StringComparer.OrdinalIgnoreCase);
        private DateTime _btcDailyAtUtc = DateTime.MinValue;
        private DateTime _cryptoDailyAtUtc = DateTime.MinValue;
        private readonly Dictionary<string, CoinbaseStats> _cryptoStats = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, CryptoMetrics> _cryptoMetrics = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (decimal, string)> _cryptoLast = new(StringComparer.OrdinalIgnoreCase);
        private readonly CryptoFeedState _cryptoFeed = new();
        private string _cryptoSourceText = "";
        private readonly Dictionary<string, CryptoLevels> _cryptoLevels = new(StringComparer.OrdinalIgnoreCase);

        private readonly FeedFailover _failover = new();
        private readonly FeedHealth _feedHealth = new();
        private readonly HashSet<FrameworkElement> _lazyTips = new();
        private List<Announcement> _newsUnread = new();

        private string _pbpCardsKey = "";
        private DateTimeOffset _pbpChartAt = DateTimeOffset.MinValue;
        private readonly Dictionary<string, DateTimeOffset> _pbpCharted = new(StringComparer.Ordinal);

        private DateTime _lastSkipLogUtc = DateTime.MinValue;

        private readonly Dictionary<string, PremarketSnapshot> _premarket = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, MarketQuote> _futures = new(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastPremarketUtc = DateTime.MinValue;
        private DateTime _lastFuturesUtc = DateTime.MinValue;
        private DateTime _lastPmRepaintUtc = DateTime.MinValue;
        public string PremarketStatus { get; private set; } = "No pre-market update yet today.";

        private readonly Dictionary<PrepareKind, string> _autoTried = new();
        private readonly Dictionary<PrepareKind, string> _autoFailure = new();
        private readonly Dictionary<PrepareKind, ChipTip> _prepTips = new();
        private string _tierText = "";
        public bool ReportsAvailable { get; private set; } = true;

        private readonly Dictionary<string, StreamHit> _convHitsToday = new(StringComparer.Ordinal);

        public SwingBook SwingCubes { get; private set; } = new();
        public SwingTracker SwingRuns { get; private set; } = new(new SwingState());
        private readonly Dictionary<string, SwingSeries> _swingSeries = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _swingBoardSymbols = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ticks every 60 seconds; it is created here but not started in this code.
        /// </summary>
        private readonly DispatcherTimer _swingTimer = new() { Interval = TimeSpan.FromSeconds(60) };
        private int _swingSavedVersion = -1;
        private DateTime _swingNextRefresh = DateTime.MinValue;
        private IReadOnlyList<SwingEvent> _swingAway = Array.Empty<SwingEvent>();

        private readonly List<TickerCard> _cards = new();
        /// <summary>
        /// Started at the end of the constructor and never stopped here.
        /// </summary>
        private readonly DispatcherTimer _setupClock = new() { Interval = TimeSpan.FromSeconds(15) };
        private readonly Dictionary<string, IReadOnlyList<OhlcBar>> _sessionBars = new(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastBarFetch = DateTime.MinValue;

        public TradeBook Book { get; private set; } = new();
        public PositionBook Positions { get; private set; } = new();
        public WatchLists Lists { get; private set; } = new();
        public SetupBook Setups { get; private set; } = new();
        private readonly SetupTracker _setupTracker = new();
        public ConvergenceBook ConvergenceCubes { get; private set; } = new();
        /// <summary>
        /// Created with StartupGuard already on, before any data is loaded.
        /// </summary>
        private readonly ConvergenceTracker _convergence = new() { StartupGuard = true };
        private readonly SignalLog _signalLog = new();
        public string DataRoot { get; private set; } = "";

        private readonly List<string> _allTickers = new();
        private readonly List<string> _licensedTickers = new();
        private readonly Dictionary<string, MarketQuote> _marketQuotes = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (TextBlock, TextBlock)> _marketCells = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Border> _marketChips = new(StringComparer.OrdinalIgnoreCase);
        private DateTime _lastMarketFetchUtc = DateTime.MinValue;
        private readonly Dictionary<string, string> _marketMissing = new(StringComparer.OrdinalIgnoreCase);
        private string _clockSource = "";
        private string _sourceFrom = "";
        private string _countHeadline = "None";
        public IReadOnlyList<string> SourceTickers { get; private set; } = Array.Empty<string>();
        public IReadOnlyList<BoardSource> BoardSources { get; private set; } = Array.Empty<BoardSource>();
        public BoardTickers BoardEdits { get; private set; } = new();
        private readonly Dictionary<string, decimal> _livePrices = new(StringComparer.OrdinalIgnoreCase);

        private int _savedSetupVersion = -1;
        private int _savedConvergenceVersion = -1;
        private int _renderedConvergenceVersion = -1;
        private readonly ObservableCollection<SetupRow> _setupRows = new();
        private readonly Dictionary<string, (string Fingerprint, SetupRow Row)> _setupRowCache = new(StringComparer.Ordinal);

        /// <summary>
        /// Pruning runs at most once per key made of DataRoot, today's date as yyyyMMdd and the
        /// keep-days count, for example "root|yyyyMMdd|30". A new day, another folder or a changed
        /// keep count runs it again. The key is stored before pruning, so an IO or access failure
        /// is swallowed and not retried for that key. An empty DataRoot returns before the key is
        /// set.
        /// </summary>
        private void PruneDailyFiles(IAppSettings settings)
        {
            var today = DateOnly.FromDateTime(DateTime.Now);
            string key = DataRoot + "|" + today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "|" + settings.KeepDailyFilesDays.ToString();
            if (string.IsNullOrWhiteSpace(DataRoot) || _prunedFor == key) return;
            _prunedFor = key;
            try { DailyFiles.Prune(DataRoot, settings.KeepDailyFilesDays, today); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        /// <summary>
        /// The order matters here. DataRoot is resolved first because every Load below reads from
        /// it. _notices is cleared before RefreshHeaderNotices so it rebuilds them. Book loads
        /// before Positions, which is built from it. Setups are registered as convergence faces
        /// before the convergence book and its session load.
        /// </summary>
        public void RefreshFrom(IAppSettings settings)
        {
            LogEvent("RefreshFrom (board settings reloaded)");
            _boardSettings = settings;
            DataRoot = DataFolder.Resolve(settings, null);
            _notices = null;
            PruneDailyFiles(settings);
            RefreshHeaderNotices();
            SetSetupsCollapsed(settings.SetupsCollapsed);
            Discussion.SetCollapsed(settings.DiscussionCollapsed);
            ConvergenceView.SetCollapsed(settings.ConvergenceCollapsed);
            ApplyDiscussionRow(settings.DiscussionCollapsed);
            RefreshKeysChip(settings);
            Thresholds.Current = Thresholds.Load(DataRoot);
            ProfileIconStyle.Current = ProfileIconStyle.Load(DataRoot);
            ProfileIconLog.Enabled = settings.LogProfileIcons;
            SetupWidgetStyle.Current = SetupWidgetStyle.Load(DataRoot);
            ConvergenceViewPrefs.Load(DataRoot);
            CardPalette.Current = CardPalette.Load(DataRoot);
            ReloadHeaderStyle();
            LoadSetupSession();
            // Each book is replaced by a fresh instance, so references held to the previous Book,
            // Positions, Lists, Setups or ConvergenceCubes go stale.
            Book = TradeBook.Load(DataRoot);
            Positions = LoadPositions(DataRoot, Book);
            Lists = WatchLists.Load(DataRoot);
            Setups = SetupBook.Load(DataRoot);
            ConvergenceSetupFaces.Register(Setups.Setups);
            ConvergenceCubes = ConvergenceBook.Load(DataRoot);
            LoadConvergenceSession();
            DateLabel.Text = DateTime.Now.ToString("dddd MMM d", CultureInfo.CurrentCulture);
            string status = SubscriptionStatus.Normalize(settings.SubscriptionStatus);
            SubscriptionLabel.Text = "Subscription: " + SubscriptionStatus.Display(status);
            UpdateRealtimeBadge(settings);
            PastDueBanner.Visibility = SubscriptionStatus.IsPastDue(status) ? Visibility.Visible : Visibility.Collapsed;
            DemoBanner.Visibility = Visibility.Collapsed;
            GreetingLabel.Text = string.IsNullOrWhiteSpace(settings.FirstName) ? "Dashboard" : "Welcome, " + settings.FirstName;
            EmptyStateTitle.Text = "No tickers loaded";
            DashboardHint.Text = "The ticker board is empty on purpose. Next we add blank stock cards, then fill them from saved files, then live quotes.";
            DemoIdLabel.Visibility = Visibility.Collapsed;
            ApplyLayout(settings.DashboardLayout);
            FillSetupFilter();
            ShowWatchlistCards(settings);
            // The Prepare chips are checked once the tickers are known; an empty list is never due.
            CheckPrepareDue();
            // Saved quote files are looked up under the candidate roots of the same resolved data
            // folder. They fill the header chips before any live fetch runs.
            ApplyMarketQuotes(MarketQuoteFiles.Load(MarketQuoteFiles.CandidateRoots(DataFolder.Resolve(settings, null))));
            ApplyHeaderHoverTips();
            ArmCommentarySchedule();
            StartExtendedHours();
            LoadSwings();
        }

        /// <summary>
        /// A demo layout, when set, takes priority over the theme's layout. The setups are
        /// refreshed with the flag set to false.
        /// </summary>
        private void ApplyLayoutFromTheme()
        {
            ApplyLayout(_demoLayout ?? DashboardTheme.Layout);
            RefreshSetups(false);
            ApplyHeaderHoverTips();
        }

        /// <summary>
        /// Does nothing while TickerHost or FeatureLeftCol is null, and in that case _layout keeps
        /// its old value. The crypto and new-ticker hosts always copy the ticker board's column
        /// count.
        /// </summary>
        public void ApplyLayout(string layout)
        {
            if (TickerHost == null || FeatureLeftCol == null) return;
            _layout = DashboardLayout.Normalize(layout);
            WidgetPlacement placement = DashboardLayout.Parse(_layout);
            bool dragging = _widgetDrag != null;
            TickerHost.Columns = DashboardLayout.CardColumns(_layout);
            CryptoHost.Columns = TickerHost.Columns;
            NewHost.Columns = TickerHost.Columns;
            var star = new GridLength(1, GridUnitType.Star);
            var none = new GridLength(0);
            // A side column gets a one-star width if its placement holds any widget, or while a
            // widget drag is in progress. Otherwise it gets zero width. The single | evaluates
            // both operands, which gives the same result here.
            FeatureLeftCol.Width = placement.Left.Count > 0 | dragging ? star : none;
            FeatureRightCol.Width = placement.Right.Count > 0 | dragging ? star : none;
            // The board column's star weight equals the card column count. With four card columns
            // it weighs four times a one-star side column.
            BoardLayoutGrid.ColumnDefinitions[1].Width = new GridLength(TickerHost.Columns, GridUnitType.Star);
            // In WPF an element can have only one logical parent. Each widget is therefore removed
            // from its current panel before FillPane adds it again, so moving it between panes
            // does not throw.
            foreach (string name in DashboardLayout.All)
            {
                if (Widget(name) is { } widget && widget.Parent is Panel parent)
                    parent.Children.Remove(widget);
            }
            FillPane(FeaturePane, placement.Left, dragging);
            FillPane(RightPane, placement.Right, dragging);
            RefreshReportsButton();
            // The commentary arrangement is redone only when a commentary mode is active.
            if (_clMode != default) ArrangeCommentaryLayout();
        }

        /// <summary>
        /// Cancels and disposes the previous token source, so an older fetch still in flight stops.
        /// The settings and HttpClient are kept for RestartPriceTimer. The timer starts only after
        /// the chip fetch finishes. If a newer call cancels this one, the cancellation is swallowed
        /// and the newer call starts the timer instead.
        /// </summary>
        public async Task RefreshMarketQuotesLiveAsync(IAppSettings settings, HttpClient http)
        {
            _marketCts?.Cancel();
            _marketCts?.Dispose();
            _marketCts = new CancellationTokenSource();
            CancellationToken token = _marketCts.Token;
            _liveSettings = settings;
            _liveHttp = http;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, which StartPriceTimer needs
                // because it creates a DispatcherTimer and updates the view.
                await FetchMarketChipsAsync(settings, http, token).ConfigureAwait(true);
                StartPriceTimer(settings, "board went live");
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// A null http keeps the previously stored client. After the timer restarts, a background
        /// chip fetch runs only when an enabled header instrument has no quote yet under its folder
        /// key. That fetch uses CancellationToken.None, so cancelling a later live refresh does not
        /// stop it.
        /// </summary>
        public void RestartPriceTimer(IAppSettings settings, HttpClient? http = null)
        {
            _liveSettings = settings;
            ProfileIconLog.Enabled = settings.LogProfileIcons;
            RefreshClockLabel();
            if (http != null) _liveHttp = http;
            StartPriceTimer(settings, "settings applied (RestartPriceTimer)");
            if (_liveHttp != null && HeaderStyle.Current.EnabledInstruments().Any(i => !_marketQuotes.ContainsKey(i.Folder)))
                _ = FetchMarketChipsAsync(settings, _liveHttp, CancellationToken.None);
        }

        /// <summary>
        /// Tick is unhooked as well as stopped, so a stopped timer cannot fire PollQuotesAsync
        /// again. The held flag is set even when no timer existed, and crypto is held too.
        /// </summary>
        public void StopPriceTimer()
        {
            if (_priceTimer != null)
            {
                _priceTimer.Stop();
                _priceTimer.Tick -= PriceTimer_Tick;
                _priceTimer = null;
            }
            _priceTimerHeld = true;
            HoldCrypto();
            LogEvent("price timer stopped (StopPriceTimer: license locked)");
        }

        /// <summary>
        /// Clears the held flag first. An existing timer is stopped and unhooked before being
        /// replaced, so two timers never poll at once. The crypto timer is handled before the
        /// realtime check, so it is set up even when realtime fetch is off.
        /// </summary>
        private void StartPriceTimer(IAppSettings settings, string why = "start")
        {
            _priceTimerHeld = false;
            EnsureFeedWatchdog();
            EnsurePollLog();
            bool hadTimer = _priceTimer != null;
            if (_priceTimer != null)
            {
                _priceTimer.Stop();
                _priceTimer.Tick -= PriceTimer_Tick;
            }
            UpdateRealtimeBadge(settings);
            EnsureCryptoTimer(settings, false);
            // With realtime off, the timer is dropped, the feed status is cleared and poll misses
            // are reset. A stop is logged only if a timer had been running.
            if (!settings.RealtimeFetchEnabled)
            {
                if (hadTimer) LogEvent("price timer stopped: realtime fetch is off (" + why + ")");
                _priceTimer = null;
                SetQuoteFeedStatus(null);
                ClearPollMisses();
                return;
            }
            // The poll interval comes from the settings after SessionSlicePlan.ClampPollSeconds
            // has clamped it.
            _priceTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(SessionSlicePlan.ClampPollSeconds(settings.RealtimePollSeconds)) };
            _priceTimer.Tick += PriceTimer_Tick;
            _priceTimer.Start();
            LogEvent("price timer " + (hadTimer ? "re-created" : "created")
                     + " every " + _priceTimer.Interval.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)
                     + " s (" + why + ")" + (_pricePollBusy ? "; a poll is still running" : ""));
            // Polls once right away instead of waiting a full interval for the first tick. The
            // result is not awaited, so a poll may still be running, as the log line reports.
            _ = PollQuotesAsync();
        }

        /// <summary>
        /// This must be async void to match the event-handler signature. Exceptions from
        /// PollQuotesAsync are not caught here.
        /// </summary>
        private async void PriceTimer_Tick(object? sender, EventArgs e)
        {
            await PollQuotesAsync().ConfigureAwait(true);
        }
}
