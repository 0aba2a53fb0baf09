/*
 * Builds ten fixed demo feed items and recognises them again later. Build fills ten template rows
 * with four symbols from Pick. Each row becomes an item whose time is counted back from nowUtc,
 * whose id is the prefix plus a two-digit number, and whose cursor comes from
 * FeedRules.MakeCursor. IsDemo matches those ids by prefix, ignoring case.
 */
namespace JalteTo.Core.Community;

/// <summary>
/// Fixed demo messages for the shared feed. A fixed id prefix keeps them
/// distinct from real chat.
/// </summary>

public static class DemoFeed
{
    public const string IdPrefix = "demo:";

    /// <summary>
    /// A null id is treated as empty and returns false. The prefix test ignores case, so "DEMO:03"
    /// also counts as demo.
    /// </summary>
    public static bool IsDemo(string id) =>
        (id ?? "").StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ten fixed messages dated relative to <paramref name="nowUtc"/>.
    /// Up to four of the given tickers are used; missing ones are filled from
    /// a fixed list.
    /// </summary>
    public static IReadOnlyList<FeedItem> Build(
        IReadOnlyList<string> tickers, DateTimeOffset nowUtc)
    {
        // Pick always returns exactly four symbols, so symbols[0] through symbols[3] always exist
        // for the ticker rows.
        string[] symbols = Pick(tickers);

        var rows = new (string user, string kind, string target, string text, int minutesAgo)[]
        {
            ("TapeReader",  "room",   "general", "Tape is tight this morning. Watching VAL bounces on the liquid names.", 2),
            ("ValHunter",   "ticker", symbols[0], $"${symbols[0]} bounced off VAL, holding above session POC. Looking for a 0.4% add.", 4),
            ("OpenFade",    "room",   "setups",  "VAH warning + VA near paid 0.3% on the 15m. Same combo as yesterday.", 9),
            ("PocWatch",    "ticker", symbols[1], $"${symbols[1]} stalling at VAH. Fade if it can't hold the reclaim.", 14),
            ("ChartNotes",  "room",   "help",    "Does WC near use the session POC before 11:00 ET, then the 70% profile?", 22),
            ("ScalpDesk",   "room",   "general", "Relative volume is calm into the first half-hour. Waiting for VS spike.", 31),
            ("MeanRevert",  "ticker", symbols[2], $"${symbols[2]} Wilsons oversold with VL near. 30m hold, 0.4% target.", 38),
            ("TapeReader",  "room",   "color",   "Porcelain Dial on the board today — easier to read the VAL / VAH chips.", 47),
            ("ValHunter",   "room",   "setups",  "WM wash + VAL bounce is a long for me, not a short. Trap then bounce.", 55),
            ("OpenFade",    "ticker", symbols[3], $"${symbols[3]} RS overbought under VAH. Taking the fade, 0.35% target.", 68),
        };

        return rows.Select((r, i) =>
        {
            // For example, the last row's minutesAgo of 68 with nowUtc at 12:00 gives 10:52.
            DateTimeOffset at = nowUtc.AddMinutes(-r.minutesAgo);
            // The "00" format pads to two digits, so indexes 0..9 give "demo:01" through
            // "demo:10".
            string id = IdPrefix + (i + 1).ToString("00");
            return new FeedItem
            {
                Id = id,
                Cursor = FeedRules.MakeCursor(at, id),
                Kind = r.kind,
                Target = r.target,
                Username = r.user,
                Text = r.text,
                AtUtc = at,
                Mine = false,
            };
        }).ToList();
    }

    private static string[] Pick(IReadOnlyList<string> tickers)
    {
        // Blank entries are dropped and the rest are trimmed and uppercased before removing
        // duplicates. Taking four happens after that, so a repeated ticker doesn't use up a slot.
        var pool = (tickers ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim().ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(4)
            .ToList();

        var fallback = new[] { "NVDA", "ASML", "AAPL", "AMD" };
        // Fills the pool up to four from the fallback list in order. For ["tsla"] this gives TSLA,
        // NVDA, ASML, AAPL. The fallback isn't checked against the pool, so ["nvda"] gives NVDA,
        // NVDA, ASML, AAPL.
        for (int i = 0; pool.Count < 4; i++)
            pool.Add(fallback[i % fallback.Length]);

        return pool.ToArray();
    }
}
