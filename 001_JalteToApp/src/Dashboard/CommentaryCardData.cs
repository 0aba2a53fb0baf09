using System.Collections.Generic;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

/// <summary>One candidate's facts for a commentary card — the ticker, name, price, day change,
/// the close line, the chips, listing age, cycle verdict and the setup's name and status.
/// Null where the market never priced the field.</summary>
public sealed record CommentaryCardData(
    string Ticker,
    string Name,
    decimal? Price,
    decimal? ChangePct,
    IReadOnlyList<decimal> Closes,
    IReadOnlyList<string> Chips,
    int? NewListingDay,
    CycleVerdict Cycle,
    string SetupName,
    string SetupStatus);
