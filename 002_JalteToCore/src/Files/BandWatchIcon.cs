namespace JalteTo.Core.Files;

/// <summary>Band-watch glyph, color, phase and level type.</summary>
public readonly record struct BandWatchIcon(string Glyph, string Color, string Phase, string LevelType);
