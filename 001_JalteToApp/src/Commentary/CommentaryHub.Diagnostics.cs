/*
 * Builds the spoken recap for this screen and collects the load figures that the diagnostics line
 * prints. RecapNow gathers resolved setups and convergence runs for this screen's tickers, turns
 * them into one anchor line and an optional analyst line, and can push a score card to the
 * overlay. The Record methods add timing samples to queues under _perfLock, and they trim old
 * samples as they go. Load copies those queues under the same lock and works out percentages and
 * rates afterwards. DiagnosticsText reads Load through the static Current hub.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

// Creator Studio orchestrator.
public sealed partial class CommentaryHub : IDisposable
{
    // Public so the diagnostics window can print the state line.
    public static CommentaryHub? Current { get; private set; }

    /// <summary>
    /// Resets the wrap-up flag and the overlay-facing caches, and broadcasts a score clear so
    /// connected overlay pages drop the scoreboard. _server is null-checked, so this also works
    /// when no overlay server exists.
    /// </summary>
    void ClearOverlayState()
    {
        _wrapUp = false;
        _server?.Broadcast("{\"t\":\"score\",\"clear\":true}");
        _held.Clear(); _heldCharts.Clear(); _cardInfo.Clear(); _fillerHist.Clear(); _lineJson.Clear();
        _spot = null; _info = null; _slotSig = ""; _lastChart = _chartUntil = DateTimeOffset.MinValue;
    }

    // Recap scoreboard. Scores the resolved rows of THIS screen's commentary history over the last
    // `minutes`, narrates one recap line into the queue, and, if a score title was handed in, fires a
    // {t:"score"} so the overlay shows what was said.
    public string RecapNow(int minutes = 30, string? scoreTitle = null)
    {
        if (!Running) return "Start commentary first.";
        var now = DateTimeOffset.Now;
        var since = now.AddMinutes(-minutes);
        // Scope to the tickers THIS screen asks about.
        var mine = new HashSet<string>(_s.Tickers.Select(t => t.Ticker), StringComparer.OrdinalIgnoreCase);
        var resolved = new List<(string Ticker, string Setup, bool Hit, decimal? RealizedPct, TimeSpan? Took)>();
        foreach (var h in _board.CommentaryHits())
        {
            // Skips pre-start and demo hits, and any ticker that is not on this screen's list.
            if (h.PreStart || h.Demo || !mine.Contains(h.Ticker)) continue;
            // An unresolved hit gets MinValue, which is always earlier than since, so the next
            // check drops it.
            var at = h.ResolvedAt ?? DateTimeOffset.MinValue;
            if (at < since) continue;
            if (h.Status is not (SetupStatus.HitTarget or SetupStatus.HitStop)) continue;
            var shortSide = h.Direction == SetupDirection.Short;
            // RealizedPct is negated for short setups, so a short showing -1.5 is stored as 1.5.
            // Took runs from trigger to resolution.
            resolved.Add((h.Ticker, h.SetupName, h.Status == SetupStatus.HitTarget,
                h.RealizedPct is { } p ? (shortSide ? -p : p) : null, at - h.TriggeredAt));
        }
        // Convergence runs (the "+N" cluster setups) resolve the same way single bars do, so the
        // recap speaks them too.
        foreach (var (run, cube) in _board.CommentaryRuns())
        {
            // A run without a cube has no setup name to speak, so it is skipped. Took is left null
            // when the run has no trigger time.
            if (cube is null || !mine.Contains(run.Ticker)) continue;
            var at = run.ResultAt ?? DateTimeOffset.MinValue;
            if (at < since) continue;
            if (run.Status is not (ConvergenceStatus.HitTarget or ConvergenceStatus.HitStop)) continue;
            // MovePct is used as given, with no sign flip for direction.
            resolved.Add((run.Ticker, cube.Name, run.Status == ConvergenceStatus.HitTarget,
                run.MovePct, run.TriggerAt is { } t0 ? at - t0 : null));
        }
        // A value of 60 or more reads "hour", exactly 30 reads "half hour", and anything else is
        // spelled out, so 45 gives "45 minutes" and 90 still gives "hour".
        var window = minutes >= 60 ? "hour" : minutes == 30 ? "half hour" : $"{minutes} minutes";
        var hits = resolved.Where(r => r.Hit).ToList();
        var misses = resolved.Where(r => !r.Hit).ToList();
        var recap = new CommentEvent { Kind = CommentKind.Recap, Ticker = "", At = now, Rec = RecNow, Detail = "recap" };
        var lines = new List<CommentLine>();
        if (resolved.Count == 0)
            SayDirect(Speaker.Anchor, $"Quiet {window}: nothing finished on the watch list.", $"Quick look back: a quiet {window}, nothing finished on the watch list.");
        else
        {
            // One hit and two misses read "1 hit and 2 misses". With no misses, only the hit part
            // is said, such as "3 hits".
            var said = Plural(hits.Count, "hit") + (misses.Count > 0 ? " and " + Plural(misses.Count, "miss") : "");
            // When no hit has a RealizedPct, this is the default tuple. Its null Ticker is what
            // the next two lines test.
            var best = hits.Where(h => h.RealizedPct is not null).OrderByDescending(h => h.RealizedPct).FirstOrDefault();
            // bestText is the written form that the overlay shows. bestSay is the spoken form,
            // using the Speak helpers for percent and duration.
            var bestText = best.Ticker is null ? "" : $" Best: {TickerLabel(best.Ticker)} {best.Setup} {Pct(best.RealizedPct!.Value)}{(best.Took is { } b ? $" in {Dur(b)}" : "")}.";
            var bestSay = best.Ticker is null ? "" : $" The best was {SayTicker(best.Ticker)}'s {best.Setup}, {JalteTo.Core.Commentary.Speak.Pct(best.RealizedPct!.Value)}{(best.Took is { } bs ? $" in {JalteTo.Core.Commentary.Speak.Minutes(bs)}" : "")}.";
            SayDirect(Speaker.Anchor, $"Last {window}: {said}.{bestText}", $"Quick look back at the last {window}: {said}.{bestSay}");
            // Only the exact best ticker and setup pair is excluded, so the best ticker can still
            // appear here through another setup. Tickers are de-duplicated ignoring case, with at
            // most three hits and two misses.
            var alsoHit = hits.Where(h => h.Ticker != best.Ticker || h.Setup != best.Setup).Select(h => h.Ticker).Distinct(StringComparer.OrdinalIgnoreCase).Take(3).ToList();
            var alsoMiss = misses.Select(m => m.Ticker).Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToList();
            if (alsoHit.Count > 0 || alsoMiss.Count > 0)
            {
                // When there are no other hits, the misses text starts with a space. Trim removes
                // it before SayDirect.
                var rest = (alsoHit.Count > 0 ? $"Also hit: {string.Join(", ", alsoHit.Select(TickerLabel))}." : "")
                         + (alsoMiss.Count > 0 ? $" Missed: {string.Join(", ", alsoMiss.Select(TickerLabel))}." : "");
                var restSay = (alsoHit.Count > 0 ? $"Also hitting: {JoinSaid(alsoHit.Select(SayTicker).ToList())}." : "")
                            + (alsoMiss.Count > 0 ? $" Misses on {JoinSaid(alsoMiss.Select(SayTicker).ToList())}." : "");
                SayDirect(Speaker.Analyst, rest.Trim(), restSay.Trim());
            }
        }
        // Counts the recap moments the director skipped, for the note below.
        var suppressed = _director.Skipped.Count(e => e.Kind == CommentKind.Recap);
        _director.AddSummary(lines);
        if (scoreTitle is not null)
        {
            // Picks the same top hit as best, so the overlay headline matches the line that was
            // spoken.
            var headline = hits.Where(h => h.RealizedPct is not null).OrderByDescending(h => h.RealizedPct).FirstOrDefault();
            _server?.Broadcast(JsonSerializer.Serialize(new
            {
                t = "score", title = scoreTitle, window, hits = hits.Count, misses = misses.Count,
                headline = headline.Ticker is null ? null : $"{TickerLabel(headline.Ticker)} {headline.Setup} {Pct(headline.RealizedPct!.Value)}",
            }, Json));
        }
        Note($"Recap of the last {minutes} min queued ({resolved.Count} results" +
             $"{(suppressed > 0 ? $", {suppressed} moments were too late to say live" : "")}). " +
             "It plays in the next pause.");
        return "Recap queued: it plays in the next pause.";
    }

    /// <summary>
    /// 1 gives "1 hit", 2 gives "2 hits", and "miss" becomes "misses".
    /// </summary>
    static string Plural(int n, string word) => $"{n} {(n == 1 ? word : word == "miss" ? "misses" : word + "s")}";
    /// <summary>
    /// ["A","B","C"] gives "A, B and C", a single name comes back as is, and an empty list gives
    /// "".
    /// </summary>
    static string JoinSaid(List<string> names) => names.Count > 1
        ? $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}" : string.Join("", names);

    // Tick timings are kept for 10 minutes; the overlay's sent counter is sampled every 5 s and kept for 5 minutes.
    void RecordTick(DateTimeOffset now, double ms)
    {
        // _perfLock is shared with RecordWork, RecordLlm and Load, which read and write the same
        // counters and queues.
        lock (_perfLock)
        {
            _tickHist.Enqueue((now, ms));
            while (_tickHist.Count > 0 && (now - _tickHist.Peek().Item1).TotalMinutes > 10) _tickHist.Dequeue();
            // The overlay's cumulative Sent count is sampled at most once every 5 seconds. Load
            // turns those samples into a messages-per-minute rate.
            if (_server is not null && (_sentHist.Count == 0 || (now - _sentHist.Last().Item1).TotalSeconds >= 5))
            {
                _sentHist.Enqueue((now, _server.Sent));
                while (_sentHist.Count > 0 && (now - _sentHist.Peek().Item1).TotalMinutes > 5) _sentHist.Dequeue();
            }
        }
    }

    void RecordWork(double ms)
    {
        var now = DateTimeOffset.Now;
        lock (_perfLock)
        {
            // Worker timings are kept for 2 minutes, but Load only sums the last 60 seconds of
            // them.
            _workHist.Enqueue((now, ms));
            while (_workHist.Count > 0 && (now - _workHist.Peek().Item1).TotalMinutes > 2) _workHist.Dequeue();
        }
    }

    void RecordLlm(double seconds)
    {
        lock (_perfLock) { _llmCount++; _llmSeconds += seconds; }
    }

    public CommentaryLoad Load()
    {
        var now = DateTimeOffset.Now;
        List<(DateTimeOffset, double)> ticks, work;
        List<(DateTimeOffset, long)> sent;
        int llmCount, llmFails;
        double llmSeconds;
        // Copies everything under the lock, so the LINQ below runs without holding it.
        lock (_perfLock)
        {
            ticks = _tickHist.ToList();
            work = _workHist.ToList();
            sent = _sentHist.ToList();
            llmCount = _llmCount;
            llmSeconds = _llmSeconds;
            llmFails = _llmFails;
        }
        var lastMinute = ticks.Where(t => (now - t.Item1).TotalSeconds <= 60).ToList();
        // Tick time is divided by the span from the oldest tick in the last minute plus one
        // second, with a floor of 1000 ms. For example, 600 ms of ticks starting 59 s ago gives
        // 600 / 60000 × 100 = 1%.
        var uiPct = lastMinute.Count == 0 ? 0
            : lastMinute.Sum(t => t.Item2) / Math.Max(1000, (now - lastMinute[0].Item1).TotalMilliseconds + 1000) * 100;
        // Work time is always divided by a fixed 60 s, so 3000 ms of work gives 5%.
        var workPct = work.Where(w => (now - w.Item1).TotalSeconds <= 60).Sum(w => w.Item2) / 60000 * 100;
        // The rate needs two samples with a positive gap between them. If the counter rose by 300
        // over 5 minutes, the rate is 60 per minute.
        var perMin = sent.Count < 2 || !((sent[^1].Item1 - sent[0].Item1).TotalSeconds > 0) ? 0
            : (sent[^1].Item2 - sent[0].Item2) / (sent[^1].Item1 - sent[0].Item1).TotalMinutes;
        var mode = !Running ? "off"
            : _demo ? "test session"
            : _active is { } planned ? "session · " + planned.Session.Title : "live";
        // Both percentages are capped at 100. Only the newest 120 tick durations go out as the
        // series.
        return new CommentaryLoad(Running, mode,
            lastMinute.Count > 0 ? lastMinute.Average(t => t.Item2) : 0,
            ticks.Count > 0 ? ticks.Max(t => t.Item2) : 0,
            Math.Min(100, uiPct),
            ticks.TakeLast(120).Select(t => t.Item2).ToList(),
            _director.Queued, _work?.Reader.Count ?? 0, Math.Min(100, workPct),
            _speech.AvgSeconds, _speech.Fallbacks, _session?.Lines ?? 0,
            _server?.Clients ?? 0, perMin,
            llmCount, llmCount > 0 ? llmSeconds / llmCount : 0, llmFails,
            Helpers(), _noScanner, GC.GetTotalMemory(false));
    }

    // Helper processes (Ollama, Piper) are rescanned at most every 4 s.
    List<(string, double, long)> Helpers()
    {
        // Returns the cached list if the last scan was less than 4 seconds ago, which keeps
        // process enumeration off most calls.
        if ((DateTime.UtcNow - _helpersAt).TotalSeconds < 4) return _helpersCache;
        _helpersAt = DateTime.UtcNow;
        _helpersCache = ScanHelpers();
        return _helpersCache;
    }

    List<(string, double, long)> ScanHelpers()
    {
        var found = new List<(string, double, long)>();
        var seen = new HashSet<int>();
        foreach (var proc in Process.GetProcesses())
        {
            // A process can exit or refuse access partway through being read. Those exceptions
            // skip that process, and finally still disposes it.
            try
            {
                var name = proc.ProcessName;
                if (!name.StartsWith("ollama", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("piper", StringComparison.OrdinalIgnoreCase))
                    continue;
                seen.Add(proc.Id);
                var cpu = proc.TotalProcessorTime;
                var at = DateTime.UtcNow;
                double pct = 0;
                // CPU is the change in processor time over wall time, divided by the core count.
                // 400 ms over 1000 ms on 4 cores gives 10%. A first sighting, or a gap under 200
                // ms, reports 0, and the baseline is overwritten either way.
                if (_helperCpu.TryGetValue(proc.Id, out var prev) && (at - prev.Item2).TotalMilliseconds > 200)
                    pct = (cpu - prev.Item1).TotalMilliseconds / (at - prev.Item2).TotalMilliseconds / Environment.ProcessorCount * 100;
                _helperCpu[proc.Id] = (cpu, at);
                found.Add((name, Math.Round(Math.Max(0, pct), 1), proc.WorkingSet64));
            }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { }
            finally { proc.Dispose(); }
        }
        // Drops baselines for process ids that were not seen, so a reused id starts again from
        // zero.
        foreach (var gone in _helperCpu.Keys.Where(k => !seen.Contains(k)).ToList())
            _helperCpu.Remove(gone);
        // Processes are grouped by name, ignoring case, with CPU and memory summed. Several piper
        // processes therefore show as one entry.
        return found.GroupBy(x => x.Item1, StringComparer.OrdinalIgnoreCase)
            .Select(g => (g.Key, g.Sum(x => x.Item2), g.Sum(x => x.Item3)))
            .ToList();
    }

    public static string DiagnosticsText()
    {
        var hub = Current;
        // Current is null until a hub is set, so the diagnostics window gets a fixed message
        // instead.
        if (hub is null) return "Creator Studio: not opened.";
        var load = hub.Load();
        if (!load.Running) return "Creator Studio: off.";
        // Helper memory uses integer division by 1048576, so bytes are floored to whole MB.
        return $"Creator Studio ({load.Mode}): tick avg {load.TickAvgMs:0.0} ms, max {load.TickMaxMs:0} ms, UI thread {load.UiPct:0.0}%"
             + $" · worker busy {load.WorkBusyPct:0}%, waiting {load.WorkWaiting} · queue {load.Queue}"
             + $" · voice {load.VoiceAvgSec:0.0} s avg, {load.VoiceFallbacks} fallbacks · {load.Lines} lines"
             + $" · overlay {load.Pages} pages, {load.MessagesPerMin:0} msg/min"
             + $" · Ollama {load.LlmRequests} requests, {load.LlmAvgSec:0.0} s avg, {load.LlmFails} failed"
             + (load.Helpers.Count > 0
                 ? " · " + string.Join(", ", load.Helpers.Select(x => $"{x.Item1} {x.Item2:0}% CPU {x.Item3 / 1048576} MB"))
                 : "")
             + (load.SteppedDown ? " · stepped down (build-up scanner paused)" : "");
    }

    // Regular session: from the end of premarket until one minute past the close (16:00 or the early close).
    public static bool RegularHoursOpen(DateTimeOffset et)
    {
        // Non-trading days are always closed.
        if (!MarketCalendar.IsTradingDay(et)) return false;
        // Uses the early close when one is listed for this date, and otherwise 16:00.
        var close = SchedulePlan.EarlyClose(DateOnly.FromDateTime(et.DateTime)) ?? new TimeSpan(16, 0, 0);
        // The upper bound is strict and one minute past the close. With a 16:00 close, 16:00:59
        // counts as open and 16:01 does not.
        return et.TimeOfDay >= Premarket.End && et.TimeOfDay < close + TimeSpan.FromMinutes(1);
    }
}
