/*
 * Collects a share count, price and optional target for a manual buy or sell of one ticker,
 * pre-filling from the open lot and the last price. Each edit re-reads the three boxes and updates
 * a cost and profit estimate. Submitting validates the input, stores the parsed values in Shares,
 * Price and Target, and only then raises Submitted, so a handler reads those properties. The two
 * stored card states are passed through unchanged when the user asks to view one.
 */
using System.Windows;
using System.Windows.Controls;
using JalteTo.Core.Trades;

namespace JalteTo.App.Overlays;

/// <summary>
/// Manual buy/sell prompt: shares plus price, pre-filled from the open lot so
/// closing out is one decision.
/// </summary>
public partial class TradePromptOverlay : UserControl
{
    decimal _openShares;
    decimal _openBuyPrice;
    CardState? _buyState;
    CardState? _sellState;

    /// <summary>true = buy handoff, false = sell handoff.</summary>
    public event Action<bool>? Submitted;

    /// <summary>Ask to view one of the two states. The state may be null.</summary>
    public event Action<string, CardState?>? ViewState;
    public event Action? Closed;

    public string Ticker { get; private set; } = "";

    public TradePromptOverlay()
    {
        InitializeComponent();
    }

    public decimal Shares { get; private set; }
    public decimal Price { get; private set; }
    /// <summary>
    /// Null when the target box is empty or unparseable; the value is not checked for sign.
    /// </summary>
    public decimal? Target { get; private set; }

    /// <summary>Show the prompt for a ticker's pair of states.</summary>
    public void Load(string ticker, decimal? last, decimal? target,
                     decimal openShares, decimal openBuyPrice,
                     CardState? buyState, CardState? sellState)
    {
        Ticker = ticker;
        _openShares = openShares;
        _openBuyPrice = openBuyPrice;
        _buyState = buyState;
        _sellState = sellState;

        PromptHeader.Title = "Trade " + ticker;
        TickerLine.Text = openShares > 0m
            ? $"Open {openShares:0.##} shares @ {openBuyPrice:0.00}"
            : "No open lot. Buy first to sell.";

        // Pre-fill from the open lot so closing is a price and a button.
        SharesBox.Text = openShares > 0m ? openShares.ToString("0.##") : "";
        PriceBox.Text = last?.ToString("0.00") ?? "";
        // Without a stored target, the box starts at the last price.
        TargetBox.Text = (target ?? last)?.ToString("0.00") ?? "";

        ErrorLabel.Visibility = Visibility.Collapsed;
        UpdateEstimate();
    }

    private void Fields_Changed(object sender, TextChangedEventArgs e) => UpdateEstimate();

    private void UpdateEstimate()
    {
        if (!TryRead(out var shares, out var price, out _)) { EstimateLabel.Text = "Enter shares and price."; return; }
        var cost = shares * price;
        if (_openShares > 0m && _openBuyPrice > 0m)
        {
            // Profit counts only the shares the open lot covers: with 10 open at 20.00, entering
            // 15 at 22.00 gives cost 330.00 and P/L (22 − 20) × 10 = +20.00. A zero result prints
            // "+0.00".
            var pl = (price - _openBuyPrice) * Math.Min(shares, _openShares);
            EstimateLabel.Text = $"Est. cost {cost:0.00}    Est. P/L {pl:+0.00;-0.00} vs open lot";
        }
        else
        {
            EstimateLabel.Text = $"Est. cost {cost:0.00}";
        }
    }

    private bool TryRead(out decimal shares, out decimal price, out decimal? target)
    {
        shares = 0m;
        price = 0m;
        target = null;
        // First parses in the current culture without group separators, then in the invariant
        // culture: in a culture whose decimal separator is a comma, "2.5" fails the first parse
        // and is read as 2.5 by the second.
        if (!decimal.TryParse(SharesBox.Text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out shares))
            if (!decimal.TryParse(SharesBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out shares))
                return false;
        if (!decimal.TryParse(PriceBox.Text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out price))
            if (!decimal.TryParse(PriceBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out price))
                return false;
        if (decimal.TryParse(TargetBox.Text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.CurrentCulture, out var t)
            || decimal.TryParse(TargetBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out t))
            target = t;
        // Zero or negative shares or price count as unreadable, which blocks both the estimate and
        // submission.
        return shares > 0m && price > 0m;
    }

    private void Buy_Click(object sender, RoutedEventArgs e) => Submit(true);
    private void Sell_Click(object sender, RoutedEventArgs e) => Submit(false);

    private void Submit(bool buying)
    {
        ErrorLabel.Visibility = Visibility.Collapsed;
        if (!TryRead(out var shares, out var price, out var target))
        {
            ErrorLabel.Text = "Enter a positive share count and price.";
            ErrorLabel.Visibility = Visibility.Visible;
            return;
        }
        // Selling needs an open lot; buying has no such check, and the sell count is not capped at
        // the open shares.
        if (!buying && _openShares <= 0m)
        {
            ErrorLabel.Text = "Buy first. There is no open lot to sell.";
            ErrorLabel.Visibility = Visibility.Visible;
            return;
        }
        Shares = shares;
        Price = price;
        Target = target;
        Submitted?.Invoke(buying);
    }

    /// <summary>
    /// Passes the stored state even when it is null; the receiver has to handle a missing state.
    /// </summary>
    private void ViewBuy_Click(object sender, RoutedEventArgs e) => ViewState?.Invoke("Buy state — " + Ticker, _buyState);
    private void ViewSell_Click(object sender, RoutedEventArgs e) => ViewState?.Invoke("Sell state — " + Ticker, _sellState);
    private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();
}
