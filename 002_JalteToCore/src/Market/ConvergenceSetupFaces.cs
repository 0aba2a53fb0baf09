using System.Text.RegularExpressions;

namespace JalteTo.Core.Market;

// ─────────────────────────────────────────────────────────────────────────────
// Study-pile setups as convergence indicators.
//
// Two readings per setup:
//   setup_hit:<id>    the setup resolved as a hit inside the hold window.
//   setup_fired:<id>  the setup only fired and is still pending.
// ─────────────────────────────────────────────────────────────────────────────
public static class ConvergenceSetupFaces
{
    public const string HitPrefix = "setup_hit:";
    public const string FiredPrefix = "setup_fired:";

    public const string Group = "My setups";

    // A HIT stays a face for this long after it resolved, unless a cube holds it longer.
    public const int DefaultHoldMinutes = 30;

    /// <summary>
    /// Ids are limited to 1-40 letters, digits, underscore or hyphen, so a face id can never
    /// contain the prefix colon or odd text.
    /// </summary>
    static readonly Regex Safe = new(@"^[A-Za-z0-9_-]{1,40}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Replaced whole by Register rather than edited, so readers see either the old table or the
    /// new one, never a half-built one.
    /// </summary>
    static Dictionary<string, SetupRef> _setups = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Ids failing the pattern are dropped silently; a duplicate id keeps the last definition seen.
    /// </summary>
    public static void Register(IEnumerable<SetupDefinition> setups)
    {
        var dict = new Dictionary<string, SetupRef>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in setups)
        {
            if (string.IsNullOrWhiteSpace(s.Id) || !Safe.IsMatch(s.Id)) continue;
            dict[s.Id] = new SetupRef(s.Id, s.Name, s.Glyph ?? "", s.Direction);
        }
        _setups = dict;
    }

    public sealed record SetupRef(string Id, string Name, string Glyph, SetupDirection Direction);

    public static IReadOnlyCollection<SetupRef> Setups => _setups.Values;

    public static SetupRef? Find(string? setupId) =>
        setupId is not null && _setups.TryGetValue(setupId, out var s) ? s : null;

    public static string Hit(string setupId) => HitPrefix + setupId;
    public static string Fired(string setupId) => FiredPrefix + setupId;

    // Strict id only: a malformed one must fail closed to "not a setup face",
    // never to some other face.
    public static bool TryParse(string? id, out bool hit, out string setupId)
    {
        hit = false;
        setupId = "";
        if (string.IsNullOrWhiteSpace(id)) return false;
        if (id.StartsWith(HitPrefix, StringComparison.OrdinalIgnoreCase))
        {
            hit = true;
            setupId = id[HitPrefix.Length..];
        }
        else if (id.StartsWith(FiredPrefix, StringComparison.OrdinalIgnoreCase))
        {
            setupId = id[FiredPrefix.Length..];
        }
        else return false;
        return Safe.IsMatch(setupId);
    }

    public static bool IsSetupFace(string? id) => TryParse(id, out _, out _);

    /// <summary>
    /// A string that is not a setup face comes back unchanged; an unregistered setup id shows as
    /// "Setup · HIT" or "Setup · fired".
    /// </summary>
    public static string Label(string? id, string? nameOverride = null)
    {
        if (!TryParse(id, out var hit, out var setupId)) return id!;
        var s = Find(setupId);
        var name = nameOverride ?? (s is null ? "Setup" : (s.Glyph + " " + s.Name).Trim());
        return name + (hit ? " · HIT" : " · fired");
    }

    // Every registered setup contributes TWO indicators, independently selectable.
    public static IReadOnlyList<ConvergenceIndicator> Indicators =>
        _setups.Values.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .SelectMany(s => new[]
            {
                new ConvergenceIndicator(Hit(s.Id), s.Name + " · HIT", s.Glyph, Group),
                new ConvergenceIndicator(Fired(s.Id), s.Name + " · fired", s.Glyph, Group),
            })
            .ToList();

