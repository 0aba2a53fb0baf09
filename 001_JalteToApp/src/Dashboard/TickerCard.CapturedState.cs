/*
 * Snapshots a ticker card's visible state into a CardState and paints it back with no fetch, and
 * also builds the small bar and toggle buttons the card uses. CaptureState reads labels, brushes,
 * chip fills and header slots from the controls and fields, preferring session values over the
 * stored TickerSnapshot. ApplyCaptured first calls ShowBlank, rebuilds a minimal snapshot from the
 * saved numbers, then repaints text, glyphs, chips and named slots on top. Colours travel as
 * #AARRGGBB strings through BrushHex, and the fill helpers ignore hex they cannot parse.
 */
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.Core.Market;
using JalteTo.Core.Display;
using JalteTo.Core.Trades;
using JalteTo.Core.Files;
using JalteTo.Core.Crypto;

namespace JalteTo.App.Dashboard;

public partial class TickerCard : UserControl
{
    private static readonly string[] CryptoWideLabels = { "V24", "D30" };

    private static readonly string[] MarkupFrames = { "Months", "Weeks", "Days", "SPY", "Sector" };

    private static readonly string[] SharedChipIds = { "WC", "VL", "VA", "SR" };

    private static readonly SolidColorBrush PlayTeal =
        MakeFrozen(System.Windows.Media.Color.FromRgb(0x2E, 0xC4, 0xB6));

    /// <summary>
    /// Same RGB as PlayTeal with alpha 0x24 for a faint fill; PlayEdge below uses alpha 0x8C for a
    /// stronger outline.
    /// </summary>
    private static readonly SolidColorBrush PlayTealSoft =
        MakeFrozen(System.Windows.Media.Color.FromArgb(0x24, 0x2E, 0xC4, 0xB6));

    private static readonly SolidColorBrush PlayEdge =
        MakeFrozen(System.Windows.Media.Color.FromArgb(0x8C, 0x2E, 0xC4, 0xB6));

    /// <summary>
    /// Static, so one setting is shared by every TickerCard in the process.
    /// </summary>
    public static bool StockFeedLive { get; set; } = true;

    private static readonly string[] LiveIds = { "SM", "RS", "BR", "VS", "BB", "WM" };
    private static readonly string[] PatternIds = { "EN", "P1", "P2" };
    /// <summary>
    /// Resolved once in the static initializer; if the zone id is missing, the first use of the
    /// type fails with a TypeInitializationException.
    /// </summary>
    private static readonly TimeZoneInfo EasternZone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

    internal static Button MakeBarButton(object content, string tip, double leftGap = 0)
    {
        // Fixed 30 by 28 size with a 4-unit right margin; leftGap only widens the space before the
        // button.
        var button = new Button
        {
            Content = content, Width = 30, Height = 28, Padding = new Thickness(0), Margin = new Thickness(leftGap, 0, 4, 0),
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tip
        };
        // A dynamic resource reference, so a later change to the "SecondaryButton" resource
        // restyles existing buttons.
        button.SetResourceReference(StyleProperty, "SecondaryButton");
        return button;
    }

    /// <summary>
    /// The 4-unit bottom margin keeps wrapped rows apart; the starting colours equal PaintToggle's
    /// off state, so a new button reads as off.
    /// </summary>
    internal static Button MakeToggleButton(object content, string tip, double width = 30) => new()
    {
        Content = content, Width = width, Height = 28, Margin = new Thickness(0, 0, 4, 4),
        Padding = new Thickness(0),
        Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tip,
        Background = CycleBrush("#0F161C"), Foreground = CycleBrush("#C9D6E2"),
        BorderBrush = CycleBrush("#2A3440"), BorderThickness = new Thickness(1)
    };

