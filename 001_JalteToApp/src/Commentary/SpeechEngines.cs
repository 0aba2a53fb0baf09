using System.IO;
using System.Net.Http;
using JalteTo.Core.Commentary;
using System.Net.Http.Json;
using System.Speech.Synthesis;

namespace JalteTo.App.Commentary;

/// <summary>
/// Turns the coach's line into speech.
/// From the most natural to the quickest to fit: <c>Server</c> is any OpenAI
/// compatible speech server, <c>Piper</c> a local neural voice file,
/// <c>Windows</c> the built in voices. A failed engine falls back to the
/// Windows voice so the coach is never silent.
/// </summary>
public sealed class SpeechEngines
{
    int _made;

    /// <summary>How many spoken lines fell back to the Windows voice.</summary>
    public int Fallbacks { get; private set; }

    /// <summary>Description of the audio format the server last sent, for diagnostics.</summary>
    public string? LastServerFormat { get; private set; }

    /// <summary>Average time it takes to make one line, to show in the panel.</summary>
    public double AvgSeconds { get; private set; }

    /// <summary>The voices the Windows engine can offer; empty without the desktop runtime.</summary>
    public static IReadOnlyList<string> WindowsVoices()
    {
        // Creating the synthesizer throws where the Windows speech runtime is missing. These
        // exceptions turn into an empty list instead of a crash.
        try
        {
            using var synth = new SpeechSynthesizer();
            return synth.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).ToList();
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>Says <paramref name="text"/> with the picked engine, falling back to Windows.</summary>
    public async Task<(byte[]? Wav, string? Error)> SpeakAsync(CommentaryVoice v, string text, CancellationToken ct)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Engines without voice control read steady.
        var emotion = v.Emotion == EmotionMode.Dynamic && v.Engine != SpeechEngine.Server ? EmotionMode.Human : v.Emotion;
        var (said, factor) = Emotion.ForVoice(text, emotion);
        // Emotion can push the speed factor out of range, so the result is held to 0.5..2 before
        // any engine sees it.
        double speed = Math.Clamp(v.Speed * factor, 0.5, 2);
        byte[]? wav;
        string? error;
        switch (v.Engine)
        {
            case SpeechEngine.Piper:
                (wav, error) = await PiperAsync(v, said, speed, ct).ConfigureAwait(false);
                break;
            case SpeechEngine.Server:
                (wav, error) = await ServerAsync(v, said, speed, ct).ConfigureAwait(false);
                break;
            case SpeechEngine.Windows:
                (wav, error) = await Task.Run(() => Windows(v.Voice, speed, said), ct).ConfigureAwait(false);
                break;
            default:
                (wav, error) = (null, null);
                break;
        }

        // Only Server and Piper fall back. A Windows failure has nothing left to fall back to.
        if (wav is null && v.Engine is SpeechEngine.Server or SpeechEngine.Piper)
        {
            // Say it, worse, but say it: fall back in the same tone as the
            // voice it replaces, through the fallback voice.
            Fallbacks++;
            // The emotion is worked out again from the original text. Calm and Flat map to Calm
            // and everything else maps to Human, so the fallback never uses Dynamic.
            var (fbText, fbFactor) = Emotion.ForVoice(text, v.Emotion is EmotionMode.Calm or EmotionMode.Flat ? EmotionMode.Calm : EmotionMode.Human);
            (wav, _) = await Task.Run(
                () => Windows(v.FallbackVoice, Math.Clamp(v.Speed * fbFactor, 0.5, 2), fbText),
                ct).ConfigureAwait(false);
            // The engine's own error is kept even when the fallback worked, so the user still sees
            // why the chosen engine failed.
            error = (error ?? "engine failed") + (wav is not null ? " · used the Windows voice" : "");
        }

        // Normalize returning null keeps the unnormalized audio rather than losing the line.
        if (wav is not null && v.Engine != SpeechEngine.Server)
            wav = Core.Commentary.WavPcm.Normalize(wav) ?? wav; // the Server scales its audio itself

        if (wav is not null)
        {
            _made++;
            // Running mean that needs no stored history: after lines taking 2 s and 4 s, the
            // second step gives 2 + (4 − 2) / 2 = 3 s. It includes the fallback time, so slow
            // engines that fall back still count.
            AvgSeconds += (watch.Elapsed.TotalSeconds - AvgSeconds) / _made;
        }

        return (wav, error);
    }

