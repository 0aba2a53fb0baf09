/*
 * Builds a fake swing-panel dataset: a book with two cubes copied from SwingBook.Demo, seven runs
 * each in a different panel state, an hourly price series per symbol, and two result events. Build
 * prices each run from the caller's price map or a fallback, derives the entry back from that
 * price, and sets target, stop and marks as fractions of the entry. Series then walks hourly
 * buckets through those same anchor prices, so the chart passes through every mark. Daily rolls
 * the hourly bars into day candles. Demo data is recognised later by the "demo:" prefix on a run's
 * key or cube id.
 */
using System.Globalization;
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.Core.Swing;

/// <summary>
/// Demo data for the swing panel — clearly fake (simulated but on real tickers).
///
/// One seeded set covers every state the panel has:
///   a stock waiting after L1,
///   ETH-USD waiting on L2 with 2 of 3 hits,
///   SOL-USD pinned (target · entry · stop),
///   a stock pinned below its entry,
///   DOGE-USD a win (+7.4%) — the path reaches the target,
///   a stock closed by its trailing stop,
///   BTC-USD timed out (+1.8%, best +3.9%).
///
/// Each run gets its own h1 series walked through anchor prices, on the trading-session
/// grid for stocks and around the clock for crypto, so chart and marks line up.
/// </summary>
public static class DemoSwings
{
    /// <summary>
    /// Build puts this prefix on both cube ids before any run exists, and NewRun starts every run
    /// Key with the cube id, so each demo run key carries the prefix too.
    /// </summary>
    public const string IdPrefix = "demo:";
    /// <summary>Footer line while demo data is on screen.</summary>
    public const string Footer = "Demo data · not saved";

    /// <summary>
    /// A null run gives false; a null Key or CubeId counts as empty. Either field starting with the
    /// prefix, in any letter case, is enough.
    /// </summary>
    public static bool IsDemo(SwingRun? run) =>
        run != null && ((run.Key ?? "").StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase)
            || (run.CubeId ?? "").StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// PickStocks uses these six distinct tickers to top up the list when the caller supplies too
    /// few usable stock symbols.
    /// </summary>
    static readonly string[] FallbackStocks = { "AAPL", "MSFT", "NVDA", "AMD", "META", "TSLA" };