    /// <summary>
    /// All three brushes change together; painting with false restores exactly the look
    /// MakeToggleButton gives.
    /// </summary>
    internal static void PaintToggle(Button b, bool on)
    {
        b.BorderBrush = CycleBrush(on ? "#2EE6C5" : "#2A3440");
        b.Foreground = CycleBrush(on ? "#2EE6C5" : "#C9D6E2");
        b.Background = CycleBrush(on ? "#123A33" : "#0F161C");
    }

    /// <summary>True when the fire log holds this Pine rule or its symbol.</summary>
    private bool RuleFired(string key, params string[] glyphs) =>
        _firedRules.Contains(key) ||
        _slotIcons.Values.Any(i => i is not null &&
            (i.Key is not null ? string.Equals(i.Key, key, System.StringComparison.OrdinalIgnoreCase)
                               : glyphs.Contains(i.Glyph)));

    /// <summary>The chip's state for the hover help, from the merged feed.</summary>
    private string? ChipFillFor(string id)
    {
        // A live chip wins over the block of the same id; null when neither holds the id.
        if (_liveChips.TryGetValue(id, out var chip)) return chip.Fill;
        return _blocks.TryGetValue(id, out var b) ? b.FillHex : null;
    }

    /// <summary>
    /// Each number takes the session value when present, else the snapshot's; for example, a
    /// non-null _sessionVwap is saved even if _snap.Vwap differs.
    /// </summary>
    public CardState CaptureState()
    {
        // One entry per block, keyed by the dictionary key rather than the block's label.
        var chips = _blocks.Select(kv => new ChipState
        {
            Id = kv.Key, Label = kv.Value.Label, Fill = kv.Value.FillHex
        }).ToList();

        var namedSlots = new List<ChipState>();
        // Every named slot is written, even an empty one, whose blank label later tells
        // ApplyCaptured to clear that slot.
        foreach (var id in NamedSlotIds.All)
        {
            // A missing slot leaves icon null, so the entry is saved with an empty label and a
            // null fill.
            _slotIcons.TryGetValue(id, out HeaderIcon? icon);
            namedSlots.Add(new ChipState
                { Id = id, Label = icon?.Glyph ?? "", Fill = icon?.Color });
        }

        // Rsi is saved as null while _rsWaiting is set, even if the snapshot holds a value.
        return new CardState
        {
            Ticker = TickerName,
            // A streamed quote survives as well as a stock price: a gutter tap
            // never reruns the fetch, so only the field holds the number.
            Last = _last ?? _snap?.LastPrice,
            LastSource = _lastSource ?? _snap?.LastSource,
            ChangeText = ChangeLabel.Text,
            PriceText = PriceLabel.Text,
            PriceFill = BrushHex(PriceChip.Background),
            WilliamsFill = BrushHex(WilliamsSlot.Background),
            ChangeBrush = _changeBrush,
            Favorite = GlyphFrom(FavoriteIcon),
            RightOfTicker = _rightOfTicker is { } rt ? new GlyphState { Glyph = rt.Glyph, Color = rt.Color } : null,
            RightOfPrice = _rightOfPrice is { } rp ? new GlyphState { Glyph = rp.Glyph, Color = rp.Color } : null,
            PatternPhase = _pattern.Phase.ToString(),
            PatternSide = _pattern.Side.ToString(),
            StabilityHeaderFill = BrushHex(StabilityHeader.Background),
            Sma20 = _snap?.Sma20, Sma200 = _snap?.Sma200,
            Rsi = _rsWaiting ? null : (_sessionRsi ?? _snap?.Rsi),
            Vah = _sessionProfile?.Vah ?? _snap?.Vah,
            Val = _sessionProfile?.Val ?? _snap?.Val,
            Poc = _sessionProfile?.Poc ?? _snap?.Poc,
            Vwap = _sessionVwap ?? _snap?.Vwap, Atr = _sessionAtr ?? _snap?.Atr,
            PriceTarget = _snap?.PriceTarget,
            RelVolume = _sessionRelVol ?? _snap?.RelVolume,
            Chips = chips, NamedSlots = namedSlots
        };
    }

