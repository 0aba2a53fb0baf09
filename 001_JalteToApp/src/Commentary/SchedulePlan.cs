using System.Globalization;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

/// <summary>
/// Turns the timetable into today's real sessions: Eastern times on the day, sessions that run
/// into each other joined, and the announcements a session plays spread over it.
/// </summary>
public static class SchedulePlan
{
    /// <summary>Reads "H:mm" (24-hour); false for anything else.</summary>
    public static bool TryTime(string? text, out TimeSpan time)
    {
        time = default;
        if (!TimeSpan.TryParseExact((text ?? "").Trim(), [@"h\:mm", @"hh\:mm"], CultureInfo.InvariantCulture, out var t)
            || t < TimeSpan.Zero || t >= TimeSpan.FromDays(1)) return false;
        time = t;
        return true;
    }

    /// <summary>The 1 pm close on the half days (the day after Thanksgiving, Christmas Eve and
    /// 3 July on weekdays); null on a full day.</summary>
    public static TimeSpan? EarlyClose(DateOnly day)
    {
        if (day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) return null;
        var thanksgiving = new DateOnly(day.Year, 11, 1);
        while (thanksgiving.DayOfWeek != DayOfWeek.Thursday) thanksgiving = thanksgiving.AddDays(1);
        thanksgiving = thanksgiving.AddDays(21);
        return day == thanksgiving.AddDays(1) || (day.Month == 12 && day.Day == 24) || (day.Month == 7 && day.Day == 3)
            ? new TimeSpan(13, 0, 0) : null;
    }

    /// <summary>
    /// The enabled sessions on a trading day that isn't skipped, in start order. A session that
    /// ends before it starts is left out; one starting within the gap of the previous end joins it
    /// (the earlier one runs on to the later end).
    /// </summary>
    public static List<PlannedSession> For(CommentarySchedule schedule, DateOnly day, TimeSpan offset)
    {
        var list = new List<PlannedSession>();
        if (!MarketCalendar.IsTradingDay(day) || schedule.SkipDay == day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) return list;
        var midnight = new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), offset);
        foreach (var ss in schedule.Sessions.Where(x => x.Enabled))
        {
            if (!TryTime(ss.Start, out var a) || !TryTime(ss.End, out var b) || b <= a) continue;
            list.Add(Plan(schedule, ss, midnight + a, midnight + b));
        }
        list.Sort((x, y) => x.Start.CompareTo(y.Start));
        for (int i = 1; i < list.Count; i++)
        {
            if ((list[i].Start - list[i - 1].End).TotalMinutes >= schedule.GapMinutes) continue;
            var end = list[i].End > list[i - 1].End ? list[i].End : list[i - 1].End;
            list[i - 1] = Plan(schedule, list[i - 1].Session, list[i - 1].Start, end);
            list.RemoveAt(i--);
        }
        return list;
    }

    /// <summary>
    /// The session run from now to its end, cut short where the next planned session starts.
    /// Null when its end has passed, its times don't parse or under 5 minutes remain.
    /// </summary>
    public static PlannedSession? StartNow(CommentarySchedule schedule, ScheduledSession session, DateTimeOffset et, List<PlannedSession> today)
    {
        if (!TryTime(session.End, out var b)) return null;
        var end = new DateTimeOffset(et.Date + b, et.Offset);
        if (today.FirstOrDefault(p => p.Start > et && p.Session.Id != session.Id) is { } next && next.Start < end) end = next.Start;
        return (end - et).TotalMinutes < 5 ? null : Plan(schedule, session, et, end);
    }

    /// <summary>
    /// Seats each announcement's target count in the session, between its first minute and the
    /// wrap-up (the sign-off too when the schedule allows), at least 3 minutes apart, evenly or
    /// front-loaded. What doesn't fit is left out.
    /// </summary>
    public static List<(string Id, DateTimeOffset At)> Announcements(CommentarySchedule schedule, PlannedSession p,
        IReadOnlyList<(string Id, int Target)> targets)
    {
        var from = p.Start.AddMinutes(1);
        var until = schedule.AnnounceBeforeSignOff ? p.End.AddMinutes(-1) : p.WrapUpAt;
        var total = targets.Sum(t => Math.Max(0, t.Target));
        var span = (until - from).TotalMinutes;
        var fits = Math.Min(total, (int)Math.Max(0, span / 3) + (span >= 0 ? 1 : 0));
        // Round-robin over the ids, so one announcement doesn't take every early slot.
        var left = targets.Where(t => t.Target > 0).Select(t => (t.Id, n: t.Target)).ToList();
        var order = new List<string>();
        while (order.Count < fits && left.Count > 0)
            for (int i = 0; i < left.Count && order.Count < fits; i++)
            {
                order.Add(left[i].Id);
                left[i] = (left[i].Id, left[i].n - 1);
                if (left[i].n == 0) left.RemoveAt(i--);
            }
        var step = order.Count <= 1 ? 0 : schedule.Spacing == AnnounceSpacing.FrontLoad ? 3 : span / (order.Count - 1);
        return order.Select((id, i) => (id, from.AddMinutes(step * i))).ToList();
    }

    private static PlannedSession Plan(CommentarySchedule schedule, ScheduledSession ss, DateTimeOffset start, DateTimeOffset end)
        => new(ss, start, end, end.AddMinutes(-Math.Max(0, ss.WrapUpMinutes ?? schedule.WrapUpMinutes)));
}
