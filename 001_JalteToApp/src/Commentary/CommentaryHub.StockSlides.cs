/*
 * Builds the data objects behind on-air slides (a news story card, a single-stock snapshot and a
 * daily cycle card) from the board's live quote, chart and setup data, and decides when slides
 * play. There is a timed rotation that steps through slider kinds, plus up to two premarket
 * auto-sliders planned for each session. It also fetches and caches company profiles, adds an
 * occasional recorded chuckle from the other voice, tests recorded laughs, and keeps the stage
 * overlay and on-air flag in step with the layout and OBS state. Periodic checks share fields such
 * as _rotationBusy, _lastSliderAt, _autoSliders and _stageJson, and each check returns early as
 * soon as one of its guards fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using JalteTo.App.Services;
using JalteTo.Core;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Threading;

namespace JalteTo.App.Commentary
{
    /// <summary>
    /// The commentary brain: director → writer → speech → avatar → OBS, plus the idle stage.
    /// </summary>
    public sealed partial class CommentaryHub : IDisposable
    {
        #region brief / snapshot
        /// <summary>
        /// Turns one news item into the "story" slide object. The crossing price is the item's own
        /// price when it has one, otherwise the first 1-minute close from one minute before the
        /// item onward. sincePct and path are percent moves from that crossing price: a cross at
        /// 50.00 with the card now at 51.00 gives sincePct 2.00.
        /// </summary>
        private object Story((string ticker, string source, string tape, DateTimeOffset at, string kind, decimal? price, List<string> avatars) n)
        {
            var et = SessionSlicePlan.EasternNow();
            var card = _board.CommentaryCard(n.ticker);
            // Bar times are Unix milliseconds, so 60_000 reaches back one minute before the news;
            // a missing chart or day gives an empty list.
            var bars = _board.CommentaryChart(n.ticker)?.Today?.Where(b => b.T >= n.at.ToUnixTimeMilliseconds() - 60_000).ToList()
                        ?? new List<CommentaryChartBar>();
            var cross = n.price ?? (bars.Count > 0 ? bars[0].C : (decimal?)null);
            var nowPx = card?.Price;
            // Stays null when there is no crossing price, when it is zero or negative (which also
            // avoids dividing by zero), or when the card has no price.
            var since = cross.HasValue && cross.Value > 0 && nowPx.HasValue
                        ? Math.Round((nowPx.Value - cross.Value) / cross.Value * 100, 2) : (decimal?)null;
            // the story the line tells — where price is now relative to where this started
            var path = cross.HasValue && cross.Value > 0
                       ? bars.Select(b => Math.Round((b.C - cross.Value) / cross.Value * 100, 3)).ToList() : new List<decimal>();
            // Facts for the writer rather than for the screen: where price sits against VWAP
            // and how the day and the market are going.
            var says = new List<string>();
            // The VWAP fact is added first when present, and the fallback below relies on that by
            // checking only says[0].
            if (card?.Price is not null && card.Vwap is not null)
                says.Add(card.Price.Value >= card.Vwap.Value ? "above VWAP" : "under VWAP");
            if (card?.ChangePct is { } day) says.Add($"{Pc(day, 1)} on the day");
            if (MarketMood.ChangePct is { } spy) says.Add($"market {Pc(spy, 1)}");
            var who = NameOf(n.ticker);
            // Formats the time in the Eastern offset, e.g. "9:42 AM"; the invariant culture keeps
            // AM/PM in English whatever the machine's locale.
            var when = n.at.ToOffset(et.Offset).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
            // A move of at least 0.05% either way gives "up"/"down" plus the absolute move, with
            // any leading plus trimmed, and the VWAP fact when it leads. Smaller or unknown moves
            // fall back to the news-kind line.
            var fallback = since is { } mv && Math.Abs(mv) >= 0.05m
                        ? $"{who} is {(mv >= 0 ? "up " : "down ")}{Pc(Math.Abs(mv), 2).TrimStart('+')} since this crossed at {when}" +
                          (says.Count > 0 && says[0].Contains("VWAP") ? $", {says[0]}." : ".")
                        : $"{(n.kind == "News" ? "News" : n.kind)} on {who}, out at {when}. The first reaction is still forming.";
            // fresh marks items under 20 minutes old against UTC now; via becomes an empty list
            // when no avatars came with the item.
            return new
            {
                kind = "story",
                ticker = n.ticker,
                shown = Shown(n.ticker),
                name = who,
                source = n.source,
                headlineKind = n.kind,
                credit = CeoNews.Credit(n.tape),
                time = when + " ET",
                fresh = (DateTimeOffset.UtcNow - n.at).TotalMinutes < 20,
                via = n.avatars ?? new List<string>(),
                sincePct = since,
                path,                  // % from the story's starting point, ready to draw
                says,
                fallback,
            };
        }
        /// <summary>A slider is rerolled, from the news that's actually in front of us, every few minutes.</summary>
                private void MaybeRotateSlider(DateTimeOffset now)
        {
            // Bails out when rotation is switched off by zero or negative minutes, the hub isn't
            // running, demo mode is on, a rotation is already in flight, or a slider is already
            // playing.
            if (_s.SliderRotationMinutes <= 0 || !Running || _demo || _rotationBusy || SliderPlaying) return;
            if (_lastSliderAt == DateTimeOffset.MinValue) { _lastSliderAt = now; return; }          // first slider waits a full interval
            if ((now - _lastSliderAt).TotalMinutes < _s.SliderRotationMinutes) return;
            if (!QuietFor(now, 20)) return;                      // not while a breaking story is developing
            // Also holds off when something planned starts soon or the current segment keeps the
            // commentary.
            if (PlannedSoon(now) || SegmentHoldsCommentary(now)) return;
            if (_director.PhaseAt(now, _s) == DayPhase.Closed) return;
            if (!SliderPageConnected) return;
            // The busy flag is set before the fire-and-forget call so the next tick cannot start a
            // second rotation; RotateAsync clears it in its finally block.
            _rotationBusy = true;
            _ = RotateAsync(now);
        }
        /// <summary>Whichever kind is freshest gets built from live fields and played.</summary>
                private async Task RotateAsync(DateTimeOffset now)
        {
            try
            {
                // Tries each kind at most once, starting from the persistent _rotationIndex, so
                // the next rotation resumes where this one stopped. Example: with 4 kinds and the
                // index at 6, the tries take kinds 2, 3, 0 and 1.
                for (int tries = 0; tries < SliderKinds.Rotation.Length; tries++)
                {
                    var kind = SliderKinds.Rotation[_rotationIndex++ % SliderKinds.Rotation.Length];
                    // no new headline → skip the story card this time round
                    if (kind == SliderKind.StoryMoat && _recentNews.Count > 0 &&
                        !_recentNews.Any(n => n.at > _newsRotationSeen))
                        continue;
                    // Records the newest headline time as seen, so the story card is skipped until
                    // a later headline arrives. With no recent news at all, the story kind is
                    // still attempted.
                    if (kind == SliderKind.StoryMoat && _recentNews.Count > 0)
                        _newsRotationSeen = _recentNews.Max(n => n.at);
                    var slides = await BuildSlidesAsync(kind, null);
                    // A kind that builds nothing passes its turn to the next kind.
                    if (slides.Count == 0) continue;
                    await PlaySlidesAsync(kind, SliderKinds.Title(kind), slides, _s.SliderIntro);
                    return;
                }
                _lastSliderAt = now;     // nothing buildable right now — try again same cadence
            }
            finally { _rotationBusy = false; }
        }
        /// <summary>
        /// Compacts large amounts: 1,500,000,000 becomes "1.5B", 2,345,678 becomes "2.3M" and
        /// 12,600 becomes "13K", since thousands keep no decimals. Negative values fall through to
        /// the plain whole number.
        /// </summary>
        private static string Short(decimal v)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            if (v >= 1_000_000_000m) return (v / 1_000_000_000m).ToString("0.0", inv) + "B";
            if (v >= 1_000_000m) return (v / 1_000_000m).ToString("0.0", inv) + "M";
            if (v >= 1_000m) return (v / 1_000m).ToString("0", inv) + "K";
            return v.ToString("0", inv);
        }
        // ── Snapshot ─────────────────────
        /// <summary>One stock's card: where it is on the day, against VWAP, and how its setups did.</summary>
                private object Snapshot(string ticker)
        {
            var card = _board.CommentaryCard(ticker);
            // Without a quote card for the ticker there is no snapshot, and the caller gets null.
            if (card is null) return null;
            var chart = _board.CommentaryChart(ticker);
            var bars = chart?.Today ?? Array.Empty<CommentaryChartBar>();
            var refPx = chart?.PrevClose ?? (bars.Count > 0 ? bars[0].O : card.Price);
            var hits = _board.CommentaryHits().Where(x => x.Ticker == ticker).ToList();
            // Counts only Hit setups among all of today's setups for this ticker, e.g. "2 of 5
            // setups hit today"; with no setups the string is empty and the story leaves it out.
            string hitLine = hits.Count > 0 ? $"{hits.Count(x => x.Status == SetupStatus.Hit)} of {hits.Count} setups hit today" : "";
            // Null when either the price or VWAP is missing, in which case the story says nothing
            // about VWAP.
            bool? above = card.Price is { } px && card.Vwap is { } vw ? px >= vw : (bool?)null;
            string who = NameOf(ticker);
            // Reads as the name, then the day's move or just "today", then the VWAP phrase, then
            // the hit line after a semicolon.
            string story = $"{who}" + (card.ChangePct is { } day ? $" is {(day >= 0 ? "up " : "down ")}{Pc(Math.Abs(day), 1).TrimStart('+')} today" : " today")
                         + (above == true ? ", holding above VWAP" : above == false ? ", trading under VWAP" : "")
                         + (hitLine.Length > 0 ? $"; {hitLine}." : ".");
            return new
            {
                kind = "snapshot",
                ticker, shown = Shown(ticker), name = NameOf(ticker),
                changePct = card.ChangePct, price = PriceOrNull(card.Price),
                above, hi = PriceOrNull(card.High), lo = PriceOrNull(card.Low),
                hits = hitLine,
                score = chart?.Score, up = chart?.ScoreUp ?? true, label = chart?.ScoreLabel,
                noNumbers = _s.NoNumbers,
                mclose = bars.Select(b => (decimal?)b.C).ToList(),   // 1-minute closes, oldest first
                mvol = bars.Select(b => (decimal?)Math.Max(0m, Math.Round((decimal)b.V))).ToList(),
                prevClose = PriceOrNull(chart?.PrevClose),     // day reference for deltas + shown move
                pre = _board.CommentaryPremarket(ticker)?.ChangePct,
                story,            // the line the on-air sound says, so picture and voice agree
            };
        }
        /// <summary>
        /// Loads the profile cache from the settings folder on first use. Demo mode returns a
        /// made-up profile, and a fresh cached entry is returned as is. Without an API key, a
        /// cached entry of any age or null is returned; otherwise the profile is fetched with a
        /// 12-second limit.
        /// </summary>
        private async Task<CompanyProfile> ProfileAsync(string ticker)
        {
            var folder = CommentarySettings.FolderFor(_dataRoot);
            _profiles ??= CompanyProfileCache.Load(folder);
            var now = DateTimeOffset.Now;
            if (_demo) return CompanyProfiles.Demo(ticker, NameOf(ticker), now);
            var fresh = _profiles.Fresh(ticker, now);
            if (fresh is not null) return fresh;
            var key = _board.CommentaryFmpKey();
            if (string.IsNullOrWhiteSpace(key))
                return _profiles.Profiles.TryGetValue(ticker, out var cached) ? cached : null;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                // Both the ticker and the trimmed key are URL-escaped.
                var json = await ProfileHttp.GetStringAsync("https://financialmodelingprep.com/stable/profile?symbol=" + Uri.EscapeDataString(ticker)
                                                            + "&apikey=" + Uri.EscapeDataString(key.Trim()), cts.Token);
                var read = CompanyProfiles.ReadFmp(json, now);
                // An unreadable reply falls through to the stale cached profile at the end.
                if (read is not null)
                {
                    _profiles.Profiles[ticker] = read;
                    try { _profiles.Save(folder); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }   // still good for this session
                    return read;
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is InvalidOperationException)
            {
                Note("Company profile " + ticker + ": " + ex.Message);
            }
            return _profiles.Profiles.TryGetValue(ticker, out var stale) ? stale : null;
        }
        /// <summary>The daily cycle card: recent daily bars, the weekly zone, the higher low and the trend words.</summary>
        private object CycleSlide(string ticker)
        {
            var chart = _board.CommentaryChart(ticker);
            // Needs at least 10 daily bars, otherwise there is no cycle slide.
            if (chart is null || chart.Daily.Count < 10) return null;
            // Keeps at most the last 40 bars, and the newest close is the one compared against the
            // levels below.
            var daily = chart.Daily.TakeLast(40).ToList();
            var last = daily[^1].C;
            var notes = new List<string>();
            if (chart.ZoneLow is { } zoneLow && chart.ZoneHigh is { } zoneHigh)
                notes.Add(last >= zoneLow && last <= zoneHigh ? "Inside the weekly zone" : last > zoneHigh ? "Above the weekly zone" : "Below the weekly zone");
            if (chart.HigherLow is { } higherLow)
                notes.Add(last >= higherLow ? "Holding above the higher low" : "Under the higher low");
            if (daily.Count >= 20)
            {
                // A simple mean of the last 20 closes, computed only once 20 bars exist.
                var avg = daily.TakeLast(20).Average(b => b.C);
                notes.Add(last >= avg ? "Above the 20-day average" : "Below the 20-day average");
            }
            // Keeps only the non-blank trend words, lowercased, e.g. "monthly up, daily down".
            var trends = new[] { ("monthly", chart.Months), ("weekly", chart.Weeks), ("daily", chart.Days) }
                .Where(x => !string.IsNullOrWhiteSpace(x.Item2))
                .Select(x => x.Item1 + " " + x.Item2.ToLowerInvariant())
                .ToList();
            // Only the first note is spoken, so the zone note beats the higher-low note, which
            // beats the 20-day average.
            var line = NameOf(ticker) + "'s daily cycle"
                     + (chart.Score is { } score
                        ? $" rates {score} and is {(chart.ScoreUp ? "rising" : "falling")}" + (string.IsNullOrWhiteSpace(chart.ScoreLabel) ? "." : ": " + chart.ScoreLabel + ".")
                        : ".")
                     + (trends.Count > 0 ? " Trends: " + string.Join(", ", trends) + "." : "")
                     + (notes.Count > 0 ? " " + notes[0] + "." : "");
            return new
            {
                kind = "cycle",
                ticker, shown = Shown(ticker), name = NameOf(ticker),
                bars = daily.Select(b => new[] { b.O, b.H, b.L, b.C }).ToList(),
                zoneLow = PriceOrNull(chart.ZoneLow), zoneHigh = PriceOrNull(chart.ZoneHigh), higherLow = PriceOrNull(chart.HigherLow),
                score = chart.Score, up = chart.ScoreUp, label = chart.ScoreLabel,
                months = chart.Months, weeks = chart.Weeks, days = chart.Days,
                changePct = _board.CommentaryCard(ticker)?.ChangePct,
                notes,
                line,
            };
        }
        /// <summary>
        /// Each call replaces the previous plan. Only a session that starts before premarket ends
        /// and finishes by 9:31 gets the two sliders: a session from 8:30 to 9:15 plays trending
        /// news at 8:35 and winners at 8:42.
        /// </summary>
        private void PlanAutoSliders(PlannedSession p, CommentarySettings s)
        {
            _autoSliders.Clear();
            if (!s.SliderAutoPremarket) return;
            if (p.Start.TimeOfDay < Premarket.End && p.End.TimeOfDay <= new TimeSpan(9, 31, 0))
            {
                _autoSliders.Add((p.Start.AddMinutes(5), SliderKind.TrendingNews));
                _autoSliders.Add((p.Start.AddMinutes(12), SliderKind.TrendingWinners));
            }
        }
        private void DueAutoSliders(DateTimeOffset et)
        {
            if (_autoSliders.Count == 0 || SliderPlaying || !Running) return;
            // Takes the first entry in list order whose time has passed and removes it so it never
            // replays. Other due entries wait for later calls, one per call.
            var due = _autoSliders.FindIndex(x => x.Item1 <= et);
            if (due < 0) return;
            var kind = _autoSliders[due].Item2;
            _autoSliders.RemoveAt(due);
            _ = PlaySliderAsync(kind, null);
        }
        /// <summary>
        /// Created on first use from the sound folder under the data root.
        /// </summary>
        public SoundBank Sounds => _soundBank ??= new SoundBank(SoundBank.FolderFor(_dataRoot));
        public void SyncIdleSettings()
        {
            // Settings are only refreshed while stopped, so a running show keeps the ones it
            // started with; a null from the provider leaves them unchanged.
            if (Running) return;
            if (SettingsProvider?.Invoke() is { } settings) _s = settings;
        }
        private static string VoiceKey(Speaker s) => s == Speaker.Max ? "max" : "riley";
        /// <summary>The other voice chuckles after a funny line, now and then, when a recorded chuckle exists.</summary>
        private (CommentLine line, (string Avatar, string Talk) avatar, string name)? ReactionFor(CommentLine line)
        {
            // Needs both voices active and at least the larger of 30 seconds and
            // ReactionMinSeconds since the last reaction.
            if (!_s.ReactionChuckles || !_s.VoiceOn || _s.SingleVoice.HasValue ||
                (DateTimeOffset.Now - _lastReaction).TotalSeconds < Math.Max(30, _s.ReactionMinSeconds))
                return null;
            // A banter line without a funny cue still gets a 30% chance.
            bool funny = SoundCues.Funny(line.Spoken) || (line.Event.Kind == CommentKind.Banter && Random.Shared.NextDouble() < 0.3);
            var other = line.Speaker == Speaker.Max ? Speaker.Riley : Speaker.Max;
            if (!funny || !Sounds.Has(VoiceKey(other), "chuckles")) return null;
            // The timer restarts only when a chuckle is actually returned, so declined lines don't
            // extend the wait.
            _lastReaction = DateTimeOffset.Now;
            // The chuckle line has empty text and "[chuckles]" as its spoken part, and it reuses
            // the original event.
            var chuckle = new CommentLine(other, "", "[chuckles]", line.Event);
            return (chuckle, AvatarForLine(chuckle), ShownName(other));
        }
        public async Task<(byte[], string)> TestSoundLineAsync(Speaker who)
        {
            SyncIdleSettings();
            var voice = VoiceFor(who);
            var key = VoiceKey(who);
            Sounds.EnsureFolders();
            // Without recorded-sound emotion there is nothing to test, so no audio comes back,
            // only the message.
            if (voice.Emotion != EmotionMode.RecordedSounds)
                return (null, ShownName(who) + "'s voice card isn't set to \"Recorded sounds\" (Emotion cues).");
            // Drops the cue remembered for this speaker, under the same lock other users of the
            // map take, before the test line is spoken.
            lock (_lastSoundCue) _lastSoundCue.Remove(who);
            var (audio, problem) = await SpeakLineAsync(voice, who, "That one worked out nicely [laughs] right on plan.", CancellationToken.None);
            // The message depends on whether a laugh recording exists for this voice.
            var note = Sounds.Has(key, "laughs")
                ? "Played with a recorded laugh from " + Sounds.VoiceFolder(key) + "."
                : "No laugh_ or chuckle_ WAV in " + Sounds.VoiceFolder(key) + " yet, so the typed sound was used.";
            return (audio, problem != null ? note + " (" + problem + ")" : note);
        }
        private void PumpStage(DateTimeOffset now)
        {
            // Runs at most once per second.
            if ((now - _lastStageCheck).TotalSeconds < 1) return;
            _lastStageCheck = now;
            PushOnAir();
            // Sends the centre-stage message only with the layout on and the centre-stage
            // placement; otherwise it sends the stage-off message.
            var json = LayoutOn && _s.SliderPlacement == SliderPlacement.CentreStage
                ? JsonSerializer.Serialize(new { kind = "stage", on = true, label = "Overlay B · Centre stage", outlines = _s.LayoutOutlines }, Json)
                : StageOff;
            // Broadcasts only on change; _stageJson remembers what was last sent.
            if (json == _stageJson) return;
            _stageJson = json;
            _server?.Broadcast(json);
        }
        /// <summary>On air while running with the layout on — and, when OBS is connected, only while it records or streams.</summary>
        private void PushOnAir()
        {
            // With OBS disconnected, running with the layout on is enough. When OBS is connected,
            // it must also be recording unpaused or streaming.
            bool onAir = Running && LayoutOn &&
                         (_obs is not { Connected: true } || (_obsRecording && !_obsPaused) || _obsStreaming);
            // _onAirSent is compared as a nullable bool, so the first call always sends its value.
            if (_onAirSent == onAir) return;
            _onAirSent = onAir;
            _source.SetCommentaryOnAir(onAir);
        }
        private void ClearStage()
        {
            // Turns the flag off only if true was the last value sent.
            if (_onAirSent == true)
            {
                _onAirSent = false;
                _source.SetCommentaryOnAir(false);
            }
            if (_stageJson == StageOff) return;
            _stageJson = StageOff;
            _server?.Broadcast(StageOff);
        }
        public (int, int, int, int)? StagePixels(int canvasW, int canvasH)
        {
            if (_source.CommentaryStage() is not { } r) return null;
            // The stage rectangle is held as canvas fractions, so 0.25 of a 1920-wide canvas
            // becomes 480 pixels; no rectangle gives null.
            return ((int)Math.Round(r.Item1 * canvasW), (int)Math.Round(r.Item2 * canvasH),
                    (int)Math.Round(r.Item3 * canvasW), (int)Math.Round(r.Item4 * canvasH));
        }
        public string XStatus { get; private set; }
        private void PollX(DateTimeOffset now)
        {
            // Polls at intervals of at least 5 minutes, and never in demo mode or while a check is
            // still running.
            if (!_s.XAuto || _xBusy || _demo || (now - _lastXPoll).TotalMinutes < Math.Max(5, _s.XPollMinutes)) return;
            // The poll time is stamped before the async check starts, so the next tick cannot fire
            // again while it runs.
            _lastXPoll = now;
            _ = CheckXAsync(_s, true);
        }
        #endregion
    }
}