    /// <summary>
    /// Restores a CaptureState result; the order matters because ShowBlank resets fills that the
    /// later steps paint back.
    /// </summary>
    public void ApplyCaptured(CardState state)
    {
        ShowBlank(state.Ticker);
        // Enough snapshot for the in-place repaint; no fetch, no network.
        _snap = new TickerSnapshot
        {
            Ticker = state.Ticker, LastPrice = state.Last, LastSource = state.LastSource,
            Sma20 = state.Sma20, Sma200 = state.Sma200,
            Rsi = state.Rsi, Vah = state.Vah, Val = state.Val, Poc = state.Poc,
            Vwap = state.Vwap, Atr = state.Atr,
            PriceTarget = state.PriceTarget, RelVolume = state.RelVolume
        };
        // Stored apart from _snap as well, so CurrentLast and the next capture see the same price.
        _last = state.Last; _lastSource = state.LastSource;
        TickerLabel.Text = state.Ticker;
        FitTicker();
        CryptoAfterBlank();
        // A blank saved change text shows "--" instead of an empty label.
        ChangeLabel.Text = string.IsNullOrWhiteSpace(state.ChangeText) ? "--" : state.ChangeText;
        // A blank saved brush falls back to the "Brush.ChangeIdle" key.
        PaintChange(string.IsNullOrWhiteSpace(state.ChangeBrush) ? "Brush.ChangeIdle" : state.ChangeBrush);
        // A crypto card keeps the exact asset figure of its last fetch; only a
        // card that never had one falls back to the stock format. The chip
        // repaint below still restores the saved fill last (ShowBlank resets it).
        PriceLabel.Text = !string.IsNullOrWhiteSpace(state.PriceText)
            ? state.PriceText
            : state.Last is { } last
                ? IsCrypto ? CryptoAsset.Money(last) : $"${last:0.00}"
                : "$--.--";
        // Fills are applied only when saved; otherwise the reset from ShowBlank stays.
        if (!string.IsNullOrWhiteSpace(state.PriceFill)) TryFill(PriceChip, state.PriceFill, PriceLabel);
        if (!string.IsNullOrWhiteSpace(state.WilliamsFill)) TryFillOnly(WilliamsSlot, state.WilliamsFill);
        // A saved glyph with no text becomes null, which clears the icon.
        PaintGlyph(FavoriteIcon, ToIcon(state.Favorite));
        // Assigning inside the call keeps the fields in step with the painted icons, so a second
        // capture saves the same glyphs.
        PaintGlyph(RightOfTickerIcon, _rightOfTicker = ToIcon(state.RightOfTicker));
        PaintGlyph(RightOfPriceIcon, _rightOfPrice = ToIcon(state.RightOfPrice));
        // Default header fill; an equal string needs no paint.
        if (!string.IsNullOrWhiteSpace(state.StabilityHeaderFill) && state.StabilityHeaderFill != "#2C3642")
            TryTitleFill(state.StabilityHeaderFill);
        // Saved chips whose id no longer exists on this card are skipped; a blank label falls back
        // to the id, and a blank fill empties the block.
        foreach (var chip in state.Chips)
            if (_blocks.TryGetValue(chip.Id, out var block))
            {
                block.SetLabel(string.IsNullOrWhiteSpace(chip.Label) ? chip.Id : chip.Label);
                if (string.IsNullOrWhiteSpace(chip.Fill)) block.SetEmpty();
                else block.SetFill(chip.Fill);
            }

        // A blank label clears the slot; a missing fill paints the glyph white.
        foreach (var slot in state.NamedSlots)
            PaintSlot(slot.Id, string.IsNullOrWhiteSpace(slot.Label)
                ? null
                : new HeaderIcon { Glyph = slot.Label, Color = slot.Fill ?? "#FFFFFF", Tip = slot.Id });
    }

