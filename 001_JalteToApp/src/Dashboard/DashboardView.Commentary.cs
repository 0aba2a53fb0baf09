using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.App.Commentary;
using JalteTo.Core.Commentary;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

public partial class DashboardView
{
    /// <summary>Show or hide the scrollbars of every scroller on the board.
    /// While hidden, horizontal scrolling is disabled; showing restores each
    /// scroller's saved state.</summary>
    private void HideScrollBars(bool hide)
    {
        if (!hide)
        {
            foreach (var (sv, state) in _clScrollBars)
            {
                sv.VerticalScrollBarVisibility = state.V;
                sv.HorizontalScrollBarVisibility = state.H;
            }
            // Saved states are dropped after restoring, so the next hide records fresh values.
            _clScrollBars.Clear();
            return;
        }
        // Depth-first walk of the whole visual tree under the board, using an explicit stack
        // rather than recursion.
        var stack = new Stack<DependencyObject>();
        stack.Push(BoardLayoutGrid);
        while (stack.Count > 0)
        {
            var obj = stack.Pop();
            // A scroller already saved is not saved again, so calling this twice in a row cannot
            // overwrite the original state with the hidden one.
            if (obj is ScrollViewer sv && !_clScrollBars.ContainsKey(sv))
            {
                _clScrollBars[sv] = (sv.VerticalScrollBarVisibility, sv.HorizontalScrollBarVisibility);
                sv.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
                sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            // VisualTreeHelper only accepts Visual or Visual3D, so other nodes count as leaves.
            var count = obj is Visual || obj is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetChildrenCount(obj) : 0;
            for (var i = 0; i < count; i++) stack.Push(VisualTreeHelper.GetChild(obj, i));
        }
    }
    /// <summary>Leave commentary mode and hide the commentary card layout.</summary>
    private void HideCommentaryCards()
    {
        if (_clPanel is not null) BoardSections.Children.Remove(_clPanel);
        HideScrollBars(false);
        StocksSection.Visibility = Visibility.Visible;
    }

    private void RefreshCommentaryCards()
    {
        if (_clMain is null || _clNew is null || _clNewSection is null) return;
        var all = new List<CommentaryTickerCard>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (ticker, name) in _clList)
        {
            // With a feed the status line and data come from the feed, so the board's cards are
            // not looked up. Without one, only tickers that have a board card are shown.
            var card = _clFeed is null
                ? _cards.FirstOrDefault(c => string.Equals(c.TickerName.Trim(), ticker, StringComparison.OrdinalIgnoreCase))
                : null;
            if (_clFeed is null && card is null) continue;   // no data for this ticker (yet)
            // A ticker listed twice, in any letter case, shows once. The first name wins.
            if (!seen.Add(ticker)) continue;
            if (!_clCards.TryGetValue(ticker, out var view))
            {
                view = new CommentaryTickerCard();
                _clCards[ticker] = view;
            }
            // When one card's data fails to build, that card keeps its previous content and is
            // still placed in the layout.
            try { view.Update(card is not null ? CardData(card, ticker, name) : FeedData(_clFeed!, ticker, name), _clPrices, _clCycle); }
            catch (Exception) { /* defensive: never a flat error */ }
            all.Add(view);
        }
        var cols = Math.Max(1, _clMain.Columns);
        // Only the first 8 cards in list order are kept, then those are sorted by ticker for
        // display.
        var top = all.Take(8)
            .OrderBy(c => c.Ticker, StringComparer.OrdinalIgnoreCase).ToList();
        // Column-major fill: the cards run down each column before the next.
        var rows = Math.Max(1, (int)Math.Ceiling(top.Count / (double)cols));
        var ordered = new FrameworkElement?[rows * cols];
        // Column-major slot for the i-th card: row is i % rows, column is i / rows. With 5 cards
        // and 2 columns, rows = 3, so cards 0-2 fill column 0 and cards 3-4 go to slots 1 and 3 in
        // column 1.
        for (var i = 0; i < top.Count; i++) ordered[(i % rows) * cols + i / rows] = top[i];
        var bi = 0;
        for (var i = 0; i < ordered.Length; i++)
        {
            if (ordered[i] is not null) continue;
            // One reusable transparent placeholder per empty cell.
            if (bi >= _clBlanks.Count)
                _clBlanks.Add(new Border { Margin = new Thickness(5), Background = Brushes.Transparent });
            ordered[i] = _clBlanks[bi++];
        }
        _clMain.Rows = rows;
        // Size the cards from the scroller's height.
        var scrollH = (_clScroller?.ActualHeight ?? 0) - 12;
        // Rounded-up division: 8 cards over the column count gives the rows to fit in the height,
        // e.g. 2 columns gives 4 rows and 3 columns gives 3. More than 8 columns gives 0, which
        // makes target infinite and leaves every card at its height.
        var rowSlot = cols > 8 ? 0 : (8 + cols - 1) / cols;
        // At 200 or below the scroller is taken as not yet laid out (ActualHeight 0 gives -12), so
        // the card heights are left as they are.
        if (scrollH > 200)
        {
            // Each card gets an equal share of the height less a 10-pixel gap, but never less than
            // 120. For example, scrollH 812 with 4 row slots gives floor(203) - 10 = 193.
            var target = Math.Floor(scrollH / rowSlot) - 10;
            foreach (var t in top) t.Height = Math.Max(120, target);
        }
        Place(_clMain, ordered.ToList()!);
        Place(_clNew, []);
        _clNewSection.Visibility = Visibility.Collapsed;
    }

