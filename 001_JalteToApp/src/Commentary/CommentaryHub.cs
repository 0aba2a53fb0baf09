/*
 * Turns each poll of the watchboard into commentary by comparing it with state kept from earlier
 * polls. PollCubes walks the convergence runs and records each run's last phase and status in
 * _runState under a per-run key. When these change, it emits a CommentEvent and queues cards, pins
 * or charts through HoldForVoice and ChartWithVoice. An arc is created in _arcs when a run arms
 * and is moved to KeepClosedArc when the run resolves. PollCards tracks per-ticker price state in
 * _cards to raise VWAP crossings, day highs and lows, big moves and indicator chips, broadcasts a
 * tick, and feeds prices to any open arcs for that ticker to detect milestones.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

/// <summary>
/// The live conductor. It reads the watchboard, diffs against what it
/// already said, and queues what changed.
/// </summary>
public sealed partial class CommentaryHub : IDisposable
{
    /// <summary>
    /// Runs with no cube are skipped. Tickers that Watch does not match take the filler path if one
    /// exists, and the board path otherwise.
    /// </summary>
    private void PollCubes(DateTimeOffset now, TimeSpan? rec)
    {
        foreach (var (run, cube) in _board.CommentaryRuns())
        {
            if (cube is null) continue;
            if (Watch(run.Ticker) is not { } ticker)
            {
                if (_s.FillerFor(run.Ticker) is { } micro) { FillerRun(run, cube, micro, now, rec); continue; }
                BoardRun(run, cube, now, rec);
                continue;
            }
            // The key joins the upper-cased ticker, cube id and L1 time ticks, so a run whose L1
            // time changes is tracked as a new run. For example, ticker "abc" with cube id 7 and
            // no L1 time gives "ABC|7|-".
            var key = $"{run.Ticker.ToUpperInvariant()}|{run.CubeId}|{run.L1At?.UtcTicks.ToString(Inv) ?? "-"}";
            // Any direction other than Down counts as up.
            var up = cube.Direction != ConvergenceDirection.Down;
            // On first sighting, state is recorded so later polls can diff against it. No change
            // block runs on this pass.
            if (!_runState.TryGetValue(key, out var before))
            {
                _runState[key] = (run.Phase, run.Status);
                // A run first seen already armed gets its arc, levels and pin card at once, but no
                // CommentEvent is emitted on this path. The pin uses the trigger price when there
                // is no last price.
                if (run.Status == ConvergenceStatus.Armed && run.TriggerPrice is { } trig)
                {
                    var arc = CubeArc(key, run, cube, trig, up);
                    _arcs[key] = arc;
                    Card(key).Levels = CubeLevels(run, cube);
                    SendCard(arc, "pin", "PIN", run.LastPrice ?? trig);
                    continue;
                }
                // A fresh run that opens watching gets the build sentence; the
                // board map rides along the same quiet gate.
                if (run.Status == ConvergenceStatus.Watch)
                {
                    // The gate passed here is the same condition that guards the Emit below, so
                    // the card and the spoken event share one gate.
                    HoldForVoice(run.Ticker, CommentKind.CubeBuild, _primed && ticker.CubeLevels,
                        () => SendCubeCard(key, run, cube, "build"));
                    if (_primed && ticker.CubeLevels)
                        Emit(new CommentEvent { Kind = CommentKind.CubeBuild, Ticker = run.Ticker, At = now, Rec = rec,
                            Name = cube.Name, Glyph = cube.Glyph, ArcId = key, Up = up });
                }
                continue;
            }
            // Only a change in phase or status acts. The Void check at the end also needs a status
            // change, because `before` still holds the previous poll's values after _runState is
            // updated.
            if (before.Phase != run.Phase || before.Status != run.Status)
            {
                _runState[key] = (run.Phase, run.Status);
                // Every change that leaves the run watching sends a build card. Its voice gate and
                // the event below hold only when the phase moved forward to something other than
                // Confirm.
                if (run.Status == ConvergenceStatus.Watch) HoldForVoice(run.Ticker, CommentKind.CubePhase,
                    run.Phase > before.Phase && run.Phase != ConvergencePhase.Confirm && ticker.CubeLevels,
                    () => SendCubeCard(key, run, cube, "build"));
                if (run.Status == ConvergenceStatus.Watch && run.Phase > before.Phase
                    && run.Phase != ConvergencePhase.Confirm && ticker.CubeLevels)
                {
                    // StructureStop is spoken as "level 2", and any other forward phase as "level
                    // 3".
                    var word = run.Phase == ConvergencePhase.StructureStop ? "level 2" : "level 3";
                    Emit(new CommentEvent { Kind = CommentKind.CubePhase, Ticker = run.Ticker, At = now, Rec = rec,
                        Name = cube.Name, Glyph = cube.Glyph, ArcId = key, Up = up, Detail = word });
                }
                else if (run.Status == ConvergenceStatus.Armed && before.Status != ConvergenceStatus.Armed && run.TriggerPrice is { } entry)
                {
                    // Arming counts only on the transition into Armed, and the trigger price
                    // becomes the entry.
                    var arc = CubeArc(key, run, cube, entry, up);
                    _arcs[key] = arc;
                    Card(key).Levels = CubeLevels(run, cube);
                    var pinPrice = run.LastPrice ?? entry;
                    HoldForVoice(run.Ticker, CommentKind.CubeComplete, ticker.CubeComplete && _primed,
                        () => SendCard(arc, "pin", "PIN", pinPrice));
                    if (_s.ChartOnCube && _primed) ChartWithVoice(run.Ticker, CommentKind.CubeComplete, ticker.CubeComplete,
                        () => ShowChart(run.Ticker, $"{cube.Glyph} {cube.Name} · complete".Trim(), arc));
                    // When completion commentary is off for this ticker, the card and chart are
                    // still queued, but the event and PrepareArc are skipped.
                    if (!ticker.CubeComplete) continue;
                    var facts = _board.CommentaryCard(run.Ticker);
                    Emit(new CommentEvent { Kind = CommentKind.CubeComplete, Ticker = run.Ticker, At = now, Rec = rec, Name = cube.Name, Glyph = cube.Glyph,
                        ArcId = key, Up = up, Price = entry, Entry = entry, Target = arc.Target, Fail = arc.Fail,
                        Window = arc.Deadline - arc.Start, Context = Context(run.Ticker, facts, true),
                        // Every pinned instrument, named once.
                        Conditions = cube.Sets.SelectMany(x => x.Faces.Values).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToList() });
                    // PrepareArc runs after the completion event has been emitted.
                    PrepareArc(arc, facts);
                }
                else if (run.Status is ConvergenceStatus.Hit or ConvergenceStatus.Miss or ConvergenceStatus.Expired)
                {
                    // The arc is null when the run resolved without having been seen armed. In
                    // that case no result card is sent, and a hit may still chart from an arc
                    // rebuilt from the trigger price.
                    _arcs.Remove(key, out var arc);
                    KeepClosedArc(key, arc);   // hold it while the frame fades
                    var kind = run.Status == ConvergenceStatus.Hit ? CommentKind.CubeHit
                        : run.Status == ConvergenceStatus.Miss ? CommentKind.CubeMiss : CommentKind.CubeExpired;
                    // Expired labels get the move signed in the cube's favour, so a Down cube that
                    // moved -1.5% passes +1.5 to ExpLabel.
                    var label = (kind == CommentKind.CubeHit ? "HIT " : kind == CommentKind.CubeMiss ? "MISS "
                                    : SetupStatusText.ExpLabel(cube.Direction == ConvergenceDirection.Down ? -run.MovePct : run.MovePct) + " ")
                                + Speak.ShowPct(run.MovePct);
                    if (arc is not null)
                    {
                        // Elapsed time runs from the trigger to the result time, or to now when
                        // there is none. It is zero when the trigger time is missing.
                        var at = run.TriggerAt is { } fromUtc ? (run.ResultAt ?? now) - fromUtc : TimeSpan.Zero;
                        var sub = kind == CommentKind.CubeHit ? $"cube complete → target in {Dur(at)}"
                            : kind == CommentKind.CubeMiss ? $"at the fail level after {Dur(at)}"
                            : "window ran out";
                        var lastPrice = run.LastPrice;
                        HoldForVoice(run.Ticker, kind, ticker.CubeComplete,
                            () => SendCard(arc, kind == CommentKind.CubeHit ? "hit" : kind == CommentKind.CubeMiss ? "miss" : "exp",
                                label, lastPrice, CloseAt(DateTimeOffset.Now), sub));
                        // Expired results never open a chart.
                        if (_s.ChartOnResult && kind != CommentKind.CubeExpired)
                            ChartWithVoice(run.Ticker, kind, ticker.CubeComplete,
                                () => ShowOrQueue(run.Ticker, $"{label} · {cube.Name}", arc, kind == CommentKind.CubeHit));
                    }
                    else if (_s.ChartOnResult && kind == CommentKind.CubeHit && run.TriggerPrice is { } bt)
                    {
                        var late = CubeArc(key, run, cube, bt, up);
                        ChartWithVoice(run.Ticker, kind, ticker.CubeComplete,
                            () => ShowOrQueue(run.Ticker, $"{label} · {cube.Name}", late, true));
                    }
                    // A hit is remembered with the live arc, or one rebuilt from the trigger
                    // price, or null when neither exists.
                    if (kind == CommentKind.CubeHit)
                        RememberCubeHit(run.Ticker, cube, label, arc ?? (run.TriggerPrice is { } bt2 ? CubeArc(key, run, cube, bt2, up) : null), run.MovePct);
                    // Target is read from the arc, so it is null when no arc was open.
                    if (ticker.CubeComplete)
                        Emit(new CommentEvent { Kind = kind, Ticker = run.Ticker, At = now, Rec = rec, Name = cube.Name, Glyph = cube.Glyph,
                            ArcId = key, Up = up, Price = run.LastPrice, Entry = run.TriggerPrice, Target = arc?.Target,
                            Fail = run.FailPrice, MovePct = run.MovePct,
                            Elapsed = run.TriggerAt is { } trigAt ? (run.ResultAt ?? now) - trigAt : null });
                }
                else if (run.Status == ConvergenceStatus.Void)
                {
                    // The reason names how long after L1 the run voided, or says it started over
                    // when there is no L1 time.
                    var why = run.L1At is { } l1at ? $"L3 not reached {Dur(now - l1at)} after L1" : "the run started over";
                    HoldForVoice(run.Ticker, CommentKind.CubeReset, ticker.CubeReset && before.Status != ConvergenceStatus.Void,
                        () => SendCubeCard(key, run, cube, "cancel", CloseAt(DateTimeOffset.Now), why));
                }
            }
            if (run.Status == ConvergenceStatus.Void && before.Status != ConvergenceStatus.Void && ticker.CubeReset)
                Emit(new CommentEvent { Kind = CommentKind.CubeReset, Ticker = run.Ticker, At = now, Rec = rec,
                    Name = cube.Name, Glyph = cube.Glyph, ArcId = key, Up = up });
        }
    }

    /// <summary>
    /// Missing target and fail prices default to the entry, a missing start to the current time,
    /// and a missing deadline to one hour from now.
    /// </summary>
    private static CommentArc CubeArc(string key, ConvergenceRun run, ConvergenceCube cube, decimal entry, bool up) => new()
    {
        ArcId = key, Ticker = run.Ticker, Name = cube.Name, Glyph = cube.Glyph, Up = up, Entry = entry,
        Target = run.Target ?? entry, Fail = run.FailPrice ?? entry,
        Start = run.TriggerAt ?? DateTimeOffset.Now, Deadline = run.Deadline ?? DateTimeOffset.Now.AddHours(1), IsCube = true,
    };

    private void PollCards(DateTimeOffset now, TimeSpan? rec)
    {
        // Fillers and insights are polled before the priority tickers.
        PollFillers(now, rec);
        PollInsights(now, rec);
        foreach (var ticker in _s.Priority)
        {
            var f = _board.CommentaryCard(ticker.Ticker);
            // Tickers without a price are skipped, and no card state is seeded for them.
            if (f?.Price is not { } px) continue;
            if (!_cards.TryGetValue(ticker.Ticker, out var st))
            {
                // First sighting seeds the high, low, announced levels, VWAP side and chips from
                // the current frame, so nothing in that frame reads as a change.
                st = new CardState { High = f.High, Low = f.Low, AnnHigh = f.High, AnnLow = f.Low,
                    AboveVwap = f.Vwap is { } v0 ? px >= v0 : null };
                st.Chips.UnionWith(f.Signals);
                _cards[ticker.Ticker] = st;
            }
            var t = ticker.Ticker;
            if (ticker.Vwap && f.Vwap is { } vw && vw > 0)
            {
                // With VWAP at 100, a price of 100.10 is +0.1% and updates the side, while 100.03
                // is +0.03% and falls inside the dead zone, leaving the side unchanged.
                var pctVw = (px - vw) / vw * 100m;
                if (pctVw is >= 0.05m or <= -0.05m) // dead zone, so the line doesn't stutter
                {
                    var above = pctVw > 0;
                    // A crossing needs a flip from a known side and a pass from Debounced on a
                    // per-ticker key over three minutes.
                    if (st.AboveVwap is { } was && above != was && Debounced($"vwap|{t}", now, TimeSpan.FromMinutes(3)))
                        Emit(new CommentEvent { Kind = above ? CommentKind.AboveVwap : CommentKind.BelowVwap, Ticker = t, At = now, Rec = rec, Price = px });
                    st.AboveVwap = above;
                }
            }
            if (ticker.DayHighLow)
            {
                // The stored and board extremes are merged, and the price stands in when either is
                // missing.
                var dHigh = Math.Max(st.High ?? px, f.High ?? px);
                var dLow = Math.Min(st.Low ?? px, f.Low ?? px);
                // A new high must reach the stored high and beat the last announced high by more
                // than 0.05%. With 50.00 announced, the price must exceed 50.025.
                if (st.High is { } h && px >= h && px > (st.AnnHigh ?? h) * 1.0005m && Debounced($"hi|{t}", now, TimeSpan.FromMinutes(5)))
                {
                    Emit(new CommentEvent { Kind = CommentKind.NewHigh, Ticker = t, At = now, Rec = rec, Price = px });
                    if (_s.ChartOnMove && _primed) ChartWithVoice(t, CommentKind.NewHigh, true,
                        () => ShowChart(t, "New high of the day"));
                    st.AnnHigh = px;
                }
                else if (st.Low is { } l2 && px <= l2 && px < (st.AnnLow ?? l2) * 0.9995m && Debounced($"lo|{t}", now, TimeSpan.FromMinutes(5)))
                {
                    Emit(new CommentEvent { Kind = CommentKind.NewLow, Ticker = t, At = now, Rec = rec, Price = px });
                    if (_s.ChartOnMove && _primed) ChartWithVoice(t, CommentKind.NewLow, true,
                        () => ShowChart(t, "New low of the day"));
                    st.AnnLow = px;
                }
                // Extremes are updated only after the checks, so each poll compares against the
                // previous poll's high and low.
                st.High = Math.Max(dHigh, px);
                st.Low = Math.Min(dLow, px);
            }
            // The current price is queued first, then entries older than BigMoveMinutes (at least
            // one minute) are dropped, so Peek gives the oldest price in the window.
            st.History.Enqueue((now, px));
            while (st.History.Count > 0 && (now - st.History.Peek().At).TotalMinutes > Math.Max(1, ticker.BigMoveMinutes)) st.History.Dequeue();
            if (ticker.BigMove && st.History.Count > 0)
            {
                var old = st.History.Peek().Price;
                if (old > 0)
                {
                    var movePct = (px - old) / old * 100m;
                    // With an oldest price of 20 and a current price of 20.5, the move is 2.5%. It
                    // fires if BigMovePct is at most 2.5. Both directions use BigMoveUp, and the
                    // sign is carried in MovePct.
                    if (Math.Abs(movePct) >= ticker.BigMovePct && Debounced($"bm|{t}", now, TimeSpan.FromMinutes(Math.Max(1, ticker.BigMoveMinutes))))
                    {
                        Emit(new CommentEvent { Kind = CommentKind.BigMoveUp, Ticker = t, At = now, Rec = rec, Price = px, MovePct = movePct,
                            Window = TimeSpan.FromMinutes(ticker.BigMoveMinutes) });
                        if (_s.ChartOnMove && _primed)
                        {
                            // The badge reads, for example, "Up 2.5% in 10 min".
                            var badge = $"{(movePct >= 0 ? "Up " : "Down ")}{Math.Abs(movePct).ToString("0.0", Inv)}% in {ticker.BigMoveMinutes} min";
                            ChartWithVoice(t, CommentKind.BigMoveUp, true,
                                () => ShowChart(t, badge));
                        }
                    }
                }
            }
            // A chip fires only when it is present now but was absent from the previous frame's
            // signals, subject to a five-minute debounce.
            foreach (var chip in ticker.Chips)
                if (f.Signals.Contains(chip) && !st.Chips.Contains(chip)
                    && Debounced($"chip|{t}|{chip}", now, TimeSpan.FromMinutes(5)))
                    Emit(new CommentEvent { Kind = CommentKind.IndicatorChip, Ticker = t, At = now, Rec = rec,
                        Name = ConvergenceIndicators.Label(chip), Price = px });
            CycleChart(t, f.Signals, st.Chips);
            // Chips are replaced by the latest frame, compared without regard to case, so a chip
            // that drops out and returns can fire again.
            st.Chips = new HashSet<string>(f.Signals, StringComparer.OrdinalIgnoreCase); // dwell: latest frame
            // No tick is broadcast when there is no server.
            _server?.Broadcast(TickJson(t, f, now));
            foreach (var arc in _arcs.Values.Where(a => string.Equals(a.Ticker, t, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                // Milestones are checked only when the ticker enables them and the hub is primed.
                // Otherwise CardMove gets no tag.
                var hit = ticker.Milestones && _primed ? arc.Milestone(px, now) : null;
                CardMove(arc, px, hit switch
                {
                    CommentKind.AbandonArmed => "halfway",
                    CommentKind.NearTarget => "near target",
                    CommentKind.NearFail => "near fail",
                    CommentKind.MilestoneTimeLow => "time low",
                    _ => null,
                });
                if (hit is { } kind)
                {
                    var context = new List<string>();
                    // Near-target events add the day's high as context.
                    if (kind == CommentKind.NearTarget && f.High is { } dayHigh)
                        context.Add($"the day's high is {Speak.ShowPrice(dayHigh)}");
                    Emit(new CommentEvent { Kind = kind, Ticker = t, At = now, Rec = rec, Name = arc.Name, Glyph = arc.Glyph,
                        ArcId = arc.ArcId, Up = arc.Up, Price = px, Entry = arc.Entry, Target = arc.Target, Fail = arc.Fail,
                        Elapsed = now - arc.Start, Window = arc.Deadline - arc.Start, Context = context });
                }
            }
        }
    }
}
