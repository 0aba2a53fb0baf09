using JalteTo.Core.Market;

namespace JalteTo.Core.Reports;

/// <summary>One fired setup of the day, as read from setups_session_yyyyMMdd.json. Status is
/// "hit", "miss", "exp" or the tracker's open status; settling at the close sets Status,
/// Stopped, RealizedPct and ClosedOut.</summary>
public sealed class ReportSetupRow
{
    public string Name { get; set; } = "";
    public string SetupId { get; set; } = "";
    public string Glyph { get; set; } = "";
    public string Ticker { get; set; } = "";
    public bool Up { get; set; } = true;
    /// <summary>"up", "down" or "neutral".</summary>
    public string Direction { get; set; } = "up";
    public decimal ExpectedPct { get; set; }
    public string Period { get; set; } = "";
    public string Status { get; set; } = "";
    public bool Stopped { get; set; }
    /// <summary>Price change from the trigger, in percent (not signed by direction).</summary>
    public decimal? RealizedPct { get; set; }
    public decimal TriggerPrice { get; set; }
    public decimal? FailPrice { get; set; }
    public DateTimeOffset TriggeredAt { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }
    public DateTimeOffset? Deadline { get; set; }
    public bool Open { get; set; }
    /// <summary>"up" or "down": the market's direction at the trigger.</summary>
    public string? Market { get; set; }
    public int? Cycle { get; set; }
    public bool? CycleAgainst { get; set; }
    public decimal? BestPct { get; set; }
    public decimal? LongBestPct { get; set; }
    /// <summary>Settled from the closing price rather than by the tracker.</summary>
    public bool ClosedOut { get; set; }

    /// <summary>The move in the setup's favour: the realized move for up, its negative for down,
    /// its size for neutral; 0 while there is none.</summary>
    public decimal DirMove => RealizedPct is not { } r ? 0m
        : Direction == "down" ? -r : Direction == "neutral" ? Math.Abs(r) : r;
}

/// <summary>One convergence cube run of the day, as read from convergence_session_yyyyMMdd.json.
/// Status is "hit", "miss", "exp", "wait" or "pin".</summary>
public sealed class ReportCubeRun
{
    public string Ticker { get; set; } = "";
    public string CubeId { get; set; } = "";
    public string Status { get; set; } = "";
    public string Phase { get; set; } = "";
    public decimal? MovePct { get; set; }
    public decimal? TriggerPrice { get; set; }
    public decimal? Target { get; set; }
    public decimal? FailPrice { get; set; }
    /// <summary>The L3 trigger (the pin).</summary>
    public DateTimeOffset? TriggerAt { get; set; }
    public DateTimeOffset? Deadline { get; set; }
    public DateTimeOffset? ResultAt { get; set; }
    public DateTimeOffset? L1At { get; set; }
    public string? Market { get; set; }
    public int? Cycle { get; set; }
    public bool? CycleAgainst { get; set; }
    public bool ClosedOut { get; set; }

    /// <summary>L1 to L3 inside <see cref="ConvergenceRun.CascadeSeconds"/>: a startup cascade
    /// (the conditions were already true), not a progression built on the tape.</summary>
    public bool IsCascade => ConvergenceRun.Cascade(L1At, TriggerAt);

    /// <summary>The run climbed the whole ladder to its L3 trigger.</summary>
    public bool Completed => TriggerAt.HasValue || Status is "pin" or "hit" or "miss" or DailyReport.Exp;
}
