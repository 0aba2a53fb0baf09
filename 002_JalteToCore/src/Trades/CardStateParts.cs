namespace JalteTo.Core.Trades;

/// <summary>One chip of a captured ticker card (<see cref="CardState"/>): its id, the label it
/// showed and its fill. A named slot is stored the same way, its glyph as the label.</summary>
public sealed class ChipState
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string? Fill { get; set; }
}

/// <summary>A header glyph of a captured ticker card (favorite, right of ticker / price).</summary>
public sealed class GlyphState
{
    public string? Glyph { get; set; }
    public string? Color { get; set; }
}
