namespace JalteTo.Core.Settings;

/// <summary>
/// Reads the per-metric source picks in the HorizonTicks setting: pairs such as
/// "VA=fmp;C=yahoo;R1=edgar" (';' or ',' between pairs). Sources are fmp, yahoo, edgar, local
/// or flux.
/// </summary>
public static class HorizonPrefs
{
    public static readonly string[] Sources = ["fmp", "yahoo", "edgar", "local", "flux"];

    /// <summary>
    /// The source picked for a metric key (case-insensitive), else the default: FMP when a key is
    /// saved, otherwise Yahoo (EDGAR for the weekly R1 filings, which Yahoo does not supply).
    /// </summary>
    public static string Chosen(string? horizonTicks, string key, bool hasFmp)
    {
        foreach (var pair in (horizonTicks ?? "").Split([';', ','], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2 && string.Equals(parts[0], key, StringComparison.OrdinalIgnoreCase)
                && Sources.Contains(parts[1].ToLowerInvariant()))
                return parts[1].ToLowerInvariant();
        }
        if (hasFmp) return "fmp";
        return string.Equals(key, "R1", StringComparison.OrdinalIgnoreCase) ? "edgar" : "yahoo";
    }
}
