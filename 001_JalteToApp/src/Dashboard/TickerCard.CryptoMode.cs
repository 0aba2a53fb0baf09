using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalteTo.Core.Crypto;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.App.Services;

namespace JalteTo.App.Dashboard;

public partial class TickerCard
{
    /// <summary>
    /// The signals in force right now, as the convergence tags ("trap",
    /// "bb_bear", "pre_up", "rt_breakout", …): one read of the card's live state.
    /// </summary>
    public HashSet<string> ReadConvergenceSignals()
    {
        var hits = ReadSetupSignals();

        // ---- Live chips --------------------------------------------------
        if (_liveChips.TryGetValue("BB", out var bbChip))
        {
            if (Same(bbChip.Fill, "#FF6666")) hits.Add("bb_bear");
            if (Same(bbChip.Fill, "#FFFF00")) hits.Add("bb_squeeze");
        }

        // Only an "AV" label yields a tag. A dark-red fill means bear, and any other fill counts
        // as bull.
        if (_liveChips.TryGetValue("VS", out var vsChip) && vsChip.Label == "AV")
            hits.Add(Same(vsChip.Fill, "#8B0000") ? "av_bear" : "av_bull");

        if (_liveChips.TryGetValue("WM", out var wmChip))
        {
            if (wmChip.Label == "W") hits.Add("wm_wash");
            if (wmChip.Label == "T") hits.Add("wm_trap");
            if (wmChip.Label == "M")
            {
                // Both greens count as a bullish MACD. Fill comparisons are case-insensitive
                // through Same, so "#77dd77" matches too.
                if (Same(wmChip.Fill, "#77DD77") || Same(wmChip.Fill, "#90EE90")) hits.Add("macd_bull");
            }
            if (wmChip.Label == "M" && Same(wmChip.Fill, "#FF6666")) hits.Add("macd_bear");
        }

        if (_liveChips.TryGetValue("SM", out var smChip))
        {
            if (smChip.Label == "PRE↑") hits.Add("pre_up");
            if (smChip.Label == "PRE↓") hits.Add("pre_down");
        }

        if (_liveChips.TryGetValue("RS", out var rsChip))
        {
            // The RSI fallback runs only when there is no RS chip at all. An RS chip of any other
            // color suppresses both tags rather than deferring to the snapshot.
            if (Same(rsChip.Fill, "#00CC44")) hits.Add("rs_rising");
            if (Same(rsChip.Fill, "#CC0000")) hits.Add("rs_falling");
        }
        else if (_snap is { Rsi: { } rsi, RsiPrev: { } rsiPrev })
        {
            // No RS chip: fall back to the snapshot's RSI and its previous
            // reading (45-55 no-trade band).
            if (rsi > rsiPrev && rsi < 45m) hits.Add("rs_rising");
            // Rising needs RSI to climb while still under 45, and falling needs it to drop while
            // over 55. For example, 42 → 44 adds rs_rising, but 50 → 52 adds nothing.
            if (rsi < rsiPrev && rsi > 55m) hits.Add("rs_falling");
        }

        // ---- Fired level rules -------------------------------------------
        foreach (var (rule, signal) in new[]
        {
            ("trap", "trap"), ("rejectVal", "reject_val"), ("vahHold", "vah_hold"),
            ("bearUnderVal", "bear_under_val"), ("valDefended", "val_defended"),
            ("pocMagnet", "poc_magnet"), ("chop", "chop"), ("squeeze", "va_squeeze"),
            ("accumBag", "accum_bag"), ("bagholder", "bagholder"), ("secureBag", "secure_bag"),
        })
        {
            if (_firedRules.Contains(rule)) hits.Add(signal);
        }

        // ---- Right of the ticker -----------------------------------------
        switch (_rightOfTicker?.Key)
        {
            case "rtBreakout": hits.Add("rt_breakout"); break;
            case "rtStretch": hits.Add("rt_stretch"); break;
            case "rtBreakdown": hits.Add("rt_breakdown"); break;
            case "rtFailedBreak": hits.Add("rt_failed"); break;
        }

        // ---- Right of the price ------------------------------------------
        if (_rightOfPrice is { } poc
            && (poc.Color == "#00CC88" || poc.Color == "#FF6666"))
        {
            hits.Add(poc.Glyph == "↑" ? "poc_up" : "poc_down");
        }

        // ---- Price vs VWAP -----------------------------------------------
        if (LastPrice is { } priceNow)
        {
            // The session VWAP is preferred, and the snapshot's VWAP is used when none is on hand.
            // A zero or negative reference adds neither above_vwap nor below_vwap. A price exactly
            // at VWAP counts as above.
            var vwapRef = _sessionVwap ?? _snap?.Vwap;
            if (vwapRef is { } vRef && vRef > 0m)
                hits.Add(priceNow >= vRef ? "above_vwap" : "below_vwap");
        }

        // ---- Slot icons: AE and the EP slots -----------------------------
        if (_slotIcons.TryGetValue("AE", out var aeIcon) && aeIcon != null)
        {
            // Unrecognised glyphs map to null and add nothing. The fire-bird key includes a
            // zero-width joiner, so it must match that exact sequence.
            var aeSignal = aeIcon.Glyph switch
            {
                "🔎" => "band_touch",
                "🎯" => "band_strong_touch",
                "⏳" => "band_waiting",
                "🦘" => "band_bounce",
                "🔥" => "band_recovery",
                "🐦\u200D🔥" => "band_very_strong",
                "🖐" => "band_rejection",
                _ => null,
            };
            if (aeSignal is not null) hits.Add(aeSignal);
        }

        // Each EP slot is read independently, so duplicate glyphs across slots collapse into a
        // single tag in the set.
        foreach (var epSlot in new[] { "EP1", "EP2", "EP3" })
        {
            if (!_slotIcons.TryGetValue(epSlot, out var epIcon) || epIcon == null)
                continue;
            var epSignal = epIcon.Glyph switch
            {
                "🌟" => "ep_strong_up",
                "🏹" => "ep_good_up",
                "🌱" => "ep_mild_up",
                "🌀" => "ep_neutral",
                "🍁" => "ep_mild_down",
                "🧊" => "ep_good_down",
                "⛈\uFE0F" => "ep_strong_down",
                _ => null,
            };
            if (epSignal is not null) hits.Add(epSignal);
        }

        if (_earningsDue) hits.Add("ern_soon");
        if (_snap?.News is not null) hits.Add("news");
        if (_snap?.DailyMove is not null) hits.Add("daily_move");

        // Cycle signals are added last, into the same set, after every chip and slot has been
        // read.
        AddCycleSignals(hits);

        return hits;
    }

