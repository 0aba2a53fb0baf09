using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.App.Commentary;
using JalteTo.Core.Crypto;
using JalteTo.Core.Display;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;
using Brushes = System.Windows.Media.Brushes;

namespace JalteTo.App.Dashboard;

public partial class DashboardView : ICommentarySource
{
    private string CryptoSourceText() =>
        _cryptoSourceText.Length == 0 ? "Waiting for Coinbase…" : _cryptoSourceText;

    private static SolidColorBrush HexBrush(string hex)
    {
        // The hex strings are literals from the table above; freezing each brush makes it
        // read-only.
        SolidColorBrush br = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        br.Freeze();
        return br;
    }

    private void UpdateCryptoStatus()
    {
        // This can run before the footer's named elements exist, so it returns early while they
        // are null.
        if (CryptoStatus == null) return;
        // The crypto feed means nothing in a data folder with no coins to watch — in that case
        // keep this footer pill hidden entirely rather than showing a "paused" state.
        if (_cryptoCards.Count == 0)
        {
            CryptoStatus.Visibility = Visibility.Collapsed;
            return;
        }
        CryptoStatus.Visibility = Visibility.Visible;
        (string coinHex, string pipHex, string title) = _cryptoFeed.Mode switch
        {
            CryptoFeedMode.Coinbase => ("#2B4AA0", "#22DD66", "₿ Crypto active"),
            CryptoFeedMode.BackupPrices => ("#7A5A10", "#F2C94C", "₿ Crypto on backup"),
            CryptoFeedMode.NoPrices => ("#7A1F1F", "#EB5757", "₿ Crypto: no prices"),
            _ => ("#5B6775", "#8B9BB0", "₿ Crypto paused"),
        };
        CryptoCoin.Fill = HexBrush(coinHex);
        CryptoPip.Fill = HexBrush(pipHex);
        CryptoTipTitle.Text = title;
        CryptoTipFeed.Text = "Feed: " + CryptoSourceText();
        CryptoTipUpdate.Text = "Last update: " + (_cryptoLastUpdate?.ToLocalTime().ToString("h:mm:ss tt",
            CultureInfo.InvariantCulture) ?? "—");
        List<string> coins = _cryptoCoins.Select(CryptoAsset.Base).ToList();
        CryptoTipCoins.Text = "Coins: " + coins.Count.ToString(CultureInfo.InvariantCulture) +
            " on the board (" + string.Join(", ", coins) + ")";
        CryptoTipHours.Text = "Hours: " + _crypto.HoursLabel();
        CryptoTipOrder.Text = "Board order: " + BoardOrderLabel();
        PaintCryptoTipBuild();
    }

    private string BoardOrderLabel()
    {
        if (string.Equals(_crypto.BoardOrder, "crypto", StringComparison.OrdinalIgnoreCase))
            return "Crypto on top";
        if (string.Equals(_crypto.BoardOrder, "auto", StringComparison.OrdinalIgnoreCase))
        {
            string top = _crypto.TopSection(StockMarketOpenNow());
            return "Automatic · " + (top == "crypto" ? "Crypto" : "Stocks") + " on top now";
        }
        return "Stocks on top";
    }

    private void CryptoStatus_Click(object sender, MouseButtonEventArgs e)
    {
        // No details window — the pill's tooltip already explains; this just drops you where you
        // change the feed.
        OpenSettingsTab?.Invoke("Data feeds");
    }

    private void ReorderBoardSectionsForTour()
    {
        // During the tour the market counts as open, so the section order is applied again.
        ApplyCryptoSections();
    }

    // Regular US session on a trading day (Eastern time); the tour always counts as open.
    private static bool StockMarketOpenNow()
    {
        if (TourOpen) return true;
        DateTimeOffset eastern = SessionSlicePlan.EasternNow();
        TimeOnly time = TimeOnly.FromTimeSpan(eastern.TimeOfDay);
        // The session is treated as half-open: 09:30 counts as open and 16:00 counts as closed,
        // both in Eastern time.
        return MarketCalendar.IsTradingDay(eastern) && time >= new TimeOnly(9, 30) && time < new TimeOnly(16, 0);
    }

