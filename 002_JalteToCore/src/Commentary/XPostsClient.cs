using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace JalteTo.Core.Commentary;

/// <summary>
/// Reads X posts through the official API, with the viewer's own bearer token.
///
/// Two calls: look a username up to get the numeric id, then read that account's posts.
/// </summary>
public sealed class XPostsClient
{
    /// <summary>The API root.</summary>
    public const string Api = "https://api.x.com/2/";

    private readonly HttpClient _http;
    private readonly string _bearer;

    public XPostsClient(HttpClient http, string bearer)
    {
        _http = http;
        // The token is cleaned once here, so every request sends the same normalised value.
        _bearer = CleanToken(bearer);
    }

    /// <summary>
    /// A bearer token with the quotes and the "Bearer " prefix stripped off, whichever way
    /// the viewer pasted it.
    /// </summary>
    public static string CleanToken(string? raw)
    {
        var t = (raw ?? "").Trim().Trim('"', '\'');
        if (t.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // Seven characters is the length of "Bearer " including the space.
            t = t[7..];
        }
        // All whitespace is removed, not just the ends, so a token pasted across lines still
        // works.
        return new string(t.Where(c => !char.IsWhiteSpace(c)).ToArray());
    }

    /// <summary>
    /// Confirms the token works and reads the handle, for the "Test connection" button.
    /// </summary>
    public async Task<(bool ok, string message)> TestAsync(string handle, CancellationToken token)
    {
        // A cheap length check first, so an empty or clipped paste is reported without a network
        // call.
        if (_bearer.Length < 20)
        {
            return (false, "That doesn't look like a bearer token (too short). Copy the Bearer Token from developer.x.com → your app → Keys and tokens.");
        }

        // A successful lookup proves both that the token is accepted and that the handle exists.
        var (userId, name, err) = await LookupAsync(handle, token).ConfigureAwait(false);
        return userId is not null
            ? (true, $"Token works: X found @{handle}{(string.IsNullOrWhiteSpace(name) ? "" : $" ({name})")}. Reading is allowed on your account.")
            : (false, err ?? "X didn't answer.");
    }

    private async Task<(string? body, string? err)> GetAsync(string url, CancellationToken token)
    {
        try
        {
            // The linked source stops the request either when the caller cancels or after 12
            // seconds, whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
            cts.CancelAfter(TimeSpan.FromSeconds(12));
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // The header is added without validation so the token's characters are sent exactly as
            // given.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _bearer);
            using var res = await _http.SendAsync(req, cts.Token).ConfigureAwait(false);
            // The body is read even on failure so both paths share one read; only successful
            // bodies are returned.
            var body = await res.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            if (res.IsSuccessStatusCode)
            {
                return (body, null);
            }

            // Plain-English reasons for the common failures. 402 means no read credits.
            var why = (int)res.StatusCode switch
            {
                401 => "X: the bearer token isn't accepted (401)",
                402 => "X: no read credits on your developer account (402)",
                403 => "X: your API access can't read posts (403; the free tier is write-only)",
                429 => "X: rate limit reached (429), trying again later",
                _ => $"X: HTTP {(int)res.StatusCode}",
            };
            return (null, why);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or FormatException or InvalidOperationException)
        {
            // A timeout and a caller cancel both surface as OperationCanceledException, so both
            // read as "no answer in 12 s".
            return (null, "X: " + (ex is OperationCanceledException ? "no answer in 12 s (network or X down)" : ex.Message));
        }
    }

    /// <summary>
    /// The id and display name for a handle. Doubles as the token check.
    /// </summary>
    public async Task<(string? userId, string? name, string? err)> LookupAsync(string handle, CancellationToken token)
    {
        // The handle is escaped so a stray slash or space cannot change the path.
        var (body, err) = await GetAsync($"{Api}users/by/username/{Uri.EscapeDataString(handle)}", token).ConfigureAwait(false);
        if (body is null)
        {
            return (null, null, err);
        }

        var (id, name) = ReadUser(body);
        // A 200 reply without a data object means the handle doesn't exist, which is reported as
        // not found rather than as success.
        return id is null ? (null, null, $"X: @{handle} not found") : (id, name, null);
    }

