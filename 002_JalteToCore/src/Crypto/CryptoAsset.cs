using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace JalteTo.Core.Crypto;

/// <summary>
/// The crypto universe: USD spot pairs, written "BTC-USD".
/// </summary>
public static class CryptoAsset
{
    public const string Btc = "BTC-USD";
    public const string FolderName = "Crypto";

    /// <summary>High-volatility meme coins, by base symbol.</summary>
    public static readonly HashSet<string> MemeBases = new(StringComparer.OrdinalIgnoreCase)
    {
        "DOGE", "SHIB", "PEPE", "BONK", "WIF", "FLOKI", "POPCAT", "MOG", "PENGU", "BRETT", "TURBO", "MEW", "TRUMP", "FARTCOIN", "SPX",
    };

    /// <summary>
    /// The product is reduced to its base first, so "doge-usd", "DOGE" and "DOGE-USD" all match.
    /// </summary>
    public static bool IsMeme(string product) => MemeBases.Contains(Base(product));

    /// <summary>
    /// Normalizes "sol", "BTC/USD", "btc-usd" -> "SOL-USD", "BTC-USD".
    /// Only the USD quote is accepted.
    /// </summary>
    public static string? Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A leading "$" is stripped and "/" or "_" become "-", so "$sol", "SOL/USD" and "sol_usd"
        // all split into the same parts.
        var parts = text.Trim().TrimStart('$').ToUpperInvariant()
                                .Replace('/', '-').Replace('_', '-')
                                .Split('-', StringSplitOptions.RemoveEmptyEntries);
        // More than two parts, as in "A-B-C", is rejected rather than guessed at.
        if (parts.Length == 0 || parts.Length > 2) return null;

        var b = parts[0];
        // A bare base is taken as USD: "SOL" passes, while "SOL-EUR" returns null.
        if ((parts.Length == 2 ? parts[1] : "USD") != "USD") return null;   // only the USD quote is served
        // The base must be 2 to 10 letters or digits; "X" and anything with punctuation fail.
        if (b.Length < 2 || b.Length > 10 || !b.All(char.IsLetterOrDigit)) return null;
        return b + "-USD";
    }

    /// <summary>"BTC-USD" -> "BTC". Pure.</summary>
    public static string Base(string product)
    {
        var p = (product ?? "").Trim().ToUpperInvariant();
        var dash = p.IndexOf('-');
        // Text with no dash, or one starting with a dash, is returned whole after trimming and
        // upper-casing, and null gives "".
        return dash > 0 ? p[..dash] : p;
    }

    /// <summary>The asset name for the UI ("BTC" -> "Bitcoin"); unknown symbols fall back to the ticker.</summary>
    public static string NameOf(string product)
    {
        var b = Base(product);
        // This is a linear scan of a 20-entry table with an exact, case-sensitive match; Base has
        // already upper-cased the symbol.
        foreach (var (sym, name) in Popular) if (sym == b) return name;
        return b;
    }

    public static readonly (string Symbol, string Name)[] Popular =
    [
        ("BTC", "Bitcoin"), ("ETH", "Ethereum"), ("SOL", "Solana"), ("XRP", "XRP"), ("DOGE", "Dogecoin"),
        ("ADA", "Cardano"), ("AVAX", "Avalanche"), ("LINK", "Chainlink"), ("LTC", "Litecoin"), ("BCH", "Bitcoin Cash"),
        ("DOT", "Polkadot"), ("SHIB", "Shiba Inu"), ("UNI", "Uniswap"), ("XLM", "Stellar"), ("AAVE", "Aave"),
        ("NEAR", "NEAR"), ("ATOM", "Cosmos"), ("HBAR", "Hedera"), ("SUI", "Sui"), ("APT", "Aptos"),
    ];

    /// <summary>"BTC-USD" -> "BTC/USD" — Alpaca's crypto symbol format, which the latest-trades endpoint keys its response by.</summary>
    public static string AlpacaSymbol(string product) => Base(product) + "/USD";

    /// <summary>"BTC-USD" -> "BTC-USD" — Yahoo's crypto symbol format.</summary>
    public static string YahooSymbol(string product) => Base(product) + "-USD";

    /// <summary>{dataRoot}/Crypto.</summary>
    public static string Root(string dataRoot) => Path.Combine(dataRoot, FolderName);

    /// <summary>{dataRoot}/Crypto/BTC-USD.</summary>
    public static string Folder(string dataRoot, string product)
        => Path.Combine(Root(dataRoot), product.Trim().ToUpperInvariant());

    /// <summary>Price text: 2 decimals from $1, 4 decimals from $0.01, 8 decimals below.</summary>
    public static string Money(decimal price) => price switch
    {
        >= 1m      => price.ToString("$#,##0.00", System.Globalization.CultureInfo.InvariantCulture),
        >= 0.01m   => price.ToString("$0.0000", System.Globalization.CultureInfo.InvariantCulture),
        _          => price.ToString("$0.00000000", System.Globalization.CultureInfo.InvariantCulture),
    };
}

