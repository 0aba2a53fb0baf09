using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using JalteTo.Core.Crypto;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using Shapes = System.Windows.Shapes;

namespace JalteTo.App.Dashboard;

/// <summary>
/// A ticker card: header (ticker + session change / last), pill row, and the table —
/// Market Data <see cref="MetricCard"/> listed ABOVE Order Quality.
/// </summary>
public partial class TickerCard : UserControl
{
    private Popup? _chartPopup;
    // One-shot "fetch now" (Post Market Live): each click fetches ONCE — drop the throttle/negative
    // caches so no stale gate blocks it, and write a beacon so the fetcher logs and fetches THIS card
    // off-schedule. Never a background live stream — that's what triggers the provider throttle.
    private bool _chartForceBusy;
    private string? _chartForceNote; // transient: shown in place of the daily chart only while offline
    private const double ChartNormalWidth = 720;
    private const double ChartNormalHeight = 460;
    private const double ChartLargeScale = 1.5;
    private const string ExpandGlyph = "\uE740";  // Segoe MDL2 FullScreen
    private const string ShrinkGlyph = "\uE73F";  // Segoe MDL2 BackToWindow — toggles to this while large
    private Border? _chartFrame;
    private bool _chartLarge;
    private Window? _chartEscWindow; // Window whose PreviewKeyDown was hooked for popup ESC
    private const string CryptoAccentHex = "#7F9BD6"; // Border-Muted bright: crypto live dot + Quality accent
    private const string VsPauseTip = "Paused: backup prices have no Coinbase volume, so VS (volume surge) waits for Coinbase.";
    private Grid? _cryptoTable;
    private TextBlock? _cryptoSessionTitle;
    private Border? _cryptoBadge; // crypto form's CRYPTO tag next to the ticker
    // HTTP-mode live status — the crypto analog of MarketDataSourceManager's source + age tag.
    private StackPanel? _cryptoSourceRow;
    private Shapes.Ellipse? _cryptoSourceDot;
    private TextBlock? _cryptoSourceText;
    private CryptoMetrics? _cryptoMetrics; // last crypto result, for the info popup's current values
    private Border? _memeBadge; // meme-coin form's red MEME chip (fetched metadata, never guessed)
    // Large-Cap form's read on where the stock sits inside its 52-week cycle — Live quote endpoint.
    private CycleVerdict? _cycleVerdict;
    private Border? _cycleButton;
    private Border? _cycleChip;
    private TextBlock? _cycleChipText;
    private Popup? _cyclePopup;
    private Window? _cycleEscWindow;
    private Window? _markupWindow; // the card's own markup window — closed with it so nothing persists
    // IPO/listing age from the quote endpoint — the New listing badge + position-range row.
    private NewListingInfo? _newListing;
    private Grid? _newTable;
    private Border? _newTag;
    private TextBlock? _newTagText;
    // Follow-every-change toggle — at rest a LIVE icon in the top row (no label); hover reveals the
    // "Follow changes" label; armed: an accent ring injected around the icon. Persisted by the grid.
    private Border? _followButton;
    private TextBlock? _followGlyph;
    private Border? _followRing;    // accent ring AROUND the icon (armed state)
    private TextBlock? _followLabel;
    private bool _followed;
    // Large-cap Pre-market LIVE chip — a standalone collapsed control so it not only works but doesn't
    // change any box size/position (the ChartButton pattern).
    private Border? _pmChip;
    private TextBlock? _pmText;
    private bool _chatTipWired; // one-time: per-cell tooltip after cells exist
    private TickerSnapshot? _snap;
    private decimal? _last;
    private string? _lastSource;
    private HeaderIcon? _rightOfTicker;
    private HeaderIcon? _rightOfPrice;
    private HeaderIcon? _watchIcon; // Large-Cap form's bell (alert for the session); collapsed elsewhere
    private bool _failedRetail;
    // Derived from the file's RAW rows (SessionAggregates).
    private decimal? _sessionVwap;
    private decimal? _sessionAtr;
    private decimal? _sessionRelVol;
    // Volume-at-price from ticker_history — computed in TickerCardData, cached here with the card's
    // last snapshot so the Market Data pane (PostMarket/RegularSession form) rebuilds identically.
    private SessionVolumeProfile? _sessionProfile;
    private DateTimeOffset? _sessionProfileAt;
    private decimal? _williamsR; // from the 52-bar ring buffer (Files/Williams.cs)
    private decimal? _sessionRsi; // 14-period RSI from the same round-robin bar window
    private bool _rsWaiting;
    private bool _wrWaiting;
    private string? _wrWaitTip;   // full-day, pre-market-inclusive 52-RTH-day range the WR is based on
    private int _pollMisses;      // consecutive polls the file wasn't refreshed in
    private DateTimeOffset? _lastAt;
    private DateTimeOffset? _lastGoodAt; // header price's data moment — freshest across the fallback chain
    private string? _williamsRaw;
    private string? _stabilityRaw; // "1 of 3" string the TickerGrid parsed; drives which slot hosts each
    private bool _earningsDue; // False (default) = empty EARNINGS header, placeholder col 130 — the
    // earnings date is fetched data not included in the pipeline yet, so we never guess it.
    // Live-stamp — EVERY quote poll is a heartbeat, header or not. No quote ⇒ no time shown — never
    // the seed's write time or session-prep's.
    //   • A STOCK's 20 s quote feed can carry an OLDER regularTradingPeriod.start (post close it's
    //     already the next day's) — accepting it regressed the minute to "overnight". Displayed
    //     iff QuoteSessionDate == LiveStampSessionDate, a MONOTONIC floor; bars age tick-grid only.
    //   • CRYPTO has one real clock — stamp = CRYPTO_LIVE_UPDATE (else MARKET_UPDATE).
    // _loggedBarTime = the newest bar handed to the SLOT log (row may carry its own stamp).
    private DateTimeOffset _liveStampAt;     // when the last poll confirmed the live stamp (~3 min gate)
    private int? _sessionInterval;
    private DateTimeOffset? _loggedBarTime;

