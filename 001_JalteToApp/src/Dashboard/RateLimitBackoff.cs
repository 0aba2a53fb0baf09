using System;

namespace JalteTo.App.Dashboard;

/// <summary>
/// The pause after an HTTP 429: no requests until <see cref="Until"/>. Each hit inside the current
/// pause (or soon after it) doubles the wait, from 30 s up to 10 minutes; a hit after a quiet spell
/// starts over at 30 s.
/// </summary>
public sealed class RateLimitBackoff
{
    private static readonly TimeSpan First = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan Longest = TimeSpan.FromMinutes(10);

    /// <summary>The length of the current (or last) pause.</summary>
    public TimeSpan Duration { get; private set; } = First;

    /// <summary>When requests may start again; null before the first hit.</summary>
    public DateTimeOffset? Until { get; private set; }

    /// <summary>True while the pause lasts.</summary>
    public bool Active(DateTimeOffset now) => Until is { } u && now < u;

    /// <summary>Record a 429 and start the next pause.</summary>
    public void Hit(DateTimeOffset now)
    {
        // A hit within one more pause-length of the last pause's end counts as the same storm.
        Duration = Until is { } u && now < u + Duration
            ? TimeSpan.FromTicks(Math.Min(Duration.Ticks * 2, Longest.Ticks))
            : First;
        Until = now + Duration;
    }
}