    /// <summary>Stock tickers from the given list first, then the fallback
    /// set — always realistic names so the panel reads as an example, not lorem ipsum.</summary>
    static List<string> PickStocks(IReadOnlyList<string> tickers, int count)
    {
        // Symbols with a hyphen are dropped, so crypto pairs such as "ETH-USD" never become stock
        // picks; a null list is treated as empty, and the rest are trimmed, uppercased and
        // deduplicated before taking count.
        var picked = (tickers ?? Array.Empty<string>())
            .Where(t => !string.IsNullOrWhiteSpace(t) && !t.Contains('-'))
            .Select(t => t.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(count)
            .ToList();
        // Because the fallback holds six distinct names, any count up to six is always reached.
        // For example, count 3 with {"nvda", "BTC-USD"} gives NVDA, AAPL, MSFT; Build relies on
        // this when it indexes picks[0] to picks[2].
        foreach (var f in FallbackStocks)
        {
            if (picked.Count >= count) break;
            if (!picked.Contains(f, StringComparer.OrdinalIgnoreCase)) picked.Add(f);
        }
        return picked;
    }

    /// <summary>
    /// prefs supplies only display settings, stocks supplies the three stock names, and prices
    /// overrides each symbol's fallback price; the demo runs and cubes ignore everything else from
    /// the caller.
    /// </summary>
    public static DemoSwingData Build(
        IReadOnlyList<string> stocks,
        IReadOnlyDictionary<string, decimal> prices,
        DateTimeOffset now,
        SwingBook prefs)
    {
        // Uses the map price only when it exists and is above zero; otherwise, including a null
        // map, the hard-coded fallback is used.
        decimal P(string symbol, decimal fallback) =>
            prices != null && prices.TryGetValue(symbol, out var p) && p > 0 ? p : fallback;

        // The cube ids get the prefix before any NewRun call, because the run keys copy the id at
        // creation; reversing the order would leave the runs undetectable by IsDemo.
        var sample = SwingBook.Demo();
        var cubeS = sample.Cubes[0];    // tops + L1
        var cubeCl = sample.Cubes[1];   // close top + L1
        cubeS.Id = IdPrefix + cubeS.Id;
        cubeCl.Id = IdPrefix + cubeCl.Id;
        cubeS.Active = cubeCl.Active = true;
        // Requiring three hits on the first set matches ETH's NeedHits of 3 and its "2 of 3"
        // state.
        cubeS.Sets[0].Required = 3;

        // The chosen view settings come from prefs when given, with defaults otherwise;
        // WidgetPlaced is always true, so the panel shows.
        var book = new SwingBook
        {
            Cubes = new() { cubeS, cubeCl },
            PollMinutes = prefs?.PollMinutes ?? 15,
            View = prefs?.View ?? "open",
            Kind = prefs?.Kind ?? "all",
            EndingSoon = prefs?.EndingSoon ?? false,
            Collapsed = prefs?.Collapsed ?? false,
            WidgetPlaced = true,
            ResultDays = prefs?.ResultDays ?? 30,
        };

        var picks = PickStocks(stocks, 3);

        // Condition texts come from SwingCatalog, so the Met and Seen lists read like live ones.
        // sSet is indexed up to [2] and clSet up to [1], so the sample sets must have that many
        // conditions.
        var sTop = SwingCatalog.Describe(cubeS.Top);
        var sSet = cubeS.Sets[0].Conditions.Select(x => SwingCatalog.Describe(x)).ToList();
        var sBottom = SwingCatalog.Describe(cubeS.Bottom);
        var clTop = SwingCatalog.Describe(cubeCl.Top);
        var clSet = cubeCl.Sets[0].Conditions.Select(x => SwingCatalog.Describe(x)).ToList();
        var clBottom = SwingCatalog.Describe(cubeCl.Bottom);

        // Crypto timestamps are offsets from this UTC hour, so they land on the hourly buckets
        // that Series builds for crypto.
        var hour = Hour(now);
        var runs = new List<SwingRun>();
        var series = new Dictionary<string, SwingSeries>(StringComparer.OrdinalIgnoreCase);
        var events = new List<SwingEvent>();

        // ---------- first stock: waiting after L1 ----------------------------
        var heroSym = picks[0];
        // The current price is the hero's last price; its L1 sits one trading session back at
        // 11:30 ET, marked 1.5% lower.
        var heroE = P(heroSym, 228.15m);
        var heroL1 = StockAt(now, 1, 11, 30);
        var heroRun = NewRun(cubeS, heroSym, false, heroL1);
        heroRun.Phase = SwingPhase.L1;
        heroRun.Status = SwingStatus.Wait;
        // The window is counted from L1 with the stock flag, in step with the stock session grid.
        heroRun.WindowEnd = SwingClock.AddDays(heroL1, cubeS.WindowDays, false);
        heroRun.DayCount = cubeS.WindowDays;
        heroRun.Last = heroE;
        heroRun.LastAt = now;
        heroRun.Marks.Add(Mark("L1", heroL1, heroE * 0.985m, new() { sTop }));
        runs.Add(heroRun);

        // The anchors run from 12 days before L1 through the L1 mark price to the current price,
        // so the walk meets the mark.
        series[heroSym] = Series(heroSym, false, heroL1.AddDays(-12), now,
            new()
            {
                (heroL1.AddDays(-12), heroE * 0.97m),
                (heroL1, heroE * 0.985m),
                (now, heroE),
            },
            new());

        // ---------- ETH: waiting on L2, 2 of 3 hits --------------------------
        var ethBase = P("ETH-USD", 2614m);
        // L1 sits 30 hours before the current hour, well inside the crypto series that starts 10
        // days earlier.
        var ethL1 = hour.AddHours(-30);
        var ethRun = NewRun(cubeS, "ETH-USD", true, ethL1);
        ethRun.Phase = SwingPhase.L2;
        ethRun.Status = SwingStatus.Wait;
        ethRun.BestSetHits = 2;
        ethRun.NeedHits = 3;
        // Seen[0] lists exactly two met conditions, matching BestSetHits = 2.
        ethRun.Seen[0] = new() { sSet[0], sSet[1] };
        ethRun.WindowEnd = SwingClock.AddDays(ethL1, cubeS.WindowDays, true);
        ethRun.DayCount = cubeS.WindowDays;
        ethRun.Last = ethBase;
        ethRun.LastAt = now;
        ethRun.Marks.Add(Mark("L1", ethL1, ethBase * 0.975m, new() { sTop }));
        runs.Add(ethRun);

        series["ETH-USD"] = Series("ETH-USD", true, ethL1.AddDays(-10), now,
            new() { (ethL1.AddDays(-10), ethBase * 0.96m), (ethL1, ethBase * 0.975m), (now, ethBase) },
            new());

        // ---------- SOL: pinned, price above entry ---------------------------
        var solBase = P("SOL-USD", 152.40m);
        var solEntryAt = hour.AddHours(-53);
        // The entry is derived backwards so the current price sits 4.6% above it. With the
        // fallback of 152.40, entry ≈ 145.70, ATR ≈ 4.37, target ≈ 154.44 (entry + 2 ATR) and stop
        // ≈ 141.33 (entry − 1 ATR).
        var solE = solBase / 1.046m;
        var solAtr = solE * 0.03m;
        var solTarget = solE + 2 * solAtr;
        var solStop = solE - solAtr;
        // L1 falls 26 hours and L2 10 hours before entry, keeping the order L1 < L2 < L3 on the
        // chart.
        var solL1 = solEntryAt.AddHours(-26);
        var solL2At = solEntryAt.AddHours(-10);
        var solRun = NewRun(cubeCl, "SOL-USD", true, solL1);
        // Pin resets BestPct and WorstPct to zero, so the values below must be set after it.
        Pin(solRun, cubeCl, solEntryAt, solE, solTarget, solStop, solAtr, true);
        solRun.WindowEnd = SwingClock.AddDays(solL1, cubeCl.WindowDays, true);
        solRun.Last = solBase;
        solRun.LastAt = now;
        solRun.BestPct = 5.3m;
        solRun.WorstPct = -0.9m;
        solRun.Marks.Add(Mark("L1", solL1, solE * 0.99m, new() { clTop }));
        solRun.Marks.Add(Mark("L2·1", solL2At, solE * 0.975m, new() { clSet[0] }));
        solRun.Marks.Add(Mark("L3", solEntryAt, solE, new() { clBottom }));
        runs.Add(solRun);

        // The anchor 20 hours after entry at +5.3% matches BestPct. The band from just after entry
        // to an hour past now draws the stop and target lines.
        series["SOL-USD"] = Series("SOL-USD", true, solL1.AddDays(-3), now,
            new()
            {
                (solL1.AddDays(-3), solE * 1.02m),
                (solL1, solE * 0.99m),
                (solL2At, solE * 0.975m),
                (solEntryAt, solE),
                (solEntryAt.AddHours(20), solE * 1.053m),
                (now, solBase),
            },
            new() { new(solEntryAt.AddMinutes(1), now.AddHours(1), solStop, solTarget) });

        // ---------- second stock: pinned, price below entry ------------------
        var pinSym = picks[1];
        var pinBase = P(pinSym, 412.30m);
        var pinEntryAt = StockAt(now, 2, 11, 30);
        // Dividing by 0.9825 puts the entry above the current price, so the run shows −1.75%. With
        // the fallback of 412.30, entry ≈ 419.64, target +4% and stop −2%.
        var pinE = pinBase / 0.9825m;
        var pinAtr = pinE * 0.02m;
        var pinTarget = pinE * 1.04m;
        var pinStop = pinE * 0.98m;
        // L1, L2 and the entry are four, three and two trading sessions back respectively, all at
        // :30 so they sit on bucket starts.
        var pinL1 = StockAt(now, 4, 10, 30);
        var pinL2At = StockAt(now, 3, 14, 30);
        var pinRun = NewRun(cubeS, pinSym, false, pinL1);
        Pin(pinRun, cubeS, pinEntryAt, pinE, pinTarget, pinStop, pinAtr, false);
        pinRun.WindowEnd = SwingClock.AddDays(pinL1, cubeS.WindowDays, false);
        pinRun.Last = pinBase;
        pinRun.LastAt = now;
        pinRun.BestPct = 1.1m;
        pinRun.WorstPct = -1.9m;
        pinRun.Marks.Add(Mark("L1", pinL1, pinE * 0.975m, new() { sTop }));
        pinRun.Marks.Add(Mark("L2·1", pinL2At, pinE * 0.99m, new() { sSet[0], sSet[1], sSet[2] }));
        pinRun.Marks.Add(Mark("L3", pinEntryAt, pinE, new() { sBottom }));
        runs.Add(pinRun);

        series[pinSym] = Series(pinSym, false, pinL1.AddDays(-4), now,
            new()
            {
                (pinL1.AddDays(-4), pinE * 0.97m),
                (pinL1, pinE * 0.975m),
                (pinL2At, pinE * 0.99m),
                (pinEntryAt, pinE),
                (StockAt(now, 2, 14, 30), pinE * 1.011m),
                (now, pinBase),
            },
            new() { new(pinEntryAt.AddMinutes(1), now.AddHours(1), pinStop, pinTarget) });

        // ---------- DOGE: won — the chart shows the walk past the target -----
        var dogeBase = P("DOGE-USD", 0.1172m);
        // The 120 hours between entry and result make the five days quoted in the event text
        // "after 5d".
        var dogeEntryAt = hour.AddHours(-150);
        var dogeResultAt = hour.AddHours(-30);
        var dogeE = dogeBase / 1.05m;
        // The target is 7.4% above entry; dogeLift is half that distance, so the stop sits 3.7%
        // below entry. dogeLift is also passed to Pin in the ATR slot.
        var dogeTarget = dogeE * 1.074m;
        var dogeLift = (dogeTarget - dogeE) / 2;
        var dogeStop = dogeE - dogeLift;
        var dogeL1 = dogeEntryAt.AddHours(-40);
        var dogeL2At = dogeEntryAt.AddHours(-14);
        var dogeRun = NewRun(cubeCl, "DOGE-USD", true, dogeL1);
        Pin(dogeRun, cubeCl, dogeEntryAt, dogeE, dogeTarget, dogeStop, dogeLift, true);
        dogeRun.WindowEnd = SwingClock.AddDays(dogeL1, cubeCl.WindowDays, true);
        // Status, result and last price are set after Pin, which would otherwise leave the run
        // pinned.
        dogeRun.Status = SwingStatus.Hit;
        dogeRun.ResultAt = dogeResultAt;
        dogeRun.MovePct = 7.4m;
        dogeRun.Last = dogeTarget;
        dogeRun.LastAt = dogeResultAt;
        dogeRun.BestPct = 7.4m;
        dogeRun.WorstPct = -1.3m;
        dogeRun.Marks.Add(Mark("L1", dogeL1, dogeE * 0.985m, new() { clTop }));
        dogeRun.Marks.Add(Mark("L2·1", dogeL2At, dogeE * 0.97m, new() { clSet[1] }));
        dogeRun.Marks.Add(Mark("L3", dogeEntryAt, dogeE, new() { clBottom }));
        runs.Add(dogeRun);

        // The result anchor sits 0.3% above the target, so the walk visibly crosses it. The band
        // stops at the result because the run is settled.
        series["DOGE-USD"] = Series("DOGE-USD", true, dogeL1.AddDays(-3), now,
            new()
            {
                (dogeL1.AddDays(-3), dogeE * 1.03m),
                (dogeL1, dogeE * 0.985m),
                (dogeL2At, dogeE * 0.97m),
                (dogeEntryAt, dogeE),
                (dogeResultAt.AddHours(-24), dogeE * 1.04m),
                (dogeResultAt, dogeTarget * 1.003m),
                (now, dogeBase),
            },
            new() { new(dogeEntryAt.AddMinutes(1), dogeResultAt, dogeStop, dogeTarget) });  // settled: stop to target

        events.Add(new SwingEvent(dogeResultAt, "DOGE-USD", cubeCl.Id, cubeCl.Name, "hit", "HIT +7.4% after 5d", dogeTarget, 7.4m));

        // ---------- third stock: closed by the trailing stop -----------------
        var trailSym = picks[2];
        var trailBase = P(trailSym, 182.70m);
        // Entry, trailing step and result are six, four and two sessions back, in that order.
        var trailEntryAt = StockAt(now, 6, 11, 30);
        var trailStepAt = StockAt(now, 4, 14, 30);
        var trailResultAt = StockAt(now, 2, 13, 30);
        var trailE = trailBase / 1.02m;
        var trailAtr = trailE * 0.02m;
        var trailTarget = trailE * 1.04m;
        // The stop starts 2% below entry and is raised to 1.1% above it. Pin gets the starting
        // value so FailStart keeps it; Fail is then overwritten with the raised stop.
        var trailFailStart = trailE * 0.98m;
        var trailStop = trailE * 1.011m;           // last step of the trailing stop
        var trailL1 = StockAt(now, 8, 10, 30);
        var trailL2At = StockAt(now, 7, 13, 30);
        var trailRun = NewRun(cubeS, trailSym, false, trailL1);
        Pin(trailRun, cubeS, trailEntryAt, trailE, trailTarget, trailFailStart, trailAtr, false);
        trailRun.WindowEnd = SwingClock.AddDays(trailL1, cubeS.WindowDays, false);
        trailRun.Fail = trailStop;
        trailRun.Status = SwingStatus.Miss;
        trailRun.ResultAt = trailResultAt;
        // The exit at the raised stop gives (1.011 − 1) × 100, which rounds to 1.10%.
        trailRun.MovePct = decimal.Round((trailStop / trailE - 1) * 100m, 2);
        trailRun.Note = "trailing stop";
        trailRun.Last = trailStop;
        trailRun.LastAt = trailResultAt;
        trailRun.BestPct = 3.1m;
        trailRun.WorstPct = -0.6m;
        trailRun.Marks.Add(Mark("L1", trailL1, trailE * 0.975m, new() { sTop }));
        trailRun.Marks.Add(Mark("L2·1", trailL2At, trailE * 0.99m, new() { sSet[0], sSet[1], sSet[2] }));
        trailRun.Marks.Add(Mark("L3", trailEntryAt, trailE, new() { sBottom }));
        runs.Add(trailRun);

        // The first band spans entry to the step with the starting stop, and the second spans the
        // step to the result with the raised stop. The anchor 0.2% under the stop at the result
        // makes the walk cross it.
        series[trailSym] = Series(trailSym, false, trailL1.AddDays(-4), now,
            new()
            {
                (trailL1.AddDays(-4), trailE * 0.97m),
                (trailL1, trailE * 0.975m),
                (trailL2At, trailE * 0.99m),
                (trailEntryAt, trailE),
                (trailStepAt, trailE * 1.031m),
                (trailResultAt, trailStop * 0.998m),
                (now, trailBase),
            },
            new()
            {
                new(trailEntryAt.AddMinutes(1), trailStepAt, trailFailStart, trailTarget),
                new(trailStepAt, trailResultAt, trailStop, trailTarget),
            });

        // ---------- BTC: timed out -------------------------------------------
        var btcBase = P("BTC-USD", 67250m);
        var btcEntryAt = hour.AddHours(-188);
        var btcE = btcBase / 1.03m;
        var btcAtr = btcE * 0.025m;
        var btcTarget = btcE + 2 * btcAtr;
        var btcStop = btcE - btcAtr;
        var btcL1 = btcEntryAt.AddHours(-50);
        var btcL2At = btcEntryAt.AddHours(-20);
        var btcRun = NewRun(cubeS, "BTC-USD", true, btcL1);
        Pin(btcRun, cubeS, btcEntryAt, btcE, btcTarget, btcStop, btcAtr, true);
        btcRun.WindowEnd = SwingClock.AddDays(btcL1, cubeS.WindowDays, true);
        // The deadline normally comes from Pin. If it were null, it would fall back to EvalDays
        // calendar days after entry.
        var btcDeadline = btcRun.Deadline ?? btcEntryAt.AddDays(cubeS.EvalDays);
        btcRun.Status = SwingStatus.TimedOut;
        btcRun.ResultAt = btcDeadline;
        btcRun.MovePct = 1.8m;
        btcRun.Last = btcE * 1.018m;
        btcRun.LastAt = btcDeadline;
        btcRun.BestPct = 3.9m;
        btcRun.WorstPct = -1.2m;
        btcRun.Marks.Add(Mark("L1", btcL1, btcE * 0.985m, new() { sTop }));
        btcRun.Marks.Add(Mark("L2·1", btcL2At, btcE * 0.992m, new() { sSet[0], sSet[1], sSet[2] }));
        btcRun.Marks.Add(Mark("L3", btcEntryAt, btcE, new() { sBottom }));
        runs.Add(btcRun);

        // The anchor three days after entry at +3.9% and the one at the deadline at +1.8% match
        // BestPct and MovePct.
        series["BTC-USD"] = Series("BTC-USD", true, btcL1.AddDays(-3), now,
            new()
            {
                (btcL1.AddDays(-3), btcE * 0.98m),
                (btcL1, btcE * 0.985m),
                (btcL2At, btcE * 0.992m),
                (btcEntryAt, btcE),
                (btcEntryAt.AddDays(3), btcE * 1.039m),
                (btcDeadline, btcE * 1.018m),
                (now, btcBase),
            },
            new() { new(btcEntryAt.AddMinutes(1), btcDeadline.AddHours(1), btcStop, btcTarget) });

        events.Add(new SwingEvent(btcDeadline, "BTC-USD", cubeS.Id, cubeS.Name, "exp", "EXP +1.8% · best +3.9%", btcE * 1.018m, 1.8m));

        // LastCheckAt = now, so the tracker reports the demo as freshly checked.
        var state = new SwingState { Runs = runs, LastCheckAt = now };
        return new DemoSwingData(book, new SwingTracker(state), series, events);
    }

    // ---------------- builders ----------------

    static SwingRun NewRun(SwingCube cube, string symbol, bool isCrypto, DateTimeOffset l1) =>
        new()
        {
            Key = cube.Id + "|" + symbol + "|" + l1.UtcTicks.ToString(CultureInfo.InvariantCulture),
            Symbol = symbol,
            IsCrypto = isCrypto,
            CubeId = cube.Id,
            CubeName = cube.Name,
            Direction = cube.Direction,
            L1At = l1,
        };

    /// <summary>
    /// Only the key and L1 fields come from NewRun. Fail and FailStart receive the same rounded
    /// starting stop, and the deadline counts EvalDays from entry using the crypto flag. Best and
    /// worst are zeroed, so callers set them afterwards.
    /// </summary>
    static void Pin(SwingRun run, SwingCube cube, DateTimeOffset entryAt, decimal entry,
        decimal target, decimal fail, decimal atr, bool isCrypto)
    {
        run.Phase = SwingPhase.Done;
        run.Status = SwingStatus.Pin;
        run.Step = 1;
        run.EntryAt = entryAt;
        run.Entry = Round(entry);
        run.Target = Round(target);
        run.Fail = Round(fail);
        run.FailStart = Round(fail);
        run.Atr = Round(atr);
        run.Deadline = SwingClock.AddDays(entryAt, cube.EvalDays, isCrypto);
        run.DayCount = cube.EvalDays;
        run.BestPct = 0;
        run.WorstPct = 0;
    }

    /// <summary>
    /// The price is rounded the same way as the pinned levels, so marks and levels display alike.
    /// </summary>
    static SwingMark Mark(string level, DateTimeOffset at, decimal price, List<string> met) =>
        new() { Level = level, At = at, Price = Round(price), Met = met };

    /// <summary>
    /// Prices of 100 or more get 2 decimals, prices from 1 up get 3, and smaller ones get 6. For
    /// example, 145.6979 becomes 145.70 and a DOGE-sized price keeps six places.
    /// </summary>
    static decimal Round(decimal v) => decimal.Round(v, v >= 100 ? 2 : v >= 1 ? 3 : 6);

    /// <summary>The current hour, UTC.</summary>
    static DateTimeOffset Hour(DateTimeOffset t)
    {
        // Converts to UTC before truncating, so minutes and seconds are dropped and the offset is
        // zero.
        var u = t.ToUniversalTime();
        return new DateTimeOffset(u.Year, u.Month, u.Day, u.Hour, 0, 0, TimeSpan.Zero);
    }

    /// <summary>The US session <paramref name="back"/> trading days before now's.</summary>
    static DateOnly SessionsBack(DateTimeOffset now, int back)
    {
        // Starts from now's ET date and steps back one calendar day at a time, counting only
        // MarketCalendar trading days. back = 0 returns today's date even on a holiday. The guard
        // caps the loop at 400 steps.
        var day = SwingDataEt.Date(now);
        int n = 0, guard = 0;
        while (n < back && guard++ < 400)
        {
            day = day.AddDays(-1);
            if (MarketCalendar.IsTradingDay(day)) n++;
        }
        return day;
    }

    /// <summary>A stock mark on the chart's bucket grid (window open = 9:30 ET).</summary>
    static DateTimeOffset StockAt(DateTimeOffset now, int back, int hour, int minute) =>
        SwingDataEt.At(SessionsBack(now, back), hour, minute);

    /// <summary>The h1 walk series: crypto around the clock from <paramref name="from"/>, or
    /// each hourly bucket of every trading session inside [from, now], the last one cut at the close.</summary>
    static SwingSeries Series(string symbol, bool isCrypto, DateTimeOffset from, DateTimeOffset now,
        List<(DateTimeOffset at, decimal price)> anchors, List<DemoWalk.Band> bands)
    {
        var sess = new List<(DateTimeOffset, DateTimeOffset)>();
        if (isCrypto)
        {
            // Buckets start at the UTC hour of from. A bucket is added only once it has fully
            // ended by now, so the current partial hour is left out.
            for (var t = Hour(from); t.AddHours(1) <= now; t = t.AddHours(1)) sess.Add((t, t.AddHours(1)));
        }
        else
        {
            var end = SwingDataEt.Date(now);
            for (var day = SwingDataEt.Date(from); day <= end; day = day.AddDays(1))
            {
                if (!MarketCalendar.IsTradingDay(day)) continue;
                var close = SwingDataEt.At(day, 16, 0);
                // Buckets start at 9:30 through 15:30 ET, and the last one is cut to 15:30–16:00
                // by the close. Only buckets already ended by now are kept.
                for (int h = 9; h <= 15; h++)
                {
                    var a = SwingDataEt.At(day, h, 30);
                    var b = a.AddHours(1) < close ? a.AddHours(1) : close;
                    if (b <= now) sess.Add((a, b));
                }
            }
        }
        var seed = isCrypto ? 1200m : 850000m;
        // The anchors and bands pass through unchanged. The numeric arguments differ between
        // crypto and stocks, and DemoWalk.Seed is given the symbol.
        var bars = DemoWalk.Bars(sess, anchors, DemoWalk.Seed(symbol), isCrypto ? 0.9m : 0.5m, bands, seed);
        return new SwingSeries(symbol, isCrypto, bars, Daily(bars, isCrypto));
    }

    /// <summary>Daily candles from the h1 walk, keyed for the bucket grid: the ET
    /// trading-day open for stocks, 00:00 UTC for crypto.</summary>
    static List<OhlcBar> Daily(IReadOnlyList<OhlcBar> h1, bool isCrypto)
    {
        var days = new List<OhlcBar>();
        // Crypto bars are grouped by UTC date and stock bars by ET date, matching the grids that
        // Series built.
        foreach (var g in h1.GroupBy(b => isCrypto
                     ? DateOnly.FromDateTime(b.Time.UtcDateTime)     // already UTC
                     : SwingDataEt.Date(b.Time)))
        {
            var rows = g.OrderBy(b => b.Time).ToList();
            var t = isCrypto
                ? new DateTimeOffset(g.Key.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
                : SwingDataEt.At(g.Key, 9, 30);
            // Open comes from the earliest bar, close from the latest, high and low are the
            // extremes, and volume is summed. Each candle is stamped at 00:00 UTC for crypto or at
            // 9:30 ET for stocks.
            days.Add(new OhlcBar(t, rows[0].Open, rows.Max(b => b.High), rows.Min(b => b.Low),
                rows[^1].Close, rows.Sum(b => b.Volume)));
        }
        // GroupBy keeps first-appearance order, so the result is re-sorted by time.
        return days.OrderBy(b => b.Time).ToList();
    }
}
