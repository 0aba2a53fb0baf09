using System;
using System.Collections.Generic;

namespace JalteTo.Core.Support;

/// <summary>One row of the admin support queue. Field names are the wire format.</summary>
public sealed class SupportItem
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Details { get; set; } = "";

    /// <summary>new / read / completed.</summary>
    public string Status { get; set; } = "new";

    public string AppVersion { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset? UpdatedUtc { get; set; }
    public string Reply { get; set; }
}

/// <summary>
/// What the inbox answers with. One type for both calls, because the phone and the bot read the
/// same four members and a per-action class would mean two things to tear when a field is added.
/// </summary>
public sealed class SupportResponse
{
    /// <summary>
    /// ok, rate_limited, too_many, bad_request, server. Anything else must not be read as "sent":
    /// only "ok" counts as success.
    /// </summary>
    public string Code { get; set; } = "ok";

    /// <summary>
    /// Null on success unless the server set it.
    /// </summary>
    public string Message { get; set; }

    public SupportItem Item { get; set; }

    public List<SupportItem> Items { get; set; } = new List<SupportItem>();

    /// <summary>
    /// Exact, case-sensitive match: "OK" is not success.
    /// </summary>
    public bool IsOk => Code == "ok";

    public static SupportResponse Fail(string code, string message) => new() { Code = code, Message = message };
}
