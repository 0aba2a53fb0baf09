using System.Globalization;
using System.Text;

namespace JalteTo.Core.Market;

/// <summary>One named moment in a run's life — pinned, stepped, hit, expired.</summary>
public sealed record ConvergenceEvent(
    DateTimeOffset At, string Ticker, string Cube, string Kind, string Text);

/// <summary>The per-(ticker, cube) runtime, stepped on every Core export. Owns start rules and
/// the step engine.</summary>
public sealed class ConvergenceTracker
{
    private readonly Dictionary<string, ConvergenceRun> _runs =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ConvergenceEvent> _log = new();
    private DateOnly _day;

    /// <summary>Signals present at the startup baseline, per ticker, captured with the first
    /// export that carries the ticker. While any of them stays true, only the other signals
    /// count as fresh. Cleared at the day boundary and when the baseline releases.</summary>
    private readonly Dictionary<string, HashSet<string>> _baseline =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Startup guard: baseline signals cannot start runs until a closed step has been
    /// followed by an open one, and no run starts for WarmUpMinutes after the first live
    /// evaluation. False only in tests and tools without an open-market guard.</summary>
    public bool StartupGuard { get; init; }

    /// <summary>True once an open step followed a closed one under the startup guard; fresh
    /// triggers may start levels. Reset with the other startup state.</summary>
    public bool BaselineReleased { get; private set; }

    public const int WarmUpMinutes = 3;
    private DateTimeOffset? _firstLiveAt;
    private bool _sawClosedStep, _sawOpenStep;

    /// <summary>When the warm-up ends; nothing starts levels before it. The clock starts at the
    /// first live evaluation.</summary>
    public DateTimeOffset? WarmUpUntil =>
        StartupGuard && _firstLiveAt is { } t ? t.AddMinutes(WarmUpMinutes) : null;

    /// <summary>
    /// Under the guard, no start is allowed before the first live evaluation has been seen.
    /// </summary>
    public bool WarmingUp(DateTimeOffset now) =>
        StartupGuard && (_firstLiveAt is not { } t || now < (WarmUpUntil ?? t));

    private static readonly IReadOnlySet<string> NoSignals =
        new HashSet<string>();

