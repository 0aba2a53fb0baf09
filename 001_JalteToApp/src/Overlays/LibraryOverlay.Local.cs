using JalteTo.Core.Community;
using JalteTo.Core.Display;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;
using JalteTo.Core.Swing;

namespace JalteTo.App.Overlays;

// Your own shares against what this PC still holds, and updating a share you already made.
public partial class LibraryOverlay
{
    /// <summary>Whether your share is no longer saved on this PC: no setup, cube, swing cube or
    /// color scheme of that name, or thresholds that no longer match the shared ones.</summary>
    private bool MissingLocally(ShareItem item) => item.Kind switch
    {
        ShareKinds.Setup => !SafeLoad(() => SetupBook.Load(_dataRoot).Setups, [])
            .Any(s => string.Equals(s.Name, item.Name, StringComparison.OrdinalIgnoreCase)),
        ShareKinds.Convergence => LocalCube(item) is null,
        ShareKinds.Swing => !SafeLoad(() => SwingBook.Load(_dataRoot).Cubes, [])
            .Any(c => string.Equals(c.Name, item.Name, StringComparison.OrdinalIgnoreCase)),
        ShareKinds.Appearance => SafeLoad<AppearanceTemplate?>(() => AppearanceTemplateBook.Load(_dataRoot).Find(item.Name), null) is null,
        ShareKinds.Thresholds => SafeLoad(() => Thresholds.Load(_dataRoot), new Thresholds()) is var t
            && ShareRules.Normalize(item.Kind, ShareRules.ThresholdsPayload(t), item.Name)
               != ShareRules.Normalize(item.Kind, item.Payload, item.Name),
        _ => false,
    };

    /// <summary>Replaces your existing share with the form's name, description and payload (and the
    /// results when there are enough). Discussion is not notified.</summary>
    private Task UpdateExistingAsync(ShareItem existing, string payload) =>
        ApplyUpdateAsync(existing, NameBox!.Text.Trim(), ShareDescription(), payload, SelectedResultsJson());
}
