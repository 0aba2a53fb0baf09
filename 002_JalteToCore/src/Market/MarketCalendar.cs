namespace JalteTo.Core.Market;

/// <summary>
/// NYSE trading days: weekdays that are not exchange holidays. The holidays are computed from their
/// rules (fixed dates moved to the observed weekday, nth/last weekdays, Good Friday from Easter),
/// so the calendar never runs out.
/// </summary>
public static class MarketCalendar
{
    public static bool IsTradingDay(DateOnly day) =>
        day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && HolidayName(day) is null;

    /// <summary>By the calendar date of <paramref name="eastern"/>, which must already be on the Eastern clock.</summary>
    public static bool IsTradingDay(DateTimeOffset eastern) => IsTradingDay(DateOnly.FromDateTime(eastern.DateTime));

    /// <summary>The first trading day after <paramref name="day"/>.</summary>
    public static DateOnly NextTradingDay(DateOnly day)
    {
        do day = day.AddDays(1); while (!IsTradingDay(day));
        return day;
    }

    /// <summary>The exchange holiday observed on <paramref name="day"/>, or null.</summary>
    public static string? HolidayName(DateOnly day)
    {
        var y = day.Year;
        // New Year's Day on a Saturday is not moved back to Friday (NYSE rule), so only Sunday moves.
        var newYear = new DateOnly(y, 1, 1);
        if (day == (newYear.DayOfWeek == DayOfWeek.Sunday ? newYear.AddDays(1) : newYear)) return "New Year's Day";
        if (y >= 1998 && day == Nth(y, 1, DayOfWeek.Monday, 3)) return "Martin Luther King Jr. Day";
        if (day == Nth(y, 2, DayOfWeek.Monday, 3)) return "Washington's Birthday";
        if (day == Easter(y).AddDays(-2)) return "Good Friday";
        if (day == Last(y, 5, DayOfWeek.Monday)) return "Memorial Day";
        if (y >= 2022 && day == Observed(new DateOnly(y, 6, 19))) return "Juneteenth";
        if (day == Observed(new DateOnly(y, 7, 4))) return "Independence Day";
        if (day == Nth(y, 9, DayOfWeek.Monday, 1)) return "Labor Day";
        if (day == Nth(y, 11, DayOfWeek.Thursday, 4)) return "Thanksgiving Day";
        if (day == Observed(new DateOnly(y, 12, 25))) return "Christmas Day";
        return null;
    }

    /// <summary>A Saturday holiday is observed on Friday, a Sunday one on Monday.</summary>
    private static DateOnly Observed(DateOnly d) => d.DayOfWeek switch
    {
        DayOfWeek.Saturday => d.AddDays(-1),
        DayOfWeek.Sunday => d.AddDays(1),
        _ => d,
    };

    private static DateOnly Nth(int year, int month, DayOfWeek dow, int n)
    {
        var first = new DateOnly(year, month, 1);
        return first.AddDays(((int)dow - (int)first.DayOfWeek + 7) % 7 + 7 * (n - 1));
    }

    private static DateOnly Last(int year, int month, DayOfWeek dow)
    {
        var last = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        return last.AddDays(-(((int)last.DayOfWeek - (int)dow + 7) % 7));
    }

    /// <summary>Western Easter Sunday (anonymous Gregorian algorithm).</summary>
    private static DateOnly Easter(int y)
    {
        int a = y % 19, b = y / 100, c = y % 100, d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
        int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        int month = (h + l - 7 * m + 114) / 31, dayOfMonth = (h + l - 7 * m + 114) % 31 + 1;
        return new DateOnly(y, month, dayOfMonth);
    }
}
