using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalteTo.App.Commentary;

/// <summary>OBS Studio over its WebSocket v5 API. The talk panel's recording controls go
/// through this client. The first connect may ask for a password (Tools → WebSocket Server
/// Settings). The handshake has two steps: hash the password with OBS's salt and challenge,
/// then send the result back. One connection serves the whole panel and reports its status.</summary>
public sealed class ObsClient : IDisposable
{
    readonly ClientWebSocket _ws = new();
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// One send at a time. ClientWebSocket allows only a single outstanding send, and both the
    /// handshake and concurrent CallAsync callers send.
    /// </summary>
    readonly SemaphoreSlim _send = new(1, 1);
    /// <summary>
    /// Keys are the requestIds from CallAsync, which are 32-character hex GUIDs, so ordinal
    /// comparison is enough.
    /// </summary>
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pending =
        new(StringComparer.Ordinal);

    public bool Connected { get; private set; }
    public bool Recording { get; private set; }
    public bool Paused { get; private set; }
    /// <summary>True while OBS is streaming (refreshed by the stream status call).</summary>
    public bool Streaming { get; private set; }

    /// <summary>Fired when OBS starts/stops streaming. Subscribers come from the UI, so
    /// handle it on the dispatcher.</summary>
    public event Action<bool>? StreamState;
    /// <summary>Fired when OBS starts/stops recording or pauses/resumes. Subscribers come
    /// from the UI, so handle it on the dispatcher.</summary>
    public event Action<bool, bool>? RecordState;
    /// <summary>Fired with OBS's saved-file path when a recording finishes.</summary>
    public event Action<string>? FileChanged;
    /// <summary>Fired when a live connection dies.</summary>
    public event Action<string>? Disconnected;

    /// <summary>Connect and handshake. Returns null on success, else a plain-English reason
    /// (the button shows it). obs-websocket answers the WebSocket handshake itself, then sends
    /// Hello (op 0), we answer Identify (op 1, with the salted password), it sends Identified (op 2).</summary>
    public async Task<string?> ConnectAsync(string host, int port, string password)
    {
        try
        {
            // The 5-second limit covers the socket connect and both handshake messages together,
            // not each step on its own. Dispose also cancels it through the linked token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            await _ws.ConnectAsync(new Uri($"ws://{host}:{port}"), timeout.Token).ConfigureAwait(false);

            var hello = await ReceiveAsync(timeout.Token).ConfigureAwait(false);
            if (hello is null || (hello.Value.GetProperty("op")).GetInt32() != 0)
                return "OBS didn't answer as expected.";

            string? auth = null;
            var d = hello.Value.GetProperty("d");
            // An authentication block in Hello is the only sign that OBS wants a password. Without
            // one, no password is sent, even if the caller gave one.
            if (d.TryGetProperty("authentication", out var challenge))
            {
                // An empty password is rejected here, before any hashing, so the user gets a clear
                // message instead of a refused Identify.
                if (string.IsNullOrEmpty(password))
                    return "OBS asks for a password (Tools → WebSocket Server Settings).";
                // OBS's scheme: base64(sha256(base64(sha256(password + salt)) + challenge)).
                var secret = Convert.ToBase64String(SHA256.HashData(
                    Encoding.UTF8.GetBytes(password + challenge.GetProperty("salt").GetString())));
                auth = Convert.ToBase64String(SHA256.HashData(
                    Encoding.UTF8.GetBytes(secret + challenge.GetProperty("challenge").GetString())));
            }

            // Identify is a dictionary so the authentication key can be left out entirely when OBS
            // sent no challenge.
            var identify = new Dictionary<string, object?> { ["rpcVersion"] = 1, ["eventSubscriptions"] = 64 };
            if (auth is not null) identify["authentication"] = auth;
            await SendAsync(new { op = 1, d = identify }, timeout.Token).ConfigureAwait(false);

            var identified = await ReceiveAsync(timeout.Token).ConfigureAwait(false);
            if (identified is null || identified.Value.GetProperty("op").GetInt32() != 2)
                return "OBS refused the connection (check the password).";

            // Connected is set before the status call because CallAsync refuses every request
            // while it is false.
            Connected = true;
            // The read loop must start before RecordStatusAsync below. CallAsync waits on a reply
            // that only this loop can deliver, so without it the status call would always time
            // out.
            _ = Task.Run(LoopAsync);   // keep reading replies + events for this connection's life
            // A failed status read still counts as connected. Recording and Paused then fall back
            // to false.
            var status = await RecordStatusAsync().ConfigureAwait(false);
            Recording = status?.Recording ?? false;
            Paused = status?.Paused ?? false;
            return null;
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException
            or JsonException or KeyNotFoundException or InvalidOperationException or UriFormatException
            or IOException)
        {
            return $"Couldn't reach OBS at {host}:{port}. Turn on Tools → WebSocket Server Settings in OBS.";
        }
    }

