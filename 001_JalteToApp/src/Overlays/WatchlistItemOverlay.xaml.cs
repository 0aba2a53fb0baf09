using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalteTo.Core.Market;

namespace JalteTo.App.Overlays;

/// <summary>
/// One ticker's watchlists, opened from its card: tick the lists it belongs on and pick its icon.
/// Nothing changes until Save, which moves the ticker in the store and raises Saved; Close drops
/// the edits.
/// </summary>
public partial class WatchlistItemOverlay : UserControl
{
    /// <summary>The icon colours every picker offers (watchlists, setups, cubes, swings).</summary>
    public static readonly string[] Colors =
    [
        "#FFD700", "#F2C94C", "#FF9F43", "#FF6B6B", "#E84393", "#A98BFF", "#6C8CFF", "#2F80ED",
        "#2EE6C5", "#3DDC84", "#7BED9F", "#C8D6E5", "#FFFFFF", "#8B9BB0",
    ];

    private WatchLists _store = new();
    private string _ticker = "";
    private string _glyph = "●";
    private string _color = "#FFD700";
    private readonly IconPickerPopup _picker;
    private readonly List<(WatchList List, CheckBox Box)> _boxes = [];

    public event Action? Saved;
    public event Action? Closed;

    public WatchlistItemOverlay()
    {
        InitializeComponent();
        _picker = new IconPickerPopup(this, ManageSetupsOverlay.SetupGlyphs, Colors);
        _picker.Picked += (g, c) => SetIcon(g, c);
    }

    public void Load(WatchLists store, string ticker)
    {
        _store = store;
        _ticker = ticker;
        TitleText.Text = "$" + ticker + " · watchlists";
        // The icon starts from the one the ticker carries on its first list.
        var icon = store.IconFor(ticker);
        SetIcon(string.IsNullOrWhiteSpace(icon?.Glyph) ? "●" : icon!.Glyph,
            string.IsNullOrWhiteSpace(icon?.Color) ? "#FFD700" : icon!.Color);
        _boxes.Clear();
        ListHost.Children.Clear();
        foreach (var list in store.Lists)
        {
            bool on = list.Items.Any(i => string.Equals(i.Ticker, ticker, StringComparison.OrdinalIgnoreCase));
            var box = new CheckBox
            {
                Content = $"{(string.IsNullOrWhiteSpace(list.Name) ? "(unnamed)" : list.Name)}  ({list.Items.Count}/{WatchLists.MaxItems})",
                IsChecked = on, Margin = new Thickness(0, 0, 0, 6),
            };
            box.SetResourceReference(ForegroundProperty, "Brush.Text");
            _boxes.Add((list, box));
            ListHost.Children.Add(box);
        }
        Status("Tick the lists this ticker belongs on. Save to move it.", ok: true);
    }

    private void SetIcon(string glyph, string color)
    {
        _glyph = glyph;
        _color = color;
        IconPreview.Text = glyph;
        IconPreview.Foreground = IconPickerPopup.Brush(color) ?? Brushes.Gold;
    }

    private void Icon_Click(object sender, RoutedEventArgs e) =>
        _picker.Open(IconButton, "Select Icon — " + _ticker, _glyph, _color);

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Removals go first so a move between two full lists frees its slot before the add.
            foreach (var (list, box) in _boxes.Where(b => b.Box.IsChecked != true))
                _store.RemoveItem(list.Id, _ticker);
            // AddItem on a list that already holds the ticker updates its icon.
            foreach (var (list, box) in _boxes.Where(b => b.Box.IsChecked == true))
                _store.AddItem(list.Id, _ticker, _glyph, _color);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            Status(ex.Message, ok: false);
            return;
        }
        Saved?.Invoke();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();

    private void Status(string text, bool ok)
    {
        StatusLabel.Text = text;
        StatusLabel.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Brush.Muted" : "Brush.Danger");
    }
}
