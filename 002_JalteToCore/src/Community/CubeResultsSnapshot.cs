using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Community;

/// <summary>
/// One bucket of a convergence's own results, carried in the share payload: one trading day, or one
/// week in payloads banked before daily counting (see <see cref="CubeResultsSnapshot.Weekly"/>).
/// </summary>
public sealed class CubeResultDay
{
    public string Day { get; set; } = "";
    public int Hits { get; set; }
    public int Misses { get; set; }
    public int Expired { get; set; }

    /// <summary>
    /// The hits and misses split by the direction the program was headed. A payload banked before the
    /// split carries zeros here.
    /// </summary>
    public int UpHits { get; set; }
    public int UpMisses { get; set; }
    public int DownHits { get; set; }
    public int DownMisses { get; set; }

    [JsonIgnore]
    public int Total => Hits + Misses + Expired;
    /// <summary>
    /// Only exact yyyyMMdd parses; any other text makes Date null and the bucket is dropped on
    /// read.
    /// </summary>
    [JsonIgnore]
    public DateOnly? Date => DateOnly.TryParseExact(Day, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
}

public sealed class CubeResultsSnapshot
{
    /// <summary>The floor for what a convergence share needs: a few days with results.</summary>
    public const int MinDays = 3;
    /// <summary>
    /// The floor for a SWING cube's share: tracked days, plus at least one finished swing.
    /// </summary>
    public const int SwingMinDays = 5;
    /// <summary>
    /// Equal to SwingMinDays, so a swing's tracked days are counted beyond the five kept buckets.
    /// </summary>
    public const int MaxDays = 5;

    // The ceiling on any one count in a received share.
    private const int MaxCount = 999;

    /// <summary>The result buckets; a cleaned snapshot keeps the latest <see cref="MaxDays"/>, oldest first.</summary>
    public List<CubeResultDay> Days { get; set; } = new();

    /// <summary>True once <see cref="Days"/> are weekly buckets (files banked before daily counting);
    /// false once they are one trading day each.</summary>
    public bool Weekly { get; set; }

    public int Fired { get; set; }
    public int TrackedDays { get; set; }
    public string Since { get; set; } = "";
    public string Taken { get; set; } = "";
    public int Cascades { get; set; }
    public decimal? AvgMove { get; set; }

    [JsonIgnore]
    public int Hits => Days.Sum(d => d.Hits);
    [JsonIgnore]
    public int Misses => Days.Sum(d => d.Misses);
    [JsonIgnore]
    public int Expired => Days.Sum(d => d.Expired);
    [JsonIgnore]
    public int ActiveDays => Days.Count(d => d.Total > 0);
    /// <summary>
    /// Rounded to a whole percent; expired results are left out here but counted in WinRate, e.g. 6
    /// hits, 2 misses, 2 expired gives 75 and 60.
    /// </summary>
    [JsonIgnore]
    public decimal? HitRate => Hits + Misses == 0 ? null : Math.Round(Hits * 100m / (Hits + Misses), 0);
    [JsonIgnore]
    public decimal? WinRate => Hits + Misses + Expired == 0 ? null : Math.Round(Hits * 100m / (Hits + Misses + Expired), 0);
    [JsonIgnore]
    public bool Enough => ActiveDays >= MinDays;

    /// <summary>What a program of this kind must have tracked before a share of it is honest.</summary>
    public static int MinDaysFor(string kind) => kind == "swing" ? SwingMinDays : MinDays;

    /// <summary>The count that clears <see cref="MinDaysFor"/>: tracked days for a swing, fired days otherwise.</summary>
    public int DaysFor(string kind) => kind == "swing" ? TrackedDays : ActiveDays;

    /// <summary>
    /// A swing also needs one finished result; any other kind only needs days with results.
    /// </summary>
    public bool EnoughFor(string kind) => kind == "swing"
        ? TrackedDays >= SwingMinDays && Hits + Misses + Expired >= 1
        : ActiveDays >= MinDays;

