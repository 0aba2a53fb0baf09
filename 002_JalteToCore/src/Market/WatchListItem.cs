namespace JalteTo.Core.Market;

/// <summary>One ticker on a watchlist, with the glyph and color the card shows left of the
/// ticker (blank glyph: the default dot; blank color: gold).</summary>
public sealed class WatchListItem
{
    public string Ticker { get; set; } = "";
    public string Glyph { get; set; } = "";
    public string Color { get; set; } = "";
}
