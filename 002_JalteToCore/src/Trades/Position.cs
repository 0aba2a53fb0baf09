namespace JalteTo.Core.Trades;

public enum MarketBias { Bullish, Bearish }
/// <summary>
/// Expiration sorts by a contract date that plain stock positions may not have.
/// </summary>
public enum PositionSort { NewestFirst, OldestFirst, PnlHighest, PnlLowest,
                           TickerAz, TickerZa, Expiration }

public enum PositionStatus { Open, Closed }
public enum TradeStrategy { LongStock, ShortStock, BuyPut, LongCrypto }
