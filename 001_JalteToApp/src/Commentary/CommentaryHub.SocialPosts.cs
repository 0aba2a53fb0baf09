/*
 * Builds the slide list for the audience page, polls followed X accounts for new posts, and stages
 * a slide show. BuildSlidesAsync renders a ticker bar image and passes SliderSlides.Build a
 * callback that writes a session snapshot JSON into the day's data folder. CheckXAsync uses the
 * _xBusy flag so only one check runs at a time. It loads and saves a CeoPostBook on disk, counts
 * posts read against a daily cap, and may Emit social-post events while Running. ShowSliderAsync
 * picks music, sizes the show, sets _sliderUntil and _sliderHolds, logs the slider under
 * _sessionLock and broadcasts its JSON through _server.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using JalteTo.Core;
using JalteTo.Core.Commentary;
using JalteTo.Core.Diagnostics;
using JalteTo.Core.Market;
using JalteTo.Core.Security;

namespace JalteTo.App.Commentary;

/// <summary>
/// The optional commentator: watches the strategy, says what the algo is doing and why, speaks it aloud, serves it
/// to the audience page, and logs the whole broadcast with the screen recording for a full session replay.
/// </summary>
public sealed partial class CommentaryHub : IDisposable
{
    private async Task<List<object>> BuildSlidesAsync()
    {
        // Ticker toolbar image as base64 for the market-data slide (same helper the page's /tickerbar uses).
        string? tickerImg = null;
        // Any rendering or encoding failure is swallowed, so the slides still build with tickerImg
        // left null; otherwise the PNG bytes become base64 text.
        try { var bmp = JalteTo.App.Ops.TickerBar.Render(JalteTo.App.Ops.HealthMonitor.Snapshot()); if (bmp != null) { using var ms = new System.IO.MemoryStream(); bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); tickerImg = Convert.ToBase64String(ms.ToArray()); } }
        catch { }

        // Publish a session snapshot by file: the website brings every slide off it.
        string SaveSnap(object m)
        {
            try
            {
                // The folder is named by the Eastern-time date, and each call overwrites the one
                // snapshot file for that day.
                string day = JalteTo.Core.Market.SessionSlicePlan.EasternNow().ToString("yyyy-MM-dd");
                string dir = System.IO.Path.Combine(DataRoot, day);
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "session-snapshot.json"),
                    System.Text.Json.JsonSerializer.Serialize(m, new System.Text.Json.JsonSerializerOptions { WriteIndented = false }));
            }
            catch { }
            // The callback returns an empty string whether or not the write succeeded.
            return "";
        }
        return SliderSlides.Build(_s, DataRoot, tickerImg, SaveSnap);
    }

    /// <summary>Reads new posts from the followed X accounts, stores them, and optionally announces fresh ones.</summary>
    public async Task<string> CheckXAsync(CommentarySettings s, bool announce)
    {
        // Both checks below return before the busy flag is set, so a misconfigured call never
        // blocks a later one.
        string bearer = SecretProtector.Unprotect(s.XBearerEncrypted);
        var accounts = XAccount.Parse(s.XAccounts);
        if (string.IsNullOrWhiteSpace(bearer))
            return XStatus = "X: add your bearer token first (developer.x.com → your app → Keys and tokens).";
        if (accounts.Count == 0)
            return XStatus = "X: list the accounts to follow (one per line: handle, TICKER, role).";
        // While a check is in progress, this returns the last status; the outer finally clears the
        // flag however the check ends.
        if (_xBusy) return XStatus ?? "X: already checking.";
        _xBusy = true;
        try
        {
            try
            {
                var now = SessionSlicePlan.EasternNow();
                string day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var book = CeoPostBook.Load(_dataRoot);
                book.XReads.TryGetValue(day, out int readToday);
                // The cap never drops below 5, so a setting of 0 or 3 still allows 5 reads a day.
                int cap = Math.Max(5, s.XDailyCap);
                var client = new XPostsClient(XHttp, bearer);
                int added = 0;
                string? problem = null;
                // A single 60-second budget covers every lookup and fetch in this pass, not each
                // account separately.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                foreach (var acct in accounts)
                {
                    // The cap is tested before each account's fetch, so one batch can overshoot
                    // it: with a cap of 5, 4 already read and a fetch returning 10, readToday ends
                    // at 14.
                    if (readToday >= cap) { problem = $"daily cap of {cap} posts read reached"; break; }

                    // The user id is looked up only when no cached entry exists or its id is
                    // empty.
                    if (!book.XFollow.TryGetValue(acct.Handle, out var follow) || follow.UserId.Length == 0)
                    {
                        var (userId, name, error) = await client.LookupAsync(acct.Handle, cts.Token);
                        if (userId == null)
                        {
                            problem = error;
                            // An error containing 401, 402 or 403 ends the whole pass, because it
                            // concerns the token or plan rather than one account; other errors
                            // move on to the next account.
                            if (error != null && (error.Contains("401") || error.Contains("402") || error.Contains("403"))) break;
                            continue;
                        }
                        follow = new XFollowState { UserId = userId, Name = name ?? acct.Handle };
                        book.XFollow[acct.Handle] = follow;
                    }

                    // With no since-id yet, the fetch is unbounded, and the loop below keeps only
                    // posts from the last 24 hours.
                    bool firstRead = follow.SinceId.Length == 0;
                    var (posts, postsError) = await client.PostsAsync(follow.UserId, firstRead ? null : follow.SinceId, cts.Token);
                    if (postsError != null)
                    {
                        problem = postsError;
                        if (postsError.Contains("401") || postsError.Contains("402") || postsError.Contains("403")) break;
                        continue;
                    }

                    // Every returned post counts toward the cap, including those later skipped as
                    // old or duplicate.
                    readToday += posts.Count;
                    foreach (var post in posts)
                    {
                        // SinceId advances for every returned post, including skipped ones, so
                        // they are not fetched again.
                        follow.SinceId = XPostsClient.NewestId(follow.SinceId, post.Id);
                        // On the first read only the last day counts.
                        if (firstRead && (DateTimeOffset.UtcNow - post.At).TotalHours > 24) continue;
                        // Posts are stored with an "x" prefix on the id, and duplicates are
                        // matched in that form.
                        if (book.Posts.Any(c => c.Id == "x" + post.Id)) continue;

                        string author = !string.IsNullOrWhiteSpace(follow.Name) ? follow.Name : acct.Handle;
                        book.Posts.Add(new CeoPost
                        {
                            Id = "x" + post.Id,
                            Author = author,
                            Handle = acct.Handle,
                            Role = acct.Role,
                            Ticker = acct.Ticker,
                            Platform = "X",
                            Text = post.Text,
                            Url = $"https://x.com/{acct.Handle}/status/{post.Id}",
                            At = post.At,
                            PriceAt = acct.Ticker.Length > 0 ? PriceNow(acct.Ticker) : null
                        });
                        added++;

                        // A post is announced only when the caller and the settings both allow it,
                        // the hub is running, and the post is under two hours old.
                        if (announce && s.XAnnounce && Running && (DateTimeOffset.UtcNow - post.At).TotalHours < 2)
                        {
                            // A 200-character post becomes its first 117 characters, trimmed, plus
                            // an ellipsis; posts of 120 characters or fewer pass unchanged.
                            string text = post.Text.Length <= 120 ? post.Text : post.Text.Substring(0, 117).TrimEnd() + "…";
                            Emit(new CommentEvent
                            {
                                Kind = CommentKind.SocialPost,
                                Ticker = acct.Ticker.Length > 0 ? acct.Ticker : "X",
                                At = DateTimeOffset.Now,
                                Rec = RecNow,
                                Name = "Social",
                                Detail = $"{author} posted on X: \"{text.TrimEnd('.')}\"",
                                Price = acct.Ticker.Length > 0 ? PriceNow(acct.Ticker) : null
                            });
                        }
                    }
                }

                // Only today's read count is kept; entries for other days are removed before
                // saving.
                book.XReads[day] = readToday;
                foreach (var old in book.XReads.Keys.Where(k => k != day).ToList())
                    book.XReads.Remove(old);
                book.Prune(DateTimeOffset.Now);
                book.Save(_dataRoot);

                XStatus = $"X: {accounts.Count}{(accounts.Count == 1 ? " account" : " accounts")} checked at {now.ToString("h:mm tt", CultureInfo.InvariantCulture)} · {added} new · {readToday} read today (cap {cap})"
                          + (problem == null ? "" : " · ⚠ " + problem);
                // A note is written only when posts were added or a problem occurred, so quiet
                // polls stay out of the log.
                if (added > 0 || problem != null) Note(XStatus);
                return XStatus;
            }
            catch (Exception ex)
            {
                // On an exception, Save is skipped, so changes made to the book in this pass are
                // not written.
                return XStatus = "X: " + ex.Message;
            }
        }
        finally
        {
            _xBusy = false;
        }
    }

    /// <summary>Plans a slide show (music, length, intro line), logs it, and sends it to the audience page.</summary>
    private async Task<string?> ShowSliderAsync(SliderKind kind, List<object> slides, double? noMusicSeconds, bool introLine, string title)
    {
        // In single-voice mode no music track is chosen.
        string? track = _s.SingleVoice.HasValue ? null : SliderMusic.Choose(SliderMusic.Tracks(MusicFolder), _s.SliderTrackFor(kind), kind, _sliderRng);
        TimeSpan? musicLength = track == null ? null : await MusicLengthAsync(Path.Combine(MusicFolder, track));
        int count = slides.Count;

        // With music, the show lasts the track length but no more than count × PerSlideMax + 2
        // seconds. Without music, it uses the passed seconds or the setting.
        double seconds = musicLength.HasValue
            ? Math.Min(musicLength.Value.TotalSeconds, count * PerSlideMax + 2d)
            : noMusicSeconds ?? _s.SliderNoMusicSeconds;
        // Each slide gets at least 8 seconds, and the total is clamped to 10–240 seconds; 40
        // slides at 60 seconds gives max(60, 320) = 320, clamped to 240.
        seconds = Math.Clamp(Math.Max(seconds, count * 8d), 10d, 240d);
        var length = TimeSpan.FromSeconds(seconds);

        // _sliderHolds is false only when there is no music, no single voice, and the no-music
        // commentary setting is on.
        _sliderHolds = _s.SingleVoice.HasValue || track != null || !_s.SliderNoMusicCommentary;

        // Never run past the end of the planned session.
        var active = _active;
        if (active != null)
        {
            // The show stops one minute before the session end, but it is trimmed only when more
            // than 10 seconds would remain.
            var left = active.End - SessionSlicePlan.EasternNow() - TimeSpan.FromSeconds(60);
            if (left > TimeSpan.FromSeconds(10) && length > left) length = left;
        }

        bool intro = introLine && _s.VoiceOn && _sliderHolds;
        if (intro) SayDirect(Speaker.Host, "🎞 " + title, SliderKinds.Intro(kind));
        // The spoken intro gets a 4-second head start before the show is broadcast.
        var introDelay = intro ? TimeSpan.FromSeconds(4) : TimeSpan.Zero;
        // _sliderUntil marks when the show should be over: the intro delay, the show length, and a
        // 1.5-second margin.
        _sliderUntil = DateTimeOffset.Now + introDelay + length + TimeSpan.FromSeconds(1.5);
        _lastSliderAt = DateTimeOffset.Now;

        // The music link carries the access code as its k query value, and slideMs splits the
        // length evenly across the slides.
        string json = JsonSerializer.Serialize(new
        {
            type = "slider",
            id = Guid.NewGuid().ToString("N").Substring(0, 8),
            kind = kind.ToString(),
            title,
            noNumbers = _s.NoNumbers,
            music = track != null ? "/music/" + Uri.EscapeDataString(track) + "?k=" + Uri.EscapeDataString(_s.AccessCode) : null,
            volume = Math.Clamp(_s.SliderMusicVolume, 0d, 1d),
            durationMs = (int)length.TotalMilliseconds,
            slideMs = (int)(length.TotalMilliseconds / count),
            session = _s.SessionTitle,
            disclaimer = "AI-generated commentary. For education only. Not financial advice.",
            slides
        }, Json);

        Note($"Slider: {title} · {count} slide{(count == 1 ? "" : "s")} · "
             + (track == null
                 ? $"{(int)length.TotalSeconds} s, no music{(_sliderHolds ? "" : ", commentary continues over it")}"
                 : $"music {track} ({(int)length.TotalSeconds} s)"));

        lock (_sessionLock)
        {
            // When _session is null, nothing is logged.
            _session?.LogEvent(new CommentEvent { Kind = CommentKind.Slider, Ticker = "", At = DateTimeOffset.Now, Rec = RecNow, Detail = "slider: " + title });
        }

        if (_s.SingleVoice.HasValue)
        {
            // Single voice: let the speaker finish before the show starts.
            _sliderUntil = DateTimeOffset.Now + TimeSpan.FromSeconds(20) + length + TimeSpan.FromSeconds(1.5);
            await Task.Delay(400);
            // Speech gets up to 18 seconds to finish; the 20-second placeholder set above covers
            // this wait and the 400 ms delay until the real end time is set below.
            await WaitForVoicesAsync(TimeSpan.FromSeconds(18));
            // If the hub stopped during the wait, the show is never broadcast.
            if (!Running) return null;
            _sliderUntil = DateTimeOffset.Now + length + TimeSpan.FromSeconds(1.5);
            // Listeners are told the show length plus 1.2 seconds just before the broadcast.
            PlaySliderShown?.Invoke(length.TotalSeconds + 1.2);
            await Task.Delay(150);
            _server?.Broadcast(json);
            return null;
        }

        // Otherwise the broadcast runs on the WPF dispatcher after the intro delay and is not
        // awaited, so the method returns while the show is still pending.
        _ = Task.Delay(introDelay).ContinueWith(_ => Application.Current.Dispatcher.InvokeAsync(() => _server?.Broadcast(json)));
        return null;
    }
}