    private static bool Same(string? a, string b) =>
        string.Equals(a, b, System.StringComparison.OrdinalIgnoreCase);

    // ---- Crypto mode -----------------------------------------------------

    /// <summary>True once <see cref="SetCryptoMode"/> flipped the card.</summary>
    public bool IsCrypto { get; private set; }
    /// <summary>Coinbase product id the card is currently wired to.</summary>
    public string? CryptoProduct { get; private set; }

    /// <summary>
    /// The backup feed is carrying the coin, so the VS cell is parked at
    /// "VS·" (see <see cref="CryptoFeedMode"/>).
    /// </summary>
    private bool CryptoVolumePaused
        => IsCrypto
           && _cryptoMode is CryptoFeedMode.Binance or CryptoFeedMode.Off;

    /// <summary>
    /// Flip this card to the crypto layout: the crypto table replaces the
    /// equity grid, the symbol clicks into Long Crypto, and the star hides.
    /// </summary>
    public void SetCryptoMode(string product, string dayLabel)
    {
        // The product id is normalised (null → empty, trimmed, upper-cased) before it is stored
        // and used for lookups. The meme check below is still passed the raw product.
        string p = (product ?? "").Trim().ToUpperInvariant();
        IsCrypto = true;
        CryptoProduct = p;
        // A blank day label defaults to "00:00 UTC". The label also decides the Session title
        // below: any "ET" in it, ignoring case, gives "Session (ET)".
        _cryptoDayLabel = string.IsNullOrWhiteSpace(dayLabel) ? "00:00 UTC" : dayLabel.Trim();

        TickerLabel.Text = CryptoAsset.Base(p);
        FitTicker();
        ApplyCryptoHeaderLayout();
        TickerLabel.ToolTip = CryptoAsset.NameOf(p) + " · " + p + " · Coinbase · trades 24/7\n"
                              + "Click to add a Long Crypto position";
        TickerLabel.Cursor = System.Windows.Input.Cursors.Hand;
        FavoriteIcon.Cursor = System.Windows.Input.Cursors.Arrow;

        // The table layout: only crypto tickers get it, the equity grid folds.
        BuildCryptoTable();
        if (_cryptoSessionTitle != null)
            _cryptoSessionTitle.Text = _cryptoDayLabel.Contains("ET", System.StringComparison.OrdinalIgnoreCase)
                ? "Session (ET)"
                : "Session (UTC)";
        // The equity grid collapses and the crypto table shows in the same grid row, so only one
        // of them is ever visible.
        TableHost.Visibility = Visibility.Collapsed;
        if (_cryptoTable != null) _cryptoTable.Visibility = Visibility.Visible;

        // The coin badge and its meme call.
        BuildCryptoBadge();
        if (_cryptoBadge != null)
            _cryptoBadge.ToolTip = "Crypto · trades 24/7 · change since " + _cryptoDayLabel;
        ShowMemeBadge(CryptoAsset.IsMeme(product ?? ""));

        // The card takes the coin's color all the way around.
        CardChrome.BorderBrush = CryptoBrush(CryptoAccentHex);
        ChartButton.ToolTip = "Intraday chart: price since " + _cryptoDayLabel + " (crypto trades 24/7)";
        PaintCryptoPriceTip();

        // A price already on hand shows right away.
        if (_snap != null && _last is { } lp && lp > 0m)
        {
            PriceLabel.Text = CryptoAsset.Money(lp);
            PaintCryptoChange(lp, null);
        }

        // Contrast is applied after the table and badge are built, because it scales their titles
        // and toggles their tooltips.
        ApplyCryptoContrast();

        CryptoAfterPaint();
    }

