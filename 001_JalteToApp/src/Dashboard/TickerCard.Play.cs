using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalteTo.App.Commentary;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

public partial class TickerCard
{
    // ---- Commentary: what the hub and the commentary board read off the card ----

    /// <summary>The card's live facts for the commentary: price, VWAP, this session's high and
    /// low, the change vs the prior close and the signals in force.</summary>
    public CommentaryFacts CommentaryFacts()
    {
        var (low, high) = CycleSessionRange();
        decimal? last = LastPrice;
        decimal? prev = _snap?.PrevCloseAt(SessionSlicePlan.EasternNow());
        decimal? pct = last is { } p && prev is { } pc && pc > 0m ? Math.Round((p - pc) / pc * 100m, 2) : null;
        return new CommentaryFacts(TickerName, last, _sessionVwap ?? _snap?.Vwap, high, low, pct, ReadConvergenceSignals());
    }

    /// <summary>The card's charts for the commentary: the daily bars behind the cycle read, today's
    /// bars, the prior close, the cycle levels and today's score.</summary>
    public CommentaryChartData CommentaryChart()
    {
        var c = _snap?.Cycle;
        var v = _cycleVerdict;
        var daily = (c?.DailyBars ?? Array.Empty<JalteTo.Core.Historical.HistoricalDailyBar>()).Select(ToCommentaryBar).ToList();
        var (_, _, priorClose, _) = ChartSession();
        return new CommentaryChartData(TickerName, daily, TodayBars().Select(ToCommentaryBar).ToList(), priorClose,
            c?.ZoneLow, c?.ZoneHigh, c?.HigherLow, c?.LowerHigh, v?.Best, v?.BestUp ?? false, v?.Label ?? "",
            c?.Months?.Label ?? "", c?.Weeks?.Label ?? "", c?.Days?.Label ?? "");
    }

    /// <summary>Today's cycle verdict for the commentary card (null on crypto or without daily bars).</summary>
    public CycleVerdict? CommentaryCycle => _cycleVerdict;

    /// <summary>Session day of a new listing for the commentary card, else null.</summary>
    public int? CommentaryNewListingDay => _newListing?.Days;

    // ---- Play-by-Play follow ----

    /// <summary>The follow icon was clicked; the board validates and stores the change.</summary>
    public event Action<TickerCard>? PlayFollowClicked;

    /// <summary>Sync the 🎙 follow icon with the hub: hidden while Play-by-Play is off; when on,
    /// the icon shows at low alpha, followed tickers get the accent ring and label, and the one
    /// being spoken about reads "● speaking".</summary>
    public void SetPlayFollow(bool playing, bool followed, bool speaking)
    {
        if (playing) EnsureFollowButton();
        if (_followButton is null || _followRing is null || _followLabel is null || _followGlyph is null) return;
        _followed = playing && followed;
        _followButton.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;
        _followRing.Visibility = _followed ? Visibility.Visible : Visibility.Collapsed;
        _followRing.BorderBrush = speaking ? PlayTeal : PlayEdge;
        _followButton.Background = _followed ? PlayTealSoft : Brushes.Transparent;
        _followGlyph.Opacity = _followed || speaking ? 1 : 0.45;
        _followLabel.Text = speaking ? "● speaking" : "● followed";
        _followLabel.Visibility = playing && (_followed || speaking) ? Visibility.Visible : Visibility.Collapsed;
        _followButton.ToolTip = _followed
            ? "Play-by-Play follows every change on " + TickerName + ". Click to stop following."
            : "Follow changes: Play-by-Play calls every change on " + TickerName + ".";
    }

    // ---- New listing ----

    /// <summary>True while the quote data marks the ticker as a new listing; the board then places
    /// the card in the New listings section.</summary>
    public bool IsNewListing => _newListing is not null;

    /// <summary>Raised when the card enters or leaves the new-listing form.</summary>
    public event Action<TickerCard>? NewListingChanged;

