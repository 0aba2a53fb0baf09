using System.Globalization;
using System.Text.Json;
using JalteTo.Core.Market;

namespace JalteTo.Core.Display;

/// <summary>
/// The dashboard header's look, kept in the header_style.json sidecar: colours as hex (null keeps
/// the built-in colour), bold switches, and which market chips show and how.
/// </summary>
public sealed class HeaderStyle
{
    public string? HeaderBackground { get; set; }
    public string? HeaderFont { get; set; }
    public string? HeaderAccent { get; set; }
    public string? WordmarkFlux { get; set; }
    public string? WordmarkScalper { get; set; }
    public string? WelcomeName { get; set; }
    public bool WelcomeGlow { get; set; }
    public string? WelcomeGlowColor { get; set; }
    public string? NoticeBackground { get; set; }
    public string? NoticeFont { get; set; }
    public bool TopBold { get; set; }
    public bool InfoBold { get; set; }
    public bool MarketChipsBold { get; set; }
    public string? InfoBandBackground { get; set; }
    public string? InfoBackground { get; set; }
    public string? InfoFont { get; set; }
    public string? InfoAccent { get; set; }
    public string? MarketUp { get; set; }
    public string? MarketDown { get; set; }
    public string? MarketValue { get; set; }
    /// <summary>Instrument folders shown as market chips, in order. Empty shows the defaults.</summary>
    public List<string> MarketSymbols { get; set; } = [];
    public MarketDisplay MarketDisplay { get; set; }
    /// <summary>The toolbar shows its icons without their labels.</summary>
    public bool ToolbarIconsOnly { get; set; }

    /// <summary>The style the header paints with; replaced whole, never edited in place.</summary>
    public static HeaderStyle Current { get; set; } = new();

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>A copy whose edits don't reach this style.</summary>
    public HeaderStyle Clone()
    {
        var c = (HeaderStyle)MemberwiseClone();
        c.MarketSymbols = [.. MarketSymbols];
        return c;
    }

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "header_style.json");

    /// <summary>The picked instruments in picked order; unknown folders are skipped, and an
    /// empty pick gives the default set.</summary>
    public IEnumerable<MarketInstrument> EnabledInstruments()
    {
        var picks = MarketSymbols is { Count: > 0 } ? MarketSymbols : MarketInstruments.Defaults;
        foreach (var folder in picks.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var inst = MarketInstruments.All.FirstOrDefault(i => string.Equals(i.Folder, folder?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (inst is not null) yield return inst;
        }
    }

    /// <summary>
    /// Chip texts for one instrument: the value, the change as the display mode asks, and the
    /// change itself for colouring (null when unknown). No quote gives a dash and no change.
    /// </summary>
    public static (string Value, string Change, decimal? Delta) Format(MarketInstrument inst, MarketQuote? quote, MarketDisplay display)
    {
        if (quote is null) return ("—", "", null);
        var culture = CultureInfo.CurrentCulture;
        string value = inst.Prefix + quote.Price.ToString(inst.Format, culture) + inst.Suffix;
        decimal? change = quote.Change;
        decimal prior = quote.Price - (change ?? 0m);
        string abs = change is { } c ? c.ToString("+0.00;-0.00;0.00", culture) : "";
        string pct = change is { } d && prior != 0 ? (d / prior * 100m).ToString("+0.00;-0.00;0.00", culture) + "%" : "";
        return display switch
        {
            MarketDisplay.ValueAndPercent => (value, pct, change),
            MarketDisplay.PercentOnly => ("", pct, change),
            MarketDisplay.ChangeOnly => ("", abs, change),
            MarketDisplay.ValueOnly => (value, "", change),
            _ => (value, abs, change),
        };
    }

    /// <summary>Missing or unreadable → the built-in look (an empty style).</summary>
    public static HeaderStyle Load(string dataRoot)
    {
        try
        {
            var path = FilePath(dataRoot);
            return File.Exists(path) ? JsonSerializer.Deserialize<HeaderStyle>(File.ReadAllText(path), Json) ?? new() : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Save(string dataRoot)
    {
        Directory.CreateDirectory(dataRoot);
        File.WriteAllText(FilePath(dataRoot), JsonSerializer.Serialize(this, Json));
    }
}
