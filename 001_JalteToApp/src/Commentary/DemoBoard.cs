using JalteTo.Core.Commentary;
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

/// <summary>
/// A scripted market for demo recordings. It is deterministic and repeatable: every setup fires
/// in the same order on the same schedule. Prices converge on each goal and walk a few ticks
/// between moments.
///
/// It wraps the live <see cref="ICommentarySource"/> and overrides the market queries (bars,
/// cards, setups, runs, chart, movers, futures, premarket). Layout and overlay calls are passed
/// through to the live source unchanged.
/// </summary>
internal sealed class DemoBoard : ICommentarySource
{
    public static readonly TimeSpan Length = TimeSpan.FromMinutes(5);

    private readonly ICommentarySource _live;
    private DateTimeOffset _start;
    private DateTimeOffset? _pausedAt;
    /// <summary>Hold the clock while the show is paused.</summary>
    public void Pause(DateTimeOffset now) => _pausedAt ??= now;
    public void Resume(DateTimeOffset now)
    {
        // Shift the start forward by the paused span so Elapsed resumes where it stopped and no
        // scripted moment fires early. Resetting _lastWalk keeps the first walk after a pause from
        // happening at once.
        if (_pausedAt is { } at) { _start += now - at; _lastWalk = now; _pausedAt = null; }
    }
    /// <summary>
    /// A fixed seed makes the noise identical on every run of the same cast.
    /// </summary>
    private readonly System.Random _rng = new(7);
    private readonly System.Collections.Generic.List<string> _tickers;
    private readonly System.Collections.Generic.List<string> _others;
    /// <summary>
    /// Keys match case-insensitively, so ticker lookups from the screen need not match case.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, State> _state = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly System.Collections.Generic.List<SetupHit> _hits = new();
    private readonly System.Collections.Generic.List<(ConvergenceRun run, ConvergenceCube cube)> _runs = new();
    private readonly System.Collections.Generic.HashSet<string> _done = new();
    private DateTimeOffset _lastWalk;

    private static readonly SetupDefinition Push = new()
    {
        Id = "demo_push",
        Name = "VWAP Push",
        Glyph = "🚀",
        Direction = SetupDirection.Bull,
        Conditions = ["above_vwap", "sm_above_both", "rs_rising"],
        ExpectedMovePct = 0.5m,
        FailurePct = 0.3m,
        EvaluationPeriod = SetupEvalPeriod.Intraday,
        Active = true,
    };

    private static readonly SetupDefinition Breakdown = new()
    {
        Id = "demo_breakdown",
        Name = "VWAP Breakdown",
        Glyph = "🔻",
        Direction = SetupDirection.Bear,
        Conditions = ["below_vwap", "sm_below_both", "rs_falling"],
        ExpectedMovePct = 0.5m,
        FailurePct = 0.3m,
        EvaluationPeriod = SetupEvalPeriod.Intraday,
        Active = true,
    };

    private static readonly SetupDefinition Bounce = new()
    {
        Id = "demo_bounce",
        Name = "Value Area Low Bounce",
        Glyph = "🪃",
        Direction = SetupDirection.Bull,
        Conditions = ["val_bounce", "val_defended", "rs_oversold"],
        ExpectedMovePct = 0.4m,
        FailurePct = 0.3m,
        EvaluationPeriod = SetupEvalPeriod.Scalp,
        Active = true,
    };

    private static readonly ConvergenceCube Cube = new() { Id = "demo_cube", Name = "Momentum Stack", Glyph = "◆", Direction = ConvergenceDirection.Long };
    private static readonly ConvergenceCube Cube2 = new() { Id = "demo_cube2", Name = "Squeeze Release", Glyph = "◇", Direction = ConvergenceDirection.Long };

    public double Speed { get; set; } = 1;

    public bool Done { get; private set; }

    public TimeSpan Elapsed { get; private set; }

