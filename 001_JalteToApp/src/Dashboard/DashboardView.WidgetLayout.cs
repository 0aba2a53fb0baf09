using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalteTo.App.Commentary;
using JalteTo.App.Services;
using JalteTo.Core.Display;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard;

/// <summary>The signal board, extracted from MainWindow.</summary>
public partial class DashboardView : UserControl, ICommentarySource
{
    void FillPane(Grid pane, IReadOnlyList<string> ids, bool dragging)
    {
        // The pane is rebuilt from scratch on every layout pass, so rows and children must be
        // cleared before re-adding or they would pile up.
        pane.Children.Clear();
        pane.RowDefinitions.Clear();
        pane.Background = Brushes.Transparent;

        // Ids with no widget element are dropped here, so row indexes below count only real
        // widgets.
        var widgets = ids.Select(id => (id, el: Widget(id))).Where(x => x.el is not null).ToList();
        if (widgets.Count == 0)
        {
            // An empty column collapses outside a drag but stays visible while dragging, so it can
            // still receive a drop.
            pane.Visibility = dragging ? Visibility.Visible : Visibility.Collapsed;
            if (dragging)
            {
                // An empty column is still a valid drop target.
                pane.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1.5),
                    BorderBrush = TryFindResource("SetupHdr.Accent") as Brush ?? Brushes.SeaGreen,
                    Background = new SolidColorBrush(Color.FromArgb(0x14, 0x3D, 0xDC, 0x84)),
                    Child = new TextBlock { Text = "Drop a widget here",
                        Foreground = TryFindResource("Brush.CardInkMuted") as Brush ?? Brushes.Gray,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                });
            }
            return;
        }
        pane.Visibility = Visibility.Visible;

        // One open fill-mode widget per column is the point (real estate); expand
        // more than one and they stop pretending to be the board — they're peers.
        var open = (from w in widgets where !IsWidgetCollapsed(w.id) select w.id).ToList();
        // With several widgets open, discussion keeps the fill row if it's among them; otherwise
        // no row is Star and every widget sizes to its content.
        var fill = open.Count == 1 ? open[0]
            : open.Contains("discussion") ? "discussion"
            : null;

        for (var i = 0; i < widgets.Count; i++)
        {
            var (id, el) = widgets[i];
            // Exactly one widget per column, or none, gets the Star row and the 160 minimum; the
            // rest are Auto.
            var wide = id == fill;
            SetWidgetFill(id, wide);
            pane.RowDefinitions.Add(new RowDefinition
            {
                Height = wide ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
                MinHeight = wide ? 160d : 0d,
            });
            Grid.SetRow(el, i);
            // The first widget gets no top margin; every later one is spaced 8 below the previous
            // row.
            el.Margin = new Thickness(0, i == 0 ? 0 : 8, 0, 0);
            pane.Children.Add(el);
        }
    }

    bool IsWidgetCollapsed(string id) => id switch
    {
        "setups" => _setupsCollapsed,
        "convergence" => ConvergenceView.Collapsed,
        "swings" => SwingsView.Collapsed,
        "discussion" => Discussion.Collapsed,
        _ => false,
    };

    void SetWidgetFill(string id, bool fill)
    {
        switch (id)
        {
            // Outside fill mode the list is capped at 308 high and top-aligned; in fill mode the
            // cap is lifted so it stretches with its Star row.
            case "setups": SetupList.MaxHeight = fill ? double.PositiveInfinity : 308d;
                SetupList.VerticalAlignment = fill ? VerticalAlignment.Stretch : VerticalAlignment.Top; break;
            case "convergence": ConvergenceView.SetFill(fill); break;
            case "swings": SwingsView.SetFill(fill); break;
            // Discussion fills by construction (its row is Star inside its own card).
        }
    }

    /// <summary>Persist + apply. The ONE writer of the two-pane fields.</summary>
    void SetWidgetLayout(string layout)
    {
        layout = DashboardLayout.Normalize(layout);
        _demoLayout = null;     // a real edit supersedes the set-piece
        if (_boardSettings is { } s)
        {
            s.DashboardLayout = layout;
            s.Save();
        }
        DashboardTheme.SetLayout(layout);
        ApplyLayout(layout);
    }

    // Grip mechanics: mouse-down, then either a click (≤ the drag threshold) or
    // a drag. Click → move menu; drag → either column, any slot.
    void HookWidgetGrip(FrameworkElement grip, string id)
    {
        grip.MouseLeftButtonDown += (_, e) =>
        {
            _gripId = id;
            // The start point is kept so MouseMove can tell a click from a drag against the system
            // drag distances.
            _gripStart = e.GetPosition(this);
            // Capturing the mouse keeps move and up events coming to the grip even after the
            // cursor leaves it.
            grip.CaptureMouse();
            e.Handled = true;
        };
        grip.MouseMove += (_, e) =>
        {
            // Only the grip that took the mouse-down reacts, and only while the left button is
            // still held.
            if (_gripId != id || e.LeftButton != MouseButtonState.Pressed) return;
            var d = e.GetPosition(this) - _gripStart;
            if (Math.Abs(d.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(d.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Clearing the id before the drag starts means the later MouseLeftButtonUp won't also
            // open the menu.
            _gripId = null;
            grip.ReleaseMouseCapture();
            StartWidgetDrag(grip, id);
        };
        grip.MouseLeftButtonUp += (_, e) =>
        {
            if (_gripId == id)
            {
                _gripId = null;
                grip.ReleaseMouseCapture();
                ShowWidgetMenu(grip, id);
            }
            // The release is always marked handled, whether it ended a click or a drag, so it
            // doesn't reach the card under the grip.
            e.Handled = true;
        };
    }

    /// <summary>DoDragDrop is modal: this returns once the drop (or the Escape)
    /// lands. The reorder lives on the panes (<see cref="HookWidgetPane"/>).</summary>
    void StartWidgetDrag(DependencyObject source, string id)
    {
        _widgetDrag = id;
        // The layout is rebuilt with the drag flag set, so empty columns show their drop
        // placeholder during the drag.
        ApplyLayout(_layout);   // the live columns: the real pane becomes its own target
        try
        {
            DragDrop.DoDragDrop(source, new DataObject(WidgetFormat, id), DragDropEffects.Move);
        }
        finally
        {
            // Done in finally so that an Escape or a failed drop still clears the flag and hides
            // the placeholders again.
            _widgetDrag = null;
            ApplyLayout(_layout);
        }
    }

    /// <summary>Drop targets. Dragging INTO a pane puts the widget at the slot the
    /// cursor passes (above/below the child under it); into the empty placeholder
    /// it lands at the top. Same-column reorders and cross-column drags are both
    /// just <see cref="DashboardLayout.Move"/> — the strip is only "a column".</summary>
    void HookWidgetPane(Grid pane, string side)
    {
        pane.DragEnter += (_, e) =>
        {
            if (e.Data.GetDataPresent(WidgetFormat))
                pane.Background = new SolidColorBrush(Color.FromArgb(0x10, 0x3D, 0xDC, 0x84));
        };
        pane.DragLeave += (_, _) => pane.Background = Brushes.Transparent;
        pane.DragOver += (_, e) =>
        {
            e.Effects = e.Data.GetDataPresent(WidgetFormat) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        };
        pane.Drop += (_, e) =>
        {
            pane.Background = Brushes.Transparent;
            if (e.Data.GetData(WidgetFormat) is string id)
            {
                // Count the widgets ABOVE the cursor in this column (not counting
                // the one being dragged): that's the index Move wants.
                var placement = DashboardLayout.Parse(_layout);
                var slot = 0;
                foreach (var other in side == "left" ? placement.Left : placement.Right)
                {
                    // The dragged widget is skipped so its old position doesn't count: dropping
                    // just below itself in the same column gives the index it would have once
                    // removed.
                    if (other == id) continue;
                    if (Widget(other) is not { } el) continue;
                    // The cursor is above this child's midpoint, so the widget goes before it;
                    // every child passed below its midpoint pushes the slot down by one.
                    if (e.GetPosition(el).Y < el.ActualHeight / 2) break;
                    slot++;
                }
                // Let the drag's own modal loop unwind before the tree changes.
                Dispatcher.BeginInvoke(new Action(() => SetWidgetLayout(DashboardLayout.Move(_layout, id, side, slot))));
            }
            e.Handled = true;
        };
    }

    /// <summary>The click-menu: the same move actions (discoverable, keyboard-
    /// reachable) plus Hide — a widget must be recoverable without knowing the gesture.</summary>
    void ShowWidgetMenu(FrameworkElement anchor, string id)
    {
        var placement = DashboardLayout.Parse(_layout);
        // A widget in neither column counts as hidden; its index is then -1, which turns off Move
        // up and Move down.
        var side = placement.Left.Contains(id) ? "left" : placement.Right.Contains(id) ? "right" : "hidden";
        var col = side == "left" ? placement.Left : placement.Right;
        var at = col.ToList().IndexOf(id);

        var menu = new ContextMenu { PlacementTarget = anchor };
        void Item(string header, bool enabled, Func<string> to)
        {
            var mi = new MenuItem { Header = header, IsEnabled = enabled };
            mi.Click += (_, _) => SetWidgetLayout(to());
            menu.Items.Add(mi);
        };
        // A slot of 99 is past the end of any column, so moving to the left column puts the widget
        // at the bottom.
        Item("Move to left column", side != "left", () => DashboardLayout.Move(_layout, id, "left", 99));
        // Moving to the right column puts the widget at the top, slot 0.
        Item("Move to right column", side != "right", () => DashboardLayout.Move(_layout, id, "right", 0));
        Item("Move up", at > 0, () => DashboardLayout.Move(_layout, id, side, at - 1));
        Item("Move down", at >= 0 && at < col.Count - 1, () => DashboardLayout.Move(_layout, id, side, at + 1));
        menu.Items.Add(new Separator());
        // Hide is always available, so a widget can be put away without knowing the drag gesture.
        Item("Hide " + DashboardLayout.WidgetTitle(id), true, () => DashboardLayout.Move(_layout, id, "hidden"));

        // Setups only: its menu also carries the section's own clear verb —
        // scoped, because it touches TODAY'S ROWS.
        if (id == "setups")
        {
            menu.Items.Add(new Separator());
            var clear = new MenuItem
            {
                Header = "Clear the rows shown…",
                IsEnabled = SetupList.ItemsSource is IEnumerable<SetupRow> shown && shown.Any(),
            };
            clear.Click += ClearSetups_Click;
            menu.Items.Add(clear);
        }
        menu.IsOpen = true;
    }

    // ---- Setups widget: header toggle, header width, live refresh ----

    void ApplySetupRowLayout()
    {
        var oneLine = _setupRowLayout switch
        {
            SetupRowLayout.OneLine => true,
            SetupRowLayout.TwoLine => false,
            _ => SetupList.ActualWidth >= SetupOneLineMinWidth,
        };
        // The template and row height are swapped only when the mode actually changes, so repeated
        // calls from resizes do nothing.
        if (_setupOneLine == oneLine) return;
        _setupOneLine = oneLine;

        SetupList.ItemTemplate = (DataTemplate)SetupList.FindResource(oneLine ? "SetupRowOneLine" : "SetupRowTwoLine");
        // 28 for one-line rows and 44 for two-line rows, so the row height stays in step with the
        // template.
        Resources["Setups.RowHeight"] = oneLine ? 28d : 44d;
    }

    // ---- Setups: collapse/expand (the Convergence · Swings header pattern) ----

    /// <summary>SOLE writer of the collapsed flag. Collapsed = header alone; the
    /// band's colour coding is the only state carrier left visible.</summary>
    void SetSetupsCollapsed(bool collapsed)
    {
        _setupsCollapsed = collapsed;
        SetupBody.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        SetupChevron.Text = collapsed ? "\uE76C" : "\uE70D";
        // Collapsed: the band spreads over the card's whole top edge — the colour
        // coding reads across the width, not as a chip. The header's own margin
        // (-8,-8,-8,6) is offset to meet the fill.
        SetupHeaderBand.Margin = collapsed ? new Thickness(-8, -8, -8, -4) : new Thickness(-8, -8, -8, 6);
        SetupHeaderBand.CornerRadius = collapsed ? new CornerRadius(11) : new CornerRadius(11, 11, 0, 0);
        SetupHeaderBand.BorderThickness = collapsed ? new Thickness(0) : new Thickness(0, 0, 0, 1);
        PaintSetupCountBadge();
    }

    /// <summary>The match count pill (collapsed only) and the icon status line.
    /// Called from the chrome paint AND the data paint: whichever runs last
    /// reads the settled state.</summary>
    void PaintSetupCountBadge()
    {
        // Counts above 99 show as "99+" so the pill stays a fixed size; the invariant culture
        // keeps the digits free of locale formatting.
        SetupCountText.Text = _setupMatchCount > 99 ? "99+"
            : _setupMatchCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The pill shows only when collapsed and at least one row matches; the expanded list
        // already shows the rows.
        SetupCountBadge.Visibility = _setupsCollapsed && _setupMatchCount > 0
            ? Visibility.Visible : Visibility.Collapsed;
        SetupIconStatus.Text = (_setupMatchCount == 1 ? "1 row matches the filters" : $"{_setupMatchCount} rows match the filters")
            + (_setupsCollapsed ? " · collapsed" : "");
    }

    void SetupCollapse_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;      // not a widget grab
        SetSetupsCollapsed(!_setupsCollapsed);
        // Collapsing changes which widget is open, so the fill row has to be worked out again.
        ApplyLayout(_layout); // fill claim + column weights follow the fold
        if (_boardSettings is { } s) { s.SetupsCollapsed = _setupsCollapsed; s.Save(); }
    }

    /// <summary>Discussion rides the same mechanism: collapsing it re-runs the
    /// layout, which releases the column's fill claim.</summary>
    void ApplyDiscussionRow(bool collapsed) => ApplyLayout(_layout);

    static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv) return sv;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            if (FindScrollViewer(VisualTreeHelper.GetChild(root, i)) is { } found) return found;
        return null;
    }

    void ClearSetups_Click(object sender, RoutedEventArgs e)
    {
        if (SetupList.ItemsSource is IEnumerable<SetupRow> shown)
        {
            var ids = shown.Select(r => r.RowId).ToList();
            // With nothing shown there is nothing to clear, so neither the prompt nor the tracker
            // is touched.
            if (ids.Count == 0) return;
            // With session saving on the clear is written to today's saved
            // session, so say what the button is about to write.
            if (SetupWidgetStyle.Current.SaveSession
                && MessageBox.Show($"Clear {ids.Count} setup row(s) from today's saved session?", "Setups",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
            _setupTracker.ClearRows(ids);
        }
        RefreshSetups();
    }

    void ManageSetups_Click(object sender, RoutedEventArgs e) => ManageSetups?.Invoke();

    void SetupTicker_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SetupRow row) return;
        e.Handled = true;                     // the row's toggle must not re-fire
        // The row carries the level that armed it (Entry → alert, Stop/Targets →
        // plan lines); manual rows have none.
        OpenTradeForSetup?.Invoke(row.Ticker, row.PriceHint, row.TargetHint);
    }

    /// <summary>Click = where it lives. The dashboard provides the jump; a ticker
    /// that isn't on the board gets a message instead.</summary>
    void SetupGlyph_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SetupRow row) return;
        e.Handled = true;
        ShowTickerOnBoard(row.Ticker);
    }

    void SetupStatus_Click(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not SetupRow row) return;
        e.Handled = true;
        ShowTickerOnBoard(row.Ticker);
    }

    void ShowTickerOnBoard(string ticker)
    {
        // Coins first, then the stock cards; a ticker on neither gets the
        // not-on-the-watchlist message.
        if (ShowCoinOnBoard(ticker, true)) return;
        var card = FindCard(ticker);
        if (card is null && ShowCoinOnBoard(ticker, false)) return;
        if (card is null)
        {
            MessageBox.Show($"{ticker} isn't on the current watchlist, so it isn't on the board.",
                "Setups", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        BringCardIntoView(card, ExpandStocksSection());
    }

    void SetupList_RightDown(object sender, MouseButtonEventArgs e)
    {
        // Select the row under the cursor first, so the menu acts on IT.
        var item = ItemsControl.ContainerFromElement(SetupList, e.OriginalSource as DependencyObject) as ListBoxItem;
        if (item is not null) item.IsSelected = true;
    }

    void DeleteSetupRow_Click(object sender, RoutedEventArgs e)
    {
        // Delete works on the current selection, which the right-click handler sets to the row
        // under the cursor.
        if (SetupList.SelectedItem is not SetupRow row) return;
        _setupTracker.Delete(row.RowId);
        RefreshSetups();
    }
}
