/*
 * Checks an FMP API key by requesting one AAPL quote and reducing the outcome to a
 * ConnectionTestResult. TestAsync sends the trimmed, escaped key as a query parameter. It gives
 * separate failure messages for a rejected key, any other error status, a body without a price, a
 * timeout and a transport error. TryReadPrice does the parsing and is public and static, so it can
 * be called without making a request. The HttpClient comes from the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTo.Core.Connections;

public sealed class FmpConnectionTester
{
    public const string QuoteUrl = "https://financialmodelingprep.com/stable/quote?symbol=AAPL";

    private readonly HttpClient _http;
    public FmpConnectionTester(HttpClient http) => _http = http;

    public async Task<ConnectionTestResult> TestAsync(string apiKey, CancellationToken cancellationToken = default)
    {
        // A blank key returns at once, without a request.
        if (string.IsNullOrWhiteSpace(apiKey))
            return ConnectionTestResult.Fail("Enter an FMP API key first.");

        try
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                QuoteUrl + "&apikey=" + Uri.EscapeDataString(apiKey.Trim()));
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // 401 and 403 are checked before the general non-success test, so a bad key gets its
            // own message instead of a bare status code.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return ConnectionTestResult.Fail("FMP rejected the key (unauthorized).");
            if (!response.IsSuccessStatusCode)
                return ConnectionTestResult.Fail($"FMP returned HTTP {(int)response.StatusCode}.");

            if (!TryReadPrice(body, out var price))
                return ConnectionTestResult.Fail("FMP responded but no quote price was found. Check the key.");

            // The price is formatted to two decimals, so 189.456 shows as "189.46".
            return ConnectionTestResult.Ok($"Connected. AAPL last ${price:0.00}");
        }
        catch (TaskCanceledException)
        {
            // Cancellation from the caller's token also arrives as TaskCanceledException, so it
            // too is reported as a timeout.
            return ConnectionTestResult.Fail("FMP request timed out.");
        }
        catch (HttpRequestException)
        {
            return ConnectionTestResult.Fail("Could not reach Financial Modeling Prep.");
        }
    }

    /// <summary>
    /// Takes either a single quote object or an array whose first element is the quote. For
    /// example, [{"price":189.5}] gives true with 189.5, while [] or a non-JSON body gives false.
    /// </summary>
    public static bool TryReadPrice(string json, out decimal price)
    {
        price = 0m;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var quote = root;
            if (root.ValueKind == JsonValueKind.Array)
            {
                if (root.GetArrayLength() == 0) return false;
                quote = root[0];
            }

            if (quote.ValueKind != JsonValueKind.Object) return false;
            // A price of zero or less counts as not found, so a zeroed reply does not pass as a
            // working connection.
            if (quote.TryGetProperty("price", out var p) && p.TryGetDecimal(out price) && price > 0m)
                return true;
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
