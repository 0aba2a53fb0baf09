/*
 * Immutable result of a move evaluation: label, projected percent, score and display fields.
 */
namespace JalteTo.Core.Files;

public readonly record struct PredictedMoveResult(
    string Label,
    decimal ProjectedPct,
    decimal Score,
    string Slot,
    string Glyph,
    string Color);