    /// <summary>
    /// Collects the distinct setup ids a cube uses, counting hit and fired faces of the same setup
    /// once.
    /// </summary>
    public static IReadOnlyList<string> SetupIds(ConvergenceCube cube) =>
        new[] { cube.Top, cube.Bottom }.Concat(cube.Sets.SelectMany(s => s.Faces.Values))
            .Select(id => TryParse(id, out _, out var sid) ? sid : null)
            .Where(sid => sid is not null)
            .Select(sid => sid!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    // Setup edit → keep the cube in step. A cube that named the old id must not
    // silently go dead because its setup changed name.
    public static void Remap(ConvergenceCube cube, string from, string to)
    {
        // Only faces whose setup id equals from are changed, and each keeps its hit or fired kind.
        string Map(string id)
        {
            if (!TryParse(id, out var hit, out var sid) || !string.Equals(sid, from, StringComparison.OrdinalIgnoreCase)) return id;
            return hit ? Hit(to) : Fired(to);
        }
        cube.Top = Map(cube.Top);
        cube.Bottom = Map(cube.Bottom);
        foreach (var set in cube.Sets)
        {
            // Keys are copied to a list first because assigning into the dictionary while
            // enumerating its keys throws.
            foreach (var k in set.Faces.Keys.ToList()) set.Faces[k] = Map(set.Faces[k]);
        }
    }

    // Setup faces per ticker: ids only, no marks.
    // A pending setup always shows as FIRED. A HIT shows for holdMinutes after it
    // resolved, then drops.
    public static Dictionary<string, HashSet<string>> Signals(
        IEnumerable<SetupHit> hits, DateTimeOffset now, IReadOnlyDictionary<string, int> holdMinutes)
    {
        var by = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var h in hits)
        {
            if (string.IsNullOrWhiteSpace(h.SetupId) || string.IsNullOrWhiteSpace(h.Ticker)) continue;
            string? id = null;
            // A pending setup becomes a fired face with no time limit.
            if (h.Status == SetupStatus.Active) id = Fired(h.SetupId);
            else if (h.Status == SetupStatus.Hit && h.ResolvedAt is { } resolved)
            {
                // Setups that no active cube holds fall back to 30 minutes.
                var hold = holdMinutes.TryGetValue(h.SetupId, out var m) ? m : DefaultHoldMinutes;
                // Inclusive window: resolved at 10:00 with a 30 minute hold shows through 10:30
                // and drops after; a resolve time in the future never shows.
                if (now >= resolved && (now - resolved).TotalMinutes <= hold) id = Hit(h.SetupId);
            }
            if (id is null) continue;
            if (!by.TryGetValue(h.Ticker, out var set)) by[h.Ticker] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(id);
        }
        return by;
    }

    // Per-setup hold window = the longest any active cube holds that setup HIT.
    public static Dictionary<string, int> HoldMinutes(ConvergenceBook book)
    {
        var by = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Inactive cubes are ignored, and fired faces add no hold; e.g. cubes holding 15 and 45
        // minutes give 45.
        foreach (var cube in book.Cubes.Where(c => c.Active))
        {
            foreach (var id in new[] { cube.Top, cube.Bottom }.Concat(cube.Sets.SelectMany(s => s.Faces.Values)))
            {
                if (!TryParse(id, out var hit, out var sid) || !hit) continue;
                by[sid] = Math.Max(by.GetValueOrDefault(sid), cube.WindowMinutes);
            }
        }
        return by;
    }

    // Build-time warnings only.
    public static IReadOnlyList<string> DirectionWarnings(ConvergenceCube cube)
    {
        // A neutral cube accepts setups of either direction, so it gets no warnings.
        if (cube.Direction == ConvergenceDirection.Neutral) return Array.Empty<string>();
        var want = cube.Direction == ConvergenceDirection.Long ? SetupDirection.Long : SetupDirection.Short;
        // Setup ids not registered are skipped rather than warned about.
        return SetupIds(cube).Select(Find)
            .Where(s => s is not null && s.Direction != want)
            .Select(s => s!.Name + " is " + (s.Direction == SetupDirection.Long ? "↑" : "↓")
                + " but this cube is " + (want == SetupDirection.Long ? "↑" : "↓")
                + " (fine if it's a deliberate fade)")
            .ToList();
    }
}
