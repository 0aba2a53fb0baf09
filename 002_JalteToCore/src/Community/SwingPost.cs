/*
 * Builds the chat text shared for a swing run and the rules around posting it. Facts and
 * ShortFacts both start from Head and pick their wording by the run's status. Facts goes through
 * Build, which appends levels, rules, best move and steps, shortening the line when it runs past
 * 380 characters. Compose then appends the user's cleaned note with a status-dependent joiner, and
 * NoteRoom reports how much of the 500-character total is left for that note. RoomFor sends hits
 * to the swings room and every other status to help.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalteTo.Core.Community;

/// <summary>
/// Chat lines for a resolved swing run: victories go to the swings room,
/// questions to help. Pin and Wait are not results and don't post.
/// </summary>
public static class SwingPost
{
    public const string SwingsRoom = "swings";
    public const string HelpRoom = "help";
    /// <summary>Only resolved runs (hit, miss, timed out) can be shared.</summary>
    public static bool CanShare(JalteTo.Core.Swing.SwingStatus status) =>
        status == JalteTo.Core.Swing.SwingStatus.Hit
        || status == JalteTo.Core.Swing.SwingStatus.Miss
        || status == JalteTo.Core.Swing.SwingStatus.TimedOut;
    /// <summary>
    /// Only Hit goes to the swings room; Miss, TimedOut, Pin, Wait and any other status go to help.
    /// </summary>
    public static string RoomFor(JalteTo.Core.Swing.SwingStatus status) =>
        status == JalteTo.Core.Swing.SwingStatus.Hit ? SwingsRoom : HelpRoom;
    public const int MinNote = 120;
    /// <summary>
    /// Prefix on every line that is not a hit, in both ShortFacts and Build.
    /// </summary>
    private const string HelpLead = "🙋 Looking for guidance — ";
    public static int PointsFor(JalteTo.Core.Swing.SwingStatus status) => 1;
    /// <summary>
    /// The full line, dropping condition names and then the steps until it
    /// fits in 380 characters.
    /// </summary>
    public static string Facts(JalteTo.Core.Swing.SwingCube cube, JalteTo.Core.Swing.SwingRun r, DateTimeOffset now)
    {
        // Tries three forms in order: with condition names, without names, then without steps at
        // all. The third form is returned whatever its length.
        const int cap = 380;
        var full = Build(cube, r, now, withNames: true, withSteps: true);
        if (full.Length <= cap) return full;
        var names = Build(cube, r, now, withNames: false, withSteps: true);
        if (names.Length <= cap) return names;
        return Build(cube, r, now, withNames: false, withSteps: false);
    }
    /// <summary>A one-line summary without levels, rules or steps.</summary>
    public static string ShortFacts(JalteTo.Core.Swing.SwingCube cube, JalteTo.Core.Swing.SwingRun r, DateTimeOffset now)
    {
        // Unlike Build, no levels, rules or steps are added; Pin still shows the open move, and
        // Wait still shows the build level.
        var head = Head(cube, r);
        return r.Status switch
        {
            JalteTo.Core.Swing.SwingStatus.Hit =>
                "✅ Swing HIT — " + head + " · " + Pct(r.MovePct) + After(r),
            JalteTo.Core.Swing.SwingStatus.Miss =>
                HelpLead + head + " · MISS (" + Pct(r.MovePct) + ")",
            JalteTo.Core.Swing.SwingStatus.TimedOut =>
                HelpLead + head + " · EXP (" + Pct(r.MovePct) + ", target not reached in time)",
            JalteTo.Core.Swing.SwingStatus.Pin =>
                HelpLead + head + " · PIN " + DayOf(cube, r, now) + (OpenMove(r) is { Length: > 0 } m ? " (" + m + ")" : ""),
            JalteTo.Core.Swing.SwingStatus.Wait =>
                HelpLead + head + " · building · " + BuildLevel(r),
            _ => HelpLead + head + " · " + StatusWord(r.Status)
        };
    }
    /// <summary>What the note box has left under the cap.</summary>
    public static int NoteRoom(string facts, JalteTo.Core.Swing.SwingStatus status, bool askHelp) =>
        Math.Max(0, 500 - (facts ?? "").Length - Joiner(status, askHelp).Length);
    /// <summary>Joins the built line and the typed note, the exact string the caller sends.</summary>
    public static string Compose(string facts, JalteTo.Core.Swing.SwingStatus status, bool askHelp, string? note)
    {
        // When the cleaned note is empty, the facts go out alone, with no joiner.
        var n = TickerChatRules.Clean(note);
        var f = facts ?? "";
        return n.Length == 0 ? f : f + Joiner(status, askHelp) + n;
    }
    /// <summary>
    /// A hit posted without asking for help gets the tip joiner; everything else, including a hit
    /// with askHelp set, is joined as a question.
    /// </summary>
    private static string Joiner(JalteTo.Core.Swing.SwingStatus status, bool askHelp) =>
        status == JalteTo.Core.Swing.SwingStatus.Hit && !askHelp ? " — 💡 " : " — Question: ";
    static string Build(JalteTo.Core.Swing.SwingCube? cube, JalteTo.Core.Swing.SwingRun r, DateTimeOffset now, bool withNames, bool withSteps)
    {
        var head = Head(cube, r);
        var lv = Levels(r);
        var rules = Rules(cube, r);
        // Steps are dropped when Facts asks for it, and also when the run has no marks.
        var steps = withSteps && r.Marks != null && r.Marks.Count > 0 ? " · steps " + Steps(r, withNames) : "";
        var best = r.BestPct.HasValue ? " · best " + Pct(r.BestPct.Value) : "";
        switch (r.Status)
        {
            case Swing.SwingStatus.Hit:
            {
                // Shows entry price and time, then the price at resolution from ResultPrice, e.g.
                // entry 50 with MovePct 4 gives "→ 52".
                var entry = r.Entry.HasValue ? " · entry " + Money(r.Entry) + (r.EntryAt.HasValue ? " " + When(r.EntryAt.Value) : "") + " → " + Money(ResultPrice(r)) : "";
                // FailStart takes precedence over Fail when both are set.
                var fail = (r.FailStart ?? r.Fail).HasValue ? " · fail " + Money(r.FailStart ?? r.Fail) : "";
                return "✅ Swing HIT — " + head + " · " + Pct(r.MovePct) + After(r) + entry + fail + rules + steps;
            }
            case Swing.SwingStatus.Miss:
            {
                // The trailing-stop tag comes only from a case-insensitive search of the run's
                // note text.
                var trail = (r.Note ?? "").Contains("trailing stop", StringComparison.OrdinalIgnoreCase) ? " · trailing stop" : "";
                return HelpLead + "my swing cube didn't work out: " + head + " · MISS " + Pct(r.MovePct) + trail + best + " · " + DayOf(cube, r, now) + lv + rules + steps;
            }
            // Timed-out runs show the final move as "ended", and there is no day count.
            case Swing.SwingStatus.TimedOut:
                return HelpLead + "my swing cube ran out of time: " + head + " · EXP · ended " + Pct(r.MovePct) + best + lv + rules + steps;
            case Swing.SwingStatus.Pin:
            {
                var open = OpenMove(r);
                return HelpLead + head + " · PIN " + DayOf(cube, r, now) + (open.Length > 0 ? " · " + open : "") + best + lv + rules + steps;
            }
            case Swing.SwingStatus.Wait:
                // Wait has no levels and no best move, only the build level and the day of the
                // build window.
                return HelpLead + head + " · building · " + BuildLevel(r) + " · build " + DayOf(cube, r, now) + rules + steps;
            default:
                return HelpLead + head + " · " + StatusWord(r.Status) + lv + rules + steps;
        }
    }

    /// <summary>`$TICKER · Cube name`, falling back to the run's cube name.</summary>
    static string Head(JalteTo.Core.Swing.SwingCube? cube, JalteTo.Core.Swing.SwingRun r)
    {
        // Name falls back from the cube's name to the run's stored cube name, then to "Swing";
        // e.g. symbol " aapl " and cube "Breakout" give "$AAPL · Breakout".
        var name = cube != null && !string.IsNullOrWhiteSpace(cube.Name) ? cube.Name.Trim()
            : !string.IsNullOrWhiteSpace(r.CubeName) ? r.CubeName.Trim()
            : "Swing";
        return "$" + (r.Symbol ?? "").Trim().ToUpperInvariant() + " · " + name;
    }
    /// <summary>
    /// Both the entry and result times are needed; otherwise nothing is shown.
    /// </summary>
    static string After(JalteTo.Core.Swing.SwingRun r) =>
        r.EntryAt is DateTimeOffset a && r.ResultAt is DateTimeOffset b ? " after " + Swing.SwingText.Duration(b - a) : "";
    static string Levels(JalteTo.Core.Swing.SwingRun r)
    {
        var s = "";
        if (r.Entry.HasValue) s += " · entry " + Money(r.Entry) + (r.EntryAt.HasValue ? " " + When(r.EntryAt.Value) : "");
        if (r.Target.HasValue) s += " · target " + Money(r.Target);
        if ((r.FailStart ?? r.Fail).HasValue) s += " · fail " + Money(r.FailStart ?? r.Fail);
        return s;
    }
    /// <summary>` · 2.0% / 4.0% · 3-day window` or the ATR multiples, with the evaluation window.</summary>
    static string Rules(JalteTo.Core.Swing.SwingCube? cube, JalteTo.Core.Swing.SwingRun r)
    {
        var unit = Swing.SwingText.DayWord(r.IsCrypto);
        if (cube == null)
        {
            // Without a cube, only the run's own day count is available, and it is left out for
            // Wait runs or a count of zero or less.
            return r.Status == Swing.SwingStatus.Wait || r.DayCount <= 0 ? "" : " · " + r.DayCount.ToString(CultureInfo.InvariantCulture) + "-" + unit + " window";
        }
        // In percent mode the format keeps one to two decimals, so 2 prints as "2.0" and 2.5 as
        // "2.5".
        var target = cube.TargetMode == Swing.SwingTargetMode.Atr
            ? Swing.SwingCatalog.X(cube.TargetAtr) + "× / " + Swing.SwingCatalog.X(cube.FailAtr) + "× ATR " + Swing.SwingTfs.Label(cube.AtrTf)
            : cube.TargetPct.ToString("0.0#", CultureInfo.InvariantCulture) + "% / " + cube.FailPct.ToString("0.0#", CultureInfo.InvariantCulture) + "%";
        return " · " + target + " · " + cube.EvalDays.ToString(CultureInfo.InvariantCulture) + "-" + unit + " window";
    }
    /// <summary>`L1 Mon 9:56 AM → L2 Volume Tue 9:56 AM`, the marks the run went through.</summary>
    static string Steps(JalteTo.Core.Swing.SwingRun r, bool withNames)
    {
        var parts = new List<string>();
        foreach (var m in r.Marks)
        {
            if (m == null) continue;
            // Any level starting with "L2" is shortened to just "L2", so the met-condition names
            // that follow stand in for the rest.
            var level = (m.Level ?? "").StartsWith("L2", StringComparison.Ordinal) ? "L2" : (m.Level ?? "");
            // Blank condition names are dropped; names appear only when withNames is set and the
            // mark has any.
            var names = withNames && m.Met is { Count: > 0 } ? " " + string.Join(", ", m.Met.Where(x => !string.IsNullOrWhiteSpace(x))) : "";
            parts.Add(level + names + " " + Clock(m.At));
        }
        return string.Join(" → ", parts);
    }
    /// <summary>`day 2 of 4`, days since it went live, the window it has.</summary>
    static string DayOf(JalteTo.Core.Swing.SwingCube? cube, JalteTo.Core.Swing.SwingRun r, DateTimeOffset now)
    {
        // Day number is floored at 1, so a run that reports day 0 reads "day 1".
        var n = Math.Max(1, r.DayNumber(now));
        var total = r.DayCount;
        // With no stored count, a Wait run uses the cube's build window and any other status uses
        // the evaluation window; " of N" is omitted when neither gives a positive number.
        if (total <= 0 && cube != null) total = r.Status == Swing.SwingStatus.Wait ? cube.WindowDays : cube.EvalDays;
        return "day " + n.ToString(CultureInfo.InvariantCulture) + (total > 0 ? " of " + total.ToString(CultureInfo.InvariantCulture) : "");
    }
    static string BuildLevel(JalteTo.Core.Swing.SwingRun r)
    {
        // For L2 the progress shows the best set's hits against the number needed, e.g. "L2 2/3";
        // if none are needed, just "L2".
        if (r.Phase == JalteTo.Core.Swing.SwingPhase.L2)
            return r.NeedHits > 0 ? "L2 " + r.BestSetHits.ToString(CultureInfo.InvariantCulture) + "/" + r.NeedHits.ToString(CultureInfo.InvariantCulture) : "L2";
        // Any phase other than L2 or L3 is reported as L1.
        return r.Phase == JalteTo.Core.Swing.SwingPhase.L3 ? "L3" : "L1";
    }
    /// <summary>
    /// Statuses not listed fall through to "building".
    /// </summary>
    static string StatusWord(JalteTo.Core.Swing.SwingStatus status) => status switch
    {
        Swing.SwingStatus.Expired => "expired before L3",
        Swing.SwingStatus.Unknown => "result unknown (data gap)",
        Swing.SwingStatus.Dismissed => "dismissed",
        Swing.SwingStatus.Hit => "HIT",
        Swing.SwingStatus.Miss => "MISS",
        Swing.SwingStatus.TimedOut => "EXP",
        Swing.SwingStatus.Pin => "PIN",
        _ => "building"
    };
    /// <summary>Where the price is right now against the entry, with sign.</summary>
    static string OpenMove(JalteTo.Core.Swing.SwingRun r)
    {
        // MovePct is measured entry → result; the open move is entry → last price.
        if (r.Entry is decimal e && e > 0 && r.Last is decimal last)
            return Swing.SwingText.Pct((last - e) / e * 100m);
        // The entry must be positive to divide by it; e.g. entry 50 and last 51 give a move of 2
        // percent.
        return "";
    }
    /// <summary>The price at resolution: entry times (1 + movePct%), else the last price.</summary>
    static decimal? ResultPrice(JalteTo.Core.Swing.SwingRun r)
    {
        // Rebuilt from entry and MovePct, e.g. 40 × (1 + 5/100) = 42; if either is missing, the
        // last price is used.
        if (r.Entry is decimal e && r.MovePct is decimal m) return e * (1m + m / 100m);
        return r.Last;
    }
    /// <summary>
    /// Missing values print as a dash instead of being dropped from the line.
    /// </summary>
    static string Money(decimal? v) => v is { } x ? Swing.SwingText.Money(x) : "—";
    static string Pct(decimal? v) => v is { } x ? Swing.SwingText.Pct(x) : "—";
    /// <summary>Eastern time, weekday and clock.</summary>
    static string Clock(DateTimeOffset t) => JalteTo.Core.Swing.SwingDataEt.ToEt(t).ToString("ddd h:mm tt", CultureInfo.InvariantCulture);
    /// <summary>
    /// Same Eastern-time conversion as Clock, with month and day added for entry times.
    /// </summary>
    static string When(DateTimeOffset t) => JalteTo.Core.Swing.SwingDataEt.ToEt(t).ToString("ddd MMM d h:mm tt", CultureInfo.InvariantCulture);
}
