namespace JalteTo.Core.Historical;

/// <summary>
/// Result of a Prepare-panel due-detection rule: whether the kind is due, since when, when it last ran, how many tickers are missing and whether it is outdated.
/// </summary>
public sealed record PrepareDue(
    PrepareKind Kind,
    bool Due,
    DateTimeOffset DueSince,
    DateTimeOffset? LastRun,
    int MissingTickers,
    bool Outdated = false);
