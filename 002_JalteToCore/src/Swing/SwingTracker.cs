/*
 * Tracks multi-stage swing setups for each cube and symbol pair, called a lane and keyed as
 * "cube|symbol". Advance walks every ready cube over each symbol's newly closed hourly bars. A
 * fresh L1 match opens a run, later bars step it through the cube's L2 condition steps, and an L3
 * match enters it with target and fail levels; ScorePin on bar closes and Live on ticks then score
 * it until hit, miss, timeout or unknown. All progress sits in the shared SwingState, so each pass
 * resumes from the previous one. Evaluate and Rule form the condition engine behind every level.
 */
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.Core.Swing;

/// <summary>
/// Watches every universe symbol through every cube's L1 map. L1 matches on one symbol
/// open a LANE: the run then marches L1 -> L2 (every condition point, in order) -> L3
/// (the entry-to-target map) as bars arrive. A symbol can run in several cubes at once.
/// Runs are evaluated bar to bar, so replaying history reproduces what the first scan saw.
/// </summary>
public sealed class SwingTracker
{
    /// <summary>
    /// Measured with TradingHours, so for stocks only regular-session time counts toward these 3
    /// hours; a weekend or overnight stretch with no bars is never a gap.
    /// </summary>
    private const double GapHours = 3; // longer than this with no data = a gap, never a fail

    /// <summary>
    /// Only ever incremented, by Advance, Live and Dismiss, so a view can compare it with the value
    /// it last rendered.
    /// </summary>
    private int _version;

    /// <summary>Monotonic counter: bumps whenever anything a view would show has changed.</summary>
    public int Version => _version;

    /// <summary>
    /// A null state is replaced by an empty one, and Fix is called before any pass reads it.
    /// </summary>
    public SwingTracker(SwingState state)
    {
        State = state ?? new SwingState();
        State.Fix();
    }

    /// <summary>
    /// Evaluation mutates this object's runs and dictionaries in place, so persisting it keeps
    /// every lane's progress, L1 memory and cooldowns.
    /// </summary>
    public SwingState State { get; }

    /// <summary>Everything currently watching or at L3, newest first.</summary>
    public IReadOnlyList<SwingRun> Open =>
        State.Runs.Where(r => r.IsOpen)
            .OrderByDescending(r => r.EntryAt ?? r.L1At ?? DateTimeOffset.MinValue).ToList();

    /// <summary>Finished setups (and never-resolved ones) newer than <paramref name="since"/>, newest first.</summary>
    public IReadOnlyList<SwingRun> Results(DateTimeOffset since) =>
        State.Runs.Where(r => (r.IsResult || r.Status == SwingStatus.Unknown) && r.ResultAt >= since)
            .OrderByDescending(r => r.ResultAt).ToList();

    // --- evaluation ---------------------------------------------------------

    private static string LaneKey(string cubeId, string symbol) => cubeId + "|" + symbol;