    /// <summary>CHART button → popup with a small daily candle chart: one candle per Eastern session
    /// (lightweight-charts <c>IChartApi</c>) from the consolidated file's Client_History CSV — first
    /// day's open through the live bar's close, hover tooltip, one header "Market" chip carrying the
    /// SPX/NDX/VIX read. Empty state: "No historical data available." under the puzzled-bull icon.
    /// Mirrors the CRYPTO button (tooltip above, popup to the right, hover pop).</summary>
    private void Chart_Click(object sender, MouseButtonEventArgs e)
    {
        // Handled so no click ALSO reaches the parent ticker row for a row-level mouse-up action
        // (collapsing the card's row, for example). The chart is standalone on purpose — see
        // TickerGrid.CreateRowCard: an inner CARD-sized pane broke the row when it opened.
        e.Handled = true;
        ShowChart();
    }

    /// <summary>Expand/shrink toggle: sets the chart frame's explicit size (720×460 ↔ 1.5×) and
    /// re-places the anchored popup. The chart body (a ContentControl) re-fits the new pane bounds
    /// on its own.</summary>
    private void SetChartLarge(bool large)
    {
        if (_chartFrame == null)
        {
            return;
        }
        _chartLarge = large;
        double width = ChartNormalWidth, height = ChartNormalHeight;
        if (large)
        {
            Rect work = SystemParameters.WorkArea;
            // Cap at 1.5x but shrink to fit 90% of the work area, and never below 1x. Example: a
            // 1280x720 work area gives min(1.5, 1152/720 = 1.6, 648/460 ≈ 1.41) ≈ 1.41, so the
            // frame becomes about 1014x647.
            double scale = Math.Min(ChartLargeScale, Math.Min(work.Width * 0.9 / ChartNormalWidth,
                work.Height * 0.9 / ChartNormalHeight));
            scale = Math.Max(1, scale);
            width = Math.Round(ChartNormalWidth * scale);
            height = Math.Round(ChartNormalHeight * scale);
        }
        _chartFrame.Width = width;
        _chartFrame.Height = height;
        // Layout must settle at the new size before placement is recomputed, or the popup anchors
        // against the old bounds.
        _chartFrame.UpdateLayout();
        PlaceChartPopup();
        if (_chartPopup is { IsOpen: true } popup)
        {
            // Nudge the open popup so it re-measures its child against the new size and re-anchors.
            double h = popup.HorizontalOffset;
            // Changing the offset and restoring it forces the open popup to re-measure and
            // re-position; setting the same value alone would not raise a change.
            popup.HorizontalOffset = h + 1;
            popup.HorizontalOffset = h;
        }
    }

