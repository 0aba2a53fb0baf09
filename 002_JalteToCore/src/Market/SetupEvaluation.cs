namespace JalteTo.Core.Market;

/// <summary>
/// An evaluation backtests a setup across a window after each trigger.
/// Every derived value here is pure, so every caller reads one
/// implementation.
/// </summary>
public static class SetupEvaluation
{
    /// <summary>The windows offered, shortest first.</summary>
    public static readonly (SetupEvalPeriod Period, string Label)[] Periods =
    [
        (SetupEvalPeriod.Min15, "15 Minutes"),
        (SetupEvalPeriod.Min30, "30 Minutes"),
        (SetupEvalPeriod.Hour1, "1 Hour"),
        (SetupEvalPeriod.Hour2, "2 Hours"),
        (SetupEvalPeriod.Hour4, "4 Hours"),
        (SetupEvalPeriod.EndOfDay, "End of Day"),
    ];

    /// <summary>Cash close. Every window is capped here: an entry beyond it
    /// has no settled exit, and counting it would measure extended hours.</summary>
    public static readonly TimeOnly SessionCloseEt = new(16, 0);

    /// <summary>
    /// An unknown period yields a default tuple with a null Label, so the fallback "1 Hour"
    /// applies.
    /// </summary>
    public static string Label(SetupEvalPeriod period) =>
        Periods.FirstOrDefault(p => p.Period == period).Label ?? "1 Hour";

    /// <summary>The window's length, and null for End of Day — which ends at the
    /// bell rather than after a span.</summary>
    public static TimeSpan? Length(SetupEvalPeriod period) => period switch
    {
        SetupEvalPeriod.Min15 => TimeSpan.FromMinutes(15),
        SetupEvalPeriod.Min30 => TimeSpan.FromMinutes(30),
        SetupEvalPeriod.Hour1 => TimeSpan.FromHours(1),
        SetupEvalPeriod.Hour2 => TimeSpan.FromHours(2),
        SetupEvalPeriod.Hour4 => TimeSpan.FromHours(4),
        _ => null,
    };

    /// <summary>The next longer window, or null when there isn't one.</summary>
    public static SetupEvalPeriod? Longer(SetupEvalPeriod period) => period switch
    {
        SetupEvalPeriod.Min15 => SetupEvalPeriod.Min30,
        SetupEvalPeriod.Min30 => SetupEvalPeriod.Hour1,
        SetupEvalPeriod.Hour1 => SetupEvalPeriod.Hour2,
        SetupEvalPeriod.Hour2 => SetupEvalPeriod.Hour4,
        SetupEvalPeriod.Hour4 => SetupEvalPeriod.EndOfDay,
        _ => null,
    };

    /// <summary>The cash close on the day of <paramref name="easternTime"/>,
    /// at the same offset.</summary>
    public static DateTimeOffset SessionClose(DateTimeOffset easternTime) =>
        new(DateOnly.FromDateTime(easternTime.DateTime).ToDateTime(SessionCloseEt),
            easternTime.Offset);

    /// <summary>When the window has closed: the trigger plus the chosen window,
    /// never past that day's cash close. End of Day takes no arithmetic — it is
    /// the close by definition.</summary>
    public static DateTimeOffset Deadline(
        DateTimeOffset triggeredAt, SetupEvalPeriod period, DateTimeOffset sessionClose)
    {
        // End of Day, and any period without a length, ends at the session close.
        if (Length(period) is not { } span) return sessionClose;

        // The result is capped at the close. For example, a trigger at 15:30 with a 1 Hour window
        // ends at 16:00, and a trigger after the close returns the close, which is earlier than
        // the trigger.
        var deadline = triggeredAt.Add(span);
        return deadline < sessionClose ? deadline : sessionClose;
    }

    /// <summary>The signed move from trigger to <paramref name="price"/>, in
    /// percent — null until both are known or when the trigger isn't
    /// positive.</summary>
    public static decimal? MovePct(decimal? trigger, decimal? price) =>
        trigger is > 0 && price is { } p
            ? Math.Round((p - trigger.Value) / trigger.Value * 100m, 2)
            : null;

    /// <summary>The price at which the user's own failure rule fires — the
    /// trigger moved <paramref name="failPct"/> percent AGAINST the setup, the
    /// mirror image of the target. Null when the threshold is off or the
    /// direction says nothing; a wager with no falsifier must say none.</summary>
    public static decimal? FailurePrice(
        decimal trigger, SetupDirection direction, decimal failPct) =>
        failPct <= 0m || trigger <= 0m ? null
            : direction == SetupDirection.Up
                ? Math.Round(trigger * (1m - failPct / 100m), 2)
                : direction == SetupDirection.Down
                    ? Math.Round(trigger * (1m + failPct / 100m), 2)
                    : null;
}
