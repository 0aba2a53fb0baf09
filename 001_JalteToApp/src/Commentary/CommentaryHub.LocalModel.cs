using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using JalteTo.Core.Commentary;
using JalteTo.Core.Diagnostics;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

public sealed partial class CommentaryHub : IDisposable
{
    /// <summary>One condition away: say "about to <verb>" while it can still happen.</summary>
    private void PreparePin(string key, string ticker, SetupDefinition setup, CommentaryFacts? f)
    {
        // Asks only when the local model writes the lines, and only once per key: once an
        // AboutToHit line has been prepared for this key, later pins are ignored.
        if (_s.Writer != LineWriter.Ollama || _director.HasPrepared(key, CommentKind.AboutToHit)) return;
        // The facts sentence feeds the prompt. With a 1.50 target it reads "… target 1.5%, window
        // …", because "0.##" with the invariant culture drops trailing zeros.
        string facts = ticker + " is one condition away from the setup \"" + setup.Name + "\" ("
                     + (setup.Direction == SetupDirection.Short ? "short" : "long")
                     + ", target " + setup.ExpectedMovePct.ToString("0.##", Inv) + "%, window "
                     + SetupEvaluation.Label(setup.EvaluationPeriod) + "). " + string.Join("; ", Context(ticker, f, false)) + ".";
        // A pin asks for the single AboutToHit beat, and its prepared lines lapse 20 minutes from
        // now.
        Prepare(key, facts, new[] { CommentKind.AboutToHit }, DateTimeOffset.Now.AddMinutes(20));
    }

    /// <summary>The arc just began: halfway, near-target, near-fail are worth wording ahead of time.</summary>
    private void PrepareArc(CommentArc arc, CommentaryFacts? f)
    {
        // There is no already-prepared check here, unlike PreparePin, so each call queues a fresh
        // prepare under the arc's id.
        if (_s.Writer != LineWriter.Ollama) return;
        string facts = arc.Ticker + " just started \"" + arc.Name + "\" (" + (arc.IsCube ? "a convergence cube" : "a setup") + ", "
                     + (arc.Up ? "long" : "short") + ", " + Speak.Minutes(arc.Deadline - arc.Start) + " window). "
                     + string.Join("; ", Context(arc.Ticker, f, false)) + ".";
        // Cubes ask for five beats and plain setups for six, including the halfway beat. The first
        // beat in the array becomes the example key in the prompt's JSON sample.
        var beats = arc.IsCube
            ? new[] { CommentKind.ArcNear, CommentKind.ArcNearFail, CommentKind.CubeHit, CommentKind.CubeMiss, CommentKind.CubeTimeUp }
            : new[] { CommentKind.IndicatorHalfway, CommentKind.ArcNear, CommentKind.ArcNearFail, CommentKind.SetupHit, CommentKind.SetupMiss, CommentKind.SetupTimeUp };
        // Lines stay usable until two minutes past the arc's deadline, so the time-up beat still
        // finds them.
        Prepare(arc.ArcId, facts, beats, arc.Deadline.AddMinutes(2));
    }

