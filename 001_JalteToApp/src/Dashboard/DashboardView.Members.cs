using System;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using JalteTo.App.Commentary;
using JalteTo.Core.Commentary;
using JalteTo.Core.Community;
using JalteTo.Core.Crypto;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard;

// The board's state that the other parts share: settings and clients, poll and timer state,
// the commentary layout (_cl*), the Play-by-Play layer (_pbp*) and the header notices.
public partial class DashboardView
{
    // Widths below which the toolbar drops its labels and the welcome line shortens.
    private const double CompactToolbarWidth = 1280;
    private const double ShortWelcomeWidth = 1100;
    // The setup list shows one line per row from this width (Auto layout).
    private const double SetupOneLineMinWidth = 560;
    private const string CryptoRunningLabel = "Building Crypto Files…";
    private const string CryptoFailedLabel = "Crypto Files Failed";
    // Pause between Coinbase requests, so a board of coins stays under the public rate limit.
    private const int CryptoSpacingMs = 150;
    private const string NoticeAmberHex = "#E0A100";
    private const string NoticeRedHex = "#E5484D";
    private const string NoticeTealHex = "#2EC4B6";
    // The benchmark the swing cards compare against.
    private const string SwingSpxSymbol = "SPY";
    // Drag-and-drop format for moving a widget between the side columns.
    private const string WidgetFormat = "JalteTo.Widget";
    // The Settings tab that holds the account's Play-by-Play panel.
    private const string TabAccount = "Play-by-Play";

    // Settings and clients the live feed runs with; the board settings are the last ones loaded.
    private IAppSettings? _boardSettings;
    private IAppSettings? _liveSettings;
    private HttpClient? _liveHttp;
    private HttpClient? _swingHttpFallback;

    // Price polling: the timer, the busy guard with its generation, and the counts the tips show.
    private DispatcherTimer? _priceTimer;
    private DispatcherTimer? _feedWatchdog;
    private bool _priceTimerHeld;
    private bool _pricePollBusy;
    private DateTime? _pollBusySinceUtc;
    private int _pollGeneration;
    private int _hungPolls;
    private int _timerRestarts;
    private DateTime? _lastPollAt;
    private int _pollAskedCount;
    private int _pollMissCount;
    private bool _shownStalled;
    private bool _offHoursBarsLoaded;
    private bool _barsBusy;
    private bool _sourceHasPrices;
    private bool _hideSource;
    private DateTime? _clockWhen;
    private CancellationTokenSource? _marketCts;
    private string? _prunedFor;

    // Board counts and the community state the header shows.
    private string? _countListNote;
    private string? _countPlanNote;
    private bool _communityMember;
    private int? _communityPoints;
    private int _libraryNew;
    private bool _syncingWatchlistCombo;

    // Header notices.
    private HeaderNotices? _notices;
    private HeaderNoticeKind? _testPin;
    private bool _updateAvailable;
    private bool _updateNoticeDismissed;
    private string? _updateNoticeTip;
    private DockPanel? _newHeadRoot;
    private TextBlock _newCaret = new();
    private TextBlock _newNote = new();

    // Crypto section: build state, timers and the section headers.
    private string? _cryptoAutoTried;
    private CryptoBuildDue? _cryptoBuildDue;
    private string? _cryptoBuildFailure;
    private bool _cryptoBuildRunning;
    private ChipTip? _cryptoBuildTip;
    private bool _cryptoBusy;
    private DateTimeOffset? _cryptoDayStart;
    private DateTimeOffset? _cryptoLastUpdate;
    private DispatcherTimer? _cryptoTimer;
    private string? _cryptoTop;
    private IReadOnlyList<OhlcBar>? _btcDaily;
    private CryptoSectionHeader? _cryptoHead;
    private CryptoSectionHeader? _stocksHead;

