namespace JalteTo.Core.License;

/// <summary>
/// The Paddle subscription status saved in settings. Active, trialing and past-due subscriptions
/// have access (past due shows a banner while Paddle retries the payment); everything else,
/// including "none" and blank, does not.
/// </summary>
public static class SubscriptionStatus
{
    public const string None = "none";

    /// <summary>Trimmed and lower-cased; blank becomes "none".</summary>
    public static string Normalize(string? status) =>
        string.IsNullOrWhiteSpace(status) ? None : status.Trim().ToLowerInvariant();

    public static bool HasAccess(string? status) =>
        Normalize(status) is "active" or "trialing" or "past_due";

    public static bool IsPastDue(string? status) => Normalize(status) == "past_due";

    /// <summary>A label for the status line, e.g. "past_due" → "Past due".</summary>
    public static string Display(string? status) => Normalize(status) switch
    {
        "active" => "Active",
        "trialing" => "Trial",
        "past_due" => "Past due",
        "paused" => "Paused",
        "canceled" => "Canceled",
        None => "None",
        var other => char.ToUpperInvariant(other[0]) + other[1..].Replace('_', ' '),
    };
}