    public DemoBoard(ICommentarySource live, System.Collections.Generic.IReadOnlyList<string> tickers, System.DateTimeOffset start)
    {
        _live = live;
        _start = start;
        _lastWalk = start;
        // An empty cast falls back to three default tickers, so T(i) never divides by zero.
        _tickers = tickers.Count > 0 ? tickers.ToList() : ["NVDA", "TSLA", "AMD"];
        // Up to three board fillers are taken from this list, skipping any name already in the
        // cast.
        _others = new[] { "AAPL", "MU", "SHOP", "PLTR" }.Where(x => !_tickers.Contains(x, System.StringComparer.OrdinalIgnoreCase)).Take(3).ToList();
        foreach (var t in _others)
        {
            // Filler prices fall between 80 and 169.9. A hash magnitude of 12_345 gives 12_345 %
            // 900 = 645, then 64.5, then 144.50.
            var p = System.Math.Round(80m + System.Math.Abs(StableHash(t)) % 900 / 10m, 2);
            _state[t] = new State { Price = p, Goal = p, Vwap = p, High = p * 1.004m, Low = p * 0.994m, Prev = p * 0.99m };
        }
        for (int i = 0; i < _tickers.Count; i++)
        {
            // Cast prices fall between 60 and 299.9 plus 13 per slot, so neighbouring slots seldom
            // share a price.
            var price = System.Math.Round(60m + System.Math.Abs(StableHash(_tickers[i])) % 2400 / 10m + i * 13m, 2);
            // The slot that T(2) resolves to starts with VWAP above price and the rest start
            // below. With one or two tickers that is slot 0.
            var vwap = i == 2 % _tickers.Count ? price * 1.002m : price * 0.999m;
            _state[_tickers[i]] = new State { Price = price, Goal = price, Vwap = vwap, High = price * 1.004m, Low = price * 0.994m, Prev = price * 0.99m };
        }
    }

    /// <summary>
    /// A string hash that is the same on every run, for seeding prices and noise.
    /// <c>int.MinValue</c> maps to zero so <c>Math.Abs</c> on the result cannot overflow.
    /// </summary>
    private static int StableHash(string s)
    {
        int h = 17;
        foreach (var c in s)
        {
            // Overflow wraps in the default unchecked context, which keeps the hash the same on
            // every run.
            h = h * 31 + c;
        }
        return h == int.MinValue ? 0 : h;
    }

    // Script roles by position in the cast, wrapping when the cast is shorter.
    private string T(int i) => _tickers[i % _tickers.Count];
    /// <summary>
    /// Roles wrap by modulo, so with a short cast one ticker plays several slots and takes every
    /// goal change aimed at them.
    /// </summary>
    private State S(int i) => _state[T(i)];


