namespace JalteTo.Core.Market;

/// <summary>
/// One of the signals a panel's convergence bar is built from: an id, a display
/// label, a glyph and the group it belongs to.
/// </summary>
public sealed record ConvergenceIndicator(string Id, string Label, string Glyph, string Group);
