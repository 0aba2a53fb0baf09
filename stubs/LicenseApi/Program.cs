// STAND-IN LICENCE SERVER. This is not the product's licence server: it is a small local
// replacement so the app can start on a development machine and show its lock card. It ALWAYS
// refuses: verify finds no live subscription, every seat call answers "inactive" (402), community
// calls are refused for want of a seat, admin calls are refused. It makes no key, stores nothing
// and grants nothing, so no app check passes because of it.
//
// Start:  LICENSE_API_BASE_URL=http://127.0.0.1:5087 dotnet run --project stubs/LicenseApi
// It listens on the loopback URL in LICENSE_API_BASE_URL (default http://127.0.0.1:5087).
using System.Net;
using System.Text.Json;
using JalteTo.Core.License.Session;

var url = (Environment.GetEnvironmentVariable("LICENSE_API_BASE_URL") is { Length: > 0 } v ? v : "http://127.0.0.1:5087").TrimEnd('/');
if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsLoopback || uri.Scheme != Uri.UriSchemeHttp)
{
    Console.Error.WriteLine($"LICENSE_API_BASE_URL must be an http URL on this machine (e.g. http://127.0.0.1:5087), not \"{url}\".");
    return 2;
}

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
using var listener = new HttpListener();
listener.Prefixes.Add(url + "/");
listener.Start();
Console.WriteLine($"Licence server stand-in (always refuses) listening on {url}");
Console.CancelKeyPress += (_, e) => { e.Cancel = true; listener.Stop(); };

while (listener.IsListening)
{
    HttpListenerContext ctx;
    try { ctx = await listener.GetContextAsync(); }
    catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { break; }

    var path = ctx.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
    var (status, body) = path switch
    {
        "/health" => (200, (object)new { ok = true, standIn = true, message = "Licence server stand-in: every licence, seat and community call is refused." }),
        "/entitlements/verify" => (200, new { record = (object?)null, message = "No live subscription (stand-in)." }),
        "/session/release" => Seat(SessionCodes.Invalid, "This PC holds no seat."),
        _ when path.StartsWith("/session/", StringComparison.Ordinal) =>
            Seat(SessionCodes.Inactive, "There is no active subscription for this license (licence server stand-in)."),
        _ when path.StartsWith("/community/", StringComparison.Ordinal) =>
            (401, new { code = SessionCodes.Invalid, ok = false, message = "Community needs an active license seat." }),
        _ when path.StartsWith("/admin/", StringComparison.Ordinal) =>
            (401, new { ok = false, message = "Admin tools aren't available on the licence server stand-in." }),
        _ => (404, new { code = "not_found", ok = false, message = "No such route." }),
    };
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.HttpMethod} {path} -> {status}");
    try
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, json);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        ctx.Response.Close();
    }
    catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
}
return 0;

(int, object) Seat(string code, string message) => (SessionCodes.HttpStatus(code), SessionResponse.Fail(code, message));
