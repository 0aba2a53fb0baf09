using System;
using System.Collections.Generic;

namespace JalteTo.Core.Community;

/// <summary>To share — publish or update one of my configurations, keeping its one public ID.</summary>
public sealed record ShareUpdateRequest(string ApplicationId, string Token, long Epoch,
    string Id, string Name, string Description, string Payload, string? Results = null);

/// <summary>To share — page through what everyone has shared.</summary>
public sealed record ShareListRequest(string ApplicationId, string Token, long Epoch,
    string? Cursor);

/// <summary>To share — record that someone is trying a shared configuration.</summary>
public sealed record ShareUseRequest(string ApplicationId, string Token, long Epoch,
    string Id);

/// <summary>To share — vote a shared configuration up (true) or down (false).</summary>
public sealed record ShareVoteRequest(string ApplicationId, string Token, long Epoch,
    string Id, bool Up);

/// <summary>One entry in the public configuration library.</summary>
public sealed class ShareItem
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Username { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    /// <summary>How many times it has been tried.</summary>
    public int TimesUsed { get; set; }
    /// <summary>Its vote count.</summary>
    public int Upvotes { get; set; }
    /// <summary>Whether I have already voted it.</summary>
    public bool MyVote { get; set; }
    /// <summary>The exact numbers of the configuration.</summary>
    public string Payload { get; set; } = "";
    /// <summary>The results shared alongside it, if any.</summary>
    public string? Results { get; set; }
    /// <summary>
    /// Set per caller, like MyVote, so the same item can differ between two users' lists.
    /// </summary>
    public bool Mine { get; set; }
    /// <summary>Carried on every item to point to the next page.</summary>
    public string Cursor { get; set; } = "";
}

public sealed class ShareResponse
{
    /// <summary>
    /// Defaults to success, so a response deserialized without a code reads as ok.
    /// </summary>
    public string Code { get; set; } = "ok";
    public string? Message { get; set; }
    public ShareItem? Item { get; set; }
    /// <summary>
    /// Starts empty rather than null, so a single-item reply still serializes an empty list.
    /// </summary>
    public List<ShareItem> Items { get; set; } = new();
    /// <summary>Where the next page starts.</summary>
    public string? Cursor { get; set; }
    /// <summary>Configuration kinds shared today.</summary>
    public List<string> SharedToday { get; set; } = new();
    /// <summary>Today's limits per configuration kind.</summary>
    public Dictionary<string, int> Limits { get; set; } = new();
    /// <summary>How many of each kind I have shared today, so the remaining room shows.
    /// Kinds missing here fall back to <c>SharedToday</c> alone.</summary>
    public Dictionary<string, int> Today { get; set; } = new();

    /// <summary>Today's allowance for a kind.</summary>
    public int LimitFor(string kind) => ShareLimits.For(Limits, kind);

    /// <summary>How many of a kind I have shared today.</summary>
    public int UsedFor(string kind) =>
        Today.TryGetValue(kind, out var n) ? Math.Max(0, n)
            : SharedToday.Contains(kind) ? 1 : 0;
    /// <summary>Points my account holds now.</summary>
    public int Points { get; set; }

    /// <summary>
    /// Any code other than exactly "ok" counts as failure, so a null or differently cased code is
    /// treated as an error.
    /// </summary>
    public bool IsOk => Code == "ok";

    /// <summary>
    /// Builds a response whose lists and dictionaries stay empty, so callers can read Items, Limits
    /// and Today on failure without null checks.
    /// </summary>
    public static ShareResponse Fail(string code, string message) =>
        new() { Code = code, Message = message };
}

/// <summary>
/// Saving this application's share sizes — the six configuration kinds.
/// </summary>
public sealed record ShareLimitsSaveRequest(int Setup, int Thresholds, int Appearance,
    int Markup = 1, int Convergence = 2, int Swing = 2);

/// <summary>The six sizes, read back.</summary>
public sealed class ShareLimitsResponse
{
    public bool Ok { get; set; } = true;
    public string? Message { get; set; }
    /// <summary>
    /// These defaults match the defaults of ShareLimitsSaveRequest for the last three kinds, so an
    /// unfilled response reads the same sizes a default save would write.
    /// </summary>
    public int Setup { get; set; } = 1;
    public int Thresholds { get; set; } = 1;
    public int Appearance { get; set; } = 1;
    public int Markup { get; set; } = 1;
    public int Convergence { get; set; } = 2;
    public int Swing { get; set; } = 2;

    /// <summary>
    /// Only Ok and Message change; the six sizes keep their defaults, so they should not be read as
    /// saved values when Ok is false.
    /// </summary>
    public static ShareLimitsResponse Fail(string message) => new() { Ok = false, Message = message };

    /// <summary>All six sizes, read from a client's level table.</summary>
    public static ShareLimitsResponse From(IReadOnlyDictionary<string, int> values, string? message = null) =>
        new()
        {
            Ok = true,
            Message = message,
            Setup = ShareLimits.For(values, "setup"),
            Thresholds = ShareLimits.For(values, "thresholds"),
            Appearance = ShareLimits.For(values, "appearance"),
            Markup = ShareLimits.For(values, "markup"),
            Convergence = ShareLimits.For(values, "convergence"),
            Swing = ShareLimits.For(values, "swing"),
        };
}
