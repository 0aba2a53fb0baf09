using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using JalteTo.Core.Diagnostics;
using JalteTo.Core.Support;

namespace JalteTo.App.Overlays;

/// <summary>
/// About: version, plan, subscription, community handle and data folder; the update check
/// (VersionChecked carries the result to the header badge); a support request with the
/// diagnostics and the error-log tail; and the app's timed jobs.
/// </summary>
public partial class AboutOverlay : UserControl
{
    /// <summary>
    /// Null until Open is called. The click handlers test it or use null-safe access.
    /// </summary>
    private AboutContext? _context;
    /// <summary>
    /// Set by the last update check and kept across Open calls, because Download_Click reads them.
    /// </summary>
    private string? _downloadUrl;
    private string? _updateFeed;

    public event Action? Closed;
    public event Action? OpenMessages;
    public event Action<VersionState>? VersionChecked;

    /// <summary>Saves and releases the licence seat before an update restarts the app.</summary>
    public Func<Task>? PrepareForUpdate { get; set; }

    public AboutOverlay()
    {
        InitializeComponent();
        CategoryBox.ItemsSource = SupportCategories.All;
    }

    /// <summary>Fills the tabs from <paramref name="context"/> and selects "about", "support" or "perf".</summary>
    public void Open(AboutContext context, string tab = "about")
    {
        _context = context;
        VersionText.Text = "JalteTo " + AppInfo.Version;
        SystemText.Text = string.Join(" · ", new[] { AppInfo.Build, AppInfo.Windows, AppInfo.DotNet }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Cleared first, so reopening the overlay does not stack a second set of rows.
        FactsGrid.RowDefinitions.Clear();
        FactsGrid.Children.Clear();
        foreach (var (label, value) in new[]
                 {
                     ("Plan", context.PlanText), ("Subscription", context.LicenseText),
                     ("Community", context.CommunityText), ("Data folder", context.DataFolder),
                 })
        {
            FactsGrid.RowDefinitions.Add(new RowDefinition());
            var l = new TextBlock { Text = label, Margin = new Thickness(0, 2, 0, 2) };
            l.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Muted");
            // An empty value shows an em dash.
            var v = new TextBlock { Text = string.IsNullOrWhiteSpace(value) ? "—" : value, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            Grid.SetRow(l, FactsGrid.RowDefinitions.Count - 1);
            Grid.SetRow(v, FactsGrid.RowDefinitions.Count - 1);
            Grid.SetColumn(v, 1);
            FactsGrid.Children.Add(l);
            FactsGrid.Children.Add(v);
        }
        // Clears the previous check's text and hides the download button. The stored download URL
        // and feed are kept.
        UpdateText.Text = "";
        DownloadButton.Visibility = Visibility.Collapsed;
        SupportText.Text = "";
        RefreshPerf();
        // Any other tab name opens the About tab.
        Tabs.SelectedItem = tab switch { "support" => SupportTab, "perf" => PerfTab, _ => AboutTab };
    }

    private async void Check_Click(object sender, RoutedEventArgs e)
    {
        if (_context?.Client is not { } client)
        {
            UpdateText.Text = "The update check needs the license server.";
            return;
        }
        // Stays disabled until the finally block, so a second check cannot start while one is
        // running.
        CheckButton.IsEnabled = false;
        UpdateText.Text = "Checking…";
        try
        {
            var info = await client.VersionAsync();
            // A null reply counts as Unknown and shows the generic message.
            var state = info is null ? VersionState.Unknown : VersionCheck.Compare(AppInfo.Version, info);
            _downloadUrl = info?.DownloadUrl;
            _updateFeed = info?.UpdateFeed;
            // info! holds because Compare is only reached with a non-null info. Trim drops the
            // trailing space when Notes is empty.
            UpdateText.Text = state switch
            {
                VersionState.UpToDate => "You have the latest version.",
                VersionState.UpdateAvailable => $"Version {VersionCheck.Display(info!.Latest)} is available. {info.Notes}".Trim(),
                VersionState.UpdateRequired => $"This version is no longer supported. Please install {VersionCheck.Display(info!.Latest)}.",
                _ => "Couldn't check for updates right now.",
            };
            // Shown only when an update exists and there is somewhere to get it, either a page or
            // a feed.
            DownloadButton.Visibility = state is VersionState.UpdateAvailable or VersionState.UpdateRequired
                                        && (!string.IsNullOrWhiteSpace(_downloadUrl) || !string.IsNullOrWhiteSpace(_updateFeed))
                ? Visibility.Visible : Visibility.Collapsed;
            // Raised for Unknown too, but not when the request fails with one of the exceptions
            // caught below.
            VersionChecked?.Invoke(state);
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.Net.Http.HttpRequestException)
        {
            UpdateText.Text = "Couldn't reach the update server.";
        }
        finally
        {
            CheckButton.IsEnabled = true;
        }
    }

    /// <summary>An installed copy with an update feed downloads the update, saves and frees the seat,
    /// then restarts into it; otherwise the download page opens.</summary>
    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        // With no feed, or in a copy that was not installed, the download page opens instead.
        var manager = string.IsNullOrWhiteSpace(_updateFeed) ? null : new Velopack.UpdateManager(_updateFeed);
        if (manager is not { IsInstalled: true })
        {
            OpenUrl(_downloadUrl);
            return;
        }
        DownloadButton.IsEnabled = false;
        try
        {
            UpdateText.Text = "Looking for the update…";
            if (await manager.CheckForUpdatesAsync() is not { } update)
            {
                UpdateText.Text = "No update to install from the update feed.";
                return;
            }
            UpdateText.Text = "Downloading the update…";
            await manager.DownloadUpdatesAsync(update);
            UpdateText.Text = "Saving and restarting…";
            // Runs before ApplyUpdatesAndRestart because that call ends this process.
            if (PrepareForUpdate is { } prepare) await prepare();
            manager.ApplyUpdatesAndRestart(update);
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or IOException or InvalidOperationException)
        {
            UpdateText.Text = "The update didn't download: " + ex.Message;
        }
        finally
        {
            DownloadButton.IsEnabled = true;
        }
    }

    private void Folder_Click(object sender, RoutedEventArgs e)
    {
        // Only a folder that exists is opened.
        if (_context is { DataFolder: { Length: > 0 } folder } && System.IO.Directory.Exists(folder)) OpenUrl(folder);
    }

    private void Messages_Click(object sender, RoutedEventArgs e) => OpenMessages?.Invoke();

    /// <summary>Checks the form and sends the request with its diagnostics (and the log tail when
    /// ticked); when it can't be sent, copies it to the clipboard and opens the support page.</summary>
    private async void Support_Click(object sender, RoutedEventArgs e)
    {
        // No selection gives an empty key, which SupportRules.Problem then judges.
        var category = (CategoryBox.SelectedItem as SupportCategory)?.Key ?? "";
        if (SupportRules.Problem(category, SummaryBox.Text, DetailsBox.Text) is { } problem)
        {
            SupportText.Text = problem;
            return;
        }
        var log = LogBox.IsChecked == true && AppInfo.ErrorLogTail() is { Length: > 0 } tail ? SupportRules.Tail(tail) : "";
        var diagnostics = new SupportDiagnostics(AppInfo.Version, AppInfo.Windows, AppInfo.DotNet,
            _context?.PlanText ?? "", _context?.Tickers, _context?.Username ?? "");
        SupportText.Text = "";
        // Without a community connection the request goes straight to the clipboard route. A
        // failed send also ends there, with its error text kept in front.
        if (App.Current.Community is { } community)
        {
            SupportText.Text = "Sending…";
            var sent = await community.SendSupportAsync(category, SummaryBox.Text.Trim(), DetailsBox.Text.Trim(), diagnostics, log);
            if (sent.IsOk)
            {
                SupportText.Text = "Sent. The reply comes to your messages.";
                return;
            }
            SupportText.Text = sent.Message ?? "The request could not be sent.";
        }
        var text = new StringBuilder()
            .AppendLine(SupportCategories.Label(category) + ": " + SummaryBox.Text.Trim())
            .AppendLine(DetailsBox.Text.Trim())
            .AppendLine()
            .AppendLine($"Version {AppInfo.Version} ({AppInfo.Build}) · {AppInfo.Windows} · {AppInfo.DotNet}")
            .AppendLine($"Plan: {_context?.PlanText} · {_context?.LicenseText} · {_context?.CommunityText}");
        if (log.Length > 0)
            text.AppendLine().AppendLine("Error log:").AppendLine(log);
        Clipboard.SetText(text.ToString());
        OpenUrl(LicenseEndpoint.ApiBase + "/community/support");
        // Trim removes the leading space when no earlier text was set.
        SupportText.Text = (SupportText.Text + " The details are on the clipboard. Paste them into the support page.").Trim();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshPerf();

    private void RefreshPerf()
    {
        using var me = Process.GetCurrentProcess();
        ProcessText.Text = $"Memory {me.WorkingSet64 / (1024 * 1024)} MB · {me.Threads.Count} threads · " +
                           $"CPU time {me.TotalProcessorTime.TotalSeconds:0} s since start";
        PerfList.ItemsSource = PerfRecorder.Stats();
    }

    private static void OpenUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // UseShellExecute lets Windows open the URL or folder with its default handler. Launch
        // failures of the two caught kinds are ignored.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();
}
