using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;
using Win = System.Windows;

namespace JalteTo.App.Commentary
{
    /// <summary>
    /// Everything the commentary does while a scan is running: the hosts talk about whatever
    /// the board shows, and the overlay page shows their lines and the prices.
    /// </summary>
    public sealed partial class CommentaryHub : System.IDisposable
    {
        /// <summary>
        /// Build-ups: a watched ticker that is one condition short of an active setup, held for a
        /// while, gets a heads-up line — within an hourly cap and never for a setup already written up.
        /// </summary>
        void Anticipate(System.DateTimeOffset now, System.TimeSpan? rec)
        {
            var setups = _board.CommentarySetups().Where(s => s.Active && s.Conditions.Count >= 2).ToList();
            if (_wrapUp) return;

            foreach (var w in _s.Priority.Where(x => x.BuildUp))
            {
                var f = _board.CommentaryCard(w.Ticker);
                if (f == null) continue;
                foreach (var setup in setups)
                {
                    var missing = setup.Conditions.Where(c => !f.Signals.Contains(c)).ToList();
                    var key = w.Ticker.ToUpperInvariant() + "|" + setup.Id;
                    // Anything other than exactly one missing condition clears the stored time. If
                    // a ticker drifts away and comes back, the hold starts over.
                    if (missing.Count != 1) { _buildUpSeen.Remove(key); continue; }

                    // The first time a ticker is seen one condition short, that moment is stored.
                    // Later passes keep the stored time, so the hold below is measured from when
                    // it first became one short.
                    if (!_buildUpSeen.TryGetValue(key, out var since)) _buildUpSeen[key] = since = now;
                    while (_buildUpTimes.Count > 0 && (now - _buildUpTimes.Peek()).TotalHours >= 1) _buildUpTimes.Dequeue();

                    // A negative hold setting counts as zero, so a line can go out on the first
                    // pass.
                    if ((now - since).TotalSeconds < System.Math.Max(0, _s.BuildUpHoldSeconds)) continue;
                    // The hourly cap is at least one, so a setting of zero or less still allows
                    // one build-up line per hour.
                    if (_buildUpTimes.Count >= System.Math.Max(1, _s.BuildUpsPerHour)) continue;
                    // A setup already running as an arc for this ticker, compared
                    // case-insensitively, gets no heads-up.
                    if (_arcs.Values.Any(a => string.Equals(a.Ticker, w.Ticker, System.StringComparison.OrdinalIgnoreCase) && a.Name == setup.Name)) continue;
                    // The same ticker and setup can repeat at most every five minutes, whatever
                    // the setting.
                    if (!Debounced("bu|" + w.Ticker + "|" + setup.Id, now, System.TimeSpan.FromMinutes(System.Math.Max(5, _s.BuildUpEveryMinutes)))) continue;

                    // The build-up is counted only once every gate has passed.
                    _buildUpTimes.Enqueue(now);
                    var arcId = "pre:" + w.Ticker.ToUpperInvariant() + "|" + setup.Id;
                    // Plain-English wording is used only when it is switched on and the audience
                    // is not Pro. Otherwise the missing indicator's label is used.
                    var glossary = _s.PlainEnglish && _s.Audience != AudienceLevel.Pro ? IndicatorGlossary.For(missing[0]) : null;
                    var ev = new CommentEvent
                    {
                        Kind = CommentKind.BuildUp, Ticker = w.Ticker, At = now, Rec = rec, Name = setup.Name, Glyph = setup.Glyph, ArcId = arcId,
                        Up = setup.Direction != SetupDirection.Short, Price = f.Price, Context = Context(w.Ticker, f, true),
                        Conditions = setup.Conditions.ToList(),
                        Detail = glossary != null ? glossary.Needs : ConvergenceIndicators.Label(missing[0]),
                    };
                    Emit(ev);
                    PreparePin(arcId, w.Ticker, setup, f);
                }
            }
        }

