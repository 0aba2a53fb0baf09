/*
 * Turns a finished convergence run into a chat post. It decides whether a run's status can be
 * shared, which room it goes to and how many points it earns. It builds a facts line from the cube
 * and the run, either long (Facts) or compact (ShortFacts), then appends the user's cleaned note.
 * NoteRoom and Compose both use Joiner, so the space NoteRoom reports matches the joiner Compose
 * inserts. All clock times are converted to US Eastern before formatting.
 */
using System;
using System.Globalization;
using System.Linq;
using JalteTo.Core.Market;

namespace JalteTo.Core.Community;

public static class ConvergencePost
{
    // Reuse the scan rooms (#help and #setups): a clean miss is guidance asked for,
    // rather than housing a separate room nobody would visit for it.
    public const string HelpRoom = "help";
    public const string SetupsRoom = "setups";
    public const int MinNote = 120;

    /// <summary>
    /// Clock converts every mark, trigger and result time to this zone, so posts show Eastern
    /// wall-clock times whatever the machine's zone.
    /// </summary>
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");

    /// <summary>A cube share is only for a cube that has finished — never the Hunting state all horizons start in.</summary>
    public static bool CanShare(ConvergenceStatus status) =>
        status is ConvergenceStatus.Hit or ConvergenceStatus.Miss or ConvergenceStatus.Expired or ConvergenceStatus.TimedOut;

    /// <summary>
    /// Only a hit goes to #setups; a miss, timeout, expiry or any other status goes to #help.
    /// </summary>
    public static string RoomFor(ConvergenceStatus status) =>
        status == ConvergenceStatus.Hit ? SetupsRoom : HelpRoom;

    /// <summary>
    /// A hit earns 3 points; every other status earns 1.
    /// </summary>
    public static int PointsFor(ConvergenceStatus status) => status == ConvergenceStatus.Hit ? 3 : 1;

