using System.Globalization;
using System.Text.Json;

namespace JalteTo.Core.Market;

/// <summary>Trade times out of quote JSON: ISO strings (RFC 3339, up to nanoseconds) or Unix epoch numbers.</summary>
public static class QuoteTime
{
    /// <summary>
    /// The first of <paramref name="props"/> that holds a readable time. A quote the caller already
    /// knows is <paramref name="stale"/> carries no time, so it can never count as fresh.
    /// Epoch numbers above 10^11 are read as milliseconds, smaller ones as seconds.
    /// </summary>
    public static DateTimeOffset? Read(JsonElement e, bool stale, params string[] props)
    {
        if (stale || e.ValueKind != JsonValueKind.Object) return null;
        foreach (var name in props)
        {
            if (!e.TryGetProperty(name, out var v)) continue;
            if (v.ValueKind == JsonValueKind.String && Iso(v.GetString()) is { } at) return at;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n > 0)
                return n > 100_000_000_000 ? DateTimeOffset.FromUnixTimeMilliseconds(n) : DateTimeOffset.FromUnixTimeSeconds(n);
        }
        return null;
    }

    /// <summary>An ISO-8601 stamp; fractions past 7 digits (Alpaca sends nanoseconds) are cut, and a stamp without an offset is UTC.</summary>
    public static DateTimeOffset? Iso(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        var dot = s.IndexOf('.', StringComparison.Ordinal);
        if (dot > 0)
        {
            var end = dot + 1;
            while (end < s.Length && char.IsDigit(s[end])) end++;
            if (end - dot - 1 > 7) s = s[..(dot + 8)] + s[end..];
        }
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;
    }
}
