/*
 * Builds the dashboard's whole control tree in code: every named control is a field created with
 * the view, and InitializeComponent nests those fields into panels, grids and borders and attaches
 * their event handlers. A few static helpers (Row, Column, AddAt, MakeText) do the repeated layout
 * work, and colour helpers turn hex strings or brushes into colours with a fallback. Shared static
 * timeouts, intervals, brushes, HTTP clients and Eastern time zone lookups are set once per
 * process for all instances. The nested types hold counters, header parts and watchlist entries
 * for the rest of the class.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.App.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

public partial class DashboardView : UserControl, ICommentarySource
{
    /// <summary>
    /// Each control exists as soon as the view is constructed, so InitializeComponent only has to
    /// arrange and wire these instances, and other members can reach them by name.
    /// </summary>
    internal Border HeaderBar = new();
    internal Border InfoBand = new();
    internal StackPanel BrandHit = new();
    internal Image LogoMark = new();
    internal Border CommunityTag = new();
    internal Run CommunityGreeting = new();
    internal Run CommunityName = new();
    internal Run CommunityTier = new();
    internal Border CommentaryRec = new();
    internal Ellipse CommentaryRecDot = new();
    internal TextBlock CommentaryRecText = new();
    internal NoticeSlot NoticeHost = new();
    internal NoticePill FeedNotice = new();
    internal NoticePill ImportantNotice = new();
    internal NoticePill KeysChip = new();
    internal NoticePill NewsNotice = new();
    internal NoticePill UpdateNotice = new();
    internal NoticePill AlpacaNotice = new();
    internal NoticePill TiingoNotice = new();
    internal NoticePill PrepHistoryChip = new();
    internal NoticePill PrepDailyChip = new();
    internal NoticePill PrepWeeklyChip = new();
    internal NoticePill PrepCryptoChip = new();
    internal NoticePill ReportNotice = new();
    internal NoticePill PromoteNotice = new();
    internal NoticePill TradierNotice = new();
    internal Button NoticeMore = new();
    internal Ellipse NoticeMoreDot = new();
    internal TextBlock NoticeMoreText = new();
    internal Border NavPill = new();
    internal ComboBox WatchlistCombo = new();
    internal Button ShowAllWatchlists = new();
    internal Button TradesButton = new();
    internal TextBlock TradesLabel = new();
    internal Button ReportsButton = new();
    internal TextBlock ReportsLabel = new();
    internal Ellipse ReportsDot = new();
    internal Button CommunityButton = new();
    internal TextBlock CommunityLabel = new();
    internal Ellipse LibraryDot = new();
    internal Button AboutButton = new();
    internal TextBlock AboutLabel = new();
    internal Ellipse UpdateDot = new();
    internal Button SettingsButton = new();
    internal TextBlock SettingsLabel = new();
    internal Grid LiveStatus = new();
    internal TextBlock RealtimeLabel = new();
    internal TextBlock SubscriptionLabel = new();
    internal Ellipse LiveHalo = new();
    internal Ellipse LiveDot = new();
    internal Grid CryptoStatus = new();
    internal TextBlock CryptoTipTitle = new();
    internal TextBlock CryptoTipFeed = new();
    internal TextBlock CryptoTipUpdate = new();
    internal TextBlock CryptoTipCoins = new();
    internal TextBlock CryptoTipHours = new();
    internal TextBlock CryptoTipOrder = new();
    internal TextBlock CryptoTipBuild = new();
    internal Ellipse CryptoCoin = new();
    internal Ellipse CryptoPip = new();
    internal Border DateChip = new();
    internal TextBlock DateLabel = new();
    internal Border MarketPill = new();
    internal StackPanel MarketHost = new();
    internal Rectangle MarketDivider = new();
    internal Border FeedWarnChip = new();
    internal TextBlock QuoteFeedStatusLabel = new();
    internal Border StatusPill = new();
    internal Border UpdatedChip = new();
    internal TextBlock LastUpdateLabel = new();
    internal Border SourceChip = new();
    internal TextBlock BoardStatusLabel = new();
    internal Border CountChip = new();
    internal TextBlock TickerCountLabel = new();
    internal Border PastDueBanner = new();
    internal Border DemoBanner = new();
    internal Grid BoardLayoutGrid = new();
    internal ColumnDefinition FeatureLeftCol = new();
    internal ColumnDefinition FeatureRightCol = new();
    internal Grid RightPane = new();
    internal Grid FeaturePane = new();
    internal Border SetupBodyBorder = new();
    internal Border SetupHeaderBand = new();
    internal TextBlock SetupGrip = new();
    internal Border SetupCollapseHit = new();
    internal TextBlock SetupIconStatus = new();
    internal TextBlock SetupChevron = new();
    internal Border SetupCountBadge = new();
    internal TextBlock SetupCountText = new();
    internal CycleChip SetupRowsChip = new();
    internal CycleChip SetupStatusChip = new();
    internal Border SetupFilterFrame = new();
    internal TextBlock SetupFilterHint = new();
    internal TextBox SetupFilterBox = new();
    internal Button SetupFilterClear = new();
    internal Button ManageSetupsButton = new();
    internal DockPanel SetupBody = new();
    internal TextBlock SetupEmptyLabel = new();
    internal ListBox SetupList = new();
    internal DiscussionWidget Discussion = new();
    internal ConvergenceWidget ConvergenceView = new();
    internal SwingsWidget SwingsView = new();
    internal StackPanel BoardSections = new();
    internal StackPanel StocksSection = new();
    internal ContentControl StocksSectionHead = new();
    internal UniformGrid TickerHost = new();
    internal StackPanel NewSection = new();
    internal ContentControl NewSectionHead = new();
    internal UniformGrid NewHost = new();
    internal StackPanel CryptoSection = new();
    internal ContentControl CryptoSectionHead = new();
    internal UniformGrid CryptoHost = new();
    internal StackPanel EmptyState = new();
    internal TextBlock GreetingLabel = new();
    internal TextBlock EmptyStateTitle = new();
    internal TextBlock DashboardHint = new();
    internal TextBlock DemoIdLabel = new();

    private static readonly TimeSpan BarsBudget = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan BarsEvery = TimeSpan.FromMinutes(1);

    private static readonly TimeSpan GapFillEvery = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan BarPace = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// One client is shared by every instance for the process lifetime; a request running past 15
    /// seconds is cancelled and surfaces as a TaskCanceledException.
    /// </summary>
    private static readonly HttpClient NewsHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Matches a provider name as a whole word, ignoring case, with an optional " (backup)" suffix
    /// in group 2; "Twelve ?Data" accepts both "TwelveData" and "Twelve Data", so "via alpaca
    /// (backup)" yields "alpaca (backup)".
    /// </summary>
    private static readonly Regex Providers = new(
        "\\b(Yahoo Finance|Yahoo|Alpaca|Tiingo|Tradier|Financial Modeling Prep|FMP|Polygon|Massive|Finnhub|IEX|Coinbase|Alpha Vantage|Twelve ?Data|Schwab|Interactive Brokers|IBKR)\\b( \\(backup\\))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Brush OnAirInk = Frozen(255, 77, 94);
    private static readonly Brush RecInk = Frozen(232, 238, 245);

    private static readonly TimeSpan CryptoPollBudget = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan CryptoDailyEvery = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan CryptoBtcDailyEvery = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan CryptoBarFreshFor = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan ProbeBudget = TimeSpan.FromSeconds(12);
    private static readonly TimeSpan HungPollAfter = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan RecoveredNoticeFor = TimeSpan.FromMinutes(10);

    private static readonly SolidColorBrush PbpTeal = PbpBrush("#2EC4B6");
    private static readonly SolidColorBrush PbpGold = PbpBrush("#E8B04B");
    private static readonly SolidColorBrush PbpInk = PbpBrush("#E8EEF5");
    private static readonly SolidColorBrush PbpSoft = PbpBrush("#C9D6E2");
    private static readonly SolidColorBrush PbpMuted = PbpBrush("#8B9BB0");
    private static readonly SolidColorBrush PbpUp = PbpBrush("#2BD4A4");
    private static readonly SolidColorBrush PbpDown = PbpBrush("#FF5E6C");
    private static readonly SolidColorBrush PbpPanel = PbpBrush("#F20F171C");
    private static readonly SolidColorBrush PbpEdge = PbpBrush("#2A3A40");

    private static readonly TimeSpan ChartMinSeconds = TimeSpan.FromSeconds(7);

    private static readonly TimeSpan ChartLongSeconds = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan SkipLogEvery = TimeSpan.FromMinutes(1);

    private static readonly HttpClient ExtHttp = new()
    {
        Timeout = TimeSpan.FromSeconds(20)
    };

    private static readonly TimeOnly ReportBuildTime = new(16, 5);
    /// <summary>
    /// This is the Windows zone id, which follows daylight saving despite its name. The lookup runs
    /// during static initialization, so if the zone is missing the failure appears as a type
    /// initialization error on first use of the class. StreamEastern and Eastern repeat the same
    /// lookup.
    /// </summary>
    private static readonly TimeZoneInfo ShareEastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    private static readonly TimeZoneInfo StreamEastern =
        TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

    // Header code colors.
    private static readonly Brush UpBrush = Freeze(Color.FromRgb(0x3D, 0xDC, 0x84));
    private static readonly Brush DownBrush = Freeze(Color.FromRgb(0xFF, 0x66, 0x66));
    private static readonly Brush NeutralBrush = Freeze(Color.FromRgb(0x8B, 0x9B, 0xB0));

    private static readonly TimeSpan MarketChipInterval = TimeSpan.FromSeconds(60);

    private static readonly TimeZoneInfo Eastern =
        TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

    /// <summary>
    /// PillContrast.ColorOf yields a nullable colour; GetValueOrDefault swaps in the fallback only
    /// when it is null.
    /// </summary>
    internal static Color ColorOr(Brush b, Color fallback) =>
        PillContrast.ColorOf(b).GetValueOrDefault(fallback);

    /// <summary>
    /// The foreground is a resource reference, not a fixed brush, so the text re-colours whenever
    /// the resource under that key changes. Text wraps and centres vertically by default.
    /// </summary>
    internal static TextBlock MakeText(string text, string brush = "Hdr.Ink", double size = 13, bool bold = false)
    {
        var block = new TextBlock { Text = text, FontSize = size };
        block.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
        block.TextWrapping = TextWrapping.Wrap;
        block.VerticalAlignment = VerticalAlignment.Center;
        block.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return block;
    }

    /// <summary>
    /// Keeps at most four decimals and drops trailing zeros, with a period in every culture:
    /// 12.50000 gives "12.5", 3.14159 gives "3.1416", 7 gives "7".
    /// </summary>
    internal static string FormatDecimal(decimal v) =>
        v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// A blank hex skips straight to the fallback, and a malformed one is caught and replaced by
    /// it. The fallback is parsed without a guard, so it must itself be a valid colour string or
    /// the exception escapes.
    /// </summary>
    internal static Color ParseColor(string hex, string fallback)
    {
        try
        {
            return (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? fallback : hex);
        }
        catch (FormatException)
        {
            return (Color)ColorConverter.ConvertFromString(fallback);
        }
    }

    /// <summary>
    /// Returns null for blank or unparseable input instead of throwing, and builds a new brush on
    /// every call.
    /// </summary>
    internal static SolidColorBrush? BrushOrNull(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return null;
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Stacks the root grid as header, past-due banner, demo banner, then the board, which takes
    /// all remaining height. The board puts the feature pane in the left column and RightPane in
    /// the right. RightPane's scroll viewer and EmptyState share one cell, so EmptyState, added
    /// later, draws on top. A WPF element can have only one parent, so each field is placed once
    /// here; adding one twice throws. SetupList receives a separate template instance as its item
    /// template and under each of three resource keys.
    /// </summary>
    private void InitializeComponent()
    {
        BrandHit.Orientation = Orientation.Horizontal;
        BrandHit.Children.Add(LogoMark);
        BrandHit.MouseLeftButtonUp += Brand_Click;

        var communityText = new TextBlock();
        communityText.Inlines.Add(CommunityGreeting);
        communityText.Inlines.Add(CommunityName);
        communityText.Inlines.Add(CommunityTier);
        CommunityTag.Child = communityText;
        CommunityTag.MouseLeftButtonUp += CommunityTag_Click;

        CommentaryRec.Child = Row(CommentaryRecDot, CommentaryRecText);

        foreach (var pill in new[]
                 {
                     FeedNotice, ImportantNotice, KeysChip, NewsNotice, UpdateNotice, AlpacaNotice, TiingoNotice,
                     PrepHistoryChip, PrepDailyChip, PrepWeeklyChip, PrepCryptoChip, ReportNotice, PromoteNotice,
                     TradierNotice
                 })
            NoticeHost.Children.Add(pill);

        NoticeMore.Content = Row(NoticeMoreDot, NoticeMoreText);
        NoticeMore.Click += NoticeMore_Click;

        InfoBand.Child = Row(BrandHit, CommunityTag, CommentaryRec, NoticeHost, NoticeMore);

        WatchlistCombo.SelectionChanged += WatchlistCombo_Changed;
        ShowAllWatchlists.Click += ShowAllWatchlists_Click;
        TradesButton.Content = TradesLabel;
        TradesButton.Click += Trades_Click;
        ReportsButton.Content = Row(ReportsLabel, ReportsDot);
        ReportsButton.Click += Reports_Click;
        CommunityButton.Content = Row(CommunityLabel, LibraryDot);
        CommunityButton.Click += Community_Click;
        AboutButton.Content = Row(AboutLabel, UpdateDot);
        AboutButton.Click += About_Click;
        SettingsButton.Content = SettingsLabel;
        SettingsButton.Click += Settings_Click;
        NavPill.Child = Row(WatchlistCombo, ShowAllWatchlists, TradesButton, ReportsButton, CommunityButton,
            AboutButton, SettingsButton);

        var liveDots = new Grid();
        liveDots.Children.Add(LiveHalo);
        liveDots.Children.Add(LiveDot);
        LiveStatus.Children.Add(Row(Column(RealtimeLabel, SubscriptionLabel), liveDots));

        CryptoStatus.ToolTip = new ToolTip
        {
            Content = Column(CryptoTipTitle, CryptoTipFeed, CryptoTipUpdate, CryptoTipCoins, CryptoTipHours,
                CryptoTipOrder, CryptoTipBuild)
        };
        CryptoStatus.Children.Add(CryptoCoin);
        CryptoStatus.Children.Add(CryptoPip);
        CryptoStatus.MouseLeftButtonUp += CryptoStatus_Click;

        DateChip.Child = DateLabel;

        FeedWarnChip.Child = QuoteFeedStatusLabel;
        MarketPill.Child = Row(MarketHost, MarketDivider, FeedWarnChip);

        UpdatedChip.Child = LastUpdateLabel;
        SourceChip.Child = BoardStatusLabel;
        SourceChip.MouseLeftButtonUp += SourceChip_Click;
        CountChip.Child = TickerCountLabel;
        CountChip.MouseLeftButtonUp += CountChip_Click;
        StatusPill.Child = Row(UpdatedChip, SourceChip, CountChip);

        HeaderBar.Child = Column(InfoBand, Row(NavPill, LiveStatus, CryptoStatus, DateChip, MarketPill, StatusPill));

        var upgrade = new Button { Content = "Upgrade" };
        upgrade.Click += Upgrade_Click;
        DemoBanner.Child = upgrade;

        SetupCollapseHit.Child = Row(SetupIconStatus, SetupChevron);
        SetupCollapseHit.MouseLeftButtonUp += SetupCollapse_Click;
        SetupCountBadge.Child = SetupCountText;

        var filterGrid = new Grid();
        filterGrid.Children.Add(SetupFilterHint);
        filterGrid.Children.Add(SetupFilterBox);
        filterGrid.Children.Add(SetupFilterClear);
        SetupFilterClear.HorizontalAlignment = HorizontalAlignment.Right;
        SetupFilterFrame.Child = filterGrid;
        SetupFilterFrame.PreviewMouseRightButtonUp += SetupFilterFrame_RightClick;
        SetupFilterBox.TextChanged += SetupFilter_TextChanged;
        SetupFilterClear.Click += SetupFilterClear_Click;
        ManageSetupsButton.Click += ManageSetups_Click;

        SetupHeaderBand.Child = Row(SetupGrip, SetupCollapseHit, SetupCountBadge, SetupRowsChip, SetupStatusChip,
            SetupFilterFrame, ManageSetupsButton);

        var deleteRow = new MenuItem { Header = "Delete" };
        deleteRow.Click += DeleteSetupRow_Click;
        var setupMenu = new ContextMenu();
        setupMenu.Items.Add(deleteRow);
        SetupList.ContextMenu = setupMenu;
        SetupList.PreviewMouseRightButtonUp += SetupList_RightDown;
        SetupList.ItemTemplate = SetupRowTemplate();
        SetupList.Resources.Add("SetupRowCompactTemplate", SetupRowTemplate());
        SetupList.Resources.Add("SetupRowOneLine", SetupRowTemplate());
        SetupList.Resources.Add("SetupRowTwoLine", SetupRowTemplate());

        DockPanel.SetDock(SetupEmptyLabel, Dock.Top);
        SetupBody.Children.Add(SetupEmptyLabel);
        SetupBody.Children.Add(SetupList);

        var setupPanel = new DockPanel();
        DockPanel.SetDock(SetupHeaderBand, Dock.Top);
        setupPanel.Children.Add(SetupHeaderBand);
        setupPanel.Children.Add(SetupBody);
        SetupBodyBorder.Child = setupPanel;

        for (var i = 0; i < 4; i++)
            FeaturePane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        AddAt(FeaturePane, SetupBodyBorder, 0);
        AddAt(FeaturePane, Discussion, 1);
        AddAt(FeaturePane, ConvergenceView, 2);
        AddAt(FeaturePane, SwingsView, 3);

        StocksSection.Children.Add(StocksSectionHead);
        StocksSection.Children.Add(TickerHost);
        NewSection.Children.Add(NewSectionHead);
        NewSection.Children.Add(NewHost);
        CryptoSection.Children.Add(CryptoSectionHead);
        CryptoSection.Children.Add(CryptoHost);
        BoardSections.Children.Add(StocksSection);
        BoardSections.Children.Add(NewSection);
        BoardSections.Children.Add(CryptoSection);

        EmptyState.Children.Add(GreetingLabel);
        EmptyState.Children.Add(EmptyStateTitle);
        EmptyState.Children.Add(DashboardHint);
        EmptyState.Children.Add(DemoIdLabel);

        RightPane.Children.Add(new ScrollViewer { Content = BoardSections });
        RightPane.Children.Add(EmptyState);

        BoardLayoutGrid.ColumnDefinitions.Add(FeatureLeftCol);
        BoardLayoutGrid.ColumnDefinitions.Add(FeatureRightCol);
        Grid.SetColumn(FeaturePane, 0);
        Grid.SetColumn(RightPane, 1);
        BoardLayoutGrid.Children.Add(FeaturePane);
        BoardLayoutGrid.Children.Add(RightPane);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        AddAt(root, HeaderBar, 0);
        AddAt(root, PastDueBanner, 1);
        AddAt(root, DemoBanner, 2);
        AddAt(root, BoardLayoutGrid, 3);
        Content = root;
    }

    /// <summary>
    /// Builds each list item as a DockPanel holding a clickable glyph border, the ticker text and a
    /// clickable status border. The bindings use nameof, so the paths follow any rename of
    /// SetupRow's properties. The handlers are attached to every generated element, and the panel's
    /// last child, the status border, fills the leftover width. Each call returns a new template.
    /// </summary>
    private DataTemplate SetupRowTemplate()
    {
        var glyph = new FrameworkElementFactory(typeof(Border));
        glyph.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(SetupGlyph_Click));
        var glyphText = new FrameworkElementFactory(typeof(TextBlock));
        glyphText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(SetupRow.Glyph)));
        glyph.AppendChild(glyphText);
        var ticker = new FrameworkElementFactory(typeof(TextBlock));
        ticker.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(SetupTicker_Click));
        ticker.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(SetupRow.Ticker)));
        var status = new FrameworkElementFactory(typeof(Border));
        status.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(SetupStatus_Click));
        var statusText = new FrameworkElementFactory(typeof(TextBlock));
        statusText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(SetupRow.StatusText)));
        statusText.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(SetupRow.StatusBrush)));
        status.AppendChild(statusText);

        var row = new FrameworkElementFactory(typeof(DockPanel));
        row.AppendChild(glyph);
        row.AppendChild(ticker);
        row.AppendChild(status);
        return new DataTemplate { VisualTree = row };
    }

    /// <summary>
    /// Children appear left to right in argument order; with no arguments the panel is simply
    /// empty.
    /// </summary>
    private static StackPanel Row(params UIElement[] items)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var item in items)
            panel.Children.Add(item);
        return panel;
    }

    /// <summary>
    /// Same as Row but stacks vertically, the StackPanel default.
    /// </summary>
    private static StackPanel Column(params UIElement[] items)
    {
        var panel = new StackPanel();
        foreach (var item in items)
            panel.Children.Add(item);
        return panel;
    }

    /// <summary>
    /// Sets the attached row before adding. An index beyond the grid's row definitions is clamped
    /// to the last row, so callers must add the rows first, as InitializeComponent does.
    /// </summary>
    private static void AddAt(Grid grid, UIElement element, int row)
    {
        Grid.SetRow(element, row);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Plain counters that start at zero.
    /// </summary>
    private sealed class BarRunStats
    {
        public int Requests;
        public int Updated;
        public int Added;
        public int Replaced;
        public int Failed;
    }

    /// <summary>
    /// Groups a header's parts for later access; each field stays null until the code building the
    /// header assigns it.
    /// </summary>
    private sealed class CryptoSectionHeader
    {
        public DockPanel Root;
        public TextBlock Caret;
        public TextBlock Note;
        public Border Up;
        public Border Down;
    }

    /// <summary>
    /// Record equality compares both Id and Name, so an entry with the same Id but a new Name is
    /// not equal to the old one. ToString returns Name, which is what the combo box shows for an
    /// item with no template.
    /// </summary>
    private sealed record WatchComboItem(string Id, string Name)
    {
        public override string ToString() => Name;
    }

    private sealed partial class SetupRow
    {
        /// <summary>
        /// Starts null and is set only by code that assigns it.
        /// </summary>
        private FrameworkElement? _share;
    }
}
