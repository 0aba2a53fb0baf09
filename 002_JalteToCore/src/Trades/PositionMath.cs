namespace JalteTo.Core.Trades;

/// <summary>Derived prices + P&amp;L for a <see cref="Position"/> given a stock price. A READ-ONLY view derived from the stored
/// inputs (entry/strike/contracts/stock) — nothing about a position's Value is ever persisted.</summary>
public readonly record struct PositionValue(
    decimal Cost,
    decimal? CurrentPrice,
    bool PriceIsEstimate,
    decimal? MarketValue,
    decimal? Pnl,
    decimal? PnlPct,
    decimal? BreakEven);

/// <summary>Pure P&amp;L + break-even math. Kept free of UI/price-feed dependencies so it's unit-testable and
/// shared by the Positions tab columns, the ticket preview, and portfolio metrics.</summary>
public static class PositionMath
{
    /// <summary>Intrinsic value of a (European) put at expiry given the underlying price — also used as the
    /// "premium proxy" when only the stock price is known (how option positions are valued live).</summary>
    public static decimal PutIntrinsic(decimal strike, decimal stock) => Math.Max(strike - stock, 0m);

    /// <summary>Per-unit fee for a crypto position (0 for everything else).</summary>
    public static decimal FeeOf(Position p) =>
        Strategies.IsCrypto(p.Strategy) && p.Fee is > 0m ? p.Fee.Value : 0m;

    /// <summary>Per-unit price the underlying must reach for the position to break even. Crypto includes the fee spread
    /// over the coins bought; options ignore the closing fee, which is small enough not to move a usefully rounded figure.</summary>
    public static decimal? BreakEven(Position p)
    {
        // Break-even for a put is the strike minus the premium paid per share. For example, a
        // strike of 50 with a premium of 2 breaks even at 48.
        if (p.Strategy == TradeStrategy.BuyPut && p.Strike is { } strike)
            return strike - p.EntryPrice;
        // The fee is spread over the coins bought. For example, 0.5 coins at 60000 with a fee of
        // 10 gives (30000 + 10) / 0.5 = 60020. Quantity must be above zero so the division can't
        // fail.
        if (Strategies.IsCrypto(p.Strategy) && p.Quantity > 0m)
            return decimal.Round((p.Quantity * p.EntryPrice + FeeOf(p)) / p.Quantity, 8, MidpointRounding.AwayFromZero);
        return null;
    }

    /// <summary>Amount spent to open: units × entry price × the strategy's multiplier (for options, the premium PAID to
    /// the seller) — for short stock it's the notional backing the position rather than cash spent. Crypto is spot
    /// ownership, so its entry fee belongs in the cost basis too.</summary>
    public static decimal Cost(Position p) =>
        decimal.Round(p.Quantity * p.EntryPrice * Strategies.Multiplier(p.Strategy) + FeeOf(p), 2, MidpointRounding.AwayFromZero);

    /// <summary>Worst-case loss selling the underlying short is unbounded (the stock can keep rising), so the outlay over
    /// that risk — the stop-out loss magnitude — is shown as undefined (null) there instead of a misleading fixed dollar.</summary>
    public static decimal? MaxLoss(Position p) => p.Strategy == TradeStrategy.ShortStock ? null : Cost(p);

    /// <summary>P&amp;L if the position were closed at <paramref name="price"/> (option premium for options,
    /// underlying price otherwise). Works for an open position (mark-to-market) and a closed one (realized) alike.</summary>
    public static decimal PnlAt(Position p, decimal price)
    {
        // Each strategy must stay in step with Cost and BreakEven. A change to one direction or
        // multiplier without the others leaves the P&L percentage and break-even inconsistent.
        decimal pnl = p.Strategy switch
        {
            // Selling: you profit as the price FALLS — the reverse of the long direction,
            // so P&L = (entry − mark) × units rather than (mark − entry) × units.
            TradeStrategy.ShortStock => (p.EntryPrice - price) * p.Quantity,
            // One option contract controls 100 shares, so a mark/P&L move is per share → scale by 100.
            TradeStrategy.BuyPut => (price - p.EntryPrice) * p.Quantity * 100m,
            TradeStrategy.LongCrypto => (price - p.EntryPrice) * p.Quantity - FeeOf(p),
            _ => (price - p.EntryPrice) * p.Quantity,
        };
        // Rounding matches Cost, so a stored RealizedPnl compares exactly with later
        // recomputation.
        return decimal.Round(pnl, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>P&amp;L if an option is held to expiry, given the underlying's price then. Null for non-options.
    /// (Used as the basis for an AI "expiration P&amp;L" suggestion; ignores any option-specific skew.)</summary>
    public static decimal? PutExpirationPnl(Position p, decimal stockAtExpiry)
        => p.Strategy == TradeStrategy.BuyPut && p.Strike is { } strike
            ? PnlAt(p, PutIntrinsic(strike, stockAtExpiry))
            : null;

    /// <summary>Computes the displayed values for a position at a stock price (null ⇒ unknown). For an open option the
    /// stored option mark is used when present, otherwise the intrinsic value is derived as an estimate. CurrentPrice is
    /// the OPTION premium for options, the stock price otherwise. Closed positions are valued at their close price and
    /// report <see cref="Position.RealizedPnl"/> (falling back to a mark at the close price if absent).</summary>
    public static PositionValue Value(Position p, decimal? stockPrice)
    {
        // Cost and break-even don't depend on the price, so they are returned even when no price
        // is known.
        decimal cost = Cost(p);
        decimal? breakEven = BreakEven(p);

        decimal? underlying;
        bool estimate = false;
        // A closed position ignores stockPrice completely, so a live quote never moves realized
        // figures.
        if (!p.IsOpen)
            underlying = p.ClosePrice; // realized P&L shortcut lives in the Pnl step below
        else if (p.Strategy == TradeStrategy.BuyPut)
        {
            // For a put, "underlying" holds the option premium, not the stock price. This keeps it
            // in the same unit as EntryPrice for PnlAt.
            if (p.OptionMark is { } mark)
                underlying = mark; // live quote from a prior refresh — authoritative over the intrinsic proxy
            else if (p.Strike is { } strike && stockPrice is { } s)
            {
                // Intrinsic value ignores time value, so an open put before expiry is usually
                // shown below market. That is why the result is flagged as an estimate.
                underlying = PutIntrinsic(strike, s);
                estimate = true;
            }
            else
                underlying = null;
        }
        else
        {
            underlying = stockPrice;
        }

        // With no usable price, only cost and break-even are filled. PriceIsEstimate is false
        // because nothing was derived.
        if (underlying is not { } u)
            return new PositionValue(cost, null, false, null, null, null, breakEven);

        // A stored RealizedPnl wins over recomputation, so imported lot P&L carried over in
        // MigrateFrom is kept as given.
        decimal pnl = !p.IsOpen
            ? p.RealizedPnl ?? PnlAt(p, u)
            : PnlAt(p, u);
        // Short stock derives its worth from the P&L; everything else follows the price.
        decimal worth = p.Strategy == TradeStrategy.ShortStock
            ? cost + pnl
            : decimal.Round(u * p.Quantity * Strategies.Multiplier(p.Strategy), 2);
        // A zero cost can't happen for validated positions, but the guard avoids a divide-by-zero
        // and reports no percentage instead.
        decimal? pct = cost > 0m ? decimal.Round(pnl / cost * 100m, 2) : null;
        return new PositionValue(cost, u, estimate, worth, pnl, pct, breakEven);
    }
}