    // ---- The generated facts -------------------------------------------------
    private static string Clock(DateTimeOffset? t) =>
        t == null ? "—" : TimeZoneInfo.ConvertTime(t.Value, Eastern).ToString("h:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// For example, 12.3 gives "$12.30"; a missing value prints "—", like Clock.
    /// </summary>
    private static string Money(decimal? v) => v == null ? "—" : v.Value.ToString("$0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing value gives an empty string, not "—". Zero and positive values get a "+", so 2.5
    /// gives "+2.50%".
    /// </summary>
    private static string Pct(decimal? v) =>
        v == null ? "" : ((v.Value >= 0 ? "+" : "") + v.Value.ToString("0.00", CultureInfo.InvariantCulture) + "%");

    /// <summary>
    /// The levels that fired in order with their times — and, when asked for, the measures that
    /// decided each one ("L1 RVOL +.90, +2.5% 10:29"). Every L2 variant is shown as plain L2.
    /// </summary>
    public static string Steps(ConvergenceRun r, bool names) => string.Join(" → ", r.Marks.Select(m =>
        (m.Level.StartsWith("L2", StringComparison.Ordinal) ? "L2" : m.Level)
        + (names && m.Met.Count > 0 ? " " + string.Join(", ", m.Met.Select(ConvergenceIndicators.Label)) : "")
        + " " + Clock(m.At)));

    public static string Facts(ConvergenceCube cube, ConvergenceRun r)
    {
        string Build(bool names)
        {
            // A trigger price of zero or below counts as missing, so entry and the reached price
            // both print "—".
            var entry = r.TriggerPrice is > 0 ? r.TriggerPrice : null;
            // This is the price the move reached, not the fail level. For example, entry 10.00
            // with a move of -3 gives 9.70.
            var fail = entry == null || r.MovePct == null ? null : (decimal?)(entry.Value * (1 + r.MovePct.Value / 100m));
            var down = cube.Direction == ConvergenceDirection.Down;
            // The expected move is negated for a Down cube, so a 2 percent expectation reads
            // "-2.00%".
            var expected = Pct(down ? -cube.ExpectedPct : cube.ExpectedPct);
            var target = "target " + Money(r.Target) + (r.Target2 != null ? " / " + Money(r.Target2) : "")
                         + " (" + expected + ")";
            // With no marks, the steps part is left out entirely.
            var steps = r.Marks.Count > 0 ? " · steps " + Steps(r, names) : "";
            var block = "$" + r.Ticker + " · " + cube.Name.Trim();
            switch (r.Status)
            {
                case ConvergenceStatus.Hit:
                    // Minutes are truncated by the int cast, so 14.9 minutes shows as 14. The
                    // phrase is dropped unless both times are set.
                    var mins = r.TriggerAt is { } runAt && r.ResultAt is { } hitAt
                        ? ", " + (int)(hitAt - runAt).TotalMinutes + " min after entry" : "";
                    return "✅ Convergence HIT — " + block + " · reached " + Money(fail) + " (" + Pct(r.MovePct) +
                           ") at " + Clock(r.ResultAt) + mins + " · entry " + Money(entry) + " at " + Clock(r.TriggerAt) +
                           " · " + target + steps;
                case ConvergenceStatus.Miss:
                    // The wording flips with direction: a Down cube fails when the price rises.
                    var fell = (down ? "rose to " : "fell to ") + Money(fail) + " (" + Pct(r.MovePct) + ") at " +
                               Clock(r.ResultAt) + ", the fail level";
                    return "🙋 Looking for guidance — my convergence cube didn't work out: " + block +
                           " · MISS · " + fell + " · entry " + Money(entry) + " at " + Clock(r.TriggerAt) + " · " +
                           target + (r.FailPrice != null ? " · fails @ " + Money(r.FailPrice) : "") + steps;
                case ConvergenceStatus.TimedOut:
                    return "🙋 Looking for guidance — my convergence cube ran out of time: " + block +
                           " · EXP · ended at " + Money(fail) + " (" + Pct(r.MovePct) + ") when the window closed at " +
                           Clock(r.ResultAt) + " · entry " + Money(entry) + " at " + Clock(r.TriggerAt) + " · " +
                           target + (r.FailPrice != null ? " · fails @ " + Money(r.FailPrice) : "") + steps;
                // This branch covers Expired and any other status, including Hunting. It reports
                // the window length and ExpiredAt rather than prices.
                default:
                    return "🙋 Looking for guidance — my convergence cube expired: " + block + " · L3 wasn't reached within " +
                           cube.WindowMinutes + " min of L1 (" + Clock(r.ExpiredAt) + ")" + steps;
            }
        }
        // Past 380 characters the indicator names are dropped from the steps.
        var full = Build(true);
        // The shorter build is returned even if it still exceeds 380 characters.
        return full.Length > 380 ? Build(false) : full;
    }

    /// <summary>The facts for a chat reference — the same result, one line shorter.</summary>
    public static string ShortFacts(ConvergenceCube cube, ConvergenceRun r)
    {
        // Leaves out entry, target and steps, keeping only the status, the block and the move.
        var block = "$" + r.Ticker + " · " + cube.Name.Trim();
        return r.Status switch
        {
            ConvergenceStatus.Hit => "✅ Convergence HIT — " + block + " · " + Pct(r.MovePct) +
                                     (r.TriggerAt is { } runAt && r.ResultAt is { } hitAt
                                         ? " in " + (int)(hitAt - runAt).TotalMinutes + " min" : ""),
            ConvergenceStatus.Miss => "🙋 Looking for guidance — " + block + " · MISS (" + Pct(r.MovePct) + ")",
            ConvergenceStatus.TimedOut => "🙋 Looking for guidance — " + block + " · EXP (" + Pct(r.MovePct) + ", target not reached in time)",
            _ => "🙋 Looking for guidance — " + block + " · expired before L3",
        };
    }

    /// <summary>
    /// The room left for a note within 500 characters, after the facts line and its joiner.
    /// </summary>
    public static int NoteRoom(string facts, ConvergenceStatus status) => Math.Max(0, 500 - facts.Length - Joiner(status).Length);

    /// <summary>
    /// The Hit joiner is 6 UTF-16 characters, because the emoji is a surrogate pair; the other is
    /// 13. So a 380-character miss line leaves NoteRoom 107.
    /// </summary>
    private static string Joiner(ConvergenceStatus status) => status == ConvergenceStatus.Hit ? " — 💡 " : " — Question: ";

    public static string Compose(string facts, ConvergenceStatus status, string note)
    {
        // If the note is empty after cleaning, the facts are posted alone without a joiner. The
        // note is not cut to NoteRoom here.
        var clean = TickerChatRules.Clean(note);
        return clean.Length == 0 ? facts : facts + Joiner(status) + clean;
    }
}
