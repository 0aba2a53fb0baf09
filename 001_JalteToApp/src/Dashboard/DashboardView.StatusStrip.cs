/*
 * Fills the dashboard header's live parts: market quote chips with their value, change and stale
 * marker, the hover panels on those chips and on the clock, source and ticker-count stat chips,
 * and the brush and weight resources that colour the header, info band and board edges. Quote
 * chips read _marketQuotes and _marketCells and draw with ShownHeader, which is a preview style
 * while one is open and the saved style otherwise. ApplyHeaderStyle writes the resources that
 * PaintMarketChips and MarketChipTip read back, so a style change is applied before chips are
 * rebuilt or repainted. Tour mode is one static flag that makes clock and poll text act as if the
 * market were open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using JalteTo.App.Services;
using JalteTo.Core.Display;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard;

// StatusStrip: the header's market quote chips, the stat chips' hover panels (last update, price
// source, tickers on the board), the header colour styling and tour mode.
public partial class DashboardView
{
    /// <summary>Repaints every enabled market chip from the latest quotes: value, change (marked
    /// when the quote is stale), colours from the header's resources, and a lazy hover tip.</summary>
    private void PaintMarketChips()
    {
        // Without the header there are no resources to colour from, so nothing is painted.
        if (HeaderBar == null) return;
        MarketDisplay display = ShownHeader.MarketDisplay;
        foreach (MarketInstrument inst in ShownHeader.EnabledInstruments())
        {
            // Instruments without a built cell are skipped; a missing quote still goes to Format
            // as null.
            if (!_marketCells.TryGetValue(inst.Folder, out var cell)) continue;
            _marketQuotes.TryGetValue(inst.Folder, out MarketQuote? quote);
            var (valueText, changeText, delta) = HeaderStyle.Format(inst, quote, display);
            cell.Item1.Text = valueText;
            // Item1 holds the value text and Item2 the change text; an empty string collapses its
            // block so the chip takes no space for it.
            cell.Item1.Visibility = valueText.Length == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            QuoteAgeLabel? age = null;
            if (quote != null)
            {
                // A timestamp of unspecified kind is read as UTC before it becomes an offset;
                // local and UTC kinds keep their own meaning.
                DateTimeOffset? asOf = quote.AsOf is { } t
                    ? new DateTimeOffset(DateTime.SpecifyKind(t, t.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : t.Kind))
                    : null;
                // The symbol passed on is the Yahoo mapping for the folder when SymbolFor returns
                // one, else the instrument's own symbol; the open flag follows MarketClosedShown,
                // so tour mode counts as open.
                age = QuoteAge.Describe(asOf, DateTimeOffset.Now, quote.Source,
                    YahooMarketQuoteClient.SymbolFor(inst.Folder) ?? inst.Symbol, !MarketClosedShown(), false);
            }
            // The clock mark is added only when the quote is judged stale and there is change
            // text, so an empty change never shows a lone mark.
            cell.Item2.Text = changeText + (age != null && age.Kind == QuoteFreshness.Stale && changeText.Length > 0 ? " ⏱" : "");
            cell.Item2.Visibility = changeText.Length == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

            ResourceDictionary res = HeaderBar.Resources;
            // If the resource is missing or not a Brush, the value keeps whatever foreground it
            // had.
            if (res["Market.Value"] is Brush valueBrush)
                cell.Item1.Foreground = valueBrush;
            // A delta of exactly zero counts as up; no delta gives the flat brush. Each resource
            // falls back to the view's fixed brush when it is absent.
            cell.Item2.Foreground = delta is { } d
                ? (d >= 0 ? res["Market.Up"] as Brush ?? UpBrush : res["Market.Down"] as Brush ?? DownBrush)
                : res["Market.Flat"] as Brush ?? NeutralBrush;

            if (_marketChips.TryGetValue(inst.Folder, out Border? chip))
            {
                MarketInstrument shownInst = inst;
                // LazyTip is handed a factory for MarketTip on this instrument rather than a built
                // tooltip.
                LazyTip(chip, () => MarketTip(shownInst));
            }
        }
    }

    /// <summary>
    /// Builds the hover panel for one quote chip, or null while hover tooltips are off.
    /// </summary>
    private ToolTip? MarketChipTip(MarketInstrument inst, MarketQuote? quote, decimal? delta)
    {
        if (!DashboardTheme.ShowHoverTooltips) return null;
        ResourceDictionary res = HeaderBar.Resources;
        // Same up/down rule as the chip, but a missing delta leaves this null so the change line
        // falls back to the muted brush.
        Brush? changeBrush = delta is { } d
            ? (d >= 0 ? res["Market.Up"] as Brush ?? UpBrush : res["Market.Down"] as Brush ?? DownBrush)
            : null;
        return MakeHeaderTip(inst.Description, (panel, ink, muted, _) =>
        {
            if (quote == null)
            {
                // A per-instrument note from _marketMissing wins over the generic refresh hint.
                string why = _marketMissing.TryGetValue(inst.Folder, out string? note)
                    ? note
                    : "It fills in at the next FMP refresh (needs Real-time fetch on and an FMP key).";
                panel.Children.Add(new TextBlock { Text = "No value yet. " + why, Foreground = muted, TextWrapping = TextWrapping.Wrap });
                return;
            }
            CultureInfo culture = CultureInfo.CurrentCulture;
            panel.Children.Add(TipLine("Last", inst.Prefix + quote.Price.ToString(inst.Format, culture) + inst.Suffix, ink, muted));
            if (quote.Change is { } change)
            {
                // Prior is worked back from the change: price 105 with change +5 gives prior 100
                // and 5 / 100 * 100 = +5.00, shown as "+5.00   +5.00%".
                decimal prior = quote.Price - change;
                // A zero prior would divide by zero, so the percentage is left out.
                decimal? pct = prior != 0 ? Math.Round(change / prior * 100, 2) : null;
                // The three format sections give positive, negative and zero text, so gains carry
                // an explicit plus sign.
                string text = change.ToString("+0.00;-0.00;0.00", culture);
                if (pct is { } p)
                    text += "   " + p.ToString("+0.00;-0.00;0.00", culture) + "%";
                panel.Children.Add(TipLine("Change", text, changeBrush ?? muted, muted));
                panel.Children.Add(TipLine("Prior", inst.Prefix + prior.ToString(inst.Format, culture) + inst.Suffix, ink, muted));
            }
            if (quote.AsOf is { } asOf)
            {
                // Unspecified timestamps are treated as UTC here too, matching the chip's age
                // check.
                var at = new DateTimeOffset(DateTime.SpecifyKind(asOf, asOf.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : asOf.Kind));
                panel.Children.Add(TipLine("As of", MarketClock.Et(at, ShowLocalTime), muted, muted));
            }
            panel.Children.Add(TipLine("Source", DisplaySource(quote.Source) + " · " + inst.Symbol, muted, muted));
        });
    }

    /// <summary>A titled hover panel in the card ink colours; null while hover tooltips are off.</summary>
    private ToolTip? MakeHeaderTip(string title, Action<StackPanel, Brush, Brush, Brush> fill)
    {
        // Callers get null back and pass it on, so turning tooltips off removes the panel rather
        // than hiding it.
        if (!DashboardTheme.ShowHoverTooltips) return null;
        // Colours come from application-wide card resources, not the header's, so the tip follows
        // the card theme.
        Brush ink = TipBrush("Brush.CardInk", NeutralBrush);
        Brush muted = TipBrush("Brush.CardInkMuted", NeutralBrush);
        // The width cap makes long titles and notes wrap.
        var panel = new StackPanel { MaxWidth = 320 };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.SemiBold,
            Foreground = ink,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6),
        });
        // The ink brush is passed again as the fourth (accent) argument.
        fill(panel, ink, muted, ink);
        return new ToolTip { Content = panel };
    }

    /// <summary>
    /// Falls back when there is no current application or the resource is missing or not a Brush.
    /// </summary>
    private static Brush TipBrush(string key, Brush fallback) =>
        Application.Current?.TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// One labelled row: a fixed 56-unit caption docked left, the value filling the rest and
    /// wrapping.
    /// </summary>
    private static DockPanel TipLine(string label, string value, Brush valueBrush, Brush labelBrush)
    {
        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 3) };
        var caption = new TextBlock { Text = label, Width = 56, Foreground = labelBrush, FontSize = 12 };
        DockPanel.SetDock(caption, Dock.Left);
        line.Children.Add(caption);
        line.Children.Add(new TextBlock { Text = value, Foreground = valueBrush, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        return line;
    }

    private static TextBlock TipFoot(string text, Brush muted) => new TextBlock
    {
        Text = text,
        Foreground = muted,
        FontSize = 12,
        Margin = new Thickness(0, 6, 0, 0),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// A null tip disables the tooltip service and sets a zero show duration; a tip shows after 200
    /// ms and stays up to 20000 ms.
    /// </summary>
    private static void AttachTip(FrameworkElement chip, object? tip)
    {
        if (chip == null) return;
        chip.ToolTip = tip;
        ToolTipService.SetIsEnabled(chip, tip != null);
        ToolTipService.SetInitialShowDelay(chip, 200);
        ToolTipService.SetShowDuration(chip, tip != null ? 20000 : 0);
    }

    /// <summary>Repaints the market and stat chips and turns the header's own tooltips on or off
    /// with the hover-tooltip setting.</summary>
    private void ApplyHeaderHoverTips()
    {
        // Both chip groups rebuild their tips first so their panels match the new setting before
        // the plain header controls are switched.
        PaintMarketChips();
        PaintStatChipTips();
        bool on = DashboardTheme.ShowHoverTooltips;
        foreach (FrameworkElement element in new FrameworkElement[]
        {
            BrandHit, CommunityTag, WatchlistCombo, ShowAllWatchlists, TradesButton, CommunityButton, AboutButton,
            SettingsButton, LiveStatus, DateChip, DateLabel, FeedWarnChip, KeysChip, UpdateNotice, PromoteNotice,
            NoticeMore, AlpacaNotice, TiingoNotice, TradierNotice, NewsNotice, ImportantNotice, PrepDailyChip,
            PrepWeeklyChip, PrepHistoryChip, PrepCryptoChip, UpdateDot, LibraryDot, SetupFilterFrame,
            SetupFilterClear, ManageSetupsButton,
        })
        {
            EnableHeaderTip(element, on);
        }
    }

    /// <summary>
    /// Same timings as AttachTip, but only toggles the element's existing tooltip instead of
    /// replacing it. Null elements are skipped.
    /// </summary>
    private static void EnableHeaderTip(FrameworkElement element, bool on)
    {
        if (element == null) return;
        ToolTipService.SetIsEnabled(element, on);
        ToolTipService.SetInitialShowDelay(element, 200);
        ToolTipService.SetShowDuration(element, on ? 20000 : 0);
    }

    /// <summary>Writes a header style into the header's (and the board's) brush and weight resources.</summary>
    private void ApplyHeaderStyle(JalteTo.Core.Display.HeaderStyle style)
    {
        static SolidColorBrush Solid(Color color) => new SolidColorBrush(color);
        static Color WithAlpha(Color color, byte alpha) => Color.FromArgb(alpha, color.R, color.G, color.B);

        ResourceDictionary res = HeaderBar.Resources;
        // Weight resources take FontWeight values, so header text bound to them switches between
        // bold and normal.
        res["Hdr.Weight"] = style.TopBold ? FontWeights.Bold : FontWeights.Normal;
        res["Info.Weight"] = style.InfoBold ? FontWeights.Bold : FontWeights.Normal;
        res["Market.Weight"] = style.MarketChipsBold ? FontWeights.Bold : FontWeights.Normal;

        Color accent = ParseColor(style.HeaderAccent, "#2EE6C5");
        Color font = ParseColor(style.HeaderFont, "#E8EEF5");
        res["Hdr.Teal"] = Solid(accent);
        res["Hdr.Ink"] = Solid(font);
        // Alpha 160 of 255 is about 63% opacity; the hover, pressed and pill-line alphas of 26, 51
        // and 112 are about 10%, 20% and 44%.
        res["Hdr.Muted"] = Solid(WithAlpha(font, 160));
        res["Hdr.Hover"] = Solid(WithAlpha(accent, 26));
        res["Hdr.Pressed"] = Solid(WithAlpha(accent, 51));
        res["Hdr.PillLine"] = Solid(WithAlpha(accent, 112));

        // With no header background set, a three-stop diagonal gradient is used, plus a fixed pill
        // colour.
        if (string.IsNullOrWhiteSpace(style.HeaderBackground))
        {
            res["Hdr.Back"] = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(ParseColor(null, "#0A0F12"), 0),
                new GradientStop(ParseColor(null, "#0E161A"), 0.6),
                new GradientStop(ParseColor(null, "#0B1A1A"), 1),
            }, new Point(0, 0), new Point(1, 1));
            res["Hdr.PillBack"] = Solid(ParseColor(null, "#0F171B"));
        }
        else
        {
            Color back = ParseColor(style.HeaderBackground, "#0E161A");
            res["Hdr.Back"] = Solid(back);
            // The pill back is the background moved 4% toward the font colour: a black back with
            // font #E8EEF5 gives red 232 * 0.04 = 9.28, cut to 9.
            res["Hdr.PillBack"] = Solid(Blend(back, font, 0.04));
        }

        // A new effect is built because only the colour changes; blur and opacity are copied from
        // the current glow. Nothing is added if the pill has no drop shadow.
        if (NavPill.Effect is DropShadowEffect navGlow)
            NavPill.Effect = new DropShadowEffect { BlurRadius = navGlow.BlurRadius, ShadowDepth = 0, Opacity = navGlow.Opacity, Color = accent };

        // Wordmark and welcome colours default to the header font and accent by turning them back
        // into hex for ParseColor.
        res["Hdr.Wordmark1"] = Solid(ParseColor(style.WordmarkFlux, ColorHex(font)));
        res["Hdr.Wordmark2"] = Solid(ParseColor(style.WordmarkScalper, ColorHex(accent)));
        res["Hdr.WelcomeName"] = Solid(ParseColor(style.WelcomeName, ColorHex(accent)));
        // An empty notice background reuses the same pill brush object.
        res["Hdr.NoticeBack"] = !string.IsNullOrEmpty(style.NoticeBackground)
            ? Solid(ParseColor(style.NoticeBackground, "#0F171B"))
            : res["Hdr.PillBack"];
        res["Hdr.NoticeInk"] = Solid(ParseColor(style.NoticeFont, ColorHex(font)));

        // The welcome glow is rebuilt with fixed blur and opacity, or removed when the style turns
        // it off.
        CommunityTag.Effect = style.WelcomeGlow
            ? new DropShadowEffect
            {
                BlurRadius = 22,
                ShadowDepth = 0,
                Opacity = 0.32,
                Color = ParseColor(style.WelcomeGlowColor, ColorHex(accent)),
            }
            : null;

        if (LogoMark.Effect is DropShadowEffect logoGlow)
            LogoMark.Effect = new DropShadowEffect { BlurRadius = logoGlow.BlurRadius, ShadowDepth = 0, Opacity = logoGlow.Opacity, Color = accent };

        // No band colour makes both the band and its line transparent, hiding the band.
        if (string.IsNullOrWhiteSpace(style.InfoBandBackground))
        {
            res["Info.Band"] = Brushes.Transparent;
            res["Info.BandLine"] = Brushes.Transparent;
        }
        else
        {
            Color band = ParseColor(style.InfoBandBackground, "#0E161A");
            res["Info.Band"] = Solid(band);
            res["Info.BandLine"] = Solid(Blend(band, font, 0.1));
        }

        Color infoBack = ParseColor(style.InfoBackground, "#111A1F");
        Color infoFont = ParseColor(style.InfoFont, "#E8EEF5");
        Color infoAccent = ParseColor(style.InfoAccent, "#2EE6C5");
        res["Info.Back"] = Solid(infoBack);
        // The info line is the info background moved 14% toward the info font.
        res["Info.Line"] = Solid(Blend(infoBack, infoFont, 0.14));
        res["Info.Ink"] = Solid(infoFont);
        res["Info.Muted"] = Solid(WithAlpha(infoFont, 160));
        res["Info.Accent"] = Solid(infoAccent);

        res["Market.Up"] = Solid(ParseColor(style.MarketUp, "#3DDC84"));
        res["Market.Down"] = Solid(ParseColor(style.MarketDown, "#FF6666"));
        res["Market.Value"] = Solid(ParseColor(style.MarketValue, ColorHex(infoFont)));
        // Flat market change shares the muted info brush.
        res["Market.Flat"] = res["Info.Muted"];

        // These go into the view's own resources, not the header's, so board cards and the header
        // edge follow the accent.
        Resources["Flow.CardLine"] = Solid(WithAlpha(accent, 56));
        Resources["Flow.CardLineHover"] = Solid(WithAlpha(accent, 144));
        // A horizontal gradient, faint at both ends and strongest in the middle.
        Resources["Flow.HeaderEdge"] = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(WithAlpha(accent, 16), 0),
            new GradientStop(WithAlpha(accent, 144), 0.5),
            new GradientStop(WithAlpha(accent, 16), 1),
        }, new Point(0, 0), new Point(1, 0));

        // Setup styling and the stat chip panels are redone last so they read the resources just
        // written.
        ApplySetupStyle(ShownSetup);
        PaintStatChipTips();
    }

    /// <summary>
    /// Only RGB is written, so any alpha in the colour is dropped.
    /// </summary>
    private static string ColorHex(Color color) =>
        "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");

    /// <summary>
    /// t of 0 returns from and 1 returns to; the byte cast truncates, so values between 0 and 1
    /// stay in range.
    /// </summary>
    private static Color Blend(Color from, Color to, double t) => Color.FromRgb(
        (byte)(from.R + (to.R - from.R) * t),
        (byte)(from.G + (to.G - from.G) * t),
        (byte)(from.B + (to.B - from.B) * t));

    /// <summary>Ends any preview and reapplies the saved header style from disk.</summary>
    public void ReloadHeaderStyle()
    {
        // The preview is cleared first so ShownHeader falls back to the style loaded next.
        _headerPreview = null;
        HeaderStyle.Current = HeaderStyle.Load(DataRoot);
        ApplyHeaderStyle(HeaderStyle.Current);
        // The toolbar layout and market chips depend on the style, so both are redone after it is
        // applied.
        ApplyCompactToolbar(ActualWidth);
        BuildMarketChips();
    }

    /// <summary>The header style the chips are drawn with: the preview while one is shown,
    /// otherwise the saved style.</summary>
    private JalteTo.Core.Display.HeaderStyle ShownHeader => _headerPreview ?? HeaderStyle.Current;

    /// <summary>Shows a header style live without saving it; <see cref="ReloadHeaderStyle"/> ends
    /// the preview.</summary>
    public void PreviewHeaderStyle(JalteTo.Core.Display.HeaderStyle style)
    {
        _headerPreview = style.Clone();   // clone: edits in the editor must not reach Current
        ApplyHeaderStyle(_headerPreview);
        ApplyCompactToolbar(ActualWidth);
        BuildMarketChips();
    }

    /// <summary>
    /// A blank message clears the text and hides the warning chip; the label is checked so calls
    /// before it exists do nothing.
    /// </summary>
    private void SetQuoteFeedStatus(string message)
    {
        if (QuoteFeedStatusLabel == null) return;
        if (string.IsNullOrWhiteSpace(message))
        {
            QuoteFeedStatusLabel.Text = "";
            FeedWarnChip.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }
        // The label gets the masked text, while the tooltip carries the raw message only when
        // sources are not hidden.
        QuoteFeedStatusLabel.Text = MaskSource(message);
        FeedWarnChip.ToolTip = _hideSource ? null : message;   // hide-sources: the message names the feed
        FeedWarnChip.Visibility = System.Windows.Visibility.Visible;
    }

    /// <summary>
    /// Records time and shown source for the clock and source panels, then repaints them.
    /// </summary>
    private void SetPriceStatus(DateTime when, string source)
    {
        string who = DisplaySource(source);
        LastUpdateLabel.Text = ClockText(when);
        _clockWhen = when;
        _clockSource = who;
        BoardStatusLabel.Text = _hideSource ? "Live data" : who;   // hide-sources masks the source label
        // From here the source panel shows its "From" line instead of the empty state.
        _sourceHasPrices = true;
        _sourceFrom = who;
        PaintStatChipTips();
    }

    /// <summary>Repaints the clock tooltip.</summary>
    private void RefreshClockTip() => PaintStatChipTips();

    /// <summary>Repaints the stat chips' hover panels against current data.</summary>
    private void PaintStatChipTips()
    {
        // Nothing is wired until the updated chip exists.
        if (UpdatedChip == null) return;
        WireHeaderTips();
    }

    private ToolTip ClockTipPanel() => MakeHeaderTip("Last updated", (panel, ink, muted, accent) =>
    {
        // ClockWhenShown is now while touring, so the empty state only appears outside tour mode
        // before any update.
        if (ClockWhenShown is not { } when)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No quote yet.",
                Foreground = muted,
                TextWrapping = TextWrapping.Wrap,
            });
            return;
        }
        panel.Children.Add(TipLine("As of", MarketClock.Et(new DateTimeOffset(when), ShowLocalTime), ink, muted));
        panel.Children.Add(TipLine("Source", string.IsNullOrWhiteSpace(_clockSource) ? "—" : _clockSource, ink, muted));

        if (_boardSettings is not { } s) return;
        // Polling reads Off when fetching is disabled, a polling interval while touring or inside
        // the price-action window, and the paused line otherwise.
        string poll = !s.RealtimeFetchEnabled ? "Off"
            : TourOpen || InPriceActionWindow(s) ? "Every " + SessionSlicePlan.PollLabel(s.RealtimePollSeconds)
            : PollingPausedLine(s);
        panel.Children.Add(TipLine("Poll", poll, ink, muted));

        // The day's session bars, the current one marked.
        var plan = SessionSlicePlan.Build(
            SessionSlicePlan.ClampLength(s.SessionSliceOpenMinutes),
            SessionSlicePlan.ClampLength(s.SessionSliceMidMorningMinutes),
            SessionSlicePlan.ClampLength(s.SessionSliceAfternoonMinutes),
            SessionSlicePlan.ClampLength(s.SessionSliceCloseMinutes));
        SessionSlice? current = SessionSlicePlan.Current(SessionSlicePlan.EasternNow(), plan);
        panel.Children.Add(new TextBlock
        {
            Text = "Session bars",
            Foreground = muted,
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 3),
        });
        foreach (SessionSlice slice in plan)
        {
            // The current slice gets a leading marker and the fourth fill brush.
            bool hasType = current?.Id == slice.Id;
            panel.Children.Add(new TextBlock
            {
                Text = $"{(hasType ? "▶ " : "")}{slice.Title} · {slice.StartEt:h:mm tt} ET · {slice.LengthMinutes}-min bars",
                Foreground = hasType ? accent : ink,
                FontSize = 13,
                Margin = new Thickness(0, 0, 0, 2),
            });
        }
    });

    private ToolTip SourceTipPanel() => MakeHeaderTip("Price source", (panel, ink, muted, _) =>
    {
        if (!_sourceHasPrices)
        {
            panel.Children.Add(new TextBlock { Text = "No prices loaded yet.", Foreground = muted, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(TipFoot("Click to open Data feeds.", muted));
            return;
        }
        // A recorded but blank source is shown as "File".
        panel.Children.Add(TipLine("From", string.IsNullOrWhiteSpace(_sourceFrom) ? "File" : _sourceFrom, ink, muted));
        panel.Children.Add(TipFoot("Click to open Data feeds.", muted));
    });

    private ToolTip CountTipPanel() => MakeHeaderTip("Tickers on the board", (panel, ink, muted, _) =>
    {
        // The List and Plan rows appear only when their notes have text.
        panel.Children.Add(TipLine("Loaded", string.IsNullOrWhiteSpace(_countHeadline) ? "None" : _countHeadline, ink, muted));
        if (!string.IsNullOrWhiteSpace(_countListNote))
            panel.Children.Add(TipLine("List", _countListNote, ink, muted));
        if (!string.IsNullOrWhiteSpace(_countPlanNote))
            panel.Children.Add(TipLine("Plan", _countPlanNote, ink, muted));
        panel.Children.Add(TipFoot("Click to add or remove tickers.", muted));
    });

    private bool ShowLocalTime
    {
        get
        {
            // Without either settings object, times are shown in Eastern time.
            IAppSettings? settings = _liveSettings ?? _boardSettings;   // live setting, then the load-time snapshot
            return settings != null && settings.ShowLocalTime;
        }
    }

    /// <summary>True on a non-trading day or outside the regular session, in New York time.</summary>
    private static bool MarketClosedNow()
    {
        var et = SessionSlicePlan.EasternNow();
        TimeOnly t = TimeOnly.FromTimeSpan(et.TimeOfDay);
        // The opening minute counts as open and the stop minute as closed: at exactly OpenStart
        // the market is open, at PriceActionStopDefault it is closed.
        return !MarketCalendar.IsTradingDay(et) || t < SessionSlicePlan.OpenStart || t >= SessionSlicePlan.PriceActionStopDefault;
    }

    /// <summary>What the clock chip shows: the time of the last update, or "Closed" while the
    /// market is shown as closed.</summary>
    private string ClockText(DateTime when)
    {
        // Tour mode makes this branch always taken, so the chip shows a time.
        if (!MarketClosedShown())
            return MarketClock.Chip(new DateTimeOffset(when), ShowLocalTime);
        return "Closed";
    }

    /// <summary>Tour mode: the board acts as if the market were open, with a live clock.</summary>
    public static bool TourOpen { get; private set; }

    /// <summary>Turns tour mode on or off and repaints what depends on it.</summary>
    public void SetTourOpen(bool on)
    {
        // A repeat call with the same value is ignored, so nothing is logged or repainted twice.
        if (TourOpen == on) return;
        TourOpen = on;
        LogEvent($"tour mode (fake market open) {(on ? "on" : "off")}");
        // The realtime badge uses live settings when present, else the load-time snapshot.
        if ((_liveSettings ?? _boardSettings) is { } s) UpdateRealtimeBadge(s);
        // Freshen the clock chip against the new rule right now.
        if (ClockWhenShown is { } when && LastUpdateLabel != null)
            LastUpdateLabel.Text = ClockText(when);
        RefreshClockTip();
        // Preparation checks and board section order are redone for the new mode after the clock
        // is refreshed.
        CheckPrepareDue();
        ReorderBoardSectionsForTour();
    }

    private static bool MarketClosedShown() => !TourOpen && MarketClosedNow();

    /// <summary>The time the clock shows: now while touring, else the last update.</summary>
    private DateTime? ClockWhenShown => TourOpen ? DateTime.Now : _clockWhen;

    private void RefreshClockLabel()
    {
        // Uses the stored update time, not ClockWhenShown; with no update yet or no label it does
        // nothing.
        if (_clockWhen is not { } when || LastUpdateLabel == null) return;
        LastUpdateLabel.Text = ClockText(when);
        RefreshClockTip();
    }
}
