/*
 * Builds the JSON messages that overlay clients draw (display config, picker slots and arc cards)
 * and broadcasts them through `_server`. Cards live in `_cardInfo`: `SendCard` rewrites and
 * re-sends a whole card, `CardMove` sends only a position update, and a card that has a close time
 * is dropped once it is sent. `Snapshot` gathers the full current state on the UI dispatcher.
 * Filler tickers are compared against their last seen row, run or price, and once primed they can
 * take the spotlight slot and emit hit, miss or move events. `ApplyDisplay` re-sends config and
 * slots and resizes OBS chart sources.
 */
#pragma warning disable CS8602
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Threading;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

/// <summary>
/// Streaming companion. Watches the board; the overlay, the spoken
/// commentary, spotlight switching and OBS recording are each their
/// own best-effort layer on top of it.
/// </summary>
public sealed partial class CommentaryHub : IDisposable
{
    /// <summary>
    /// Null or disconnected OBS is tolerated: `ResizeChartSourcesAsync` and `ChartAllowed` both
    /// check `Connected` before relying on it.
    /// </summary>
    ObsClient? _obs;

    // L1/L2/L3 levels of a convergence run, in time order.
    static List<(string Label, string Value, DateTimeOffset At)> CubeLevels(
        ConvergenceRun run, ConvergenceCube cube)
    {
        var levels = new List<(string Label, string Value, DateTimeOffset At)>();
        // The L1 entry uses the cube's top indicator and appears only when the run has an L1 time;
        // entries are appended L1, then L2s, then L3.
        if (run.L1At is { } l1)
            levels.Add(("L1", ConvergenceIndicators.Label(cube.Top), l1));
        // L2 marks are sorted by time, so several marks become several L2 entries in order.
        var setMarks = run.Marks
            .Where(m => m.Level.StartsWith("L2", StringComparison.Ordinal))
            .OrderBy(m => m.At).ToList();
        // A mark with met indicators shows at most two of them; otherwise it shows its set as
        // 1-based, and a null set reads "set 1".
        if (setMarks.Count > 0)
            foreach (var m in setMarks)
                levels.Add(("L2", m.Met.Count > 0
                    ? string.Join(", ", m.Met.Take(2).Select(ConvergenceIndicators.Label))
                    : $"set {m.Set.GetValueOrDefault() + 1}", m.At));
        else
            foreach (var (set, at) in run.SetMet.OrderBy(p => p.Value))
            {
                // Without marks, each met set shows up to two filled faces; an out-of-range set
                // index yields no faces, so set 2 reads "set 3".
                var faces = set >= 0 && set < cube.Sets.Count
                    ? cube.Sets[set].Filled.Select(side => cube.Sets[set].Face(side)).Take(2).ToList()
                    : new List<string>();
                levels.Add(("L2", faces.Count > 0
                    ? string.Join(", ", faces.Select(ConvergenceIndicators.Label))
                    : $"set {set + 1}", at));
            }
        // The L3 entry uses the cube's bottom indicator at the trigger time.
        if (run.TriggerAt is { } l3)
            levels.Add(("L3", ConvergenceIndicators.Label(cube.Bottom), l3));
        return levels;
    }

    /// <summary>
    /// Updates an arc's card and broadcasts it to every client.
    /// </summary>
    void SendCard(CommentArc arc, string state, string label,
        decimal? price, DateTimeOffset? closeAt = null, string? sub = null)
    {
        var c = Card(arc.ArcId);
        // Only cube arcs get kind "cube", and their phase changes only on the "pin" state;
        // otherwise the previous phase stays.
        if (arc.IsCube)
        {
            c.Kind = "cube";
            if (state == "pin") c.Phase = "Complete · PIN";
        }
        c.Arc = arc; c.Ticker = arc.Ticker; c.Name = arc.Name; c.Glyph = arc.Glyph;
        c.Up = arc.Up; c.State = state; c.Label = label;
        // A null price keeps the card's last price, but `closeAt` and `sub` are always
        // overwritten, so a call without `closeAt` leaves the card open.
        c.Price = price ?? c.Price; c.CloseAt = closeAt; c.ResultSub = sub;
        BroadcastCard(c);
    }

