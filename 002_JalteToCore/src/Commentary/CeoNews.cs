using System.Text.RegularExpressions;
using JalteTo.Core.Market;

namespace JalteTo.Core.Commentary;

/// <summary>A founder/CEO and the aliases their name appears under in the news.</summary>
public sealed record CeoPerson(string Name, string Ticker, string Role, IReadOnlyList<string> Aliases)
{
    /// <summary>One per line: <c>Name, TICKER, Role</c> (role optional; blank lines ignored).</summary>
    public static List<CeoPerson> Parse(string text)
    {
        var people = new List<CeoPerson>();
        foreach (var line in (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var f = line.Split(',', 3, StringSplitOptions.TrimEntries);
            // Lines with fewer than two fields, a name under 3 characters or an empty ticker are
            // dropped without error.
            if (f.Length < 2 || f[0].Length < 3 || f[1].Length == 0) continue;
            var name = f[0];
            var ticker = f[1].TrimStart('$').ToUpperInvariant();
            // Duplicates are matched on name ignoring case plus ticker, so the same person may
            // appear under several tickers.
            if (people.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && p.Ticker == ticker)) continue;
            // The full name is the only alias for pasted entries, so headlines that use a surname
            // alone will not match them.
            people.Add(new CeoPerson(name, ticker, f.Length > 2 ? f[2] : "", [ name ]));
        }
        return people;
    }

    public static string Format(IEnumerable<CeoPerson> people)
        => string.Join(Environment.NewLine, people.Select(p => p.Name + ", " + p.Ticker + (p.Role.Length > 0 ? ", " + p.Role : "")));
}

public sealed record CeoNewsHit(CeoPerson Person, string Platform, string? Quote);

/// <summary>Built-in big-name executives (tickers only in the snapshot). The module accepts a
/// paste-in list — see <see cref="CeoPerson.Parse"/> — so the book grows without code changes.</summary>
public static class CeoNews
{
    // Repackage what providers already keyword-tagged: only attributed statements in the feeds.
    // The role text comes from the built-in handle map, unless that entry is an official account.
    private static CeoPerson P(string name, string ticker, params string[] aliases)
        => new(name, ticker, XHandles.Known.TryGetValue(ticker, out var h) && !h.Item2.Contains("official", StringComparison.OrdinalIgnoreCase) ? h.Item2 : "", aliases);

    public static readonly IReadOnlyList<CeoPerson> Known =
    [
        P("Elon Musk", "TSLA", "Musk", "Elon"),
        P("Tim Cook", "AAPL", "Tim Cook"),
        P("Satya Nadella", "MSFT", "Nadella"),
        P("Sundar Pichai", "GOOGL", "Pichai"),
        P("Sundar Pichai", "GOOG", "Pichai"),
        P("Andy Jassy", "AMZN", "Jassy"),
        P("Mark Zuckerberg", "META", "Zuckerberg"),
        P("Jensen Huang", "NVDA", "Jensen Huang", "Huang"),
        P("Lisa Su", "AMD", "Lisa Su"),
        P("Brian Armstrong", "COIN", "Brian Armstrong", "Armstrong"),
        P("Vlad Tenev", "HOOD", "Tenev"),
        P("Tobi Lütke", "SHOP", "Lütke", "Lutke"),
        P("Dara Khosrowshahi", "UBER", "Khosrowshahi"),
        P("Brian Chesky", "ABNB", "Chesky"),
        P("Michael Saylor", "MSTR", "Saylor"),
        P("RJ Scaringe", "RIVN", "Scaringe"),
        P("Marc Benioff", "CRM", "Benioff"),
        P("Michael Dell", "DELL", "Michael Dell"),
        P("Matthew Prince", "NET", "Matthew Prince"),
        P("Ryan Cohen", "GME", "Ryan Cohen", "Cohen"),
        P("Adam Aron", "AMC", "Adam Aron", "Aron"),
        P("George Kurtz", "CRWD", "Kurtz"),
        P("Jim Farley", "F", "Jim Farley", "Farley"),
        P("Jack Dorsey", "XYZ", "Dorsey"),
        P("Jack Dorsey", "SQ", "Dorsey"),
        P("Alex Karp", "PLTR", "Karp"),
        P("Daniel Ek", "SPOT", "Daniel Ek"),
    ];