    // Setups widget.
    private SetupWidgetStyle? _appliedSetupStyle;
    private SetupWidgetStyle? _setupPreview;
    private HeaderStyle? _headerPreview;
    private SetupStatus? _statusFilter;
    private string? _setupRenderKey;
    private SetupRowLayout _setupRowLayout;
    private bool? _setupOneLine;
    private bool _setupsCollapsed;
    private int _setupMatchCount;
    private SetupBook? _setupFacesFor;
    private DateOnly? _sessionDate;
    private bool _pillsUseHeader;

    // Convergence, demo and layout state.
    private DemoConvergenceData? _demoConvergence;
    private string? _demoLayout;
    private bool _convergenceRestored;
    private DateTime _renderedConvergenceAt;
    private string? _renderedConvergenceNote;
    private DateOnly? _convHitsDay;
    private string? _widgetDrag;
    private string? _gripId;
    private Point _gripStart;
    private bool _compactWired;

    // Reports and share marks.
    private DateOnly? _reportNoticeDay;
    private int _reportOpenRows;
    private DispatcherTimer? _reportTimer;
    private ShareMarks? _shareMarks;

    // Swings pass.
    private string? _swingRoot;
    private bool _swingBusy;
    private CancellationTokenSource? _swingCts;
    private DispatcherTimer? _swingKick;
    private bool _swingFirstPassDone;
    private TimeSpan? _swingCaughtUp;
    private string? _swingLastError;
    private bool _swingUsedCoinbase;
    private bool _swingUsedYahoo;

    // Commentary hub, its window, and the commentary layout (_cl*).
    private CommentaryHub? _commentary;
    private CommentaryWindow? _commentaryWindow;
    private CommentaryHub? _streamHooked;
    private ICommentarySource? _clFeed;
    private CommentaryLayoutMode _clMode;
    private bool _clOnAir;
    private bool _clSizeHooked;
    private DispatcherTimer? _clTimer;
    private StackPanel? _clPanel;
    private UniformGrid? _clMain;
    private UniformGrid? _clNew;
    private StackPanel? _clNewSection;
    private ScrollViewer? _clScroller;
    private StreamHitsPanel? _clConvPanel;
    private StreamHitsPanel? _clSetPanel;

    // Play-by-Play: the layer over the board, the header pill and its menu, the timers.
    private Grid? _pbpLayer;
    private Border? _pbpNav;
    private TextBlock? _pbpLabel;
    private FrameworkElement? _pbpDot;
    private Popup? _pbpMenu;
    private Border? _pbpCaption;
    private TextBlock? _pbpCaptionText;
    private TextBlock? _pbpCaptionNext;
    private Border? _pbpDemoTag;
    private Border? _pbpToast;
    private Border? _pbpChart;
    private PlayAvatar? _pbpAvatar;
    private bool _pbpAvatarWaved;
    private bool _pbpCaptionClosed;
    private string? _pbpSpeaking;
    private PlayCue? _pbpPendingChart;
    private DateTimeOffset _pbpPendingAt;
    private DispatcherTimer? _pbpChartTimer;
    private DispatcherTimer? _pbpPendingTimer;
    private DispatcherTimer? _pbpSpeakTimer;
    private DispatcherTimer? _pbpToastTimer;
    private DispatcherTimer? _pbpTimer;
    private CommentaryHub? _pbpHooked;
    private CommentarySettings? _pbpSettings;
    private Microsoft.Web.WebView2.Wpf.WebView2? _pbpWeb;
    private bool _pbpWebReady;
    private bool _pbpWebLoading;
    private string? _pbpWebUrl;
    private bool _pbpSliderShown;

    /// <summary>The crypto settings the board runs with, for the Boards editor.</summary>
    public CryptoSettings Crypto => _crypto;

    /// <summary>Whether the signed-in user is a community member (Reports offers sharing then).</summary>
    public bool IsCommunityMember => _communityMember;

    /// <summary>The hub's on-air state: the stream panels show it while OBS records or streams.</summary>
    void ICommentarySource.SetCommentaryOnAir(bool onAir)
    {
        if (_clOnAir == onAir) return;
        _clOnAir = onAir;
        if (_clMode != CommentaryLayoutMode.Off) RefreshStreamPanels();
    }
}
