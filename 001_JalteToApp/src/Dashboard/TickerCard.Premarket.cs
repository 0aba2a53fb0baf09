/*
 * Shows a premarket or opening-gap chip next to the price chip, adds chat and follow buttons,
 * manages the icon tooltips, and collects setup-condition ids for the ticker. ApplyPremarket
 * stores the latest snapshot, picks a PM or GAP label from the Eastern time, creates the chip on
 * first use through EnsurePmChip, and passes its tooltip to SetIconTip. SetIconTip keeps each
 * element's last tip text and content in _iconTips, so a repeated call with the same text does
 * nothing, and rich tips are rebuilt when they open. ReadSetupSignals reads card state
 * (_liveChips, _pattern, _snap, _rawFills) and passes it to the SetupConditionIds helpers, which
 * fill a case-insensitive id set.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using WpfPanel = System.Windows.Controls.Panel;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard
{
    public partial class TickerCard : UserControl
    {
        public PremarketSnapshot? Premarket { get; private set; }

        /// <summary>
        /// Asks the snapshot for the previous close at the current Eastern time and falls back to
        /// its LastPrice when that is null; with no snapshot the result is null.
        /// </summary>
        public decimal? PremarketPrevClose() =>
            _snap?.PrevCloseAt(SessionSlicePlan.EasternNow()) ?? _snap?.LastPrice;

        public decimal? TodayOpen()
        {
            var bars = TodayBars();
            // The first of today's bars gives the open; a null or empty bar list yields null.
            return bars is { Count: > 0 } ? bars[0].Open : (decimal?)null;
        }

        public void ApplyPremarket(PremarketSnapshot? pm, DateTimeOffset easternNow)
        {
            // Crypto tickers return before anything is stored, so their Premarket value is never
            // changed here.
            if (IsCrypto) return;
            // A null argument keeps the previously stored snapshot; only ClearPremarket sets it
            // back to null.
            Premarket = pm ?? Premarket;
            var snap = Premarket;
            if (snap is null) { HidePmChip(); return; }

            var quote = QuoteAge.Describe(snap.LastAt, DateTimeOffset.Now, snap.Source);
            string? label;
            bool stale;
            // Inside the premarket window the label shows the signed change, e.g. ChangePct 1.234
            // gives "PM +1.2%" and 0 gives "PM 0.0%". Without a change it shows the last price,
            // e.g. "PM 12.50". A stale quote adds a stopwatch glyph.
            if (JalteTo.Core.Market.Premarket.IsPremarket(easternNow))
            {
                label = "PM " + (snap.ChangePct is { } cp
                        ? cp.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + "%"
                        : snap.Last.ToString("0.00", CultureInfo.CurrentCulture)) +
                        (quote.Kind == QuoteFreshness.Stale ? " ⏱" : "");
                stale = quote.Kind == QuoteFreshness.Stale;
            }
            else if (easternNow.TimeOfDay >= JalteTo.Core.Market.Premarket.End &&
                     easternNow.TimeOfDay < new TimeSpan(10, 30, 0) &&
                     PremarketSnapshot.GapPct(TodayOpen(), snap.PrevClose) is { } gap)
            {
                // This branch runs from Premarket.End until 10:30 Eastern, and only when GapPct
                // returns a value for today's open against the snapshot's previous close, e.g.
                // -2.345 gives "GAP -2.3%". At any other time, or with no gap value, the chip is
                // hidden.
                label = $"GAP {gap.ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture)}%";
                stale = false;
            }
            else { HidePmChip(); return; }

            EnsurePmChip();
            _pmText!.Text = label;
            // The colour comes from a sign in the label text: '+' gives green and '-' gives red. A
            // price-only PM label or a zero change has no sign and stays grey.
            bool gapUp = label.Contains('+');
            bool gapDown = label.Contains('-');
            // A stale quote wins over direction and shows amber.
            _pmText.Foreground = stale ? new SolidColorBrush(Color.FromRgb(0xE8, 0xB8, 0x4A))
                : gapUp ? new SolidColorBrush(Color.FromRgb(0x77, 0xDD, 0x77))
                : gapDown ? new SolidColorBrush(Color.FromRgb(0xFF, 0x66, 0x66))
                : new SolidColorBrush(Color.FromRgb(0x9A, 0xA4, 0xB1));
            _pmChip!.Visibility = Visibility.Visible;
            // The gap line is added whenever today's open and the previous close give a gap, so it
            // can also appear during premarket once today's bars exist.
            var overnight = PremarketSnapshot.GapPct(TodayOpen(), snap.PrevClose) is
                { } og ? $"\nGap at the open: {og.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture)}%" : "";
            // The tooltip goes through SetIconTip, so an unchanged text on a later refresh does
            // not replace the tooltip.
            SetIconTip(_pmChip,
                $"Premarket (4:00–9:30 ET) · {TickerName}\n" +
                $"Last: {snap.Last.ToString("0.00", CultureInfo.CurrentCulture)}" +
                $"{(snap.ChangePct is { } c ? $" ({c.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture)}% vs yesterday's close)" : "")}" +
                $"\nHigh / low: {snap.High.ToString("0.00", CultureInfo.CurrentCulture)} / {snap.Low.ToString("0.00", CultureInfo.CurrentCulture)}" +
                $"\nVolume: {snap.Volume.ToString("#,0", CultureInfo.CurrentCulture)} ({snap.Bars} minutes with trades)" +
                $"{overnight}" +
                $"\n{quote.Tip}" +
                $"\nSource: {snap.Source}. Premarket is context only: it never starts setups or feeds the session indicators.");
        }

        private void EnsurePmChip()
        {
            // The chip is created once and later calls reuse it, so _pmText is set whenever
            // _pmChip is.
            if (_pmChip is not null) return;
            _pmText = new TextBlock { FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            _pmChip = new Border
            {
                Child = _pmText, CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 0, 3, 0),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x55, 0x9A, 0xA4, 0xB1)),
                VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
            };
            ToolTipService.SetInitialShowDelay(_pmChip, 200);
            ToolTipService.SetShowDuration(_pmChip, 20000);
            // Sits directly after the price chip.
            int i = PriceCluster.Children.IndexOf(PriceChip);
            // If PriceChip is not among PriceCluster's children, IndexOf returns -1 and the chip
            // is appended at the end.
            PriceCluster.Children.Insert(i >= 0 ? i + 1 : PriceCluster.Children.Count, _pmChip);
        }

        private void HidePmChip()
        {
            // The chip is collapsed, not removed, so the existing element is shown again later
            // instead of a second one being inserted.
            if (_pmChip is not null) _pmChip.Visibility = Visibility.Collapsed;
        }

        public void ClearPremarket()
        {
            // Unlike ApplyPremarket(null), this drops the stored snapshot, so a later
            // ApplyPremarket(null) hides the chip.
            Premarket = null;
            HidePmChip();
        }

        public event Action<TickerCard>? TradeRequested;
        public event Action<TickerCard>? WatchlistSlotClick;
        public event Action<TickerCard>? ChatRequested;
        public event Func<TickerCard, Task<string>>? ForceChartRequested;

        public void SetChatVisible(bool visible)
        {
            ChatButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // The opening handler is attached only once. It recomputes ChatTip on each hover so
            // the count and preview are current, while the call below sets the tip straight away.
            if (!_chatTipWired)
            {
                _chatTipWired = true;
                ChatButton.ToolTipOpening += (_, _) => SetIconTip(ChatButton, ChatTip());
            }
            SetIconTip(ChatButton, ChatTip());
        }

        /// <summary>
        /// Supplies this ticker's message count, the newest-arrival time and a preview.
        /// </summary>
        public Func<string, (int Count, DateTimeOffset? Latest, string? Preview)>? ChatActivity { get; set; }

        private string ChatTip()
        {
            // With no ChatActivity delegate the tip is built with a zero count and no time or
            // preview.
            var (count, latest, preview) = ChatActivity?.Invoke(TickerName) ?? (0, null, null);
            return IconTips.Chat(TickerName, count, latest, preview);
        }

        private void SetIconTip(FrameworkElement target, string? tip)
        {
            // No hover popups during a simulation.
            if (SimClock.Active) return;
            // A blank tip removes both the cache entry and the element's tooltip.
            if (string.IsNullOrWhiteSpace(tip))
            {
                _iconTips.Remove(target);
                target.ToolTip = null;
                return;
            }
            // Unchanged tip on the same tooltip: nothing to do.
            if (_iconTips.TryGetValue(target, out var known) && known.Tip == tip && ReferenceEquals(target.ToolTip, known.Content))
                return;
            object content;
            // A plain tip is used as string content. A rich tip gets a ToolTip object whose
            // content ChipTipView builds from the decoded tip.
            if (!ChipTip.IsRich(tip)) content = tip;
            else
            {
                // Rebuild the tooltip in place while open so live facts follow the price.
                var tt = known.Content as ToolTip ?? new ToolTip { Content = "" };
                // The cached ToolTip is reused when there is one; on a cache miss known is
                // default, so a new, empty ToolTip is made. An open tooltip is rebuilt now; a
                // closed one is built by the opening handler on its next show.
                if (tt.IsOpen && ChipTip.Decode(tip) is { } open) tt.Content = ChipTipView.Build(open);
                // One opening handler per target refreshes the rich content.
                if (_lazyTipWired.Add(target))
                    target.ToolTipOpening += (_, _) =>
                    {
                        // The handler reads _iconTips when the tooltip opens, not the tip captured
                        // at setup, so it decodes the latest text. It does nothing if the
                        // element's ToolTip has since been replaced.
                        if (_iconTips.TryGetValue(target, out var k2)
                            && k2.Content is ToolTip tt2 && ReferenceEquals(target.ToolTip, tt2)
                            && ChipTip.Decode(k2.Tip) is { } fresh)
                            tt2.Content = ChipTipView.Build(fresh);
                    };
                content = tt;
            }
            target.ToolTip = content;
            // Both the text and the content object are cached, so the early return above can tell
            // when the element's tooltip was replaced by something else.
            _iconTips[target] = (tip, content);
        }

        private void Chat_Click(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops the click from bubbling to parent elements.
            e.Handled = true;
            ChatRequested?.Invoke(this);
        }

        /// <summary>
        /// Follow button and its label, built in code next to the chart button.
        /// </summary>
        private void EnsureFollowButton()
        {
            // Built only once, and only when ChartButton sits in a Panel; otherwise the follow
            // fields stay null.
            if (_followButton is not null || ChartButton.Parent is not WpfPanel row) return;

            _followGlyph = new TextBlock
            {
                Text = "\uE720",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A resource reference makes the glyph follow changes to the theme brush.
            _followGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInkMuted");
            // The ring overlays the glyph in the grid and extends 3 units past it. It is hidden
            // until shown, and it ignores hit tests so clicks reach the button.
            _followRing = new Border
            {
                BorderBrush = PlayTeal,
                BorderThickness = new Thickness(ChartLargeScale),
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(-3),
                Visibility = Visibility.Collapsed,
                IsHitTestVisible = false,
            };
            var ringStack = new Grid { Width = 18, Height = 16 };
            ringStack.Children.Add(_followRing);
            ringStack.Children.Add(_followGlyph);
            _followButton = new Border
            {
                Padding = new Thickness(4, 2, 4, 2),
                CornerRadius = new CornerRadius(6),
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 2, 0),
                Background = Brushes.Transparent,
                Child = ringStack,
                Visibility = Visibility.Collapsed,
            };
            _followButton.MouseEnter += (_, _) =>
            {
                // The hover highlight applies only when not followed; a followed button keeps its
                // teal background.
                if (!_followed) _followButton.SetResourceReference(Border.BackgroundProperty, "Brush.IconSlot");
            };
            // Teal-soft when followed, transparent otherwise.
            _followButton.MouseLeave += (_, _) =>
                _followButton.Background = _followed ? PlayTealSoft : Brushes.Transparent;
            _followButton.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                PlayFollowClicked?.Invoke(this);
            };
            ToolTipService.SetInitialShowDelay(_followButton, 300);
            _followLabel = new TextBlock
            {
                Text = "● followed",
                FontSize = 10.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = PlayTeal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                Visibility = Visibility.Collapsed,
            };
            // Both elements go in at the same index, so the label ends up before the button,
            // giving label, follow button, chart button. Math.Max turns a -1 index into 0.
            int at = Math.Max(0, row.Children.IndexOf(ChartButton));
            row.Children.Insert(at, _followButton);
            row.Children.Insert(at, _followLabel);
        }

        /// <summary>
        /// With no snapshot the name falls back to the label's text.
        /// </summary>
        public string TickerName => _snap?.Ticker ?? TickerLabel.Text;
        /// <summary>
        /// The price comes from the latest _last value first, then the snapshot's last price, then
        /// its previous close.
        /// </summary>
        public decimal? LastPrice => _last ?? _snap?.LastPrice ?? _snap?.PrevClose;

        /// <summary>
        /// Ids for every condition this card can currently evidence, from the
        /// inputs this ticker actually receives.
        /// </summary>
        public HashSet<string> ReadSetupSignals()
        {
            // Ids are matched without regard to case, and repeated adds from different sources
            // collapse into one entry.
            var s = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (_liveChips.TryGetValue("VS", out var vs) && vs.Label == "AV") s.Add("vs_av");

            if (_liveChips.TryGetValue("BB", out var bb))
            {
                if (bb.Fill == "#77DD77") s.Add("bb_bull");
                if (bb.Label == "FR") s.Add("fr");
            }
            // "fr" can come from the BB chip label or from the _failedRetail flag.
            if (_failedRetail) s.Add("fr");

            if (_liveChips.TryGetValue("WM", out var wm)
                && wm.Label is "W" or "T") s.Add("wm");

            if (_liveChips.TryGetValue("SM", out var sm)
                && sm.Label.StartsWith("PRE", StringComparison.OrdinalIgnoreCase)) s.Add("pre");

            // An engulf side counts only after the phase has moved past EngulfDetected.
            if (_pattern.Side == EngulfSide.Bullish && _pattern.Phase != PatternPhase.EngulfDetected) s.Add("en_bull");
            if (_pattern.Side == EngulfSide.Bearish && _pattern.Phase != PatternPhase.EngulfDetected) s.Add("en_bear");
            // p1 holds while the setup is waiting or complete, and p2 only once it is complete.
            if (_pattern.Phase is PatternPhase.SetupWaiting or PatternPhase.SetupComplete) s.Add("p1");
            if (_pattern.Phase == PatternPhase.SetupComplete) s.Add("p2");

            // bag family
            if (HasGlyph("accumBag", "👜", "💼") || HasGlyph("bagholder") || HasGlyph("secureBag"))
                s.Add("bag");
            // Each glyph check needs the correlation key to exist and its value to contain one of
            // the listed glyphs.
            if (HasGlyph("nearVal", "🛠")) s.Add("val_bounce");
            if (HasGlyph("nearVah", "⚠")) s.Add("vah_warn");
            if (HasGlyph("vahFlip", "🔄")) s.Add("vah_flip");

            var spot = LastPrice;
            var poc = _snap?.Poc;
            // The WC profile fill is passed only when spot or POC is missing; e.g. spot 10.5 with
            // a null POC uses WC, while both present passes null.
            SetupConditionIds.AddProfile(s, GProfile("VA"), GProfile("VL"),
                (spot is not null && poc is not null) ? null : GProfile("WC"));
            SetupConditionIds.AddPoc(s, spot, poc, _snap?.Atr);
            SetupConditionIds.AddSma(s, spot, _snap?.Sma20, _snap?.Sma200);
            // RSI is skipped while _rsWaiting is set, and the session RSI is used before the
            // snapshot's.
            if (!_rsWaiting) SetupConditionIds.AddRsi(s, _sessionRsi ?? _snap?.Rsi);
            SetupConditionIds.AddBreakout(s, _snap?.FreqS1, _snap?.FreqS2, _snap?.FibFreq);
            // The calm-volume limit depends on the current Eastern hour.
            SetupConditionIds.AddVolume(s, _sessionRelVol ?? _snap?.RelVolume,
                SessionLiveChips.VsCalmMax(SessionSlicePlan.EasternNow().Hour));
            SetupConditionIds.AddTarget(s, spot, _snap?.PriceTarget);
            // Williams %R follows the same rule: skipped while _wrWaiting is set, and the live
            // value is used before the snapshot's.
            if (!_wrWaiting) SetupConditionIds.AddWilliams(s, _williamsR ?? _snap?.WilliamsR);
            SetupConditionIds.AddFilters(s, _snap?.SectorRsValue,
                CorrelationNumber("C1"),
                CorrelationNumber("C3"),
                CorrelationNumber("C5"));
            return s;

            // Returns null when there is no snapshot or the key is absent; otherwise the text is
            // parsed by FileColors.ParseNumber.
            decimal? CorrelationNumber(string key) =>
                _snap?.Correlations.TryGetValue(key, out var r) == true
                    ? FileColors.ParseNumber(r.Value) : null;
            bool HasGlyph(string key, params string[] glyphs)
            {
                // Returns false when there is no snapshot or no entry for the key.
                if (_snap?.Correlations.TryGetValue(key, out var r) != true) return false;
                // With no glyphs given, any non-empty value for the key counts.
                if (glyphs.Length == 0) return !string.IsNullOrWhiteSpace(r.Value);
                // Finding any one of the listed glyphs is enough.
                foreach (var glyph in glyphs)
                    if (HitCounter.ContainsGlyph(r.Value, glyph)) return true;
                return false;
            }
            // The profile conditions read the chip's file colour (near / beyond), not its number.
            string? GProfile(string key) => _rawFills.GetValueOrDefault(key);
        }
    }
}