    /// <summary>
    /// An account's posts, oldest first, skipping everything at or before
    /// <paramref name="sinceId"/> (the newest one we've already delivered, so nothing is
    /// aired twice). Replies are skipped: the companion reacts to what the account SAYS,
    /// not to its conversation with other people. Retweets are skipped for the same reason.
    /// </summary>
    public async Task<(List<XPost> posts, string? err)> PostsAsync(string userId, string? sinceId, CancellationToken token)
    {
        // At most five posts per reading; since_id is added only once a previous post has been
        // delivered.
        var url = $"{Api}users/{Uri.EscapeDataString(userId)}/tweets"
                  + "?max_results=5&exclude=retweets,replies" +
                  "&tweet.fields=created_at,note_tweet"
                  + (string.IsNullOrEmpty(sinceId) ? "" : $"&since_id={Uri.EscapeDataString(sinceId)}");
        var (body, err) = await GetAsync(url, token).ConfigureAwait(false);
        if (body is null)
        {
            // Errors return an empty list rather than null, so callers can always iterate.
            return (new List<XPost>(), err);
        }

        return (ReadPosts(body), null);
    }

    /// <summary>Reads the id and name out of a user lookup response. Null on anything unexpected.</summary>
    public static (string? id, string? name) ReadUser(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Error replies from X carry no data object, so they read as "no user".
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            {
                return (null, null);
            }

            return (data.TryGetProperty("id", out var id) ? id.GetString() : null,
                    data.TryGetProperty("name", out var name) ? name.GetString() : null);
        }
        catch (JsonException) { return (null, null); }
    }

    /// <summary>
    /// Reads the posts out of a tweets response, oldest first. A post with no id or no text
    /// is skipped rather than aired as silence.
    /// </summary>
    public static List<XPost> ReadPosts(string json)
    {
        var posts = new List<XPost>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            {
                // An empty data array is not an error either: the result is just an empty list.
                return posts;   // empty `data` is a quiet account, not an error
            }

            foreach (var p in data.EnumerateArray())
            {
                var id = p.TryGetProperty("id", out var idEl) ? idEl.GetString() : null;
                // Long posts come back with the full text under note_tweet, `text` being truncated.
                var text = p.TryGetProperty("note_tweet", out var note) && note.TryGetProperty("text", out var nt)
                    ? nt.GetString()
                    : (p.TryGetProperty("text", out var t) ? t.GetString() : null);
                // Whitespace-only text is dropped along with missing ids.
                if (string.IsNullOrEmpty(id) || string.IsNullOrWhiteSpace(text))
                {
                    continue;
                }

                // A missing or unreadable date falls back to now, which sorts the post after the
                // dated ones.
                var at = p.TryGetProperty("created_at", out var c)
                         && DateTimeOffset.TryParse(c.GetString(), CultureInfo.InvariantCulture,
                                                    DateTimeStyles.AssumeUniversal, out var parsed)
                    ? parsed
                    : DateTimeOffset.UtcNow;
                posts.Add(new XPost(id, WebUtility.HtmlDecode(text.Trim()), at));
            }
        }
        catch (JsonException)
        {
            // A shape we didn't expect. Nothing aired.
        }

        // X returns newest first; sorting by time makes delivery run oldest first.
        return posts.OrderBy(p => p.At).ToList();
    }

    /// <summary>
    /// Picks the later of two ids. X ids are decimal snowflakes, so comparing them as
    /// numbers is comparing by time; a straight string compare would rank "9" above "10".
    /// </summary>
    public static string NewestId(string? a, string? b)
    {
        // An empty side loses, so two empties give "".
        if (string.IsNullOrEmpty(a))
        {
            return b ?? "";
        }
        if (string.IsNullOrEmpty(b))
        {
            return a;
        }
        // Decimal holds any 64-bit snowflake exactly; NumberStyles.None rejects signs, spaces and
        // points. For example, "10" beats "9" here, where ordinal order would pick "9".
        if (decimal.TryParse(a, NumberStyles.None, CultureInfo.InvariantCulture, out var da)
            && decimal.TryParse(b, NumberStyles.None, CultureInfo.InvariantCulture, out var db))
        {
            // On equal values the first argument is kept.
            return da >= db ? a : b;
        }
        return b;   // not numeric somehow: take the newer-arriving one
    }
}
