namespace JalteTo.Core.Trades;

/// <summary>
/// A ticker card as it looked at a trade's entry or exit: its prices and levels, the texts and
/// fills on screen, its icons and chips. Saved with the trade and painted back onto a card
/// without any fetch.
/// </summary>
public sealed class CardState
{
    public string Ticker { get; set; } = "";
    public decimal? Last { get; set; }
    public string? LastSource { get; set; }
    public string? ChangeText { get; set; }
    /// <summary>The resource key of the change colour.</summary>
    public string? ChangeBrush { get; set; }
    public string? PriceText { get; set; }
    /// <summary>Fills are "#RRGGBB" / "#AARRGGBB" hex.</summary>
    public string? PriceFill { get; set; }
    public string? WilliamsFill { get; set; }
    public string? StabilityHeaderFill { get; set; }
    public GlyphState? Favorite { get; set; }
    public GlyphState? RightOfTicker { get; set; }
    public GlyphState? RightOfPrice { get; set; }
    public string? PatternPhase { get; set; }
    public string? PatternSide { get; set; }
    public decimal? Sma20 { get; set; }
    public decimal? Sma200 { get; set; }
    public decimal? Rsi { get; set; }
    public decimal? Vah { get; set; }
    public decimal? Val { get; set; }
    public decimal? Poc { get; set; }
    public decimal? Vwap { get; set; }
    public decimal? Atr { get; set; }
    public decimal? PriceTarget { get; set; }
    public decimal? RelVolume { get; set; }
    /// <summary>The card's indicator chips.</summary>
    public List<ChipState> Chips { get; set; } = new();
    /// <summary>Every named icon slot, an empty one as an empty label.</summary>
    public List<ChipState> NamedSlots { get; set; } = new();
}

/// <summary>One chip or icon slot: its id, the text on it and its fill.</summary>
public sealed class ChipState
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string? Fill { get; set; }
}

/// <summary>A glyph shown next to the ticker or price, with its colour.</summary>
public sealed class GlyphState
{
    public string? Glyph { get; set; }
    public string? Color { get; set; }
}
