using System.Collections.Generic;
using System.Linq;

namespace JalteTo.Core.Commentary;

/// <summary>One mood's stills: the mouth open, the mouth shut, and an optional blink.</summary>
/// <remarks>
///  VIDEOS: the loops to move with instead, when a pack has them. Null means it has none.
/// </remarks>
public sealed record AvatarSet(int Number, string Mood, string Open, string Closed, string? Blink, AvatarVideos? Videos = null)
{
    /// <summary>True when the set has videos and they point at any clip at all.</summary>
    public bool HasVideo => Videos is { Usable: true };
}

/// <summary>One mood's video clips, all pack-relative like the stills. Any may be absent.</summary>
/// <remarks>
///  TALK: a list, and the empty list means "no talk loops", not "one blank clip".
/// </remarks>
public sealed record AvatarVideos(string? Idle, IReadOnlyList<string> Talk, string? Listen)
{
    /// <summary>Any idle or talk clips at all.</summary>
    public bool Usable => Idle is not null || Talk.Count > 0;
}

/// <summary>
/// What avatar files exist, per voice, by mood.
/// </summary>
public sealed record AvatarCatalog(Dictionary<string, List<AvatarSet>> Sets, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// The known canonical moods a voice has sets for, each once. A voice with no sets has none.
    /// </summary>
    public IReadOnlyList<string> Moods(string voice) =>
        Sets.TryGetValue(voice, out var sets) ? sets.Select(x => AvatarMood.Canon(x.Mood)).Where(AvatarMood.Known).Distinct().ToList() : new List<string>();

    /// <summary>Canon moods no file supplies, for a voice. A tally, not a complaint:</summary>
    /// <remarks>
    /// it shrinks to nothing as packs land.
    /// </remarks>
    public IReadOnlyList<string> Missing(string voice) => AvatarMood.All.Except(Moods(voice)).ToList();

    /// <summary>
    /// Counts raw sets, including ones whose mood is unknown or repeated, so it can be more than
    /// Moods returns.
    /// </summary>
    public int Count(string voice) => Sets.TryGetValue(voice, out var sets) ? sets.Count : 0;
}

/// <summary>The assets folder's own layout decisions -- which folders are organization, not characters.</summary>
public static class AvatarPacks
{
    /// <summary>
    ///  The pack name the loose files in the avatars folder read as -- a name no folder could carry.
    /// </summary>
    public const string Main = "(main)";

    /// <summary>
    /// True for a folder that is organization rather than a character: an empty name, names starting
    /// with "_" or ".", and the live, source and desk folders.
    /// </summary>
    public static bool Reserved(string name) => name.Length == 0
                                             || name.StartsWith('_')
                                             || name.StartsWith('.')
                                             || name.Equals("live", System.StringComparison.OrdinalIgnoreCase)
                                             || name.Equals("source", System.StringComparison.OrdinalIgnoreCase)
                                             || name.Equals("desk", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    ///  Every pack folder under one avatars folder, reserved folders left out, ordered by name ignoring
    /// case. A missing folder has no packs.
    /// </summary>
    public static List<string> Names(string avatarsFolder)
    {
        // A missing folder yields no packs, with no exception raised.
        if (!System.IO.Directory.Exists(avatarsFolder)) return [];
        // Names compare without regard to case, so "Live" and "DESK" are left out as well.
        return new System.IO.DirectoryInfo(avatarsFolder).EnumerateDirectories().Select(d => d.Name).Where(n => !Reserved(n)).OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    ///  Prefix every filename a set holds with the pack it serves from, so consumers can use the names
    /// as they are. Null and empty names pass through unchanged; an empty pack returns the set as is.
    /// </summary>
    public static AvatarSet InPack(AvatarSet s, string pack)
    {
        // The loose files of the main pack already sit in the avatars folder and need no prefix.
        if (pack.Length == 0) return s;
        // Keeping empty names empty stops them turning into a bare "pack/" that looks like a real
        // path.
        string U(string f) => f.Length == 0 ? f : pack + "/" + f;
        // Talk gets a new list with each clip prefixed, so an empty talk list stays empty.
        return s with { Open = U(s.Open), Closed = U(s.Closed), Blink = s.Blink is null ? null : U(s.Blink),
                        Videos = s.Videos is null ? null : new AvatarVideos(s.Videos.Idle is null ? null : U(s.Videos.Idle), s.Videos.Talk.Select(U).ToList(), s.Videos.Listen is null ? null : U(s.Videos.Listen)) };
    }

}
