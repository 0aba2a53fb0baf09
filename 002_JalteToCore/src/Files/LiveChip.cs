namespace JalteTo.Core.Files;

/// <summary>A status chip on the Live panel: label, fill colour and tooltip.</summary>
public sealed class LiveChip
{
    public string Label { get; init; } = "--";
    /// <summary>Hex fill colour.</summary>
    public string Fill { get; init; } = "#2C3642";
    public string Tip { get; init; } = "";

    /// <summary>
    /// Uses the same neutral fill as the default.
    /// </summary>
    public static LiveChip Missing(string label, string tip) =>
        new() { Label = label, Fill = "#2C3642", Tip = tip };
}