    /// <summary>Built in Windows voice: familiar, works everywhere, robotic.</summary>
    static (byte[]? Wav, string? Error) Windows(string? voice, double speed, string text)
    {
        try
        {
            using var synth = new SpeechSynthesizer();
            if (!string.IsNullOrWhiteSpace(voice))
            {
                try { synth.SelectVoice(voice); }
                catch (ArgumentException) { /* voice not installed, keep the default */ }
            }
            // Maps the speed multiplier onto the synthesizer's −10..10 rate scale: 1.5 gives
            // round(5) = 5 and 0.5 gives −5. The clamp keeps the value inside the range the
            // synthesizer accepts.
            synth.Rate = Math.Clamp((int)Math.Round((speed - 1) * 10), -10, 10);
            using var stream = new MemoryStream();
            // The output has to be detached from the memory stream before it is read. Otherwise
            // the wave data may be incomplete.
            synth.SetOutputToWaveStream(stream);
            synth.Speak(text);
            synth.SetOutputToNull();
            return (stream.ToArray(), null);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            return (null, "Windows voice failed: " + ex.Message);
        }
    }

    /// <summary>Local neural voice (Piper): natural speech, fully offline.</summary>
    static async Task<(byte[]? Wav, string? Error)> PiperAsync(CommentaryVoice v, string text, double speed, CancellationToken ct)
    {
        if (!File.Exists(v.PiperExe) || !File.Exists(v.PiperModel))
            return (null, "Piper: set the program and the voice (.onnx) file");
        // A fresh random name per call lets parallel lines avoid clobbering each other's output
        // files.
        var wavFile = Path.Combine(Path.GetTempPath(), "flux_piper_" + Guid.NewGuid().ToString("N")[..8] + ".wav");
        try
        {
            var start = new System.Diagnostics.ProcessStartInfo(v.PiperExe)
                { RedirectStandardInput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            start.ArgumentList.Add("--model");
            start.ArgumentList.Add(v.PiperModel);
            start.ArgumentList.Add("--output_file");
            start.ArgumentList.Add(wavFile);
            start.ArgumentList.Add("--length_scale");
            // Piper's length scale stretches duration, so it is the inverse of speed: 2× speed
            // gives 0.5 and 0.5× speed gives 2. The invariant culture keeps the decimal point from
            // turning into a comma on other locales.
            start.ArgumentList.Add((1 / Math.Clamp(speed, 0.5, 2))
                .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
            using var proc = System.Diagnostics.Process.Start(start);
            if (proc is null) return (null, "Piper didn't start");
            // The text goes in over standard input. Closing it afterwards ends the input, so Piper
            // can finish and exit.
            await proc.StandardInput.WriteLineAsync(text.AsMemory(), ct).ConfigureAwait(false);
            proc.StandardInput.Close();
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 15 second cap also covers a Piper process that hangs. Its cancellation lands in
            // the OperationCanceledException handler and reports an error. The process itself is
            // not killed here.
            limit.CancelAfter(TimeSpan.FromSeconds(15));
            await proc.WaitForExitAsync(limit.Token).ConfigureAwait(false);
            if (!File.Exists(wavFile)) return (null, "Piper made no audio");
            return (await File.ReadAllBytesAsync(wavFile, ct).ConfigureAwait(false), null);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException
                                         or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            return (null, "Piper: " + ex.Message);
        }
        finally
        {
            // Runs even when Piper failed or was cancelled, so the temp files do not pile up. A
            // missing file is not an error for File.Delete.
            try { File.Delete(wavFile); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A single client is shared by every request. Its 20 second timeout bounds speech requests,
    /// while voice listing and status checks use shorter per-call tokens.
    /// </summary>
    readonly System.Net.Http.HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Any speech server speaking the OpenAI <c>/v1/audio/speech</c> API.</summary>
    async Task<(byte[]? Wav, string? Error)> ServerAsync(CommentaryVoice v, string text, double speed, CancellationToken ct)
    {
        try
        {
            var body = new
            {
                model = v.ServerModel,
                input = text,
                voice = v.Voice,
                response_format = "wav",
                speed,
                stream = false
            };
            using var resp = await _http.PostAsJsonAsync(
                v.ServerUrl.TrimEnd('/') + "/v1/audio/speech", body, ct).ConfigureAwait(false);
            // The body is read before the status is checked, so a failed response can show the
            // server's own message.
            var data = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // Only the first 200 bytes go into the message, with newlines turned into spaces
                // so it stays on one status line.
                var why = System.Text.Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 200)).Replace("\n", " ");
                return (null, "Speech server returned " + (int)resp.StatusCode
                    + (why.Length > 0 ? ": " + why : "")
                    + (string.IsNullOrWhiteSpace(v.Voice)
                        ? " (pick a voice: Load voices)"
                        : ""));
            }
            // 44 bytes is the size of a bare WAV header, so anything this short carries no
            // samples.
            if (data.Length <= 44) return (null, "Speech server sent no audio");
            LastServerFormat = Core.Commentary.WavPcm.Describe(data);
            // The raw reply is written to a fixed temp file for diagnostics and overwritten each
            // time. A failure to write it must not fail the speech.
            try { File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "JalteTo_tts_last_raw.wav"), data); }
            catch (IOException) { }
            var wav = Core.Commentary.WavPcm.Normalize(data);
            return wav is not null ? (wav, null)
                : (null, "Speech server didn't send WAV audio (" + (resp.Content.Headers.ContentType?.MediaType ?? "unknown") + ")");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException
            or InvalidOperationException)
        {
            return (null, "Couldn't reach the speech server at " + v.ServerUrl);
        }
    }

