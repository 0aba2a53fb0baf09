using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using JalteTo.Core.Community;
using JalteTo.App.Services;
using JalteTo.Core.Support;

namespace JalteTo.App.Connectivity;

/// <summary>A member's community standing.</summary>
public sealed class CommunityProfile
{
    public bool OptedIn { get; set; }
    public string? Username { get; set; }
    public string Tier { get; set; } = CommunityTiers.Member;
    public int Points { get; set; }
    public int PostCount { get; set; }
    public DateTimeOffset? JoinedUtc { get; set; }
    /// <summary>Points needed for the next tier; 0 when there is none.</summary>
    public int NextUnlockAt { get; set; }
}

/// <summary>Reply to profile, username check, opt-in and opt-out.</summary>
public sealed class CommunityResponse
{
    public string Code { get; set; } = "ok";
    public string? Message { get; set; }
    /// <summary>For a username check: the name is free and valid.</summary>
    public bool Available { get; set; }
    public CommunityProfile? Profile { get; set; }
    public bool IsOk => Code == "ok";

    public static CommunityResponse Fail(string code, string message) => new() { Code = code, Message = message };
}

/// <summary>Paddle customer-portal links for Manage subscription.</summary>
public sealed class PortalLinksResponse
{
    public string Code { get; set; } = "ok";
    public string? Message { get; set; }
    public PortalUrls? Urls { get; set; }

    public static PortalLinksResponse Fail(string code, string message) => new() { Code = code, Message = message };
}

public sealed class PortalUrls
{
    public string? Portal { get; set; }
    public string? TryCancel { get; set; }
}

/// <summary>
/// The community API on the licence server (<c>POST {base}/community/…</c>). Every call is signed
/// with the seat's ApplicationId, Token and Epoch, so without a held seat it is refused here
/// (<see cref="NoSeat"/>) and nothing is sent. Failures come back as the reply's code, never as
/// an exception, except a cancellation the caller asked for.
/// </summary>
public sealed class CommunityClient
{
    public const string NoSeat = "no_seat";
    private const string NoSeatMessage = "Community needs this PC's active JalteTo license.";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _base;
    private readonly LicenseSession _session;

    public CommunityClient(HttpClient http, string baseUrl, LicenseSession session)
    {
        _http = http;
        _base = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        _session = session;
    }

    /// <summary>The room chart markups are posted to; null without a seat, when nothing can be posted.</summary>
    public string? Pool => _session.Credentials is null ? null : "mark";

    private sealed record Signed(string ApplicationId, string Token, long Epoch);
    private sealed record UsernameRequest(string ApplicationId, string Token, long Epoch, string? Username);
    private sealed record IdRequest(string ApplicationId, string Token, long Epoch, string Id);
    private sealed record DisclaimerRequest(string ApplicationId, string Token, long Epoch, string Version,
        DateTimeOffset AcceptedUtc, string AppVersion);

    // ---- profile -----------------------------------------------------------

    public Task<CommunityResponse> ProfileAsync(CancellationToken ct = default) =>
        PostAsync("profile", c => new Signed(c.AppId, c.Token, c.Epoch), CommunityResponse.Fail, ct);

    public Task<CommunityResponse> CheckUsernameAsync(string username, CancellationToken ct = default) =>
        PostAsync("username/check", c => new UsernameRequest(c.AppId, c.Token, c.Epoch, username), CommunityResponse.Fail, ct);

    /// <summary>A null username rejoins under the name kept from before.</summary>
    public Task<CommunityResponse> OptInAsync(string? username) =>
        PostAsync("optin", c => new UsernameRequest(c.AppId, c.Token, c.Epoch, username), CommunityResponse.Fail);

    public Task<CommunityResponse> OptOutAsync() =>
        PostAsync("optout", c => new Signed(c.AppId, c.Token, c.Epoch), CommunityResponse.Fail);

    // ---- app, news, billing ----------------------------------------------

    /// <summary>Null when the server gives no answer.</summary>
    public Task<AppVersionInfo?> VersionAsync() =>
        PostAsync<AppVersionInfo?>("version", c => new Signed(c.AppId, c.Token, c.Epoch), (_, _) => null);

