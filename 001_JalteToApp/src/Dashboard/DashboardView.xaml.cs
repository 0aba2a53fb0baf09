/*
 * Builds the hover-tooltip models (ChipTip) for the dashboard header chips and the feed-notice
 * pill, as part of DashboardView. LazyTip attaches a placeholder ToolTip to each element and calls
 * the matching builder only when that tooltip is about to open, so every tip reflects the state at
 * hover time. The builders read shared dashboard state such as the feed failover and health, the
 * card list, the watchlists, positions, settings and community counters, but none of them fetches
 * data. FeedNoticeTip picks one of three notices (backup, stalled, back) in priority order, or
 * returns null when none applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalteTo.App.Services;
using JalteTo.Core.Display;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;
using JalteTo.Core.Support;
using JalteTo.Core.Trades;

namespace JalteTo.App.Dashboard;

public partial class DashboardView
{
    /// <summary>The recurring-notice pill one resolver builds, so they never disagree: provider
    /// failover while backup prices are flowing, feed stall while prices stop entirely, back
    /// once on recovery. Headline = what changed; detail = what it does.</summary>

    #region Feed notice
    private ChipTip? FeedNoticeTip()
    {
        // Read once so every timestamp in the chosen notice uses the same Eastern-or-local display
        // choice.
        var local = ShowLocalTime;
        // The backup notice wins only while on backup with a non-empty backup name and the backup
        // not failed as of now; if the backup has failed, control falls through to the stalled
        // check below.
        if (_failover.OnBackup && _failover.Backup is { Length: > 0 } backup && !_failover.BackupFailed(DateTimeOffset.Now))
        {
            // The primary feed name is reused in the rows and in the footnote, so both name the
            // same feed.
            var primary = _failover.Primary;
            return new ChipTip { Title = "Live quotes from the backup feed" }.Badge("BACKUP", NoticeAmberHex)
                .Row("Prices from", backup + (backup == "Yahoo" ? " (built in, no key)" : ""))
                .Row("Selected feed", primary + (_feedHealth.Stalled ? " — stalled" + (_feedHealth.StalledSince is { } s ? " since " + MarketClock.Et(s, local) : "") : " — live again; switching back after a minute of new prices"))
                .Row("Reason", _feedHealth.Reason.Length > 0 ? _feedHealth.Reason : "—")
                .Row("On backup since", (_failover.SwitchedAt is { } since ? MarketClock.Et(since, local) + " · " + ChipTip.Age(since) : "—"))
                .Row("Last new backup price", _failover.BackupLastFreshAt is { } backupAt ? MarketClock.Et(backupAt, local) : "none yet")
                .Row("Checking " + primary, "every 30 s" + (_failover.LastProbeAt is { } probe ? " · last " + MarketClock.Et(probe, local) : "") + (_failover.PrimaryHealthySince is { } healthy ? " · fresh since " + MarketClock.Et(healthy, local) : ""))
                .FootNote($"Setups and Convergence keep running on the backup prices. JalteTo switches back to {primary} once it has sent new prices for a minute. If the backup stops too, this turns red. Turn it off under Settings → Data feeds (click to open).");
        }

        // Reached only when no working backup is serving prices.
        if (_feedHealth.Stalled)
        {
            // The last quote time is preferred and the last fresh time is the fallback; when both
            // are null, the row reads "none since polling started".
            var lastPrice = _feedHealth.LastQuoteAt ?? _feedHealth.LastFreshAt;
            // Example: 3 polls with 1 failure gives "3 since the stall (1 failed)"; 3 polls with 0
            // failures gives "3 since the stall (same prices)"; 0 polls gives the "none finished"
            // text.
            var polls = _feedHealth.PollsSinceStall == 0
                ? "none finished since the stall"
                : $"{_feedHealth.PollsSinceStall} since the stall" + (_feedHealth.FailedPollsSinceStall > 0 ? $" ({_feedHealth.FailedPollsSinceStall} failed)" : " (same prices)");
            // Hung polls and timer restarts are appended only when nonzero, e.g. "3 since the
            // stall (same prices) · 2 hung · timer restarted 1×".
            if (_hungPolls > 0)
            {
                polls += $" · {_hungPolls} hung";
            }
            if (_timerRestarts > 0)
            {
                polls += $" · timer restarted {_timerRestarts}×";
            }
            return new ChipTip { Title = "Live quotes stalled" }.Badge("STALLED", NoticeRedHex)
                .Row("Feed", _feedHealth.Feed.Length > 0 ? _feedHealth.Feed : "—")
                .Row("Since", _feedHealth.StalledSince is { } since ? MarketClock.Et(since, local) + " · " + ChipTip.Age(since) : "—")
                .Row("Last new price", lastPrice is { } p ? MarketClock.Et(p, local) : "none since polling started")
                .Row("Reason", _feedHealth.Reason)
                .Row("Polls", polls)
                .FootNote("Prices on the cards may be out of date. Click to open Settings → Data feeds.");
        }

        // The recovery notice shows only when there is neither a working backup nor a stall, and
        // only if a recovery gap has been recorded.
        if (_feedHealth.LastRecovery is { } gap)
        {
            return new ChipTip { Title = "Live quotes are back" }.Badge("BACK", NoticeAmberHex)
                .Row("Feed", gap.Feed)
                .Row("Gap", $"{MarketClock.Et(gap.Start, local)} – {MarketClock.Et(gap.End, local)} ({gap.Minutes.ToString(System.Globalization.CultureInfo.InvariantCulture)} min)")
                .Row("Reason", gap.Reason)
                .FootNote("Setups and cubes that fired in the gap may be unreliable; the daily report lists it. Click to open Settings → Data feeds.");
        }
        // Null when none of the three feed states applies.
        return null;
    }

    /// <summary>
    /// The tab is opened by name through the event; nothing happens when no handler is attached.
    /// </summary>
    private void FeedNotice_Click(object? sender, RoutedEventArgs e) => OpenSettingsTab?.Invoke("Data feeds");

    #endregion

    #region Header tooltips
    /// <summary>Attach a tooltip built only while shown. The pill renders lazily on each
    /// ToolTipOpening, so no chip builds its tooltip content up front.</summary>
    private void LazyTip(FrameworkElement? el, Func<ChipTip> build)
    {
        // A null element is ignored, so callers can pass controls that may not exist.
        if (el is null) return;
        // A placeholder ToolTip gives WPF a non-null tooltip, which it needs before it raises
        // ToolTipOpening. Any existing non-ToolTip value is replaced.
        if (el.ToolTip is not System.Windows.Controls.ToolTip)
        {
            el.ToolTip = new ToolTip { Content = "" };
        }
        // Add returns false for an element already seen, so repeat calls do not stack a second
        // opening handler on it.
        if (_lazyTips.Add(el))
        {
            el.ToolTipOpening += (_, e) =>
            {
                // The builder is skipped entirely when hover tips are turned off.
                var t = DashboardTheme.ShowHoverTooltips ? build() : null;
                // Setting Handled cancels the opening, so no empty placeholder ever shows when
                // there is nothing to display.
                if (t is null || el.ToolTip is not ToolTip tt) { e.Handled = true; return; }
                tt.Content = ChipTipView.Build(t);
            };
        }
        // Per-element too, so the hover-tip setting reaches every chip.
        ToolTipService.SetIsEnabled(el, DashboardTheme.ShowHoverTooltips);
        // 200 ms before the tip appears; 30000 ms keeps it up for 30 seconds.
        ToolTipService.SetInitialShowDelay(el, 200);
        ToolTipService.SetShowDuration(el, 30000);     // hover long enough to read one
    }

    /// <summary>Which feed is wired up for streaming, highest priority first.</summary>
    private static string? ActiveFeed(IAppSettings st)
    {
        // The order of these checks sets the priority: with several flags on, Alpaca is returned
        // before Tiingo, Tradier and FMP. With no flag on, the result is null.
        if (st.UseAlpacaRealtime)
        {
            return "Alpaca";
        }
        if (st.UseTiingoRealtime)
        {
            return "Tiingo";
        }
        if (st.UseTradier)
        {
            return "Tradier";
        }
        if (st.UseFmpRealtime)
        {
            return "FMP";
        }
        return null;
    }

    /// <summary>Wires every header chip's tooltip after controls exist.</summary>
    private void WireHeaderTips()
    {
        // Each call pairs an element with the builder that runs on each hover of it.
        LazyTip(CountChip, CountTip);
        LazyTip(UpdatedChip, ClockTip);
        LazyTip(SourceChip, SourceTip);
        LazyTip(TradesButton, TradesTip);
        LazyTip(CommunityButton, CommunityTip);
        LazyTip(WatchlistCombo, WatchlistTip);
        LazyTip(LiveStatus, LiveStatusTip);
        LazyTip(DateChip, DateTip);
        LazyTip(BrandHit, BrandTip);
        LazyTip(CommunityTag, MemberTip);
        LazyTip(ShowAllWatchlists, AllTickersTip);
        LazyTip(AboutButton, AboutTip);
        LazyTip(SettingsButton, SettingsTip);
        RefreshReportsButton();
        WireCompactToolbar();
    }

    /// <summary>The installed version as displayed — header, About and this tooltip must
    /// agree on the digits.</summary>
    private static string InstalledVersion => VersionCheck.Display(AppInfo.Version);

    /// <summary>The JalteTo brand wordmark and the version build tag.</summary>
    private ChipTip BrandTip()
    {
        // The badge uses the same InstalledVersion text as the Version row below.
        var tip = new ChipTip { Title = "JalteTo", CadenceNote = "Stock analysis dashboard" }
            .Badge("v" + InstalledVersion, "#2F6FB3");
        tip.Row("Website", "jalteto.example");
        // The update flag chooses both the text and the colour (amber for an update, green when
        // current).
        tip.Row("Version", _updateAvailable
                ? $"{InstalledVersion} · update available"
                : $"{InstalledVersion} · up to date",
                _updateAvailable ? "#E0A100" : "#1F9D55");
        tip.Foot = "Click to open jalteto.example";
        return tip;
    }


    private ChipTip MemberTip()
    {
        // This reuses the CommunityTip rows and replaces only the title, subtitle and footer; a
        // null username shows as "@member".
        var t = CommunityTip();
        t.Title = "@" + (CommunityUsername ?? "member");
        t.CadenceNote = "JalteTo community" + (string.IsNullOrWhiteSpace(CommunityTierName) ? "" : " · " + CommunityTierName);
        t.Foot = "Click for your community profile";
        return t;
    }

    /// <summary>Back to All Tickers, and how much that changes.</summary>
    private ChipTip AllTickersTip()
    {
        var tip = new ChipTip
        {
            Title = "Back to All Tickers",
            CadenceNote = "Leave the watchlist and show the whole board",
        }.Badge("LIST", "#3D6E8C");
        if (Lists.IsAll)
        {
            tip.Row("Showing", "All Tickers already");
        }
        else
        {
            // A null selection shows "—"; the card count is the number of cards currently on the
            // board.
            tip.Row("Showing", (Lists.Selected?.Name ?? "—") + " · " + _cards.Count + " cards");
        }
        // The licensed ticker count is shown whatever list is selected.
        tip.Row("All Tickers", _licensedTickers.Count + " tickers");
        tip.Note("All Tickers runs live math for every licensed ticker.");
        tip.Foot = "Click to show every ticker";
        return tip;
    }

    /// <summary>About — version, update status and support at a glance; the panel itself holds
    /// the installer and the ticket form.</summary>
    private ChipTip AboutTip()
    {
        var tip = new ChipTip { Title = "About JalteTo", CadenceNote = "Version, support and suggestions" }
            .Badge(_updateAvailable ? "UPDATE" : "v" + InstalledVersion, _updateAvailable ? NoticeAmberHex : "#2F6FB3")
            .Row("Installed", $"{InstalledVersion} · {AppInfo.Build}")
            .Row("Update", _updateAvailable ? _updateNoticeTip ?? "A new version is available" : "You're up to date",
                _updateAvailable ? "#E0A100" : "#1F9D55")
            .Row("Support", "Contact support · my requests")
            .Row("Ideas", "Suggest an improvement");
        tip.Foot = _updateAvailable ? "Click to open About and install the update" : "Click to open About";
        return tip;
    }

    /// <summary>Settings — the live feed and poll cadence first, since those decide whether
    /// the board is real; otherwise what the Settings window controls and where it keeps
    /// its own data.</summary>
    private ChipTip SettingsTip()
    {
        // The live settings are preferred over the board settings; when both are null, the
        // Realtime and Poll rows are left out.
        var st = _liveSettings ?? _boardSettings;
        var tip = new ChipTip { Title = "Settings", CadenceNote = "Data feeds, appearance, thresholds, builds and backups" };
        if (st is not null)
        {
            var feed = ActiveFeed(st);
            // Green only when realtime is on and a feed is chosen; realtime on with no feed, or
            // realtime off, is grey.
            tip.Row("Realtime", st.RealtimeFetchEnabled ? "on · " + (feed ?? "no feed chosen") : "off",
                st.RealtimeFetchEnabled && feed is not null ? "#1F9D55" : "#5A6472");
            tip.Row("Poll", "every " + SessionSlicePlan.PollLabel(st.RealtimePollSeconds));
        }
        // Any layout value other than the three named ones is described as custom columns.
        tip.Row("Layout", DashboardTheme.Layout switch
        {
            "four" => "4 cards across",
            "threeLeft" => "3 cards · widgets left",
            "threeRight" => "3 cards · widgets right",
            _ => "custom widget columns",
        });
        tip.Row("Hover tips", DashboardTheme.ShowHoverTooltips ? "on" : "off");
        tip.Row("Data folder", string.IsNullOrWhiteSpace(DataRoot) ? "—" : DataRoot!);
        tip.Foot = "Click to open Settings";
        return tip;
    }

    /// <summary>Tickers on the board — what the count actually means: All Tickers runs live
    /// math for every card; a chosen list only for its own names, while the rest of the
    /// licensed board waits without costing a call.</summary>
    private ChipTip CountTip()
    {
        var tip = new ChipTip
        {
            Title = "Tickers on the board",
            CadenceNote = Lists.IsAll ? "All licensed tickers" : "Live math runs only for this list's cards",
        }.Badge("LIST", "#3D6E8C");
        tip.Row("List", Lists.IsAll ? "All Tickers" : Lists.Selected?.Name ?? "—");
        tip.Row("Loaded", _countHeadline);
        tip.Row("Plan", _countPlanNote);
        // Cards are bucketed by PriceKind; everything that is neither "live" nor "file" counts as
        // no price.
        var live = _cards.Count(c => c.PriceKind == "live");
        var file = _cards.Count(c => c.PriceKind == "file");
        if (_cards.Count > 0)
        {
            // The third argument is true only for the highest-ranked nonempty bucket. Example: 5
            // cards with 2 live and 1 file flags live only; with 0 live and 1 file it flags file;
            // no-price is flagged only when live and file are both zero.
            tip.Swatch("#1F9D55", $"{live} live price", live > 0);
            tip.Swatch("#2F6FB3", $"{file} file close", file > 0 && live == 0);
            tip.Swatch("#5A6472", $"{_cards.Count - live - file} no price", _cards.Count - live - file > 0 && live == 0 && file == 0);
        }
        tip.Foot = "Click to add or remove tickers";
        return tip;
    }

    /// <summary>Watchlist — which list filters the board; deliberately framed around what
    /// switching costs, because browsing a custom list still analyses only its own names.</summary>
    private ChipTip WatchlistTip()
    {
        var tip = new ChipTip
        {
            Title = "Watchlist",
            CadenceNote = "Custom lists run live math only for cards on screen",
        }.Badge("LIST", "#3D6E8C");
        tip.Row("Showing", Lists.IsAll ? "All Tickers" : Lists.Selected?.Name ?? "—");
        tip.Row("Lists", Lists.Lists.Count == 0
                        ? "none yet"
                        : string.Join(", ", Lists.Lists.Select(l => $"{l.Name} ({l.Items.Count})")));
        tip.Foot = "Pick a list to filter the board";
        return tip;
    }

    /// <summary>Date — the trading-day facts: which day, whether it is a trading day and
    /// if not why, and the exchange holiday when that is the reason.</summary>
    private ChipTip DateTip()
    {
        // The trading-day facts use the Eastern date, while the title and ISO week use the local
        // clock.
        var et = SessionSlicePlan.EasternNow();
        var date = DateOnly.FromDateTime(et.DateTime);
        var tradingDay = MarketCalendar.IsTradingDay(date);
        var tip = new ChipTip
        {
            Title = DateTime.Now.ToString("dddd, MMMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture),
            CadenceNote = tradingDay ? "Trading day" : (MarketCalendar.HolidayName(date) ?? "Weekend") + " · market closed",
        };
        if (tradingDay)
        {
            // On a trading day, the open or closed state comes from MarketClosedShown rather than
            // from the calendar.
            tip.Badge(MarketClosedShown() ? "CLOSED" : "OPEN", MarketClosedShown() ? "#5A6472" : "#1F9D55");
        }
        else
        {
            tip.Badge("CLOSED", "#5A6472");
        }
        var next = MarketCalendar.NextTradingDay(date);
        tip.Row("Next session", next.ToString("dddd MMM d", System.Globalization.CultureInfo.CurrentCulture));
        tip.Row("ISO week", System.Globalization.ISOWeek.GetWeekOfYear(DateTime.Now).ToString(System.Globalization.CultureInfo.InvariantCulture));
        return tip;
    }

    /// <summary>Positions, trades — open paper positions, marked to the latest price where a
    /// card holds one (no prices loaded just counts; nothing is fetched here either way).</summary>
    private ChipTip TradesTip()
    {
        var tip = new ChipTip { Title = "Positions and trades", CadenceNote = "Paper positions marked to the latest price" };
        // Closed-today matching uses the local date of ClosedAt compared with the local date now.
        var open = Positions.Positions.Where(p => p.IsOpen).ToList();
        var today = DateTime.Now.Date;
        var closedToday = Positions.Positions.Where(p => !p.IsOpen && p.ClosedAt is { } closed
            && closed.LocalDateTime.Date == today).ToList();
        // With nothing open and nothing closed today, the tip only distinguishes "no positions
        // ever" from "none open".
        if (open.Count == 0 && closedToday.Count == 0)
        {
            tip.Badge("NONE OPEN", "#5A6472");
            tip.Note(Positions.Positions.Count == 0 ? "No positions yet." : "No open positions.");
            tip.Foot = "Click to open Positions";
            return tip;
        }
        tip.Badge(open.Count > 0 ? "LIVE" : "CLOSED", open.Count > 0 ? "#1F9D55" : "#5A6472");
        // Open positions are grouped by strategy label, e.g. two positions with the same label
        // give "2 " plus that label in lower case.
        var kinds = open.GroupBy(p => Strategies.Label(p.Strategy)).Select(g => $"{g.Count()} {g.Key.ToLowerInvariant()}");
        tip.Row("Open", open.Count == 0 ? "none" : $"{open.Count} ({string.Join(" · ", kinds)})");
        var pnl = 0m;
        var cost = 0m;
        var marked = new List<(string Ticker, decimal Pnl)>();
        // Every open position adds to cost; only positions with a computed P&L add to the total
        // and to the best/worst candidates.
        foreach (var p in open)
        {
            var value = PositionMath.Value(p, PriceFor(p.Ticker));
            cost += value.Cost;
            if (value.Pnl is { } x)
            {
                pnl += x;
                marked.Add((p.Ticker, x));
            }
        }
        if (open.Count > 0)
        {
            // The percentage is P&L over cost, e.g. 50 on 1000 gives " (+5.0%)"; with zero cost
            // the percentage is left out.
            var pct = cost != 0 ? $" ({pnl / cost * 100m:+0.0;-0.0}%)" : "";
            tip.Row("Open P&L", Money(pnl) + pct, pnl >= 0 ? "#77DD77" : "#FF6666");
        }
        if (closedToday.Count > 0)
        {
            // A missing realized P&L counts as zero.
            var realizedToday = closedToday.Sum(p => p.RealizedPnl ?? 0m);
            tip.Row("Closed today", $"{closedToday.Count} · {Money(realizedToday)}",
                realizedToday >= 0 ? "#77DD77" : "#FF6666");
        }
        // Best and worst are shown only when at least two positions were priced; with one, they
        // would name the same ticker.
        if (marked.Count > 1)
        {
            var best = marked.MaxBy(m => m.Pnl);
            var worst = marked.MinBy(m => m.Pnl);
            tip.Row("Best", $"{best.Ticker} {Money(best.Pnl)}", best.Pnl >= 0 ? "#77DD77" : "#FF6666");
            tip.Row("Worst", $"{worst.Ticker} {Money(worst.Pnl)}", worst.Pnl >= 0 ? "#77DD77" : "#FF6666");
        }
        // With no recorded clock time, no "Prices as of" line is shown.
        tip.Updated = _clockWhen is { } at ? "Prices as of " + MarketClock.Et(new DateTimeOffset(at), ShowLocalTime) : null;
        tip.Foot = "Click to open Positions";
        return tip;
    }

    /// <summary>Latest price for a ticker — its card (live feed first, then file close
    /// underneath it); null when nothing is loaded.</summary>
    private decimal? PriceFor(string ticker)
    {
        // A live price is used only when it is positive; otherwise the stock card's last price is
        // used, then a crypto card matched by product, with both matches ignoring case.
        if (_livePrices.TryGetValue(ticker, out var live) && live > 0)
        {
            return live;
        }
        var card = _cards.FirstOrDefault(c => string.Equals(c.TickerName, ticker, StringComparison.OrdinalIgnoreCase));
        return card?.CurrentLast ?? _cryptoCards.FirstOrDefault(c => string.Equals(c.CryptoProduct, ticker, StringComparison.OrdinalIgnoreCase))?.CurrentLast;
    }

    /// <summary>
    /// Example: −1234.5 gives "−$1,234.50" in a culture that groups digits with commas; the sign is
    /// a Unicode minus and zero counts as positive.
    /// </summary>
    private static string Money(decimal v) => (v >= 0 ? "+$" : "−$") + Math.Abs(v).ToString("#,##0.00", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Community membership state, kept simple: no message counts with colours — an
    /// idle account must not read like one with unread mail.</summary>
    private ChipTip CommunityTip()
    {
        var tip = new ChipTip { Title = "Community" };
        // Non-members get a short join prompt and return before any counters are read.
        if (!_communityMember)
        {
            tip.Badge("OPTIONAL", "#5A6472");
            tip.CadenceNote = "Not joined";
            tip.Note("Share ideas and trades, chat on tickers and earn points. Joining is optional.");
            tip.Foot = "Click to learn more or join";
            return tip;
        }
        tip.Badge("SIGNED IN", "#1F9D55");
        tip.CadenceNote = "@" + CommunityUsername + (string.IsNullOrWhiteSpace(CommunityTierName) ? "" : " · " + CommunityTierName);
        var mail = Discussion.UnreadMail;
        var posts = Discussion.UnreadPosts;
        // Each counter is coloured blue only when nonzero and left uncoloured (null) otherwise.
        tip.Row("Messages", mail == 0 ? "none unread" : mail + " unread", mail > 0 ? "#2F6FB3" : null);
        tip.Row("Discussion", posts == 0 ? "caught up" : posts + " new post" + (posts == 1 ? "" : "s"), posts > 0 ? "#2F6FB3" : null);
        tip.Row("Library", _libraryNew == 0 ? "nothing new" : _libraryNew + " new setups / cubes", _libraryNew > 0 ? "#2F6FB3" : null);
        // The points row appears only when a points value is known.
        if (_communityPoints is { } pts)
        {
            tip.Row("Points", pts.ToString("#,##0", System.Globalization.CultureInfo.CurrentCulture));
        }
        tip.Foot = "Click to open Community";
        return tip;
    }
    #endregion
}
