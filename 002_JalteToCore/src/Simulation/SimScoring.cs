/*
 * Ranks and labels Setup Lab simulation results against the original setup, then turns them into
 * plain-text summary blocks and a standalone HTML report. Label must run first because it writes
 * each result's Label, and Ranked, Summary and Html all read that field. Ranked puts the original
 * first and SUGGESTED versions next. Summary relies on that order to pick its best version, then
 * builds titled blocks; the condition-lift, expiry and cycle/market blocks are added only when
 * per-fire rows are passed. Html calls Summary without rows, then renders the ranked table, the
 * single-change list, the search log and the notes, HTML-encoding every supplied string.
 */
using System.Globalization;
using System.Net;
using System.Text;
using JalteTo.Core.Market;

namespace JalteTo.Core.Simulation;

/// <summary>
/// Scoring shared by the Setup Lab and its HTML report.
///
/// train = days the search optimized on; check = other dates that never
/// influence any pick. "Win % of all" divides the fires
/// that hit the target by every finished fire, not only those with a known
/// outcome. SUGGESTED needs it higher by at least 5 points on train
/// AND check days, with an avg move per fire that is at least as good and
/// an EXP share no more than MaxExpRise points higher (so it can't win by
/// just closing slower). NO STOP setups can't be suggested.
/// </summary>
public static class SimScoring
{
    /// <summary>
    /// Points of EXP share a version may add over the original and still pass Better: an original
    /// at 20% EXP share allows at most 30%. The same margin is the bar for the Trade-offs and
    /// "looked good but isn't" blocks.
    /// </summary>
    public const decimal MaxExpRise = 10m;
    /// <summary>
    /// Serves as a tolerance in Held and Trade-offs, and as a minimum gain in What helped, the lift
    /// filters and the ▲/▼ marks.
    /// </summary>
    public const decimal MoveNoise = 0.02m;             // under 0.02 points of move is noise
    /// <summary>
    /// Below this, the summary switches to the thin-edge wording and the entry-focused Next advice.
    /// </summary>
    public const decimal ThinEdge = 0.10m;              // under 0.10% avg move per fire: spread and fees can eat it
    /// <summary>
    /// Html's badge spans print these same words in their own text, so a label renamed here must
    /// also be renamed there.
    /// </summary>
    public const string Suggested = "SUGGESTED";
    public const string TrainOnly = "TRAIN ONLY";
    public const string NoStop = "NO STOP";

    /// <summary>
    /// CycleMarketBlock walks these Keys in order and compares them as strings with CycleBand's
    /// output. The two must therefore spell each band identically, en dash included.
    /// </summary>
    public static readonly (int Lo, int Hi, string Key)[] CycleBands =
    [
        (0, 30, "0–29"),
        (30, 50, "30–49"),
        (50, 70, "50–69"),
        (70, 101, "70+")
    ];

    /// <summary>
    /// True for a non-original version with no fail level (FailurePct zero or below), but only when
    /// the original has one or is unknown. If the original already runs without a stop, no version
    /// is marked NO STOP.
    /// </summary>
    public static bool IsNoStop(SimResult r, SimResult? orig) =>
        !r.Version.IsOriginal
        && r.Version.Def.FailurePct <= 0
        && (orig is null || orig.Version.Def.FailurePct > 0);

    /// <summary>At least gain win-% points higher, avg move at least as good, EXP share not much higher.</summary>
    public static bool Better(SimStats s, SimStats o, decimal gain) =>
        s.WinAll is { } wa && wa >= (o.WinAll ?? 0) + gain
        && (s.AvgMove >= o.AvgMove)
        && (s.ExpShare ?? 0) <= (o.ExpShare ?? 0) + MaxExpRise;

    /// <summary>
    /// Rewrites Label on every result in place, so Ranked and Summary must run after it. The
    /// original is the first IsOriginal result; without one, every label stays empty. minScored is
    /// compared with train plus check finished fires.
    /// </summary>
    public static void Label(IReadOnlyList<SimResult> results, int minScored)
    {
        var orig = results.FirstOrDefault(r => r.Version.IsOriginal);
        foreach (var r in results)
        {
            // Cleared first so that a rerun never keeps an old label.
            r.Label = "";
            // The original and any version with no finished train fires are never labeled.
            if (orig is null || r.Version.IsOriginal || r.Train.Done == 0) continue;
            // NO STOP is decided before any scoring, so such a version can't reach SUGGESTED
            // however well it scores.
            if (IsNoStop(r, orig)) { r.Label = NoStop; continue; }
            var c = r.Check;
            // SUGGESTED and TRAIN ONLY both need check numbers for this version and for the
            // original; without check fires the version stays unlabeled.
            if (c is null || c.Done <= 0 || orig.Check is null) continue;
            // SUGGESTED needs 5+ points on both day sets, enough finished fires in total and at
            // least 3 on check. Otherwise it is TRAIN ONLY when train passes with 10+ points but
            // check can't pass even with 0.1. Example: original at 40% train and 38% check; a
            // version at 52% train and 38% check fails the check test (38 < 38.1), so it gets
            // TRAIN ONLY if its train avg move and EXP share also pass.
            if (Better(r.Train, orig.Train, 5m) && Better(c, orig.Check, 5m)
                && r.Train.Done + c.Done >= minScored && c.Done >= 3) r.Label = Suggested;
            else if (Better(r.Train, orig.Train, 10m) && !Better(c, orig.Check, 0.1m)) r.Label = TrainOnly;
        }
    }