    public void Advance(DateTimeOffset now)
    {
        if (_pausedAt is not null) return;
        // Script time runs at Speed times wall time. At Speed 2, ten real seconds after start
        // gives Elapsed = 20 s, so every moment fires twice as early.
        Elapsed = TimeSpan.FromTicks((long)((now - _start).Ticks * Speed));
        var t = Elapsed.TotalSeconds;

        bool At(string key, double second)
        {
            // Each key fires at most once, on the first Advance at or after its second. If one
            // call jumps past several seconds, every due moment fires in that call in source
            // order, not time order. So a cube's L1 must stay above its L2, L3 and pin blocks,
            // because those look the run up.
            if (t < second || !_done.Add(key)) return false;
            return true;
        }

        // T+3 — the lead ticker starts building: signals taking up, goal just over its VWAP.
        if (At("push-buildup", 3))
        {
            S(0).Signals.UnionWith(["above_vwap", "sm_above_both"]);
            S(0).Goal = S(0).Vwap * 1.0015m;
        }
        // T+16 — its push fires, and price is aimed just past the target.
        if (At("push-fire", 16))
        {
            S(0).Signals.Add("rs_rising");
            var hit = Fire(Push, T(0), S(0).Price, now, TimeSpan.FromMinutes(30));
            // TargetAbove is set because Push is Bull. The walk only closes 16% of the gap per
            // step and never lands on the goal, so aiming 0.12% past the target is what lets price
            // actually cross it.
            S(0).Goal = hit.TargetAbove!.Value * 1.0012m;
        }
        // T+35 — the second ticker opens a momentum-stack cube at L1. T+45 L2. T+55 L3. T+63
        // pinned, with its target, fail line and deadline.
        if (At("cube-l1", 35))
            _runs.Add((new ConvergenceRun { Ticker = T(1), CubeId = Cube.Id, L1At = now, Phase = ConvergencePhase.L1, Status = ConvergenceStatus.Building }, Cube));
        if (At("cube-l2", 45)) CubeRun().Phase = ConvergencePhase.L2;
        if (At("cube-l3", 55)) CubeRun().Phase = ConvergencePhase.L3;
        if (At("cube-pin", 63))
        {
            var run = Pin(CubeRun(), S(1), now);
            S(1).Goal = run.Target!.Value * 1.0012m;
        }
        // T+46 — the third ticker drifts above its VWAP.
        if (At("vwap-cross", 46)) S(2).Goal = S(2).Vwap * 1.003m;
        // T+75 — it fires a breakdown.
        if (At("short-fire", 75))
        {
            S(2).Signals.UnionWith(["below_vwap", "sm_below_both", "rs_falling"]);
            var hit = Fire(Breakdown, T(2), S(2).Price, now, TimeSpan.FromMinutes(30));
            // For a Bear setup FailPrice sits above the trigger. Aiming just past it drives this
            // breakdown into its fail line.
            S(2).Goal = hit.FailPrice!.Value * 1.0015m;
        }
        // T+92 — a volume chip on the lead ticker.
        if (At("chip", 92)) S(0).Signals.Add("vs_spike");
        // T+100 — a bounce fires on the fourth slot of the cast, with all its conditions lit.
        if (At("exp-fire", 100))
        {
            S(3).Signals.UnionWith(Bounce.Conditions);
            Fire(Bounce, T(3), S(3).Price, now, TimeSpan.FromSeconds(60));
            S(3).Goal = S(3).Price * 1.0008m;
        }
        // T+58 — a bounce on the first board filler.
        if (_others.Count > 0 && At("board-1", 58))
        {
            var hit = Fire(Bounce, _others[0], _state[_others[0]].Price, now, TimeSpan.FromMinutes(15));
            _state[_others[0]].Goal = hit.TargetAbove!.Value * 1.002m;
        }
        // T+112 — a push fires on the second board filler.
        if (_others.Count > 1 && At("board-2", 112))
        {
            var hit = Fire(Push, _others[1], _state[_others[1]].Price, now, TimeSpan.FromMinutes(30));
            _state[_others[1]].Goal = hit.TargetAbove!.Value * 1.002m;
        }
        // T+126 — a cycle reclaim signal on the second ticker.
        if (At("cycle-reclaim", 126)) S(1).Signals.Add("cy_reclaim20_up");
        // T+160 — the second board filler sets up to give something back.
        if (_others.Count > 1 && At("filler-move", 160)) _state[_others[1]].Goal = _state[_others[1]].Price * 0.975m;
        // T+118 — the second ticker reaches past its day high.
        if (At("day-high", 118)) S(1).Goal = S(1).High * 1.004m;
        // With a three-ticker cast, slot 4 wraps to T(1).
        if (At("fast-move", 140)) S(4).Goal = S(4).Price * 0.991m;   // gives back fast
        if (At("day-low", 172)) S(4).Goal = S(4).Low * 0.996m;       // and takes out the low

        // T+182 — the third ticker opens a Squeeze Release cube: two live cubes at once.
        if (At("cube2-l1", 182))
        {
            _runs.Add((new ConvergenceRun { Ticker = T(2), CubeId = Cube2.Id, L1At = now, Phase = ConvergencePhase.L1, Status = ConvergenceStatus.Building }, Cube2));
            S(2).Goal = S(2).Price * 1.002m;
        }
        if (At("cube2-l2", 190)) RunFor(Cube2).Phase = ConvergencePhase.L2;
        if (At("cube2-l3", 198)) RunFor(Cube2).Phase = ConvergencePhase.L3;
        if (At("cube2-pin", 205))
        {
            var run = Pin(RunFor(Cube2), S(2), now);
            // Aiming 0.2% under FailPrice makes the pinned check below mark this run Failed once
            // price crosses.
            S(2).Goal = run.FailPrice!.Value * 0.998m; // flush through the fail line → FAIL
        }

        // T+212 — a bounce on the third board filler, aimed through its fail line.
        if (_others.Count > 2 && At("board-3", 212))
        {
            var hit = Fire(Bounce, _others[2], _state[_others[2]].Price, now, TimeSpan.FromMinutes(15));
            // Aiming under the bounce's fail line drives this hit to a failure.
            _state[_others[2]].Goal = hit.FailPrice!.Value * 0.998m;
        }

        // T+232 — the lead ticker dips, then fires its push a second time.
        if (At("push2-buildup", 232)) { S(0).Signals.Remove("rs_rising"); S(0).Goal = S(0).Price * 1.001m; }
        if (At("push2-fire", 242)) { S(0).Signals.Add("rs_rising"); var hit = Fire(Push, T(0), S(0).Price, now, TimeSpan.FromMinutes(30)); S(0).Goal = hit.TargetAbove!.Value * 1.0012m; }

        // T+256 — the second ticker drops under its VWAP.
        if (At("vwap-down", 256)) S(1).Goal = S(1).Vwap * 0.997m;

        // Done is set before the walk, so the final call still moves prices and records bars.
        Done = Elapsed >= Length || _endNow;

        // Price walks toward each goal, a few ticks of seeded noise between moves — enough
        // that the intrabar series is alive.
        if ((now - _lastWalk).TotalMilliseconds >= 900)
        {
            _lastWalk = now;
            foreach (var s in _state.Values)
            {
                var noise = (decimal)(_rng.NextDouble() - 0.5) * s.Price * 0.0003m;
                s.Price = System.Math.Round(s.Price + (s.Goal - s.Price) * 0.16m + noise, 2);
                s.High = System.Math.Max(s.High, s.Price);
                s.Low = System.Math.Min(s.Low, s.Price);
                s.Vwap = System.Math.Round(s.Vwap + (s.Price - s.Vwap) * 0.01m, 2);
            }
        }

        // Every Advance updates bars for every ticker, so a chart grows even for tickers not on
        // screen.
        foreach (var (ticker, st) in _state) RecordBar(ticker, st, now);
        foreach (var h in _hits) h.Evaluate(_state[h.Ticker].Price, now);
        foreach (var (run, _) in _runs)
        {
            var price = _state[run.Ticker].Price;
            run.LastPrice = price;
            // Only pinned runs with a positive trigger are scored, which also keeps the percent
            // move from dividing by zero.
            if (run.Status != ConvergenceStatus.Pinned || run.TriggerPrice is not { } trig || trig <= 0) continue;
            run.MovePct = System.Math.Round((price - trig) / trig * 100, 2);
            // The checks run in order: target, then fail line, then deadline. On a tick where more
            // than one holds, Achieved wins, and each branch stops further checks for this run.
            if (run.Target is { } tg && price >= tg) { run.Status = ConvergenceStatus.Achieved; run.ResultAt = now; continue; }
            if (run.FailPrice is { } fl && price <= fl) { run.Status = ConvergenceStatus.Failed; run.ResultAt = now; continue; }
            if (run.Deadline is { } dl && now >= dl) { run.Status = ConvergenceStatus.Expired; run.ResultAt = now; }
        }
    }

