/*
 * Checks which startup overlay the saved settings select and when the dashboard unlocks. It also
 * checks whether any saved payment id counts as a license.
 */
using JalteTo.Core.Settings;
using JalteTo.Core.Tests.Settings;
using JalteTo.Core.Wizard;

namespace JalteTo.Core.Tests.Wizard;

public class WizardGateTests
{
    [Theory]
    [InlineData(false, false, true, "active", OverlayKind.Disclaimer, false)]
    [InlineData(true, false, true, "active", OverlayKind.Disclaimer, true)]
    [InlineData(true, true, false, "active", OverlayKind.Welcome, false)]
    [InlineData(true, true, true, "none", OverlayKind.Subscribe, false)]
    [InlineData(true, true, true, "past_due", OverlayKind.None, true)]
    [InlineData(true, true, true, "Active", OverlayKind.None, true)]
    public void Startup_picks_the_first_unfinished_step(bool accepted, bool skip, bool wizardDone, string status,
        OverlayKind expected, bool unlocked)
    {
        var settings = ProxySettings.Create(
            (nameof(IAppSettings.DisclaimerAccepted), accepted),
            (nameof(IAppSettings.SkipDisclaimer), skip),
            (nameof(IAppSettings.WizardCompleted), wizardDone),
            (nameof(IAppSettings.SubscriptionStatus), status));

        Assert.Equal(expected, WizardGate.StartupOverlay(settings));
        Assert.Equal(unlocked, WizardGate.IsDashboardUnlocked(settings));
    }

    [Theory]
    [InlineData("", "", "", false)]
    [InlineData("", "sub_1", "", true)]
    [InlineData("  ", "", "txn_1", true)]
    public void Saved_license_ids_are_any_paddle_id(string customer, string subscription, string transaction, bool expected)
    {
        var settings = ProxySettings.Create(
            (nameof(IAppSettings.PaddleCustomerId), customer),
            (nameof(IAppSettings.PaddleSubscriptionId), subscription),
            (nameof(IAppSettings.PaddleTransactionId), transaction));

        Assert.Equal(expected, WizardGate.HasSavedLicenseIds(settings));
    }
}
