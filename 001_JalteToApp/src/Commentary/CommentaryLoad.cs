// Health snapshot for Flux's own voice — the engine's measured
// load, not the machine's, built by the vm on demand (GetLoad) so Flux can speak
// about its own health and the strip can show it honestly, placebo-free.
using System.Collections.Generic;

namespace JalteTo.App.Commentary;

/// <summary>Flux's measured load, as the strip / "Flux, how's your health?" sees it.</summary>
public sealed record CommentaryLoad(
    bool Running, string Mode,
    double TickAvgMs, double TickMaxMs, double UiPct, IReadOnlyList<double> TickSeries,
    int Queue, int WorkWaiting, double WorkBusyPct,
    double VoiceAvgSec, int VoiceFallbacks,
    int Lines, int Pages, double MessagesPerMin,
    int LlmRequests, double LlmAvgSec, int LlmFails,
    IReadOnlyList<(string Name, double Pct, long Mb)> Helpers, bool SteppedDown, long ManagedBytes);
