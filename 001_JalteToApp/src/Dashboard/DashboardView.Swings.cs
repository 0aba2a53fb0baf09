using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JalteTo.App.Commentary;
using JalteTo.App.Services;
using JalteTo.Core.Display;
using JalteTo.Core.Market;
using JalteTo.Core.Swing;

namespace JalteTo.App.Dashboard
{
    // The Swing Scalper hub: widget wiring, loading and saving, the live tick and the
    // refresh scheduling, plus the card-stream feed of convergence and setup hits.
    public partial class DashboardView : UserControl, ICommentarySource
    {
        private DemoSwingData _demoSwings;

        public event Action ManageSwings;
        public event Action<string, bool, decimal?> SwingAddPosition;

        public JalteTo.Core.Swing.SwingSeries SwingBtc =>
            _swingSeries.TryGetValue("BTC-USD", out var s) ? s : null;

        public JalteTo.Core.Swing.SwingSeries SwingSpx =>
            _swingSeries.TryGetValue(SwingSpxSymbol, out var s) ? s : null;

        // Wires the swing widget's events and starts the live tick.
        private void InitSwings()
        {
            HookWidgetGrip(SwingsView.Grip, "swings");
            SwingsView.ManageRequested += () => ManageSwings?.Invoke();
            SwingsView.SymbolClicked += ShowTickerOnBoard;
            SwingsView.SeriesFor = symbol =>
                _demoSwings?.SeriesFor(symbol) ??
                (_swingSeries.TryGetValue(symbol, out var s) ? s : null);
            SwingsView.AddPositionRequested += run =>
            {
                // The demo has nothing to hand to a journal.
                if (DemoSwings.IsDemo(run))
                {
                    DemoActionOff("adding a position"); return;
                }
                // Falls back to the run's last known price when there is no live quote.
                var spot = SwingPriceNow(run.Symbol, run.IsCrypto) ?? run.Last;
                SwingAddPosition?.Invoke(run.Symbol, run.IsCrypto, spot);
            };
            SwingsView.HelpRequested += run => ShowSwingShare(run, askHelp: true);
            SwingsView.ShareRequested += run => ShowSwingShare(run, askHelp: false);
            SwingsView.SharedAt = SharedAt;
            SwingsView.DismissRequested += DismissSwing;
            // Filters persist only for the real book; demo filter changes are never written.
            SwingsView.FiltersChanged += () =>
            { if (_demoSwings == null) SaveSwingBookQuietly(); };
            // The black bar: Collapsed is kept in the book (the demo's or the real one),
            // and ApplyLayout resizes the widget to match.
            SwingsView.CollapsedChanged += collapsed =>
            {
                // The demo's collapse is kept in memory only; the real book's is saved to disk.
                if (_demoSwings is { } demo)
                {
                    demo.Book.Collapsed = collapsed;
                    ApplyLayout(_layout);
                }
                else
                {
                    SwingCubes.Collapsed = collapsed;
                    SaveSwingBookQuietly();
                    ApplyLayout(_layout);
                }
            };
            _swingTimer.Tick += (_, _) => SwingTick();
            _swingTimer.Start();
            // On shutdown, pending passes are cancelled and the runs state is saved even if the
            // version is unchanged.
            Dispatcher.ShutdownStarted += (_, _) =>
            {
                _swingCts?.Cancel();
                SaveSwingState(force: true);
            };
        }

