namespace JalteTo.Core.Files;

/// <summary>What the engulfing-pattern step is told about the session besides its bars: a
/// failed retail auction and a wash on the latest slice.</summary>
public readonly record struct PatternGates(bool FailedRetail, bool Wash);