    private ConvergenceRun CubeRun() => RunFor(Cube);
    /// <summary>
    /// Returns null when no run has this cube yet. Callers reach it only after the matching L1
    /// moment has added one.
    /// </summary>
    private ConvergenceRun RunFor(ConvergenceCube cube) => _runs.Select(r => r.run).FirstOrDefault(r => r.CubeId == cube.Id)!;

    private static ConvergenceRun Pin(ConvergenceRun run, State s, DateTimeOffset now)
    {
        var price = s.Price;
        run.Phase = ConvergencePhase.Pinned;
        run.Status = ConvergenceStatus.Pinned;
        run.TriggerPrice = price;
        run.TriggerAt = now;
        // A pin at 100 gives a target of 100.60, a fail of 99.60 and a deadline 45 minutes on.
        run.Target = System.Math.Round(price * 1.006m, 2);   // +0.6%
        run.FailPrice = System.Math.Round(price * 0.996m, 2); // −0.4%
        run.Deadline = now.AddMinutes(45);
        return run;
    }

    private SetupHit Fire(SetupDefinition d, string ticker, decimal price, DateTimeOffset now, TimeSpan window)
    {
        // Any direction other than Bear is treated as upward.
        var up = d.Direction != SetupDirection.Bear;
        // Levels are computed from the trigger. A Push at 100 gives a target of 100.50 and a fail
        // at 99.70. A Breakdown at 100 gives 99.50 below and a fail at 100.30.
        var hit = new SetupHit
        {
            SetupId = d.Id,
            SetupName = d.Name,
            Glyph = d.Glyph,
            Ticker = ticker,
            TriggerPrice = price,
            TriggeredAt = now,
            Direction = d.Direction,
            TargetAbove = up ? System.Math.Round(price * (1 + d.ExpectedMovePct / 100), 2) : null,
            TargetBelow = up ? null : System.Math.Round(price * (1 - d.ExpectedMovePct / 100), 2),
            FailPrice = System.Math.Round(up ? price * (1 - d.FailurePct / 100) : price * (1 + d.FailurePct / 100), 2),
            ExpectedMovePct = d.ExpectedMovePct,
            Deadline = now + window,
            EvaluationPeriod = d.EvaluationPeriod,
        };
        _hits.Add(hit);
        return hit;
    }

