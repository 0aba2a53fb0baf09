/*
 * Converts between a live ConvergenceRun and a plain, settable record whose list- and
 * dictionary-shaped state suits JSON. From copies every field and puts the collections into new
 * ones, turning each Seen set into a list. ToRun does the reverse and maps a blank Market to null.
 * Before returning, it turns a Miss whose stored numbers look timed out into TimedOut.
 */
namespace JalteTo.Core.Market;

public sealed class ConvergenceRunRecord
{
    public string Ticker { get; set; } = "";
    public string CubeId { get; set; } = "";
    public ConvergencePhase Phase { get; set; }
    public ConvergenceStatus Status { get; set; }
    public DateTimeOffset? L1At { get; set; }
    public int Step { get; set; }
    public Dictionary<int, DateTimeOffset> SetMet { get; set; } = new();
    /// <summary>
    /// Stored as lists; ToRun rebuilds each as a case-insensitive set, so entries that differ only
    /// in case merge into one on load.
    /// </summary>
    public Dictionary<int, List<string>> Seen { get; set; } = new();
    public DateTimeOffset? ExpiredAt { get; set; }
    public decimal? TriggerPrice { get; set; }
    public DateTimeOffset? TriggerAt { get; set; }
    public decimal? Target { get; set; }
    public decimal? Target2 { get; set; }
    public decimal? FailPrice { get; set; }
    public DateTimeOffset? Deadline { get; set; }
    public DateTimeOffset? ResultAt { get; set; }
    public decimal? MovePct { get; set; }
    public decimal? LastPrice { get; set; }
    public List<ConvergenceMark> Marks { get; set; } = new();
    public string? Market { get; set; }
    public int? Cycle { get; set; }
    public bool? CycleAgainst { get; set; }

    /// <summary>
    /// Each call builds new outer collections, so later changes to the run's SetMet, Seen lists or
    /// Marks list don't alter the record.
    /// </summary>
    public static ConvergenceRunRecord From(ConvergenceRun r) => new()
    {
        Ticker = r.Ticker, CubeId = r.CubeId, Phase = r.Phase, Status = r.Status,
        L1At = r.L1At, Step = r.Step,
        SetMet = new Dictionary<int, DateTimeOffset>(r.SetMet),
        Seen = r.Seen.ToDictionary(p => p.Key, p => p.Value.ToList()),
        ExpiredAt = r.ExpiredAt, TriggerPrice = r.TriggerPrice, TriggerAt = r.TriggerAt,
        Target = r.Target, Target2 = r.Target2, FailPrice = r.FailPrice, Deadline = r.Deadline,
        ResultAt = r.ResultAt, MovePct = r.MovePct, LastPrice = r.LastPrice,
        Marks = r.Marks.ToList(),
        Market = r.Market,
        Cycle = r.Cycle, CycleAgainst = r.CycleAgainst,
    };

    public ConvergenceRun ToRun()
    {
        // SetMet, Marks and Seen are not set here; they are filled into the new run's own
        // collections after the status check.
        var run = new ConvergenceRun
        {
            Ticker = Ticker, CubeId = CubeId, Phase = Phase, Status = Status,
            L1At = L1At, Step = Step,
            ExpiredAt = ExpiredAt, TriggerPrice = TriggerPrice, TriggerAt = TriggerAt,
            Target = Target, Target2 = Target2, FailPrice = FailPrice, Deadline = Deadline,
            ResultAt = ResultAt, MovePct = MovePct, LastPrice = LastPrice,
            Market = string.IsNullOrWhiteSpace(Market) ? null : Market,
            Cycle = Cycle, CycleAgainst = CycleAgainst,
        };
        // If a run stayed open past its deadline across a restart, the next Track()
        // call resolves it as TimedOut - but only if that call happens BEFORE
        // Due/NextEventAt(RunDue) see this run as already settled. Resolve it here,
        // at load, so the phase is right regardless of who asks first.
        if (run.Status == ConvergenceStatus.Miss
            && ConvergenceRun.LooksTimedOut(ResultAt, Deadline, TriggerPrice, Target, FailPrice, MovePct))
        {
            run.Status = ConvergenceStatus.TimedOut;
        }
        // Null collections, as a deserializer may leave them, count as empty; each entry is
        // written into the run's dictionary by key.
        foreach (var m in SetMet ?? new()) { var (k, v) = m; run.SetMet[k] = v; }
        run.Marks.AddRange(Marks ?? new List<ConvergenceMark>());
        // A null list under a key gives an empty set, so the key itself is still restored.
        foreach (var s in Seen ?? new()) { var (k, v) = s; run.Seen[k] = new HashSet<string>(v ?? new List<string>(), StringComparer.OrdinalIgnoreCase); }
        return run;
    }
}