    private void ApplyCryptoSections()
    {
        if (BoardSections == null || CryptoSection == null) return;
        // The new-listing section stands apart from the two sections below — apply it first so it
        // shows regardless of crypto cards.
        ApplyNewListingSection();
        // This flag decides the whole layout: with no crypto cards the board is stocks only and
        // shows no section headers.
        bool cryptoActive = _cryptoCards.Count > 0;
        CryptoSection.Visibility = cryptoActive ? Visibility.Visible : Visibility.Collapsed;
        if (!cryptoActive)
        {
            // No crypto in this data folder — the board looks exactly as before: no headers, the
            // ticker deck fills the panel, stock tickers on top.
            StocksSectionHead.Visibility = Visibility.Collapsed;
            TickerHost.Visibility = Visibility.Visible;
            StocksSection.Margin = new Thickness(0);
            // Stocks are put back first so that later turning crypto on starts from the usual
            // stock-first order.
            MoveSectionFirst(StocksSection);
            return;
        }
        bool stocksActive = _cards.Count > 0;
        string desired = _crypto.TopSection(StockMarketOpenNow());
        // MoveSectionFirst returns false when the section is already first. Because of that, the
        // log line below is written only on a real change, and never on the first pass while
        // _cryptoTop is still null.
        bool reordered = MoveSectionFirst(desired == "crypto" ? CryptoSection : StocksSection);
        if (reordered && _cryptoTop != null)
            LogEvent("crypto: board order now " + (desired == "crypto" ? "crypto" : "stocks") + " on top");
        _cryptoTop = desired;
        // Each header is built once and reused. The Content check avoids reassigning the same
        // visual on every refresh.
        if (_stocksHead == null) _stocksHead = MakeSectionHeader(stocksSection: true);
        if (_cryptoHead == null) _cryptoHead = MakeSectionHeader(stocksSection: false);
        if (!ReferenceEquals(StocksSectionHead.Content, _stocksHead.Root)) StocksSectionHead.Content = _stocksHead.Root;
        if (!ReferenceEquals(CryptoSectionHead.Content, _cryptoHead.Root)) CryptoSectionHead.Content = _cryptoHead.Root;
        // The stocks are no longer the whole board, so their header appears (and can collapse).
        StocksSectionHead.Visibility = stocksActive ? Visibility.Visible : Visibility.Collapsed;
        // The stocks collapse flag counts only while stock cards exist. With no stock cards the
        // header is hidden too, so a saved collapse could never be undone from here; the deck
        // stays visible.
        TickerHost.Visibility = stocksActive && _crypto.StocksCollapsed ? Visibility.Collapsed : Visibility.Visible;
        CryptoHost.Visibility = _crypto.CryptoCollapsed ? Visibility.Collapsed : Visibility.Visible;
        // Only the section that sits second gets the 10-unit top gap. With no stock cards there is
        // nothing above or below the crypto section, so both margins are zero.
        StocksSection.Margin = desired == "crypto" && stocksActive
            ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        CryptoSection.Margin = desired != "crypto" && stocksActive
            ? new Thickness(0, 10, 0, 0) : new Thickness(0);
        _stocksHead.Caret.Text = _crypto.StocksCollapsed ? "▸" : "▾";
        _cryptoHead.Caret.Text = _crypto.CryptoCollapsed ? "▸" : "▾";
        // With both sections shown, the top section only has "down" enabled and the bottom one
        // only "up". With no stock cards there is nothing to swap with, so all four arrows are
        // disabled.
        _stocksHead.Up.IsEnabled = stocksActive && desired == "crypto";
        _stocksHead.Down.IsEnabled = stocksActive && desired != "crypto";
        _cryptoHead.Up.IsEnabled = stocksActive && desired != "crypto";
        _cryptoHead.Down.IsEnabled = stocksActive && desired == "crypto";
        int stockCount = _cards.Count(c => !c.IsNewListing);
        string stockNote = stockCount == 1 ? "1 ticker" : stockCount.ToString(CultureInfo.InvariantCulture) + " tickers";
        _stocksHead.Note.Text = _crypto.StocksCollapsed ? stockNote : stockNote + " · market " +
            (StockMarketOpenNow() ? "open" : "closed");
        // While collapsed, the crypto note shows the per-coin daily changes, because the cards are
        // hidden. While expanded, it shows the coin count and feed source.
        _cryptoHead.Note.Text = _crypto.CryptoCollapsed ? CryptoSummary() : CryptoNote();
    }