    public Task<AnnouncementListResponse> AnnouncementsAsync() =>
        PostAsync("announcements", c => new Signed(c.AppId, c.Token, c.Epoch), (_, m) => AnnouncementListResponse.Fail(m));

    /// <summary>Counts an open (analytics only; the reply is ignored).</summary>
    public Task AnnouncementOpenedAsync(string id) =>
        PostAsync("announcements/opened", c => new IdRequest(c.AppId, c.Token, c.Epoch, id), CommunityResponse.Fail);

    /// <summary>Records that this licence accepted the disclaimer <paramref name="version"/>; true once stored.</summary>
    public async Task<bool> RecordDisclaimerAsync(string version, DateTimeOffset acceptedUtc) =>
        (await PostAsync("disclaimer", c => new DisclaimerRequest(c.AppId, c.Token, c.Epoch, version, acceptedUtc, AppInfo.Version),
            CommunityResponse.Fail)).IsOk;

    public Task<PortalLinksResponse> PortalLinksAsync() =>
        PostAsync("billing/portal", c => new Signed(c.AppId, c.Token, c.Epoch), PortalLinksResponse.Fail);

    // ---- shared library ----------------------------------------------------

    public Task<ShareResponse> ListSharesAsync(string? cursor, CancellationToken ct = default) =>
        PostAsync("shares/list", c => new ShareListRequest(c.AppId, c.Token, c.Epoch, cursor), ShareResponse.Fail, ct);

    public Task<ShareResponse> PostShareAsync(string kind, string name, string description, string payload,
        CancellationToken ct = default, string? results = null) =>
        PostAsync("shares/post", c => new SharePostRequest(c.AppId, c.Token, c.Epoch, kind, name, description, payload, results),
            ShareResponse.Fail, ct);

    public Task<ShareResponse> UpdateShareAsync(string id, string name, string description, string payload,
        CancellationToken ct = default, string? results = null) =>
        PostAsync("shares/update", c => new ShareUpdateRequest(c.AppId, c.Token, c.Epoch, id, name, description, payload, results),
            ShareResponse.Fail, ct);

    public Task<ShareResponse> UseShareAsync(string id) =>
        PostAsync("shares/use", c => new ShareUseRequest(c.AppId, c.Token, c.Epoch, id), ShareResponse.Fail);

    public Task<ShareResponse> VoteShareAsync(string id, bool up) =>
        PostAsync("shares/vote", c => new ShareVoteRequest(c.AppId, c.Token, c.Epoch, id, up), ShareResponse.Fail);

    // ---- promote -----------------------------------------------------------

    public Task<PromoResponse> PromoStatusAsync() =>
        PostAsync("promo/status", c => new PromoStatusRequest(c.AppId, c.Token, c.Epoch), PromoResponse.Fail);

    public Task<PromoResponse> ClaimPromoAsync(string platform, string description, string? link) =>
        PostAsync("promo/claim", c => new PromoClaimRequest(c.AppId, c.Token, c.Epoch, platform, description, link ?? string.Empty),
            PromoResponse.Fail);

    // ---- feed, rooms, markups ---------------------------------------------

    /// <summary>
    /// One poll: posts after <paramref name="cursor"/> for the subscription, or for
    /// <paramref name="tickers"/> when (re)subscribing.
    /// </summary>
    public Task<FeedResponse> FeedAsync(string? cursor, string? subscriptionId, IEnumerable<string>? tickers,
        bool includeRooms, CancellationToken ct = default) =>
        PostAsync("feed", c => new FeedRequest(c.AppId, c.Token, c.Epoch, cursor, subscriptionId,
            tickers?.ToList() ?? new List<string>(), includeRooms), FeedResponse.Fail, ct);

    public Task<FeedResponse> PostRoomAsync(string room, string text, CancellationToken ct = default,
        string? cube = null, string? setup = null) =>
        PostAsync("rooms/post", c => new RoomPostRequest(c.AppId, c.Token, c.Epoch, room, text, Cube: cube, Setup: setup),
            FeedResponse.Fail, ct);

    /// <summary>A setup or cube hit, posted to the Setups room.</summary>
    public Task<FeedResponse> PostSetupHitAsync(string text, CancellationToken ct = default,
        string? cube = null, string? setup = null) =>
        PostAsync("setups/hit", c => new RoomPostRequest(c.AppId, c.Token, c.Epoch, "setups", text, Cube: cube, Setup: setup),
            FeedResponse.Fail, ct);

