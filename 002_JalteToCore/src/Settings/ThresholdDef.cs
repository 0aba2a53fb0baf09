namespace JalteTo.Core.Settings;

/// <summary>
/// One operator-tunable value belonging to a Flux setup, with its default,
/// bounds and step.
/// </summary>
public sealed record ThresholdDef(
    string Key, string Section, string Label,
    decimal Default, decimal Min, decimal Max, decimal Step,
    string Unit,
    // Explains the threshold in plain English: what the value measures, what a
    // LOW reading means, what a HIGH reading means, and what changing it does
    // to the setup.
    string What, string Lower, string Higher, string Affects);
