/*
 * Fabricates a demo convergence state that reads like live tracking. Build takes six tickers, real
 * ones first and fixtures after, and prices each story from the ticker's last price or a fixed
 * fallback. For each story it hand-builds a run record, log events and a minute chart. Two cubes
 * are normalized and placed in a book: a re-identified copy of the book's first demo cube and a
 * hand-built VWAP Reclaim cube. The runs and the time-sorted log go into a session dated by the
 * Eastern day, which a fresh ConvergenceTracker restores, so callers get the book, the tracker and
 * the charts together.
 */
using System.Globalization;
using JalteTo.Core.Files;

namespace JalteTo.Core.Market;

/// <summary>
/// Synthetic live state for the demo cubes — an L2 run in progress, a COMPLETE with its
/// 30-minute clock, then hit / miss / timed-out result markers. This only fabricates the
/// prices and the levels those prices would have set.
/// </summary>
public static class DemoConvergence
{
    public const string IdPrefix = "demo:";
    /// <summary>
    /// A null id is treated as empty and returns false. The match ignores case, so "DEMO:bullconv"
    /// also counts, and every cube id set in Build carries this prefix.
    /// </summary>
    public static bool IsDemo(string cubeId)
        => (cubeId ?? "").StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase);

    // One ticker per story. Deliberately NOT index instruments.
    private static readonly string[] FallbackTickers =
        { "NVDA", "ASML", "AAPL", "TSLA", "MSFT", "AMD", "META", "GOOGL" };

    /// <summary>Six stories across two cubes: one run in progress, one live clock, then two hits, a miss and a timeout.</summary>
    public static DemoConvergenceData Build(IReadOnlyList<string> tickers, IReadOnlyDictionary<string, decimal> last, DateTimeOffset now)
    {
        // Pick always returns exactly six names, so names[0] through names[5] below never go out
        // of range.
        var names = Pick(tickers, 6);
        // Uses the caller's price only when the dictionary exists, holds the ticker and the price
        // is positive; a zero or negative quote falls back to the fixed price. Names are trimmed
        // and upper-cased, so the lookup hits only if the dictionary has that key or a comparer
        // that ignores case.
        decimal Px(int i, decimal fallback)
            => last != null && last.TryGetValue(names[i], out var p) && p > 0 ? p : fallback;

        // ---- Bullish cube first — book order IS slot order.
        var cubeBull = ConvergenceBook.Demo().Cubes[0]; // Bullish Confluence
        // Giving the cube the demo prefix makes IsDemo recognise every run that points at it.
        cubeBull.Id = "demo:bullconv";
        cubeBull.Active = true;
        // ↗ VWAP Reclaim — 45-minute lane window, explicit up-confirmation
        var cubeWatch = new ConvergenceCube
        {
            Id = "demo:vwapreclaim", Name = "VWAP Reclaim", Glyph = "↗", Color = "#5BC0EB", Active = true,
            Top = "pre_up", Sets = new List<ConvergenceSet>
            {
                new() { Required = 2, Faces = Faces(("FRONT", "av_bull"), ("RIGHT", "macd_bull"), ("BACK", "vs_spike"), ("LEFT", "sm_above_both")) },
            },
            Links = new List<string>(), Bottom = "above_vwap",
            WindowMinutes = 45, Direction = ConvergenceDirection.Up, ExpectedPct = 0.6m, FailPct = 0.4m, EvalMinutes = 30,
        };
        // Both cubes are normalized before they go into the book and before the stories below read
        // their EvalMinutes.
        cubeBull.Normalize();
        cubeWatch.Normalize();
        var book = new ConvergenceBook { Cubes = new List<ConvergenceCube> { cubeBull, cubeWatch } };

        var runs = new List<ConvergenceRunRecord>();
        var events = new List<ConvergenceEvent>();
        var charts = new Dictionary<string, IReadOnlyList<OhlcBar>>(StringComparer.OrdinalIgnoreCase);
        // This list is passed only to story 1's chart and nothing is ever added to it, so the
        // in-progress story draws no band; stories 2 to 6 each pass their own single band.
        var bands = new List<DemoWalk.Band>();

        // ---- 1) BULLISH plate — mid L2 step 1 (window still open).
        {
            string tk = names[0];
            // Story 1 is anchored on the current price, and its earlier marks sit just below it.
            // With the 178.40 fallback, the L1 mark is 178.40 × 0.997 = 177.86 after rounding.
            decimal anchor = Px(0, 178.40m);
            var tL1 = now.AddMinutes(-8);
            var tS1 = now.AddMinutes(-5);
            // Has no trigger, target or deadline because the run is still waiting. SetMet key 0
            // records that the first set was met at tS1.
            runs.Add(new ConvergenceRunRecord
            {
                Ticker = tk, CubeId = cubeBull.Id, Phase = ConvergencePhase.L2, Status = ConvergenceStatus.Wait,
                L1At = tL1, Step = 1, LastPrice = anchor,
                Marks =
                {
                    Mark("L1", null, tL1, anchor * 0.997m, new List<string> { "bb_bull" }, new List<string>()),
                    Mark("L2·1", 0, tS1, anchor * 0.999m, new List<string> { "en_bull", "val_bounce" }, new List<string> { "vah_flip", "vl_near" }),
                },
                SetMet = { [0] = tS1 },
            });
            events.Add(new(tL1, tk, cubeBull.Name, "l1", "L1 " + ConvergenceIndicators.Label("bb_bull")));
            events.Add(new(tS1, tk, cubeBull.Name, "l2", "L2 step 1: set 1 2/4"));
            // The 30-minute chart climbs through the mark prices and ends exactly on the anchor at
            // now.
            charts[tk] = Minutes(tk, now.AddMinutes(-30), now, new()
            {
                (now.AddMinutes(-30), anchor * 0.995m), (tL1, anchor * 0.997m), (tS1, anchor * 0.999m), (now, anchor),
            }, bands);
        }

        // ---- 2) VWAP RECLAIM — COMPLETE 7 minutes ago with a live 30-minute clock.
        {
            string tk = names[1];
            decimal last2 = Px(1, 980.20m);
            // Dividing puts the live price 0.25% above the trigger. With the 980.20 fallback the
            // trigger is about 977.76, the target 983.62 (+0.6%) and the fail level 973.84
            // (−0.4%), matching the cube's ExpectedPct and FailPct.
            decimal trig = last2 / 1.0025m;
            var tL1 = now.AddMinutes(-14);
            var adv = now.AddMinutes(-11);
            var deadline = now.AddMinutes(-7); // completion; the clock runs from here
            // With EvalMinutes at 30 as set above, Deadline lands 23 minutes after now, which
            // keeps the clock running.
            runs.Add(new ConvergenceRunRecord
            {
                Ticker = tk, CubeId = cubeWatch.Id, Phase = ConvergencePhase.Done, Status = ConvergenceStatus.Pin,
                L1At = tL1, Step = 1, TriggerPrice = trig, TriggerAt = deadline,
                Target = trig * 1.006m, FailPrice = trig * 0.996m,
                Deadline = deadline.AddMinutes(cubeWatch.EvalMinutes), LastPrice = last2,
                Marks =
                {
                    Mark("L1", null, tL1, trig * 0.997m, new List<string> { "pre_up" }, new List<string>()),
                    Mark("L2·1", 0, adv, trig * 0.9985m, new List<string> { "av_bull", "macd_bull" }, new List<string> { "vs_spike", "sm_above_both" }),
                    Mark("L3", null, deadline, trig, new List<string> { "above_vwap" }, new List<string>()),
                },
                SetMet = { [0] = adv },
            });
            events.Add(new(deadline, tk, cubeWatch.Name, "pin",
                "COMPLETE @ " + Money(trig) + " — expecting ↑ 0.60% to " + Money(trig * 1.006m) + " · fail " + Money(trig * 0.996m)));
            // The band starts at completion and runs two minutes past now, so the expected and
            // fail zone covers the whole open clock.
            charts[tk] = Minutes(tk, now.AddMinutes(-35), now, new()
            {
                (now.AddMinutes(-35), trig * 0.994m), (tL1, trig * 0.997m), (adv, trig * 0.9985m),
                (deadline, trig), (now, last2),
            }, new() { new(deadline, now.AddMinutes(2), trig * 0.996m, trig * 1.006m) });
        }

        // ---- 3) BULLISH CONFLUENCE plate — HIT.
        {
            // HIT 18 minutes after completion, well inside the 30-minute clock.
            string tk = names[2];
            decimal last3 = Px(2, 228.15m);
            // Places the live price about 0.8% above the trigger. With the 228.15 fallback the
            // trigger is 226.32, the target 228.59 (+1%) and the fail level 224.74 (−0.7%).
            decimal trig = last3 * 0.992m;
            var tL1 = now.AddMinutes(-95);
            var met2 = now.AddMinutes(-88);
            var met3 = now.AddMinutes(-80);
            var adv = now.AddMinutes(-76);
            // The hit comes 18 minutes after completion at adv, and Deadline is measured from adv
            // using the demo cube's EvalMinutes.
            var hit = now.AddMinutes(-58);
            decimal target = trig * 1.01m, fail = trig * 0.993m;
            runs.Add(new ConvergenceRunRecord
            {
                Ticker = tk, CubeId = cubeBull.Id, Phase = ConvergencePhase.Done, Status = ConvergenceStatus.Hit,
                L1At = tL1, Step = 2, TriggerPrice = trig, TriggerAt = adv,
                Target = target, FailPrice = fail, Deadline = adv.AddMinutes(cubeBull.EvalMinutes),
                ResultAt = hit, MovePct = 1.04m, LastPrice = last3,
                Marks =
                {
                    Mark("L1", null, tL1, trig * 0.995m, new List<string> { "bb_bull" }, new List<string>()),
                    Mark("L2·1", 0, met2, trig * 0.997m, new List<string> { "en_bull", "vah_flip" }, new List<string> { "val_bounce", "vl_near" }),
                    Mark("L2·2", 1, met3, trig * 0.999m, new List<string> { "wr_oversold", "sm_above_both", "rs_oversold" }, new List<string> { "sr_leading" }),
                    Mark("L3", null, adv, trig, new List<string> { "wc_above" }, new List<string>()),
                },
                SetMet = { [0] = met2, [1] = met3 },
            });
            // The hit price of trigger × 1.0104 agrees with MovePct 1.04 and clears the 1.01
            // target; with the fallback it shows as $228.68.
            events.Add(new(hit, tk, cubeBull.Name, "hit", "HIT +1.04% @ " + Money(trig * 1.0104m) + " — 18 min after completion"));
            charts[tk] = Minutes(tk, now.AddMinutes(-120), now, new()
            {
                (now.AddMinutes(-120), trig * 0.99m), (tL1, trig * 0.995m), (met2, trig * 0.997m), (met3, trig * 0.999m),
                (adv, trig), (hit, trig * 1.0104m), (now, last3),
            }, new() { new(adv, hit, fail, target) });
        }

        // ---- 4) VWAP RECLAIM — MISS: fail level crossed 14 minutes after completion.
        {
            string tk = names[3];
            decimal last4 = Px(3, 248.90m);
            // Here the trigger sits above the live price, so the chart ends below where the run
            // completed.
            decimal trig = last4 * 1.003m;
            var tL1 = now.AddMinutes(-70);
            var met1 = now.AddMinutes(-66);
            var adv = now.AddMinutes(-63);
            var missT = now.AddMinutes(-49);
            decimal target = trig * 1.006m, fail = trig * 0.996m;
            runs.Add(new ConvergenceRunRecord
            {
                Ticker = tk, CubeId = cubeWatch.Id, Phase = ConvergencePhase.Done, Status = ConvergenceStatus.Miss,
                L1At = tL1, Step = 1, TriggerPrice = trig, TriggerAt = adv,
                Target = target, FailPrice = fail, Deadline = adv.AddMinutes(cubeWatch.EvalMinutes),
                ResultAt = missT, MovePct = -0.42m, LastPrice = last4,
                Marks =
                {
                    Mark("L1", null, tL1, trig * 0.998m, new List<string> { "pre_up" }, new List<string>()),
                    Mark("L2·1", 0, met1, trig * 0.999m, new List<string> { "av_bull", "vs_spike" }, new List<string> { "macd_bull", "sm_above_both" }),
                    Mark("L3", null, adv, trig, new List<string> { "above_vwap" }, new List<string>()),
                },
                SetMet = { [0] = met1 },
            });
            // The miss price of trigger × 0.9958 is below the 0.996 fail level. With the 248.90
            // fallback the trigger is 249.65, the fail level 248.65 and the miss $248.60, 14
            // minutes after adv.
            events.Add(new(missT, tk, cubeWatch.Name, "miss", "MISS -0.42% @ " + Money(trig * 0.9958m) + " — 14 min after completion (failure level crossed)"));
            charts[tk] = Minutes(tk, now.AddMinutes(-90), now, new()
            {
                (now.AddMinutes(-90), trig * 0.995m), (tL1, trig * 0.998m), (met1, trig * 0.999m),
                (adv, trig), (missT, trig * 0.9958m), (now, last4),
            }, new() { new(adv, missT, fail, target) });
        }

        // ---- 5) BULLISH plate — TIMED OUT: the clock ended before the target.
        {
            string tk = names[4];
            decimal last5 = Px(4, 428.60m);
            decimal trig = last5 * 0.998m;
            var tL1 = now.AddMinutes(-150);
            var met1 = now.AddMinutes(-140);
            var met2 = now.AddMinutes(-128);
            var adv = now.AddMinutes(-124);
            // Both Deadline and ResultAt use this expiry, so the result is stamped when the clock
            // runs out rather than when a price is crossed.
            var exp = adv.AddMinutes(cubeBull.EvalMinutes);
            decimal target = trig * 1.01m, fail = trig * 0.993m;
            runs.Add(new ConvergenceRunRecord
            {
                Ticker = tk, CubeId = cubeBull.Id, Phase = ConvergencePhase.Done, Status = ConvergenceStatus.TimedOut,
                L1At = tL1, Step = 2, TriggerPrice = trig, TriggerAt = adv,
                Target = target, FailPrice = fail, Deadline = exp, ResultAt = exp,
                MovePct = 0.31m, LastPrice = last5,
                Marks =
                {
                    Mark("L1", null, tL1, trig * 0.996m, new List<string> { "bb_bull" }, new List<string>()),
                    Mark("L2·1", 0, met1, trig * 0.998m, new List<string> { "val_bounce", "vl_near" }, new List<string> { "en_bull", "vah_flip" }),
                    Mark("L2·2", 2, met2, trig * 0.999m, new List<string> { "c5_pos_alpha" }, new List<string> { "br_low", "m_below" }),
                    Mark("L3", null, adv, trig, new List<string> { "wc_above" }, new List<string>()),
                },
                SetMet = { [0] = met1, [2] = met2 },
            });
            // The +0.31% close at expiry is below the 1.01 target, and Clock shows the expiry in
            // Eastern time.
            events.Add(new(exp, tk, cubeBull.Name, "timeout", "EXP +0.31% @ " + Money(trig * 1.0031m) + " — 1.00% target not reached by " + Clock(exp) + " (window ended)"));
            // The band runs one minute past the expiry so it covers the final bar.
            charts[tk] = Minutes(tk, now.AddMinutes(-170), now, new()
            {
                (now.AddMinutes(-170), trig * 0.994m), (tL1, trig * 0.996m), (met1, trig * 0.998m),
                (met2, trig * 0.999m), (adv, trig), (exp, trig * 1.0031m), (now, last5),
            }, new() { new(adv, exp.AddMinutes(1), fail, target) });
        }

        // ---- 6) VWAP RECLAIM — HIT: the set is met seconds after L1 and completes moments later.
        {
            string tk = names[5];
            decimal last6 = Px(5, 164.10m);
            decimal trig = last6 * 0.996m;
            var tL1 = now.AddMinutes(-40);
            // The set is met 6 seconds after L1 and the run completes 14 seconds after L1; the
            // chart anchors use only the completion time.
            var third = tL1.AddSeconds(6);
            var second = tL1.AddSeconds(14);
            var deadline2 = now.AddMinutes(-31);
            decimal target = trig * 1.006m, fail = trig * 0.996m;
            runs.Add(new ConvergenceRunRecord
            {
                Ticker = tk, CubeId = cubeWatch.Id, Phase = ConvergencePhase.Done, Status = ConvergenceStatus.Hit,
                L1At = tL1, Step = 1, TriggerPrice = trig, TriggerAt = second,
                Target = target, FailPrice = fail, Deadline = second.AddMinutes(cubeWatch.EvalMinutes),
                ResultAt = deadline2, MovePct = 0.63m, LastPrice = last6,
                Marks =
                {
                    Mark("L1", null, tL1, trig * 0.9995m, new List<string> { "pre_up" }, new List<string>()),
                    Mark("L2·1", 0, third, trig * 0.9998m, new List<string> { "av_bull", "macd_bull", "vs_spike" }, new List<string> { "sm_above_both" }),
                    Mark("L3", null, second, trig, new List<string> { "above_vwap" }, new List<string>()),
                },
                SetMet = { [0] = third },
            });
            // The result is stamped 31 minutes ago, about nine minutes after completion at L1 plus
            // 14 seconds, with +0.63% beating the 0.6% target.
            events.Add(new(deadline2, tk, cubeWatch.Name, "hit", "HIT +0.63% @ " + Money(trig * 1.0063m) + " — 9 min after completion"));
            charts[tk] = Minutes(tk, now.AddMinutes(-60), now, new()
            {
                (now.AddMinutes(-60), trig * 0.995m), (tL1, trig * 0.9995m),
                (second, trig), (deadline2, trig * 1.0063m), (now, last6),
            }, new() { new(second, deadline2, fail, target) });
        }

        // ---- assemble: the session the real tracker owns, so it reads like live.
        var jE = TimeZoneInfo.ConvertTime(now, SessionSlicePlanEastern.Zone);
        var dayE = DateOnly.FromDateTime(jE.DateTime);
        var session = new ConvergenceSession
        {
            Day = dayE.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Runs = runs,
            Log = events.OrderBy(e => e.At).ToList(),
        };
        var tr = new ConvergenceTracker();
        // Restore must run before the loop below, because the loop edits the runs the tracker
        // holds. Only story 1 has Wait status, so only it receives the hand-built signal set.
        tr.Restore(dayE, session);
        // The signal panel needs "co-moving" data on the in-progress run — a hand-built signal set
        foreach (var rn in tr.Runs)
            if (rn.Status == ConvergenceStatus.Wait)
                rn.LastSignals = new HashSet<string>(new[] { "bb_bull", "wr_oversold", "sm_above_both", "c5_pos_alpha" }, StringComparer.OrdinalIgnoreCase);

        return new DemoConvergenceData(book, tr, charts);
    }

    /// <summary>
    /// L1 and L3 marks pass a null set and L2 marks pass the set index. decimal.Round uses banker's
    /// rounding at two places, so a midpoint goes to the even cent.
    /// </summary>
    private static ConvergenceMark Mark(string level, int? set, DateTimeOffset at, decimal price, List<string> met, List<string> missed)
        => new() { Level = level, Set = set, At = at, Price = decimal.Round(price, 2), Met = met, Missed = missed };

    /// <summary>One 1-minute contiguous series covering the window: backdrop walk + anchored
    /// closes + the story band on top.</summary>
    private static IReadOnlyList<OhlcBar> Minutes(
        string ticker, DateTimeOffset from, DateTimeOffset to,
        List<(DateTimeOffset at, decimal close)> anchors, List<DemoWalk.Band> bands)
    {
        // Cuts the start down to its whole minute and keeps the original offset.
        var start = new DateTimeOffset(from.Year, from.Month, from.Day, from.Hour, from.Minute, 0, from.Offset);
        var starts = new List<(DateTimeOffset s, DateTimeOffset e)>();
        // The condition reduces to t ≤ to. For example, from 10:00:30 to 10:30:30 gives minute
        // starts 10:00 through 10:30, which is 31 bars.
        for (var t = start; t.AddMinutes(1) <= to.AddMinutes(1); t = t.AddMinutes(1))
            starts.Add((t, t.AddMinutes(1)));
        // The seed comes from the ticker, so the same ticker always gets the same background walk
        // between the anchored closes.
        return DemoWalk.Bars(starts, anchors, DemoWalk.Seed(ticker), 0.08m, bands, 42000m);
    }

    /// <summary>
    /// ToDictionary throws if two entries share a face name, ignoring case.
    /// </summary>
    private static Dictionary<string, string> Faces(params (string face, string slug)[] faces)
        => faces.ToDictionary(f => f.face, f => f.slug, StringComparer.OrdinalIgnoreCase);

    /// <summary>Up to <paramref name="count"/> distinct real tickers; fixtures fill the rest.</summary>
    private static List<string> Pick(IReadOnlyList<string> tickers, int count)
    {
        // A null list becomes empty. Blank entries are dropped, names are trimmed and upper-cased,
        // duplicates are removed, and at most count names are kept.
        var seen = tickers?.Where(t => !string.IsNullOrWhiteSpace(t))
            .Select(t => t.Trim().ToUpperInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).Take(count).ToList()
            ?? new List<string>();
        // Tops up from the fixtures and skips any fixture already present. For example, ["nvda", "
        // AAPL ", "", "nvda"] becomes NVDA, AAPL, ASML, TSLA, MSFT, AMD.
        for (int i = 0; seen.Count < count && i < FallbackTickers.Length * 2; i++)
        {
            // The modulo wraps the index around the fixture array on the second pass.
            var t = FallbackTickers[i % FallbackTickers.Length];
            if (!seen.Contains(t, StringComparer.OrdinalIgnoreCase)) seen.Add(t);
        }
        // never return a short list
        for (int i = seen.Count; i < count; i++) seen.Add("DEMO" + i.ToString(CultureInfo.InvariantCulture));
        return seen;
    }

    /// <summary>
    /// Uses invariant culture, so 977.7556 prints as "$977.76" with a dot whatever the machine's
    /// locale.
    /// </summary>
    private static string Money(decimal v) => v.ToString("$0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Converts to Eastern time before formatting, giving text such as "2:05 PM".
    /// </summary>
    private static string Clock(DateTimeOffset t)
        => TimeZoneInfo.ConvertTime(t, SessionSlicePlanEastern.Zone).ToString("h:mm tt", CultureInfo.InvariantCulture);
}