        /// <summary>A ticker nobody has mentioned for a while gets a short recap: day change, VWAP, and how close it sits to the day's high or low.</summary>
        void Recaps(System.DateTimeOffset now, System.TimeSpan? rec)
        {
            if (_s.RecapMinutes <= 0) return;

            foreach (var t in _s.Priority)
            {
                // A ticker with no line yet counts from the start of the run, or from now when the
                // clock isn't running. That way every ticker waits a full recap interval before
                // its first recap.
                var last = _lastLineByTicker.TryGetValue(t.Ticker, out var at) ? at : _local.IsRunning ? now - _local.Elapsed : now;
                if ((now - last).TotalMinutes < _s.RecapMinutes) continue;
                if (_board.CommentaryCard(t.Ticker) is not { Price: { } price } f) continue;
                if (!Debounced("rc|" + t.Ticker, now, System.TimeSpan.FromMinutes(_s.RecapMinutes))) continue;

                var bits = new List<string>();
                if (f.ChangePct is { } change) bits.Add(DayChange(t.Ticker, f, change, false));
                if (f.Vwap is { } vwap) bits.Add(price >= vwap ? "holding above VWAP" : "below VWAP");
                // The price is within 0.2% of the day's high or low. For example, a high of 100
                // and a price of 99.85 gives 0.0015, which counts as near the high. The high is
                // checked first, so both are never reported.
                if (f.High is { } high && high > 0 && (high - price) / high < 0.002m) bits.Add("near the high of the day");
                else if (f.Low is { } low && low > 0 && (price - low) / low < 0.002m) bits.Add("near the low of the day");
                // With nothing to say, the recap is skipped and the ticker's last-line time stays
                // unchanged.
                if (bits.Count == 0) continue;

                _lastLineByTicker[t.Ticker] = now;
                Emit(new CommentEvent { Kind = CommentKind.Recap, Ticker = t.Ticker, At = now, Rec = rec, Price = price, Detail = string.Join(", ", bits) });
            }
        }

        /// <summary>Loaded from the data folder once, then cached.</summary>
        public JalteTo.Core.Commentary.AnnouncementLog AnnouncementHistory =>
            _annLog ?? (_annLog = JalteTo.Core.Commentary.AnnouncementLog.Load(_dataRoot));

        /// <summary>The next announcement, in plain words: what it says, how often it has played today, and whether and when it will play.</summary>
        public string NextAnnouncementText(JalteTo.Core.Commentary.CommentarySettings s)
        {
            var day = JalteTo.Core.Commentary.AnnouncementLog.DayKey(JalteTo.Core.Market.SessionSlicePlan.EasternNow());
            var next = JalteTo.Core.Commentary.Announcements.Next(s, AnnouncementHistory, day);

            // No announcements on at all, or none with text left in today's cycle.
            if (next == null)
                return !s.Announcements.Any(a => a.Enabled && !string.IsNullOrWhiteSpace(a.Text))
                    ? "No announcements yet."
                    : "All announcements have played their count for today.";

            // The text is cut at 80 characters, with an ellipsis added, so the status line stays
            // short.
            var what = "Next up: \"" + (next.Text.Length > 80 ? next.Text[..80] + "…" : next.Text)
                       + "\" (" + AnnouncementHistory.PlayedOn(day, next.Id) + " of " + next.TimesPerDay + " today)";

            if (!Running || !s.AnnouncementsOn)
                return what + (!s.AnnouncementsOn ? " · announcements are off" : "");
            if (_director.HasAnnouncement) return what + " · waiting for a quiet moment";

            // The same two gates the clock uses: the wait after the start, and the wait between announcements.
            var first = System.TimeSpan.FromMinutes(s.AnnounceFirstAfterMinutes) - _local.Elapsed;
            // MinValue means nothing has played this run, so only the wait after the start
            // applies.
            var between = _lastAnnounce == System.DateTimeOffset.MinValue
                ? System.TimeSpan.Zero
                : System.TimeSpan.FromMinutes(s.AnnounceEveryMinutes) - (System.DateTimeOffset.Now - _lastAnnounce);
            // The later of the two waits is the one that decides.
            var wait = first > between ? first : between;
            // Minutes are rounded up, with at least 1. For example, 90 seconds left shows as 2
            // min.
            return what + (wait <= System.TimeSpan.Zero ? " · due now"
                                                        : " · in about " + System.Math.Max(1, (int)System.Math.Ceiling(wait.TotalMinutes)) + " min");
        }

