using JalteTo.Core.Files;

namespace JalteTo.Core.Market;

/// <summary>
/// One polled price for a ticker: the last trade, the bid when the feed sends one, the previous
/// session's close, the trade time, and (Alpaca snapshots only) the live minute bar.
/// </summary>
public sealed record LiveQuote(
    decimal Price,
    decimal? BidPrice,
    decimal? PrevClose,
    DateTimeOffset? PriceAt,
    OhlcBar? MinuteBar = null)
{
    /// <summary>Price less the previous close; null when no positive previous close is known.</summary>
    public decimal? DailyChange() => PrevClose is > 0m and var prev ? Price - prev : null;
}
