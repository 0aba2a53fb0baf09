/*
 * Fetches accepted confirmations from the admin feed and shows them in a grid, with a date range,
 * a kind filter and a free-text search, and saves them as a CSV file. LoadAsync runs when the
 * window loads and on each Load click; it keeps the server result in _rows, and Show rebuilds the
 * grid and the totals line from it. Search only refilters _rows locally through Filtered, so
 * typing never sends a request. Export uses the same filter, so the file holds exactly the rows
 * the grid lists, and both grid and file format times through EtText.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using JalteTo.Core.License;

namespace JalteTo.App.Overlays;

/// <summary>Every confirmation a user accepted, filterable and exportable
/// as CSV. Timestamps shown in Eastern Time.</summary>
public sealed class AcksReportWindow : Window
{
    /// <summary>
    /// Resolved once for the process. If the Eastern zone id is missing, the machine's local zone
    /// is used, and the "ET" labels then show local time.
    /// </summary>
    private static readonly TimeZoneInfo Et = FindEt();
    private readonly AdminFeedClient _admin;
    private readonly DatePicker _from = new() { Width = 130 };
    private readonly DatePicker _to = new() { Width = 130 };
    private readonly ComboBox _kind = new() { Width = 230 };
    private readonly TextBox _search = new() { Width = 200, Height = 28, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
    private readonly DataGrid _grid = new()
    {
        AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false,
        HeadersVisibility = DataGridHeadersVisibility.Column, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal, SelectionMode = DataGridSelectionMode.Single,
    };
    private readonly TextBlock _totals = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Holds the last loaded result. It is replaced as a whole, never changed in place, so Filtered
    /// can return it directly when the search is empty.
    /// </summary>
    private List<AdminAckRow> _rows = new();

    public AcksReportWindow(AdminFeedClient admin, Window owner)
    {
        _admin = admin;
        Title = "JalteTo · Confirmations report";
        Width = Math.Min(1300, SystemParameters.WorkArea.Width * 0.95);
        Height = Math.Min(820, SystemParameters.WorkArea.Height * 0.90);
        Owner = owner;
        WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        WizardWindow.Apply(this);

        _from.SelectedDate = DateTime.Today.AddDays(-30);
        _to.SelectedDate = DateTime.Today;
        // The Tag is the kind filter sent to the server. The first item's empty tag becomes null
        // in LoadAsync, and the daily entry sends three kinds joined by commas.
        foreach (var (label, tag) in new[]
        {
            ("All confirmations", ""),
            ("Daily Go Live answers", "go-live-day,record-only,no-stream"),
            ("Confirmed days only", "go-live-day"),
            ("Streaming notice", "streaming-notice"),
            ("App disclaimer", "disclaimer"),
        })
            _kind.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
        _kind.SelectedIndex = 0;

        var load = new Button { Content = "Load", Padding = new Thickness(16, 5, 16, 5), Margin = new Thickness(8, 0, 0, 0) };
        load.SetResourceReference(StyleProperty, "PrimaryButton");
        load.Click += async (_, _) => await LoadAsync();

        var export = new Button { Content = "Export CSV (includes names and emails)…", Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(8, 0, 0, 0) };
        export.SetResourceReference(StyleProperty, "SecondaryButton");
        export.Click += (_, _) => Export();

        // Filters locally on each keystroke, without a new request.
        _search.TextChanged += (_, _) => Show();

        var bar = new WrapPanel { Children = { Label("From"), _from, Label("To"), _to, Label("Kind"), _kind, load, Label("Search"), _search, export } };

        // Binding paths come from nameof on Row, so renaming a Row property keeps the columns in
        // step.
        Col("Accepted (ET)", nameof(Row.Accepted), 140);
        Col("Day", nameof(Row.Day), 90);
        Col("Kind", nameof(Row.Kind), 120);
        Col("Name", nameof(Row.Name), 130);
        Col("Email", nameof(Row.Email), 200);
        Col("What was confirmed", nameof(Row.Detail), 380);
        Col("Version", nameof(Row.Version), 95);
        Col("App", nameof(Row.App), 60);
        Col("License", nameof(Row.License), 140);
        Col("Device", nameof(Row.Device), 110);
        Col("Received (ET)", nameof(Row.Received), 140);

        var panel = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(_totals, Dock.Top);
        panel.Children.Add(bar);
        panel.Children.Add(_totals);
        _grid.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(_grid);
        Content = panel;

        Loaded += async (_, _) => await LoadAsync();
    }

    private static TimeZoneInfo FindEt()
    {
        // This Windows zone id covers both standard and daylight time, so conversions follow the
        // seasonal changes.
        try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.Local; }
    }

    private static TextBlock Label(string text) => new() { Text = text, Margin = new Thickness(12, 0, 6, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };

    private void Col(string header, string path, double width) =>
        _grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width });

    private async Task LoadAsync()
    {
        _totals.Text = "Loading…";
        // A DatePicker date has no time and is treated as local midnight, so the range starts at
        // the start of the chosen day.
        var from = new DateTimeOffset((_from.SelectedDate ?? DateTime.Today.AddDays(-30)));
        // The end is the last tick of the chosen day. For example, picking D gives D+1 minus one
        // tick, which is 23:59:59.9999999 on D, so the whole day is included.
        var to = new DateTimeOffset(((_to.SelectedDate ?? DateTime.Today).AddDays(1)).AddTicks(-1));
        var tag = (_kind.SelectedItem as ComboBoxItem)?.Tag as string;
        var response = await _admin.ListAcksAsync(new AdminAcksRequest(from, to, string.IsNullOrEmpty(tag) ? null : tag));
        if (!response.Ok)
        {
            _totals.Text = response.Message ?? "Couldn't load.";
            // Clears the old rows on failure, so a later search or export doesn't act on stale
            // data while the totals line shows the error.
            _rows = new List<AdminAckRow>();
            _grid.ItemsSource = null;
            return;
        }
        _rows = response.Rows;
        Show();
    }

    private List<AdminAckRow> Filtered()
    {
        var q = _search.Text.Trim();
        // The fields are joined with spaces and matched ignoring case. A query such as "ann smith"
        // finds a row with Name "Ann" and Email "smith@…", because the match can span adjacent
        // fields.
        return q.Length == 0 ? _rows : _rows.Where(a =>
            (a.Name + " " + a.Email + " " + a.Detail + " " + a.LicenseId + " " + a.Kind).Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>
    /// A default (missing) timestamp shows as blank rather than as year 0001.
    /// </summary>
    private static string EtText(DateTimeOffset t) =>
        t == default ? "" : TimeZoneInfo.ConvertTime(t, Et).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    private void Show()
    {
        var rows = Filtered();
        _grid.ItemsSource = rows.Select(a => new Row(
            EtText(a.AcceptedUtc), a.Day, a.Kind, a.Name, a.Email, a.Detail, a.Version, a.AppVersion,
            a.LicenseId, a.DeviceId.Length > 12 ? a.DeviceId[..12] + "…" : a.DeviceId,
            EtText(a.RecordedUtc))).ToList();
        var licenses = rows.Select(a => a.LicenseId).Distinct().Count();
        // A row counts as sent late when it was received more than 10 minutes after it was
        // accepted.
        var late = rows.Count(a => (a.RecordedUtc - a.AcceptedUtc) > TimeSpan.FromMinutes(10));
        // The prefix check is ordinal, so only an upper-case "TEST" counts.
        var tests = rows.Count(a => a.Detail.StartsWith("TEST", StringComparison.Ordinal));
        _totals.Text = $"{rows.Count} confirmations · {licenses} licenses · confirmed days {Count(rows, "go-live-day")} · record only {Count(rows, "record-only")} · no streaming {Count(rows, "no-stream")} · streaming notice {Count(rows, "streaming-notice")} · app disclaimer {Count(rows, "disclaimer")}"
                      + (late > 0 ? $" · {late} sent late (offline)" : "")
                      + (tests > 0 ? $" · {tests} developer tests" : "")
                      + (rows.Count >= 5000 ? " · showing the first 5,000: narrow the dates" : "");
    }

    /// <summary>
    /// Exact, case-sensitive kind match.
    /// </summary>
    private static int Count(List<AdminAckRow> rows, string k) => rows.Count(b => b.Kind == k);

    private void Export()
    {
        var rows = Filtered();
        // With nothing to save, no dialog opens.
        if (rows.Count == 0) return;
        var save = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "confirmations_" + DateTime.Today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv",
            Filter = "CSV (*.csv)|*.csv",
        };
        if (save.ShowDialog(this) != true) return;
        // The header order must match the Append order below. Lines end in CRLF.
        var csv = new StringBuilder("AcceptedET,Day,Kind,Name,Email,Detail,Version,App,License,Device,ReceivedET\r\n");
        foreach (var a in rows)
            csv.Append(string.Join(",",
                Q(EtText(a.AcceptedUtc)), Q(a.Day), Q(a.Kind), Q(a.Name), Q(a.Email), Q(a.Detail), Q(a.Version),
                Q(a.AppVersion), Q(a.LicenseId), Q(a.DeviceId), Q(EtText(a.RecordedUtc)))).Append("\r\n");
        try
        {
            // The true flag writes a UTF-8 byte-order mark, which lets spreadsheet programs read
            // accented names correctly.
            File.WriteAllText(save.FileName, csv.ToString(), new UTF8Encoding(true));
            _totals.Text = "Saved " + rows.Count + " rows to " + save.FileName + ". It contains names and emails: keep it private.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _totals.Text = "Couldn't save: " + ex.Message;
        }
    }

    /// <summary>
    /// Quotes every field and doubles inner quotes, so commas and line breaks stay inside one
    /// field. For example, He said "hi" becomes "He said ""hi""", and null becomes "".
    /// </summary>
    internal static string Q(string? v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// A display-only projection in which every value is already a string, so the grid needs no
    /// converters.
    /// </summary>
    private sealed record Row(string Accepted, string Day, string Kind, string Name, string Email, string Detail,
        string Version, string App, string License, string Device, string Received);
}