    /// <summary>
    /// Sort keys in order: the original first (true sorts ahead in descending order), then
    /// SUGGESTED, then NO STOP pushed to the end (false sorts first in ascending order). Then come
    /// check avg move and check win %, where -999 and -1 sink versions with no check fires, then
    /// train avg move, train win % and train finished count.
    /// </summary>
    public static List<SimResult> Ranked(IEnumerable<SimResult> results) =>
        results.OrderByDescending(r => r.Version.IsOriginal)
            .ThenByDescending(r => r.Label == Suggested)
            .ThenBy(r => r.Label == NoStop)
            .ThenByDescending(r => r.Check is { Done: > 0 } c ? c.AvgMove : -999m)
            .ThenByDescending(r => r.Check?.WinAll ?? -1m)
            .ThenByDescending(r => r.Train.AvgMove)
            .ThenByDescending(r => r.Train.WinAll ?? -1m)
            .ThenByDescending(r => r.Train.Done).ToList();

    /// <summary>
    /// Whole percent in invariant culture, with an em dash for null: 45.6 prints "46%".
    /// </summary>
    public static string Pct(decimal? v) => v is { } x ? x.ToString("0", CultureInfo.InvariantCulture) + "%" : "—";
    /// <summary>
    /// Always signed with two decimals, while the third format section prints zero as "0.00%" with
    /// no sign: 0.07 prints "+0.07%" and -0.1 prints "-0.10%".
    /// </summary>
    public static string Move(decimal? v) => v is { } x ? x.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%" : "—";

    /// <summary>
    /// One line of text holding every count and rate of a stats object.
    /// </summary>
    static string Row(SimStats s) =>
        $"{s.Fires} fires, {s.Hits} HIT / {s.Misses} MISS / {s.Exp} EXP "
        + $"({s.ExpUp} EXP+ · {s.ExpDown} EXP−), win % of all {Pct(s.WinAll)}, direction {Pct(s.DirectionRate)}, avg move {Move(s.AvgMove)}, EXP share {Pct(s.ExpShare)}, hit rate {Pct(s.HitRate)}";

    /// <summary>The numbers to judge from: check days when there are any, else train.</summary>
    static SimStats Best(SimResult r) => r.Check is { Done: > 0 } c ? c : r.Train;

    /// <summary>Apples to apples: the same days the original scored, check when available.</summary>
    static (SimStats a, SimStats o, string word) Same(SimResult r, SimResult orig) =>
        r.Check is { Done: > 0 } a && orig.Check is { Done: > 0 } o ? (a, o, "check") : (r.Train, orig.Train, "train");

    /// <summary>
    /// Tells whether a version's gain survived on check days. Returns null when either side has no
    /// check fires. It is true when the check avg move is no more than MoveNoise below the
    /// original's and the check win % of all is not lower. Example: original check +0.15% and
    /// version +0.14% with equal win % holds, since 0.14 ≥ 0.13.
    /// </summary>
    static bool? Held(SimResult r, SimResult orig) =>
        r.Check is { Done: > 0 } a && orig.Check is { Done: > 0 } o
            ? a.AvgMove >= o.AvgMove - MoveNoise && (a.WinAll ?? 0) >= (o.WinAll ?? 0) : null;

    /// <summary>
    /// avgMovePct is in percent, so the gain on $10,000 is pct/100 × 10,000 = pct × 100, and +0.07%
    /// gives "about $7". Math.Round on a decimal rounds halves to even, so 0.125% gives $12.
    /// </summary>
    static string Dollars(decimal avgMovePct) =>
        "about $" + Math.Round(avgMovePct * 100m).ToString("0", CultureInfo.InvariantCulture) + " per $10,000 traded";

    /// <summary>
    /// Which conditions helped when the original fired, averaged on train days:
    /// score = avg move with the condition on − avg move with it off. Only
    /// conditions with at least minEach fires on both sides count.
    /// </summary>
    public static List<SimLift> Lifts(IEnumerable<SimRow> origTrainRows, SetupDefinition def, int minEach = 5)
    {
        // Keeps only finished fires that recorded which conditions were on. Each fire keeps its
        // direction-signed move and a case-insensitive set of condition ids.
        var fires = origTrainRows.Where(r => r.On is not null && r.Status is "hit" or "miss" or "exp")
            .Select(r => (Move: Signed(r), On: new HashSet<string>(r.On!, StringComparer.OrdinalIgnoreCase))).ToList();
        var lifts = new List<SimLift>();
        // Returns an empty list when no fire qualifies.
        if (fires.Count == 0) return lifts;
        // Candidate ids come from SimVariations.AddCandidates, which is given the setup and every
        // id seen on any fire.
        foreach (var id in SimVariations.AddCandidates(def, fires.SelectMany(f => f.On)))
        {
            var on = fires.Where(f => f.On.Contains(id)).Select(f => f.Move).ToList();
            var off = fires.Where(f => !f.On.Contains(id)).Select(f => f.Move).ToList();
            // Both sides need minEach fires, so a condition that is on for nearly every fire, or
            // almost none, is dropped. With the default of 5, a condition on for 4 of 30 fires is
            // skipped.
            if (on.Count < minEach || off.Count < minEach) continue;
            // Both averages are rounded to 3 decimals. Example: on-moves of +0.20, +0.10, 0.00,
            // +0.30 and +0.15 average +0.15; with the off side at +0.05 the lift is +0.10.
            lifts.Add(new SimLift(id, on.Count, off.Count, Math.Round(on.Average(), 3), Math.Round(off.Average(), 3)));
        }
        // Strongest lift first; ties go to the condition that was on more often.
        return lifts.OrderByDescending(l => l.Lift).ThenByDescending(l => l.OnCount).ToList();
    }

