using JalteTo.Core.Settings;

namespace JalteTo.App.Services;

/// <summary>
/// The Horizon sources the history builds use per item (HorizonTicks: "KEY=source" pairs joined
/// by ';', e.g. "VA=yahoo;C=yahoo;R1=edgar"). VA is the volume-profile history, C the C1/C3/C5
/// comparison with the S&amp;P, R1 the weekly build.
/// </summary>
public static class HorizonDefaults
{
    /// <summary>The picks a new install starts with: free sources, no key needed.</summary>
    public static readonly IReadOnlyList<(string Key, string Source)> Picks =
        [("VA", "yahoo"), ("C", "yahoo"), ("R1", "edgar")];

    /// <summary>Adds the default pick for every item the stored ticks don't name (a new install,
    /// or an item added since the ticks were saved), keeping every pick the user made, and saves
    /// once when anything was added.</summary>
    public static void Migrate(IAppSettings settings)
    {
        var ticks = (settings.HorizonTicks ?? "").Trim().TrimEnd(';');
        var named = ticks.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=')[0].Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var added = Picks.Where(p => !named.Contains(p.Key)).Select(p => p.Key + "=" + p.Source).ToList();
        if (added.Count == 0) return;
        settings.HorizonTicks = string.Join(";", ticks.Length == 0 ? added : added.Prepend(ticks));
        settings.Save();
    }
}
