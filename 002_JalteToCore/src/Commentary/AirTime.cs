/*
 * Sorts commentary kinds into named on-air groups, each with a default airing mode, and turns a
 * talk budget level into a pair of numbers. Groups is the one list to edit. ByKind is built from
 * it when the class initializes, so GroupOf is a plain lookup that returns null for a kind that is
 * in no group. CommentaryAnnouncement is a separate, settable record of an announcement's text and
 * repeat options.
 */
namespace JalteTo.Core.Commentary;
/// <summary>
/// Fixed defaults to false, and in Groups only the results group sets it.
/// </summary>
public sealed record AirGroup(string Key, string Label, CommentKind[] Kinds, AirMode Default, bool Fixed = false);
public static class AirTime
{
    public static readonly IReadOnlyList<AirGroup> Groups =
    [
        new AirGroup("results", "HIT / MISS results", new[]{ CommentKind.SetupHit, CommentKind.SetupMiss, CommentKind.CubeHit, CommentKind.CubeMiss }, AirMode.Always, true),
        new AirGroup("triggers", "Setups firing, cubes completing", new[]{ CommentKind.SetupPin, CommentKind.CubeComplete }, AirMode.Always),
        new AirGroup("traps", "Traps, stop runs, absorption", new[]{ CommentKind.Trap, CommentKind.StopRun, CommentKind.Absorption }, AirMode.Always),
        new AirGroup("news", "Headlines", new[]{ CommentKind.News }, AirMode.Always),
        new AirGroup("reaction", "News reactions", new[]{ CommentKind.NewsReaction }, AirMode.WhenQuiet),
        new AirGroup("tension", "Near target / fail, halfway, time running low", new[]{ CommentKind.NearTarget, CommentKind.NearFail, CommentKind.Halfway, CommentKind.TimeLow }, AirMode.WhenQuiet),
        new AirGroup("expiry", "Timed out, cube resets", new[]{ CommentKind.SetupExp, CommentKind.CubeExp, CommentKind.CubeReset }, AirMode.WhenQuiet),
        new AirGroup("buildups", "Build-ups (one condition away)", new[]{ CommentKind.BuildUp }, AirMode.RoundupOnly),
        new AirGroup("vwap", "VWAP crosses", new[]{ CommentKind.VwapUp, CommentKind.VwapDown }, AirMode.RoundupOnly),
        new AirGroup("highs", "New highs / lows of the day", new[]{ CommentKind.DayHigh, CommentKind.DayLow }, AirMode.RoundupOnly),
        new AirGroup("fast", "Fast moves", new[]{ CommentKind.BigMove }, AirMode.RoundupOnly),
        new AirGroup("cubelevels", "Cube levels (L2, L3)", new[]{ CommentKind.CubeLevel }, AirMode.RoundupOnly),
        new AirGroup("chips", "Signals lighting up (chips)", new[]{ CommentKind.ChipOn }, AirMode.Never),
        new AirGroup("cubestarts", "Cube starts (L1)", new[]{ CommentKind.CubeStart }, AirMode.Never),
    ];
    /// <summary>
    /// Static initializers run in textual order, so this field must stay below Groups or it would
    /// read null. ToDictionary throws if any kind is listed in two groups, and that makes class
    /// initialization fail.
    /// </summary>
    private static readonly Dictionary<CommentKind, AirGroup> ByKind =
        Groups.SelectMany(g => g.Kinds.Select(k => (k, g))).ToDictionary(x => x.k, x => x.g);
    public static AirGroup? GroupOf(CommentKind k) => ByKind.TryGetValue(k, out var g) ? g : null;
    /// <summary>
    /// The first value rises (20, 35, 55) and the second falls (45, 25, 12) as the budget grows.
    /// Any other value, including an undefined cast, yields null.
    /// </summary>
    public static (int Min, double gap)? Budget(TalkBudget b) => b switch
    {
        TalkBudget.Light => (20, 45),
        TalkBudget.Normal => (35, 25),
        TalkBudget.Busy => (55, 12),
        _ => null
    };
}
public sealed class CommentaryAnnouncement
{
    /// <summary>
    /// The "N" Guid format is 32 hex digits with no hyphens, so each new instance takes the first
    /// eight as a short random id unless a setter replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Text { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public int TimesPerDay { get; set; } = 3;
    public bool UseIntro { get; set; } = true;
}
