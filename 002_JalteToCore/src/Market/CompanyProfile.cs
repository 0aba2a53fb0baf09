using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Market;

/// <summary>
/// One company's fundamentals, as FMP's profile endpoint describes it — the
/// classification, the people, the scale, and where the stock has been trading over
/// the last year. <c>YearLow</c>/<c>YearHigh</c> parse out of FMP's "low-high" range
/// string; every numeric field is nullable, because the endpoint doesn't always
/// answer every field. <c>Fetched</c> dates the cached copy.
/// </summary>
public sealed record CompanyProfile(
    string Symbol, string Name, string Exchange,
    string Sector, string Industry, string Ceo, int? Employees, decimal? MarketCap,
    decimal? YearLow, decimal? YearHigh, decimal? AvgVolume,
    string Description, string Country, DateTimeOffset Fetched);

/// <summary>
/// Reading FMP's profile answer. Deliberately forgiving: FMP renamed these fields
/// between its API generations (<c>companyName</c>/<c>name</c>,
/// <c>mktCap</c>/<c>marketCap</c>, <c>exchangeShortName</c>…), so every field is read
/// by trying each plausible name rather than betting on one spelling, and a missing
/// field becomes null rather than an exception.
/// </summary>
public static class CompanyProfiles
{
    public static CompanyProfile? ReadFmp(string json, DateTimeOffset now)
    {
        // Only malformed JSON is turned into null here; any other exception from the body still
        // propagates to the caller.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);

            // FMP's stable endpoint answers an array; tolerate a bare object too.
            JsonElement root = doc.RootElement.ValueKind == JsonValueKind.Array
                ? doc.RootElement.EnumerateArray().FirstOrDefault()
                : doc.RootElement;
            // An empty array yields a default element whose kind is Undefined, so it lands here
            // along with scalars and nulls.
            if (root.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            string Str(params string[] names)
            {
                foreach (string n in names)
                {
                    // A blank or whitespace-only value is skipped so the next candidate name gets
                    // a chance; if every name fails the result is the empty string, never null.
                    if (root.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(v.GetString()))
                    {
                        return v.GetString()!.Trim();
                    }
                }
                return "";
            }
            decimal? Num(params string[] names)
            {
                foreach (string n in names)
                {
                    if (!root.TryGetProperty(n, out JsonElement v))
                    {
                        continue;
                    }
                    // TryGetDecimal fails for numbers beyond decimal's range, and the loop then
                    // moves on to the next name instead of throwing.
                    if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out decimal d))
                    {
                        return d;
                    }
                    // Some answers carry numbers as strings; NumberStyles.Number allows thousands
                    // separators, so "1,234.5" parses as 1234.5.
                    if (v.ValueKind == JsonValueKind.String
                        && decimal.TryParse(v.GetString(), System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out decimal parsed))
                    {
                        return parsed;
                    }
                }
                return null;
            }

            string symbol = Str("symbol");
            // Without a symbol the profile cannot be keyed in the cache, so the whole answer
            // counts as unusable.
            if (symbol.Length == 0)
            {
                return null;
            }

