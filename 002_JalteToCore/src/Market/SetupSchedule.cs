using System.Globalization;

namespace JalteTo.Core.Market;

/// <summary>
/// What a setup's WINDOW field is worth — the single rule applied wherever a
/// setup's window is read or edited. A setup's window defaults to the book's;
/// its times are free-form by design, so anything that saves it must hold the
/// same bounds.
/// </summary>
public static class SetupSchedule
{
    /// <summary>Opening-allowed on the allowed windows.</summary>
    public static readonly string[] StartOptions = ["09:30", "09:45", "10:00", "10:15", "10:30", "11:00"];

    /// <summary>Closing-allowed on the allowed windows.</summary>
    public static readonly string[] StopOptions = ["15:00", "15:30", "15:45", "16:00"];

    /// <summary>The SETUP form's opening-time choices — wider than the book's
    /// <see cref="StartOptions"/> because a setup OVERRIDE is its own,
    /// narrower window (opens later than the book, may close earlier), and
    /// reads <see cref="Parse"/> — not this list — for what it saves.</summary>
    public static readonly string[] SetupStartOptions =
        ["09:30", "09:45", "10:00", "10:15", "10:30", "11:00",
         "11:30", "12:00", "13:00", "14:00"];

    /// <summary>The SETUP form's closing-time choices, same rule as
    /// <see cref="SetupStartOptions"/>.</summary>
    public static readonly string[] SetupStopOptions =
        ["10:00", "10:30", "11:00", "11:30", "12:00", "13:00", "14:00",
         "15:00", "15:30", "15:45"];

    /// <summary>
    /// The fallbacks are used when a stored time fails to parse. They must stay valid "HH:mm",
    /// because Parse uses ParseExact on them and throws otherwise.
    /// </summary>
    public const string DefaultStart = "10:15";
    public const string DefaultStop = "15:30";

    /// <summary>The valid time, or the fallback for anything unreadable.</summary>
    public static TimeOnly Parse(string? text, string fallback) =>
        TimeOnly.TryParseExact((text ?? "").Trim(), "HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)
            ? t
            : TimeOnly.ParseExact(fallback, "HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.None);

    /// <summary>A setup's opening time — the book's when the book overrides
    /// setup start times or the setup has none of its own, else the
    /// setup's.</summary>
    public static TimeOnly Start(SetupDefinition setup, SetupBook book) =>
        Parse(book.OverrideStartTimes || string.IsNullOrWhiteSpace(setup.StartTime)
            ? book.StartTime : setup.StartTime, DefaultStart);

    /// <summary>The book's closing time — the shared ceiling for every
    /// setup.</summary>
    public static TimeOnly Stop(SetupBook book) => Parse(book.StopTime, DefaultStop);

    /// <summary>A setup's closing-allowed bound: the book's stop, except a
    /// per-setup override may close EARLIER but never later, so a later
    /// override reads as the book's time.</summary>
    public static TimeOnly Stop(SetupDefinition setup, SetupBook book)
    {
        // The book's own stop falls back to DefaultStop when unreadable. It is the ceiling, so a
        // per-setup value can only lower it.
        var bookStop = Stop(book);
        if (string.IsNullOrWhiteSpace(setup.StopTime))
            return bookStop;

        // An unreadable setup stop parses as DefaultStop (15:30), then is still capped by the
        // book's stop.
        var setupStop = Parse(setup.StopTime, DefaultStop);
        return setupStop < bookStop ? setupStop : bookStop;
    }

    /// <summary>Human label for a time — one shared formatter, so every
    /// surface writes one shape.</summary>
    public static string Label(TimeOnly time) =>
        time.ToString("h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>Human label for a raw "HH:mm" string — the parse-and-format
    /// pair every ticker surface used to restate at each call site.</summary>
    public static string Label(string hhmm) => Label(Parse(hhmm, DefaultStart));

    /// <summary>
    /// The earliest allowed opening among the ACTIVE setups — each through
    /// <see cref="Start"/>.
    ///
    /// <para>With no active setup there is no window at all — the book's
    /// opening time, so the call never falls through to the deactivated
    /// setups.</para>
    /// </summary>
    public static TimeOnly EarliestStart(SetupBook book)
    {
        // This guard is also needed because Min throws on an empty sequence.
        if (!book.Setups.Any(s => s.Active))
            // No ACTIVE setup means no watching runs, so there is no window
            // to report for the DEACTIVATED setups beneath it — the book's
            // opening time, not the earliest deactivated opening.
            return Parse(book.StartTime, DefaultStart);

        // Each setup's start honours the book's OverrideStartTimes. When that is set, this result
        // equals the book's start.
        return book.Setups.Where(s => s.Active)
            .Min(s => Start(s, book));
    }
}