    /// <summary>
    /// Hand the card a worker read: keeps the metrics, highlights the price
    /// and repaints the crypto chips (trend, reclaim, ranges, compression, reaction).
    /// </summary>
    public void ApplyCryptoMetrics(JalteTo.Core.Crypto.CryptoMetrics metrics)
    {
        if (metrics == null) return;
        _cryptoMetrics = metrics;
        var last = _last ?? _snap?.LastPrice;
        // The highlight is skipped while no positive price is known. The chips are still repainted
        // from the metrics.
        if (last is { } price && price > 0) PaintCryptoPriceHighlight(price);
        foreach (var chip in metrics.Chips)
        {
            Paint(chip.Id, chip.Fill);
            Tip(chip.Id, chip.Tip);
        }
        PaintCryptoPriceTip();
    }

    /// <summary>
    /// The Last sliver's tooltip, rebuilt from the coin state already
    /// known: the day's open, the since-day-start VWAP, both ranges with
    /// "where in the range" percentages, and the feed that produced it.
    /// </summary>
    private void PaintCryptoPriceTip()
    {
        static string Pct(decimal v) => v.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%";
        static string Pos(decimal price, decimal lo, decimal hi)
            => hi > lo ? ((price - lo) / (hi - lo) * 100).ToString("0", CultureInfo.InvariantCulture) + "% of the way up" : "—";
        if (!IsCrypto) return;

        string product = CryptoProduct ?? "";
        var card = new ChipTip
        {
            Title = CryptoAsset.Base(product) + " · " + CryptoAsset.NameOf(product) + " price",
            Cadence = ChipCadence.Live,
            CadenceNote = "Coinbase · trades 24/7 · day starts " + _cryptoDayLabel,
        };
        decimal last = _last ?? _snap?.LastPrice ?? 0m;
        // Without a positive price, the tip holds only the waiting note, and nothing below is
        // computed.
        if (last <= 0m)
        {
            card.Note("Waiting for the first Coinbase price.");
            SetIconTip(PriceChip, card.Encode());
            return;
        }

        var source = string.IsNullOrWhiteSpace(_lastSource) ? "Coinbase" : _lastSource;
        card.Row("Last",
            CryptoAsset.Money(last) + " · " + source +
            (_lastAt is { } at ? " · " + at.ToLocalTime().ToString("h:mm:ss tt", CultureInfo.InvariantCulture) : ""));

        if (_snap?.PrevClose is { } open && open > 0m)
        {
            // Change since the day's open. The snapshot's PrevClose serves as that open: 100 → 103
            // shows +3.00%, colored green from zero upward.
            decimal pct = (last - open) / open * 100m;
            card.Row("Since " + _cryptoDayLabel,
                CryptoAsset.Money(open) + " → " + Pct(pct),
                pct >= 0m ? "#77DD77" : "#FF6666");
        }

        if (_sessionVwap is { } vwap && vwap > 0m)
        {
            decimal dist = (last - vwap) / vwap * 100m;
            card.Row("VWAP since " + _cryptoDayLabel,
                CryptoAsset.Money(vwap) + " · " + (dist > 0.2m ? "above" : dist < -0.2m ? "below" : "at")
                + " (" + Pct(dist) + ")");
        }

        var m = _cryptoMetrics;
        if (m?.High24 is { } hi24 && m.Low24 is { } lo24)
            card.Row("24h range",
                CryptoAsset.Money(lo24) + " – " + CryptoAsset.Money(hi24) + " · " + Pos(last, lo24, hi24));
        if (m?.High30 is { } hi30 && m.Low30 is { } lo30)
            card.Row("30-day range",
                CryptoAsset.Money(lo30) + " – " + CryptoAsset.Money(hi30) + " · " + Pos(last, lo30, hi30));
        if (m?.Volume24Usd is { } vol && vol > 0m)
            card.Row("24h volume",
                "$" + (vol >= 1_000_000_000m ? (vol / 1_000_000_000m).ToString("0.00", CultureInfo.InvariantCulture) + "B"
                      : (vol / 1_000_000m).ToString("0.0", CultureInfo.InvariantCulture) + "M") + " on Coinbase");

        if (_cryptoMode is CryptoFeedMode.Binance or CryptoFeedMode.Off)
            card.Note("Coinbase isn't answering: this price comes from the backup feed (Alpaca / Yahoo).");

        // Where the price stands in the 30-day range, in the PriceHighlights
        // palette, so a coin's price cell reads like one that carries analyst targets.
        string key = PriceHighlights.KeyForRange(last, m?.Low30, m?.High30);
        // When either 30-day bound is missing, RangePosition gives no value and the row says it is
        // waiting. The key is still computed from the same inputs.
        if (PriceHighlights.RangePosition(last, m?.Low30, m?.High30) is { } pos)
        {
            string where = key switch
            {
                "well_below" => "well below (near the 30-day low)",
                "below" => "below",
                "slightly_below" => "slightly below",
                "at" => "mid-range",
                "slightly_above" => "slightly above",
                "above" => "above",
                _ => "well above (near the 30-day high)",
            };
            card.Row("Color", (pos * 100m).ToString("0", CultureInfo.InvariantCulture) + "% of the 30-day range → " + where, PriceHighlights.FillFor(key));
            foreach (var (k, label) in PriceHighlights.RangeLabels)
                card.Swatch(PriceHighlights.FillFor(k), label, k == key);
        }
        else card.Row("Color", "waiting for the 30-day range (daily data)");

        card.FootNote("Coins have no analyst target: the color shows where the price sits in its 30-day range (same colors as Settings → Appearance price highlights).");

        SetIconTip(PriceChip, card.Encode());
    }