    /// <summary>
    /// One-line reason text for a lift, with Share printed as a percent.
    /// </summary>
    public static string LiftWhy(SimLift l) =>
        $"lift {Move(l.Lift)}: fires with it on averaged {Move(l.AvgOn)} vs {Move(l.AvgOff)} without ({Pct(l.Share)} of fires)";

    /// <summary>Long fires count as the Move; short fires are flipped to how they closed.</summary>
    static decimal Signed(SimRow r) => (r.RealizedPct ?? 0m) * (r.Up ? 1m : -1m);

    /// <summary>"3 EXP+ (closed in favor, avg +0.04%) · 8 EXP− (closed against, avg −0.12%) · 1 flat": if expiries mostly closed the right way the target is just too far for the window.</summary>
    static string ExpSplit(IReadOnlyList<SimRow> exp)
    {
        // Splits fires by their direction-signed close: above zero is EXP+, below zero is EXP−,
        // and exactly zero is flat. A missing RealizedPct reads as 0, so it counts as flat.
        var won = exp.Where(r => Signed(r) > 0).ToList();
        var lost = exp.Where(r => Signed(r) < 0).ToList();
        var flat = exp.Count - won.Count - lost.Count;
        // Each average is computed only when its group is non-empty, since Average on an empty
        // list throws.
        return $"{won.Count} EXP+ (closed in favor{(won.Count > 0 ? ", avg " + Move(Math.Round(won.Average(Signed), 3)) : "")}) · "
            + $"{lost.Count} EXP− (closed against{(lost.Count > 0 ? ", avg " + Move(Math.Round(lost.Average(Signed), 3)) : "")})"
            + (flat > 0 ? $" · {flat} flat" : "");
    }

    /// <summary>
    /// The band label for a cycle score.
    /// </summary>
    public static string CycleBand(int? score) => score switch
    {
        null => "no score",
        < 30 => "0–29",
        < 50 => "30–49",
        < 70 => "50–69",
        _ => "70+"
    };

