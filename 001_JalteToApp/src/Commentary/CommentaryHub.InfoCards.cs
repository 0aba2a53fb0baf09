/*
 * Turns board activity into commentary: it checks how prices moved after headlines, builds demo
 * news, trap and buzz scenes, adds explainers, builds chart-header chips, runs the host intros and
 * disclaimer, switches the commentary layout and fills layout card records. Events go out through
 * Emit, or through _director.Add for explainers. The stage holds one info card in _info: Buzz
 * passes ShowInfo to HoldForVoice, ShowInfo sets its expiry, and PushInfo broadcasts it as JSON.
 * RefreshInfo, given the current time, either dismisses the expired card or re-pushes a changed
 * price move, throttled through _lastInfoPush. Layout cards are kept in _cardInfo, keyed by
 * CardId.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Threading;
using JalteTo.Core.Market;
using JalteTo.Core.Commentary;

namespace JalteTo.App.Commentary;

/// <summary>
/// Commentary mode. Watches the live board and narrates what it just fired.
/// None of this trades, and none of it is an alert.
/// </summary>
public sealed partial class CommentaryHub : IDisposable
{
    /// <summary>News reactions: ~75 seconds after a headline, note which way the stock moved.</summary>
    private void NewsReactions(DateTimeOffset now, TimeSpan? rec)
    {
        // Only headlines at least 75 seconds old that have no reaction yet; ToList takes the
        // selection before the loop changes any entry.
        foreach (var n in _newsWatch.Where(x => !x.Reacted && (now - x.At).TotalSeconds >= 75).ToList())
        {
            // Set before the price checks, so an entry with no base price or no current price is
            // dropped for good rather than tried again on the next pass.
            n.Reacted = true;
            var was = n.Price;
            // A missing or non-positive base price would divide by zero or give a meaningless
            // percentage.
            if (was is null or <= 0) continue;
            var card = _board.CommentaryCard(n.Ticker);
            if (card?.Price is not decimal now2) continue;
            // Example: 50.00 at the headline and 51.50 now gives 3.00, so MovePct 3 and Up true;
            // 48.00 gives -4.00, so MovePct 4 and "down". A flat price counts as up.
            var move = Math.Round((now2 - was.Value) / was.Value * 100m, 2);
            Emit(new CommentEvent
            {
                Kind = CommentKind.NewsReaction,
                Ticker = n.Ticker,
                At = now,
                Rec = rec,
                MovePct = Math.Abs(move),
                Up = move >= 0,
                Detail = move >= 0 ? "up" : "down",
            });
        }
        // Reacted entries stay until 30 minutes after their headline. Entries still waiting are
        // never removed here.
        _newsWatch.RemoveAll(x => x.Reacted && (now - x.At).TotalMinutes > 30);
    }

    private string DemoNews(string ticker)
    {
        var name = CommentaryNames.Guess(ticker);
        // Falls back to the ticker when no company name is guessed.
        var title = $"Test headline: {(string.IsNullOrWhiteSpace(name) ? ticker : name)} raises its full-year outlook";
        // The id is negated, so it lies between -(long.MaxValue - 1) and -1.
        var item = new NewsItem(-Random.Shared.NextInt64(1, long.MaxValue), title, "",
            "Test", DateTimeOffset.UtcNow, new[] { ticker }, "");
        // Fed through OnNews with local time, the current recording offset and three bullet lines,
        // the same entry point as a real item.
        OnNews(item, DateTimeOffset.Now, RecNow, ["A made-up headline for the test", "This is how a news card looks", "The price reaction follows in about a minute"]);
        return title;
    }

    private void DemoTrap(string ticker, TrapKind kind)
    {
        // Does nothing without a demo board, or when traps are turned off in the settings.
        if (_demoBoard is null || !_s.Traps) return;
        var (t, bars) = _demoBoard.TrapScene(ticker, kind);
        FireTrap(ticker, t, bars, DateTimeOffset.Now, RecNow);
    }

    private void DemoBuzz(string ticker)
    {
        // A rising series from 12 to 58 at 68 percent bullish, so the line reads "up from 12 to
        // 58".
        Buzz(ticker, [12, 15, 14, 22, 31, 44, 58], 68,
            ["Talk centers on the morning gap", "Lots of options chatter", "Made-up numbers for the test"]);
    }

    /// <summary>
    /// Mention buzz: a short social-chatter card on the stage, and one spoken line.
    /// </summary>
    public void Buzz(string ticker, int[] mentions, int bullPct, IReadOnlyList<string> points)
    {
        // Needs at least two points, because only the first and last are compared.
        if (!Running || mentions.Length < 2) return;
        var now = DateTimeOffset.Now;
        // Equal first and last counts read as "up".
        var up = mentions[^1] >= mentions[0];
        var detail = $"Mentions are {(up ? "up" : "down")} from {mentions[0]} to {mentions[^1]}, about {bullPct} percent bullish";
        Emit(new CommentEvent
        {
            Kind = CommentKind.Buzz,
            Ticker = ticker,
            At = now,
            Rec = RecNow,
            Detail = detail,
        });
        // Bullets are capped at three. The card is not shown here: ShowInfo goes to HoldForVoice
        // as a callback, and runs when that hold releases it.
        var card = new InfoCard
        {
            Kind = "buzz",
            Ticker = ticker,
            Source = "Social",
            When = SessionSlicePlan.EasternNow().ToString("h:mm tt", Inv) + " ET",
            Headline = "Chatter picking up",
            Spark = mentions,
            BullPct = bullPct,
            Bullets = points.Take(3).ToList(),
            Seconds = PlayChartSeconds,
        };
        HoldForVoice(ticker, CommentKind.Buzz, true, () => ShowInfo(card));
    }

    /// <summary>Called by the ticker queue when it has started speaking a held line, so the card and the voice land together.</summary>
    private void ShowInfo(InfoCard card)
    {
        // A news card beats a buzz card: explaining why the price moves outranks chatter.
        if (_info is { Kind: "news" } n && card.Kind == "buzz" && DateTimeOffset.Now < n.Until) return;
        // A new card replaces whatever is showing, including an unexpired news card when the
        // newcomer is also news.
        card.Until = DateTimeOffset.Now.AddSeconds(card.Seconds);
        _info = card;
        PushInfo();
    }

    private void RefreshInfo(DateTimeOffset now)
    {
        var c = _info;
        if (c is null) return;
        // When the card has run out, the overlay gets a dismiss message carrying the card id, and
        // the slot is cleared.
        if (now >= c.Until)
        {
            _server?.Broadcast(JsonSerializer.Serialize(new { kind = "info", dismiss = true, id = c.Id }, Json));
            _info = null;
            return;
        }
        // Only cards with a positive StartPrice track a move, and at most once every 3 seconds,
        // counted from the last push.
        if (c.StartPrice is > 0 && (now - _lastInfoPush).TotalSeconds >= 3)
        {
            if (_board.CommentaryCard(c.Ticker)?.Price is decimal p)
            {
                // Example: start 20.00, price 20.30 gives 1.50. A push goes out only when the
                // rounded value differs from the stored Move.
                var move = Math.Round((p - c.StartPrice.Value) / c.StartPrice.Value * 100m, 2);
                if (move != c.Move) { c.Move = move; PushInfo(); }
            }
        }
    }

    private void PushInfo()
    {
        if (_info is not { } c) return;
        // Stamping the push time here is what throttles the price re-push in RefreshInfo.
        _lastInfoPush = DateTimeOffset.Now;
        _server?.Broadcast(InfoJson(c));
    }

    /// <summary>
    /// These field names are what the overlay reads. until goes out as Unix milliseconds so the
    /// page can time the card itself.
    /// </summary>
    private string InfoJson(InfoCard c) => JsonSerializer.Serialize(new
    {
        kind = "info", id = c.Id, type = c.Kind,
        ticker = c.Ticker, shown = Shown(c.Ticker), source = c.Source, when = c.When,
        headline = c.Headline, tag = c.Tag, bullets = c.Bullets, move = c.Move,
        until = c.Until.ToUnixTimeMilliseconds(), seconds = c.Seconds,
        spark = c.Spark, bullPct = c.BullPct,
    }, Json);

    private IEnumerable<string> InfoSnapshot()
    {
        // A card that has expired but is not yet cleared yields nothing.
        if (_info is not { } c || DateTimeOffset.Now >= c.Until) return [];
        return [InfoJson(c)];
    }

    private void MaybeExplain(CommentEvent e)
    {
        // The checks run in order: explainers enabled, the event is not itself an explainer, the
        // phase allows explainers (null from ExplainerMinutes means none), enough minutes since
        // the last one, and the ticker is watched or the event is Queued.
        if (!_s.Explainers || e.Kind == CommentKind.Explainer) return;
        if (DayPhases.ExplainerMinutes(_s.Audience, _director.PhaseAt(e.At, _s), _s.TimeOfDayStyle) is not { } gap) return;
        if ((e.At - _lastExplainer).TotalMinutes < gap) return;
        if (Watch(e.Ticker) is null && e.Kind != CommentKind.Queued) return;
        var card = CommentExplainers.For(e.Kind);
        // Explain a repeat condition once, then let it go.
        if (card is not null && _explained.Contains(card.Value.Key)) card = null;
        // With no explainer for this kind, or one already given, plain-English mode falls back to
        // the first indicator in the conditions that has not been glossed yet.
        if (card is null && _s.PlainEnglish)
        {
            var fresh = e.Conditions.Select(IndicatorGlossary.For)
                .FirstOrDefault(g => g is not null && !_explained.Contains("ind:" + g.Id));
            if (fresh is not null)
            {
                // The "ind:" prefix keeps indicator keys apart from the explainer keys in the same
                // set.
                _explained.Add("ind:" + fresh.Id);
                _lastExplainer = e.At;
                _director.Add(new CommentEvent
                {
                    Kind = CommentKind.Explainer, Ticker = e.Ticker, At = e.At, Rec = e.Rec,
                    Detail = IndicatorGlossary.Explain(fresh, _glossRng, _s.Audience),
                });
            }
            // Returns even when no fresh indicator was found, so this path never adds a second
            // explainer.
            return;
        }
        if (card is null) return;
        // The key is recorded so the same explainer is not given twice.
        _explained.Add(card.Value.Key);
        _lastExplainer = e.At;
        _director.Add(new CommentEvent
        {
            Kind = CommentKind.Explainer, Ticker = e.Ticker, At = e.At, Rec = e.Rec, Detail = card.Value.Detail,
        });
    }

    /// <summary>Position in the day's range for the chart header: low/high/last, plus VWAP and yesterday when known.</summary>
    private object? RowChips(string ticker, decimal? price, decimal? vwap, decimal? high, decimal? low, decimal? changePct)
    {
        // Null hides the whole chip row.
        if (!_s.RowChips) return null;
        object? chart = null;
        if (price is { } p && high is { } hi && low is { } lo)
        {
            // Yesterday's close is taken from the change: price 105 at +5 percent gives 100. The >
            // -99 guard keeps the divisor away from zero, and a missing change gives null.
            decimal? y = changePct is > -99m ? p / (1m + changePct.Value / 100m) : null;
            // The range is widened to take in yesterday's close so its marker fits on the bar.
            var range = (MirrorLo: Math.Min(lo, y ?? lo), MirrorHi: Math.Max(hi, y ?? hi));
            // Maps a price to 0..1 across the range: low 98, high 110 and last 105 give 7/12, or
            // 0.583.
            double Pos(decimal x) => Math.Round((double)((x - range.MirrorLo) / (range.MirrorHi - range.MirrorLo)), 3);
            // A flat range would divide by zero, so the chart chip stays null.
            if (range.MirrorHi > range.MirrorLo)
                chart = new
                {
                    last = Pos(p),
                    vwap = vwap is { } v && v >= range.MirrorLo && v <= range.MirrorHi ? Pos(v) : (double?)null,
                    prev = y is { } yy ? Pos(yy) : (double?)null,
                };
        }

        // Counts this ticker's setups, ignoring case, leaving out pre-start and demo hits, and
        // keeping only Live, Triggered and Beyond.
        var setups = _board.CommentaryHits()
            .Where(x => !x.PreStart && !x.Demo && string.Equals(x.Ticker, ticker, StringComparison.OrdinalIgnoreCase)
                        && x.Status is SetupStatus.Live or SetupStatus.Triggered or SetupStatus.Beyond)
            .ToList();

        object? pm = null;
        // The premarket chip needs a change value, and either demo mode or an Eastern clock inside
        // premarket.
        if (_board.CommentaryPremarket(ticker) is { ChangePct: { } pc } pmRow
            && (_demo || Premarket.IsPremarket(SessionSlicePlan.EasternNow())))
        {
            var age = QuoteAge.Describe(pmRow.LastAt, DateTimeOffset.Now, pmRow.Source);
            // stale marks a Warn freshness. seenAt is shown at the Eastern offset in h:mm.
            pm = new { change = pc, stale = age.Kind == QuoteFreshness.Warn, seenAt = pmRow.LastAt.ToOffset(SessionSlicePlan.EasternNow().Offset).ToString("h:mm", Inv) };
        }

        return new
        {
            prem = pm, chart,
            rel = MarketMood.ChangePct is { } mood ? Math.Round(mood, 2) : (decimal?)null,
            score = setups.Count > 0
                ? $"{setups.Count(x => x.Status == SetupStatus.Live)}/{setups.Count}"
                : null,
        };
    }

    private async Task IntroduceForSessionAsync()
    {
        // Eastern calendar date as the day key, in invariant culture.
        var day = SessionSlicePlan.EasternNow().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        if (!HostIntros.Due(_s.HostIntros, day, _introDay)) return;
        // Stored before the await, so _introDay already holds today's key while the intros play.
        _introDay = day;
        await IntroduceHostsAsync();
    }

    /// <summary>
    /// The two hosts introduce themselves; once their voices are done, the disclaimer card
    /// is shown and this waits until it has run out.
    /// </summary>
    public async Task IntroduceHostsAsync()
    {
        if (!Running) return;
        var maxName = ShownName(Speaker.Max);
        var rName = ShownName(Speaker.Riley);
        var (maxIntro, rIntro) = HostIntros.Pick(_s, maxName, rName, _glossRng);
        // The shown text carries a wave; the spoken text is the bare line.
        SayDirect(Speaker.Max, "👋 " + maxIntro, maxIntro);
        SayDirect(Speaker.Riley, "👋 " + rIntro, rIntro);
        // Waits at most 40 seconds for both voices. The disclaimer then runs only if it is enabled
        // and the hub is still running.
        await WaitForVoicesAsync(TimeSpan.FromSeconds(40));
        if (_s.HostIntroDisclaimer && Running)
            await Task.Delay(FlashDisclaimer(maxName, rName) + TimeSpan.FromSeconds(0.6));
    }

    /// <summary>
    /// Shows the disclaimer as a centred card on the overlay and returns how long it stays up.
    /// </summary>
    public TimeSpan FlashDisclaimer(string? max = null, string? riley = null)
    {
        max ??= ShownName(Speaker.Max);
        riley ??= ShownName(Speaker.Riley);
        // Clamped to 4 to 30 seconds, so a setting of 45 shows for 30.
        var seconds = TimeSpan.FromSeconds(Math.Clamp(_s.HostIntroDisclaimerSeconds, 4, 30));
        _sliderHolds = true;
        // Both the hold flag and its end are set, one second past the card's duration.
        _sliderUntil = DateTimeOffset.Now + seconds + TimeSpan.FromSeconds(1);
        var pack = HostIntros.Disclaimer(_s, max, riley);
        var msg = JsonSerializer.Serialize(new
        {
            kind = "slider", id = Guid.NewGuid().ToString("N")[..8], type = "Disclaimer", shown = "Disclaimer",
            hold = _s.NoNumbers, durationMs = (int)seconds.TotalMilliseconds, peekMs = (int)seconds.TotalMilliseconds,
            session = _s.SessionTitle, looks = "For education only. Not financial advice.",
            scenes = new object[] { new { kind = "disclaimer", title = "For education only. Not financial advice.", note = pack, speakers = new[] { max, riley } } },
        }, Json);
        _server?.Broadcast(msg);
        Note($"Disclaimer on the centre overlay ({(int)seconds.TotalSeconds} s).");
        return seconds;
    }

    public bool LayoutOn { get; private set; }

    public Task ApplyCommentaryLayout(CommentarySettings s, bool on)
    {
        // Turning off forces Off whatever layout the settings name.
        var mode = on ? s.Layout : CommentaryLayoutMode.Off;
        // Tickers are trimmed and upper-cased, with blanks dropped and duplicates removed. The
        // layout gets these, and its card count comes from them.
        var tickers = s.Tickers.Select(t => t.Ticker.Trim().ToUpperInvariant())
            .Where(t => t.Length > 0).Distinct().ToList();
        LayoutOn = mode != CommentaryLayoutMode.Off;
        if (!LayoutOn) ClearStage();
        // Names shown on each card.
        var named = s.Tickers.Where(t => t.Ticker.Trim().Length > 0)
            .Select(t => (Ticker: t.Ticker.Trim().ToUpperInvariant(), Name: (t.Name ?? "").Trim())).ToList();
        // The board is captured before the work moves to the UI dispatcher. Card info is set
        // before the layout that uses it.
        var board = _board;
        var done = _ui.InvokeAsync(() =>
        {
            board.SetCommentaryCardInfo(named, s.LayoutPrices, s.LayoutCycle, s.LayoutHitRows);
            board.SetCommentaryLayout(mode, tickers, s.LayoutAvatarSize, s.LayoutOutlines, s.LayoutHitsOnly);
        });
        // Logged at once, before the UI work has finished.
        Note(LayoutOn
            ? $"Commentary layout on: {CommentaryLayouts.Title(mode)} · {tickers.Count} watch-list cards."
            : "Commentary layout off: the normal dashboard is back.");
        // Callers can await this task to know the UI has applied the layout.
        return done.Task;
    }

    private async Task ShowLayoutFirstAsync()
    {
        // Runs only when auto layout is on and a layout is chosen.
        if (!_s.LayoutAuto || _s.Layout == CommentaryLayoutMode.Off) return;
        try
        {
            await ApplyCommentaryLayout(_s, true);
            // Set only after the layout was applied without an exception.
            _layoutByUs = true;
            // Let the cards finish drawing before anyone talks, so the viewer sees the board first.
            await _ui.InvokeAsync(() => { }, DispatcherPriority.Loaded);
            // Settle time is clamped to 0 to 10 seconds.
            await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(_s.LayoutSettleSeconds, 0, 10)));
            Note("Commentary layout is up; starting the show.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
        {
            Note("Commentary layout: " + ex.Message);
        }
    }

    /// <summary>
    /// A short company name for the ticker. Empty when there is no name, not the ticker:
    /// a title that repeats the symbol is worse than none.
    /// </summary>
    public async Task<string> CompanyNameAsync(string ticker)
    {
        // Null becomes empty, then trimmed and upper-cased.
        ticker = (ticker ?? "").Trim().ToUpperInvariant();
        if (ticker.Length == 0) return "";
        // The local name guess comes first; the profile lookup runs only when that is empty.
        var known = CommentaryNames.Guess(ticker);
        if (!string.IsNullOrEmpty(known)) return known;
        try
        {
            var p = await ProfileAsync(ticker);
            return CompanyProfiles.ShortName(p?.Name);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException)
        {
            return "";
        }
    }

    // --- layout cards -----------------------------------------------------------
    // One JSON shape for every card; the script tells them apart by `kind`.

    private static string CardId(string arcOrKey) => arcOrKey.Replace("|", "_").Replace(":", "_");

    private CardInfo Card(string arcOrKey)
    {
        var id = CardId(arcOrKey);
        // Gets or creates the entry; callers change the stored object in place.
        if (!_cardInfo.TryGetValue(id, out var c)) _cardInfo[id] = c = new CardInfo { Id = id };
        return c;
    }

    /// <summary>
    /// Examples: 65 minutes gives "1h 5m", 90 seconds gives "1m 30s", and any negative span gives
    /// "0s".
    /// </summary>
    private static string Dur(TimeSpan t) => t.TotalHours >= 1 ? $"{(int)t.TotalHours}h {t.Minutes}m"
        : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes}m {t.Seconds}s" : $"{Math.Max(0, t.Seconds)}s";
    /// <summary>
    /// Uses the Unicode minus sign: -1.234 gives "−1.23%", and zero gives "+0.00%".
    /// </summary>
    private static string Pct(decimal v) => (v >= 0 ? "+" : "−") + Math.Abs(v).ToString("0.00", Inv) + "%";

    private void NewSetupCard(CommentArc arc, SetupHit h)
    {
        var c = Card(arc.ArcId);
        c.Kind = "setup";
        var def = _board.CommentarySetups().FirstOrDefault(d => d.Id == h.SetupId);
        // Conditions come from the setup definition with the same id; an unknown id leaves the
        // list empty.
        c.Conds = def?.Conditions.Select(ConvergenceIndicators.Label).ToList() ?? [];
    }

    // --- convergence cards --------------------------------------------------------
    private void SendCubeCard(string key, ConvergenceRun run, ConvergenceCube cube, string state,
                              DateTimeOffset? closeAt = null, string? sub = null)
    {
        var c = Card(key);
        c.Kind = "cube";
        c.Ticker = run.Ticker;
        c.Name = cube.Name;
        c.Glyph = cube.Glyph;
        // Every direction except Short counts as up.
        c.Up = cube.Direction != ConvergenceDirection.Short;
        c.Levels = CubeLevels(run, cube);
        // At least 1, so the Layer 2 text never reads "of 0". The met count is capped, so 3 met of
        // 2 sets shows "2 of 2".
        var sets = Math.Max(1, cube.Sets.Count);
        // A cancel overrides the phase text and the label.
        c.Phase = state == "cancel" ? "Reset · the run started over"
            : run.Phase switch
            {
                ConvergencePhase.Layer1 => "Building · L1 of 3",
                ConvergencePhase.Layer2 => $"Building · L2 ({Math.Min(run.SetMet.Count, sets)} of {sets})",
                ConvergencePhase.Layer3 => "Building · waiting for L3",
                _ => "Complete"
            };
        c.State = state;
        c.Label = state == "cancel" ? "RESET" : "BUILDING";
        c.CloseAt = closeAt;
        c.ResultSub = sub;
        BroadcastCard(c);
    }
}