    /// <summary>
    /// Move marker + detail line on the picker's track: the progress
    /// fraction, the entry-relative % and the note.
    /// </summary>
    void CardMove(CommentArc arc, decimal price, string? note)
    {
        // Moves reach only cards still held and not yet given a close time.
        if (!_cardInfo.TryGetValue(CardId(arc.ArcId), out var c) || c.CloseAt != null) return;
        c.Price = price;
        // A null note keeps the previous note, so a note persists across later moves.
        if (note != null) c.Note = note;
        var (progress, movePct) = Track(arc, price);
        // Price is withheld under `NoNumbers`, but progress and the move percentage are still
        // sent.
        _server?.Broadcast(JsonSerializer.Serialize(new
        {
            type = "cardpos",
            id = c.Id,
            progress,
            movePct,
            note = c.Note,
            price = _s.NoNumbers ? (decimal?)null : price,
        }, Json));
    }

    /// <summary>The picker's move state: toward/past progress fraction
    /// and entry-relative % for one card.</summary>
    static (double Progress, string MovePct) Track(CommentArc arc, decimal price)
    {
        // Progress runs 0 at fail to 1 at target, in either direction: fail 95, target 110, price
        // 101 gives 6/15 = 0.4; fail 105, target 90, price 99 gives -6/-15 = 0.4. A zero span sits
        // at 0.5.
        var toward = arc.Target - arc.Fail;
        var progress = toward == 0 ? 0.5 : (double)((price - arc.Fail) / toward);
        // The percentage is signed toward the arc's direction: entry 100, price 103 gives +3 for
        // an up arc and -3 for a down arc; an entry of zero or less gives 0.
        var pct = arc.Entry > 0
            ? (arc.Up ? price - arc.Entry : arc.Entry - price) / arc.Entry * 100 : 0m;
        // Prices beyond target or fail pin the marker to the ends.
        return (Math.Clamp(progress, 0, 1), Pct(pct));
    }

    /// <summary>Serialized card state — carries either the arc contract
    /// or the caption fields, whichever the card currently is.</summary>
    string CardJson(CardInfo c)
    {
        var ns = _s.NoNumbers;
        var arc = c.Arc;
        double? progress = null;
        double? elapsed = null;
        string? movePct = null, remaining = null, spread = null;
        // Arc geometry needs an arc with a positive entry; caption cards leave these null. For
        // entry 100, target 110, fail 95: progress 5/15 ≈ 0.33 (entry's place on the track),
        // spread 10%, remaining -5%.
        if (arc is { Entry: > 0 })
        {
            var toward = arc.Target - arc.Fail;
            progress = toward == 0 ? 0.5 : Math.Clamp((double)((arc.Entry - arc.Fail) / toward), 0, 1);
            spread = Pct(Math.Abs(arc.Target - arc.Entry) / arc.Entry * 100);
            remaining = Pct(-Math.Abs(arc.Fail - arc.Entry) / arc.Entry * 100);
            // `elapsed` is the current price's place on the same track, present only once a price
            // is known.
            if (c.Price is { } p)
            {
                var (frac, pct) = Track(arc, p);
                elapsed = frac;
                movePct = pct;
            }
        }
        return JsonSerializer.Serialize(new
        {
            type = "card",
            id = c.Id,
            kind = c.Kind,
            ticker = c.Ticker,
            shown = Shown(c.Ticker),
            name = c.Name,
            glyph = c.Glyph,
            up = c.Up,
            state = c.State,
            label = c.Label,
            conds = c.Conds,
            levels = c.Levels.Select(l => new { label = l.Item1, value = l.Item2, at = l.Item3.ToString("HH:mm:ss", Inv) })
                .ToList(),
            phase = c.Phase,
            dim = ns,
            entry = ns ? (decimal?)null : arc?.Entry,
            target = ns ? (decimal?)null : arc?.Target,
            fail = ns ? (decimal?)null : arc?.Fail,
            price = ns ? (decimal?)null : c.Price,
            progress,
            elapsed,
            movePct,
            spread,
            remaining,
            note = c.Note,
            startMs = arc?.Start.ToUnixTimeMilliseconds(),
            deadlineMs = arc?.Deadline.ToUnixTimeMilliseconds(),
            closeMs = c.CloseAt?.ToUnixTimeMilliseconds(),
            resultSub = c.ResultSub,
        }, Json);
    }