    /// <summary>Where the card's bars are coming from, and how healthy it is.</summary>
    public void SetCryptoSource(JalteTo.Core.Crypto.CryptoFeedMode mode, string text)
    {
        BuildCryptoSource();
        // Only a change of the volume source's state touches the grid.
        bool wasPaused = CryptoVolumePaused;
        _cryptoMode = mode;

        if (_cryptoSourceDot != null)
            _cryptoSourceDot.Fill = CryptoBrush(mode switch
            {
                CryptoFeedMode.Live => "#3FBF7F",     // green
                CryptoFeedMode.Binance => "#E0A100",   // amber: backup feed
                CryptoFeedMode.Off => "#EB5757",      // red
                _ => "#8B9BB0",                       // gray: waiting
            });
        if (_cryptoSourceText != null) _cryptoSourceText.Text = text ?? "";
        if (_cryptoSourceRow != null)
            _cryptoSourceRow.ToolTip = string.IsNullOrWhiteSpace(text) ? null : text;

        // Paused wins over the restore. Moving between Binance and Off keeps the VS cell parked
        // and is not treated as a recovery.
        if (CryptoVolumePaused)
        {
            // The VS cell goes quiet while the backup feed carries the coin.
            PaintVsPause();
        }
        else if (wasPaused)
        {
            RestoreVsAfterPause();
        }
    }

