namespace JalteTo.Core.Commentary;

/// <summary>
/// One indicator, described the same way wherever it appears.
///
/// Every entry answers the same four questions:
///
///   Term      what it is called
///   Beginner  what it is, in words a newcomer can use
///   Pro       the precise meaning, for the screen right now
///   Matters   why it changes how you read the chart
///
/// Keep sentences short and free of tickers and prices, because they are read
/// aloud and repeated.
/// </summary>
public sealed record GlossaryEntry(
    string Id,
    string Term,
    string Short,
    string Needs,
    string Beginner,
    string Pro,
    string Matters,
    string Diagram,
    string? Analogy = null);