    private bool MoveSectionFirst(UIElement section)
    {
        if (BoardSections.Children.IndexOf(section) == 0) return false;
        BoardSections.Children.Remove(section);
        BoardSections.Children.Insert(0, section);
        return true;
    }

    // One line summarizing what the feed is saying about the *board's* coins, e.g.
    // "3 coins · Coinbase" or "3 coins · Backup prices · volume paused".
    private string CryptoNote()
    {
        string coins = _cryptoCards.Count == 1 ? "1 coin" : _cryptoCards.Count.ToString(CultureInfo.InvariantCulture) + " coins";
        string src = _cryptoFeed.Mode switch
        {
            CryptoFeedMode.Coinbase => "Coinbase",
            CryptoFeedMode.BackupPrices => "Backup prices · volume paused",
            CryptoFeedMode.NoPrices => "No prices",
            CryptoFeedMode.Waiting => CryptoSourceText(),
            _ => "Off",
        };
        return coins + " · " + src;
    }

    private string CryptoSummary()
    {
        // A cached day start is used when there is one; otherwise it is computed from the current
        // UTC time.
        DateTimeOffset dayStart = _cryptoDayStart ?? _crypto.DayStartAt(DateTimeOffset.UtcNow);
        var parts = new List<string>();
        foreach (string product in _cryptoCoins)
        {
            string text = CryptoAsset.Base(product);
            if (_cryptoLast.TryGetValue(product, out var quote))
            {
                decimal? open = CryptoDayOpen(product, dayStart);
                if (open is > 0m)
                {
                    // Change is measured from the crypto day's open, e.g. open 50000 and last
                    // 51000 gives +2.00%. A coin with no last quote, or with a missing or zero
                    // open, shows its bare symbol, so the division never hits zero.
                    decimal pct = (quote.Item1 - open.Value) / open.Value * 100m;
                    // The minus sign is the Unicode minus (U+2212), not a hyphen. The value is
                    // printed through Math.Abs so that only this sign appears.
                    string sign = pct >= 0m ? "+" : "−";
                    text += " " + sign + Math.Abs(pct).ToString("0.00", CultureInfo.InvariantCulture) + "%";
                }
            }
            parts.Add(text);
        }
        return parts.Count == 0 ? "No coins" : string.Join(" · ", parts);
    }

