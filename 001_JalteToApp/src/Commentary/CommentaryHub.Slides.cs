/*
 * Builds the slides for one slider kind as a list of anonymous objects, each with a `type` field
 * and most with a `segment` sentence. The kinds draw on the board `_board` (cards, setup hits,
 * cube runs, futures, pre-market snapshots, movers, news), on the settings `_s` (watched and
 * priority tickers, the market-wide flag) and on the remembered news `_recentNews`. Clock values
 * come from `SessionSlicePlan.EasternNow`, and "today" means since Eastern midnight.
 * Network-backed kinds await their calls with `_cts`'s token, or `CancellationToken.None` when
 * `_cts` is null. A kind that finds no data adds nothing, so the method can return an empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

/// <summary>
/// The local share page's hub. This part builds the slider's slides: plain objects the page
/// receives as JSON.
/// </summary>
public sealed partial class CommentaryHub : IDisposable
{
    // ---- the screen route --------------------------------------------------------------------

    private async Task<List<object>> Slides(SliderKind kind, string? ticker)
    {
        var et           = SessionSlicePlan.EasternNow();
        // Midnight is built from `et`'s own date and offset, so `dayStart` is Eastern midnight
        // whatever the machine's local zone is; every "today" filter below compares against it.
        var dayStart     = new DateTimeOffset(et.Year, et.Month, et.Day, 0, 0, 0, et.Offset);
        // Case-insensitive, so a hit or run on "aapl" still counts as watched when the settings
        // list "AAPL".
        var watched      = new HashSet<string>(_s.Tickers.Select(t => t.Ticker), StringComparer.OrdinalIgnoreCase);
        // Fetched once and shared by the pre-market, losers and market-mover cases.
        var boardTickers = _board.CommentaryBoardTickers();
        var slides       = new List<object>();

        // `Today` needs both a watched ticker and a trigger at or after Eastern midnight, so a hit
        // triggered at 23:59 the night before is left out even if it resolved this morning.
        bool Watched(string t) => watched.Contains(t);
        bool Today(SetupHit h) => Watched(h.Ticker) && h.TriggeredAt >= dayStart;
        string Name(string t) => NameOf(t);

        // Each case appends zero or more slides; a kind not listed here leaves the list empty.
        switch (kind)
        {
            case SliderKind.News:
            {
                // Only when nothing is remembered yet: one fetch of the last 16 hours' headlines
                // seeds the list this page reports from.
                if (_recentNews.Count == 0 && !_demo)
                {
                    // The `_demo` flag skips this fetch entirely. The window is the 16 hours
                    // before now in UTC, for the watched tickers only.
                    var seeded = await _board.CommentaryNewsAsync(_s.Tickers.Select(t => t.Ticker).ToList(),
                        DateTimeOffset.UtcNow.AddHours(-16), _cts?.Token ?? CancellationToken.None);
                    // Items tagged with more than four symbols are dropped. The rest are sorted
                    // oldest first and the last nine kept, so the nine newest are remembered in
                    // time order. Each story is filed under its first watched symbol, else its
                    // first symbol, else an empty ticker.
                    foreach (var n in seeded.Items.Where(n => n.Symbols.Count <= 4)
                                                 .OrderBy(n => n.At).TakeLast(9))
                        RememberNews(n.Symbols.FirstOrDefault(s => watched.Contains(s))
                            ?? n.Symbols.FirstOrDefault() ?? "",
                            n.Headline, n.Source, n.At, n.Tag, null, null);
                }
                // At most nine stories are used. The first two each get a full slide from `Story`,
                // and the rest are grouped below.
                var stories = _recentNews.Take(9).ToList();
                foreach (var story in stories.Take(2))
                    slides.Add(Story(story));
                // Tuple fields as read here: Item1 ticker, Item2 headline, Item3 source, Item4
                // time, Item5 tag, Item6 the earlier price, Item7 symbols. The move is null unless
                // there is a positive earlier price and a current card price. For example, then 50
                // and now 51 gives (51 − 50) / 50 × 100 = 2.00.
                var heated = stories.Skip(2)
                    .Select(s => new
                    {
                        ticker = s.Item1, name = NameOf(s.Item1), headline = s.Item2, source = s.Item3,
                        tag = s.Item5, symbols = s.Item7,
                        time = s.Item4.ToOffset(et.Offset).ToString("h:mm", CultureInfo.InvariantCulture),
                        move = s.Item6 is { } then && then > 0 && _board.CommentaryCard(s.Item1)?.Price is { } now
                            ? Math.Round((now - then) / then * 100m, 2) : (decimal?)null
                    })
                    .ToList();
                // Remaining stories go three to a slide. With nine stories, seven remain and the
                // loop makes slides of 3, 3 and 1 at i = 0, 3, 6.
                for (var i = 0; i < heated.Count; i += 3)
                {
                    var group = heated.Skip(i).Take(3).ToList();
                    // The group's largest move is picked by absolute size, so −3% wins over +2%.
                    // The story count in the segment covers all stories, including the two shown
                    // on their own slides.
                    var move = group.Where(x => x.move.HasValue).OrderByDescending(x => Math.Abs(x.move!.Value)).FirstOrDefault();
                    slides.Add(new { type = "news", stories = group,
                        segment = $"{stories.Count} stories on the board today" +
                                  (move is null ? "." : $"; {Name(move.ticker)} has moved {Pc(move.move!.Value, 2)} since its headline.") });
                }
                break;
            }
            case SliderKind.Futures:
            {
                var quotes = new List<(string symbol, string folder, decimal pct, decimal? price, string age)>();
                // Rows keep the order of `FuturesNames`, not a ranking by change.
                foreach (var (folder, symbol) in FuturesNames)
                {
                    var q = _board.CommentaryFutures().FirstOrDefault(x => x.Folder == folder);
                    // Skips a folder with no quote or no change, and one whose prior price (price
                    // minus change) is zero, which would divide by zero. For example, price 5050
                    // and change 50 give prior 5000 and a change of 1.00%.
                    if (q is not { Change: { } d } || q.Price - d == 0m) continue;
                    // Futures day over day: change over the prior session, which is price minus change.
                    var age2 = QuoteAge.Describe(Stamp(q.AsOf), DateTimeOffset.Now, q.Source,
                        YahooMarketQuoteClient.SymbolFor(folder), true, false);
                    quotes.Add((symbol, folder, Math.Round(d / (q.Price - d) * 100m, 2), PriceOrNull(q.Price),
                        age2.Kind == QuoteFreshness.Unknown ? "" : age2.Short));
                }
                // With no usable quote there is no futures slide at all.
                if (quotes.Count <= 0) break;
                var openNow = FuturesHours.IsOpen(et);
                // The segment names only the first three rows at one decimal. The delay sentence
                // appears if any row carries an age.
                slides.Add(new { type = "futures", rows = quotes.Select(x => new { symbol = x.symbol, folder = x.folder, pct = x.pct, price = x.price, delay = x.age }).ToList(),
                    status = openNow ? "" : "Futures are closed now: last values",
                    segment = $"Futures: {string.Join(", ", quotes.Take(3).Select(x => $"{x.symbol} {Pc(x.pct, 1)}"))}." +
                              (quotes.Any(x => x.age.Length > 0) ? " Quotes are delayed." : "") });
                break;
            }
            case SliderKind.Premarket:
            {
                // Snapshots without a change are dropped; the rest are ranked by absolute change
                // and the top ten kept, so the lead can be the biggest faller.
                var pre = boardTickers.Select(_board.CommentaryPremarket)
                    .Where(p => p?.ChangePct is not null)
                    .Select(p => p!).OrderByDescending(p => Math.Abs(p.ChangePct!.Value)).Take(10).ToList();
                if (pre.Count <= 0) break;
                // At or after 9:30 ET the title and segment switch to the past tense.
                var afterOpen = et.TimeOfDay >= new TimeSpan(9, 30, 0);
                var lead = pre[0];
                slides.Add(new { type = "movers",
                    title = afterOpen ? "This morning's pre-market movers" : "Pre-market movers on the board", sub = "4:00–9:30 ET · thin volume",
                    rows = pre.Select(p => new { ticker = p.Ticker, name = NameOf(p.Ticker), pct = p.ChangePct, delayed = false, onBoard = true, note = "" }).ToList(),
                    segment = $"{NameOf(lead.Ticker)}{(afterOpen ? " led before the bell, " : " leads before the bell, ")}{Pc(lead.ChangePct!.Value, 1)}. Pre-market volume is thin, so the open decides." });
                break;
            }
            case SliderKind.Losers:
            case SliderKind.MarketMover:
            {
                // The whole-market list only when the settings allow it; the board's own movers
                // follow either way.
                var losers2 = kind == SliderKind.Losers;
                // When the market-wide setting is off, only the board slide further down is built.
                if (_s.SliderMarketWide)
                {
                    var listed = await _board.CommentaryMoversAsync(
                        losers2 ? MoverList.Losers : MoverList.Actives,
                        _cts?.Token ?? CancellationToken.None);
                    // A status, when the list call reports one, is passed to `Note`; the movers
                    // are still used.
                    if (listed.Status is { } why) Note($"Slider market-wide list: {why}");
                    // Used to set `onBoard` on each row of the market-wide list, matching symbols
                    // case-insensitively.
                    var boardSet = new HashSet<string>(boardTickers, StringComparer.OrdinalIgnoreCase);
                    if (listed.Movers.Count > 0)
                    {
                        // The lead is the first mover exactly as returned; this code does not
                        // re-rank the list. A blank name falls back to the symbol in the rows and
                        // in the segment.
                        var lead = listed.Movers[0];
                        slides.Add(new { type = "movers", title = losers2 ? "Biggest losers · whole market" : "Most active · whole market",
                            sub = listed.Movers[0].Source + (losers2 ? "" : " · ★ = on your board"),
                            rows = listed.Movers.Take(10).Select(m => new
                            {
                                ticker = m.Symbol,
                                name = string.IsNullOrWhiteSpace(m.Name) ? m.Symbol : m.Name,
                                pct = (decimal?)m.ChangePct, delayed = false,
                                onBoard = boardSet.Contains(m.Symbol), note = ""
                            }).ToList(),
                            segment = losers2
                                ? $"Across the whole market, {(string.IsNullOrWhiteSpace(lead.Name) ? lead.Symbol : lead.Name)} is down the most, {Pc(lead.ChangePct, 1)}."
                                : $"{(string.IsNullOrWhiteSpace(lead.Name) ? lead.Symbol : lead.Name)} is the most traded stock in the market right now, {Pc(lead.ChangePct, 1)}." });
                    }
                }
                // The board's own movers: the day's change, ranked with the setups firing today.
                var hits = _board.CommentaryHits().Where(Today)
                    .GroupBy(h => h.Ticker, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
                // `hits` counts today's setup hits per ticker, and `GetValueOrDefault` gives 0 for
                // a ticker with none. Board tickers whose card has no change are dropped.
                var boardRows = boardTickers.Select(t => (t, card: _board.CommentaryCard(t)))
                    .Where(r => r.card?.ChangePct is not null)
                    .Select(r => (ticker: r.t, pct: r.card!.ChangePct!.Value, setups: hits.GetValueOrDefault(r.t)))
                    .ToList();
                // For losers, only negative changes are kept, most negative first. For market
                // movers, the score is |change| + 0.75 × setups, so +1.0% with two setups (2.5)
                // ranks above −2.0% with none (2.0). The variable holds either list.
                var losers = losers2
                    ? boardRows.Where(r => r.pct < 0).OrderBy(r => r.pct).Take(10).ToList()
                    : boardRows.OrderByDescending(r => Math.Abs(r.pct) + r.setups * 0.75m).Take(10).ToList();
                // An empty board list adds no slide, though a market-wide slide may already have
                // been added.
                if (losers.Count > 0)
                {
                    // The hot segment adds the setup count only when the lead has at least one,
                    // with "setup" or "setups" to match.
                    var lead2 = losers[0];
                    slides.Add(new { type = "movers", title = losers2 ? "Biggest losers · your board" : "Hot stocks · your board", sub = losers2 ? "" : "Biggest moves plus the most setups and cubes firing",
                        rows = losers.Select(r => new
                        {
                            ticker = r.ticker, name = NameOf(r.ticker),
                            pct = (decimal?)r.pct, delayed = false, onBoard = true, note = ""
                        }).ToList(),
                        segment = losers2
                            ? $"{NameOf(lead2.ticker)} is the weakest on the board, {Pc(lead2.pct, 1)}."
                            : $"{NameOf(lead2.ticker)} leads the board, {Pc(lead2.pct, 1)}" +
                              $"{(lead2.setups > 0 ? $", with {lead2.setups} setup{(lead2.setups == 1 ? "" : "s")} firing today." : ".")}" });
                }
                break;
            }
            case SliderKind.Profile:
            {
                // A given ticker overrides the list; otherwise the first five priority tickers are
                // used. A null from `Snapshot` adds no slide.
                var tickers = ticker is not null
                    ? new List<string> { ticker }
                    : _s.Priority.Select(t => t.Ticker).Take(5).ToList();
                foreach (var t in tickers)
                    if (Snapshot(t) is { } slide)
                        slides.Add(slide);
                break;
            }
            case SliderKind.Profile3:
            {
                // One ticker or the first four priority tickers. Each `CompanyFactsAsync` call is
                // awaited in turn, and every result is added.
                var tickers = ticker is not null
                    ? new List<string> { ticker }
                    : _s.Priority.Select(t => t.Ticker).Take(4).ToList();
                foreach (var t in tickers)
                    slides.Add(await CompanyFactsAsync(t));
                break;
            }
            case SliderKind.Setups:
            {
                var hits = _board.CommentaryHits().Where(Today).ToList();
                if (hits.Count == 0) break;
                // Groups today's hits by setup name with per-status counts. `best` negates
                // `RealizedPct` for Down setups, so −1.5 counts as 1.5, and it is null when no hit
                // has a realized value. Groups are ranked by times fired, then by hits, and the
                // top eight kept.
                var shownHits = hits
                    .GroupBy(h => h.SetupName).Select(g => new
                    {
                        name = g.Key, glyph = g.First().Glyph, fired = g.Count(),
                        hit = g.Count(h => h.Status == SetupStatus.Hit),
                        miss = g.Count(h => h.Status == SetupStatus.Missed),
                        open = g.Count(h => h.Status == SetupStatus.Open),
                        best = g.Where(h => h.Status == SetupStatus.Hit && h.RealizedPct is not null)
                                .Select(h => (decimal?)(h.Direction == SetupDirection.Down ? -h.RealizedPct!.Value : h.RealizedPct!.Value)).Max()
                    })
                    .OrderByDescending(g => g.fired).ThenByDescending(g => g.hit).Take(8).ToList();
                // These totals cover every hit today, not only the eight groups shown.
                var resolved = hits.Count(h => h.Status == SetupStatus.Hit);
                var missedTotal = hits.Count(h => h.Status == SetupStatus.Missed);
                var open = hits.Count(h => h.Status == SetupStatus.Open);
                // The lead is the shown group with the most hits among those with any resolved; a
                // tie goes to fewer misses.
                var lead = shownHits.Where(g => g.hit + g.miss > 0).OrderByDescending(g => g.hit).ThenBy(g => g.miss).FirstOrDefault();
                // `Math.Round` on a double rounds half to even: 1 hit of 8 resolved is 12.5, which
                // gives 12. The rate is null when nothing has resolved.
                slides.Add(new { type = "setups", total = hits.Count, resolved, missed = missedTotal, open,
                    rate = resolved + missedTotal > 0 ? (int?)Math.Round(resolved * 100.0 / (resolved + missedTotal)) : null,
                    rows = shownHits,
                    segment = $"{hits.Count}{(hits.Count == 1 ? " setup has" : " setups have")} fired today: {resolved} hit, {missedTotal} missed" +
                              (open > 0 ? $", {open} still open." : ".") +
                              (lead is not null ? $" {lead.name} leads with {lead.hit} of {lead.hit + lead.miss}." : "") });
                // Open hits, oldest trigger first, up to eight. The move is signed by direction: a
                // Down setup with entry 100 and price 98 shows (100 − 98) / 100 × 100 = +2.00.
                var live = hits.Where(h => h.Status == SetupStatus.Open)
                    .OrderBy(h => h.TriggeredAt).Take(8)
                    .Select(h => new
                    {
                        ticker = h.Ticker, name = h.SetupName, glyph = h.Glyph,
                        since = h.TriggeredAt.ToOffset(et.Offset).ToString("h:mm", CultureInfo.InvariantCulture),
                        move = h.CurrentPrice is { } now && h.TriggerPrice is decimal entry && entry > 0
                            ? Math.Round((h.Direction == SetupDirection.Down ? entry - now : now - entry) / entry * 100m, 2)
                            : (decimal?)null
                    })
                    .ToList();
                // With no open hits only the summary slide is added.
                if (live.Count <= 0) break;
                // Rows without a move are skipped; the largest signed move is named.
                var most = live.Where(x => x.move.HasValue).OrderByDescending(x => x.move).FirstOrDefault();
                slides.Add(new { type = "live", rows = live,
                    segment = live.Count + (live.Count == 1 ? " setup is" : " setups are") + " live right now." + (most is null ? "" : $" {NameOf(most.ticker)}'s {most.name} is furthest along, {Pc(most.move!.Value, 2)}.") });
                break;
            }
            case SliderKind.Cubes:
            {
                // A run counts for today by its latest stamp: the result time, else the trigger
                // time, else L1. If all three are null the comparison is false and the run is
                // dropped.
                var runs = _board.CommentaryRuns().Where(x => Watched(x.Run.Ticker)
                    && (x.Run.ResultAt ?? x.Run.TriggerAt ?? x.Run.L1At) >= dayStart).ToList();
                if (runs.Count == 0) break;
                // Newest nine runs are shown. The cube name and glyph are null when the run has no
                // cube.
                var shownRuns = runs.OrderByDescending(x => x.Run.ResultAt ?? x.Run.TriggerAt ?? x.Run.L1At).Take(9).Select(x => new
                {
                    ticker = x.Run.Ticker, name = x.Cube?.Name, glyph = x.Cube?.Glyph,
                    status = EnumNames.Canon(x.Run.Status),
                    move = x.Run.MovePct, when = x.Run.ResultAt ?? x.Run.TriggerAt ?? x.Run.L1At
                }).ToList();
                // Counts cover all of today's runs. Armed runs are the ones reported as "live".
                var open = runs.Count(x => x.Run.Status == ConvergenceStatus.Open);
                var live = runs.Count(x => x.Run.Status == ConvergenceStatus.Armed);
                var hit = runs.Count(x => x.Run.Status == ConvergenceStatus.Hit);
                var missed = runs.Count(x => x.Run.Status == ConvergenceStatus.Missed);
                // The rate uses the same half-to-even rounding as the setups slide: 2 hits and 1
                // miss give 66.67, which rounds to 67.
                slides.Add(new { type = "cubes", open, armed = live, hit, missed,
                    rate = hit + missed > 0 ? (int?)Math.Round(hit * 100.0 / (hit + missed)) : null, rows = shownRuns,
                    segment = $"{open} cube{(open == 1 ? " is" : "s are")} building and {live} live. {hit} hit and {missed} missed today." });
                break;
            }
            case SliderKind.Beats3:
            {
                // One ticker or the first four priority tickers; a null from `CycleSlide` is
                // skipped.
                var tickers = ticker is not null
                    ? new List<string> { ticker }
                    : _s.Priority.Select(t => t.Ticker).Take(4).ToList();
                foreach (var t in tickers)
                {
                    var cycle = CycleSlide(t);
                    if (cycle is not null) slides.Add(cycle);
                }
                break;
            }
            case SliderKind.Moments:
            {
                // Resolved setups and cubes, newest first; the best hit is named in the segment.
                var list = new List<(DateTimeOffset at, object row, bool hit, decimal? move, string ticker, string detail)>();
                foreach (var hit in _board.CommentaryHits())
                {
                    // A setup must have triggered today on a watched ticker, have a resolution
                    // time and be Hit or Missed. Rows are dated by resolution time.
                    if (!Today(hit) || hit.ResolvedAt is not { } resolvedAt) continue;
                    if (hit.Status is not (SetupStatus.Hit or SetupStatus.Missed)) continue;
                    var raw = hit.RealizedPct;
                    // Null when `RealizedPct` is null; Down setups are negated so a winning short
                    // reads positive.
                    var move = hit.Direction == SetupDirection.Down ? -raw : raw;
                    var won = hit.Status == SetupStatus.Hit;
                    list.Add((resolvedAt, new
                    {
                        ticker = hit.Ticker, name = hit.SetupName, glyph = hit.Glyph,
                        kind = "setup", steady = won, move,
                        time = resolvedAt.ToOffset(et.Offset).ToString("h:mm", CultureInfo.InvariantCulture)
                    }, won, move, hit.Ticker, hit.SetupName));
                }
                foreach (var run in _board.CommentaryRuns())
                {
                    // A run needs a cube, a watched ticker, a result time and a Hit or Missed
                    // status.
                    if (run.Cube is not { } cube || !Watched(run.Run.Ticker)) continue;
                    if (run.Run.ResultAt is not { } resultAt) continue;
                    if (run.Run.Status is not (ConvergenceStatus.Hit or ConvergenceStatus.Missed)) continue;
                    var won = run.Run.Status == ConvergenceStatus.Hit;
                    list.Add((resultAt, new
                    {
                        ticker = run.Run.Ticker, name = cube.Name, glyph = cube.Glyph,
                        kind = "cube", steady = won, move = run.Run.MovePct,
                        time = resultAt.ToOffset(et.Offset).ToString("h:mm", CultureInfo.InvariantCulture)
                    }, won, run.Run.MovePct, run.Run.Ticker, cube.Name));
                }
                if (list.Count <= 0) break;
                // Only winning rows with a move compete for best. With none, the default tuple
                // leaves `row` null, so `tapeRecord` is null and no "Best:" tail is added.
                var bestRow = list.Where(r => r.hit && r.move is not null)
                    .OrderByDescending(r => r.move).FirstOrDefault();
                var tapeRecord = bestRow.row;
                var shown = list.OrderByDescending(r => r.at).Select(r => r.row).ToList();
                var hits = list.Count(r => r.hit);
                var misses = list.Count(r => !r.hit);
                var tailRec = tapeRecord is null ? "" :
                    $" Best: {NameOf(bestRow.ticker)}'s {bestRow.detail}, {Pc(bestRow.move!.Value, 2)}.";
                // Rows are paged eight to a slide, capped at 24. For 19 rows, g = 0, 8, 16 makes
                // three slides, each with `of` = (19 + 7) / 8 = 3. Only the first page carries a
                // segment, while `hits` and `misses` count the whole list.
                for (var g = 0; g < Math.Min(shown.Count, 24); g += 8)
                    slides.Add(new
                    {
                        type = "scoreboard", hits, misses, tapeRecord, part = g / 8 + 1, of = (Math.Min(shown.Count, 24) + 7) / 8,
                        rows = shown.Skip(g).Take(8).ToList(),
                        segment = g == 0 ? $"{hits} hit{(hits == 1 ? "" : "s")} and {misses} miss{(misses == 1 ? "" : "es")} so far today.{tailRec}" : null
                    });
                break;
            }
            // The pick seed is day-of-year × 7 + hour on the machine's local clock, not Eastern:
            // day 40 at 14:00 gives 294. The same hour always yields the same four terms.
            case SliderKind.Term:
            {
                // Four terms from the rotating terms book, picked by the day and the hour.
                foreach (var term in SliderTerms.Pick(4, DateTime.Now.DayOfYear * 7 + DateTime.Now.Hour))
                    slides.Add(new { type = "term", term = term.Name, definition = term.Definition, draw = term.Diagram });
                break;
            }
            case SliderKind.Ceo:
            {
                // The post book is loaded from `_dataRoot` on every call.
                var posts = CeoPostBook.Load(_dataRoot).Recent(DateTimeOffset.Now, 3, 6);
                foreach (var post in posts)
                {
                    // The current card price feeds the move since the post; the move is null when
                    // there is no card price or no positive price at posting.
                    var price = _board.CommentaryCard(post.Ticker)?.Price;
                    // Text is cut to 280 characters plus an ellipsis. A headline shows only for a
                    // quoted post with a non-empty source and headline, and one over 160
                    // characters is cut to 157, trimmed and given an ellipsis.
                    slides.Add(new
                    {
                        type = "ceo", author = post.Author, handle = post.Handle, role = post.Role,
                        ticker = post.Ticker.ToUpperInvariant(), platform = post.Platform,
                        text = post.Text.Length > 280 ? post.Text.Substring(0, 280) + "…" : post.Text,
                        stamp = $"{post.At.ToOffset(et.Offset).ToString("MMM d · h:mm tt", CultureInfo.InvariantCulture)} ET",
                        // The move since the price the post was written against.
                        move = post.PriceAt is { } then && then > 0 && price is { } now
                            ? Math.Round((now - then) / then * 100m, 2) : (decimal?)null,
                        source = post.Source, quoted = post.Quoted,
                        headline = post.Source.Length > 0 && post.Quoted && post.Headline.Length > 0
                            ? post.Headline.Length > 160 ? post.Headline.Substring(0, 157).TrimEnd() + "…" : post.Headline
                            : ""
                    });
                }
                break;
            }
        }

        // Cases that found nothing leave the list as it was, so callers must handle an empty
        // result.
        return slides;
    }
}
