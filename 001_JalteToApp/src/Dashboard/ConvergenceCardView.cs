using System;

namespace JalteTo.App.Dashboard;

/// <summary>How a Convergence card is drawn and what its toolbar does: the Clear (high-contrast)
/// and Fit: Price flags, the host's handler for a flip (new Clear, new FitPrice) and the optional
/// "Larger" action. Without <see cref="Changed"/> the card shows no toolbar.</summary>
public sealed record ConvergenceCardView(bool Clear, bool FitPrice, Action<bool, bool>? Changed, Action? Larger);
