using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace JalteTo.Core.Crypto;

/// <summary>Tab settings, stored as crypto.json.</summary>
public sealed class CryptoSettings
{
    public const string FileName = "crypto.json";

    /// <summary>
    /// camelCase names mean the file's keys differ from the property names; changing this policy
    /// makes old files load as defaults.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// These string constants are the stored values; comparisons against them ignore case, so any
    /// other value falls back as each method decides.
    /// </summary>
    public const string OrderStocks = "stocks";
    public const string OrderCrypto = "crypto";
    public const string OrderAuto = "auto";
    public const string DayUtc = "utc";
    public const string DayEt = "et";
    public const string HoursAlways = "always";
    public const string HoursCustom = "custom";
    public const string OffKeep = "keep";
    public const string OffPause = "pause";

    public List<string> Coins { get; set; } = new();
    public bool Enabled { get; set; } = true;
    public int PollSeconds { get; set; } = 60;
    public bool BackupOnStall { get; set; } = true;

    public string DayStart { get; set; } = DayUtc;

    // Working hours.
    public string HoursMode { get; set; } = HoursAlways;
    /// <summary>
    /// Days is stored by the short keys in DayKeys, Monday first; Key maps DayOfWeek onto the same
    /// order.
    /// </summary>
    public List<string> Days { get; set; } = DayKeys.ToList();
    public string Start { get; set; } = "08:00";
    public string Stop { get; set; } = "23:00";
    public string OffHours { get; set; } = OffKeep;

    /// <summary>Which section goes on top.</summary>
    public string BoardOrder { get; set; } = OrderStocks;
    public bool AutoBuild { get; set; } = true;

    // Section collapse states persist.
    public bool CryptoCollapsed { get; set; }
    public bool StocksCollapsed { get; set; }
    public bool NewCollapsed { get; set; }

    /// <summary>
    /// Zero or negative means unset and becomes 60; anything else is held to 30–600, so 5 gives 30
    /// and 900 gives 600.
    /// </summary>
    public static int ClampPoll(int seconds) => Math.Clamp(seconds <= 0 ? 60 : seconds, 30, 600);

    /// Coins that actually poll — empty when turned off. Code that maps coins to series
    /// should ask this rather than read Coins, so Enabled is never checked twice.
    public IReadOnlyList<string> ActiveCoins() => Enabled ? NormalizedCoins() : Array.Empty<string>();

