using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using JalteTo.App.Commentary;
using JalteTo.Core.Diagnostics;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.License;
using JalteTo.Core.Settings;
using JalteTo.Core.Market;
using JalteTo.Core.Historical;
using JalteTo.App.Services;

namespace JalteTo.App.Dashboard;

/// <summary>Live watchlist: one sparkline strip per ticker, overall score, and success/failure rate.</summary>
public partial class DashboardView : UserControl, ICommentarySource
{
    /// <summary>
    /// Records a successful one-minute fetch so the history builder uses real session bars instead
    /// of waiting for Yahoo's recent list to catch up.
    /// </summary>
    private void SaveSessionBars(string ticker, IReadOnlyList<OhlcBar> bars)
    {
        // Nothing is written without a data root or with an empty fetch, so a failed pass never
        // overwrites a saved file with an empty one.
        if (string.IsNullOrWhiteSpace(DataRoot) || bars.Count == 0)
            return;
        try
        {
            var eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            // The folder day comes from the newest bar in Eastern time, so bars fetched after
            // midnight UTC still land in that session's folder.
            var day = TimeZoneInfo.ConvertTime(bars[^1].Time, eastern).ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            var file = Path.Combine(DataRoot, ticker.Trim().ToUpperInvariant(), "data", day, "current_data.csv");
            // Rows are written oldest first whatever order the feed returned, and a missing VWAP
            // becomes an empty cell rather than a zero.
            var rows = bars.OrderBy(b => b.Time).Select(b => (IReadOnlyList<string>)[
                b.Time.ToString("yyyy-MM-dd HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture),
                Invariant(b.Open), Invariant(b.High), Invariant(b.Low), Invariant(b.Close), Invariant(b.Volume), b.Vwap is { } v ? Invariant(v) : ""]);
            SimpleCsv.Write(file, new[] { "Date", "Open", "High", "Low", "Close", "Volume", "VWAP" }, rows);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeZoneNotFoundException)
        {
            // Best effort only — the live chart already has its in-memory bars.
        }
    }

    /// <summary>
    /// One explicit, card-scoped chart refresh — the ↻ control on a ticker's own label ladder. Unlike the
    /// background <see cref="FetchSessionBarsIfDueAsync"/> cadence, this bypasses the 1-minute throttle.
    /// Returns null on success, or a short plain-English reason the chart did NOT refresh.
    /// </summary>
    private async Task<string?> ForceChartAsync(TickerCard card)
    {
        if (_liveSettings is null || _liveHttp is null || !_liveSettings.RealtimeFetchEnabled)
            return "Realtime fetch is not running.";

        var feed = IntradayBarClient.FeedName(_liveSettings);
        if (string.IsNullOrEmpty(feed))
            return "No quote feed is selected.";

        // The explicit refresh has its own 25-second limit, separate from the poll cycle's token,
        // so cancelling a poll does not cancel a user's refresh.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        IReadOnlyList<OhlcBar> bars;
        try
        {
            bars = await new IntradayBarClient(_liveHttp).FetchAsync(card.TickerName, _liveSettings, cts.Token);
        }
        catch (OperationCanceledException) { return $"{feed} timed out."; }
        catch (Exception)                  { return $"Could not reach {feed}."; }

        if (bars.Count == 0)
            return $"{feed} returned no 1-minute bars for today.";

        // The cache is updated before the card is painted, so the next background pass sees these
        // bars as today's and leaves them alone.
        _sessionBars[card.TickerName] = bars;
        SaveSessionBars(card.TickerName, bars);
        card.ApplySessionBars(bars, PatternInterval(_liveSettings));
        return null;
    }

    /// <summary>
    /// Pulls fresh 1-minute bars for every card on a 60-second cadence (gated independently of the much
    /// slower snapshot tick). <paramref name="token"/> is the poll cycle's own token.
    /// </summary>
    private async Task FetchSessionBarsIfDueAsync(IAppSettings settings, HttpClient http, CancellationToken token)
    {
        // Inside the one-minute window no fetch runs, but cached bars are still re-applied so
        // patterns and divergences follow the current slice every frame.
        if (DateTime.UtcNow - _lastBarFetch < TimeSpan.FromMinutes(1))
        {
            // Patterns and divergences keep tracking every frame from the cached bars, not only the
            // minute the fetch ran.
            ApplyCachedBars(settings);
            return;
        }

        var symbols = _cards.Select(c => c.TickerName).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        if (symbols.Count == 0) return;

        var feed = new IntradayBarClient(http);
        var perfBars = PerfRecorder.Begin("Intraday bars");
        try
        {
            var barsWatch = System.Diagnostics.Stopwatch.StartNew();
            IReadOnlyDictionary<string, IReadOnlyList<OhlcBar>> fetched;
            try
            {
                fetched = await feed.FetchManyAsync(symbols, settings, token);
            }
            catch (Exception ex)
            {
                perfBars.Fail();
                // Cancellation is read from the poll token rather than the exception type, because
                // a cancelled cycle is reported as a timeout even when the fetch surfaces another
                // exception.
                LogBars(token.IsCancellationRequested ? "timeout" : "failed", barsWatch, symbols.Count, 0,
                    token.IsCancellationRequested
                        ? "poll token cancelled during the serial bar fetch; partial bars discarded"
                        : $"{ex.GetType().Name}: {ex.Message}");
                return;
            }
            LogBars(fetched.Count == 0 ? "failed" : fetched.Count < symbols.Count ? "partial" : "ok",
                barsWatch, symbols.Count, fetched.Count, null);

            // Today's Eastern session date, or null when there is none. Even with nothing fetched the
            // stale check below still has to run while there is a session date.
            var session = IntradayBarClient.SessionDateFor(SessionSlicePlan.EasternNow());
            // With no session date and nothing fetched there is nothing to store and nothing stale
            // to clear, so the pass ends here.
            if (fetched.Count == 0 && session is null) return;

            // Patterns and divergences follow the same slices the table grades on.
            var interval  = PatternInterval(settings);
            var anyFresh  = false;
            foreach (var card in _cards)
            {
                if (fetched.TryGetValue(card.TickerName, out var cardBars) && cardBars.Count > 0)
                {
                    _sessionBars[card.TickerName] = cardBars;
                    SaveSessionBars(card.TickerName, cardBars);
                    anyFresh = true;
                }
                else if (session is { } today && !CacheIsSession(card.TickerName, today))
                {
                    // Nothing of today's, and the cache is NOT already today's — it is a previous
                    // session or a key with nothing cached. Either way it must not stay on screen: drop it
                    // and clear what was drawn, so a closed market shows an empty chart instead of a frozen one.
                    _sessionBars.Remove(card.TickerName);
                    card.ApplySessionBars(System.Array.Empty<OhlcBar>(), interval);
                    anyFresh = true;
                }
                // Otherwise keep the card as it stands with the bars it already has.
            }
            if (!anyFresh) return; // every card still holds today's cache — nothing to recompute

            // Clock the throttle from when bars LAST UPDATED, not when this pass ran.
            _lastBarFetch = DateTime.UtcNow;
            ApplyCachedBars(settings);
        }
        finally { perfBars?.Dispose(); }
    }

    /// <summary>
    /// True when the card already holds bars from <paramref name="session"/>.
    /// </summary>
    private bool CacheIsSession(string symbol, DateOnly session)
    {
        // A missing or empty entry counts as not today's, so the caller clears the card.
        if (!_sessionBars.TryGetValue(symbol, out var bars) || bars.Count == 0)
            return false;
        var last = TimeZoneInfo.ConvertTime(bars[^1].Time, MarketClock.Eastern);
        // The comparison uses the Eastern wall-clock date, matching the day that SessionDateFor
        // returns.
        return DateOnly.FromDateTime(last.DateTime) == session;
    }

    /// <summary>
    /// Only cards that have a cache entry are repainted; a card whose entry was removed keeps the
    /// empty chart it was given.
    /// </summary>
    private void ApplyCachedBars(IAppSettings settings)
    {
        var interval = PatternInterval(settings);
        foreach (var card in _cards)
            if (_sessionBars.TryGetValue(card.TickerName, out var bars))
                card.ApplySessionBars(bars, interval);

        // Carry what the bars just said onto the setups, driven off this input rather than the
        // 60-second snapshot cycle.
        RefreshSetups(quiet: true);
    }

    /// <summary>The session slice the patterns and divergences are graded on — one source of truth.</summary>
    private static int? PatternInterval(IAppSettings settings) =>
        SessionSlicePlan.Current(
            SessionSlicePlan.EasternNow(),
            SessionSlicePlan.Build(settings.SessionSliceOpenMinutes, settings.SessionSliceMidMorningMinutes,
                settings.SessionSliceAfternoonMinutes, settings.SessionSliceCloseMinutes))?.LengthMinutes;

    private void ShowWatchlistCards(IAppSettings settings)
    {
        var dataRoots = MarketQuoteFiles.CandidateRoots(DataFolder.Resolve(settings));
        _allTickers.Clear();
        var batch = WatchlistFile.Load(dataRoots);
        SourceTickers = batch;
        ActiveTickerFile = WatchlistFile.ActiveFile(dataRoots);
        BoardEdits = BoardTickers.Load(DataRoot);
        Lists = WatchLists.Load(DataRoot);
        BoardSources = BoardTickers.Sources(batch, ActiveTickerFile, Lists);
        _allTickers.AddRange(BoardEdits.Build(BoardSources));
        FillWatchlistCombo();

        // The plan cap covers crypto and equity together; crypto claims its slots first and
        // equities get the rest, never fewer than zero. With a cap of 10 and 3 coins, 7 equities
        // fit.
        var plan = TickerPlan.For(settings, (System.Windows.Application.Current as App)?.Paddle);
        var crypto = PrepareCryptoCoins(plan.MaxTickers);
        var equityRoom = Math.Max(0, plan.MaxTickers - crypto.Count);
        _licensedTickers.Clear();
        _licensedTickers.AddRange(TickerPlan.Cap(_allTickers, equityRoom));
        // The history builder needs the plan's licensed set too, so it only backfills those tickers.
        JalteTo.Core.Historical.HistoricalBuildJob.LicensedTickers =
            new HashSet<string>(
                _licensedTickers.Select(t => t.Trim().ToUpperInvariant()),
                StringComparer.OrdinalIgnoreCase);

        var shownEquity = Lists.TickersToShow(_allTickers).ToList();
        // The list filter runs on the licensed set before capping, so a narrowed list can show
        // tickers beyond the first licensed ones while still staying within the room.
        var fittedEquity = TickerPlan.Cap(Lists.TickersToShow(_licensedTickers).ToList(), equityRoom);
        TickerHost.Children.Clear();
        NewHost.Children.Clear();
        CycleBoard.Clear();
        _cards.Clear();

        // A crypto-only board is a valid state, not the empty state, so the empty panel stays
        // hidden and the counts report zero equities.
        if (fittedEquity.Count == 0 && crypto.Count > 0)
        {
            EmptyState.Visibility = Visibility.Collapsed;
            TickerCountLabel.Text = BoardCountText(0, crypto.Count);
            BoardStatusLabel.Text = "—";
            _countHeadline = BoardCountHeadline(0, crypto.Count);
            _countListNote = null;
            _countPlanNote = BoardPlanNote(plan.Name, plan.MaxTickers, 0, shownEquity.Count, crypto.Count);
            _sourceHasPrices = false;
            _sourceFrom = "";
            BuildCryptoCards(crypto);
            PaintStatChipTips();
            RefreshSetups(quiet: true);
            return;
        }

        // No ticker list on disk (fresh install with no batch_tickers.csv): say so plainly instead of
        // leaving a blank board.
        if (fittedEquity.Count == 0)
        {
            BuildCryptoCards(crypto);
            EmptyState.Visibility = Visibility.Visible;
            EmptyStateTitle.Text = "No tickers loaded";
            DashboardHint.Text = "No ticker list found. Add tickers in Board Tickers, or place batch_tickers.csv in " + System.IO.Path.Combine(DataRoot, "Historical") + ".";
            TickerCountLabel.Text = "0";
            BoardStatusLabel.Text = "—";
            _countHeadline = "None";
            _countListNote = null;
            _countPlanNote = null;
            _sourceHasPrices = false;
            _sourceFrom = "";
            PaintStatChipTips();
            return;
        }

        // Card event handlers are attached before the first snapshot is applied, so anything the
        // card raises during setup already reaches the board.
        var root = DataRoot;
        foreach (var ticker in fittedEquity)
        {
            var card = new TickerCard();
            card.TradeRequested           += c => OpenTrade?.Invoke(c);
            card.ChatRequested += c => OpenTickerChat?.Invoke(c.TickerName);
            card.ForceChartRequested      += ForceChartAsync;
            card.ChatActivity = Discussion.TickerActivity;
            card.SetChatVisible(_communityMember);
            card.WatchlistSlotClick       += c => EditWatchlistItem?.Invoke(c);
            card.PlayFollowClicked        += OnPlayFollowClicked;
            card.ApplySnapshot(TickerSnapshotLoader.Load(root, ticker, null, PatternInterval(settings)));
            card.SetWatchIcon(Lists.IconFor(ticker), Lists.ListsContaining(ticker));
            TickerHost.Children.Add(card);
            _cards.Add(card);
            card.NewListingChanged += _ => PlaceNewListings();
        }

        PlaceNewListings();

        // Entirely fresh play rebuild — new cards for a new settings snapshot need their PBP cards.
        _pbpCardsKey = "";
        RefreshPlayCards();
        EmptyState.Visibility = Visibility.Collapsed;
        TickerCountLabel.Text   = BoardCountText(fittedEquity.Count, crypto.Count);
        var planNote = BoardPlanNote(plan.Name, plan.MaxTickers, fittedEquity.Count, shownEquity.Count, crypto.Count);
        _countHeadline = BoardCountHeadline(fittedEquity.Count, crypto.Count);
        _countListNote = Lists.IsAll ? null : "This list only (not calculated off-screen)";
        _countPlanNote = planNote;
        BoardStatusLabel.Text   = "File";
        _sourceHasPrices        = true;
        _sourceFrom             = "File";
        BuildCryptoCards(crypto);
        PaintStatChipTips();
        RefreshSetups(quiet: true);
    }

    /// <summary>
    /// Polled on its own cadence, carried over from the old watchlist strip.
    /// </summary>
    private async Task FetchMarketChipsAsync(IAppSettings settings, HttpClient http, CancellationToken token)
    {
        // The attempt time is stamped before any early return, so disabled fetch or an empty
        // header still waits out the full cadence.
        _lastMarketFetchUtc = DateTime.UtcNow;
        var enabled = HeaderStyle.Current.EnabledInstruments().ToList();
        if (!settings.RealtimeFetchEnabled) return;
        // When no enabled instrument feeds the market mood, the benchmark is fetched for the mood alone.
        var moodOnly = enabled.Any(i => MarketMood.Measures(i.Folder))
            ? null
            : MarketInstruments.Find("SP500");
        if (enabled.Count == 0 && moodOnly is null) return;

        var live = new Dictionary<string, MarketQuote>(StringComparer.OrdinalIgnoreCase);

        var fmpErrors = new List<string>();
        // FMP is tried first and only with a key; whatever it leaves unquoted falls through to
        // Yahoo.
        if (enabled.Count > 0 && !string.IsNullOrWhiteSpace(settings.FmpApiKey))
        {
            var client = new FmpMarketQuoteClient(http);
            using var perfMarket = PerfRecorder.Begin("Market pills · FMP");
            var fmp = await client.FetchAsync(settings.FmpApiKey, enabled, token);
            foreach (var (folder, quote) in fmp)
                live[folder] = quote;
            fmpErrors.AddRange(client.Errors);
            if (live.Count == 0 || client.Errors.Count > 0)
                perfMarket.Fail();
        }

        var yahooErrors = new List<string>();
        var yahooNeeded = enabled.Where(i => !live.ContainsKey(i.Folder)).ToList();
        if (moodOnly is not null) yahooNeeded.Add(moodOnly);
        if (yahooNeeded.Count > 0 && !token.IsCancellationRequested)
        {
            var yahoo = new YahooMarketQuoteClient(http);
            using var perfMarket = PerfRecorder.Begin("Market pills · Yahoo");
            try
            {
                var y = await yahoo.FetchAsync(yahooNeeded, token);
                foreach (var (folder, quote) in y)
                    live[folder] = quote;
            }
            catch (HttpRequestException)
            {
                perfMarket.Fail();
            }
            yahooErrors.AddRange(yahoo.Errors);
            if (yahoo.Errors.Count > 0)
                perfMarket.Fail();
        }

        // A cancelled cycle paints and saves nothing, so partial results never replace what is
        // shown.
        if (token.IsCancellationRequested) return;
        if (live.TryGetValue("SP500", out var benchmark)) UpdateMarketMood(benchmark);
        // The mood-only quote is dropped here so it neither becomes a chip nor is saved as one.
        if (moodOnly is not null) live.Remove(moodOnly.Folder);

        _marketMissing.Clear();
        foreach (var inst in enabled.Where(i => !live.ContainsKey(i.Folder)))
        {
            var ySymbol = YahooMarketQuoteClient.SymbolFor(inst.Folder) ?? inst.Symbol;
            // The reason shown for a missing chip is the first FMP error naming its symbol, then a
            // Yahoo error naming the Yahoo symbol, then a generic line.
            var reason = fmpErrors.FirstOrDefault(e => e.Contains(inst.Symbol, StringComparison.OrdinalIgnoreCase))
                ?? yahooErrors.FirstOrDefault(e => e.Contains(ySymbol, StringComparison.OrdinalIgnoreCase));
            _marketMissing[inst.Folder] = reason ?? "Neither FMP nor Yahoo Finance returned a quote for this market yet.";
        }

        if (live.Count > 0)
        {
            ApplyMarketQuotes(live);
            SaveMarketQuotes(live);
        }
        else
        {
            PaintMarketChips();
        }
    }

    private static void UpdateMarketMood(MarketQuote quote)
    {
        // A Yahoo quote from an earlier day would show a stale move, so the gauge is cleared
        // instead of set.
        if (quote.Source == "yahoo" && quote.AsOf is { } asOf && asOf.Date != DateTime.Now.Date)
        {
            MarketMood.Clear();
            return;
        }
        MarketMood.Set(MarketMood.PctOf(quote), DateTimeOffset.Now);
    }

    /// <summary>
    /// Saves the fetched quotes under the data folder; best effort.
    /// </summary>
    private void SaveMarketQuotes(IReadOnlyDictionary<string, MarketQuote> quotes)
    {
        if (string.IsNullOrWhiteSpace(DataRoot))
            return;
        foreach (var q in quotes.Values)
        {
            try
            {
                MarketQuoteFiles.Save(DataRoot, q);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private void ApplyMarketQuotes(IReadOnlyDictionary<string, MarketQuote> quotes)
    {
        foreach (var (folder, quote) in quotes)
            _marketQuotes[folder] = quote;

        PaintMarketChips();

        // With no timestamps, DefaultIfEmpty yields default and the clock is left as it is.
        var newest = quotes.Values.Select(q => q.AsOf).Where(t => t.HasValue)
            .Select(t => t!.Value).DefaultIfEmpty().Max();
        if (quotes.Count == 0 || newest == default) return;
        // The clock only moves forward; an older batch, such as a Yahoo fallback behind an earlier
        // FMP result, does not roll it back.
        if (_clockWhen is { } shown && newest <= shown) return;

        // The label names FMP when any quote came from it, ahead of Yahoo, and falls back to File.
        var src = quotes.Values.Any(q => q.Source == "fmp") ? "FMP"
            : quotes.Values.Any(q => q.Source == "yahoo") ? "Yahoo" : "File";
        LastUpdateLabel.Text = ClockText(newest);
        _clockWhen = newest;
        _clockSource = DisplaySource(src);
        PaintStatChipTips();
    }

    private void BuildMarketChips()
    {
        MarketHost.Children.Clear();
        _marketCells.Clear();
        _marketChips.Clear();

        var labelStyle  = TryFindResource("MarketChipLabel") as Style;
        var valueStyle  = TryFindResource("MarketChipValue") as Style;
        var changeStyle = TryFindResource("MarketChipChange") as Style;

        foreach (var inst in ShownHeader.EnabledInstruments())
        {
            var value  = new TextBlock { Style = valueStyle, Text = "—" };
            var change = new TextBlock { Style = changeStyle, Text = "—" };

            var stack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Style = labelStyle, Text = inst.DisplayName });
            stack.Children.Add(value);
            stack.Children.Add(change);

            var chip = new Border { Background = System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(11, 5, 11, 5), Child = stack };
            // Values swing ("17,409.09" ↔ "17,412.70"); a chip that resizes with its text shifts every
            // chip after it. A width that only ever grows absorbs that noise.
            chip.SizeChanged += (_, e) =>
            {
                // Rounding up keeps fractional widths from growing the chip by a sliver on every
                // layout pass.
                if (e.NewSize.Width > chip.MinWidth) chip.MinWidth = Math.Ceiling(e.NewSize.Width);
            };
            ToolTipService.SetInitialShowDelay(chip, 200);
            ToolTipService.SetShowDuration(chip, 20000);
            // A separator goes only between chips, never before the first one.
            if (MarketHost.Children.Count > 0)
            {
                // Hairline separator between chips.
                var sep = new System.Windows.Shapes.Rectangle { Width = 1, Margin = new Thickness(0, 6, 0, 6) };
                sep.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Info.Line");
                MarketHost.Children.Add(sep);
            }
            MarketHost.Children.Add(chip);
            // Cells are keyed by folder, the same key the quote dictionaries use, so painting
            // finds each chip's text blocks.
            _marketCells[inst.Folder] = (value, change);
            _marketChips[inst.Folder] = chip;
        }

        // The pill and its divider hide together when no instrument is enabled.
        MarketPill.Visibility    = _marketCells.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        MarketDivider.Visibility = _marketCells.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PaintMarketChips();
    }
}
