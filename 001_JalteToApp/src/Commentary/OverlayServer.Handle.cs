using System.IO;
using System.Net;

namespace JalteTo.App.Commentary;

/// <summary>
/// The request side of the overlay server: every route needs the access code (k=…). The pages
/// come from the overlay folder beside the app; /events is the server-sent-event stream and a
/// WebSocket upgrade on any page path gets the same updates; /clip, /avatar, /music and /video
/// serve the spoken clips, avatar files, library tracks and avatar videos.
/// </summary>
public sealed partial class OverlayServer
{
    /// <summary>The folder the overlay pages (overlay.html and its files) are read from.</summary>
    public string PagesFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "overlay");

    /// <summary>Sends one update to every viewer: each WebSocket queue and each event stream.</summary>
    public void Broadcast(string json)
    {
        List<(HttpListenerResponse ctx, Stream stream)> gone = new();
        lock (_lock)
        {
            foreach (var w in _ws)
                if (w.Out.Writer.TryWrite(json)) Interlocked.Increment(ref _sent);
            foreach (var c in _clients)
            {
                try { Write(c.stream, json); Interlocked.Increment(ref _sent); }
                catch (Exception e) when (e is IOException or HttpListenerException or ObjectDisposedException) { gone.Add(c); }
            }
            foreach (var c in gone) _clients.Remove(c);
        }
    }

    private async Task Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            var path = req.Url?.AbsolutePath ?? "/";
            if (req.QueryString["k"] != _code)
            {
                res.StatusCode = 403;
                res.Close();
                return;
            }
            if (req.IsWebSocketRequest)
            {
                await AcceptWsAsync(ctx, LabelFor(req));
                return;
            }
            if (path == "/events")
            {
                res.ContentType = "text/event-stream";
                res.Headers["Cache-Control"] = "no-cache";
                res.SendChunked = true;
                var stream = res.OutputStream;
                foreach (var json in _snapshot()) Write(stream, json);
                _labels[stream] = LabelFor(req);
                lock (_lock) _clients.Add((res, stream));
                return;
            }
            if (path.StartsWith("/clip/", StringComparison.Ordinal))
            {
                var id = path[6..];
                _fetches.AddOrUpdate(id, 1, (_, n) => n + 1);
                if (_clips.TryGetValue(id, out var wav)) { Send(res, "audio/wav", wav); return; }
            }
            else if (path.StartsWith("/avatar/", StringComparison.Ordinal) && AvatarFile(path[8..]) is { } avatar)
            {
                if (Path.GetExtension(avatar).ToLowerInvariant() is ".mp4" or ".webm") ServeVideo(req, res, avatar);
                else Send(res, Mime(avatar), File.ReadAllBytes(avatar));
                return;
            }
            else if (path.StartsWith("/music/", StringComparison.Ordinal) && MusicFile(path[7..]) is { } track)
            {
                Send(res, Mime(track), File.ReadAllBytes(track));
                return;
            }
            else if (Page(path) is { } page)
            {
                Send(res, Mime(page), File.ReadAllBytes(page));
                return;
            }
            res.StatusCode = 404;
            res.Close();
        }
        catch (Exception e) when (e is IOException or HttpListenerException or ObjectDisposedException or InvalidOperationException or UnauthorizedAccessException)
        {
            try { res.Abort(); } catch (ObjectDisposedException) { }
        }
    }

    /// <summary>A page file for a path ("/overlay" is overlay.html); null outside the pages folder.</summary>
    private string? Page(string path)
    {
        var name = path.Trim('/');
        if (name.Length == 0 || name == "overlay") name = "overlay.html";
        if (name.Contains("..", StringComparison.Ordinal) || name.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return null;
        var file = Path.GetFullPath(Path.Combine(PagesFolder, name));
        return file.StartsWith(Path.GetFullPath(PagesFolder), StringComparison.OrdinalIgnoreCase) && File.Exists(file) ? file : null;
    }

    private static void Send(HttpListenerResponse res, string type, byte[] bytes)
    {
        res.ContentType = type;
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes);
        res.Close();
    }

    private static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript",
        ".css" => "text/css",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".ogg" => "audio/ogg",
        ".m4a" => "audio/mp4",
        _ => "application/octet-stream",
    };
}