            // "52 weeks" range as FMP reports it: "196.90-260.10" (sometimes with a space).
            decimal? yrLow = null, yrHigh = null;
            // The pattern has no minus sign of its own, so a negative bound never matches and both
            // ends stay null.
            System.Text.RegularExpressions.Match range = System.Text.RegularExpressions.Regex.Match(
                Str("range"), @"^\s*([0-9.]+)\s*-\s*([0-9.]+)\s*$");
            if (range.Success)
            {
                // The pattern accepts strings like "1.2.3" that decimal.Parse rejects with a
                // FormatException, which the JsonException handler below does not catch.
                yrLow = decimal.Parse(range.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                yrHigh = decimal.Parse(range.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            }

            // Employees is read as a decimal and narrowed only when strictly between 0 and
            // int.MaxValue; zero, negatives and oversized counts become null instead of
            // overflowing the cast.
            decimal? employees = Num("fullTimeEmployees");
            return new CompanyProfile(
                Symbol: symbol.ToUpperInvariant(),
                Name: Str("companyName", "name"),
                Exchange: Str("exchange", "exchangeShortName", "exchangeFullName"),
                Sector: Str("sector"),
                Industry: Str("industry"),
                Ceo: Str("ceo"),
                Employees: employees is > 0 and < int.MaxValue ? (int)employees.Value : null,
                MarketCap: Num("marketCap", "mktCap"),
                YearLow: yrLow,
                YearHigh: yrHigh,
                AvgVolume: Num("averageVolume", "volAvg"),
                Description: Str("description"),
                Country: Str("country"),
                Fetched: now);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Ends on a sentence boundary no further in than <paramref name="max"/> — whole
    /// sentences are kept while they fit. When that leaves less than 60 characters, the
    /// text is cut at a word boundary with "…", which at least says so.
    /// </summary>
    public static string ShortDescription(string? description, int max = 230)
    {
        string flat = System.Text.RegularExpressions.Regex.Replace(description ?? "", @"\s+", " ").Trim();
        // Text that already fits is returned whitespace-collapsed but otherwise untouched.
        if (flat.Length <= max)
        {
            return flat;
        }

        // Trailing text without closing punctuation is not a sentence here and is never kept, even
        // when it would fit.
        var sentences = System.Text.RegularExpressions.Regex
            .Matches(flat, @"(?:[^.!?]|[.!?](?!\s|$))+[.!?]+(\s|$)").Cast<System.Text.RegularExpressions.Match>()
            .Select(x => x.Value.Trim()).ToList();

        string kept = "";
        foreach (string s in sentences)
        {
            // Sentences are taken strictly in order, and the first one that does not fit ends the
            // loop even if a shorter one follows.
            if ((kept + " " + s).Trim().Length > max)
            {
                break;
            }
            kept = (kept + " " + s).Trim();
        }
        // A kept result under 60 characters would read as a stub, so the word cut below takes
        // over.
        if (kept.Length >= 60)
        {
            return kept;
        }

        string cut = flat[..max];
        int space = cut.LastIndexOf(' ');
        // The cut falls back to a hard cut at max when the last space is at or before index 40, so
        // one long word still gets truncated; with the ellipsis the result can be one character
        // over max.
        return (space > 40 ? cut[..space] : cut).TrimEnd(',', ';', ' ') + "…";
    }

    /// <summary>
    /// The name as a person would say it. FMP's <c>companyName</c> is the legal
    /// registered name — "NVIDIA Corp", "NIKE Inc", "Advanced Micro Devices, Inc." —
    /// which is what a prospectus opens with, and not how anything else
    /// refers to the company.
    /// <para>One step at a time, each only where it's safe: drop trailing legal
    /// suffixes and a trailing "(The)"; then sentence-case each word of five or more
    /// characters that arrived all capitals. Mixed-case words are left alone —
    /// "McDonald's Corp" becomes "McDonald's", not "Mcdonald's". A name that strips
    /// to nothing keeps the full one rather than going blank.</para>
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex LegalTail = new(
        @"(,?\s+(Inc\.?|Incorporated|Corp\.?|Corporation|Co\.|Ltd\.?|Limited|plc|PLC|N\.V\.|S\.A\.|AG|SE|L\.P\.|LP|Holdings?|Class [A-C]|Common Stock|Ordinary Shares|ADR|\(The\)))+\s*$",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static string ShortName(string? full)
    {
        string original = (full ?? "").Trim();
        if (original.Length == 0)
        {
            return "";
        }
        // Repeated suffixes are stripped as a chain: "Foo Holdings, Inc." loses both "Holdings"
        // and ", Inc.".
        string name = LegalTail.Replace(original, "").Trim().TrimEnd(',').Trim();
        if (name.Length == 0)
        {
            name = original;
        }

        string[] words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<string> cased = words.Select(w =>
            w.Length >= 5 && w.All(c => !char.IsLetter(c) || char.IsUpper(c))
            && w.Any(char.IsLetter)
                ? char.ToUpperInvariant(w[0]) + w[1..].ToLowerInvariant()
                : w);
        return string.Join(' ', cased);
    }

    /// <summary>
    /// Market capitalisation in words — 4.1 trillion, 87 billion, 412 million — with one
    /// decimal below ten of the unit and none above, where more precision is noise anyway.
    /// Empty when unknown, because a hedged number still isn't a useful one.
    /// </summary>
    public static string Size(decimal? v)
    {
        if (v is null or <= 0)
        {
            return "";
        }
        decimal x = v.Value;
        // Values at or above 10 of a unit print with no decimal: 4.1e12 gives "4.1 trillion", 87e9
        // gives "87 billion", and anything under a billion is whole millions, so 400,000 prints "0
        // million".
        return x >= 1_000_000_000_000m
            ? (x / 1_000_000_000_000m).ToString(x >= 10_000_000_000_000m ? "0" : "0.0",
                System.Globalization.CultureInfo.InvariantCulture) + " trillion"
            : x >= 1_000_000_000m
                ? (x / 1_000_000_000m).ToString(x >= 10_000_000_000m ? "0" : "0.0",
                    System.Globalization.CultureInfo.InvariantCulture) + " billion"
                : (x / 1_000_000m).ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                    + " million";
    }

    /// <summary>
    /// Where <paramref name="last"/> sits in the trailing 52-week range, 0–100 — the
    /// one number there is here that says something a price column doesn't. Null when
    /// the range is absent or degenerate.
    /// </summary>
    public static int? RangePosition(CompanyProfile p, decimal? last)
    {
        if (last is null || p.YearLow is null || p.YearHigh is null || p.YearHigh <= p.YearLow)
        {
            return null;
        }
        // Prices outside the range clamp to the ends: low 92.40, high 188.90, last 140 gives
        // 0.493, which rounds to 49.
        return (int)Math.Round(
            Math.Clamp((last.Value - p.YearLow.Value) / (p.YearHigh.Value - p.YearLow.Value), 0, 1) * 100);
    }

    /// <summary>
    /// No plan, no network: made-up fundamentals for the five-minute test, the same as
    /// every other panel's demo data — a user without a plan should still see
    /// what the depth sheet looks like.
    /// </summary>
    public static CompanyProfile Demo(string ticker, string name, DateTimeOffset now) =>
        new(
            Symbol: ticker,
            Name: string.IsNullOrWhiteSpace(name) ? ticker : name,
            Exchange: "NASDAQ",
            Sector: "Technology",
            Industry: "Semiconductors",
            Ceo: "Jane Doe",
            Employees: 26_000,
            MarketCap: 412_000_000_000m,
            YearLow: 92.40m,
            YearHigh: 188.90m,
            AvgVolume: 41_000_000,
            Description:
                "A made-up company for the 5-minute test. It designs chips for data centers, "
                + "gaming and cars, and sells software that runs on them.",
            Country: "US",
            Fetched: now);
}
