using JalteTo.Core.Files;

namespace JalteTo.Core.Market;

/// <summary>
/// What <see cref="DemoConvergence.Build"/> hands the board: the demo cubes, a tracker restored
/// with the demo runs and the 1-minute bars behind each ticker's chart.
/// </summary>
public sealed record DemoConvergenceData(
    ConvergenceBook Book,
    ConvergenceTracker Tracker,
    IReadOnlyDictionary<string, IReadOnlyList<OhlcBar>> Bars);