        void ScheduleAnnouncement(System.DateTimeOffset now, System.DateTimeOffset et)
        {
            // One announcement waiting on the bus is enough.
            if (_director.HasAnnouncement) return;

            // The demo plays a test announcement at about 140 and 240 seconds into the sample.
            if (_demo)
            {
                var got = _demoBoard?.Elapsed.TotalSeconds ?? 0;
                // At 285 seconds or later, n stays at its current value, so no further test plays
                // after the second one.
                var n = got >= 285 ? _demoAnnounced : got >= 240 ? 2 : got >= 140 ? 1 : 0;
                if (n > _demoAnnounced) { _demoAnnounced = n; QueueAnnouncement(now, et, DemoAnnouncement()); }
                return;
            }

            // A planned session plays the announcements laid out with the plan, rather than riding the "every N minutes" clock.
            if (_active != null && _annPlan != null)
            {
                var due = DueScheduledAnnouncement(now);
                if (due != null) QueueAnnouncement(now, et, due);
                return;
            }

            if (!_s.AnnouncementsOn) return;
            // The first announcement waits until the show has been going for a few minutes.
            if (_local.Elapsed < System.TimeSpan.FromMinutes(_s.AnnounceFirstAfterMinutes)) return;
            // This is the same gap check that NextAnnouncementText reports, so the two must stay
            // in step.
            if (_lastAnnounce != System.DateTimeOffset.MinValue && (now - _lastAnnounce).TotalMinutes < _s.AnnounceEveryMinutes) return;

            // Queued, not played: it goes out between stock reads exactly like every other line, so an
            // announcement never cuts anyone off.
            QueueAnnouncement(now, et, null);
        }

        /// <summary>
        /// Put the next (or a chosen) announcement on the bus. Returns false when there is nothing to play.
        /// </summary>
        public bool QueueAnnouncement(System.DateTimeOffset now, System.DateTimeOffset et, CommentaryAnnouncement? chosen)
        {
            var day = JalteTo.Core.Commentary.AnnouncementLog.DayKey(et);
            var item = chosen ?? JalteTo.Core.Commentary.Announcements.Next(_s, AnnouncementHistory, day);
            if (item == null || string.IsNullOrWhiteSpace(item.Text)) return false;

            // One of the session's set intro lines, by the show's own random.
            var prefix = _s.AnnounceUseIntros && item.UseIntro
                ? JalteTo.Core.Commentary.Announcements.Intro(_s, _rng, _recentIntros)
                : "";
            var text = JalteTo.Core.Commentary.Announcements.Compose(prefix, item.Text);

            // The host who reads it: a fixed one, or the two taking turns.
            var speaker = _s.AnnounceVoice switch
            {
                AnnounceVoice.MaxOnly => JalteTo.Core.Commentary.Speaker.Max,
                AnnounceVoice.NovaOnly => JalteTo.Core.Commentary.Speaker.Nova,
                _ => (_annMaxNext = !_annMaxNext) ? JalteTo.Core.Commentary.Speaker.Nova : JalteTo.Core.Commentary.Speaker.Max,
            };
            // There is no ticker. The announcement's Id travels in Name, and AnnouncementPlayed
            // logs the play under that Id.
            var ev = new CommentEvent { Kind = CommentKind.Announcement, Ticker = "", Name = item.Id, At = now, Rec = RecNow, Detail = item.Text };

            _director.AddAnnouncement(new CommentLine(speaker, "📣 " + text, Pronounce.Spoken(text, _s.Pronunciations), ev));
            return true;
        }