    // ----- ICommentarySource -----

    public IReadOnlyList<SetupHit> CommentaryHits() => _hits;
    public IReadOnlyList<SetupDefinition> CommentarySetups() => [Push, Breakdown, Bounce];
    public IReadOnlyList<(ConvergenceRun Run, ConvergenceCube? Cube)> CommentaryRuns() => _runs;

    /// <summary>The cast the script runs on.</summary>
    public IReadOnlyList<string> Tickers => _tickers;
    public IReadOnlyList<string> Others => _others;

    /// <summary>Whether the script was ended early.</summary>
    public bool Ended => _endNow;
    private bool _endNow;
    public void EndNow() { _endNow = true; Done = true; }

    public CommentaryFacts? CommentaryCard(string ticker)
    {
        if (!_state.TryGetValue(ticker, out var s)) return null;
        // Change is measured against Prev, which starts 1% under the seed price, so cards open
        // near +1%.
        return new CommentaryFacts(
            ticker, s.Price, s.Vwap, s.High, s.Low,
            System.Math.Round((s.Price - s.Prev) / s.Prev * 100, 2),
            new HashSet<string>(s.Signals, System.StringComparer.OrdinalIgnoreCase));
    }

    // ----- On-air overlay, passed through to the live source. -----
    public void SetCommentaryRec(string? text, bool recording, RecBlink blink = RecBlink.None, bool onAirStyle = false) =>
        _live.SetCommentaryRec(text, recording, blink, onAirStyle);
    public string CommentaryPriceSource() => _live.CommentaryPriceSource();
    public void SetSourceHidden(bool hide) => _live.SetSourceHidden(hide);

    // ----- Volume for the synthetic bars. -----

    private readonly System.Collections.Generic.Dictionary<long, decimal> _vol = new();
    private decimal VolumeAt(string ticker, long t) =>
        _vol.TryGetValue(t ^ StableHash(ticker), out var v) ? v : 900 + System.Math.Abs(StableHash(ticker) + (int)(t / 5000)) % 9 * 45m;

    // ----- Pre-market list, movers, futures, premarket note, FMP off. -----

    public PremarketSnapshot? CommentaryPremarket(string ticker)
    {
        // One ticker owns the wide-gap setup, so the demo prints a real premarket screen at
        // some point.
        if (!string.Equals(ticker, T(2), System.StringComparison.OrdinalIgnoreCase)
            || !_state.TryGetValue(ticker, out var s)) return null;
        // The premarket figures derive from Prev. A Prev of 100 prints 102.40 last, 103.10 high
        // and 100.40 low.
        var pm = System.Math.Round(s.Prev * 1.024m, 2);
        // The quote time follows the wall clock, not script time.
        return new PremarketSnapshot(ticker, pm, System.DateTimeOffset.Now.AddMinutes(-3),
            s.Prev, System.Math.Round(s.Prev * 1.031m, 2), System.Math.Round(s.Prev * 1.004m, 2),
            182_400, 96, "Test (made up)");
    }

    public IReadOnlyList<string> CommentaryBoardTickers() =>
        _tickers.Concat(_others).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();