    private static void Place(Panel host, List<FrameworkElement> want)
    {
        // Incremental: a card already in the host at its index is left alone.
        // The cards are reused objects, so each is taken from its old parent
        // first and keeps exactly one parent.
        for (var i = 0; i < want.Count; i++)
        {
            if (i < host.Children.Count && ReferenceEquals(host.Children[i], want[i])) continue;
            // A WPF element can have only one logical parent. Inserting a card that another panel
            // still holds throws, so it is detached first.
            if (want[i].Parent is Panel old) old.Children.Remove(want[i]);
            // Min keeps the index in range while the host is still shorter than the wanted list.
            // Trailing extras are trimmed by the loop that follows.
            host.Children.Insert(Math.Min(i, host.Children.Count), want[i]);
        }
        while (host.Children.Count > want.Count) host.Children.RemoveAt(host.Children.Count - 1);
    }

    /// <summary>Build card data from a dashboard ticker card.</summary>
    private CommentaryCardData CardData(TickerCard full, string ticker, string name)
    {
        var facts = full.CommentaryFacts();
        var bars = full.TodayBars();
        // Thins the bars to about 150 points. For 451 bars, step is 3, giving indexes 0, 3, …,
        // 450.
        var step = Math.Max(1, bars.Count / 150);
        var sparkline = new List<decimal>();
        for (var i = 0; i < bars.Count; i += step) sparkline.Add(bars[i].Close);
        // Appends the last bar when the stride skipped it, so the sparkline always ends on the
        // newest close. For 452 bars with step 3, index 451 is added.
        if (bars.Count > 0 && (bars.Count - 1) % step != 0) sparkline.Add(bars[^1].Close);
        // Fewer than two points cannot draw a line, so this falls back to the last 30 daily
        // closes. If that chart throws InvalidOperationException, the short sparkline is kept.
        if (sparkline.Count < 2)
        {
            try
            {
                sparkline = full.CommentaryChart().Daily.TakeLast(30)
                    .Select(b => b.C).ToList();
            }
            catch (InvalidOperationException) { }
        }
        // The current price replaces the sparkline's last point, so headline,
        // change % and sparkline describe the same moment.
        if (facts.Price is { } price && sparkline.Count > 0)
            sparkline[^1] = price;

        var (lastName, lastStatus) = NewestSetup(ticker);
        return new CommentaryCardData(ticker, name,
            facts.Price, facts.ChangePct, sparkline,
            CommentaryTickerCard.Chips(facts.Signals),
            full.CommentaryNewListingDay, full.CommentaryCycle, lastName, lastStatus);
    }

