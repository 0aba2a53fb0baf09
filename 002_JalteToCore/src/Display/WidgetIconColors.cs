using System.Text.RegularExpressions;

namespace JalteTo.Core.Display;

/// <summary>
/// Per-widget user colours: one page-icon colour per workstation page. A page with no
/// override uses its default colour. Persisted as one "id=#RRGGBB;..." string.
/// </summary>
public static partial class WidgetIconColors
{
    /// <summary>The four workstation pages that carry a page icon.</summary>
    public static readonly IReadOnlyDictionary<string, string> Defaults =
        new Dictionary<string, string>
        {
            ["setups"] = "#F2C94C",
            ["convergence"] = "#9B8CFF",
            ["discussion"] = "#3DDC84",
            ["swings"] = "#7B6CF6",
        };

    /// <summary>Fraction of the colour used for the tile fill / the stroke.</summary>
    public const byte FillAlpha = 46;   // ~18 %
    /// <summary>
    /// 46/255 is about 18 % and 102/255 about 40 % opacity.
    /// </summary>
    public const byte LineAlpha = 102;  // ~40 %

    /// <summary>
    /// Only full six-digit colours match; Clean adds the # and drops any alpha pair first.
    /// </summary>
    [GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial Regex HexRx();

    /// <summary>Canonical #RRGGBB (opaque) from user text; null when it is not a colour.</summary>
    public static string? Clean(string? hex)
    {
        var s = hex?.Trim() ?? "";
        // A missing # is added, so "f2c94c" is accepted.
        if (s.Length > 0 && s[0] != '#') s = "#" + s;
        // Nine characters are read as #AARRGGBB and the alpha pair is dropped.
        if (s.Length == 9) s = "#" + s.Substring(3);
        return HexRx().IsMatch(s) ? s.ToUpperInvariant() : null;
    }

    public static Dictionary<string, string> Parse(string? value)
    {
        // Starts from the defaults, so every known page always has a colour.
        var map = new Dictionary<string, string>(Defaults, StringComparer.OrdinalIgnoreCase);
        foreach (var part in (value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = part.IndexOf('=');
            // An entry with no key before "=" is skipped, as is one with no "=".
            if (eq <= 0) continue;
            var id = part[..eq].Trim();
            // Unknown ids are dropped, so stale pages do not build up in the saved string.
            if (!Defaults.ContainsKey(id)) continue;
            var hex = Clean(part[(eq + 1)..]);
            if (hex is not null) map[id] = hex;
        }
        return map;
    }

    /// <summary>Overrides only — defaults stay implicit, so a removed id reverts.</summary>
    public static string Format(IReadOnlyDictionary<string, string> map) =>
        string.Join(";", DashboardLayout.All
            .Where(id => map.TryGetValue(id, out var hex) && Clean(hex) is { } c
                && !string.Equals(c, Defaults[id], StringComparison.OrdinalIgnoreCase))
            .Select(id => id + "=" + Clean(map[id])));

    public static string For(string? value, string id)
        => Parse(value).TryGetValue(id, out var hex) ? hex : Defaults.GetValueOrDefault(id, "#8B9BB0");

    public static string With(string? value, string id, string hex)
    {
        var map = Parse(value);
        // Invalid text resets the page to its default, and Format then leaves it out of the
        // string.
        map[id] = Clean(hex) ?? Defaults.GetValueOrDefault(id, "#8B9BB0");
        return Format(map);
    }
}
