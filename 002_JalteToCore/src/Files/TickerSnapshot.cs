/*
 * Holds one ticker's values as immutable init-only properties, set by whoever builds the snapshot.
 * Most numbers are nullable, so an absent value stays distinct from zero. Its one method,
 * PrevCloseAt, hands the stored close fields to DailyMath along with a time supplied by the
 * caller. The small AnalysisRow, CorrelationRow and FileIcon types serve as dictionary values and
 * property types.
 */
using JalteTo.Core.Historical;

namespace JalteTo.Core.Files;

/// <summary>
/// Foto de um único ticker, montada a partir dos arquivos da pasta do dia.
/// </summary>
public sealed class TickerSnapshot
{
    public string Ticker { get; init; } = "";
    /// <summary>
    /// A pasta do dia de onde os campos vieram.
    /// </summary>
    public string? DayFolder { get; init; }

    public decimal? PrevClose { get; init; }

    public decimal? DailyClose { get; init; }

    /// <summary>Data (Eastern) do candle daily em DailyClose, se informado no CSV.</summary>
    public DateOnly? DailyCloseDate { get; init; }

    /// <summary>
    /// The result is not cached: each call passes the three stored fields and easternNow to
    /// DailyMath.PrevCloseForSession.
    /// </summary>
    public decimal? PrevCloseAt(DateTimeOffset easternNow) =>
        DailyMath.PrevCloseForSession(PrevClose, DailyClose, DailyCloseDate, easternNow);

    public decimal? Sma20 { get; init; }
    public decimal? Sma200 { get; init; }

    public decimal? FreqS1 { get; init; }
    public decimal? FreqS2 { get; init; }
    public decimal? FibFreq { get; init; }

    public string? SectorRsColor { get; init; }
    public decimal? SectorRsValue { get; init; }
    public string? SectorIndustry { get; init; }

    public decimal? Rsi { get; init; }
    /// <summary>
    /// Defaults to an empty array, so code reading a snapshot that never set it can enumerate
    /// without a null check.
    /// </summary>
    public IReadOnlyList<decimal> RecentHighs { get; init; } = Array.Empty<decimal>();
    public decimal? RsiPrev { get; init; }
    /// <summary>
    /// Not nullable, so an unset count reads as 0.
    /// </summary>
    public int RsiCount { get; init; }

    public decimal? Vah { get; init; }
    public decimal? Val { get; init; }
    public decimal? Poc { get; init; }

    public decimal? LastPrice { get; init; }
    public string? LastSource { get; init; }

    public decimal? PriceTarget { get; init; }
    public bool Favorite { get; init; }

    public PatternPills Pattern { get; init; } = PatternPills.Idle;

    /// <summary>
    /// The default dictionary ignores key case; a dictionary supplied in an initializer keeps its
    /// own comparer instead.
    /// </summary>
    public IReadOnlyDictionary<string, string> Ratings { get; init; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public decimal? WilliamsR { get; init; }
    public decimal? Atr { get; init; }
    public decimal? Vwap { get; init; }
    public decimal? RelVolume { get; init; }

    public FileIcon? DailyMove { get; init; }
    public FileIcon? News { get; init; }
    public FileIcon? Split { get; init; }
    public bool UpcomingEarnings { get; init; }

    public DateTime? WeeklyAt { get; init; }
    public string? WeeklyFile { get; init; }
    public DateTime? DailyAt { get; init; }
    public string? DailyFile { get; init; }

    public DateOnly? EarningsDate { get; init; }
    public string? EarningsWhen { get; init; }
    public string? EarningsEps { get; init; }
    public DateTime? EarningsAt { get; init; }
    public string? EarningsFile { get; init; }

    public DateTime? TargetAt { get; init; }
    public string? TargetFile { get; init; }

    public DateTime? IndicatorsAt { get; init; }
    public string? IndicatorsFile { get; init; }

    public DateTime? ProfileAt { get; init; }
    public string? ProfileFile { get; init; }

    public DateTime? HistoricalAt { get; init; }
    public JalteTo.Core.Market.NewListingInfo? NewListing { get; init; }
    public JalteTo.Core.Market.CycleInfo? Cycle { get; init; }
    public string? HistoricalFile { get; init; }

    /// <summary>
    /// Same default as Ratings: empty and case-insensitive until an initializer replaces it.
    /// </summary>
    public IReadOnlyDictionary<string, AnalysisRow> Analysis { get; init; }
        = new Dictionary<string, AnalysisRow>(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, CorrelationRow> Correlations { get; init; }
        = new Dictionary<string, CorrelationRow>(StringComparer.OrdinalIgnoreCase);

    public string DataRoot { get; init; } = "";
}

/// <summary>
/// A record struct, so two icons compare equal when glyph, color and reason all match;
/// default(FileIcon) has all three strings null.
/// </summary>
public readonly record struct FileIcon(string Glyph, string Color, string Reason);

/// <summary>
/// Plain holder with every field kept as a string, so no number parsing happens here; Id defaults
/// to "" and the rest to null.
/// </summary>
public sealed class CorrelationRow
{
    public string Id { get; init; } = "";
    public string? Metric { get; init; }
    public string? Value { get; init; }
    public string? Color { get; init; }
}

/// <summary>
/// Same shape as CorrelationRow plus rating and trend fields; nothing here validates or parses the
/// values.
/// </summary>
public sealed class AnalysisRow
{
    public string Id { get; init; } = "";
    public string? Metric { get; init; }
    public string? Value { get; init; }
    public string? Rating { get; init; }
    public string? BasicRating { get; init; }
    public string? Trend { get; init; }
    public string? VsIndustry { get; init; }
}
