using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using JalteTo.Core.Community;
using JalteTo.Core.License;

namespace JalteTo.App.Connectivity;

/// <summary>
/// The operator tools' client for the admin API (<c>{base}/admin/…</c>). Every call carries the
/// operator key (<see cref="AdminFeedRules.KeyHeader"/>); after a login code is exchanged, the
/// session too (<see cref="AdminSessionRules.SessionHeader"/>), until it expires.
/// </summary>
public sealed class AdminFeedClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _base;
    private readonly string _key;
    private string? _session;
    private DateTimeOffset? _expiresUtc;

    public AdminFeedClient(HttpClient http, string baseUrl, string adminKey)
    {
        _http = http;
        // The trailing slash is trimmed so that joining "/admin/" gives exactly one slash.
        _base = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        _key = adminKey;
    }

    /// <summary>
    /// This is true only while the stored expiry is still ahead of the current UTC time.
    /// </summary>
    public bool SignedIn => _session is not null && _expiresUtc > DateTimeOffset.UtcNow;

    /// <summary>Exchanges an operator code for a session.</summary>
    public async Task<AdminLoginResponse> SignInAsync(string code)
    {
        var r = await SendAsync("login", new AdminLoginRequest(code), m => new AdminLoginResponse { Ok = false, Message = m });
        if (r.Ok)
        {
            _session = r.Session;
            // When the server sends no expiry, the standard lifetime from now is assumed.
            _expiresUtc = r.ExpiresUtc ?? DateTimeOffset.UtcNow + AdminSessionRules.Lifetime;
        }
        return r;
    }

    public Task<AdminAcksResponse> ListAcksAsync(AdminAcksRequest request) =>
        SendAsync("acks", request, AdminAcksResponse.Fail);

    /// <summary>Publishes or edits an announcement; the reply is the refreshed list.</summary>
    public Task<AnnouncementListResponse> SaveAnnouncementAsync(AdminAnnouncementSaveRequest request) =>
        SendAsync("announcements/save", request, AnnouncementListResponse.Fail);

    private async Task<T> SendAsync<T>(string route, object body, Func<string, T> fail)
    {
        // An empty or bad base gives a URL that is not absolute, so the call fails here and
        // nothing is sent.
        if (!Uri.TryCreate(_base + "/admin/" + route, UriKind.Absolute, out var url))
            return fail("The admin API isn't configured.");
        try
        {
            // The runtime type is passed so that the real request's properties are serialized, not
            // those of object.
            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body, body.GetType(), options: Json) };
            req.Headers.Add(AdminFeedRules.KeyHeader, _key);
            if (_session is not null) req.Headers.Add(AdminSessionRules.SessionHeader, _session);
            using var res = await _http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            // An error status whose body mentions "ok" is still parsed, so refusals the server
            // explains reach the caller. This is a plain text search.
            if (!res.IsSuccessStatusCode && !text.Contains("\"ok\"", StringComparison.OrdinalIgnoreCase))
                return fail($"The admin API answered HTTP {(int)res.StatusCode}.");
            // A body of "null" deserializes to null and becomes the empty-reply failure.
            return JsonSerializer.Deserialize<T>(text, Json) ?? fail("The admin API sent an empty reply.");
        }
        catch (HttpRequestException e) { return fail("The admin API can't be reached: " + e.Message); }
        catch (TaskCanceledException) { return fail("The admin API didn't answer in time."); }
        catch (JsonException) { return fail("The admin API sent an unreadable reply."); }
    }
}
