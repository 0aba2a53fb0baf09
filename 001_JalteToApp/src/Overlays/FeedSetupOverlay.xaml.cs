/*
 * A WPF overlay that collects credentials for one market-data feed (Alpaca, Tiingo or Tradier),
 * checks them against the provider, and stores them in the shared settings. Open picks the feed
 * from the notice kind, shows only that feed's panels and fills them from settings. The Test &
 * Save click then checks the input and runs the matching test method. That method holds the busy
 * flag and disables the save button while the request runs. Credentials are written, the board
 * feed is optionally switched, settings are saved and Saved is raised only after a successful
 * test.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalteTo.Core.Market;
using JalteTo.Core.Connections;
using JalteTo.Core.Display;
using JalteTo.Core.Settings;

namespace JalteTo.App.Overlays;

/// <summary>Data-feed setup. One feed is configured per kind of notice click
/// (Alpaca, Tiingo or Tradier); testing and saving it can also switch the board to it.</summary>
public partial class FeedSetupOverlay : UserControl
{
    /// <summary>
    /// Stays null until Open is called; the Test &amp; Save handler does nothing while it is null.
    /// </summary>
    private IAppSettings? _settings;
    public FeedSetupOverlay()
    {
        InitializeComponent();
    }

    private HeaderNoticeKind _kind = HeaderNoticeKind.SetupAlpaca;
    /// <summary>
    /// Set by the test methods for the whole request, so repeated clicks on the async-void handler
    /// cannot start a second test or save.
    /// </summary>
    private bool _busy;

    public event Action? Closed;
    public event Action? Saved;

    public HeaderNoticeKind Kind => _kind;

    /// <summary>Configure the overlay for one notice and show it.</summary>
    public void Open(IAppSettings settings, HeaderNoticeKind kind)
    {
        _settings = settings;
        // Any kind other than SetupTiingo or SuggestTradier falls back to Alpaca, so every other
        // notice kind opens the Alpaca form.
        _kind = kind == HeaderNoticeKind.SetupTiingo || kind == HeaderNoticeKind.SuggestTradier
            ? kind : HeaderNoticeKind.SetupAlpaca;
        // Clears the status and busy state left over from an earlier opening, because the same
        // control instance is reused.
        _busy = false;
        StatusText.Text = "";
        StatusText.Foreground = (Brush)FindResource("Brush.Muted");
        SaveButton.IsEnabled = true;

        bool alpaca = _kind == HeaderNoticeKind.SetupAlpaca;
        bool tiingo = _kind == HeaderNoticeKind.SetupTiingo;
        bool tradier = _kind == HeaderNoticeKind.SuggestTradier;
        AlpacaCopy.Visibility = Show(alpaca);
        AlpacaFields.Visibility = Show(alpaca);
        AlpacaLag.Visibility = Show(alpaca);
        TiingoCopy.Visibility = Show(tiingo);
        TiingoFields.Visibility = Show(tiingo);
        TiingoLag.Visibility = Show(tiingo);
        TradierCopy.Visibility = Show(tradier);
        TradierFields.Visibility = Show(tradier);
        TradierLag.Visibility = Show(tradier);

        if (tradier)
        {
            FeedHeader.Title = "Setup Tradier";
            StoreText.Text = "Your token is encrypted and stored only on this PC.";
            UseRealtimeBox.Content = BoardLabel("Tradier", settings);
            // The Tradier form always starts with the board switch checked, whatever the current
            // board feed is.
            UseRealtimeBox.IsChecked = true;
            TradierBox.Password = settings.TradierToken ?? "";
        }
        else if (alpaca)
        {
            FeedHeader.Title = "Setup Alpaca";
            StoreText.Text = "Keys are encrypted and stored only on this PC.";
            UseRealtimeBox.Content = BoardLabel("Alpaca", settings);
            // Checked when Alpaca already drives the board, or when no Alpaca key is stored yet,
            // so a first-time setup switches the board by default.
            UseRealtimeBox.IsChecked = settings.UseAlpacaRealtime ||
                                       string.IsNullOrWhiteSpace(settings.AlpacaApiKey);
            AlpacaKeyBox.Password = settings.AlpacaApiKey ?? "";
            AlpacaSecretBox.Password = settings.AlpacaSecretKey ?? "";
        }
        else
        {
            FeedHeader.Title = "Setup Tiingo";
            StoreText.Text = "Your token is encrypted and stored only on this PC.";
            UseRealtimeBox.Content = BoardLabel("Tiingo", settings);
            UseRealtimeBox.IsChecked = settings.UseTiingoRealtime;
            TiingoBox.Password = settings.TiingoToken ?? "";
        }
        Visibility = Visibility.Visible;
    }

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private static string BoardLabel(string feed, IAppSettings s)
    {
        // Example: with UseTiingoRealtime set, BoardLabel("Alpaca") gives "Use Alpaca for board
        // prices (replaces Tiingo)". With no board feed, or when it is already Alpaca, the suffix
        // is left off.
        string? cur = CurrentBoardFeed(s);
        return cur == null || cur == feed
            ? $"Use {feed} for board prices"
            : $"Use {feed} for board prices (replaces {cur})";
    }

    private static string? CurrentBoardFeed(IAppSettings s)
    {
        // If several flags are set, the first one in this order wins: Alpaca, Tiingo, Tradier,
        // then FMP.
        if (s.UseAlpacaRealtime) return "Alpaca";
        if (s.UseTiingoRealtime) return "Tiingo";
        if (s.UseTradier) return "Tradier";
        return s.UseFmpRealtime ? "FMP" : null;
    }

    private void SiteLink_Click(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute is needed so the URL opens in the default browser, because .NET Core
        // cannot start a URL as a process without it. Handled stops the hyperlink from navigating
        // any further itself.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private async void TestAndSave_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _settings == null) return;

        if (_kind == HeaderNoticeKind.SetupAlpaca)
        {
            string key = AlpacaKeyBox.Password.Trim();
            string secret = AlpacaSecretBox.Password.Trim();
            if (key.Length == 0 || secret.Length == 0)
            {
                ShowResult(false, "Enter both the API key and the secret.");
                return;
            }
            // ConfigureAwait(true) resumes on the UI thread, so the controls and settings below
            // are touched there. On failure the test method has already shown the message, so this
            // just returns without saving.
            if (!await TestAlpacaAsync(key, secret).ConfigureAwait(true)) return;

            _settings.AlpacaApiKey = key;
            _settings.AlpacaSecretKey = secret;
            // When the box is unchecked the key and secret are still stored, but the board feed
            // flags stay as they were.
            if (UseRealtimeBox.IsChecked == true) SetExclusive("alpaca");
        }
        else if (_kind == HeaderNoticeKind.SuggestTradier)
        {
            string token = TradierBox.Password.Trim();
            if (token.Length == 0)
            {
                ShowResult(false, "Enter the Tradier production access token.");
                return;
            }
            if (!await TestTradierAsync(token).ConfigureAwait(true)) return;
            _settings.TradierToken = token;
            if (UseRealtimeBox.IsChecked == true) SetExclusive("tradier");
        }
        else
        {
            string token = TiingoBox.Password.Trim();
            if (token.Length == 0)
            {
                ShowResult(false, "Enter the Tiingo API token.");
                return;
            }
            if (!await TestTiingoAsync(token).ConfigureAwait(true)) return;

            _settings.TiingoToken = token;
            if (UseRealtimeBox.IsChecked == true) SetExclusive("tiingo");
        }
        // Reached only after the selected feed's test succeeded; the other paths return earlier
        // without saving.
        _settings.Save();
        Saved?.Invoke();
    }

    private async Task<bool> TestAlpacaAsync(string key, string secret)
    {
        // The busy flag and the disabled button are set before the first await, and the finally
        // block restores them even when the test fails or throws.
        _busy = true;
        SaveButton.IsEnabled = false;
        StatusText.Foreground = (Brush)FindResource("Brush.Muted");
        StatusText.Text = "Testing Alpaca IEX…";
        try
        {
            // A fresh client with a 15-second limit is made for each test and disposed when the
            // method exits.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var result = await new AlpacaQuoteClient(http).TestAsync(key, secret).ConfigureAwait(true);
            ShowResult(result.Success, result.Message);
            return result.Success;
        }
        catch (HttpRequestException)
        {
            ShowResult(false, "Could not reach Alpaca.");
            return false;
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private async Task<bool> TestTiingoAsync(string token)
    {
        _busy = true;
        SaveButton.IsEnabled = false;
        StatusText.Foreground = (Brush)FindResource("Brush.Muted");
        StatusText.Text = "Testing Tiingo IEX…";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var result = await new TiingoQuoteClient(http).TestAsync(token).ConfigureAwait(true);
            ShowResult(result.Success, result.Message);
            return result.Success;
        }
        catch (HttpRequestException)
        {
            ShowResult(false, "Could not reach Tiingo.");
            return false;
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private async Task<bool> TestTradierAsync(string token)
    {
        _busy = true;
        SaveButton.IsEnabled = false;
        StatusText.Foreground = (Brush)FindResource("Brush.Muted");
        StatusText.Text = "Testing Tradier…";
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var result = await new TradierConnectionTester(http).TestAsync(token).ConfigureAwait(true);
            // On a failure whose message contains "rejected" (case-insensitive), a hint about the
            // Production token is appended. Example: "Token rejected." becomes "Token rejected.
            // Use the Production token, not Sandbox."
            string message = result.Success || !result.Message.Contains("rejected", StringComparison.OrdinalIgnoreCase)
                ? result.Message
                : result.Message + " Use the Production token, not Sandbox.";
            ShowResult(result.Success, message);
            return result.Success;
        }
        catch (HttpRequestException)
        {
            ShowResult(false, "Could not reach Tradier.");
            return false;
        }
        finally
        {
            _busy = false;
            SaveButton.IsEnabled = true;
        }
    }

    private void ShowResult(bool ok, string message)
    {
        StatusText.Text = message;
        // Green or red brush by outcome, replacing the muted brush set while the test runs.
        StatusText.Foreground = (Brush)FindResource(ok ? "Brush.Success" : "Brush.Danger");
    }

    /// <summary>Enable one data feed exclusively in settings; the caller saves.</summary>
    private void SetExclusive(string feed)
    {
        // Leaves exactly one flag true when the key matches "alpaca", "tiingo", "tradier" or "fmp"
        // (lowercase, exact match). Any other string turns all four off.
        if (_settings == null) return;
        _settings.UseAlpacaRealtime = feed == "alpaca";
        _settings.UseTiingoRealtime = feed == "tiingo";
        _settings.UseTradier = feed == "tradier";
        _settings.UseFmpRealtime = feed == "fmp";
    }

    /// <summary>
    /// Only raises Closed; hiding the overlay is left to whoever handles the event.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();
}