    /// <summary>
    /// Takes the last matching open run in list order. Cube id and symbol compare
    /// case-insensitively, the same comparison the lane set in Advance uses.
    /// </summary>
    private SwingRun? OpenRun(string cubeId, string symbol) =>
        State.Runs.LastOrDefault(r => r.IsOpen &&
            string.Equals(r.CubeId, cubeId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(r.Symbol, symbol, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A null cube list or null entries yield null. Callers treat that as a removed cube: the run
    /// is still priced but nothing is built and no cooldown starts.
    /// </summary>
    private static SwingCube? FindCube(IReadOnlyList<SwingCube> cubes, string id) =>
        cubes?.FirstOrDefault(c => c != null && string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>One pass over every symbol against every cube. New bars are evaluated in order.</summary>
    public IReadOnlyList<SwingEvent> Advance(IReadOnlyList<SwingCube> cubes, IReadOnlyList<SwingSeries> series, DateTimeOffset now, SwingSeries? btc = null, SwingSeries? spx = null)
    {
        var events = new List<SwingEvent>();
        var changed = false;
        // A null cube list becomes empty, so the second loop still keeps already open runs moving.
        cubes ??= Array.Empty<SwingCube>();
        var symbols = (series ?? Array.Empty<SwingSeries>()).Where(s => s != null).ToList();
        // Lanes handled this pass. The first loop claims them, so the second loop only touches
        // open runs no live evaluation reached, and a duplicate symbol in the series list is
        // evaluated once.
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Ready cubes: evaluate their L1 map over history and stream it forward.
        foreach (var cube in cubes)
        {
            if (cube == null) continue;
            // An inactive or not-ready cube loses its activation time. When it comes back,
            // firstSeen is true again and RunLane may backfill its lanes.
            if (!cube.Active || !cube.IsReady) { changed |= State.Activated.Remove(cube.Id); continue; }
            var firstSeen = !State.Activated.ContainsKey(cube.Id);
            if (firstSeen) { State.Activated[cube.Id] = now; changed = true; }
            foreach (var s in symbols)
            {
                // The cube decides from the asset class alone whether it watches a symbol; blank
                // symbols cannot form a lane key.
                if (!cube.AppliesToSymbol(s.IsCrypto) || string.IsNullOrWhiteSpace(s.Symbol)) continue;
                var lane = LaneKey(cube.Id, s.Symbol);
                if (!done.Add(lane)) continue;
                // A listed exception in one lane is swallowed so the other lanes still run; any
                // state RunLane stored before throwing stays.
                try { changed |= RunLane(cube, s, lane, now, btc, spx, live: true, firstSeen, events); }
                catch (Exception e) when (e is ArithmeticException or ArgumentException or IndexOutOfRangeException or InvalidOperationException or NullReferenceException) { /* skip a broken symbol; the next pass retries */ }
            }
        }

        // Every open run must keep its feed warm even after its cube is paused, removed, or
        // left the universe -- otherwise an L3 setup freezes forever on its last price.
        foreach (var run in State.Runs.Where(r => r.IsOpen).ToList())
        {
            var lane = LaneKey(run.CubeId, run.Symbol);
            // Lanes already run by the first loop are skipped here, so no bar is scored twice in
            // one pass.
            if (!done.Add(lane)) continue;
            // The cube may be null here when it was removed; the symbol may be missing when it
            // left the series list.
            var cube = FindCube(cubes, run.CubeId);
            var s = symbols.FirstOrDefault(x => string.Equals(x.Symbol, run.Symbol, StringComparison.OrdinalIgnoreCase));
            try
            {
                // With live false no L1 is evaluated and no run can start; Build receives no cube,
                // so an L2 run is only priced and expired, while a PIN run is still scored and
                // trailed.
                if (s != null) changed |= RunLane(cube, s, lane, now, btc, spx, live: false, firstSeen: false, events);
                else
                {
                    // No feed anymore: a stalled forming bar still expires on time.
                    var t = State.LastEval.TryGetValue(lane, out var seen) ? seen : run.LastAt ?? run.L1At ?? now;
                    changed |= AfterLane(cube, run, lane, t, now, events);
                }
            }
            catch (Exception e) when (e is ArithmeticException or ArgumentException or IndexOutOfRangeException or InvalidOperationException or NullReferenceException) { }
        }

        // Counts before and after Prune show whether anything was removed, since Prune itself
        // returns nothing here.
        var pruned = State.Runs.Count + State.CooldownUntil.Count;
        State.Prune(now, 90);
        changed |= pruned != State.Runs.Count + State.CooldownUntil.Count;
        if (State.LastCheckAt != now) { State.LastCheckAt = now; changed = true; }
        // Version moves only when the pass changed state or produced events.
        if (changed || events.Count > 0) _version++;
        // Events are emitted lane by lane, so they are sorted by their own bar time before
        // returning.
        return events.OrderBy(e => e.At).ToList();
    }

    /// <summary>
    /// Returns true when at least one new closed bar was processed or AfterLane resolved the run.
    /// </summary>
    private bool RunLane(SwingCube? cube, SwingSeries s, string lane, DateTimeOffset now, SwingSeries? btc, SwingSeries? spx, bool live, bool firstSeen, List<SwingEvent> events)
    {
        // With no cube, the id is taken from the lane prefix before the first '|'; Math.Max turns
        // a missing separator into an empty id.
        var fallback = cube?.Id ?? lane[..Math.Max(0, lane.IndexOf('|'))];
        var run = OpenRun(fallback, s.Symbol);
        var bars = s.H1;
        // Count of H1 bars already closed at now; the loop stops there, so a forming bar is never
        // scored.
        var closed = s.ClosedCount(SwingTf.H1, now);
        bool backfill = false;

        // New cube (or symbol): start the lane an L1 evaluation window back, so a run the
        // user is already inside shows up without waiting for the next cross.
        DateTimeOffset? lookback = null;
        // A lookback point exists only on a live pass with a cube.
        if (live && cube != null)
        {
            // Example: WindowDays 5 and EvalDays 10 give 15; crypto starts 15 days plus
            // WindowHours back, while stocks start ceil(15 × 7 / 5) + 1 = 22 calendar days back.
            var span = cube.WindowDays + cube.EvalDays;
            // Stocks trade five days a week, so that many sessions span about 7/5 as many
            // calendar days.
            lookback = s.IsCrypto
                ? now.AddDays(-span).AddHours(-cube.WindowHours)
                : now.AddDays(-Math.Ceiling(span * 7.0 / 5.0) - 1);
        }

        DateTimeOffset last;
        // The stored position is kept unless the cube was just activated, has no open run, and
        // that position is older than the lookback. A lane with no stored position and a lookback
        // backfills; otherwise the start falls back to the run's latest time or now.
        if (State.LastEval.TryGetValue(lane, out var prev) && (!firstSeen || lookback == null || run != null || prev >= lookback))
            last = prev;
        else if (lookback != null)
        {
            last = lookback.Value;
            backfill = true;
            // Clearing the L1 memory lets the first backfilled match count as fresh instead of
            // inheriting an old "already on" state.
            State.L1Was.Remove(lane);
        }
        else last = run?.LastAt ?? run?.EntryAt ?? run?.L1At ?? now;

        var changed = false;
        // Bars already closed by the last evaluated point are skipped by index, and the loop
        // resumes from the first unseen bar.
        var closedBefore = s.ClosedCount(SwingTf.H1, last);
        var prevT = last;
        for (int i = closedBefore; i < closed; i++)
        {
            var bar = bars[i];
            var t = s.CloseTime(SwingTf.H1, bar);
            // A bar whose close is not after the previous processed close is ignored, so nothing
            // is scored twice even if ClosedCount counts it.
            if (t <= prevT) continue;
            changed = true;
            // Captured before this bar's work, so a run started on this bar is not also built on
            // it.
            var hadRun = run is { IsOpen: true };
            bool match = false, wasOn = false;
            if (live && cube != null)
            {
                // Only a definite true matches; null (not evaluable) counts as no match.
                match = Evaluate(cube.Top, s, t, btc, spx) == true;
                wasOn = State.L1Was.TryGetValue(lane, out var w) && w;
                // Example: L1 true on bars 10, 11 and 12 can start a run only on bar 10. After
                // that run closes, L1 must go false and then true again before another run can
                // start.
                State.L1Was[lane] = match; // only a fresh L1 match starts a run
            }

            // L1 memory is updated above even while a run is open, so a cross during the run does
            // not trigger a start right after it closes.
            if (hadRun && run != null)
            {
                // A silent feed for more than a few live hours is a broken feed, not a loss.
                if (TradingHours(s.IsCrypto, prevT, bar.Time) > GapHours && run.Status == SwingStatus.Wait)
                    run.Note = $"data gap {Clock(prevT, s.IsCrypto)} – {Clock(bar.Time, s.IsCrypto)}";
                if (run.Status == SwingStatus.Pin) ScorePin(cube, run, s, bar, t, prevT, events);
                else Build(live ? cube : null, run, s, i, t, btc, spx, events);
                // Cooldown starts on the same bar that closed the run, so the next bars already
                // check InCooldown.
                if (!run.IsOpen) StartCooldown(cube, run, lane);
            }
            else if (live && cube != null && match && !wasOn && !InCooldown(lane, t))
                // A run found while catching up on history is marked as found on start.
                run = Start(cube, s, lane, bar, t, backfill, events);
            // prevT is the last processed close; the gap notes and ScorePin's deadline test
            // measure from it.
            prevT = t;
        }
        // LastEval only moves forward, and only when a new bar was actually processed.
        if (prevT > last) State.LastEval[lane] = prevT;

        // Expire / lose-data on the feed's clock: a window or deadline that passed with no
        // further bars still resolves the run.
        if (run is { IsOpen: true })
        {
            // The lane's newest processed close is the clock for expiry, falling back to the
            // starting point when nothing was ever stored.
            changed |= AfterLane(cube, run, lane, State.LastEval.TryGetValue(lane, out var at) ? at : last, now, events);
        }
        return changed;
    }

    /// <summary>Resolve a run whose next bar will not arrive (timeout) or whose feed went away (unknown).</summary>
    private bool AfterLane(SwingCube? cube, SwingRun run, string lane, DateTimeOffset lastT, DateTimeOffset now, List<SwingEvent> events)
    {
        bool changed = false;
        // Example with crypto: window end 10:00, last bar close 09:00, now 13:30. The span from
        // 10:00 to 13:30 is 3.5 hours, over 3, so the run expires with ResultAt 10:00, not now.
        if (run.Status == SwingStatus.Wait && run.WindowEnd is { } we && we < now && lastT < now &&
            TradingHours(run.IsCrypto, lastT > we ? lastT : we, now) > GapHours)
        {
            Expire(run, we, events); StartCooldown(cube, run, lane); return true;
        }
        // Example with crypto: last close 08:00, deadline 10:00, now 16:30. That is 8.5 hours
        // since the last bar and 6.5 since the deadline, both over their limits, so the result is
        // Unknown at the deadline.
        if (run.Status == SwingStatus.Pin && run.Deadline is { } dl && dl < now && lastT < dl &&
            TradingHours(run.IsCrypto, lastT, now) > GapHours && TradingHours(run.IsCrypto, dl, now) > 6)
        {
            run.Note = $"data gap {Clock(lastT, run.IsCrypto)} – {Clock(now, run.IsCrypto)}";
            Finish(run, SwingStatus.Unknown, null, dl, events); StartCooldown(cube, run, lane);
            return true;
        }
        // Reached only when neither rule fired, so the result is false.
        return changed;
    }

    /// <summary>
    /// The bar close time is compared, so during backfill a cooldown blocks only bars that closed
    /// before its end.
    /// </summary>
    private bool InCooldown(string lane, DateTimeOffset t) =>
        State.CooldownUntil.TryGetValue(lane, out var until) && t < until;

    private void StartCooldown(SwingCube? cube, SwingRun run, string lane)
    {
        // No cooldown when the cube is gone, is set to Rearm, or has no positive CooldownDays.
        if (cube == null || cube.Rearm || cube.CooldownDays <= 0) return;
        // Counted from the result time set by Finish, Expire or Dismiss, else the last price time.
        var end = run.ResultAt ?? run.LastAt ?? DateTimeOffset.UtcNow;
        var until = SwingClock.AddDays(end, cube.CooldownDays, run.IsCrypto);
        // An existing cooldown is only ever extended, never shortened.
        if (!State.CooldownUntil.TryGetValue(lane, out var old) || old < until) State.CooldownUntil[lane] = until;
    }

    private SwingRun Start(SwingCube cube, SwingSeries s, string lane, OhlcBar bar, DateTimeOffset t, bool lookback, List<SwingEvent> events)
    {
        // The L2 deadline is WindowDays on SwingClock from the L1 bar's close; WindowHours is
        // added only for crypto.
        var windowEnd = SwingClock.AddDays(t, cube.WindowDays, s.IsCrypto);
        if (s.IsCrypto && cube.WindowHours > 0) windowEnd = windowEnd.AddHours(cube.WindowHours);
        // The key adds the L1 close in ticks, so successive runs in one lane get distinct keys for
        // Dismiss.
        var run = new SwingRun
        {
            Key = $"{lane}|{t.UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture)}", Symbol = s.Symbol, IsCrypto = s.IsCrypto,
            CubeId = cube.Id, CubeName = cube.Name, Direction = cube.Direction,
            Phase = SwingPhase.L2, Status = SwingStatus.Wait, Step = 0, L1At = t,
            WindowEnd = windowEnd, DayCount = cube.WindowDays, Last = bar.Close, LastAt = t,
            Backfilled = lookback, Note = lookback ? "found on start" : null
        };
        // The L1 mark records the close of the bar that matched, with the cube's top condition
        // description.
        run.Marks.Add(new SwingMark { Level = "L1", At = t, Price = bar.Close,
            Met = new List<string> { SwingCatalog.Describe(cube.Top) } });
        State.Runs.Add(run);
        // The start event is stamped with the bar close, so backfilled starts sort into their
        // historical place.
        events.Add(new SwingEvent(t, s.Symbol, cube.Id, cube.Name, "start",
            $"L1 {SwingCatalog.Label(cube.Top.Id)} {SwingTfs.Label(cube.Top.Tf)}", bar.Close));
        return run;
    }

    private static void Build(SwingCube? cube, SwingRun run, SwingSeries s, int i, DateTimeOffset t, SwingSeries? btc, SwingSeries? spx, List<SwingEvent> events)
    {
        // A bar that closes after the window end expires the run before any price update, so Last
        // keeps the final in-window price.
        var bar = s.H1[i];
        // The first bar that FINISHES after the window closes means too late. Bars that have
        // not closed yet say nothing here.
        if (run.WindowEnd is { } we && t > we) { Expire(run, we, events); return; }
        // Pricing happens before the cube check, so a paused or removed cube's run still shows a
        // current price.
        run.Last = bar.Close; run.LastAt = t;
        if (cube == null || !cube.IsReady) return; // cube paused mid-run: keep pricing it, build nothing new

        // A run still marked L1 is moved to L2; Start already opens runs at L2.
        if (run.Phase == SwingPhase.L1) run.Phase = SwingPhase.L2;
        if (run.Phase == SwingPhase.L2)
        {
            // Each step is a list of set indices into cube.Sets; any one set in a step can
            // complete it.
            var steps = cube.Steps();
            if (run.Step < 0) run.Step = 0;
            // With no steps left, the same bar falls through to the L3 check. When StepL2 runs
            // instead, the method returns, so a bar that completes the last step cannot also
            // enter; the earliest entry is the next bar.
            if (run.Step >= steps.Count) run.Phase = SwingPhase.L3;
            else { StepL2(cube, run, s, steps, t, bar.Close, btc, spx, events); return; }
        }
        if (run.Phase == SwingPhase.L3 && cube.Bottom != null && Evaluate(cube.Bottom, s, t, btc, spx) == true)
            Enter(cube, run, s, bar.Close, t, events);
    }

    /// <summary>One L2 bar against the current step's AND-points (any of its sets qualifies).</summary>
    private static void StepL2(SwingCube cube, SwingRun run, SwingSeries s, List<List<int>> steps, DateTimeOffset t, decimal price, SwingSeries? btc, SwingSeries? spx, List<SwingEvent> events)
    {
        var step = steps[run.Step];
        // In Accumulate mode, conditions met on different bars add up per set; otherwise all
        // required conditions must hold on the same bar.
        var accumulate = cube.Counting == SwingCounting.Accumulate;
        // Best partial progress across the step's sets, stored on the run for Progress to show.
        var bestHits = 0; var bestNeed = 0;
        int? winner = null; List<string>? winnerMet = null;

        foreach (var si in step)
        {
            var set = cube.Sets[si];
            // A set with need 0 can never win below, but it can still appear in the progress
            // numbers.
            var need = set.EffectiveRequired;
            var conds = set.Conditions.ToList();
            // Conditions are identified by their description label, so two conditions with the
            // same label count once.
            var labels = conds.Select(SwingCatalog.Describe).ToList();
            var met = new List<string>();
            for (int k = 0; k < conds.Count; k++)
                if (Evaluate(conds[k], s, t, btc, spx) == true && !met.Contains(labels[k])) met.Add(labels[k]);

            List<string> hits;
            if (accumulate)
            {
                // Seen is kept per set index and created on first use, so an old or hand-edited
                // state still works.
                if (!run.Seen.TryGetValue(si, out var seen) || seen == null) run.Seen[si] = seen = new List<string>();
                foreach (var k in met) if (!seen.Contains(k)) seen.Add(k);
                // Hits keep the set's label order, each label once.
                hits = labels.Distinct().Where(seen.Contains).ToList();
            }
            else hits = met;

            // The set with the most hits leads. A leader with need 0 is replaced by the first set
            // that has a positive need, even one with fewer hits, so NeedHits shows a real target.
            if (hits.Count > bestHits || (bestNeed == 0 && need > 0)) { bestHits = hits.Count; bestNeed = need; }
            // The first set in step order that reaches its need wins; later sets cannot replace
            // it.
            if (winner == null && need > 0 && hits.Count >= need) { winner = si; winnerMet = hits; }
        }

        // Progress is stored even when no set completed this bar.
        run.BestSetHits = bestHits; run.NeedHits = bestNeed;
        if (winner is not { } win || winnerMet == null) return;

        // Step numbers are shown one-based: the first step is "L2·1".
        var label = run.Step + 1;
        run.Marks.Add(new SwingMark { Level = $"L2·{label.ToString(System.Globalization.CultureInfo.InvariantCulture)}", At = t, Price = price, Met = winnerMet });
        // The event shows the winning hits over that set's total number of conditions, not over
        // its need.
        events.Add(new SwingEvent(t, run.Symbol, run.CubeId, cube.Name, "l2",
            $"L2 step {label.ToString(System.Globalization.CultureInfo.InvariantCulture)}: {winnerMet.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{cube.Sets[win].Conditions.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)} · {string.Join(", ", winnerMet)}", price));

        run.Step++;
        // Progress resets so the display starts the next step at zero.
        run.BestSetHits = 0; run.NeedHits = 0;
        // After the last step the run waits at L3. Otherwise the next step's sets get empty Seen
        // lists, so hits from earlier bars never count toward a later step.
        if (run.Step >= steps.Count) run.Phase = SwingPhase.L3;
        else foreach (var next in steps[run.Step]) run.Seen[next] = new List<string>();
    }

    /// <summary>L3 levels from the map: target and fail as percents of the entry, or as ATR multiples.</summary>
    internal static (decimal Target, decimal Invalidate) Levels(SwingCube cube, decimal entry, decimal? atr)
    {
        // Any direction other than Down is scored as long.
        var up = cube.Direction != SwingDirection.Down;
        decimal target, fail;
        // ATR mode applies only with a positive ATR; otherwise, or when ATR is missing, the
        // percent rule is used. Example: entry 100, ATR 2, TargetAtr 3, FailAtr 1.5 gives target
        // 106 and fail 97 long.
        if (cube.TargetMode == SwingTargetMode.Atr && atr is { } a && a > 0)
        {
            target = up ? entry + cube.TargetAtr * a : entry - cube.TargetAtr * a;
            fail = up ? entry - cube.FailAtr * a : entry + cube.FailAtr * a;
        }
        else
        {
            // Example: entry 100, TargetPct 5, FailPct 2 give target 105 and fail 98 long, 95 and
            // 102 short.
            target = up ? entry * (1 + cube.TargetPct / 100) : entry * (1 - cube.TargetPct / 100);
            fail = up ? entry * (1 - cube.FailPct / 100) : entry * (1 + cube.FailPct / 100);
        }
        // Never let a level reach zero or go negative.
        if (target <= 0) target = entry * 0.01m;
        // Example: a short with TargetPct 120 computes 100 × (1 − 1.2) = −20, which becomes 1,
        // i.e. 1% of entry.
        if (fail <= 0) fail = entry * 0.01m;
        return (target, fail);
    }

    internal static decimal? AtrAt(SwingSeries s, SwingTf tf, DateTimeOffset t)
    {
        // ATR(14) on the given timeframe at the last bar closed by t; null when nothing has closed
        // or the ATR array is shorter.
        var count = s.ClosedCount(tf, t);
        if (count <= 0) return null;
        var atr = SwingCalc.Of(s).Atr(tf, 14);
        return count - 1 < atr.Length ? atr[count - 1] : null;
    }

    private static void Enter(SwingCube cube, SwingRun run, SwingSeries s, decimal price, DateTimeOffset t, List<SwingEvent> events)
    {
        // A non-positive entry price does nothing; the run stays at L3 and the next bar tries
        // again.
        if (price <= 0) return;
        // ATR is read on the cube's own ATR timeframe at the entry close and kept on the run for
        // trailing.
        var atr = AtrAt(s, cube.AtrTf, t);
        var (target, fail) = Levels(cube, price, atr);
        // Phase becomes Done while Status is Pin: the run is still open and is now scored against
        // target and fail.
        run.Phase = SwingPhase.Done; run.Status = SwingStatus.Pin; run.Direction = cube.Direction;
        // FailStart keeps the original stop, so Trail and Finish can tell whether it has moved.
        run.EntryAt = t; run.Entry = price; run.Target = target; run.Fail = fail; run.FailStart = fail; run.Atr = atr;
        // The scoring window restarts at entry: EvalDays on SwingClock, and DayCount now refers to
        // it.
        run.Deadline = SwingClock.AddDays(t, cube.EvalDays, s.IsCrypto); run.DayCount = cube.EvalDays;
        run.Last = price; run.LastAt = t; run.BestPct = 0; run.WorstPct = 0;
        run.BestSetHits = 0; run.NeedHits = 0;
        run.Marks.Add(new SwingMark { Level = "L3", At = t, Price = price,
            Met = new List<string> { SwingCatalog.Describe(cube.Bottom) } });
        events.Add(new SwingEvent(t, run.Symbol, run.CubeId, cube.Name, "entry",
            $"L3 entry {SwingText.Money(price)} · target {SwingText.Money(target)} · fail {SwingText.Money(fail)}", price));
    }

    private static void Expire(SwingRun run, DateTimeOffset windowEnd, List<SwingEvent> events)
    {
        // The result time is the window end, not the late bar's time.
        run.Status = SwingStatus.Expired; run.ResultAt = windowEnd;
        // DayCount 0 or less is shown as 1.
        var n = run.DayCount > 0 ? run.DayCount : 1;
        var unit = run.IsCrypto ? (n == 1 ? "day" : "days") : (n == 1 ? "session" : "sessions");
        events.Add(new SwingEvent(windowEnd, run.Symbol, run.CubeId, run.CubeName, "expired",
            $"Expired · L3 not reached within {n.ToString(System.Globalization.CultureInfo.InvariantCulture)} {unit}", run.Last));
    }

    /// <summary>
    /// Percents are signed so that positive is always in the run's favour. Example long from 100
    /// with high 104 and low 97: best 4, worst −3; short from 100 with low 96 and high 103: best 4,
    /// worst −3.
    /// </summary>
    private static void Track(SwingRun run, decimal entry, decimal favorable, decimal adverse)
    {
        var up = run.Direction != SwingDirection.Down;
        var f = up ? (favorable / entry - 1) * 100 : (1 - favorable / entry) * 100;
        var a = up ? (adverse / entry - 1) * 100 : (1 - adverse / entry) * 100;
        if (run.BestPct == null || f > run.BestPct) run.BestPct = f;
        if (run.WorstPct == null || a < run.WorstPct) run.WorstPct = a;
    }

    /// <summary>ATR trailing: once the move is TrailAfterAtr ATRs in profit, the fail level follows by TrailAtr ATRs from the best.</summary>
    private static void Trail(SwingCube? cube, SwingRun run, decimal entry, DateTimeOffset t, List<SwingEvent> events)
    {
        // Trailing needs the Trail stop style, a positive entry ATR, a recorded best excursion and
        // a current fail level.
        if (cube is not { Stop: SwingStopStyle.Trail } || run.Atr is not { } atr || atr <= 0 ||
            run.BestPct == null || run.Fail == null) return;
        var up = run.Direction != SwingDirection.Down;
        // The best price is rebuilt from BestPct, since only the percent is stored.
        var mfe = up ? entry * (1 + run.BestPct.Value / 100) : entry * (1 - run.BestPct.Value / 100);
        if ((up ? mfe - entry : entry - mfe) < cube.TrailAfterAtr * atr) return;
        // Example long: entry 100, ATR 2, TrailAfterAtr 2, TrailAtr 1.5, best 5%. The best price
        // is 105 and the 5-point move reaches 4, so the new fail is 102.
        var newFail = up ? mfe - cube.TrailAtr * atr : mfe + cube.TrailAtr * atr;
        // The fail level only tightens: a long's fail never moves down and a short's never moves
        // up.
        if (up ? newFail <= run.Fail.Value : newFail >= run.Fail.Value) return;
        // Only the first move away from the original stop emits an event; later tightenings are
        // silent.
        var first = run.FailStart is { } fs && run.Fail.Value == fs;
        run.Fail = newFail;
        if (first) events.Add(new SwingEvent(t, run.Symbol, run.CubeId, run.CubeName, "trail",
            $"Trailing stop on · fail {SwingText.Money(newFail)}", run.Last));
    }

    private static void ScorePin(SwingCube? cube, SwingRun run, SwingSeries s, OhlcBar bar, DateTimeOffset t, DateTimeOffset prevT, List<SwingEvent> events)
    {
        // Runs without a usable entry are left untouched.
        if (run.Entry is not { } entry || entry <= 0 || run.EntryAt is not { } start) return;
        if (bar.Time < start) return; // the bar that CONTAINS the cross is before E, not after it
        var up = run.Direction != SwingDirection.Down;

        // A bar opening at or after the deadline resolves the run before its prices are checked,
        // so moves after the deadline never count.
        if (run.Deadline is { } deadline && bar.Time >= deadline)
        {
            // When the silence before that bar spans the deadline by more than GapHours of trading
            // time, the outcome is Unknown rather than a timeout.
            if (prevT < deadline && TradingHours(s.IsCrypto, prevT, bar.Time) > GapHours)
            { run.Note = $"data gap {Clock(prevT, s.IsCrypto)} – {Clock(bar.Time, s.IsCrypto)}"; Finish(run, SwingStatus.Unknown, null, deadline, events); return; }
            // Otherwise it times out at the last known price, or at entry when none was recorded.
            Finish(run, SwingStatus.TimedOut, run.Last ?? entry, deadline, events); return;
        }

        if (TradingHours(s.IsCrypto, prevT, bar.Time) > GapHours)
            run.Note = $"data gap {Clock(prevT, s.IsCrypto)} – {Clock(bar.Time, s.IsCrypto)}"; // a hole in the data, not a loss

        // The bar's extremes are used, so an intrabar touch of either level counts.
        var hitFail = run.Fail is { } fail && (up ? bar.Low <= fail : bar.High >= fail);
        bool hitTarget = run.Target is { } target && (up ? bar.High >= target : bar.Low <= target);
        // Excursions are tracked before resolving, so the final bar's high and low are included.
        Track(run, entry, up ? bar.High : bar.Low, up ? bar.Low : bar.High);
        run.Last = bar.Close; run.LastAt = t;

        // Both inside one bar: the stop counts first.
        if (hitFail) { Finish(run, SwingStatus.Miss, run.Fail, t, events); return; }
        if (hitTarget) { Finish(run, SwingStatus.Hit, run.Target, t, events); return; }
        // Trailing is applied after the hit checks, so a stop moved on this bar only applies from
        // the next one.
        Trail(cube, run, entry, t, events);
        // Covers a bar that opens before the deadline and closes on or after it; the price is that
        // bar's close.
        if (run.Deadline is { } dl && t >= dl) Finish(run, SwingStatus.TimedOut, bar.Close, dl, events);
    }

    private static void Finish(SwingRun run, SwingStatus status, decimal? price, DateTimeOffset at, List<SwingEvent> events)
    {
        run.Status = status; run.Phase = SwingPhase.Done; run.ResultAt = at;
        // The move is the raw price change from entry, not flipped for shorts: a short hit at 95
        // from 100 reads −5.
        var movePct = price is { } p && run.Entry is { } e && e > 0 ? (p / e - 1) * 100 : (decimal?)null;
        run.MovePct = movePct;
        // A fail that differs from FailStart means the trailing stop moved it.
        var trailed = run.Fail is { } f && run.FailStart is { } fs && f != fs;
        // Duration is from entry to the result time, and is empty when the run never entered.
        var took = run.EntryAt is { } start ? $" after {SwingText.Duration(at - start)}" : "";
        string type, text;
        switch (status)
        {
            case SwingStatus.Hit: type = "hit"; text = $"HIT {SwingText.Pct(movePct.GetValueOrDefault())}{took}"; break;
            case SwingStatus.Miss:
                type = "miss"; if (trailed) run.Note = "trailing stop";
                text = $"MISS {SwingText.Pct(movePct.GetValueOrDefault())}{took}{(trailed ? " · trailing stop" : "")}"; break;
            // Timeouts use the event type "exp" and also show the best excursion reached.
            case SwingStatus.TimedOut: type = "exp"; text = $"EXP {SwingText.Pct(movePct.GetValueOrDefault())} · best {SwingText.Pct(run.BestPct.GetValueOrDefault())}"; break;
            // Every other status, in practice Unknown, shows the note set by the caller.
            default: type = "unknown"; text = $"Unknown · {run.Note ?? "no bars at the deadline"}"; break;
        }
        // The event carries the resolution price, which is null for Unknown.
        events.Add(new SwingEvent(at, run.Symbol, run.CubeId, run.CubeName, type, text, price, movePct));
    }

    /// <summary>Cheap per-second pass: feed live prices into open monitors between bars.</summary>
    public IReadOnlyList<SwingEvent> Live(string symbol, decimal price, DateTimeOffset now, IReadOnlyList<SwingCube> cubes)
    {
        var events = new List<SwingEvent>();
        // Blank symbols and non-positive prices are ignored and do not bump Version.
        if (string.IsNullOrWhiteSpace(symbol) || price <= 0) return events;
        var changed = false;
        // Between bars only L3 runs are watched, against their own target and fail levels.
        foreach (var run in State.Runs.Where(r => r.Status == SwingStatus.Pin &&
            string.Equals(r.Symbol, symbol, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            // Only PIN runs on this symbol are checked here; runs without a usable entry are
            // skipped.
            if (run.Entry is not { } entry || entry <= 0 || run.EntryAt is not { } start) continue;
            if (now < start) continue; // replayed prices between entry and close must not score a future run
            if (run.Deadline is { } dl && now >= dl) continue; // timeout resolves on a BAR close, never on a price
            // Without a matching cube the run is still scored, but it cannot trail and no cooldown
            // starts.
            var cube = FindCube(cubes, run.CubeId);
            var up = run.Direction != SwingDirection.Down;
            // The tick is both the favourable and the adverse price, so best and worst can only
            // widen toward it.
            run.Last = price; run.LastAt = now; Track(run, entry, price, price); changed = true;
            var lane = LaneKey(run.CubeId, run.Symbol);
            // Fail is tested before target, and each resolves at its level price, not at the tick.
            if (run.Fail is { } fail && (up ? price <= fail : price >= fail)) { Finish(run, SwingStatus.Miss, fail, now, events); StartCooldown(cube, run, lane); continue; }
            if (run.Target is { } target && (up ? price >= target : price <= target)) { Finish(run, SwingStatus.Hit, target, now, events); StartCooldown(cube, run, lane); continue; }
            Trail(cube, run, entry, now, events);
        }
        // Live passes also count as changes, so a view repaints on each price update.
        if (changed || events.Count > 0) _version++;
        return events;
    }

    /// <summary>Dismiss a row the user clicked off. The run stops being live. Returns null if already closed.</summary>
    public SwingEvent? Dismiss(string runKey, DateTimeOffset now, IReadOnlyList<SwingCube>? cubes)
    {
        // Keys match exactly and case-sensitively, unlike the lane lookups.
        var run = State.Runs.FirstOrDefault(r => string.Equals(r.Key, runKey, StringComparison.Ordinal));
        // An unknown key or a closed run returns null and changes nothing.
        if (run is not { IsOpen: true }) return null;
        // ResultAt is the time of the dismissal, not a bar time.
        run.Status = SwingStatus.Dismissed; run.ResultAt = now;
        // A dismissal starts the same cooldown as a resolved run, so the lane cannot restart on
        // the next cross.
        StartCooldown(FindCube(cubes ?? Array.Empty<SwingCube>(), run.CubeId), run, LaneKey(run.CubeId, run.Symbol));
        _version++;
        return new SwingEvent(now, run.Symbol, run.CubeId, run.CubeName, "dismissed", "Dismissed", run.Last);
    }

    /// <summary>The Swing tab's one-line status of a cube's open runs.</summary>
    public string Progress(SwingCube? cube, DateTimeOffset now)
    {
        // A missing cube and a cube with no open runs give the same text.
        if (cube == null) return "Right now: nothing has started";
        var open = State.Runs.Where(r => r.IsOpen && string.Equals(r.CubeId, cube.Id, StringComparison.OrdinalIgnoreCase)).ToList();
        if (open.Count == 0) return "Right now: nothing has started";
        var parts = new List<string>();
        // L2 and L3 waits are listed oldest L1 first.
        var l2 = open.Where(r => r.Status == SwingStatus.Wait).OrderBy(r => r.L1At ?? DateTimeOffset.MaxValue).ToList();
        if (l2.Count > 0)
        {
            // Only the first listed symbol gets "of N"; the others show just their day number.
            parts.Add($"L1 met on {SwingText.JoinAnd(l2.Select((r, k) => $"{SwingText.Short(r.Symbol)} ({SwingText.DayWord(r.IsCrypto)} {r.DayNumber(now).ToString(System.Globalization.CultureInfo.InvariantCulture)}{(k == 0 ? " of " + r.DayCount.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")})").ToList())}");
            // Symbols still in L2 with at least one hit show hits over need.
            var best = l2.Where(r => r.Phase == SwingPhase.L2 && r.BestSetHits > 0).ToList();
            if (best.Count > 0) parts.Add($"L2 {SwingText.JoinAnd(best.Select(r => $"{r.BestSetHits.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{r.NeedHits.ToString(System.Globalization.CultureInfo.InvariantCulture)} on {SwingText.Short(r.Symbol)}").ToList())}");
            // Runs whose L2 steps are done and that wait for the L3 entry condition.
            var l3 = l2.Where(r => r.Phase == SwingPhase.L3).ToList();
            parts.Add(l3.Count > 0 ? $"at L3: {SwingText.JoinAnd(l3.Select(r => SwingText.Short(r.Symbol)).ToList())}" : "nothing at L3");
        }
        // Entered runs, oldest entry first, each with its own day count.
        var pins = open.Where(r => r.Status == SwingStatus.Pin).OrderBy(r => r.EntryAt ?? DateTimeOffset.MaxValue).ToList();
        if (pins.Count > 0) parts.Add($"PIN on {SwingText.JoinAnd(pins.Select(r => $"{SwingText.Short(r.Symbol)} ({SwingText.DayWord(r.IsCrypto)} {r.DayNumber(now).ToString(System.Globalization.CultureInfo.InvariantCulture)} of {r.DayCount.ToString(System.Globalization.CultureInfo.InvariantCulture)})").ToList())}");
        return "Right now: " + string.Join(" · ", parts);
    }

    /// <summary>
    /// Hours between two points counting ONLY trading time. Crypto counts everything; stocks
    /// count the regular session on trading days and nothing else -- Friday 3 PM ET to Monday
    /// 9:30 ET is one hour. Partial days count only the part inside the session.
    /// </summary>
    internal static double TradingHours(bool isCrypto, DateTimeOffset a, DateTimeOffset b)
    {
        // Reversed or equal points give 0.
        if (b <= a) return 0;
        // Crypto counts all wall-clock time.
        if (isCrypto) return (b - a).TotalHours;
        double hours = 0;
        // Days are walked by their ET date.
        var start = SwingDataEt.Date(a); var end = SwingDataEt.Date(b);
        // The loop ends after at most 800 calendar days, however long the span is.
        for (int guard = 0; start <= end && guard < 800; start = start.AddDays(1))
        {
            guard++;
            // Non-trading days add nothing, so weekends and holidays close no gap.
            if (!MarketCalendar.IsTradingDay(start)) continue;
            var open = SwingDataEt.At(start, SwingDataEt.Open);
            var close = SwingDataEt.At(start, SwingDataEt.Close);
            // Each session is clipped to the span: with a at 11:00 ET, only the part from 11:00 to
            // the close counts that day.
            var from = open > a ? open : a;
            var to = close < b ? close : b;
            if (to > from) hours += (to - from).TotalHours;
        }
        return hours;
    }

    /// <summary>
    /// Crypto times are shown in the machine's local time, stocks in ET.
    /// </summary>
    private static string Clock(DateTimeOffset t, bool isCrypto) =>
        (isCrypto ? t.ToLocalTime() : SwingDataEt.ToEt(t)).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);

    // --- the shared L1/L2 rule engine ---------------------------------------

    /// <summary>
    /// One condition at a point in time. null = not evaluable yet. The cross-asset pair
    /// compares a closed bar against the benchmark bar that contains the same instant.
    /// </summary>
    public static bool? Evaluate(SwingCondition c, SwingSeries s, DateTimeOffset at, SwingSeries? btc = null, SwingSeries? spx = null)
    {
        // A null condition or series, and the listed exceptions, all give null (not evaluable). A
        // NullReferenceException is not caught here; Advance's per-lane catch handles it.
        if (c == null || s == null) return null;
        try { return EvaluateCore(c, s, at, btc, spx); }
        catch (Exception e) when (e is ArithmeticException or ArgumentException or IndexOutOfRangeException or InvalidOperationException) { return null; }
    }

    private static bool? EvaluateCore(SwingCondition c, SwingSeries s, DateTimeOffset at, SwingSeries? btc, SwingSeries? spx)
    {
        // An id missing from the catalog is not evaluable.
        var ind = SwingCatalog.Find(c.Id);
        if (ind == null) return null;
        // A rule for the wrong asset class is a definite false, not null, so it can never complete
        // a set.
        if (ind.CryptoOnly && !s.IsCrypto || ind.StocksOnly && s.IsCrypto) return false;
        var tf = c.Tf;
        var bars = s.Bars(tf);
        // Bars on the condition's own timeframe closed by the evaluation instant; i is the last of
        // them.
        var count = s.ClosedCount(tf, at);
        if (count <= 0) return null; // nothing for this timeframe yet
        var calc = SwingCalc.Of(s);
        int i = count - 1;

        switch (ind.Id)
        {
            // These rules depend on the instant or on a benchmark series, so they bypass the memo.
            case "near_val":
            case "above_vah":
                return ValueAreaCondition(ind.Id, c, s, calc, at, i);
            case "vs_btc":
            case "vs_btc_weak":
                return Relative(ind.Id == "vs_btc", c, calc, btc, at, i);
            case "vs_spx":
            case "vs_spx_weak":
                return Relative(ind.Id == "vs_spx", c, calc, spx, at, i);
        }

        // Memoize per closed-bar count: the same condition on the same bar is computed once.
        var memoKey = ind.Id + "|" + tf + "|" + c.N.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
            c.A.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" +
            c.B.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (c.Touch ? "t" : "c");
        // One memo per series calculation and key, indexed by the closed-bar count, so a new
        // closed bar computes afresh.
        var memo = calc.Memo(memoKey);
        // Reads and writes are locked, but Rule runs outside the lock, so two concurrent callers
        // may both compute the same entry.
        lock (memo) { if (memo.TryGetValue(count, out var cached)) return cached; }
        var result = Rule(ind.Id, c, bars, calc, tf, i);
        lock (memo) { memo[count] = result; }
        return result;
    }

    // --- value helpers ------------------------------------------------------

    private static decimal? At(decimal?[] a, int i) => i >= 0 && i < a.Length ? a[i] : null;

    private static decimal MinLow(IReadOnlyList<OhlcBar> bars, int from, int to)
    {
        // An empty range returns decimal.MaxValue, so any real low compares below it.
        decimal m = decimal.MaxValue;
        for (int i = from; i <= to; i++) if (bars[i].Low < m) m = bars[i].Low;
        return m;
    }

    private static decimal MaxHigh(IReadOnlyList<OhlcBar> bars, int from, int to)
    {
        // An empty range returns decimal.MinValue.
        decimal m = decimal.MinValue;
        for (int i = from; i <= to; i++) if (bars[i].High > m) m = bars[i].High;
        return m;
    }

    private static decimal Avg(decimal[] v, int from, int to)
    {
        // An empty range averages to 0.
        if (to < from) return 0;
        decimal s = 0; for (int i = from; i <= to; i++) s += v[i];
        return s / (to - from + 1);
    }

    /// <summary>Is `a` above/below `b` on this bar after crossing it within the last three bars?</summary>
    private static bool? Cross(decimal?[] a, decimal?[] b, int i, bool up)
    {
        // The current bar must already be on the wanted side; otherwise the result is false.
        var a0 = At(a, i); var b0 = At(b, i);
        if (a0 == null || b0 == null) return null;
        if (up ? a0 <= b0 : a0 >= b0) return false;
        // the cross may have landed up to two bars back
        for (int k = i; k >= i - 2 && k >= 1; k--)
        {
            // Example: a crossing above b between bars i−3 and i−2 is found at k = i−2 and gives
            // true; one a bar earlier is outside the window and gives false. k stays at 1 or more
            // so k−1 is a valid index.
            var pa = At(a, k - 1); var pb = At(b, k - 1); var ca = At(a, k); var cb = At(b, k);
            if (pa == null || pb == null || ca == null || cb == null) continue;
            if (up ? pa <= pb && ca > cb : pa >= pb && ca < cb) return true;
        }
        return false;
    }

    private static bool? VolumeOk(decimal[] vol, int i, decimal ratio)
    {
        // A ratio of zero or less turns the volume check off.
        if (ratio <= 0) return true;
        // Averages up to the 20 bars before i, excluding i. Example: i = 5 uses bars 0 to 4; i = 0
        // has no history and gives null.
        var look = Math.Min(20, i);
        if (look < 1) return null;
        var avg = Avg(vol, i - look, i - 1);
        // An average of zero gives null, not a pass.
        return avg > 0 ? vol[i] >= ratio * avg : null;
    }

    private static bool? Rule(string id, SwingCondition c, IReadOnlyList<OhlcBar> bars, SwingCalc calc, SwingTf tf, int i)
    {
        // An index outside the bar list is not evaluable.
        if (i < 0 || i >= bars.Count) return null;
        var closes = calc.Closes(tf);
        switch (id)
        {
            case "above_sma":
            case "below_sma":
            {
                // The SMA period is N, at least 1; null while the SMA is still warming up.
                var ma = At(calc.Sma(tf, Math.Max(1, c.N)), i);
                return ma is { } m ? (id == "above_sma" ? closes[i] > m : closes[i] < m) : null;
            }
            case "sma_cross_up":
            case "sma_cross_down":
                // A, cast to int, is the first SMA's period and N the second's; the cross is of
                // the A-period line over the N-period one.
                return Cross(calc.Sma(tf, Math.Max(1, (int)c.A)), calc.Sma(tf, Math.Max(1, c.N)), i, id == "sma_cross_up");
            case "higher_lows":
            case "lower_highs":
            {
                // Example: N = 10 gives w = 5, needs 10 bars, and compares bars i−4..i with
                // i−9..i−5.
                var w = Math.Max(2, c.N / 2);
                if (i + 1 < 2 * w) return null;
                return id == "higher_lows" ? MinLow(bars, i - w + 1, i) > MinLow(bars, i - 2 * w + 1, i - w)
                                           : MaxHigh(bars, i - w + 1, i) < MaxHigh(bars, i - 2 * w + 1, i - w);
            }
            case "adx_trend":
                // ADX at or above A; null before ADX exists.
                return At(calc.Adx(tf), i) is { } adx ? adx >= c.A : null;
            case "rsi_below":
            case "rsi_above":
            case "rsi_between":
            {
                var r = At(calc.Rsi(tf, 14), i);
                if (r == null) return null;
                var v = r.Value;
                // For "between" the bounds may be given in either order and both ends are
                // included.
                return id == "rsi_below" ? v <= c.A : id == "rsi_above" ? v >= c.A : v >= Math.Min(c.A, c.B) && v <= Math.Max(c.A, c.B);
            }
            case "rsi_bull_div":
            case "rsi_bear_div":
            {
                // Bullish: the last five bars make a lower low than the bars before them,
                // while the RSI at that low stays above the earlier bars' lowest RSI.
                // Bearish mirrors it with highs.
                var w = Math.Max(7, c.N);
                // w is at least 7, so there are always at least two earlier bars to compare with
                // the last five.
                if (i + 1 < w) return null;
                var rsi = calc.Rsi(tf, 14);
                var bull = id == "rsi_bull_div";
                int ext = -1;
                // Finds the lowest low (or highest high) among the last five bars; ties keep the
                // earliest.
                for (int k = i - 4; k <= i; k++)
                    if (ext < 0 || (bull ? bars[k].Low < bars[ext].Low : bars[k].High > bars[ext].High)) ext = k;
                // Example: w = 7 compares against bars i−6 and i−5.
                var from = i - w + 1; var to = i - 5;
                var newExtreme = bull ? bars[ext].Low < MinLow(bars, from, to) : bars[ext].High > MaxHigh(bars, from, to);
                if (!newExtreme) return false;
                // RSI is read at the extreme bar itself, not at i.
                var cur = At(rsi, ext);
                if (cur == null) return null;
                decimal? extreme = null;
                for (int k = from; k <= to; k++)
                {
                    var r = At(rsi, k);
                    if (r != null && (extreme == null || (bull ? r.Value < extreme.Value : r.Value > extreme.Value))) extreme = r;
                }
                if (extreme == null) return null;
                return bull ? cur.Value > extreme.Value : cur.Value < extreme.Value;
            }
            case "macd_cross_up":
            case "macd_cross_down":
                // Uses the same three-bar crossing window as the SMA cross.
                return Cross(calc.MacdLine(tf), calc.MacdSignal(tf), i, id == "macd_cross_up");
            case "range_contraction":
            {
                // N = bars to average over; the current ATR% must be at most A% of that average.
                var n = Math.Max(2, c.N);
                if (i + 1 < n) return null;
                var ap = calc.AtrPct(tf);
                var cur = At(ap, i);
                if (cur == null) return null;
                decimal sum = 0;
                // A gap anywhere in the window makes the rule not evaluable.
                for (int k = i - n + 1; k <= i; k++) { var x = At(ap, k); if (x == null) return null; sum += x.Value; }
                var baseline = sum / n;
                // Example: N = 20 with an average ATR% of 2 and A = 70 passes when the current
                // ATR% is at most 1.4.
                return baseline > 0 && cur.Value <= c.A / 100 * baseline;
            }
            case "bb_squeeze":
            {
                // N = lookback; the width now must sit within A% of the lookback's own
                // narrowest width.
                var n = Math.Max(2, c.N);
                if (i + 1 < n) return null;
                var w = calc.BbWidth(tf);
                var cur = At(w, i);
                if (cur == null) return null;
                decimal lo = decimal.MaxValue;
                // The window includes the current bar, so the current width can itself be the
                // narrowest.
                for (int k = i - n + 1; k <= i; k++) { var x = At(w, k); if (x != null && x.Value < lo) lo = x.Value; }
                // Example: a narrowest width of 4 and A = 10 pass widths up to 4.4.
                return cur.Value <= (1 + c.A / 100) * lo;
            }
            case "inside_bars":
            {
                // Example: A = 2 needs bars i−1 and i each inside the bar before them, and at
                // least three bars in total.
                var w = Math.Max(1, (int)c.A);
                if (i - w < 0) return null;
                for (int k = i - w + 1; k <= i; k++)
                    if (bars[k].High > bars[k - 1].High || bars[k].Low < bars[k - 1].Low) return false;
                return true;
            }
            case "volume_dryup":
            {
                // The baseline averages the last w bars including the current one; A is a plain
                // ratio. Example: a baseline of 1000 and A = 0.5 pass when the last five bars
                // average at most 500.
                var w = Math.Max(5, c.N);
                if (i + 1 < w) return null;
                var vol = calc.Volumes(tf);
                var baseline = Avg(vol, i - w + 1, i);
                if (baseline <= 0) return null;
                return Avg(vol, i - 4, i) <= c.A * baseline;
            }
            case "volume_surge":
            {
                // The baseline is the w bars before i, excluding i. Example: baseline 1000 and A =
                // 2 need at least 2000 on the current bar.
                var w = Math.Max(1, c.N);
                if (i < w) return null;
                var vol = calc.Volumes(tf);
                var baseline = Avg(vol, i - w, i - 1);
                return baseline > 0 ? vol[i] >= c.A * baseline : null;
            }
            case "obv_falling":
            case "obv_rising":
            {
                var w = Math.Max(1, c.N);
                if (i < w) return null;
                var obv = calc.Obv(tf);
                // OBV is compared with its value w bars earlier, so a flat OBV fails both
                // directions.
                return id == "obv_rising" ? obv[i] > obv[i - w] : obv[i] < obv[i - w];
            }
            case "breakout_high":
            case "breakdown_low":
            {
                var w = Math.Max(1, c.N);
                if (i < w) return null;
                // The level is the extreme of the w bars before i. Touch uses this bar's high or
                // low; otherwise the close must break it. A then sets the volume ratio the
                // breakout bar must meet.
                bool cross = id == "breakout_high" ? (c.Touch ? bars[i].High : closes[i]) > MaxHigh(bars, i - w, i - 1)
                                                   : (c.Touch ? bars[i].Low : closes[i]) < MinLow(bars, i - w, i - 1);
                return cross ? VolumeOk(calc.Volumes(tf), i, c.A) : false;
            }
            case "pullback_sma":
            {
                var sma = calc.Sma(tf, Math.Max(1, c.N));
                // Null until the SMA exists both now and five bars back.
                var cur = At(sma, i); var then = At(sma, i - 5);
                if (cur == null || then == null) return null;
                if (cur.Value <= then.Value) return false; // uptrend: the SMA is above where it was 5 bars back
                // Example: SMA 100 and A = 1 give a band of 1; without Touch the close must lie
                // within 99 to 101, with Touch the bar's range must reach into that band.
                var band = cur.Value * c.A / 100;
                return c.Touch ? bars[i].Low <= cur.Value + band && bars[i].High >= cur.Value - band
                               : Math.Abs(closes[i] - cur.Value) <= band;
            }
            case "range_position":
            {
                var n = Math.Max(2, c.N);
                if (i + 1 < n) return null;
                // The range covers the last n bars including the current one.
                var hi = MaxHigh(bars, i - n + 1, i); var lo = MinLow(bars, i - n + 1, i);
                // A flat range has no position, so the rule is not evaluable.
                if (hi <= lo) return null;
                // Example: high 110, low 100, close 103 gives 30.
                var pos = (closes[i] - lo) / (hi - lo) * 100;
                return pos >= Math.Min(c.A, c.B) && pos <= Math.Max(c.A, c.B);
            }
            default:
                // Unknown indicator: not evaluable.
                return null;
        }
    }

    private static bool? ValueAreaCondition(string id, SwingCondition c, SwingSeries s, SwingCalc calc, DateTimeOffset at, int i)
    {
        // The value area is always taken on hourly bars, whatever the condition's timeframe.
        var hours = s.ClosedCount(SwingTf.H1, at);
        if (hours <= 0) return null;                   // not a single full hour of data yet
        var area = calc.ValueAreaAt(hours - 1);        // the last COMPLETED hour's area
        if (area == null) return null;
        // The price compared is the condition timeframe's last closed close.
        var closes = calc.Closes(c.Tf);
        if (i < 0 || i >= closes.Length) return null;
        if (id == "above_vah") return closes[i] > area.Vah;
        if (area.Val <= 0) return null;
        // Example: VAL 100, close 101.5 and A = 2 give a distance of 1.5%, so it passes; the
        // distance counts in both directions.
        return Math.Abs(closes[i] - area.Val) / area.Val * 100 <= c.A;
    }

    /// <summary>
    /// Alt and benchmark returns over the SAME N bars, matched by the evaluation instant
    /// (the benchmark bar containing it). A benchmark with no bar at or before that
    /// instant is not aligned: not evaluable.
    /// </summary>
    private static bool? Relative(bool strong, SwingCondition c, SwingCalc calc, SwingSeries? bench, DateTimeOffset at, int i)
    {
        // No benchmark means not evaluable, not a fail.
        if (bench == null) return null;
        var n = Math.Max(1, c.N);
        var closes = calc.Closes(c.Tf);
        if (i < n || i >= closes.Length || closes[i - n] <= 0) return null;
        // The benchmark index comes from its own bars closed at the same instant, not from the
        // alt's index.
        var bCount = bench.ClosedCount(c.Tf, at);
        var bCloses = SwingCalc.Of(bench).Closes(c.Tf);
        var bi = bCount - 1;
        if (bi < n || bi >= bCloses.Length || bCloses[bi - n] <= 0) return null;
        // Example: alt up 10% and benchmark up 4% give a diff of 6. With A = 5 the strong rule
        // passes; the weak rule would need a diff of −5 or less.
        var alt = closes[i] / closes[i - n] - 1;
        var base1 = bCloses[bi] / bCloses[bi - n] - 1;
        var diff = (alt - base1) * 100;
        return strong ? diff >= c.A : diff <= -c.A;
    }
}
