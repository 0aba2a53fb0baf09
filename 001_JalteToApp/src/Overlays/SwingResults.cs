/*
 * Builds a results snapshot for one swing cube from the saved swing runs. It keeps that cube's
 * runs, matched case-insensitively and without dismissed ones. From them it counts the trading
 * days since the earliest level or entry time and how many runs fired. It then tallies finished
 * results on each of up to MaxDays recent trading days and averages the recorded moves. Blank
 * inputs or no runs return a snapshot holding only Taken.
 */
using System.Globalization;
using JalteTo.Core.Community;
using JalteTo.Core.Market;
using JalteTo.Core.Swing;

namespace JalteTo.App.Overlays;

/// <summary>A swing cube's results for a library share, read from swing_runs.json: finished swings
/// per trading day over the last five, the days it has been watched, and its average move.</summary>
public static class SwingResults
{
    public static CubeResultsSnapshot Snapshot(string dataRoot, string cubeId, DateOnly today)
    {
        var snapshot = new CubeResultsSnapshot { Taken = today.ToString("yyyyMMdd", CultureInfo.InvariantCulture) };
        if (string.IsNullOrWhiteSpace(dataRoot) || string.IsNullOrWhiteSpace(cubeId)) return snapshot;
        var runs = SwingState.Load(dataRoot).Runs
            .Where(r => string.Equals(r.CubeId, cubeId, StringComparison.OrdinalIgnoreCase) && r.Status != SwingStatus.Dismissed)
            .ToList();
        if (runs.Count == 0) return snapshot;

        // Uses the offset's own clock date, with no conversion to local time.
        static DateOnly Day(DateTimeOffset at) => DateOnly.FromDateTime(at.DateTime);
        // Each run counts by L1At, else EntryAt; if no run has either, since becomes today.
        var since = runs.Select(r => r.L1At ?? r.EntryAt).Where(a => a is not null).Select(a => Day(a!.Value)).DefaultIfEmpty(today).Min();
        snapshot.Since = since.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        for (var d = since; d <= today; d = d.AddDays(1))
            if (MarketCalendar.IsTradingDay(d)) snapshot.TrackedDays++;
        snapshot.Fired = runs.Count(r => r.EntryAt is not null);

        var finished = runs.Where(r => r.ResultAt is not null && r.Status is SwingStatus.Hit or SwingStatus.Miss or SwingStatus.TimedOut or SwingStatus.Expired).ToList();
        // The five most recent trading days up to today, oldest first.
        var days = new List<DateOnly>();
        // Walks back from today, inserting at the front so days end up oldest first; it stops at
        // MaxDays or one week before since.
        for (var d = today; days.Count < CubeResultsSnapshot.MaxDays && d >= since.AddDays(-7); d = d.AddDays(-1))
            if (MarketCalendar.IsTradingDay(d)) days.Insert(0, d);
        foreach (var day in days)
        {
            // Each result is credited to the day of its ResultAt.
            var on = finished.Where(r => Day(r.ResultAt!.Value) == day).ToList();
            snapshot.Days.Add(new CubeResultDay
            {
                Day = day.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                Hits = on.Count(r => r.Status == SwingStatus.Hit),
                Misses = on.Count(r => r.Status == SwingStatus.Miss),
                Expired = on.Count(r => r.Status is SwingStatus.TimedOut or SwingStatus.Expired),
            });
        }
        var moves = finished.Where(r => r.MovePct is not null).Select(r => r.MovePct!.Value).ToList();
        // Rounded to two decimals; null when no finished run recorded a move.
        snapshot.AvgMove = moves.Count == 0 ? null : Math.Round(moves.Average(), 2);
        return snapshot;
    }
}