        /// <summary>
        /// What the demo can always offer: today's next-in-rotation announcement, another saved one,
        /// or, with none saved, a short plain sentence, so the demo is never silent.
        /// </summary>
        CommentaryAnnouncement DemoAnnouncement()
        {
            var day = JalteTo.Core.Commentary.AnnouncementLog.DayKey(JalteTo.Core.Market.SessionSlicePlan.EasternNow());
            return JalteTo.Core.Commentary.Announcements.Next(_s, AnnouncementHistory, day)
                   ?? _s.Announcements.Where(a => a.Enabled && !string.IsNullOrWhiteSpace(a.Text)).Skip(_demoAnnounced - 1).FirstOrDefault()
                   ?? _s.Announcements.FirstOrDefault(a => a.Enabled && !string.IsNullOrWhiteSpace(a.Text))
                   ?? new CommentaryAnnouncement { Id = "test", UseIntro = true, Text = "this is a test announcement. Type your own on the Announcements tab and they play here, in the quiet moments." };
        }

        void AnnouncementPlayed(CommentLine line, System.DateTimeOffset now, System.DateTimeOffset et)
        {
            // The demo's test isn't a real show, so it doesn't count against how often each is meant to play.
            if (_demo) { Note("Test announcement (not counted in today's log): " + line.Display.Replace("📣 ", "")); return; }
            var day = JalteTo.Core.Commentary.AnnouncementLog.DayKey(et);
            // When the event has no Detail, the displayed line is what gets recorded.
            AnnouncementHistory.Add(day, new JalteTo.Core.Commentary.AnnouncementLog.Play(line.Event.Name, now, line.Event.Detail ?? line.Display));
            // The history is saved on every play, so the day's counts survive a restart.
            AnnouncementHistory.Save(_dataRoot);
            _lastAnnounce = now;
            Note("Announcement: " + line.Display.Replace("📣 ", ""));
        }

        /// <summary>The page's button: play this announcement now — or say why it can't.</summary>
        public string? AnnounceNow(CommentaryAnnouncement a)
        {
            if (!Running) return "Start commentary first.";
            var now = System.DateTimeOffset.Now;
            return QueueAnnouncement(now, JalteTo.Core.Market.SessionSlicePlan.EasternNow(), a) ? null : "That announcement has no text.";
        }

        void Pump(System.DateTimeOffset now, System.TimeSpan? rec, System.DateTimeOffset et)
        {
            // While the volume or speed slider holds the voices, nothing new goes out.
            if (SliderHoldsVoices) return;
            if (SegmentHoldsCommentary(now)) return;

            // A planned session's own chattiness wins; otherwise a single voice with a backlog goes quiet.
            _director.ChattinessOverride = _active?.Session.Chattiness ?? (_s.SingleVoice != null && _director.Queued >= 3 ? (Chattiness?)Chattiness.Quiet : null);

            var due = _director.Next(now, _s);
            if (due == null || due.Count == 0) return;

            var e = due[0].Event;
            if (e.Kind == CommentKind.CatchUp && e.Name == "grouped" && _s.CatchUpBand && SliderPageConnected)
            {
                // The band should say what the show was actually doing, so pull the verdict out of the line.
                var verdict = due[0].Display; int vc = verdict.IndexOf(": ", System.StringComparison.Ordinal);
                _stats?.Flash();
                _server?.Broadcast(JsonSerializer.Serialize(new
                {
                    type = "flash", headline = "CATCHING UP", ticker = (vc > 0 ? verdict[(vc + 2)..] : verdict).TrimEnd('.'), time = "", voice = "", avatar = "", reaction = "", ms = 10000
                }, Json));
            }
            if (e.Kind == CommentKind.RoundUp && e.Name == "roundup" && _s.RoundupBand && SliderPageConnected)
            {
                // The lead-in phrasing is stripped so the band shows only the summary.
                var summary = due[0].Display
                    .Replace("In the last minute: ", "").Replace("In the last couple of minutes: ", "")
                    .TrimEnd('.');
                _stats?.RoundupBand();
                _server?.Broadcast(JsonSerializer.Serialize(new { type = "flash", headline = "LAST MINUTE", ticker = summary, time = "", voice = "", avatar = "", reaction = "", ms = 9000 }, Json));
            }
            _lastLineByTicker[e.Ticker] = now;

            // An announcement is written to the day's history now, once, as it goes out.
            if (e.Kind == CommentKind.Announcement) AnnouncementPlayed(due[0], now, et);

            // The event's own record time wins; otherwise the current one.
            var etText = et.ToString("HH:mm", Inv);
            // The first event's record time applies to every line in the batch.
            foreach (var line in due) Enqueue(line, e.Rec ?? rec, etText);
        }

