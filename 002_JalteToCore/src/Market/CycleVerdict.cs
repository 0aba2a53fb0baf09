namespace JalteTo.Core.Market;

/// <summary>
/// A ticker's cycle score for each side (0–100, months → weeks → days), whether the cycle
/// runs against each side, and the parts and reasons behind the score.
/// </summary>
public sealed class CycleVerdict
{
    public int Long { get; init; }
    public int Short { get; init; }
    public bool? AgainstLong { get; init; }
    public bool? AgainstShort { get; init; }
    /// <summary>The daily swing level where the better side's idea fails.</summary>
    public decimal? FailLevel { get; init; }
    public string Label { get; init; } = "";
    public IReadOnlyList<(string Name, int Points, int Max)> Parts { get; init; } = [];
    public IReadOnlyList<(string Group, char Mark, string Title, string Detail)> Reasons { get; init; } = [];

    /// <summary>The better side's score.</summary>
    public int Best => Math.Max(Long, Short);
    /// <summary>True when the long side scores at least as well as the short side.</summary>
    public bool BestUp => Long >= Short;

    /// <summary>0 = weak (under 40), 1 = mixed (40–69), 2 = fits (70 and up).</summary>
    public static int Band(int score) => score >= 70 ? 2 : score >= 40 ? 1 : 0;
}
