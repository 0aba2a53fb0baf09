namespace JalteTo.Core.Market;

/// <summary>
/// A custom trading setup the user defines from converged indicator
/// conditions. Every indicator still builds and publishes its own values;
/// a setup window is just a set of conditions and a timeframe.
/// </summary>
public sealed class SetupDefinition
{
    /// <summary>
    /// An 8-hex-character prefix of a fresh GUID. Collisions are unlikely but not ruled out by this
    /// code.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "";
    public string? Glyph { get; set; }
    public string? Color { get; set; }
    /// <summary>Condition ids the trigger requires (all must converge).</summary>
    public List<string> Conditions { get; set; } = [];
    /// <summary>The side a confirmed trigger counts for.</summary>
    public SetupDirection Direction { get; set; }

    /// <summary>Expected move target used by the evaluation backtest —
    /// percent of the trigger the setup expects Direction to reach before
    /// the window ends. 0 = off.</summary>
    public decimal ExpectedMovePct { get; set; }
    /// <summary>The failure threshold — percent of the trigger the market
    /// moves AGAINST the setup's direction to INVALIDATE it: an Up setup
    /// fails below the trigger, a Down setup above it. 0 = off.</summary>
    public decimal FailurePct { get; set; }
    /// <summary>
    /// The default matches the "1 Hour" fallback used by SetupEvaluation.Label.
    /// </summary>
    public SetupEvalPeriod EvaluationPeriod { get; set; } = SetupEvalPeriod.Hour1;
    public bool Active { get; set; } = true;

    /// <summary>Minutes to sit out after this setup fires before it can fire
    /// again — a per-setup override of the book's value; null = the setup
    /// takes the book-wide value.</summary>
    public int? CooldownMinutes { get; set; }

    /// <summary>Per-setup WINDOW start/stop (HH:mm Eastern) — a per-setup
    /// override of the book's window. Null/blank = the setup follows the
    /// book's window. See <see cref="Market.SetupSchedule"/>.</summary>
    public string? StartTime { get; set; }
    /// <summary>
    /// A stop later than the book's is clamped by SetupSchedule.Stop, so saving one here has no
    /// effect past the book's stop.
    /// </summary>
    public string? StopTime { get; set; }

    /// <summary>Per-setup bull/bear market gate — null = no gate.</summary>
    public MarketFilter? Market { get; set; }

    /// <summary>Per-setup market cycle gate — null = no gate.</summary>
    public CycleFilter? Cycle { get; set; }

    /// <summary>Minimum cycle threshold for this setup, default 70.</summary>
    public int CycleMin { get; set; } = 70;
}