    /// <summary>The listing-age form: the NEW badge by the ticker and the listing chip row in
    /// place of the filing tables a new stock doesn't have yet.</summary>
    private void ApplyNewListing(TickerSnapshot snap)
    {
        bool was = IsNewListing;
        _newListing = IsCrypto ? null : snap.NewListing;
        if (_newListing is { } info)
        {
            BuildNewListing(info);
            TableHost.Visibility = Visibility.Collapsed;
            _newTable!.Visibility = Visibility.Visible;
            _newTag!.Visibility = Visibility.Visible;
            _newTagText!.Text = "NEW · D" + info.Days.ToString(CultureInfo.InvariantCulture);
            _newTag.ToolTip = "New listing · first trade " + info.FirstTrade.ToString("MMM d, yyyy", CultureInfo.InvariantCulture)
                              + " · " + info.Days + " trading days";
            NewListingAfterPaint();
        }
        else if (_newTable is not null)
        {
            _newTable.Visibility = Visibility.Collapsed;
            _newTag!.Visibility = Visibility.Collapsed;
            if (!IsCrypto) TableHost.Visibility = Visibility.Visible;
        }
        ApplyNewListingContrast();
        if (was != IsNewListing) NewListingChanged?.Invoke(this);
    }

    private void BuildNewListing(NewListingInfo info)
    {
        if (_newTable is not null) return;
        var grid = new Grid { Margin = TableHost.Margin, Visibility = Visibility.Collapsed };
        Grid.SetRow(grid, 1);
        var stack = new StackPanel();
        var title = new TextBlock { Text = "NEW LISTING", Margin = new Thickness(0, 0, 0, 2) };
        title.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInk");
        _newTitles.Add(title);
        stack.Children.Add(title);
        var row = new WrapPanel();
        foreach (var chip in NewListing.Chips(info, LastPrice, _snap?.EarningsDate, EasternToday()))
        {
            var block = new IndicatorBlock(chip.Id == "NR5" ? "5D" : chip.Id[1..]);
            block.SetEmpty();
            _blocks[chip.Id] = block;
            row.Children.Add(block);
        }
        stack.Children.Add(row);
        grid.Children.Add(stack);
        if (TableHost.Parent is Panel panel) panel.Children.Add(grid);
        _newTable = grid;

        _newTagText = new TextBlock { FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        _newTag = new Border
        {
            Background = CryptoBrush("#6A4FC8"), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(4, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center, Child = _newTagText, Visibility = Visibility.Collapsed,
        };
        ToolTipService.SetInitialShowDelay(_newTag, 200);
        TickerCluster.Children.Add(_newTag);
        ApplyTableType();
    }

    /// <summary>After every price or bar paint: repaint the listing chips against the new last.</summary>
    private void NewListingAfterPaint()
    {
        if (_newListing is not { } info) return;
        foreach (var chip in NewListing.Chips(info, LastPrice, _snap?.EarningsDate, EasternToday()))
        {
            Paint(chip.Id, chip.Fill);
            Tip(chip.Id, chip.Tip);
        }
    }

    /// <summary>The display's type and tooltip settings on the listing row and badge.</summary>
    private void ApplyNewListingContrast()
    {
        double scale = ThemeColor.TableFontScale(DashboardTheme.SideGap);
        var weight = DashboardTheme.BoldColumnTitles ? FontWeights.Bold : FontWeights.SemiBold;
        foreach (var title in _newTitles)
        {
            title.FontSize = 10 * scale;
            title.FontWeight = weight;
        }
        if (_newTag != null) EnableTip(_newTag, DashboardTheme.ShowHoverTooltips);
    }

    private static DateOnly EasternToday() => DateOnly.FromDateTime(SessionSlicePlan.EasternNow().DateTime);

    // ---- Small shared helpers ----

    /// <summary>The app's community client (null until signed in), for markup shares.</summary>
    private CommunityClient? _client => ChartApp?.Community;

    /// <summary>A theme brush by resource key, or the fallback color when the theme lacks it.</summary>
    private static SolidColorBrush Brush(string key, Color fallback) =>
        Application.Current?.TryFindResource(key) as SolidColorBrush ?? MakeFrozen(fallback);

    private static SolidColorBrush MakeFrozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>Append a line to the app's error log; logging never throws.</summary>
    private static void logSafe(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppInfo.ErrorLogPath)!);
            File.AppendAllText(AppInfo.ErrorLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
