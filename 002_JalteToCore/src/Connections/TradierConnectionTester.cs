/*
 * Checks a Tradier token by fetching one AAPL quote and reducing the outcome to a
 * ConnectionTestResult. TestAsync sends the trimmed token as a Bearer header and asks for JSON. It
 * maps a rejected token, any other error status, a missing last price, a timeout and a transport
 * error to separate failures. TryReadLast walks quotes.quote in the body, which may hold either an
 * object or an array. The HttpClient comes from the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace JalteTo.Core.Connections;

public sealed class TradierConnectionTester
{
    public const string BaseUrl = "https://api.tradier.com/v1";
    public const string QuoteUrl = BaseUrl + "/markets/quotes?symbols=AAPL&greeks=false";

    private readonly HttpClient _http;
    public TradierConnectionTester(HttpClient http) => _http = http;

    public async Task<ConnectionTestResult> TestAsync(string token, CancellationToken cancellationToken = default)
    {
        // A blank token returns before any request is built.
        if (string.IsNullOrWhiteSpace(token))
            return ConnectionTestResult.Fail("Enter a Tradier token first.");

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, QuoteUrl);
            // TryAddWithoutValidation adds the header without the typed header parser checking its
            // format.
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token.Trim());
            // Asks for JSON explicitly, since TryReadLast parses the body only as JSON.
            request.Headers.TryAddWithoutValidation("Accept", "application/json");

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

            // Auth failures are tested before the general status check, so they get a message that
            // points at the token.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return ConnectionTestResult.Fail("Tradier rejected the token (unauthorized).");
            if (!response.IsSuccessStatusCode)
                return ConnectionTestResult.Fail($"Tradier returned HTTP {(int)response.StatusCode}.");

            // A successful status alone is not enough; the body must also hold a positive last
            // price.
            if (!TryReadLast(body, out var last))
                return ConnectionTestResult.Fail("Tradier responded but no last price was found. Check the token.");

            return ConnectionTestResult.Ok($"Connected. AAPL last ${last:0.00}");
        }
        catch (TaskCanceledException)
        {
            // A caller cancelling the token lands here too and is reported as a timeout.
            return ConnectionTestResult.Fail("Tradier request timed out.");
        }
        catch (HttpRequestException)
        {
            return ConnectionTestResult.Fail("Could not reach Tradier.");
        }
    }

    /// <summary>
    /// Expects a body like {"quotes":{"quote":{"last":189.5}}}. A missing quotes or quote property,
    /// an empty array or non-JSON text all return false with last set to 0.
    /// </summary>
    public static bool TryReadLast(string json, out decimal last)
    {
        last = 0m;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("quotes", out var quotes)) return false;
            if (!quotes.TryGetProperty("quote", out var quote)) return false;
            // The quote property may hold one object or an array, and only the first element of an
            // array is read.
            if (quote.ValueKind == JsonValueKind.Array)
            {
                if (quote.GetArrayLength() == 0) return false;
                quote = quote[0];
            }

            if (quote.ValueKind != JsonValueKind.Object) return false;
            // A last price of zero or less is treated as missing.
            if (quote.TryGetProperty("last", out var l) && l.TryGetDecimal(out last) && last > 0m)
                return true;
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
