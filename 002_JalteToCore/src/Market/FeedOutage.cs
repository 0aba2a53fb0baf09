using System.Globalization;

namespace JalteTo.Core.Market;

/// <summary>One concluded feed stall, from the last fresh data to the recovery.</summary>
public sealed record FeedOutage(DateTimeOffset Start, DateTimeOffset End, string Feed, string Reason)
{
    /// <summary>Whole minutes of the outage, rounded, never negative.</summary>
    public int Minutes => Math.Max(0, (int)Math.Round((End - Start).TotalMinutes));
}

/// <summary>One outage row read back from a day's feed-health CSV (Eastern wall times).</summary>
public sealed record FeedGap(DateOnly Day, TimeOnly Start, TimeOnly End, int Minutes, string Feed, string Reason)
{
    /// <summary>"9:42–9:50 AM ET (8 min)".</summary>
    public string Label => FeedHealth.SpanLabel(Start, End) + " ET (" + Minutes.ToString(CultureInfo.InvariantCulture) + " min)";
}