    /// <summary>Build card data from a commentary feed. The newest setup or
    /// convergence resolution for the ticker fills the status line.</summary>
    private static CommentaryCardData FeedData(ICommentarySource feed, string ticker, string name)
    {
        var facts = feed.CommentaryCard(ticker);
        var sparkline = feed.CommentaryBars(ticker).Select(b => b.Close).ToList();
        if (facts?.Price is { } price && sparkline.Count > 0)
            sparkline[^1] = price;
        CycleVerdict? cycle = null;
        if (feed.CommentaryChart(ticker) is { Score: { } score } snap)
            cycle = snap.ScoreUp ? new CycleVerdict { Long = score } : new CycleVerdict { Short = score };

        var best = DateTimeOffset.MinValue;
        string? lastName = null, lastStatus = null;
        foreach (var h in feed.CommentaryHits())
        {
            // Hits flagged PreStart are skipped.
            if (h.PreStart) continue;
            if (!string.Equals(h.Ticker, ticker, StringComparison.OrdinalIgnoreCase)) continue;
            // Strict comparison, so on equal timestamps the first hit found wins. Later sources
            // replace it only when strictly newer.
            if (h.TriggeredAt <= best) continue;
            best = h.TriggeredAt;
            lastName = h.SetupName;
            lastStatus = SetupStatusText.Label(h.Status, SetupStatusText.DirMove(h));
        }
        foreach (var (run, cube) in feed.CommentaryRuns())
        {
            if (!string.Equals(run.Ticker, ticker, StringComparison.OrdinalIgnoreCase)) continue;
            // A run without a trigger time can never be the newest, and only strictly newer runs
            // replace a setup hit.
            if (run.TriggerAt is not { } at || at <= best) continue;
            var status = RunLabel(run.Status);
            // Runs in other statuses have no label and are skipped, so they never hide an older
            // resolved hit.
            if (status is null) continue;
            best = at;
            lastName = cube?.Name ?? "Convergence";
            lastStatus = status;
        }
        return new CommentaryCardData(ticker, name,
            facts?.Price, facts?.ChangePct, sparkline,
            facts is null ? [] : CommentaryTickerCard.Chips(facts.Signals),
            null, cycle, lastName, lastStatus);
    }

    private static string? RunLabel(ConvergenceStatus s) => s switch
    {
        ConvergenceStatus.Pin => "PIN",
        ConvergenceStatus.Hit => "HIT",
        ConvergenceStatus.Miss => "MISS",
        ConvergenceStatus.Expired => "EXP",
        _ => null,
    };

    /// <summary>Newest setup (with its status) or resolved convergence run for a
    /// ticker, for the card's status line.</summary>
    private (string? Name, string? Status) NewestSetup(string ticker)
    {
        var bestAt = DateTimeOffset.MinValue;
        string? name = null, status = null;
        foreach (var h in _setupTracker.Hits)
        {
            if (!string.Equals(h.Ticker, ticker, StringComparison.OrdinalIgnoreCase)) continue;
            if (h.TriggeredAt <= bestAt) continue;
            bestAt = h.TriggeredAt;
            name = h.SetupName;
            status = SetupStatusText.Label(h.Status, SetupStatusText.DirMove(h));
        }
        foreach (var r in _convergence.Runs)
        {
            if (!string.Equals(r.Ticker, ticker, StringComparison.OrdinalIgnoreCase)) continue;
            if (r.TriggerAt is not { } at || at <= bestAt) continue;
            var s = r.Status switch
            {
                ConvergenceStatus.Pin => "PIN",
                ConvergenceStatus.Hit => "HIT",
                ConvergenceStatus.Miss => "MISS",
                ConvergenceStatus.Expired => "EXP",
                _ => null,
            };
            if (s is null) continue;
            bestAt = at;
            name = ConvergenceCubes.Cubes.FirstOrDefault(c => c.Id == r.CubeId)?.Name ?? "Convergence";
            status = s;
        }
        return (name, status);
    }

    void ICommentarySource.SetCommentaryLayout(CommentaryLayoutMode mode, IReadOnlyCollection<string> tickers, int avatarSize, bool outlines, bool hitsOnly)
    {
        _clTickers = new HashSet<string>(tickers, StringComparer.OrdinalIgnoreCase);
        // The avatar side is kept between 200 and 900 pixels, whatever the caller passes.
        _clAvatar = Math.Clamp(avatarSize, 200, 900);
        _clOutlines = outlines;
        _clHitsOnly = hitsOnly;
        var was = _clMode;
        _clMode = mode;
        if (mode == CommentaryLayoutMode.Off)
        {
            // Switching Off twice in a row does nothing the second time, so the teardown runs only
            // once per session.
            if (was == CommentaryLayoutMode.Off) return;
            _clTimer?.Stop();
            ClearCommentaryExtras();
            HideCommentaryCards();
            _clFeed = null;
            _clOnAir = false;
            ConvergenceView.HitsOnly = false;
            ConvergenceView.RefreshRows();
            foreach (var c in _cards) c.Visibility = Visibility.Visible;
            ApplyLayout(_layout);
            ApplyCryptoSections();
            return;
        }
        // The SizeChanged handler is attached once for the view's lifetime. It checks the mode at
        // run time instead of being removed.
        if (!_clSizeHooked)
        {
            _clSizeHooked = true;
            // BigBoard sizes its avatars from the board's height.
            BoardLayoutGrid.SizeChanged += (_, _) =>
            {
                if (_clMode == CommentaryLayoutMode.BigBoard) ArrangeCommentaryLayout();
            };
        }
        ApplyLayout(_layout);
        // One timer is reused across sessions and is stopped when the mode goes Off, so ticks
        // never stack up.
        if (_clTimer is null)
        {
            _clTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
            _clTimer.Tick += (_, _) => ApplyCommentaryCards();
        }
        _clTimer.Start();
    }