    /// <summary>Queues a prepare pass on a sleeping model; never more than this one call at a time.</summary>
    private void Prepare(string arcId, string facts, CommentKind[] beats, DateTimeOffset expires)
    {
        // With no model name configured, nothing is asked and the scripted lines stand.
        if (string.IsNullOrWhiteSpace(_s.OllamaModel)) return;
        // Sets _llmBusy from 0 to 1 only if it was free. When it is busy, this call is parked in
        // _llmNext, replacing any earlier parked call, so only the newest waiting request survives
        // until LlmDone replays it.
        if (Interlocked.CompareExchange(ref _llmBusy, 1, 0) != 0) { _llmNext = delegate { Prepare(arcId, facts, beats, expires); }; return; }
        // Settings are copied into locals before the background task starts, so the request uses
        // the values from the moment it was queued.
        bool emo = _s.EmotionCues; string url = _s.OllamaUrl, model = _s.OllamaModel;
        string prompt1 = new StringBuilder()
            .AppendLine("Write live stream commentary lines for a stock-trading dashboard. Facts only from below; never advise buying or selling; no hype about money.")
            .AppendLine("Max is the play-by-play voice (" + VoiceFor(Speaker.Max).Style + "): short, vivid calls of what just happened. Riley is the color voice (" + VoiceFor(Speaker.Riley).Style + "): one short line of context or perspective, or empty when there is nothing to add.")
            .AppendLine("Lines are spoken aloud: under 20 words each, natural, varied, no emoji, no hashtags.")
            .AppendLine("Use these placeholders instead of numbers (the app fills them): {ticker} {name} {price} {target} {fail} {move} {elapsed} {window}.")
            .AppendLine("{ticker} is the stock (the app says its company name or symbol, as the streamer chose): always write {ticker}, never the symbol itself. {name} is the setup's name, not the company.")
            .AppendLine(emo ? "Optional emotion cue: where it truly fits (a quick win, a near miss, a slow grind, a surprise), put ONE of [laughs] [chuckles] [sighs] [gasps] [excited] [calm] at the start of a line or between its sentences. At most one per line; most lines have none. No other stage directions."
                            : "No stage directions or sound effects.")
            .AppendLine("FACTS: " + facts)
            .AppendLine("Write one Max line and one Riley line for each of these moments: "
                + string.Join(", ", beats.Select(Beat)) + ".")
            .Append("Answer with JSON only, like {\"").Append(Beat(beats[0])).Append("\":{\"max\":\"…\",\"riley\":\"…\"}}").ToString();
        // Fire-and-forget: every exception is caught inside the task, and the finally always frees
        // the busy flag.
        _ = Task.Run(async () =>
        {
            try
            {
                // The high temperature of 0.9 gives varied wording; the answer is only the
                // brace-delimited JSON slice.
                string json = await OllamaJsonAsync(url, model, prompt1, 0.9);
                using var doc = JsonDocument.Parse(json);
                var lines = 0;
                foreach (CommentKind kind in beats)
                {
                    // A beat the model left out is skipped and keeps its scripted lines.
                    if (!doc.RootElement.TryGetProperty(Beat(kind), out JsonElement node)) continue;
                    var said = new Dictionary<Speaker, string>();
                    foreach (Speaker who in new[] { Speaker.Max, Speaker.Riley })
                    {
                        if (!node.TryGetProperty(who == Speaker.Max ? "max" : "riley", out JsonElement v)) continue;
                        // Cleaning happens before the empty check, so a line made only of quotes
                        // or a stripped cue counts as missing.
                        string text = Clean(Str(v), emo);
                        if (text.Length > 0) said[who] = text;
                    }
                    // A beat without a Max line keeps its scripted lines; Riley's may be empty.
                    if (!said.TryGetValue(Speaker.Max, out var max)) continue;
                    // The prepared pair is stored under the arc id and beat, with an empty Riley
                    // line when the model gave none.
                    _director.Prepare(arcId, kind, max, said.GetValueOrDefault(Speaker.Riley, ""), expires);
                    // Counts the lines actually stored: a beat with both voices adds 2, a Max-only
                    // beat adds 1.
                    lines += said.Count;
                }
                LlmPrepared += lines;
            }
            catch (Exception ex) { Interlocked.Increment(ref _llmFails); Note("Local LLM unavailable (" + ex.Message.Split('\n')[0] + "): scripted lines used."); }
            finally { LlmDone(); }
        });
    }

