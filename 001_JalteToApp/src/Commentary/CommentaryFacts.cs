/*
 * Immutable snapshot of a ticker's optional price figures and a read-only set of signal strings.
 */
using System.Collections.Generic;

namespace JalteTo.App.Commentary;

public sealed record CommentaryFacts(
    string Ticker,
    decimal? Price,
    decimal? Vwap,
    decimal? High,
    decimal? Low,
    decimal? ChangePct,
    IReadOnlySet<string> Signals);