    private IReadOnlySet<string> FreshSignals(string ticker, IReadOnlySet<string> signals, bool releasing)
    {
        // On the release tick the baseline becomes an empty set, not removed, so the ticker is
        // never captured again.
        if (releasing)
        {
            // No ticker is frozen after the release.
            _baseline[ticker] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            return signals;
        }

        if (!_baseline.TryGetValue(ticker, out var captured))
        {
            // The first export for a ticker only records its baseline and returns nothing fresh,
            // so no level starts on that tick.
            _baseline[ticker] = new HashSet<string>(signals, StringComparer.OrdinalIgnoreCase);
            return NoSignals;
        }

        if (captured.Count == 0)
        {
            return signals;
        }

        // Baseline signals that have turned off stop counting as baseline; once every one has
        // dropped, the ticker is unfrozen for good because an empty set returns all signals.
        captured.RemoveWhere(id => !signals.Contains(id));
        return captured.Count == 0
            ? signals
            : new HashSet<string>(signals.Where(id => !captured.Contains(id)), StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyCollection<ConvergenceRun> Runs => _runs.Values;
    public IReadOnlyList<ConvergenceEvent> Log => _log;
    /// <summary>Bumped whenever the rendered state can change; the page skips redundant re-renders.</summary>
    public int Version { get; private set; }

    /// <summary>Rebuild the runner from the last persisted session after a crash/restart. Only a
    /// session for the current Eastern day is restored; runs without a ticker or cube are ignored.</summary>
    public void Restore(DateOnly easternDay, ConvergenceSession? session)
    {
        if (session is null ||
            session.Day != easternDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
        {
            return;
        }

        _day = easternDay;
        _runs.Clear();
        foreach (var record in session.Runs.Where(r =>
                     !string.IsNullOrWhiteSpace(r.Ticker) && !string.IsNullOrWhiteSpace(r.CubeId)))
        {
            _runs[record.Ticker + "|" + record.CubeId] = record.ToRun();
        }

        _log.Clear();
        _log.AddRange(session.Log);
        Version++;
    }

    // -- counting (display/scoring) ------------------------------------------------------

    /// <summary>Filled objects of a set currently in its window face. Accumulate adds the window's
    /// history for the run. Exposed so the UI scales with progress.</summary>
    public static int Hits(
        ConvergenceCube cube,
        ConvergenceRun run,
        int set,
        IReadOnlySet<string> active)
    {
        var s = cube.Sets[set];
        var now = s.Filled.Where(side => active.Contains(s.Face(side))).ToList();
        return cube.Counting == ConvergenceCounting.Accumulate && run.Seen.TryGetValue(set, out var seen)
            ? s.Filled.Count(side => seen.Contains(side) || now.Contains(side))
            : now.Count;
    }

    // -- the step engine ------------------------------------------------------------------

    /// <summary>One Core evaluation tick for the whole same-ET-day runner. Called once per
    /// export trigger. Warm-up blocks NEW STARTS only; runs already past L1 may complete.
    /// Settled levels are KEPT for audit: a new Eastern day resets the board instead.</summary>
    /// <param name="mayStart">True when any candidate has fresh Core direction, no block, and an open window.</param>
    /// <param name="close">Regular-session close for the timeout clamp.</param>
    public IReadOnlyList<ConvergenceEvent> Step(
        ConvergenceBook book,
        IEnumerable<(string Ticker, decimal? Price, IReadOnlySet<string> Signals)> cards,
        DateTimeOffset now,
        DateOnly easternDay,
        bool mayStart,
        DateTimeOffset close,
        IReadOnlySet<string>? running = null)
    {
        if (easternDay != _day)
        {   // a new day's board
            _day = easternDay;
            _runs.Clear();
            _log.Clear();
            _baseline.Clear();
            _sawClosedStep = _sawOpenStep = false;
            BaselineReleased = false;
        }

        var releaseCard = false;
        // The release is checked once per day: after the first open step, later closed steps no
        // longer matter.
        if (StartupGuard && !_sawOpenStep)
        {   // a closed step followed by an open one releases the startup baseline
            if (!mayStart)
                _sawClosedStep = true;
            else
            {
                _sawOpenStep = true;
                if (_sawClosedStep)
                {
                    releaseCard = true;
                    BaselineReleased = true;
                    // The sets are emptied rather than removed so FreshSignals keeps treating
                    // these tickers as released.
                    foreach (var captured in _baseline.Values)
                        captured.Clear();
                }
            }
        }

        var cardRows = cards as IReadOnlyCollection<(string Ticker, decimal? Price, IReadOnlySet<string> Signals)>
                       ?? cards.ToList();
        // The warm-up clock starts on the first step that carries any card, not on the first call.
        if (StartupGuard && _firstLiveAt is null && cardRows.Count > 0)
        {
            _firstLiveAt = now;
        }

        // Warm-up gates creation and L1 only; existing runs still step, so a run already past L1
        // can complete.
        var clockOpen = mayStart && !WarmingUp(now);
        var events = new List<ConvergenceEvent>();
        // Due pins close before the scope filter, otherwise a pin on a cube no longer in scope
        // would never settle.
        CloseDuePins(book, now, events);
        // Only active cubes that are ready and inside the current running scope can own live
        // state. Other runs are dropped unless pinned; pinned runs still close through the
        // scope-independent pass above.
        var gridCubes = book.Cubes.Where(c => c.Active && c.IsReady && running?.Contains(c.Id) != false).ToList();
        var liveCubeIds = new HashSet<string>(gridCubes.Select(c => c.Id), StringComparer.OrdinalIgnoreCase);
        // Runs whose cube fell out of scope are dropped so they stop accumulating, but pins stay
        // so CloseDuePins can still settle them.
        foreach (var key in _runs.Where(p => !liveCubeIds.Contains(p.Value.CubeId)
                                         && p.Value.Status != ConvergenceStatus.Pin).Select(p => p.Key).ToList())
        {
            _runs.Remove(key);
        }

        var clockEt = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, SessionSlicePlanEastern.Zone).DateTime);
        var clockOpenByCube = gridCubes.ToDictionary(c => c.Id, c => c.OpenAt(clockEt),
            StringComparer.OrdinalIgnoreCase);

        foreach (var (ticker, price, signals) in cardRows)
        {
            var baselined = StartupGuard ? FreshSignals(ticker, signals, releaseCard) : null;
            foreach (var cube in gridCubes)
            {
                var key = ticker + "|" + cube.Id;
                var clockOpenForCube = clockOpenByCube[cube.Id];
                if (!_runs.TryGetValue(key, out var run))
                {
                    // No run is created outside an allowed start, so closed steps and warm-up
                    // leave no empty runs behind.
                    if (!clockOpen || !clockOpenForCube)
                        continue;                                 // runs are only created when a start is allowed
                    run = new ConvergenceRun { Ticker = ticker, CubeId = cube.Id };
                    _runs[key] = run;
                }

                run.LastSignals = signals;
                // A missing quote keeps the previous price so a later deadline settlement still
                // has one.
                run.LastPrice = price ?? run.LastPrice;
                StepRun(cube, run, signals, now, price, clockOpen && clockOpenForCube, close,
                    (kind, text) => events.Add(new ConvergenceEvent(now, ticker, cube.Name, kind, text)),
                    baselined, clockOpenForCube);
            }
        }

        _log.AddRange(events);
        if (events.Count > 0)
        {
            Version++;
        }

        return events;
    }

    /// <summary>Settles pins whose deadline has passed against the last seen price, independent
    /// of the board's scope. Targets are a fixed snapshot from pin time.</summary>
    private void CloseDuePins(ConvergenceBook book, DateTimeOffset now, List<ConvergenceEvent> events)
    {
        foreach (var run in _runs.Values.Where(r => r.Status == ConvergenceStatus.Pin
                                                    && r.Deadline is { } b && now >= r.Deadline).ToList())
        {
            var cube = book.Cubes.FirstOrDefault(c => string.Equals(c.Id, run.CubeId, StringComparison.OrdinalIgnoreCase));
            var @final = run.Deadline!.Value;
            // The settlement price is the last quote seen by any earlier step, which may be stale;
            // with no usable quote the pin can only time out.
            var price = run.LastPrice is > 0 ? run.LastPrice : null;   // 0/negative = a bad quote
            var trig = run.TriggerPrice is > 0 && price is { } p
                ? (p / run.TriggerPrice.Value - 1m) * 100m
                : (decimal?)null;
            // A cube missing from the book is judged as Up, so the stored Up targets still decide
            // the outcome.
            var hit = price is { } x && run.Target is { } t &&
                      (cube?.Direction ?? ConvergenceDirection.Up) switch
                      {
                          ConvergenceDirection.Down => x <= t,
                          ConvergenceDirection.Neutral =>
                              x >= t || (run.Target2 is { } t2 && x <= t2),
                          _ => x >= t,
                      };
            // A hit wins ties, as in StepRun.
            var miss = !hit && price is { } y && run.FailPrice is { } f &&
                       (cube?.Direction ?? ConvergenceDirection.Up) switch
                       {
                           ConvergenceDirection.Down => y >= f,
                           ConvergenceDirection.Neutral => false,
                           _ => y <= f,
                       };
            // Status is set before the event text is built because the switch below reads it.
            run.Status = hit ? ConvergenceStatus.Hit
                : miss ? ConvergenceStatus.Miss
                : ConvergenceStatus.TimedOut;
            // ResultAt is the deadline itself, not the step time, so a late settlement still
            // reports the window end.
            run.ResultAt = @final;
            run.MovePct = trig;
            var (kind, text) = run.Status switch
            {
                ConvergenceStatus.Hit => ("hit",
                    $"HIT {Pct(trig ?? 0m)} — window closed at {Clock(@final)}" +
                    (price is { } z ? $" · last price {Money(z)}" : " · no price after completion")),
                ConvergenceStatus.Miss => ("miss",
                    $"MISS {Pct(trig ?? 0m)} — failure level crossed (window closed at {Clock(@final)})" +
                    (price is { } z ? $" · last price {Money(z)}" : " · no price after completion")),
                _ => ("timeout",
                    $"EXP {Pct(trig ?? 0m)} — target not reached by {Clock(@final)} (window closed)" +
                    (price is { } z ? $" · last price {Money(z)}" : " · no price after completion")),
            };
            events.Add(new ConvergenceEvent(now, run.Ticker, cube?.Name ?? run.CubeId, kind, text));
        }
    }

    private static string Clock(DateTimeOffset t) =>
        TimeZoneInfo.ConvertTime(t, SessionSlicePlanEastern.Zone).ToString("h:mm tt", CultureInfo.InvariantCulture);

    private static string Money(decimal v) => v.ToString("$0.00", CultureInfo.InvariantCulture);

    private static string Pct(decimal v) =>
        (v >= 0 ? "+" : "") + v.ToString("0.00", CultureInfo.InvariantCulture) + "%";

    internal static void StepRun(
        ConvergenceCube cube,
        ConvergenceRun r,
        IReadOnlySet<string> active,
        DateTimeOffset t,
        decimal? price,
        bool mayStart,
        DateTimeOffset close,
        Action<string, string> log,
        // Non-null under the startup guard: a level may start only on a signal that is not
        // part of the startup baseline.
        IReadOnlySet<string>? fresh = null,
        bool mayComplete = true)
    {
        if (r.Status == ConvergenceStatus.Pin)
        {
            // A pin with no quote or a non-positive trigger stays pinned; its deadline is then
            // enforced only by CloseDuePins.
            if (price is not { } p || r.TriggerPrice is not ({ } trig and > 0))
            {
                return;                                           // a bad quote cannot resolve it
            }

            // A move relative to the completion price, e.g. trigger 50 and price 51 gives +2.00%.
            var movePct = (p / trig - 1m) * 100m;
            string? verdict = null, why = null;
            switch (cube.Direction)
            {
                case ConvergenceDirection.Up:
                    if (r.Target is { } ta1 && p >= ta1)
                    {
                        verdict = "HIT";
                    }
                    else if (r.FailPrice is { } fa1 && p <= fa1)
                    {
                        (verdict, why) = ("MISS", "failure level crossed");
                    }

                    break;
                case ConvergenceDirection.Down:
                    if (r.Target is { } ta2 && p <= ta2)
                    {
                        verdict = "HIT";
                    }
                    else if (r.FailPrice is { } fa2 && p >= fa2)
                    {
                        (verdict, why) = ("MISS", "failure level crossed");
                    }

                    break;
                default: // neutral: rebreak beyond either band IS the move
                    if ((r.Target is { } ta3 && p >= ta3) || (r.Target2 is { } tb3 && p <= tb3))
                    {
                        verdict = "HIT";
                    }

                    break;
            }

            // A deadline is enforced only when a price at or after it is observed (the
            // deadline is clamped to the close).
            if (verdict is null && r.Deadline is { } deadline && t >= deadline)
            {
                r.Status = ConvergenceStatus.TimedOut;
                r.ResultAt = t;
                r.MovePct = movePct;
                log("timeout",
                    $"EXP {Pct(movePct)} @ {Money(p)} — {cube.ExpectedPct.ToString("0.00", CultureInfo.InvariantCulture)}% target not reached by " +
                    $"{Clock(r.Deadline.Value)} (window ended)");
                return;
            }

            if (verdict is not null)
            {
                r.Status = verdict == "HIT" ? ConvergenceStatus.Hit : ConvergenceStatus.Miss;
                r.ResultAt = t;
                r.MovePct = movePct;
                // Minutes are truncated, so 90 seconds after completion logs as 1 min.
                var late = r.TriggerAt is { } triggerAt ? (int)(t - triggerAt).TotalMinutes : 0;
                log(verdict.ToLowerInvariant(),
                    $"{verdict} {Pct(movePct)} @ {Money(p)} — {late} min after completion" +
                    (why is null ? "" : $" ({why})"));
            }

            return;
        }

        // Without Rearm a result is terminal and the run never moves again this day.
        if (r.IsResult)
        {
            if (cube.Rearm)
            {   // the stopwatch restarts: a fresh full window from next loader evidence
                r.Reset();
            }
            else
            {
                return;                       // terminal: nothing more to do
            }
        }

        if (r.Status == ConvergenceStatus.Expired)
        {
            r.Reset();                        // the window reopens for a fresh start
        }

        // The window is measured from L1, so L2 and L3 must both land within WindowMinutes of L1.
        if (r.Phase != ConvergencePhase.L1 && r.L1At is { } l1at && (t - l1at).TotalMinutes > cube.WindowMinutes)
        {
            log("exp", $"EXP — L3 not reached within {cube.WindowMinutes} min of L1");
            // Reset clears the marks, so they are copied first and put back for display.
            var keep = r.Marks.ToList();          // the lived marks still render, on a cold board
            r.Reset();
            r.Marks.AddRange(keep);
            r.Status = ConvergenceStatus.Expired;
            r.ExpiredAt = t;
            return;
        }

        if (r.Phase == ConvergencePhase.L1)
        {   // L1 starts independently of final completion: it needs only fresh, enabled,
            // stock-active, open, scored, direction-aligned Core evidence.
            if (!mayStart || cube.Top is null || !active.Contains(cube.Top)
                || fresh is not null && !fresh.Contains(cube.Top))
            {
                return;
            }

            // The board plays the setup's direction: a market mood the cube does not allow
            // keeps new levels from starting.
            if (!MarketMood.Allows(cube.Market))
            {
                return;
            }

            var branch = cube.Direction == ConvergenceDirection.Up ? 1
                : cube.Direction == ConvergenceDirection.Down ? -1 : 0;
            if (!CycleBoard.Allows(cube.Cycle, cube.CycleMin, r.Ticker, branch))
            {
                return;
            }

            r.Cycle = CycleBoard.ScoreFor(r.Ticker, branch);
            r.CycleAgainst = CycleBoard.AgainstFor(r.Ticker, branch);
            r.Phase = ConvergencePhase.L2;
            r.L1At = t;
            r.Market = MarketMood.Direction;
            // Accumulated sides from an earlier attempt are discarded so counting starts fresh at
            // L1.
            r.Seen.Clear();                   // accumulation begins at L1
            r.Marks.Add(new ConvergenceMark { Level = "L1", At = t, Price = price, Met = [cube.Top] });
            log("l1", $"L1 {ConvergenceIndicators.Label(cube.Top)}");
            // With OneLevelPerTick, L2 waits for the next tick even if its sets are already met.
            if (cube.OneLevelPerTick)
            {
                return;
            }
        }

        if (r.Phase == ConvergencePhase.L2)
        {
            var steps = cube.Steps();
            if (steps.Count == 0)
            {
                // A cube with no steps goes straight from L1 to waiting for L3.
                r.Phase = ConvergencePhase.L3;
            }
            else
                while (r.Phase == ConvergencePhase.L2 && r.Step < steps.Count)
                {
                    var group = steps[r.Step];

                    if (cube.Counting == ConvergenceCounting.Accumulate)
                    {
                        foreach (var set in group)
                        {
                            var s = cube.Sets[set];
                            if (!r.Seen.TryGetValue(set, out var seen))
                            {
                                r.Seen[set] = seen = new(StringComparer.OrdinalIgnoreCase);
                            }

                            foreach (var side in s.Filled.Where(side => active.Contains(s.Face(side))))
                            {
                                seen.Add(side);
                            }
                        }
                    }

                    int? met = null;
                    foreach (var set in group)
                    {
                        var hits = Hits(cube, r, set, active);
                        // The first set of the group in order that reaches its requirement
                        // completes the step; the others are not checked.
                        if (hits >= cube.Sets[set].EffectiveRequired)
                        {
                            met = set;
                            log("l2", $"L2 step {r.Step + 1}: set {set + 1} {hits}/{cube.Sets[set].Filled.Count}");
                            break;
                        }
                    }

                    if (met is not { } done)
                    {
                        return;
                    }

                    r.SetMet[done] = t;
                    var metSet = cube.Sets[done];
                    var counted = metSet.Filled.Where(side =>
                        active.Contains(metSet.Face(side))
                        || cube.Counting == ConvergenceCounting.Accumulate && r.Seen.TryGetValue(done, out var seen)
                        && seen.Contains(side)).Select(metSet.Face).ToList();
                    r.Marks.Add(new ConvergenceMark
                    {
                        Level = $"L2·{r.Step + 1}", Set = done, At = t, Price = price, Met = counted,
                        Missed = metSet.Filled.Select(metSet.Face).Where(id => !counted.Contains(id)).ToList(),
                    });
                    r.Step++;
                    if (r.Step >= steps.Count)
                    {
                        r.Phase = ConvergencePhase.L3;
                    }
                    else
                    {
                        // The next step's sets get empty histories so earlier sides do not count
                        // toward them.
                        foreach (var set in steps[r.Step])
                        {
                            r.Seen[set] = new(StringComparer.OrdinalIgnoreCase);
                        }
                    }

                    if (cube.OneLevelPerTick)
                    {
                        return;
                    }
                }
        }

        // L3 needs a positive price so the fixed targets and move percentages never divide by
        // zero.
        if (mayComplete && r.Phase == ConvergencePhase.L3 && cube.Bottom is not null
                        && active.Contains(cube.Bottom) && price is ({ } triggerPrice and > 0))
        {
            r.Phase = ConvergencePhase.Done;
            r.Status = ConvergenceStatus.Pin;
            r.TriggerPrice = triggerPrice;
            r.TriggerAt = t;
            r.Marks.Add(new ConvergenceMark
            {
                Level = "L3", At = t, Price = triggerPrice, Met = [cube.Bottom]
            });
            // The Target is SET IN STONE from the completion price (fixed expectation).
            // The deadline is EvalMinutes after completion, clamped to the close.
            // Up: expect higher; Down: expect lower; Neutral: band is ±% around anchor.
            var tgt = cube.ExpectedPct / 100m;
            var fail = cube.FailPct / 100m;
            r.Target = cube.Direction switch
            {
                ConvergenceDirection.Down => triggerPrice * (1m - tgt),
                _ => triggerPrice * (1m + tgt),
            };
            r.Target2 = cube.Direction == ConvergenceDirection.Neutral ? triggerPrice * (1m - tgt) : null;
            // A FailPct of zero or below means no failure level, so the pin can only hit or time
            // out.
            r.FailPrice = cube.Direction == ConvergenceDirection.Neutral || fail <= 0m
                ? null
                : cube.Direction switch
                  {
                      ConvergenceDirection.Down => triggerPrice * (1m + fail),
                      _ => triggerPrice * (1m - fail),
                  };
            var final = t.AddMinutes(cube.EvalMinutes);
            // For example, completion at 3:50 with EvalMinutes 30 gives 4:20, clamped to a 4:00
            // close.
            r.Deadline = final < close ? final : close;
            var arrow = cube.Direction == ConvergenceDirection.Up ? "↑"
                : cube.Direction == ConvergenceDirection.Down ? "↓" : "↕";
            log("pin", $"COMPLETE @ {Money(triggerPrice)} — expecting {arrow} {cube.ExpectedPct.ToString("0.00", CultureInfo.InvariantCulture)}% to " +
                       $"{Money(r.Target.Value)}{(r.Target2 is { } t2 ? " / " + Money(t2) : "")} by " +
                       $"{Clock(r.Deadline.Value)}{(r.FailPrice is { } f2 ? " · fail " + Money(f2) : "")}");
        }
    }

    // -- permanent record ------------------------------------------------------------------

    /// <summary>Append to convergence_yyyymmdd.csv, quoting text fields with escaped quotes.</summary>
    public static void AppendLog(string? dataRoot, IEnumerable<ConvergenceEvent> events)
    {
        // Quotes are doubled inside quoted fields; Kind is written unquoted.
        string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

        var rows = events.ToList();
        if (rows.Count == 0 || string.IsNullOrWhiteSpace(dataRoot))
        {
            return;
        }

        try
        {
            // The file is chosen by the Eastern day of the first event, so one batch always lands
            // in one file.
            var et = TimeZoneInfo.ConvertTime(rows[0].At, SessionSlicePlanEastern.Zone);
            var path = Path.Combine(dataRoot, "convergence_" + et.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv");
            var sb = new StringBuilder();
            // The header is written only when the file does not yet exist.
            if (!File.Exists(path))
            {
                sb.AppendLine("time_et,ticker,cube,event,detail");
            }

            foreach (var row in rows)
            {
                var at = TimeZoneInfo.ConvertTime(row.At, SessionSlicePlanEastern.Zone);
                sb.AppendLine(string.Join(",",
                    at.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    Q(row.Ticker), Q(row.Cube), row.Kind, Q(row.Text)));
            }

            Directory.CreateDirectory(dataRoot);
            // Each append writes a UTF-8 preamble with the new text; IO and access failures are
            // swallowed so logging never stops a step.
            File.AppendAllText(path, sb.ToString(), new UTF8Encoding(true));
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
        }
    }
}