        void Enqueue(CommentLine line, System.TimeSpan? rec, string etText, bool log = true)
        {
            // Kinds that don't play while the market's closed are skipped.
            if (PlayMarketClosedSkip(line.Event.Kind)) return;
            // Single-voice mode: every line goes to that one host.
            if (_s.SingleVoice is { } only && line.Speaker != only) line = line with { Speaker = only };
            _stats?.Line(line.Speaker == JalteTo.Core.Commentary.Speaker.Max);
            var avatarSet = AvatarForLine(line);

            // The speaker's current voice and the names shown on screen for both hosts.
            var voiceNow = VoiceFor(line.Speaker);
            var shown = ShownName(line.Speaker);
            var maxShown = ShownName(JalteTo.Core.Commentary.Speaker.Max);
            var novaShown = ShownName(JalteTo.Core.Commentary.Speaker.Nova);
            // The hosts' reaction to this line.
            var reaction = ReactionFor(line);
            // Emotion tags come out of the caption, and the hosts' names become the names shown on screen.
            line = line with { Display = PresenterNames.Rename(Emotion.Strip(line.Display), maxShown, novaShown), Spoken = PresenterNames.Rename(line.Spoken, maxShown, novaShown) };

            // Each line is queued as one job. The caption is broadcast first, then audio is
            // captured, dispatched and played. Nothing plays when _work is null.
            _work?.Writer.TryWrite(async ct =>
            {
                var lineJson = JsonSerializer.Serialize(new { type = "line", ticker = line.Event.Ticker, shown = Shown(line.Event.Ticker), time = etText, voice = voiceNow, avatar = avatarSet.Avatar, avatarSet.Talk, reaction, text = line.Display }, Json);
                _server!.Broadcast(lineJson);
                // A page that joins later gets the latest line with its snapshot.
                _ = _ui.InvokeAsync(() => { _lineJson.Clear(); _lineJson.Add(lineJson); });
                var tag = line.Speaker == JalteTo.Core.Commentary.Speaker.Max ? " maxfemale highest" : line.Speaker == JalteTo.Core.Commentary.Speaker.Nova ? " brittneyxml rate80 lowest" : "";
                var pulled = _audioPull != null ? await _audioPull(line).ConfigureAwait(false) : null;
                // Unlogged lines are still captured when audio was pulled for them.
                if (pulled != null || log) CaptureLine(line, voiceNow, pulled);
                var d = await _dispatch(line.Speaker, EpisodeDelivery.Apply(tag, line.Event.Kind)).ConfigureAwait(false);
                _server!.Broadcast(JsonSerializer.Serialize(new { type = "delivery", tag = d.Tag, transitionMs = d.TransitionMs }, Json));
                await d.Play(ct).ConfigureAwait(false);
            });
            // The other host's chuckle follows the line as its own unlogged job.
            if (reaction is { } r) Enqueue(r.line, rec, etText, log: false);
        }

        /// <summary>Prices run fifteen minutes behind, one minute in the demo.</summary>
        int DelayMins => _demo ? 1 : 15;

