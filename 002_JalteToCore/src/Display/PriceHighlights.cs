namespace JalteTo.Core.Display;

/// <summary>
/// A forecasting-box zone: its key, display label and default fill color.
/// <see cref="Key"/> is one of the eight zone keys:
/// well_below, below, slightly_below, at, slightly_above, above, well_above, none.
/// </summary>
public sealed record PriceZone(string Key, string Label, string DefaultFill);

/// <summary>
/// Forecasting-box zone color policy in one home: zone keys, default fills and the
/// active saved overrides.
/// </summary>
public static class PriceHighlights
{
    public const string WellBelow = "well_below";
    public const string Below = "below";
    public const string SlightlyBelow = "slightly_below";
    public const string AtTarget = "at";
    public const string SlightlyAbove = "slightly_above";
    public const string Above = "above";
    public const string WellAbove = "well_above";
    public const string NoTarget = "none";

    // The zones with their labels and default fills.
    public static readonly PriceZone[] Zones =
    {
        new(WellBelow, "Well below (≤ 85%)", "#228B22"),
        new(Below, "Below (≤ 94%)", "#32CD32"),
        new(SlightlyBelow, "Slightly below (≤ 98%)", "#98FB98"),
        new(AtTarget, "At target (± 2%)", "#FFFF99"),
        new(SlightlyAbove, "Slightly above (≤ 108%)", "#FFCC66"),
        new(Above, "Above (≤ 115%)", "#FFB3B3"),
        new(WellAbove, "Well above (> 115%)", "#FF4444"),
        new(NoTarget, "No usable target", "#1C2733"),
    };

    public static readonly (string Key, string Label)[] RangeLabels =
    {
        (WellBelow, "0–10% of the 30-day range"),
        (Below, "10–25%"),
        (SlightlyBelow, "25–40%"),
        (AtTarget, "40–60%"),
        (SlightlyAbove, "60–75%"),
        (Above, "75–90%"),
        (WellAbove, "90–100%"),
    };

    private static readonly IReadOnlyDictionary<string, (string Fill, string Text)> Empty
        = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Volatile so a set from one thread is seen by readers on others; readers get a whole replaced
    /// map, never a half-built one.
    /// </summary>
    private static volatile IReadOnlyDictionary<string, (string Fill, string Text)> _current = Empty;

    /// <summary>
    /// The active forecasting-zone colors (zone key → (fill, text) hex). Setting null stores an
    /// empty dictionary; every zone then falls back to its default fill and there is no text override.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Fill, string Text)> Current
    {
        get => _current;
        // Null becomes the shared empty map, so readers never null-check Current.
        set => _current = value ?? Empty;
    }

    /// <summary>Zone key for a price as a fraction of its 30-day range.</summary>
    public static string KeyForRange(decimal last, decimal? low, decimal? high)
    {
        // No usable range (missing bound, high not above low, or non-positive price) maps to the
        // no-target zone.
        if (RangePosition(last, low, high) is not { } p)
            return NoTarget;
        if (p < 0.10m) return WellBelow;
        if (p < 0.25m) return Below;
        if (p < 0.40m) return SlightlyBelow;
        // Lower bands exclude their top edge and upper bands include it, so 0.60 is at target and
        // 0.75 is slightly above.
        if (p <= 0.60m) return AtTarget;
        if (p <= 0.75m) return SlightlyAbove;
        if (p <= 0.90m) return Above;
        return WellAbove;
    }

    public static decimal? RangePosition(decimal last, decimal? low, decimal? high)
    {
        if (low is not { } l || high is not { } h || h <= l || last <= 0)
            return null;
        // Clamped to 0..1 so a price outside the range lands in the outermost band. Example: low
        // 10, high 20, last 15 gives 0.5.
        return Math.Clamp((last - l) / (h - l), 0m, 1m);
    }

    /// <summary>Zone key for a price relative to its target.</summary>
    public static string KeyFor(decimal last, decimal? target)
    {
        // A target of 10 or less is treated as no usable target.
        if (target is null || target.Value <= 10m) return NoTarget;
        // Example: last 95 against target 100 is 0.95, which falls in the slightly-below band.
        var pct = last / target.Value;
        if (pct <= 0.85m) return WellBelow;
        if (pct <= 0.94m) return Below;
        if (pct <= 0.98m) return SlightlyBelow;
        if (pct <= 1.02m) return AtTarget;
        if (pct <= 1.08m) return SlightlyAbove;
        if (pct <= 1.15m) return Above;
        return WellAbove;
    }

