/*
 * Runs a local HTTP server for overlay pages. Start opens the HttpListener and an accept loop that
 * hands each request to Handle on its own task, while the helpers here map requested names to
 * files inside the avatar and music folders, serve cached video bytes with byte ranges, and keep
 * recent audio clips in memory under short ids. Connected pages are tracked two ways under one
 * lock: server-sent-event streams in _clients and WebSocket clients in _ws, each with its own
 * outgoing queue. Url and AddClip put _code in a k query parameter. Dispose cancels the background
 * tasks, aborts every connection and stops the listener.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Threading.Channels;

namespace JalteTo.App.Commentary;

/// <summary>
/// Serves the overlay at http://localhost:{port}/: pages, clips, avatar files
/// and videos. Updates reach pages over server-sent events or WebSockets.
/// </summary>
public sealed partial class OverlayServer : IDisposable
{
    public int Port { get; }
    /// <summary>
    /// Counts both kinds of connection, taken under _lock so neither list changes mid-count.
    /// </summary>
    public int Clients { get { lock (_lock) return _clients.Count + _ws.Count; } }
    /// <summary>How often each clip got fetched - telling "never loaded" apart from "loaded and failed to play".</summary>
    public string ClipFetches =>
        string.Join(", ", _fetches.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key} {p.Value}"));
    public IReadOnlyList<string> ClientViews
    {
        get
        {
            lock (_lock)
            {
                // Prune labels whose stream is gone so the list is what's actually there.
                foreach (var k in _labels.Keys.Where(k => _clients.All(c => c.stream != k)).ToList())
                    _labels.TryRemove(k, out _);
                // An event-stream client with no stored label is listed as "page"; WebSocket
                // clients always carry the label they were accepted with, and the merged list is
                // sorted ordinally so repeated reads line up.
                return _clients.Select(c => _labels.TryGetValue(c.stream, out var l) ? l : "page")
                    .Concat(_ws.Select(w => w.Label))
                    .OrderBy(l => l, StringComparer.Ordinal)
                    .ToList();
            }
        }
    }
    public string Base => $"http://localhost:{Port}/";

    private readonly HttpListener _listener = new();
    /// <summary>
    /// Guarded by _lock, as is _ws; the stream is also the key into _labels.
    /// </summary>
    private readonly List<(HttpListenerResponse ctx, Stream stream)> _clients = new();
    private readonly object _lock = new();
    /// <summary>
    /// Clip bytes by id, capped by AddClip; _clipOrder holds the same ids oldest first so the cap
    /// knows what to drop.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte[]> _clips = new();
    private readonly ConcurrentQueue<string> _clipOrder = new();
    private readonly List<WsClient> _ws = new();
    private readonly ConcurrentDictionary<Stream, string> _labels = new();
    private readonly string _code;
    private readonly Func<IEnumerable<string>> _snapshot;
    private readonly ConcurrentDictionary<string, int> _fetches = new(StringComparer.Ordinal);
    private CancellationTokenSource? _cts;

    public OverlayServer(int port, string code, Func<IEnumerable<string>> snapshot)
    {
        Port = port; _code = code; _snapshot = snapshot;
        _listener.Prefixes.Add(Base);
    }

    /// <summary>
    /// Only the ticker is escaped. For example Url("slot", "A B") gives Base +
    /// "overlay?view=slot&amp;t=A%20B&amp;k=" followed by the code.
    /// </summary>
    public string Url(string view, string? ticker = null) =>
        Base + "overlay?view=" + view + (ticker != null ? "&t=" + Uri.EscapeDataString(ticker) : "") + "&k=" + _code;

    /// <summary>Starts serving; returns an error message if the port is taken, otherwise null.</summary>
    public string? Start()
    {
        // HttpListener throws here when the prefix's port is already bound, which becomes the
        // returned message instead of an exception.
        try { _listener.Start(); }
        catch (HttpListenerException e) { return $"Couldn't start the overlay on port {Port}: {e.Message}"; }
        _cts = new CancellationTokenSource();
        // Both tasks share _cts, so a single Cancel in Dispose ends them.
        _ = Task.Run(() => LoopAsync(_cts.Token));
        _ = Task.Run(() => KeepAliveAsync(_cts.Token));
        return null;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener.IsListening)
        {
            HttpListenerContext ctx;
            // Stopping or closing the listener makes the pending wait throw one of the caught
            // exception types, which ends the loop.
            try { ctx = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                break;
            }
            // Handled off the accept loop so a long-lived request doesn't hold up the next one.
            _ = Task.Run(() => Handle(ctx), ct);
        }
    }

    /// <summary>The avatar folder; a name of the form pack/file resolves inside that pack's folder.</summary>
    public string? AvatarFolder { get; set; }
    /// <summary>The music library's folder.</summary>
    public string? MusicFolder { get; set; }

    /// <summary>A library track's path, refusing anything that isn't one: anyone who can reach the port can ask this.</summary>
    private string? MusicFile(string name)
    {
        // Checks run on the unescaped name, so an escaped "%2E%2E" is caught as "..".
        name = Uri.UnescapeDataString(name);
        // Any character the platform treats as invalid in a file name, which includes '/', is
        // refused, so the result is always a file directly inside MusicFolder; the name must also
        // pass IsTrack.
        if (MusicFolder == null || name.Length == 0
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains("..", StringComparison.Ordinal)
            || !JalteTo.Core.Commentary.SliderMusic.IsTrack(name))
            return null;
        var path = Path.Combine(MusicFolder, name);
        return File.Exists(path) ? path : null;
    }

    private readonly ConcurrentDictionary<string, (DateTime, byte[])> _videoCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Serves a video at its original bytes and byte ranges, keeping the bytes
    /// in memory until the file's write time changes.
    /// </summary>
    private void ServeVideo(HttpListenerRequest req, HttpListenerResponse res, string file)
    {
        var stamp = File.GetLastWriteTimeUtc(file);
        // The cache is keyed by path ignoring case and reread only when the last write time
        // differs from the cached one.
        if (!_videoCache.TryGetValue(file, out var cached) || cached.Item1 != stamp)
        {
            cached = (stamp, File.ReadAllBytes(file));
            _videoCache[file] = cached;
        }
        var bytes = cached.Item2;
        // Any extension other than .mp4 is labelled WebM.
        res.ContentType = Path.GetExtension(file).ToLowerInvariant() == ".mp4" ? "video/mp4" : "video/webm";
        res.Headers["Accept-Ranges"] = "bytes";
        res.Headers["Cache-Control"] = "max-age=300";
        long start = 0, end = bytes.Length - 1;
        var range = req.Headers["Range"];
        if (!string.IsNullOrEmpty(range) && range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase))
        {
            // First range only; multipart ranges won't occur here.
            var spec = range[6..].Split(',')[0].Split('-');
            // "bytes=100-199" on 1000 bytes gives start 100, end 199; "bytes=100-" leaves end at
            // 999; a too-large end is clamped to 999.
            if (long.TryParse(spec[0], out var s)) { start = s; if (spec.Length > 1 && long.TryParse(spec[1], out var e)) end = Math.Min(e, bytes.Length - 1); }
            else if (spec.Length > 1 && long.TryParse(spec[1], out var suffix)) start = Math.Max(0, bytes.Length - suffix);
            // "bytes=1200-" on 1000 bytes, or a start past its end, is unsatisfiable and gets 416
            // with the full length.
            if (start >= bytes.Length || start > end)
            {
                res.StatusCode = 416;
                res.Headers["Content-Range"] = $"bytes */{bytes.Length}";
                res.Close();
                return;
            }
            res.StatusCode = 206;
            res.Headers["Content-Range"] = $"bytes {start}-{end}/{bytes.Length}";
        }
        // Without a Range header this is the whole file with status 200.
        var length = end - start + 1;
        res.ContentLength64 = length;
        res.OutputStream.Write(bytes, (int)start, (int)length);
        res.Close();
    }

    private string? AvatarFile(string name)
    {
        name = Uri.UnescapeDataString(name);
        // A slash at position 0 falls through to AvatarFileIn, which refuses it because '/' is an
        // invalid file-name character.
        var slash = name.IndexOf('/');
        if (slash > 0 && AvatarFolder != null)
        {
            var pack = name[..slash];
            var file = name[(slash + 1)..];
            // Only one level is allowed: "pack/a/b" is refused, as is a pack for which Reserved is
            // true or whose folder does not exist.
            if (file.Contains('/') || pack.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || pack.Contains("..", StringComparison.Ordinal) || JalteTo.Core.Commentary.AvatarPacks.Reserved(pack)
                || !Directory.Exists(Path.Combine(AvatarFolder, pack)))
                return null;
            return AvatarFileIn(Path.Combine(AvatarFolder, pack), file);
        }
        // A null AvatarFolder refuses every name, with or without a pack.
        return AvatarFolder == null ? null : AvatarFileIn(AvatarFolder, name);
    }

    private static string? AvatarFileIn(string folder, string name)
    {
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains("..", StringComparison.Ordinal))
            return null;
        var ext = Path.GetExtension(name).ToLowerInvariant();
        // The extension is lowercased first, so ".PNG" passes too.
        if (ext is not (".png" or ".gif" or ".jpg" or ".mp4" or ".webp" or ".jpeg" or ".webm"))
            return null;
        var path = Path.Combine(folder, name);
        return File.Exists(path) ? path : null;
    }

    private static string LabelFor(HttpListenerRequest req)
    {
        var view = req.QueryString["view"] ?? "";
        // For example view=avatar&voice=2 gives "avatar 2", and a missing voice gives "avatar ?";
        // an unknown view is used as the label itself.
        if (view is "avatar") return "avatar " + (req.QueryString["voice"] ?? "?");
        if (view is "audio") return "voice " + (req.QueryString["voice"] ?? "?");
        if (view is "slot") return "slot " + (req.QueryString["n"] ?? "?");
        if (view is "slider") return "slider";
        return view is "" ? "page" : view;
    }

    private async Task AcceptWsAsync(HttpListenerContext ctx, string label)
    {
        HttpListenerWebSocketContext ws;
        // A request that cannot be upgraded is dropped without registering a client.
        try { ws = await ctx.AcceptWebSocketAsync(null).ConfigureAwait(false); }
        catch { return; }
        var client = new WsClient { Socket = ws.WebSocket, Label = label };
        lock (_lock) _ws.Add(client);
        // One writer owns the socket: a channel serialises the text frames
        // in the order they were queued.
        _ = Task.Run(async () =>
        {
            try
            {
                // The loop ends when the channel is completed in the finally block below or in
                // Dispose.
                await foreach (var json in client.Out.Reader.ReadAllAsync().ConfigureAwait(false))
                {
                    if (ws.WebSocket.State != WebSocketState.Open) break;
                    await ws.WebSocket.SendAsync(new ArraySegment<byte>(System.Text.Encoding.UTF8.GetBytes(json)),
                        WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException or OperationCanceledException or InvalidOperationException)
            {
            }
        }, CancellationToken.None);
        var buf = new byte[8192];
        try
        {
            while (ws.WebSocket.State == WebSocketState.Open)
            {
                // Any text frame, whatever its content, is answered with a pong through the queue,
                // so replies never interleave with a send already in progress; binary frames are
                // ignored.
                var result = await ws.WebSocket.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType == WebSocketMessageType.Text)
                    client.Out.Writer.TryWrite("{\"t\":\"pong\"}");
            }
        }
        catch { }
        finally
        {
            // Completing first lets the writer task finish before the client leaves _ws.
            client.Out.Writer.TryComplete();
            lock (_lock) _ws.Remove(client);
        }
    }

    private sealed class WsClient
    {
        public required WebSocket Socket { get; init; }
        public required string Label { get; init; }
        /// <summary>
        /// Unbounded, so TryWrite from any thread always succeeds while the channel is open;
        /// SingleReader fits the one writer task per socket.
        /// </summary>
        public readonly Channel<string> Out = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
        {
            SingleReader = true,
        });
    }

    private static void Write(Stream stream, string json)
    {
        // One server-sent event: a data line ended by a blank line.
        var bytes = System.Text.Encoding.UTF8.GetBytes("data: " + json + "\n\n");
        stream.Write(bytes);
        stream.Flush();
    }

    private long _sent;
    /// <summary>Updates enqueued to viewers - enqueued, not sent: the queues drain whenever.</summary>
    public long Sent => Interlocked.Read(ref _sent);

    private async Task KeepAliveAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false); } catch { break; }
        }
    }

    /// <summary>Registers a clip's bytes and returns the server's URL for it.</summary>
    public string AddClip(byte[] wav)
    {
        // Twelve hex characters of a fresh GUID.
        var id = Guid.NewGuid().ToString("N")[..12];
        _clips[id] = wav;
        _clipOrder.Enqueue(id);
        while (_clipOrder.Count > 40 && _clipOrder.TryDequeue(out var old)) _clips.TryRemove(old, out _);
        return "/clip/" + id + "?k=" + _code;
    }

    public void Dispose()
    {
        // Cancelling first stops new requests from being queued while connections are torn down.
        _cts?.Cancel();
        lock (_lock)
        {
            foreach (var c in _clients)
            {
                // Abort rather than close, so a dead peer can't hold up disposal.
                try { c.ctx.Abort(); } catch (ObjectDisposedException) { }
            }
            _clients.Clear();
            foreach (var w in _ws)
            {
                w.Out.Writer.TryComplete();
                // Abort rather than close: a normal close waits for the peer's
                // close handshake, which a dead peer never sends.
                try { w.Socket.Abort(); } catch (ObjectDisposedException) { }
            }
            _ws.Clear();
        }
        // Stop makes the accept loop's pending wait throw and exit.
        try { _listener.Stop(); _listener.Close(); } catch (ObjectDisposedException) { }
        _clips.Clear();
    }
}
