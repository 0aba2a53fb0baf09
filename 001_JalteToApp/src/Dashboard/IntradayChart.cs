/*
 * Draws a one-session price chart directly in OnRender, without child elements. SetData stores the
 * raw bars and a reference price and rebuilds the resampled candle list, and the mouse handlers
 * record the cursor position; every setter and mouse event calls InvalidateVisual, so any change
 * triggers a full redraw. OnRender builds a price scale from bar lows and highs, the reference
 * and, when shown, VWAP, and a time scale anchored to the Eastern-time session open. It then
 * paints background, grid, reference line, line or candles, VWAP, volume row, last-price tag and
 * hover box in that order, so later layers sit on top. Colours are looked up on each render, from
 * palette overrides or application resources, with fixed fallbacks.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using JalteTo.Core.Display;
using JalteTo.Core.Files;

namespace JalteTo.App.Dashboard;

/// <summary>
/// A session line chart: gradient area, a time axis from the 09:30 ET open,
/// previous close as a dashed reference, a per-bar volume row,
/// a floating last-price tag, and an inspect line that follows the cursor.
/// </summary>
public sealed class IntradayChart : FrameworkElement
{
    /// <summary>How the price panel is drawn.</summary>
    public enum ChartKind { Line, Candles, HeikinAshi }

    // Trading hours stay US Eastern by design.
    private static readonly TimeZoneInfo Eastern =
        TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

    // Fallbacks, used only if a palette key is missing.
    public static readonly Color Up   = Color.FromRgb(61, 220, 132);
    public static readonly Color Down = Color.FromRgb(255, 102, 102);
    /// <summary>
    /// Used by BrushColor when the application resources lack the card ink keys.
    /// </summary>
    private static readonly Color InkFallback   = Color.FromRgb(232, 238, 245);
    private static readonly Color MutedFallback = Color.FromRgb(139, 155, 176);
    private static readonly Color VwapDefault   = Color.FromRgb(242, 201, 76);

    private static readonly Typeface Face = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface FaceBold = new(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

    /// <summary>
    /// The right margin must hold the grid price labels and the 60-pixel last-price tag, which
    /// starts two pixels right of the plot.
    /// </summary>
    private const double PadLeft = 44, PadRight = 64, PadTop = 12, PadBottom = 26;
    /// <summary>
    /// Fraction of the body height given to the volume row, e.g. body 300 gives volume 54 and price
    /// 300 * 0.82 - 6 = 240.
    /// </summary>
    private const double VolumeShare = 0.18;

    /// <summary>
    /// The raw series; it drives the line, the VWAP, both scales and the hover lookup index.
    /// </summary>
    private IReadOnlyList<OhlcBar> _bars = Array.Empty<OhlcBar>();
    /// <summary>
    /// The resampled copy; it is the same list as _bars when CandleMinutes is 1 or there are no
    /// bars.
    /// </summary>
    private IReadOnlyList<OhlcBar> _candles = Array.Empty<OhlcBar>();
    private ChartKind _kind = ChartKind.Line;
    private int _candleMinutes = 5;
    private bool _showVwap = true;
    private bool _showVolume = true;
    private decimal? _reference;
    /// <summary>
    /// Cursor position in element coordinates, or null while the pointer is outside.
    /// </summary>
    private Point? _hover;

    public IntradayChart()
    {
        // Keeps the hover box and labels from painting outside the element when placed near an
        // edge.
        ClipToBounds = true;
        Cursor = Cursors.Cross;
        // Every mouse move repaints the whole chart, since the crosshair is drawn inside OnRender.
        MouseMove += (_, e) => { _hover = e.GetPosition(this); InvalidateVisual(); };
        MouseLeave += (_, _) => { _hover = null; InvalidateVisual(); };
    }

    public ChartKind Kind
    {
        get => _kind;
        set { _kind = value; InvalidateVisual(); }
    }

    /// <summary>The candle aggregation, in minutes, applied to every bar series.</summary>
    public int CandleMinutes
    {
        get => _candleMinutes;
        // Clamped to 1..30, so 45 becomes 30 and 0 becomes 1; candles are rebuilt at once so the
        // next render uses the new span.
        set { _candleMinutes = Math.Clamp(value, 1, 30); _candles = BuildCandles(); InvalidateVisual(); }
    }

    /// <summary>
    /// Resamples only for spans above one minute with data present; otherwise it returns the raw
    /// list itself.
    /// </summary>
    private IReadOnlyList<OhlcBar> BuildCandles() =>
        _candleMinutes > 1 && _bars.Count > 0 ? SessionBars.Resample(_bars, _candleMinutes) : _bars;

    /// <summary>The bars the current chart kind is drawn from.</summary>
    private IReadOnlyList<OhlcBar> Shown => _kind == ChartKind.Line ? _bars : _candles;

    /// <summary>Heikin-Ashi candles: a smoothed synthetic series, every colour derived
    /// from its own open and close rather than the real ones.</summary>
    private static List<OhlcBar> HeikinAshi(IReadOnlyList<OhlcBar> bars)
    {
        var result = new List<OhlcBar>(bars.Count);
        decimal previousOpen = 0, previousClose = 0;
        for (var i = 0; i < bars.Count; i++)
        {
            var bar = bars[i];
            // The synthetic close is the mean of the four real prices, e.g. O 10, H 12, L 9, C 11
            // gives 10.5.
            var close = (bar.Open + bar.High + bar.Low + bar.Close) / 4m;
            // The first open is the midpoint of the real open and close (10.5 above); later opens
            // are the midpoint of the previous synthetic open and close.
            var open = i == 0 ? (bar.Open + bar.Close) / 2m : (previousOpen + previousClose) / 2m;
            // `with` keeps Time and Volume from the real bar; high and low widen to contain the
            // synthetic open and close.
            result.Add(bar with
            {
                Open = open,
                Close = close,
                High = Math.Max(bar.High, Math.Max(open, close)),
                Low = Math.Min(bar.Low, Math.Min(open, close)),
            });
            // Carried forward because each open depends only on the previous synthetic bar.
            previousOpen = open;
            previousClose = close;
        }
        return result;
    }

    public bool ShowVwap { get => _showVwap; set { _showVwap = value; InvalidateVisual(); } }
    public bool ShowVolume { get => _showVolume; set { _showVolume = value; InvalidateVisual(); } }

    /// <summary>
    /// The line and VWAP colours. They are read live from the palette rather than
    /// captured once, so the Style tab can recolour a chart as the values change
    /// instead of requiring a restart. Fallbacks apply only to a missing key.
    /// </summary>
    private static Color VwapColor => PaletteColor("vwap") ?? VwapDefault;
    /// <summary>
    /// Three tiers: palette override, then the theme resource, then the fixed constant.
    /// </summary>
    public static Color CandleUp => PaletteColor("up") ?? ThemeUp;
    public static Color CandleDown => PaletteColor("down") ?? ThemeDown;

    /// <summary>An override from the Style tab's palette when one is set, else null.</summary>
    private static Color? PaletteColor(string key)
    {
        // A null result means the palette has no override for this key in the chart section.
        var hex = CardPalette.Current.Override(CardPalette.Chart, key);
        if (hex == null)
        {
            return null;
        }
        // A malformed colour string is treated like a missing key, so a bad palette entry falls
        // back instead of throwing mid-render; only FormatException is caught.
        try
        {
            return (Color)ColorConverter.ConvertFromString(hex);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static Color ThemeUp => BrushColor("Brush.ChangeUp", Up);
    public static Color ThemeDown => BrushColor("Brush.ChangeDown", Down);
    private static Color Ink => BrushColor("Brush.CardInk", InkFallback);
    private static Color Muted => BrushColor("Brush.CardInkMuted", MutedFallback);
    private static Color Card => BrushColor("Brush.TickerCard", Color.FromRgb(10, 15, 18));

    private static Color GridColor
    {
        // Ink at alpha 40 of 255, so gridlines follow the theme's ink colour.
        get { var i = Ink; return Color.FromArgb(40, i.R, i.G, i.B); }
    }

    public void SetData(IReadOnlyList<OhlcBar> bars, decimal? reference)
    {
        _bars = bars;
        _reference = reference;
        // Must follow the _bars assignment because BuildCandles resamples _bars.
        _candles = BuildCandles();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // The candle colours follow the theme preset as well as the metric colours.
        var up = CandleUp;
        var down = CandleDown;

        // Painted before the size check, so an empty or tiny chart still shows the card
        // background.
        var cardBrush = new SolidColorBrush(Card);
        cardBrush.Freeze();
        dc.DrawRectangle(cardBrush, null, new Rect(0, 0, w, h));

        // At least two bars and 120 by 100 pixels are needed for a usable scale.
        if (_bars.Count < 2 || w < 120 || h < 100)
        {
            return;
        }

        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var plotW = w - PadLeft - PadRight;
        var bodyH = h - PadTop - PadBottom;
        // When volume is shown, the price panel loses the volume share plus a 6-pixel gap.
        var priceH = _showVolume ? bodyH * (1 - VolumeShare) - 6 : bodyH;
        var volH = bodyH * VolumeShare;

        // Without a supplied reference, the first bar's open serves as the baseline.
        var reference = _reference ?? _bars[0].Open;
        var vwap = Vwap(_bars);
        // The range includes the reference, so the dashed line always falls inside the panel.
        decimal min = Math.Min(_bars.Min(b => b.Low), reference), max = Math.Max(_bars.Max(b => b.High), reference);
        if (_showVwap)
        {
            foreach (var v in vwap.OfType<decimal>())
            {
                min = Math.Min(min, v);
                max = Math.Max(max, v);
            }
        }

        // A flat series is widened by a cent each way so the Y mapping never divides by zero.
        if (max == min)
        {
            max += 0.01m;
            min -= 0.01m;
        }

        var range = (double)(max - min);
        // Adds 6% headroom on each side, e.g. min 100 and max 110 map over 99.4..110.6.
        var lowD = (double)min - range * 0.06;
        var highD = (double)max + range * 0.06;

        // lowD maps to the bottom of the price panel and highD to PadTop.
        double Y(decimal p) => PadTop + priceH * (1 - ((double)p - lowD) / (highD - lowD));

        var first = _bars[0];
        var last = _bars[^1];
        var firstEt = ToEt(first.Time);
        var lastEt = ToEt(last.Time);
        // 09:30 on the calendar day of the first bar in Eastern time.
        var open = firstEt.Date.AddHours(9.5); // US regular session 09:30 ET
        // Bars before the open extend the axis to the left; otherwise it starts at the open.
        var start = firstEt < open ? firstEt : open;
        // Keeps total above zero when the series spans no time.
        var end = lastEt > start ? lastEt : start.AddMinutes(1);
        var total = (end - start).TotalMinutes;

        // With `candles` set, X shifts each bar left by half its aggregation span,
        // centring the candle on the minutes it covers.
        bool candles = false;
        // XI places tick times already in ET and XT converts bar times; both clamp to the plot
        // width.
        double XI(DateTime et) => PadLeft + plotW * Math.Clamp((et - start).TotalMinutes / total, 0, 1);
        double XT(DateTimeOffset t) => PadLeft + plotW * Math.Clamp((ToEt(t) - start).TotalMinutes / total, 0, 1);
        double X(DateTimeOffset t)
        {
            var x = XT(t);
            // The lambda captures the local `candles`, so X only shifts after it is set below,
            // e.g. 5-minute candles move left by two minutes' worth of width.
            return candles ? x - plotW * (_candleMinutes - 1) / 2 / total : x;
        }

        var grid = new Pen(new SolidColorBrush(GridColor), 1);
        grid.Freeze();
        // Five horizontal lines at quarter steps of the padded range, each labelled with its
        // price.
        for (var g = 0; g <= 4; g++)
        {
            var price = lowD + (highD - lowD) * g / 4;
            var y = PadTop + priceH * (1 - g / 4.0);
            dc.DrawLine(grid, new Point(PadLeft, y), new Point(PadLeft + plotW, y));
            Text(dc, price.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture),
                PadLeft + plotW + 6, y - 7, Muted, 10, dpi);
        }

        // Gridlines every 30, 60 or 90 minutes from the open as the span grows,
        // then a final tick at the last bar unless it would crowd the one before.
        var step = total <= 120 ? 30
            : total <= 240 ? 60
            : 90;
        // The axis always starts with a tick at `start`, labelled at the far left.
        var ticks = new List<DateTime> { start };
        // Ticks stop 0.45 step short of the end and skip any within 0.45 step of start, e.g. 13.5
        // minutes for a 30-minute step, so labels don't overlap.
        for (var t = open; t < end.AddMinutes(-(step * 0.45)); t = t.AddMinutes(step))
        {
            if ((t - start).TotalMinutes >= step * 0.45)
            {
                ticks.Add(t);
            }
        }

        // The end tick is added only at least 15 minutes after the previous one.
        if ((end - ticks[^1]).TotalMinutes >= 15)
        {
            ticks.Add(end);
        }

        for (var i = 0; i < ticks.Count; i++)
        {
            var tx = ticks[i];
            var x = XI(tx);
            dc.DrawLine(grid, new Point(x, PadTop), new Point(x, PadTop + bodyH));
            var label = tx.ToString("h:mm", System.Globalization.CultureInfo.InvariantCulture);
            // The first label sits at the left edge, the last is pulled left to stay inside, and
            // the others are roughly centred.
            var lx = i == 0 ? 4 : i == ticks.Count - 1 ? x - 28 : x - 14;
            Text(dc, label, lx, h - PadBottom + 6, Muted, 10, dpi);
        }

        // Previous close reference line (from the prior day, or the open itself intraday).
        var refY = Y(reference);
        var refPen = new Pen(new SolidColorBrush(Muted), 1) { DashStyle = new DashStyle(new double[] { 4, 4 }, 0) };
        refPen.Freeze();
        dc.DrawLine(refPen, new Point(PadLeft, refY), new Point(PadLeft + plotW, refY));
        Text(dc, "prev " + reference.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture),
            48, refY - 15, Muted, 10, dpi);

        // From here X centres bars on their candle span in candle modes.
        candles = _kind != ChartKind.Line;
        // Seventy percent of one candle's span, at least 1.5 pixels, e.g. plotW 600, total 390, 5
        // minutes gives about 5.4.
        var candleW = Math.Max(1.5, plotW * _candleMinutes / total * 0.7);
        var lastBar = _bars[^1];
        // The session colour for line, fill, tag and marker comes from the last close against the
        // reference, not from any single bar.
        var currentColor = lastBar.Close >= reference ? up : down;

        if (candles)
        {
            // Heikin-Ashi values are recomputed from the resampled candles on every render.
            foreach (var bar in _kind == ChartKind.HeikinAshi ? HeikinAshi(_candles) : _candles)
            {
                var x = X(bar.Time);
                var cc = bar.Close >= bar.Open ? up : down;
                var cb = new SolidColorBrush(cc);
                cb.Freeze();
                var wick = new Pen(cb, 1);
                wick.Freeze();
                dc.DrawLine(wick, new Point(x, Y(bar.High)), new Point(x, Y(bar.Low)));
                // The higher price gives the smaller Y, so top is taken from the larger of open
                // and close.
                var top = Y(Math.Max(bar.Open, bar.Close));
                var bot = Y(Math.Min(bar.Open, bar.Close));
                dc.DrawRectangle(cb, null,
                    new Rect(x - candleW / 2, top, candleW, Math.Max(1, bot - top)));
            }
        }
        else
        {
            // Area fill + line, no markers — reads clean.
            var area = new StreamGeometry();
            var areaCtx = area.Open();
            var line = new StreamGeometry();
            var lineCtx = line.Open();
            try
            {
                // The line figure is open and unfilled; the area figure starts on the panel's
                // bottom edge below the first point and is closed and filled.
                var p0 = new Point(X(_bars[0].Time), Y(_bars[0].Close));
                lineCtx.BeginFigure(p0, false, false);
                areaCtx.BeginFigure(new Point(p0.X, PadTop + priceH), true, true);
                // Area edges are unstroked, so only the separate line geometry draws a visible
                // outline.
                areaCtx.LineTo(p0, false, false);
                foreach (var bar in _bars.Skip(1))
                {
                    var p = new Point(X(bar.Time), Y(bar.Close));
                    lineCtx.LineTo(p, true, true);
                    areaCtx.LineTo(p, false, false);
                }

                // Drops back to the baseline under the last bar so the fill closes along the
                // bottom.
                areaCtx.LineTo(new Point(X(_bars[^1].Time), PadTop + priceH), false, false);
            }
            finally { lineCtx.Close(); areaCtx.Close(); }

            area.Freeze();
            line.Freeze();

            // A vertical gradient from alpha 102 at the top to alpha 5 at the bottom.
            var fill = new LinearGradientBrush(
                Color.FromArgb(102, currentColor.R, currentColor.G, currentColor.B),
                Color.FromArgb(5, currentColor.R, currentColor.G, currentColor.B), 90);
            fill.Freeze();
            dc.DrawGeometry(fill, null, area);
            var linePen = new Pen(new SolidColorBrush(currentColor), 2) { LineJoin = PenLineJoin.Round };
            linePen.Freeze();
            dc.DrawGeometry(null, linePen, line);
        }

        // VWAP anchored to the open — the institutional reference.
        var vwapGeom = new StreamGeometry();
        // Bars with no VWAP yet are skipped; the first valued bar begins the figure.
        using (var ctx = vwapGeom.Open())
        {
            var moved = false;
            for (var i = 0; i < _bars.Count; i++)
            {
                if (vwap[i] is not { } v)
                {
                    continue;
                }

                // Uses XT, so VWAP points are not shifted by the candle centring.
                var p = new Point(XT(_bars[i].Time), Y(v));
                if (!moved)
                {
                    ctx.BeginFigure(p, false, false);
                    moved = true;
                }
                else
                {
                    ctx.LineTo(p, true, true);
                }
            }
        }

        vwapGeom.Freeze();
        var vVwap = VwapColor;
        var vwapPen = new Pen(new SolidColorBrush(Color.FromArgb(204, vVwap.R, vVwap.G, vVwap.B)), 1.2);
        vwapPen.Freeze();
        // The geometry is always built but only drawn when VWAP is enabled.
        if (_showVwap)
        {
            dc.DrawGeometry(null, vwapPen, vwapGeom);
        }

        // Volume bars — coloured by the bar's direction like the candle body, and
        // matching the candle width above so the row reads as one row.
        var shown = Shown;
        // At least 1, so an all-zero volume series divides safely.
        var maxVol = (double)Math.Max(1m, shown.Max(b => b.Volume));
        // In line mode each bar gets 70% of an even share of the plot width.
        var volW = candles ? candleW : Math.Max(1, plotW / Math.Max(shown.Count, 1) * 0.7);
        if (_showVolume)
        {
            foreach (var bar in shown)
            {
                var x = X(bar.Time);
                // Heights scale so the busiest bar fills the volume row.
                var volHeight = volH * (double)bar.Volume / maxVol;
                var c = bar.Close >= bar.Open ? up : down;
                dc.DrawRectangle(
                    new SolidColorBrush(Color.FromArgb(112, c.R, c.G, c.B)),
                    null,
                    new Rect(Math.Max(PadLeft, x - volW / 2), PadTop + priceH + 6 + volH - volHeight, volW, volHeight));
            }
        }

        // Floating last price on the right edge, tied to its line.
        var last2 = _bars[^1];
        var lastY = Y(last2.Close);
        // The tag sits in the right margin, centred vertically on the last close.
        var tag = new Rect(PadLeft + plotW + 2, lastY - 9, 60, 18);
        dc.DrawRoundedRectangle(new SolidColorBrush(currentColor), null, tag, 4, 4);
        Text(dc, last2.Close.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture),
            tag.X + 5, tag.Y + 2, Contrast(currentColor), 11, dpi, true);

        // Inspection: a crosshair and a marker on the nearest bar, with a detail box
        // beside it.
        if (_hover is { } hover && hover.X >= PadLeft && hover.X <= PadLeft + plotW)
        {
            // Picks the shown bar whose drawn x is closest to the cursor; ties go to the earlier
            // bar.
            var nearest = shown.OrderBy(b => Math.Abs(X(b.Time) - hover.X)).First();
            // Index into _bars, used only for the VWAP lookup.
            var index = IndexOf(nearest);
            var cx = X(nearest.Time);
            var cy = Y(nearest.Close);
            var cross = new Pen(new SolidColorBrush(Color.FromArgb(128, Ink.R, Ink.G, Ink.B)), 1)
            {
                DashStyle = DashStyles.Dot,
            };
            cross.Freeze();
            dc.DrawLine(cross, new Point(cx, PadTop), new Point(cx, PadTop + bodyH));
            dc.DrawLine(cross, new Point(PadLeft, cy), new Point(PadLeft + plotW, cy));
            dc.DrawEllipse(new SolidColorBrush(currentColor), new Pen(new SolidColorBrush(Ink), 1.5), new Point(cx, cy), 4, 4);

            var change = nearest.Close - reference;
            // With a zero reference the percentage is shown as 0.
            var pct = reference != 0 ? change / reference * 100 : 0;
            var detailLines = new[]
            {
                ToEt(nearest.Time).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture) + " ET",
                nearest.Close.ToString("$#,##0.00", System.Globalization.CultureInfo.CurrentCulture)
                    + "   " + change.ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.CurrentCulture)
                    + " (" + pct.ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.CurrentCulture) + "%)",
                (candles ? "O " + nearest.Open.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + "  " : "")
                    + "H " + nearest.High.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)
                    + "  L " + nearest.Low.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture)
                    + "  Vol " + Compact(nearest.Volume),
                _showVwap && vwap[index] is { } ivwap ? "VWAP " + ivwap.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) : "",
            };
            // Drops the empty VWAP line when VWAP is hidden.
            var detail = detailLines.Where(s => s.Length > 0).ToArray();
            // The box is wider in candle modes to fit the extra open value.
            var boxWidth = candles ? 220 : 190;
            var boxHeight = 8 + detail.Length * 16;
            // The box goes right of the crosshair with a PadTop gap unless it would pass the
            // plot's right edge, then it flips left.
            var bx = cx + boxWidth + PadTop > PadLeft + plotW ? cx - PadTop - boxWidth : cx + PadTop;
            // Centred on the cursor and kept inside the body; Math.Max keeps the upper bound at or
            // above PadTop, since Math.Clamp throws when min exceeds max.
            var by = Math.Clamp(_hover.Value.Y - boxHeight / 2, PadTop, Math.Max(PadTop, PadTop + bodyH - boxHeight));
            var box = new Rect(bx, by, boxWidth, boxHeight);
            var card = Card;
            dc.DrawRoundedRectangle(
                new SolidColorBrush(Color.FromArgb(242, card.R, card.G, card.B)),
                new Pen(new SolidColorBrush(Color.FromArgb(144, currentColor.R, currentColor.G, currentColor.B)), 1), box, 6, 6);
            for (var i = 0; i < detail.Length; i++)
            {
                // The price-and-change line is bold and coloured by the sign of the change.
                Text(dc, detail[i], bx + 8, by + 4 + i * 16,
                    i == 1 ? (change >= 0 ? ThemeUp : ThemeDown) : Ink, 11, dpi, i == 1);
            }
        }
    }

    /// <summary>
    /// Linear search by timestamp; returns 0 when no raw bar has that time.
    /// </summary>
    private int IndexOf(OhlcBar bar)
    {
        for (var i = 0; i < _bars.Count; i++)
        {
            if (_bars[i].Time == bar.Time)
            {
                return i;
            }
        }

        return 0;
    }

    /// <summary>
    /// Running VWAP: cumulative typical price times volume over cumulative volume, e.g. (H11 L9
    /// C10, vol 100) then (H12 L10 C11, vol 300) gives 4300 / 400 = 10.75 at the second bar.
    /// </summary>
    private static decimal?[] Vwap(IReadOnlyList<OhlcBar> bars)
    {
        var result = new decimal?[bars.Count];
        decimal pv = 0, vol = 0;
        for (var i = 0; i < bars.Count; i++)
        {
            var bar = bars[i];
            pv += (bar.High + bar.Low + bar.Close) / 3m * bar.Volume;
            vol += bar.Volume;
            // A positive VWAP carried on the bar wins for that bar, while the running sums keep
            // accumulating; the value stays null until any volume appears.
            result[i] = bar.Vwap is > 0 ? bar.Vwap : vol > 0 ? pv / vol : null;
        }

        return result;
    }

    /// <summary>
    /// Converts to Eastern time, daylight saving included, and drops the offset for axis
    /// arithmetic.
    /// </summary>
    private static DateTime ToEt(DateTimeOffset t) => TimeZoneInfo.ConvertTime(t, Eastern).DateTime;

    /// <summary>
    /// E.g. 1,234,567 becomes "1.2M" and 4,500 becomes "4.5K"; smaller values print whole.
    /// </summary>
    private static string Compact(decimal v) => v >= 1_000_000m ? (v / 1_000_000m).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "M"
        : v >= 1000m ? (v / 1000m).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "K"
        : v.ToString("0", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Integer luma with 0.299/0.587/0.114 weights; a fill brighter than 140 gets dark text,
    /// otherwise light.
    /// </summary>
    private static Color Contrast(Color fill)
        => (fill.R * 299 + fill.G * 587 + fill.B * 114) / 1000 > 140
            ? Color.FromRgb(10, 15, 18)
            : Color.FromRgb(244, 247, 250);

    /// <summary>
    /// Falls back when no Application exists, the key is absent, or the resource is not a
    /// SolidColorBrush.
    /// </summary>
    private static Color BrushColor(string key, Color fallback)
        => Application.Current?.TryFindResource(key) is SolidColorBrush { Color: var color } ? color : fallback;

    /// <summary>
    /// Builds a frozen brush and FormattedText per call; dpi is passed as pixels-per-dip so text
    /// renders sharply on scaled displays.
    /// </summary>
    private static void Text(DrawingContext dc, string text, double x, double y, Color color, double size, double dpi, bool bold = false)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight,
            bold ? FaceBold : Face, size, brush, dpi);
        dc.DrawText(formatted, new Point(x, y));
    }
}
