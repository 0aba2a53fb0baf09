/*
 * Builds the hover tips for the dashboard's header chips (quote clock, price source,
 * realtime-fetch status and each market instrument), places new-listing cards in their own
 * collapsible section, and keeps the header reminder pills in step with a computed queue. Every
 * tip starts from a fresh ChipTip and picks one badge by a fixed precedence. It then adds rows,
 * swatches and stale text from the shared _boardSettings, quote caches, poll counters and the text
 * of status labels. PlaceNewListings hands off to ApplyNewListingSection, which builds the section
 * header on first use so that _newCaret and _newNote exist before it writes to them.
 */
using System;
using System.Collections.Generic;
using JalteTo.App.Commentary;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.Core.Commentary;
using JalteTo.Core.Crypto;
using JalteTo.Core.Display;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard
{
    public partial class DashboardView : Commentary.ICommentarySource
    {
        /// <summary>
        /// Badge precedence is CLOSED, then LIVE, then PAUSED. The chip counts as fetching while
        /// the tour is open, or while realtime fetch is on and the Eastern clock is inside the
        /// price-action window.
        /// </summary>
        private ChipTip ClockTip()
        {
            var s = _boardSettings;
            var tip = new ChipTip { Title = "Last updated" };
            bool closed = MarketClosedShown();
            bool fetching = TourOpen || (s is { RealtimeFetchEnabled: true } && InPriceActionWindow(s));
            if (closed) tip.Badge("CLOSED", "#5A6472");
            else if (fetching) tip.Badge("LIVE", "#1F9D55");
            else tip.Badge("PAUSED", NoticeAmberHex);
            // With no settings loaded there is no cadence line at all. Otherwise it says fetch is
            // off, gives the time left to the close while fetching, or explains why polling is
            // paused.
            tip.CadenceNote = s == null ? null
                : !s.RealtimeFetchEnabled ? "Realtime fetch is off"
                : fetching ? "Market open · " + CloseIn()
                : PollingPausedLine(s);

            // Without a shown quote time the tip keeps its badge and cadence line but gets no
            // rows.
            if (ClockWhenShown is not { } at) { tip.Note("No quote yet."); return tip; }
            var stamp = new DateTimeOffset(at);
            tip.Row("As of", MarketClock.Et(stamp, ShowLocalTime, null));
            tip.Row("Age", ChipTip.Age(stamp, null));
            tip.Row("Source", string.IsNullOrWhiteSpace(_clockSource) ? "—" : _clockSource);

            if (s != null)
            {
                // The poll interval is shown while the tour is open even if realtime fetch is off,
                // matching how fetching is worked out above.
                tip.Row("Poll", s.RealtimeFetchEnabled || TourOpen ? "every " + SessionSlicePlan.PollLabel(s.RealtimePollSeconds) : "off");
                // Pre-market reads off unless both realtime and pre-market fetch are enabled. The
                // live pre-market status is appended only while the Eastern clock is in
                // pre-market.
                tip.Row("Pre-market", !s.RealtimeFetchEnabled || !s.PremarketFetchEnabled ? "off"
                    : PremarketWindow.Clock(s.PremarketStartMinutes) + " – " + PremarketWindow.Clock(s.PremarketStopMinutes)
                      + " · every " + SessionSlicePlan.PollLabel(s.PremarketPollSeconds)
                      + (Premarket.IsPremarket(SessionSlicePlan.EasternNow()) ? " · " + PremarketStatus : ""));
                // Each slice length is clamped before the plan is built, so out-of-range saved
                // minutes still give a usable schedule.
                var slices = SessionSlicePlan.Build(
                    SessionSlicePlan.ClampLength(s.SessionSliceOpenMinutes),
                    SessionSlicePlan.ClampLength(s.SessionSliceMidMorningMinutes),
                    SessionSlicePlan.ClampLength(s.SessionSliceAfternoonMinutes),
                    SessionSlicePlan.ClampLength(s.SessionSliceCloseMinutes));
                var nowPlan = SessionSlicePlan.Current(SessionSlicePlan.EasternNow(), slices);
                // The current slice gets a ▶ marker and green text, but only while the market is
                // not shown as closed.
                foreach (var sl in slices)
                    tip.Row((nowPlan?.Id == sl.Id && !closed ? "▶ " : "") + sl.Title,
                        sl.StartEt.ToString("h:mm tt", CultureInfo.InvariantCulture) + " ET · " + sl.LengthMinutes + "-min bars",
                        nowPlan?.Id == sl.Id && !closed ? "#1F9D55" : null);
                int pollSecs = SessionSlicePlan.ClampPollSeconds(s.RealtimePollSeconds);
                var haveFor = DateTimeOffset.Now - stamp;
                // A stale warning needs fetching plus a quote age beyond the larger of the crypto
                // spacing (in seconds) and four poll intervals. With a 15 s poll and spacing under
                // 60 s, the limit is 60 s; a 95 s-old quote then reports (int)(95/15) = 6 polls.
                if (fetching && haveFor.TotalSeconds > Math.Max(CryptoSpacingMs / 1000.0, pollSecs * 4))
                    tip.Stale = $"No new quote for {ChipTip.Age(stamp, null).Replace(" ago", "")} ({(int)(haveFor.TotalSeconds / pollSecs)} polls). Check Data feeds.";
            }
            return tip;
        }

        // How long until the session stops being fetched.
        private static string CloseIn()
        {
            // The gap is the default price-action stop time minus the current Eastern time of day.
            var et = SessionSlicePlan.EasternNow();
            var hasGap = SessionSlicePlan.PriceActionStopDefault.ToTimeSpan() - et.TimeOfDay;
            // During the tour a gap that is past or longer than 6.5 hours (before the session)
            // shows fixed text, so the tour never reads "closing".
            if (TourOpen && (hasGap <= TimeSpan.Zero || hasGap.TotalHours > 6.5))
                return "closes 4:00 PM ET";
            // Hours are truncated and minutes zero-padded: a gap of 1:05:40 gives "closes in 1h
            // 05m".
            return hasGap <= TimeSpan.Zero ? "closing" : $"closes in {(int)hasGap.TotalHours}h {hasGap.Minutes:00}m";
        }

        private ChipTip SourceTip()
        {
            // Each saved key becomes a swatch, green when the key is present and grey when not,
            // highlighted when that feed is the active one.
            void Key(ChipTip tip, string name, bool hasKey, bool inUse) =>
                tip.Swatch(hasKey ? "#1F9D55" : "#5A6472", name + (hasKey ? " ✓" : " —"), inUse);

            IAppSettings s = _boardSettings;
            string feed = s == null ? null : ActiveFeed(s); // null = files only
            var tip = new ChipTip { Title = "Price source" };

            // Any non-blank text on the feed status label is treated as the active feed not
            // answering.
            var stall = QuoteFeedStatusLabel?.Text;
            // FILE wins whenever there is no feed or realtime fetch is off. DELAYED comes next
            // when the status label has text. Any feed name other than Tradier, Alpaca or Tiingo
            // is described as FMP quotes.
            if (feed == null || (s != null && !s.RealtimeFetchEnabled)) { tip.Badge("FILE", "#5A6472"); tip.CadenceNote = "Prices from the data files (realtime fetch off or no feed chosen)"; }
            else if (!string.IsNullOrWhiteSpace(stall)) { tip.Badge("DELAYED", NoticeAmberHex); tip.CadenceNote = feed + " is not answering"; }
            else { tip.Badge("REAL-TIME", "#1F9D55"); tip.CadenceNote = feed switch { "Tradier" => "Full-market real-time last trades", "Alpaca" or "Tiingo" => "IEX real-time last trades", _ => "FMP quotes" }; }

            // "File" stands in when prices exist but no source name was recorded.
            tip.Row("Using", _sourceHasPrices ? (string.IsNullOrWhiteSpace(_sourceFrom) ? "File" : _sourceFrom) : "no prices yet");
            if (feed != null) tip.Row("Feed", feed);
            // The missed-count row appears only after at least one poll asked for quotes, and
            // turns amber if any symbol was missed.
            if (_pollAskedCount > 0) tip.Row("Missed", $"{_pollMissCount} of {_pollAskedCount} last poll", _pollMissCount > 0 ? "#E0A100" : "#1F9D55");
            if (s != null)
            {
                // Dots: which saved keys the chain could draw from (Alpaca needs both its keys).
                Key(tip, "Tradier", !string.IsNullOrWhiteSpace(s.TradierToken), feed == "Tradier");
                Key(tip, "FMP", !string.IsNullOrWhiteSpace(s.FmpApiKey), feed == "FMP");
                Key(tip, "Alpaca", !string.IsNullOrWhiteSpace(s.AlpacaApiKey) && !string.IsNullOrWhiteSpace(s.AlpacaSecretKey), feed == "Alpaca");
                Key(tip, "Tiingo", !string.IsNullOrWhiteSpace(s.TiingoToken), feed == "Tiingo");
            }
            // The last-poll line is omitted until a poll has happened.
            tip.Updated = _lastPollAt is { } p ? "Last poll " + MarketClock.Et(new DateTimeOffset(p), ShowLocalTime) : null;
            // The stale line repeats the status label text, so it clears as soon as the label
            // empties.
            tip.Stale = string.IsNullOrWhiteSpace(stall) ? null : stall;
            tip.Foot = "Click to open Data feeds";
            return tip;
        }

        private ChipTip LiveStatusTip()
        {
            var label = RealtimeLabel?.Text ?? "";
            // The label's "Realtime Fetch: " prefix is stripped, and the badge is chosen by the
            // leading word of what remains.
            string body = label.StartsWith("Realtime Fetch: ", StringComparison.Ordinal) ? label["Realtime Fetch: ".Length..] : label;
            var tip = new ChipTip { Title = "Realtime fetch", CadenceNote = body };
            if (body.StartsWith("Live", StringComparison.Ordinal)) tip.Badge("LIVE", "#1F9D55");
            else if (body.StartsWith("Off", StringComparison.Ordinal)) tip.Badge("OFF", "#5A6472");
            else if (body.StartsWith("Starts", StringComparison.Ordinal)) tip.Badge("PRE-MARKET", NoticeAmberHex);
            else if (body.StartsWith("Stopped", StringComparison.Ordinal)) tip.Badge("STOPPED", NoticeAmberHex);
            else if (body.StartsWith("Backup", StringComparison.Ordinal)) { tip.Badge("BACKUP", NoticeAmberHex); tip.Row("Prices from", _failover.Backup ?? "—"); tip.Row("Reason", _feedHealth.Reason.Length > 0 ? _feedHealth.Reason : "—"); }
            else if (body.StartsWith("Stalled", StringComparison.Ordinal)) { tip.Badge("STALLED", NoticeRedHex); tip.Row("Reason", _feedHealth.Reason); }
            else tip.Badge("PAUSED", NoticeAmberHex);

            if (_boardSettings is { } s)
            {
                tip.Row("Feed", ActiveFeed(s) ?? "files only");
                tip.Row("Poll", s.RealtimeFetchEnabled ? "every " + SessionSlicePlan.PollLabel(s.RealtimePollSeconds) : "off");
                // The stop time is today's Eastern date at the saved stop minutes, shown in
                // Eastern or local time by setting.
                tip.Row("Stops", MarketClock.Et(MarketClock.EtAt(SessionSlicePlan.EasternNow(), SessionSlicePlan.TimeFromMinutes(s.RealtimeStopMinutes)), s.ShowLocalTime));
            }
            tip.Row("Last poll", LastPollText() ?? "none yet");
            tip.Row("Last new price", LastNewPriceText() ?? "none yet");
            var feedStatus = SubscriptionLabel?.Text ?? "";
            // The "Subscription: " prefix is stripped the same way as the realtime label.
            tip.Row("Subscription", feedStatus.StartsWith("Subscription: ", StringComparison.Ordinal) ? feedStatus["Subscription: ".Length..] : feedStatus);
            // The swatches form a legend. Only the entry whose state matches the chosen badge is
            // highlighted, and PRE-MARKET, STOPPED and PAUSED share one.
            tip.Swatch("#22DD66", "Live", tip.BadgeLabel == "LIVE");
            tip.Swatch("#EB5757", "Stalled (no new prices)", tip.BadgeLabel == "STALLED");
            tip.Swatch("#F2C94C", "Backup feed (selected feed stalled)", tip.BadgeLabel == "BACKUP");
            tip.Swatch("#E8B84A", "Waiting / stopped", tip.BadgeLabel is "PRE-MARKET" or "STOPPED" or "PAUSED");
            tip.Swatch("#5B6775", "Off", tip.BadgeLabel == "OFF");
            return tip;
        }

        private ChipTip MarketTip(MarketInstrument inst)
        {
            // Formats a value with the instrument's own prefix, number format and suffix in the
            // current culture.
            string Fmt(decimal v) => inst.Prefix + v.ToString(inst.Format, CultureInfo.CurrentCulture) + inst.Suffix;

            // Quotes are keyed by instrument folder; a missing entry leaves quote null.
            _marketQuotes.TryGetValue(inst.Folder, out var quote);
            // The Yahoo check ignores case, so "Yahoo" and "yahoo" both select the Yahoo wording
            // and symbol.
            bool viaYahoo = string.Equals(quote?.Source, "yahoo", StringComparison.OrdinalIgnoreCase);
            var tip = new ChipTip
            {
                Title = string.IsNullOrWhiteSpace(inst.Description) ? inst.DisplayName : inst.Description,
                CadenceNote = (viaYahoo ? "Yahoo Finance · " + (YahooMarketQuoteClient.SymbolFor(inst.Folder) ?? inst.Symbol) : "FMP · " + inst.Symbol) + " · refreshes about once a minute with Real-time fetch",
            };
            // With no quote, the tip explains the gap using a recorded reason for that folder when
            // one exists.
            if (quote == null)
            {
                tip.Badge("NO DATA", "#5A6472");
                tip.Note("No value yet. " + (_marketMissing.TryGetValue(inst.Folder, out var why)
                    ? why
                    : "It fills in at the next refresh (Real-time fetch on: FMP when you have a key, otherwise Yahoo Finance)."));
                return tip;
            }

            bool isCrypto = inst.Folder is "BTC" or "ETH";
            bool isFutures = MarketInstruments.IsFutures(inst.Folder);
            // An AsOf of unspecified kind is read as UTC before the offset is built. A null AsOf
            // leaves both the time and the age null.
            var asOf = quote.AsOf is { } a ? new DateTimeOffset(DateTime.SpecifyKind(a, a.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : a.Kind)) : (DateTimeOffset?)null;
            var age = asOf is { } asof ? DateTimeOffset.Now - asof : (TimeSpan?)null;
            // Any source other than the exact strings "fmp" or "yahoo" counts as a saved file
            // quote.
            bool fileSource = quote.Source is not ("fmp" or "yahoo");
            // "Market open" for freshness means always for BTC and ETH, CME hours for futures, and
            // not shown closed for everything else.
            var fresh = QuoteAge.Describe(asOf, DateTimeOffset.Now, quote.Source, YahooMarketQuoteClient.SymbolFor(inst.Folder) ?? inst.Symbol,
                isCrypto || (isFutures ? FuturesHours.IsOpen(SessionSlicePlan.EasternNow()) : !MarketClosedShown()), false);

            // Badge precedence: closed futures, then delayed futures, then closed stocks, then
            // saved, then a stale feed quote, and LIVE otherwise.
            if (isFutures && !FuturesHours.IsOpen(SessionSlicePlan.EasternNow()))
            {
                // CME hours: open from Sunday 6 PM ET to Friday's 5 PM, with a daily break from 5 to 6.
                tip.Badge("CLOSED", "#5A6472");
                tip.Note("Futures trade Sunday 6 PM to Friday 5 PM ET, with a daily break 5–6 PM.");
            }
            else if (isFutures && !fileSource && fresh.Kind == QuoteFreshness.Delayed && age is null or { TotalMinutes: <= 30 })
            {
                // The delayed badge never shows fewer than 10 minutes. An age of 4 minutes reads
                // as 10, one of 22 reads as 22, and the branch is skipped once the age passes 30.
                tip.Badge("DELAYED · " + QuoteAge.Minutes(age is { } late && late > TimeSpan.FromMinutes(10) ? late : TimeSpan.FromMinutes(10)), NoticeAmberHex);
                tip.Note(fresh.Tip + " Context only: delayed quotes never trigger setups or calls.");
            }
            else if (!isCrypto && !isFutures && MarketClosedShown()) tip.Badge("CLOSED", "#5A6472");
            else if (fileSource) tip.Badge("SAVED", "#5A6472");
            else if (age is { TotalMinutes: > 0 } staleAge && staleAge.TotalMinutes > (viaYahoo ? 20 : 3))
            {
                tip.Badge("DELAYED", NoticeAmberHex);
                tip.Stale = "No refresh for " + ChipTip.Age(asOf!.Value).Replace(" ago", "") + " — " + (viaYahoo
                    ? "Yahoo Finance may be slow or rate-limited."
                    : "FMP may be rate-limited.");
            }
            else tip.Badge("LIVE", "#1F9D55");

            tip.Row("Last", Fmt(quote.Price));
            string changeHex = null;
            if (quote.Change is { } chg)
            {
                // The prior close is worked back from price and change. Price 105 with change +5
                // gives a prior of 100 and "(+5.00%)".
                decimal prior = quote.Price - chg;
                // A zero prior close leaves out the percentage instead of dividing by zero.
                string pct = prior != 0 ? $" ({chg / prior * 100m:+0.00;-0.00;0.00}%)" : "";
                changeHex = chg > 0 ? "#77DD77" : chg < 0 ? "#FF6666" : "#9AA4B1";
                tip.Row("Change", chg.ToString("+0.00;-0.00;0.00", CultureInfo.CurrentCulture) + pct, changeHex);
                tip.Row("Prior close", Fmt(prior));
            }
            if (asOf is { } asof2)
                tip.Row("As of", MarketClock.Et(asof2, ShowLocalTime) + " · " + ChipTip.Age(asof2));
            // When the quote has no change value, none of the three direction swatches is
            // highlighted.
            tip.Swatch("#77DD77", "Up", changeHex == "#77DD77");
            tip.Swatch("#9AA4B1", "Flat", changeHex == "#9AA4B1");
            tip.Swatch("#FF6666", "Down", changeHex == "#FF6666");
            // Saved quotes are labelled as such; feed quotes use their display source name, with
            // the quote time when known.
            tip.Updated = (fileSource ? "Saved quote" : DisplaySource(quote.Source)) + (asOf is { } asof3 ? " · " + MarketClock.Et(asof3, ShowLocalTime) : "");
            return tip;
        }

        // Move each card into, or out of, the new-listing section, then refresh the section.
        private void PlaceNewListings()
        {
            // Does nothing until both hosts exist.
            if (NewHost == null || TickerHost == null) return;
            foreach (var card in _cards)
            {
                var wanted = card.IsNewListing ? NewHost : TickerHost;
                // Only cards already parented to a Panel are moved, and only when they sit in the
                // wrong host.
                if (card.Parent is Panel current && current != wanted)
                {
                    current.Children.Remove(card);
                    wanted.Children.Add(card);
                }
            }
            ApplyNewListingSection();
        }

        // Show or hide the whole section, and its collapsed/open grid.
        private void ApplyNewListingSection()
        {
            // The section stays hidden when it has no cards, and header building waits until at
            // least one is present.
            if (NewSection == null || NewHost == null) return;
            int count = NewHost.Children.Count;
            NewSection.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (count == 0) return;

            // The header is built once. Building it is also what sets _newCaret and _newNote,
            // which the lines below use.
            if (_newHeadRoot == null)
            {
                _newHeadRoot = BuildNewListingHeader();
                NewSectionHead.Content = _newHeadRoot;
            }
            // Space it off from the crypto row above it — unless the new-listing row is the only one.
            NewSection.Margin = TickerHost.Children.Count > 0 ? new Thickness(0, 10, 0, 0) : new Thickness(0);
            // The collapsed state comes from the saved crypto settings, so it survives restarts.
            NewHost.Visibility = _crypto.NewCollapsed ? Visibility.Collapsed : Visibility.Visible;
            _newCaret.Text = _crypto.NewCollapsed ? "▸" : "▾";
            // The count is singular for exactly one card; for example, 3 gives "3 tickers".
            string was = count == 1 ? "1 ticker" : count.ToString(CultureInfo.InvariantCulture) + " tickers";
            _newNote.Text = was + " · listed under " + 250.ToString() + " days · move to Stocks once their first filings arrive";
        }

        // One header for the section: a collapse caret, the label, a note with the count,
        // and the rule running off to the right edge.
        private DockPanel BuildNewListingHeader()
        {
            void Toggle(object sender, MouseButtonEventArgs g)
            {
                // Marking the click handled stops it from also reaching the elements behind the
                // header.
                g.Handled = true;
                _crypto.NewCollapsed = !_crypto.NewCollapsed;
                // The new collapsed state is saved before the section is redrawn with it.
                SaveCryptoSettings();
                ApplyNewListingSection();
            }

            var bar = new DockPanel { LastChildFill = true, Margin = new Thickness(4, 2, 4, 8), Background = Brushes.Transparent };
            var caret = new TextBlock { FontSize = 12, Width = 16, VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, ToolTip = "Collapse / expand" };
            caret.SetResourceReference(TextBlock.ForegroundProperty, "Brush.SectionMuted");
            var label = new TextBlock
            {
                Text = Spaced("NEW LISTINGS"), FontSize = 11, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
                ToolTip = "Stocks listed recently (IPOs, spin-offs, direct listings). Their cards show Listing, Session," + Environment.NewLine
                        + "Market and Calendar tables, because Stability, Earnings and Quality need filings.",
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "Brush.SectionStocks");
            var note = new TextBlock
            {
                FontSize = 11, MaxWidth = 620, Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            note.SetResourceReference(TextBlock.ForegroundProperty, "Brush.SectionMuted");
            var rule = new Border { Height = 1, Opacity = 0.35, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            rule.SetResourceReference(Border.BackgroundProperty, "Brush.SectionMuted");
            // Caret, label and note dock left in that order. The rule is the last child and fills
            // the rest, because LastChildFill is on.
            DockPanel.SetDock(caret, Dock.Left); DockPanel.SetDock(label, Dock.Left); DockPanel.SetDock(note, Dock.Left);
            bar.Children.Add(caret); bar.Children.Add(label); bar.Children.Add(note); bar.Children.Add(rule);
            // Clicking either the caret or the label toggles the section.
            caret.MouseLeftButtonUp += Toggle; label.MouseLeftButtonUp += Toggle;
            // Kept so ApplyNewListingSection can update the caret glyph and count note without
            // rebuilding the header.
            _newCaret = caret; _newNote = note;
            return bar;
        }

        public event Action OpenPromote;
        public event Action<HeaderNoticeKind> OpenFeedSetup;

        /// <summary>
        /// The notice store is loaded once from DataRoot, or from an empty path when DataRoot is
        /// null, and then reused.
        /// </summary>
        private HeaderNotices Notices => _notices ??= HeaderNotices.Load(DataRoot ?? "");

        public void RefreshHeaderNotices()
        {
            // Does nothing until the header pills exist.
            if (UpdateNotice == null) return;
            var s = _boardSettings;
            // The queue is worked out from update, key, membership and test-pin state at the
            // current UTC time. Each pill below is shown only if its kind is in that queue.
            var due = HeaderNoticePlan.Queue(Notices, new HeaderNoticeState(
                _updateAvailable, _updateNoticeDismissed, HasAlpacaKeys(s),
                !string.IsNullOrWhiteSpace(s?.TiingoToken), !string.IsNullOrWhiteSpace(s?.TradierToken),
                _communityMember, DateTimeOffset.UtcNow, _testPin));
            ShowNotice(UpdateNotice, due.Contains(HeaderNoticeKind.Update));
            // A required update gets the "Required" tag and a red accent; otherwise the tag is
            // cleared and the accent is amber.
            UpdateNotice.Meta = UpdateRequired ? "Required" : null;
            UpdateNotice.SetResourceReference(NoticePill.AccentProperty, UpdateRequired ? "Notice.Red" : "Notice.Amber");
            ShowNotice(AlpacaNotice, due.Contains(HeaderNoticeKind.SetupAlpaca));
            ShowNotice(TiingoNotice, due.Contains(HeaderNoticeKind.SetupTiingo));
            ShowNotice(PromoteNotice, due.Contains(HeaderNoticeKind.Promote));
            ShowNotice(TradierNotice, due.Contains(HeaderNoticeKind.SuggestTradier));
            ApplyKeysChip();
        }

        private void HookHeaderPills()
        {
            WireNoticeTips();
            // The nav pill's measured height is published as a header resource. Zero heights from
            // early layout passes are skipped.
            NavPill.SizeChanged += (_, _) =>
            {
                if (NavPill.ActualHeight > 0)
                    HeaderBar.Resources["Hdr.PillHeight"] = NavPill.ActualHeight;
            };
            NoticeHost.QueueChanged += () =>
            {
                // One queued notice is on show, so the overflow badge counts the rest and hides
                // when none are left.
                int more = NoticeHost.DueCount - 1;
                NoticeMore.Visibility = more > 0 ? Visibility.Visible : Visibility.Collapsed;
                NoticeMoreText.Text = "+" + more.ToString();
                // The dot takes the accent of the next pill in line, when one is waiting.
                if (NoticeHost.Following is NoticePill next)
                    NoticeMoreDot.Fill = next.Accent;
                // The tooltip uses singular wording when exactly one more reminder is waiting.
                NoticeMore.ToolTip = more == 1
                    ? "1 more reminder waiting. Click to see it."
                    : more.ToString() + " more reminders waiting. Click to see the next one.";
            };
        }

        private void NoticeMore_Click(object sender, RoutedEventArgs e)
        {
            // Moves the notice host on to the next queued reminder.
            NoticeHost.Next();
        }

        /// <summary>
        /// An update counts as required when its tip text contains "required" in any case. It is
        /// false when there is no tip.
        /// </summary>
        private bool UpdateRequired => _updateNoticeTip?.Contains("required", StringComparison.OrdinalIgnoreCase) ?? false;
    }
}