    /// <summary>
    /// Key match ignores case; an unknown key gets the no-target fill.
    /// </summary>
    public static string DefaultFill(string key) =>
        Zones.FirstOrDefault(z => string.Equals(z.Key, key, StringComparison.OrdinalIgnoreCase))
            ?.DefaultFill ?? Zones.First(z => z.Key == NoTarget).DefaultFill;

    /// Fill hex for a zone, honoring the saved override and falling back to the default.
    public static string FillFor(string key)
    {
        // An override whose fill is not valid hex is ignored and the default is used.
        if (Current.TryGetValue(key, out var pair) && IsHex(pair.Fill))
            return Normalize(pair.Fill);
        return DefaultFill(key);
    }

    /// Optional explicit text color for a zone. Returns null when none is stored.
    public static string? TextFor(string key)
    {
        return Current.TryGetValue(key, out var pair) && IsHex(pair.Text)
            ? Normalize(pair.Text)
            : null;
    }

    /// <summary>
    /// Serialize a zone→colors map to its compact stored form: one entry per zone that carries a
    /// valid hex override, formatted as <c>KEY=FILL|TEXT</c> joined by <c>;</c>.
    /// A fill equal to the zone's default is left empty, and a zone with neither fill nor text is skipped.
    /// </summary>
    public static string Encode(IReadOnlyDictionary<string, (string Fill, string Text)> colors)
    {
        var parts = new List<string>();
        // Output follows the Zones order, not the input map order, and keys absent from Zones are
        // never written.
        foreach (var z in Zones)
        {
            if (!colors.TryGetValue(z.Key, out var pair))
                continue;
            // A fill equal to the zone default is written as empty, so stored strings keep only
            // real changes.
            var fill = IsHex(pair.Fill) && !string.Equals(Normalize(pair.Fill), z.DefaultFill, StringComparison.OrdinalIgnoreCase)
                ? Normalize(pair.Fill)
                : "";
            var text = IsHex(pair.Text) ? Normalize(pair.Text) : "";
            if (fill.Length == 0 && text.Length == 0)
                continue;
            parts.Add($"{z.Key}={fill}|{text}");
        }
        return string.Join(";", parts);
    }

    /// <summary>
    /// Parse a stored <c>KEY=FILL|TEXT;KEY=FILL|TEXT</c> string back into a zone→colors
    /// map. Unknown keys are skipped and invalid colors become empty. An empty or null
    /// string returns an empty map.
    /// </summary>
    public static Dictionary<string, (string Fill, string Text)> Decode(string? encoded)
    {
        var map = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(encoded))
            return map;

        foreach (var raw in encoded.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = raw.IndexOf('=');
            // Entries with no '=' or an empty key are skipped.
            if (eq <= 0)
                continue;
            var key = raw[..eq].Trim();
            if (!Zones.Any(z => string.Equals(z.Key, key, StringComparison.OrdinalIgnoreCase)))
                continue;
            // Missing parts become empty; anything after a second '|' is ignored.
            var pair = raw[(eq + 1)..].Split('|');
            var fill = pair.Length > 0 && IsHex(pair[0]) ? Normalize(pair[0]) : "";
            var text = pair.Length > 1 && IsHex(pair[1]) ? Normalize(pair[1]) : "";
            // A repeated key keeps the last entry's colors.
            map[key] = (fill, text);
        }
        return map;
    }

    /// True when the value is a 6- or 8-digit hex string (with or without a leading #).
    public static bool IsHex(string? value)
    {
        var v = (value ?? "").Trim().TrimStart('#');
        // Only 6 or 8 hex digits pass, so 3-digit short forms are rejected.
        return (v.Length == 6 || v.Length == 8) && v.All(Uri.IsHexDigit);
    }

    /// Normalize a hex value to uppercase with a single leading #.
    public static string Normalize(string value) => "#" + value.Trim().TrimStart('#').ToUpper(System.Globalization.CultureInfo.InvariantCulture);
}