    public Task<(IReadOnlyList<MarketMover> Movers, string? Status)> CommentaryMoversAsync(
        MoverList list, System.Threading.CancellationToken token)
    {
        // Losers reuses the same rows with the percent sign flipped.
        var sign = list == MoverList.Losers ? -1m : 1m;
        return Task.FromResult<(IReadOnlyList<MarketMover>, string?)>((
        [
            new MarketMover("ACME", "Acme Corp (made up)", 41.2m, sign * 9.8m, 12_000_000, 3_000_000, "Test"),
            new MarketMover("GLOB", "Globex (made up)", 18.7m, sign * 7.4m, 8_100_000, 2_500_000, "Test"),
            new MarketMover(T(1), CommentaryNames.Guess(T(1)), null, sign * 3.1m, null, null, "Test"),
            new MarketMover("INIT", "Initech (made up)", 9.9m, sign * 5.2m, 5_000_000, 4_000_000, "Test"),
        ], null));
    }

    public string? PremarketCoverage(int startMinutes, int endMinutes) => null;

    public IReadOnlyList<MarketQuote> CommentaryFutures() => new MarketQuote[]
    {
        new("ES", "ESUSD", 5821.25m, 23.5m, System.DateTime.UtcNow.AddMinutes(-10), "yahoo"),
        new("NQ", "NQUSD", 20512.75m, 142.0m, System.DateTime.UtcNow.AddMinutes(-10), "yahoo"),
        new("RTY", "RTYUSD", 2244.1m, -1.2m, System.DateTime.UtcNow.AddMinutes(-10), "yahoo"),
    };

    public Task<(IReadOnlyList<NewsItem> Items, string? Status)> CommentaryNewsAsync(
        System.Collections.Generic.IReadOnlyList<string> symbols, System.DateTimeOffset since, System.Threading.CancellationToken token)
        => Task.FromResult<(IReadOnlyList<NewsItem>, string?)>((System.Array.Empty<NewsItem>(), null));

    public string? CommentaryFmpKey() => null;

    /// <summary>A deterministic trap scene on the ticker's intraday bars: the four bars before
    /// the last are redrawn to poke through a level and close back on the other side, with the
    /// heaviest volume on the bar that touches the level.</summary>
    public (TrapSignal, IReadOnlyList<JalteTo.Core.Files.OhlcBar>) TrapScene(
        string ticker, TrapKind kind)
    {
        var s = _state[ticker];
        if (!_intra.TryGetValue(ticker, out var bars))
        {
            bars = Prefill(ticker, s.Price, DateTimeOffset.Now);
            _intra[ticker] = bars;
        }
        int n = bars.Count;
        var price = s.Price;
        // These two kinds trap at the opening-range low below price; the rest at the day's high above it.
        bool up = kind is TrapKind.BrkdayFake or TrapKind.FirstHourFlush;
        // The level sits 0.15% below price for the two upward kinds and 0.15% above for the rest.
        // At 100 that is 99.85 or 100.15.
        var level = System.Math.Round(up ? price * 0.9985m : price * 1.0015m, 2);
        // closeBack: a little in, a touch further, a little further, clean reclaim.
        var closeBack = up
            ? new[] { level * 1.0004m, level * 1.0002m, level * 1.0012m, price * 0.9996m }
            : new[] { level * 0.9997m, level * 1.0006m, level * 0.9992m, price * 1.0004m };
        var close = System.Math.Round(up ? level * 0.9982m : level * 1.0016m, 2);
        // This needs at least six bars. Prefill always supplies 40.
        var prev = bars[n - 6].C;
        for (int k = 0; k < 4; k++)
        {
            int idx = n - 5 + k;
            var c = System.Math.Round(closeBack[k], 2);
            var hi = System.Math.Max(prev, c) + price * 0.0002m;
            var lo = System.Math.Min(prev, c) - price * 0.0002m;
            // Only the second redrawn bar is stretched to close, past the level, so exactly one
            // candle pokes through.
            if (k == 1) { hi = up ? hi : close; lo = up ? close : lo; } // the candle carrying the level touch
            bars[idx] = bars[idx] with { O = prev, H = System.Math.Round(hi, 2), L = System.Math.Round(lo, 2), C = c };
            // Volume is heaviest on the touching bar, 3600, then 2300, then 1500.
            _vol[bars[idx].T ^ StableHash(ticker)] = k == 1 ? 3600m : (k == 2 ? 2300m : 1500m);
            prev = c;
        }
        // The live bar opens at the last redrawn close so no gap appears.
        bars[n - 1] = bars[n - 1] with { O = prev, H = System.Math.Max(bars[n - 1].H, prev), L = System.Math.Min(bars[n - 1].L, prev) };
        var levName = up ? "the opening-range low" : "the day's high";
        // The reported start and end bar indexes are n-4 and n-1.
        return (new TrapSignal(kind, new TrapLevel(levName, level), close, price, n - 4, n - 1,
            3.8m), CommentaryBars(ticker));
    }

