using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using JalteTo.Core.Connections;
using JalteTo.Core.Display;
using JalteTo.Core.Paddle;
using JalteTo.Core.Settings;
using MessageBox = System.Windows.MessageBox;

namespace JalteTo.App;

/// <summary>
/// JalteTo app root: composition of shared services plus device-level preferences.
/// </summary>
public partial class App : Application
{
    // Held for the whole process lifetime; released automatically on exit.
    private static System.Threading.Mutex? _singleInstance;

    /// <summary>Device preferences for this user.</summary>
    public IAppSettings AppSettings { get; private set; } = null!;

    /// <summary>Purchase configuration loaded from the install folder.</summary>
    public PaddleOptions Paddle { get; private set; } = null!;

    /// <summary>The one shared HTTP client (connection testers, license and community calls).</summary>
    public HttpClient Http { get; private set; } = null!;

    public FmpConnectionTester Fmp { get; private set; } = null!;
    public TradierConnectionTester Tradier { get; private set; } = null!;
    /// <summary>The local callback listener for the Paddle checkout (null until first
    /// use).</summary>
    public CheckoutLocalServer? CheckoutServer { get; private set; }
    /// <summary>Paddle entitlement client, created at startup against the license endpoint.</summary>
    public EntitlementClient? Entitlements { get; private set; }
    /// <summary>License server session, created at startup against the license endpoint.</summary>
    public LicenseSession? LicenseSession { get; private set; }
    /// <summary>Community-events client; uses the license session for the customer key.</summary>
    public CommunityClient? Community { get; private set; }

    /// <summary>
    /// Hides the base Current so callers reach App members without casting.
    /// </summary>
    public static new App Current => (App)System.Windows.Application.Current;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Velopack's install/update hooks run first (they may exit the process).
        Velopack.VelopackApp.Build().Run();
        // Only one JalteTo may run at a time: a second launch hands over to the
        // running instance and exits.
        if (!SingleInstance.TryClaim(out _singleInstance))
        {
            SingleInstance.ActivateExisting();
            // Clearing StartupUri keeps WPF from creating the main window for this second copy
            // once OnStartup returns.
            StartupUri = null;
            Shutdown();
            return;
        }

        DispatcherUnhandledException += OnUnhandledUiException;
        // This 15-second timeout applies to every request from all the clients that share this
        // instance.
        Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        // User settings are stored per version; after an update the previous values are
        // carried forward once. A corrupt or incompatible store is ignored so the app still starts.
        try
        {
            var d = JalteTo.App.Properties.Settings.Default;
            if (d.SettingsUpgradeRequired)
            {
                d.Upgrade();
                // Saving the cleared flag makes later launches of this version skip the upgrade.
                d.SettingsUpgradeRequired = false;
                // One-time: an old default of 500 for the setup list becomes 2000.
                if (d.SetupListMax == 500) d.SetupListMax = 2000;
                d.Save();
            }
        }
        catch (System.Configuration.ConfigurationException) { /* corrupt/incompatible store — re-defaults on next save */ }

        AppSettings = new JalteTo.App.Services.UserSettings();
        // Demo mode does not carry over between launches.
        if (AppSettings.DemoMode)
        {
            AppSettings.DemoMode = false;
            // Saved immediately so demo mode stays off even if startup fails later.
            AppSettings.Save();
        }

        JalteTo.App.Services.HorizonDefaults.Migrate(AppSettings);

