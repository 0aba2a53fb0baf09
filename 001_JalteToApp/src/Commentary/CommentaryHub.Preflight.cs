/*
 * Gathers readiness checks before a session, builds the company facts given to the narration
 * prompt, and plays a scripted test scenario. PreflightAsync probes OBS, each voice, Ollama and
 * the market calendar in turn, adding one status line per check marked ✓, ⚠ or ○, then notes the
 * joined list and returns it. CompanyFactsAsync merges a cached profile with the board's
 * commentary card into an anonymous object whose text field holds ready-made sentences.
 * TestScenarioBullishArcAsync drives the director through a fake rising arc over about seventeen
 * seconds, enqueueing lines and moving a card, and does nothing unless the hub is running when
 * called.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;
using JalteTo.Core.Security;

namespace JalteTo.App.Commentary;

public sealed partial class CommentaryHub : IDisposable
{
    /// <summary>The checks run before a session (or on demand): the recording and streaming app,
    /// both voices, the line writer and the market calendar. Each result is one line, also noted.</summary>
    public async Task<System.Collections.Generic.List<string>> PreflightAsync(CommentarySettings s, PlannedSession? p)
    {
        // The first entry is unconditional, since these checks run inside the app itself.
        var checks = new System.Collections.Generic.List<string> { "✓ JalteTo is open (it runs the schedule)" };
        if (s.ObsSync)
        {
            // The client is disposed when this block ends, so the OBS connection lasts only for
            // these checks.
            using (var obs = new ObsClient())
            {
                // A null result means connected; any other value is the error text shown to the
                // user. The stored password is unprotected only for this call.
                var error = await obs.ConnectAsync(s.ObsHost, s.ObsPort, SecretProtector.Unprotect(s.ObsPasswordEncrypted));
                checks.Add(error == null
                    ? "✓ OBS is open and connected" + (s.ObsControlRecording ? "" : " (⚠ Control recording is off: it won't record)")
                    : "⚠ OBS isn't reachable: " + error + " (commentary still starts; no recording)");
                // With no planned session, streaming is assumed if any enabled scheduled session
                // streams; with one, only that session's Stream flag counts.
                var streams = p is null ? s.Schedule.Sessions.Any(x => x.Enabled && x.Stream) : p.Session.Stream;
                if (error == null && streams)
                {
                    var destination = await obs.StreamServiceAsync();
                    // A null destination means no service is set; text containing "no stream key"
                    // is shown as a warning, anything else as the target.
                    checks.Add(destination == null
                        ? "⚠ OBS has no stream destination (Settings → Stream → YouTube → Connect Account): the session won't go live"
                        : destination.Contains("no stream key", StringComparison.Ordinal) ? "⚠ OBS stream: " + destination : "✓ OBS streams to " + destination);
                    var status = await obs.StreamStatusAsync();
                    // A status whose first item is true while the hub isn't running is reported as
                    // an existing live stream.
                    if (status is { Item1: true } && !Running)
                        checks.Add("⚠ OBS is already live: JalteTo will follow that stream and won't stop it");
                    if (s.Prices == PriceMode.Live)
                        checks.Add("⚠ Live prices are on for a public stream: check your data plan allows it (Lines → Prices on stream)");
                    if (!s.HideSourceWhileRecording)
                        checks.Add("○ The data source name stays visible on the dashboard while live (Lines → Prices on stream → Data source)");
                }
            }
        }
        else
        {
            checks.Add("⚠ OBS sync is off: sessions run commentary but can't start recording");
        }

        // Max is checked before Riley; a status starting with "●" counts as ready, anything else
        // gets the Windows-voice note.
        foreach (var voice in new[] { s.Max, s.Riley })
        {
            var state = await _speech.StatusAsync(voice);
            var ready = state.StartsWith("●", StringComparison.Ordinal);
            checks.Add((ready ? "✓ " : "⚠ ") + voice.Name + "'s voice: " + state + (ready ? "" : " (the Windows voice is used)"));
        }

        if (s.Writer == LineWriter.Ollama)
        {
            try
            {
                // The four-second limit keeps an unreachable Ollama from stalling the checks;
                // expiry surfaces as OperationCanceledException below.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                // A URL ending in "/" still gets a single slash before api/tags.
                using var response = await _http.GetAsync(s.OllamaUrl.TrimEnd('/') + "/api/tags", timeout.Token);
                checks.Add(response.IsSuccessStatusCode
                    ? "✓ Ollama answering"
                    : "⚠ Ollama answered " + ((int)response.StatusCode).ToString() + " (templates are used)");
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or UriFormatException or InvalidOperationException)
            {
                // Only these four exception types are caught; a malformed URL is reported as not
                // answering.
                checks.Add("⚠ Ollama isn't answering (templates are used)");
            }
        }

        // The trading day is taken from the Eastern clock, not the PC's local date.
        var now = SessionSlicePlan.EasternNow();
        // A closed day with no holiday name is labelled as a weekend.
        checks.Add(MarketCalendar.IsTradingDay(DayOf(now))
            ? "✓ Market open today"
            : "⚠ Market closed today (" + (MarketCalendar.HolidayName(DayOf(now)) ?? "weekend") + "): no sessions");
        checks.Add(_schedTimer != null ? "✓ PC kept awake while the schedule is on" : "○ Schedule not armed");
        Note("Checks" + (p != null ? " before " + p.Session.Title : "") + ": " + string.Join(" · ", checks));
        return checks;
    }

    /// <summary>The structured company facts (sector, size, standing in the range) for the narration
    /// prompt; with no cached profile it carries a note on adding the data key instead.</summary>
    private async Task<object> CompanyFactsAsync(string ticker)
    {
        var profile = await ProfileAsync(ticker);
        var card = _board.CommentaryCard(ticker);
        // An empty or missing profile name falls back to NameOf(ticker).
        var name = profile?.Name?.Length > 0 ? profile.Name : NameOf(ticker);
        // The range position needs a profile; the card's price may still be null.
        var wk = profile is null ? null : CompanyProfiles.RangePosition(profile, card?.Price);
        var size = CompanyProfiles.Size(profile?.MarketCap);
        var sentences = new System.Collections.Generic.List<string>();
        if (profile is { Sector.Length: > 0 })
        {
            // The article follows the sector's first letter: "Energy" gives "an energy company",
            // "Technology" gives "a technology company".
            var a = "AEIOU".Contains(char.ToUpperInvariant(profile.Sector[0])) ? "an " : "a ";
            sentences.Add(name + " is " + a + profile.Sector.ToLowerInvariant() + " company"
                + (profile.Industry.Length > 0 ? " in " + profile.Industry.ToLowerInvariant() : "")
                + (size.Length > 0 ? ", worth about $" + size : "") + ".");
        }
        // A position of 85 ends the sentence with "near its 52-week high", 15 with "near its
        // 52-week low", and 50 with "about 50% of the way up its 52-week range"; with no position
        // it ends with a full stop.
        if (card?.ChangePct is decimal change)
            sentences.Add("Today it's " + (change >= 0 ? "up " : "down ") + Pc(Math.Abs(change), 1).TrimStart('+')
                + (wk is int p ? (p >= 80 ? ", near its 52-week high." : p <= 20 ? ", near its 52-week low." : ", about " + p + "% of the way up its 52-week range.") : "."));
        // Null unless the card has both price and VWAP; a price equal to VWAP counts as above.
        var aboveVwap = card is { Price: decimal price, Vwap: decimal vwap } ? price >= vwap : (bool?)null;
        // The note is filled only when no profile is cached; text falls back to "Name (TICKER)."
        // when no sentence was built.
        return new
        {
            profile = "profile",
            ticker = ticker,
            source = Shown(ticker),
            name = name,
            exchange = profile?.Exchange ?? "",
            sector = profile?.Sector ?? "",
            industry = profile?.Industry ?? "",
            ceo = profile?.Ceo ?? "",
            employees = profile?.Employees is int e ? e.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) : "",
            size = size,
            country = profile?.Country ?? "",
            avgVolume = profile?.AvgVolume is decimal v ? Short(v) : "",
            description = profile != null ? JalteTo.Core.Market.CompanyProfiles.ShortDescription(profile.Description, 230) : "",
            position = wk,
            yearLow = PriceOrNull(profile?.YearLow),
            yearHigh = PriceOrNull(profile?.YearHigh),
            change = card?.ChangePct,
            vwap = aboveVwap,
            note = profile == null ? "Add your FMP key (board data settings) for the sector, size and company description." : "",
            text = sentences.Count > 0 ? string.Join(" ", sentences) : name + " (" + ticker + ").",
        };
    }

    private async Task TestScenarioBullishArcAsync()
    {
        if (!Running) return;
        // Uses the first configured ticker, or "TEST" when none is set.
        var t = _s.Tickers.FirstOrDefault()?.Ticker ?? "TEST";
        var start = DateTimeOffset.Now;
        // Levels are fixed around 100.00: the target is 0.50 above and the fail level 0.30 below,
        // with a 30-minute deadline.
        var arc = new CommentArc { ArcId = "test-" + start.ToUnixTimeSeconds(), Ticker = t, Name = "VWAP Push", Glyph = "🚀", Up = true,
            Entry = 100.00m, Target = 100.50m, Fail = 99.70m, Start = start, Deadline = start.AddMinutes(30) };
        // The time stamp is taken once and reused for every line in the scenario.
        var whenIso = SessionSlicePlan.EasternNow().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        foreach (var line in _director.LinesFor(TestEvent(t, arc, CommentKind.TickUp, 99.96m, "RS rising under 45"), _s)) Enqueue(line, RecNow, whenIso, true);
        // then how it unfolds for a few seconds (visible but uneventful)
        await Task.Delay(6000);
        // and then it works: crosses the pin and keeps running, like a real push would
        Card(arc.ArcId).Conds = new System.Collections.Generic.List<string> { "Above VWAP", "Above both MAs", "RSI rising" };
        // The pin is placed at the entry price before the run starts.
        SendCard(arc, "pin", "PIN", 100.00m);
        foreach (var line in _director.LinesFor(TestEvent(t, arc, CommentKind.Pin, 100.00m, null), _s)) Enqueue(line, RecNow, whenIso, true);
        for (var i = 1; i <= 10; i++)
        {
            await Task.Delay(1000);
            // Ten one-second steps of 0.05 take the price from 100.05 to 100.50, the target; step
            // 5 at 100.25 is marked halfway and gets its own lines.
            var price = 100.00m + i * 0.05m;
            CardMove(arc, price, i == 5 ? "halfway" : null);
            if (i == 5) foreach (var line in _director.LinesFor(TestEvent(t, arc, CommentKind.TargetHalf, price, null), _s)) Enqueue(line, RecNow, whenIso, true);
        }
        // The hit card closes at the target price, matching the Target event that follows.
        SendCard(arc, "hit", "HIT +0.50%", 100.50m, CloseAt(DateTimeOffset.Now), "in 10s · test card");
        foreach (var line in _director.LinesFor(TestEvent(t, arc, CommentKind.Target, 100.50m, null), _s)) Enqueue(line, RecNow, whenIso, true);
        Note("Test events sent on " + t + ".");
    }
}
