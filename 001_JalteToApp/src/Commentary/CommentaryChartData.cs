/*
 * Immutable chart input: a ticker, Daily and Today bar lists, optional price levels, an optional
 * score with an up flag and label, and three text fields.
 */
using System.Collections.Generic;

namespace JalteTo.App.Commentary;

/// <summary>
/// Value-type record; V defaults to 0 when omitted, while Vwap stays nullable and has no default.
/// </summary>
public readonly record struct CommentaryChartBar(
    long T,
    decimal O,
    decimal H,
    decimal L,
    decimal C,
    decimal? Vwap,
    decimal V = 0)
{
    /// <summary>The bar's time, as <see cref="T"/> holds it.</summary>
    public long Time => T;
}

public sealed record CommentaryChartData(
    string Ticker,
    IReadOnlyList<CommentaryChartBar> Daily,
    IReadOnlyList<CommentaryChartBar> Today,
    decimal? PrevClose,
    decimal? ZoneLow,
    decimal? ZoneHigh,
    decimal? HigherLow,
    decimal? LowerHigh,
    int? Score,
    bool ScoreUp,
    string ScoreLabel,
    string Months,
    string Weeks,
    string Days);
