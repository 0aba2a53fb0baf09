using System.Net.Http.Headers;
using System.Text.Json;

namespace JalteTo.Core.Commentary;

/// <summary>One post: its X id and the words.</summary>
/// <param name="Id">The post's snowflake id, a decimal string.</param>
/// <param name="Text">The words of the post, already unescaped from HTML.</param>
/// <param name="At">When X says it was posted. UTC. Used to order the posts.</param>
public sealed record XPost(string Id, string Text, DateTimeOffset At);

/// <summary>
/// Known X accounts for tickers, and helpers to suggest and merge the accounts to follow.
/// </summary>
public static class XHandles
{
    /// <summary>
    /// Known accounts, ticker to (X handle, one-line context about the company). Any ticker
    /// outside it is left to the viewer.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, (string Handle, string Context)> Known =
        new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // Lookup ignores case, so "tsla" finds this entry; the map holds one entry per ticker.
            ["TSLA"]  = ("elonmusk", "CEO of Tesla"),
            ["AAPL"]  = ("tim_cook", "CEO of Apple"),
            ["MSFT"]  = ("satyanadella", "CEO of Microsoft"),
            ["GOOGL"] = ("sundarpichai", "CEO of Alphabet"),
            ["GOOG"]  = ("sundarpichai", "CEO of Alphabet"),
            ["AMZN"]  = ("ajassy", "CEO of Amazon"),
            ["META"]  = ("finkd", "CEO of Meta"),
            ["NVDA"]  = ("nvidia", "Nvidia (official account)"),
            ["AMD"]   = ("LisaSu", "CEO of AMD"),
            ["COIN"]  = ("brian_armstrong", "CEO of Coinbase"),
            ["HOOD"]  = ("vladtenev", "CEO of Robinhood"),
            ["SHOP"]  = ("tobi", "CEO of Shopify"),
            ["UBER"]  = ("dkhos", "CEO of Uber"),
            ["ABNB"]  = ("bchesky", "CEO of Airbnb"),
            ["MSTR"]  = ("saylor", "Executive Chairman of Strategy"),
            ["RIVN"]  = ("RJScaringe", "CEO of Rivian"),
            ["CRM"]   = ("Benioff", "CEO of Salesforce"),
            ["DELL"]  = ("MichaelDell", "CEO of Dell"),
            ["NET"]   = ("eastdakota", "CEO of Cloudflare"),
            ["GME"]   = ("ryancohen", "CEO of GameStop"),
            ["AMC"]   = ("CEOAdam", "CEO of AMC"),
            ["CRWD"]  = ("George_Kurtz", "CEO of CrowdStrike"),
            ["F"]     = ("jimfarley98", "CEO of Ford"),
            ["XYZ"]   = ("jack", "Block co-founder and CEO"),
            ["SQ"]    = ("jack", "Block co-founder and CEO"),
            ["PLTR"]  = ("PalantirTech", "Palantir (official account)"),
            ["SPOT"]  = ("eldsjal", "Spotify co-founder"),
            ["SPCE"]  = ("virgingalactic", "Virgin Galactic (official account)"),
        };

    /// <summary>
    /// The handles worth suggesting for these tickers, and the tickers we didn't know.
    /// </summary>
    public static (List<XAccount> Known, List<string> Unknown) Suggest(IEnumerable<string> tickers)
    {
        // Known and unknown come back separately so the caller can suggest the first and ask the
        // viewer about the rest.
        var known = new List<XAccount>();
        var unknown = new List<string>();
        // Trimming and upper-casing before Distinct makes " tsla" and "TSLA" count once; blank
        // entries are dropped, so an empty input gives two empty lists.
        foreach (var raw in tickers.Select(x => x.Trim().ToUpperInvariant())
                                   .Where(x => x.Length > 0).Distinct())
        {
            if (Known.TryGetValue(raw, out var hit))
            {
                // Tickers sharing a handle (GOOG and GOOGL, SQ and XYZ) give one account, tagged
                // with whichever ticker came first.
                if (!known.Any(a => a.Handle.Equals(hit.Handle, StringComparison.OrdinalIgnoreCase)))
                {
                    known.Add(new XAccount(hit.Handle, raw, hit.Context));
                }
            }
            else
            {
                unknown.Add(raw);
            }
        }
        return (known, unknown);
    }

    /// <summary>
    /// Adds the new accounts to the current list without creating duplicates, keeping what
    /// the viewer already set rather than overwriting it.
    /// </summary>
    public static List<XAccount> Merge(IEnumerable<XAccount> current, IEnumerable<XAccount> add)
    {
        // The current list is copied first, so its order and its entries win over anything in the
        // added list with the same handle.
        var merged = current.ToList();
        foreach (var a in add)
        {
            // Handles are matched ignoring case, so "Jack" already present blocks "jack".
            if (!merged.Any(x => x.Handle.Equals(a.Handle, StringComparison.OrdinalIgnoreCase)))
            {
                merged.Add(a);
            }
        }
        return merged;
    }
}