    /// <summary>One request, one reply. obs-websocket matches the op-7 reply to our op-6 request
    /// by requestId. Returns (responseData, error or null).</summary>
    public async Task<(JsonElement? Data, string? Error)> CallAsync(
        string requestType, object? requestData = null, int timeoutMs = 4000)
    {
        if (!Connected) return (null, "OBS isn't connected.");
        var id = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously so that TrySetResult in the read loop never runs the
        // caller's code inline, which would stall reading until that code yielded.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is registered before the request is sent, so a reply that arrives at once
        // still finds it. The finally block removes it on every path, including timeouts, so
        // replies that arrive late are dropped.
        _pending[id] = tcs;
        try
        {
            object payload = requestData is null
                ? new { requestType, requestId = id }
                : new { requestType, requestId = id, requestData };
            await SendAsync(new { op = 6, d = payload }, _cts.Token).ConfigureAwait(false);
            // Task.Delay is not tied to the token, so a call always gives up after timeoutMs even
            // when no reply ever comes.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (done != tcs.Task) return (null, "OBS didn't answer.");
            // Reading Result is safe here because WhenAny picked this task, so it has already
            // finished. If the loop cancelled the waiter, this throws and the catch below reports
            // it.
            var reply = tcs.Task.Result;
            if (reply.TryGetProperty("requestStatus", out var status) &&
                status.TryGetProperty("result", out var ok) && ok.GetBoolean())
            {
                return (reply.TryGetProperty("responseData", out var rd) ? rd : null, null);
            }
            return (null, "OBS said no" + (reply.TryGetProperty("requestStatus", out var st) &&
                st.TryGetProperty("comment", out var c) ? $": {c.GetString()}" : "."));
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException or InvalidOperationException)
        {
            return (null, $"Couldn't send to OBS: {ex.Message}");
        }
        finally { _pending.TryRemove(id, out _); }
    }

    /// <summary>One-line helper for the panel: OBS's error, or null on success.</summary>
    public async Task<string?> RequestAsync(string requestType, object? requestData = null)
        => (await CallAsync(requestType, requestData).ConfigureAwait(false)).Error;

    /// <summary>Whether OBS is streaming, plus duration and OBS's own "reconnecting" flag.
    /// Null when OBS can't be reached.</summary>
    public async Task<(bool Streaming, TimeSpan Duration, bool Reconnecting)?> StreamStatusAsync()
    {
        var (data, error) = await CallAsync("GetStreamStatus", timeoutMs: 3000).ConfigureAwait(false);
        // Any error, including a timeout or no connection, returns null and leaves Streaming
        // unchanged.
        if (error is not null || data is not { } s) return null;
        bool streaming = s.TryGetProperty("outputActive", out var a) && a.GetBoolean();
        bool reconnecting = s.TryGetProperty("outputReconnecting", out var r) && r.GetBoolean();
        long ms = s.TryGetProperty("outputDuration", out var dur) && dur.TryGetInt64(out var v) ? v : 0L;
        // Only a successful status read updates Streaming here. The StreamStateChanged event
        // updates it as well.
        Streaming = streaming;
        return (streaming, TimeSpan.FromMilliseconds(ms), reconnecting);
    }

