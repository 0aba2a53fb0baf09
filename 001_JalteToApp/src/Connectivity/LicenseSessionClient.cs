using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using JalteTo.Core.License.Session;

namespace JalteTo.App.Connectivity;

/// <summary>Resume a subscription set to cancel, on the seat that holds it.</summary>
public sealed record SessionResumeRequest(string ApplicationId, string Token, long Epoch);

/// <summary>Switch billing to <c>month</c> or <c>year</c> (PlanCatalog.Month/Year).</summary>
public sealed record SessionBillingRequest(string ApplicationId, string Token, long Epoch, string Interval);

/// <summary>
/// The seat calls of the licence API (<c>POST {base}/session/…</c>). Every failure comes back as
/// a SessionResponse: a network failure or an unreadable reply is <c>unavailable</c>.
/// </summary>
public sealed class LicenseSessionClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _base;

    public LicenseSessionClient(HttpClient http, string baseUrl)
    {
        _http = http;
        _base = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
    }

    public Task<SessionResponse> StartAsync(SessionStartRequest r) => PostAsync("start", r);
    public Task<SessionResponse> HeartbeatAsync(SessionHeartbeatRequest r) => PostAsync("heartbeat", r);
    public Task<SessionResponse> ReleaseAsync(SessionReleaseRequest r) => PostAsync("release", r);
    public Task<SessionResponse> ResetAsync(SessionResetRequest r) => PostAsync("reset", r);
    public Task<SessionResponse> ConfirmResetAsync(SessionResetConfirmRequest r) => PostAsync("reset/confirm", r);
    public Task<SessionResponse> ResumeAsync(SessionResumeRequest r) => PostAsync("resume", r);
    public Task<SessionResponse> SwitchBillingAsync(SessionBillingRequest r) => PostAsync("billing", r);

    private async Task<SessionResponse> PostAsync(string route, object body)
    {
        if (!Uri.TryCreate(_base + "/session/" + route, UriKind.Absolute, out var url))
            return SessionResponse.Fail(SessionCodes.Unavailable,
                $"The license server isn't configured ({LicenseEndpoint.Variable} is not set).");
        try
        {
            using var res = await _http.PostAsJsonAsync(url, body, Json);
            var text = await res.Content.ReadAsStringAsync();
            var reply = text.Length == 0 ? null : JsonSerializer.Deserialize<SessionResponse>(text, Json);
            // A reply without a code reads as ok, so an error status must not pass as one.
            if (reply is null || (!res.IsSuccessStatusCode && reply.IsOk))
                return SessionResponse.Fail(SessionCodes.Unavailable,
                    $"The license server answered HTTP {(int)res.StatusCode}.");
            return reply;
        }
        catch (HttpRequestException e)
        {
            return SessionResponse.Fail(SessionCodes.Unavailable, "The license server can't be reached: " + e.Message);
        }
        catch (TaskCanceledException)
        {
            return SessionResponse.Fail(SessionCodes.Unavailable, "The license server didn't answer in time.");
        }
        catch (JsonException)
        {
            return SessionResponse.Fail(SessionCodes.Unavailable, "The license server sent an unreadable reply.");
        }
    }
}
