/*
 * Shows the daily reports panel: a list of days, newest first, and for the chosen day its setup
 * and convergence tallies, notes and tuning-tip cards, all built in code. Load fills the list and
 * selects a day, and the selection change calls Show, which reads that day through DailyReport and
 * rebuilds the body. Build, Open and Share act on the selected day. Closed and OpenTuning hand
 * control back to the host window. The dashboard given to Load supplies the data folder and is
 * kept for later clicks.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using JalteTo.App.Dashboard;
using JalteTo.Core.Market;
using JalteTo.Core.Reports;

namespace JalteTo.App.Overlays;

/// <summary>
/// The daily reports: the saved days (plus today), a day's setup and convergence results and its
/// tuning tips. A tip's Tweak raises OpenTuning with its setup id; the convergence row raises it
/// with an empty id. Reading a day marks it seen on the dashboard.
/// </summary>
public partial class ReportsOverlay : UserControl
{
    /// <summary>
    /// Null until Load runs; the handlers below return early or do nothing until then.
    /// </summary>
    private DashboardView? _dashboard;
    /// <summary>
    /// Holds the last day read successfully. A read failure clears it, so Share then copies
    /// nothing.
    /// </summary>
    private DailyReport? _report;
    private bool _member;

    public event Action? Closed;
    public event Action<string>? OpenTuning;

    public ReportsOverlay()
    {
        InitializeComponent();
    }

    /// <summary>Lists the days and shows <paramref name="focusDay"/>, else the newest.</summary>
    public void Load(DashboardView dashboard, bool member, DateOnly? focusDay = null)
    {
        _dashboard = dashboard;
        _member = member;
        // Only members see the share button.
        ShareButton.Visibility = member ? Visibility.Visible : Visibility.Collapsed;
        DayList.Items.Clear();
        Body.Children.Clear();
        StatusText.Text = "";
        var root = dashboard.DataRoot;
        // Without a data folder the list stays empty and nothing is selected.
        if (string.IsNullOrWhiteSpace(root))
        {
            StatusText.Text = "No data folder yet.";
            return;
        }
        var today = EtToday();
        var days = DailyReport.Days(root, 30).ToList();
        // Today is always listed, even before its report exists, so the list is never empty and
        // Max and First below can't fail.
        if (!days.Contains(today)) days.Insert(0, today);
        // Days without a saved HTML report get a "not built" mark. Dates use the invariant
        // culture, so day and month names stay English.
        foreach (var day in days.OrderByDescending(d => d))
            DayList.Items.Add(new ListBoxItem
            {
                Tag = day,
                Content = day.ToString("ddd MMM d", CultureInfo.InvariantCulture) +
                          (File.Exists(DailyReport.HtmlPath(root, day)) ? "" : "  · not built"),
            });
        // The focus day is used only when it is listed; otherwise the newest day is shown. Setting
        // SelectedItem raises SelectionChanged, which calls Show.
        var pick = focusDay is { } f && days.Contains(f) ? f : days.Max();
        DayList.SelectedItem = DayList.Items.OfType<ListBoxItem>().First(i => (DateOnly)i.Tag == pick);
    }

    /// <summary>Today in Eastern, the day the session files and reports are named by.</summary>
    private static DateOnly EtToday() => DateOnly.FromDateTime(SessionSlicePlan.EasternNow().DateTime);

    /// <summary>
    /// Null when nothing is selected or the item's tag isn't a date.
    /// </summary>
    private DateOnly? SelectedDay => (DayList.SelectedItem as ListBoxItem)?.Tag as DateOnly?;

    private void DayList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SelectedDay is { } day) Show(day);
    }

    private void Show(DateOnly day)
    {
        Body.Children.Clear();
        var root = _dashboard?.DataRoot;
        if (string.IsNullOrWhiteSpace(root)) return;
        DayTitle.Text = day.ToString("dddd, MMMM d", CultureInfo.InvariantCulture);
        // Open works only once the day's HTML file exists. The body is still built from the
        // session files without it.
        bool saved = File.Exists(DailyReport.HtmlPath(root, day));
        OpenButton.IsEnabled = saved;
        // If the session files can't be read, the error goes to the status line and the body stays
        // empty.
        try
        {
            _report = DailyReport.Load(root, day);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _report = null;
            StatusText.Text = "Couldn't read that day's session files: " + ex.Message;
            return;
        }
        // Summary is told whether the report was saved. The EXP counts below appear only when
        // above zero.
        var s = _report.Summary(saved);
        Line($"Setups: {s.Setups} · {s.Hits} hits / {s.Resolved} resolved ({s.HitRate:0.0}%)" + (s.Expired > 0 ? $" · {s.Expired} EXP" : ""), bold: true);
        Line($"Convergence: {s.CubeHits} hits / {s.CubeResolved} resolved ({s.CubeHitRate:0.0}%)" + (s.CubeExpired > 0 ? $" · {s.CubeExpired} EXP" : ""), bold: true);
        var tuneCubes = new Button { Content = "Tune convergence", Padding = new Thickness(8, 1, 8, 1), Margin = new Thickness(0, 2, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
        // Sends an empty id, the same value a convergence tip's Tweak sends.
        tuneCubes.Click += (_, _) => OpenTuning?.Invoke("");
        Body.Children.Add(tuneCubes);
        if (s.OpenRows > 0) Line($"Still open: {_report.OpenSetups} setups · {_report.OpenRuns} runs");
        if (_report.BestWindowNote() is { } best) Line(best);
        if (_report.FeedGaps.Count > 0) Line(_report.FeedGapsLine);

        var tips = _report.Tuning();
        // Line returns the block so this heading can get a wider margin.
        Line(tips.Count == 0 ? "No tuning tips for this day." : "HOW TO MAKE IT SAFER", bold: tips.Count > 0).Margin = new Thickness(0, 12, 0, 4);
        foreach (var tip in tips)
        {
            var card = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            var head = new DockPanel();
            var tweak = new Button { Content = "Tweak", Padding = new Thickness(8, 1, 8, 1) };
            DockPanel.SetDock(tweak, Dock.Right);
            // Convergence tips send an empty id. Setup tips send their setup id, or empty when
            // they have none.
            tweak.Click += (_, _) => OpenTuning?.Invoke(tip.IsCube ? "" : tip.SetupId ?? "");
            head.Children.Add(tweak);
            head.Children.Add(new TextBlock
            {
                Text = $"{(tip.IsCube ? "" : tip.Glyph + " ")}{tip.Name} — {tip.Kind} · {tip.Confidence} · {tip.SeenText}",
                FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            });
            card.Children.Add(head);
            card.Children.Add(new TextBlock { Text = tip.Why + ". " + tip.Change + ".", TextWrapping = TextWrapping.Wrap });
            card.Children.Add(new TextBlock
            {
                Text = $"Today: {tip.Today}. Would be: {tip.WouldBe}." + (tip.Estimated ? " (modelled)" : ""),
                TextWrapping = TextWrapping.Wrap, Opacity = 0.75,
            });
            Body.Children.Add(card);
        }
        // Only a saved report is marked seen. The null-forgiving access holds because DataRoot was
        // just read from the dashboard.
        if (saved) _dashboard!.MarkReportSeen(day);
    }

    private TextBlock Line(string text, bool bold = false)
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Margin = new Thickness(0, 0, 0, 2) };
        Body.Children.Add(t);
        return t;
    }

    /// <summary>Builds (or rebuilds) the selected day's report; a past day is resolved at its close.</summary>
    private void Build_Click(object sender, RoutedEventArgs e)
    {
        if (_dashboard is null || SelectedDay is not { } day) return;
        try
        {
            // Days before today in Eastern time are resolved at their close.
            _dashboard.BuildReport(day, resolveAtClose: day < EtToday());
            StatusText.Text = "Report saved.";
            // Reloads the list so the "not built" mark clears, and keeps this day selected.
            Load(_dashboard, _member, day);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText.Text = "Couldn't save the report: " + ex.Message;
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (_dashboard?.DataRoot is not { Length: > 0 } root || SelectedDay is not { } day) return;
        var path = DailyReport.HtmlPath(root, day);
        // Shell execute opens the file in the default program for HTML.
        if (File.Exists(path)) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void Share_Click(object sender, RoutedEventArgs e)
    {
        if (_report is null) return;
        Clipboard.SetText(_report.ShareText());
        StatusText.Text = "Summary copied.";
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();
}
