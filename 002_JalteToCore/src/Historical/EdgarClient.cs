using System.Text.Json;

namespace JalteTo.Core.Historical;

/// <summary>
/// SEC EDGAR client with an on-disk cache. Every request goes through <see cref="EdgarThrottle"/>
/// with a caller-supplied User-Agent.
/// </summary>
public sealed class EdgarClient
{
    /// <summary>Cached mappings and filings are reused on a weekly horizon.</summary>
    public static readonly TimeSpan CacheTtl = TimeSpan.FromDays(7);

    public const string TickerMapUrl = "https://www.sec.gov/files/company_tickers.json";

    private readonly HttpClient _http;
    private readonly string _cacheDir;
    private readonly string _userAgent;
    private Dictionary<string, string>? _ciks;

    public EdgarClient(HttpClient http, string dataRoot, string userAgent)
    {
        _http = http;
        // The agent string is stored as given after trimming; the constructor does not enforce
        // RequireUserAgent.
        _userAgent = userAgent?.Trim() ?? "";
        _cacheDir = Path.Combine(dataRoot, "cache", "edgar");
        // Created up front so that later cache writes do not fail on a missing folder.
        Directory.CreateDirectory(_cacheDir);
    }

    /// <summary>Number of network round trips made by this client.</summary>
    public int HttpCalls { get; private set; }

    /// <summary>
    /// EDGAR rejects anonymous traffic, so the account email is the mandatory identity of every
    /// request. Rejected loudly when missing.
    /// </summary>
    public static string RequireUserAgent(string accountEmail)
    {
        var trimmed = accountEmail?.Trim() ?? "";
        // Requires an '@' so the identity at least has the shape of an email address.
        if (trimmed.Length == 0 || !trimmed.Contains('@'))
        {
            throw new InvalidOperationException("sec_user_agent_required");
        }

        return $"JalteTo {trimmed}";
    }

    public static string FactsUrl(string cik) => $"https://data.sec.gov/api/xbrl/companyfacts/CIK{PadCik(cik)}.json";

    public static string SubmissionsUrl(string cik) => $"https://data.sec.gov/submissions/CIK{PadCik(cik)}.json";

    public static string PadCik(string cik)
    {
        // Non-digits are dropped before padding, so "320193" becomes "0000320193", the 10-digit
        // form used in the facts and submissions URLs.
        var digits = new string(cik.Where(char.IsDigit).ToArray());
        return digits.PadLeft(10, '0');
    }

    /// <summary>The SEC's ticker→CIK map, cached on disk.</summary>
    public async Task EnsureTickerMapAsync(CancellationToken cancellationToken)
    {
        // The map is loaded at most once per instance; after that the memory copy is used even
        // once the disk cache ages past the TTL.
        if (_ciks is not null)
        {
            return;
        }

        var path = Path.Combine(_cacheDir, "company_tickers.json");
        string json;
        if (IsFresh(path))
        {
            json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            json = await GetAsync(TickerMapUrl, cancellationToken).ConfigureAwait(false);
            // The file write refreshes its timestamp, which IsFresh uses to start the next 7-day
            // window.
            await File.WriteAllTextAsync(path, json, cancellationToken).ConfigureAwait(false);
        }

        _ciks = ParseTickerMap(json);
    }

    /// <summary>Null when the ticker has no CIK — fund shares, ADRs without filings, delisted names.</summary>
    public async Task<string?> TryCikAsync(string ticker, CancellationToken cancellationToken)
    {
        await EnsureTickerMapAsync(cancellationToken).ConfigureAwait(false);
        // Lookup keys are trimmed and upper-cased to match how ParseTickerMap stores tickers.
        return _ciks is not null && _ciks.TryGetValue(ticker.Trim().ToUpperInvariant(), out var cik) ? cik : null;
    }

    /// <summary>
    /// One call per symbol: the company facts document for the ticker's CIK, cached on disk.
    /// </summary>
    public async Task<string?> FetchFactsAsync(string ticker, CancellationToken cancellationToken, bool force = false)
    {
        var cik = await TryCikAsync(ticker, cancellationToken).ConfigureAwait(false);
        if (cik is null)
        {
            // An unknown ticker throws here, unlike TryCikAsync, which returns null.
            throw new InvalidOperationException("no_cik");
        }

        var path = Path.Combine(_cacheDir, cik + ".json");
        // Setting force skips the cache read but still overwrites the cached file with the new
        // response.
        if (!force && IsFresh(path))
        {
            return await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        }

        var json = await GetAsync(FactsUrl(cik), cancellationToken).ConfigureAwait(false);
        await File.WriteAllTextAsync(path, json, cancellationToken).ConfigureAwait(false);
        return json;
    }

    /// <summary>
    /// The SEC's primary Standard Industrial Classification code for a registrant, cached on disk.
    /// Null when the submissions record carries no SIC.
    /// </summary>
    public async Task<int?> FetchSicAsync(string cik, CancellationToken cancellationToken, bool force = false)
    {
        var path = Path.Combine(_cacheDir, cik + ".sub.json");
        string json;
        if (!force && IsFresh(path))
        {
            json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            try
            {
                json = await GetAsync(SubmissionsUrl(cik), cancellationToken).ConfigureAwait(false);
                await File.WriteAllTextAsync(path, json, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // No submissions record — delisted, or an entity EDGAR no longer serves.
                return null;
            }
        }

        try
        {
            using var doc = JsonDocument.Parse(json);
            // The SIC may be given as a number or as a numeric string; both forms are accepted.
            if (doc.RootElement.TryGetProperty("sic", out var sicElement))
            {
                if (sicElement.ValueKind == JsonValueKind.Number && sicElement.TryGetInt32(out var numeric))
                {
                    return numeric;
                }

                if (sicElement.ValueKind == JsonValueKind.String
                    && int.TryParse(sicElement.GetString(), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                {
                    return parsed;
                }
            }
        }
        catch (JsonException)
        {
            // Unparseable cache entries are treated as missing.
        }

        return null;
    }

    public static Dictionary<string, string> ParseTickerMap(string json)
    {
        // A later entry with the same ticker overwrites an earlier one.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var doc = JsonDocument.Parse(json);
        foreach (var property in doc.RootElement.EnumerateObject())
        {
            var node = property.Value;
            if (node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var ticker = node.TryGetProperty("ticker", out var tickerProp) ? tickerProp.GetString() : null;
            if (string.IsNullOrWhiteSpace(ticker))
            {
                continue;
            }

            string? cikRaw = null;
            if (node.TryGetProperty("cik_str", out var cikProp))
            {
                // A numeric CIK is taken from its raw JSON text; PadCik then keeps only its
                // digits.
                cikRaw = cikProp.ValueKind == JsonValueKind.Number
                    ? cikProp.GetRawText()
                    : cikProp.GetString();
            }

            if (string.IsNullOrWhiteSpace(cikRaw))
            {
                continue;
            }

            map[ticker.Trim().ToUpperInvariant()] = PadCik(cikRaw);
        }

        return map;
    }

    private async Task<string> GetAsync(string url, CancellationToken cancellationToken)
    {
        // Counted before the request, so failed calls are included too.
        HttpCalls++;
        return await EdgarThrottle.GetStringAsync(_http, url, _userAgent, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Freshness is judged by the file's last write time, not by anything inside the file.
    /// </summary>
    private static bool IsFresh(string path) => File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < CacheTtl;
}
