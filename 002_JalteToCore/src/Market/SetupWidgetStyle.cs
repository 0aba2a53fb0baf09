/*
 * Holds the setup widget's editable colors and display flags, one shared current instance, and its
 * JSON file under the data root. Load and Save round-trip the whole object through one camelCase
 * JSON file. Load falls back to a default instance when the file is missing or unreadable. Both
 * Load and Save clamp StatusFill to 0..100. ColorFor picks a status color, and StatusFillAlpha
 * turns the fill percent into an alpha byte.
 */
namespace JalteTo.Core.Market;

/// <summary>User-editable widget colors/behavior.</summary>
public sealed class SetupWidgetStyle
{
    public string PinColor { get; set; } = "#F2C94C";
    public string HitColor { get; set; } = "#3DDC84";
    public string MissColor { get; set; } = "#FF9E9E";
    public const string DefaultPin = "#F2C94C";
    public const string DefaultHit = "#3DDC84";
    public const string DefaultMiss = "#FF9E9E";
    public const string DefaultExp = "#C9A6FF";
    /// <summary>
    /// This is a percent. The setter accepts any int, so out-of-range values are clamped only on
    /// load, on save and when converted to alpha.
    /// </summary>
    public int StatusFill { get; set; } = DefaultStatusFill;
    public const string DefaultHighlight = "#402F80ED";
    public const int DefaultStatusFill = 60;
    public const string DefaultHeaderAccent = "#3DDC84";
    public const string DefaultConvMetFont = "#3DDC84";
    public const string DefaultConvMetFill = "#303DDC84";
    public const string DefaultConvWaitFont = "#F2C94C";
    public const string DefaultConvWaitFill = "#30F2C94C";
    public const string DefaultMoveUp = "#3DDC84";
    public const string DefaultMoveDown = "#FF6666";
    public string HighlightColor { get; set; } = "#402F80ED";
    public bool BoldRealized { get; set; } = true;
    public bool HoverHighlight { get; set; } = true;
    public bool HoverDetails { get; set; } = true;
    public bool SaveSession { get; set; } = true;

    /// <summary>
    /// The applied appearance; setting null restores the defaults.
    /// </summary>
    public static SetupWidgetStyle Current
    {
        get => _current;
        // Null is replaced with a fresh default instance, so Current never returns null.
        set => _current = value ?? new SetupWidgetStyle();
    }
    /// <summary>
    /// The field is volatile, so a style assigned on one thread is read fresh by others rather than
    /// from a cached copy.
    /// </summary>
    private static volatile SetupWidgetStyle _current = new();

    /// <summary>
    /// Expired has no editable property and always uses DefaultExp. Active, and any status not
    /// listed, falls back to PinColor.
    /// </summary>
    public string ColorFor(SetupStatus status) => status switch
    {
        SetupStatus.Hit => HitColor,
        SetupStatus.Miss => MissColor,
        SetupStatus.Expired => DefaultExp,
        _ => PinColor,
    };

    /// <summary>Converts StatusFill (0..100 percent) to the ARGB byte it occupies in hex brushes.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public byte StatusFillAlpha => (byte)Math.Round(ClampStatusFill(StatusFill) * 255.0 / 100.0);
    /// <summary>
    /// The 0..100 bounds keep StatusFillAlpha inside a byte. For example, 60 gives 60 * 255 / 100 =
    /// 153, and 150 is clamped to 100 and gives 255.
    /// </summary>
    public static int ClampStatusFill(int percent) => Math.Clamp(percent, 0, 100);
    public bool HeaderBold { get; set; } = true;
    public bool HeaderMatchTop { get; set; } = true;
    public string? FontColor { get; set; }
    public string? StatusFontColor { get; set; }
    public string ConvMetFont { get; set; } = "#3DDC84";
    public string ConvMetFill { get; set; } = "#303DDC84";
    public string ConvWaitFont { get; set; } = "#F2C94C";
    public string ConvWaitFill { get; set; } = "#30F2C94C";
    /// <summary>
    /// HighlightMode and RowLayout have no initializer, so a new style starts them at their enum's
    /// zero value.
    /// </summary>
    public SetupHighlightMode HighlightMode { get; set; }
    public string MoveUpColor { get; set; } = "#3DDC84";
    public string MoveDownColor { get; set; } = "#FF6666";
    public SetupRowLayout RowLayout { get; set; }
    public bool BoldRows { get; set; }
    public string? HeaderBackground { get; set; }
    public string? HeaderFont { get; set; }
    public string? HeaderAccent { get; set; }
    public bool PillsUseHeader { get; set; }
    public string? BodyBackground { get; set; }

    // Swing tints, one per kind.
    public const string DefaultSwingBuild = "#7B6CF6";
    public const string DefaultSwingCryptoTile = "#5B4FCF";
    public const string DefaultSwingStockTile = "#2F6B4F";
    public const string DefaultSwingDayBar = "#5A55D6";
    public const string DefaultSwingStripFail = "#F0A860";
    public const string DefaultSwingStripTarget = "#8F8FFF";
    public const string DefaultSwingAwayBack = "#FFF4C2";
    public string SwingBuild { get; set; } = DefaultSwingBuild;
    public string SwingCryptoTile { get; set; } = DefaultSwingCryptoTile;
    public string SwingStockTile { get; set; } = DefaultSwingStockTile;
    public string SwingDayBar { get; set; } = DefaultSwingDayBar;
    public string SwingStripFail { get; set; } = DefaultSwingStripFail;
    public string SwingStripTarget { get; set; } = DefaultSwingStripTarget;
    public string? SwingAwayFont { get; set; }
    public string SwingAwayBack { get; set; } = DefaultSwingAwayBack;
    public bool SwingLevelsUseConvergence { get; set; } = true;

    /// <summary>Shallow copy of this style.</summary>
    public SetupWidgetStyle Clone() => (SetupWidgetStyle)MemberwiseClone();

    /// <summary>
    /// Names are written in camelCase and read case-insensitively. Enums are stored as camelCase
    /// strings, so the file stays readable when indented.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(System.Text.Json.JsonNamingPolicy.CamelCase) },
    };

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "setups_widget.json");

    public static SetupWidgetStyle Load(string dataRoot)
    {
        try
        {
            string path = FilePath(dataRoot);
            // A missing file is not an error; the caller gets a default style.
            if (!File.Exists(path))
                return new SetupWidgetStyle();
            // A file holding JSON null yields defaults. Properties absent from the file keep their
            // initializer values, because deserialization fills a newly constructed instance.
            var style = System.Text.Json.JsonSerializer.Deserialize<SetupWidgetStyle>(File.ReadAllText(path), Json) ?? new SetupWidgetStyle();
            style.StatusFill = ClampStatusFill(style.StatusFill);
            return style;
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access errors are swallowed; any other exception reaches the
            // caller.
            return new SetupWidgetStyle();
        }
    }

    public void Save(string dataRoot)
    {
        // This clamps the live instance itself, so saving can change StatusFill on the object
        // being saved.
        StatusFill = ClampStatusFill(StatusFill);
        Directory.CreateDirectory(dataRoot);
        // StatusFillAlpha carries JsonIgnore, so only the StatusFill percent is stored, and the
        // alpha is recomputed after loading.
        File.WriteAllText(FilePath(dataRoot), System.Text.Json.JsonSerializer.Serialize(this, Json));
    }
}
