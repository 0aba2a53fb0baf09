namespace JalteTo.Core.License;

/// <summary>
/// Operator report of the confirmations users accepted (disclaimer, streaming notice, Go Live
/// answers) between two instants. Kind is null for all, or a comma-separated list of kinds.
/// </summary>
public sealed record AdminAcksRequest(DateTimeOffset From, DateTimeOffset To, string? Kind);

/// <summary>One accepted confirmation as the server recorded it.</summary>
public sealed class AdminAckRow
{
    public DateTimeOffset AcceptedUtc { get; set; }
    public DateTimeOffset RecordedUtc { get; set; }
    public string Day { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Version { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string LicenseId { get; set; } = "";
    public string DeviceId { get; set; } = "";
}

public sealed class AdminAcksResponse
{
    public bool Ok { get; set; } = true;
    public string? Message { get; set; }
    public List<AdminAckRow> Rows { get; set; } = new();

    public static AdminAcksResponse Fail(string message) => new() { Ok = false, Message = message };
}
