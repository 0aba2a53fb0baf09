namespace JalteTo.App.Commentary;

/// <summary>One row of a whole-market movers list (gainers, losers or most active): the change in
/// percent, and the price and volumes when the provider sends them.</summary>
public sealed record MarketMover(string Symbol, string Name, decimal? Price, decimal ChangePct, long? Volume, long? AvgVolume, string Source);
