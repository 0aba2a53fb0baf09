using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.Core;
using JalteTo.Core.Community;
using JalteTo.Core.Display;
using JalteTo.Core.Market;
using JalteTo.Core.Reports;

namespace JalteTo.App.Dashboard;

// Daily setup + convergence report: the "Reports" toolbar chip and its day-changed notice,
// the 4:05 PM auto build plus the manual build; the toolbar's width-driven label show/hide;
// and the per-day share marks.
public partial class DashboardView
{
    /// <summary>Day the researcher has read the report for: clears the dot and arms the
    /// day-changed notice for the next morning.</summary>
    public void MarkReportSeen(DateOnly day)
    {
        // LastSeen moves only for today's report. Reading an older day leaves today's dot lit.
        if (day == ReportToday())
        {
            ReportsOptions.LastSeen = day.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            ReportsOptions.Save(DataRoot);
        }
        // Dismissing the notice for its day is what makes it stop coming back. Without this
        // the notice re-arms every time the app restarts, because the day it was raised for is
        // only remembered in memory.
        if (_reportNoticeDay == day)
        {
            ReportsOptions.NoticeDone = day.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            ReportsOptions.Save(DataRoot);
        }
        RefreshReportsButton();
    }

    /// <summary>Score that day against the session files and, when asked, the market closes,
    /// and save the report.</summary>
    public string BuildReport(DateOnly day, bool resolveAtClose)
    {
        DailyReport report = DailyReport.Load(DataRoot, day,
            resolveAtClose ? ClosingPrices() : null);
        string path = report.Save(DataRoot,
            DailyReport.Trend(DataRoot, 10));
        if (day == ReportToday())
        {
            // Only today's build feeds the dot color. Rebuilding a past day must not repaint
            // today's dot with another day's open rows.
            _reportOpenRows = report.OpenSetups + report.OpenRuns;
        }
        // Pruning runs after the save, so the report just written counts among the KeepDays kept.
        DailyReport.Prune(DataRoot, ReportsOptions.KeepDays);
        RefreshReportsButton();
        return path;
    }

    /// <summary>Today in Eastern: the day a Reports click means.</summary>
    private static DateOnly ReportToday() =>
        DateOnly.FromDateTime(SessionSlicePlan.EasternNow().DateTime);

    /// <summary>Dot and chip state.</summary>
    private void RefreshReportsButton()
    {
        if (ReportsButton is null) return;
        // Reports exist only while Setups or Convergence is on the board. With both hidden, the
        // chip greys out at 0.45 opacity and the dot stays hidden.
        WidgetPlacement plan = DashboardLayout.Parse(_layout);
        ReportsAvailable = !plan.IsHidden("setups") ||
                           !plan.IsHidden("convergence");
        ReportsButton.IsEnabled = ReportsAvailable;
        ReportsButton.Opacity = ReportsAvailable ? 1.0 : 0.45;

        DateOnly today = ReportToday();
        string stamp = today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        // The dot needs all three: a data folder, a saved HTML report for today, and LastSeen not
        // yet matching today's yyyyMMdd stamp. Opening the report (MarkReportSeen) clears it until
        // the next day's report exists.
        bool ready = !string.IsNullOrWhiteSpace(DataRoot) &&
                     File.Exists(DailyReport.HtmlPath(DataRoot, today)) &&
                     !string.Equals(ReportsOptions.LastSeen, stamp, StringComparison.Ordinal);
        ReportsDot.Visibility = ReportsAvailable && ready ? Visibility.Visible : Visibility.Collapsed;
        // Yellow means the report still has open setups or runs. Teal means every row resolved.
        // The count comes only from a build for today, so the color holds until the next build.
        ReportsDot.Fill = new SolidColorBrush(_reportOpenRows > 0
            ? Color.FromRgb(242, 201, 76)   // open rows: the next evening build will score them
            : Color.FromRgb(46, 230, 197)); // settled report

        LazyTip(ReportsButton, ReportsTip);
        if (ReportsButton.ToolTip is ToolTip tip)
        {
            tip.Content = ChipTipView.Build(ReportsTip());
        }
        // The timer is created lazily on the first refresh. EnsureReportTimer returns at once
        // after that, so repeated refreshes never stack timers.
        EnsureReportTimer();
        ApplyReportNotice();
    }

