/*
 * Runs the first-run setup as one control with four step panels, where only the current step's
 * panel is visible. Start copies the saved settings into the inputs and picks the opening step.
 * Show swaps the panels and works out the Back and Next buttons, and Next_Click checks and saves
 * the current step before moving on. The Subscribe step stays locked until HasAccess, read from
 * the saved licence status, is true. A plan button raises OpenCheckout, then the host calls
 * NotifyCheckoutCompleted and later NotifyEntitlementVerified, and _waitingForCheckout ties these
 * two calls together. Once WizardCompleted is set, Subscribe becomes the final step.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using JalteTo.App.Services;
using JalteTo.Core.Connections;
using JalteTo.Core.License;
using JalteTo.Core.Paddle;
using JalteTo.Core.Settings;
using JalteTo.Core.Wizard;

namespace JalteTo.App.Overlays;

/// <summary>
/// The first-run wizard: Welcome → data folder → Subscribe → API keys. Subscribe asks the app to
/// run checkout (OpenCheckout with "plan_monthly" / "plan_annual"); it moves on only once the
/// licence answer saved in settings gives access. Finishing marks the wizard done and raises
/// Finished; <see cref="BuildsRequested"/> says whether to start the history builds.
/// </summary>
public partial class WizardHost : UserControl
{
    /// <summary>
    /// Back moves to the previous entry in this array, and Start uses it to check the step it is
    /// given. Next_Click has its own switch, so a new step must be added in both places.
    /// </summary>
    private static readonly OverlayKind[] Steps = [OverlayKind.Welcome, OverlayKind.DataFolder, OverlayKind.Subscribe, OverlayKind.ApiKeys];
    private IAppSettings? _settings;
    private FmpConnectionTester? _fmp;
    private TradierConnectionTester? _tradier;
    private OverlayKind _step = OverlayKind.Welcome;
    /// <summary>
    /// A plan click or a completed checkout sets this flag, and the verification callback clears
    /// it. A verification that arrives with no checkout pending is ignored.
    /// </summary>
    private bool _waitingForCheckout;

    public event Action? Finished;
    public event Action<string>? OpenCheckout;
    public event Action? ResetDisclaimer;
    public event Action? ResetSubscription;

    /// <summary>True when the user asked for the history builds on the last step.</summary>
    public bool BuildsRequested { get; private set; }

    public WizardHost()
    {
        InitializeComponent();
    }

    /// <summary>Opens the wizard at <paramref name="step"/> (Welcome for anything that isn't a wizard step).</summary>
    public void Start(IAppSettings settings, OverlayKind step, FmpConnectionTester fmp, TradierConnectionTester tradier)
    {
        _settings = settings;
        _fmp = fmp;
        _tradier = tradier;
        // These resets stop a reopened wizard from keeping an old pending checkout or the builds
        // choice from an earlier run.
        _waitingForCheckout = false;
        BuildsRequested = false;
        FirstNameBox.Text = settings.FirstName ?? "";
        EmailBox.Text = settings.AccountEmail ?? "";
        // When no folder is saved, the box shows the path DataFolder.Resolve returns for these
        // settings.
        FolderBox.Text = string.IsNullOrWhiteSpace(settings.DataFolderPath) ? DataFolder.Resolve(settings) : settings.DataFolderPath;
        PortableBox.IsChecked = settings.UsePortableMode;
        FmpBox.Password = settings.FmpApiKey ?? "";
        TradierBox.Password = settings.TradierToken ?? "";
        BuildPlans();
        // Any kind that is not in Steps starts the wizard at Welcome.
        Show(Array.IndexOf(Steps, step) >= 0 ? step : OverlayKind.Welcome);
    }

    private void Show(OverlayKind step)
    {
        _step = step;
        WelcomeStep.Visibility = Vis(step == OverlayKind.Welcome);
        FolderStep.Visibility = Vis(step == OverlayKind.DataFolder);
        SubscribeStep.Visibility = Vis(step == OverlayKind.Subscribe);
        KeysStep.Visibility = Vis(step == OverlayKind.ApiKeys);
        StepHeader.Title = step switch
        {
            OverlayKind.DataFolder => "Data folder",
            OverlayKind.Subscribe => "Choose your plan",
            OverlayKind.ApiKeys => "Market data keys",
            _ => "Welcome to JalteTo",
        };
        // A finished wizard reopened at Subscribe (lapsed plan, test reset) has nothing before it.
        BackButton.Visibility = Vis(step != OverlayKind.Welcome && !(step == OverlayKind.Subscribe && _settings!.WizardCompleted));
        NextButton.Content = step == OverlayKind.ApiKeys || (step == OverlayKind.Subscribe && _settings!.WizardCompleted) ? "Finish" : "Next";
        // Next stays disabled on Subscribe until access is granted. NotifyCheckoutCompleted also
        // disables it while the licence answer is pending.
        NextButton.IsEnabled = step != OverlayKind.Subscribe || HasAccess;
        StatusText.Text = step == OverlayKind.Subscribe && HasAccess ? "Your plan is active." : "";
    }

    private bool HasAccess => SubscriptionStatus.HasAccess(_settings?.SubscriptionStatus);

    private void BuildPlans()
    {
        PlanHost.Children.Clear();
        foreach (var plan in TickerPlan.Paid)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Each paid plan gets two buttons, and their keys are the plan Id followed by
            // "_annual" or "_monthly". Both buttons dock right, so Annual, added first, sits at
            // the far right. The text block added last fills the remaining width.
            foreach (var (label, key) in new[] { ($"Annual ${plan.AnnualUsd:0}", plan.Id + "_annual"), ($"Monthly ${plan.MonthlyUsd:0}", plan.Id + "_monthly") })
            {
                var b = new Button { Content = label, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
                b.Click += (_, _) =>
                {
                    // The flag is set before the event is raised, so a verification that comes
                    // back for this checkout is accepted.
                    _waitingForCheckout = true;
                    StatusText.Text = "Complete the payment in the checkout window…";
                    OpenCheckout?.Invoke(key);
                };
                DockPanel.SetDock(b, Dock.Right);
                row.Children.Add(b);
            }
            row.Children.Add(new TextBlock
            {
                Text = $"{plan.Name} · {plan.MaxTickers} tickers\n{plan.Blurb}", TextWrapping = TextWrapping.Wrap,
                Foreground = System.Windows.Media.Brushes.White, VerticalAlignment = VerticalAlignment.Center,
            });
            PlanHost.Children.Add(row);
        }
    }

    /// <summary>Checkout finished: keeps the Paddle ids (the licence check reads the transaction id
    /// from settings) and waits for the entitlement.</summary>
    public void NotifyCheckoutCompleted(CheckoutCompletedInfo info)
    {
        // Before Start has run there are no settings to write to, so the call is dropped.
        if (_settings is null) return;
        // Only non-empty ids overwrite stored ones, so a partial result keeps the earlier values.
        if (!string.IsNullOrWhiteSpace(info.TransactionId)) _settings.PaddleTransactionId = info.TransactionId;
        if (!string.IsNullOrWhiteSpace(info.SubscriptionId)) _settings.PaddleSubscriptionId = info.SubscriptionId;
        if (!string.IsNullOrWhiteSpace(info.CustomerId)) _settings.PaddleCustomerId = info.CustomerId;
        if (!string.IsNullOrWhiteSpace(info.PriceId)) _settings.PaddlePriceId = info.PriceId;
        // The ids are saved now, before the entitlement answer comes back.
        _settings.Save();
        _waitingForCheckout = true;
        StatusText.Text = "Payment received. Confirming your subscription…";
        NextButton.IsEnabled = false;
    }

    /// <summary>The licence lookup after checkout is done: moves on when it granted access.</summary>
    public void NotifyEntitlementVerified()
    {
        if (!_waitingForCheckout) return;
        _waitingForCheckout = false;
        // The flag is already cleared at this point, so a late answer cannot push the wizard
        // forward from another step.
        if (_step != OverlayKind.Subscribe) return;
        if (!HasAccess)
        {
            StatusText.Text = "We couldn't confirm the subscription yet. Paddle can take a minute: try the plan again, or contact support.";
            return;
        }
        StatusText.Text = "Your plan is active.";
        // This goes through Next_Click, so the Subscribe branch still chooses between Finish and
        // ApiKeys.
        Next_Click(this, new RoutedEventArgs());
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_settings is null) return;
        switch (_step)
        {
            case OverlayKind.Welcome:
                // The name and email are trimmed and saved as typed. Empty values are allowed.
                _settings.FirstName = FirstNameBox.Text.Trim();
                _settings.AccountEmail = EmailBox.Text.Trim();
                _settings.Save();
                Show(OverlayKind.DataFolder);
                break;
            case OverlayKind.DataFolder:
                // If the folder is rejected, the wizard stays on this step and SaveFolder has
                // already set the status message.
                if (!SaveFolder()) return;
                Show(OverlayKind.Subscribe);
                break;
            case OverlayKind.Subscribe:
                // This check covers the automatic advance from NotifyEntitlementVerified as well
                // as the Next button.
                if (!HasAccess) return;
                if (_settings.WizardCompleted) Finish();
                else Show(OverlayKind.ApiKeys);
                break;
            default:
                // The keys are set here but not saved. Finish's Save stores them together with
                // WizardCompleted.
                _settings.FmpApiKey = FmpBox.Password.Trim();
                _settings.TradierToken = TradierBox.Password.Trim();
                // The host reads this after Finished is raised.
                BuildsRequested = BuildBox.IsChecked == true;
                Finish();
                break;
        }
    }

    private void Finish()
    {
        // WizardCompleted is set before Finished, so a wizard later reopened at Subscribe treats
        // that step as the last one.
        _settings!.WizardCompleted = true;
        _settings.Save();
        Finished?.Invoke();
    }

    private bool SaveFolder()
    {
        // In portable mode the path is not checked and DataFolderPath keeps its old value. Resolve
        // decides the folder.
        _settings!.UsePortableMode = PortableBox.IsChecked == true;
        if (!_settings.UsePortableMode)
        {
            var path = FolderBox.Text.Trim();
            // IsPathFullyQualified rejects relative paths such as "data" and drive-relative paths
            // such as "C:data", but accepts "C:\data".
            if (path.Length == 0 || !Path.IsPathFullyQualified(path))
            {
                StatusText.Text = "Pick a full folder path.";
                return false;
            }
            _settings.DataFolderPath = path;
        }
        try
        {
            // CreateDirectory does nothing if the folder already exists and creates any missing
            // parent folders. If it fails, the method returns before Save.
            Directory.CreateDirectory(DataFolder.Resolve(_settings));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            StatusText.Text = "Can't use that folder: " + ex.Message;
            return false;
        }
        _settings.Save();
        return true;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        var i = Array.IndexOf(Steps, _step);
        // At Welcome the index is 0, so Back does nothing.
        if (i > 0) Show(Steps[i - 1]);
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "JalteTo data folder" };
        // The dialog opens in the current folder only if that folder exists.
        if (Directory.Exists(FolderBox.Text)) dialog.InitialDirectory = FolderBox.Text;
        if (dialog.ShowDialog(Window.GetWindow(this)) == true)
        {
            FolderBox.Text = dialog.FolderName;
            // Choosing a folder turns portable mode off, so SaveFolder checks and stores the
            // chosen path.
            PortableBox.IsChecked = false;
        }
    }

    private async void TestFmp_Click(object sender, RoutedEventArgs e)
    {
        // The tester is null until Start runs. The key is trimmed here the same way Next_Click
        // trims it.
        if (_fmp is not null) await TestKeyAsync(FmpTestButton, "FMP", () => _fmp.TestAsync(FmpBox.Password.Trim()));
    }

    private async void TestTradier_Click(object sender, RoutedEventArgs e)
    {
        if (_tradier is not null) await TestKeyAsync(TradierTestButton, "Tradier", () => _tradier.TestAsync(TradierBox.Password.Trim()));
    }

    /// <summary>Runs one key test with its button off; the testers answer every failure with a message.</summary>
    private async Task TestKeyAsync(Button button, string name, Func<Task<JalteTo.Core.Connections.ConnectionTestResult>> test)
    {
        // Disabling the button stops a second test from overlapping the first. The finally block
        // turns it back on even if the test throws.
        button.IsEnabled = false;
        StatusText.Text = $"Testing {name}…";
        try { StatusText.Text = (await test()).Message; }
        finally { button.IsEnabled = true; }
    }

    private void ResetSubscription_Click(object sender, RoutedEventArgs e) => ResetSubscription?.Invoke();
    private void ResetDisclaimer_Click(object sender, RoutedEventArgs e) => ResetDisclaimer?.Invoke();

    /// <summary>
    /// Collapsed, unlike Hidden, lets the inactive steps take up no layout space.
    /// </summary>
    private static Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
}
