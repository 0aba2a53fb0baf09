using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace JalteTo.Core.Market;

/// <summary>
/// A company's fundamentals are whole-day news: sector, industry and market cap do not
/// change between a morning and an afternoon, so fetching them per run would spend the
/// account's calls to answer the same question. One JSON file beside the commentary
/// reports, refreshed after <see cref="StaleAfterDays"/> — five days of age is
/// invisible in a depth panel.
/// </summary>
public sealed class CompanyProfileCache
{
    /// <summary>
    /// Ages are compared in fractional days, so a profile fetched 4.9 days ago is still fresh and
    /// one fetched exactly five days ago is not.
    /// </summary>
    public const double StaleAfterDays = 5;

    /// <summary>
    /// Lookups ignore case, so "aapl" and "AAPL" share one entry.
    /// </summary>
    public Dictionary<string, CompanyProfile> Profiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public static string PathFor(string commentaryFolder) =>
        Path.Combine(commentaryFolder, "profiles.json");

    public static CompanyProfileCache Load(string commentaryFolder)
    {
        try
        {
            string path = PathFor(commentaryFolder);
            CompanyProfileCache? loaded = File.Exists(path)
                ? JsonSerializer.Deserialize<CompanyProfileCache>(File.ReadAllText(path))
                : null;
            // The loaded dictionary is copied because deserialisation does not keep the
            // case-insensitive comparer; a missing "Profiles" property gives an empty map instead
            // of null.
            var outCache = loaded is not null
                ? new CompanyProfileCache
                {
                    Profiles = new Dictionary<string, CompanyProfile>(
                        loaded.Profiles ?? new Dictionary<string, CompanyProfile>(), StringComparer.OrdinalIgnoreCase),
                }
                : new CompanyProfileCache();
            return outCache;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new CompanyProfileCache();
        }
    }

    /// <summary>
    /// Unlike Load, a failure while writing is not caught here and reaches the caller.
    /// </summary>
    public void Save(string commentaryFolder)
    {
        Directory.CreateDirectory(commentaryFolder);
        File.WriteAllText(PathFor(commentaryFolder),
            JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The cached profile for <paramref name="symbol"/> when it is still fresh, else null.</summary>
    public CompanyProfile? Fresh(string symbol, DateTimeOffset now) =>
        Profiles.TryGetValue(symbol, out CompanyProfile? p) && (now - p.Fetched).TotalDays < StaleAfterDays
            ? p
            : null;
}
