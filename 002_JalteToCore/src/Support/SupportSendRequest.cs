namespace JalteTo.Core.Support;

/// <summary>Everything one support request needs, in the shape the server expects.</summary>
public sealed record SupportSendRequest(
    string ApplicationId,
    string Token,
    long Epoch,
    string Category,
    string Summary,
    string Details,
    SupportDiagnostics Diagnostics,
    string ErrorLog);
