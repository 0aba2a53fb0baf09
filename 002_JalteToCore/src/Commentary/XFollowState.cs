using System.Net.Http.Headers;
using System.Text.Json;

namespace JalteTo.Core.Commentary;

/// <summary>
/// Bookkeeping for one followed account's reading.
/// </summary>
public sealed class XFollowState
{
    /// <summary>The numeric X account id, resolved from the handle.</summary>
    public string UserId { get; set; } = "";

    /// <summary>The account's display name, as X has it.</summary>
    public string Name { get; set; } = "";

    /// <summary>The newest post already delivered, so the next reading asks only for what's newer.</summary>
    public string SinceId { get; set; } = "";
}
