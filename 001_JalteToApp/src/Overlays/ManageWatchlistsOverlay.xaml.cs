/*
 * Edits a WatchLists store in place. Load hands over the store and the full ticker set, and picks
 * which list to edit first. Every edit goes to the store and is followed by RenderLists and
 * ShowCurrent, which throw away and rebuild the list pane and the editor from scratch. _currentId
 * tracks the list being edited, which is kept apart from the store's SelectedId, the list shown on
 * the dashboard. One icon picker popup is shared: each opener stores a callback in _onPicked just
 * before opening it. Save and Close only raise events, and whoever handles them decides what
 * happens to the store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using JalteTo.Core.Market;

namespace JalteTo.App.Overlays;

/// <summary>
/// Manage Watchlists. One pane, one action per step: new list, rename,
/// delete, pick an icon, add tickers. A new list becomes the one being
/// edited without changing which list is on the dashboard.
/// </summary>
public partial class ManageWatchlistsOverlay : UserControl
{
    /// <summary>
    /// Starts empty and is replaced by Load, so every edit below goes to the store the caller
    /// passed in.
    /// </summary>
    private WatchLists _store = new();
    private IReadOnlyList<string> _all = Array.Empty<string>();
    /// <summary>
    /// Id of the list being edited, always compared ignoring case; it is null when there are no
    /// lists.
    /// </summary>
    private string _currentId;
    /// <summary>
    /// Set while ShowCurrent writes NameBox.Text, so that loading a list's name doesn't fire
    /// NameBox_Changed and write the name back.
    /// </summary>
    private bool _syncing;

    // The Select Icon flow: this panel has no 'current ticker', so the
    // picker hands its pick to whichever action armed it — repainting the
    // preview for a new ticker, or updating the one being clicked.
    private string _glyph = "●";
    private string _color = "#FFD700";
    private readonly IconPickerPopup _picker;
    /// <summary>
    /// Only the most recent opener's callback is kept, so a pick applies to whichever action opened
    /// the picker last.
    /// </summary>
    private Action<string, string> _onPicked;
    private const string DefaultGlyph = "●";
    private const string DefaultColor = "#FFD700";

    public event Action Saved;
    public event Action Closed;

    public ManageWatchlistsOverlay()
    {
        InitializeComponent();
        _picker = new IconPickerPopup(this, ManageSetupsOverlay.SetupGlyphs, WatchlistItemOverlay.Colors);
        // The lambda reads _onPicked when the pick happens, not when it subscribes, so re-arming
        // works; a pick with nothing armed is ignored.
        _picker.Picked += (glyph, color) => _onPicked?.Invoke(glyph, color);
    }

    public void Load(WatchLists store, IReadOnlyList<string> allTickers)
    {
        _store = store;
        _all = allTickers;
        // Editing starts on the dashboard's list, then on the first list; with an empty store it
        // is null and the editor is disabled.
        _currentId = store.Selected?.Id ?? store.Lists.FirstOrDefault()?.Id;
        SetNewIcon(DefaultGlyph, DefaultColor);

        Status("Pick an icon, type a ticker and Add. Save when you're done.", ok: true);
        RenderLists();
        ShowCurrent();
    }

    /// <summary>The list the pane is editing right now.</summary>
    private WatchList Current => _store.Lists.FirstOrDefault(
        l => string.Equals(l.Id, _currentId, StringComparison.OrdinalIgnoreCase));

    // -------------------------------------------------------------- list pane

    private void RenderLists()
    {
        // Rows capture their list and flags when built, so refreshing highlights, counts and the
        // ON BOARD tag means rebuilding every row.
        ListHost.Children.Clear();

        foreach (var list in _store.Lists)
            ListHost.Children.Add(ListRow(list));

        if (_store.Lists.Count == 0)
            ListHost.Children.Add(new TextBlock
            {
                Text = "No lists yet. Click New list.",
                FontSize = 12,
                Margin = new Thickness(4, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Res("Brush.Muted"),
            });

        // At 10 lists New is disabled here; New_Click still catches a refusal from the store.
        CountLabel.Text = $"{_store.Lists.Count} / 10";
        NewButton.IsEnabled = _store.Lists.Count < 10;
    }

    /// <summary>
    /// One list: a preview of its icons, its name, and an ON BOARD tag if
    /// it's the one on the dashboard. Clicking the row makes it the one being
    /// edited.
    /// </summary>
    private Border ListRow(WatchList list)
    {
        // Both flags are worked out once when the row is built; a list can be both edited and on
        // board.
        bool editing = string.Equals(list.Id, _currentId, StringComparison.OrdinalIgnoreCase);
        bool onBoard = string.Equals(list.Id, _store.SelectedId, StringComparison.OrdinalIgnoreCase);

        // The first eight icons, each in the emoji font.
        var icons = new TextBlock { FontFamily = EmojiFont, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
        // Of a 10-item list only 8 icons show; a null glyph shows the dot, and a colour Brush
        // can't parse shows gold.
        foreach (var item in list.Items.Take(8))
            icons.Inlines.Add(new Run($"{item.Glyph ?? DefaultGlyph} ")
            {
                Foreground = IconPickerPopup.Brush(item.Color) ?? Brushes.Gold,
            });
        if (list.Items.Count == 0)
            icons.Inlines.Add(new Run("empty") { Foreground = Res("Brush.Muted"), FontFamily = new FontFamily("Segoe UI") });

        var names = new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(list.Name) ? "(unnamed)" : list.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Res("Brush.Text"),
        };

        var count = new TextBlock
        {
            Text = $"{list.Items.Count}/10",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
            Foreground = Res("Brush.Muted"),
        };

        // Only one of these can say ON BOARD: the dashboard shows one board.
        var head = new DockPanel();
        // Docked-right children line up from the right edge in the order they are added: the count
        // goes furthest right, ON BOARD sits left of it, and names, added last, fills what is
        // left.
        DockPanel.SetDock(count, Dock.Right);
        head.Children.Add(count);
        if (onBoard)
        {
            var board = new TextBlock
            {
                Text = "ON BOARD",
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Res("Brush.Accent"),
                ToolTip = "This list is selected on the dashboard",
            };
            DockPanel.SetDock(board, Dock.Right);
            head.Children.Add(board);
        }
        head.Children.Add(names);

        var pill = new Border
        {
            Child = icons,
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 1, 6, 2),
            Margin = new Thickness(0, 4, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // SetResourceReference follows later changes to the resource, unlike Res, which looks the
        // brush up once.
        pill.SetResourceReference(Border.BackgroundProperty, "Brush.TickerCard");

        var body = new StackPanel { Children = { head, pill } };

        var row = new Border
        {
            Child = body,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7, 10, 7),
            Margin = new Thickness(0, 0, 0, 4),
            Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1),
            BorderBrush = editing ? Hex("#2A6B62") : Brushes.Transparent,
            Background = editing ? Hex("#0F2522") : Brushes.Transparent,
        };
        // Hover checks _currentId when the event fires, so the edited row keeps its highlight
        // instead of being reset to transparent.
        row.MouseEnter += (_, _) => { if (!string.Equals(list.Id, _currentId, StringComparison.OrdinalIgnoreCase)) row.Background = Hex("#101A20"); };
        row.MouseLeave += (_, _) => { if (!string.Equals(list.Id, _currentId, StringComparison.OrdinalIgnoreCase)) row.Background = Brushes.Transparent; };
        row.MouseLeftButtonUp += (_, _) =>
        {
            // Clicking a row changes only the list being edited, never the store's SelectedId.
            _currentId = list.Id;
            RenderLists();
            ShowCurrent();
        };

        return row;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // SelectedId is saved and put back around AddList, so a new list never becomes the
            // dashboard's list, whatever AddList does with the selection.
            var previous = _store.SelectedId;
            // The default name comes from the count: with 3 lists the new one is "List 4".
            var list = _store.AddList("List " + (_store.Lists.Count + 1));
            _store.SelectedId = previous;
            _currentId = list.Id;

            RenderLists();
            ShowCurrent();
            // Focusing and selecting all lets the first keystroke replace the default name.
            NameBox.Focus();
            NameBox.SelectAll();
            Status($"Added \"{list.Name}\". Give it a name and add tickers.", ok: true);
        }
        catch (InvalidOperationException ex)
        {
            // The store's refusal message, for example when it won't take another list, is shown
            // as an error.
            Status(ex.Message, ok: false);
        }
    }

    private void DeleteList_Click(object sender, RoutedEventArgs e)
    {
        var list = Current;
        if (list == null) return;

        if (MessageBox.Show(
                $"Delete the watchlist \"{list.Name}\" and its {list.Items.Count} ticker(s)?",
                "Watchlists",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        // After a delete, editing moves to the first remaining list, or to none; what happens to
        // SelectedId is up to the store.
        _store.RemoveList(list.Id);
        _currentId = _store.Lists.FirstOrDefault()?.Id;

        RenderLists();
        ShowCurrent();
        // Nothing is written out here; the caller's Saved handler does that.
        Status($"Deleted \"{list.Name}\". Save to keep the change.", ok: true);
    }

    // -------------------------------------------------------------- editor

    private void ShowCurrent()
    {
        var list = Current;
        // With no list, every editor control is disabled at once.
        EditorPanel.IsEnabled = list != null;

        _syncing = true;
        NameBox.Text = list?.Name ?? "";
        _syncing = false;

        // Chips and combo entries are rebuilt from scratch each time, so the closures in Chip
        // always refer to the current list.
        ItemHost.Children.Clear();
        TickerCombo.Items.Clear();

        if (list == null)
        {
            TickersTitle.Text = "TICKERS";
            EmptyLabel.Text = "Create a list on the left to start.";
            EmptyLabel.Visibility = Visibility.Visible;
            return;
        }

        foreach (var item in list.Items)
            ItemHost.Children.Add(Chip(list, item));

        TickersTitle.Text = $"TICKERS ({list.Items.Count} / 10)";
        EmptyLabel.Text = "No tickers yet. Pick an icon, choose a ticker above and click Add.";
        EmptyLabel.Visibility = list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The combo offers every known ticker not already on the list, sorted ignoring case: with
        // msft, AAPL and IBM known and AAPL on the list, it shows IBM, then msft.
        foreach (var ticker in _all.OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
            if (list.Items.All(i => !string.Equals(i.Ticker, ticker, StringComparison.OrdinalIgnoreCase)))
                TickerCombo.Items.Add(ticker);
    }

    /// <summary>
    /// One ticker: its icon, its symbol and a close X. Click elsewhere to
    /// change the icon; ✖ to remove.
    /// </summary>
    private Border Chip(WatchList list, WatchListItem item)
    {
        // A blank or whitespace glyph also falls back to the dot.
        var glyph = string.IsNullOrWhiteSpace(item.Glyph) ? DefaultGlyph : item.Glyph;

        var face = new StackPanel { Orientation = Orientation.Horizontal };
        var icon = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = EmojiFont,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = IconPickerPopup.Brush(item.Color) ?? Brushes.Gold,
            },
        };
        icon.SetResourceReference(Border.BackgroundProperty, "Brush.TickerCard");
        var name = new TextBlock
        {
            Text = item.Ticker,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res("Brush.Text"),
        };
        var remove = new Button
        {
            Content = new TextBlock { Text = "\uE711", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 9 },
            Width = 20,
            Height = 20,
            Margin = new Thickness(6, 0, 0, 0),
            Padding = new Thickness(0),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Res("Brush.Muted"),
            ToolTip = "Remove " + item.Ticker,
            Template = RoundTemplate(),
        };
        // Uses the list id and ticker captured when the chip was built, then rebuilds both panes,
        // because this chip itself goes away.
        remove.Click += (_, e) =>
        {
            e.Handled = true;
            _store.RemoveItem(list.Id, item.Ticker);
            RenderLists();
            ShowCurrent();
            Status($"Removed {item.Ticker}.", ok: true);
        };

        face.Children.Add(icon);
        face.Children.Add(name);
        face.Children.Add(remove);

        var chip = new Border
        {
            Child = face,
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(4, 4, 6, 4),
            Margin = new Thickness(0, 0, 8, 8),
            Cursor = Cursors.Hand,
            Background = Hex("#111A1F"),
            BorderBrush = Hex("#223039"),
            BorderThickness = new Thickness(1),
            ToolTip = "Click to change the icon for " + item.Ticker,
        };
        chip.MouseEnter += (_, _) => chip.BorderBrush = Hex("#2A6B62");
        chip.MouseLeave += (_, _) => chip.BorderBrush = Hex("#223039");
        chip.MouseLeftButtonUp += (_, e) =>
        {
            // The remove X lives in this chip; its clicks must not open the picker.
            if (IsInside(e.OriginalSource as DependencyObject, remove)) return;

            // The update goes through AddItem with the chip's own ticker and the picked glyph and
            // colour, then rebuilds so the chip and the row preview both show it.
            _onPicked = (g, c) =>
            {
                _store.AddItem(list.Id, item.Ticker, g, c);
                RenderLists();
                ShowCurrent();
                Status($"Updated the icon for {item.Ticker}.", ok: true);
            };
            // The picker opens at the chip, starting from the item's current glyph and colour.
            _picker.Open(chip, "Select Icon — " + item.Ticker, item.Glyph, item.Color);
        };

        return chip;
    }

    private static bool IsInside(DependencyObject node, DependencyObject container)
    {
        // Walks up from the clicked element, taking the visual parent or else the logical parent,
        // and returns true on reaching container; a click on the text inside the remove button
        // reaches remove and returns true.
        for (; node != null; node = VisualTreeHelper.GetParent(node)
                                     ?? LogicalTreeHelper.GetParent(node))
            if (ReferenceEquals(node, container)) return true;
        return false;
    }

    private void NameBox_Changed(object sender, TextChangedEventArgs e)
    {
        // A blank box is ignored, so clearing the name while typing keeps the old name until new
        // text arrives.
        if (_syncing || Current is not { } list || string.IsNullOrWhiteSpace(NameBox.Text)) return;

        // Only the list pane is rebuilt; calling ShowCurrent here would reset NameBox while the
        // user is typing in it.
        list.Name = NameBox.Text.Trim();
        RenderLists();
    }

    private void SelectIcon_Click(object sender, RoutedEventArgs e)
    {
        // This pick only sets the icon for tickers added next; existing chips are left alone.
        _onPicked = (g, c) =>
        {
            SetNewIcon(g, c);
            Status($"New tickers get {g}. Type a ticker and click Add.", ok: true);
        };
        _picker.Open(SelectIconButton, "Select Icon — next ticker", _glyph, _color);
    }

    private void SetNewIcon(string glyph, string color)
    {
        _glyph = glyph;
        _color = color;
        NewIconPreview.Text = glyph;
        // A colour that IconPickerPopup.Brush can't turn into a brush falls back to gold, the same
        // as in rows and chips.
        NewIconPreview.Foreground = IconPickerPopup.Brush(color) ?? Brushes.Gold;
    }

    private void TickerCombo_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter adds the ticker and is marked handled, so the key goes no further.
        if (e.Key == Key.Enter)
        {
            AddTicker();
            e.Handled = true;
        }
    }

    private void AddTicker_Click(object sender, RoutedEventArgs e) => AddTicker();

    /// <summary>
    /// Add the ticker typed in the box to the list being edited, with the
    /// selected icon.
    /// </summary>
    private void AddTicker()
    {
        if (Current is not { } list)
        {
            Status("Create a list first.", ok: false);
            return;
        }

        // Trimmed and upper-cased before validation: " aapl " becomes "AAPL", and Normalize then
        // returns the form that is stored, or null to reject it.
        var ticker = (TickerCombo.Text ?? "").Trim().ToUpperInvariant();
        if (ticker.Length == 0) return;
        if (BoardTickers.Normalize(ticker) is not string normalized)
        {
            Status($"\"{ticker}\" isn't a valid ticker.", ok: false);
            return;
        }
        ticker = normalized;

        // Checked here, ignoring case, so a duplicate gets a pointer to its chip instead of
        // whatever the store would do with it.
        if (list.Items.Any(i => string.Equals(i.Ticker, ticker, StringComparison.OrdinalIgnoreCase)))
        {
            Status(ticker + " is already on this list. Click it to change its icon.", ok: false);
            return;
        }

        // The box is cleared only after AddItem succeeds, so rejected input stays in it to be
        // corrected.
        try
        {
            _store.AddItem(list.Id, ticker, _glyph, _color);
            TickerCombo.Text = "";
            RenderLists();
            ShowCurrent();
            Status($"Added {ticker}.", ok: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            // The store's message for an invalid ticker or a full list is shown as an error.
            Status(ex.Message, ok: false);
        }
    }

    // -------------------------------------------------------------- actions

    private void Save_Click(object sender, RoutedEventArgs e) => Saved?.Invoke();

    /// <summary>
    /// The overlay doesn't hide itself; the Closed handler decides.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();

    private void Status(string text, bool ok)
    {
        StatusLabel.Text = text;
        // Success messages use the muted brush and failures use the danger brush.
        StatusLabel.Foreground = Res(ok ? "Brush.Muted" : "Brush.Danger");
    }

    /// <summary>
    /// Looks the brush up once, at call time, and falls back to gray when the key is missing or
    /// isn't a Brush.
    /// </summary>
    private Brush Res(string key) => TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>
    /// An emoji face for icon runs, falling back to Segoe UI Symbol and
    /// Segoe UI.
    /// </summary>
    private static readonly FontFamily EmojiFont =
        new("Segoe UI Emoji, Segoe UI Symbol, Segoe UI");

    /// <summary>
    /// Builds a new brush on every call from a colour string such as "#2A6B62".
    /// </summary>
    private static Brush Hex(string hex) =>
        new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Keeps the RGB of a solid brush and swaps in the given alpha, using teal when the brush isn't
    /// a SolidColorBrush; the result is frozen.
    /// </summary>
    private static Brush Soft(Brush brush, byte alpha)
    {
        var c = (brush as SolidColorBrush)?.Color ?? Colors.Teal;
        var b = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// A button whose hit area is its visible rounded shape: the template
    /// paints the control's background, so a see-through button responds
    /// over its whole area, with a faint grey on hover.
    /// </summary>
    private static ControlTemplate RoundTemplate()
    {
        // Named "bd" so the hover trigger's setter can target this Border by name.
        var bd = new FrameworkElementFactory(typeof(Border)) { Name = "bd" };
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(content);

        var template = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // While the mouse is over the button this setter overrides the template-bound background,
        // and the bound value comes back when the mouse leaves.
        hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x22, 0x80, 0x80, 0x80)), "bd"));
        template.Triggers.Add(hover);

        // Each call builds a fresh template, so every remove button gets its own.
        return template;
    }
}
