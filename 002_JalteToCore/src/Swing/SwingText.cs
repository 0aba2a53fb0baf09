using System.Globalization;
using System.Linq;

namespace JalteTo.Core.Swing;

/// <summary>
/// One way to write numbers and words in the Swing alert texts, so every surface reads the same.
/// </summary>
internal static class SwingText
{
    /// <summary>Money for an alert: two decimals from $1 up (with thousands separators from $1,000),
    /// four down to a cent, and up to eight below a cent. USD only, no currency code.</summary>
    public static string Money(decimal v)
    {
        var a = Math.Abs(v);
        // Eight decimals at most below a cent, trailing zeros after the fifth dropped. Example:
        // 1234.5 reads "$1,234.50", 0.5 reads "$0.5000".
        var format = a >= 1000m ? "#,##0.00" : a >= 1m ? "0.00" : a >= 0.01m ? "0.0000" : "0.00000###";
        // A minus sign (U+2212), not a hyphen, goes before the dollar sign.
        return (v < 0 ? "−$" : "$") + a.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>A move in percent, always signed, one decimal.</summary>
    public static string Pct(decimal v)
    {
        // The sign comes from the rounded value, so -0.04 reads "+0.0%", never "−0.0%".
        var x = Math.Round(v, 1, MidpointRounding.AwayFromZero); // sign of the ROUNDED value
        return (x < 0 ? "−" : "+") + Math.Abs(x).ToString("0.0", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>How long an alert has been live: days and hours, hours, or minutes.</summary>
    public static string Duration(TimeSpan d)
    {
        // A negative span reads "0m".
        if (d < TimeSpan.Zero) d = TimeSpan.Zero;
        var days = (int)Math.Floor(d.TotalDays);
        // Example: 1 day 5 h 30 m reads "1d 5h"; minutes are dropped once there is a day or an
        // hour.
        if (days >= 1) return $"{days}d {d.Hours}h";
        if (d.Hours >= 1) return $"{d.Hours}h";
        return $"{d.Minutes}m";
    }

    /// <summary>Symbol without its USD quote suffix ("BTC-USD" → "BTC").</summary>
    public static string Short(string symbol)
    {
        var s = symbol ?? "";
        // Order matters: "-USDC" and "-USDT" are tried before "-USD". A bare suffix such as "-USD"
        // is returned as it is, so the result is never empty.
        foreach (var q in new[] { "-USDC", "-USDT", "-USD" })
            if (s.EndsWith(q, StringComparison.OrdinalIgnoreCase) && s.Length > q.Length)
                return s[..^q.Length];
        return s;
    }

    /// <summary>Crypto trades around the clock, so "day"; stocks have a "session".</summary>
    public static string DayWord(bool isCrypto) => isCrypto ? "day" : "session";

    /// <summary>"A", "A and B", "A, B, C and D +2 more" — in the given order, first four.</summary>
    public static string JoinAnd(IReadOnlyList<string> items)
    {
        if (items.Count == 0) return "";
        var shown = items.Take(4).ToList();
        var extra = items.Count - shown.Count;
        // Example: five items give "A, B, C and D +1 more".
        var head = shown.Count == 1 ? shown[0] : string.Join(", ", shown.Take(shown.Count - 1)) + " and " + shown[^1];
        return extra > 0 ? head + " +" + extra.ToString(CultureInfo.InvariantCulture) + " more" : head;
    }
}
