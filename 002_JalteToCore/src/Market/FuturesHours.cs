namespace JalteTo.Core.Market;

/// <summary>
/// Is the Globex continuous session open right now, by Eastern clock?
///
/// CME micro futures (MNQ, MES, MYM, M2K) trade Sunday 18:00 ET through Friday 17:00 ET with a
/// shared maintenance break 17:00–18:00 ET every day. US stock hours are NOT a proxy — NYSE is
/// 09:30–16:00 ET while the futures trade nearly around the clock.
/// </summary>
public static class FuturesHours
{
    /// <param name="easternNow">"Now" expressed in Eastern time (see Display.MarketClock).</param>
    public static bool IsOpen(DateTimeOffset easternNow)
    {
        var t = easternNow.DayOfWeek;
        var tod = easternNow.TimeOfDay;
        // CME E-mini / micro open Sunday 18:00 ET and run continuously to Friday 17:00 ET.
        // 17:00–18:00 ET Mon–Thu is the daily maintenance break; the 17:00 close and the
        // 18:00 Sunday open are the Friday close and weekly reopen.
        if (t == DayOfWeek.Saturday) return false;
        // On Sunday only 18:00 or later counts as open; earlier Sunday is still the weekend close.
        if (t == DayOfWeek.Sunday) return tod >= TimeSpan.FromHours(18);
        // Friday from 17:00 on is the weekly close, not the daily break, so it stays shut until
        // Sunday.
        if (t == DayOfWeek.Friday && tod >= TimeSpan.FromHours(17)) return false;
        // Monday to Thursday only 17:00 to 18:00 is shut; a time outside that hour is open.
        if (tod < TimeSpan.FromHours(17) || tod >= TimeSpan.FromHours(18)) return true; // outside the 17:00 to 18:00 maintenance
        return false;
    }
}