    /// <summary>Where the Main board scroller is, in the window's client area
    /// (0-1 fractions), for on-screen placement. Null when not visible.</summary>
    (double X, double Y, double W, double H)? ICommentarySource.CommentaryStage()
    {
        // Below 50 pixels the scroller is treated as not shown, so no placement is reported for a
        // tiny area.
        if (_clMode == CommentaryLayoutMode.Off || _clScroller is not { IsLoaded: true, ActualWidth: >= 50, ActualHeight: >= 50 })
            return null;
        if (System.Windows.Window.GetWindow(this)?.Content is not FrameworkElement root || root.ActualWidth < 100 || root.ActualHeight < 100
            || !root.IsAncestorOf(_clScroller))
            return null;
        var p = _clScroller.TransformToAncestor(root)
            .TransformBounds(new Rect(0, 0, _clScroller.ActualWidth, _clScroller.ActualHeight));
        // Fractions are clamped to 0-1, so a scroller partly outside the window still yields a
        // valid rectangle.
        return (Math.Clamp(p.X / root.ActualWidth, 0, 1), Math.Clamp(p.Y / root.ActualHeight, 0, 1),
            Math.Clamp(p.Width / root.ActualWidth, 0, 1), Math.Clamp(p.Height / root.ActualHeight, 0, 1));
    }

    /// <summary>Stream widgets for the side panes: the compact hit panels when
    /// only hits are shown, otherwise the board's own widgets.</summary>
    private FrameworkElement LeftStreamWidget() => _clHitsOnly ? ConvergenceStreamPanel() : ConvergenceView;
    private FrameworkElement RightStreamWidget() => _clHitsOnly ? SetupsStreamPanel() : SetupBodyBorder;

