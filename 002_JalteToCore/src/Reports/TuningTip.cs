using System.Globalization;

namespace JalteTo.Core.Reports;

/// <summary>One tuning pick: what to change and the plain-words reason. Safety coaching, never
/// an entry signal — the caller renders these only in the report's "how to make it safer"
/// section, never as a buy/sell call. Glyph is the FAMILY mark, not a direction: coaching is
/// never a trade call, so the row must not carry an up/down chart that reads as one.</summary>
/// <param name="Name">The setup family, or the cube text for a manual cube row.</param>
/// <param name="Kind">"fam" or "cube" — matches the recommendation block the tip came from.</param>
/// <param name="Glyph">The family's mark for a setup tip; a neutral dot for a manual cube row.</param>
/// <param name="IsCube">True for a manually-entered cube; the renderer skips the mark then.</param>
/// <param name="Why">Plain words: why the attribution says to change it.</param>
/// <param name="Change">What to change, in app terms the owner recognises (a cap, a window).</param>
/// <param name="Today">Today's things this would have blocked, as a short clause.</param>
/// <param name="WouldBe">The resulting day-scale change, as a short plain clause.</param>
/// <param name="Confidence">"high/med/low" — how firm the bucket evidence is.</param>
/// <param name="SetupId">Setup id for del_day links on a setup tip; null for a cube.</param>
/// <param name="Finished">Finished-trade count of the underlying bucket (sample backing).</param>
public sealed record TuningTip(
    string Kind,
    string Name,
    string Glyph,
    bool IsCube,
    string Why,
    string Change,
    string Today,
    string WouldBe,
    string Confidence,
    string? SetupId,
    int Finished)
{
    /// <summary>How many days of the run this has appeared in. 1 = new today.</summary>
    public int Seen { get; init; } = 1;

    /// <summary>How many days the run covers (the consecutive window, not file gaps).</summary>
    public int SeenOf { get; init; } = 1;

    /// <summary>True when Today/WouldBe are model estimates (Stop hardening),
    /// so the report must say "modelled", never present them as real outcomes.</summary>
    public bool Estimated { get; init; }

    /// <summary>How many days the attribution the tip's verdict came from was over, when the
    /// packet resolved one. A default of 1 keeps a tip built without a resolved pool rendering
    /// no pool claim at all (PoolLabel empty).</summary>
    public int PoolDays { get; init; } = 1;

    /// <summary>The pool the pick's tag should display, as "N-day"; nothing at all is claimed
    /// for a single-day pool.</summary>
    public string? PoolLabel => PoolDays <= 1
        ? null
        : PoolDays.ToString(CultureInfo.InvariantCulture) + "-day";

    /// <summary>The tip's identity across days: same family or same manual cube = same tip, so
    /// the report's older tips merge with today's rows instead of printing twice.</summary>
    public string Key => Kind + "|" + (IsCube ? "cube:" : "") + Name;

    /// <summary>The renderer's tag text: "New today" for a first-day tip, "N of M days" for a
    /// carried-forward one.</summary>
    public string SeenText => Seen > 1 ? Seen.ToString() + " of " + SeenOf.ToString() + " days" : "New today";
}
