using System.Text.Json;

namespace JalteTo.Core.Trades;

/// <summary>One buy in the legacy trade book; a sell closes it (a partial sell splits it).</summary>
public sealed class TradeLot
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Ticker { get; set; } = "";
    public decimal Shares { get; set; }
    public decimal BuyPrice { get; set; }
    public decimal? Target { get; set; }
    public DateTimeOffset BuyTime { get; set; }
    public CardState? BuyState { get; set; }
    public bool IsClosed { get; set; }
    public decimal? SellPrice { get; set; }
    public DateTimeOffset? SellTime { get; set; }
    public CardState? SellState { get; set; }
    public decimal? Pnl { get; set; }
}

/// <summary>
/// The 1.x trade book, <c>flux_trades.json</c>: share lots bought and sold from the trade prompt.
/// <see cref="PositionBook.MigrateFrom"/> carries its lots into Positions once.
/// </summary>
public sealed class TradeBook
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    public List<TradeLot> Lots { get; set; } = new();

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "flux_trades.json");

    /// <summary>A missing file is an empty book; malformed JSON throws to the caller.</summary>
    public static TradeBook Load(string dataRoot)
    {
        var path = FilePath(dataRoot);
        if (!File.Exists(path)) return new TradeBook();
        var book = JsonSerializer.Deserialize<TradeBook>(File.ReadAllText(path), Json) ?? new TradeBook();
        book.Lots = (book.Lots ?? new List<TradeLot>()).Where(l => l != null).ToList();
        return book;
    }

    public void Save(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        var path = FilePath(dataRoot);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    public TradeLot Buy(string ticker, decimal shares, decimal price, decimal? target, CardState? state, DateTimeOffset at)
    {
        if (string.IsNullOrWhiteSpace(ticker)) throw new ArgumentException("Ticker is required.");
        if (shares <= 0m) throw new ArgumentException("Shares must be greater than 0.");
        if (price <= 0m) throw new ArgumentException("Price must be greater than 0.");
        var lot = new TradeLot
        {
            Ticker = ticker.Trim().ToUpperInvariant(), Shares = shares, BuyPrice = price,
            Target = target, BuyTime = at, BuyState = state,
        };
        Lots.Add(lot);
        return lot;
    }

    /// <summary>Sells <paramref name="shares"/> from the open lots of the ticker, oldest first. A lot
    /// sold in part is split: the sold part closes, the rest stays open as a new lot. Returns the
    /// realized P&amp;L of the sale.</summary>
    public decimal Sell(string ticker, decimal shares, decimal price, CardState? state, DateTimeOffset at)
    {
        var t = (ticker ?? "").Trim().ToUpperInvariant();
        if (shares <= 0m) throw new ArgumentException("Shares must be greater than 0.");
        if (price <= 0m) throw new ArgumentException("Price must be greater than 0.");
        var open = Lots.Where(l => !l.IsClosed && l.Ticker == t).OrderBy(l => l.BuyTime).ToList();
        var held = open.Sum(l => l.Shares);
        if (held < shares) throw new InvalidOperationException($"Only {held:0.########} shares of {t} are open.");
        decimal left = shares, total = 0m;
        foreach (var lot in open)
        {
            if (left <= 0m) break;
            if (lot.Shares > left)
            {
                Lots.Add(new TradeLot
                {
                    Ticker = lot.Ticker, Shares = lot.Shares - left, BuyPrice = lot.BuyPrice,
                    Target = lot.Target, BuyTime = lot.BuyTime, BuyState = lot.BuyState,
                });
                lot.Shares = left;
            }
            lot.IsClosed = true;
            lot.SellPrice = price;
            lot.SellTime = at;
            lot.SellState = state;
            lot.Pnl = decimal.Round((price - lot.BuyPrice) * lot.Shares, 2, MidpointRounding.AwayFromZero);
            total += lot.Pnl.Value;
            left -= lot.Shares;
        }
        return total;
    }
}