    /// <summary>OBS's own stream target - the service its settings select (Twitch, YouTube,
    /// a custom server...), with a note when no stream key is set. Falls back to OBS's service
    /// type string. Null when OBS can't be reached or reports nothing useful.</summary>
    public async Task<string?> StreamServiceAsync()
    {
        var (data, error) = await CallAsync("GetStreamServiceSettings", timeoutMs: 3000).ConfigureAwait(false);
        if (error is not null || data is not { } s) return null;
        string? type = s.TryGetProperty("streamServiceType", out var t) ? t.GetString() : null;
        if (s.TryGetProperty("streamServiceSettings", out var ss) && ss.ValueKind == JsonValueKind.Object)
        {
            string? service = ss.TryGetProperty("service", out var v) ? v.GetString() : null;
            string? server = ss.TryGetProperty("server", out var sv) ? sv.GetString() : null;
            bool hasKey = ss.TryGetProperty("key", out var k) && !string.IsNullOrWhiteSpace(k.GetString());
            bool hasBearer = ss.TryGetProperty("bearer_token", out var b) && !string.IsNullOrWhiteSpace(b.GetString());
            if (!string.IsNullOrWhiteSpace(service))
                return service + (hasKey || hasBearer || service.Contains("YouTube", StringComparison.OrdinalIgnoreCase)
                    ? "" : " (no stream key)");
            // A server without a service name is shown as a custom server. Only the key counts
            // here, not the bearer token.
            if (!string.IsNullOrWhiteSpace(server))
                return "custom server" + (hasKey ? "" : " (no stream key)");
        }
        if (string.IsNullOrWhiteSpace(type)) return null;
        return type;
    }

    /// <summary>Whether OBS is recording, and the duration clock. Null when OBS can't be reached.</summary>
    public async Task<(bool Recording, bool Paused, TimeSpan Duration)?> RecordStatusAsync()
    {
        var (data, error) = await CallAsync("GetRecordStatus", timeoutMs: 3000).ConfigureAwait(false);
        if (error is not null || !data.HasValue) return null;
        var s = data.Value;
        bool rec = s.TryGetProperty("outputActive", out var a) && a.GetBoolean();
        bool paused = s.TryGetProperty("outputPaused", out var p) && p.GetBoolean();
        long ms = s.TryGetProperty("outputDuration", out var d) && d.TryGetInt64(out var v) ? v : 0L;
        return (rec, paused, TimeSpan.FromMilliseconds(ms));
    }

    /// <summary>Name + URL per browser source, or a hint when the source has "Local file"
    /// ticked instead of a URL.</summary>
    public async Task<List<(string Name, string Url)>> BrowserSourcesAsync()
    {
        var urls = new List<(string, string)>();
        var (data, _) = await CallAsync("GetInputList", new { inputKind = "browser_source" }, 4000).ConfigureAwait(false);
        if (data is not { } d || !d.TryGetProperty("inputs", out var inputs) || inputs.ValueKind != JsonValueKind.Array)
            return urls;
        foreach (var inp in inputs.EnumerateArray())
        {
            string? name = inp.TryGetProperty("inputName", out var n) ? n.GetString() : null;
            if (string.IsNullOrEmpty(name)) continue;
            var (settings, _) = await CallAsync("GetInputSettings", new { inputName = name }, 4000).ConfigureAwait(false);
            string url = settings is { } st && st.TryGetProperty("inputSettings", out var cfg)
                && cfg.TryGetProperty("url", out var u)
                ? u.GetString() ?? ""
                : "";
            bool local = settings is { } s2 && s2.TryGetProperty("inputSettings", out var cfg2)
                         && cfg2.TryGetProperty("is_local_file", out var lf)
                         && lf.ValueKind == JsonValueKind.True;
            // A source with Local file ticked reports the hint instead of its URL, even if a URL
            // is also stored.
            urls.Add((name!, local ? "(Local file is ticked: untick it)" : url));
        }
        return urls;
    }

