/*
 * Parses and validates crypto buy and close times, and drives the add/edit/duplicate form, the
 * close panel and the knowledge section. ShowForm fills the fields while _formLoading is set, then
 * ApplyStrategyUi picks the visible fields and calls UpdatePreview, which runs again on every
 * edit. FormSave_Click writes the fields into _formBase, passes it to the book's Update or Add,
 * and then raises Changed and calls Refresh. ShowClose stores the target in _closing, and
 * CloseConfirm_Click passes the price, the moment and an exit snapshot to the book's Close. The
 * form state is shared across calls in _formMode, _formBase, _formStrategy and _cryptoByAmount,
 * and the close state in _closing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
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
    // ---- crypto field parsing (shared by the form preview and save) -------

    private static readonly string[] TimeFormats =
    [
        "h:mm tt", "h:mmtt", "hh:mm tt", "hh:mmtt", "h tt", "htt", "h:mm:ss tt",
        "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss",
    ];

    /// <summary>"8:14 PM" / "8:14PM" / "20:14" / "8pm", with or without
    /// seconds; null if it isn't a time.</summary>
    private static TimeSpan? ParseTime(string? text)
    {
        // Null becomes empty, and upper-casing plus the dotted forms turns "8:14 p.m." into "8:14
        // PM", which the invariant tt specifier accepts.
        var t = (text ?? "").Trim().ToUpperInvariant().Replace("A.M.", "AM")
            .Replace("P.M.", "PM");
        // Empty text is rejected before parsing. Only the time of day is kept, and the date part
        // that parsing fills in is dropped. "8pm" becomes "8PM" and matches "htt"; "20:14" matches
        // a 24-hour pattern.
        return t.Length > 0 && DateTime.TryParseExact(t, TimeFormats,
            CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces,
            out var time)
            ? time.TimeOfDay
            : null;
    }

    /// <summary>A crypto date+time as an absolute moment in LOCAL time
    /// (crypto trades 24/7; the blank time means right now today, midnight
    /// for past days). Throws Argument errors for the form to show.</summary>
    private static DateTimeOffset CryptoWhen(DateTime? date, string? timeText,
        string what)
    {
        // A missing date means today, and .Date drops any time of day the picker may carry.
        var day = (date ?? DateTime.Today).Date;
        TimeSpan when;
        // A typed time has to parse; unreadable text throws instead of falling back to now.
        if (!string.IsNullOrWhiteSpace(timeText))
        {
            // The message uses the caller's word, so "bought" gives "Enter the bought time like
            // 2:14 PM or 14:14."
            var time = ParseTime(timeText) ?? throw new ArgumentException(
                "Enter the " + what + " time like 2:14 PM or 14:14.");
            when = time;
        }
        else
        {
            // A blank time on today means the current clock time, and on an earlier day it means
            // midnight. A future day also gets midnight, so the future check below still rejects
            // it.
            when = day == DateTime.Today ? DateTime.Now.TimeOfDay : TimeSpan.Zero;
        }
        // The DateTime here has Local or Unspecified kind, so the offset is the machine's local
        // one.
        var moment = new DateTimeOffset(day.Add(when));
        // Two minutes of slack lets a minute-precision time just ahead of the clock through. At
        // 8:13:30, "8:15 PM" is 90 seconds ahead and passes; "8:16 PM" is 150 seconds ahead and
        // throws.
        if (moment > DateTimeOffset.Now.AddMinutes(2))
        {
            // Capitalises the caller's word ("closing" becomes "Closing time can't be in the
            // future."); what must not be empty.
            var first = char.ToUpperInvariant(what[0]);
            throw new ArgumentException(first + what[1..] + " time can't be in the future.");
        }
        return moment;
    }

    // ---- add form -------------------------------------------------------

    private FormMode _formMode;
    /// <summary>
    /// The position that a save writes into. For Edit it is a detached copy, so the book's own
    /// object stays untouched until Update. For Add and Duplicate it is the instance that was
    /// passed in.
    /// </summary>
    private Position _formBase = new();
    /// <summary>
    /// The strategy picked on the segmented buttons. It is written to the position only on save.
    /// </summary>
    private TradeStrategy _formStrategy;
    /// <summary>
    /// Set while fields are filled from code, so each TextChanged does not rebuild the preview from
    /// half-filled fields.
    /// </summary>
    private bool _formLoading;

    /// <summary>Shows the add (mode Add), edit (mode Edit) or duplicate
    /// (mode Duplicate) form for <paramref name="source"/>. Edit keeps the
    /// source's id, number and close data so saving updates that position in
    /// place; duplicate produces a fresh, unsaved copy to adjust (used for
    /// scaling into a position through a second lot).</summary>
    private void ShowForm(Position source, FormMode mode)
    {
        // Mode, base and strategy are stored before any field is written, because the change
        // handlers below read them.
        _formMode = mode;
        // Duplicate's source is already a CloneAsNew made by DuplicatePosition, and Add's is new,
        // so only Edit needs a copy.
        _formBase = mode == FormMode.Edit ? Copy(source) : source;
        _formStrategy = source.Strategy;
        // Stays true until every field is filled, so UpdatePreview returns early on the
        // TextChanged events these writes raise.
        _formLoading = true;
        FormTitle.Text = mode switch
        {
            FormMode.Edit => "Edit Position #" + source.Number,
            FormMode.Duplicate => "Duplicate Position",
            _ => "Add Position",
        };
        FormSave.Content = mode == FormMode.Edit ? "Save Changes" : "Add Position";

        FTicker.Text = source.Ticker;
        // A quantity of zero shows an empty box rather than "0"; Num(2.5) gives "2.5".
        FQty.Text = source.Quantity > 0 ? Num(source.Quantity) : "";
        // "0.00##" shows two to four decimals: 4.2 gives "4.20" and 4.12345 gives "4.1235".
        FEntry.Text = source.EntryPrice > 0
            ? source.EntryPrice.ToString("0.00##", CultureInfo.InvariantCulture)
            : "";
        // Optional fields show blank when null.
        FStrike.Text = source.Strike?.ToString("0.00##", CultureInfo.InvariantCulture) ?? "";
        // The DatePicker needs a DateTime, so the DateOnly expiration becomes midnight of that
        // day.
        FExpiration.SelectedDate = source.Expiration?.ToDateTime(TimeOnly.MinValue);
        // New positions default to today; when editing, keep the original.
        FOpened.SelectedDate = (source.OpenedAt == default
            ? DateTimeOffset.Now
            : source.OpenedAt).LocalDateTime.Date;
        // Option mark and target show blank when unset.
        FMark.Text = source.OptionMark?.ToString("0.00##", CultureInfo.InvariantCulture) ?? "";
        FTarget.Text = source.Target?.ToString("0.00##", CultureInfo.InvariantCulture) ?? "";
        FNotes.Text = source.Notes;
        // Crypto sources also fill the coin-specific fields below.
        var crypto = Strategies.IsCrypto(source.Strategy);
        // The opening moment in local time, or now for an unset position. It feeds the bought date
        // and time boxes.
        var when = (source.OpenedAt == default ? DateTimeOffset.Now : source.OpenedAt)
            .LocalDateTime;
        // A crypto position that already has coins opens in coins mode, so the stored quantity
        // shows exactly instead of being rebuilt from price. Everything else starts in dollars
        // mode.
        _cryptoByAmount = !crypto || !(source.Quantity > 0);
        // CoinQtyFull adds thousands separators, so they are removed here for Parse to read the
        // value back.
        FCryptoInput.Text = crypto && source.Quantity > 0
            ? CoinQtyFull(source.Quantity).Replace(",", "")
            : "";
        // PriceText keeps up to eight decimals for prices under one dollar.
        FCryptoPrice.Text = source.EntryPrice > 0 ? PriceText(source.EntryPrice) : "";
        // The stored fee is a dollar amount. CryptoNumbers converts a percentage to cents before
        // it is saved. A saved fee therefore selects the second unit item, and no fee selects the
        // first.
        FFeeUnit.SelectedIndex = crypto && (source.Fee is > 0) ? 1 : 0;
        FFee.Text = crypto && source.Fee is { } f && f > 0
            ? f.ToString("0.00##", CultureInfo.InvariantCulture)
            : "";
        // The time is written as "h:mm tt", which is one of TimeFormats, so an untouched box
        // parses back to the same minute.
        FBoughtDate.SelectedDate = when.Date;
        FBoughtTime.Text = when.ToString("h:mm tt", CultureInfo.InvariantCulture);
        FormError.Visibility = Visibility.Collapsed;
        // Cleared before ApplyStrategyUi so that its closing UpdatePreview call runs once with
        // every field filled.
        _formLoading = false;
        ApplyStrategyUi();
        // Focus goes to the ticker when it is empty, otherwise to the coin input for crypto or to
        // the quantity for other strategies.
        FormLayer.Visibility = Visibility.Visible;
        (string.IsNullOrWhiteSpace(FTicker.Text) ? FTicker
            : crypto ? FCryptoInput : FQty).Focus();
    }

    /// <summary>Price text for the form: two to four decimals from a dollar
    /// up, up to eight below it.</summary>
    private static string PriceText(decimal v) =>
        v.ToString(v >= 1 ? "0.00##" : "0.00######", CultureInfo.InvariantCulture);

    /// <summary>Detached copy carrying the base's identity (for edit).</summary>
    private static Position Copy(Position p)
    {
        // The clone is followed by copying back the id, number, status, close fields, realized P&L
        // and both card snapshots, so the edited copy carries the original's identity and history.
        var copy = p.CloneAsNew();
        copy.Id = p.Id;
        copy.Number = p.Number;
        copy.Status = p.Status;
        copy.ClosePrice = p.ClosePrice;
        copy.ClosedAt = p.ClosedAt;
        copy.ExitState = p.ExitState;
        copy.RealizedPnl = p.RealizedPnl;
        copy.LegacyLotId = p.LegacyLotId;
        copy.EntryState = p.EntryState;
        return copy;
    }

    private void Strategy_Click(object sender, RoutedEventArgs e)
    {
        // Each segmented button's Tag holds an enum name. A missing or unknown tag is ignored.
        if (sender is Button { Tag: string tag }
            && Enum.TryParse<TradeStrategy>(tag, out var s))
        {
            _formStrategy = s;
            ApplyStrategyUi();
        }
    }

    /// <summary>Toggles the segmented buttons and shows/hides the option,
    /// crypto and equity-only fields. Crypto swaps the share grid for the
    /// amount/quantity fields.</summary>
    private void ApplyStrategyUi()
    {
        // One pass styles all four strategy buttons. The selected one gets the crypto colours when
        // it is the crypto button and the regular segment colours otherwise.
        foreach (var (btn, s) in new[]
        {
            (StratLong, TradeStrategy.Long),
            (StratShort, TradeStrategy.Short),
            (StratPut, TradeStrategy.Put),
            (StratCrypto, TradeStrategy.Crypto),
        })
        {
            var on = s == _formStrategy;
            var cryptoBtn = Strategies.IsCrypto(s);
            btn.Background = on
                ? cryptoBtn ? CryptoOnBack : SegOnBack
                : Brushes.Transparent;
            btn.Foreground = on
                ? cryptoBtn ? CryptoOnInk : SegOnInk
                : Res("Brush.Muted");
            btn.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
        // Option strategies show the strike, expiration and mark fields. The target field is
        // hidden for both options and crypto.
        var isOption = Strategies.IsOption(_formStrategy);
        var isCrypto = Strategies.IsCrypto(_formStrategy);
        OptionFields.Visibility = isOption ? Visibility.Visible : Visibility.Collapsed;
        MarkFields.Visibility = isOption ? Visibility.Visible : Visibility.Collapsed;
        TargetFields.Visibility = isOption || isCrypto ? Visibility.Collapsed : Visibility.Visible;
        CryptoFields.Visibility = isCrypto ? Visibility.Visible : Visibility.Collapsed;
        // Crypto replaces the share quantity and entry price boxes with the coin fields.
        QtyCell.Visibility = isCrypto ? Visibility.Collapsed : Visibility.Visible;
        EntryRow.Visibility = isCrypto ? Visibility.Collapsed : Visibility.Visible;
        // In the crypto layout the ticker cell spans three columns because the quantity cell next
        // to it is collapsed.
        Grid.SetColumnSpan(TickerCell, isCrypto ? 3 : 1);
        FTickerLabel.Text = isCrypto ? "Coin" : "Ticker";
        FTicker.ToolTip = isCrypto ? "Coin symbol or Coinbase product: btc, BTC or BTC-USD" : null;
        // The preview grid gains a fourth column for the coin quantity.
        PvGrid.Columns = isCrypto ? 4 : 3;
        PvQtyCell.Visibility = isCrypto ? Visibility.Visible : Visibility.Collapsed;
        PvCostLabel.Text = isCrypto ? "COST (+FEE)" : "COST";
        FQtyLabel.Text = Strategies.QuantityLabel(_formStrategy);
        FEntryLabel.Text = isOption
            ? "Premium paid (per share)"
            : "Entry price";
        // The description under the buttons follows the strategy; any strategy not listed gets the
        // long-shares text.
        StrategyBlurb.Text = _formStrategy switch
        {
            TradeStrategy.Short =>
                "▼ Bearish · sell borrowed shares, profit when the price falls. Loss is potentially unlimited; borrow fees may apply.",
            TradeStrategy.Put =>
                "▼ Bearish · the right to sell 100 shares per contract at the strike until expiration. Max loss is the premium paid.",
            TradeStrategy.Crypto =>
                "▲ Bullish · buy and hold a coin, profit when the price rises. Trades 24/7; the fee counts in the cost. Loss is limited to what you paid.",
            _ => "▲ Bullish · buy and hold shares, profit when the price rises. Loss is limited to what you paid.",
        };
        // Highlights the entry mode, then recomputes the preview for the new strategy.
        ApplyCryptoModeUi();
        UpdatePreview();
    }

    /// Crypto entry mode: true = enter the dollars spent (qty derived from
    /// the price), false = enter the coins (cost derived). The dollars-spent
    /// mode is the default — coins-first looks odd to most people ("I spent
    /// $500" is how the broker app shows it) and no coin amount round-trips
    /// exactly through a price.
    private bool _cryptoByAmount = true;

    /// Highlights the button of the current crypto entry mode.
    private void ApplyCryptoModeUi()
    {
        // The two mode buttons mirror the flag; exactly one of them is highlighted at a time.
        foreach (var (btn, on) in new[]
        {
            (CryptoByAmount, _cryptoByAmount), (CryptoByQty, !_cryptoByAmount),
        })
        {
            btn.Background = on ? SegOnBack : Brushes.Transparent;
            btn.Foreground = on ? SegOnInk : Res("Brush.Muted");
            btn.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// Switches between entering dollars spent and coins, converting what
    /// was typed through the price (dollars → coins shows the full 8-decimal
    /// amount; coins → dollars rounds to cents).
    private void CryptoEntryMode_Click(object sender, RoutedEventArgs e)
    {
        // A click on the mode that is already active returns early, so the text is not converted
        // twice.
        if (sender is not Button { Tag: string tag } || (tag == "amount") == _cryptoByAmount)
        {
            return;
        }
        // The numbers are read under the old mode, before the flag flips.
        var (_, qty, _, amount, _) = CryptoNumbers();
        _cryptoByAmount = tag == "amount";
        // Stops TextChanged from previewing the rewritten box; the preview is refreshed explicitly
        // after the flag is restored.
        _formLoading = true;
        // Coins to dollars rounds to cents: 0.5 coins at 100.005 gives 50.0025, shown as "50.00".
        // Dollars to coins shows the already eight-decimal quantity. Either side is blank when the
        // price was missing.
        FCryptoInput.Text = _cryptoByAmount
            ? (amount.HasValue ? Math.Round(amount.Value, 2, MidpointRounding.AwayFromZero)
                .ToString("0.00", CultureInfo.InvariantCulture) : "")
            : (qty.HasValue ? CoinQtyFull(qty.Value).Replace(",", "") : "");
        _formLoading = false;
        ApplyCryptoModeUi();
        UpdatePreview();
        FCryptoInput.Focus();
        // Selecting all lets the next keystroke replace the converted value.
        FCryptoInput.SelectAll();
    }

    /// "Live" next to the price: the entered coin's current price from the
    /// board, the same source as its live P&L.
    private void CryptoLive_Click(object sender, RoutedEventArgs e)
    {
        // Normalize returns null for text that is not a coin symbol or product.
        var product = CryptoAsset.Normalize(FTicker.Text);
        // Any positive price from the board fills the box, including an estimate; the estimate
        // flag is not checked here.
        if (product != null && _cryptoOf(product) is ({ } price, _)
            && price > 0)
        {
            FCryptoPrice.Text = PriceText(price);
        }
        else
        {
            // The message stays visible until the form is opened again or a save error replaces
            // it.
            FormError.Text = product is null
                ? "Enter the coin first (btc, ETH, SOL-USD)."
                : "No live price for " + CryptoAsset.Base(product)
                + ": add it to the board with ＋ Crypto, or type the price.";
            FormError.Visibility = Visibility.Visible;
        }
    }

    /// Switching % ⇄ $ recomputes the preview (ignored while the layout is
    /// still loading).
    private void FeeUnit_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The preview elements can still be null when this fires during InitializeComponent, so
        // the handler waits for them.
        if (PvCost == null)
        {
            return;
        }
        UpdatePreview();
    }

    /// <summary>
    /// Any selection other than the "usd"-tagged item, including no selection, counts as percent.
    /// </summary>
    private bool FeeIsPercent =>
        (FFeeUnit.SelectedItem as ComboBoxItem)?.Tag as string != "usd";

    /// <summary>The form's raw crypto numbers, both carried in the position
    /// (so editing a saved coin can flip modes without losing either):
    /// quantity from the coin field (or amount ÷ price), amount from the
    /// quantity × price. Null where blank or not positive.</summary>
    private (string? Product, decimal? Qty, decimal? Price, decimal? Amount,
        decimal Fee) CryptoNumbers()
    {
        // The coin field is normalised the same way the save stores it.
        var product = CryptoAsset.Normalize(FTicker.Text);
        var price = Parse(FCryptoPrice.Text);
        var input = Parse(FCryptoInput.Text);
        decimal? qty = null, amount = null;
        // Zero, negative or unparsable input leaves both the quantity and the amount null.
        if (input is > 0)
        {
            if (_cryptoByAmount)
            {
                amount = input;
                // Dollars mode derives the coins, rounded to 8 places: $500 at 67,842.50 gives
                // 0.0073700114…, which becomes 0.00737001. Without a price the quantity stays
                // null.
                qty = price is > 0 ? Math.Round(input.Value / price.Value, 8,
                    MidpointRounding.AwayFromZero) : null;
            }
            else
            {
                // Coins mode rounds the typed coins to 8 places and multiplies by the price
                // without rounding, e.g. 0.5 at 60,000 gives an amount of 30,000.
                qty = Math.Round(input.Value, 8, MidpointRounding.AwayFromZero);
                amount = price is > 0 ? qty * price : null;
            }
        }
        // A trailing "%" is stripped so "1%" parses; blank or unreadable fee text counts as 0.
        var feeInput = Parse((FFee.Text ?? "").Replace("%", "")) ?? 0m;
        // A percentage applies to the amount and is rounded to cents: 1% of $500 gives 5.00. With
        // no amount, a percentage fee is 0. A dollar fee is taken as typed and rounded to cents.
        var fee = Math.Round(FeeIsPercent
            ? (amount ?? 0m) * feeInput / 100m : feeInput, 2,
            MidpointRounding.AwayFromZero);
        return (product, qty, price, amount, fee);
    }

    private void UpdateCryptoPreview()
    {
        var (product, qty, price, amount, fee) = CryptoNumbers();
        // With no coin recognised, the labels say "coins".
        var label = product != null ? CryptoAsset.Base(product) : "coins";
        if (product is null)
        {
            CoinBase.Text = "—";
            // Blank ticker text and text that is not a coin symbol get different prompts.
            CoinName.Text = string.IsNullOrWhiteSpace(FTicker.Text)
                ? "Type a coin above: btc, ETH, SOL-USD"
                : "Not a coin symbol (try BTC or BTC-USD)";
            CoinLive.Text = "";
        }
        else
        {
            CoinBase.Text = label;
            CoinName.Text = CryptoAsset.NameOf(product) + " · " + product;
            // The board's price for the coin and whether it is only an estimate. A missing or
            // non-positive price reads "not on the board".
            var (live, estimate) = _cryptoOf(product);
            CoinLive.Text = live is > 0
                ? "● " + CryptoAsset.Money(live!.Value) + (estimate ? " est." : " live")
                : "not on the board";
            CoinLive.Foreground = live is > 0
                ? (estimate ? EstInk : LiveInk) : Res("Brush.Muted");
        }
        FCryptoInputLabel.Text = _cryptoByAmount ? "Amount spent ($)"
            : "Quantity (" + label + ")";
        // Dollars mode shows the derived coins, and coins mode shows the derived dollars before
        // fees. When that side cannot be computed yet, a prompt takes its place.
        var calc = _cryptoByAmount
            ? (qty is { } coins && price is { } coinPrice
                ? "= " + CoinQtyFull(coins) + " " + label + " at "
                + CryptoAsset.Money(coinPrice)
                : null)
            : (amount is { } spent && price is { } spentPrice
                ? "= " + Money(spent) + " at " + CryptoAsset.Money(spentPrice)
                + " before fees"
                : null);
        CryptoCalcLine.Text = calc
            ?? (_cryptoByAmount ? "Enter the dollars spent and the price per coin."
                : "Enter the coins bought and the price per coin.");
        CryptoCalcLine.Foreground = calc != null ? CalcInk
            : Res("Brush.Muted");
        // The preview totals need both a positive quantity and a positive price; otherwise all
        // four tiles show dashes.
        if (qty is not > 0 || price is not > 0)
        {
            PvQty.Text = PvCost.Text = PvBreakEven.Text = PvMaxLoss.Text = "—";
            return;
        }
        // A throwaway position used only so PositionMath can price the preview; it never reaches
        // the book.
        var crypto = new Position
        {
            Strategy = TradeStrategy.Crypto,
            Ticker = product ?? "",
            Quantity = qty.Value,
            EntryPrice = price.Value,
            Fee = fee,
        };
        // The tile shows five decimals, while the calculation line above shows the full eight.
        PvQty.Text = qty.Value.ToString("#,##0.00000", CultureInfo.InvariantCulture)
            + " " + label;
        PvCost.Text = Money(PositionMath.Cost(crypto));
        PvBreakEven.Text = PositionMath.BreakEven(crypto) is { } be
            ? CryptoAsset.Money(be) : "—";
        // A missing crypto max loss shows a dash here, unlike the equity preview's "Unlimited".
        PvMaxLoss.Text = PositionMath.MaxLoss(crypto) is { } ml
            ? Money(ml) : "—";
    }

    /// <summary>
    /// Every text or date edit in the form rebuilds the preview.
    /// </summary>
    private void Form_Changed(object sender, TextChangedEventArgs e) => UpdatePreview();
    private void FormDate_Changed(object sender, SelectionChangedEventArgs e) => UpdatePreview();

    /// <summary>Live read-only preview: cost, break-even, max loss.</summary>
    private void UpdatePreview()
    {
        // Field writes from ShowForm and CryptoEntryMode_Click land here and are ignored until the
        // load finishes.
        if (_formLoading)
        {
            return;
        }
        // Crypto has its own preview path and tiles.
        if (Strategies.IsCrypto(_formStrategy))
        {
            UpdateCryptoPreview();
            return;
        }
        var qty = Parse(FQty.Text);
        var entry = Parse(FEntry.Text);
        var strike = Parse(FStrike.Text);
        // The quantity and entry must both be positive; the strike may be null for non-options.
        if (qty is not > 0 || entry is not > 0)
        {
            PvCost.Text = PvBreakEven.Text = PvMaxLoss.Text = "—";
            return;
        }
        // A temporary position built only to price the preview through PositionMath.
        var p = new Position
        {
            Strategy = _formStrategy,
            Quantity = qty.Value,
            EntryPrice = entry.Value,
            Strike = strike,
        };
        PvCost.Text = Money(PositionMath.Cost(p));
        PvBreakEven.Text = PositionMath.BreakEven(p) is { } be ? Money(be) : "—";
        // A null max loss from PositionMath is shown as "Unlimited".
        PvMaxLoss.Text = PositionMath.MaxLoss(p) is { } ml ? Money(ml) : "Unlimited";
    }

    /// <summary>
    /// Closing the form saves nothing. For an edit, the book's position is unchanged because the
    /// form only ever held a copy.
    /// </summary>
    private void FormCancel_Click(object sender, RoutedEventArgs e)
    {
        FormLayer.Visibility = Visibility.Collapsed;
    }

    private void FormSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The form writes into _formBase directly; for Edit this is the detached copy from
            // Copy.
            var p = _formBase;
            if (Strategies.IsCrypto(_formStrategy))
            {
                SaveCryptoFields(p);
            }
            else
            {
                p.Strategy = _formStrategy;
                // Ticker text is trimmed and upper-cased.
                p.Ticker = FTicker.Text.Trim().ToUpperInvariant();
                // A blank or unreadable quantity or entry becomes 0 here. A rejection reaches
                // FormError only as an ArgumentException or InvalidOperationException.
                p.Quantity = Parse(FQty.Text) ?? 0;
                p.EntryPrice = Parse(FEntry.Text) ?? 0;
                // Only crypto positions carry a fee, so any earlier fee is cleared.
                p.Fee = null;
                var isOption = Strategies.IsOption(_formStrategy);
                // Strike, expiration and mark are kept only for options, and the target only for
                // non-options; the other set is cleared.
                p.Strike = isOption ? Parse(FStrike.Text) : null;
                p.Expiration = isOption && FExpiration.SelectedDate is { } ed
                    ? DateOnly.FromDateTime(ed) : (DateOnly?)null;
                p.OptionMark = isOption ? Parse(FMark.Text) : null;
                p.Target = isOption ? null : Parse(FTarget.Text);
                p.Notes = FNotes.Text.Trim();
                // An empty date picker means today.
                var openedDate = FOpened.SelectedDate ?? DateTime.Today;
                // Checked before OpenedAt is touched, so the error leaves the stored moment as it
                // was.
                if (openedDate.Date > DateTime.Today)
                {
                    throw new ArgumentException("Opened date can't be in the future.");
                }
                // An edit only rewrites openedAt when the date actually changed
                // (keeping the original time of day otherwise); past days get
                // 9:30 AM; today keeps real now.
                p.OpenedAt = p.OpenedAt != default
                    && p.OpenedAt.LocalDateTime.Date == openedDate.Date
                    ? p.OpenedAt
                    : openedDate.Date == DateTime.Today
                        ? DateTimeOffset.Now
                        : new DateTimeOffset(openedDate.Date.AddHours(9.5));
            }

            // Edit updates the existing position, while Add and Duplicate both create a new one.
            if (_formMode == FormMode.Edit)
            {
                _book.Update(p);
            }
            else
            {
                // Captures the card at entry unless the position already
                // carries a snapshot.
                p.EntryState ??= _capture(p.Ticker);
                // EntryState is filled from the board first unless the position already carries a
                // snapshot, as when the form was opened for an edit. A duplicate has its snapshot
                // cleared, so it captures a fresh one.
                _book.Add(p);
            }
            // Only a save that does not throw gets here: the form hides, listeners hear Changed,
            // and the list is rebuilt.
            FormLayer.Visibility = Visibility.Collapsed;
            Changed?.Invoke();
            Refresh();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Validation messages from the form or the book are shown inline instead of closing
            // the form.
            FormError.Text = ex.Message;
            FormError.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Every check that throws runs before the first field is written, so a rejected crypto save
    /// leaves the position unchanged.
    /// </summary>
    private void SaveCryptoFields(Position p)
    {
        // The same numbers that the preview showed, read from the current entry mode.
        var (product, qty, price, _, fee) = CryptoNumbers();
        // The checks run in this order, coin, price, then quantity, and the first one missing is
        // reported.
        if (product is null)
        {
            throw new ArgumentException("Enter a coin like BTC or BTC-USD.");
        }
        if (price is not > 0)
        {
            throw new ArgumentException("Enter the price per coin (or click Live).");
        }
        if (qty is not > 0)
        {
            throw new ArgumentException(_cryptoByAmount
                ? "Enter the amount spent." : "Enter the number of coins.");
        }
        // CryptoWhen throws for an unreadable time or one more than two minutes ahead.
        var boughtAt = CryptoWhen(FBoughtDate.SelectedDate, FBoughtTime.Text,
            "bought");
        p.Strategy = TradeStrategy.Crypto;
        p.Ticker = product;
        p.Quantity = qty.Value;
        p.EntryPrice = price.Value;
        // A zero fee is stored as null.
        p.Fee = fee > 0 ? fee : null;
        // Option and target fields are cleared for crypto.
        p.Strike = null;
        p.Expiration = null;
        p.OptionMark = null;
        p.Target = null;
        p.Notes = FNotes.Text.Trim();
        // Keep the original moment (with its seconds) when the picked minute
        // is unchanged; otherwise take the picked one.
        var local = p.OpenedAt.LocalDateTime;
        // The stored moment, cut to the minute, is compared with the picked one. A buy stored at
        // 8:14:37 PM with the box still showing "8:14 PM" keeps its seconds. Any other minute or
        // day replaces it.
        p.OpenedAt = p.OpenedAt != default
            && new DateTime(local.Year, local.Month, local.Day, local.Hour,
                local.Minute, 0) == boughtAt.LocalDateTime
            ? p.OpenedAt : boughtAt;
    }

    // ---- close flow -----------------------------------------------------

    /// <summary>Position being closed by the open close panel.</summary>
    private Position? _closing;

    /// <summary>Opens the close panel for <paramref name="p"/>: the user
    /// enters only the closing price; opened data, strategy, quantity and the
    /// current price context are shown but immutable.</summary>
    private void ShowClose(Position? p)
    {
        // Find returns null for a stale tag or an empty selection.
        if (p is null)
        {
            return;
        }
        // A closed position cannot be closed again; the user gets a message box instead.
        if (!p.IsOpen)
        {
            MessageBox.Show("Position #" + p.Number + " is already closed.",
                "Close position");
            return;
        }
        // Set before UpdateCloseRealized, which reads it.
        _closing = p;
        var crypto = Strategies.IsCrypto(p.Strategy);
        // Coins use the board's crypto price, which may be an estimate; everything else uses the
        // last price.
        var market = crypto
            ? _cryptoOf(p.Ticker).Price
            : _lastOf(p.Ticker);
        var isOption = Strategies.IsOption(p.Strategy);
        // Coins show their base symbol in the title.
        CloseTitle.Text = "Close #" + p.Number + " "
            + (crypto ? CryptoAsset.Base(p.Ticker) : p.Ticker);
        CloseSubtitle.Text = crypto
            ? "Long Crypto · " + CoinQtyFull(p.Quantity) + " " + CryptoAsset.Base(p.Ticker)
            + " · entry " + CryptoAsset.Money(p.EntryPrice)
            + (PositionMath.FeeOf(p) > 0 ? " + " + Money(PositionMath.FeeOf(p)) + " fee" : "")
            + " · bought " + WhenText(p.OpenedAt)
            : Strategies.Label(p.Strategy) + " · " + Num(p.Quantity)
            + " " + Strategies.QuantityLabel(p.Strategy).ToLowerInvariant()
            + " · entry " + Money(p.EntryPrice)
            + (isOption && p.Strike is { } s ? " · strike " + Money(s) : "");
        // The label follows the strategy; any strategy not listed reads "Closing price".
        ClosePriceLabel.Text = p.Strategy switch
        {
            TradeStrategy.Put => "Closing option price (per share)",
            TradeStrategy.Short => "Buy-to-cover price",
            TradeStrategy.Crypto => "Closing price (per coin)",
            _ => "Closing price",
        };
        // Non-options suggest the market price. Options suggest the entered mark, otherwise the
        // intrinsic value: strike 420 with the stock at 410 suggests 10.
        var suggest = !isOption ? market
            : p.OptionMark ?? (p.Strike is { } k && market is { } m
                ? PositionMath.PutIntrinsic(k, m) : (decimal?)null);
        // The option hint adds the intrinsic value whenever both the strike and the stock price
        // are known. The crypto hint notes that a fee on the sale is not tracked.
        ClosePriceHint.Text = isOption
            ? "Sell-to-close price. Enter 0 if it expired worthless." +
                (p.Strike is { } strike && market is { } spot
                    ? " Intrinsic value now: " + Money(PositionMath.PutIntrinsic(strike, spot))
                    + " (strike " + Money(strike) + " − stock " + Money(spot) + ")."
                    : "")
            : !crypto
                ? (market is { } lp ? "Last price " + Money(lp) + "." : "")
                : (market is { } cp ? "Coinbase price " + CryptoAsset.Money(cp)
                + (_cryptoOf(p.Ticker).Estimate ? " (est.)" : "") + ". "
                : "")
                + "A fee on the sale isn't tracked: lower the price slightly to include it.";
        // With no suggestion the box is empty; coins use PriceText to keep small prices precise.
        ClosePriceBox.Text = suggest is { } v
            ? (crypto ? PriceText(v) : v.ToString("0.00##", CultureInfo.InvariantCulture))
            : "";
        // The date defaults to today. The time box, shown only for crypto, defaults to the current
        // minute.
        CloseDate.SelectedDate = DateTime.Today;
        CloseDateLabel.Text = crypto ? "Closed (date and time)" : "Closing date";
        CloseTimeBox.Visibility = crypto ? Visibility.Visible : Visibility.Collapsed;
        CloseTimeBox.Text = DateTime.Now.ToString("h:mm tt",
            CultureInfo.InvariantCulture);
        CloseError.Visibility = Visibility.Collapsed;
        // The realized preview is shown right away for the suggested price.
        UpdateCloseRealized();
        CloseLayer.Visibility = Visibility.Visible;
        ClosePriceBox.Focus();
        ClosePriceBox.SelectAll();
    }

    /// <summary>
    /// Every keystroke in the price box recomputes the realized P&amp;L.
    /// </summary>
    private void ClosePrice_Changed(object sender, TextChangedEventArgs e) => UpdateCloseRealized();

    /// <summary>
    /// With a parsable price, the P&amp;L comes from PositionMath.PnlAt and the percentage from the
    /// cost. A P&amp;L of 50 on a cost of 1,000 reads "+$50.00  (+5.00%)". A zero cost leaves out
    /// the percentage.
    /// </summary>
    private void UpdateCloseRealized()
    {
        if (_closing is not null && Parse(ClosePriceBox.Text) is { } price)
        {
            var pnl = PositionMath.PnlAt(_closing, price);
            var cost = PositionMath.Cost(_closing);
            CloseRealized.Text = SignedMoney(pnl) + (cost > 0
                ? "  (" + SignedPct(Math.Round(pnl / cost * 100, 2)) + ")" : "");
            CloseRealized.Foreground = PnlBrush(pnl);
        }
        else
        {
            // An empty or unreadable price shows a dash.
            CloseRealized.Text = "—";
            CloseRealized.Foreground = Res("Brush.Text");
        }
    }

    /// <summary>
    /// Clearing _closing means a stray confirm does nothing.
    /// </summary>
    private void CloseCancel_Click(object sender, RoutedEventArgs e)
    {
        _closing = null;
        CloseLayer.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Does nothing unless ShowClose picked a position.
    /// </summary>
    private void CloseConfirm_Click(object sender, RoutedEventArgs e)
    {
        // Guard for a confirm with no panel open.
        if (_closing is null)
        {
            return;
        }
        try
        {
            // A zero price is accepted, for options that expired worthless.
            var price = Parse(ClosePriceBox.Text)
                ?? throw new ArgumentException("Enter the closing price.");
            DateTimeOffset closedAt;
            // Crypto closes record the date and time; other strategies record the date only.
            if (Strategies.IsCrypto(_closing.Strategy))
            {
                closedAt = CryptoWhen(CloseDate.SelectedDate, CloseTimeBox.Text,
                    "closing");
                // One minute of slack covers the missing seconds in a typed time. For a buy at
                // 8:14:37, a close typed as 8:14 is 8:14:00, which is after 8:13:37, so it passes.
                if (closedAt < _closing.OpenedAt.AddMinutes(-1))
                {
                    throw new ArgumentException("The closing time is before the buy ("
                        + WhenText(_closing.OpenedAt) + ").");
                }
            }
            else
            {
                // An empty picker means today.
                var closedDate = CloseDate.SelectedDate ?? DateTime.Today;
                if (closedDate.Date > DateTime.Today)
                {
                    throw new ArgumentException("Closing date can't be in the future.");
                }
                // Today closes at the current moment and past days at 4 PM local time.
                closedAt = closedDate.Date == DateTime.Today
                    ? DateTimeOffset.Now
                    // Past days close at 4 PM local time.
                    : new DateTimeOffset(closedDate.Date.AddHours(16));
            }
            // The board's card is captured at the close and stored as the exit snapshot.
            _book.Close(_closing.Id, price, closedAt, _capture(_closing.Ticker));
            // Cleared only after the book accepts the close, so an error keeps the panel usable.
            _closing = null;
            CloseLayer.Visibility = Visibility.Collapsed;
            Changed?.Invoke();
            Refresh();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // The close panel stays open with the message.
            CloseError.Text = ex.Message;
            CloseError.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Decimal input: users type "$" and thousands separators.</summary>
    private static decimal? Parse(string? text) =>
        decimal.TryParse(
            (text ?? "").Trim().Replace("$", "").Replace(",", ""),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
            ? d
            : null;

    // ---- knowledge ------------------------------------------------------

    private static readonly string[] KnowledgeSections =
    {
        "Strategy Basics", "Options Calculations", "Risk Management",
        "Technical Terms", "Community Tips", "Crypto",
    };

    /// <summary>
    /// One navigation entry for each title in KnowledgeSections, in order.
    /// </summary>
    private void BuildKnowledge()
    {
        foreach (var section in KnowledgeSections)
        {
            KnowledgeNav.Items.Add(new ListBoxItem
            {
                Content = section,
                Padding = new Thickness(8, 6, 8, 6),
            });
        }
        // Selects the first entry; the content itself is built in ShowKnowledge.
        KnowledgeNav.SelectedIndex = 0;
    }

    /// <summary>
    /// The content is built the first time the expander opens, if nothing has been shown yet.
    /// </summary>
    private void Knowledge_Toggled(object sender, RoutedEventArgs e)
    {
        if (KnowledgeExpander.IsExpanded && KnowledgeContent.Content is null)
        {
            ShowKnowledge(0);
        }
    }

    private void KnowledgeNav_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection (-1) shows the first section.
        ShowKnowledge(Math.Max(0, KnowledgeNav.SelectedIndex));
    }

    /// <summary>
    /// The index follows the order of KnowledgeSections, and 0 or any unknown index shows Strategy
    /// Basics. Each call builds new elements.
    /// </summary>
    private void ShowKnowledge(int index)
    {
        KnowledgeContent.Content = index switch
        {
            1 => OptionsCalculations(),
            2 => Section(
                ("Size every position", "Decide the dollar amount you can lose before entering. For stock, stop distance × shares; for a put, the whole premium."),
                ("Shorts need a hard exit", "A short's loss has no ceiling. Set a buy-to-cover price up front and honor it, especially into earnings or news."),
                ("Mind option decay", "Time value shrinks every day and fastest in the final weeks. A put can lose money even if the stock drifts lower, if it does so slowly."),
                ("Don't stack the same bet", "A short stock and a long put on the same ticker are both bearish. Check the Strategy filter for concentration."),
                ("Review closed trades", "Filter to Closed and sort by P&L Lowest. Patterns in your losers teach more than your winners.")),
            3 => Section(
                ("Strike", "The price at which a put lets you sell the stock."),
                ("Expiration", "The last day the option exists. After it, an out-of-the-money option is worthless."),
                ("Premium", "The price of the option, quoted per share. One contract = 100 shares, so a $4.20 premium costs $420."),
                ("Intrinsic value", "What the option would be worth if exercised now. For a put: max(strike − stock, 0)."),
                ("Time value", "Premium above intrinsic value — what you pay for time and volatility."),
                ("In / at / out of the money", "A put is in the money when the stock is below the strike, at the money when equal, out of the money when above."),
                ("Break-even", "For a put held to expiration: strike − premium paid."),
                ("Cover", "Buying back shares to close a short.")),
            4 => Section(
                ("Write the thesis in Notes", "One line on why you entered and what would prove you wrong. Future you will thank you."),
                ("Update option prices", "Put prices aren't fetched automatically. Edit the position and enter the current option price when you check your broker; otherwise P&L is an intrinsic-value estimate (est.)."),
                ("Use Duplicate for scaling in", "Adding to a position at a new price? Duplicate it and change the entry so each lot keeps its own P&L."),
                ("Close, don't delete", "Closing keeps the trade in history with its realized P&L. Delete only for mistakes."),
                ("Card state snapshots", "Right-click a position to see the ticker card as it looked at entry and exit.")),
            5 => Section(
                ("Amount or quantity", "Most crypto buys are in dollars, so \"Amount spent ($)\" is the default: $500 at $67,842.50 → 0.00737001 BTC. Switch to \"Quantity (coins)\" when you know the coins. Up to 8 decimals."),
                ("Fees count", "Enter the fee in % or $ (Coinbase charges about 0.5–1.5% per trade). It is added to the cost, so break-even = (coins × price + fee) ÷ coins and P&L is what you'd actually keep. Leave it 0 if the fee was included in the price."),
                ("Pick the real time", "Crypto trades 24/7, nights and weekends included, so a buy or a close records the date AND the time."),
                ("Live value from Coinbase", "\"Current\" is the coin's Coinbase price, the same as its card on the board, updated every poll. Backup prices (Coinbase down) or a coin that isn't on the board show \"est.\"; add the coin with ＋ Crypto for live prices."),
                ("Buying a bit at a time", "With \"Group buys of the same coin\" on, open buys of one coin show as one line with the total coins and your average cost (fees included), and each buy underneath. Edit or close each buy on its own line."),
                ("Start from the card", "Click the coin's name on its card: Add Position opens as Long Crypto with the coin and its live price filled in.")),
            _ => StrategyBasics(),
        };
    }

    /// <summary>
    /// Four strategy cards side by side in one uniform row.
    /// </summary>
    private UIElement StrategyBasics()
    {
        var grid = new UniformGrid
        {
            Columns = 4,
        };
        // Each card gets its strategy, its accent colour, a lead line and label/value rows.
        grid.Children.Add(StrategyCard(TradeStrategy.Long, "#5FE0A0",
            "Buy and hold shares.",
            ("Bias", "Bullish"),
            ("Profits when", "The price increases"),
            ("Max loss", "Limited to what you paid (price to $0)"),
            ("Also", "Receives dividends when the company pays them")));
        grid.Children.Add(StrategyCard(TradeStrategy.Short, "#FF8A8A",
            "Sell borrowed shares, buy them back later.",
            ("Bias", "Bearish"),
            ("Profits when", "The price decreases"),
            ("Max loss", "Potentially unlimited — the price can keep rising"),
            ("Also", "Borrowing costs or fees may apply; you owe any dividends")));
        grid.Children.Add(StrategyCard(TradeStrategy.Put, "#B48CFF",
            "The right to sell 100 shares per contract at the strike price.",
            ("Bias", "Bearish"),
            ("Key terms", "Strike price · Expiration date · Premium"),
            ("Max loss", "Generally the premium paid"),
            ("Break-even", "Strike − premium paid")));
        grid.Children.Add(StrategyCard(TradeStrategy.Crypto, "#6FB0FF",
            "Buy and hold a coin (Coinbase prices, around the clock).",
            ("Bias", "Bullish"),
            ("Enter by", "Amount spent ($) or quantity (coins, up to 8 decimals)"),
            ("Max loss", "What you paid, fee included (price to $0)"),
            ("Break-even", "(coins × price + fee) ÷ coins")));
        return grid;
    }

    /// <summary>
    /// Builds one card: the accent colour tints both the title and the top border, and the arrow
    /// comes from the strategy's bias.
    /// </summary>
    private Border StrategyCard(TradeStrategy s, string hex, string lead,
        params (string Key, string Value)[] rows)
    {
        // The hex string becomes a Color used for both brushes below.
        var color = (Color)ColorConverter.ConvertFromString(hex);
        var panel = new StackPanel();
        // Title: a down arrow for bearish strategies and an up arrow for the others, followed by
        // the label.
        panel.Children.Add(new TextBlock
        {
            Text = (Strategies.Bias(s) == MarketBias.Bearish ? "▼ " : "▲ ") + Strategies.Label(s),
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(color),
        });
        panel.Children.Add(new TextBlock
        {
            Text = lead,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 8),
            Foreground = Res("Brush.Text"),
        });
        // Each row has its label in muted semibold followed by the value in plain text.
        foreach (var (key, value) in rows)
        {
            var row = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
                Foreground = Res("Brush.Text"),
            };
            row.Inlines.Add(new Run(key + ": ")
            {
                FontWeight = FontWeights.SemiBold,
                Foreground = Res("Brush.Muted"),
            });
            row.Inlines.Add(new Run(value));
            panel.Children.Add(row);
        }
        // The top-only border thickness draws the accent stripe.
        return new Border
        {
            Child = panel,
            Margin = new Thickness(0, 0, 10, 0),
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(0, 3, 0, 0),
            BorderBrush = new SolidColorBrush(color),
            Background = Res("Brush.Card"),
        };
    }

    /// <summary>
    /// The worked numbers come from PositionMath, so the text follows the real calculations. By the
    /// formulas stated in the text, they work out to a break-even of $415.80, a max loss of
    /// $420.00, +$1,580.00 at $400 and −$420.00 at $430.
    /// </summary>
    private UIElement OptionsCalculations()
    {
        // Worked example: 1 contract, $420.00 strike, $4.20 premium.
        var example = new Position
        {
            Strategy = TradeStrategy.Put,
            Quantity = 1,
            Strike = 420m,
            EntryPrice = 4.20m,
        };
        // The null-forgiving operators assume PositionMath returns values for a put that has a
        // strike.
        var breakEven = PositionMath.BreakEven(example)!.Value;
        var expiryLow = PositionMath.PutExpirationPnl(example, 400m)!.Value;
        var expiryHigh = PositionMath.PutExpirationPnl(example, 430m)!.Value;
        // Section returns a StackPanel, so the cast lets a heading be put in front of it.
        var panel = (StackPanel)Section(
            ("Intrinsic Value",
                "max(strike − stock price, 0). Stock at $410 with a $420 strike → $10.00 per share."),
            ("Break-Even",
                "Strike − premium paid. $420.00 − $4.20 = " + Money(breakEven) + "."),
            ("Maximum Loss",
                "Premium × 100 × contracts. $4.20 × 100 × 1 = "
                + Money(PositionMath.Cost(example))
                + ". Happens if the stock is at or above the strike at expiration."),
            ("Expiration P&L",
                "(intrinsic at expiration − premium) × 100 × contracts. Stock at $400 → "
                + SignedMoney(expiryLow) + "; stock at $430 → " + SignedMoney(expiryHigh) + "."),
            ("Current P&L",
                "(current option price − premium) × 100 × contracts. Before expiration the option also carries time value, so enter the price from your broker for an exact figure; JalteTo shows an intrinsic-value estimate (est.) otherwise."));
        // The example's heading goes above the first title.
        panel.Children.Insert(0, new TextBlock
        {
            Text = "Buy Put · example: 1 contract, strike $420.00, premium $4.20",
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
            Foreground = Res("Brush.Muted"),
        });
        return panel;
    }

    /// <summary>
    /// Each pair becomes a semibold title followed by a wrapped, muted body.
    /// </summary>
    private UIElement Section(params (string Title, string Body)[] items)
    {
        var panel = new StackPanel();
        foreach (var (title, body) in items)
        {
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = Res("Brush.Text"),
            });
            panel.Children.Add(new TextBlock
            {
                Text = body,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 10),
                Foreground = Res("Brush.Muted"),
            });
        }
        return panel;
    }
}