        // Reads the book and, when the data root changed, the runs state; then renders
        // the widget and kicks a refresh pass.
        private void LoadSwings()
        {
            string dataRoot = DataRoot;
            if (string.IsNullOrEmpty(dataRoot))
            {
                return;
            }

            try
            {
                SwingCubes = SwingBook.Load(dataRoot);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                SwingCubes = new SwingBook();
            }

            // The runs state and the per-root caches are reset only when the data root changes; a
            // reload of the same root re-reads the book but keeps open runs, fetched series and
            // pass flags.
            if (!string.Equals(_swingRoot, dataRoot, StringComparison.OrdinalIgnoreCase))
            {
                // Cancels any pass still running against the previous root, so its results are not
                // applied to the new one.
                _swingCts?.Cancel();
                _swingCts = new CancellationTokenSource();
                _swingRoot = dataRoot;

                SwingState state;
                try
                {
                    state = SwingState.Load(dataRoot);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    state = new SwingState();
                }
                SwingRuns = new SwingTracker(state);
                // The version just loaded counts as saved, so the first tick after loading does
                // not rewrite the file.
                _swingSavedVersion = SwingRuns.Version;
                _swingSeries.Clear();
                _swingFirstPassDone = false;
                _swingCaughtUp = null;
                _swingAway = Array.Empty<SwingEvent>();
                _swingBusy = false;
            }

            // The demo book's Collapsed wins while the demo is shown.
            var collapsed = _demoSwings?.Book.Collapsed ?? SwingCubes.Collapsed;
            var sameLook = SwingsView.Collapsed == collapsed;
            SwingsView.SetCollapsed(collapsed);   // the black bar on the widget
            // Layout is reapplied only when the collapsed look actually changed, since the
            // widget's size follows it.
            if (!sameLook)
            {
                ApplyLayout(_layout);
            }
            RenderSwings();
            KickSwingRefresh(TimeSpan.FromSeconds(4));
        }

        // Lab Save: adopt the page's edits while keeping the view's own display settings,
        // persist — and place the widget after convergence the first time the book is saved.
        public void SaveSwings(SwingBook book)
        {
            var working = SwingCubes;
            // Adopting another book must keep the view's display settings, because the page edits
            // none of them; WidgetPlaced stays true once either book had it.
            if (working != book)
            {
                book.WidgetPlaced = book.WidgetPlaced || working.WidgetPlaced;
                book.View = working.View;       // the display settings — the page edits none
                book.Kind = working.Kind;
                book.EndingSoon = working.EndingSoon;
                book.Collapsed = working.Collapsed;
                book.ResultDays = working.ResultDays;
            }

            SwingCubes = book;
            SaveSwingBookQuietly();
            // Placement happens once per book: WidgetPlaced is set afterwards and saved, so later
            // saves leave the layout alone even if the user hides the widget again.
            if (!book.WidgetPlaced)
            {
                // While the demo layout is showing, the theme's layout is the one that gets
                // edited.
                var layout = _demoLayout != null ? DashboardTheme.Layout : _layout;
                var placement = DashboardLayout.Parse(layout);
                if (placement.IsHidden("swings"))
                {
                    // a hidden widget goes right after convergence, or to the end of the left column
                    var left = placement.Left.ToList();
                    var right = placement.Right.ToList();
                    string side;
                    int index;
                    if (left.Contains("convergence"))
                    {
                        side = "left";
                        index = left.IndexOf("convergence") + 1;
                    }
                    else if (right.Contains("convergence"))
                    {
                        side = "right";
                        index = right.IndexOf("convergence") + 1;
                    }
                    else
                    {
                        side = "left";
                        // int.MaxValue is handed to Move to mean the end of the left column.
                        index = int.MaxValue;
                    }
                    SetWidgetLayout(DashboardLayout.Move(layout, "swings", side, index));
                }
                book.WidgetPlaced = true;
                SaveSwingBookQuietly();
            }

            RenderSwings();
            KickSwingRefresh(TimeSpan.FromMilliseconds(500));
        }

        // ------------------------------------------------------------------
        // The overlay board's read: the held series whose symbols are on the board.
        // ------------------------------------------------------------------

        public IReadOnlyList<JalteTo.Core.Swing.SwingSeries> SwingSeriesNow()
        {
            var list = new List<JalteTo.Core.Swing.SwingSeries>();
            foreach (var (symbol, series) in _swingSeries)
            {
                if (_swingBoardSymbols.Contains(symbol))
                {
                    list.Add(series);
                }
            }

            return list;
        }

        // ------------------------------------------------------------------
        // Loading (initial seed) and saving
        // ------------------------------------------------------------------