    /// <summary>The one card broadcast; a closed card is forgotten
    /// once it has been sent.</summary>
    void BroadcastCard(CardInfo c)
    {
        _server?.Broadcast(CardJson(c));
        // Removal comes after the send, so the final close state still reaches clients, and later
        // moves or snapshots no longer see the card.
        if (c.CloseAt != null) _cardInfo.Remove(c.Id);
    }

    /// <summary>
    /// `CardCloseSeconds` is clamped, so 0 becomes 3 seconds and 60 becomes 30.
    /// </summary>
    DateTimeOffset CloseAt(DateTimeOffset now) =>
        now.AddSeconds(Math.Clamp(_s.CardCloseSeconds, 3, 30));

    string ConfigJson()
    {
        // Scale and card width are clamped; chart size, replay, marks and title pass through as
        // set.
        var scale = Math.Clamp(_s.CardScale, 0.6, 2.0);
        var cardW = Math.Clamp(_s.CardWidth, 260, 900);
        var chartW = _s.ChartWidth;
        var chartH = _s.ChartHeight;
        var replay = _s.ChartReplay;
        var marks = _s.ChartMarks;
        var title = _s.SessionTitle;
        // Any setting other than `Separate` maps to "same", and any look other than `Solid` or
        // `Page` maps to "clear".
        var videoAudio = _s.VoiceChannels == VoiceChannels.Separate ? "separate" : "same";
        var ons = _s.BoardFloatActive;
        var look = _s.OverlayLook switch
        {
            OverlayLook.Solid => "solid",
            OverlayLook.Page => "page",
            _ => "clear",
        };
        return JsonSerializer.Serialize(new
        {
            type = "config",
            scale,
            cardW,
            chartW,
            chartH,
            replay,
            marks,
            title,
            brand = "AI-generated commentary · Education only · not financial advice",
            videoAudio,
            ons,
            look,
        }, Json);
    }

    /// <summary>
    /// Push the display options to every client and re-size the OBS
    /// overlay sources that show a chart. A no-op while the commentary
    /// is off.
    /// </summary>
    public void ApplyDisplay()
    {
        // Nothing is sent while commentary is not running.
        if (!Running) return;
        _server?.Broadcast(ConfigJson());
        _server?.Broadcast(SlotsJson());
        // Resizing is not awaited, so `ApplyDisplay` returns before OBS replies.
        _ = ResizeChartSourcesAsync();
    }

    async Task ResizeChartSourcesAsync()
    {
        if (_obs is not { Connected: true }) return;
        // Only sources whose URL contains "view=chart" are resized; each success or error is
        // reported through `Note`.
        foreach (var (name, _, url) in await _obs.OverlaySourcesAsync(_s.AccessCode))
        {
            if (!url.Contains("view=chart", StringComparison.Ordinal)) continue;
            var error = await _obs.RequestAsync("SetInputSettings",
                new { inputName = name, inputSettings = new { width = _s.ChartWidth, height = _s.ChartHeight } });
            if (error != null) Note($"OBS: couldn't size \"{name}\": {error}");
            else Note($"OBS: \"{name}\" set to {_s.ChartWidth}×{_s.ChartHeight}.");
        }
    }

    /// <summary>Everything a client needs to draw the current board.</summary>
    IEnumerable<string> Snapshot()
    {
        var batch = new List<string>();
        // All reads of `_cardInfo`, `_lineJson`, `_stageJson` and the other state happen inside
        // the dispatcher call, which blocks until done, so the batch is complete when returned,
        // with config first.
        _ui.Invoke(() =>
        {
            batch.Add(ConfigJson());
            batch.Add(SlotsJson());
            batch.AddRange(_cardInfo.Values.Select(CardJson));
            batch.AddRange(_lineJson);
            batch.AddRange(InfoSnapshot());
            batch.Add(AvatarsJson());
            batch.Add(_stageJson);
        });
        return batch;
    }

    /// <summary>Picker slots: up to five, priority order, then the
    /// spotlight slot with its reason.</summary>
    string SlotsJson()
    {
        var list = new List<object>();
        var pr = _s.Priority.ToList();
        // Slots 1–5 take the first five priority entries; missing entries send a null ticker and
        // every one of them sends a null reason.
        for (var i = 1; i <= 5; i++)
        {
            var t = i <= pr.Count ? pr[i - 1].Ticker : null;
            list.Add(new { n = i, ticker = t, shown = t == null ? null : Shown(t), reason = (string?)null });
        }
        // Slot 6 is the spotlight and carries its reason.
        list.Add(new { n = 6, ticker = _spot?.ticker, shown = _spot == null ? null : Shown(_spot.Value.ticker), reason = _spot?.why });
        return JsonSerializer.Serialize(new { type = "slots", slots = list }, Json);
    }