        try
        {
            Paddle = PaddleConfigLoader.Load(AppContext.BaseDirectory);
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "Paddle configuration",
                MessageBoxButton.OK, MessageBoxImage.Error);
            // Exits with code -1 before any connection or license service is created.
            StartupUri = null;
            Shutdown(-1);
            return;
        }

        Fmp = new FmpConnectionTester(Http);
        Tradier = new TradierConnectionTester(Http);

        // The entitlement, session and community clients all use this one endpoint and the shared
        // HttpClient.
        var licUrl = LicenseEndpoint.Resolve();
        Entitlements = new EntitlementClient(Http, licUrl);
        LicenseSession = new LicenseSession(new LicenseSessionClient(Http, licUrl));
        // This is created after LicenseSession because it takes the session as a dependency.
        Community = new CommunityClient(Http, licUrl, LicenseSession);

        // WPF creates the main window from StartupUri only after OnStartup returns, so the theme
        // values applied below are in place before it loads.
        base.OnStartup(e);

        // Put back the settings copy a reinstall would otherwise discard.
        var dataRoot = DataFolder.Resolve(AppSettings);
        // This runs before the theme setters read AppSettings, so restored values take effect on
        // this launch.
        RestoreSettingsCopyIfFresh(dataRoot);

        // Make sure a default appearance exists; a failed write never blocks startup.
        try { JalteTo.Core.Display.AppearanceSession.EnsureDefault(dataRoot, AppSettings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }

        DashboardTheme.SetPriceChangeWeight(AppSettings.PriceChangeWeight);
        DashboardTheme.SetPriceChangeHeight(AppSettings.PriceChangeHeight);
        DashboardTheme.SetTickerHeight(AppSettings.TickerHeight);
        DashboardTheme.SetEmptyChipColors(AppSettings.EmptyChipFill, AppSettings.EmptyChipText);
        DashboardTheme.SetSectionColors(AppSettings.SectionStocksText, AppSettings.SectionCryptoText);
        PriceHighlights.Current = PriceHighlights.Decode(AppSettings.PriceHighlightColors);
        JalteTo.Core.Display.DiscussionTags.Apply(AppSettings.DiscussionTagColors);
        // Load the card palette from the data folder.
        try
        {
            JalteTo.Core.Display.CardPalette.Current =
                JalteTo.Core.Display.CardPalette.Load(dataRoot);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Fall back to the default palette rather than refusing to start.
            JalteTo.Core.Display.CardPalette.Current = new JalteTo.Core.Display.CardPalette();
        }
        DashboardTheme.SetIconColors(AppSettings.WidgetIconColors);
        DashboardTheme.Apply(AppSettings.DashboardBackground, AppSettings.TickerCardBackground, AppSettings.DarkCardText,
            AppSettings.CardSideGap, AppSettings.CardRowGap, AppSettings.BoldTickerName, AppSettings.BoldDailyChange,
            AppSettings.BoldColumnTitles, AppSettings.ShowHoverTooltips, AppSettings.DashboardLayout);
        DialogPalette.Apply(AppSettings.DialogTheme);
    }

    /// <summary>Restores the companion settings copy when no appearance template is selected.
    /// A missing copy is simply ignored.</summary>
    private void RestoreSettingsCopyIfFresh(string dataRoot)
    {
        // A saved appearance is authoritative; restoring over it would undo the switch.
        if (!string.IsNullOrWhiteSpace(AppSettings.AppearanceTemplateName))
            return;

        var snap = JalteTo.Core.Settings.SettingsSnapshot.ReadCopy(dataRoot);
        // No copy means nothing is applied and nothing is saved.
        if (snap == null) return;
        JalteTo.Core.Settings.SettingsSnapshot.Apply(AppSettings, snap);
        AppSettings.Save();
    }

    /// <summary>Ensures the local callback listener exists and is up. Called by the
    /// first feature that needs it; a listener that is already up is reused.</summary>
    public void EnsureCheckoutServer()
    {
        // Only a listener that is still listening is reused; a stopped one is replaced.
        if (CheckoutServer is { IsListening: true }) return;
        // The old listener is disposed before its replacement starts.
        CheckoutServer?.Dispose();
        var assets = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets");
        CheckoutServer = new CheckoutLocalServer(assets, Paddle);
        CheckoutServer.Start();
    }

    private void OnUnhandledUiException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Log every UI-thread exception and keep the app alive. Cancellation is a user
        // action, not a failure, so it is handled without a prompt.
        try
        {
            // This path has to stay in step with the folder named in the warning text below.
            var logRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JalteTo");
            Directory.CreateDirectory(logRoot);
            File.AppendAllText(
                Path.Combine(logRoot, "errors.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {e.Exception}{Environment.NewLine}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logging must never take the crash handler down.
        }

        // This check runs after logging, so cancellations are still written to the log but never
        // shown to the user.
        if (e.Exception is OperationCanceledException)
        {
            e.Handled = true;
            return;
        }

        MessageBox.Show(
            "Something went wrong, but JalteTo kept running.\n\n" + e.Exception.Message +
            "\n\nDetails were saved to %LOCALAPPDATA%\\JalteTo\\errors.log.",
            "JalteTo", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled is what keeps the app running; without it WPF ends the
        // process.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        CheckoutServer?.Dispose();
        LicenseSession?.Dispose();
        // LicenseApi is set when the app is constructed, so it needs no null check here, unlike
        // the services created in OnStartup.
        LicenseApi.Dispose();
        base.OnExit(e);
    }

    // Not started here; the launcher is disposed on exit.
    public LicenseApiLauncher LicenseApi { get; } = new LicenseApiLauncher();
}