    public IReadOnlyList<JalteTo.Core.Files.OhlcBar> CommentaryBars(string ticker)
    {
        if (!_intra.TryGetValue(ticker, out var bars))
            return System.Array.Empty<JalteTo.Core.Files.OhlcBar>();
        return bars.Select(b => new JalteTo.Core.Files.OhlcBar(
            System.DateTimeOffset.FromUnixTimeMilliseconds(b.T), b.O, b.H, b.L, b.C,
            VolumeAt(ticker, b.T), b.Vwap)).ToList();
    }

    public void SetCommentaryLayout(CommentaryLayoutMode mode, System.Collections.Generic.IReadOnlyCollection<string> tickers, int avatarSize, bool outlines, bool hitsOnly)
    {
        // In any mode but Commentary the live source is fed from this board. In Commentary mode it
        // gets null.
        _live.SetCommentaryFeed(mode == CommentaryLayoutMode.Commentary ? null : this);
        _live.SetCommentaryLayout(mode, tickers, avatarSize, outlines, hitsOnly);
    }

    public void SetCommentaryFeed(ICommentarySource? feed) => _live.SetCommentaryFeed(feed);
    public (double X, double Y, double W, double H)? CommentaryStage() => _live.CommentaryStage();
    public void SetCommentaryOnAir(bool onAir) => _live.SetCommentaryOnAir(onAir);
    public void SetCommentaryCardInfo(System.Collections.Generic.IReadOnlyList<(string Ticker, string Name)> tickers, bool prices, bool cycle, int hitRows) => _live.SetCommentaryCardInfo(tickers, prices, cycle, hitRows);

    // ----- Synthetic OHLCVW -----

    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<CommentaryChartBar>> _intra = new(System.StringComparer.OrdinalIgnoreCase);

    private void RecordBar(string ticker, State st, DateTimeOffset now)
    {
        if (!_intra.TryGetValue(ticker, out var bars))
        {
            bars = Prefill(ticker, st.Price, now);
            _intra[ticker] = bars;
        }
        // Bars are 5-second buckets. A time of 12_345_678 ms falls in bucket 12_345_000.
        var bucket = now.ToUnixTimeMilliseconds() / 5000 * 5000;
        var cur = bars[^1];
        // Within the same bucket the bar widens and takes the latest close. A new bucket opens at
        // the previous close.
        if (cur.T == bucket)
            bars[^1] = cur with { H = System.Math.Max(cur.H, st.Price), L = System.Math.Min(cur.L, st.Price), C = st.Price, Vwap = st.Vwap };
        else
            bars.Add(new CommentaryChartBar(bucket, cur.C, System.Math.Max(cur.C, st.Price), System.Math.Min(cur.C, st.Price), st.Price, st.Vwap));
    }

    private System.Collections.Generic.List<CommentaryChartBar> Prefill(string ticker, decimal price, System.DateTimeOffset now)
    {
        // Seeding from the ticker makes each ticker's history repeat on every run.
        var rnd = new System.Random(StableHash(ticker));
        var bars = new System.Collections.Generic.List<CommentaryChartBar>();
        var from = price * 0.996m;
        // 40 bars at 5000 ms each span 200_000 ms, so the last prefilled bar is one bucket before
        // now and the next RecordBar opens a fresh one.
        var start = now.ToUnixTimeMilliseconds() / 5000 * 5000 - 200_000;
        decimal last = from;
        for (int i = 0; i < 40; i++)
        {
            // Closes ramp from 0.4% under price up to price, with up to ±0.06% noise.
            var target = from + (price - from) * i / 39m;
            var open = last;
            var close = System.Math.Round(target + (decimal)(rnd.NextDouble() - 0.5) * price * 0.0012m, 2);
            bars.Add(new CommentaryChartBar(start + i * 5000, open,
                System.Math.Max(open, close) + price * 0.0004m, System.Math.Min(open, close) - price * 0.0004m,
                close, System.Math.Round(price * 0.998m, 2)));
            last = close;
        }
        return bars;
    }

