/*
 * Defines the wire vocabulary of a license-session protocol: string result codes with their HTTP
 * statuses, request records for start, heartbeat, release, reset and reset confirmation, and the
 * response and plan-offer shapes. Heartbeat and release requests carry the same Token and Epoch
 * fields that SessionResponse holds.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalteTo.Core.License.Session;

/// <summary>Wire codes and their HTTP statuses.</summary>
public static class SessionCodes
{
    public const string Ok = "ok";
    public const string Occupied = "occupied";
    public const string Superseded = "superseded";
    public const string Inactive = "inactive";
    public const string Invalid = "invalid";
    public const string MustReset = "must_reset";
    public const string BadCode = "bad_code";
    public const string RateLimited = "rate_limited";
    public const string Unavailable = "unavailable";

    /// <summary>
    /// Matching is exact and case-sensitive, so "OK" or any unknown code falls through to 500;
    /// "rate_limited" maps to 429.
    /// </summary>
    public static int HttpStatus(string code) => code switch
    {
        Ok => 200,
        Occupied or Superseded => 409,
        Inactive => 402,
        Invalid => 401,
        MustReset => 410,
        BadCode => 400,
        RateLimited => 429,
        Unavailable => 503,
        _ => 500,
    };

    /// <summary>
    /// True only for the two codes that map to 409.
    /// </summary>
    public static bool AllowsReset(string code) =>
        code is Occupied or Superseded;
}

/// <summary>
/// Device fields are optional and Takeover defaults to false.
/// </summary>
public sealed record SessionStartRequest(
    string ApplicationId,
    string? DeviceHint = null,
    string? DeviceId = null,
    bool Takeover = false);

public sealed record SessionHeartbeatRequest(
    string ApplicationId,
    string Token,
    long Epoch,
    int TickerCount);

public sealed record SessionReleaseRequest(
    string ApplicationId,
    string Token,
    long Epoch);

public sealed record SessionResetRequest(string ApplicationId);

public sealed record SessionResetConfirmRequest(
    string ApplicationId,
    string Code,
    string? DeviceHint = null,
    string? DeviceId = null);

public sealed class SessionResponse
{
    /// <summary>
    /// Defaulting to Ok means a freshly built response reports IsOk until Code is changed.
    /// </summary>
    public string Code { get; set; } = SessionCodes.Ok;
    public string? Message { get; set; }
    public string? Token { get; set; }
    public long Epoch { get; set; }
    public string? Plan { get; set; }
    public string? Interval { get; set; }
    public int TickerLimit { get; set; }
    public bool OverLimit { get; set; }
    public bool SameDevice { get; set; }
    public string? MaskedEmail { get; set; }
    public int? RetryAfterSeconds { get; set; }

    public bool IsOk => Code == SessionCodes.Ok;

    /// <summary>
    /// Only Code, Message and retry delay are set; Token stays null and Epoch and TickerLimit stay
    /// 0.
    /// </summary>
    public static SessionResponse Fail(string code, string message, int? retryAfterSeconds = null) =>
        new()
        {
            Code = code,
            Message = message,
            RetryAfterSeconds = retryAfterSeconds,
        };
}

public sealed class PlanOffer
{
    public string Plan { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int TickerLimit { get; set; }
    public decimal PriceUsd { get; set; }
    public string Interval { get; set; } = string.Empty;
    public string MarketedLabel { get; set; } = string.Empty;
    public string PriceId { get; set; } = string.Empty;
    public string CheckoutUrl { get; set; } = string.Empty;
}