    /// <summary>Opens (or refreshes) the chart popup with the current session's bars. A pending
    /// force note is dropped once there are enough bars to draw and no fetch is running.</summary>
    private void ShowChart()
    {
        var (bars, day, priorClose, isToday) = ChartSession();
        // A note is dropped only when no fetch is running, so "Fetching today's bars…" stays up
        // while a fetch is in flight even if older bars can already be drawn.
        if (!_chartForceBusy && bars.Count >= 2)
        {
            _chartForceNote = null;
        }
        // The popup is created once and reused; later calls only swap its content, so refreshes
        // keep the same open popup.
        _chartPopup ??= new Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Placement = PlacementMode.Right,
            PopupAnimation = PopupAnimation.Fade,
        };
        // The panel is rebuilt on every call, so _chartFrame may be a new element; escape hooks
        // are re-attached after this.
        _chartPopup.Child = BuildChartPanel(bars, day, priorClose, isToday);
        PlaceChartPopup();
        _chartPopup.IsOpen = true;
        HookChartEscape();
    }

    /// <summary>Large goes where the space is: when expanded and the card lives in a window, center
    /// over that window — Popup.Topmost still floats it above. Non-large always anchors to the right
    /// of the CHART button.</summary>
    private void PlaceChartPopup()
    {
        if (_chartPopup == null)
        {
            return;
        }
        // Falls back to the right-of-button anchor when the card is not hosted in a window, even
        // in large mode.
        if (_chartLarge && Window.GetWindow(this) is { } window)
        {
            _chartPopup.Placement = PlacementMode.Center;
            _chartPopup.PlacementTarget = window;
        }
        else
        {
            _chartPopup.Placement = PlacementMode.Right;
            _chartPopup.PlacementTarget = ChartButton;
        }
    }

    /// <summary>ESC closes the chart popup — WPF popups with StaysOpen swallow the event from their
    /// own key bindings, so a preview handler on the popup content plus the owner window's tunneling
    /// PreviewKeyDown (one-shot) cover both a focused popup child and a focus that stayed on main.</summary>
    private void HookChartEscape()
    {
        if (_chartPopup == null)
        {
            return;
        }
        if (_chartFrame != null)
        {
            // Remove before add so repeated ShowChart calls on the same frame never stack
            // duplicate handlers.
            _chartFrame.PreviewKeyDown -= ChartEscape;
            _chartFrame.PreviewKeyDown += ChartEscape;
        }
        // The owner window is hooked only once per open popup; the Closed handler releases it, so
        // the next open hooks again.
        if (_chartEscWindow == null && Window.GetWindow(this) is { } owner)
        {
            _chartEscWindow = owner;
            owner.PreviewKeyDown += ChartEscape;
            // Same remove-then-add guard as above, since this branch can run again after every
            // close.
            _chartPopup.Closed -= UnhookChartEscape;
            _chartPopup.Closed += UnhookChartEscape;
        }
    }

    private void UnhookChartEscape(object? sender, EventArgs e)
    {
        if (_chartEscWindow != null)
        {
            _chartEscWindow.PreviewKeyDown -= ChartEscape;
            _chartEscWindow = null;
        }
    }

    private void ChartEscape(object sender, KeyEventArgs e)
    {
        // Only marks the key handled while the popup is open, so Escape still reaches other
        // handlers in the window once the chart is closed.
        if (e.Key == Key.Escape && _chartPopup is { IsOpen: true } popup)
        {
            e.Handled = true;
            popup.IsOpen = false;
        }
    }

    /// <summary>Manual fetch ("here's the fix"): the consolidated file is too old to draw from, so
    /// bypass the throttle in the Polygon client and hit the API ONCE, off-schedule. A growing set
    /// keeps the data coming in the background; CHART's double-click / a single click is the one-shot
    /// "check now" that produces today's chart on demand. Rate-limit-bound by design.</summary>
    private async Task ForceChartAsync()
    {
        // One fetch at a time; repeated clicks during a fetch are ignored rather than queued.
        if (_chartForceBusy)
        {
            return;
        }
        _chartForceBusy = true;
        _chartForceNote = "Fetching today's bars…";
        // Show the "fetching" note immediately, before awaiting, so the click gives visible
        // feedback.
        ShowChart();
        try
        {
            // Timeout lives inside the callback now — throws are caught below, not used as a normal
            // "empty" path.
            _chartForceNote = ForceChartRequested == null
                ? "Realtime fetch is not running."
                : await ForceChartRequested(this);
        }
        catch (Exception)
        {
            // Any failure is turned into a note here, so the exception never escapes this async
            // method.
            _chartForceNote = "Could not reach the quote feed.";
        }
        finally
        {
            // Clear busy before the refresh so ShowChart can drop the note when enough bars have
            // arrived.
            _chartForceBusy = false;
            ShowChart();
        }
    }

    /// <summary>Today's 5-minute OHLC, rebuilt from the ticker's own logged snapshots — THIS card's
    /// sessions (factor model etc.), so the exporter uses the identical source, timing and freshness as
    /// the chart / pane. Empty when nothing is dated today (offline — the caller then won't inline an
    /// old snapshot).</summary>
    public System.Collections.Generic.IReadOnlyList<OhlcBar> TodayBars()
    {
        var (bars, _, _, isToday) = ChartSession();
        // Bars from an earlier day are never returned, so callers cannot pass off a stale session
        // as today's.
        return isToday ? bars : System.Array.Empty<OhlcBar>();
    }

    /// <summary>The daily-bars chart: today's OHLC via ForChart. Source keeps RightOfPrice's priority
    /// (an in-memory RegularSession minute series — this card's own sessions) then a CSV re-read.</summary>
    private (System.Collections.Generic.IReadOnlyList<OhlcBar> bars, DateOnly? day, decimal? priorClose,
        bool isToday) ChartSession()
    {
        var easternNow = SessionSlicePlan.EasternNow();
        var session = IntradayBarClient.SessionDateFor(easternNow);
        // In-memory bars take priority; the CSV is read only when they produce no chart bars.
        System.Collections.Generic.IReadOnlyList<OhlcBar> source = _rawSessionBars;
        var result = IntradayBarParser.ForChart(source, easternNow);
        if (result.Bars.Count == 0)
        {
            // In-memory minutes are empty/foreign — fall back to the logged CSV (deep-history rehydrate
            // writes a session CSV even before the watch-fed bars refresh the series).
            source = FileBars(session);
            result = IntradayBarParser.ForChart(source, easternNow);
        }
        // Prior close, in priority order: (1) the most recent bar strictly BEFORE the selected
        // Eastern day in the SAME raw bar package, so the green/red dashed-line anchor and every
        // change vs prior close come from one consistent series; (2) only when the chart is today's,
        // a PrevClose recorded at-or-before the NOW instant; (3) null → neutral line / "—".
        var priorClose = PriorClose(source, result.Day)
                         ?? (result.IsToday ? _snap?.PrevCloseAt(SessionSlicePlan.EasternNow()) : null);
        return (result.Bars, result.Day, priorClose, result.IsToday);
    }

    /// <summary>Close of the latest bar whose Eastern date lies before <paramref name="day"/>, or
    /// <c>null</c> when there is no day or no such bar.</summary>
    private static decimal? PriorClose(System.Collections.Generic.IReadOnlyList<OhlcBar> source, DateOnly? day)
    {
        // With no chart day, nothing can count as earlier, so there is no prior close.
        if (day == null)
        {
            return null;
        }
        OhlcBar? latest = null;
        foreach (OhlcBar bar in source)
        {
            // Dates are compared in Eastern time, so a bar's calendar day follows the session day
            // and not the UTC or local date.
            DateOnly barDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(bar.Time, EasternZone).DateTime);
            if (barDay >= day)
            {
                continue;
            }
            // Picks by time rather than by list order, so an unsorted source still yields the
            // latest earlier bar.
            if (latest == null || bar.Time > latest.Value.Time)
            {
                latest = bar;
            }
        }
        return latest?.Close;
    }

    /// <summary>Bars from the ticker's logged <c>current_data.csv</c> under the snapshot's data root.
    /// <paramref name="session"/> non-null pins the file to that session's
    /// <c>&lt;T&gt;\data\&lt;yyyyMMdd&gt;\</c> folder; otherwise the newest day's file is read.
    /// Empty when there is no snapshot, no such file, or the read fails.</summary>
    private System.Collections.Generic.IReadOnlyList<OhlcBar> FileBars(DateOnly? session)
    {
        if (_snap == null || string.IsNullOrWhiteSpace(_snap.DataRoot) || string.IsNullOrWhiteSpace(TickerName))
        {
            return System.Array.Empty<OhlcBar>();
        }
        try
        {
            // The folder name is normalized to trimmed upper case, so " aapl" and "AAPL" read the
            // same files.
            string ticker = TickerName.Trim().ToUpperInvariant();
            string? path;
            if (session is { } day)
            {
                // The logged CSV only (no extra props — ForChart bar-reads rows, not props).
                path = Path.Combine(_snap.DataRoot, ticker, "data",
                    day.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture), "current_data.csv");
                // A missing file for a pinned session gives no bars; it never falls back to
                // another day's file.
                if (!File.Exists(path))
                {
                    return System.Array.Empty<OhlcBar>();
                }
            }
            else
            {
                // With no session, whichever day's file is newest is read, which may not be today.
                path = TickerDayFiles.FindLatestFile(_snap.DataRoot, ticker, "current_data.csv");
            }
            return SessionBars.FromRows(SimpleCsv.ReadRows(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return System.Array.Empty<OhlcBar>();
        }
    }
}
