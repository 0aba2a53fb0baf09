using System.Net;

namespace JalteTo.Core.Historical;

/// <summary>
/// Spaces requests to one host out to a minimum gap, shared by every caller in the process, and
/// waits and retries once on HTTP 429. Non-success answers throw <see cref="InvalidOperationException"/>
/// with the status and the URL (FMP keys masked).
/// </summary>
internal sealed class RequestThrottle(TimeSpan gap)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private DateTime _next = DateTime.MinValue;

    public async Task<string> GetStringAsync(HttpClient http, Func<HttpRequestMessage> request, string shownUrl, CancellationToken ct)
    {
        for (int attempt = 0; ; attempt++)
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var wait = _next - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, ct).ConfigureAwait(false);
                _next = DateTime.UtcNow + gap;
            }
            finally { _gate.Release(); }

            using var response = await http.SendAsync(request(), ct).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.TooManyRequests && attempt == 0)
            {
                await Task.Delay(response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
                continue;
            }
            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("HTTP " + (int)response.StatusCode + " for " + shownUrl);
            return body;
        }
    }
}

/// <summary>FMP calls, at most about five a second across the app.</summary>
public static class FmpThrottle
{
    private static readonly RequestThrottle Throttle = new(TimeSpan.FromMilliseconds(200));

    public static bool IsFmpUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Host.EndsWith("financialmodelingprep.com", StringComparison.OrdinalIgnoreCase);

    public static Task<string> GetStringAsync(HttpClient http, string url, CancellationToken cancellationToken) =>
        Throttle.GetStringAsync(http, () => new HttpRequestMessage(HttpMethod.Get, url),
            System.Text.RegularExpressions.Regex.Replace(url, "apikey=[^&]*", "apikey=***"), cancellationToken);
}

/// <summary>SEC EDGAR calls: under the SEC's ten requests a second, each with the account User-Agent.</summary>
public static class EdgarThrottle
{
    private static readonly RequestThrottle Throttle = new(TimeSpan.FromMilliseconds(125));

    public static Task<string> GetStringAsync(HttpClient http, string url, string userAgent, CancellationToken cancellationToken) =>
        Throttle.GetStringAsync(http, () =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.UserAgent.Clear();
            req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
            return req;
        }, url, cancellationToken);
}