    // Canonicalising lookup: any recognized id or alias → canonical symbol (case-insensitive).
    public IReadOnlyList<string> NormalizedCoins() =>
        Coins.Select(CryptoAsset.Normalize).Where(c => c != null).Select(c => c!)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, FileName);

    public static CryptoSettings Load(string dataRoot)
    {
        // With no data root there is nowhere to read, so defaults are returned without touching
        // the disk.
        if (string.IsNullOrWhiteSpace(dataRoot)) return new CryptoSettings();
        try
        {
            var path = FilePath(dataRoot);
            var s = File.Exists(path)
                ? JsonSerializer.Deserialize<CryptoSettings>(File.ReadAllText(path), Json) ?? new CryptoSettings()
                : new CryptoSettings();
            // Loaded values are normalized and clamped here so callers never see unknown coins,
            // duplicates or an out-of-range poll.
            s.Coins = s.NormalizedCoins().ToList();
            s.PollSeconds = ClampPoll(s.PollSeconds);
            // A file with "days": null would leave Days null; this restores the full week.
            s.Days ??= DayKeys.ToList();
            return s;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new CryptoSettings();
        }
    }

    public void Save(string dataRoot)
    {
        // Save applies the same normalizing as Load so the file and the object in memory agree.
        Coins = NormalizedCoins().ToList();
        PollSeconds = ClampPoll(PollSeconds);
        Directory.CreateDirectory(dataRoot);
        File.WriteAllText(FilePath(dataRoot), JsonSerializer.Serialize(this, Json));
    }

    /// For the dirty-check: copy, edit, compare.
    public CryptoSettings Clone() =>
        JsonSerializer.Deserialize<CryptoSettings>(JsonSerializer.Serialize(this, Json), Json)!;

    // ----- The clock.

    public static readonly string[] DayKeys = { "mon", "tue", "wed", "thu", "fri", "sat", "sun" };

    /// <summary>
    /// Only 24-hour "HH:mm" is accepted; "8:00", "8am" or blank use the fallback.
    /// </summary>
    private static TimeOnly ParseTime(string? text, TimeOnly fallback) =>
        TimeOnly.TryParseExact((text ?? "").Trim(), "HH:mm", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var t) ? t : fallback;

    public TimeOnly StartTime => ParseTime(Start, new TimeOnly(8, 0));
    public TimeOnly StopTime => ParseTime(Stop, new TimeOnly(23, 0));

    /// <summary>
    /// DayOfWeek counts Sunday as 0; shifting by 6 mod 7 puts Monday at 0, e.g. Sunday (0) → 6 →
    /// "sun".
    /// </summary>
    private static string Key(DayOfWeek d) => DayKeys[((int)d + 6) % 7];

    /// Inside the window right now. Always = yes. Crosses midnight if stop is earlier than start.
    public bool InHours(DateTimeOffset easternNow)
    {
        // Any mode other than custom, including unknown text, counts as always inside hours.
        if (!string.Equals(HoursMode, HoursCustom, StringComparison.OrdinalIgnoreCase)) return true;

        var days = new HashSet<string>(Days ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        // The time of day is taken as given, so the caller must already pass Eastern time.
        var now = TimeOnly.FromTimeSpan(easternNow.TimeOfDay);
        var start = StartTime;
        var stop = StopTime;
        var today = Key(easternNow.DayOfWeek);

        // start == stop reads as the whole day.
        if (start == stop) return days.Contains(today);

        // Normal window: start inclusive, stop exclusive, so 08:00–23:00 is out at 23:00 sharp.
        if (start < stop) return days.Contains(today) && now >= start && now < stop;

        // crosses midnight: Mon 11 pm – 2 am is one window, not two.
        // after start tonight counts under today; before stop in the morning counts under yesterday.
        if (days.Contains(today) && now >= start) return true;

        // Example: Mon 23:00–02:00 with only "mon" chosen; at Tue 01:30 yesterday is Mon and 01:30
        // < 02:00, so inside.
        var yesterday = Key(easternNow.AddDays(-1).DayOfWeek);
        return days.Contains(yesterday) && now < stop;
    }

    /// The next start of the window, or null when hours are not custom or no day is chosen.
    public DateTimeOffset? NextStart(DateTimeOffset easternNow)
    {
        if (!string.Equals(HoursMode, HoursCustom, StringComparison.OrdinalIgnoreCase)) return null;
        if (Days == null || Days.Count == 0) return null;

        var start = StartTime;
        // Eight days (today plus seven) covers today's start already having passed when today is
        // the only chosen day.
        for (var i = 0; i <= 7; i++)
        {
            var date = easternNow.Date.AddDays(i);
            // The caller's offset is reused for every day, so a DST change in between is not
            // reflected in the result.
            var at = new DateTimeOffset(date + start.ToTimeSpan(), easternNow.Offset);
            // A start exactly equal to now counts as passed.
            if (at <= easternNow) continue; // passed today — walk forward
            if (Days.Contains(Key(date.DayOfWeek), StringComparer.OrdinalIgnoreCase)) return at;
        }
        return null;
    }

    /// May the engine poll right now: always when inside hours, and outside only if Off = keep stats.
    public bool MayPoll(DateTimeOffset easternNow) =>
        InHours(easternNow) || !string.Equals(OffHours, OffPause, StringComparison.OrdinalIgnoreCase);

    /// When today begins — midnight in the chosen clock, with that clock's offset,
    /// so the comparison to "now" is a plain time compare.
    public DateTimeOffset DayStartAt(DateTimeOffset now)
    {
        // Any DayStart other than "et" is treated as UTC.
        if (string.Equals(DayStart, DayEt, StringComparison.OrdinalIgnoreCase))
        {
            var et = Eastern();
            var local = TimeZoneInfo.ConvertTime(now, et);
            var midnight = local.Date;
            // The offset is looked up for midnight itself, so on a DST change day the result uses
            // that midnight's offset.
            return new DateTimeOffset(midnight, et.GetUtcOffset(midnight));
        }

        return new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
    }

    public string DayLabel =>
        string.Equals(DayStart, DayEt, StringComparison.OrdinalIgnoreCase) ? "00:00 ET" : "00:00 UTC";

    /// Which section goes first this paint. Auto defers to the clock — stocks while the stock
    /// market is open, crypto after hours.
    public string TopSection(bool stockMarketOpen)
    {
        // Unknown BoardOrder values fall back to stocks first.
        if (string.Equals(BoardOrder, OrderCrypto, StringComparison.OrdinalIgnoreCase)) return OrderCrypto;
        if (!string.Equals(BoardOrder, OrderAuto, StringComparison.OrdinalIgnoreCase)) return OrderStocks;
        return stockMarketOpen ? OrderStocks : OrderCrypto;
    }

    /// "Weekdays 8:00 AM – 10:00 PM", or "Around the clock".
    public string HoursLabel()
    {
        if (!string.Equals(HoursMode, HoursCustom, StringComparison.OrdinalIgnoreCase)) return "Around the clock";

        // Iterating DayKeys rather than Days gives a Monday-first order and drops unknown keys;
        // Days must not be null here.
        var days = DayKeys.Where(d => Days.Contains(d, StringComparer.OrdinalIgnoreCase)).ToList();
        var name = days.Count == 7 ? "Every day"
            : days.SequenceEqual(DayKeys.Take(5)) ? "Weekdays"
            : string.Join(" ", days.Select(d => char.ToUpperInvariant(d[0]) + d[1..]));

        static string Clock(TimeOnly t) => t.ToString("h:mm tt", CultureInfo.InvariantCulture);
        return $"{name} {Clock(StartTime)} – {Clock(StopTime)}";
    }

    private static TimeZoneInfo Eastern()
    {
        // The Windows zone id is tried first; on systems that only know IANA ids the lookup throws
        // and the IANA name is used.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); }
    }
}
