/*
 * Runs the position list: it binds the book and price sources, builds rows and summary tiles,
 * handles row actions, fits the layout and provides the shared formatting helpers and brushes.
 * Bind supplies the real book and price lookups; until it is called, the defaults give an empty
 * book and no prices. Refresh computes each position's value once, lets PositionQuery filter and
 * sort, groups several open buys of a coin in BuildRows and sums the tiles. Refresh also runs
 * every five seconds while the panel is visible and after each change. _syncing keeps it from
 * running while the constructor fills the filter boxes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.Core.Crypto;
using JalteTo.Core.Trades;

namespace JalteTo.App.Overlays;

/// <summary>
/// The Manual Trades panel: the full position book with sortable columns,
/// search and filters, a calculation preview while adding, and a delete
/// confirmation. All math lives in <see cref="PositionMath"/>; this class is
/// presentation only and does no persistence of its own (the book owns it).
/// </summary>
public partial class TradesOverlay : UserControl
{
    /// <summary>
    /// Raised when the panel's close button is used.
    /// </summary>
    public event Action? Closed;
    /// <summary>
    /// Raised after every add, edit, close or delete that the book accepted.
    /// </summary>
    public event Action? Changed;
    /// <summary>
    /// Carries a title and the captured card; the card can be null when nothing was captured.
    /// </summary>
    public event Action<string, CardState?>? ViewState;

    /// <summary>
    /// Chooses the form title, the save button text and whether saving updates an existing position
    /// or adds a new one.
    /// </summary>
    private enum FormMode
    {
        Add,
        Edit,
        Duplicate,
    }

    /// <summary>
    /// True while the constructor fills the combo boxes, whose selection events would otherwise
    /// call Refresh too early.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Placeholders used until Bind is called: an empty book, no prices and no snapshots.
    /// </summary>
    private PositionBook _book = new();
    private Func<string, decimal?> _lastOf = _ => null;
    /// <summary>
    /// Returns the board's coin price and whether that price is only an estimate.
    /// </summary>
    private Func<string, (decimal? Price, bool Estimate)> _cryptoOf = _ => (null, false);
    private Func<string, CardState?> _capture = _ => null;
    /// <summary>
    /// Ticks every five seconds so live prices reach the list; it runs only while the panel is
    /// visible.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(5) };

    public TradesOverlay()
    {
        // Set before InitializeComponent, since XAML-attached selection handlers can fire while
        // the items are added.
        _syncing = true;
        InitializeComponent();
        // A null Tag means no strategy filter; Refresh reads it as a null nullable enum.
        StrategyFilter.Items.Add(new ComboBoxItem { Content = "All Strategies", Tag = null });
        foreach (var strategy in Strategies.All)
        {
            StrategyFilter.Items.Add(new ComboBoxItem
            {
                Content = Strategies.IsCrypto(strategy) ? "₿ Crypto" : Strategies.Label(strategy),
                Tag = strategy,
            });
        }
        StrategyFilter.SelectedIndex = 0;
        StatusFilter.Items.Add(new ComboBoxItem { Content = "All Status", Tag = null });
        StatusFilter.Items.Add(new ComboBoxItem { Content = "Open", Tag = PositionStatus.Open });
        StatusFilter.Items.Add(new ComboBoxItem { Content = "Closed", Tag = PositionStatus.Closed });
        StatusFilter.SelectedIndex = 0;
        // Each sort option carries its PositionSort in the Tag, and Refresh reads it back from
        // there.
        foreach (var (sort, label) in PositionQuery.Sorts)
        {
            SortBox.Items.Add(new ComboBoxItem { Content = label, Tag = sort });
        }
        SortBox.SelectedIndex = 0;
        BuildKnowledge();
        // Refresh is allowed from here on.
        _syncing = false;
        _tick.Tick += (_, _) => Refresh();
        // Showing starts the timer and refits to the host; hiding stops it.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                _tick.Start();
                FitToHost();
                return;
            }
            _tick.Stop();
        };
        // Follows the host's size changes once the panel is in the tree, then fits right away.
        Loaded += (_, _) =>
        {
            if (Parent is FrameworkElement host)
            {
                host.SizeChanged += (_, _) => FitToHost();
            }
            FitToHost();
        };
    }

    /// <summary>Connects the panel to the position book and the board's
    /// price and snapshot sources.</summary>
    public void Bind(PositionBook book, Func<string, decimal?> lastOf,
        Func<string, CardState?> captureState,
        Func<string, (decimal? Price, bool Estimate)>? cryptoOf = null)
    {
        // Swaps in the real sources and rebuilds the list from them.
        _book = book;
        _lastOf = lastOf;
        _capture = captureState;
        // The crypto source is optional; without it, every coin falls back to its entry price as
        // an estimate.
        _cryptoOf = cryptoOf ?? (_ => (null, false));
        Refresh();
    }

    /// <summary>Opens the add form as Long Crypto for a coin, with its price
    /// filled in when known.</summary>
    public void OpenAddCrypto(string? product, decimal? price)
    {
        // Text that does not normalise to a coin is kept trimmed and upper-cased, and the preview
        // then flags it as not a coin. A non-positive or missing price becomes 0, which ShowForm
        // shows as a blank box.
        ShowForm(
            new Position
            {
                Ticker = CryptoAsset.Normalize(product) ?? (product ?? "").Trim().ToUpperInvariant(),
                Strategy = TradeStrategy.Crypto,
                EntryPrice = price is > 0 ? price.Value : 0m,
                OpenedAt = DateTimeOffset.Now,
            },
            FormMode.Add);
    }

    public void OpenAdd(string? ticker, decimal? price, decimal? target)
    {
        // Pre-fills a long position from a board ticker; a missing price becomes 0 and shows
        // blank.
        ShowForm(
            new Position
            {
                Ticker = (ticker ?? "").Trim().ToUpperInvariant(),
                Strategy = TradeStrategy.Long,
                EntryPrice = price ?? 0m,
                Target = target,
                OpenedAt = DateTimeOffset.Now,
            },
            FormMode.Add);
    }

    /// <summary>Values a position at the board's price; an open coin without
    /// a live price falls back to its entry price, marked as an estimate.</summary>
    private PositionValue ValueOf(Position p)
    {
        // Stocks and options are valued at the board's last price, which may be null.
        if (!Strategies.IsCrypto(p.Strategy))
        {
            return PositionMath.Value(p, _lastOf(p.Ticker));
        }
        // Closed coins are valued without a market price.
        if (!p.IsOpen)
        {
            return PositionMath.Value(p, null);
        }
        // Open coins use the board's price and its estimate flag.
        var (price, estimate) = _cryptoOf(p.Ticker);
        if (price is not > 0)
        {
            // With no positive price, the entry price stands in and the value is flagged as an
            // estimate, so the row shows figures instead of dashes.
            price = p.EntryPrice;
            estimate = true;
        }
        var value = PositionMath.Value(p, price);
        // The record copy sets only the estimate flag and leaves the other values as PositionMath
        // returned them.
        return estimate ? value with { PriceIsEstimate = true } : value;
    }

    /// <summary>
    /// Only open crypto positions are merged; closed buys and other strategies stay on their own
    /// rows.
    /// </summary>
    private static bool IsGroupable(Position p) =>
        p.IsOpen && Strategies.IsCrypto(p.Strategy);

    /// <summary>Display rows in the shown order; with grouping on, several
    /// open buys of one coin become a group row followed by each buy.</summary>
    private List<PositionRow> BuildRows(List<Position> shown,
        Dictionary<string, PositionValue> values, bool group)
    {
        // Tickers are matched case-insensitively, so "btc-usd" and "BTC-USD" form one group.
        var groups = new Dictionary<string, List<Position>>(StringComparer.OrdinalIgnoreCase);
        if (group)
        {
            // Grouping looks only at the filtered positions, so a search can leave a coin with one
            // shown buy and no group.
            foreach (var coin in shown.Where(IsGroupable)
                .GroupBy(p => p.Ticker, StringComparer.OrdinalIgnoreCase))
            {
                // Buys are ordered by opening time, then by number, so the group's first and last
                // entries are the earliest and latest buys.
                var buys = coin.OrderBy(p => p.OpenedAt).ThenBy(p => p.Number).ToList();
                // A lone buy stays an ordinary row.
                if (buys.Count > 1)
                {
                    groups[coin.Key] = buys;
                }
            }
        }
        var rows = new List<PositionRow>();
        // The group is emitted where its first buy appears in the sorted list, and its later buys
        // are skipped there. With shown [BTC #5, ETH #2, BTC #3], the output is the BTC group row,
        // its two buys in opening order, then ETH #2.
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in shown)
        {
            if (IsGroupable(p) && groups.TryGetValue(p.Ticker, out var coinBuys))
            {
                if (added.Add(p.Ticker))
                {
                    // The merged row comes first, followed by each buy marked as a buy line.
                    rows.Add(new PositionRow(coinBuys,
                        coinBuys.Select(b => values[b.Id]).ToList(), this));
                    rows.AddRange(coinBuys.Select(b => new PositionRow(b, values[b.Id], this, true)));
                }
            }
            else
            {
                // Ungrouped positions keep the order PositionQuery gave them.
                rows.Add(new PositionRow(p, values[p.Id], this, false));
            }
        }
        return rows;
    }

    /// <summary>Rebuilds the list and the summary tiles from the book, the
    /// search, the filters and the sort.</summary>
    private void Refresh()
    {
        // Skipped while the constructor is filling the filters.
        if (_syncing)
        {
            return;
        }
        var search = SearchBox.Text.Trim();
        // A null Tag ("All") means no filter.
        var strategy = (StrategyFilter.SelectedItem as ComboBoxItem)?.Tag as TradeStrategy?;
        var status = (StatusFilter.SelectedItem as ComboBoxItem)?.Tag as PositionStatus?;
        // With nothing selected, the default sort is used.
        var sort = (SortBox.SelectedItem as ComboBoxItem)?.Tag is PositionSort chosen
            ? chosen : default;
        // Each position is valued once per refresh, keyed by Id. Sorting, rows and tiles all read
        // the same values, so they stay consistent.
        var values = _book.Positions.ToDictionary(p => p.Id, p => ValueOf(p));
        // The P&L lookup lets the P&L sorts use those values.
        var shown = PositionQuery.Apply(_book.Positions, search, strategy, status, sort,
            p => values[p.Id].Pnl);
        // Crypto presence is checked over the whole book, not the filtered list, so the group
        // checkbox and split tile stay put while filtering.
        var anyCrypto = _book.Positions.Any(p => Strategies.IsCrypto(p.Strategy));
        GroupBuysBox.Visibility = anyCrypto ? Visibility.Visible : Visibility.Collapsed;
        // Rows are rebuilt on each refresh, so the selection is kept by Id. A group row's Id is
        // its "group:" key.
        var keep = (PositionList.SelectedItem as PositionRow)?.Id;
        var rows = BuildRows(shown, values, anyCrypto && GroupBuysBox.IsChecked == true);
        PositionList.ItemsSource = rows;
        if (keep != null)
        {
            PositionList.SelectedItem = rows.FirstOrDefault(r => r.Id == keep);
        }

        // The tiles sum only the shown positions; ShowingLabel says when a filter affects them.
        var sum = PositionQuery.Summarize(shown.Select(p => (p, values[p.Id])));
        SumCount.Text = sum.Total.ToString(CultureInfo.InvariantCulture);
        SumCountSub.Text = sum.Open + " open · " + sum.Closed + " closed";
        SumCost.Text = Money(sum.Cost);
        SumValue.Text = Money(sum.Value);
        SumPnl.Text = SignedMoney(sum.Pnl);
        SumPnl.Foreground = PnlBrush(sum.Pnl);
        // With no percentage, the tile shows a dash and takes the neutral colour.
        SumPct.Text = sum.PnlPct is { } pct ? SignedPct(pct) : "—";
        SumPct.Foreground = PnlBrush(sum.PnlPct ?? 0m);
        SplitTile.Visibility = anyCrypto ? Visibility.Visible : Visibility.Collapsed;
        // The summary grid gets a sixth column for the stocks/crypto split tile.
        SumGrid.Columns = anyCrypto ? 6 : 5;
        if (anyCrypto)
        {
            // Splits the shown positions into non-crypto and crypto halves, each summarised on its
            // own.
            var stocks = PositionQuery.Summarize(shown
                .Where(p => !Strategies.IsCrypto(p.Strategy))
                .Select(p => (p, values[p.Id])));
            var coins = PositionQuery.Summarize(shown
                .Where(p => Strategies.IsCrypto(p.Strategy))
                .Select(p => (p, values[p.Id])));
            SumStocks.Text = WholeMoney(stocks.Value);
            SumCrypto.Text = WholeMoney(coins.Value);
            SplitTile.ToolTip = "Current value of the positions shown\nStocks and options: "
                + Money(stocks.Value) + " (" + stocks.Total + ")\nCrypto: "
                + Money(coins.Value) + " (" + coins.Total + ")";
        }

        // Filtered whenever the search or the filters hide at least one position.
        var filtered = shown.Count != _book.Positions.Count;
        ShowingLabel.Text = filtered
            ? "Showing " + shown.Count + " of " + _book.Positions.Count
                + " · totals reflect the filter"
            : _book.Positions.Count + " positions";
        // The empty panel tells an empty book apart from filters that match nothing.
        EmptyPanel.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        EmptyTitle.Text = _book.Positions.Count == 0
            ? "No positions yet" : "No positions match the filters";
        EmptyHint.Text = _book.Positions.Count == 0
            ? "Click Add Position, or click a ticker on the board, to start tracking."
            : "Clear the search or set the filters back to All.";
        // The placeholder hint and the clear button swap depending on whether there is search
        // text.
        SearchHint.Visibility = search.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchClear.Visibility = search.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Any filter, sort or grouping change rebuilds the whole list.
    /// </summary>
    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        Refresh();
    }

    private void SearchClear_Click(object sender, RoutedEventArgs e)
    {
        // Focus returns to the box after clearing.
        SearchBox.Clear();
        SearchBox.Focus();
    }

    /// <summary>One display row, rebuilt on every refresh: a single position,
    /// a buy inside a coin group, or the merged row of a group.</summary>
    private sealed class PositionRow
    {
        /// <summary>
        /// Builds every display string once at construction; the row is replaced rather than
        /// updated on the next refresh.
        /// </summary>
        public PositionRow(Position p, PositionValue v, TradesOverlay owner, bool asBuy = false)
        {
            Id = p.Id;
            IsOpen = p.IsOpen;
            var crypto = Strategies.IsCrypto(p.Strategy);
            NumberText = p.Number.ToString(CultureInfo.InvariantCulture);
            // Coins show their base symbol; the full product appears in the tooltip.
            Ticker = crypto ? CryptoAsset.Base(p.Ticker) : p.Ticker;
            TickerTip = crypto
                ? CryptoAsset.NameOf(p.Ticker) + " · " + p.Ticker + " · crypto trades 24/7"
                : null;
            CryptoTagVisibility = crypto ? Visibility.Visible : Visibility.Collapsed;
            StrategyText = crypto ? "CRYPTO" : Strategies.Label(p.Strategy);
            BiasArrow = Strategies.Bias(p.Strategy) == MarketBias.Bearish ? "▼" : "▲";
            BiasTip = Strategies.Label(p.Strategy) + " · "
                + (Strategies.Bias(p.Strategy) == MarketBias.Bearish
                    ? "Bearish" : "Bullish") + " bias";
            (BadgeInk, BadgeBack) = p.Strategy switch
            {
                TradeStrategy.Short => (ShortInk, ShortBack),
                TradeStrategy.Put => (PutInk, PutBack),
                _ => (LongInk, LongBack),
            };
            // Only put badges get a border.
            BadgeBorder = p.Strategy == TradeStrategy.Put
                ? new Thickness(1) : new Thickness(0);
            // Options are counted in contracts ("ctr") and shares in "sh"; coins use CoinQty.
            QuantityText = crypto ? CoinQty(p.Quantity)
                : Num(p.Quantity) + (Strategies.IsOption(p.Strategy) ? " ctr" : " sh");
            StrikeText = p.Strike is { } k && Strategies.IsOption(p.Strategy)
                ? Money(k) : "—";
            ExpirationText = p.Expiration is { } e && Strategies.IsOption(p.Strategy)
                ? e.ToString("MMM d, yyyy", CultureInfo.InvariantCulture) : "—";
            ExpirationInk = owner.Res("Brush.Text");
            ExpirationTip = "";
            if (p.Expiration is { } exp && Strategies.IsOption(p.Strategy))
            {
                // Counts calendar days to expiration. Expiring Friday seen on Wednesday gives 2
                // ("2 day(s) left"); a negative count reads "Expired N day(s) ago".
                var daysLeft = exp.DayNumber - DateOnly.FromDateTime(DateTime.Today).DayNumber;
                ExpirationTip = daysLeft >= 0
                    ? (daysLeft == 0 ? "Expires today" : daysLeft + " day(s) left")
                    : "Expired " + -daysLeft + " day(s) ago";
                // Open options within a week of expiration, including ones already expired, are
                // drawn in the danger colour.
                if (p.IsOpen && daysLeft <= 7)
                {
                    ExpirationInk = owner.Res("Brush.Danger");
                }
            }
            // The local Price function picks the coin or dollar format.
            EntryText = Price(p.EntryPrice);
            // The crypto tooltip spells out coins × price + fee = cost, or notes "no fee".
            EntryTip = crypto
                ? CoinQtyFull(p.Quantity) + " " + CryptoAsset.Base(p.Ticker)
                    + " at " + CryptoAsset.Money(p.EntryPrice)
                    + (PositionMath.FeeOf(p) > 0
                        ? " + " + Money(PositionMath.FeeOf(p)) + " fee" : " · no fee")
                    + " = " + Money(v.Cost)
                : null;
            CurrentStyle = FontStyles.Normal;
            // A null current price gives "—" with a hint that the ticker may be missing from the
            // board.
            if (v.CurrentPrice is { } cur)
            {
                CurrentText = Price(cur) + (v.PriceIsEstimate ? " est." : "");
                CurrentStyle = v.PriceIsEstimate ? FontStyles.Italic : FontStyles.Normal;
                // The tooltip explains where the price came from for open coins, puts and stocks.
                // For a closed position it shows the close price and, when known, its date.
                CurrentTip = p.IsOpen
                    ? (crypto
                        ? (v.PriceIsEstimate
                            ? "Estimate: backup or saved price, or the coin isn't on the board (then the entry price is shown). Add it with ＋ Crypto for live Coinbase prices."
                            : "Live Coinbase price (the same as the coin's card)")
                        : p.Strategy == TradeStrategy.Put
                            ? (v.PriceIsEstimate
                                  ? "Estimated from intrinsic value (strike − stock). Enter the option price in Edit for accurate P&L."
                                  : "Option price you entered.")
                                + (owner._lastOf(p.Ticker) is { } under
                                    ? "\nUnderlying stock: " + Money(under) : "")
                            : "Last price")
                    : "Closed at " + Price(cur) + (p.ClosedAt is { } ca
                        ? " on " + (crypto ? WhenText(ca)
                            : ca.ToString("MMM d, yyyy", CultureInfo.InvariantCulture))
                        : "");
            }
            else
            {
                CurrentText = "—";
                CurrentTip = "No price yet (ticker not on the board?)";
            }
            // Values PositionMath leaves null show as dashes.
            MarketText = v.MarketValue is { } mv ? Money(mv) : "—";
            PnlText = v.Pnl is { } pnl ? SignedMoney(pnl) : "—";
            PctText = v.PnlPct is { } pct ? SignedPct(pct) : "—";
            // P&L colour comes from the sign; a missing P&L is muted.
            PnlInk = v.Pnl is { } sign ? owner.PnlBrush(sign) : owner.Res("Brush.Muted");
            BreakEvenText = v.BreakEven is { } be ? Price(be) : "—";
            StatusText = p.IsOpen ? "Open" : "Closed";
            StatusInk = p.IsOpen ? OpenInk : ClosedInk;
            StatusBack = p.IsOpen ? OpenBack : ClosedBack;
            // Open rows show their opening date; closed rows show the realized P&L (0 when
            // missing) and the close date.
            StatusTip = p.IsOpen
                ? "Opened " + Day(p.OpenedAt)
                : "Realized P&L " + SignedMoney(p.RealizedPnl ?? 0m)
                    + (p.ClosedAt is { } closedAt
                        ? " · closed " + Day(closedAt)
                        : "");
            Notes = p.Notes;
            // Closed rows are dimmed.
            RowOpacity = p.IsOpen ? 1.0 : 0.72;
            // Buy lines set only the fields that differ from a single row; the rest keep the
            // values set above.
            if (asBuy)
            {
                // A buy line inside a group: date/time where the ticker goes,
                // no crypto tag, strategy badge or status (the group row
                // carries them).
                Ticker = p.OpenedAt.LocalDateTime.ToString("MMM d h:mm tt",
                    CultureInfo.InvariantCulture);
                TickerTip = "Buy #" + p.Number + " · " + CryptoAsset.NameOf(p.Ticker)
                    + " · bought " + WhenText(p.OpenedAt);
                TickerWeight = FontWeights.Normal;
                TickerInk = BuyInk;
                TickerMargin = new Thickness(16, 0, 0, 0);
                CryptoTagVisibility = Visibility.Collapsed;
                BadgeVisibility = Visibility.Collapsed;
                StatusVisibility = Visibility.Collapsed;
            }

            // Local helpers that capture crypto, so coins get coin-precision money and the full
            // date and time.
            string Price(decimal x) => crypto ? CryptoAsset.Money(x) : Money(x);

            string Day(DateTimeOffset at) => crypto
                ? WhenText(at)
                : at.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>The merged card for several open buys of one coin
        /// (parent row of a group): totals across the lots, the average cost
        /// as the entry; expanding the group shows each buy underneath.</summary>
        public PositionRow(IReadOnlyList<Position> buys, IReadOnlyList<PositionValue> values,
            TradesOverlay owner)
        {
            // BuildRows passes only groups of two or more buys, ordered by opening time, so the
            // first buy and the last buy are the earliest and the latest.
            var first = buys[0];
            var label = CryptoAsset.Base(first.Ticker);
            IsGroup = true;
            // Prefixed so it can be restored as a selection without matching any position's Id in
            // Find.
            Id = "group:" + first.Ticker;
            IsOpen = true;
            NumberText = "";
            Ticker = label;
            GroupNote = "· " + buys.Count + " buys";
            TickerTip = CryptoAsset.NameOf(first.Ticker) + " · " + first.Ticker
                + " · " + buys.Count + " open buys, each listed below (edit or close them there)";
            CryptoTagVisibility = Visibility.Visible;
            StrategyText = "CRYPTO";
            BiasArrow = "▲";
            BiasTip = "Long Crypto · Bullish bias";
            BadgeInk = LongInk;
            BadgeBack = LongBack;
            BadgeBorder = new Thickness(0);
            // The average cost divides total cost, fees included, by total coins. 0.01 costing 600
            // plus 0.02 costing 1,300 gives 1,900 / 0.03 = 63,333.33333333. Zero coins give 0.
            var qty = buys.Sum(b => b.Quantity);
            var cost = values.Sum(v => v.Cost);
            var avg = qty > 0 ? Math.Round(cost / qty, 8, MidpointRounding.AwayFromZero) : 0m;
            QuantityText = CoinQty(qty);
            StrikeText = "—";
            ExpirationText = "—";
            ExpirationInk = owner.Res("Brush.Text");
            ExpirationTip = "";
            EntryText = "avg " + CryptoAsset.Money(avg);
            EntryTip = "Average cost incl. fees: " + Money(cost) + " for " + CoinQtyFull(qty)
                + " " + label;
            // The first buy with a price supplies the current price. With a live price every buy
            // of the coin has the same one; with the entry fallback it is the earliest buy's
            // entry.
            var cur = values.Select(v => v.CurrentPrice).FirstOrDefault(c => c.HasValue);
            // One estimated buy marks the whole group as estimated.
            var est = values.Any(v => v.PriceIsEstimate);
            CurrentStyle = est ? FontStyles.Italic : FontStyles.Normal;
            CurrentText = cur is { } price ? CryptoAsset.Money(price) + (est ? " est." : "") : "—";
            CurrentTip = est ? "Estimate: backup or saved price, or the coin isn't on the board (then the entry price is shown)."
                : "Live Coinbase price (the same as the coin's card)";
            // Missing market values and P&L count as zero in the sums.
            var mv = values.Sum(v => v.MarketValue ?? 0m);
            var pnl = values.Sum(v => v.Pnl ?? 0m);
            MarketText = Money(mv);
            PnlText = SignedMoney(pnl);
            // The percentage is taken on the total cost; a zero cost shows a dash.
            PctText = cost > 0 ? SignedPct(Math.Round(pnl / cost * 100, 2)) : "—";
            PnlInk = owner.PnlBrush(pnl);
            // The group's break-even is the fee-inclusive average cost.
            BreakEvenText = CryptoAsset.Money(avg);
            StatusText = "Open";
            StatusInk = OpenInk;
            StatusBack = OpenBack;
            // Relies on the opening-time order of buys for first and last.
            StatusTip = buys.Count + " open buys · first " + WhenText(first.OpenedAt)
                + " · last " + WhenText(buys[^1].OpenedAt);
            Notes = "";
            RowOpacity = 1d;
            RowBack = GroupBack;
            // Row actions are hidden on the group; each buy line below keeps its own edit and
            // close.
            ActionsVisibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The row's link back to the book; action buttons and Find look the position up by it.
        /// </summary>
        public string Id { get; }
        public bool IsOpen { get; }
        /// <summary>The merged row of a coin group.</summary>
        public bool IsGroup { get; }

        public string NumberText { get; private set; } = "";
        public string Ticker { get; private set; } = "";
        public string? TickerTip { get; private set; }
        public string StrategyText { get; private set; } = "";
        public string BiasArrow { get; private set; } = "";
        public string BiasTip { get; private set; } = "";
        public Brush BadgeInk { get; private set; } = Brushes.Transparent;
        public Brush BadgeBack { get; private set; } = Brushes.Transparent;
        public Thickness BadgeBorder { get; private set; }
        public Visibility BadgeVisibility { get; private set; } = Visibility.Visible;
        public string QuantityText { get; private set; } = "";
        public string StrikeText { get; private set; } = "";
        public string ExpirationText { get; private set; } = "";
        public Brush ExpirationInk { get; private set; } = Brushes.Transparent;
        public string ExpirationTip { get; private set; } = "";
        public string EntryText { get; private set; } = "";
        public string? EntryTip { get; private set; }
        public string CurrentText { get; private set; } = "";
        public FontStyle CurrentStyle { get; private set; } = FontStyles.Normal;
        public string CurrentTip { get; private set; } = "";
        public string MarketText { get; private set; } = "";
        public string PnlText { get; private set; } = "";
        public string PctText { get; private set; } = "";
        public Brush PnlInk { get; private set; } = Brushes.Transparent;
        public string BreakEvenText { get; private set; } = "";
        public string StatusText { get; private set; } = "";
        public Brush StatusInk { get; private set; } = Brushes.Transparent;
        public Brush StatusBack { get; private set; } = Brushes.Transparent;
        public Brush RowBack { get; private set; } = Brushes.Transparent;
        public Thickness TickerMargin { get; private set; }
        public FontWeight TickerWeight { get; private set; } = FontWeights.Bold;
        public Brush TickerInk { get; private set; } = TickerDefaultInk;
        public string StatusTip { get; private set; } = "";
        public Visibility StatusVisibility { get; private set; } = Visibility.Visible;
        public Visibility ActionsVisibility { get; private set; } = Visibility.Visible;
        public Visibility CryptoTagVisibility { get; private set; } = Visibility.Collapsed;
        /// <summary>The "· N buys" suffix on a group row.</summary>
        public string GroupNote { get; private set; } = "";
        public string Notes { get; private set; } = "";
        /// <summary>
        /// Both constructors set this, so the zero default never shows.
        /// </summary>
        public double RowOpacity { get; private set; }
    }

    /// <summary>
    /// Remembers each hidden column's width so it can be restored when the window widens again.
    /// </summary>
    private readonly Dictionary<GridViewColumn, double> _hiddenWidths = new();

    /// <summary>Sizes the card to the host window and hides low-value
    /// columns on narrow windows, restoring them when they fit again.
    /// </summary>
    private void FitToHost()
    {
        // Does nothing before the control is in a host with a real width.
        if (Parent is not FrameworkElement host || host.ActualWidth <= 0)
        {
            return;
        }
        // The card is 40 px narrower than the host, clamped between 760 and 1380: a 1000 px host
        // gives 960, a 700 px host 760 and a 2000 px host 1380.
        MainCard.Width = Math.Max(760, Math.Min(1380, host.ActualWidth - 40));
        // The height gets a floor of 480 so the card never collapses on short windows.
        MainCard.MaxHeight = Math.Max(480, host.ActualHeight - 40);
        // Below 1280 NOTES and BREAK-EVEN step aside; below 1050 also
        // MARKET VALUE and #.
        if (PositionList.View is not GridView gv)
        {
            return;
        }
        // At 1200, NOTES and BREAK-EVEN hide; at 1000, MARKET VALUE and # hide too.
        var narrow = MainCard.Width < 1280;
        var veryNarrow = MainCard.Width < 1050;
        foreach (var col in gv.Columns)
        {
            // Columns are matched by their header text.
            var header = col.Header as string ?? "";
            var hide = (narrow && (header == "NOTES" || header == "BREAK-EVEN"))
                || (veryNarrow && (header == "MARKET VALUE" || header == "#"));
            // A column is hidden only while it still has a width, so the remembered width is never
            // overwritten with 0.
            if (hide && col.Width > 0)
            {
                _hiddenWidths[col] = col.Width;
                col.Width = 0;
            }
            else if (!hide && col.Width == 0
                && _hiddenWidths.Remove(col, out var w))
            {
                col.Width = w;
            }
        }
    }

    /// <summary>The position a row belongs to; the id lives in the tag
    /// because rows are recreated on each refresh.</summary>
    private Position? Find(object? tag)
    {
        // Re-reads the book so actions always get the current position object; an unknown id gives
        // null.
        return tag is string id
            ? _book.Positions.FirstOrDefault(p => p.Id == id)
            : null;
    }

    /// <summary>
    /// The position behind the selected row; a group row's id matches no position, so it gives
    /// null.
    /// </summary>
    private Position? SelectedPosition => Find((PositionList.SelectedItem as PositionRow)?.Id);

    /// <summary>
    /// Row buttons carry the position id in their Tag.
    /// </summary>
    private void RowEdit_Click(object sender, RoutedEventArgs e) =>
        EditPosition(Find((sender as FrameworkElement)?.Tag));

    private void RowDuplicate_Click(object sender, RoutedEventArgs e) =>
        DuplicatePosition(Find((sender as FrameworkElement)?.Tag));

    private void RowClose_Click(object sender, RoutedEventArgs e) =>
        ShowClose(Find((sender as FrameworkElement)?.Tag));

    private void RowDelete_Click(object sender, RoutedEventArgs e) =>
        DeletePosition(Find((sender as FrameworkElement)?.Tag));

    /// <summary>
    /// Context menu items act on the selected row.
    /// </summary>
    private void MenuEdit_Click(object sender, RoutedEventArgs e) => EditPosition(SelectedPosition);
    private void MenuDuplicate_Click(object sender, RoutedEventArgs e) => DuplicatePosition(SelectedPosition);
    private void MenuClose_Click(object sender, RoutedEventArgs e) => ShowClose(SelectedPosition);
    private void MenuDelete_Click(object sender, RoutedEventArgs e) => DeletePosition(SelectedPosition);

    /// <summary>Right-click "View card at entry": raises
    /// <see cref="ViewState"/> with the card captured when the position was
    /// opened.</summary>
    private void MenuEntryState_Click(object sender, RoutedEventArgs e)
    {
        // The entry snapshot may be null; listeners receive it as it is.
        if (SelectedPosition is { } p)
        {
            ViewState?.Invoke("Entry state — #" + p.Number + " " + p.Ticker, p.EntryState);
        }
    }

    /// <summary>
    /// Open positions normally have no exit snapshot yet, so null is passed through here.
    /// </summary>
    private void MenuExitState_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPosition is { } p)
        {
            ViewState?.Invoke("Exit state — #" + p.Number + " " + p.Ticker, p.ExitState);
        }
    }

    /// <summary>
    /// A double-click opens the edit form for the selected row.
    /// </summary>
    private void PositionList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        EditPosition(SelectedPosition);
    }

    /// <summary>
    /// A null position, such as a group row, does nothing.
    /// </summary>
    private void EditPosition(Position? p)
    {
        if (p is not null)
        {
            ShowForm(p, FormMode.Edit);
        }
    }

    /// <summary>Opens the add form pre-filled from a copy of
    /// <paramref name="p"/> (strategy, ticker, entry, contract details...)
    /// with a fresh open date; saving adds a NEW position, so scaling into a
    /// trade is a two-lot position with its own P&L per entry.</summary>
    private void DuplicatePosition(Position? p)
    {
        if (p is null)
        {
            return;
        }
        // The clone gets a fresh opening time and no entry snapshot, so the save's ??= captures
        // the board as it is now.
        var copy = p.CloneAsNew();
        copy.OpenedAt = DateTimeOffset.Now;
        copy.EntryState = null;
        ShowForm(copy, FormMode.Duplicate);
    }

    /// <summary>
    /// Deleting asks for confirmation; closed positions get an extra warning that their realized
    /// P&amp;L will be lost.
    /// </summary>
    private void DeletePosition(Position? p)
    {
        if (p is null)
        {
            return;
        }
        var result = MessageBox.Show(
            "Delete position #" + p.Number + " (" + p.Ticker + " "
            + Strategies.Label(p.Strategy) + ")?\n"
            + (p.IsOpen ? "" : "Its realized P&L will be removed from history. Use Close instead to keep it.\n")
            + "This can't be undone.",
            "Delete position",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        // Anything but OK cancels.
        if (result != MessageBoxResult.OK)
        {
            return;
        }
        // The book removes the position; listeners are told and the list is rebuilt.
        _book.Delete(p.Id);
        Changed?.Invoke();
        Refresh();
    }

    /// <summary>
    /// A blank long position opened now; ShowForm puts focus in the empty ticker box.
    /// </summary>
    private void Add_Click(object sender, RoutedEventArgs e)
    {
        ShowForm(
            new Position
            {
                Strategy = TradeStrategy.Long,
                OpenedAt = DateTimeOffset.Now,
            },
            FormMode.Add);
    }

    /// <summary>
    /// Hides both dialogs before telling the host the panel closed.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        FormLayer.Visibility = Visibility.Collapsed;
        CloseLayer.Visibility = Visibility.Collapsed;
        Closed?.Invoke();
    }

    /// <summary>
    /// The minus sign goes before the dollar sign: -12.5 gives "-$12.50".
    /// </summary>
    internal static string Money(decimal v) =>
        v.ToString("$#,##0.00;-$#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Positive values get a plus and zero shows "$0.00": 5 gives "+$5.00".
    /// </summary>
    internal static string SignedMoney(decimal v) =>
        v.ToString("+$#,##0.00;-$#,##0.00;$0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// The same sign rule for percentages: 3.456 gives "+3.46%".
    /// </summary>
    internal static string SignedPct(decimal v) =>
        v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Up to four decimals with separators: 1234.5 gives "1,234.5".
    /// </summary>
    internal static string Num(decimal v) =>
        v.ToString("#,##0.####", CultureInfo.InvariantCulture);

    /// Whole-dollar amounts (crypto market value), with grouping.
    internal static string WholeMoney(decimal v) =>
        v.ToString("$#,##0;-$#,##0", CultureInfo.InvariantCulture);

    /// <summary>Coin quantity at full size: ≥ 1 rounds to 5 decimals with
    /// separators, smaller grows digits so fractions stay readable.</summary>
    internal static string CoinQty(decimal v) =>
        v.ToString(Math.Abs(v) >= 1 ? "#,##0.#####" : "0.########",
            CultureInfo.InvariantCulture);

    /// <summary>Full 8-decimal coin amount with separators (editable fields
    /// strip them so it round-trips through the number parser).</summary>
    internal static string CoinQtyFull(decimal v) =>
        v.ToString("#,##0.########", CultureInfo.InvariantCulture);

    /// <summary>Local date + time of a crypto buy/close (e.g. "May 16, 2026
    /// 8:14 PM").</summary>
    internal static string WhenText(DateTimeOffset at) =>
        at.LocalDateTime.ToString("MMM d, yyyy h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>
    /// A missing or non-brush resource falls back to gray instead of throwing.
    /// </summary>
    internal Brush Res(string key) =>
        TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>
    /// Zero uses the regular text brush, so break-even figures carry neither colour.
    /// </summary>
    internal Brush PnlBrush(decimal v) =>
        v > 0 ? (Brush)PnlUp : v < 0 ? PnlDown : Res("Brush.Text");

    /// <summary>
    /// Static brushes shared by every instance and every row; Hex freezes each one.
    /// </summary>
    private static readonly Brush SegOnBack = Hex("#123A36");
    private static readonly Brush SegOnInk = Hex("#2EE6C5");
    private static readonly Brush CryptoOnBack = Hex("#16233F");
    private static readonly Brush CryptoOnInk = Hex("#CFE0FF");
    private static readonly Brush LiveInk = Hex("#5FE0A0");
    private static readonly Brush EstInk = Hex("#F2C94C");
    private static readonly Brush CalcInk = Hex("#2EE6C5");
    private static readonly Brush PnlUp = Hex("#3DDC84");
    private static readonly Brush PnlDown = Hex("#FF6666");
    private static readonly Brush LongInk = Hex("#5FE0A0");
    private static readonly Brush LongBack = Hex("#123A2A");
    private static readonly Brush ShortInk = Hex("#FF8A8A");
    private static readonly Brush ShortBack = Hex("#3A1A1C");
    private static readonly Brush PutInk = Hex("#B48CFF");
    private static readonly Brush PutBack = Hex("#2A2142");
    private static readonly Brush OpenBack = Hex("#0F3A35");
    private static readonly Brush ClosedBack = Hex("#1C252D");
    private static readonly Brush OpenInk = Hex("#2EE6C5");
    private static readonly Brush ClosedInk = Hex("#C9D6E2");
    private static readonly Brush GroupBack = Hex("#0F161C");
    private static readonly Brush BuyInk = Hex("#C9D6E2");
    private static readonly Brush TickerDefaultInk = Hex("#E8EEF5");

    /// <summary>
    /// Parses a hex colour into a solid brush.
    /// </summary>
    private static Brush Hex(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        // Frozen brushes cannot be changed, and WPF lets them be shared across elements and
        // threads.
        brush.Freeze();
        return brush;
    }
}
