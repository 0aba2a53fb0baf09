namespace JalteTo.Core.Display;

/// <summary>One icon's editable parts.</summary>
public sealed class ProfileIconChoice
{
    /// <summary>
    /// Null means no override; otherwise the glyph replaces the icon's default glyph.
    /// </summary>
    public string? Glyph { get; set; }

    /// <summary>
    /// Null means the icon keeps its default color.
    /// </summary>
    public string? Color { get; set; }
}