    public string? NotEnoughReason(string kind)
    {
        if (EnoughFor(kind)) return null;
        return kind switch
        {
            "swing" => TrackedDays < SwingMinDays
                ? $"A swing cube needs {SwingMinDays} trading days of tracking before it can be shared ({TrackedDays} so far, counting today)."
                : "A swing cube needs at least one finished swing (HIT, MISS or EXP) before it can be shared.",
            "setup" => $"A setup needs results on at least {MinDays} trading days before it can be shared (this one has {ActiveDays}).",
            _ => $"A cube needs results on at least {MinDays} trading days before it can be shared (this one has {ActiveDays}).",
        };
    }

    /// <summary>A quality tag for the card ribbon — how the maker's OWN days read, never a claim about mine.</summary>
    [JsonIgnore]
    public string Tag
    {
        get
        {
            const int trustedDecided = 8, goodRate = 50, okRate = 30;
            // Below 8 decided results the rate is not graded at all, however high it is.
            if (Hits + Misses < trustedDecided) return "FEW";
            if (HitRate >= goodRate) return "GOOD";
            return HitRate >= okRate ? "OK" : "WEAK";
        }
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>Accept a received snapshot: small, bounded, dates and shape checked; null when unreadable.</summary>
    public static CubeResultsSnapshot? Read(string? json)
    {
        var s = (json ?? "").Trim();
        // The 4000-character limit and MaxDepth 4 bound work on a received snapshot before any
        // counts are read.
        if (s.Length == 0 || s.Length > 4000 || s[0] != '{') return null;
        try
        {
            return Clean(JsonSerializer.Deserialize<CubeResultsSnapshot>(s, Json));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>The <see cref="ToJson"/> form of an accepted snapshot, or null.</summary>
    public static string? Sanitize(string? json) => Read(json)?.ToJson();

    private static CubeResultsSnapshot? Clean(CubeResultsSnapshot? s)
    {
        if (s == null) return null;
        // Duplicate dates keep the first bucket; Ordinal order on yyyyMMdd is date order, and
        // TakeLast keeps the newest five.
        var days = (s.Days ?? new List<CubeResultDay>())
            .Where(d => d != null && d.Date is not null)
            .GroupBy(d => d.Day)
            .Select(g => g.First())            // one bucket per date, first wins
            .OrderBy(d => d.Day, StringComparer.Ordinal)
            .TakeLast(MaxDays)
            .Select(d => new CubeResultDay
            {
                Day = d.Day,
                Hits = Tally(d.Hits), Misses = Tally(d.Misses), Expired = Tally(d.Expired),
                UpHits = Tally(d.UpHits), UpMisses = Tally(d.UpMisses),
                DownHits = Tally(d.DownHits), DownMisses = Tally(d.DownMisses),
            })
            .ToList();
        // Every count is clamped and the day strings are rechecked, so nothing from the sender is
        // taken as is.
        return new CubeResultsSnapshot
        {
            Days = days,
            // Passed through as the seller wrote it.
            Weekly = s.Weekly,
            Fired = Math.Clamp(s.Fired, 0, 99999),
            TrackedDays = Math.Clamp(s.TrackedDays, 0, 9999),
            Since = Day(s.Since), Cascades = Math.Clamp(s.Cascades, 0, 9999),
            AvgMove = s.AvgMove == null ? null : Math.Round(Math.Clamp(s.AvgMove.Value, -50m, 50m), 2),
            Taken = Day(s.Taken),
        };
    }

    internal static int Tally(int n) => Math.Clamp(n, 0, MaxCount);
    /// <summary>
    /// Invalid text becomes an empty string rather than null, so Since and Taken are never null.
    /// </summary>
    internal static string Day(string? text) => DateOnly.TryParseExact(text ?? "", "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? text! : "";

    /// <summary>An unspecified program is as conservative as a convergence (the live default kind).</summary>
    public string? NotEnoughReason() => NotEnoughReason("convergence");

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        // Nulls are omitted; the depth of a received payload is capped.
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 4,
    };
}
