using JalteTo.Core.License;
using JalteTo.Core.Settings;

namespace JalteTo.Core.Wizard;

/// <summary>
/// Which first-run screen comes next. <see cref="OverlayKind.None"/> means no overlay: the
/// dashboard. The caller still routes to Subscribe when the licence server gave no answer.
/// </summary>
public static class WizardGate
{
    /// <summary>The disclaimer first unless it was accepted and "don't ask again" was ticked, and
    /// the acceptance on record (DisclaimerAckFile) isn't of a different disclaimer version.</summary>
    public static OverlayKind StartupOverlay(IAppSettings settings) =>
        settings.DisclaimerAccepted && settings.SkipDisclaimer
        && DisclaimerAckFile.Load().Version is null or DisclaimerInfo.Version
            ? ContinueAfterDisclaimer(settings)
            : OverlayKind.Disclaimer;

    /// <summary>An unfinished wizard starts at Welcome; a finished one without access goes to Subscribe.</summary>
    public static OverlayKind ContinueAfterDisclaimer(IAppSettings settings)
    {
        if (!settings.WizardCompleted) return OverlayKind.Welcome;
        if (!SubscriptionStatus.HasAccess(settings.SubscriptionStatus)) return OverlayKind.Subscribe;
        return OverlayKind.None;
    }

    /// <summary>Any saved Paddle customer, subscription or transaction id.</summary>
    public static bool HasSavedLicenseIds(IAppSettings settings) =>
        !string.IsNullOrWhiteSpace(settings.PaddleCustomerId)
        || !string.IsNullOrWhiteSpace(settings.PaddleSubscriptionId)
        || !string.IsNullOrWhiteSpace(settings.PaddleTransactionId);

    /// <summary>Disclaimer accepted, wizard finished and the subscription has access.</summary>
    public static bool IsDashboardUnlocked(IAppSettings settings) =>
        settings.DisclaimerAccepted && ContinueAfterDisclaimer(settings) == OverlayKind.None;
}