    /// <summary>A chart markup: the JPEG and its thumbnail as base64.</summary>
    public Task<FeedResponse> PostMarkupAsync(string text, string ticker, string image, string thumb,
        CancellationToken ct = default, string? room = null, string? cube = null, string? setup = null) =>
        PostAsync("markup/post", c => new MarkupPostRequest(c.AppId, c.Token, c.Epoch, text, ticker, image, thumb, room, cube, setup),
            FeedResponse.Fail, ct);

    public Task<MarkupImageResponse> GetMarkupImageAsync(string id, bool thumb, CancellationToken ct = default) =>
        PostAsync("markup/get", c => new MarkupGetRequest(c.AppId, c.Token, c.Epoch, id, thumb), MarkupImageResponse.Fail, ct);

    // ---- ticker chat --------------------------------------------------------

    public Task<TickerChatResponse> PostTickerMessageAsync(string ticker, string text) =>
        PostAsync("ticker/post", c => new TickerChatPostRequest(c.AppId, c.Token, c.Epoch, ticker, text),
            (code, m) => TickerChatResponse.Fail(code, m));

    public Task<TickerChatResponse> TickerMessagesAsync(string ticker) =>
        PostAsync("ticker/list", c => new TickerChatListRequest(c.AppId, c.Token, c.Epoch, ticker),
            (code, m) => TickerChatResponse.Fail(code, m));

    // ---- private messages ---------------------------------------------------

    public Task<DmResponse> DmListAsync() =>
        PostAsync("dm/list", c => new DmListRequest(c.AppId, c.Token, c.Epoch), DmResponse.Fail);

    public Task<DmResponse> DmThreadAsync(string with) =>
        PostAsync("dm/thread", c => new DmThreadRequest(c.AppId, c.Token, c.Epoch, with), DmResponse.Fail);

    public Task<DmResponse> DmSendAsync(string to, string text) =>
        PostAsync("dm/send", c => new DmSendRequest(c.AppId, c.Token, c.Epoch, to, text), DmResponse.Fail);

    /// <summary>A null <paramref name="allow"/> keeps the server's setting and only syncs the hidden list.</summary>
    public Task<DmResponse> DmSettingsAsync(string? allow, List<string> hidden) =>
        PostAsync("dm/settings", c => new DmSettingsRequest(c.AppId, c.Token, c.Epoch, allow!, hidden), DmResponse.Fail);

    // ---- support -------------------------------------------------------------

    public Task<SupportResponse> SendSupportAsync(string category, string summary, string details,
        SupportDiagnostics diagnostics, string errorLog) =>
        PostAsync("support/send", c => new SupportSendRequest(c.AppId, c.Token, c.Epoch, category, summary, details, diagnostics, errorLog),
            SupportResponse.Fail);

    private async Task<T> PostAsync<T>(string route, Func<(string AppId, string Token, long Epoch), object> body,
        Func<string, string, T> fail, CancellationToken ct = default)
    {
        if (_session.Credentials is not { } creds)
            return fail(NoSeat, NoSeatMessage);
        if (!Uri.TryCreate(_base + "/community/" + route, UriKind.Absolute, out var url))
            return fail("unavailable", $"Community isn't configured ({LicenseEndpoint.Variable} is not set).");
        try
        {
            using var res = await _http.PostAsJsonAsync(url, body(creds), Json, ct);
            var text = await res.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(text.Length == 0 ? "null" : text);
            var root = doc.RootElement;
            // Replies carry their own code (or ok flag); an error status without one is a server fault.
            bool coded = root.ValueKind == JsonValueKind.Object && (root.TryGetProperty("code", out _) || root.TryGetProperty("ok", out _));
            if (!res.IsSuccessStatusCode && !coded)
                return fail("unavailable", $"Community answered HTTP {(int)res.StatusCode}.");
            return root.Deserialize<T>(Json) ?? fail("unavailable", "Community sent an empty reply.");
        }
        catch (HttpRequestException e)
        {
            return fail("unavailable", "Community can't be reached: " + e.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return fail("unavailable", "Community didn't answer in time.");
        }
        catch (JsonException)
        {
            return fail("unavailable", "Community sent an unreadable reply.");
        }
    }
}