        private void SaveSwingBookQuietly()
        {
            if (string.IsNullOrEmpty(DataRoot))
            {
                return;
            }

            try
            {
                SwingCubes.Save(DataRoot);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LogEvent("swing.json save failed: " + ex.Message);
            }
        }

        // Save only when the runs changed, so the live tick does not write disk on its own.
        // force: shutdown, to never lose a transition.
        private void SaveSwingState(bool force = false)
        {
            // Without force, an unchanged Version means nothing to write, so the once-per-tick
            // call costs no disk access.
            if (string.IsNullOrEmpty(_swingRoot) || (!force && SwingRuns.Version == _swingSavedVersion))
            {
                return;
            }

            try
            {
                SwingRuns.State.Save(_swingRoot);
                _swingSavedVersion = SwingRuns.Version;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                LogEvent("swing_runs.json save failed: " + ex.Message);
            }
        }

        private void AppendSwingHistory(IReadOnlyList<SwingEvent> events)
        {
            if (events.Count == 0 || string.IsNullOrEmpty(_swingRoot))
            {
                return;
            }

            // Root and events are captured before the background write, so a later root change or
            // a reuse of the caller's list cannot affect what gets appended.
            var root = _swingRoot;
            var copy = events.ToList();
            // The history write runs off the UI thread and is fire-and-forget; its failures are
            // swallowed, so a failed append never interrupts the tick.
            _ = Task.Run(() =>
            {
                try
                {
                    SwingHistory.Append(root, copy);
                }
                catch (Exception)
                {
                }
            });
        }

        // Restarts the one-shot timer that starts a refresh pass after the delay
        // (never sooner than 50 ms).
        private void KickSwingRefresh(TimeSpan delay)
        {
            // Only one kick is pending at a time; a new kick replaces the earlier one, so repeated
            // requests push the pass back rather than stacking passes.
            _swingKick?.Stop();
            // The interval is clamped to at least 50 ms, so a zero or negative delay still fires
            // on a later dispatcher turn instead of now.
            var kick = new DispatcherTimer { Interval = delay < TimeSpan.FromMilliseconds(50) ? TimeSpan.FromMilliseconds(50) : delay };
            kick.Tick += (_, _) =>
            {
                // One-shot: the timer stops itself before starting the pass, so it fires once per
                // kick.
                kick.Stop();
                _ = RunSwingPassAsync();
            };
            _swingKick = kick;
            kick.Start();
        }

        // The dispatcher tick: feeds the live price of every symbol with an open run
        // (crypto always; equities only while the stock market is open), logs and saves
        // what changed, repaints, and starts a refresh pass once one is due.
        private void SwingTick()
        {
            if (string.IsNullOrEmpty(_swingRoot))
            {
                return;
            }

            var now = DateTimeOffset.Now;
            var open = SwingClock.StockMarketOpen(now);
            var all = new List<SwingEvent>();
            // Distinct on (symbol, isCrypto) means a symbol with several open runs is priced once
            // per tick, and Live is called once for it.
            foreach (var (symbol, isCrypto) in SwingRuns.Open.Where(r => r.Status == SwingStatus.Open)
                         .Select(r => (r.Symbol, r.IsCrypto)).Distinct().ToList())
            {
                // Equities are skipped while the stock market is closed, so runs are not moved by
                // after-hours quotes; crypto is always fed.
                if (!isCrypto && !open)
                {
                    continue;
                }

                // A missing or non-positive price is ignored rather than passed to Live.
                if (SwingPriceNow(symbol, isCrypto) is { } price && price > 0)
                {
                    all.AddRange(SwingRuns.Live(symbol, price, now, SwingCubes.Cubes));
                }
            }

            if (all.Count > 0)
            {
                AppendSwingHistory(all);
                LogEvent("swings live: " + string.Join(", ", all.Select(e => e.Symbol + " " + e.Kind)));
            }

            SaveSwingState();
            RenderSwings();

            // A pass also starts from the tick once the scheduled refresh time has come, alongside
            // any kicked pass.
            if (DateTime.UtcNow >= _swingNextRefresh)
            {
                _ = RunSwingPassAsync();
            }
        }