    // Try it when noteworthy facts are found; never more often than once per 90 s.
    private void RequestBanter(CommentEvent e)
    {
        // Banter is throttled to one ask every 90 s. With the last ask at 10:00:00, an event at
        // 10:01:00 is 60 s later and is dropped, not queued.
        if (string.IsNullOrWhiteSpace(_s.OllamaModel) || DateTimeOffset.Now - _lastBanterAsk < TimeSpan.FromSeconds(90)) return;
        // Uses the same single-slot queue as Prepare. Because a replayed call runs this method
        // again, the 90 s check is applied again at replay time.
        if (Interlocked.CompareExchange(ref _llmBusy, 1, 0) != 0) { _llmNext = delegate { RequestBanter(e); }; return; }
        bool emo = _s.EmotionCues;
        // The timestamp is set only once the busy flag is held, so a parked call does not start
        // the throttle.
        _lastBanterAsk = DateTimeOffset.Now;
        // Any kind not listed, such as a cube time-up, falls to the wording "completed all its
        // levels".
        string moment = e.Kind switch
        {
            CommentKind.SetupHit => "the setup \"" + e.Name + "\" just hit its target on " + e.Ticker + (e.Elapsed is { } ? " in " + Speak.Minutes(e.Elapsed.Value) : ""),
            CommentKind.SetupMiss => "the setup \"" + e.Name + "\" just missed (crossed its fail level) on " + e.Ticker,
            CommentKind.CubeHit => "the convergence cube \"" + e.Name + "\" just hit its target on " + e.Ticker,
            CommentKind.CubeMiss => "the convergence cube \"" + e.Name + "\" just missed on " + e.Ticker,
            _ => "the convergence cube \"" + e.Name + "\" just completed all its levels on " + e.Ticker,
        };
        // The history clause appears only when the setup fired earlier, for example "Earlier today
        // it fired 3 times on this ticker, 2 hits."
        string facts = moment + ". " + (e.TodayFired > 0 ? "Earlier today it fired " + e.TodayFired + " times on this ticker, " + e.TodayHits + " hits. " : "") + string.Join("; ", e.Context) + ".";
        // A coin flip picks who opens, and the sample JSON in the prompt starts with that voice
        // and then alternates.
        string first = _rng.Next(2) == 0 ? "riley" : "max";
        string prompt = new StringBuilder()
            .AppendLine("Two live commentators on a trading-dashboard stream react to what just happened, like sports co-hosts.")
            .AppendLine("Max: play-by-play, " + VoiceFor(Speaker.Max).Style + ". Riley: color commentator, " + VoiceFor(Speaker.Riley).Style + ".")
            .AppendLine("Write a short natural exchange of 2 to 4 turns, alternating, starting with " + first + ".")
            .AppendLine("Each turn at most 2 short sentences and under 22 words. Share an opinion or observation (how fast it moved, the volume, the market backdrop, how this setup has done today). Friendly, human, a little personality.")
            .AppendLine("Never advise buying or selling, never predict prices, no numbers: use the placeholders {ticker} {name} {move} {elapsed} if needed.")
            .AppendLine("Refer to the stock only as {ticker} (never the symbol); {name} is the setup's name.")
            .AppendLine(emo ? "Optional emotion cue: where it truly fits (a quick win, a near miss, a slow grind, a surprise), put ONE of [laughs] [chuckles] [sighs] [gasps] [excited] [calm] at the start of a line or between its sentences. At most one per line; most lines have none. No other stage directions. A light laugh or a sigh fits banter well."
                            : "No stage directions or sound effects.")
            .AppendLine("FACTS: " + facts)
            .Append("Answer JSON only: {\"turns\":[{\"who\":\"" + first + "\",\"text\":\"…\"},{\"who\":\"" + (first == "max" ? "riley" : "max") + "\",\"text\":\"…\"}]}")
            .ToString();
        string url = _s.OllamaUrl, model = _s.OllamaModel;
        _ = Task.Run(async () =>
        {
            try
            {
                // A slightly higher temperature than for prepared lines, since banter is meant to
                // vary more.
                string json = await OllamaJsonAsync(url, model, prompt, 0.95);
                using var doc = JsonDocument.Parse(json);
                // An answer without a "turns" array is ignored without error, and no banter is
                // added.
                if (doc.RootElement.TryGetProperty("turns", out var turns) && turns.ValueKind == JsonValueKind.Array)
                {
                    var lines = new List<(Speaker Speaker, string Text)>();
                    foreach (JsonElement t in turns.EnumerateArray())
                    {
                        // GetProperty throws when "who" or "text" is missing. The catch below then
                        // drops the whole exchange.
                        string who = Str(t.GetProperty("who")).ToLowerInvariant();
                        string text = Clean(Str(t.GetProperty("text")), emo);
                        // Empty turns are skipped; at most four turns are kept even if the model
                        // sends more.
                        if (text.Length == 0 || lines.Count >= 4) continue;
                        // Any "who" starting with "r" is Riley, and everything else, including
                        // unknown names, is Max.
                        lines.Add((who.StartsWith("r") ? Speaker.Riley : Speaker.Max, text));
                    }
                    if (lines.Count > 0)
                    {
                        // The exchange airs in the next quiet beat, or retires after two minutes.
                        _director.AddBanter(e, lines, DateTimeOffset.Now.AddMinutes(2));
                        // LlmBanter and LlmCues feed the result summary at the end of a test
                        // session.
                        LlmBanter++;
                        // Counts a line once if it holds any lowercase bracketed tag such as
                        // "[laughs]".
                        foreach (var l in lines) if (Regex.IsMatch(l.Text, "\\[[a-z ]+\\]")) LlmCues++;
                    }
                }
            }
            catch (Exception ex) { Interlocked.Increment(ref _llmFails); Note("Local LLM banter unavailable (" + ex.Message.Split('\n')[0] + ")."); }
            finally { LlmDone(); }
        });
    }