    /// <summary>
    /// The change cell on live crypto bars: measured from the live previous
    /// close, with the snapshot's previous close as a fallback.
    /// </summary>
    private void PaintCryptoChange(decimal last, decimal? livePrevClose)
    {
        // The live previous close wins only when it is positive. Otherwise the snapshot's
        // PrevClose is tried, again only when positive. A null or non-positive basis leaves the
        // change cell untouched instead of dividing by zero.
        decimal? basis = (livePrevClose > 0m ? livePrevClose : null)
                         ?? (_snap?.PrevClose is > 0m ? _snap.PrevClose : null);
        if (basis is not { } prev || prev <= 0m) return;

        // Percent change from the basis, rounded to two places with halves away from zero, so 100
        // → 101.005 gives +1.01 rather than banker's +1.00. The format strings give an explicit
        // sign on both sides and a bare 0.00 for no change.
        decimal pct = decimal.Round((last - prev) / prev * 100m, 2, MidpointRounding.AwayFromZero);
        ChangeLabel.Text = pct.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture) + "%";
        PaintChange(pct >= 0m ? "Brush.ChangeUp" : "Brush.ChangeDown");
    }

    /// <summary>
    /// After the cells are cleared and repainted: repaint the VWAP chip and
    /// the price tip, and park the VS cell again while the volume is paused.
    /// A no-op off the crypto layout.
    /// </summary>
    private void CryptoAfterPaint()
    {
        if (!IsCrypto) return;
        PaintCryptoVwap();
        PaintCryptoPriceTip();
        if (CryptoVolumePaused) PaintVsPause();
    }

    /// <summary>
    /// After the cells are blanked: put the coin's ticker back and reapply
    /// the crypto header layout.
    /// </summary>
    private void CryptoAfterBlank()
    {
        if (!IsCrypto || string.IsNullOrWhiteSpace(CryptoProduct)) return;
        TickerLabel.Text = CryptoAsset.Base(CryptoProduct);
        FitTicker();
        ApplyCryptoHeaderLayout();
    }

    private void ApplyCryptoHeaderLayout()
    {
        if (!IsCrypto || string.IsNullOrWhiteSpace(CryptoProduct)) return;
        string ticker = CryptoAsset.Base(CryptoProduct);
        // Coin tickers are kept to four characters.
        TickerLabel.Text = ticker.Length > 4 ? ticker[..4] : ticker;
        FavoriteIcon.Visibility = Visibility.Collapsed;
        TickerCluster.Orientation = Orientation.Vertical;
        // Move right-of-ticker slot onto the change block (below the 24h change).
        if (RightOfTickerIcon.Parent is Panel oldParent && oldParent != ChangeHost)
        {
            oldParent.Children.Remove(RightOfTickerIcon);
            ChangeHost.Children.Add(RightOfTickerIcon);
        }
        double baseSize = TickerLabel.FontSize > 0 ? TickerLabel.FontSize : 14;
        // The cluster width scales with the font: 14 pt × 4.4 = 61.6, rounded up to 62 px. A font
        // size of zero or less falls back to 14.
        double dashboardWidth = Math.Ceiling(baseSize * 4.4);
        TickerCluster.Width = dashboardWidth;
        TickerCluster.Margin = new Thickness(0, 0, 4, 0);
        TickerLabel.Margin = new Thickness(0);
        TickerLabel.MinWidth = 0;
        TickerLabel.MaxWidth = dashboardWidth;
        TickerLabel.TextTrimming = TextTrimming.CharacterEllipsis;
        ChangeOpen.Visibility = Visibility.Collapsed;
        ChangeClose.Visibility = Visibility.Collapsed;
        // The change text shrinks to 82% of the base, so 14 pt becomes 11.5 pt.
        double compactChange = Math.Round(baseSize * 0.82, 1);
        ChangeLabel.FontSize = compactChange;
        ChangeLabel.MinWidth = 0;
        ChangeHost.Margin = new Thickness(0, -1, 0, 0);
        RightOfTickerIcon.FontSize = ChangeLabel.FontSize;
        RightOfTickerIcon.MinWidth = 0;
        RightOfTickerIcon.Margin = new Thickness(3, 0, 0, 0);
    }

    /// <summary>
    /// The crypto VWAP chip: the price's distance from the session VWAP
    /// since the day start (the last bar's close when no live price is on
    /// hand). Green above, yellow at it, red below.
    /// </summary>
    private void PaintCryptoVwap()
    {
        string day = _cryptoDayLabel;
        // Without a live price, the close of the latest prepared bar stands in. With neither, or
        // no positive VWAP, the chip shows gray and waiting.
        decimal? price = _last
                         ?? (_sessionPrepared.Count > 0 ? _sessionPrepared[^1].Close : null);
        if (_sessionVwap is not { } vwap || vwap <= 0m || price is not { } p || p <= 0m)
        {
            Paint("VW", "#D3D3D3");
            Tip("VW", "VW VWAP since " + day + ": waiting for bars");
            return;
        }

        decimal dist = (p - vwap) / vwap * 100m;
        string fill;
        string label;
        if (dist > 0.2m) { fill = "#77DD77"; label = "Above VWAP"; }
        else if (dist < -0.2m) { fill = "#FF6666"; label = "Below VWAP"; }
        else { fill = "#FCFFA4"; label = "At VWAP"; }

        Paint("VW", fill);
        Tip("VW", "VW VWAP since " + day + ": "
                  + CryptoAsset.Money(vwap) + " · " + label);
    }

    /// <summary>
    /// Park the VS cell of a volume-paused crypto card: its live chip drops,
    /// the label reads "VS·" and the cell goes gray.
    /// </summary>
    private void PaintVsPause()
    {
        // The VS live chip is dropped so ReadConvergenceSignals cannot report av_bear or av_bull
        // while volume is paused.
        _liveChips.Remove("VS");
        if (_blocks.TryGetValue("VS", out var vs)) vs.SetLabel("VS·");
        Paint("VS", "#D3D3D3");
        Tip("VS", VsPauseTip);
    }

    /// <summary>
    /// The source feed came back: drop the pause label.
    /// </summary>
    private void RestoreVsAfterPause()
    {
        if (_blocks.TryGetValue("VS", out var vs)) vs.SetLabel("VS");
        // With bars on hand, the live chips are rebuilt from them. Otherwise the VS raw fill is
        // cleared and the cell returns to its pending state.
        if (_sessionPrepared.Count > 0)
        {
            // The day's bars are in hand: repaint the live chips.
            PaintLiveChips(_sessionPrepared);
        }
        else if (vs != null)
        {
            // No bars yet: drop back to the ordinary waiting cell.
            _rawFills.Remove("VS");
            vs.SetEmpty();
            vs.SetTip(LiveChipTips.Pending("VS"));
        }
    }

    /// <summary>Apply the display's type and tooltip settings to the crypto table.</summary>
    private void ApplyCryptoContrast()
    {
        if (!IsCrypto) return;
        double scale = ThemeColor.TableFontScale(DashboardTheme.SideGap);
        var weight = DashboardTheme.BoldColumnTitles ? FontWeights.Bold : FontWeights.SemiBold;
        foreach (var title in _cryptoTitles)
        {
            title.FontSize = 10 * scale;
            title.FontWeight = weight;
        }

        // The wide metric blocks follow suit.
        foreach (string wide in CryptoWideLabels)
        {
            if (_blocks.TryGetValue(wide, out var b))
                b.SetScale(scale, 16, 7, 0.5);
        }

        // Hover explanations follow the display's tooltips toggle.
        bool tips = DashboardTheme.ShowHoverTooltips;
        EnableTip(TickerLabel, tips);
        if (_cryptoBadge != null) EnableTip(_cryptoBadge, tips);
        if (_cryptoSourceRow != null) EnableTip(_cryptoSourceRow, tips);

        // The coin color is reapplied last.
        CardChrome.BorderBrush = CryptoBrush(CryptoAccentHex);
    }

    /// <summary>Three-section crypto table (vs BTC, Session, Activity), built once beside the equity grid and hidden.</summary>
    private void BuildCryptoTable()
    {
        // The table is built at most once per card. Later calls reuse it.
        if (_cryptoTable != null) return;
        var grid = new Grid
        {
            Margin = TableHost.Margin,
            Visibility = Visibility.Collapsed,
        };
        Grid.SetRow(grid, 1);
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 12 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 12 });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        AddCryptoSection(grid, 0, "vs BTC", 2, new[]
        {
            ("SR", "RS"), ("C1", "C1"), ("C3", "C3"), ("C5", "C5"),
        }, "#DFE5F3", "#2C4A8F");
        _cryptoSessionTitle = AddCryptoSection(grid, 2, "Session (UTC)", 3, new[]
        {
            ("WC", "WC"), ("VL", "VL"), ("VA", "VA"), ("VW", "VW"),
            ("RG", "RG"), ("AT", "AT"),
        }, null, null);
        AddCryptoSection(grid, 4, "Activity", 3, new[]
        {
            ("V24", "V24"), ("VR", "VR"), ("VO", "VO"),
            ("D30", "30D"), ("HI", "HI"), ("LO", "LO"),
        }, null, null);

        // The table is added to TableHost's parent panel, only when that parent is a Panel, so it
        // shares the equity grid's row.
        if (TableHost.Parent is Panel panel) panel.Children.Add(grid);
        _cryptoTable = grid;
        ApplyTableType();
        ApplyHoverTips();
    }

}