    static readonly Regex Social = new(@"\b(tweet(s|ed|ing)?|twitter|truth social|linkedin|threads|social media|in an? (post|message|video)|posted (on|to|that|a (post|message|video))|posts? on|wrote on|writes on|says on|said on)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Case-sensitive apart from the lead-in words, so a lowercase "x" is not read as the platform;
    /// the trailing lookahead skips names such as "X-ray" or "X-Men".
    /// </summary>
    static readonly Regex OnX = new(@"\b(?i:on|via|an?|in|his|her|latest) X\b(?!-)|\bX (?i:post|posts|account|thread)\b|\bX\.com\b", RegexOptions.CultureInvariant);
    /// <summary>
    /// The first alternative takes curly or straight double quotes; the second takes single quotes
    /// only after whitespace or a colon and before punctuation or the end, so apostrophes are not
    /// mistaken for quotes.
    /// </summary>
    static readonly Regex Quoted = new(@"[“""]([^”""]{8,220})[”""]|(?<=[\s:])'([^']{8,220}?)'(?=[\s,.:;!?]|$)", RegexOptions.CultureInvariant);

    /// <summary>Social platform when the text signals a post (otherwise null — see <see cref="Match"/>).</summary>
    public static string? Platform(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var social = Social.Match(text);
        bool xAlone = OnX.IsMatch(text);
        if (!social.Success && !xAlone) return null;
        var l = text.ToLowerInvariant();
        if (l.Contains("truth social")) return "Truth Social";
        if (l.Contains("linkedin")) return "LinkedIn";
        if (Regex.IsMatch(l, @"\bthreads\b")) return "Threads";
        // Specific platforms are checked first; a match only through the generic social pattern,
        // such as "social media" or "posted a video", falls back to "Social".
        return xAlone || l.Contains("tweet") || l.Contains("twitter") ? "X" : "Social";
    }

    /// <summary>First quote of at least 8 chars in the headline; a single-quoted span counts only when it
    /// opens after a space or colon, so a lone apostrophe ("CEO's Legend SUV") is not taken for one.</summary>
    public static string? Quote(string? headline)
    {
        var m = Quoted.Match(headline ?? "");
        if (!m.Success) return null;
        var q = (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Trim();
        // Trimming can pull a captured span under 8 characters, as in a quote padded with spaces,
        // so the length is checked again.
        return q.Length >= 8 ? q : null;
    }

    /// <summary>Match one news item to a watched CEO (few tickers, person named, platform signalled).</summary>
    public static CeoNewsHit? Match(NewsItem n, IEnumerable<CeoPerson> people, ISet<string> tickers)
    {
        // Items tagged with no symbols or more than four are skipped, since broad market roundups
        // mention many tickers and would wrongly credit an executive.
        if (n.Symbols.Count is 0 or > 4 || string.IsNullOrWhiteSpace(n.Headline)) return null;
        var syms = new HashSet<string>(n.Symbols.Select(s => s.ToUpperInvariant()));
        foreach (var p in people)
        {
            // The item must be tagged with the person's ticker and that ticker must be in the
            // watched set; a person listed under two tickers can therefore match on either.
            if (!syms.Contains(p.Ticker) || !tickers.Contains(p.Ticker)) continue;
            if (!p.Aliases.Any(a => Names(n.Headline, a))) continue;
            // No post signal, no CEO post.
            var lead = n.Summary.Length > 260 ? n.Summary[..260] : n.Summary;
            var platform = Platform(n.Headline)
                ?? (Names(lead, p.Aliases[0]) || p.Aliases.Any(a => Names(lead, a)) ? Platform(lead) : null);
            if (platform is not null) return new CeoNewsHit(p, platform, Quote(n.Headline));
        }
        return null;
    }

    /// <summary>
    /// The letter lookarounds stop an alias matching inside a longer word, so "Karp" does not hit
    /// "Karpov", while punctuation or digits next to it still count as a boundary.
    /// </summary>
    static bool Names(string text, string alias)
        => alias.Length > 0 && Regex.IsMatch(text, @"(?<![\p{L}])" + Regex.Escape(alias) + @"(?![\p{L}])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Source name with its first letter capitalised; "the news" when there is none.</summary>
    public static string Credit(string? source)
    {
        var s = (source ?? "").Trim();
        // Only the first character is uppercased; the rest keeps its original case.
        return s.Length == 0 ? "the news" : char.ToUpperInvariant(s[0]) + s[1..];
    }

    /// <summary>Adds CEO posts found in the last three days of news to the book, oldest first; returns how many were added.</summary>
    public static int AddTo(CeoPostBook book, IEnumerable<NewsItem> items, IEnumerable<CeoPerson> people, ISet<string> tickers, Func<string, NewsItem, decimal?> priceAt, DateTimeOffset now)
    {
        var list = people.ToList();
        int added = 0;
        // Oldest first, so posts are appended in time order; items dated in the future also pass
        // this filter because their age is negative.
        foreach (var item in items.Where(i => (now - i.At).TotalDays <= 3).OrderBy(i => i.At))
        {
            var id = "n" + item.Id;
            // Ids are prefixed with "n" to keep news-derived posts in their own namespace within
            // the book; posts already stored or hidden by the user are never added again.
            if (book.Posts.Any(x => x.Id == id) || book.Hidden.Contains(id)) continue;
            var hit = Match(item, list, tickers);
            if (hit is null) continue;
            var headline = item.Headline.Trim();
            book.Posts.Add(new CeoPost
            {
                Id = id,
                Author = hit.Person.Name,
                Role = hit.Person.Role,
                Ticker = hit.Person.Ticker,
                Platform = hit.Platform,
                Text = hit.Quote ?? (headline.Length > 280 ? headline[..279].TrimEnd() + "…" : headline),
                Quoted = hit.Quote is not null,
                Headline = headline,
                Source = Credit(item.Source),
                Url = item.Url,
                At = item.At,
                Handle = XHandles.Known.TryGetValue(hit.Person.Ticker, out var h) && !h.Item2.Contains("official", StringComparison.OrdinalIgnoreCase) ? h.Item1 : "",
                PriceAt = priceAt(hit.Person.Ticker, item),
            });
            added++;
        }
        return added;
    }
}
