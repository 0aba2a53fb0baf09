using System.Linq;

namespace JalteTo.Core.Community;

/// <summary>
/// The thing someone shares to the Community Library — a setup, a set of
/// thresholds, an appearance (color scheme). Each is announced once per day (a
/// daily limit, to keep the library's signal-to-noise up — someone sharing five
/// named color schemes in a week would otherwise drown the room); past the cap
/// the gesture itself says so and suggests tomorrow.
///
/// "Export" is NOT a kind: delivery is a separate axis. A kind being shareable
/// never implies a download route or a library to browse.
/// </summary>
public static class ShareKinds
{
    /// <summary>
    /// These strings are used both as dictionary keys and as copy in Label and Announcement;
    /// renaming one changes stored limit keys and the user-facing text.
    /// </summary>
    public const string Setup = "setup";
    public const string Thresholds = "thresholds";
    public const string Appearance = "appearance";
    public const string Markup = "markup";
    public const string Convergence = "convergence";
    public const string Swing = "swing";

    /// <summary>
    /// The recording kinds. Markup is a DRAWING — shared the same way, but it
    /// never enters a backtest or a cube. Convergence and swing share a saved
    /// CUBE (the rules, not the read they produced).
    /// </summary>
    public static readonly string[] Library = { Setup, Convergence, Swing, Thresholds, Appearance };

    /// <summary>
    /// Every kind a share may name. A Thresholds / Appearance (or any
    /// saved-chart key) id is <c>{kind}_{unix-18-digits}</c> — a fixed prefix
    /// on the shape a blob key REJECTS (bare 18 digits), so one namespace holds
    /// both and every id scan has to split on prefix FIRST (ArtifactStore's id
    /// scanner does; the community store's blob pass now does too).
    /// </summary>
    public static readonly string[] All = { Setup, Convergence, Swing, Thresholds, Appearance, Markup };

    /// <summary>
    /// Checks Library only, so Markup is not "known" here even though it is in All and has its own
    /// limit.
    /// </summary>
    public static bool IsKnown(string kind) => Library.Contains(kind);

    /// <summary>Plural noun for prospective copy.</summary>
    public static string Label(string kind) => kind switch
    {
        Setup => Setup,
        Thresholds => Thresholds,
        Appearance => "color scheme",
        Markup => "chart markup",
        Convergence => "convergence cube",
        Swing => "swing cube",
        _ => kind,
    };

    /// <summary>The Community room NAMED in the library's clipboard
    /// announcement: THIS kind's posts always land in that channel, so the
    /// message can say where it LIVES. Server-owned, like <see cref="Label"/> /
    /// <see cref="Announcement"/> — the page asserted bare "channel" and named
    /// nothing, which says "somewhere in Community" instead of "go look for X".</summary>
    public static string AnnounceRoom(string kind) => kind switch
    {
        Appearance => "color",
        Swing => "swings",
        _ => "setups", // Setup / Convergence / Markup / unknown
    };

    /// <summary>The library's clipboard announcement, living-library copy (in
    /// the PM's words): say the NAME; ASK, don't push; keep an already-
    /// opinionated description. Both share routes (the library's and the live
    /// strip's Share button) and a saved cube's own Share button post THIS — one
    /// voice (an inconsistent announcement breaks trust faster than
    /// no announcement).</summary>
    public static string Announcement(string kind, string name, string description)
    {
        // An unlisted kind, Markup included, gets an empty room, so its announcement has no
        // "Import it from" clause.
        var (emoji, noun, room) = kind switch
        {
            Setup => ("🎯", "a setup", "Setups"),
            Thresholds => ("🎚", Thresholds, "Thresholds"),
            Appearance => ("🎨", "a color scheme", "Color Schemes"),
            Convergence => ("◆", "a convergence cube", "Convergence"),
            Swing => ("🗓", "a swing cube", "Swings"),
            _ => ("📤", Label(kind), ""),
        };
        // A null description counts as empty. One trailing period run is dropped before a single
        // period is added, so "Great." gives ": Great." and never "..".
        var desc = (description ?? "").Trim();
        return $"{emoji} Shared {noun} \"{name}\"" + (desc.Length == 0 ? "." : $": {desc.TrimEnd('.')}.")
            + (room.Length == 0 ? "" : $" Import it from Community Library → {room}.");
    }
}
