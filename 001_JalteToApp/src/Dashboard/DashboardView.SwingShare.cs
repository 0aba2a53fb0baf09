/*
 * Runs the Swings tab: a background pass loads or refreshes price bars for each needed symbol,
 * advances the run tracker over the cubes, records events and redraws, and a hand-built dialog
 * shares one run's card to Discussion. RunSwingPassAsync snapshots the data root, the tracker and
 * a cancellation token before leaving the UI thread, then returns without applying anything if any
 * of them changed while it waited. Between passes the series cache, the board symbol set, the
 * source flags, the last error and the away list are kept on the view; SwingFooter and
 * RenderSwings read them. The share dialog creates its controls, hands them to a SwingPostContext,
 * and then wires that context's handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using JalteTo.App.Commentary;
using JalteTo.Core;
using JalteTo.Core.Community;
using JalteTo.Core.Swing;

namespace JalteTo.App.Dashboard;

/// <summary>The Swings tab: chart-defined cubes over the watched symbols.</summary>
public partial class DashboardView : UserControl, ICommentarySource
{
    public event Action? UpgradeFromDemo;
    public event Action? OpenSettings;
    public event Action? OpenTrades;
    public event Action? OpenCommunity;
    public event Action<string>? OpenTickerChat;
    public event Action<TickerCard>? OpenTrade;
    public event Action? ManageWatchlists;
    public event Action<TickerCard>? EditWatchlistItem;
    public event Action? ManageSetups;
    public event Action? ManageConvergence;
    public event Action<string, decimal?, decimal?>? OpenTradeForSetup;

    /// <summary>
    /// Exposes _licensedTickers, not _allTickers, which the uncapped counts below are based on.
    /// </summary>
    public IReadOnlyList<string> AllBoardTickers => _licensedTickers;

    /// <summary>
    /// Stocks plus active coins, e.g. 40 stocks and 5 active coins give 45; ActiveCoins() is called
    /// again on every read.
    /// </summary>
    public int UncappedTickerCount => _allTickers.Count + UncappedCoinCount;

    public int UncappedStockCount => _allTickers.Count;

    public int UncappedCoinCount => _crypto.ActiveCoins().Count;

    private async Task RunSwingPassAsync()
    {
        // Skips when a pass is already running, when there is no swing root, or when the swing
        // root no longer matches DataRoot; _swingBusy is cleared only in the finally block.
        if (_swingBusy || string.IsNullOrEmpty(_swingRoot) || _swingRoot != DataRoot) return;
        _swingBusy = true;
        // Root and tracker are captured here so the checks after the await can tell whether either
        // was replaced mid-pass.
        var root = _swingRoot;
        var tracker = SwingRuns;
        var now = DateTimeOffset.Now;
        // The source is created on first use and kept, so later passes share its token until
        // _swingCts is replaced.
        var token = (_swingCts ??= new CancellationTokenSource()).Token;
        // Returns the board symbols and reports whether the BTC and SPX benchmarks are wanted as
        // well.
        var needs = SwingSymbolsNeeded(out var wantBtc, out var wantSpx);
        // BTC and SPY are fetched too when wanted, unless the needed symbols already hold them.
        var all = new List<(string Symbol, bool Crypto)>();
        if (wantBtc && !needs.Any(n => string.Equals(n.Symbol, "BTC-USD", StringComparison.OrdinalIgnoreCase)))
            all.Add(("BTC-USD", true));
        if (wantSpx && !needs.Any(n => string.Equals(n.Symbol, SwingSpxSymbol, StringComparison.OrdinalIgnoreCase)))
            all.Add((SwingSpxSymbol, false));
        // Board symbols come first and the benchmark extras follow; with needs [AAPL, BTC-USD] and
        // wantBtc set, BTC-USD is not added a second time.
        all = needs.Concat(all).ToList();
        // The background loop reads this case-insensitive copy, while only the UI thread writes
        // _swingSeries.
        var known = new Dictionary<string, SwingSeries>(_swingSeries, StringComparer.OrdinalIgnoreCase);
        var http = SwingHttp();
        // Market state and the last session close are worked out once from the same `now`, so
        // every symbol in the pass is judged against one moment.
        var marketOpen = SwingClock.StockMarketOpen(now);
        var sessionClose = SwingLastSessionClose(now);
        var started = DateTime.UtcNow;
        try
        {
            // Crypto always refreshes. Stock bars refresh while the market is open, when none are
            // cached, or when the cached 1h bars end before the last session close.
            var (series, error, usedCoinbase, usedYahoo) = await Task.Run(async () =>
            {
                // One client serves the whole pass, and its LastError is read once the loop ends.
                var client = new SwingBarClient(http);
                var got = new List<SwingSeries>();
                var cb = false;
                var y = false;
                foreach (var (symbol, isCrypto) in all)
                {
                    token.ThrowIfCancellationRequested();
                    try
                    {
                        // The in-memory cache is tried first; only on a miss is the series loaded
                        // from the bar store on disk.
                        known.TryGetValue(symbol, out var cached);
                        cached ??= SwingBarStore.LoadSeries(root, symbol, isCrypto);
                        // For example, with the market closed and cached 1h bars whose last close
                        // is earlier than sessionClose, the bars are fetched again; if the last
                        // close is at or after sessionClose, the cached series is reused as it is.
                        var refresh = isCrypto
                            || marketOpen
                            || cached.H1.Count == 0
                            || cached.LastClose(SwingTf.H1) is not { } last
                            || last < sessionClose;
                        if (refresh)
                        {
                            got.Add(await client.RefreshAsync(root, symbol, isCrypto, now, token).ConfigureAwait(false));
                            // These flags record which source was touched: crypto symbols set the
                            // Coinbase flag and stock symbols set the Yahoo flag shown in the
                            // footer.
                            if (isCrypto) cb = true; else y = true;
                        }
                        else got.Add(cached);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { /* one symbol's fetch failing mustn't sink the pass */ }
                }
                return (got, client.LastError, cb, y);
            }, token).ConfigureAwait(true);

            // ConfigureAwait(true) brings execution back to the UI thread, so view state below is
            // touched there; nothing is applied if the pass was cancelled, the tracker was swapped
            // or the root changed.
            if (token.IsCancellationRequested || !ReferenceEquals(tracker, SwingRuns) || root != _swingRoot)
                return;
            // Results are merged in, so symbols that failed keep their older series.
            foreach (var s in series) _swingSeries[s.Symbol] = s;
            // The board set is rebuilt from the needed symbols only, so benchmarks fetched just
            // for context are not tracked unless they are on the board.
            _swingBoardSymbols.Clear();
            foreach (var (symbol, _) in needs) _swingBoardSymbols.Add(symbol);
            // The flags are OR'd, so once a source has been used it stays listed in the footer.
            _swingUsedCoinbase |= usedCoinbase;
            _swingUsedYahoo |= usedYahoo;
            // The error is replaced on each pass with whatever the client last reported.
            _swingLastError = error;
            var forEngine = series.Where(s => _swingBoardSymbols.Contains(s.Symbol)).ToList();
            // Captured before Advance, so the away gap below is measured against the state as it
            // stood before this pass.
            var seenCheck = tracker.State.LastCheckAt;
            var events = tracker.Advance(SwingCubes.Cubes, forEngine, now, SwingBtc, SwingSpx);
            if (!_swingFirstPassDone)
            {
                // The catch-up message: how long the app was away, once, from a past check.
                _swingFirstPassDone = true;
                // Set only on the first pass: a last check 3 hours ago gives a 3h catch-up, while
                // one 30 minutes ago, or no past check at all, gives null.
                _swingCaughtUp = seenCheck is { } at && now - at >= TimeSpan.FromHours(1) ? now - at : null;
                // Only hit, miss, expiry and unknown events are kept for the away list shown on
                // start.
                _swingAway = [.. events.Where(e => e.Kind is "hit" or "miss" or "exp" or "unknown")];
            }
            // History is appended before the state is saved, and the log line and redraw follow.
            AppendSwingHistory(events);
            SaveSwingState();
            LogEvent($"swings check: {forEngine.Count} symbols, {events.Count} events, {tracker.Open.Count} open, "
                + $"{(int)(DateTime.UtcNow - started).TotalMilliseconds} ms"
                + (error is { Length: > 0 } ? " · " + error : ""));
            RenderSwings();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            LogEvent("swings check failed: " + ex.Message);
        }
        finally
        {
            // Only the pass that belongs to the current tracker resets the busy flag and schedules
            // the next check, using PollMinutes clamped to 5–60 (2 becomes 5, 90 becomes 60).
            if (ReferenceEquals(tracker, SwingRuns))
            {
                _swingBusy = false;
                // Keep the auto-check cadence anchored to the last check.
                _swingNextRefresh = DateTime.UtcNow.AddMinutes(Math.Clamp(SwingCubes.PollMinutes, 5, 60));
            }
        }
    }

    /// <summary>The dim line between the list and the bottom buttons: last check, caught-up,
    /// error one-liner, bars source.</summary>
    private string SwingFooter()
    {
        // Any piece without data is left out, and the rest are joined with " · ".
        var parts = new List<string>();
        if (SwingRuns.State.LastCheckAt is { } at)
            parts.Add("Last check " + at.ToLocalTime().ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture));
        if (_swingCaughtUp is { } away)
        {
            // Rounded hours, switching to whole days from 48 hours on: 47 hours shows "47h" and 50
            // hours shows "2d" through integer division.
            var hours = (int)Math.Round(away.TotalHours);
            parts.Add("caught up " + (hours >= 48 ? $"{hours / 24}d" : $"{hours}h") + " on start");
        }
        if (_swingUsedCoinbase) parts.Add("Coinbase");
        if (_swingUsedYahoo) parts.Add("Yahoo");
        // Errors longer than 60 characters are cut to 60 and an ellipsis is added.
        if (_swingLastError is { Length: > 0 } err)
            parts.Add("bars: " + (err.Length > 60 ? err[..60] + "…" : err));
        return string.Join(" · ", parts);
    }

    /// <summary>The one place the Swings tab is drawn from: demo data while it's open, otherwise
    /// the live books.</summary>
    private void RenderSwings()
    {
        // Returns quietly while the Swings view doesn't exist yet.
        if (SwingsView is null) return;
        // Demo data takes precedence and replaces the footer with a not-saved notice.
        if (_demoSwings is { } demo)
        {
            SwingsView.Render(demo.Book, demo.Tracker, DateTimeOffset.Now, demo.Away, "Demo data · not saved");
            return;
        }
        SwingsView.Render(SwingCubes, SwingRuns, DateTimeOffset.Now, _swingAway, SwingFooter());
    }

    private void DismissSwing(SwingRun run)
    {
        // The demo's runs aren't saved; this keeps the X from writing to the live books.
        if (DemoSwings.IsDemo(run)) { DemoActionOff("dismissing"); return; }
        // Dismiss may return no event; history is appended only when it does, and state is then
        // saved and the list redrawn.
        var ev = SwingRuns.Dismiss(run.Key, DateTimeOffset.Now, SwingCubes.Cubes);
        if (ev is not null) AppendSwingHistory([ev]);
        LogEvent($"swing dismissed: {run.Symbol} · {run.CubeName}");
        SaveSwingState();
        RenderSwings();
    }

    /// <summary>Share a swings card to Discussion (#Swings for a HIT, otherwise a question in
    /// #Help), with the card picture and an optional tip.</summary>
    private void ShowSwingShare(SwingRun run, bool askHelp)
    {
        // Demo runs can't be shared.
        if (DemoSwings.IsDemo(run)) { DemoActionOff("sharing"); return; }
        // Asking for help needs at least one mark or an L1 time; sharing otherwise needs a status
        // that SwingPost allows.
        if (!(askHelp ? run.Marks.Count > 0 || run.L1At is not null : SwingPost.CanShare(run.Status))) return;
        // Posting needs the running App with a community connection; without one, only a notice is
        // shown.
        if (System.Windows.Application.Current is not App app || app.Community is not { } community)
        {
            System.Windows.MessageBox.Show("Join the community to share to Discussion.", "Swings",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        // A target-hit run opened as a help question is treated as a question, not a HIT.
        var hit = run.Status == SwingStatus.TargetHit && !askHelp;
        var room = askHelp ? "help" : SwingPost.RoomFor(run.Status);
        // Any room other than "swings" is labelled #Help.
        var roomLabel = room == "swings" ? "#Swings" : "#Help";
        // The mark row is off for a help question about a run that hit its target.
        var markRow = SwingPost.CanShare(run.Status) && !(askHelp && run.Status == SwingStatus.TargetHit);
        // The cube may have been deleted; in that case cube is null and the include option below
        // is replaced by a note.
        var cube = SwingCubes.Cubes.FirstOrDefault(c => c.Id == run.CubeId);
        // The series is null when the symbol has no cached bars.
        var series = _swingSeries.TryGetValue(run.Symbol, out var s) ? s : null;
        var now = DateTimeOffset.Now;
        var ink = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 238, 245));
        var muted = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(139, 155, 176));
        var line = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 58, 68));
        var danger = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 138, 138));
        var body = new StackPanel { Margin = new System.Windows.Thickness(16) };
        var heading = new System.Windows.Controls.TextBlock
        {
            FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, Foreground = ink,
        };
        heading.Inlines.Add(hit ? "Share this HIT " : "Ask for guidance ");
        heading.Inlines.Add(new System.Windows.Documents.Run(" " + roomLabel + " ")
        {
            Foreground = hit
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 174, 255))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 184, 107)),
            FontSize = 12,
        });
        body.Children.Add(heading);
        body.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = hit
                ? "Members see the card and your tip. Chip values and your threshold settings aren't shared."
                : "Members see the card (your cube, how this run went, the chart) and your question. Chip values and your threshold settings aren't shared.",
            FontSize = 12, Margin = new System.Windows.Thickness(0, 2, 0, 10), Foreground = muted,
            TextWrapping = System.Windows.TextWrapping.Wrap,
        });
        // Empty host placed above the preview; it goes to ctx before the preview is first built.
        var toolbarHost = new System.Windows.Controls.ContentControl { Focusable = false };
        var preview = new System.Windows.Controls.ScrollViewer
        {
            MaxHeight = 430, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            Margin = new System.Windows.Thickness(0, 0, 0, 6),
        };
        // The post context is made before the preview is built so the preview and larger view code
        // can reach the dialog and any open larger window.
        var ctx = new SwingPostContext { run = run, cube = cube, series = series, now = now, toolbarHost = toolbarHost,
            ink = ink, muted = muted, line = line, preview = preview, view = this, askHelp = askHelp };
        ctx.RefreshPreview();
        body.Children.Add(toolbarHost);
        body.Children.Add(preview);
        body.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "The picture is posted the way the preview looks.", FontSize = 11, Foreground = muted,
            Margin = new System.Windows.Thickness(0, 0, 0, 8),
        });
        var attach = new System.Windows.Controls.CheckBox
        {
            Content = "Attach the card picture (counts toward your daily picture shares)",
            IsChecked = true, Margin = new System.Windows.Thickness(0, 2, 0, 0), Foreground = ink,
        };
        body.Children.Add(attach);
        // Checked by default only for a HIT with an existing cube; when the cube is gone, the box
        // is never added to the dialog and stays unchecked.
        var includeCube = new System.Windows.Controls.CheckBox
        {
            Content = "Include the cube so others can use it (adds “Use this cube” to your post)",
            IsChecked = hit && cube is not null, Foreground = ink,
            Margin = new System.Windows.Thickness(0, 4, 0, 8),
            ToolTip = "Copies the levels and rules into their Manage Swings, switched off. No prices, chip values or thresholds.",
        };
        if (cube is not null) body.Children.Add(includeCube);
        else body.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"The cube “{run.CubeName}” was deleted, so it can't be included.",
            FontSize = 11.5, Foreground = muted, TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 4, 0, 8),
        });
        // Left empty here; it is handed to ctx further down with the other controls.
        var factsText = new System.Windows.Controls.TextBlock
        {
            FontSize = 12, Foreground = ink, TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        body.Children.Add(new System.Windows.Controls.Border
        {
            BorderBrush = line, BorderThickness = new System.Windows.Thickness(1), CornerRadius = new System.Windows.CornerRadius(8),
            Padding = new System.Windows.Thickness(10, 8, 10, 8), Margin = new System.Windows.Thickness(0, 0, 0, 10),
            Child = new StackPanel
            {
                Children =
                {
                    new System.Windows.Controls.TextBlock
                    {
                        Text = "POST TEXT", FontSize = 10.5, Foreground = muted,
                        Margin = new System.Windows.Thickness(0, 0, 0, 4),
                    },
                    factsText,
                }
            }
        });
        var box = new System.Windows.Controls.TextBox
        {
            Height = 64, Padding = new System.Windows.Thickness(6, 4, 6, 4),
            TextWrapping = System.Windows.TextWrapping.Wrap, AcceptsReturn = false,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
        };
        body.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = hit ? "Your tip (optional for a HIT): what did you watch for, what would you do differently?"
                : "What would you like help with?",
            FontSize = 12, Margin = new System.Windows.Thickness(0, 0, 0, 4), Foreground = muted,
        });
        body.Children.Add(box);
        var starters = new System.Windows.Controls.WrapPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        // Starter prompts depend on the case: a HIT gets tip starters, an open run gets
        // hold-or-exit questions, and a finished run gets questions about window and target.
        string[] prompts = hit
            ? ["What I look for: ", "Why I trusted it: ", "What I'd change: "]
            : run.IsOpen
                ? ["Should I hold or exit? ", "Is the target too far? ", "Is the stop too tight? ", "Are these the right conditions? "]
                : ["Is the target too far? ", "Is the window too short? ", "Is the stop too tight? ", "Are these the right conditions? "];
        foreach (var text in prompts)
        {
            // Each button's handler captures its own prompt text.
            var starter = text;
            var b = new System.Windows.Controls.Button
            {
                Content = starter.TrimEnd(' ', ':'), FontSize = 11.5,
                Padding = new System.Windows.Thickness(9, 2, 9, 2),
                Margin = new System.Windows.Thickness(0, 0, 6, 6),
            };
            b.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "SecondaryButton");
            b.Click += (_, _) =>
            {
                if (!box.Text.Contains(starter, StringComparison.Ordinal))
                {
                    box.Text = box.Text.Length == 0 ? starter : box.Text.TrimEnd() + " " + starter;
                    box.CaretIndex = box.Text.Length;
                }
                box.Focus();
            };
            starters.Children.Add(b);
        }
        body.Children.Add(starters);
        var actionRow = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        var count = new System.Windows.Controls.TextBlock
        {
            FontSize = 11.5, Foreground = muted,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextWrapping = System.Windows.TextWrapping.Wrap,
        };
        var postLabel = "Post to " + roomLabel;
        var post = new System.Windows.Controls.Button
        {
            Content = postLabel,
            MinWidth = 120, Margin = new System.Windows.Thickness(8, 0, 0, 0),
        };
        post.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "PrimaryButton");
        var cancel = new System.Windows.Controls.Button { Content = "Cancel", MinWidth = 90 };
        // Makes Esc close the dialog through Cancel.
        cancel.IsCancel = true;
        cancel.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "SecondaryButton");
        // Post is docked right first, so it ends up rightmost with Cancel to its left, and the
        // count text, added last, fills the remaining width.
        System.Windows.Controls.DockPanel.SetDock(post, System.Windows.Controls.Dock.Right);
        System.Windows.Controls.DockPanel.SetDock(cancel, System.Windows.Controls.Dock.Right);
        actionRow.Children.Add(post);
        actionRow.Children.Add(cancel);
        actionRow.Children.Add(count);
        body.Children.Add(actionRow);
        var status = new System.Windows.Controls.TextBlock
        {
            FontSize = 12, TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 8, 0, 0), Foreground = muted,
        };
        body.Children.Add(status);
        // Points depend only on the run's status.
        var points = SwingPost.PointsFor(run.Status);

        (ctx.attach, ctx.box, ctx.factsText, ctx.count, ctx.points, ctx.hit, ctx.status, ctx.danger) = (attach, box, factsText, count, points, hit, status, danger);
        (ctx.includeCube, ctx.post, ctx.community, ctx.room, ctx.markRow, ctx.postLabel) = (includeCube, post, community, room, markRow, postLabel);
        box.TextChanged += ctx.Box_TextChanged;
        attach.Checked += ctx.Option_Checked;
        attach.Unchecked += ctx.Option_Unchecked;
        // Fills the counter once so it is correct before the first keystroke.
        ctx.RefreshCount();

        var dialog = new System.Windows.Window
        {
            Title = (hit ? "Share HIT to #Swings · " : "Ask #Help · ") + run.Symbol,
            Content = new System.Windows.Controls.ScrollViewer { Content = body, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto },
            Width = 632, SizeToContent = System.Windows.SizeToContent.Height, MaxHeight = 900,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            Owner = System.Windows.Window.GetWindow(this), ShowInTaskbar = false,
        };
        // The window returned by Apply is the one kept and shown from here on.
        dialog = Overlays.WizardWindow.Apply(dialog);
        // Both context references point to the same window.
        ctx.dialogRef = ctx.dialog = dialog;
        var busy = false;
        post.Click += ctx.Post_Click;
        // Ctrl+Enter posts even while the tip box has focus.
        box.KeyDown += (_, k) =>
        {
            // Ctrl+Enter is handled only while Post is enabled, and it raises a Click that reaches
            // ctx.Post_Click.
            if (k.Key == System.Windows.Input.Key.Enter && (k.KeyboardDevice.Modifiers & System.Windows.Input.ModifierKeys.Control) != 0
                && post.IsEnabled)
            { k.Handled = true; post.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Button.ClickEvent)); }
        };
        dialog.Loaded += (_, _) => { box.Focus(); Overlays.WizardWindow.StartEntrance(dialog); };
        LogEvent($"swing share dialog opened ({roomLabel})");
        // ShowDialog blocks until the window closes, and counts as posted only when its result is
        // true.
        var posted = dialog.ShowDialog() == true;
        // Any larger view opened from the preview is closed along with the dialog.
        ctx.larger?.Close(); // don't strand the larger view open
        LogEvent("swing share dialog closed" + (posted ? " (posted)" : ""));
        // Rows are refreshed only after a successful post.
        if (posted) SwingsView.RefreshRows();
    }
}
