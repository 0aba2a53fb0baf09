using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalteTo.Core.Crypto;
using JalteTo.Core.License;
using JalteTo.Core.Market;

namespace JalteTo.App.Overlays;

/// <summary>
/// Board Tickers: which sources feed the board (the pipeline file and each watchlist), tickers
/// added or removed by hand, tickers added into a watchlist, and the crypto coins. Everything is
/// a draft until Save, which raises Saved with the board edits; the caller saves the lists when
/// <see cref="ListsChanged"/> and crypto.json from <see cref="CryptoDraft"/> when
/// <see cref="CryptoChanged"/>. The plan's cap is shown against the board as edited.
/// </summary>
public partial class ManageTickersOverlay : UserControl
{
    private IReadOnlyList<BoardSource> _sources = [];
    private BoardTickers _edits = new();
    private TickerPlan _plan = TickerPlan.Demo;
    private WatchLists _lists = new();
    private HttpClient? _http;
    private string? _fmpKey;
    private CryptoSettings _crypto = new();
    private readonly List<(string ListId, string Ticker)> _listAdds = [];
    private bool _loading;

    public event Action? Closed;
    public event Action<BoardTickers>? Saved;

    public bool ListsChanged => _listAdds.Count > 0;
    public bool CryptoChanged { get; private set; }
    public CryptoSettings? CryptoDraft { get; private set; }

    public ManageTickersOverlay()
    {
        InitializeComponent();
    }

    public void Load(IReadOnlyList<BoardSource> sources, string? activeFile, BoardTickers edits, TickerPlan plan,
        WatchLists lists, HttpClient http, string? fmpKey, CryptoSettings? crypto, string? dataRoot)
    {
        _loading = true;
        _sources = sources;
        _edits = edits.Clone();
        _plan = plan;
        _lists = lists;
        _http = http;
        _fmpKey = fmpKey;
        _crypto = crypto ?? (string.IsNullOrWhiteSpace(dataRoot) ? new CryptoSettings() : CryptoSettings.Load(dataRoot));
        _listAdds.Clear();
        CryptoChanged = false;
        CryptoDraft = null;

        SourceHost.Children.Clear();
        foreach (var source in sources)
        {
            var box = new CheckBox
            {
                IsChecked = _edits.IsEnabled(source.Key), Margin = new Thickness(0, 0, 0, 6),
                Content = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Text = $"{source.Glyph} {source.Name} ({source.Tickers.Count})\n{source.Detail}",
                },
                ToolTip = source.IsPipeline && !string.IsNullOrWhiteSpace(activeFile) ? activeFile : null,
            };
            box.SetResourceReference(ForegroundProperty, "Brush.Text");
            box.Click += (_, _) => { _edits.SetEnabled(source.Key, box.IsChecked == true); Render(); };
            SourceHost.Children.Add(box);
        }
        if (sources.Count == 0)
            SourceHost.Children.Add(new TextBlock { Text = "No pipeline file or watchlists yet.", TextWrapping = TextWrapping.Wrap });

        TargetCombo.Items.Clear();
        TargetCombo.Items.Add(new ComboBoxItem { Content = "to the board", Tag = null });
        foreach (var list in lists.Lists)
            TargetCombo.Items.Add(new ComboBoxItem { Content = "to " + list.Name, Tag = list.Id });
        TargetCombo.SelectedIndex = 0;

        CryptoOnBox.IsChecked = _crypto.Enabled;
        CoinsBox.Text = string.Join(", ", _crypto.Coins);
        AddBox.Text = "";
        Status("Tick the sources to show, add or remove tickers, then Save.", ok: true);
        _loading = false;
        Render();
    }

    private List<string> Union() => _edits.SourceUnion(_sources);

    private void Render()
    {
        var board = _edits.Build(_sources);
        CountLabel.Text = $"{board.Count} on the board · {_plan.Name} shows {_plan.MaxTickers}";
        var over = BoardTickers.OverCap(board, _plan.MaxTickers);
        CapText.Text = over.Count == 0 ? "" : $"{_plan.OverCapMessage()}. Not shown: {string.Join(", ", over)}";
        BoardList.Items.Clear();
        foreach (var ticker in board)
        {
            var tag = _edits.TagFor(ticker, _sources);
            BoardList.Items.Add(new ListBoxItem
            {
                Tag = ticker,
                Content = $"{ticker}   {tag?.Glyph}",
                ToolTip = tag?.Tooltip,
                Opacity = over.Contains(ticker) ? 0.5 : 1.0,
            });
        }
    }

    private void AddBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Add();
    }

    private void Add_Click(object sender, RoutedEventArgs e) => Add();

    private async void Add()
    {
        var (valid, rejected) = BoardTickers.ParseMany(AddBox.Text);
        if (valid.Count == 0)
        {
            Status(rejected.Count > 0 ? $"Not a ticker: {string.Join(", ", rejected)}" : "Type a ticker first.", ok: false);
            return;
        }
        var listId = (TargetCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        if (listId is null)
        {
            var union = Union();
            foreach (var t in valid) _edits.Add(t, union);
        }
        else
        {
            // Watchlist adds wait for Save, so Close leaves the lists as they were.
            var list = _lists.Lists.First(l => l.Id == listId);
            var room = WatchLists.MaxItems - list.Items.Count - _listAdds.Count(a => a.ListId == listId);
            foreach (var t in valid.Where(t => list.Items.All(i => !string.Equals(i.Ticker, t, StringComparison.OrdinalIgnoreCase))).Take(Math.Max(room, 0)))
                _listAdds.Add((listId, t));
        }
        AddBox.Text = "";
        Render();
        Status($"Added {string.Join(", ", valid)}." + (rejected.Count > 0 ? $" Skipped {string.Join(", ", rejected)}." : ""), ok: true);

        // With an FMP key, tickers FMP has no price for are pointed out (they stay added).
        if (_http is null || string.IsNullOrWhiteSpace(_fmpKey)) return;
        try
        {
            var quotes = await new FmpMarketQuoteClient(_http).FetchTickersAsync(_fmpKey, valid);
            var unknown = valid.Where(t => !quotes.ContainsKey(t)).ToList();
            if (unknown.Count > 0 && quotes.Count > 0)
                Status($"FMP has no price for {string.Join(", ", unknown)}. Check the symbol.", ok: false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        var picked = BoardList.SelectedItems.OfType<ListBoxItem>().Select(i => (string)i.Tag).ToList();
        if (picked.Count == 0) return;
        var union = Union();
        foreach (var t in picked) _edits.Remove(t, union);
        Render();
        Status($"Removed {string.Join(", ", picked)}.", ok: true);
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        _edits.Reset();
        _listAdds.Clear();
        Render();
        Status("Hand edits cleared. Save to keep it.", ok: true);
    }

    private void Crypto_Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        CryptoChanged = true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            foreach (var (listId, ticker) in _listAdds)
                _lists.AddItem(listId, ticker, "●", "#FFD700");
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            Status(ex.Message, ok: false);
            return;
        }
        CryptoDraft = CryptoChanged
            ? new CryptoSettings
            {
                Enabled = CryptoOnBox.IsChecked == true,
                Coins = CoinsBox.Text.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            }
            : null;
        Saved?.Invoke(_edits);
        _listAdds.Clear();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();

    private void Status(string text, bool ok)
    {
        StatusLabel.Text = text;
        StatusLabel.SetResourceReference(TextBlock.ForegroundProperty, ok ? "Brush.Muted" : "Brush.Danger");
    }
}
