namespace JalteTo.Core.Trades;

public enum MarketBias { Bullish, Bearish }
/// <summary>
/// Expiration sorts by a contract date that plain stock positions may not have.
/// </summary>
public enum PositionSort { NewestFirst, OldestFirst, PnlHighest, PnlLowest,
                           TickerAz, TickerZa, Expiration }

public enum PositionStatus { Open, Closed }
/// <summary>
/// Long, Short, Put and Crypto are the names the Trades form's buttons carry (their Tag).
/// </summary>
public enum TradeStrategy { LongStock, ShortStock, BuyPut, LongCrypto, Long = LongStock, Short = ShortStock, Put = BuyPut, Crypto = LongCrypto }

/// <summary>
/// One trade in the Positions book: what was bought or sold short, at what price, and (once closed)
/// at what price it ended. Entry and exit carry a snapshot of the ticker card at that moment.
/// </summary>
public sealed class Position
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>The running number shown as "#n", given by the book when the position is added.</summary>
    public int Number { get; set; }
    public string Ticker { get; set; } = "";
    public TradeStrategy Strategy { get; set; }
    /// <summary>Shares, contracts or coins (see <see cref="Strategies.QuantityLabel"/>).</summary>
    public decimal Quantity { get; set; }
    /// <summary>Per unit: the share or coin price, or the premium paid per share for a put.</summary>
    public decimal EntryPrice { get; set; }
    public decimal? Target { get; set; }
    public decimal? Strike { get; set; }
    public DateOnly? Expiration { get; set; }
    /// <summary>The option's last known premium, when one was entered.</summary>
    public decimal? OptionMark { get; set; }
    /// <summary>Crypto only: the fee paid, in dollars.</summary>
    public decimal? Fee { get; set; }
    public DateTimeOffset OpenedAt { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public decimal? ClosePrice { get; set; }
    public decimal? RealizedPnl { get; set; }
    public PositionStatus Status { get; set; }
    public bool IsOpen => Status == PositionStatus.Open;
    public CardState? EntryState { get; set; }
    public CardState? ExitState { get; set; }
    /// <summary>The <see cref="TradeLot"/> this position was carried over from, if any.</summary>
    public string? LegacyLotId { get; set; }
    public string? Notes { get; set; }

    /// <summary>An open copy of the trade's inputs under a new id: no number, close data, card
    /// snapshots or legacy link.</summary>
    public Position CloneAsNew() => new()
    {
        Ticker = Ticker, Strategy = Strategy, Quantity = Quantity, EntryPrice = EntryPrice,
        Target = Target, Strike = Strike, Expiration = Expiration, OptionMark = OptionMark,
        Fee = Fee, OpenedAt = OpenedAt, Notes = Notes,
    };
}

/// <summary>What each strategy is: its label, bias, unit and contract multiplier.</summary>
public static class Strategies
{
    public static IReadOnlyList<TradeStrategy> All { get; } =
        new[] { TradeStrategy.LongStock, TradeStrategy.ShortStock, TradeStrategy.BuyPut, TradeStrategy.LongCrypto };

    public static bool IsCrypto(TradeStrategy s) => s == TradeStrategy.LongCrypto;

    public static bool IsOption(TradeStrategy s) => s == TradeStrategy.BuyPut;

    /// <summary>One put contract covers 100 shares.</summary>
    public static decimal Multiplier(TradeStrategy s) => s == TradeStrategy.BuyPut ? 100m : 1m;

    public static string QuantityLabel(TradeStrategy s) => s switch
    {
        TradeStrategy.BuyPut => "Contracts",
        TradeStrategy.LongCrypto => "Coins",
        _ => "Shares",
    };

    public static string Label(TradeStrategy s) => s switch
    {
        TradeStrategy.ShortStock => "Short Stock",
        TradeStrategy.BuyPut => "Buy Put",
        TradeStrategy.LongCrypto => "Crypto",
        _ => "Long Stock",
    };

    /// <summary>Short stock and puts profit when the price falls.</summary>
    public static MarketBias Bias(TradeStrategy s) =>
        s is TradeStrategy.ShortStock or TradeStrategy.BuyPut ? MarketBias.Bearish : MarketBias.Bullish;
}
