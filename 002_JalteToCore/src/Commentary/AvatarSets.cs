using System.Globalization;
using System.Text.RegularExpressions;

namespace JalteTo.Core.Commentary;

/// <summary>
/// The user's avatar sets — up to 25 person-sets, each with optional idle, talk and listen videos plus an open-mouth, a closed-mouth and an eyes-closed still image for their mood — read from the avatars folder.
/// </summary>
public static class AvatarSets
{
    /// <summary>The most sets the app will offer.</summary>
    public const int MaxSets = 25;

    /// <summary>
    /// A picture name is person, a one- or two-digit number, an optional letters-only mood, then
    /// open, closed or blink; case is ignored, so "MAX_1_Calm_OPEN.PNG" matches with person "max"
    /// and number 1.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FileName =
        new(@"^(max|riley)_(\d{1,2})(?:_([a-z]+))?_(open|closed|blink)\.(png|gif|webp|jpe?g)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// Close enough to say what they meant: the right words but not the exact "NN_mood_shot" shape.
    private static readonly System.Text.RegularExpressions.Regex Loose =
        new(@"^(max|riley)[ _-]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// Image kinds (for telling the user which pictures weren't taken).
    private static readonly string[] ImageTypes = [".png", ".gif", ".webp", ".jpg", ".jpeg"];

    /// Video kinds (for telling the user which videos weren't taken).
    private static readonly string[] VideoTypes = [".webm", ".mp4"];

    /// <summary>
    /// Talk slots are 1 to 4 only, and a bare "talk" counts as slot 1; "talk5" matches neither
    /// pattern and gets the "video name not recognized" note.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex VideoName =
        new(@"^(max|riley)_(\d{1,2})(?:_([a-z]+))?_(idle|talk[1-4]?|listen)\.(webm|mp4)$", // idle | listen | talk1..talk4
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The avatars folder for a commentary folder.</summary>
    public static string FolderFor(string dataRoot) => Path.Combine(CommentarySettings.FolderFor(dataRoot), "avatars");

    /// <summary>Map a folder's pictures into the app's roster — person → set number → mood, open image, closed image, eyes-closed picture (optional) and the videos (optional). Sets are used when both pictures are there or their videos are usable.</summary>
    public static Dictionary<string, List<AvatarSet>> Read(IEnumerable<string> fileNames)
        => Check(fileNames).Sets;

    /// <summary>Map a folder's pictures and the reasons some set won't be used — for checking it on the page. Unusable sets are left out of the roster, with a reason here.</summary>
    public static AvatarCatalog Check(IEnumerable<string> fileNames)
    {
        var notes = new List<string>();
        // Keyed by lower-cased person and set number, so "Max_01" and "max_1" land in the same
        // set.
        var parts = new Dictionary<(string P, int N), (string Mood, string? Open, string? Closed, string? Blink)>();
        var vids = new Dictionary<(string P, int N), (string Mood, string? Idle, SortedDictionary<int, string> Talk, string? Listen)>();
        var sets = new Dictionary<string, List<AvatarSet>>(StringComparer.OrdinalIgnoreCase) { ["max"] = [], ["riley"] = [] };

        // Files are sorted case-insensitively first, so when two files compete for one slot the
        // first in that order is kept and the other is named in a note.
        foreach (var f in fileNames.Select(x => Path.GetFileName(x)).Where(fn => !string.IsNullOrEmpty(fn)).OrderBy(fn => fn, StringComparer.OrdinalIgnoreCase))
        {
            var m = FileName.Match(f);
            if (!m.Success)
            {
                var v = VideoName.Match(f);
                if (v.Success) AddVideo(v, f, vids, notes);
                else
                {
                    // Close calls are worth naming: a picture or video with a wrong name gets a notice, not a silence.
                    var ext = Path.GetExtension(f).ToLowerInvariant();
                    // Files that are neither pictures nor videos are passed over without a note.
                    if (ImageTypes.Contains(ext))
                        notes.Add($"{f}: name not recognized{(Loose.IsMatch(f) ? " (check the order: Max_01_calm_open.png)" : " (start with Max_ or Riley_, e.g. Max_01_calm_open.png)")}");
                    else if (VideoTypes.Contains(ext))
                        notes.Add($"{f}: video name not recognized (e.g. Max_01_calm_idle.webm, Max_01_calm_talk1.webm, Max_01_calm_listen.webm)");
                }
                continue;
            }
            var person = m.Groups[1].Value.ToLowerInvariant();
            // The pattern allows only one or two digits, so this parse cannot overflow; "00" still
            // parses and is rejected just below.
            var num = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            var label = Cap(person) + " " + num.ToString("00", CultureInfo.InvariantCulture);
            if (num is < 1 or > MaxSets) { notes.Add($"{f}: number {num} is outside 01–{MaxSets} (ignored)"); continue; }
            var key = (P: person, N: num);
            // On a miss p is the all-null default, so p.Mood is null here; the "?? """ below
            // covers that case.
            parts.TryGetValue(key, out var p);
            var mood = m.Groups[3].Success ? m.Groups[3].Value.ToLowerInvariant() : "";
            // The first mood seen for a set wins; a later file whose mood differs only by synonym
            // ("happy" after "excited") passes without a note.
            if (parts.ContainsKey(key) && mood.Length > 0 && p.Mood.Length > 0 && AvatarMood.Canon(mood) != AvatarMood.Canon(p.Mood))
            { notes.Add($"{label}: {f} says \"{mood}\" but the set's other image says \"{p.Mood}\" (using \"{p.Mood}\")"); mood = p.Mood; }
            else if (mood.Length == 0) mood = p.Mood ?? "";
            var kind = m.Groups[4].Value.ToLowerInvariant();
            // A second file for the same shot is noted and dropped; the tuple keeps the earlier
            // name.
            var existing = kind == "open" ? p.Open : kind == "closed" ? p.Closed : p.Blink;
            if (existing != null)
                notes.Add($"{label}: two {kind} images ({existing}, {f}); using {existing}");
            else p = kind == "open" ? (mood, f, p.Closed, p.Blink) : kind == "closed" ? (mood, p.Open, f, p.Blink) : (mood, p.Open, p.Closed, f);
            parts[key] = p;
        }

        // A set that only has videos still counts; it takes the videos' mood.
        foreach (var k in vids.Keys.Where(k => !parts.ContainsKey(k))) parts[k] = (vids[k].Mood, null, null, null);
        // Ordinal order by person, then number, so each person's list comes out ascending by set
        // number.
        foreach (var ((person, num), found) in parts.OrderBy(x => x.Key.P).ThenBy(x => x.Key.N))
        {
            var p = found;
            var label = Cap(person) + " " + num.ToString("00", CultureInfo.InvariantCulture);
            AvatarVideos? videos = null;
            if (vids.TryGetValue((person, num), out var v))
            {
                // SortedDictionary values come out by slot, so talk1 through talk4 keep their
                // order even when some slots are missing.
                videos = new AvatarVideos(v.Idle, [.. v.Talk.Values], v.Listen);
                if (v.Mood.Length > 0 && p.Mood.Length > 0 && AvatarMood.Canon(v.Mood) != AvatarMood.Canon(p.Mood))
                    notes.Add($"{label}: the videos say \"{v.Mood}\" but the images say \"{p.Mood}\" (using \"{p.Mood}\")");
                else if (p.Mood.Length == 0) p = (v.Mood, p.Open, p.Closed, p.Blink);
                if (v.Talk.Count == 0) notes.Add($"{label}: no talk video (talk1.webm), so the mouth uses the images{(p.Open == null ? " — and there are none" : "")}");
            }
            // A set with usable videos but missing pictures is still taken; its missing pictures
            // become "" instead of null.
            if (videos?.Usable == true && (p.Open == null || p.Closed == null))
            {
                // Videos are enough on their own.
                var mm = string.IsNullOrEmpty(p.Mood) ? "calm" : p.Mood;
                // The unknown-mood note at 115 is never given on this path.
                sets[person].Add(new AvatarSet(num, mm, p.Open ?? "", p.Closed ?? "", p.Blink, videos));
                continue;
            }
            // With usable videos this check only sees sets that have both pictures, so it names
            // the open image first when both are gone.
            if (p.Open == null || p.Closed == null)
            {
                notes.Add($"{label}: no {(p.Open == null ? "open" : "closed")} image, so this set isn't used yet");
                continue;
            }
            var mood = string.IsNullOrEmpty(p.Mood) ? "calm" : p.Mood;
            // The set is still added; it just never matches a mood the app picks.
            if (!AvatarMood.Known(mood)) notes.Add($"{label}: \"{mood}\" isn't a mood the app picks, so this set only shows in the 5-minute test (use calm, excited, disappointed, focused, surprised, laughing or relaxed)");
            sets[person].Add(new AvatarSet(num, mood, p.Open, p.Closed, p.Blink, videos));
        }
        return new AvatarCatalog(sets, notes);
    }

    private static void AddVideo(System.Text.RegularExpressions.Match m, string f,
        Dictionary<(string P, int N), (string Mood, string? Idle, SortedDictionary<int, string> Talk, string? Listen)> vids, List<string> notes)
    {
        var person = m.Groups[1].Value.ToLowerInvariant();
        var num = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        if (num is < 1 or > MaxSets) { notes.Add($"{f}: number {num} is outside 01–{MaxSets} (ignored)"); return; }
        var mood = m.Groups[3].Success ? m.Groups[3].Value.ToLowerInvariant() : "";
        // The tuple is a copy; it is written back at the end, so every path that records a file
        // must reach that last line.
        if (!vids.TryGetValue((person, num), out var v)) v = (mood, null, new SortedDictionary<int, string>(), null);
        else if (v.Mood.Length == 0) v.Mood = mood;
        var what = m.Groups[4].Value.ToLowerInvariant();
        var label = Cap(person) + " " + num.ToString("00", CultureInfo.InvariantCulture);
        if (what == "idle") { if (v.Idle != null) notes.Add($"{label}: two idle videos ({v.Idle}, {f}); using {v.Idle}"); else v.Idle = f; }
        else if (what == "listen") { if (v.Listen != null) notes.Add($"{label}: two listen videos ({v.Listen}, {f}); using {v.Listen}"); else v.Listen = f; }
        else
        {
            // what[4] is the digit after "talk", so "talk3" gives slot 3.
            var slot = what.Length > 4 ? what[4] - '0' : 1; // talk1..talk4; bare "talk" is the first
            if (!v.Talk.TryAdd(slot, f)) notes.Add($"{label}: two talk{slot} videos ({v.Talk[slot]}, {f}); using {v.Talk[slot]}");
        }
        vids[(person, num)] = v;
    }

    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>What's in the avatars folder — roster plus any notes for a missed set.</summary>
    public static AvatarCatalog CheckFolder(string folder)
        => Check(Directory.Exists(folder) ? Directory.EnumerateFiles(folder) : []);

    public static Dictionary<string, List<AvatarSet>> Scan(string folder) => CheckFolder(folder).Sets;

    /// <summary>Which set numbers "1,3,5-7" means. Unparsed bits are dropped.</summary>
    public static HashSet<int> ParseNumbers(string? text)
    {
        var set = new HashSet<int>();
        foreach (var bit in (text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Negative numbers split into extra parts on '-', so "-3" is dropped as unparsed.
            var bounds = bit.Split('-', StringSplitOptions.TrimEntries);
            if (bounds.Length == 1 && int.TryParse(bounds[0], out var one)) set.Add(one);
            else if (bounds.Length == 2 && int.TryParse(bounds[0], out var a) && int.TryParse(bounds[1], out var b))
                for (var n = Math.Min(a, b); n <= Math.Max(a, b) && n - Math.Min(a, b) < 100; n++) set.Add(n);
        }
        return set;
    }
}