        // The live price: the stock quote, or the crypto product's price; null when there is none.
        private Nullable<decimal> SwingPriceNow(string symbol, bool isCrypto) =>
            !isCrypto ? PriceFor(symbol) : CryptoPriceFor(symbol).Price;

        // The live client, else the application's shared one, else a static fallback.
        private HttpClient SwingHttp()
            => _liveHttp ?? (Application.Current as App)?.Http ?? (_swingHttpFallback ??= new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(20),
                DefaultRequestHeaders = { { "User-Agent", "JalteTo/1.0" } },
            });

        // ------------------------------------------------------------------
        // What the refresh pass fetches
        // ------------------------------------------------------------------

        // The stock tickers when any active, ready cube applies to stocks, the crypto
        // products when any applies to crypto, then every open run's symbol — each once.
        // needBtc/needSpx report whether any such cube uses the BTC or SPX signals.
        private List<(string Symbol, bool isCrypto)> SwingSymbolsNeeded(out bool needBtc, out bool needSpx)
        {
            var active = SwingCubes.Cubes.Where(c => c.Active && c.IsReady).ToList();
            var anyCrypto = active.Any(c => c.AppliesToSymbol(true));
            var anyStock = active.Any(c => c.AppliesToSymbol(false));
            needBtc = active.Any(c => c.Uses("vs_btc") || c.Uses("vs_btc_weak"));
            needSpx = active.Any(c => c.Uses("vs_spx") || c.Uses("vs_spx_weak"));
            var needed = new List<(string, bool)>();
            // Case-insensitive, so one symbol in different cases is fetched once; stock tickers
            // come first, and an open run whose symbol is already listed keeps the earlier entry's
            // crypto flag.
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (anyStock)
            {
                foreach (var card in _cards)
                {
                    var ticker = card.TickerName;
                    if (!string.IsNullOrWhiteSpace(ticker) && have.Add(ticker))
                    {
                        needed.Add((ticker, false));
                    }
                }
            }

            if (anyCrypto)
            {
                foreach (var card in _cryptoCards)
                {
                    var product = card.CryptoProduct;
                    if (!string.IsNullOrEmpty(product) && have.Add(product))
                    {
                        needed.Add((product, true));
                    }
                }
            }

            // Open runs are always fetched, even when no active cube applies to their market.
            foreach (var run in SwingRuns.Open)
            {
                if (have.Add(run.Symbol))
                {
                    needed.Add((run.Symbol, run.IsCrypto));
                }
            }

            return needed;
        }

        // The most recent trading day's 16:00 ET that has already passed — never the
        // 16:00 of today while it is still ahead.
        private static DateTimeOffset SwingLastSessionClose(DateTimeOffset now)
        {
            var et = TimeZoneInfo.ConvertTime(now, Eastern);
            var date = DateOnly.FromDateTime(et.DateTime);
            // Before 16:00 ET today's close is still ahead, so the search starts from yesterday.
            // Example: Monday 10:00 ET gives Friday 16:00 ET, if Friday was a trading day.
            if (et.TimeOfDay < TimeSpan.FromHours(16))
            {
                date = date.AddDays(-1);
            }

            // The walk back is capped at ten days, so a calendar with no trading day in range
            // still ends, giving the last date checked.
            for (var i = 0; i < 10 && !MarketCalendar.IsTradingDay(date); date = date.AddDays(-1), i++)
            {
            }

            var unspec = date.ToDateTime(new TimeOnly(16, 0));
            // The offset is taken at that date's 16:00, so daylight saving on the close date is
            // honoured rather than today's offset.
            return new DateTimeOffset(unspec, Eastern.GetUtcOffset(unspec));
        }

