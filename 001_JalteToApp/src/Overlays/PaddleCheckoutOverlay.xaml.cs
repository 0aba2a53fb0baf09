/*
 * Embeds the Paddle.js checkout as a control: it builds the local checkout URL and hosts it in a
 * WebView2 that it creates, or rebuilds, on demand. It reports progress in StatusText and in a log
 * box that is mirrored to the debug log file. Web messages are parsed as Paddle events. A
 * missing-default-payment-link error shows setup guidance, other events update the status line,
 * and checkout.completed is passed to the host through CheckoutCompleted. The host listens to
 * Closed, which is raised by the close button or when the WebView2 runtime is missing. A
 * StartAsync call made while another start is still running is ignored.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using JalteTo.App.Services;
using JalteTo.Core.License;
using JalteTo.Core.Paddle;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace JalteTo.App.Overlays;

/// <summary>
/// In-app Paddle.js checkout (WebView2 + local HTTPS host) — no external browser for pay.
/// </summary>
public partial class PaddleCheckoutOverlay : UserControl
{
    private WebView2? _web;
    private string _lastUrl = string.Empty;
    /// <summary>
    /// Set only after the core is created and its handlers are attached, so that a half-finished
    /// setup is rebuilt.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Blocks a second StartAsync while one is still awaiting.
    /// </summary>
    private bool _starting;
    /// <summary>
    /// Reset at each start, so the guidance message box appears at most once per start.
    /// </summary>
    private bool _warnedDefaultLink;

    /// <summary>
    /// The same file that PaddleCheckoutDialog appends to.
    /// </summary>
    private readonly string _logPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalteTo", "checkout-debug.log");

    public event Action<CheckoutCompletedInfo>? CheckoutCompleted;
    public event Action? Closed;

    public PaddleCheckoutOverlay()
    {
        InitializeComponent();
    }

    public async Task StartAsync(PaddleOptions paddle, string priceId)
    {
        if (_starting)
            return;
        _starting = true;
        try
        {
            // Creates the JalteTo folder before the first Log call tries to write the file.
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            _warnedDefaultLink = false;
            Log($"Start checkout price={priceId}");
            App.Current.EnsureCheckoutServer();
            StatusText.Text = $"Loading Paddle.js overlay from {CheckoutLocalServer.Origin} …";
            // A blank environment falls back to "sandbox"; the t timestamp makes each URL
            // distinct.
            var query =
                "env=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(paddle.Environment) ? "sandbox" : paddle.Environment) +
                "&token=" + Uri.EscapeDataString(paddle.ClientToken) +
                "&priceId=" + Uri.EscapeDataString(priceId) +
                "&t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _lastUrl = App.Current.CheckoutServer.CheckoutUrl(query);
            // The client token is masked before the URL reaches the log.
            Log("Navigate " + _lastUrl.Replace(paddle.ClientToken, "test_***"));
            await EnsureWebViewAsync();
            // EnsureWebViewAsync always leaves _web set when it returns without throwing.
            _web!.CoreWebView2.Navigate(_lastUrl);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Without the runtime the overlay cannot work, so the user is told and the host is
            // asked to close it; other errors keep it open with the message shown.
            MessageBox.Show(
                "Microsoft Edge WebView2 Runtime is required for Paddle checkout. Install it from Microsoft, then try again.",
                "JalteTo",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            Closed?.Invoke();
        }
        catch (Exception ex)
        {
            Log("Start failed: " + ex);
            StatusText.Text = "Could not open checkout: " + ex.Message;
            MessageBox.Show(
                "Could not open checkout: " + ex.Message +
                "\n\nIn your Paddle Billing test account (sandbox-vendors.paddle.com, not Grok): Checkout → Checkout settings → Default payment link = http://localhost/checkout.html",
                "JalteTo",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Cleared even after a failure, so the user can retry.
            _starting = false;
        }
    }

    private async Task EnsureWebViewAsync()
    {
        // An existing view that never finished setup is disposed below and replaced.
        if (_ready && _web?.CoreWebView2 is not null)
            return;

        if (_web is not null)
        {
            WebHost.Children.Clear();
            _web.Dispose();
            _web = null;
            _ready = false;
        }

        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalteTo", "WebView2-checkout");
        Directory.CreateDirectory(root);

        var env = await CoreWebView2Environment.CreateAsync(
            null,
            root,
            new CoreWebView2EnvironmentOptions("--disable-features=ThirdPartyCookiePhaseout,BlockThirdPartyCookies"));

        _web = new WebView2();
        WebHost.Children.Clear();
        WebHost.Children.Add(_web);

        await _web.EnsureCoreWebView2Async(env);
        // Turns off tracking prevention for this profile; any exception from this setter is
        // ignored and setup continues.
        try { _web.CoreWebView2.Profile.PreferredTrackingPreventionLevel = CoreWebView2TrackingPreventionLevel.None; } catch { }
        _web.CoreWebView2.Settings.IsWebMessageEnabled = true;
        _web.CoreWebView2.WebMessageReceived += OnMessage;
        _web.CoreWebView2.NavigationCompleted += (_, e) =>
        {
            var msg = e.IsSuccess ? "Page loaded." : "Page failed: " + e.WebErrorStatus;
            Log(msg);
            if (!e.IsSuccess)
                StatusText.Text = $"Checkout page failed to load ({e.WebErrorStatus}). Try Open in browser.";
        };
        _ready = true;
    }

    private void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var json = e.TryGetWebMessageAsString();
        if (string.IsNullOrWhiteSpace(json))
            return;

        Log("paddle: " + json);

        if (!PaddleCheckoutParser.TryParseEvent(json, out var name, out var completed))
        {
            // Messages that are not events are shown raw, cut to 180 characters plus an ellipsis.
            StatusText.Text = json.Length > 180 ? json[..180] + "…" : json;
            return;
        }

        if (PaddleCheckoutParser.IsMissingDefaultPaymentLink(json))
        {
            ShowMissingDefaultPaymentLink();
            return;
        }

        StatusText.Text = DescribeEvent(name, json);

        // The completion info is passed on as parsed, with no further id check.
        if (name.Equals("checkout.completed", StringComparison.OrdinalIgnoreCase) && completed is not null)
            CheckoutCompleted?.Invoke(completed);
    }

    private void ShowMissingDefaultPaymentLink()
    {
        var link = PaymentLink();
        var help =
            "Paddle Billing (test account) blocked checkout: Default payment link is not set.\n\n" +
            "This is your Paddle sandbox workspace at sandbox-vendors.paddle.com — not Grok.\n\n" +
            "1. Open Paddle Billing test dashboard → Checkout → Checkout settings.\n" +
            "2. Set Default payment link to:\n    " + link + "\n" +
            "3. Save, then click Subscribe again.\n\n" +
            "Use the same Paddle account that issued your test_ client-side token.";

        StatusText.Text = "transaction_default_checkout_url_not_set — set Default payment link to " + link;
        HelpText.Text = help;
        HelpText.Foreground = (System.Windows.Media.Brush)FindResource("Brush.Danger");

        // The status and help text are refreshed every time, but the message box is shown only
        // once per start.
        if (_warnedDefaultLink)
            return;
        _warnedDefaultLink = true;

        MessageBox.Show(
            help,
            "Paddle Billing test account — default payment link",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private static string PaymentLink()
    {
        // The local server origin followed by "/checkout.html", which is the value the guidance
        // tells the user to enter.
        return CheckoutLocalServer.Origin + "/checkout.html";
    }

    /// <summary>
    /// Example: name "checkout.error" with {"data":{"error":{"code":"c1","detail":"d1"}}} gives
    /// "checkout.error — c1 — d1"; invalid JSON or no code or detail gives just the name.
    /// </summary>
    private static string DescribeEvent(string name, string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var code = ReadString(root, "code");
            var detail = ReadString(root, "detail");
            if (root.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("error", out var err) &&
                err.ValueKind == JsonValueKind.Object)
            {
                // Top-level code and detail win; the nested error only fills whichever is missing,
                // because ReadString returns null for absent or non-string values.
                code ??= ReadString(err, "code");
                detail ??= ReadString(err, "detail");
            }

            if (!string.IsNullOrWhiteSpace(code) || !string.IsNullOrWhiteSpace(detail))
                return string.Join(" — ", new[] { name, code, detail }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
        catch (JsonException)
        {
        }

        return string.IsNullOrWhiteSpace(name) ? "Paddle event received." : name;
    }

    private static string? ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value))
            return null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private void Log(string line)
    {
        var stamped = $"{DateTime.Now:HH:mm:ss}  {line}{Environment.NewLine}";
        // Queued on the dispatcher so that Log can be called from any thread; the file write below
        // runs right away, and any error from it is swallowed.
        Dispatcher.InvokeAsync(() =>
        {
            LogBox.AppendText(stamped);
            LogBox.ScrollToEnd();
        });
        try
        {
            File.AppendAllText(_logPath, stamped);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Opens the Paddle sandbox checkout settings page in the default browser.
    /// </summary>
    private void PaddleSettings_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://sandbox-vendors.paddle.com/checkout-settings",
            UseShellExecute = true,
        });
    }

    private void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        var link = PaymentLink();
        Clipboard.SetText(link);
        StatusText.Text = "Copied: " + link;
    }

    private void Browser_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_lastUrl))
            return;
        Log("Open in browser");
        Process.Start(new ProcessStartInfo
        {
            FileName = _lastUrl,
            UseShellExecute = true,
        });
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Only raises the event; removing or hiding the overlay is left to the host.
        Closed?.Invoke();
    }
}