    private CryptoSectionHeader MakeSectionHeader(bool stocksSection)
    {
        DockPanel dock = new DockPanel
        {
            LastChildFill = true,
            Margin = new Thickness(4, 2, 4, 8),
            Background = Brushes.Transparent,
        };
        TextBlock caret = new TextBlock
        {
            FontSize = 12,
            Width = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            ToolTip = "Collapse / expand",
        };
        caret.SetResourceReference(TextBlock.ForegroundProperty, "Brush.SectionMuted");
        TextBlock title = new TextBlock
        {
            Text = Spaced(stocksSection ? "STOCKS" : "CRYPTO · 24H"),
            FontSize = 11,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
        };
        title.SetResourceReference(TextBlock.ForegroundProperty,
            stocksSection ? "Brush.SectionStocks" : "Brush.SectionCrypto");
        TextBlock note = new TextBlock
        {
            FontSize = 11,
            MaxWidth = 560,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        note.SetResourceReference(TextBlock.ForegroundProperty, "Brush.SectionMuted");

        string who = stocksSection ? "Stocks" : "Crypto";
        Border down = SectionArrow("↓", "Move " + who + " down", () => MoveSection(stocksSection, up: false));
        Border up = SectionArrow("↑", "Move " + who + " up", () => MoveSection(stocksSection, up: true));
        Border rule = new Border
        {
            Height = 1,
            Opacity = 0.35,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        rule.SetResourceReference(Border.BackgroundProperty, "Brush.SectionMuted");

        DockPanel.SetDock(caret, Dock.Left);
        DockPanel.SetDock(title, Dock.Left);
        DockPanel.SetDock(note, Dock.Left);
        DockPanel.SetDock(down, Dock.Right);
        DockPanel.SetDock(up, Dock.Right);
        dock.Children.Add(caret);
        dock.Children.Add(title);
        dock.Children.Add(note);
        dock.Children.Add(down);
        dock.Children.Add(up);
        // The rule is added last with no dock set, so with LastChildFill it takes the space left
        // between the note and the arrows.
        dock.Children.Add(rule);

        // Clicking either the caret or the title toggles the section; the note text and the arrows
        // do not.
        caret.MouseLeftButtonUp += (_, e) => ToggleSection(stocksSection);
        title.MouseLeftButtonUp += (_, e) => ToggleSection(stocksSection);

        return new CryptoSectionHeader { Root = dock, Caret = caret, Note = note, Up = up, Down = down };
    }

    // WPF text has no letter-spacing, so a hair space goes between each glyph.
    private static string Spaced(string text) => string.Join("\u200A", text.ToCharArray());

    // One arrow control: a small bordered square carrying an arrow glyph. Disabled, it dims and
    // ignores clicks.
    private static Border SectionArrow(string glyph, string tip, Action click)
    {
        TextBlock text = new TextBlock
        {
            Text = glyph,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.SetResourceReference(TextBlock.ForegroundProperty, "Brush.SectionMuted");
        Border button = new Border
        {
            Child = text,
            Width = 22,
            Height = 18,
            Margin = new Thickness(4, 0, 0, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center,
        };
        button.SetResourceReference(Border.BorderBrushProperty, "Brush.SectionMuted");
        // Dimming is tied to IsEnabled, so disabling an arrow from ApplyCryptoSections also dims
        // it without any further code.
        button.IsEnabledChanged += (_, _) => button.Opacity = button.IsEnabled ? 1.0 : 0.30;
        button.MouseLeftButtonUp += (_, e) =>
        {
            // The click is marked handled first so it does not bubble to the header's DockPanel. A
            // disabled arrow still swallows the click but does nothing.
            e.Handled = true;
            if (button.IsEnabled) click();
        };
        return button;
    }

    // The up arrow puts that section on top; the down arrow puts the other one on top.
    private void MoveSection(bool stocksSection, bool up)
    {
        // up on the stocks header or down on the crypto header means stocks on top (true == true,
        // false == false); the other two combinations mean crypto on top.
        bool stocksOnTop = stocksSection == up;
        _crypto.BoardOrder = stocksOnTop ? "stocks" : "crypto";
        SaveCryptoSettings();
        LogEvent("crypto: board order set to " + _crypto.BoardOrder + " on top");
        ApplyCryptoSections();
        UpdateCryptoStatus();
    }

    // Collapsing a section hides its cards. The layout is saved so the collapsed state sticks
    // across restarts.
    private void ToggleSection(bool stocksSection)
    {
        if (stocksSection) _crypto.StocksCollapsed = !_crypto.StocksCollapsed;
        else _crypto.CryptoCollapsed = !_crypto.CryptoCollapsed;
        SaveCryptoSettings();
        ApplyCryptoSections();
    }

    private void SaveCryptoSettings()
    {
        // With no data folder there is nowhere to save, so layout changes last only for this
        // session.
        if (string.IsNullOrWhiteSpace(DataRoot)) return;
        // Only IO and access errors are caught and logged. The in-memory layout change still
        // applies for this session even when saving fails.
        try { _crypto.Save(DataRoot); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { LogEvent("crypto: could not save crypto.json (" + ex.Message + ")"); }
    }

    /// <summary>Bring a crypto card into view, expanding the crypto section first when it is
    /// collapsed.</summary>
    private bool ShowCoinOnBoard(string ticker, bool exactOnly)
    {
        if (_cryptoCards.Count == 0 || string.IsNullOrWhiteSpace(ticker)) return false;
        string coin = exactOnly ? ticker.Trim() : CryptoAsset.Normalize(ticker);
        // A null coin from Normalize, or a coin with no card on the board, returns false before
        // any collapse state is changed or saved.
        TickerCard? card = coin == null ? null : CryptoCard(coin);
        if (card == null) return false;
        bool turnedOn = false;
        if (_crypto.CryptoCollapsed)
        {
            // The section is expanded and saved before scrolling. A card inside a collapsed host
            // has no layout, so it could not be scrolled to.
            _crypto.CryptoCollapsed = false;         // the card is going to be shown
            SaveCryptoSettings();
            ApplyCryptoSections();
            turnedOn = true;
        }
        BringCardIntoView(card, afterLayout: turnedOn);
        return true;
    }

    // The stocks counterpart: a card in a collapsed stock section can't be seen. Returns whether
    // it expanded anything.
    private bool ExpandStocksSection()
    {
        // With no crypto cards there is no stocks header and the collapse flag is ignored, so
        // there is nothing to expand.
        if (_cryptoCards.Count == 0 || !_crypto.StocksCollapsed) return false;
        _crypto.StocksCollapsed = false;
        SaveCryptoSettings();
        ApplyCryptoSections();
        return true;
    }

    // After a section was just expanded, the pan waits for layout so the scroll extent includes
    // the newly shown cards.
    private void BringCardIntoView(TickerCard card, bool afterLayout)
    {
        if (!afterLayout)
        {
            card.BringIntoView();
            return;
        }
        // Loaded priority runs after the layout pass that the expand just queued, so the scroll
        // extent already includes the cards that were made visible.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => card.BringIntoView()));
    }

    /// <summary>One coin's crypto levels, cached per coin. Null when the data folder isn't known
    /// yet.</summary>
    private JalteTo.Core.Crypto.CryptoLevels? CryptoLevelsFor(string product)
    {
        if (string.IsNullOrWhiteSpace(DataRoot)) return null;
        if (!_cryptoLevels.TryGetValue(product, out JalteTo.Core.Crypto.CryptoLevels? levels))
        {
            levels = JalteTo.Core.Crypto.CryptoLevels.Load(DataRoot, product);
            _cryptoLevels[product] = levels;
        }
        return levels;
    }

    // Stable key for one due-episode, so the automatic build is tried once per episode.
    private static string CryptoBuildKey(CryptoBuildDue due) =>
        due.DueSince.ToString("O", CultureInfo.InvariantCulture) + "|" + due.MissingCoins.ToString(CultureInfo.InvariantCulture);

    // The daily crypto build: checks whether a build is due, runs it automatically once per
    // due-episode when that is switched on, and otherwise shows the notice chip.
    private void CheckCryptoBuild()
    {
        CheckCryptoBuildCore();
        PaintCryptoTipBuild();
    }

    private void CheckCryptoBuildCore()
    {
        // Checks are skipped while a build runs, so that the chip the build is showing is not
        // repainted as due or hidden partway through.
        if (PrepCryptoChip == null || _cryptoBuildRunning) return;
        // No coins watched, or no data folder yet: nothing to build, nothing to nag about.
        if (_cryptoCards.Count == 0 || string.IsNullOrWhiteSpace(DataRoot))
        {
            _cryptoBuildDue = null;
            HideCryptoBuildChip();
            return;
        }
        CryptoBuildDue due;
        // A failed check leaves the previous due state and the chip exactly as they were. The next
        // check tries again.
        try { due = CryptoDailyBuild.Check(DataRoot, _crypto, DateTimeOffset.Now); }
        catch (Exception) { return; }
        _cryptoBuildDue = due;
        // A build that is no longer due clears any earlier failure, so the next due episode starts
        // with the amber chip instead of the red retry.
        if (!due.Due)
        {
            _cryptoBuildFailure = null;
            HideCryptoBuildChip();
            return;
        }
        string key = CryptoBuildKey(due);
        if (_crypto.AutoBuild && _cryptoAutoTried != key)
        {
            // The key is stored before the build starts, so a later check in the same episode
            // shows the chip instead of starting a second automatic run. A new DueSince or a
            // different missing-coin count makes a new key and allows one more automatic try.
            _cryptoAutoTried = key;   // one shot per due-episode
            _ = RunCryptoBuildAsync(true);
            return;
        }
        ShowCryptoBuildDue(due);
    }

    private void HideCryptoBuildChip()
    {
        PrepCryptoChip.Visibility = Visibility.Collapsed;
        PrepCryptoChip.Spinning = false;
        PrepCryptoChip.Progress = double.NaN;
        // The tooltip content is dropped together with the chip, so no hover text remains for a
        // hidden chip.
        _cryptoBuildTip = null;   // nothing on screen now
    }

    // The notice chip: click runs the build. A failure shows as a red retry; why, the error and
    // the last run are in the hover tip.
    private void ShowCryptoBuildDue(CryptoBuildDue due)
    {
        string? failure = _cryptoBuildFailure;
        PrepCryptoChip.Visibility = Visibility.Visible;
        PrepCryptoChip.IsEnabled = true;
        PrepCryptoChip.Spinning = false;
        PrepCryptoChip.Progress = double.NaN;
        PrepCryptoChip.Content = failure != null ? CryptoFailedLabel : "Build Crypto Files";
        PrepCryptoChip.Glyph = failure != null ? "\uE7BA" : "\uE787";
        PrepCryptoChip.Meta = failure != null ? "Retry" : null;
        PrepCryptoChip.SetResourceReference(NoticePill.AccentProperty,
            failure != null ? "Notice.Red" : "Notice.Amber");
        // Reasons in priority order: never run in this folder; a new crypto day has started since
        // the last run; otherwise some board coins are missing from the last run.
        string why = due.LastRun == null
            ? "Not run yet in this data folder."
            : due.LastRun < due.DueSince
                ? "New crypto day since " + due.DueSince.ToLocalTime().ToString("h:mm tt", CultureInfo.CurrentCulture) + " (" + _crypto.DayLabel.Replace("00:00", "00:05", StringComparison.Ordinal) + ")."
                : (due.MissingCoins == 1 ? "1 coin on the board isn't in the last run."
                    : due.MissingCoins.ToString(CultureInfo.InvariantCulture) + " coins on the board aren't in the last run.");
        string topic = failure != null ? CryptoFailedLabel : "Build Crypto Files";
        _cryptoBuildTip = new ChipTip { Title = topic }
            .Badge(failure != null ? "NEEDS YOU" : "DUE", failure != null ? NoticeRedHex : NoticeAmberHex)
            .Row("Why", why)
            .Row("Error", failure)
            .Row("Last run", due.LastRun is { } lastRun ? lastRun.ToLocalTime().ToString("ddd MMM d, h:mm tt", CultureInfo.CurrentCulture) : "never in this data folder")
            .Row("Automatic", _crypto.AutoBuild ? "On · every day, weekends too" : "Off (Settings → Data feeds → Crypto)")
            // The side effects the bare word "Build" hides: each coin's daily file AND the live levels the
            // cards use — BR (from the first minute) and the 5-day value area.
            .Note(CryptoBuildPurpose())
            .FootNote(failure != null ? "Click to retry." : "Click to run it now (a few seconds). The notice hides when it's done.");
    }

    private int CryptoKeepDays()
    {
        IAppSettings? settings = _liveSettings ?? _boardSettings;
        // Live settings come first, then board settings. With neither set, old 1-minute files are
        // kept for 90 days, and the tooltip text states the same number.
        return settings?.KeepDailyFilesDays ?? 90;
    }

    // What one build run does, spelled out for the chip's tooltip.
    private string CryptoBuildPurpose() =>
        "Saves each coin's daily history and the levels the cards use from the first minute of the crypto day: "
        + "BR (breakout risk) and the 5-day value area (VA / VL / WC). Also removes 1-minute files older than "
        + CryptoKeepDays().ToString(CultureInfo.InvariantCulture) + " days.";

    // The status footer tooltip's build line: the last run (local time), "due" while a day is
    // owed, or "running…" mid-build.
    private void PaintCryptoTipBuild()
    {
        if (CryptoTipBuild == null) return;
        // Order: running wins. Next, a check that says not due shows the last run with its ok
        // flag. No check yet shows a dash. Otherwise the build is owed, and a stored failure turns
        // "due" into "failed".
        CryptoTipBuild.Text = _cryptoBuildRunning ? "Daily build: running…"
            : _cryptoBuildDue is { Due: false } done
                ? (done.LastRun is { } lr
                    ? "Daily build: " + lr.ToLocalTime().ToString("h:mm tt", CultureInfo.CurrentCulture)
                      + (done.LastOk ? " ✓" : " (some coins failed)")
                    : "Daily build: —")
                : _cryptoBuildDue == null
                    ? "Daily build: —"
                    : (_cryptoBuildFailure != null ? "Daily build: failed" : "Daily build: due");
    }

    // Click runs the build the notice is about.
    private async void PrepCryptoChip_Click(object sender, RoutedEventArgs e)
    {
        // An async void handler has no caller to catch errors, so any exception from the build is
        // logged here instead of reaching the dispatcher.
        try { await RunCryptoBuildAsync(false).ConfigureAwait(true); }
        catch (Exception ex) { LogEvent("crypto: daily build error " + ex.GetType().Name + ": " + ex.Message); }
    }

}