    /// <summary>Build the overlay layout for the current mode: stream panels in
    /// both side panes and square avatar placeholders placed per mode.</summary>
    private void ArrangeCommentaryLayout()
    {
        if (_clMode == CommentaryLayoutMode.Off || BoardLayoutGrid is null) return;
        // Overlay elements from an earlier arrange are removed first, so switching modes never
        // leaves old avatars behind.
        ClearCommentaryExtras();
        // Remove the reusable stream widgets from every dashboard layout first.
        foreach (var id in DashboardLayout.All)
            if (Widget(id) is { } owned) (owned.Parent as Panel)?.Children.Remove(owned);
        // The scroller is looked up once and cached for the view's lifetime.
        _clScroller ??= BoardLayoutGrid.Children.OfType<ScrollViewer>().FirstOrDefault();
        var avatar = (double)_clAvatar;
        var cols = CommentaryLayouts.CardColumns(_clMode);
        TickerHost.Columns = cols;
        NewHost.Columns = cols;
        CryptoHost.Columns = cols;
        BoardLayoutGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
        switch (_clMode)
        {
        case CommentaryLayoutMode.Tickers:
            // Square avatars below the streams in both side panes.
            FeatureLeftCol.Width = new GridLength(avatar + 8);
            FeatureRightCol.Width = new GridLength(avatar + 8);
            Stack(FeaturePane, LeftStreamWidget(), "convergence", Avatar("Max", avatar, avatar));
            Stack(RightPane, RightStreamWidget(), "setups", Avatar("Riley", avatar, avatar));
            SetScrollerMargin(new Thickness(0));
            break;
        case CommentaryLayoutMode.Board:
            FeatureLeftCol.Width = new GridLength(448);
            FeatureRightCol.Width = new GridLength(448);
            Stack(FeaturePane, LeftStreamWidget(), "convergence", null);
            Stack(RightPane, RightStreamWidget(), "setups", null);
            // Both avatars along the bottom of the board; the scroller stops
            // clear of them.
            var anchor = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 8),
            };
            anchor.Children.Add(Avatar("Max", avatar, avatar));
            anchor.Children.Add(Avatar("Riley", avatar, avatar));
            AddExtra(anchor);
            // The bottom margin is the avatar height plus the 8-pixel anchor margin and 8 pixels
            // of gap.
            SetScrollerMargin(new Thickness(0, 0, 0, avatar + 16));
            break;
        case CommentaryLayoutMode.BigBoard:
            // Stream panels on both sides, two square avatars stacked at the
            // left of the board with the scroller beside them.
            FeatureLeftCol.Width = new GridLength(428);
            FeatureRightCol.Width = new GridLength(438);
            Stack(FeaturePane, LeftStreamWidget(), "convergence", null);
            Stack(RightPane, RightStreamWidget(), "setups", null);
            // Before layout the height is 100 or less, so 1000 is used for now. The SizeChanged
            // hook re-arranges with the real height.
            var boardH = BoardLayoutGrid.ActualHeight > 100 ? BoardLayoutGrid.ActualHeight : 1000;
            // Cap the avatars so both squares fit the board's height.
            var bigAvatar = Math.Max(200, Math.Min(avatar, (boardH - 24) / 2));
            var stack = new StackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(8, 8, 0, 0),
            };
            var mx = Avatar("Max", bigAvatar, bigAvatar); mx.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(mx);
            stack.Children.Add(Avatar("Riley", bigAvatar, bigAvatar));
            AddExtra(stack);
            // The left margin leaves the avatar column plus 8 pixels of padding on each side.
            SetScrollerMargin(new Thickness(bigAvatar + 16, 0, 0, 0));
            break;
        }
        ConvergenceView.HitsOnly = _clHitsOnly;
        RefreshStreamPanels();
        ConvergenceView.RefreshRows();
        ApplyCommentaryCards();
    }

    /// <summary>Place a stream widget in a side pane, optionally with a square
    /// avatar BELOW it, so the stream owns the top and the avatar the bottom.</summary>
    private void Stack(Grid pane, FrameworkElement widget, string id, FrameworkElement? below)
    {
        // The pane is rebuilt from scratch on every arrange, so any rows and children from an
        // earlier mode are dropped.
        pane.Children.Clear();
        pane.RowDefinitions.Clear();
        pane.Visibility = Visibility.Visible;
        SetWidgetFill(id, true);
        // A hit panel takes its own height; other widgets fill the pane.
        pane.RowDefinitions.Add(new RowDefinition
        {
            Height = widget is StreamHitsPanel
                ? GridLength.Auto
                : new GridLength(1, GridUnitType.Star),
            MinHeight = widget is StreamHitsPanel ? 0 : 160,
        });
        Grid.SetRow(widget, 0);
        widget.Margin = new Thickness(0);
        pane.Children.Add(widget);
        if (below is not null)
        {
            pane.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(below, 1);
            below.Margin = new Thickness(0, 8, 0, 0);
            pane.Children.Add(below);
        }
    }

    /// <summary>A transparent placeholder the size of an avatar, reserved for
    /// the streaming overlay to fill.</summary>
    private FrameworkElement Avatar(string who, double w, double h)
    {
        return new Grid
        {
            Width = w, Height = h,
            Background = Brushes.Transparent,
            ToolTip = $"{who} · reserved for the OBS avatar ({(int)w} × {(int)h})",
        };
    }

    private void AddExtra(FrameworkElement el)
    {
        Grid.SetColumn(el, 1);
        BoardLayoutGrid.Children.Add(el);
        _clExtras.Add(el);
    }

    private void SetScrollerMargin(Thickness t)
        { if (_clScroller != null) _clScroller.Margin = t; }

    private void ClearCommentaryExtras()
    {
        foreach (var el in _clExtras) BoardLayoutGrid.Children.Remove(el);
        _clExtras.Clear();
        SetScrollerMargin(new Thickness(0));
    }

    /// <summary>Refresh the cards and stream panels while a commentary mode is
    /// on.</summary>
    private void ApplyCommentaryCards()
    {
        if (_clMode == CommentaryLayoutMode.Off) return;
        if (_clList.Count == 0)
            _clList = _clTickers!.Select(t => (t, "")).ToList();
        ShowCommentaryCards(CommentaryLayouts.CardColumns(_clMode));
        RefreshStreamPanels();
    }
}
