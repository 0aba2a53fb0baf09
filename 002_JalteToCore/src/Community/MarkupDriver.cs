using System.Text.Json;

namespace JalteTo.Core.Community;

/// <summary>chart markup ride-along on the community. own payloads, own keys, own bytes budget</summary>
public sealed record MarkupPostRequest(
    string ApplicationId,
    string Token,
    long Epoch,
    string Text,
    string Ticker,
    string Image,
    string Thumb,
    // room past a fixed room
    // "" shows in every room
    string? Room = null,
    // a channel chips room not listed in the catalog
    // unknown rooms drop at apply and show as deleted
    string? Cube = null,
    // setup thread. favorite setup list for fast swap
    string? Setup = null);

public sealed record MarkupGetRequest(
    string ApplicationId,
    string Token,
    long Epoch,
    string Id,
    bool Thumb);

/// <summary>image reply. Code is "ok" or a wall identifier (copy-restricted, gone, missing)</summary>
public sealed class MarkupImageResponse
{
    /// <summary>
    /// Starts as "ok", so a reply built without Fail reads as success through IsOk.
    /// </summary>
    public string Code { get; set; } = "ok";
    public string? Message { get; set; }
    public string? Id { get; set; }
    public string? Image { get; set; }
    public bool Thumb { get; set; }

    public bool IsOk => Code == "ok";

    /// <summary>
    /// Fail sets only Code and Message and leaves Id and Image null.
    /// </summary>
    public static MarkupImageResponse Fail(string code, string message) =>
        new() { Code = code, Message = message };
}

/// <summary>admin: drop images older than N days</summary>
public sealed record AdminImagePurgeRequest(int OlderThanDays);

/// <summary>one record of a chart image</summary>
public sealed class AdminImageCopy
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Age for the purge is measured from this stamp against OlderThanDays.
    /// </summary>
    public DateTimeOffset AtUtc { get; set; }
    public string? Username { get; set; }
    public string? Ticker { get; set; }
    public string? Image { get; set; }
}

/// <summary>admin: purge reply. Copies is the set, the rest is for the channel post</summary>
public sealed class AdminImageResponse
{
    /// <summary>
    /// Defaults to true, and only Fail sets it false.
    /// </summary>
    public bool Ok { get; set; } = true;
    public string? Message { get; set; }
    public int Count { get; set; }
    public long Bytes { get; set; }
    public DateTimeOffset? OldestUtc { get; set; }
    /// <summary>
    /// Copies has no initializer and stays null unless set, including on Fail replies.
    /// </summary>
    public List<AdminImageCopy> Copies { get; set; }

    public static AdminImageResponse Fail(string message) =>
        new() { Ok = false, Message = message };
}
