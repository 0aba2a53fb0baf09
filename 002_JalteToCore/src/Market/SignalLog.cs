using System.Globalization;
using System.Text;

namespace JalteTo.Core.Market;

/// <summary>
/// The session's convergence journal: each ticker's known indicator states are diffed
/// against its last observation, and every change is appended as a row —
/// <c>time_et,ticker,signal,label,state,price</c> — to one CSV file per ET day.
/// The first observation of a ticker on a day records its starting states.
/// Writing is best-effort.
/// </summary>
public sealed class SignalLog
{
    /// <summary>
    /// This id is a Windows time zone id; the lookup happens once, when the type is first used.
    /// </summary>
    private static readonly TimeZoneInfo Eastern = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
    private readonly Dictionary<string, HashSet<string>> _last = new(StringComparer.OrdinalIgnoreCase);
    private DateOnly _day;

    public static string FilePath(string dataRoot, DateOnly day) =>
        Path.Combine(dataRoot, "signals_" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv");

    /// <summary>
    /// Rows for a set of (ticker, price, on-set) observations; each is diffed
    /// against the last observation of the same ticker.
    /// </summary>
    public List<string> Changes(
        DateTimeOffset now,
        IEnumerable<(string Ticker, decimal? Last, IReadOnlySet<string> Active)> cards)
    {
        var et = TimeZoneInfo.ConvertTime(now, Eastern);
        var day = DateOnly.FromDateTime(et.DateTime);
        // A new ET day clears the memory, so every ticker logs its starting states again in the
        // new day's file.
        if (day != _day)
        {
            _day = day;
            _last.Clear();
        }
        var stamp = et.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

        var rows = new List<string>();
        foreach (var (ticker, last, active) in cards)
        {
            if (string.IsNullOrWhiteSpace(ticker))
                continue;
            // Only known indicators are tracked, so unknown ids never produce on or off rows.
            var on = new HashSet<string>(active.Where(ConvergenceIndicators.Known), StringComparer.OrdinalIgnoreCase);
            var priceText = last.HasValue ? last.Value.ToString("0.####", CultureInfo.InvariantCulture) : "";
            // The first observation yields "start" rows rather than "on" rows; a ticker with
            // nothing on yet writes no rows.
            if (!_last.TryGetValue(ticker, out var prev))
            {
                // First observation this day: record the starting state so the log
                // shows what was already on when watching began.
                foreach (var id in on.OrderBy(x => x, StringComparer.Ordinal))
                    rows.Add(Line(stamp, ticker, id, "start", priceText));
            }
            else
            {
                // Ordinal sorting keeps the row order stable from run to run.
                foreach (var id in on.Except(prev).OrderBy(x => x, StringComparer.Ordinal))
                    rows.Add(Line(stamp, ticker, id, "on", priceText));
                foreach (var id in prev.Except(on).OrderBy(x => x, StringComparer.Ordinal))
                    rows.Add(Line(stamp, ticker, id, "off", priceText));
            }
            _last[ticker] = on;
        }
        return rows;
    }

    public void Record(string dataRoot, DateTimeOffset now,
        IEnumerable<(string Ticker, decimal? Last, IReadOnlySet<string> Active)> cards)
    {
        var rows = Changes(now, cards);
        // Changes runs even without a data root, so the in-memory state still advances.
        if (rows.Count == 0 || string.IsNullOrWhiteSpace(dataRoot))
            return;
        try
        {
            string path = FilePath(dataRoot, _day);
            var sb = new StringBuilder();
            // The header is written only when the file doesn't exist yet, so each day's file
            // starts with one header line.
            if (!File.Exists(path))
                sb.AppendLine("time_et,ticker,signal,label,state,price");
            foreach (var row in rows)
                sb.AppendLine(row);
            // IO and permission failures are swallowed; rows from this call are lost, but their
            // states are already remembered and won't be logged again.
            File.AppendAllText(path, sb.ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Forgets the last observed states of every ticker.</summary>
    public void Reset() => _last.Clear();

    private static string Line(string time, string ticker, string id, string state, string price) =>
        string.Join(",", new[] { time, Q(ticker), id, Q(ConvergenceIndicators.Label(id)), state, price });

    /// <summary>
    /// The ticker and label are quoted with embedded quotes doubled, as CSV expects; the time,
    /// signal, state and price fields are left unquoted.
    /// </summary>
    private static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
}