    /// <summary>Hover card for the Reports toolbar chip: today's results and where you stand
    /// across the saved days. Built on open, like every chip card.</summary>
    private ChipTip ReportsTip()
    {
        ChipTip card = new() { Title = "Reports", CadenceNote = "Daily Setups + Convergence report" };
        if (!ReportsAvailable)
        {
            card.Badge("OFF", "#5A6472");
            card.Note("Reports score the Setups and Convergence widgets. Both are off the board " +
                "right now, so there is nothing to report.");
            card.Row("Setups", "off the board");
            card.Row("Convergence", "off the board");
            card.Foot = "Turn one on in Settings → Layout (or drag a widget back onto the board)";
            return card;
        }
        if (string.IsNullOrWhiteSpace(DataRoot))
        {
            card.Note("No data folder yet.");
            return card;
        }

        DateOnly today = ReportToday();
        bool saved = File.Exists(DailyReport.HtmlPath(DataRoot, today));
        card.Badge(saved ? "READY" : "TODAY SO FAR", saved ? "#1F9D55" : "#2F6FB3");

        // Today's standing. Load reads the day's session files; if a read fails the card still
        // holds the rest, and the footer still opens the report.
        try
        {
            // Loading with no close prices scores only what the session files already settled.
            // Rows still open stay open on the card instead of being resolved at a price.
            DailyReport report = DailyReport.Load(DataRoot, today, closes: null);
            ReportDaySummary summary = report.Summary(saved);
            card.Row("Today", today.ToString("ddd MMM d", CultureInfo.InvariantCulture) +
                (saved ? " · saved" : " · builds at 4:05 PM ET"));
            // With setups but none resolved, this shows "no hits or misses yet" rather than a 0.0%
            // rate. The EXP suffix is added after, so expired rows still show.
            card.Row("Setups", summary.Setups == 0
                ? "none yet"
                : (summary.Resolved == 0
                    ? "no hits or misses yet"
                    : $"{summary.Hits} hits / {summary.Resolved} · {summary.HitRate:0.0}%") +
                  (summary.Expired > 0 ? $" · {summary.Expired} EXP" : ""));
            // Convergence counts itself empty only when nothing has resolved or expired.
            // Expired-only days therefore show "no hits or misses yet · N EXP".
            card.Row("Convergence", summary.CubeResolved + summary.CubeExpired == 0
                ? "no results yet"
                : (summary.CubeResolved == 0
                    ? "no hits or misses yet"
                    : $"{summary.CubeHits} hits / {summary.CubeResolved} · {summary.CubeHitRate:0.0}%") +
                  (summary.CubeExpired > 0 ? $" · {summary.CubeExpired} EXP" : ""));
            if (summary.OpenRows > 0)
            {
                string open = $"{report.OpenSetups} setups · {report.OpenRuns} runs";
                if (MarketClosedShown())
                {
                    card.Row("Open at close", open, "#E0A100");
                }
                else
                {
                    card.Row("Open now", open);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            card.Note("Couldn't read today's session files.");
        }

        // Counts only days among the last 30 with session files that also have a saved HTML
        // report. Days with data but no build are left out.
        card.Row("Saved days",
            DailyReport.Days(DataRoot, 30)
                .Count(d => File.Exists(DailyReport.HtmlPath(DataRoot, d)))
                .ToString(CultureInfo.InvariantCulture));
        card.Foot = "Click to open Reports";
        return card;
    }

    /// <summary>Background work on the once-a-minute timer: the 4:05 PM build and the
    /// notice. Auto-builds once per trading day when the setting is on.</summary>
    private void EnsureReportTimer()
    {
        if (_reportTimer is not null) return;
        _reportTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _reportTimer.Tick += (_, _) => { AutoBuildReport(); ApplyReportNotice(); };
        _reportTimer.Start();
        // First pass right after wiring: covers a restart past 4:05 PM without waiting a minute.
        Dispatcher.BeginInvoke(new Action(() => { AutoBuildReport(); ApplyReportNotice(); }),
            DispatcherPriority.ApplicationIdle);
    }

    private void AutoBuildReport()
    {
        if (!ReportsAvailable || string.IsNullOrWhiteSpace(DataRoot) || !ReportsOptions.AutoBuild)
        {
            return;
        }
        // Times are read in Eastern, not machine-local time. The build gate, today's stamp and the
        // trading-day check all agree with the 4:05 PM ET build time whatever the laptop's zone
        // is.
        DateTimeOffset now = SessionSlicePlan.EasternNow();
        DateOnly today = DateOnly.FromDateTime(now.DateTime);
        string stamp = today.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        if (!MarketCalendar.IsTradingDay(today) ||
            TimeOnly.FromTimeSpan(now.TimeOfDay) < ReportBuildTime ||
            ReportsOptions.AutoBuilt == stamp)
        {
            return;
        }
        // Build only when the newest day with session files is today.
        IReadOnlyList<DateOnly> recentSessions = DailyReport.Days(DataRoot, 1);
        // A missing list, an empty list or a newer day's files all skip the build. This keeps a
        // trading day with no session yet from writing an empty report and stamping AutoBuilt.
        if (recentSessions is null || recentSessions.Count != 1 || recentSessions[0] != today)
        {
            return;
        }
        try
        {
            BuildReport(today, false);
            // AutoBuilt is stamped only after BuildReport returns. A build that throws leaves the
            // stamp unset, so the next tick retries; once set, the rest of the day's ticks return
            // early.
            ReportsOptions.AutoBuilt = stamp;
            ReportsOptions.Save(DataRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Disk settling or write-locked this minute: next minute tries again, and the
            // manual button covers it meanwhile.
        }
    }

    private void WireCompactToolbar()
    {
        // Guards against subscribing SizeChanged twice. A second handler would run every resize
        // twice.
        if (_compactWired) return;
        _compactWired = true;
        SizeChanged += (_, e) => ApplyCompactToolbar(e.NewSize.Width);
        // Applies the current width right away. SizeChanged fires only on the next resize, so
        // without this the labels would keep their XAML state until then.
        ApplyCompactToolbar(ActualWidth);
    }

    private void ApplyCompactToolbar(double width)
    {
        // A zero width comes before the first layout pass and would wrongly force icons-only. A
        // null label means the template is not loaded yet.
        if (width <= 0 || TradesLabel is null) return;
        // Icons only when the header style asks for it or the toolbar is narrower than the
        // compact width.
        bool icons = ShownHeader.ToolbarIconsOnly || width < CompactToolbarWidth;
        // A hidden label takes the right margin of its icon with it.
        foreach (TextBlock label in new[] { TradesLabel, ReportsLabel, CommunityLabel, AboutLabel, SettingsLabel })
        {
            label.Visibility = icons ? Visibility.Collapsed : Visibility.Visible;
            if (label.Parent is Panel parent)
            {
                foreach (FrameworkElement icon in parent.Children.OfType<FrameworkElement>()
                    .Where(c => !ReferenceEquals(c, label)))
                {
                    // Every sibling of the label takes the margin, so the gap shrinks to 0 when
                    // icons only and returns to 10 when labels show.
                    icon.Margin = new Thickness(0, 0, icons ? 0 : 10, 0);
                }
            }
        }

        bool shortWelcome = width < ShortWelcomeWidth;
        CommunityGreeting.Text = shortWelcome ? "" : "Welcome back, ";
        CommunityTier.Text = shortWelcome ? "" : _tierText;
    }

    private ShareMarks Marks()
    {
        // The New-York day, where the snapshot's daily counters reset: a per-account mark must
        // clear at the same Eastern midnight, not when the laptop's clock rolls over.
        DateOnly today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(
            DateTimeOffset.UtcNow, ShareEastern).DateTime);
        // Reloads only when the Eastern day changes, so the first call after New York midnight
        // starts a fresh day's marks.
        if (_shareMarks is null || _shareMarks.Day != today)
        {
            _shareMarks = ShareMarks.Load(DataRoot, today);
        }
        return _shareMarks;
    }

    private DateTimeOffset? SharedAt(string key) => Marks().When(key);

    private void MarkShared(string key)
    {
        ShareMarks marks = Marks();
        // Stamped with local time but filed under the cached Eastern day. Each mark is saved at
        // once, so marks survive a restart.
        marks.Mark(key, DateTimeOffset.Now);
        marks.Save(DataRoot);
    }
}
