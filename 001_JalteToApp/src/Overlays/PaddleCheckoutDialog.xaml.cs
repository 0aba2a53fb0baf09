/*
 * Runs a Paddle checkout inside a WebView2 window and collects transaction, subscription and
 * customer ids from page messages and navigated URLs. On load it starts the app's local checkout
 * server, creates the browser with its own user-data folder, and navigates to the local checkout
 * page built from the environment, client token and price id. Each web message is logged, scanned
 * for ids that build up in _seen, and then parsed as an event. A missing-default-payment-link
 * error switches to the hosted checkout URL, and a checkout.completed event is merged with _seen
 * into Completed. Once Completed holds a transaction id, the window closes itself after a short
 * delay.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using JalteTo.Core.License;
using JalteTo.Core.Paddle;
using Microsoft.Web.WebView2.Core;

namespace JalteTo.App.Overlays;

/// <summary>
/// Cash App-style checkout: Paddle.js runs inside a WebView2 overlay (no external system browser for pay).
/// </summary>
public partial class PaddleCheckoutDialog : Window
{
    private readonly PaddleOptions _paddle;
    private readonly string _initialPriceId;
    private readonly HttpClient _http;

    private global::Microsoft.Web.WebView2.Wpf.WebView2? _web;
    /// <summary>
    /// Set by OpenHosted so that a repeat of the missing-payment-link error does not trigger the
    /// hosted fallback again.
    /// </summary>
    private bool _useHostedFallback;
    private string _currentUrl = string.Empty;
    /// <summary>
    /// Empty until the first OpenPricingPage call, which fills it from _initialPriceId; the hosted
    /// fallback reuses it.
    /// </summary>
    private string _activePriceId = string.Empty;
    /// <summary>
    /// Ids gathered from any message or URL before a completion event arrives; merged into the
    /// completion info.
    /// </summary>
    private CheckoutCompletedInfo? _seen;
    private bool _closing;

    /// <summary>
    /// Stays null until a checkout.completed event carrying at least one id; the caller reads it
    /// after the dialog returns.
    /// </summary>
    public CheckoutCompletedInfo? Completed { get; private set; }

    public PaddleCheckoutDialog(PaddleOptions paddle, string priceId)
    {
        InitializeComponent();
        _paddle = paddle;
        _initialPriceId = priceId;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        Loaded += async (_, _) => await StartAsync();
    }

    private async Task StartAsync()
    {
        // The server must be running before OpenPricingPage asks it for a checkout URL.
        App.Current.EnsureCheckoutServer();
        await EnsureWebViewAsync();
        OpenPricingPage();
    }

    private async Task EnsureWebViewAsync()
    {
        // Makes setup run once; later calls reuse the existing core.
        if (_web?.CoreWebView2 is not null)
            return;

        // A separate profile folder keeps this browser's cookies and storage apart from the
        // overlay's WebView2-checkout folder.
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalteTo", "WebView2-paddlejs");
        Directory.CreateDirectory(root);

        // The browser arguments turn off the third-party cookie phase-out and blocking features
        // for this environment.
        var env = await CoreWebView2Environment.CreateAsync(
            null,
            root,
            new CoreWebView2EnvironmentOptions("--disable-features=ThirdPartyCookiePhaseout,BlockThirdPartyCookies"));

        _web = new global::Microsoft.Web.WebView2.Wpf.WebView2();
        WebHost.Children.Add(_web);

        await _web.EnsureCoreWebView2Async(env);
        _web.CoreWebView2.Settings.IsWebMessageEnabled = true;
        _web.CoreWebView2.WebMessageReceived += OnPaddleMessage;
        _web.CoreWebView2.NavigationCompleted += (_, e) =>
        {
            // Every navigation is logged with the token masked, then checked for a transaction id,
            // so a hosted checkout page whose URL carries one is still captured.
            var url = _web.Source?.ToString() ?? string.Empty;
            AppendProbe("Navigated " + Sanitize(url) +
                        (e.IsSuccess ? string.Empty : " FAIL " + e.WebErrorStatus.ToString()));
            TryCaptureLicenseFromUrl(url);
        };
    }

    private void OpenPricingPage()
    {
        if (_web?.CoreWebView2 is null)
            return;

        _useHostedFallback = false;
        App.Current.EnsureCheckoutServer();
        // On the first call _activePriceId is empty, so the constructor's price is used and then
        // kept for later reloads.
        var priceId = string.IsNullOrEmpty(_activePriceId) ? _initialPriceId : _activePriceId;
        _activePriceId = priceId;
        // The t parameter adds the current Unix milliseconds, so no two URLs built here are the
        // same.
        _currentUrl = App.Current.CheckoutServer.CheckoutUrl(
            "env=" + Uri.EscapeDataString(_paddle.Environment) +
            "&token=" + Uri.EscapeDataString(_paddle.ClientToken) +
            "&priceId=" + Uri.EscapeDataString(priceId) +
            "&t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        SummaryText.Text = "Secure checkout by Paddle. Have a discount code? Use Add discount in the checkout.";
        _web.CoreWebView2.Navigate(_currentUrl);
    }

    private void OpenHosted(string priceId)
    {
        if (string.IsNullOrWhiteSpace(priceId) || _web?.CoreWebView2 is null)
            return;

        _useHostedFallback = true;
        _activePriceId = priceId;
        _currentUrl = PaddleUrls.HostedPriceCheckout(_paddle.Environment, priceId);
        SummaryText.Text = "Secure checkout by Paddle.";
        _web.CoreWebView2.Navigate(_currentUrl);
    }

    private void OnPaddleMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var json = e.TryGetWebMessageAsString();
        if (string.IsNullOrWhiteSpace(json))
            return;

        AppendProbe("paddle: " + json);

        // Ids are pulled from every message, not only completion events, so partial ids seen
        // earlier are not lost.
        PaddleCheckoutParser.ScanIds(
            json,
            out var txn,
            out var sub,
            out var cust,
            out var price,
            out var product);

        // Price or product ids alone are not remembered; at least one of transaction, subscription
        // or customer id is needed.
        if (!string.IsNullOrWhiteSpace(txn) || !string.IsNullOrWhiteSpace(sub) || !string.IsNullOrWhiteSpace(cust))
        {
            Remember(new CheckoutCompletedInfo
            {
                TransactionId = txn,
                SubscriptionId = sub,
                CustomerId = cust,
                PriceId = price,
                ProductId = product,
                Status = "active",
                RawJson = json,
            });
        }

        // Messages that are not parseable events stop here, after any ids in them were saved.
        if (!PaddleCheckoutParser.TryParseEvent(json, out var name, out var completed))
            return;

        if (PaddleCheckoutParser.IsMissingDefaultPaymentLink(json) && !_useHostedFallback)
        {
            AppendProbe("Paddle.js overlay needs Default payment link on the Paddle Billing test account. " +
                        "Falling back to hosted checkout URL.");
            OpenHosted(_activePriceId);
            return;
        }

        // A completion counts only with the checkout.completed name and at least one id; it is
        // merged with the ids already in _seen.
        if (completed is not null &&
            name.Equals("checkout.completed", StringComparison.OrdinalIgnoreCase) &&
            (completed.HasTransaction || !string.IsNullOrWhiteSpace(completed.CustomerId) || !string.IsNullOrWhiteSpace(completed.SubscriptionId)))
        {
            MergeCompleted(completed.Merge(_seen));
        }
    }

    private void Remember(CheckoutCompletedInfo incoming)
    {
        _seen = _seen is null ? incoming : _seen.Merge(incoming);
    }

    private void MergeCompleted(CheckoutCompletedInfo incoming)
    {
        Completed = Completed is null ? incoming : Completed.Merge(incoming);
        // Only a transaction id closes the window; a completion with just a customer or
        // subscription id leaves it open.
        if (Completed.HasTransaction)
        {
            SummaryText.Text = "Payment complete. Finishing setup…";
            CloseSoon();
        }

        AppendProbe(Completed.Summary());
    }

    private void TryCaptureLicenseFromUrl(string uri)
    {
        // Example: a URL ending in "?_ptxn=txn_01ab" matches here as "txn_01ab"; "?_ptxn=01ab"
        // does not, because "_ptxn" is followed by "=", so the fallback below is used.
        var match = Regex.Match(uri, @"txn_[a-zA-Z0-9]+");
        if (!match.Success)
        {
            var raw = Regex.Match(uri, @"[?&]_ptxn=([^&]+)");
            if (raw.Success && !string.IsNullOrWhiteSpace(raw.Groups[1].Value))
            {
                // For "_ptxn=01ab" the captured "01ab" is prefixed and matched again, giving
                // "txn_01ab"; a captured value already starting with "txn_" keeps the whole
                // parameter match.
                var candidate = raw.Groups[1].Value.StartsWith("txn_", StringComparison.Ordinal)
                    ? raw
                    : Regex.Match("txn_" + raw.Groups[1].Value, @"txn_[a-zA-Z0-9]+");
                match = candidate;
            }
        }

        if (!match.Success)
            return;

        // When the match is the whole parameter, such as "?_ptxn=txn_01ab", its value does not
        // start with "txn_", so the captured group "txn_01ab" is used.
        var id = match.Value.StartsWith("txn_", StringComparison.Ordinal)
            ? match.Value
            : match.Groups[1].Value;
        if (!id.StartsWith("txn_", StringComparison.Ordinal))
            id = "txn_" + id.TrimStart('_');

        Remember(new CheckoutCompletedInfo
        {
            TransactionId = id,
            Status = "active",
            RawJson = uri,
        });
    }

    /// <summary>
    /// Hands the current page URL to the shell, which opens it in the default browser.
    /// </summary>
    private void Browser_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_currentUrl))
            return;

        Process.Start(new ProcessStartInfo
        {
            FileName = _currentUrl,
            UseShellExecute = true,
        });
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // A window closed by the user reports success only if a completion was recorded.
        DialogResult = Completed is not null;
        Close();
    }

    /// <summary>
    /// Appends to checkout-debug.log, which the overlay also writes; I/O and access errors are
    /// swallowed so that logging cannot interrupt checkout.
    /// </summary>
    private static void AppendProbe(string line)
    {
        try
        {
            File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalteTo", "checkout-debug.log"), $"{DateTime.Now:HH:mm:ss}  {line}{Environment.NewLine}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void CloseSoon()
    {
        // Several completion messages can arrive, so the flag keeps this to a single timer.
        if (_closing)
            return;
        _closing = true;
        // The 2.5-second delay leaves the "Payment complete" text on screen before the window
        // closes.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Skips closing if the window was already closed by the user before the tick.
            if (IsLoaded)
            {
                DialogResult = Completed is not null;
                Close();
            }
        };
        timer.Start();
    }

    private static string MaskToken(string token)
    {
        if (string.IsNullOrEmpty(token) || token.Length < 8)
            return "(missing)";
        return token[..5] + "***";
    }

    /// <summary>
    /// Example: "...?env=sandbox&amp;token=test_abc&amp;priceId=pri_1" yields the value "test_abc",
    /// which is replaced with "test_***"; an empty token value returns the URL unchanged.
    /// </summary>
    private static string Sanitize(string url)
    {
        var idx = url.IndexOf("token=", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return url;
        var rest = url[(idx + 6)..];
        var amp = rest.IndexOf('&');
        var val = amp < 0 ? rest : rest[..amp];
        if (val.Length == 0)
            return url;
        return url.Replace(val, "test_***");
    }
}