        // The stream's convergence rows: today's runs that hit, newest first.
        // The live page keeps the day's earlier hits; a commentary feed shows only its own.
        private List<StreamHit> ConvergenceStreamHits(DateOnly today)
        {
            IReadOnlyList<(ConvergenceRun Run, ConvergenceCube Cube)> runs = _clFeed != null
                ? _clFeed.CommentaryRuns()
                : _convergence.Runs.Select(r => (r, ConvergenceCubes.Cubes.FirstOrDefault(c => c.Id == r.CubeId))).ToList();
            // The kept hits are cleared when the ET day rolls over, so yesterday's rows never
            // carry into today.
            if (_convHitsDay != today) { _convHitsToday.Clear(); _convHitsDay = today; }
            var current = new List<StreamHit>();
            foreach (var (r, cube) in runs)
            {
                if (r.Status != ConvergenceStatus.InPlay || r.ResultAt is not { } resultAt ||
                    EtDay(resultAt) != today)
                {
                    continue;
                }

                // A missing cube or any other direction gives 0.
                int dir = cube?.Direction switch
                {
                    ConvergenceDirection.Long => 1,
                    ConvergenceDirection.Short => -1,
                    _ => 0,
                };
                // The shown price is the trigger price moved by MovePct, to cents: a 100.00
                // trigger with 2.5 gives 102.50. Without both values, the last price is used.
                decimal? trigger = r.TriggerPrice is { } tp && r.MovePct is { } mp
                    ? Math.Round(tp * (1 + mp / 100), 2)
                    : r.LastPrice;
                string pin = r.TriggerAt is { } tat
                    ? ($"L3 {EtClock(tat)}") : "";
                // The key is ticker, cube and trigger time (or result time), so the same run seen
                // on later passes overwrites its row instead of adding another.
                current.Add(new StreamHit(
                    $"{r.Ticker}|{r.CubeId}|{(r.TriggerAt ?? resultAt).UtcTicks}",
                    r.Ticker.ToUpperInvariant(),
                    cube?.Name ?? "Convergence",
                    dir,
                    r.MovePct,
                    pin,
                    EtClock(resultAt),
                    trigger,
                    resultAt));
            }

            // The live page merges into the day's store, so a hit stays listed after its run drops
            // out of Runs; a commentary feed shows only what it currently returns.
            if (_clFeed == null)
            {
                foreach (StreamHit h in current)
                {
                    _convHitsToday[h.Key] = h;
                }
                return _convHitsToday.Values.OrderByDescending(h => h.At).ToList();
            }
            return current.OrderByDescending(h => h.At).ToList();
        }

        private List<StreamHit> SetupStreamHits(DateOnly today)
        {
            IReadOnlyList<SetupHit> hits = _clFeed != null
                ? _clFeed.CommentaryHits()
                : _setupTracker.Hits;
            var rows = new List<StreamHit>();
            foreach (SetupHit h in hits)
            {
                // Only hits join the stream; PreStart rows stay off.
                if (h.Status != SetupStatus.LivePnl || h.PreStart)
                {
                    continue;
                }

                // Demo rows stay out of the live page's stream; a commentary feed passes them.
                if (h.Demo && _clFeed == null)
                {
                    continue;
                }

                // Only hits resolved on the given ET day are listed.
                if (h.ResolvedAt is not { } resolvedAt || EtDay(resolvedAt) != today)
                {
                    continue;
                }

                int dir = h.Direction switch
                {
                    SetupDirection.Long => 1,
                    SetupDirection.Short => -1,
                    _ => 0,
                };
                rows.Add(new StreamHit(
                    h.RowId,
                    h.Ticker.ToUpperInvariant(),
                    h.SetupName,
                    dir,
                    h.RealizedPct,
                    $"PIN {EtClock(h.TriggeredAt)}",
                    EtClock(resolvedAt),
                    h.CurrentPrice,
                    resolvedAt));
            }

            return rows.OrderByDescending(h => h.At).ToList();
        }

        private static DateOnly EtDay(DateTimeOffset t) =>
            DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(t, StreamEastern).DateTime);

        private static string EtClock(DateTimeOffset t) =>
            TimeZoneInfo.ConvertTime(t, StreamEastern)
                .ToString("h:mm", CultureInfo.InvariantCulture);
    }
}
