using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using JalteTo.Core.Commentary;
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

public sealed partial class CommentaryHub
{
    /// <summary>A scratch copy of the settings for the Test button. Blank tickers are dropped, and NVDA · TSLA · AMD
    /// stand in when none are left. The top ticker gets the vs_spike chip, gaps are capped at 30 s and missing
    /// names are guessed. The real settings are untouched.</summary>
    static CommentarySettings CloneForTest(CommentarySettings s)
    {
        // A JSON round trip gives a deep copy, so trimming tickers and gaps below never touches
        // the live settings. A null result falls back to defaults.
        var c = JsonSerializer.Deserialize<CommentarySettings>(JsonSerializer.Serialize(s)) ?? new CommentarySettings();
        c.Tickers = [.. c.Tickers.Where(t => !string.IsNullOrWhiteSpace(t.Ticker))];
        if (c.Tickers.Count == 0) c.Tickers = [.. new[] { "NVDA", "TSLA", "AMD" }.Select(t => new CommentaryTicker { Ticker = t })];
        // Union keeps existing chips and adds vs_spike only when no case-insensitive match is
        // present, so the chip is never duplicated.
        c.Tickers[0].Chips = [.. c.Tickers[0].Chips.Union(new[] { "vs_spike" }, StringComparer.OrdinalIgnoreCase)];
        foreach (var t in c.Tickers)
        {
            t.GapSeconds = Math.Min(t.GapSeconds, 30);
            if (string.IsNullOrWhiteSpace(t.Name)) t.Name = CommentaryNames.Guess(t.Ticker);
        }
        return c;
    }

    // ══════════════════════════ FILLER NEWS ══════════════════════════

    /// <summary>The last outcome of preparing the filler file, for the settings page.</summary>
    public string? FillerStatus { get; private set; }

    static DateOnly EtDay() => DateOnly.FromDateTime(SessionSlicePlan.EasternNow().DateTime);

    /// <summary>This runs once per trading day, between the prep time and 15:30 ET, with the layer on. It loads
    /// today's file if it already has stories. Otherwise it builds the file in the background.</summary>
    void DueFillerJob(CommentarySettings s)
    {
        if (!s.FillerNews || _fillerBusy || !SchedulePlan.TryTime(s.FillerPrepTime, out var at)) return;
        var now = SessionSlicePlan.EasternNow();
        var day = DateOnly.FromDateTime(now.DateTime);
        if (!MarketCalendar.IsTradingDay(day) || now.TimeOfDay < at || now.TimeOfDay > new TimeSpan(15, 30, 0)
            || _fillerDay == day) return;
        _fillerDay = day;
        var loaded = FillerBook.Load(_dataRoot, day);
        if (loaded is { Stories.Count: > 0 }) _filler = loaded; // already prepared this day
        else PrepareFillerAsync(s); // fire-and-forget: builds and saves
    }

