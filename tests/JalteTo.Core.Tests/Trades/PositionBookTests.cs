/*
 * Checks the position book and the older trade book. It covers opening and closing a position with
 * its realized P&L, saving and reloading, a one-time migration of legacy lots, legacy partial
 * sells taken from the oldest lot first, and the P&L formula for each strategy.
 */
using JalteTo.Core.Trades;

namespace JalteTo.Core.Tests.Trades;

public class PositionBookTests
{
    private static readonly DateTimeOffset Opened = new(2026, 12, 1, 10, 0, 0, TimeSpan.FromHours(-5));

    [Fact]
    public void A_position_opens_closes_with_its_realized_pnl_and_survives_a_reload()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var book = new PositionBook();
        // The ticker is padded and lowercase, and the reload shows it stored trimmed and
        // upper-cased, with number 1.
        var p = book.Add(new Position { Ticker = " aapl ", Strategy = TradeStrategy.Long, Quantity = 10, EntryPrice = 100m, OpenedAt = Opened });

        // Ten shares from 100 to 112.5 give 125. The card state passed here is read back as the
        // exit state.
        var pnl = book.Close(p.Id, 112.5m, Opened.AddDays(2), new CardState { Ticker = "AAPL", Last = 112.5m });
        book.Save(dir);

        Assert.Equal(125m, pnl);
        var back = Assert.Single(PositionBook.Load(dir).Positions);
        Assert.Equal((1, "AAPL", PositionStatus.Closed, 125m), (back.Number, back.Ticker, back.Status, back.RealizedPnl));
        Assert.Equal(112.5m, back.ExitState?.Last);
        // Closing a position that is already closed throws.
        Assert.Throws<InvalidOperationException>(() => book.Close(p.Id, 120m, Opened.AddDays(3)));
    }

    [Fact]
    public void The_legacy_trade_book_migrates_once_with_open_and_sold_lots()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "flux_trades.json"), """
            { "Lots": [
              { "Id": "a", "Ticker": "MSFT", "Shares": 5, "BuyPrice": 400, "BuyTime": "2026-11-02T10:00:00-05:00",
                "IsClosed": true, "SellPrice": 410, "SellTime": "2026-11-05T15:00:00-05:00", "Pnl": 50 },
              { "Id": "b", "Ticker": "NVDA", "Shares": 3, "BuyPrice": 150, "Target": 170, "BuyTime": "2026-11-03T11:00:00-05:00" },
              { "Id": "c", "Ticker": "AMD", "Shares": 0, "BuyPrice": 120, "BuyTime": "2026-11-04T11:00:00-05:00" }
            ] }
            """);
        var book = new PositionBook();

        // Lot c has zero shares and is not migrated, so two positions come across. A second pass
        // over the same lots adds none.
        Assert.Equal(2, book.MigrateFrom(TradeBook.Load(dir)));
        Assert.Equal(0, book.MigrateFrom(TradeBook.Load(dir)));
        var sold = book.Positions.Single(p => p.LegacyLotId == "a");
        var open = book.Positions.Single(p => p.LegacyLotId == "b");
        Assert.Equal((PositionStatus.Closed, 50m, 1), (sold.Status, sold.RealizedPnl, sold.Number));
        // Numbers follow the lots' order, and the open lot keeps its target of 170.
        Assert.Equal((true, 170m, 2), (open.IsOpen, open.Target, open.Number));
    }

    [Fact]
    public void A_partial_legacy_sell_closes_the_oldest_shares_and_keeps_the_rest_open()
    {
        var book = new TradeBook();
        book.Buy("tsla", 10, 200m, null, null, Opened);
        book.Buy("TSLA", 5, 220m, null, null, Opened.AddDays(1));

        Assert.Equal(80m, book.Sell("TSLA", 12, 210m, null, Opened.AddDays(2)));  // 10 × +10, 2 × −10
        Assert.Equal(3m, book.Lots.Where(l => !l.IsClosed).Sum(l => l.Shares));
        // Only 3 shares remain open, so selling 4 throws.
        Assert.Throws<InvalidOperationException>(() => book.Sell("TSLA", 4, 210m, null, Opened.AddDays(3)));
    }

    [Theory]
    [InlineData(TradeStrategy.Long, 10, 100, null, 110, 100)]
    [InlineData(TradeStrategy.Short, 10, 100, null, 110, -100)]
    [InlineData(TradeStrategy.Put, 2, 1.5, null, 3, 300)]
    [InlineData(TradeStrategy.Crypto, 0.5, 60000, 10.0, 62000, 990)]
    public void PnlAt_follows_each_strategy(TradeStrategy s, decimal qty, decimal entry, double? fee, decimal price, decimal expected)
    {
        // The rows work out as follows. Long is 10 × (110 − 100) = 100, and short is the same move
        // reversed, −100. Put is 2 × (3 − 1.5) × 100 = 300. Crypto is 0.5 × (62000 − 60000) − 10
        // fee = 990.
        var p = new Position { Strategy = s, Quantity = qty, EntryPrice = entry, Fee = (decimal?)fee, Strike = 50m };

        Assert.Equal(expected, PositionMath.PnlAt(p, price));
    }
}
