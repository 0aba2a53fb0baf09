/*
 * Turns seat rows paired with usernames into a sorted list of active members for an admin view,
 * then renders that list as short text. Build keeps only the rows that SeatRules.IsHeld accepts at
 * nowUtc and masks each license. It orders community members first, then the most recently seen,
 * then by username. Summary, Detail, Ago and Span turn the result into invariant-culture strings,
 * and Freshness compares a last-seen time against FreshFor. Every time helper takes nowUtc from
 * the caller, so one render can pass the same instant to all of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using JalteTo.Core.License.Session;

namespace JalteTo.Core.Community;

public sealed class AdminActiveMembersResponse
{
    public bool Ok { get; set; } = true;
    public string? Message { get; set; }
    public List<AdminActiveMember> Members { get; set; } = new();
    public DateTimeOffset AsOfUtc { get; set; }

    /// <summary>
    /// Recomputed on every read by counting members whose username is non-empty.
    /// </summary>
    public int CommunityCount => Members.Count(m => m.InCommunity);

    /// <summary>
    /// Members stays an empty list and AsOfUtc keeps its default, so callers can still count and
    /// enumerate a failed response.
    /// </summary>
    public static AdminActiveMembersResponse Fail(string message) => new()
    {
        Ok = false,
        Message = message
    };
}

public sealed class AdminActiveMember
{
    public string Username { get; set; } = "";
    public string License { get; set; } = "";
    public DateTimeOffset LastSeenUtc { get; set; }
    public DateTimeOffset StartedUtc { get; set; }
    public int TickerCount { get; set; }
    public string DeviceHint { get; set; } = "";

    /// <summary>
    /// Build trims the username first, so a name made only of whitespace reads as not in the
    /// community.
    /// </summary>
    public bool InCommunity => Username.Length > 0;
}

public static class ActiveMemberRules
{
    /// <summary>Past this long without a heartbeat a member reads as late.</summary>
    public static readonly TimeSpan FreshFor = SeatRules.HeartbeatInterval + TimeSpan.FromMinutes(1);

    /// <summary>
    /// A gap exactly equal to FreshFor still counts as Fresh, and so does a last-seen time later
    /// than nowUtc, because its gap is negative.
    /// </summary>
    public static ActiveFreshness Freshness(DateTimeOffset lastSeenUtc, DateTimeOffset nowUtc) =>
        nowUtc - lastSeenUtc <= FreshFor ? ActiveFreshness.Fresh : ActiveFreshness.Late;

    /// <summary>
    /// Sorting descending on a bool puts true first, so named members lead. Ties fall to the newest
    /// heartbeat, then to a case-insensitive username.
    /// </summary>
    public static List<AdminActiveMember> Build(
        IEnumerable<(SeatRecord Seat, string Username)> rows,
        DateTimeOffset nowUtc) =>
        rows.Where(r => SeatRules.IsHeld(r.Seat, nowUtc))
            .Select(r => new AdminActiveMember
            {
                Username = (r.Username ?? "").Trim(),
                License = MaskLicense(r.Seat.ApplicationId),
                LastSeenUtc = r.Seat.LastHeartbeatUtc,
                StartedUtc = r.Seat.StartedUtc,
                TickerCount = r.Seat.LastTickerCount,
                DeviceHint = r.Seat.DeviceHint ?? ""
            })
            .OrderByDescending(m => m.InCommunity)
            .ThenByDescending(m => m.LastSeenUtc)
            .ThenBy(m => m.Username, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Keeps only the last four characters behind an ellipsis, so "ABCD1234" becomes "…1234". An id
    /// of four characters or fewer is kept whole ("AB" becomes "…AB"), and null or blank gives "".
    /// </summary>
    public static string MaskLicense(string? id)
    {
        var s = (id ?? "").Trim();
        return s.Length == 0 ? "" : "…" + (s.Length <= 4 ? s : s[^4..]);
    }

    public static string Ago(DateTimeOffset whenUtc, DateTimeOffset nowUtc)
    {
        var gap = nowUtc - whenUtc;
        // Any gap under one minute, negative ones included, reads "just now".
        return gap < TimeSpan.FromMinutes(1) ? "just now" : Span(gap) + " ago";
    }

    public static string Span(TimeSpan span)
    {
        if (span < TimeSpan.FromMinutes(1)) return "under 1 min";
        // Truncates rather than rounds, so 125.9 minutes becomes 125 and prints "2 h 5 m", while
        // 59 minutes prints "59 min".
        var minutes = (int)span.TotalMinutes;
        return minutes >= 60
            ? string.Create(CultureInfo.InvariantCulture, $"{minutes / 60} h {minutes % 60} m")
            : string.Create(CultureInfo.InvariantCulture, $"{minutes} min");
    }

    /// <summary>
    /// Prints, for example, "3 active · 2 in community".
    /// </summary>
    public static string Summary(AdminActiveMembersResponse response) =>
        response.Members.Count == 0
            ? "No one is active right now."
            : string.Create(CultureInfo.InvariantCulture, $"{response.Members.Count} active · {response.CommunityCount} in community");

    public static string Detail(AdminActiveMember member, DateTimeOffset nowUtc)
    {
        // Builds, for example, "seen 5 min ago · online 1 h 20 m · 1 ticker", with the singular
        // form used only for exactly one ticker.
        var parts = new List<string>
        {
            "seen " + Ago(member.LastSeenUtc, nowUtc),
            "online " + Span(nowUtc - member.StartedUtc),
            member.TickerCount.ToString(CultureInfo.InvariantCulture) + (member.TickerCount == 1 ? " ticker" : " tickers")
        };
        // An empty device hint is left out, so no trailing separator appears.
        if (member.DeviceHint.Length > 0) parts.Add(member.DeviceHint);
        return string.Join(" · ", parts);
    }
}
