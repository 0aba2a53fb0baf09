/*
 * Immutable report records that turn raw outcome counts into display figures. A cube's totals are
 * split into progression and cascade parts by subtracting the cascade counts. Each part's rate and
 * verdict line are computed on every read. Day summaries turn hit and resolved counts into
 * percentages.
 */
using System.Globalization;

namespace JalteTo.Core.Reports;

public sealed record CubeStat(string Name, string Glyph, int L1, int L2, int Triggered, int Hits, int Misses, int Expired, int Open, decimal AvgMove, string Verdict,
    int Progressions = 0, int Cascades = 0, int CascadeHits = 0, int CascadeMisses = 0, int CascadeExpired = 0, decimal ProgressionAvgMove = 0m)
{
    public int ProgressionFinished => ProgressionHits + ProgressionMisses + ProgressionExpired;

    /// <summary>
    /// The cascade counts are treated as part of the totals. For example, Hits 10 with CascadeHits
    /// 4 gives 6.
    /// </summary>
    public int ProgressionHits => Hits - CascadeHits;

    public int ProgressionMisses => Misses - CascadeMisses;

    public int ProgressionExpired => Expired - CascadeExpired;

    /// <summary>
    /// Expired outcomes are left out of the denominator. With no hits or misses this is null, so
    /// Line prints a dash. For example, 3 hits and 1 miss give 75.
    /// </summary>
    public decimal? ProgressionRate =>
        ProgressionHits + ProgressionMisses == 0 ? null : (decimal)ProgressionHits / (ProgressionHits + ProgressionMisses) * 100m;

    public decimal? CascadeRate => CascadeHits + CascadeMisses == 0 ? null : (decimal)CascadeHits / (CascadeHits + CascadeMisses) * 100m;

    /// <summary>The verdict line—<c>N · W HIT / L MISS / X EXP · P%</c>.</summary>
    public static string Line(int count, int hits, int misses, int expired, decimal? rate) =>
        $"{count.ToString(CultureInfo.InvariantCulture)} · {hits} HIT / {misses} MISS / {expired} EXP · {(rate is { } r ? r.ToString("0", CultureInfo.InvariantCulture) + "%" : "—")}";

    public string ProgressionLine => Line(Progressions, ProgressionHits, ProgressionMisses, ProgressionExpired, ProgressionRate);

    public string CascadeLine => Line(Cascades, CascadeHits, CascadeMisses, CascadeExpired, CascadeRate);
}

public sealed record ReportDaySummary(
    DateOnly Day,
    int Setups,
    int Resolved,
    int Hits,
    int CubeHits,
    int CubeResolved,
    int OpenRows,
    bool Saved,
    int Expired = 0,
    int CubeExpired = 0)
{
    /// <summary>
    /// An empty day gives 0 rather than null, unlike the cube rates.
    /// </summary>
    public decimal HitRate => Resolved == 0 ? 0m : (decimal)Hits / Resolved * 100m;

    public decimal CubeHitRate => CubeResolved == 0 ? 0m : (decimal)CubeHits / CubeResolved * 100m;
}
