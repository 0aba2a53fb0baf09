namespace JalteTo.Core.Support;

/// <summary>One option in the "what's it about" dropdown.</summary>
public sealed record SupportCategory(string Key, string Label);

/// <summary>Filled in by the phone only when the user filed a report from a visible error -- never
/// silently, because it travels without their password.</summary>
public sealed record SupportDiagnostics(
    string AppVersion,
    string Windows,
    string DotNet,
    string Plan,
    int? Tickers,
    string Username);
