using System.IO;
using System.Text.Json;
using JalteTo.Core.Crypto;

namespace JalteTo.Core.Trades;

/// <summary>
/// Load/save + lifecycle orchestration for <see cref="Position"/>s, persisted to
/// <c>flux_positions.json</c>. Standalone and HTTP-free (matches the <see cref="TradeBook"/> design).
/// </summary>
public sealed class PositionBook
{
    /// <summary>
    /// Enums are stored as camelCase strings. Renaming a TradeStrategy or PositionStatus member
    /// breaks loading of existing files.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public int NextNumber { get; set; } = 1;
    public List<Position> Positions { get; set; } = new();

    /// <summary>True once the one-time migration from <see cref="TradeBook"/> has run. Stored (not merely "any Positions
    /// exist") so deleting the last Positions tile can't make the next launch resurrect the lots as positions.</summary>
    public bool MigratedLegacy { get; set; }

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "flux_positions.json");

    public static PositionBook Load(string dataRoot)
    {
        string path = FilePath(dataRoot);
        if (!File.Exists(path)) return new PositionBook();
        // A file containing just "null" deserializes to null and is treated as an empty book.
        // Malformed JSON throws to the caller.
        var book = JsonSerializer.Deserialize<PositionBook>(File.ReadAllText(path), Json);
        return book ?? new PositionBook();
    }

    public void Save(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        string path = FilePath(dataRoot);
        // The book is written to a temporary file and then moved over the real one, so a crash
        // mid-write leaves the previous file intact instead of a truncated one.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
        File.Move(tmp, path, overwrite: true);
    }

    // ----- lifecycle -----

    public Position Add(Position p)
    {
        // Validation runs before the number is taken, so a rejected position doesn't consume a
        // NextNumber.
        Validate(p);
        p.Ticker = NormalizeTicker(p);
        p.Number = NextNumber++;
        if (p.OpenedAt == default) p.OpenedAt = DateTimeOffset.Now;
        Positions.Add(p);
        return p;
    }

    public void Update(Position edited)
    {
        Validate(edited);
        // Matching is by Id, so Number and position in the list are preserved across edits.
        int i = Positions.FindIndex(x => x.Id == edited.Id);
        if (i < 0) throw new InvalidOperationException("Position not found.");
        edited.Ticker = NormalizeTicker(edited);
        // RealizedPnl is recomputed from the edited inputs, which overwrites any imported or
        // previously stored value for a closed position.
        if (!edited.IsOpen && edited.ClosePrice is { } cp)
            edited.RealizedPnl = PositionMath.PnlAt(edited, cp); // keep close-derived P&L coherent on edit
        Positions[i] = edited;
    }

    public Position Duplicate(string id)
    {
        // The copy goes through Add, so it is validated again and gets a new Number.
        var src = Positions.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("Position not found.");
        var copy = src.CloneAsNew();
        copy.OpenedAt = DateTimeOffset.Now;   // the duplicate is opened now: fresh open date, no carried entry snapshot
        copy.EntryState = null;
        return Add(copy);
    }

    /// <summary>Closes a position out at <paramref name="closePrice"/> (per unit — an option's premium, else the
    /// underlying's price). Realized P&amp;L is recorded → the Trades "Realized" stat. Returns that P&amp;L.</summary>
    public decimal Close(string id, decimal closePrice, DateTimeOffset closedAt, CardState? exitState = null)
    {
        var p = Positions.FirstOrDefault(x => x.Id == id) ?? throw new InvalidOperationException("Position not found.");
        if (!p.IsOpen) throw new InvalidOperationException($"Position #{p.Number} is already closed.");
        // Options may close at 0 (expired worthless); everything else needs a positive price.
        if (closePrice < 0m || (!Strategies.IsOption(p.Strategy) && closePrice == 0m))
            throw new ArgumentOutOfRangeException(nameof(closePrice), "Closing price must be positive (options may close at 0).");
        // Allow a one-day slack for timezone/date-only skew.
        if (closedAt < p.OpenedAt.AddDays(-1))
            throw new ArgumentOutOfRangeException(nameof(closedAt), "Closing date is before the position was opened.");
        p.Status = PositionStatus.Closed;
        p.ClosePrice = closePrice;
        p.ClosedAt = closedAt;
        p.ExitState = exitState;
        // This is computed after ClosePrice and Status are set. Value reads RealizedPnl first for
        // closed positions.
        p.RealizedPnl = PositionMath.PnlAt(p, closePrice);
        return p.RealizedPnl.Value;
    }

    public void Delete(string id) => Positions.RemoveAll(x => x.Id == id);

    /// <summary>Crypto tickers always persist QUOTED (BTC → BTC-USD) so resolution never has to re-derive the quote.
    /// Non-crypto positions carry no fee, so any stray fee is cleared.</summary>
    private static string NormalizeTicker(Position p)
    {
        // The fee is cleared here, on save, and not in Validate. A non-crypto position with a fee
        // still passes validation and only loses the fee when normalized.
        if (!Strategies.IsCrypto(p.Strategy))
        {
            p.Fee = null;
            return p.Ticker.Trim().ToUpperInvariant();
        }
        // Validate has already required that Normalize succeeds for crypto, so the fallback only
        // matters for callers that skip Validate.
        return CryptoAsset.Normalize(p.Ticker) ?? p.Ticker.Trim().ToUpperInvariant();
    }

    /// <summary>Entry validation: rejects impossible/ambiguous inputs at the source (coins allow up to 8 decimals;
    /// a buy-put needs a positive whole contract count, a strike, and an expiration; fee is crypto-only).</summary>
    public static void Validate(Position p)
    {
        if (string.IsNullOrWhiteSpace(p.Ticker))
            throw new ArgumentException("Ticker is required.");
        if (p.Quantity <= 0m)
            throw new ArgumentException($"{Strategies.QuantityLabel(p.Strategy)} must be greater than 0.");
        if (Strategies.IsCrypto(p.Strategy))
        {
            if (CryptoAsset.Normalize(p.Ticker) is null)
                throw new ArgumentException("Enter a coin like BTC or BTC-USD.");
            // For example, 0.123456789 rounds to 0.12345679 and is rejected.
            if (Math.Round(p.Quantity, 8) != p.Quantity)
                throw new ArgumentException("Coins can have up to 8 decimals.");
            if (p.Fee is { } fee && fee < 0m)
                throw new ArgumentException("Fee can't be negative.");
        }
        if (Strategies.IsOption(p.Strategy))
        {
            // A put with no strike also fails the check below, because "is not > 0m" treats null
            // as missing.
            if (p.Quantity != decimal.Truncate(p.Quantity))
                throw new ArgumentException("Contracts must be a whole number.");
            if (p.Strike is not > 0m)
                throw new ArgumentException("Strike price is required for Buy Put.");
            if (p.Expiration is null)
                throw new ArgumentException("Expiration date is required for Buy Put.");
            if (p.EntryPrice <= 0m)
                throw new ArgumentException("Premium paid must be greater than 0.");
            if (p.OptionMark is < 0m)
                throw new ArgumentException("Current option price can't be negative.");
        }
        else if (p.EntryPrice <= 0m)
            throw new ArgumentException("Entry price must be greater than 0.");
    }

    /// <summary>
    /// One-time carry-over of <see cref="TradeBook"/> lots into Positions as long-stock positions so no 1.x history is
    /// lost. Idempotent: tracked by <see cref="MigratedLegacy"/>, and a migrated lot is recognized by its stored
    /// <c>LegacyLotId</c>. Leaves <c>flux_trades.json</c> untouched.
    /// </summary>
    public int MigrateFrom(TradeBook legacy)
    {
        // The flag is checked before the per-lot Id check, so lots added to the TradeBook after
        // the first run are never imported.
        if (MigratedLegacy) return 0; // ran once: deleting the last tile afterwards must NOT resurrect the lots
        int added = 0;
        // Lots are ordered by buy time so imported positions get numbers in chronological order.
        foreach (var lot in legacy.Lots.OrderBy(l => l.BuyTime))
        {
            if (Positions.Any(p => p.LegacyLotId == lot.Id)) continue; // already carried over
            if (lot.Shares <= 0m || lot.BuyPrice <= 0m) continue;      // nothing meaningful to represent

            var p = new Position
            {
                Ticker = lot.Ticker,
                Strategy = TradeStrategy.LongStock,
                Quantity = lot.Shares,
                EntryPrice = lot.BuyPrice,
                Target = lot.Target,
                OpenedAt = lot.BuyTime,
                EntryState = lot.BuyState,
                LegacyLotId = lot.Id,
                Notes = "Imported from Trades",
            };
            // Add validates, normalizes and numbers the position while it is still open. The
            // closing fields are applied afterwards so they bypass Close's date and price checks.
            Add(p);
            if (lot.IsClosed && lot.SellPrice is { } sp)
            {
                p.Status = PositionStatus.Closed;
                p.ClosePrice = sp;
                p.ClosedAt = lot.SellTime;
                p.ExitState = lot.SellState;
                // The lot's own P&L is kept when present, so it may differ from what the entry and
                // sell prices would give.
                p.RealizedPnl = lot.Pnl ?? PositionMath.PnlAt(p, sp);
            }
            added++;
        }
        MigratedLegacy = true;
        return added;
    }
}