    /// <summary>Build today's filler file now. It takes news of the last 18 hours for the watch list, with the
    /// board's tickers filling up to 50. It chooses up to FillerCount (1–15) stories and scripts each one
    /// max→riley. The Ollama model writes the script when it is set, otherwise the templates do. The file is
    /// then saved. The outcome lands in <see cref="FillerStatus"/>.</summary>
    public async Task<string> PrepareFillerAsync(CommentarySettings s)
    {
        // A second caller gets the current status instead of starting a parallel build.
        // _fillerBusy is reset in the finally below on every path.
        if (_fillerBusy) return FillerStatus ?? "Preparing…";
        _fillerBusy = true;
        try
        {
            var day = EtDay();
            var watched = new HashSet<string>(s.Tickers.Select(t => t.Ticker.Trim().ToUpperInvariant()).Where(t => t.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // Prefer the watch list; the board's tickers fill up to 50.
            var symbols = watched.Concat(_source.CommentaryBoardTickers())
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(50).ToList();
            if (symbols.Count == 0) return FillerStatus = "Filler: no tickers on the watch list or board.";
            // The whole news fetch is capped at four minutes. A timeout surfaces as
            // OperationCanceledException and is caught below as a status message.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(4));
            var (items, error) = await _source.CommentaryNewsAsync(symbols, DateTimeOffset.UtcNow.AddHours(-18), cts.Token);
            if (error != null) return FillerStatus = "Filler: " + error;
            ScanCeoNews(s, items);
            var pool = FillerBook.Choose(items, watched, Math.Clamp(s.FillerCount, 1, 15));
            if (pool.Count == 0) return FillerStatus = "Filler: no news for your tickers in the last 18 hours.";

            var book = new FillerBook { Day = day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), PreparedAt = DateTimeOffset.Now };
            int byModel = 0;
            foreach (var n in pool)
            {
                // Stories are filed under a watched ticker when one appears, and otherwise under
                // the story's first symbol.
                var tk = n.Symbols.FirstOrDefault(watched.Contains) ?? n.Symbols[0];
                var friendly = s.For(tk)?.Name is { Length: > 0 } name ? name.Trim() : CommentaryNames.Guess(tk);
                // The template script is built first, so a model failure or an unusable answer
                // still leaves a spoken script.
                var (max, riley) = FillerBook.Template(n, tk, friendly, _fillerRng);
                var model = false;
                if (!string.IsNullOrWhiteSpace(s.OllamaModel) && !string.IsNullOrWhiteSpace(s.OllamaUrl))
                {
                    try
                    {
                        var prompt = "Write a short spoken script for a live stock-market stream about this news. Two voices: Max " +
                            "reads the story in one or two plain sentences (say the company name, not the ticker), Riley adds one " +
                            "sentence on why it can matter today. Facts from the headline and summary only: no advice, no " +
                            "predictions, no prices. Answer JSON only: {\"max\":\"…\",\"riley\":\"…\"}\n" +
                            $"Company: {(string.IsNullOrWhiteSpace(friendly) ? tk : friendly)} ({tk})\nHeadline: {n.Headline}\nSummary: {(n.Summary.Length > 600 ? n.Summary[..600] : n.Summary)}";
                        using var doc = JsonDocument.Parse(await OllamaJsonAsync(s.OllamaUrl!, s.OllamaModel!, prompt, 0.5));
                        var mx = doc.RootElement.TryGetProperty("max", out var e) ? e.GetString() : null;
                        var ry = doc.RootElement.TryGetProperty("riley", out var f) ? f.GetString() : null;
                        // The model's text is taken only when "max" is non-empty and under 400
                        // characters. A missing or over-long "riley" (over 300) keeps the template
                        // line, while max from the model is still used.
                        if (!string.IsNullOrWhiteSpace(mx) && mx.Length < 400)
                        {
                            max = mx.Trim();
                            riley = string.IsNullOrWhiteSpace(ry) || ry.Length > 300 ? riley : ry.Trim();
                            model = true;
                            byModel++;
                        }
                    }
                    catch (Exception e) when (e is HttpRequestException
                        or OperationCanceledException or JsonException or InvalidOperationException or UriFormatException) { }
                }
                book.Stories.Add(new FillerStory
                {
                    Id = n.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    Ticker = tk, Headline = n.Headline, Source = n.Source, Tag = n.Tag, At = n.At,
                    Max = max, Riley = riley, ByModel = model,
                });
            }
            // The file is saved before _filler is swapped in. If the save throws, the caught
            // IOException leaves the previous book in memory.
            book.Save(_dataRoot, day);

            _filler = book;
            _fillerDay = day;
            FillerStatus = $"Filler: {book.Stories.Count} stories prepared at {SessionSlicePlan.EasternNow().ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)} ET"
                + (byModel > 0 ? $" ({byModel} scripted by Ollama)" : " (template scripts)") + $" · {Path.GetFileName(FillerBook.PathFor(_dataRoot, day))}";
            Note(FillerStatus);
            return FillerStatus;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OperationCanceledException or HttpRequestException)
        {
            return FillerStatus = "Filler: " + e.Message;
        }
        finally
        {
            _fillerBusy = false;
        }
    }

    /// <summary>Load today's file. If there is none yet on a trading day with the layer on, prepare it at
    /// once.</summary>
    void LoadFiller()
    {
        // Resetting to MinValue makes the first eligible tick treat the cadence as already
        // elapsed.
        _lastFiller = DateTimeOffset.MinValue;
        if (!_s.FillerNews || _demo) return;
        var day = EtDay();
        _filler = FillerBook.Load(_dataRoot, day);
        if (_filler == null && MarketCalendar.IsTradingDay(day))
        {
            _fillerDay = day;
            // _fillerDay is set first so that DueFillerJob doesn't start a second build for the
            // same day while this one runs.
            PrepareFillerAsync(_s); // fire-and-forget
        }
    }

    /// <summary>Called every tick. A story plays once the cadence has passed, the room has been quiet long enough
    /// and no planned segment is due. The next unused story is then voiced max→riley and its card is shown.
    /// A played story is marked used and saved at once, so a stop/restart cannot replay it.</summary>
    void PumpFiller(DateTimeOffset now)
    {
        if (!_s.FillerNews || _demo || _filler == null) return;
        // The cadence is never under 5 minutes and the required quiet is never under 20 seconds,
        // whatever the settings hold.
        if ((now - _lastFiller).TotalMinutes < Math.Max(5, _s.FillerEveryMinutes)
            || !QuietFor(now, Math.Max(20, _s.FillerQuietSeconds)) || PlannedSoon(now)) return;
        var today = EtDay();
        if (_filler.Day != today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) return;
        var st = _filler.Next();
        if (st == null) return;
        _lastFiller = now;
        // The story is marked used before it is voiced. A failed save is ignored, so in that case
        // the used flag only lives in memory.
        st.Used = true;
        try
        {
            _filler.Save(_dataRoot, today); // so a stop/restart cannot replay it
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        var ev = new CommentEvent
        {
            Kind = CommentKind.News, Ticker = st.Ticker, At = now, Rec = RecNow,
            Name = st.Tag, Detail = st.Headline,
        };
        var lines = new List<CommentLine> { new(Speaker.Max, "📰 " + st.Max,
            Pronounce.Spoken(st.Max, _s.Pronunciations), ev) };
        // Riley's line is optional. A blank one leaves Max speaking alone.
        if (st.Riley.Trim().Length > 0) lines.Add(new CommentLine(Speaker.Riley, st.Riley,
            Pronounce.Spoken(st.Riley, _s.Pronunciations), ev));
        _director.AddSummary(lines);
        var card = new InfoCard
        {
            Kind = "news", Ticker = st.Ticker, Source = st.Source, Headline = st.Headline, Tag = st.Tag,
            When = st.At.ToOffset(SessionSlicePlan.EasternNow().Offset).ToString("MMM d h:mm tt", System.Globalization.CultureInfo.InvariantCulture) + " ET",
        };
        HoldForVoice(st.Ticker, CommentKind.News, true, () => ShowInfo(card));
        RememberNews(st.Ticker, st.Headline, st.Source, st.At, st.Tag, null, null);
    }

    // ── insights ───────────────────────────────────────────────────────────

    /// <summary>Latest poll outcomes for the settings page (null = healthy / sources off).</summary>
    public string? NewsError { get; private set; }
    public int NewsCount { get; private set; }
    public int TrapCount { get; private set; }

    /// <summary>A fresh run: a stale card from the previous day must never hold the voice,
    /// and press/trap dedup must not suppress the first real events of the new day.</summary>
    void ResetInsights()
    {
        _trapScanAt.Clear();
        _newsSeen.Clear();
        _newsSaid.Clear();
        _newsWatch.Clear();
        _explained.Clear();
        _lastInfoPush = _lastNewsPoll = _lastExplainer = DateTimeOffset.MinValue;
        // News is polled from 30 minutes back, and on the first poll only the last five minutes
        // are voiced.
        _newsSince = DateTimeOffset.UtcNow.AddMinutes(-30);
        _newsPrimed = false;
        _info = null;
        NewsError = null;
        NewsCount = TrapCount = 0;
        ResetPremarket();
        _recentNews.Clear();
        ResetCharts();
        _autoSliders.Clear();
        _sliderUntil = DateTimeOffset.MinValue;
    }

    /// <summary>Per-tick insight work: trap scans, a news poll once a minute, and the layers' pumps.</summary>
    void PollInsights(DateTimeOffset now, TimeSpan? rec)
    {
        if (_s.Traps && _primed && !_demo) ScanTraps(now, rec);
        if (_s.News && !_demo && !_newsBusy)
        {
            // _lastNewsPoll is set before the async call starts. A slow or failing poll still
            // waits a full minute before the next one, and _newsBusy blocks overlap.
            if ((now - _lastNewsPoll).TotalSeconds >= 60) { _lastNewsPoll = now; PollNewsAsync(rec); }
        }
        NewsReactions(now, rec);
        RefreshInfo(now);
        AvatarIdle(now);
        PollExtended(now, rec);
        PollX(now);
        PumpCharts(now, rec);
        PumpFiller(now);
        PumpStage(now);
        PumpFlashes(now);
        MaybeRotateSlider(now);
        TickStats(now);
    }

    void ScanTraps(DateTimeOffset now, TimeSpan? rec)
    {
        foreach (var t in _s.Priority)
        {
            // Each priority ticker is scanned at most once every 15 seconds. The stamp is taken
            // even when the scan is skipped for too few bars.
            if (_trapScanAt.TryGetValue(t.Ticker, out var last) && (now - last).TotalSeconds < 15) continue;
            _trapScanAt[t.Ticker] = now;
            var bars = _board.CommentaryBars(t.Ticker);
            var pm = _board.CommentaryPremarket(t.Ticker);
            var extra = pm == null ? null : new[] { new TrapLevel("the premarket high", pm.High), new TrapLevel("the premarket low", pm.Low) };
            // Fewer than 20 bars is too little history for the detector, so the ticker is skipped
            // until more arrive.
            if (bars.Count < 20) continue;
            var sig = TrapDetector.Scan(bars, PrevClose(t.Ticker), extra);
            if (sig != null) FireTrap(t.Ticker, sig, bars, now, rec);
        }
    }

    /// <summary>Previous close = price ÷ (1 + pct): the board card carries both, so no wire field is needed.</summary>
    decimal? PrevClose(string ticker)
    {
        var card = _board.CommentaryCard(ticker);
        if (card?.Price is not { } p || card.ChangePct is not { } c || c <= -99m) return null;
        // Example: price 110 with ChangePct 10 gives 110 ÷ 1.10 = 100. A change of -100% would
        // divide by zero, so anything at or below -99% yields null instead.
        return Math.Round(p / (1 + c / 100m), 4);
    }

    void FireTrap(string ticker, TrapSignal sig, IReadOnlyList<OhlcBar> bars, DateTimeOffset now, TimeSpan? rec)
    {
        // The same sweep is debounced for 20 minutes, any trap on the ticker for 4.
        if (!Debounced("trap|" + ticker + "|" + sig.Key, now, TimeSpan.FromMinutes(20))
            || !Debounced("trapany|" + ticker, now, TimeSpan.FromMinutes(4))) return;
        TrapCount++;
        Emit(new CommentEvent
        {
            Kind = sig.CommentKind, Ticker = ticker, At = now, Rec = rec,
            Name = sig.Badge.TrimStart('⚠', ' '), Detail = sig.Level.Name, Up = sig.Bullish,
            Price = sig.Price, Context = ["volume " + sig.VolumeX.ToString("0.#", Inv) + "× normal"],
        });
        ChartWithVoice(ticker, sig.CommentKind, true,
            () => ShowChart(ticker, sig.Badge, null, true, false, _s.SingleVoice.HasValue, sig, bars, null, true, null));
    }

    object TrapPayload(TrapSignal sig, IReadOnlyList<OhlcBar> bars, IReadOnlyList<CommentaryChartBar> today,
        Func<decimal?, decimal?> v)
    {
        // Volume-rail slice: the same minute bars (keyed by exact UTC timestamp, so bars missing one
        // side just paint nothing) reshaped into the chart's row so the bars stay index-aligned.
        var byTime = new Dictionary<long, decimal>();
        foreach (var b in bars) byTime[b.Time.ToUnixTimeMilliseconds()] = b.Volume;
        // Chart bars carry Unix seconds and minute bars are keyed by milliseconds, hence the
        // ×1000. A chart bar with no matching minute gets null, so the volume array stays
        // index-aligned with today's bars.
        var vol = today.Select(b => (decimal?)(byTime.TryGetValue(b.Time * 1000, out var vv) ? vv : null)).ToArray();
        return new
        {
            kind = sig.Kind.ToString(), label = sig.Label, level = sig.Level.Name,
            levelPrice = v(sig.Level.Price), extreme = v(sig.Extreme), bullish = sig.Bullish,
            from = IndexOfTime(today, sig.FromIndex), to = IndexOfTime(today, sig.ToIndex),
            volumeX = sig.VolumeX, volume = vol.Any(x => x != null) ? vol : null,
        };
    }

    // ── news ───────────────────────────────────────────────────────────────

    async Task PollNewsAsync(TimeSpan? rec)
    {
        var perf = JalteTo.Core.Diagnostics.PerfRecorder.Begin("Commentary · news");
        try
        {
            _newsBusy = true;
            try
            {
            // Symbols holding '-' or '/' are left out of the news query.
            var symbols = _s.Tickers.Select(t => t.Ticker.Trim().ToUpperInvariant()).Where(t => t.Length > 0 && !t.Contains('-') && !t.Contains('/')).Distinct().ToList();
            var (items, error) = await _board.CommentaryNewsAsync(symbols, _newsSince, _cts?.Token ?? CancellationToken.None);
            if (error != null && error != NewsError) Note("News: " + error);
            NewsError = error;
            if (!Running || items.Count == 0) return;
            ScanCeoNews(_s, items);
            // HashSet.Add returns false for an Id already seen, so this filter also records every
            // new Id as a side effect.
            var fresh = items.Where(i => _newsSeen.Add(i.Id)).OrderBy(i => i.At).ToList();
            // The next poll starts one second before the newest story seen. Stories sharing that
            // timestamp are fetched again and then dropped by the Id check above, so none slip
            // through the gap.
            _newsSince = items.Max(i => i.At).AddSeconds(-1); // overlap by a second, dedup by Id
            // The first poll of a run only voices stories from the last five minutes. The backlog
            // since _newsSince is marked seen without being spoken.
            if (!_newsPrimed) { _newsPrimed = true; fresh = fresh.Where(i => (DateTimeOffset.UtcNow - i.At).TotalMinutes <= 5).ToList(); }
            foreach (var n in fresh) OnNews(n, DateTimeOffset.Now, RecNow ?? rec);
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException) { NewsError = e.Message; }
            finally
            {
                _newsBusy = false;
            }
        }
        finally
        {
            perf?.Dispose();
        }
    }

    void OnNews(NewsItem n, DateTimeOffset now, TimeSpan? rec, List<string>? bullets = null)
    {
        // Order books / list blasts (more than four tickers) are not news anyone voices.
        if (n.Symbols.Count > 4) return;
        // A priority ticker wins over any other watched ticker named in the same story.
        var ticker = n.Symbols.FirstOrDefault(x => _s.PriorityFor(x) != null)
            ?? n.Symbols.FirstOrDefault(x => _s.For(x) != null);
        if (ticker == null) return;
        // At most NewsPerHour headlines in any rolling hour, and one per ticker every 10 minutes.
        while (_newsSaid.Count > 0 && (now - _newsSaid.Peek()).TotalHours >= 1) _newsSaid.Dequeue();
        // A story blocked by the hourly cap still consumes nothing, but a ticker's 10-minute
        // debounce is only checked once the cap allows.
        if (_newsSaid.Count >= Math.Max(1, _s.NewsPerHour) || !Debounced("news|" + ticker, now, TimeSpan.FromMinutes(10))) return;
        _newsSaid.Enqueue(now);
        NewsCount++;
        // Headlines over 150 characters are cut to 147 plus an ellipsis. The card and memory get
        // the cut text, not the original.
        var headline = n.Headline.Length > 150 ? n.Headline[..147].TrimEnd() + "…" : n.Headline;
        // A sentence end is added so text-to-speech ends on a full stop.
        var spoken = headline.EndsWith('.') || headline.EndsWith('!') || headline.EndsWith('?') || headline.EndsWith('…') ? headline : headline + ".";
        var price = _board.CommentaryCard(ticker)?.Price;
        var tag = n.Tag;
        Emit(new CommentEvent { Kind = CommentKind.News, Ticker = ticker, At = now, Rec = rec, Name = tag, Detail = spoken, Price = price });
        _newsWatch.Add(new NewsWatch { Ticker = ticker, Price = price, At = now });
        RememberNews(ticker, headline, n.Source, n.At, tag, price, bullets);
        var card = new InfoCard
        {
            Kind = "news", Ticker = ticker, Source = n.Source,
            When = n.At.ToOffset(SessionSlicePlan.EasternNow().Offset).ToString("h:mm tt", Inv) + " ET",
            Headline = headline, Tag = tag, StartPrice = price, Bullets = bullets ?? [],
        };
        HoldForVoice(ticker, CommentKind.News, true, () => ShowInfo(card));
        // When bullets are passed in, the story was already summarised, so the model is not asked
        // again.
        if (bullets == null) SummarizeNews(card, n);
        MaybeNewsSlider(ticker, headline, tag, n.Source, n.At, bullets);
    }

    /// <summary>Ask the Ollama model for two or three short bullets on a headline and put them on its card.
    /// Only one request runs at a time, and it is skipped without a model or a summary.</summary>
    void SummarizeNews(InfoCard card, NewsItem n)
    {
        if (string.IsNullOrWhiteSpace(_s.OllamaModel) || string.IsNullOrWhiteSpace(n.Summary)
            || Interlocked.CompareExchange(ref _llmBusy, 1, 0) != 0) return;
        var url = _s.OllamaUrl;
        var model = _s.OllamaModel;
        var prompt = "Summarize this market headline for a stock stream overlay in 2 or 3 bullets of at most 9 words each, " +
            "in your own words (do not copy sentences). Facts only, no advice, no predictions, no prices. " +
            "Answer JSON only: {\"bullets\":[\"…\",\"…\"]}\n" +
            $"Headline: {n.Headline}\nSummary: {(n.Summary.Length > 600 ? n.Summary[..600] : n.Summary)}";
        Task.Run(async () =>
        {
            try
            {
                using var doc = JsonDocument.Parse(await OllamaJsonAsync(url!, model, prompt, 0.5));
                if (!doc.RootElement.TryGetProperty("bullets", out var list) || list.ValueKind != JsonValueKind.Array) return;
                var bullets = list.EnumerateArray().Where(b => b.ValueKind == JsonValueKind.String)
                    .Select(b => b.GetString()!.Trim()).Where(b => b.Length > 0).Take(3).ToList();
                if (bullets.Count == 0) return;
                // The card is updated on the UI thread. If there is no application, for example at
                // shutdown, the bullets are dropped.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() => { card.Bullets = bullets; NewsBullets(card.Ticker, card.Headline, bullets); ShowInfo(card); });
            }
            catch (Exception e) when (e is HttpRequestException
                or OperationCanceledException or JsonException or InvalidOperationException or UriFormatException) { }
            finally
            {
                Interlocked.Exchange(ref _llmBusy, 0);
            }
        });
    }
}