/// <summary>
/// A coin's reference levels, saved per coin as levels.json.
/// </summary>
public sealed class CryptoLevels
{
    public decimal? Vah { get; set; }
    public decimal? Val { get; set; }
    public decimal? Poc { get; set; }

    public decimal? FreqS1 { get; set; }
    public decimal? FreqS2 { get; set; }
    public decimal? FibFreq { get; set; }
    public DateTimeOffset BuiltAt { get; set; }

    /// <summary>{dataRoot}/Crypto/BTC-USD/levels.json</summary>
    public static string PathFor(string dataRoot, string product)
        => Path.Combine(CryptoAsset.Folder(dataRoot, product), "levels.json");

    /// <summary>
    /// Returns null when the file is absent, unreadable or damaged, so callers cannot tell a
    /// missing file from a broken one.
    /// </summary>
    public static CryptoLevels? Load(string dataRoot, string product)
    {
        try
        {
            var path = PathFor(dataRoot, product);
            // A file holding JSON null also deserializes to null here.
            return File.Exists(path) ? JsonSerializer.Deserialize<CryptoLevels>(File.ReadAllText(path), Json) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    public void Save(string dataRoot, string product)
    {
        var path = PathFor(dataRoot, product);
        // The coin folder is created on demand; the write replaces any existing file whole.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    /// <summary>
    /// The camel-case naming makes the file keys "vah", "freqS1" and so on, so renaming a property
    /// changes the file format and leaves old files unread for that field.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}

/// <summary>
/// Record of the last daily crypto build run. Until the first run lands, LastRun is null.
/// </summary>
public sealed class CryptoBuildLog
{
    public DateTimeOffset? LastRun { get; set; }
    public List<string> Coins { get; set; } = new();
    public bool Ok { get; set; }
    public string? Message { get; set; }

    /// <summary>{dataRoot}/Crypto/daily_build.json</summary>
    public static string PathFor(string dataRoot) => Path.Combine(CryptoAsset.Root(dataRoot), "daily_build.json");

    /// <summary>A default value (LastRun null) when the file is absent or damaged.</summary>
    public static CryptoBuildLog Load(string dataRoot)
    {
        try
        {
            var path = PathFor(dataRoot);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<CryptoBuildLog>(File.ReadAllText(path), Json) ?? new CryptoBuildLog()
                : new CryptoBuildLog();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return new CryptoBuildLog(); }
    }

    public void Save(string dataRoot)
    {
        var path = PathFor(dataRoot);
        // This creates the Crypto root if it is absent, so the first save works on a fresh data
        // root.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}

/// <summary>Whether the daily crypto build is due, and how the last run went.</summary>
public readonly record struct CryptoBuildDue(bool Due, DateTimeOffset DueSince, DateTimeOffset? LastRun, int MissingCoins, string? LastMessage, bool LastOk);

/// <summary>The outcome of one daily crypto build run.</summary>
public sealed record CryptoBuildResult(int Built, int Failed, int Pruned, string Message);