        /// <summary>The ticker as the board shows it: with its name, name and ticker, or the ticker alone.</summary>
        string Shown(string ticker)
        {
            var own = _s.For(ticker)?.Name;
            // A name set for the ticker wins over a guessed one. An empty guess counts as no name.
            var named = !string.IsNullOrEmpty(own)
                ? own.Trim()
                : JalteTo.Core.Commentary.CommentaryNames.Guess(ticker) is { Length: > 0 } guess ? guess : null;
            return _s.ShownNames switch
                   {
                       ScreenName.OwnName => named ?? ticker,
                       ScreenName.NameAndTicker => (named != null ? named + " (" + ticker + ")" : ticker),
                       _ => ticker,
                   };
        }

        /// <summary>Tick rows carry values and right-hand status chips rather than prose.</summary>
        string TickJson(string ticker, CommentaryFacts f, System.DateTimeOffset now)
        {
            // Queue prices at the moment they arrived, then read what was shown `DelayMins` ago — the picture never gets ahead of the spoken line that covers it.
            if (!_delayed.TryGetValue(ticker, out System.Collections.Generic.Queue<(System.DateTimeOffset At, decimal? P, decimal? V, decimal? H, decimal? L, decimal? C)>? queue)) _delayed[ticker] = queue = new System.Collections.Generic.Queue<(System.DateTimeOffset At, decimal? P, decimal? V, decimal? H, decimal? L, decimal? C)>();
            // The current sample is queued before the delayed one is read, so a delay of zero
            // would show it straight away.
            queue.Enqueue((now, f.Price, f.Vwap, f.High, f.Low, f.ChangePct));
            var cutoff = now.AddMinutes(-DelayMins);
            while (queue.Count > 1 && queue.ElementAt(1).At <= cutoff) queue.Dequeue();
            // Null means no sample is old enough yet, as in the first DelayMins of a run. The page
            // then marks the row stale and leaves the prices out.
            var shownAt = queue.Peek().At <= cutoff ? queue.Peek() : ((System.DateTimeOffset At, decimal? P, decimal? V, decimal? H, decimal? L, decimal? C)?)null;

            // Delayed prices say so on the board.
            var shown = Shown(ticker);
            // Tick mode shows only the delayed snapshot. The note gives either the as-of time in
            // ET or the time the delayed prices will start, which is now plus DelayMins.
            if (_s.Prices == PriceMode.Tick) return JsonSerializer.Serialize(new { type = "tick", ticker, shown, price = shownAt?.P, vwap = shownAt?.V, high = shownAt?.H, low = shownAt?.L, changePct = shownAt?.C, aboveVwap = shownAt is { } a && a.P is { } sp && a.V is { } sv ? sp >= sv : (bool?)null, stale = shownAt == null, full = true, note = shownAt != null ? DelayMins + "-min delayed · as of " + JalteTo.Core.Market.SessionSlicePlan.EasternNow().AddMinutes(-DelayMins).ToString("HH:mm", Inv) + " ET" : "Prices show " + DelayMins + " min delayed (starting " + now.AddMinutes(DelayMins).ToString("HH:mm", Inv) + ")", chips = shownAt is { } sa ? RowChips(ticker, sa.P, sa.V, sa.H, sa.L, sa.C) : null }, Json);

            var noNumbers = _s.NoNumbers;
            return JsonSerializer.Serialize(new
            {
                type = "tick", ticker, shown,
                price = noNumbers ? null : f.Price, vwap = noNumbers ? null : f.Vwap, high = noNumbers ? null : f.High, low = noNumbers ? null : f.Low,
                aboveVwap = f.Price is { } p && f.Vwap is { } v ? p >= v : (bool?)null,
                // The day's change is sent even with numbers hidden: it's a percentage, not a price.
                changePct = f.ChangePct, noNumbers, full = false, note = (string?)null,
                chips = RowChips(ticker, f.Price, f.Vwap, f.High, f.Low, f.ChangePct),
            }, Json);
        }
    }
}