    // ----- A synthetic 60-day daily series, scaled to end at the given price. -----

    private readonly System.Collections.Generic.Dictionary<string, (System.Collections.Generic.List<CommentaryChartBar> Bars, decimal Pdh, decimal Pdl, decimal Pmh)> _daily = new(System.StringComparer.OrdinalIgnoreCase);

    private (System.Collections.Generic.List<CommentaryChartBar> Bars, decimal Pdh, decimal Pdl, decimal Pmh) Daily(string ticker, decimal end)
    {
        // The series is cached per ticker, so end only matters on the first call.
        if (_daily.TryGetValue(ticker, out var d)) return d;
        // XOR with 77 keeps the daily seed apart from the intraday one.
        var rnd = new System.Random(StableHash(ticker) ^ 77);
        var path = new System.Collections.Generic.List<decimal>();
        decimal v = 100; // arbitrary base, rescaled below
        for (int i = 0; i < 60; i++)
        {
            var drift = i < 34 ? 0.55m : i < 50 ? -0.72m : 0.22m; // rise / grind-down / recovery
            v += drift + (decimal)(rnd.NextDouble() - 0.5) * 2.4m;
            path.Add(v);
        }
        // Rescale so the last close lands on the given end price.
        var scale = end / path[^1];
        var bars = new System.Collections.Generic.List<CommentaryChartBar>();
        var t0 = new DateTimeOffset(System.DateTime.UtcNow.Date, System.TimeSpan.Zero).AddDays(-60);
        decimal prev = path[0] * scale;
        for (int i = 0; i < 60; i++)
        {
            var c = System.Math.Round(path[i] * scale, 2);
            var o = System.Math.Round(prev, 2);
            var wick = end * 0.006m * (decimal)rnd.NextDouble();
            bars.Add(new CommentaryChartBar(t0.AddDays(i).ToUnixTimeMilliseconds(), o,
                System.Math.Max(o, c) + wick, System.Math.Min(o, c) - wick, c, null));
            prev = c;
        }
        // Two retracement levels between the early low and the mid-window high, and the recent low.
        var pdl = bars.Take(6).Min(b => b.L);
        var pdh = bars.Skip(28).Take(10).Max(b => b.H);
        // Pmh is the lowest low of bars 44 to 57.
        var pmh = bars.Skip(44).Take(14).Min(b => b.L);
        d = (bars, pdh - (pdh - pdl) * 0.62m, pdh - (pdh - pdl) * 0.38m, pmh);
        _daily[ticker] = d;
        return d;
    }

    public CommentaryChartData? CommentaryChart(string ticker)
    {
        if (!_state.TryGetValue(ticker, out var _)) return null;
        if (!_intra.TryGetValue(ticker, out var bars))
        {
            bars = Prefill(ticker, _state[ticker].Price, DateTimeOffset.Now);
            _intra[ticker] = bars;
        }
        // The daily series ends at the first intraday open, so the two charts join.
        var (daily, pdh, pdl, pmh) = Daily(ticker, bars[0].O);
        return new CommentaryChartData(ticker, daily, bars.ToList(),
            PrevClose: daily[^1].C, ZoneLow: pdl, ZoneHigh: pdh, HigherLow: pmh, LowerHigh: null,
            Score: 72, ScoreUp: true, ScoreLabel: "Long-friendly", Months: "pullback ↑", Weeks: "↑", Days: "↑");
    }

    private sealed class State
    {
        public decimal Price, Goal, Vwap, High, Low, Prev;
        public readonly HashSet<string> Signals = new(System.StringComparer.OrdinalIgnoreCase);
    }
}