    /// <summary>Program scene name and the scene's sources with their on/off. Failure returns
    /// a null scene rather than throwing.</summary>
    public async Task<(string? Scene, List<(string Name, bool Enabled)> Items)> ProgramSceneAsync()
    {
        var items = new List<(string, bool)>();
        var (prog, _) = await CallAsync("GetCurrentProgramScene", timeoutMs: 4000).ConfigureAwait(false);
        // Both the current and the older reply field names are accepted for the scene name.
        string? name = prog is { } p && p.TryGetProperty("currentProgramSceneName", out var sn) ? sn.GetString()
            : prog is { } q && q.TryGetProperty("sceneName", out var sn2) ? sn2.GetString() : null;
        // With no scene name, the item list is never requested, and an empty list comes back.
        if (name is null) return (null, items);
        var (data, _) = await CallAsync("GetSceneItemList", new { sceneName = name }, 4000).ConfigureAwait(false);
        if (data is { } d && d.TryGetProperty("sceneItems", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var it in list.EnumerateArray()) // sourceName + sceneItemEnabled
                items.Add((it.TryGetProperty("sourceName", out var src) ? src.GetString() ?? "" : "",
                           it.TryGetProperty("sceneItemEnabled", out var en) && en.ValueKind == JsonValueKind.True));
        return (name, items);
    }

    /// <summary>Browser sources whose URL points at our overlay for this code: name, whether
    /// that URL shows audio (view=audio or audio=1, or view=lines/view=all without audio=0),
    /// and the URL itself.</summary>
    public async Task<List<(string Name, bool Audio, string Url)>> OverlaySourcesAsync(string code)
    {
        var found = new List<(string, bool, string)>();
        var (data, _) = await CallAsync("GetInputList", new { inputKind = "browser_source" }, 4000).ConfigureAwait(false);
        if (data is not { } d || !d.TryGetProperty("inputs", out var inputs) || inputs.ValueKind != JsonValueKind.Array)
            return found;
        foreach (var inp in inputs.EnumerateArray())
        {
            string? name = inp.TryGetProperty("inputName", out var n) ? n.GetString() : null;
            if (string.IsNullOrEmpty(name)) continue;
            var (settings, _) = await CallAsync("GetInputSettings", new { inputName = name }, 4000).ConfigureAwait(false);
            string url = settings is { } st && st.TryGetProperty("inputSettings", out var cfg)
                && cfg.TryGetProperty("url", out var u)
                ? u.GetString() ?? "" : "";
            if (!url.Contains("/overlay", StringComparison.OrdinalIgnoreCase)
                || !url.Contains("k=" + code, StringComparison.Ordinal)) continue;
            // Explicit audio wins. The lines and all views count as audio unless audio=0 appears.
            // For example, "view=all&audio=0" is not audio, while "view=audio&audio=0" is.
            bool audio = url.Contains("view=audio", StringComparison.Ordinal)
                         || url.Contains("audio=1", StringComparison.Ordinal)
                         || (!url.Contains("audio=0", StringComparison.Ordinal)
                             && (url.Contains("view=lines", StringComparison.Ordinal)
                                 || url.Contains("view=all", StringComparison.Ordinal)));
            found.Add((name, audio, url));
        }
        return found;
    }

    /// <summary>The read loop: op-7 replies complete their waiter, op-5 events update state.</summary>
    private async Task LoopAsync()
    {
        while (_ws.State == WebSocketState.Open && !_cts.IsCancellationRequested)
        {
            JsonElement? msg;
            try { msg = await ReceiveAsync(_cts.Token).ConfigureAwait(false); }
            catch { break; }
            if (msg is null) break; // socket closed under us
            var m = msg.Value;
            int op = m.GetProperty("op").GetInt32();
            var d = m.GetProperty("d");
            if (op == 7 && d.TryGetProperty("requestId", out var rid) &&
                _pending.TryRemove(rid.GetString()!, out var tcs))
            {
                tcs.TrySetResult(d);
            }
            else if (op == 5 && d.TryGetProperty("eventType", out var et))
            {
                var data = d.TryGetProperty("eventData", out var ed) ? ed : default;
                switch (et.GetString())
                {
                    case "RecordStateChanged" when data.ValueKind == JsonValueKind.Object:
                        var state = data.TryGetProperty("outputState", out var os) ? os.GetString() : null;
                        bool rec = state == "OBS_WEBSOCKET_OUTPUT_STARTED" || state == "OBS_WEBSOCKET_OUTPUT_RESUMED";
                        Recording = rec && state != "OBS_WEBSOCKET_OUTPUT_STOPPED" && state != "OBS_WEBSOCKET_OUTPUT_PAUSED";
                        // Paused is derived only from PAUSED, so RESUMED, STOPPED or any other
                        // state clears it.
                        Paused = state == "OBS_WEBSOCKET_OUTPUT_PAUSED";
                        string reason = data.TryGetProperty("outputReason", out var reasonEl) ? reasonEl.GetString() ?? "" : "";
                        string? filePath = data.TryGetProperty("outputPath", out var fp) ? fp.GetString() : null;
                        RecordState?.Invoke(Recording, Paused);
                        // A path sent with a start event does not count as a finished recording.
                        // Only a reason that mentions "Stopped" raises FileChanged.
                        if (!string.IsNullOrEmpty(filePath) && reason.Contains("Stopped", StringComparison.OrdinalIgnoreCase))
                            FileChanged?.Invoke(filePath);
                        break;

                    case "StreamStateChanged" when data.ValueKind == JsonValueKind.Object:
                        var actionState = data.TryGetProperty("outputState", out var snOs) ? snOs.GetString() : null;
                        // Only STARTED counts as streaming, so a starting, stopping or
                        // reconnecting state reads as not streaming.
                        bool streaming = actionState == "OBS_WEBSOCKET_OUTPUT_STARTED";
                        Streaming = streaming;
                        StreamState?.Invoke(streaming);
                        break;
                }
            }
        }
        // The read ended while we still thought we were connected: the socket died under us.
        // Release the waiters and tell subscribers. A local Dispose has already cancelled the
        // token, so it gets no notice.
        if (Connected && !_cts.IsCancellationRequested)
        {
            Connected = false;
            foreach (var w in _pending.Values) w.TrySetCanceled();
            Disconnected?.Invoke("OBS went away - the link closed.");
            return;
        }
        // A local Dispose ends the loop with the token cancelled, so no notice is sent, but any
        // caller still waiting on a reply is released here instead of sitting out its full
        // timeout.
        foreach (var w in _pending.Values) w.TrySetCanceled();
    }

    async Task SendAsync(object payload, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        // The payload is serialized before the lock is taken, so a serialization error never
        // leaves the semaphore held.
        await _send.WaitAsync(ct).ConfigureAwait(false);
        try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
        finally { _send.Release(); }
    }

    async Task<JsonElement?> ReceiveAsync(CancellationToken ct)
    {
        // A 16 KB chunk buffer. Longer messages come in several frames and are joined in the
        // stream until EndOfMessage.
        var buffer = new byte[16384];
        using var ms = new MemoryStream();
        WebSocketReceiveResult res;
        do
        {
            res = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            // A close frame yields null, which the handshake reports as a bad answer and the loop
            // treats as a dead socket.
            if (res.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, res.Count);
        } while (!res.EndOfMessage);
        using var doc = JsonDocument.Parse(ms.ToArray());
        // Clone is needed because the JsonDocument is disposed on return, and an element that was
        // not cloned would point into released memory.
        return doc.RootElement.Clone();
    }

    public void Dispose()
    {
        // Connected is cleared and the token cancelled before the abort, so the read loop sees a
        // local shutdown and sends no Disconnected notice.
        Connected = false;
        _cts.Cancel();
        try { _ws.Abort(); _ws.Dispose(); } catch (ObjectDisposedException) { }
    }
}
