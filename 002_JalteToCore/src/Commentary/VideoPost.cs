/*
 * Turns a finished session's input and events into a YouTube post (title, description, tags and
 * hashtags), and renders that post as clipboard text or indented JSON. Build counts the outcome
 * events and picks a headline from them. It then fills the title up to 100 characters and writes
 * the description sections in a fixed order. Tags are capped at 500 joined characters, and
 * hashtags come from the first tickers. YouTubeChapters, Short and Duration only format times for
 * Build. XAccount reads a list of reply accounts, one per line, and writes it back in the same
 * shape.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace JalteTo.Core.Commentary;

/// Everything needed to publish a recording as a YouTube video: title, description, tags and hashtags.
public sealed record VideoPost(
    string Title, string Description, IReadOnlyList<string> Tags, IReadOnlyList<string> Hashtags,
    string Date, string Timeframe)
{
    /// YouTube caps a title at 100 characters and tags at 500.
    public const int TitleMax = 100, TagsMax = 500;

    /// <summary>
    /// Invariant culture keeps month and day names, AM/PM and decimal points the same on any
    /// machine locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// Write a post for what actually happened.
    public static VideoPost Build(VideoPostInput x)
    {
        var brand = string.IsNullOrWhiteSpace(x.ShowName) ? "Live Stock Commentary" : x.ShowName.Trim();
        var session = string.IsNullOrWhiteSpace(x.SessionName) ? "" : x.SessionName.Trim();
        var date = x.Start.ToString("dddd, MMMM d, yyyy", Inv);
        var dateShort = x.Start.ToString("MMM d, yyyy", Inv);
        // The times are formatted as given and "ET" is appended as text, so no zone conversion
        // happens here; a 9:30 AM to 11:05 AM run gives "9:30 AM–11:05 AM ET (1 h 35 min)".
        var length = x.End - x.Start;
        var lengthText = x.Start.ToString("h:mm tt", Inv) + "–" + x.End.ToString("h:mm tt", Inv) + " ET (" + Duration(length) + ")";

        // Only outcome events go into evs, so a cube or setup that fired but never resolved does
        // not count as a hit, miss or expiry.
        var evs = x.Events.Where(e => e.Kind is CommentKind.SetupHit or CommentKind.SetupMiss or CommentKind.SetupExp
                                          or CommentKind.CubeHit or CommentKind.CubeMiss or CommentKind.CubeExp).ToList();
        var hits = evs.Count(e => e.Kind is CommentKind.SetupHit or CommentKind.CubeHit);
        var miss = evs.Count(e => e.Kind is CommentKind.SetupMiss or CommentKind.CubeMiss);
        var outOfTime = evs.Count(e => e.Kind is CommentKind.SetupExp or CommentKind.CubeExp);
        // Setups are counted from all events, not from evs, because the pin and completion kinds
        // are not outcomes.
        var setups = x.Events.Count(e => e.Kind is CommentKind.SetupPin or CommentKind.CubeComplete);
        // The pattern test binds before &&, so this keeps hits with a positive MovePct; a null
        // MovePct compares as false and is skipped.
        var best = evs.Where(e => e.Kind is CommentKind.SetupHit or CommentKind.CubeHit && e.MovePct > 0).OrderByDescending(e => e.MovePct).FirstOrDefault();
        var traps = x.Events.Where(e => e.Kind is CommentKind.Trap or CommentKind.StopRun or CommentKind.Absorption).ToList();
        var news = x.Events.Where(e => e.Kind == CommentKind.News).ToList();

        // What the video is actually about: the biggest winning call, then the first trap, then the hit count.
        string headline =
            best != null ? best.Ticker + " " + best.Name + " +" + best.MovePct!.Value.ToString("0.0#", Inv) + "%" :
            traps.FirstOrDefault()
                is { } trap ? trap.Ticker + " " + trap.Name.ToLowerInvariant() :
            hits > 0 ? hits + " hit" + (hits == 1 ? "" : "s") : "";

        // Only the first four tickers are offered for the title, and only if they still fit after
        // the headline.
        var tickers = string.Join(", ", x.Tickers.Select(t => t.Ticker).Take(4));
        var title = (x.Test ? "[TEST] " : "") + brand + (session.Length > 0 ? " · " + session : "") + " · " + dateShort;
        // Each optional piece is added only when it fits whole, counting its three-character
        // separator, and the headline is tried before the tickers. From a 40-character base, a
        // 30-character headline gives 73 and 20 characters of tickers give 96, so both fit.
        if (headline.Length > 0 && title.Length + 3 + headline.Length <= TitleMax) title += " — " + headline;
        if (tickers.Length > 0 && title.Length + 3 + tickers.Length <= TitleMax) title += " | " + tickers;
        // Only the base of brand, session and date can overflow here; it is cut to 99 characters
        // plus an ellipsis, 100 in all.
        if (title.Length > TitleMax) title = title[..(TitleMax - 1)].TrimEnd() + "…";

        var d = new StringBuilder();
        d.Append(x.Test ? "TEST RECORDING (made-up prices). " : "").Append(x.Streamed ? "Live stream replay: " : "")
         .Append(brand).Append(session.Length > 0 ? " – " + session : "").Append(", ").Append(date)
         .Append(", ").Append(lengthText).Append('.').AppendLine();
        d.AppendLine();
        // A ticker is shown as "Name ($TICKER)" unless its name is blank or equals the ticker
        // ignoring case, in which case only "$TICKER" is written.
        if (x.Tickers.Count > 0)
            d.Append("Watching: ").Append(string.Join(", ", x.Tickers.Select(t =>
                !string.IsNullOrWhiteSpace(t.Name) && !string.Equals(t.Name, t.Ticker, StringComparison.OrdinalIgnoreCase)
                    ? t.Name + " ($" + t.Ticker + ")" : "$" + t.Ticker))).AppendLine(".");
        // The setup count is always written, even as 0, while the HIT and MISS counts appear only
        // when there is at least one outcome event.
        d.Append("What happened: ").Append(setups).Append(setups == 1 ? " setup fired" : " setups fired");
        if (evs.Count > 0)
        {
            d.Append(" · ").Append(hits).Append(" HIT · ").Append(miss).Append(" MISS");
            if (outOfTime > 0) d.Append(" · ").Append(outOfTime).Append(" ran out of time");
        }
        if (traps.Count > 0) d.Append(" · ").Append(traps.Count).Append(traps.Count == 1 ? " trap / stop run" : " traps / stop runs");
        if (news.Count > 0) d.Append(" · ").Append(news.Count).Append(news.Count == 1 ? " headline" : " headlines");
        d.AppendLine(".");
        // This line shows two decimals, while the headline uses "0.0#", which drops a second
        // decimal that is zero.
        if (best != null)
            d.Append("Best move: ").Append(best.Ticker).Append(' ').Append(best.Name)
             .Append(" +").Append(best.MovePct!.Value.ToString("0.00", Inv)).AppendLine("%.");

        // A short list of moments: hits, misses, completed cubes, traps, news.
        var highlights = x.Events.Where(e => e.Kind is CommentKind.SetupHit or CommentKind.CubeHit or CommentKind.SetupMiss
                                              or CommentKind.CubeMiss or CommentKind.CubeComplete or CommentKind.Trap
                                              or CommentKind.StopRun or CommentKind.Absorption or CommentKind.News).Take(12).ToList();
        // Highlights are the first twelve matching events in their given order, not the biggest
        // ones.
        if (highlights.Count > 0)
        {
            d.AppendLine().AppendLine("Highlights:");
            foreach (var e in highlights)
                d.Append("• ").Append(e.At.ToString("h:mm", Inv)).Append(' ').Append(e.Ticker).Append(" – ").Append(Highlight(e)).AppendLine();
        }

        // Chapters: YouTube reads them from the description and needs at least three. Keep them short and factual.
        var chapters = YouTubeChapters(x.Chapters.Where(c => c.Part == 1).Select(c => (c.At, c.Title)).ToList());
        // The check runs after YouTubeChapters, so an added "Start" mark counts toward the three.
        // Only part-1 chapters are used, because times in later parts would not match this video.
        if (chapters.Count >= 3)
        {
            d.AppendLine().AppendLine(x.Parts > 1 ? "Chapters (part 1):" : "Chapters:");
            foreach (var (at, t) in chapters) d.Append(at).Append(' ').AppendLine(t);
        }
        d.AppendLine().AppendLine("Live commentary made with JalteTo. For education only. Not financial advice. Prices and results are for illustration; do your own research.");

        // Tags: the watched tickers and company names, then the market niche, then options picked from what happened.
        var tags = new List<string>();
        // Commas are removed because tags are counted joined by commas. A tag that matches an
        // earlier one ignoring case is skipped, and so is one that would push the joined length
        // past 500, though a shorter later tag can still get in. Tickers are tagged first so they
        // survive the cap.
        void Tag(string t) { t = t.Trim().Replace(",", ""); if (t.Length > 0 && !tags.Contains(t, StringComparer.OrdinalIgnoreCase)
            && string.Join(",", tags.Append(t)).Length <= TagsMax) tags.Add(t); }
        foreach (var (ticker, name) in x.Tickers)
        {
            Tag(ticker); Tag(ticker + " stock");
            if (!string.IsNullOrWhiteSpace(name) && !string.Equals(name, ticker, StringComparison.OrdinalIgnoreCase)) Tag(name);
        }
        foreach (var t in new[] { "stock market live", "day trading", "live trading commentary", "stock market today", "stocks to watch", "price action", "VWAP" }) Tag(t);
        // A session name containing "open", "power" or "pre" (checked in that order) maps to a
        // fixed tag; any other name is tagged as it stands.
        if (session.Length > 0) Tag(session.ToLowerInvariant().Contains("open") ? "market open" :
            session.ToLowerInvariant().Contains("power") ? "power hour" :
            session.ToLowerInvariant().Contains("pre") ? "premarket" : session);
        if (traps.Count > 0) { Tag("bull trap"); Tag("stop run"); }
        if (news.Count > 0) Tag("stock news");
        // Distinct here is case-sensitive; Tag then drops names that differ only in case.
        foreach (var name in x.Events.Where(e => e.Kind is CommentKind.SetupPin or CommentKind.CubeComplete)
                                      .Select(e => e.Name).Where(n => n.Length > 0).Distinct().Take(5)) Tag(name);
        Tag(x.Start.ToString("MMMM d yyyy", Inv));

        // Hashtags get pinned above a YouTube title and they cost nothing.
        var hashtags = new List<string> { "#stocks", "#daytrading" };
        // Non-alphanumeric characters are stripped, so "BRK.B" becomes "#BRKB"; a ticker left with
        // nothing is dropped.
        hashtags.AddRange(x.Tickers.Take(3).Select(t => "#" + new string(t.Ticker.Where(char.IsLetterOrDigit).ToArray())).Where(h => h.Length > 1));

        d.AppendLine().AppendLine(string.Join(" ", hashtags));
        // Date is saved as yyyy-MM-dd and Timeframe reuses the description's time-range text.
        return new VideoPost(title, d.ToString().TrimEnd(), tags, hashtags, x.Start.ToString("yyyy-MM-dd", Inv), lengthText);
    }

    /// <summary>
    /// Up chooses the wording for traps and stop runs; news text loses any trailing periods so the
    /// line ends cleanly.
    /// </summary>
    static string Highlight(CommentEvent e) => e.Kind switch
    {
        CommentKind.SetupHit or CommentKind.CubeHit => e.Name + " HIT" + (e.MovePct is { } m ? " (" + Speak.ShowPct(m) + ")" : ""),
        CommentKind.SetupMiss or CommentKind.CubeMiss => e.Name + " MISS",
        CommentKind.CubeComplete => e.Name + " completes",
        CommentKind.Trap => (e.Up ? "failed breakdown under " : "failed breakout over ") + e.Detail,
        CommentKind.StopRun => "stop run " + (e.Up ? "under " : "over ") + e.Detail + (e.Up ? ", reclaimed" : ", rejected"),
        CommentKind.Absorption => "heavy volume absorbed near " + e.Detail,
        CommentKind.News => "headline (" + e.Name + "): " + (e.Detail ?? "").TrimEnd('.'),
        _ => e.Name,
    };

    /// YouTube needs the first chapter at 0:00 and chapters at least ten seconds apart. Adds a 0:00 start when missing and drops marks that are too close.
    public static List<(string At, string Title)> YouTubeChapters(IReadOnlyList<(string At, string Title)> raw)
    {
        var chapters = new List<(string, string)>();
        // Starting at -100 lets the first parsed mark always pass the ten-second gap test.
        double last = -100;
        foreach (var (at, title) in raw)
        {
            // Marks that TimeSpan cannot parse are skipped; in its format a two-part value is
            // hours and minutes and a three-part value adds seconds.
            if (!TimeSpan.TryParse(at, Inv, out var t)) continue;
            // When the first usable mark is after zero, a "Start" at 00:00 is inserted and the gap
            // is measured from zero. With marks at 4 seconds and 12 minutes, Start is added, the
            // 4-second mark is dropped and 12 minutes is kept.
            if (chapters.Count == 0 && t > TimeSpan.Zero) { chapters.Add(("00:00", "Start")); last = 0; }
            // The gap is measured from the last kept mark, so an out-of-order earlier time gives a
            // negative gap and is dropped.
            if (t.TotalSeconds - last < 10) continue;
            chapters.Add((Short(t), title.Trim())); last = t.TotalSeconds;
        }
        return chapters;
    }
    /// <summary>
    /// Under an hour the result is "mm:ss", so 95 seconds gives "01:35"; otherwise it is "h:mm:ss",
    /// so 1 h 2 m 5 s gives "1:02:05".
    /// </summary>
    static string Short(TimeSpan t) => t.TotalHours >= 1
        ? ((int)t.TotalHours).ToString(Inv) + ":" + t.Minutes.ToString("00", Inv) + ":" + t.Seconds.ToString("00", Inv)
        : t.Minutes.ToString("00", Inv) + ":" + t.Seconds.ToString("00", Inv);
    /// <summary>
    /// Whole units are truncated, not rounded: 45 seconds gives "under a minute", 59.9 minutes
    /// gives "59 min" and 90 minutes gives "1 h 30 min".
    /// </summary>
    static string Duration(TimeSpan t) => t.TotalMinutes < 1 ? "under a minute"
        : t.TotalHours >= 1 ? ((int)t.TotalHours) + " h " + t.Minutes + " min" : ((int)t.TotalMinutes) + " min";

    /// Plain text on the clipboard, ready to paste into YouTube.
    public string ToText(string sessionFolder, IReadOnlyList<string>? recordings = null, bool streamed = false)
    {
        var t = new StringBuilder();
        t.AppendLine("JalteTo · YouTube post").AppendLine("Date: " + Date).AppendLine("Timeframe: " + Timeframe);
        if (streamed) t.AppendLine("Live stream: YouTube already saved it on your channel. Open it in YouTube Studio, paste the title, description and tags below over it, and upload commentary.srt as subtitles (its times follow the stream).");
        t.AppendLine("Session files: " + sessionFolder);
        if (recordings is { Count: > 0 }) t.AppendLine("Recording: " + string.Join(" | ", recordings));
        t.AppendLine().AppendLine("===== TITLE (" + Title.Length + "/" + TitleMax + ") =====").AppendLine(Title);
        t.AppendLine().AppendLine("===== DESCRIPTION =====").AppendLine(Description);
        // The count joins with bare commas, the same way Tag measures the cap, while the displayed
        // list uses ", " for reading.
        t.AppendLine().AppendLine("===== TAGS (" + string.Join(",", Tags).Length + "/" + TagsMax + ") =====").AppendLine(string.Join(", ", Tags));
        t.AppendLine().AppendLine("===== HASHTAGS =====").AppendLine(string.Join(" ", Hashtags));
        t.AppendLine().AppendLine("Captions: commentary.srt in the session folder can be uploaded as subtitles.");
        return t.ToString();
    }

    /// <summary>
    /// The anonymous object fixes the JSON property names, and sessionFolder takes its name from
    /// the parameter.
    /// </summary>
    public string ToJson(string sessionFolder) => JsonSerializer.Serialize(
        new { date = Date, timeframe = Timeframe, title = Title, description = Description, tags = Tags, hashtags = Hashtags, sessionFolder }, new JsonSerializerOptions { WriteIndented = true });
}

/// An X account to reply to when a post goes live. The ticker and role are only used to word the reply.
public sealed record XAccount(string Handle, string Ticker, string Role)
{
    /// <summary>
    /// Each non-blank line reads "handle, ticker, role". The split stops at three parts, so a role
    /// may itself contain commas. Trimming the entries also removes a trailing carriage return, and
    /// null text gives an empty list.
    /// </summary>
    public static List<XAccount> Parse(string text)
    {
        var list = new List<XAccount>();
        foreach (var raw in (text ?? "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var p = raw.Split(',', 3, StringSplitOptions.TrimEntries);
            var handle = p[0].TrimStart('@').Trim();
            // A handle must be 1 to 15 characters after the leading @ is removed.
            // char.IsLetterOrDigit also accepts non-ASCII letters.
            if (handle.Length is 0 or > 15) continue;
            if (!handle.All(c => char.IsLetterOrDigit(c) || c == '_')) continue;
            // The first line for a handle wins; later lines with the same handle, ignoring case,
            // are ignored.
            if (list.Any(a => a.Handle.Equals(handle, StringComparison.OrdinalIgnoreCase))) continue;
            // A ticker loses its leading $ and is upper-cased; a missing ticker or role becomes an
            // empty string.
            list.Add(new XAccount(handle, p.Length > 1 ? p[1].Trim().TrimStart('$').ToUpperInvariant() : "", p.Length > 2 ? p[2].Trim() : ""));
        }
        return list;
    }

    /// <summary>
    /// The ticker slot is written even when empty if a role follows, so the role stays third. An
    /// account with no ticker and role "ceo" gives "handle, , ceo", which Parse reads back with an
    /// empty ticker.
    /// </summary>
    public static string Format(IEnumerable<XAccount> accounts) => string.Join(Environment.NewLine,
        accounts.Select(a => a.Handle + (a.Ticker.Length > 0 || a.Role.Length > 0 ? ", " + a.Ticker : "") + (a.Role.Length > 0 ? ", " + a.Role : "")));
}