    /// <summary>
    /// How the original's fires split by the cycle score at the trigger bar and by the broad
    /// market, with each split's avg move and win % of all. Null when there are
    /// too few original fires to split.
    /// </summary>
    public static SimSummaryBlock? CycleMarketBlock(IReadOnlyList<SimRow> rows, SimResult orig, int minCell = 5)
    {
        // Uses only the original's finished fires on train days (Check false); check days are left
        // out of this breakdown.
        var fires = rows.Where(r => r.VersionId == orig.Version.Id && !r.Check
            && r.Status is "hit" or "miss" or "exp").ToList();
        // With the default minCell of 5, fewer than 10 fires gives no block.
        if (fires.Count < minCell * 2) return null;
        var all = SimStats.Of(fires);
        // A ▲ or ▼ appears only when a group's avg move differs from the overall by more than
        // MoveNoise. With overall +0.10%, a group at +0.13% gets ▲ and one at +0.09% gets nothing.
        string Line(string name, SimStats st, decimal overall) =>
            $"{name}: {st.Done} fires · avg {Move(st.AvgMove)} · win % of all {Pct(st.WinAll)}"
            + (st.AvgMove - overall > MoveNoise ? "  ▲" : overall - st.AvgMove > MoveNoise ? "  ▼" : "");
        var lines = new List<string> { $"The original's training fires (all: {all.Done} · avg {Move(all.AvgMove)}). ▲ / ▼ = better / worse than all." };
        lines.Add("Cycle score when it fired:");
        // Bands come in CycleBands order, then fires with no score; empty groups print nothing.
        foreach (var band in CycleBands.Select(b => b.Key).Append("no score"))
        {
            var g = fires.Where(r => CycleBand(r.Cycle) == band).ToList();
            if (g.Count > 0) lines.Add("  " + Line(band, SimStats.Of(g), all.AvgMove));
        }
        lines.Add("S&P 500 that day:");
        foreach (var (key, name) in new[] { ("up", "market up"), ("down", "market down"), ("", "not known") })
        {
            // A null Market becomes "" and lands in "not known". Any value other than up, down or
            // empty matches none of the three groups.
            var g = fires.Where(r => (r.Market ?? "").Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
            if (g.Count > 0) lines.Add("  " + Line(name, SimStats.Of(g), all.AvgMove));
        }
        // Best and worst cycle-and-market cell (cells with enough fires only).
        var cells = fires.Where(r => r.Cycle.HasValue && !string.IsNullOrEmpty(r.Market))
            .GroupBy(r => (band: CycleBand(r.Cycle), market: r.Market!.ToLowerInvariant()))
            .Select(g => (cell: g.Key, st: SimStats.Of(g))).Where(c => c.st.Done >= minCell)
            .OrderByDescending(c => c.st.AvgMove).ToList();
        // Only fires with both a cycle score and a market are grouped, with the market
        // lower-cased, and cells under minCell fires are dropped. The list is sorted by avg move,
        // so the first cell is best and the last worst; at least two cells are needed.
        if (cells.Count > 1)
        {
            var b = cells[0]; var w = cells[^1];
            lines.Add($"Best cell: market {b.cell.market} · cycle {b.cell.band}: {b.st.Done} fires, avg {Move(b.st.AvgMove)}. Worst: market {w.cell.market} · cycle {w.cell.band}: {w.st.Done} fires, avg {Move(w.st.AvgMove)}.");
        }
        var unknown = fires.Count(r => r.Cycle is null);
        if (unknown > 0) lines.Add($"{unknown} fires had no cycle score (no daily bars for that ticker yet): any cycle filter blocks them, so a cycle version can look better just by skipping those tickers.");
        lines.Add("Market and cycle versions (at least 40–70, below 30–50) were tried in the Versions tab; check how they held on check days.");
        return new SimSummaryBlock("Cycle and market", lines);
    }

    /// <summary>EXP only: would the setup have won with a different window?</summary>
    static SimSummaryBlock? ExpBlock(IReadOnlyList<SimRow> rows, SimResult orig, SimResult? best)
    {
        // Uses the original's finished fires on all days, train and check together, unlike the
        // cycle block.
        var orows = rows.Where(r => r.VersionId == orig.Version.Id
            && r.Status is "hit" or "miss" or "exp").ToList();
        var exps = orows.Where(r => r.Status == "exp").ToList();
        // Returns no block when the original has no finished fires or none expired; this also
        // keeps the divisions below off zero.
        if (orows.Count == 0 || exps.Count == 0) return null;
        // The expired share is rounded to one decimal, and Pct then shows it whole: 12 of 40 gives
        // 30%.
        var lines = new List<string>
        {
            $"Original, all days: {exps.Count} of {orows.Count} finished fires expired ({Pct(Math.Round((decimal)exps.Count * 100 / orows.Count, 1))}). {ExpSplit(exps)}."
        };
        // The verdict follows the EXP split: 60% or more closed in favor, else 60% or more
        // against, else mixed. Example: with 8 expiries, 5 in favor is 62.5%, so "in favor"; 4 in
        // favor and 4 against is mixed.
        lines.Add(exps.Count(r => Signed(r) > 0) * 100m / exps.Count >= 60 ? "Mostly in your favor: the setup reads the move, but the target is too far for the window. Try a smaller target or a longer window."
            : exps.Count(r => Signed(r) < 0) * 100m / exps.Count >= 60 ? "Mostly against you: near-miss entries that drift the wrong way without reaching the fail level. Try an added condition, a market filter or a later start."
            : "Mixed: about as many closed in favor as against, so the window mostly ends near flat. Check the hours below.");
        // The unrounded overall EXP share is the baseline for spotting heavy hours.
        var overall = (decimal)exps.Count * 100 / orows.Count;
        // Each fire's hour is read after converting TriggeredAt to SessionSlicePlanEastern.Zone.
        // Hours are listed earliest first, each with its fire count and EXP share.
        var byHour = orows.GroupBy(r => TimeZoneInfo.ConvertTime(r.TriggeredAt, SessionSlicePlanEastern.Zone).Hour).OrderBy(g => g.Key)
            .Select(g => (hour: g.Key, total: g.Count(), exp: g.Count(r => r.Status == "exp") * 100m / g.Count())).ToList();
        lines.Add("EXP share by hour fired: " + string.Join(" · ", byHour.Select(x => $"{Clock(x.hour)} {Pct(Math.Round(x.exp, 1))} ({x.total})")));
        // An hour is heavy when it has at least 5 fires and an EXP share at or above the larger of
        // 1.5× the overall and the overall plus 15 points. Overall 20% needs 35% (20+15 beats 30);
        // overall 40% needs 60% (1.5× beats 55).
        var heavy = byHour.Where(x => x.total >= 5 && x.exp >= Math.Max(overall * 1.5m, overall + 15)).ToList();
        if (heavy.Count > 0)
            lines.Add("Expiries cluster at " + string.Join(", ", heavy.Select(x => Clock(x.hour)))
                + ": a stop time before then or a later start may help.");
        if (best is not null)
        {
            // Takes the best suggested version's expiries on all days; only rows with status exp
            // are used.
            var bestExpRows = rows.Where(r => r.VersionId == best.Version.Id && r.Status == "exp").ToList();
            lines.Add($"Best suggested ({best.Version.Label}): "
                + (bestExpRows.Count == 0 ? "no EXP." : ExpSplit(bestExpRows) + "."));
        }
        return new SimSummaryBlock("Expired fires (EXP)", lines);
    }

    /// <summary>
    /// Builds the summary blocks from results that are already labeled and, for the best pick, in
    /// Ranked's order. rows is optional. Without it, the lift, EXP and cycle blocks are skipped,
    /// and the Sample block falls back to the sameMinute count and flag passed in.
    /// </summary>
    public static List<SimSummaryBlock> Summary(IReadOnlyList<SimResult> ranked, int sameMinute, bool sameMinuteAsMiss, IReadOnlyList<SimRow>? rows = null)
    {
        var b = new List<SimSummaryBlock>();
        var orig = ranked.FirstOrDefault(r => r.Version.IsOriginal);
        var suggested = ranked.Where(r => r.Label == Suggested).ToList();
        // Takes the first SUGGESTED in the given order; after Ranked, that is the one with the
        // best check avg move.
        var best = suggested.FirstOrDefault();
        // Without an original there is nothing to compare against, so the list comes back empty.
        if (orig is null) return b;
        var origBest = Best(orig);
        // Records which day set origBest came from, for the wording.
        var word = orig.Check is { Done: > 0 } ? "check" : "train";

        if (best is not null)
        {
            // Compares on check days only if both versions have check fires, else on train;
            // bestWord says which.
            var (s, o, bestWord) = Same(best, orig);
            b.Add(new SimSummaryBlock("Verdict",
            [
                $"{suggested.Count} version{(suggested.Count == 1 ? "" : "s")} beat the original on both train and check days.",
                $"Best: {best.Version.Label}: win % of all {Pct(o.WinAll)} → {Pct(s.WinAll)}, avg move {Move(o.AvgMove)} → {Move(s.AvgMove)} ({bestWord})."
            ]));
        }
        else
        {
            b.Add(new SimSummaryBlock("Verdict",
            [
                "No version beat the original on both train and check days with enough fires.",
                $"Original: win % of all {Pct(origBest.WinAll)}, avg move {Move(origBest.AvgMove)} ({word}); train: win % of all {Pct(orig.Train.WinAll)}, avg move {Move(orig.Train.AvgMove)}."
            ]));
        }

        var edge = new List<string>();
        // Thin or not is judged on origBest, so on check days when the original has any, else on
        // train.
        if (origBest.AvgMove < ThinEdge)
        {
            edge.Add($"Thin edge: the original averages {Move(origBest.AvgMove)} per fire ({word}), {Dollars(origBest.AvgMove)}, before spread and slippage.");
            edge.Add("Tuning exits (target, fail, window) mostly moves fires between HIT, MISS and EXP. Stronger entries help more: an added condition, a market or cycle filter, or a later start.");
        }
        else
        {
            edge.Add($"Edge: the original averages {Move(origBest.AvgMove)} per fire ({word}), {Dollars(origBest.AvgMove)} before costs.");
        }
        // An EXP share of 25% or more adds a warning that the hit rate leaves expiries out.
        if ((origBest.ExpShare ?? 0) >= 25m)
            edge.Add($"Hit rate {Pct(origBest.HitRate)} hides that {Pct(origBest.ExpShare)} of fires run out of time; those mostly end near flat.");
        b.Add(new SimSummaryBlock("Setup edge", edge));

        // Which conditions helped when it fired (trained on train days).
        if (rows is not null)
        {
            // Lifts are measured on the original's train-day rows only, keeping check days out of
            // the pick.
            var lifts = Lifts(rows.Where(r => r.VersionId == orig.Version.Id && !r.Check), orig.Version.Def);
            if (lifts.Count > 0)
            {
                var lines = new List<string>();
                // Lists up to six helpful conditions, strongest first; lifts within MoveNoise of
                // zero are left out.
                foreach (var l in lifts.Where(l => l.Lift > MoveNoise).Take(6))
                {
                    // A matching ADD version is one whose only change adds exactly this condition
                    // id, compared case-insensitively; the first such version in ranked order is
                    // used.
                    var v = ranked.FirstOrDefault(r => r.Version.Changes is [{ Kind: SimKind.Add } c]
                        && string.Equals(c.Value, l.Id, StringComparison.OrdinalIgnoreCase));
                    // The hint has three outcomes: no such version, a Held verdict with its check
                    // avg move, or train only when it has no check numbers. A non-null Held
                    // guarantees that Check is present for the ! operator.
                    var hint = v is null ? " Not tried as ADD."
                        : Held(v, orig) is { } h ? " As ADD: check " + Move(v.Check!.AvgMove) + (h ? " ✓ held." : " ✗ didn't hold.")
                        : $" As ADD: train {Move(v.Train.AvgMove)}, not run on check days.";
                    lines.Add(
                        $"{ConvergenceIndicators.Label(l.Id)}: on for {l.OnCount} of {l.OnCount + l.OffCount} fires ({Pct(l.Share)}), avg {Move(l.AvgOn)} on vs {Move(l.AvgOff)} off, lift {Move(l.Lift)}.{hint}");
                }
                // Lists at most the two most harmful conditions, most negative lift first.
                foreach (var l in lifts.Where(l => l.Lift < -MoveNoise).OrderBy(l => l.Lift).Take(2))
                    lines.Add($"Hurts: {ConvergenceIndicators.Label(l.Id)}: fires with it on averaged {Move(l.AvgOn)} vs {Move(l.AvgOff)} without (lift {Move(l.Lift)}). The setup does worse when it's on.");
                if (lines.Count > 0)
                {
                    // The bias wording follows the setup's direction; any direction other than Up
                    // or Down reads neutral.
                    var bias = orig.Version.Def.Direction switch
                    {
                        SetupDirection.Up => "bullish and neutral",
                        SetupDirection.Down => "bearish and neutral",
                        _ => "neutral"
                    };
                    lines.Add($"Lift = avg move with the condition on minus off when the setup fired (train days). Only {bias} conditions not already in the setup are ranked.");
                    b.Add(new SimSummaryBlock("Conditions that help", lines));
                }
            }
        }

        // Keeps versions, other than the original and NO STOP, whose train avg move beats the
        // original by more than MoveNoise and whose train win % of all is strictly higher. Those
        // that held on check come first, then higher train avg move, five at most.
        var helped = ranked.Where(r => !r.Version.IsOriginal && r.Label != NoStop
            && r.Train.AvgMove > orig.Train.AvgMove + MoveNoise && (r.Train.WinAll ?? 0) > (orig.Train.WinAll ?? 0))
            .OrderByDescending(r => Held(r, orig) == true)
            .ThenByDescending(r => r.Train.AvgMove).Take(5)
            .Select(r =>
            {
                var what = $"{r.Version.Label}: train avg move {Move(orig.Train.AvgMove)} → {Move(r.Train.AvgMove)}, win % of all {Pct(orig.Train.WinAll)} → {Pct(r.Train.WinAll)}";
                // A non-null Held means both Check objects exist with finished fires, which the !
                // operators rely on. A miss with under 10 check fires notes the small sample.
                var outcome = Held(r, orig) is { } held
                    ? held
                        ? $"Check: {Move(orig.Check!.AvgMove)} → {Move(r.Check!.AvgMove)}, {Pct(orig.Check!.WinAll)} → {Pct(r.Check!.WinAll)} ✓ held."
                        : $"Check: {Move(orig.Check!.AvgMove)} → {Move(r.Check!.AvgMove)}, {Pct(orig.Check!.WinAll)} → {Pct(r.Check!.WinAll)} ✗ didn't hold" + (r.Check!.Done < 10 ? $" (only {r.Check.Done} check fires)." : ".")
                    : "Not run on check days.";
                return $"{what}. {outcome}";
            }).ToList();
        // This block is always added, with a fallback line when nothing qualified.
        b.Add(new SimSummaryBlock("What helped", helped.Count > 0 ? helped : new List<string>
        {
            $"No change raised the train avg move by more than {Move(MoveNoise)} together with win % of all."
        }));

        var traded = new List<string>();
        // SUGGESTED and NO STOP are skipped; the rest are compared on the same day set via Same,
        // and the list stops at four entries.
        foreach (var r in ranked.Where(r => !r.Version.IsOriginal && r.Label != NoStop && r.Label != Suggested))
        {
            var (s, o, word2) = Same(r, orig);
            // A trade-off has an avg move within MoveNoise of the original, some finished fires,
            // and either EXP share down by at least MaxExpRise points or win % of all up 10+.
            // Example: original at +0.08% and 30% EXP; a version at +0.07% and 18% EXP qualifies,
            // since 18 ≤ 20.
            if (Math.Abs(s.AvgMove - o.AvgMove) <= MoveNoise && s.Done > 0
                && ((s.ExpShare ?? 0) <= (o.ExpShare ?? 0) - MaxExpRise || (s.WinAll ?? 0) >= (o.WinAll ?? 0) + 10))
                traded.Add($"{r.Version.Label}: avg move about the same ({Move(o.AvgMove)} → {Move(s.AvgMove)}), win % of all {Pct(o.WinAll)} → {Pct(s.WinAll)}, EXP share {Pct(o.ExpShare)} → {Pct(s.ExpShare)} ({word2}). Faster, not better.");
            if (traded.Count >= 4) break;
        }
        if (traded.Count > 0) b.Add(new SimSummaryBlock("Trade-offs", traded));

        var lessBad = new List<string>();
        // Examines every non-original version, NO STOP included. At most five lines are kept, and
        // NO STOP lines count toward the five.
        foreach (var r in ranked.Where(r => !r.Version.IsOriginal))
        {
            var (s, o, word2) = Same(r, orig);
            // NO STOP is always listed, because its losses become expiries. Other versions are
            // listed when hit rate rose 5+ points while avg move fell more than MoveNoise or EXP
            // share rose more than MaxExpRise.
            if (r.Label == NoStop) lessBad.Add($"{r.Version.Label}: hit rate {Pct(s.HitRate)}, but losses only move to EXP (EXP share {Pct(o.ExpShare)} → {Pct(s.ExpShare)}, avg move {Move(s.AvgMove)}, {word2}).");
            else if ((s.HitRate ?? 0) >= (o.HitRate ?? 0) + 5m
                && (s.AvgMove < o.AvgMove - MoveNoise || (s.ExpShare ?? 0) > (o.ExpShare ?? 0) + MaxExpRise))
                lessBad.Add($"{r.Version.Label}: hit rate {Pct(o.HitRate)} → {Pct(s.HitRate)}, but avg move {Move(o.AvgMove)} → {Move(s.AvgMove)}, EXP share {Pct(o.ExpShare)} → {Pct(s.ExpShare)} ({word2}).");
            if (lessBad.Count >= 5) break;
        }
        if (lessBad.Count > 0) b.Add(new SimSummaryBlock("What looked good but isn't", lessBad));

        if (rows is not null)
        {
            // Either block can return null and is then left out.
            if (ExpBlock(rows, orig, best) is { } expBlock) b.Add(expBlock);
            if (CycleMarketBlock(rows, orig) is { } cyc) b.Add(cyc);
        }

        // ranked.Count - 1 counts the versions besides the original, which is known to be present
        // here. Fewer than 20 finished check fires, or none, adds the caveat.
        var sample = new List<string>
        {
            $"{ranked.Count - 1} versions tried. The original had {orig.Train.Fires} fires on train days and {orig.Check?.Fires ?? 0} on check days"
                + ((orig.Check?.Done ?? 0) < 20 ? " (few check fires: treat check results as a hint)." : ".")
        };
        if (rows is not null)
        {
            // With rows, same-minute fills are counted from them: the original's and every
            // version's. noHit counts rows that are HIT or same-minute.
            var same = rows.Count(x => x.SameMinute && x.VersionId == orig.Version.Id);
            var any = rows.Count(x => x.SameMinute); var noHit = rows.Count(x => x.Status == "hit" || x.SameMinute);
            // Zero same-minute fills anywhere gets the expected-case line; otherwise the counts
            // are shown along with how they were treated.
            sample.Add(any == 0
                ? $"No fill reached target and fail in the same minute in any version ({noHit} HITs checked); with these target / fail gaps that is expected."
                : $"Same-minute fills (target and fail in one minute): original {same}, all versions {any}"
                  + (sameMinuteAsMiss ? ", counted as MISS at the fail level." : ", kept as replayed."));
        }
        else
        {
            // Without rows, the caller's sameMinute count and flag are reported instead.
            sample.Add($"{sameMinute} fills hit target and fail in the same minute"
                + (sameMinuteAsMiss ? " and were counted as MISS." : " (kept as replayed)."));
        }
        b.Add(new SimSummaryBlock("Sample", sample));

        b.Add(new SimSummaryBlock("How to read it",
        [
            "(train) / (check) say which days a number comes from. Check days are never used to pick.",
            "Win % of all = HIT ÷ every finished fire, EXP included.",
            "Avg move = the average result per fire; EXP counts at its price when time ran out. Changes under " + Move(MoveNoise) + " are noise.",
            "EXP share = fires where time ran out. Hit rate (HIT ÷ HIT + MISS) is shown but not used to pick."
        ]));

        var next = new List<string>();
        // The first step offered is to apply the best suggestion; failing that, on a thin edge, to
        // look at entries; otherwise to gather more data.
        if (best is not null)
        {
            next.Add($"Apply \"{best.Version.Label}\" as a copy (added switched off), let it run live a few days, then compare in the Daily Report.");
        }
        else if (origBest.AvgMove < ThinEdge)
        {
            // Thin edge: versions move speed and time around, the edge stays thin.
            next.Add("The edge is thin, so look at entries: see \"Conditions that help\", keep \"Try adding conditions\" on, or Refine the best row (it can add a condition too).");
        }
        else
        {
            next.Add("Add more tickers or days, or try Auto search, then run again.");
        }
        // close is the first ranked version that is neither SUGGESTED nor NO STOP, gained more
        // than MoveNoise on train and held on check; it is mentioned only when there is no best.
        var close = ranked.FirstOrDefault(r => !r.Version.IsOriginal && r.Label != NoStop && r.Label != Suggested
            && r.Train.AvgMove > orig.Train.AvgMove + MoveNoise && Held(r, orig) == true);
        if (best is null && close is not null)
            next.Add($"\"{close.Version.Label}\" gained on train and held on check but missed the SUGGESTED bar: Refine it, or add days to see if it firms up.");
        if (traded.Count > 0)
            next.Add("If you prefer quicker trades at the same result, a Trade-offs version is a fair pick.");
        b.Add(new SimSummaryBlock("Next", next));
        return b;
    }

    /// <summary>
    /// Uses a 12-hour clock: 0 gives 12 AM, 12 gives 12 PM, and 15 gives 3 PM.
    /// </summary>
    static string Clock(int h) => ((h % 12 == 0 ? 12 : h % 12).ToString(CultureInfo.InvariantCulture)) + (h < 12 ? " AM" : " PM");

    /// <summary>
    /// Builds the whole HTML page as one string. ranked should already be labeled and ordered. b
    /// supplies the setup name, and every caller string passes through E before output.
    /// </summary>
    public static string Html(SetupDefinition b, IReadOnlyList<string> tickers, IReadOnlyList<DateOnly> train, IReadOnlyList<DateOnly> check, IReadOnlyList<SimResult> ranked, IReadOnlyList<string> log, int sameMinute, bool sameMinuteAsMiss, string mode, IReadOnlyList<string> notes)
    {
        // Formats a date as the month abbreviation and day, in invariant culture.
        static string D(DateOnly d) => d.ToString("MMM d", CultureInfo.InvariantCulture);
        // HTML-encodes text, printing null as empty.
        static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">")
          .Append("<title>JalteTo Setup Lab ").Append(E(b.Name)).Append("</title><style>")
          .Append(":root{--bg:#0f1318;--panel:#151b22;--line:#2c3642;--ink:#e6e9ee;--mute:#8a96a6;--up:#3fbf7f;--dn:#e5605f;--amber:#E0A100;--violet:#9a7be0;--blue:#4f8fd6}")
          .Append("body{margin:0;background:var(--bg);color:var(--ink);font:13px/1.45 'Segoe UI',system-ui,sans-serif;padding:20px 16px 60px}.wrap{max-width:1180px;margin:0 auto}")
          .Append("h1{margin:0;font-size:22px}h1 b{color:#2EE6C5}h2{font-size:15px;margin:22px 0 8px}.sub{color:var(--mute);font-size:12px;margin-top:3px}")
          .Append(".panel{background:var(--panel);border:1px solid var(--line);border-radius:10px;padding:12px;overflow-x:auto}")
          .Append("table{border-collapse:collapse;width:100%;font-size:12.5px}th,td{padding:5px 8px;border-bottom:1px solid var(--line);text-align:right;white-space:nowrap}")
          .Append("th:nth-child(1),td:nth-child(1),th:nth-child(2),td:nth-child(2){text-align:left}th{color:var(--mute);font-weight:600}")
          .Append(".s,.t,.n{font-size:10px;font-weight:800;border-radius:4px;padding:0 6px}.s{background:#12321F;color:var(--up)}.t{background:#2A2410;color:var(--amber)}.n{background:#3A1A18;color:var(--dn)}")
          .Append("tr.dim td{opacity:.55}.bl{border-left:2px solid var(--line)}")
          .Append(".g{color:var(--up)}.r{color:var(--dn)}ul{margin:0;padding-left:18px}li{margin:0 0 5px}.made{margin-top:14px;text-align:right;color:var(--mute);font-size:11px}")
          .Append(".grid{display:grid;grid-template-columns:repeat(auto-fit,minmax(300px,1fr));gap:10px}.grid h3{margin:0 0 4px;font-size:12.5px;color:#2EE6C5}")
          .Append("</style></head><body><div class=\"wrap\">");

        // Each date range uses the first and last entries of its list as given, or a dash when the
        // list is empty.
        sb.Append("<h1><b>JalteTo</b> · Setup Lab <span style=\"color:var(--mute);font-size:14px;font-weight:400\">").Append(E(b.Name)).Append("</span></h1>")
          .Append("<div class=\"sub\">").Append(E(mode)).Append(" · ").Append(E(string.Join(", ", tickers))).Append(" · train ").Append(train.Count).Append(" days (")
          .Append(train.Count > 0 ? D(train[0]) + " – " + D(train[^1]) : "—").Append(") · check ").Append(check.Count).Append(" days (")
          .Append(check.Count > 0 ? D(check[0]) + " – " + D(check[^1]) : "—").Append(")</div>");

        sb.Append("<h2>Summary</h2><div class=\"grid\">");
        // Summary is called without rows, so the lift, EXP and cycle blocks never appear here, and
        // Sample uses sameMinute and sameMinuteAsMiss.
        foreach (var block in Summary(ranked, sameMinute, sameMinuteAsMiss))
        {
            sb.Append("<div class=\"panel\"><h3>").Append(E(block.Title)).Append("</h3><ul>");
            foreach (var l in block.Lines) sb.Append("<li>").Append(E(l)).Append("</li>");
            sb.Append("</ul></div>");
        }
        sb.Append("</div>");

        sb.Append("<h2>Versions</h2><div class=\"panel\"><table><tr><th>#</th><th>What changed</th>")
          .Append("<th class=\"bl\">Train fires</th><th>HIT</th><th>MISS</th><th>EXP</th><th>EXP share</th><th>Hit rate</th><th>Win % of all</th><th>Avg move</th>")
          .Append("<th class=\"bl\">Check fires</th><th>HIT</th><th>MISS</th><th>EXP</th><th>EXP share</th><th>Hit rate</th><th>Win % of all</th><th>Avg move</th></tr>");
        foreach (var r in ranked)
        {
            // One badge per label; the class names match the .s, .t and .n styles above.
            var label = r.Label switch { Suggested => " <span class=\"s\">SUGGESTED</span>", TrainOnly => " <span class=\"t\">TRAIN ONLY</span>", NoStop => " <span class=\"n\">NO STOP</span>", _ => "" };
            // NO STOP rows get the dim class, which the tr.dim rule fades.
            sb.Append(r.Label == NoStop ? "<tr class=\"dim\">" : "<tr>").Append("<td>").Append(E(r.Version.Id)).Append("</td><td>").Append(E(r.Version.Label)).Append(label)
              .Append(!string.IsNullOrEmpty(r.Version.Why) ? $"<div style=\"color:var(--mute);font-size:11px;white-space:normal\">{E(r.Version.Why)}</div>" : "")
              .Append("</td>");
            // Writes train, then check, eight cells each, matching the two header groups.
            foreach (var s in new[] { r.Train, r.Check })
            {
                // A result with no check stats still fills all eight cells with dashes, so the
                // columns stay aligned.
                if (s is null) { sb.Append("<td class=\"bl\">—</td><td>—</td><td>—</td><td>—</td><td>—</td><td>—</td><td>—</td><td>—</td>"); continue; }
                // Avg move is green at zero or above and red below.
                sb.Append("<td class=\"bl\">").Append(s.Fires).Append("</td><td class=\"g\">").Append(s.Hits).Append("</td><td class=\"r\">").Append(s.Misses)
                  .Append("</td><td>").Append(s.Exp).Append("</td><td>").Append(Pct(s.ExpShare)).Append("</td><td>").Append(Pct(s.HitRate))
                  .Append("</td><td><b>").Append(Pct(s.WinAll)).Append("</b></td><td class=\"").Append(s.AvgMove >= 0 ? "g" : "r").Append("\"><b>").Append(Move(s.AvgMove)).Append("</b></td>");
            }
            sb.Append("</tr>");
        }
        // MaxExpRise is printed into the legend, so the text follows the constant.
        sb.Append("</table><div class=\"sub\">Win % of all = HIT ÷ every finished fire. Avg move = average result per fire (EXP at its closing price). ")
          .Append("Hit rate = HIT ÷ (HIT + MISS), shown but not used to pick. SUGGESTED = 5+ points better win % of all than the original on train and check days, ")
          .Append("with an avg move at least as good and EXP share no more than ").Append(MaxExpRise.ToString("0", CultureInfo.InvariantCulture)).Append(" points higher. ")
          .Append("TRAIN ONLY = better on training days only (likely luck). NO STOP = no fail level, never suggested.</div></div>");

        var orig = ranked.FirstOrDefault(r => r.Version.IsOriginal);
        // Only single-change versions with finished train fires are shown, NO STOP excluded, and
        // the original is needed for the deltas.
        var byImpact = ranked.Where(r => r.Version.Changes.Count == 1 && r.Label != NoStop && r.Train.Done > 0).ToList();
        if (byImpact.Count > 0 && orig is not null)
        {
            sb.Append("<h2>What each single change did (training days)</h2><div class=\"panel\"><ul>");
            // Largest train avg-move gain first, at most twelve.
            foreach (var r in byImpact.OrderByDescending(x => x.Train.AvgMove - orig.Train.AvgMove).Take(12))
            {
                var dd = r.Train.AvgMove - orig.Train.AvgMove;
                // The difference in win % of all points. The "0" format only writes a minus, so a
                // plus is added by hand for zero and gains: 3.4 prints "+3" and -3.4 prints "-3".
                var dw = (r.Train.WinAll ?? 0) - (orig.Train.WinAll ?? 0);
                sb.Append("<li><b>").Append(E(r.Version.Label)).Append("</b>: avg move ").Append(Move(dd)).Append(", win % of all ")
                  .Append(dw >= 0 ? "+" : "").Append(dw.ToString("0", CultureInfo.InvariantCulture))
                  .Append(" points (").Append(r.Train.Done).Append(" finished vs ").Append(orig.Train.Done).Append(")</li>");
            }
            sb.Append("</ul></div>");
        }

        // The log section appears only when it has entries, while Notes is always written, even
        // when empty.
        if (log.Count > 0)
        {
            sb.Append("<h2>Search log</h2><div class=\"panel\"><ul>");
            foreach (var l in log) sb.Append("<li>").Append(E(l)).Append("</li>");
            sb.Append("</ul></div>");
        }

        sb.Append("<h2>Notes</h2><div class=\"panel\"><ul>");
        foreach (var n in notes) sb.Append("<li>").Append(E(n)).Append("</li>");
        sb.Append("</ul></div><div class=\"made\">Made with <b>JalteTo</b> · setuplab.example</div></div></body></html>");
        return sb.ToString();
    }
}