    /// <summary>
    /// One mapping serves both the prompt and the parser, so the keys the model is asked for match
    /// the keys read back. Setup and cube share "hit" and "miss", and every other kind becomes
    /// "time_up".
    /// </summary>
    private static string Beat(CommentKind k) => k switch
    {
        CommentKind.AboutToHit => "fires", CommentKind.IndicatorHalfway => "halfway", CommentKind.ArcNear => "near_target",
        CommentKind.ArcNearFail => "near_fail", CommentKind.SetupHit or CommentKind.CubeHit => "hit",
        CommentKind.SetupMiss or CommentKind.CubeMiss => "miss", _ => "time_up"
    };

    /// <summary>
    /// Flattens newlines, removes double quotes so the text can't break the quoting, normalizes cue
    /// tags, strips them when cues are off, then cuts to 170 characters.
    /// </summary>
    private static string Clean(string s, bool cues)
    {
        s = Emotion.Normalize(s.Replace("\n", " ").Replace("\"", "").Trim());
        if (!cues) s = Emotion.Strip(s);
        return s.Length <= 170 ? s : s[..170];
    }
    /// <summary>
    /// A string passes through unchanged. For an array the first string element is used, so
    /// ["a","b"] gives "a". Anything else gives null.
    /// </summary>
    private static string? Str(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Array => v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()).FirstOrDefault(),
        _ => null
    };

    /// <summary>Asks a local model for JSON; throws when it isn't running or doesn't answer.
    /// One JSON object; tolerant of a little chatter (take the braces).</summary>
    private async Task<string> OllamaJsonAsync(string url, string model, string prompt, double temperature)
    {
        // The perf scope and stopwatch cover the whole call, including the retry without "think".
        using var perf = PerfRecorder.Begin("Commentary · Ollama");
        var llmWatch = Stopwatch.StartNew();
        // A failure is counted and the perf entry is marked failed before the exception goes back
        // to the caller. The elapsed time is recorded either way.
        try { return await OllamaJsonCoreAsync(url, model, prompt, temperature).ConfigureAwait(false); }
        catch { Interlocked.Increment(ref _llmFails); perf.Fail(); throw; }
        finally { RecordLlm(llmWatch.Elapsed.TotalSeconds); }
    }

    private async Task<string> OllamaJsonCoreAsync(string url, string model, string prompt, double temperature)
    {
        // One token spans both attempts. It allows 150 s until the model has answered once,
        // because that first call may load it, and 60 s afterwards.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_ollamaWarm ? 60 : 150));
        // The second pass exists only so a request rejected because of the "think" field can be
        // sent again without it.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Both bodies ask for a non-streamed JSON answer, keep the model loaded for 30
            // minutes, and cap the output at 700 tokens. Only the first also turns thinking off.
            var body = _ollamaNoThink
                ? new { model, prompt, stream = false, format = "json", think = false, keep_alive = "30m", options = new { temperature, num_predict = 700 } }
                : (object)new { model, prompt, stream = false, format = "json", keep_alive = "30m", options = new { temperature, num_predict = 700 } };
            var watch = Stopwatch.StartNew();
            using var resp = await _http.PostAsJsonAsync(url.TrimEnd('/') + "/api/generate", body, cts.Token).ConfigureAwait(false);
            string raw = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            // The first call also loads and pins the model in memory (keep_alive 30 m),
            // so later preps and banter answer quickly instead of timing out.
            if (!resp.IsSuccessStatusCode)
            {
                // If the server rejects the request and mentions "think", the flag is cleared for
                // every later call and the loop retries without it. Because the flag is now false,
                // a second rejection throws.
                if (_ollamaNoThink && raw.Contains("think", StringComparison.OrdinalIgnoreCase)) { _ollamaNoThink = false; continue; }
                // The error text is cut to 160 characters so the note stays short.
                throw new InvalidOperationException("Ollama returned " + (int)resp.StatusCode + ": " + (raw.Length > 160 ? raw[..160] : raw));
            }
            // The first successful answer marks the model warm, which shortens later timeouts, and
            // reports the load time on the UI dispatcher.
            if (!_ollamaWarm)
            {
                _ollamaWarm = true;
                double secs = watch.Elapsed.TotalSeconds;
                _ = _ui.InvokeAsync(() => Note("Ollama answered in " + secs.ToString("0", Inv) + " s (the first call loads the model)."));
            }
            using var doc = JsonDocument.Parse(raw);
            // A missing or null "response" field counts as an empty answer rather than an error.
            string response = doc.RootElement.TryGetProperty("response", out var r) ? r.GetString() ?? "" : "";
            // reasoning-style models answer with "response": "" while thinking is on
            // the JSON can live in "thinking" (or under think:false there is no such field)
            if (string.IsNullOrWhiteSpace(response) && doc.RootElement.TryGetProperty("thinking", out var t)) response = t.GetString() ?? "";
            // Takes the span from the first "{" to the last "}". For example, "Sure! {\"a\":1}
            // done" yields {"a":1}, trimming chatter around the object.
            int start = response.IndexOf('{'), end = response.LastIndexOf('}');
            if (start < 0 || end <= start) throw new InvalidOperationException("the model sent no JSON" + (string.IsNullOrWhiteSpace(response) ? " (empty answer)" : "") + ". Try a non-thinking model such as llama3.2:3b or qwen2.5:3b");
            return response[start..(end + 1)];
        }
        throw new InvalidOperationException("Ollama didn't accept the request");
    }

    /// <summary>Sends one tiny request while the stream is warming up, so the first real
    /// prepare/banter call (a couple of seconds into the opening) isn't the one that waits
    /// for the model to load. Best-effort: never shows an error.</summary>
    private void WarmOllama()
    {
        // Warm-up never queues: if a request is already running it is skipped, since that request
        // loads the model anyway.
        if (_s.Writer != LineWriter.Ollama || string.IsNullOrWhiteSpace(_s.OllamaModel)
            || Interlocked.CompareExchange(ref _llmBusy, 1, 0) != 0) return;
        string url = _s.OllamaUrl, model = _s.OllamaModel;
        Note("Ollama: loading " + model + "…");
        _ = Task.Run(async () =>
        {
            // The reply is thrown away. What matters is the model load and the warm flag this call
            // sets.
            try { await OllamaJsonAsync(url, model, "Say {\"ok\": true}", 0.1); }
            catch (Exception ex) { Note("Ollama warm-up didn't finish (" + ex.Message.Split('\n')[0] + "); lines fall back to the defaults."); }
            finally { LlmDone(); }
        });
    }

    public int LlmPrepared { get; private set; }
    public int LlmBanter { get; private set; }
    public int LlmCues { get; private set; }
    public int LlmErrors { get; private set; }

    /// <summary>One ask at a time (the model queues on the GPU anyway) plus one queued
    /// request for the newest moment, drained by whatever asks still arrive.</summary>
    private void LlmDone()
    {
        // The flag is freed before the parked call is taken, so the replayed call can claim it
        // again.
        Interlocked.Exchange(ref _llmBusy, 0);
        // The swap takes the parked call and clears the slot in one step, so a parked call runs at
        // most once.
        Action? next = Interlocked.Exchange(ref _llmNext, null);
        // The parked call is replayed on the UI dispatcher, and only if commentary is still
        // running; otherwise it is dropped.
        if (next is not null) _ = _ui.InvokeAsync(() => { if (Running) next(); });
    }

    public bool DemoRunning => _demo;

    public string ObsText
    {
        get
        {
            // While stopped, the text depends only on whether sync is on. Once running, checks go
            // from sync setting to connection to recording state.
            if (!Running) return !_s.ObsSync ? "sync off (not needed to see the overlay)" : "will connect when commentary starts";
            if (!_s.ObsSync) return "sync off (not needed to see the overlay)";
            if (_obs?.Connected != true) return "not connected (check Tools → WebSocket Server Settings in OBS)";
            if (!_obsRecording) return "connected · not recording";
            return _obsPaused ? "connected · recording paused" : "connected · recording";
        }
    }

    /// <summary>Plays a made-up day as fast as the settings allow, ends and reports it.
    /// Works with the markets closed; nothing here is market data.</summary>
    public async Task<string?> DemoAsync(CommentarySettings settings, Action<string>? progress = null,
                                         bool ollama = false, bool session = false)
    {
        // A second test while one is running returns null and does nothing.
        if (_demo) return null;
        if (Running) return "Stop commentary first. The test runs exactly like live commentary, on made-up tickers.";
        // The test runs on a copy, so the streamer's own settings are left as they were.
        var test = CloneForTest(settings);
        if (ollama) { test.Writer = LineWriter.Ollama; test.Banter = true; }
        _demoBoard = new DemoBoard(_source, test.Tickers.Select(t => t.Ticker).ToList(), DateTimeOffset.Now);
        // Up to eight watch-list rows become priority rows.
        test.PriorityRows = Math.Min(test.Tickers.Count, 8);   // every watch list row gets a card
        // When there are fewer than 12 tickers, up to two of the board's other tickers are added
        // if not already present, so filler and spotlight paths run too.
        foreach (string other in _demoBoard.Others.Take(2))        // a filler and a spotlight, so those are exercised too
            if (test.Tickers.Count < 12 && test.For(other) is null)
                test.Tickers.Add(new CommentaryTicker { Ticker = other, Name = CommentaryNames.Guess(other), Vwap = false, DayHighLow = false, BigMovePct = 1.0m, BigMoveMinutes = 2 });
        // One timeline for the player: charts at most every 30 s, found at most a
        // minute late (the real ones use the delayed 15-minute feed).
        test.ChartCooldownSeconds = Math.Min(test.ChartCooldownSeconds, 30);   // at most one chart per 30 s during a test
        // Test runs shorten the visual wait to 15 s and speak lines with no delay.
        test.VisualWaitSeconds = 15;
        test.LateLineSeconds = 0;                                  // words as the triggers happen
        test.ChartSeconds = Math.Min(test.ChartSeconds, 12);       // a short test clip
        bool swapped = false, wrapDone = false, newsDone = false, runDone = false,
             buzzDone = false, trapDone = false, futuresDone = false, sliderDone = false,
             pmDone = false;
        int avatarStep = -1;
        // Records the baseline so the final report counts only prepared lines said during this
        // test.
        int usedBefore = _director.PreparedUsed;
        _demoAnnounced = 0;
        // The demo board replaces the live source for everything that reads _board, and it is put
        // back if start fails.
        _board = _demoBoard;
        _demo = true;
        // StartAsync returns an error message on failure. The demo state is then undone and that
        // message is returned.
        if (await StartAsync(test, true, true) is { } err) { _board = _source; _demoBoard = null; _demo = false; return err; }
        if (session && _session != null) _session.SessionName = "Test Session";
        string first = _demoBoard.Tickers[0];
        Note("Test session: live commentary on made-up prices for " + string.Join(", ", _demoBoard.Tickers)
           + ". Files go to a session folder ending in _test."
           + (test.Writer == LineWriter.Ollama ? " Lines and banter from Ollama (" + test.OllamaModel + ")" + (test.EmotionCues ? ", with emotion cues." : ".") : ""));
        if (test.Fillers.Any())
            Note("Test fillers (Spotlight, slot 6): " + string.Join(", ", test.Fillers.Select(f => f.Ticker))
               + ". Charts at most every 30 s; delayed prices use 1 minute.");
        // A full session runs its own opening first (intro track, hosts, the watch list).
        if (session) await TestOpeningAsync();
        // Opens with a spoken note that the prices are made up.
        Say(first, "this is a test session with made-up prices; nothing here is real");
        // Polls once a second. Each one-shot event fires at its time and sets its flag: futures at
        // 8 s, news at 25, pre-market at 44, upper-boundary run at 84, buzz at 135, swap at 150,
        // slider at 165, bear trap at 196, wrap-up at 235 (sessions only).
        while (_demo && Running)
        {
            DemoBoard board = _demoBoard;
            // The loop ends when the board finishes, the board is cleared, or commentary stops.
            if (board is null || board.Done) break;
            if (session && !wrapDone && board.Elapsed.TotalSeconds >= 235)
            {
                wrapDone = true;
                _wrapUp = true;
                Note("Test session: wrap-up.");
                RecapNow(5, "Test Session");
                if (test.SliderAutoScoreboard) _ = PlaySliderAsync(SliderKind.Scoreboard);
            }
            // Pre-market banter so both ways of showing markets closed are
            // reachable: the first pair shows which benchmarks are open
            // (stock index futures), the second the futures/pre-market board.
            if (!futuresDone && board.Elapsed.TotalSeconds >= 8) { futuresDone = true; DemoPremarket(0); }
            if (!pmDone && board.Elapsed.TotalSeconds >= 44) { pmDone = true; DemoPremarket(1); }
            // The avatar picture changes each 30 s block. At 65 s the step is 2, so step 2 runs
            // once when the block begins.
            int step = (int)(board.Elapsed.TotalSeconds / 30);
            if (step != avatarStep) { avatarStep = step; DemoAvatars(step); }   // a new picture every 30 s
            IReadOnlyList<string> tickers = board.Tickers;
            if (!newsDone && board.Elapsed.TotalSeconds >= 25)              // a Tier-1 headline bursts through the newsroom
            {
                newsDone = true;
                // Uses the second ticker when there is one. With a single ticker, Math.Min gives
                // index 0.
                DemoNews(tickers[Math.Min(1, tickers.Count - 1)]);
            }
            if (!runDone && board.Elapsed.TotalSeconds >= 84)               // a heavy one-way run: open up the door
            {
                runDone = true;
                // 2 % Count keeps the index in range: with two tickers it picks index 0, with
                // three or more index 2.
                DemoTrap(tickers[2 % tickers.Count], TrapKind.UpperBoundary);
            }
            if (!sliderDone && board.Elapsed.TotalSeconds >= 165)           // a hot slider, straight from the Slider's collection
            {
                sliderDone = true;
                _ = PlaySliderAsync(SliderKind.Hot);
            }
            if (!buzzDone && board.Elapsed.TotalSeconds >= 135)             // social buzz: surge, then a call banter can riff on
            {
                buzzDone = true;
                DemoBuzz(tickers[2 % tickers.Count]);
            }
            if (!trapDone && board.Elapsed.TotalSeconds >= 196)             // a trap: stops out, opens UNDER support
            {
                trapDone = true;
                DemoTrap(tickers[0], TrapKind.BearTrap);
            }
            if (!swapped && board.Elapsed.TotalSeconds >= 150)
            {
                // Mid-show drag-and-drop overwrites watch-list slots first.
                if (test.PriorityRows is >= 2)
                {
                    swapped = true;
                    (test.Tickers[0], test.Tickers[1]) = (test.Tickers[1], test.Tickers[0]);
                    Note("Test: slots 1 and 2 swapped tickers (like moving rows in the watch list).");
                }
            }
            // The progress text reads, for example, "Test running: 2:05 of 5:00".
            progress?.Invoke("Test running: " + Mmss(board.Elapsed) + " of 5:00");
            await Task.Delay(1000);
        }
        // The report and the close run only when the loop ended on its own, not after StopDemo or
        // a stop.
        if (_demo && Running)
        {
            if (session)
            {
                // A session closes properly: the band signs off, the closing
                // track answers the wrap-up report, and it all lands in the file.
                SayDirect(Speaker.Riley, "👋 That's the test session. Back tomorrow.", "That's the test session. Back tomorrow.");
                // The closing hold is set while the closing track plays and cleared after
                // StopAsync returns.
                _closingHold = true;
                await TestClosingAsync(progress);
            }
            else Say(first, "that's the end of the test run");
            progress?.Invoke("Test finishing…");
            // The Ollama figures are added only when the model wrote the lines. "Said" is
            // PreparedUsed minus the baseline taken at the start.
            string result = "Test session finished."
                + (test.Writer == LineWriter.Ollama
                    ? " Ollama: " + LlmPrepared + " lines prepared, " + (_director.PreparedUsed - usedBefore) + " of them said, "
                      + LlmBanter + " banter exchanges, " + LlmCues + " lines with an emotion cue"
                      + (LlmErrors > 0 ? ", " + LlmErrors + " failed requests (see above)" : "") + "."
                    : "");
            Note(result);
            // Gives pending speech up to 30 s to finish before stopping.
            await StopAsync(TimeSpan.FromSeconds(30));
            _closingHold = false;
        }
        progress?.Invoke("");
        return null;
    }

    /// <summary>The test session's opening: intro track, hosts, then the
    /// watch-list callout.</summary>
    private async Task TestOpeningAsync()
    {
        HoldForOpening();
        // The demo clock is paused during the opening and resumed in the finally, so the scripted
        // timeline starts after the opening.
        _demoBoard?.Pause(DateTimeOffset.Now);   // opening music + bell would stall the fast-forwarded clock
        try
        {
            // Give the players a head start before the opening music goes out.
            await Task.Delay(2500);
            try
            {
                // A null length means no track played. Otherwise the method waits for the track
                // plus 0.6 s.
                if (await PlaySegmentMusicAsync(true, "Test Session") is { } length)
                { await Task.Delay(length + TimeSpan.FromSeconds(0.6)); }
                else
                    Note("Test session: no opening music (no intro_… track in the music folder, or the Slider / Overlay B source isn't connected).");
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or TaskCanceledException)
            { Note("Opening music skipped: " + ex.Message); }
            // Host intros are skipped when turned off or if commentary stopped during the music.
            if (Running && _s.HostIntros != HostIntroMode.Off) await IntroduceHostsAsync();
            if (Running)
            {
                DateTimeOffset et = SessionSlicePlan.EasternNow();
                // Names up to four priority tickers, spoken one way in the line and shown another
                // way on the overlay.
                var watching = _s.Priority.Take(4).Select(t => SayName(t.Ticker)).ToList();
                string hi = SessionLines.Opening("Test Session", et, watching, _glossRng);
                string overlay = "🎬 Test Session" + (watching.Count > 0
                    ? " · watching " + string.Join(", ", _s.Priority.Take(4).Select(t => Shown(t.Ticker))) : "");
                SayDirect(Speaker.Max, overlay, hi);
                await WaitForVoicesAsync(TimeSpan.FromSeconds(30));
            }
        }
        finally
        {
            // The finally clears the opening hold and resumes the clock even if the music or
            // voices threw.
            _openingHoldUntil = DateTimeOffset.MinValue;
            _demoBoard?.Resume(DateTimeOffset.Now);
        }
    }

    /// <summary>Test-session close: let the wrap-up report play first (its slider
    /// split lands in the file), then the closing track.</summary>
    private async Task TestClosingAsync(Action<string>? progress)
    {
        try
        {
            progress?.Invoke("Test session: closing…");
            // Voices are drained first, then the slider, so the wrap-up report finishes before the
            // closing track starts.
            await WaitForVoicesAsync(TimeSpan.FromSeconds(20));
            await WaitForSliderAsync(TimeSpan.FromSeconds(30));
            if (await PlaySegmentMusicAsync(false, "Test Session", sub: "Thanks for watching") is { } length)
            { await Task.Delay(length + TimeSpan.FromSeconds(1)); }
            else
                Note("Test session: no closing music (no outro_… track in the music folder, or the Slider / Overlay B source isn't connected).");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or TaskCanceledException)
        { Note("Closing music skipped: " + ex.Message); }
    }

    /// <summary>
    /// Stops commentary without waiting. The running demo loop then sees Running go false and
    /// exits.
    /// </summary>
    public void StopDemo() { if (_demo) _ = StopAsync(); }

    private void Say(string ticker, string detail)
    {
        // Builds a DemoNote event and queues every line the director writes for it, using the
        // current recording time.
        var e = new CommentEvent { Kind = CommentKind.DemoNote, Ticker = ticker, At = DateTimeOffset.Now, Rec = RecNow, Detail = detail };
        // The current Eastern time as "HH:mm" is passed along with each queued line.
        var offHours = SessionSlicePlan.EasternNow().ToString("HH:mm", Inv);
        foreach (CommentLine line in _director.LinesFor(e, _s)) Enqueue(line, RecNow, offHours);
    }

    /// <summary>
    /// Whole minutes then zero-padded seconds: 125 s gives "2:05", and 65 minutes gives "65:00"
    /// because minutes are not wrapped into hours.
    /// </summary>
    private static string Mmss(TimeSpan t) => ((int)t.TotalMinutes).ToString(Inv) + ":" + t.Seconds.ToString("00", Inv);
}
