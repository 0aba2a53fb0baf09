using System;

namespace JalteTo.Core.Community;

/// Limits for the admin login: how long a session lives, how many failed codes are allowed
/// within a window, and how long the lockout that follows lasts.
public static class AdminSessionRules
{
    public const string SessionHeader = "X-Admin-Session";

    /// <summary>
    /// Sessions expire 15 minutes after creation.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Five failed codes within ten minutes lock login for an hour.
    /// </summary>
    public const int MaxFailures = 5;
    public static readonly TimeSpan FailureWindow = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan Lockout = TimeSpan.FromHours(1);
}
