namespace JalteTo.Core.Display;

// The editable palettes: each group lists its entries with a key, a user-facing label and a default.
public sealed record PaletteEntry(string Key, string Label, string Default);

/// <summary>
/// Ids is a separate array from the keys in Entries.
/// </summary>
public sealed record PaletteGroup(string Id, string Title, string Hint, IReadOnlyList<PaletteEntry> Entries, params string[] Ids);
