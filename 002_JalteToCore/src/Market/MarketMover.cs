namespace JalteTo.Core.Market;

/// <summary>
/// One stock on a market-wide movers list (gainers, losers or most active), with where the list
/// came from.
/// </summary>
public sealed record MarketMover(
    string Symbol,
    string Name,
    decimal? Price,
    decimal ChangePct,
    long? Volume,
    long? AvgVolume,
    string Source);
