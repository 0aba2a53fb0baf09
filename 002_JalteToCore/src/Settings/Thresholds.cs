using System.Globalization;
using System.Text.Json;

namespace JalteTo.Core.Settings;

/// <summary>
/// The operator's threshold values (thresholds.json): only values that differ from the catalogue
/// defaults are kept, each clamped to its bounds. Unknown keys are dropped.
/// </summary>
public sealed class Thresholds
{
    private readonly SortedDictionary<string, decimal> _overrides = new(StringComparer.Ordinal);

    /// <summary>The values in effect for the running app.</summary>
    public static Thresholds Current { get; set; } = new();

    /// <summary>Changed values by catalogue key.</summary>
    public IReadOnlyDictionary<string, decimal> Overrides => _overrides;

    public int ModifiedCount => _overrides.Count;

    /// <summary>The value for a key: the override, else the default (0 for an unknown key).</summary>
    public decimal Get(string key) =>
        _overrides.TryGetValue(key, out var v) ? v : ThresholdCatalog.Find(key)?.Default ?? 0m;

    /// <summary>Keeps known keys, clamped to their bounds; values equal to the default are not overrides.</summary>
    public static Thresholds FromValues(IEnumerable<KeyValuePair<string, decimal>> values)
    {
        var t = new Thresholds();
        foreach (var (key, raw) in values)
        {
            if (ThresholdCatalog.Find(key) is not { } def) continue;
            var v = Math.Clamp(raw, def.Min, def.Max);
            if (v != def.Default) t._overrides[def.Key] = v;
        }
        return t;
    }

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "thresholds.json");

    /// <summary>Missing or unreadable file → all defaults.</summary>
    public static Thresholds Load(string dataRoot)
    {
        try
        {
            var path = FilePath(dataRoot);
            if (!File.Exists(path)) return new();
            var values = JsonSerializer.Deserialize<Dictionary<string, decimal>>(File.ReadAllText(path));
            return values is null ? new() : FromValues(values);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Save(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        File.WriteAllText(FilePath(dataRoot), JsonSerializer.Serialize(_overrides, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>"defaults", or the changed values as key=value, for stamping on setup hits.</summary>
    public string Describe() => ModifiedCount == 0
        ? "defaults"
        : string.Join(", ", _overrides.Select(p => p.Key + "=" + p.Value.ToString(CultureInfo.InvariantCulture)));
}

/// <summary>The current threshold values, read through <see cref="Thresholds.Current"/>.</summary>
public static class Th
{
    private static decimal V(string key) => Thresholds.Current.Get(key);

    public static decimal VsSpikeRatio => V("vs.spikeRatio");
    public static decimal AvMinRelVol => V("av.minRelVol");
    public static decimal BbBreakBuffer => V("bb.breakBuffer");
    public static decimal BbSqueezeWidthPct => V("bb.squeezeWidthPct");
    public static decimal FrBandAtr => V("fr.bandAtr");
    public static decimal PreMaxDistAtr => V("pre.maxDistAtr");
    public static decimal WashMinRelVol => V("wash.minRelVol");
    public static decimal WashMaxBodyOfRange => V("wash.maxBodyOfRange");
    public static decimal WashMaxRangeAtr => V("wash.maxRangeAtr");
    public static decimal WashMaxMoveAtr => V("wash.maxMoveAtr");
    public static int WashConfirmBars => (int)V("wash.confirmBars");
    public static decimal IconBagholderPct => V("icon.bagholderPct");
    public static decimal IconNearLevelPct => V("icon.nearLevelPct");
    public static decimal IconRejectRelVol => V("icon.rejectRelVol");
    public static decimal WrOverbought => V("wr.overbought");
    public static decimal WrOversold => V("wr.oversold");
    public static int WrMinBars => (int)V("wr.minBars");
    public static int RsMinBars => (int)V("rs.minBars");
    public static int EnTimeoutBars => (int)V("en.timeoutBars");
    public static decimal SrLeading => V("sr.leading");
    public static decimal C1High => V("c1.high");
    public static decimal C3LowBeta => V("c3.lowBeta");
}
