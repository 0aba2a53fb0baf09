namespace JalteTo.Core.Market;

/// <summary>One news story (Alpaca news, or a made-up test item with a negative id).</summary>
public sealed record NewsItem(
    long Id,
    string Headline,
    string Summary,
    string Source,
    DateTimeOffset At,
    IReadOnlyList<string> Symbols,
    string Url)
{
    private static readonly (string Tag, string[] Words)[] Tags =
    [
        ("Earnings", ["earnings", "eps", "quarterly results", "revenue", "q1 ", "q2 ", "q3 ", "q4 "]),
        ("Guidance", ["guidance", "outlook", "forecast"]),
        ("Upgrade", ["upgrade", "raises price target", "initiates", "outperform"]),
        ("Downgrade", ["downgrade", "cuts price target", "lowers price target", "underperform"]),
        ("FDA", ["fda", "approval", "clinical", "trial"]),
        ("Deal", ["acquire", "acquisition", "merger", "to buy", "buyout", "takeover"]),
        ("Offering", ["offering", "shares priced", "dilution", "private placement"]),
    ];

    /// <summary>The story's kind by its headline words ("Earnings", "Upgrade", "FDA", …); "News" otherwise.</summary>
    public string Tag
    {
        get
        {
            var text = " " + Headline.ToLowerInvariant() + " ";
            foreach (var (tag, words) in Tags)
                if (words.Any(w => text.Contains(w, StringComparison.Ordinal))) return tag;
            return "News";
        }
    }
}
