namespace JalteTo.Core.Historical;

/// <summary>Weekly single-stock metric line.</summary>
public sealed class WeeklyMetric
{
    public string Id { get; init; } = "";
    /// <summary>Display section this metric sits in.</summary>
    public string Category { get; init; } = "";
    /// <summary>Readable label, not the packed column key.</summary>
    public string Metric { get; init; } = "";
    /// <summary>
    /// "-" marks a value that has not been filled in; Weight defaults to the text "0.000", not a
    /// number.
    /// </summary>
    public string Value { get; init; } = "-";
    public string Rating { get; init; } = "-";
    public string BasicRating { get; init; } = "-";
    public string Trend { get; init; } = "-";
    public string VsIndustry { get; init; } = "-";
    public string Weight { get; init; } = "0.000";
}
