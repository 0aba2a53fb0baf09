/*
 * Paints a ticker card's profile chips, pattern pills, header glyphs, named icon slots, earnings
 * banner and Williams %R ribbon. Each value prefers live session state (_sessionProfile,
 * _sessionAtr, _sessionVwap, _sessionPrepared and related fields) and falls back to the matching
 * _snap field through ?? chains. Tooltips pass through StampLive, which changes only tips that
 * decode as live cadence: it adds a last-session badge or a recalculation line. Named slots are
 * evaluated as a set and then painted one by one, and each rendered icon is recorded in
 * _slotIcons, which the icon-profile trace compares between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;

namespace JalteTo.App.Dashboard;

public partial class TickerCard
{
    /// <summary>Re-derive VA/VL/WC from the CURRENT source.</summary>
    private void PaintProfile()
    {
        // Price precedence is the live _last, then the snapshot's last price, then its previous
        // close, so a card with no quote still has a reference level.
        decimal? last = _last ?? _snap?.LastPrice ?? _snap?.PrevClose;
        decimal? atr = _sessionAtr ?? _snap?.Atr;
        int hour = SessionSlicePlan.EasternNow().Hour;
        SessionVolumeProfile? prof = _sessionProfile;
        decimal? vah = prof?.Vah ?? _snap?.Vah;
        decimal? val = prof?.Val ?? _snap?.Val;
        decimal? poc = SessionBars.WeeklyOrSessionPoc(prof?.Poc, _snap?.Poc, hour);
        string? vaSrc = prof is null ? null : "slice";
        string? valSrc = prof is null ? null : "slice";
        // From 11 ET onward, a snapshot POC makes the WC source "weekly" even when a session
        // profile exists. Before then the source is "slice" if there is a session profile and null
        // otherwise. For example, hour 10 with a profile gives "slice", and hour 14 with _snap.Poc
        // set gives "weekly".
        string? wcSrc = hour >= 11 && _snap?.Poc is not null ? "weekly" : prof is null ? null : "slice";

        SetProfileChip("VA", vah, last, atr, vaSrc, hour);
        SetProfileChip("VL", val, last, atr, valSrc, hour);
        SetProfileChip("WC", poc, last, atr, wcSrc, hour);
    }

    private void SetProfileChip(string id, decimal? level, decimal? last, decimal? atr, string? source, int hour)
    {
        // The session profile's timestamp goes into the tip only when the source is "slice". The
        // snapshot's profile time and file are always passed.
        var chip = new LiveChip
        {
            Label = id, Fill = FileColors.Profile(last, level, id, atr),
            Tip = FileColors.ProfileChipTip(id, level, last, atr, source, source == "slice" ? _sessionProfileAt : null,
                _snap?.ProfileAt, _snap?.ProfileFile, hour),
        };
        SetLive(id, chip);
    }

    /// <summary>Restores the SM chip to the daily read: last vs 20/200-day SMA.</summary>
    private void RestoreDailySma()
    {
        // The live "SM" entry is dropped so the daily SMA read is no longer overridden by a stored
        // live chip.
        _liveChips.Remove("SM");
        decimal? last = _last ?? _snap?.LastPrice ?? _snap?.PrevClose;
        if (_blocks.TryGetValue("SM", out IndicatorBlock? blk)) blk.SetLabel("SM");
        Paint("SM", FileColors.Sma(last, _snap?.Sma20, _snap?.Sma200));
        Tip("SM", LiveChipTips.Sma(last, _snap?.Sma20, _snap?.Sma200, _snap?.IndicatorsAt, _snap?.IndicatorsFile));
    }

    private void SetLive(string id, LiveChip chip)
    {
        // The chip is stored even when no block exists for id, so later reads such as the VS and
        // BB lookups in PaintNamedSlots still find it.
        _liveChips[id] = chip;
        if (!_blocks.TryGetValue(id, out IndicatorBlock blk)) return;
        blk.SetLabel(chip.Label);
        PaintBlock(id, blk, chip.Fill);
        blk.SetTip(StampLive(chip.Tip));
    }

    /// <summary>When the last screeners file was written — appended under SESSION mode or it goes stale silently.</summary>
    private string StampLive(string? tip)
    {
        // The data's age shows ONLY on a SESSION tip (the cadence the value is recalculated on). A cached
        // chip — daily file, hourly snapshot, wall-clock dwell, state read — keeps its own timestamp and
        // nothing else. Updated is the one place the age line may come from.
        ChipTip? t = ChipTip.Decode(tip);
        // Tips that fail to decode, and tips that are not live cadence, are returned unchanged.
        if (t is null || t.Cadence != ChipCadence.Live) return tip;
        // Outside live hours the values are last session's. Say so —
        // otherwise the recompute moment reads as live data and a daytime glance trusts a stale level.
        if (!IsCrypto && !StockFeedLive)
        {
            // For stock cards outside live hours, this badge and text replace any Updated line, so
            // a stale level never reads as current.
            t.BadgeLabel = "LAST SESSION";
            t.BadgeColor = "#5A6472";
            t.Updated = "Not live now · values from the last session · updates again when live quotes resume";
            return t.Encode();
        }
        // An existing Updated line is kept as it is. With no session bars there is nothing to
        // stamp.
        if (!string.IsNullOrWhiteSpace(t.Updated) || _sessionPrepared.Count == 0) return tip;   // never overwrite or invent
        int bars = _sessionPrepared.Count;
        // The stamp time moves only when the bar count changes. If 12 bars were stamped at 10:05
        // and a repaint at 10:07 still has 12, it still shows 10:05. A 13th bar sets a new time.
        if (_liveStampBars != bars) { _liveStampBars = bars; _liveStampAt = SessionSlicePlan.EasternNow(); }
        t.Updated = $"Recalculated {_liveStampAt:h:mm tt} ET · {bars} {FileColors.SliceBarsLabel(_sessionInterval)}";
        return t.Encode();
    }

    // ───── Live headers ─────

    private void AdvancePattern(IReadOnlyList<OhlcBar> bars)
    {
        int hour = SessionSlicePlan.EasternNow().Hour;
        bool wash = SessionLiveChips.IsWash(bars);
        // The first pass runs with the failed-retail gate off.
        PatternPills next = EngulfPattern.Evaluate(bars, _pattern, new PatternGates(false, wash));
        // The assignment sets _failedRetail on every call. It is false whenever the phase is None,
        // because the && short-circuits before FailedRetail runs. When it is true, the pattern is
        // evaluated again from the first result with the gate on.
        if (_failedRetail = next.Phase != PatternPhase.None && SessionLiveChips.FailedRetail(bars, hour, true))
            next = EngulfPattern.Evaluate(bars, next, new PatternGates(true, wash));
        PaintPattern(next);
    }

    private void PaintPattern(PatternPills pills)
    {
        // _pattern is set before the pills are painted because SetPill builds each tooltip from
        // _pattern.
        _pattern = pills;
        SetPill("EN", pills.EnLabel, pills.EnFill, pills.Tip);
        SetPill("P1", pills.P1Label, pills.P1Fill, pills.Tip);
        SetPill("P2", pills.P2Label, pills.P2Fill, pills.Tip);
    }

    private void SetPill(string id, string label, string fill, string? tip)
    {
        if (!_blocks.TryGetValue(id, out IndicatorBlock blk)) return;
        blk.SetLabel(label);
        PaintBlock(id, blk, fill);
        blk.SetTip(StampLive(LiveChipTips.Pattern(id, _pattern)));
    }

    private void PaintHeaderStrip(decimal? last)
    {
        PaintGlyph(FavoriteIcon, _watchIcon);   // Watchlist — the pending single.
        // The snapshot's %R is painted only when there are no session bars. Otherwise the session
        // path owns the ribbon.
        if (_sessionPrepared.Count == 0) PaintWilliams(_snap?.WilliamsR);
        int hour = SessionSlicePlan.EasternNow().Hour;
        decimal? poc = SessionBars.WeeklyOrSessionPoc(_sessionProfile?.Poc, _snap?.Poc, hour);
        // Session highs are used when there are any, and the snapshot's recent highs otherwise.
        _rightOfTicker = HeaderIcons.RightOfTicker(last, _sessionProfile?.Vah ?? _snap?.Vah, _sessionProfile?.Val ?? _snap?.Val,
            _sessionRelVol ?? _snap?.RelVolume, _sessionHighs.Count > 0 ? _sessionHighs : _snap?.RecentHighs, _sessionAtr ?? _snap?.Atr);
        PaintGlyph(RightOfTickerIcon, _rightOfTicker);
        _rightOfPrice = HeaderIcons.RightOfPrice(last, poc, _sessionAtr ?? _snap?.Atr, _sessionVwap ?? _snap?.Vwap);
        PaintGlyph(RightOfPriceIcon, _rightOfPrice);
    }

    private void PaintGlyph(System.Windows.Controls.TextBlock target, HeaderIcon? icon)
    {
        // On crypto cards the watchlist glyph is Collapsed and takes no layout space. An empty
        // icon below is only Hidden and keeps its space.
        if (IsCrypto && ReferenceEquals(target, FavoriteIcon))     // watchlist blanked.
        {
            target.Text = "";
            target.Visibility = Visibility.Collapsed;
            SetIconTip(target, null);
            return;
        }
        if (icon is null || string.IsNullOrEmpty(icon.Glyph))
        {
            target.Text = "";                          // hidden AND empty: FormattedText.SetText throws on null.
            target.Visibility = Visibility.Hidden;
            SetIconTip(target, null);
            return;
        }
        target.Text = icon.Glyph;
        target.Visibility = Visibility.Visible;
        SetIconTip(target, StampLive(icon.Tip));
        TryInk(target, icon.Color);
    }

    // ───── Named slots ─────

    /// <summary>Register one named slot; a click on its host shows the slot's help.</summary>
    private void RegisterSlot(string id, IndicatorBlock host)
    {
        _slots[id] = host;
        host.Cursor = System.Windows.Input.Cursors.Hand;
        // The lambda captures id and host, so each registration adds its own handler.
        host.MouseLeftButtonUp += (_, _) => ShowHelp(id, host);
    }

    private void PaintNamedSlots()
    {
        decimal? last = _last ?? _snap?.LastPrice ?? _snap?.PrevClose;
        // With no positive price, no rules fire and only the file-backed slots (AS, AQ, QP1) can
        // show. Every other slot gets null and is collapsed.
        if (last is null || last.Value <= 0)
        {
            _firedRules = new HashSet<string>(StringComparer.Ordinal);
            foreach (string id in NamedSlotIds.All) PaintSlot(id, FromFile(id));
            return;
        }
        decimal? vah = _sessionProfile?.Vah ?? _snap?.Vah;
        decimal? val = _sessionProfile?.Val ?? _snap?.Val;
        decimal? poc = _sessionProfile?.Poc ?? _snap?.Poc;
        decimal? atr = _sessionAtr ?? _snap?.Atr;
        decimal? vwap = _sessionVwap ?? _snap?.Vwap;
        // Relative volume defaults to 1 when neither the session nor the snapshot has one.
        decimal rel = _sessionRelVol ?? _snap?.RelVolume ?? 1;
        IReadOnlyList<OhlcBar> bars = _sessionPrepared;
        _liveChips.TryGetValue("VS", out LiveChip? vol);
        _liveChips.TryGetValue("BB", out LiveChip? bb);
        // The band watch is stepped only when there are at least five session bars. Otherwise
        // watch is null.
        BandWatchIcon? watch = bars.Count >= 5 ? _bandWatch.Step(last.Value, val, vah, bars) : null;
        bool wash = SessionLiveChips.IsWash(bars);
        // BB counts as bullish only when its live chip's fill matches this exact string.
        bool bbBull = bb?.Fill == "#77DD77";
        NamedIconResult built = NamedIcons.EvaluateAll(last.Value, vah, val, poc, atr, vwap, rel, bars, _failedRetail,
            wash, vol?.Label, vol?.Fill, bbBull, _snap?.PriceTarget,
            ToHeader(_snap?.DailyMove, "AS", "Daily move vs previous close."),
            ToHeader(_snap?.News, "AQ", _snap?.News?.Reason ?? "News watch."),
            ToHeader(_snap?.Split, "QP1", _snap?.Split?.Reason ?? "Stock split."),
            watch);
        _firedRules = built.Fired;
        Dictionary<string, HeaderIcon> icons = built.Slots;
        foreach (string id in NamedSlotIds.All)
        {
            icons.TryGetValue(id, out HeaderIcon? placed);
            // A slot the evaluation did not place falls back to its file icon, if it has one.
            PaintSlot(id, placed ?? FromFile(id));
        }
        // No trace is written while the simulated clock is active.
        if (ProfileIconLog.Enabled && !SimClock.Active) LogProfileIcons(last.Value, vah, val, poc, atr, vwap, rel, bars, wash, vol?.Label, bbBull);
    }

    /// <summary>Icon-profile trace: a row when a new session slice closes or the shown icons change.
    /// Row marked "icon_change" = the icons moved without a new slice.</summary>
    private void LogProfileIcons(decimal last, decimal? vah, decimal? val, decimal? poc, decimal? atr,
        decimal? vwap, decimal rel, IReadOnlyList<OhlcBar> bars, bool wash, string? vsLabel, bool bbBull)
    {
        string? dir = _snap?.DataRoot;
        if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(TickerName)) return;
        OhlcBar? bar = bars.Count > 0 ? bars[^1] : null;
        List<string> shown = ProfileIconLog.Shown(_slotIcons).ToList();
        // A new slice means the last bar's time differs from the last logged bar time.
        bool newSlice = bar is { } b && b.Time != _loggedBarTime;
        bool iconsMoved = !shown.SequenceEqual(_loggedShown);
        if (!newSlice && !iconsMoved) return;
        // When both conditions hold, the trigger is "slice+icon_change".
        string trigger = newSlice && iconsMoved ? "slice+icon_change" : newSlice ? "slice" : "icon_change";
        ProfileIconTrace t = ProfileIconTrace.Compute(last, vah, val, poc, atr, vwap, rel, bars, _failedRetail, wash, vsLabel, bbBull, _snap?.PriceTarget);
        // Slice minutes come from _sessionInterval, or else from the gap between the last two
        // bars. Bars at 10:00 and 10:05 give 5. With a single bar the value is null.
        int? slice = _sessionInterval ?? (bars.Count > 1
            ? (int)Math.Round((bars[^1].Time - bars[^2].Time).TotalMinutes) : (int?)null);
        DateTimeOffset now = SessionSlicePlan.EasternNow();
        string row = ProfileIconLog.Row(now, TickerName, trigger, slice, bar, bars.Count, t, shown, shown.Except(_loggedShown), _loggedShown.Except(shown), EasternZone);
        ProfileIconLog.Append(dir, now, row);
        // With no bar, the previous logged time is kept, so the next bar still counts as a new
        // slice.
        _loggedBarTime = bar?.Time ?? _loggedBarTime;
        _loggedShown = shown;
    }

    private HeaderIcon? FromFile(string id) => id switch
    {
        "AS" => ToHeader(_snap?.DailyMove, id, "Daily move vs previous close."),
        "AQ" => ToHeader(_snap?.News, id, _snap?.News?.Reason ?? "News watch."),
        "QP1" => ToHeader(_snap?.Split, id, _snap?.Split?.Reason ?? "Stock split."),
        _ => null,
    };

    /// <summary>
    /// A missing file icon gives null, which paints as an empty slot.
    /// </summary>
    private static HeaderIcon? ToHeader(FileIcon? file, string slot, string meaning) => file is not { } f ? null
        : new HeaderIcon { Glyph = f.Glyph, Color = f.Color, Tip = IconTips.NamedSlot(slot, f.Glyph, meaning) };

    private void PaintSlot(string id, HeaderIcon? icon)
    {
        // Recorded before the host lookup, so the trace also sees icons for slots that have no
        // registered block.
        _slotIcons[id] = icon;           // the icon-profile trace reads the live RENDERED state straight off this map
        if (!_slots.TryGetValue(id, out IndicatorBlock blk)) return;
        // An empty icon clears the block and collapses it.
        if (icon is null || string.IsNullOrEmpty(icon.Glyph))
        {
            blk.SetLabel("");
            blk.SetEmpty();
            blk.SetTip(null);
            blk.Visibility = Visibility.Collapsed;
            return;
        }
        blk.SetLabel(icon.Glyph);
        blk.SetGlyph(icon.Color);
        blk.SetTip(SlotTip(id, icon));
        blk.Visibility = Visibility.Visible;
    }

    /// <summary>Stamp a WHEN line onto an icon tooltip: how long the CURRENT glyph has held on the card.</summary>
    private string? SlotTip(string id, HeaderIcon icon)
    {
        DateTimeOffset now = SessionSlicePlan.EasternNow();
        // The since time resets only when the glyph changes. A glyph first shown at 10:00 and
        // repainted at 10:30 still reads "Showing since 10:00 ET".
        if (!_slotSince.TryGetValue(id, out (string Glyph, DateTimeOffset At) seen) || seen.Glyph != icon.Glyph)
            _slotSince[id] = seen = (icon.Glyph, now);
        ChipTip? t = ChipTip.Decode(icon.Tip);
        if (t is null) return icon.Tip;          // plain-string fallback tips are a closed shape — never appended
        // Row 0 places the line at the top of the tip.
        t.Rows.Insert(0, new ChipTipRow("Showing since",
            $"{seen.At:h:mm tt} ET · {ChipTip.Age(seen.At, now)}"));   // header, beside Updated — not a metric
        return StampLive(t.Encode());
    }

    private void PaintEarningsAlert(bool upcoming)
    {
        _earningsDue = upcoming;
        if (upcoming)
        {
            Color c = (Color)ColorConverter.ConvertFromString(
                CardPalette.Current.Map("ERN", "#FF4444") ?? "#FF4444")!;
            EarningsHeader.Background = new SolidColorBrush(c);
            // Luma weights 299/587/114 pick the text ink. For #FF4444: (255*299 + 68*587 +
            // 68*114)/1000 = 123913/1000 = 123 with integer division. That is below 140, so the
            // text is white.
            EarningsTitle.Foreground = (c.R * 299 + c.G * 587 + c.B * 114) / 1000 < 140
                ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
            SetIconTip(EarningsHeader, IconTips.Earnings(_snap?.EarningsDate, _snap?.EarningsWhen,
                _snap?.EarningsEps, _snap?.EarningsAt, _snap?.EarningsFile));
        }
        else
        {
            EarningsHeader.Background = System.Windows.Media.Brushes.Transparent;
            // A resource reference restores the themed ink, and it follows theme changes.
            EarningsTitle.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInk");
        }
    }

    private void PaintSessionWilliams(decimal? close)
    {
        // At least six bars are needed, or Th.WrMinBars if that is larger.
        int size = _sessionPrepared.Count, need = Math.Max(6, Th.WrMinBars);
        decimal? wr = size < need ? null : SessionBars.WilliamsR(_sessionPrepared, closeOverride: close);
        if (wr is null)
        {
            PaintWilliams(null);
            // Set after PaintWilliams, because that call clears the waiting state.
            _wrWaiting = true;
            string tip = StampLive(IconTips.WilliamsWaiting(size, need, FileColors.SliceBarsLabel(_sessionInterval)));
            // The same stamped text is kept as a plain tip, so the blank ribbon can still be
            // explained later.
            _wrWaitTip = ChipTip.Plain(tip, true);   // arm the brief for "why is the ribbon blank?"
            SetIconTip(WilliamsSlot, tip);
            return;
        }
        PaintWilliams(wr, live: true);
    }

    private void PaintWilliams(decimal? wr, bool live = false)
    {
        _williamsR = wr;
        // Every PaintWilliams call clears the waiting state and its tip.
        _wrWaiting = false;
        _wrWaitTip = null;
        HeaderIcon icon = HeaderIcons.Williams(wr);
        decimal? hi = null, lo = null;
        if (live && _sessionPrepared.Count > 0)
        {
            // The window is the last 14 session bars, or all of them if there are fewer. With 20
            // bars, the first 6 are skipped.
            List<OhlcBar> window = _sessionPrepared.Skip(Math.Max(0, _sessionPrepared.Count - 14)).ToList();
            hi = window.Max(b => b.High);
            lo = window.Min(b => b.Low);
        }
        string richTip = IconTips.Williams(wr, live, _sessionPrepared.Count, FileColors.SliceBarsLabel(_sessionInterval), hi, lo);
        SetIconTip(WilliamsSlot, live ? StampLive(richTip) : richTip);
        // The unmapped colour is kept, while the fill uses the palette's mapping of it when the
        // palette gives one.
        _williamsRaw = icon.Color;
        TryFillOnly(WilliamsSlot, CardPalette.Current.Map("WR", icon.Color) ?? icon.Color);   // fill-only category: outline/ink stay wash-owned
    }
}