    /// <summary>A notable non-primary name steps into the picker for a
    /// while; a different name can't displace it until it lapses.</summary>
    void Spotlight(string ticker, string why, DateTimeOffset now)
    {
        // The stored `since` is set below to an end time; until then a different ticker is
        // refused, while the same ticker may refresh and restart its window.
        if (_spot is { } cur && now < cur.since && !string.Equals(cur.ticker, ticker, StringComparison.OrdinalIgnoreCase))
            return;
        // The hold lasts 40 seconds in demo mode and 180 otherwise.
        _spot = (ticker, why, now.AddSeconds(_demo ? 40 : 180));
        _server?.Broadcast(SlotsJson());
    }

    void PollOverlay(DateTimeOffset now)
    {
        ReleaseOverdue(now);
        // Slots are re-broadcast only when this signature of priority names, `ShownNames` and
        // spotlight ticker changes.
        var sig = string.Join(",", _s.Priority.Select(t => t.Ticker + "/" + t.Name)) + "|" +
                  _s.ShownNames + "|" + (_spot?.ticker ?? "");
        // The spotlight is cleared seven minutes after its `since`: set at t outside demo, it
        // blocks until t+3 min and clears after t+10 min. The signature is built first, so the
        // cleared slot is sent on the next poll.
        if (_spot is { } s && now > s.since.AddMinutes(7)) _spot = null;
        if (sig != _slotSig)
        {
            _slotSig = sig;
            _server?.Broadcast(SlotsJson());
        }
    }

    /// <summary>Setup-row inspection for filler tickers.</summary>
    void FillerRow(SetupHit h, CommentaryTicker fw, DateTimeOffset now, TimeSpan? rec)
    {
        var known = _hitState.TryGetValue(h.RowId, out var prev);
        // Status is recorded before the primed check, so rows seen before priming count as known
        // and cannot fire later on an unchanged status.
        _hitState[h.RowId] = h.Status;
        if (!_primed || (known && prev == h.Status)) return;
        // A first sighting never emits; it only spotlights a pinned filler whose setup triggered
        // under two minutes ago.
        if (!known)
        {
            if (h.Status == SetupStatus.Triggered
                && (now - h.TriggeredAt).TotalMinutes < 2
                && fw.Pin)
                Spotlight(h.Ticker, $"{(h.Glyph is { } g ? g + " " : "")}{h.SetupName} fired", now);
            return;
        }
        // Anything not `Down` counts as up, and the realized move is negated for down setups so
        // positive means favourable.
        var up = h.Direction != SetupDirection.Down;
        var move = h.RealizedPct is { } m ? (up ? m : -m) : (decimal?)null;
        // Only `Target` with `fw.Hit` or `Failed` with `fw.Miss` goes on to spotlight and emit.
        bool hit = h.Status == SetupStatus.Target && fw.Hit;
        bool miss = h.Status == SetupStatus.Failed && fw.Miss;
        if (!hit && !miss) return;
        Spotlight(h.Ticker, $"{(hit ? "HIT " : "MISS ")}{(move is { } mm ? Pct(mm) : "")} · {h.SetupName}", now);
        Emit(new CommentEvent
        {
            Kind = hit ? CommentKind.Hit : CommentKind.Miss,
            Ticker = h.Ticker, At = now, Rec = rec,
            Name = h.SetupName, Glyph = h.Glyph, MovePct = move,
        });
    }

