/*
 * Runs the app's main window. The constructor only subscribes panel and dashboard events, and
 * Window_Loaded then drives a gate: license lookup, then disclaimer, then wizard or subscribe
 * step, then a licensed session, before RevealDashboard shows the board. Most overlays follow one
 * pattern: show DimLayer and OverlayHost, make the dashboard ignore input and hide competing
 * panels, then undo those three steps on close. License session state changes unlock, lock and
 * retitle the window, and the seat is released at most once, either before an update or on the
 * first close. After reveal, timers poll for updates, announcements and the shared library, and
 * each timer is created once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using JalteTo.App.Connectivity;
using JalteTo.App.Dashboard;
using JalteTo.App.Overlays;
using JalteTo.App.Services;
using JalteTo.Core.Commentary;
using JalteTo.Core.Community;
using JalteTo.Core.Crypto;
using JalteTo.Core.Display;
using JalteTo.Core.License;
using JalteTo.Core.Market;
using JalteTo.Core.Plans;
using JalteTo.Core.Support;
using JalteTo.Core.Swing;
using JalteTo.Core.Trades;
using JalteTo.Core.Settings;
using JalteTo.Core.Wizard;

namespace JalteTo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Becomes true once an entitlement lookup finishes with either a record or a definite
    /// no-subscription answer. While it is false, a gate result of None is turned into the
    /// Subscribe step, so startup can't reach the dashboard without a lookup having run.
    /// RunStartupAsync sets it back to false on every run.
    /// </summary>
    private bool _paddleChecked;
    /// <summary>
    /// Title captured after the optional dev-server suffix. OnLicenseStateChanged rebuilds the
    /// title from this value to add or drop the grace-period text, instead of appending to whatever
    /// Title currently holds.
    /// </summary>
    private readonly string _baseTitle;
    /// <summary>
    /// True between ShowDashboardUnlocked starting the session and the next state change. An Active
    /// or Grace state then reveals the dashboard and Locked clears it. OnLicenseRetry also reads it
    /// to decide between a session retry and a full startup rerun.
    /// </summary>
    private bool _awaitingSession;
    /// <summary>
    /// Set by LockForLicense and cleared by the next Active or Grace state, which then reveals the
    /// dashboard again. LockForLicense also reads it, together with the card's visibility, to tell
    /// a repeated lock from a first one.
    /// </summary>
    private bool _licenseLocked;
    /// <summary>
    /// Makes the seat release happen at most once across PrepareForUpdateAsync and
    /// OnClosingReleaseSeat. Both set it before awaiting the release, so whichever path runs second
    /// returns early.
    /// </summary>
    private bool _seatReleased;
    /// <summary>
    /// Plan ticker cap from the last Active or Grace state. A value of 0 means none has been seen
    /// yet, so the first cap never counts as a change. Example: 0 then 25 stores 25 without a
    /// reload; 25 then 50 reloads a visible board.
    /// </summary>
    private int _sessionTickerLimit;
    /// <summary>
    /// Re-entry guard for RecordDisclaimerAsync, which a later Active state can start again while
    /// an earlier request is still in flight.
    /// </summary>
    private bool _recordingDisclaimer;
    /// <summary>
    /// One-shot request, set when the wizard finishes with builds requested. RevealDashboard
    /// consumes it and starts the background prepare once the board is showing.
    /// </summary>
    private bool _prepareOnReveal;
    /// <summary>
    /// Share library cached for _libraryRoot. Library() reloads it whenever the dashboard's data
    /// root no longer matches.
    /// </summary>
    private ShareLibrary? _library;
    private DispatcherTimer? _libraryTimer;
    /// <summary>
    /// Re-entry guard, so a timer tick and a greeting refresh can't run two PollLibraryAsync calls
    /// over each other.
    /// </summary>
    private bool _libraryPolling;
    private string? _libraryRoot;
    /// <summary>
    /// Settings tab header to return to after the library browser closes. It is set only when
    /// Settings opened the library; CloseLibrary reopens Settings on that tab and clears it.
    /// </summary>
    private string? _settingsTabAfterLibrary;
    private DispatcherTimer? _updateTimer;
    /// <summary>
    /// Announcement inbox cached for _inboxRoot and rebuilt by Inbox() when the data root changes.
    /// </summary>
    private AnnouncementInbox? _inbox;
    /// <summary>
    /// The open announcements window, or null once it has closed. OpenNews reuses it while it is
    /// loaded rather than opening a second one.
    /// </summary>
    private AnnouncementsWindow? _newsWindow;
    private DispatcherTimer? _newsTimer;
    /// <summary>
    /// Data root the cached inbox was loaded for. The first Inbox() call loads anyway, because
    /// _inbox is still null at that point.
    /// </summary>
    private string _inboxRoot = "";

    /// <summary>
    /// Only wires events and delegates here. No network, license or timer work starts until
    /// Window_Loaded runs.
    /// </summary>
    public MainWindow()
    {
        // Must come first: the named panels used by every subscription below are created by it.
        InitializeComponent();

        // Persist where this window lived between sessions.
        JalteTo.App.Services.WindowPlaces.Remember(this, "main", persistSize: true);

        // The dev-server suffix goes into the title before _baseTitle is taken, so it survives the
        // title rebuilds made on license state changes.
        if (LicenseEndpoint.IsDevOverride)
        {
            Title = $"{Title} [dev license server: {LicenseEndpoint.Resolve()}]";
        }

        _baseTitle = Title;
        // These three handlers are registered before OnClosingReleaseSeat, so they run first on
        // every Closing. That includes the second Closing raised when the seat release calls Close
        // again.
        Closing += (_, _) => Dashboard.FlushSetupSession();     // before the radar stops writing
        Closing += (_, _) => Dashboard.StopLiveCommentary();   // stop streaming
        Closing += (_, _) => Dashboard.Discussion.SaveCache(); // stash messages for the next launch

        // Discussion reads the two lambdas when it needs them, so it sees the board's tickers and
        // data root as they are at that moment, not as they were at construction.
        Dashboard.Discussion.Attach(
            App.Current.Community,
            () => Dashboard.AllBoardTickers,
            () => Dashboard.DataRoot);   // live feed + persistent message history

        Disclaimer.Agreed += OnDisclaimerAgreed;
        Disclaimer.ExitRequested += () => Close();
        Wizard.Finished += () =>
        {
            // Cleared first so that a request left over from an earlier wizard run can't carry
            // into this reveal.
            _prepareOnReveal = false;
            if (Wizard.BuildsRequested)
            {
                // Fill the History tab behind the swapping spinner. RevealDashboard starts them once
                // the board is loaded, since the seat may still be starting here.
                _prepareOnReveal = true;
            }
            ShowDashboardUnlocked();
        };
        // Checkout and the two test resets come from the wizard itself; they are handled by the
        // methods of the same purpose further down.
        Wizard.OpenCheckout += OpenCheckout;
        Wizard.ResetSubscription += ResetSubscriptionForTest;
        Wizard.ResetDisclaimer += ResetDisclaimerForTest;
        Dashboard.UpgradeFromDemo += OpenSubscribeStep;
        Dashboard.OpenSettings += OpenSettings;
        Dashboard.OpenTrades += OpenTrades;
        Dashboard.OpenReports += OpenReports;
        ReportsPanel.Closed += CloseReports;
        // A null or empty id stands for the header and opens the convergence page. Otherwise
        // Manage setups opens and the given setup is selected in it. Reports closes first so the
        // two overlays never share the host.
        ReportsPanel.OpenTuning += id =>
        {
            // Tweak → straight into tuning: by setup, or (header) the convergence page.
            CloseReports();
            if (string.IsNullOrEmpty(id)) OpenManageConvergence(); else
            { OpenManageSetups(); SetupsPanel.SelectSetup(id); }
        };
        // Community, about, promote and feed setup all open as dimmed overlays. Each has a
        // matching close handler that restores the dashboard.
        Dashboard.OpenCommunity += OpenCommunity;
        CommunityPanel.Closed += CloseCommunity;
        Dashboard.OpenAbout += () => OpenAbout("about");
        Dashboard.OpenPromote += () => { OpenCommunity(); CommunityPanel.ExpandPromote(); };
        Dashboard.OpenFeedSetup += OpenFeedSetup;
        FeedSetupPanel.Closed += CloseFeedSetup;
        FeedSetupPanel.Saved += OnFeedSetupSaved;
        SettingsPanel.TestHeaderNotice += kind => Dashboard.TestHeaderNotice(kind);
        SettingsPanel.SimulateDemoSetups += () => Dashboard.SimulateDemoSetups();
        SetupsPanel.LabInputs = Dashboard.SetupLabInputs;   // live plan + reversal for the builder
        SettingsPanel.OpenLiveCommentary += () => Dashboard.OpenLiveCommentary();
        SettingsPanel.GetTestPlan = Dashboard.GetTestPlan;
        SettingsPanel.SetTestPlan = Dashboard.SetTestPlan;
        SettingsPanel.GoLiveTestRequested += Dashboard.ShowGoLiveTest;
        // SelectionChanged bubbles up from lists and combo boxes inside the tabs. Only changes
        // raised by the tab control itself, and only when the creator studio tab is now selected,
        // are handled.
        SettingsPanel.Tabs.SelectionChanged += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, SettingsPanel.Tabs) ||
                !SettingsPanel.CreatorStudioTab.IsSelected)
                return;
            // When the studio can't open as its own view, a panel is built for the tab instead.
            // Its close callback closes Settings.
            if (!Dashboard.CanOpenCreatorStudio)
            {
                SettingsPanel.CreatorStudioHost.Content =
                    Dashboard.CreateCreatorStudioPanel(CloseSettings);
                return;
            }
            // Falls back to the play-by-play tab when the change removed no tab, as on a first
            // selection.
            var previous = e.RemovedItems.OfType<TabItem>().FirstOrDefault()
                ?? SettingsPanel.PlayByPlayTab;
            // Deferred through the dispatcher so that the selection change now being raised
            // completes before the previous tab is selected again and the studio opens from the
            // dashboard.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                SettingsPanel.Tabs.SelectedItem = previous;
                Dashboard.OpenCreatorStudio();
            }));
        };
        SettingsPanel.SimulateDemoDiscussion += () => Dashboard.SimulateDemoDiscussion();
        SettingsPanel.SimulateDemoConvergence += () => Dashboard.SimulateDemoConvergence();
        SettingsPanel.SimulateDemoSwings += () => Dashboard.SimulateDemoSwings();
        SettingsPanel.ClearDemo += () => Dashboard.ClearDemo();
        SettingsPanel.TourOpenChanged += on => Dashboard.SetTourOpen(on);
        AboutPanel.Closed += CloseAbout;
        AboutPanel.OpenMessages += () => { CloseAbout(); OpenNews(); };
        Dashboard.OpenNews += id => OpenNews(id);
        AboutPanel.VersionChecked += ApplyVersionState;
        AboutPanel.PrepareForUpdate = PrepareForUpdateAsync;
        CommunityPanel.OpenLibrary += () => OpenLibrary("setup");
        // CloseLibrary doesn't show these manage panels again, so closing the browser returns
        // straight to the dashboard.
        SetupsPanel.OpenLibrary += () =>
        {
            // The browser takes the whole window above Library even if Manage setups is open.
            SetupsPanel.Visibility = Visibility.Hidden;
            ConvergencePanel.Visibility = Visibility.Hidden;
            SwingsManagePanel.Visibility = Visibility.Hidden;
            OpenLibrary("setup");
        };
        LibraryPanel.Closed += CloseLibrary;
        // Before any library has been loaded, _library is null and the badge shows 0.
        LibraryPanel.LibraryChanged += () => Dashboard.ShowLibraryNew(_library?.NewCount ?? 0);
        LibraryPanel.ImportCube = Dashboard.AddSharedCube;
        // The import kind isn't used; the color scheme refresh and the setups reload both run for
        // every import.
        LibraryPanel.Imported += kind =>
        {
            Dashboard.RefreshFrom(App.Current.AppSettings);   // picks up the new color scheme
            Dashboard.ReloadSetupsUi();                        // thresholds reload with Manage setups
        };
        // Chat and direct messages open as overlays; MailPanel receives the client and username
        // raised by the discussion feed.
        Dashboard.OpenTickerChat += OpenTickerChat;
        TickerChatPanel.Closed += CloseTickerChat;
        Dashboard.Discussion.OpenMessages += (client, user) => OpenMail(client, user);
        MailPanel.Closed += CloseMail;
        Dashboard.OpenTrade += OpenTradeFromCard;
        // A setup's price and target are passed as hints; OpenTradePrompt decides how they combine
        // with the card's own values.
        Dashboard.OpenTradeForSetup += (ticker, price, target) => OpenTradePrompt(ticker, priceHint: price, targetHint: target);
        Dashboard.ManageWatchlists += OpenManageWatchlists;
        Dashboard.EditWatchlistItem += OpenWatchlistItem;
        Dashboard.ManageSetups += OpenManageSetups;
        Dashboard.ManageConvergence += OpenManageConvergence;
        Dashboard.ManageTickers += OpenManageTickers;
        SettingsPanel.HeaderPreview += style => Dashboard.PreviewHeaderStyle(style);
        SettingsPanel.SetupPreview += style => Dashboard.PreviewSetupStyle(style);
        SettingsPanel.PriceHighlightPreview += () => Dashboard.RepaintPriceHighlights();
        SettingsPanel.DiscussionTagPreview += () => Dashboard.Discussion.Repaint();
        SettingsPanel.PrepareCompleted += () => Dashboard.RefreshFrom(App.Current.AppSettings);
        Dashboard.OpenSettingsTab += tab =>
        {
            OpenSettings();
            SettingsPanel.ShowTab(tab);
        };
        TickersPanel.Closed += CloseManageTickers;
        // Writes in this order: watchlists, then crypto settings, then board edits, and closes
        // only after all succeed. An IO or access error shows a message and leaves the overlay
        // open with its edits for another try. Files written before the failure stay written.
        TickersPanel.Saved += edits =>
        {
            try
            {
                if (TickersPanel.ListsChanged) Dashboard.SaveLists();
                // Crypto settings are skipped when there is no data root to write into; the board
                // edits below are still saved.
                if (TickersPanel.CryptoChanged && TickersPanel.CryptoDraft is { } cdraft &&
                    !string.IsNullOrWhiteSpace(Dashboard.DataRoot))
                {
                    // Loads, changes two fields and saves, so the other fields in the crypto file
                    // keep their stored values.
                    var cs = CryptoSettings.Load(Dashboard.DataRoot);
                    cs.Coins = cdraft.NormalizedCoins().ToList();
                    cs.Enabled = cdraft.Enabled;
                    cs.Save(Dashboard.DataRoot);
                }
                Dashboard.SaveBoardEdits(edits);
                CloseManageTickers();
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                MessageBox.Show($"Could not save board_tickers.json / crypto.json: {ex.Message}",
                    "Board Tickers");
            }
        };
        // Both watchlist overlays share one save path and one close path.
        WatchlistsPanel.Saved += SaveWatchlists;
        WatchlistsPanel.Closed += CloseWatchlistOverlays;
        WatchlistItemPanel.Saved += SaveWatchlists;
        WatchlistItemPanel.Closed += CloseWatchlistOverlays;
        SetupsPanel.Saved += SaveSetups;
        // Applied saves and reloads like Saved but leaves the overlay open.
        SetupsPanel.Applied += () => { Dashboard.SaveSetups(); Dashboard.ReloadSetupsUi(); };
        ConvergencePanel.Saved += book => { Dashboard.SaveConvergence(book); CloseConvergenceOverlay(); };
        ConvergencePanel.Closed += CloseConvergenceOverlay;
        ConvergencePanel.Applied += book => Dashboard.SaveConvergence(book);   // apply live — stay open
        ConvergencePanel.SwitchToSwing += () => { CloseConvergenceOverlay(); OpenManageSwings(); };
        Dashboard.ManageSwings += OpenManageSwings;
        Dashboard.SwingAddPosition += OpenSwingAddPosition;
        SwingsManagePanel.Saved += book => { Dashboard.SaveSwings(book); CloseSwingsOverlay(); };
        SwingsManagePanel.Applied += book => Dashboard.SaveSwings(book);  // running options refresh in place
        SwingsManagePanel.Closed += CloseSwingsOverlay;
        SwingsManagePanel.SwitchToDay += () => { CloseSwingsOverlay(); OpenManageConvergence(); };
        SetupsPanel.Closed += CloseSetupsOverlay;
        SetupsPanel.LockChanged += () => Dashboard.SaveSetups();
        // Add trade rides over Trades; closing returns to the Trades page.
        TradesPanel.Closed += CloseTrades;
        // Card-state snapshots can open from either the Trades list or the add prompt; both show
        // over the current panel.
        TradesPanel.ViewState += ShowCardState;
        TradesPanel.Changed += SavePositions;
        TradePrompt.Closed += CloseTradePrompt;
        TradePrompt.Submitted += OnTradeSubmitted;
        TradePrompt.ViewState += ShowCardState;
        CardStateView.Closed += CloseCardState;
        SettingsPanel.Closed += CloseSettings;
        // Settings closes so the library can take the host. The tab it returns to is Thresholds
        // for the thresholds kind and Color Schemes for any other kind.
        SettingsPanel.OpenLibrary += kind =>
        {
            CloseSettings();
            _settingsTabAfterLibrary = kind == "thresholds" ? "Thresholds" : "Color Schemes";
            OpenLibrary(kind);
        };
        // Saving crypto settings from Settings reloads the dashboard's crypto data straight away.
        SettingsPanel.CryptoSaved += () => Dashboard.ReloadCrypto();
        SettingsPanel.Saved += () =>
        {
            // New key takes effect without restart; timer stops if keys removed.
            Dashboard.RestartPriceTimer(App.Current.AppSettings, App.Current.Http);
            Dashboard.ReloadSetupStyle();
            Dashboard.RefreshKeysChip(App.Current.AppSettings);
            Dashboard.RefreshHeaderNotices();
        };
        // Fire and forget: the billing window opens once the portal links have been fetched, or
        // have failed.
        SettingsPanel.ManageSubscription += () => { CloseSettings(); _ = OpenBillingAsync(); };
        SettingsPanel.ResetDisclaimer += () =>
        {
            CloseSettings();
            ResetDisclaimerForTest();
        };
        SettingsPanel.ResetSubscription += () =>
        {
            CloseSettings();
            ResetSubscriptionForTest();
        };
        // The license card's four actions: retry, ask for a reset code, submit the code, and view
        // plans.
        LicenseCheck.RetryRequested += OnLicenseRetry;
        LicenseCheck.ResetRequested += OnLicenseResetRequested;
        LicenseCheck.CodeSubmitted += OnLicenseCodeSubmitted;
        LicenseCheck.ViewPlansRequested += OpenLicensePlans;
        // Registered after the save handlers above, so they have already run before this handler
        // can cancel the close.
        Closing += OnClosingReleaseSeat;
        // The session is null when the license server isn't configured. In that case no state
        // changes arrive, and ShowDashboardUnlocked stops on a not-configured notice.
        if (App.Current.LicenseSession is { } licenseSession)
        {
            licenseSession.StateChanged += OnLicenseStateChanged;
            // A delegate, so the session reads the dashboard's current uncapped ticker count
            // whenever it asks.
            licenseSession.TickerCount = () => Dashboard.UncappedTickerCount;
        }
        // Both completion and close put the wizard back on screen; only completion passes the
        // result on to it.
        Checkout.CheckoutCompleted += info =>
        {
            Checkout.Visibility = Visibility.Hidden;
            Wizard.Visibility = Visibility.Visible;
            Wizard.NotifyCheckoutCompleted(info);
        };
        Checkout.Closed += () =>
        {
            Checkout.Visibility = Visibility.Hidden;
            Wizard.Visibility = Visibility.Visible;
        };
    }

    /// <summary>
    /// Loaded runs startup once. Because this is an async void handler, an exception out of
    /// RunStartupAsync is raised on the dispatcher rather than returned to a caller.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e) =>
        await RunStartupAsync();

    /// <summary>Panels stay hidden on dim layer until unlock or the user closes them.</summary>
    private async Task RunStartupAsync()
    {
        var settings = App.Current.AppSettings;
        // Hidden here and shown again only by RevealDashboard.
        Dashboard.Visibility = Visibility.Hidden;                  // unlock only after licensing
        // Cleared on each run, including retries, so every pass needs a fresh lookup before the
        // gate can return None and skip the Subscribe step.
        _paddleChecked = false;

        ShowLicenseChecking("Checking license…");
        // With interactive set, false means the license card is showing an error with a retry
        // button. Startup stops here until OnLicenseRetry runs it again.
        if (await RefreshEntitlementAsync(interactive: true))
        {
            ContinueAfterLicenseCheck();
        }
    }

    /// <summary>
    /// Chooses the first gate overlay after the license lookup. Example: with no saved ids,
    /// RefreshEntitlementAsync returns true without any lookup, so _paddleChecked stays false. A
    /// None from the gate then becomes Subscribe, and the wizard opens instead of the dashboard.
    /// </summary>
    private void ContinueAfterLicenseCheck()
    {
        LicenseCheck.Visibility = Visibility.Hidden;
        var settings = App.Current.AppSettings;
        var startup = WizardGate.StartupOverlay(settings);
        if (startup == OverlayKind.None && !_paddleChecked)
        {
            startup = OverlayKind.Subscribe;
        }

        if (startup == OverlayKind.None)
        {
            ShowDashboardUnlocked();
            return;
        }

        // ShowDimmed hides the data panels but not the gate panels, so the branch below sets the
        // disclaimer and the wizard explicitly.
        ShowDimmed();
        LicenseCheck.Visibility = Visibility.Hidden;
        if (startup == OverlayKind.Disclaimer)
        {
            // New install or new acknowledgment version: read first, then wizard.
            Disclaimer.ResetForDisplay();
            Disclaimer.Visibility = Visibility.Visible;
            Wizard.Visibility = Visibility.Hidden;
        }
        else
        {
            Disclaimer.Visibility = Visibility.Hidden;
            Wizard.Visibility = Visibility.Visible;
            // The wizard starts at the chosen overlay kind, for example Subscribe when it was
            // forced above.
            Wizard.Start(settings, startup, App.Current.Fmp, App.Current.Tradier);
        }
    }

    private void ShowLicenseChecking(string message)
    {
        // ShowDimmed runs first; the gate panels it leaves alone are then hidden, so the license
        // card is the only panel on the dim layer.
        ShowDimmed();
        Disclaimer.Visibility = Visibility.Hidden;
        Wizard.Visibility = Visibility.Hidden;
        Checkout.Visibility = Visibility.Hidden;
        SettingsPanel.Visibility = Visibility.Hidden;
        LicenseCheck.Visibility = Visibility.Visible;
        // The retry button is hidden here. Callers that hit an error set the status again with
        // retry shown.
        LicenseCheck.SetStatus(message, showRetry: false);
    }

    /// <summary>
    /// The License Server Not Connected card doubles as the status board during startup:
    /// webserver bring-up progress, then connected. Callable from Paddle / the bring-up
    /// threads; the window stays hidden until the session factory fires, so the card is
    /// always the thing showing while this is the only thing that writes it.
    /// </summary>
    private void ReportLicenseStatus(string message, bool showRetry = false)
    {
        // Called from bring-up progress callbacks that can run off the UI thread. BeginInvoke
        // queues the update without waiting for it, and queued calls run in the order they were
        // posted.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() =>
                LicenseCheck.SetStatus(message, showRetry));
            return;
        }
        LicenseCheck.SetStatus(message, showRetry);
    }

    /// <summary>
    /// Saves acceptance and the skip choice, then stamps the acknowledgment file with the current
    /// disclaimer version for RecordDisclaimerAsync to read. It then applies the same Subscribe
    /// promotion as startup before starting the wizard or unlocking.
    /// </summary>
    private void OnDisclaimerAgreed()
    {
        var settings = App.Current.AppSettings;
        settings.DisclaimerAccepted = true;
        settings.SkipDisclaimer = Disclaimer.SkipRequested;
        settings.Save();
        DisclaimerAckFile.Accepted("2026-10-02b");
        Disclaimer.Visibility = Visibility.Hidden;
        // The gate answers again from the saved settings, now that the disclaimer is accepted.
        var next = WizardGate.ContinueAfterDisclaimer(settings);
        if (next == OverlayKind.None && !_paddleChecked)
        {
            next = OverlayKind.Subscribe;
        }
        if (next == OverlayKind.None)
        {
            ShowDashboardUnlocked();
            return;
        }
        ShowDimmed();
        Wizard.Visibility = Visibility.Visible;
        Wizard.Start(settings, next, App.Current.Fmp, App.Current.Tradier);
    }

    /// <summary>
    /// Async void because it handles a wizard event. It resolves the plan to a price id and runs
    /// the modal checkout dialog. On completion it refreshes entitlements without the interactive
    /// card, so the wizard shows progress rather than the license card.
    /// </summary>
    private async void OpenCheckout(string plan)
    {
        var paddle = App.Current.Paddle;
        // Without a token no checkout can run, so only an information box is shown.
        if (!paddle.HasToken)
        {
            MessageBox.Show(
                "Checkout isn't set up in this copy of JalteTo. Please download "
                    + "the latest version from trading-app.example.",
                "JalteTo",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // `plan` is a logical name (creator/trader/super) or a raw pri_ for trusted overrides.
        var priceId = plan.StartsWith("pri_", StringComparison.Ordinal)
            ? plan
            : paddle.PriceIdFor(plan);
        // A blank price id covers a logical plan name that has no configured price.
        if (string.IsNullOrWhiteSpace(priceId))
        {
            MessageBox.Show(
                "That plan isn't available right now. Please try another plan or check back soon.",
                "JalteTo", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The dialog is modal and owned by this window; Completed is read only when the dialog
        // reports true.
        var dialog = new PaddleCheckoutDialog(paddle, priceId) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Completed != null)
        {
            // Show progress immediately: the wizard's scan stack is still loading in background.
            Wizard.NotifyCheckoutCompleted(dialog.Completed);
            // Non-interactive refresh: it waits up to 20 seconds for the record via WaitAsync and
            // never stops on the license card. The wizard is told the entitlement is verified once
            // the refresh returns.
            await RefreshEntitlementAsync(
                dialog.Completed.CustomerId,
                dialog.Completed.SubscriptionId);
            Wizard.NotifyEntitlementVerified();
        }
    }

    /// <summary>
    /// Looks up the subscription and stores the result in settings. The return value means "may
    /// continue": true lets startup go on, false leaves the license card on an error with retry.
    /// Only interactive calls can return false; a non-interactive call returns true on every path,
    /// including errors.
    /// </summary>
    private async Task<bool> RefreshEntitlementAsync(
        string? customerId = null,
        string? subscriptionId = null,
        bool interactive = false)
    {
        var settings = App.Current.AppSettings;
        // Arguments win; settings only fill in ids the caller didn't pass. The transaction id
        // always comes from settings.
        customerId ??= settings.PaddleCustomerId;
        subscriptionId ??= settings.PaddleSubscriptionId;
        var transactionId = settings.PaddleTransactionId;

        // With no id anywhere there is nothing to look up. It returns true but leaves
        // _paddleChecked false, which pushes the gate to Subscribe.
        if (!WizardGate.HasSavedLicenseIds(settings) &&
            string.IsNullOrWhiteSpace(customerId) &&
            string.IsNullOrWhiteSpace(subscriptionId) &&
            string.IsNullOrWhiteSpace(transactionId))
        {
            if (interactive)
            {
                LicenseCheck.SetStatus("No Paddle subscription id to verify.");
            }

            return true;
        }

        var client = App.Current.Entitlements;
        // The property pattern is also false for a null client.
        if (client is not { IsConfigured: true, })
        {
            if (interactive)
            {
                LicenseCheck.SetStatus("LICENSE_API_BASE_URL is not set.", showRetry: true);
            }

            // Interactive startup stops on the card with retry; a non-interactive caller carries
            // on as if the check had run.
            return !interactive;
        }

        try
        {
            if (interactive)
            {
                LicenseCheck.SetStatus("Contacting license API…", showRetry: false);
                // Makes sure the local license API is up first; a non-null result is the error
                // text to show. Progress goes through ReportLicenseStatus because it may be
                // reported off the UI thread.
                var bringUp = await App.Current.LicenseApi.EnsureRunningAsync(
                    client.BaseUrl, msg =>
                        ReportLicenseStatus(msg, showRetry: false));
                if (bringUp != null)
                {
                    LicenseCheck.SetStatus(bringUp, showRetry: true);
                    return false;
                }

                // Status-only card: show what the server is doing now, via the verify fetch.
                LicenseCheck.SetStatus("Verifying subscription with Paddle…", showRetry: false);
            }

            // Interactive checks verify once; the post-checkout path waits up to 20 seconds for a
            // record instead.
            var lookup = interactive
                ? await client.VerifyAsync(customerId, subscriptionId, transactionId)
                : await client.WaitAsync(
                    customerId,
                    subscriptionId,
                    TimeSpan.FromSeconds(20),
                    transactionId);

            // A fatal error stops interactive startup with retry. Non-interactive callers ignore
            // it, and the stored subscription state is left as it was.
            if (lookup.FatalError is { } fatal)
            {
                if (interactive)
                {
                    LicenseCheck.SetStatus(fatal, showRetry: true);
                    return false;
                }

                return true;
            }

            // A record is applied to settings. Both this branch and the one below set
            // _paddleChecked, so after a finished lookup the gate's own answer is used.
            if (lookup.Record is { } record)
            {
                EntitlementClient.Apply(settings, record);
                _paddleChecked = true;
            }
            else
            {
                // No record means no live subscription. Status "none" is stored with a round-trip
                // UTC timestamp ("o" format), and startup still continues to the gate.
                settings.SubscriptionStatus = "none";
                settings.SubscriptionLastChecked = DateTime.UtcNow.ToString("o");
                settings.Save();
                _paddleChecked = true;
                if (interactive)
                {
                    LicenseCheck.SetStatus(
                        "Paddle has no live subscription for this account.");
                }
            }

            return true;
        }
        catch (Exception ex)
        {
            if (interactive)
            {
                LicenseCheck.SetStatus(ex.Message, showRetry: true);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Test reset. After a Yes it clears the subscription, refreshes the dashboard from the cleared
    /// settings, hides it, and restarts the wizard at Subscribe while the disclaimer stays
    /// accepted.
    /// </summary>
    private void ResetSubscriptionForTest()
    {
        var confirm = MessageBox.Show(
            "Clear local subscription and reopen checkout? Disclaimer and data folder stay saved.\n\n" +
                "If JalteTo.LicenseApi is running, also delete its data\\entitlements.json " +
                "or it may mark you subscribed again on the next launch.",
            "Reset subscription (test)",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        App.Current.AppSettings.ClearSubscription();
        // The dashboard is refreshed before it is hidden, so the cleared plan state is already in
        // place when it next shows.
        Dashboard.RefreshFrom(App.Current.AppSettings);
        Dashboard.Visibility = Visibility.Hidden;
        ShowDimmed();
        LicenseCheck.Visibility = Visibility.Hidden;
        Disclaimer.Visibility = Visibility.Hidden;
        Wizard.Visibility = Visibility.Visible;
        Wizard.Start(App.Current.AppSettings, OverlayKind.Subscribe, App.Current.Fmp, App.Current.Tradier);
    }

    /// <summary>
    /// Test reset. After a Yes it clears both disclaimer flags and shows the disclaimer afresh;
    /// agreeing then runs OnDisclaimerAgreed and the normal gate again.
    /// </summary>
    private void ResetDisclaimerForTest()
    {
        var confirm = MessageBox.Show(
            "Clear SkipDisclaimer and DisclaimerAccepted and show the disclaimer again?\n\n" +
                "Wizard, data folder, and subscription stay saved.",
            "Reset disclaimer (test)",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        var settings = App.Current.AppSettings;
        settings.ClearDisclaimer();

        Dashboard.RefreshFrom(settings);
        Dashboard.Visibility = Visibility.Hidden;
        ShowDimmed();
        LicenseCheck.Visibility = Visibility.Hidden;
        Wizard.Visibility = Visibility.Hidden;
        Checkout.Visibility = Visibility.Hidden;
        Disclaimer.ResetForDisplay();
        Disclaimer.Visibility = Visibility.Visible;
    }

    /// <summary>Expiry from inside the app — the disclaimer is already behind them.</summary>
    private void OpenSubscribeStep()
    {
        // Goes straight to the wizard's Subscribe step, skipping the license card and the
        // disclaimer.
        Dashboard.Visibility = Visibility.Hidden;
        ShowDimmed();
        LicenseCheck.Visibility = Visibility.Hidden;
        Disclaimer.Visibility = Visibility.Hidden;
        Checkout.Visibility = Visibility.Hidden;
        SettingsPanel.Visibility = Visibility.Hidden;
        Wizard.Visibility = Visibility.Visible;
        Wizard.Start(App.Current.AppSettings, OverlayKind.Subscribe, App.Current.Fmp,
            App.Current.Tradier);
    }

    /// <summary>
    /// Settings shows without the dim layer, but the dashboard is inert behind it. Each opening
    /// loads the settings again and builds new play-by-play and creator studio panels, so nothing
    /// from a previous opening is reused.
    /// </summary>
    private void OpenSettings()
    {
        DimLayer.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Visible;
        Disclaimer.Visibility = Visibility.Hidden;
        Wizard.Visibility = Visibility.Hidden;
        Checkout.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = false;             // inert behind the dimmed panel
        FeedSetupPanel.Visibility = Visibility.Hidden;
        MailPanel.Visibility = Visibility.Hidden;   // otherwise these cover Settings entirely
        SettingsPanel.CommunityUsername = Dashboard.CommunityUsername;
        // Load takes the current settings and data clients, so the panel's fields match what is
        // saved now.
        SettingsPanel.Load(App.Current.AppSettings, App.Current.Fmp, App.Current.Tradier);
        SettingsPanel.PlayByPlayHost.Content = Dashboard.CreatePlayByPlayPanel();
        SettingsPanel.LoadTestPlan();
        SettingsPanel.CreatorStudioHost.Content =
            Dashboard.CreateCreatorStudioPanel(() =>
            {
                CloseSettings();
            });
    }

    /// <summary>
    /// Runs on every close, saved or not. It restarts price polling with the current settings and
    /// puts highlight and tag colors back to the saved values, which drops any preview that wasn't
    /// saved.
    /// </summary>
    private void CloseSettings()
    {
        SettingsPanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
        // New market data providers / ticker cap apply without a restart.
        Dashboard.RestartPriceTimer(App.Current.AppSettings, App.Current.Http);
        Dashboard.ReloadSetupStyle();
        // Unsaved price-highlight and tag previews go back to the saved colours.
        PriceHighlights.Current = PriceHighlights.Decode(App.Current.AppSettings.PriceHighlightColors);
        DiscussionTags.Apply(App.Current.AppSettings.DiscussionTagColors);
        Dashboard.RepaintPriceHighlights();
        Dashboard.Discussion.Repaint();
        Dashboard.RefreshKeysChip(App.Current.AppSettings);
        Dashboard.RefreshHeaderNotices();
    }

    /// <summary>
    /// Shared base for the gate overlays: it dims, hides the data panels and blocks the dashboard.
    /// The license card, disclaimer, wizard and checkout are left for the caller to set.
    /// </summary>
    private void ShowDimmed()
    {
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        FeedSetupPanel.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = false;
    }

    /// <summary>
    /// Three outcomes: no session shows a not-configured notice, an unlocked session reveals the
    /// dashboard at once, and otherwise the session starts and the reveal waits for
    /// OnLicenseStateChanged.
    /// </summary>
    private void ShowDashboardUnlocked()
    {
        var settings = App.Current.AppSettings;
        var session = App.Current.LicenseSession;
        if (session is null)
        {
            ShowLicenseChecking("The license server isn't configured, so the license can't be checked.");
            return;
        }

        if (session.IsUnlocked)
        {
            RevealDashboard();
            return;
        }

        _awaitingSession = true;
        ShowLicenseChecking("Starting licensed session…");
        // Not awaited. The result comes back through StateChanged, where the _awaitingSession flag
        // set above triggers RevealDashboard.
        session.StartAsync(LicenseApplicationId(settings));
    }

    /// <summary>
    /// Picks the first non-blank of the subscription, transaction and customer ids, trimmed, or an
    /// empty string if none. Example: a blank subscription id and a transaction id with surrounding
    /// spaces gives that transaction id without the spaces.
    /// </summary>
    private static string LicenseApplicationId(IAppSettings settings) =>
        new[] { settings.PaddleSubscriptionId, settings.PaddleTransactionId, settings.PaddleCustomerId }
            .FirstOrDefault(id => !string.IsNullOrWhiteSpace(id))?.Trim() ?? string.Empty;

    /// <summary>
    /// Maps session states onto the window. Active and Grace set the play-by-play mode from the
    /// plan, reveal the dashboard if it was waiting or locked, and reload a visible board when the
    /// plan's ticker cap changed. Locked hides everything behind the lock card. Other states, such
    /// as Starting, change nothing here.
    /// </summary>
    private void OnLicenseStateChanged()
    {
        var session = App.Current.LicenseSession;
        if (session is null)
        {
            return;
        }

        // Each state change is logged to the dashboard's event log before it is handled.
        Dashboard.LogEvent("license state " + session.State);
        switch (session.State)
        {
            case LicenseState.Active or LicenseState.Grace:
                // The plan decides listening mode — before the first plan render in either path.
                PlayByPlaySettings.Licensed = PlayByPlaySettings.FromLicenseId(session.Plan?.Id);
                Dashboard.PlayPlanChanged();
                if (session.State == LicenseState.Active)
                {
                    _ = RecordDisclaimerAsync();   // idempotent: covers a license activated later
                    _ = StreamingConsent.FlushAsync(); // sync earlier setup paths → one weekly round
                }
                // A missing plan counts as a cap of 0. Worked: a stored 25 and a new 50 gives
                // changed; a stored 0 never does, whatever the new cap.
                var limit = session.Plan?.MaxTickers ?? 0;
                bool changed = _sessionTickerLimit != 0 && limit != _sessionTickerLimit;
                _sessionTickerLimit = limit;
                // A pending reveal takes this branch, so the cap change isn't applied through
                // ReloadBoard here.
                if (_awaitingSession || _licenseLocked)
                {
                    _awaitingSession = false;
                    _licenseLocked = false;
                    RevealDashboard();
                }
                else if (changed && Dashboard.Visibility == Visibility.Visible)
                {
                    Dashboard.ReloadBoard();
                }

                // Rebuilt from _baseTitle on every Active or Grace state, so the suffix never
                // stacks.
                Title = session.State == LicenseState.Grace
                    ? $"{_baseTitle} — license server unreachable, retrying"
                    : _baseTitle;
                break;
            case LicenseState.Locked:
                _awaitingSession = false;
                Title = _baseTitle;
                // The title loses any grace text before the lock card appears.
                LockForLicense(session);
                break;
        }
    }

    /// <summary>
    /// Stops prices and the discussion feed and hides every data overlay. A wizard or checkout that
    /// is already open stays up. Otherwise the checking card is shown once, then switched into its
    /// locked form with the session's title, message, reset option and inactive flag.
    /// </summary>
    private void LockForLicense(LicenseSession session)
    {
        // A lock that arrives while already locked with the card showing skips ShowLicenseChecking
        // below, which would otherwise reset the card before the locked content is shown again.
        bool repeatedLock = _licenseLocked && LicenseCheck.Visibility == Visibility.Visible;
        _licenseLocked = true;
        Dashboard.StopPriceTimer();
        Dashboard.Discussion.Pause();
        Dashboard.Visibility = Visibility.Hidden;
        TickersPanel.Visibility = Visibility.Hidden;     // overlays would cover the lock notice
        ReportsPanel.Visibility = Visibility.Hidden;
        SetupsPanel.Visibility = Visibility.Hidden;
        ConvergencePanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;
        CommunityPanel.Visibility = Visibility.Hidden;
        // Polling stops before the panel is hidden, so the chat and mail panels don't keep
        // fetching behind the lock.
        TickerChatPanel.StopPolling();
        TickerChatPanel.Visibility = Visibility.Hidden;
        MailPanel.StopPolling();
        MailPanel.Visibility = Visibility.Hidden;
        LibraryPanel.Visibility = Visibility.Hidden;
        if (Wizard.Visibility == Visibility.Visible ||
            Checkout.Visibility == Visibility.Visible)
        {
            // A checkout or re-subscribe is underway; its panel stays open so the user
            // can recover from inside it (a bad plan, a login retry, a reset) — the
            // dashboard stays locked until the session actually unlocks.
            return;
        }
        // The card is reset to its checking form only on a first lock; ShowLocked then fills in
        // the locked content on every lock.
        if (!repeatedLock)
        {
            ShowLicenseChecking(session.Message);
        }

        LicenseCheck.ShowLocked(
            LicenseSession.TitleFor(session.Code),
            session.Message,
            session.CanReset,
            session.Code == "inactive");
    }

    /// <summary>
    /// A session that knows its application id retries on its own and reports back through
    /// StateChanged. Without one, or when the window is neither waiting nor locked, the whole
    /// startup runs again.
    /// </summary>
    private void OnLicenseRetry()
    {
        if (_licenseLocked || _awaitingSession)
        {
            var session = App.Current.LicenseSession;
            if (session is { HasApplicationId: true })
            {
                LicenseCheck.SetBusy(true);
                LicenseCheck.ShowNotice("Checking license…");
                // Not awaited; the card stays busy until the next state change replaces it.
                session.RetryAsync();
                return;
            }
        }

        _ = RunStartupAsync();
    }

    /// <summary>
    /// Asks for a reset code. On success the card switches to code entry with the server's message,
    /// or a default, followed by the expiry note.
    /// </summary>
    private async void OnLicenseResetRequested()
    {
        var session = App.Current.LicenseSession;
        if (session is null)
        {
            return;
        }

        LicenseCheck.SetBusy(true);
        var response = await session.RequestResetAsync();
        LicenseCheck.SetBusy(false);
        if (response.IsOk)
        {
            LicenseCheck.ShowCodeEntry(
                (response.Message ?? "We emailed you a 6-digit code.") +
                    " It expires in 10 minutes. Verifying signs out the other copy.");
        }
        else
        {
            LicenseCheck.ShowNotice(response.Message ?? "Could not send a reset code.");
        }
    }

    /// <summary>
    /// On success nothing more happens here, and the unlock arrives through StateChanged. On
    /// failure the card shows the server's message or a default.
    /// </summary>
    private async void OnLicenseCodeSubmitted(string code)
    {
        var session = App.Current.LicenseSession;
        if (session is null)
        {
            return;
        }

        LicenseCheck.SetBusy(true);
        var response = await session.ConfirmResetAsync(code);
        LicenseCheck.SetBusy(false);
        if (response.IsOk)
        {
            // The api reactivates; StateChanged does the rest.
            return;
        }

        LicenseCheck.ShowCodeError(response.Message ?? "That code didn't work.");
    }

    /// <summary>
    /// Resubscribe from the inside, when the pairing is gone.
    /// </summary>
    internal void OpenLicensePlans()
    {
        // A non-blank checkout URL opens in the default browser; UseShellExecute lets the shell
        // open a URL rather than treating it as an executable. Launch failures are shown on the
        // license card.
        var url = LicenseOffers.Test.CheckoutUrl;
        if (!string.IsNullOrWhiteSpace(url))
        {
            // One Paddle page lists the live plans and prices — the same surface the
            // external wall opens, so the two paths can't drift apart.
            try
            {
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                or InvalidOperationException)
            {
                LicenseCheck.ShowNotice("Couldn't open the checkout link: " + ex.Message);
            }
            return;
        }

        // No configured test-plans page — fall back to the subscribe step.
        OpenSubscribeStep();
    }

    /// <summary>Flush saves + release the license seat before applying an update.</summary>
    public async Task PrepareForUpdateAsync()
    {
        // Save failures are swallowed so they can't stop the seat release below.
        try
        {
            Dashboard.FlushSetupSession();
            Dashboard.Discussion.SaveCache();   // stash the feed so the next launch is warm
        }
        catch (Exception)
        {
        }

        // The flag is set before awaiting, so a Closing raised meanwhile sees it and lets the
        // window close without a second release.
        if (!_seatReleased && App.Current.LicenseSession is { HasToken: true } session)
        {
            _seatReleased = true;
            await session.ReleaseAsync();
        }
    }

    /// <summary>
    /// On the first close while the session holds a token, the close is cancelled, the seat
    /// released, and Close called again. That second Closing finds _seatReleased set and lets the
    /// window close. e.Cancel must be set before the first await, which is why this is async void.
    /// </summary>
    private async void OnClosingReleaseSeat(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_seatReleased || App.Current.LicenseSession is not { HasToken: true } session)
        {
            return;
        }

        e.Cancel = true;
        _seatReleased = true;
        await session.ReleaseAsync();
        Close();
    }

    /// <summary>
    /// The single path to the visible board. It clears the gate and dialog panels, restores input,
    /// refreshes the board and quotes, then starts the update, announcement and library timers,
    /// each created only the first time. It runs on every unlock, so each relock and unlock repeats
    /// the immediate checks.
    /// </summary>
    private void RevealDashboard()
    {
        DimLayer.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        LicenseCheck.Visibility = Visibility.Hidden;
        Disclaimer.Visibility = Visibility.Hidden;
        Wizard.Visibility = Visibility.Hidden;
        Checkout.Visibility = Visibility.Hidden;
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        Dashboard.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = true;
        Dashboard.RefreshFrom(App.Current.AppSettings);
        // Quotes refresh in the background; the board shows at once with whatever it already
        // holds.
        _ = Dashboard.RefreshMarketQuotesLiveAsync(App.Current.AppSettings, App.Current.Http);
        _ = RefreshCommunityGreetingAsync();
        StartUpdateChecks();
        StartAnnouncementChecks();
        StartLibraryPolling();
        Dashboard.Discussion.TickersChanged();   // just join: the feed follows the board
        Dashboard.Discussion.Resume();
        // Prepare starts only here, after the board is visible and the session unlocked, and the
        // request is cleared first.
        if (_prepareOnReveal)
        {
            _prepareOnReveal = false;
            Dashboard.RunAllPrepareInBackground();
        }
    }

    // ---- Community ---------------------------------------------------------

    private async Task RefreshCommunityGreetingAsync()
    {
        // Without a community client the greeting is left as it is.
        var client = App.Current.Community;
        if (client is null)
        {
            return;
        }

        try
        {
            var response = await client.ProfileAsync();
            if (!response.IsOk)
            {
                return;
            }

            var profile = response.Profile;
            // A username is shown only for opted-in members. Tier and points are passed whatever
            // the opt-in state, and are null when there is no profile.
            Dashboard.ShowCommunityMember(
                profile?.OptedIn == true ? profile.Username : null,
                profile?.Tier,
                profile?.Points);
            if (profile?.OptedIn == true)
            {
                // An opted-in member also gets a library poll now, rather than waiting for the
                // next timer tick.
                _ = PollLibraryAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // ---- Trades ------------------------------------------------------------

    private void OpenTrades()
    {
        // Trades gets the dim layer. The wizard chrome and the other trade views are hidden, and
        // the list is reloaded from current positions on every opening.
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Visible;
        RefreshTradesList();
    }

    /// <summary>
    /// Closes the whole trades stack, including any add prompt or card state on top.
    /// </summary>
    private void CloseTrades()
    {
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
    }

    /// <summary>
    /// Crypto cards go to the Crypto tab with the live price, falling back to the last price; stock
    /// cards take the ticker prompt path.
    /// </summary>
    private void OpenTradeFromCard(TickerCard card)
    {
        // Crypto buy: jump straight to the Crypto tab with the coin selected, skipping
        // the Enter-a-ticker box (a coin always resolves to a -USD product id).
        if (card.IsCrypto && card.CryptoProduct is { } product && !string.IsNullOrWhiteSpace(product))
        {
            OpenTrades();
            TradesPanel.OpenAddCrypto(product, card.CurrentLast ?? card.LastPrice);
            return;
        }

        OpenTradePrompt(card.TickerName);
    }

    private void OpenTradePrompt(string ticker, bool selling = false, decimal? priceHint = null,
        decimal? targetHint = null)
    {
        // The card is looked up before OpenTrades so its live price and target can seed the add
        // form.
        var card = Dashboard.FindCard(ticker);
        // Add trade takes the whole Trades window: dimmed, scaled-out dashboard behind it.
        OpenTrades();
        // A blank ticker leaves just the Trades page open.
        if (!string.IsNullOrWhiteSpace(ticker))
        {
            // The card's live price wins over the hint, while the target hint wins over the card's
            // target. Example: a setup passing price 10 and target 12, for a card showing 10.20
            // with target 11, opens at 10.20 with target 12.
            TradesPanel.OpenAdd(ticker, card?.CurrentLast ?? priceHint,
                targetHint ?? card?.CurrentTarget);
        }
    }

    private void SavePositions()
    {
        // Only IO and access errors become a warning box; other exceptions propagate.
        try { Dashboard.SavePositions(); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            MessageBox.Show($"Could not save flux_positions.json: {ex.Message}", "Positions",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Records a buy or sell from the prompt with a snapshot of the card's state (null if there is
    /// no card) and a single timestamp, saves the book, then closes the prompt. Any exception shows
    /// its message and leaves the prompt open.
    /// </summary>
    private void OnTradeSubmitted(bool buying)
    {
        try
        {
            var state = Dashboard.FindCard(TradePrompt.Ticker)?.CaptureState();
            var now = DateTimeOffset.Now;
            if (buying)
            {
                Dashboard.Book.Buy(TradePrompt.Ticker, TradePrompt.Shares, TradePrompt.Price,
                    TradePrompt.Target, state, now);
            }
            else
            {
                Dashboard.Book.Sell(TradePrompt.Ticker, TradePrompt.Shares, TradePrompt.Price,
                    state, now);
            }
            Dashboard.SaveBook();
            CloseTradePrompt();
            // The list is rebuilt only when the Trades page sits under the prompt.
            if (TradesPanel.Visibility == Visibility.Visible)
            {
                RefreshTradesList();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Trades");
        }
    }

    /// <summary>
    /// Shown over whichever panel raised it; CloseCardState decides whether anything beneath it
    /// stays.
    /// </summary>
    private void ShowCardState(string title, CardState state)
    {
        CardStateView.ShowState(title, state);
        CardStateView.Visibility = Visibility.Visible;
    }

    private void RefreshTradesList()
    {
        // The panel receives lookups rather than values, so it reads live prices and card states
        // when it needs them.
        TradesPanel.Bind(Dashboard.Positions,
            ticker => Dashboard.LastFor(ticker),
            ticker => Dashboard.FindCard(ticker)?.CaptureState(),
            product => Dashboard.CryptoPriceFor(product));
    }

    /// <summary>
    /// Returns to the Trades page when it is open beneath; otherwise the whole trades stack closes.
    /// </summary>
    private void CloseTradePrompt()
    {
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        if (TradesPanel.Visibility == Visibility.Visible)
        {
            return;   // back to the Trades page
        }
        CloseTrades();
    }

    /// <summary>
    /// The trades stack closes only when neither the prompt nor the Trades page is open under the
    /// card state.
    /// </summary>
    private void CloseCardState()
    {
        CardStateView.Visibility = Visibility.Hidden;
        if (TradePrompt.Visibility == Visibility.Visible ||
            TradesPanel.Visibility == Visibility.Visible)
        {
            return;
        }
        CloseTrades();
    }

    private void StartUpdateChecks()
    {
        // Checks right away on every reveal; the six-hour timer is created and started only the
        // first time.
        _ = CheckForUpdateAsync();
        if (_updateTimer != null) return;
        _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _updateTimer.Tick += (_, _) => _ = CheckForUpdateAsync();
        _updateTimer.Start();
    }

    private async Task CheckForUpdateAsync()
    {
        var client = App.Current.Community;
        if (client is null)
        {
            return;
        }

        try
        {
            var info = await client.VersionAsync();
            // A null version response changes nothing. Otherwise the running version is compared
            // and the header badge is updated.
            if (info != null)
            {
                ApplyVersionState(VersionCheck.Compare(AppInfo.Version, info));
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // ---- Announcements -----------------------------------------------------

    private AnnouncementInbox Inbox()
    {
        var root = Dashboard.DataRoot ?? "";
        // The inbox is reloaded whenever the dashboard's data root differs from the one it was
        // loaded for.
        if (_inbox == null || root != _inboxRoot)
        {
            _inbox = AnnouncementInbox.Load(root);
            _inboxRoot = root;
        }
        return _inbox;
    }

    private void StartAnnouncementChecks()
    {
        // Checks immediately on each reveal; the hourly timer is created once.
        _ = CheckAnnouncementsAsync();
        if (_newsTimer != null) return;
        _newsTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _newsTimer.Tick += (_, _) => _ = CheckAnnouncementsAsync();
        _newsTimer.Start();
    }

    private async Task CheckAnnouncementsAsync()
    {
        // Resolved before the network call, so cached items still paint when the fetch fails. A
        // successful list is merged with the current time and saved, and an open window reloads;
        // PaintNews runs whatever happened.
        var inbox = Inbox();
        try
        {
            var client = App.Current.Community;
            if (client != null)
            {
                var list = await client.AnnouncementsAsync();
                if (list != null && list.Ok)
                {
                    inbox.Merge(list.Items, DateTimeOffset.UtcNow);
                    inbox.Save(_inboxRoot);        // a brand-new room must reach the next launch
                    _newsWindow?.Reload(VisibleNews());
                }
            }
        }
        catch (Exception)
        {
            // offline: just show what's cached
        }
        PaintNews();
    }

    /// <summary>
    /// Filters the inbox by app version, current plan id (null without a session or plan) and the
    /// current time.
    /// </summary>
    private List<Announcement> VisibleNews() => Inbox().Visible(
        AppInfo.Version,
        App.Current.LicenseSession?.Plan?.Id,
        DateTimeOffset.UtcNow);

    private void PaintNews()
    {
        var inbox = Inbox();
        // The header lists only visible announcements that haven't been read.
        Dashboard.ShowNews(VisibleNews().Where(a => !inbox.IsRead(a)).ToList());
    }

    private void OpenNews(string? id = null)
    {
        // An open window is reloaded, pointed at id and brought forward; otherwise a new window is
        // built over the inbox's read state.
        if (_newsWindow is { IsLoaded: true })
        {
            _newsWindow.Reload(VisibleNews(), id);
            _newsWindow.Activate();
            return;
        }
        var inbox = Inbox();
        _newsWindow = new AnnouncementsWindow(VisibleNews(), inbox.Read, id) { Owner = this };
        // Read changes are saved right away and the header badge is repainted.
        _newsWindow.ReadChanged += () =>
        {
            inbox.Save(_inboxRoot);
            PaintNews();
        };
        _newsWindow.Opened += messageId =>
        {
            _ = App.Current.Community?.AnnouncementOpenedAsync(messageId);   // analytics only
        };
        // Links inside a message stay in the app: app://about → the matching About
        // tab, app://settings[/...] → Settings[sub-tab], app://community → the hub.
        _newsWindow.AppLink += OpenAppLink;
        // Cleared on close so that the next OpenNews builds a new window.
        _newsWindow.Closed += (_, _) => _newsWindow = null;
        JalteTo.App.Services.WindowPlaces.Remember(_newsWindow, "messages", persistSize: true);
        _newsWindow.Show();
    }

    private void OpenAppLink(string url)
    {
        // Links do nothing while the gate still blocks the dashboard.
        if (!JalteTo.Core.Wizard.WizardGate.IsDashboardUnlocked(App.Current.AppSettings))
        {
            return;   // the settings overlay can own the window; don't fight it
        }
        Activate();   // the messages window may be frontmost; the target panels live here

        // Normalized "scheme://head/sub" — lowercase, no trailing slash or fragment.
        var key = url.Trim().TrimEnd('/').ToLowerInvariant();
        switch (key)
        {
            case "app://about":
                OpenAbout();
                return;
            case "app://about/support":
                OpenAbout("support");
                return;
            case "app://about/performance":
                OpenAbout("perf");
                return;
            case "app://settings":
                OpenSettings();
                return;
            case "app://settings/data-feeds":
                OpenSettings();
                SettingsPanel.ShowTab("Data feeds");
                return;
            case "app://community":
                OpenCommunity();
                return;
            case "app://community/promote":
                OpenCommunity();
                CommunityPanel.ExpandPromote();
                return;
            case "app://reports":
                OpenReports();
                return;
            case "app://trades":
                OpenTrades();
                return;
        }
    }

    private void ApplyVersionState(VersionState state)
    {
        // Passes true for an available or required update, with stronger text when it is required,
        // and false for any other state.
        Dashboard.ShowUpdateAvailable(
            state == VersionState.UpdateAvailable || state == VersionState.UpdateRequired,
            state == VersionState.UpdateRequired ? "Update required — open About" : "Update available — open About");
    }

    /// <summary>
    /// Opens About on the given tab, hiding every other overlay and passing a context built from
    /// the session and the dashboard.
    /// </summary>
    private void OpenAbout(string tab = "about")
    {
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        SetupsPanel.Visibility = Visibility.Hidden;
        ConvergencePanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;
        TickersPanel.Visibility = Visibility.Hidden;
        CommunityPanel.Visibility = Visibility.Hidden;
        TickerChatPanel.Visibility = Visibility.Hidden;
        FeedSetupPanel.Visibility = Visibility.Hidden;
        AboutPanel.Visibility = Visibility.Visible;

        var session = App.Current.LicenseSession;
        var plan = session?.Plan;
        int uncapped = Dashboard.UncappedTickerCount;
        // Example: a cap of 20 with 23 in use, made of 21 stocks and 2 coins, gives "name · 20
        // tickers (23 in use: 21 stocks + 2 coins, 3 over the plan)". With no coins the split is
        // left out, one coin reads singular, and at or under the cap no over count appears.
        var planLine = plan is null
            ? "—"
            : $"{plan.Name} · {plan.MaxTickers} tickers ({uncapped} in use" +
              (Dashboard.UncappedCoinCount > 0
                  ? $": {Dashboard.UncappedStockCount} stocks + {Dashboard.UncappedCoinCount} "
                      + (Dashboard.UncappedCoinCount == 1 ? "coin" : "coins")
                  : "") +
              (uncapped > plan.MaxTickers ? $", {uncapped - plan.MaxTickers} over the plan" : "") + ")";
        // A null session, or a state not listed, reads "Not started".
        var subscription = session?.State switch
        {
            LicenseState.Active => "Active on this PC",
            LicenseState.Grace => "Reconnecting to the license server (grace period)",
            LicenseState.Starting => "Starting…",
            LicenseState.Locked => $"Locked: {session.Message}",
            _ => "Not started",
        };
        var handle = Dashboard.CommunityUsername;
        // An empty username means not joined; the tier name is added only when it isn't blank.
        var community = string.IsNullOrEmpty(handle)
            ? "Not joined (optional)"
            : $"@{handle}" +
              (string.IsNullOrWhiteSpace(Dashboard.CommunityTierName) ? "" : $" · {Dashboard.CommunityTierName}");
        AboutPanel.Open(new AboutContext(
            App.Current.Community,
            planLine,
            subscription,
            community,
            Dashboard.DataRoot,
            PlanName: plan?.Name,
            Tickers: uncapped,
            Username: Dashboard.CommunityUsername), tab);
    }

    private void CloseAbout()
    {
        AboutPanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
    }

    private void CloseCommunity()
    {
        CommunityPanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
        // The greeting is fetched again after the hub closes.
        _ = RefreshCommunityGreetingAsync();
    }

    private void HideWizardChrome()
    {
        // Managing/billing/account views are free for lapsed subscribers — never the Subscribe wall.
        LicenseCheck.Visibility = Visibility.Hidden;
        // Hides the gate panels, feed setup and mail, so a management view never opens underneath
        // them.
        Disclaimer.Visibility = Visibility.Hidden;
        Wizard.Visibility = Visibility.Hidden;
        Checkout.Visibility = Visibility.Hidden;
        FeedSetupPanel.Visibility = Visibility.Hidden;
        MailPanel.Visibility = Visibility.Hidden;
    }

    /// <summary>Opens data-feed setup from the header notice or Settings (Keys tab).</summary>
    private void OpenFeedSetup(HeaderNoticeKind kind)
    {
        // Hides every other overlay, including library and about, before feed setup loads with the
        // current settings.
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        SetupsPanel.Visibility = Visibility.Hidden;
        ConvergencePanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;
        TickersPanel.Visibility = Visibility.Hidden;
        CommunityPanel.Visibility = Visibility.Hidden;
        TickerChatPanel.Visibility = Visibility.Hidden;
        LibraryPanel.Visibility = Visibility.Hidden;
        AboutPanel.Visibility = Visibility.Hidden;
        FeedSetupPanel.Open(App.Current.AppSettings, kind);
    }

    private void OnFeedSetupSaved()
    {
        // Kind is read before closing, then used to clear that notice's test pin after the price
        // timer restarts with the new keys.
        var kind = FeedSetupPanel.Kind;
        CloseFeedSetup();
        Dashboard.RestartPriceTimer(App.Current.AppSettings, App.Current.Http);
        Dashboard.RefreshKeysChip(App.Current.AppSettings);
        Dashboard.ClearNoticeTestPin(kind);
    }

    private void CloseFeedSetup()
    {
        FeedSetupPanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
    }

    private async Task OpenBillingAsync()
    {
        // Fetches portal links and keeps them only if the portal is an absolute URI, then shows
        // the subscription window modally. Any failure leaves url and help null, and the window
        // opens anyway. With no community client nothing opens.
        var client = App.Current.Community;
        if (client == null) return;
        string? url = null, help = null;
        try
        {
            var links = (await client.PortalLinksAsync()).Urls;
            if (links is { } u && u.Portal != null &&
                Uri.TryCreate(u.Portal, UriKind.Absolute, out _))
            {
                url = u.Portal;
                // The help link falls back to the support page under the API base.
                help = u.TryCancel ?? LicenseEndpoint.ApiBase + "/community/support";
            }
        }
        catch
        {
        }
        var win = new ManageSubscriptionWindow(url, help) { Owner = this };
        // The window's actions go to the shell or the license session; the session calls are fire
        // and forget.
        win.OpenUrl += link => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(link) { UseShellExecute = true });
        win.SwitchToBilled += billed =>
        {
            _ = App.Current.LicenseSession?.SwitchBillingAsync(billed);
        };
        win.CancelAndFree += () => App.Current.LicenseSession?.ReleaseAsync();
        win.ResumeRequested += () =>
        {
            _ = App.Current.LicenseSession?.ResumeAsync();
        };
        JalteTo.App.Services.WindowPlaces.Remember(win, "subscription");
        win.ShowDialog();
    }

    /// <summary>The disclaimer page the user read, for the record.</summary>
    private async Task RecordDisclaimerAsync()
    {
        // Needs an accepted disclaimer, a community client and session credentials, and skips
        // while another call is running.
        if (_recordingDisclaimer || !App.Current.AppSettings.DisclaimerAccepted)
        {
            return;
        }
        var client = App.Current.Community;
        var creds = App.Current.LicenseSession?.Credentials;
        if (client == null || creds == null)
        {
            return;
        }

        var file = DisclaimerAckFile.Load();
        // The version comes from the acknowledgment file written by OnDisclaimerAgreed, with a
        // built-in fallback.
        var version = file.Version ?? "2026-10-02b";
        // The key pairs the license app id with the disclaimer version. A new license or a new
        // version records again, while repeat calls for the same pair return here.
        var key = creds.Value.AppId + "|" + version;
        if (file.RecordedFor == key)
        {
            return;                          // this license/version is already on the record
        }
        _recordingDisclaimer = true;
        try
        {
            // Acceptance time falls back to now when the file has none. The file is marked
            // recorded only when the server reports success, so a failure retries on the next
            // Active state.
            if (await client.RecordDisclaimerAsync(version, file.AcceptedUtc ?? DateTimeOffset.UtcNow))
            {
                file.Version = version;
                file.RecordedFor = key;
                file.Save();
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Cleared in finally so a failed call doesn't block later ones.
            _recordingDisclaimer = false;
        }
    }

    // ---- Shared libraries (setup cubes + color schemes) --------------------

    private ShareLibrary Library()
    {
        // Reloaded when the dashboard's data root changes, so shares are read and saved under the
        // current root.
        var root = Dashboard.DataRoot;
        if (_library == null || _libraryRoot != root)
        {
            _library = ShareLibrary.Load(root);
            _libraryRoot = root;
        }
        return _library;
    }

    /// <summary>Always-on low-frequency poll so new shares reach the badge without opening the app's windows.</summary>
    private void StartLibraryPolling()
    {
        // Polls now on each reveal; the 15-minute timer is created once.
        _ = PollLibraryAsync();
        if (_libraryTimer != null) return;
        _libraryTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        _libraryTimer.Tick += (_, _) => _ = PollLibraryAsync();
        _libraryTimer.Start();
    }

    private async Task PollLibraryAsync()
    {
        var client = App.Current.Community;
        // Skips while a poll is running, when there is no client, data root or community username,
        // and while the library panel is open.
        if (_libraryPolling || client == null || string.IsNullOrWhiteSpace(Dashboard.DataRoot) ||
            string.IsNullOrWhiteSpace(Dashboard.CommunityUsername) ||
            LibraryPanel.Visibility == Visibility.Visible)
        {
            return;
        }
        _libraryPolling = true;
        try
        {
            // First pull is everything; afterwards a cheap since-pull keeps the list warm.
            var library = Library();
            // A null cursor means nothing has been fetched yet, so this pull is full and Merge is
            // told so.
            bool full = library.Cursor == null;
            var response = await client.ListSharesAsync(library.Cursor);
            if (response.IsOk)
            {
                library.Merge(response, full);
                // Saved after each successful merge, and the badge then shows the new count.
                library.Save();
                Dashboard.ShowLibraryNew(library.NewCount);
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _libraryPolling = false;
        }
    }

    /// <summary>
    /// Opens the share browser for the given kind. It hides every other overlay and passes the
    /// cached library, so polling and the browser use one instance.
    /// </summary>
    private void OpenLibrary(string kind)
    {
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        SetupsPanel.Visibility = Visibility.Hidden;
        ConvergencePanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;
        TickersPanel.Visibility = Visibility.Hidden;
        CommunityPanel.Visibility = Visibility.Hidden;
        TickerChatPanel.Visibility = Visibility.Hidden;
        AboutPanel.Visibility = Visibility.Hidden;
        FeedSetupPanel.Visibility = Visibility.Hidden;
        LibraryPanel.Visibility = Visibility.Visible;
        LibraryPanel.Open(App.Current.Community, Library(), Dashboard.DataRoot, kind);
    }

    private void CloseLibrary()
    {
        LibraryPanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
        // Updates the badge, refreshes the greeting and, when the library was opened from
        // Settings, reopens Settings on the saved tab.
        Dashboard.ShowLibraryNew(_library?.NewCount ?? 0);
        _ = RefreshCommunityGreetingAsync();   // fresh sent count for the portfolio card
        if (_settingsTabAfterLibrary is { } tab)
        {
            _settingsTabAfterLibrary = null;
            OpenSettings();
            SettingsPanel.ShowTab(tab);
        }
    }

    // ---- Watchlist & setup management ---------------------------------------

    private void OpenManageWatchlists()
    {
        // The current lists and all board tickers are loaded fresh on each opening.
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        WatchlistsPanel.Load(Dashboard.Lists, Dashboard.AllBoardTickers);
        WatchlistsPanel.Visibility = Visibility.Visible;
    }

    private void OpenWatchlistItem(TickerCard card)
    {
        // With no lists yet there is nothing to assign the ticker to, so the list manager opens
        // instead.
        if (Dashboard.Lists.Lists.Count == 0)
        {
            OpenManageWatchlists();   // nothing to move between yet — manage instead
            return;
        }
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Load(Dashboard.Lists, card.TickerName);
        WatchlistItemPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shared by both watchlist overlays: it saves, closes, then reloads the board so moved tickers
    /// show.
    /// </summary>
    private void SaveWatchlists()
    {
        Dashboard.SaveLists();
        CloseWatchlistOverlays();
        Dashboard.ReloadBoard();
    }

    private void OpenManageTickers()
    {
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        SetupsPanel.Visibility = Visibility.Hidden;
        ConvergencePanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;
        // Loads the board sources, the active file, pending edits, the plan's ticker cap and
        // crypto settings into the editor on each opening.
        TickersPanel.Load(Dashboard.BoardSources, Dashboard.ActiveTickerFile, Dashboard.BoardEdits,
            TickerPlan.For(App.Current.AppSettings, App.Current.Paddle),
            Dashboard.Lists, App.Current.Http, App.Current.AppSettings.FmpApiKey,
            Dashboard.Crypto, Dashboard.DataRoot);
        TickersPanel.Visibility = Visibility.Visible;
    }

    private void OpenReports()
    {
        // Does nothing when reports aren't available.
        if (!Dashboard.ReportsAvailable)
        {
            return;
        }
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        SetupsPanel.Visibility = Visibility.Hidden;
        ConvergencePanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;
        TickersPanel.Visibility = Visibility.Hidden;
        // Reports gets the dashboard itself, the membership flag and a focus day from the
        // dashboard.
        ReportsPanel.Load(Dashboard, Dashboard.IsCommunityMember, Dashboard.TakeReportFocusDay());
        ReportsPanel.Visibility = Visibility.Visible;
    }

    private void CloseReports()
    {
        ReportsPanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
    }

    private void CloseManageTickers()
    {
        TickersPanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
    }

    private void CloseWatchlistOverlays()
    {
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
    }

    private void OpenManageSetups()
    {
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        SetupsPanel.BoardSignals = Dashboard.BoardSignals;   // fresh per-ticker vote rows
        // Each editor gets the units the other one uses, so both are measured against one shared
        // unit budget. SetupsPanel gets the convergence cubes' units; ConvergencePanel below gets
        // the setups' units.
        SetupsPanel.Load(Dashboard.Setups, Dashboard.UnitBudget,
            ActivityUnits.CubeUnits(Dashboard.ConvergenceCubes));
        SetupsPanel.Visibility = Visibility.Visible;
    }

    private void OpenManageConvergence()
    {
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        SetupsPanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;   // the two don't overlay
        ConvergencePanel.BoardSignals = Dashboard.BoardSignals;   // fresh per-ticker agreement+firsts
        ConvergencePanel.CubeProgress = Dashboard.ConvergenceProgress;
        ConvergencePanel.Load(Dashboard.ConvergenceCubes, Dashboard.UnitBudget,
            ActivityUnits.SetupUnits(Dashboard.Setups));
        ConvergencePanel.Visibility = Visibility.Visible;
    }

    private void CloseConvergenceOverlay()
    {
        // Also hides the swings panel, which ConvergencePanel can switch to.
        ConvergencePanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
    }

    private void OpenManageSwings()
    {
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        SetupsPanel.Visibility = Visibility.Hidden;
        ConvergencePanel.Visibility = Visibility.Hidden;
        TickersPanel.Visibility = Visibility.Hidden;
        // Progress is computed per cube using the time of each call, not the time the panel
        // opened.
        SwingsManagePanel.Load(Dashboard.SwingCubes, Dashboard.SwingSeriesNow,
            Dashboard.SwingBtc, Dashboard.SwingSpx,
            cube => Dashboard.SwingRuns.Progress(cube, DateTimeOffset.Now));
        SwingsManagePanel.Visibility = Visibility.Visible;
    }

    private void CloseSwingsOverlay()
    {
        SwingsManagePanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
    }

    /// <summary>Setup entry fills Add trade; out-of-list symbols are added right there.</summary>
    private void OpenSwingAddPosition(string symbol, bool isCrypto, decimal? price)
    {
        // Crypto symbols skip the ticker prompt and open the crypto add form directly.
        if (isCrypto)
        {
            OpenTrades();
            TradesPanel.OpenAddCrypto(symbol, price);
            return;
        }
        OpenTradePrompt(symbol, priceHint: price);
    }

    private void SaveSetups()
    {
        // Saves, closes, then reloads the setups UI so the board picks up the change.
        Dashboard.SaveSetups();
        CloseSetupsOverlay();
        Dashboard.ReloadSetupsUi();
    }

    private void CloseSetupsOverlay()
    {
        // Hides all three manage panels together, whichever one was showing.
        SetupsPanel.Visibility = Visibility.Hidden;
        ConvergencePanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
    }

    // ---- Ticker chat --------------------------------------------------------

    private void OpenCommunity()
    {
        // Behind the dim; external links opened here go straight to the portal.
        DimLayer.Visibility = Visibility.Visible;
        // Hides the trade, watchlist and manage panels; the hub then loads with the community
        // client.
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        SetupsPanel.Visibility = Visibility.Hidden;
        ConvergencePanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;
        TickersPanel.Visibility = Visibility.Hidden;
        CommunityPanel.Visibility = Visibility.Visible;
        CommunityPanel.Open(App.Current.Community);
    }

    private void OpenTickerChat(string ticker)
    {
        // Opens chat for one ticker over the dim layer, hiding the community hub if it was open.
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        SetupsPanel.Visibility = Visibility.Hidden;
        ConvergencePanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;
        TickersPanel.Visibility = Visibility.Hidden;
        CommunityPanel.Visibility = Visibility.Hidden;
        TickerChatPanel.Visibility = Visibility.Visible;
        TickerChatPanel.Open(App.Current.Community, ticker);
    }

    private void CloseTickerChat()
    {
        // Polling is stopped before hiding, so no request keeps running behind a closed panel.
        TickerChatPanel.StopPolling();
        TickerChatPanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
    }

    /// <summary>Private DMs never leave the license plumbing — no portal link behind this.</summary>
    private void OpenMail(CommunityClient client, string username)
    {
        // Hides the widest set of panels, including reports, about and library, and stops ticker
        // chat polling before mail opens.
        DimLayer.Visibility = Visibility.Visible;
        OverlayHost.Visibility = Visibility.Visible;
        Dashboard.IsHitTestVisible = false;
        HideWizardChrome();
        SettingsPanel.Visibility = Visibility.Hidden;
        TradesPanel.Visibility = Visibility.Hidden;
        TradePrompt.Visibility = Visibility.Hidden;
        CardStateView.Visibility = Visibility.Hidden;
        WatchlistsPanel.Visibility = Visibility.Hidden;
        WatchlistItemPanel.Visibility = Visibility.Hidden;
        SetupsPanel.Visibility = Visibility.Hidden;
        ConvergencePanel.Visibility = Visibility.Hidden;
        SwingsManagePanel.Visibility = Visibility.Hidden;
        TickersPanel.Visibility = Visibility.Hidden;
        CommunityPanel.Visibility = Visibility.Hidden;
        TickerChatPanel.StopPolling();
        TickerChatPanel.Visibility = Visibility.Hidden;
        LibraryPanel.Visibility = Visibility.Hidden;
        AboutPanel.Visibility = Visibility.Hidden;
        ReportsPanel.Visibility = Visibility.Hidden;
        MailPanel.Visibility = Visibility.Visible;
        MailPanel.Open(client, username);
    }

    private void CloseMail()
    {
        // Mail polling stops before the panel hides and the dashboard takes input again.
        MailPanel.StopPolling();
        MailPanel.Visibility = Visibility.Hidden;
        OverlayHost.Visibility = Visibility.Hidden;
        DimLayer.Visibility = Visibility.Hidden;
        Dashboard.IsHitTestVisible = true;
    }
}
