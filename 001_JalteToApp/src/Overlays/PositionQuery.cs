using JalteTo.Core.Trades;

namespace JalteTo.App.Overlays;

/// <summary>The Trades list's search, filters, sort and totals, over values the caller computed
/// once per refresh.</summary>
public static class PositionQuery
{
    /// <summary>The sort choices in the order the Sort box lists them.</summary>
    public static readonly (PositionSort Sort, string Label)[] Sorts =
    [
        (PositionSort.NewestFirst, "Newest first"),
        (PositionSort.OldestFirst, "Oldest first"),
        (PositionSort.PnlHighest, "P&L highest"),
        (PositionSort.PnlLowest, "P&L lowest"),
        (PositionSort.TickerAz, "Ticker A–Z"),
        (PositionSort.TickerZa, "Ticker Z–A"),
        (PositionSort.Expiration, "Expiration"),
    ];

    /// <summary>Positions whose ticker or notes contain the search text, of the strategy and
    /// status chosen (null = all), in the chosen order. P&amp;L sorts put unpriced rows last.</summary>
    public static List<Position> Apply(IEnumerable<Position> positions, string? search,
        TradeStrategy? strategy, PositionStatus? status, PositionSort sort, Func<Position, decimal?> pnl)
    {
        var q = positions.Where(p =>
            (string.IsNullOrWhiteSpace(search)
             || p.Ticker.Contains(search.Trim(), StringComparison.OrdinalIgnoreCase)
             || (p.Notes ?? "").Contains(search.Trim(), StringComparison.OrdinalIgnoreCase))
            && (strategy is null || p.Strategy == strategy)
            && (status is null || p.Status == status));
        return (sort switch
        {
            PositionSort.OldestFirst => q.OrderBy(p => p.OpenedAt),
            PositionSort.PnlHighest => q.OrderBy(p => pnl(p) is null).ThenByDescending(p => pnl(p)),
            PositionSort.PnlLowest => q.OrderBy(p => pnl(p) is null).ThenBy(p => pnl(p)),
            PositionSort.TickerAz => q.OrderBy(p => p.Ticker, StringComparer.OrdinalIgnoreCase).ThenByDescending(p => p.OpenedAt),
            PositionSort.TickerZa => q.OrderByDescending(p => p.Ticker, StringComparer.OrdinalIgnoreCase).ThenByDescending(p => p.OpenedAt),
            PositionSort.Expiration => q.OrderBy(p => p.Expiration is null).ThenBy(p => p.Expiration).ThenByDescending(p => p.OpenedAt),
            _ => q.OrderByDescending(p => p.OpenedAt),
        }).ToList();
    }

    /// <summary>Totals of the shown rows. Cost and value count open positions; P&amp;L adds the
    /// open rows' live P&amp;L to the closed rows' realized P&amp;L. PnlPct is null with no open cost.</summary>
    public static Summary Summarize(IEnumerable<(Position Position, PositionValue Value)> rows)
    {
        int total = 0, open = 0;
        decimal cost = 0m, value = 0m, pnl = 0m, openPnl = 0m;
        foreach (var (p, v) in rows)
        {
            total++;
            if (p.IsOpen)
            {
                open++;
                cost += v.Cost;
                value += v.MarketValue ?? v.Cost;
                openPnl += v.Pnl ?? 0m;
                pnl += v.Pnl ?? 0m;
            }
            else
            {
                pnl += p.RealizedPnl ?? v.Pnl ?? 0m;
            }
        }
        return new Summary(total, open, total - open, cost, value, pnl,
            cost == 0m ? null : openPnl / cost * 100m);
    }

    public sealed record Summary(int Total, int Open, int Closed, decimal Cost, decimal Value, decimal Pnl, decimal? PnlPct);
}