    /// <summary>Convergence-run inspection for filler tickers.</summary>
    void FillerRun(ConvergenceRun run, ConvergenceCube cube, CommentaryTicker fw,
        DateTimeOffset now, TimeSpan? rec)
    {
        // Ticker case is ignored, and the L1 time (or "-") separates successive runs of the same
        // cube into their own state.
        var key = "filler|" + run.Ticker.ToUpperInvariant() + "|" + run.CubeId + "|" +
                  (run.L1At?.UtcTicks.ToString(Inv) ?? "-");
        var known = _runState.TryGetValue(key, out var prev);
        _runState[key] = (run.Phase, run.Status);
        // A first sighting is only recorded; action needs a status change after priming, and a
        // phase change alone does nothing.
        if (!known || prev.Status == run.Status || !_primed) return;
        // Completion only spotlights; it emits no event.
        if (run.Status == ConvergenceStatus.Complete && fw.CubeComplete)
            Spotlight(run.Ticker, $"{cube.Glyph} {cube.Name} complete", now);
        else if ((run.Status == ConvergenceStatus.Target && fw.Hit)
                 || (run.Status == ConvergenceStatus.Failed && fw.Miss))
        {
            var hit = run.Status == ConvergenceStatus.Target;
            Spotlight(run.Ticker, $"{(hit ? "HIT " : "MISS ")}{(run.MovePct is { } m ? Pct(m) : "")} · {cube.Name}", now);
            Emit(new CommentEvent
            {
                Kind = hit ? CommentKind.Hit : CommentKind.Miss, Ticker = run.Ticker,
                At = now, Rec = rec, Name = cube.Name, Glyph = cube.Glyph,
                MovePct = run.MovePct, Detail = "cube",
            });
        }
    }

    void PollFillers(DateTimeOffset now, TimeSpan? rec)
    {
        foreach (var f in _s.Fillers)
        {
            if (_board.CommentaryCard(f.Ticker) is not { Price: { } px } card) continue;
            // Every filler with a price gets a tick each poll, whether or not big-move tracking is
            // on.
            _server?.Broadcast(TickJson(f.Ticker, card, now));
            if (!f.BigMove) continue;
            if (!_fillerHist.TryGetValue(f.Ticker, out var h))
                _fillerHist[f.Ticker] = h = new Queue<(DateTimeOffset, decimal)>();
            h.Enqueue((now, px));
            // Samples older than the window (at least one minute) are dropped; the sample just
            // added is never older, so the queue stays non-empty and `Peek` is valid.
            while (h.Count > 0 && (now - h.Peek().Item1).TotalMinutes > Math.Max(1, f.BigMoveMinutes))
                h.Dequeue();
            // The baseline is the oldest sample still in the window.
            var baseline = h.Peek().Item2;
            if (baseline <= 0 || !_primed) continue;
            var move = (px - baseline) / baseline * 100m;
            // The threshold is at least 1%, and each ticker fires at most once per 10 minutes:
            // baseline 50, price 51 is 2%, which passes a 1.5% setting.
            if (Math.Abs(move) < Math.Max(f.BigMovePct, 1.0m) || !Debounced("fbm|" + f.Ticker, now, TimeSpan.FromMinutes(10)))
                continue;
            // The message shows `BigMoveMinutes` as configured, even when the window was raised to
            // one minute.
            Spotlight(f.Ticker, $"{(move >= 0 ? "Up " : "Down ")}{Math.Abs(move).ToString("0.0", Inv)}% in {f.BigMoveMinutes} min", now);
            Emit(new CommentEvent
            {
                Kind = CommentKind.FillerMove, Ticker = f.Ticker, At = now, Rec = rec,
                Price = px, MovePct = move, Window = TimeSpan.FromMinutes(f.BigMoveMinutes),
            });
        }
    }

    /// <summary>
    /// With recording-only charts, charts also need OBS sync, a live connection and an active,
    /// unpaused recording.
    /// </summary>
    bool ChartAllowed => _s.ChartsOn &&
                         (!_s.ChartRecordingOnly ||
                          (_s.ObsSync && _obs?.Connected == true && _obsRecording && !_obsPaused));

    /// <summary>Emits and charts the first cycle moment that newly
    /// appears on a ticker.</summary>
    void CycleChart(string ticker, IReadOnlySet<string> now, IReadOnlySet<string> before)
    {
        // Cycle charts need the option on and the hub primed.
        if (!_s.ChartOnCycle || !_primed) return;
        // `CycleMoments` order decides precedence: only the first key present now and absent
        // before is emitted and charted, then the method returns.
        foreach (var (key, label) in CycleMoments)
        {
            if (!now.Contains(key) || before.Contains(key)) continue;
            Emit(new CommentEvent
            {
                Kind = CommentKind.GreenLight, Ticker = ticker, At = DateTimeOffset.Now,
                Rec = RecNow, Name = label.TrimStart('⚡', ' '),
            });
            ChartWithVoice(ticker, CommentKind.GreenLight, true,
                () => ShowChart(ticker, label, null, false, true, false));
            return;
        }
    }
}
