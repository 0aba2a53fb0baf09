using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalteTo.App.Services;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard;

public partial class TickerCard : UserControl
{
    private static void TryFill(Border chip, string hex, TextBlock label)
    {
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            chip.Background = brush;
            // Rec. 601 luma weights summing to 1000, giving 0..255. For example, pure red
            // (255,0,0) gives 76, which is below 140, so the label turns white; light grey
            // (200,200,200) gives 200, so the label turns black.
            var luma = (color.R * 299 + color.G * 587 + color.B * 114) / 1000;
            label.Foreground = luma < 140 ? Brushes.White : Brushes.Black;
        }
        catch (FormatException) { }
    }

    // Stamp a tip on the 1..N cells of a sub-range from the weekly analysis rows.
    private void TipRange(TickerSnapshot snap, string prefix, int count)
    {
        for (int i = 1; i <= count; i++)
        {
            var key = prefix + i;
            snap.Analysis.TryGetValue(key, out var row);
            Tip(key, FileColors.RiskChipTip(key, row, snap.WeeklyAt, snap.WeeklyFile));
        }
    }

    private void TryTitleFill(string hex)
    {
        // This check runs before the raw is stored, so the waiting colour never becomes
        // _stabilityRaw. A palette switch therefore repaints the last real colour or nothing, and
        // never the charcoal.
        if (hex == "#2C3642") return;     // synthetic waiting button keeps its own charcoal
        _stabilityRaw = hex;
        // Palette mapping happens after the raw is saved. RepaintPalette calls back here with the
        // raw, so the mapping is applied fresh and never stacked.
        hex = JalteTo.Core.Display.CardPalette.Current.Map("STB", hex) ?? hex;
        try
        {
            var color = (Color)ColorConverter.ConvertFromString(hex);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            StabilityHeader.Background = brush;
            StabilityTitle.Foreground =
                (color.R * 299 + color.G * 587 + color.B * 114) / 1000 < 140
                    ? Brushes.White : Brushes.Black;
        }
        catch (FormatException) { }
    }

    // The headline and its family follow the change direction, live.
    private void PaintChange(string brushKey)
    {
        _changeBrush = brushKey;
        TickerLabel.SetResourceReference(TextBlock.ForegroundProperty,
            JalteTo.Core.Display.CardPalette.Current.TickerByStatus
                ? brushKey.Replace("Brush.Change", "Brush.Ticker")
                : "Brush.CardInk");
        ChangeOpen.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        ChangeLabel.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        ChangeClose.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
    }

    // The chip-contrast toggles, applied live.
    private void ApplyContrast()
    {
        var strongColumn = DashboardTheme.BoldColumnTitles
            ? FontWeights.Bold : FontWeights.SemiBold;
        StabilityTitle.FontWeight = strongColumn;
        EarningsTitle.FontWeight = strongColumn;
        MarketTitle.FontWeight = strongColumn;
        QualityTitle.FontWeight = strongColumn;
        TickerLabel.FontWeight = DashboardTheme.BoldTickerName
            ? FontWeights.Bold : FontWeights.SemiBold;
        FitTicker();

        // Daily change follows its own chip weight; with the bold toggle on,
        // bold is a floor.
        var changeWeight = DashboardTheme.PriceChangeFontWeight;
        // Bold acts as a floor only: a weight already at or above Bold (OpenType 700) passes
        // through, e.g. Black (900) stays Black, while Normal (400) becomes Bold. The price label
        // always keeps the raw chip weight.
        var changeWeight2 = !DashboardTheme.BoldDailyChange
                                   || changeWeight.ToOpenTypeWeight()
                                        >= FontWeights.Bold.ToOpenTypeWeight()
            ? changeWeight
            : FontWeights.Bold;
        PriceLabel.FontWeight = changeWeight;
        ChangeLabel.FontWeight = changeWeight2;
        ChangeOpen.FontWeight = changeWeight2;
        ChangeClose.FontWeight = changeWeight2;

        var stretch = DashboardTheme.PriceChangeStretch;
        // At a stretch of exactly 1.0 the shared Identity is used, so no transform object is
        // allocated. Any other value scales only Y, so width and column alignment stay the same.
        System.Windows.Media.Transform changeStretch = stretch == 1.0
            ? System.Windows.Media.Transform.Identity
            : new System.Windows.Media.ScaleTransform(1.0, stretch);   // vertical only; chips get taller

        PriceLabel.LayoutTransform = changeStretch;
        ChangeHost.LayoutTransform = changeStretch;
        var tStretch = DashboardTheme.TickerStretch;
        TickerLabel.LayoutTransform = tStretch == 1.0
            ? System.Windows.Media.Transform.Identity
            : new System.Windows.Media.ScaleTransform(1.0, tStretch);

        // The live chips follow the dark-text toggle.
        foreach (var id in LiveIds)
            if (_blocks.TryGetValue(id, out var block)) block.SetEmphasis(DashboardTheme.DarkCardText);

        // Each card takes half of the user's gaps on each side so the space
        // is between cards.
        Margin = new Thickness(DashboardTheme.SideGap / 2,
            DashboardTheme.RowGap / 2,
            DashboardTheme.SideGap / 2,
            DashboardTheme.RowGap / 2);

        ApplyHoverTips();
        ApplyTableType();
        RepaintPalette();
        ApplyCryptoContrast();
        ApplyNewListingContrast();
    }

    // The hover-tooltip switch, applied live to the card, its header
    // elements and every chip.
    private void ApplyHoverTips()
    {
        bool hover = DashboardTheme.ShowHoverTooltips;

        EnableTip(this, hover);
        EnableTip(PriceChip, hover);
        EnableTip(WilliamsSlot, hover);
        EnableTip(FavoriteIcon, hover);
        EnableTip(RightOfTickerIcon, hover);
        EnableTip(RightOfPriceIcon, hover);
        EnableTip(StabilityHeader, hover);
        EnableTip(EarningsHeader, hover);
        EnableTip(MarketHeader, hover);
        EnableTip(QualityHeader, hover);
        foreach (var block in _slots.Values) block.ApplyHover();
        foreach (var block in _blocks.Values) block.ApplyHover();
    }

    // Off clears the show duration; on holds tips for 20000 ms so the mouse
    // can travel between a header and its cells.
    private static void EnableTip(DependencyObject target, bool on)
    {
        ToolTipService.SetIsEnabled(target, on);
        // When tips are off, the show duration is zeroed as well as disabled, and the method
        // returns early. Only the enabled path sets the 20000 ms hold.
        if (target is FrameworkElement fe && !on)
        {
            ToolTipService.SetShowDuration(fe, 0);
            return;
        }
        if (target is FrameworkElement tip)
            ToolTipService.SetShowDuration(tip, 20000);
    }

    // Table Type: the card stamps its titles, name, price and cells with
    // sizes scaled from the user's gap setting.
    private void ApplyTableType()
    {
        // Font size derives from the gap setting. With a scale of 1.2, titles and labels are 12
        // and the favourite glyph is 15.6.
        double scale = ThemeColor.TableFontScale(DashboardTheme.SideGap);
        double name = 10 * scale;
        StabilityTitle.FontSize = name;
        EarningsTitle.FontSize = name;
        MarketTitle.FontSize = name;
        QualityTitle.FontSize = name;
        TickerLabel.FontSize = name;
        ChangeOpen.FontSize = name;
        ChangeLabel.FontSize = name;
        ChangeClose.FontSize = name;
        PriceLabel.FontSize = name;
        FavoriteIcon.FontSize = name * 1.3;
        FavoriteIcon.MinWidth = Math.Ceiling(name * 1.2);
        FavoriteIcon.Margin = new Thickness(0, 0, 1, 0);
        // This is set before FitTicker so the fit measures against the final minimum width.
        TickerLabel.MinWidth = 32;
        FitTicker();
        TickerLabel.Margin = new Thickness(0, 0, 3, 0);
        RightOfTickerIcon.FontSize = name;
        RightOfTickerIcon.MinWidth = 16;
        RightOfTickerIcon.Margin = new Thickness(0, 0, 2, 0);

        // Room in the cell for the widest daily change and price.
        // Replacement data (shorter text) just leaves blank space.
        ChangeLabel.MinWidth = 44;
        PriceLabel.MinWidth = 56;
        ChangeHost.Margin = new Thickness(0);

        // The price wrappers.
        WilliamsSlot.Width = 10;
        WilliamsSlot.Height = 10;       // dot-sized
        WilliamsSlot.Margin = new Thickness(0, 0, 3, 0);
        PriceChip.Padding = new Thickness(5, 1, 5, 1);
        PriceChip.Margin = new Thickness(0, 0, 3, 0);
        RightOfPriceIcon.FontSize = name * 1.6;     // glyphs, not text
        RightOfPriceIcon.FontWeight = FontWeights.Bold;
        RightOfPriceIcon.MinWidth = 20;
        RightOfPriceIcon.Margin = new Thickness(0);   // no indent; nothing should shift
        PillHost.Margin = new Thickness(0);
        LiveBlockHost.Margin = new Thickness(0, 0, 1, 0);

        // Pattern and live chips get no inset. Every other block falls through to the 0.5 px inset
        // below, with ids compared case-insensitively.
        foreach (var id in PatternIds.Concat(LiveIds))
            if (_blocks.TryGetValue(id, out var block)) block.SetScale(scale, 16, 9);
        // The remaining cells take a 0.5 px inset.
        foreach (var kv in _blocks)
            if (!LiveIds.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)
                && !PatternIds.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                kv.Value.SetScale(scale, 16, 9, 0.5);
        foreach (var block in _slots.Values) block.SetScale(scale, 16, 9);

        // Header and cells lock together at the same gutter width.
        double g = 16 * scale;
        LockGutter(StabGutterCol, StabSlotHost, g);
        LockGutter(EarnGutterCol, EarnSlotHost, g);
        LockGutter(MktGutterCol, MktSlotHost, g);
        LockGutter(QtyGutterCol, QtySlotHost, g);
        ApplyCryptoHeaderLayout();
    }

    // One fixed width for the header column and its cell host, clipped.
    private static void LockGutter(ColumnDefinition col, Grid host, double px)
    {
        // Width, MinWidth and MaxWidth are all pinned, and the host is clipped. Wide content can
        // then neither grow the column nor spill into the next one.
        col.Width = new GridLength(px);
        col.MinWidth = px;
        col.MaxWidth = px;
        host.Width = px;
        host.MinWidth = px;
        host.MaxWidth = px;
        host.ClipToBounds = true;
    }

    private void Paint(string key, string hex)
    {
        if (_blocks.TryGetValue(key, out var block))
            PaintBlock(key, block, hex);
    }

    // The file-derived builtIn hex is retained unchanged; the active palette
    // transforms at paint time so switches repaint from the builtIn.
    private void PaintBlock(string key, IndicatorBlock block, string builtIn)
    {
        // The unmapped hex is kept so a later palette switch maps from the file colour and not
        // from an already mapped one.
        _rawFills[key] = builtIn;
        block.SetFill(JalteTo.Core.Display.CardPalette.Current.Map(key, builtIn));
    }

    // Repaint every present chip from its retained builtIn file hex through the
    // newly active palette. Nothing is recomputed; only the mapping changes.
    private void RepaintPalette()
    {
        foreach (var kv in _rawFills)
        {
            var key = kv.Key;
            var builtIn = kv.Value;
            // Entries stored as null are skipped, so they keep whatever fill they last had.
            if (builtIn is null) continue;
            if (_blocks.TryGetValue(key, out var block))
                block.SetFill(JalteTo.Core.Display.CardPalette.Current.Map(key, builtIn));
        }
        // Williams is the one header wrapper, not a block, so repaint it directly from
        // its retained raw.
        if (_williamsRaw is not null)
            TryFillOnly(WilliamsSlot, JalteTo.Core.Display.CardPalette.Current.Map("WR", _williamsRaw));
        // The STB title button is a Border, not a block, so repaint it from its raw.
        if (_stabilityRaw is not null) TryTitleFill(_stabilityRaw);
        // The earnings alert is a Border, not a block, so replay its current state directly.
        PaintEarningsAlert(_earningsDue);
        // This replays the last change brush so the TickerByStatus toggle in the active palette
        // takes effect without new data.
        PaintChange(_changeBrush);
        ChatGlyph.Text = JalteTo.Core.Display.CardPalette.Current.ChatGlyph;
    }

    private void Tip(string key, string text)
    {
        // While the simulated clock runs, tips are neither stored nor stamped, so RefreshLiveTips
        // has nothing from that period to replay.
        if (SimClock.Active) return;   // no policing in a scenario
        // Kept unstamped so a refresh can restamp it.
        _plainTips[key] = text;
        if (_blocks.TryGetValue(key, out var block))
            block.SetTip(text is null ? null : StampLive(text));
    }

    // Rich tips carry a live cadence stamp; this restamps every tip with a fresh one.
    public void RefreshLiveTips()
    {
        // ToList takes a snapshot, because SetLive and Tip write back into these same dictionaries
        // during the loop.
        foreach (var kv in _liveChips.ToList()) SetLive(kv.Key, kv.Value);
        foreach (var kv in _plainTips.ToList()) Tip(kv.Key, kv.Value);
        PaintPattern(_pattern);
        PaintGlyph(RightOfTickerIcon, _rightOfTicker);
    }

    private string? CurrentHelpLine(string id)
    {
        // "PC" has no block of its own and borrows the "WC" chip's tip. A rich tip on the block
        // outranks every per-id rule below.
        if (_blocks.TryGetValue(id == "PC" ? "WC" : id, out var ticking))
        {
            var rich = ticking.RawTip;
            if (rich is not null && ChipTip.IsRich(rich))
                return "This ticker: " + ChipTip.Plain(rich);
        }

        if (string.Equals(id, "PX", StringComparison.OrdinalIgnoreCase))
            return IndicatorHelp.CurrentPriceTarget(_last, _snap?.PriceTarget, _lastSource);
        if (string.Equals(id, "FAV", StringComparison.OrdinalIgnoreCase))
            return IndicatorHelp.CurrentFavorite(_watchIcon is not null);
        if (string.Equals(id, "WR", StringComparison.OrdinalIgnoreCase))
        {
            if (_wrWaitTip is not null)
                return "This ticker: " + _wrWaitTip;
            var liveWr = _williamsR ?? _snap?.WilliamsR;
            return IndicatorHelp.CurrentWilliams(liveWr);
        }
        if (string.Equals(id, "RT", StringComparison.OrdinalIgnoreCase))
            return IndicatorHelp.CurrentHeaderIcon(_rightOfTicker);
        if (string.Equals(id, "RP", StringComparison.OrdinalIgnoreCase))
            return IndicatorHelp.CurrentHeaderIcon(_rightOfPrice);
        if (_slotIcons.TryGetValue(id, out var slotKind))
            return IndicatorHelp.CurrentHeaderIcon(slotKind);
        if (id == "EN" || id == "P1" || id == "P2")
            return IndicatorHelp.CurrentPattern(id, _pattern);

        if (string.Equals(id, "STB", StringComparison.OrdinalIgnoreCase))
            return IndicatorHelp.CurrentColumn("Stability", FileColors.Stability(_snap?.Ratings ?? new Dictionary<string, string>()).Tip);

        if (string.Equals(id, "ERN", StringComparison.OrdinalIgnoreCase))
        {
            AnalysisRow? row = null;
            // The column help reads the first row of its column: E1, M1 or S1.
            _snap?.Analysis.TryGetValue("E1", out row);
            return IndicatorHelp.CurrentLine(row);
        }
        if (string.Equals(id, "MKT", StringComparison.OrdinalIgnoreCase))
        {
            AnalysisRow? row = null;
            _snap?.Analysis.TryGetValue("M1", out row);
            return IndicatorHelp.CurrentLine(row);
        }
        if (string.Equals(id, "QTY", StringComparison.OrdinalIgnoreCase))
        {
            AnalysisRow? row = null;
            _snap?.Analysis.TryGetValue("S1", out row);
            return IndicatorHelp.CurrentLine(row);
        }
        if (string.Equals(id, "SM", StringComparison.OrdinalIgnoreCase))
        {
            // Only a pre-market session chip ("PRE" label) overrides the daily SMA help. Other SM
            // labels fall through to the file values.
            if (_liveChips.TryGetValue("SM", out var chip) && chip.Label.StartsWith("PRE", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(chip.Tip))
                return "This ticker: " + chip.Tip;
            // With no last trade (for example overnight), the previous close stands in as the
            // price compared against the SMAs.
            var curPrice = _last ?? _snap?.PrevClose;
            return IndicatorHelp.CurrentSma(curPrice, _snap?.Sma20, _snap?.Sma200);
        }
        if (string.Equals(id, "RS", StringComparison.OrdinalIgnoreCase))
        {
            if (_liveChips.TryGetValue("RS", out var chip) && !string.IsNullOrWhiteSpace(chip.Tip))
                return "This ticker: " + chip.Tip;
            return IndicatorHelp.CurrentRsi(_snap?.Rsi, _snap?.RsiCount ?? 0);
        }
        if (string.Equals(id, "BR", StringComparison.OrdinalIgnoreCase))
            return IndicatorHelp.CurrentBreakout(_snap?.FreqS1, _snap?.FreqS2, _snap?.FibFreq);
        if (id == "VS" || id == "BB" || id == "WM")
        {
            // No cell until a bar exists: the help names the same reason the
            // empty cell displays.
            if (!_liveChips.TryGetValue(id, out var chip) || string.IsNullOrWhiteSpace(chip.Tip))
                return IndicatorHelp.CurrentPendingSession(id);
            return "This ticker: " + chip.Tip;
        }
        if (string.Equals(id, "SR", StringComparison.OrdinalIgnoreCase))
        {
            var ind = _snap?.SectorIndustry;
            return IndicatorHelp.CurrentSectorRs(ind, _snap?.SectorRsValue);
        }
        if (id == "VA" || id == "VL" || id == "PC" || id == "WC")
        {
            if (_liveChips.TryGetValue(id == "PC" ? "WC" : id, out var chip) && !string.IsNullOrWhiteSpace(chip.Tip))
                return "This ticker: " + chip.Tip;
            // Any id other than VA or VL here is PC or WC, and both read the point of control.
            var lvl = id switch { "VA" => _snap?.Vah, "VL" => _snap?.Val, _ => _snap?.Poc };
            return IndicatorHelp.CurrentProfile(id, lvl, _last ?? _snap?.PrevClose);
        }
        if (id == "C1" || id == "C3" || id == "C5")
        {
            CorrelationRow? row = null;
            _snap?.Correlations.TryGetValue(id, out row);
            return IndicatorHelp.CurrentCorrelation(row);
        }

        // Unmatched ids fall back to the weekly analysis row. A missing row or snapshot passes
        // null.
        AnalysisRow? analysisRow = null;
        _snap?.Analysis.TryGetValue(id, out analysisRow);
        return IndicatorHelp.CurrentLine(analysisRow);
    }

    private void WireHelp(string id)
    {
        if (!_blocks.TryGetValue(id, out var block)) return;
        block.Cursor = Cursors.Hand;
        // The handler captures this block. If the block is later replaced, the old one still opens
        // help for the id.
        block.MouseLeftButtonUp += (_, _) => ShowHelp(id, block);
    }

    private void ShowHelp(string id, FrameworkElement target)
    {
        var help = IndicatorHelp.For(id);
        if (help is null) return;

        HelpTitle.Text = IndicatorHelp.DisplayTitle(help);

        // The cadence comes from the same runtime source as the live tip
        // when the chip has one; otherwise from the fixed table.
        var hour = SessionSlicePlan.EasternNow().Hour;
        // "PC" reads the "WC" block, so the price-control chip shares the cadence of that cell. A
        // decoded stamp wins only when its cadence is known; otherwise the fixed table decides by
        // the current Eastern hour.
        ChipCadence cadence = (_blocks.TryGetValue(id == "PC" ? "WC" : id, out var live)
                               && ChipTip.Decode(live.RawTip) is { Cadence: not ChipCadence.None } stamp)
            ? stamp.Cadence
            : IndicatorHelp.CadenceFor(id, hour);
        if (cadence == ChipCadence.None)
            HelpBadgeRow.Visibility = Visibility.Collapsed;
        else
        {
            HelpBadgeRow.Visibility = Visibility.Visible;
            HelpBadgeText.Text = ChipTip.BadgeText(cadence);
            try
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ChipTip.BadgeHex(cadence)));
                brush.Freeze();
                HelpBadge.Background = brush;
            }
            catch (FormatException)
            {
                // If the badge hex cannot be parsed, the background is cleared to the style
                // default rather than keeping the previous cadence's colour.
                HelpBadge.ClearValue(Border.BackgroundProperty);
            }
            HelpCadence.Text = ChipTip.CadenceLine(cadence);
        }

        HelpCurrent.Text = CurrentHelpLine(id);
        HelpWhat.Text = help.What;
        HelpHow.Text = help.How;
        HelpRead.Text = help.Read;
        HelpSource.Text = help.Source;
        HelpPopup.PlacementTarget = target;
        HelpPopup.IsOpen = true;
    }

    private void Fill(Panel host, IEnumerable<(string Id, string Header)> items)
    {
        // Registered ids are overwritten rather than cleared, so a refill with the same ids
        // replaces the earlier blocks in _blocks.
        host.Children.Clear();
        foreach (var (id, header) in items)
        {
            var block = new IndicatorBlock(header);
            block.SetEmpty();
            host.Children.Add(block);
            // An empty id still adds a visible block but leaves it unregistered, so Paint, Tip and
            // WireHelp never reach it.
            if (!string.IsNullOrEmpty(id)) _blocks[id] = block;
        }
    }

    // Paint the four row-1 chips from today's 1-minute bars. Called only with
    // a prepared (non-empty) session; failure leaves the prior fill in place.
    private void PaintLiveChips(IReadOnlyList<OhlcBar> bars)
    {
        var hour = SessionSlicePlan.EasternNow().Hour;
        // The last trade is preferred. Otherwise the final bar's close is used, and it is null
        // only when no bars exist.
        decimal? atPrice = _last ?? (bars.Count > 0 ? bars[^1].Close : null);

        var (vsr, bbr, wicks, session) = SessionLiveChips.Evaluate(
            bars, hour, _pattern.Phase != PatternPhase.None, atPrice, _failedRetail);
        SetLive("VS", vsr);
        SetLive("BB", bbr);
        SetLive("WM", wicks);
        // When no session chip is produced, the daily SMA front is restored so the chip does not
        // keep a stale session value.
        if (session is not null) SetLive("SM", session);
        else RestoreDailySma();

        PaintLiveRsi(bars);
    }

    private void PaintLiveRsi(IReadOnlyList<OhlcBar> bars)
    {
        if (bars.Count == 0) { RestoreFileRsi(); return; }

        // RSI(14) needs at least 15 bars, since 14 changes come from 15 closes. The threshold can
        // be raised, never lowered.
        int need = Math.Max(15, Th.RsMinBars);
        decimal? rsi = null;
        decimal? prev = null;
        int have = bars.Count;
        if (bars.Count >= need)
            (rsi, prev, have) = SessionBars.Rsi(bars, 14);
        // This covers both too few bars and the case where the calculation returns no value
        // despite enough bars.
        if (rsi is null)
        {
            PaintRsiWaiting(bars.Count, need);
            return;
        }

        // _sessionRsi and _rsWaiting are kept in step with the chip state: the live value clears
        // the waiting flag.
        _sessionRsi = rsi;
        _rsWaiting = false;
        SetLive("RS", new LiveChip
        {
            Label = "RS",
            Fill = FileColors.Rsi(rsi, prev, have),
            Tip = LiveChipTips.Rsi(rsi, prev, have, live: true,
                FileColors.SliceBarsLabel(_sessionInterval)),
        });
    }

    // Until enough slice bars exist the chip shows the neutral waiting front
    // with a tip counting the bars it still needs.
    private void PaintRsiWaiting(int have, int need)
    {
        _sessionRsi = null;
        _rsWaiting = true;
        SetLive("RS", new LiveChip
        {
            Label = "RS",
            Fill = "#2C3642",
            Tip = LiveChipTips.Waiting(
                "RS", "Relative Strength Index (14)", have, need,
                "Waits for today's slice bars so the chip and RS setups never mix timeframes. "
                + "RS setups stay off until then."),
        });
    }

    // No valid bars this session: back to the file-derived front (or the
    // not-ready placeholder), so the pre-market read stands until slice one.
    private void RestoreFileRsi()
    {
        _sessionRsi = null;
        _rsWaiting = false;
        // The live entry is dropped so RefreshLiveTips does not re-apply the session chip over the
        // file front.
        _liveChips.Remove("RS");
        // The label is reset because a live or waiting front may have changed it.
        if (_blocks.TryGetValue("RS", out var block)) block.SetLabel("RS");
        Paint("RS", FileColors.Rsi(_snap?.Rsi, _snap?.RsiPrev, _snap?.RsiCount ?? 0));
        Tip("RS", LiveChipTips.Rsi(_snap?.Rsi, _snap?.RsiPrev, _snap?.RsiCount ?? 0,
                                    live: false, source: null,
                                    at: _snap?.IndicatorsAt, file: _snap?.IndicatorsFile));
    }

    private void PaintSma()
    {
        // Session first; overnight, the file-derived front (or the not-ready
        // placeholder) takes over.
        if (_sessionPrepared.Count > 0) { PaintLiveChips(_sessionPrepared); return; }
        RestoreDailySma();
    }
}
