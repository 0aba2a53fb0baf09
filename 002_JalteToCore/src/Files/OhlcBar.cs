/*
 * Immutable price bar holding time, open, high, low, close, volume and an optional Vwap.
 */
using System;

namespace JalteTo.Core.Files;

public readonly record struct OhlcBar(
    DateTimeOffset Time,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    decimal Volume,
    decimal? Vwap = null);
