/*
 * Builds the card's indicator grids and click handlers in the constructor, then repaints them as
 * data arrives through three entry points. A ticker snapshot goes through ApplySnapshot, which
 * blanks the card with ShowBlank and then paints file-based chips, tooltips and the header strip.
 * Minute bars go through ApplySessionBars, which prepares them, derives session VWAP, ATR,
 * relative volume, recent highs and a volume profile, and then repaints the pattern, live chips
 * and slots; an empty list goes to ClearSessionBars instead. Live prices go through
 * ApplyLastPrice, which does nothing until a snapshot is stored and then updates the price, the
 * change and the price-dependent chips. All three paths read and write the same session fields and
 * _snap, so ApplySnapshot must run before live prices take effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.Core.Crypto;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Display;
using JalteTo.App.Services;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using FlowDirection = System.Windows.FlowDirection;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Control = System.Windows.Controls.Control;
using Panel = System.Windows.Controls.Panel;
using UserControl = System.Windows.Controls.UserControl;

namespace JalteTo.App.Dashboard;

public partial class TickerCard : UserControl
{
    /// <summary>
    /// Unprepared bars from the last non-empty ApplySessionBars call; ClearSessionBars puts it back
    /// to empty.
    /// </summary>
    private IReadOnlyList<OhlcBar> _rawSessionBars = Array.Empty<OhlcBar>();

    private string _cryptoDayLabel = "00:00 UTC";

    private CryptoFeedMode _cryptoMode = CryptoFeedMode.Btc;

    private readonly List<TextBlock> _cryptoTitles = new();

    private readonly List<TextBlock> _newTitles = new();
    private readonly List<(IndicatorBlock Block, Panel Home, int Index, string Title)> _newMoved = new();

    private readonly HashSet<FrameworkElement> _lazyTipWired = new();
    private readonly Dictionary<FrameworkElement, (string Tip, object Content)> _iconTips = new();

    /// <summary>
    /// Keyed case-insensitively, so "vs" and "VS" reach the same block; ClearSessionBars looks up
    /// the VS, BB and WM blocks here.
    /// </summary>
    private readonly Dictionary<string, IndicatorBlock> _blocks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Resource key of the change brush; it starts idle, which matches what ShowBlank paints.
    /// </summary>
    private string _changeBrush = "Brush.ChangeIdle";
    private PatternPills _pattern = PatternPills.Idle;
    /// <summary>
    /// Case-insensitive; ShowBlank clears it entirely, while ClearSessionBars removes only the VS,
    /// BB and WM entries.
    /// </summary>
    private readonly Dictionary<string, LiveChip> _liveChips = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<decimal> _sessionHighs = Array.Empty<decimal>();
    /// <summary>
    /// An empty list means there is no usable session; RefreshPattern and ApplyLastPrice branch on
    /// its Count.
    /// </summary>
    private IReadOnlyList<OhlcBar> _sessionPrepared = Array.Empty<OhlcBar>();
    /// <summary>
    /// ShowBlank swaps in a fresh set rather than clearing this one.
    /// </summary>
    private HashSet<string> _firedRules = new(StringComparer.Ordinal);
    /// <summary>
    /// Reset by ShowBlank each time a ticker is blanked.
    /// </summary>
    private readonly BandWatchMachine _bandWatch = new();

    private readonly Dictionary<string, IndicatorBlock> _slots = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HeaderIcon> _slotIcons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Cleared first by ShowBlank so fills from the previous ticker cannot carry over.
    /// </summary>
    private readonly Dictionary<string, string> _rawFills = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _plainTips = new(StringComparer.OrdinalIgnoreCase);

    private int _liveStampBars = -1;

    /// <summary>
    /// ShowBlank replaces this with a new empty list.
    /// </summary>
    private List<string> _loggedShown = new();

    private readonly Dictionary<string, (string Mark, DateTimeOffset At)> _slotSince = new(StringComparer.OrdinalIgnoreCase);

    public TickerCard()
    {
        InitializeComponent();
        // Measures the ticker again once the card is loaded; ShowBlank has already called
        // FitTicker during construction, before the card was in a visual tree.
        Loaded += (_, _) => FitTicker();
        // Each pair is a chip id and its starting label; "--" marks a chip that has no value yet.
        Fill(PillHost, new[]
        {
            ("EN", "--"), ("P1", "--"), ("P2", "--"),
        });
        // Live row.
        Fill(LiveBlockHost, new[]
        {
            ("SM", "SM"), ("RS", "RS"), ("BR", "BR"), ("VS", "VS"), ("BB", "BB"), ("WM", "--"),
        });

        // Ids builds the numbered ids for each grid, and a few named chips are appended after
        // them; the counts 11, 6, 6 and 14 match the TipRange calls in ApplySnapshot.
        Fill(StabilityGrid, Ids("R", 11, "00").Concat(new[] { ("SR", "SR") }));
        Fill(EarningsGrid, Ids("E", 6, "00").Concat(new[]
        {
            ("WC", "WC"), ("VL", "VL"), ("VA", "VA"),
        }));
        Fill(MarketGrid, Ids("M", 6, "00").Concat(new[] { ("C1", "C1"), ("C3", "C3"), ("C5", "C5") }));
        Fill(QualityGrid, Ids("S", 14, "00"));

        // Wires a help handler for every id that IndicatorHelp knows about.
        foreach (var id in IndicatorHelp.AllIds) WireHelp(id);

        // Price help and the watchlist slot respond only on non-crypto cards.
        PriceChip.MouseLeftButtonUp += (_, _) => { if (!IsCrypto) ShowHelp("PX", PriceChip); };

        FavoriteIcon.MouseLeftButtonUp += (_, _) => { if (!IsCrypto) WatchlistSlotClick?.Invoke(this); };

        RightOfTickerIcon.MouseLeftButtonUp += (_, _) => ShowHelp("RT", RightOfTickerIcon);
        WilliamsSlot.MouseLeftButtonUp += (_, _) => ShowHelp("WR", WilliamsSlot);
        RightOfPriceIcon.MouseLeftButtonUp += (_, _) => ShowHelp("RP", RightOfPriceIcon);

        // Clicking a frame title explains the block.
        StabilityHeader.MouseLeftButtonUp += (_, _) => ShowHelp("STB", StabilityHeader);
        EarningsHeader.MouseLeftButtonUp += (_, _) => ShowHelp("ERN", EarningsHeader);
        MarketHeader.MouseLeftButtonUp += (_, _) => ShowHelp("MKT", MarketHeader);
        QualityHeader.MouseLeftButtonUp += (_, _) => ShowHelp("QTY", QualityHeader);

        // Clicking the ticker symbol requests a trade.
        TickerLabel.Cursor = Cursors.Hand;
        // The event carries this card so a listener knows which ticker was clicked.
        TickerLabel.MouseLeftButtonUp += (_, _) => TradeRequested?.Invoke(this);

        // Register named slots for chip-fill / highlight lookups.
        RegisterSlot("AS", AboveStabilityIcon);
        RegisterSlot("AE", AboveEarningsIcon);
        RegisterSlot("AM", AboveMarketIcon);
        RegisterSlot("AQ", AboveQualityIcon);
        RegisterSlot("SP1", StabP1Icon);
        RegisterSlot("SP2", StabP2Icon);
        RegisterSlot("SP3", StabP3Icon);
        RegisterSlot("EP1", EarnP1Icon);
        RegisterSlot("EP2", EarnP2Icon);
        RegisterSlot("EP3", EarnP3Icon);
        RegisterSlot("MP1", MktP1Icon);
        RegisterSlot("MP2", MktP2Icon);
        RegisterSlot("MP3", MktP3Icon);
        RegisterSlot("QP1", QtyP1Icon);
        RegisterSlot("QP2", QtyP2Icon);
        RegisterSlot("QP3", QtyP3Icon);

        // The theme event is static, so the handler is removed on Unloaded; otherwise the event
        // would keep a reference to the unloaded card.
        DashboardTheme.Changed += ApplyContrast;
        Unloaded += (_, _) => DashboardTheme.Changed -= ApplyContrast;

        // Shows the card with placeholders before any snapshot arrives; contrast is applied
        // afterwards, over the blank state.
        ShowBlank("DEMO");
        ApplyContrast();
    }

    /// <summary>
    /// Caps the ticker label at its measured text width, rounded up, plus 2 px, and never below 48.
    /// For example, a width of 61.3 gives 62 + 2 = 64, while 30 gives 32, which is raised to 48.
    /// </summary>
    private void FitTicker()
    {
        var text = TickerLabel.Text ?? "";
        // An empty ticker has nothing to measure, so it falls back to the 48 px floor.
        if (string.IsNullOrEmpty(text))
        {
            TickerLabel.MaxWidth = 48;
            return;
        }

        var typeface = new Typeface(
            TickerLabel.FontFamily,
            TickerLabel.FontStyle,
            TickerLabel.FontWeight,
            TickerLabel.FontStretch);
        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            typeface,
            TickerLabel.FontSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);

        TickerLabel.MaxWidth = Math.Max(48, Math.Ceiling(formatted.WidthIncludingTrailingWhitespace) + 2);
    }

    /// <summary>
    /// Resets price, pattern, session and slot state and paints placeholders everywhere. It leaves
    /// _snap, _last and _rawSessionBars alone, which is why ApplySnapshot sets the first two before
    /// calling it.
    /// </summary>
    public void ShowBlank(string ticker)
    {
        _rawFills.Clear();
        _stabilityRaw = null;
        _earningsDue = false;
        _loggedBarTime = null;
        _loggedShown = new List<string>();
        TickerLabel.Text = ticker;
        FitTicker();
        PriceLabel.Text = "$--.--";
        PriceLabel.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInkMuted");
        PriceChip.SetResourceReference(Border.BackgroundProperty, "Brush.PriceChip");
        // Passing all nulls produces the tooltip for a card with no price and no target.
        SetIconTip(PriceChip, IconTips.PriceTarget(null, null, null, null, null, null));
        ChangeLabel.Text = "--";
        PaintChange("Brush.ChangeIdle");

        _rightOfTicker = null;
        _rightOfPrice = null;
        PaintGlyph(FavoriteIcon, null);
        PaintGlyph(RightOfTickerIcon, null);
        PaintGlyph(RightOfPriceIcon, null);
        PaintWilliams(null, false);
        _sessionRsi = null;
        _rsWaiting = false;
        _firedRules = new HashSet<string>(StringComparer.Ordinal);
        PaintPattern(PatternPills.Idle);
        _failedRetail = false;
        _sessionPrepared = Array.Empty<OhlcBar>();
        _sessionVwap = null;
        _sessionAtr = null;
        _sessionRelVol = null;
        _sessionHighs = Array.Empty<decimal>();
        _sessionProfile = null;
        _sessionProfileAt = null;
        _liveChips.Clear();
        _bandWatch.Reset();

        // Reset every named slot so the whole dashboard reads blank.
        foreach (var id in NamedSlotIds.All)
            PaintSlot(id, null);

        StabilityTitle.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInk");
        StabilityHeader.Background = Brushes.Transparent;
        StabilityHeader.ToolTip = "Stability — weekly analysis.csv not loaded (need R1 and R4).";
        EarningsHeader.Background = Brushes.Transparent;
        EarningsTitle.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInk");
        EarningsHeader.ToolTip = "Earnings — weekly analysis.csv not loaded.";
        MarketHeader.ToolTip = "Market — weekly analysis.csv not loaded.";
        QualityHeader.ToolTip = "Quality — weekly analysis.csv not loaded.";

        // Runs last so the crypto-specific blanking is applied over the generic reset.
        CryptoAfterBlank();
    }

    /// <summary>
    /// Fills every indicator field from a ticker snapshot and repaints every chip.
    /// Called when the active ticker changes.
    /// </summary>
    public void ApplySnapshot(TickerSnapshot snap)
    {
        // These are set before ShowBlank, which does not touch them, because the painting further
        // down reads them.
        _snap = snap;
        _last = snap.LastPrice;
        _lastSource = snap.LastSource;

        // Clears whatever the previous ticker left behind before any new value is painted.
        ShowBlank(snap.Ticker);

        SetIconTip(PriceChip, IconTips.PriceTarget(snap.LastPrice, snap.PriceTarget, snap.LastSource, null, snap.TargetAt, snap.TargetFile));

        Paint("SM", FileColors.Sma(snap.PrevClose, snap.Sma20, snap.Sma200));
        Paint("RS", FileColors.Rsi(snap.Rsi, snap.RsiPrev, snap.RsiCount));
        Paint("BR", FileColors.Breakout(snap.FreqS1, snap.FreqS2, snap.FibFreq));
        Paint("SR", FileColors.SectorRsFill(snap.SectorRsColor, snap.SectorRsValue));

        Paint("VA", FileColors.Profile(snap.PrevClose, snap.Vah, "VA", null));
        Paint("VL", FileColors.Profile(snap.PrevClose, snap.Val, "VL", null));
        Paint("WC", FileColors.Profile(snap.PrevClose, snap.Poc, "WC", null));

        // Only the title fill and the tooltip are used; the middle value is discarded.
        var (titleFill, _, stabilityTip) = FileColors.Stability(snap.Ratings);
        StabilityHeader.ToolTip = stabilityTip;
        TryTitleFill(titleFill);

        // A missing key leaves the value null, and RiskBlockTip then builds the tip from null.
        snap.Analysis.TryGetValue("E1", out var e1a);
        snap.Analysis.TryGetValue("M1", out var m1a);
        snap.Analysis.TryGetValue("S1", out var s1a);
        EarningsHeader.ToolTip = FileColors.RiskBlockTip("E1", e1a);
        MarketHeader.ToolTip = FileColors.RiskBlockTip("M1", m1a);
        QualityHeader.ToolTip = FileColors.RiskBlockTip("S1", s1a);

        // Each rating key, such as one of the numbered grid ids, is painted with the fill for its
        // value.
        foreach (var kv in snap.Ratings)
        {
            Paint(kv.Key, FileColors.Rating(kv.Value));
        }

        TipRange(snap, "R", 11);
        TipRange(snap, "E", 6);
        TipRange(snap, "S", 14);
        TipRange(snap, "M", 6);

        // Falls back to the previous close when the snapshot has no last price.
        Tip("SM", LiveChipTips.Sma(snap.LastPrice ?? snap.PrevClose, snap.Sma20, snap.Sma200,
            snap.IndicatorsAt, snap.IndicatorsFile));
        Tip("RS", LiveChipTips.Rsi(snap.Rsi, snap.RsiPrev, snap.RsiCount, false, null,
            snap.IndicatorsAt, snap.IndicatorsFile));
        Tip("BR", LiveChipTips.Breakout(snap.FreqS1, snap.FreqS2, snap.FibFreq,
            snap.IndicatorsAt, snap.IndicatorsFile));
        Tip("VS", LiveChipTips.Pending("VS"));
        Tip("BB", LiveChipTips.Pending("BB"));
        Tip("WM", LiveChipTips.Pending("WM"));
        Tip("SR", FileColors.SectorRsChipTip(snap.SectorIndustry, snap.SectorRsValue,
            snap.SectorRsColor, snap.DailyAt, snap.DailyFile));
        // The Eastern hour is passed to every profile tip, so the tip text can depend on the time
        // of day.
        var sessionNow = SessionSlicePlan.EasternNow();
        var px = snap.LastPrice ?? snap.PrevClose;
        Tip("VA", FileColors.ProfileChipTip("VA", snap.Vah, px, snap.Atr, null,
            null, snap.ProfileAt, snap.ProfileFile, sessionNow.Hour));
        Tip("VL", FileColors.ProfileChipTip("VL", snap.Val, px, snap.Atr, null,
            null, snap.ProfileAt, snap.ProfileFile, sessionNow.Hour));
        // The WC tip gets the "weekly" source only from 11:00 Eastern onward and only when a POC
        // exists. At 10:30 the source is null; at 11:05 with a POC it is "weekly".
        var wcSrc = sessionNow.Hour >= 11 && snap.Poc != null ? "weekly" : null;
        Tip("WC", FileColors.ProfileChipTip("WC", snap.Poc, px, snap.Atr, wcSrc,
            null, snap.ProfileAt, snap.ProfileFile, sessionNow.Hour));
        foreach (var cid in new[] { "C1", "C3", "C5" })
        {
            // When the key is missing, cr stays null, so the chip is not painted but still gets a
            // tooltip.
            snap.Correlations.TryGetValue(cid, out var cr);
            if (cr is not null)
            {
                // A colour supplied by the file wins; otherwise the fill is worked out from the
                // parsed correlation value.
                var correlationFill = string.IsNullOrWhiteSpace(cr.Color)
                    ? FileColors.CorrelationFill(cid, FileColors.ParseNumber(cr.Value))
                    : cr.Color;
                Paint(cid, correlationFill);
            }
            Tip(cid, FileColors.CorrelationChipTip(cid, cr, snap.HistoricalAt, snap.HistoricalFile));
        }

        PaintPattern(snap.Pattern);
        PaintEarningsAlert(snap.UpcomingEarnings);
        PaintNamedSlots();
        // Header price: the snapshot price when there is one, else the previous close.
        if (snap.LastPrice is { } headerPx && headerPx > 0)
            ApplyLastPrice(headerPx, snap.LastSource ?? "file");
        else
            PaintHeaderStrip(snap.PrevClose);

        // New-listing handling runs after the header is painted, and the cycle step runs last.
        ApplyNewListing(snap);
        ApplyCycle();
    }

    /// <summary>
    /// Paints the session's minute bars: recent highs, VWAP, intraday ATR(14), relative volume
    /// and the volume profile, and runs the pattern detectors and live chips on the same set.
    /// </summary>
    public void ApplySessionBars(IReadOnlyList<OhlcBar> bars, int? intervalMinutes)
    {
        // No bars at all clears the session values; a crypto card then repaints its own parts.
        if (bars.Count == 0)
        {
            ClearSessionBars();
            if (IsCrypto) CryptoAfterPaint();
            return;
        }
        // The raw bars are stored before preparation, so they are kept even if Prepare returns
        // nothing.
        _rawSessionBars = bars;
        var prepared = SessionBars.Prepare(bars, intervalMinutes);
        // If preparation leaves no bars, the method returns without clearing, so the previous
        // session values stay on screen.
        if (prepared.Count == 0) return;
        _sessionPrepared = prepared;
        _sessionInterval = intervalMinutes;

        _sessionVwap = SessionBars.SessionVwap(prepared);
        // ATR uses 14 prepared bars, and recent highs take the last 5.
        _sessionAtr = SessionBars.Atr(prepared, 14);
        _sessionRelVol = SessionBars.RelVolume(prepared);
        _sessionHighs = SessionBars.LastHighs(prepared, 5);
        _sessionProfile = SessionBars.VolumeProfile(prepared, 0.7m);
        // Stamps when the profile was computed, in Eastern time.
        _sessionProfileAt = SessionSlicePlan.EasternNow();
        // Uses the latest live price, which is still null if no price has arrived yet.
        PaintSessionWilliams(_last);
        AdvancePattern(prepared);
        PaintLiveChips(prepared);
        PaintProfile();

        PaintNamedSlots();
        // Falls back from the live price to the snapshot price, and then to the previous close.
        PaintHeaderStrip(_last ?? _snap?.LastPrice ?? _snap?.PrevClose);
        if (IsCrypto) CryptoAfterPaint();
        NewListingAfterPaint();
    }

    /// <summary>No usable bars — the session values and live chips go blank; the snapshot
    /// pattern stands untouched.</summary>
    private void ClearSessionBars()
    {
        _rawSessionBars = Array.Empty<OhlcBar>();
        _sessionPrepared = Array.Empty<OhlcBar>();
        _sessionVwap = null;
        _sessionAtr = null;
        _sessionRelVol = null;
        _sessionHighs = Array.Empty<decimal>();
        _sessionProfile = null;
        _sessionProfileAt = null;
        _sessionRsi = null;
        // These three chips go back to their starting state: "--" for WM, their own id for the
        // others, with an empty fill and a pending tip.
        foreach (var bare in new[] { "VS", "BB", "WM" })
        {
            _liveChips.Remove(bare);
            if (_blocks.TryGetValue(bare, out var b)) { b.SetLabel(bare == "WM" ? "--" : bare); b.SetEmpty(); b.SetTip(LiveChipTips.Pending(bare)); }
        }
        PaintWilliams(null, false);
        PaintHeaderStrip(_last ?? _snap?.LastPrice ?? _snap?.PrevClose);
        PaintSma();
        // With the session RSI cleared, the RSI chip returns to the file-based value.
        RestoreFileRsi();
        PaintProfile();
    }

    /// <summary>
    /// Re-runs the pattern detectors and live chips from the newest current_data.csv in the data
    /// root. The result is not stored as the session, so the session fields stay empty.
    /// </summary>
    public void RefreshPattern(int? intervalMinutes)
    {
        // Runs only on non-crypto cards that have no session bars, so it never overrides live
        // session data.
        if (IsCrypto || _sessionPrepared.Count > 0) return;
        // Without a snapshot or a data root there is nowhere to look for the file.
        if (_snap is null || string.IsNullOrWhiteSpace(_snap.DataRoot)) return;
        var path = TickerDayFiles.FindLatestFile(_snap.DataRoot, TickerName, "current_data.csv");
        var bars = SessionBars.Prepare(SessionBars.FromRows(
            SimpleCsv.ReadRows(path)), intervalMinutes);
        AdvancePattern(bars);
        PaintLiveChips(bars);
        PaintNamedSlots();
    }

    /// A watchlist poll tick that could not land a fresh file — the card keeps what
    /// it has, while a small warning mark appears so the miss is never silent.
    /// A null reason clears the mark.
    public void SetPollMissed(string? why)
    {
        if (why is null) { _pollMisses = 0; PollMissIcon.Visibility = Visibility.Collapsed; SetIconTip(PollMissIcon, null); return; }
        // Counts consecutive misses until a null reason resets the count; the tooltip shows the
        // count together with the time of the last live price.
        _pollMisses++;
        SetIconTip(PollMissIcon, IconTips.PollMiss(TickerName, why, SessionSlicePlan.EasternNow(), _lastGoodAt, _pollMisses));
        PollMissIcon.Visibility = Visibility.Visible;
    }

    /// <summary>Where the shown price came from — "none" (no price), "file" (no live price yet),
    /// "live" (a live price has arrived).</summary>
    public string PriceKind => ((_last ?? _snap?.LastPrice) is { } p && p > 0)
        ? (_lastGoodAt is null ? "file" : "live") : "none";

    /// <summary>
    /// Updates the price, the change and every price-dependent chip. It is ignored until a snapshot
    /// exists, and for prices of zero or below.
    /// </summary>
    public void ApplyLastPrice(decimal last, string source, decimal? liveChange = null, decimal? livePrevClose = null)
    {
        if (_snap is null || last <= 0) return;

        _last = last;
        _lastSource = source;
        _lastAt = SessionSlicePlan.EasternNow();
        // Prices from files, daily closes and saved files do not count as live. Only other sources
        // set _lastGoodAt, which PriceKind uses to report "live".
        if (source is not ("file" or "daily close" or "saved files"))
        {
            _lastGoodAt = _lastAt;
        }

        PriceLabel.Text = IsCrypto ? CryptoAsset.Money(last) : last.ToString("$#,##0.00");
        SetIconTip(PriceChip, IconTips.PriceTarget(last, _snap.PriceTarget, source, _lastAt, _snap.TargetAt, _snap.TargetFile));

        PaintPriceHighlight(last);

        // A supplied change wins. Otherwise the change is the last price minus the live previous
        // close when it is positive, or else the snapshot's previous close for now. For example, a
        // last price of 101.25 against 100 gives 1.25, shown as "+1.25" with the up brush.
        decimal? change = liveChange;
        if (change is null)
        {
            var pc2 = livePrevClose is { } lp && lp > 0
                ? lp
                : _snap.PrevCloseAt(SessionSlicePlan.EasternNow());
            if (pc2 is { } rest && rest > 0)
            {
                change = last - rest;
            }
        }

        // Crypto cards paint their own change, so the rounding below applies only to other cards.
        if (IsCrypto) PaintCryptoChange(last, livePrevClose);
        else if (change is { } diff)
        {
            // Rounds half away from zero, so 0.005 becomes 0.01; a zero change shows "0.00" and
            // still takes the up brush because the test is >= 0.
            diff = Math.Round(diff, 2, MidpointRounding.AwayFromZero);
            ChangeLabel.Text = diff.ToString("+0.00;-0.00;0.00");
            PaintChange(diff >= 0 ? "Brush.ChangeUp" : "Brush.ChangeDown");
        }

        PaintSma();
        PaintProfile();
        // The Williams chip is refreshed only when prepared session bars exist.
        if (_sessionPrepared.Count > 0) PaintSessionWilliams(last);
        PaintNamedSlots();
        PaintHeaderStrip(last);
        if (IsCrypto) CryptoAfterPaint();
        NewListingAfterPaint();
    }

    /// <summary>
    /// Colors the price chip and price text against the price target; crypto cards use their
    /// own highlight.
    /// </summary>
    private void PaintPriceHighlight(decimal last)
    {
        if (IsCrypto) { PaintCryptoPriceHighlight(last); return; }
        // The fill is compared against the snapshot's price target, which is null before any
        // snapshot has been stored.
        TryFill(PriceChip, FileColors.PriceTargetFill(last, _snap?.PriceTarget), PriceLabel);
        // No ink for the price target leaves the price text untouched.
        var pxInk = FileColors.PriceTargetInk(last, _snap?.PriceTarget);
        if (pxInk != null) TryInk(PriceLabel, pxInk);
    }

    /// <summary>
    /// Does nothing until a snapshot exists and a positive last price is stored.
    /// </summary>
    public void RepaintPriceHighlight()
    {
        if (_snap is not null)
        {
            if (_last is { } p && p > 0)
                PaintPriceHighlight(p);
        }
    }
}