    /// <summary>
    /// Asks the server what voices it knows and returns their names: the
    /// OpenAI-compatible <c>/v1/audio/voices</c>, accepting both shapes a
    /// server answers in: a bare list or <c>{"voices": [...]}</c>.
    /// </summary>
    public async Task<(List<string> Voices, string? Error)> ServerVoicesAsync(string url)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var json = await _http.GetStringAsync(url.TrimEnd('/') + "/v1/audio/voices", cts.Token).ConfigureAwait(false);
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            var arr = root.ValueKind == System.Text.Json.JsonValueKind.Array ? root
                : root.TryGetProperty("voices", out var v) ? v : default;
            var voices = new List<string>();
            if (arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in arr.EnumerateArray())
                {
                    // Each entry may be a plain string or an object. An "id" is preferred over a
                    // "name", and entries with neither are dropped.
                    var name = item.ValueKind == System.Text.Json.JsonValueKind.String ? item.GetString()
                        : item.ValueKind == System.Text.Json.JsonValueKind.Object && item.TryGetProperty("id", out var id) ? id.GetString()
                        : item.ValueKind == System.Text.Json.JsonValueKind.Object && item.TryGetProperty("name", out var nm) ? nm.GetString()
                        : null;
                    if (!string.IsNullOrWhiteSpace(name)) voices.Add(name!);
                }
            voices.Sort(StringComparer.OrdinalIgnoreCase);
            // An empty list is returned with a hint and not treated as an error, so the user can
            // still type a voice name.
            return (voices, voices.Count == 0 ? "The server listed no voices; type the voice name." : null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException
            or System.Text.Json.JsonException or InvalidOperationException)
        {
            return (new List<string>(), "Couldn't reach the speech server at " + url + ". Is it running?");
        }
    }

    /// <summary>Whether the picked engine seems usable, for the status line.</summary>
    public async Task<string> StatusAsync(CommentaryVoice v)
    {
        switch (v.Engine)
        {
            case SpeechEngine.Windows:
                return WindowsVoices().Count > 0 ? "● ready" : "no Windows voices found";
            case SpeechEngine.Piper:
                return File.Exists(v.PiperExe) && File.Exists(v.PiperModel) ? "● ready" : "set the program and the voice file";
            case SpeechEngine.Server:
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    // Any HTTP answer, even an error status, counts as running. Only a failure to
                    // connect, or the 3 second timeout, marks the server as down.
                    using var resp = await _http.GetAsync(v.ServerUrl.TrimEnd('/') + "/", cts.Token).ConfigureAwait(false);
                    return "● running";
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
                {
                    return "not running at " + v.ServerUrl;
                }
            default:
                return "off (text only)";
        }
    }

    /// <summary>The voice pack beside the app: its folder of Piper voice files.</summary>
    public static PackFolder VoicePack { get; } = new(Path.Combine(ChatterboxPack.Folder, "piper"));

    /// <summary>The bundled Piper voices (one .onnx file each), by name.</summary>
    public static IReadOnlyList<(string Voice, string Model)> AvailablePackVoices() => VoicePack.Voices();

    /// <summary>
    /// The loudness a voice plays at: Piper voices come out quieter than the Windows and server
    /// voices, so they get a fixed lift; the others play as made.
    /// </summary>
    public static double VolumeBoost(CommentaryVoice v) =>
        v.Engine == SpeechEngine.Piper || v is { Engine: SpeechEngine.Windows, Piper: true } ? 1.4 : 1.0;

    /// <summary>A folder of Piper voice files.</summary>
    public sealed class PackFolder(string folder)
    {
        public string Folder => folder;

        public IReadOnlyList<(string Voice, string Model)> Voices() =>
            Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.onnx", SearchOption.AllDirectories)
                    .Select(f => (Path.GetFileNameWithoutExtension(f), f)).OrderBy(x => x.Item1).ToList()
                : [];

        /// <summary>The voice file for a bundled voice name; empty when the pack lacks it.</summary>
        public string FindVoice(string name) =>
            Voices().FirstOrDefault(x => string.Equals(x.Voice, name.Trim(), StringComparison.OrdinalIgnoreCase)).Model ?? "";
    }
}