    /// <summary>Current last price and predicted target, if any.</summary>
    public decimal? CurrentLast => _last ?? _snap?.LastPrice;
    /// <summary>
    /// Comes only from the snapshot; no session value overrides it.
    /// </summary>
    public decimal? CurrentTarget => _snap?.PriceTarget;

    /// <summary>
    /// A null item or a blank glyph clears the icon; a blank colour defaults to #FFD700 for both
    /// the glyph and its tip. With lists ["A","B","C"], "A" is passed first and ["B","C"] as the
    /// rest; with one list the rest is null.
    /// </summary>
    public void SetWatchIcon(WatchListItem? item, IReadOnlyList<string>? lists = null)
    {
        _watchIcon = item is not null && !string.IsNullOrWhiteSpace(item.Glyph)
            ? new HeaderIcon
            {
                Glyph = item.Glyph, Color = string.IsNullOrWhiteSpace(item.Color) ? "#FFD700" : item.Color,
                Tip = IconTips.Watchlist(item.Glyph, string.IsNullOrWhiteSpace(item.Color) ? "#FFD700" : item.Color,
                    lists is { Count: > 0 } ? lists[0] : null,
                    lists is { Count: > 1 } ? lists.Skip(1).ToList() : null)
            }
            : null;
        // Painted on FavoriteIcon, which CaptureState reads back as Favorite.
        PaintGlyph(FavoriteIcon, _watchIcon);
    }

    // ---- Captured state ------------------------

    private static HeaderIcon? ToIcon(GlyphState? g) => g is { Glyph.Length: > 0 } x
        ? new HeaderIcon { Glyph = x.Glyph!, Color = x.Color ?? "#FFFFFF" }
        : null;

    /// <summary>
    /// Blank text gives null; otherwise the foreground colour is read through BrushHex.
    /// </summary>
    private static GlyphState? GlyphFrom(TextBlock block) => string.IsNullOrWhiteSpace(block.Text)
        ? null
        : new GlyphState { Glyph = block.Text, Color = BrushHex(block.Foreground) };

    /// <summary>
    /// Only solid brushes convert; an opaque teal gives "#FF2EC4B6", while a gradient or null brush
    /// gives null, which ApplyCaptured treats as nothing to paint.
    /// </summary>
    private static string? BrushHex(System.Windows.Media.Brush? brush) =>
        brush is SolidColorBrush s
            ? $"#{s.Color.A:X2}{s.Color.R:X2}{s.Color.G:X2}{s.Color.B:X2}"
            : null;

    /// <summary>
    /// Hex that fails to parse is ignored and the chip keeps its current background.
    /// </summary>
    private static void TryFillOnly(System.Windows.Controls.Border chip, string hex)
    {
        try
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            // Frozen so the brush cannot be changed after it is assigned.
            brush.Freeze();
            chip.Background = brush;
        }
        catch (FormatException) { }
    }

    /// <summary>
    /// Same parse-and-freeze pattern as TryFillOnly, applied to a label's text colour.
    /// </summary>
    private static void TryInk(TextBlock label, string hex)
    {
        try
        {
            var brush = new System.Windows.Media.SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            label.Foreground = brush;
        }
        catch (FormatException) { }
    }

    /// <summary>
    /// Numbering is 1-based; Ids("P", 3, "00") yields ("P1","01"), ("P2","02") and ("P3","03").
    /// </summary>
    private static IEnumerable<(string id, string label)> Ids(string prefix, int count, string format)
    {
        for (var i = 1; i <= count; i++) yield return (prefix + i, i.ToString(format));
    }

    /// <summary>
    /// Zone, Level and Note default to null, so a frame can carry just a title and span.
    /// </summary>
    private sealed record MarkupFrame(
        CycleFrame? Frame, string Title, string Span, (decimal Low, decimal High)? Zone = null, decimal? Level = null, string? Note = null);
}
