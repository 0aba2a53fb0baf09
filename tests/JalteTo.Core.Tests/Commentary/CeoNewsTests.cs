/*
 * Checks the CEO-post news scan, how a headline's wording names a platform, and the X handle
 * suggestions built from a ticker list. In the first test one CeoPostBook takes the same headlines
 * twice, and the second pass must add nothing.
 */
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.Core.Tests.Commentary;

public class CeoNewsTests
{
    /// <summary>
    /// A fixed clock keeps the age cut stable: item 5, at 80 hours old, falls outside the three
    /// days, while the one-hour-old items fall inside.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 10, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The numeric id is parsed from the string id, and the source is always "benzinga". The
    /// expected post shows that ids gain an "n" prefix and the source comes out as "Benzinga".
    /// </summary>
    private static NewsItem News(string id, string headline, string[] symbols, double hoursAgo = 1, string summary = "")
        => new(long.Parse(id), headline, summary, "benzinga", Now.AddHours(-hoursAgo), symbols, "https://news/" + id);

    [Fact]
    public void Ceo_posts_found_in_the_news_are_added_once_with_their_quote()
    {
        // Hiding "n4" is what keeps item 4 out, so the hidden set holds post ids, not raw news
        // ids.
        var book = new CeoPostBook { Hidden = { "n4" } };
        var tickers = new HashSet<string> { "TSLA", "AAPL" };
        var items = new[]
        {
            News("1", "Elon Musk says on X: \"Robotaxi launches in June\"", ["TSLA"]),
            News("2", "Tim Cook visits a factory", ["AAPL"]),                                // no post signal
            News("3", "Musk tweets about the market", ["TSLA", "AAPL", "MSFT", "NVDA", "AMD"]), // a roundup
            News("4", "Musk tweets again", ["TSLA"]),                                          // hidden by the viewer
            News("5", "Musk tweets about rockets", ["TSLA"], hoursAgo: 80),                    // older than three days
        };

        // The price lookup always returns 250, which is where PriceAt comes from.
        var added = CeoNews.AddTo(book, items, CeoNews.Known, tickers, (_, _) => 250m, Now);
        var again = CeoNews.AddTo(book, items, CeoNews.Known, tickers, (_, _) => 250m, Now);

        Assert.Equal((1, 0), (added, again));
        var post = Assert.Single(book.Posts);
        Assert.Equal(("n1", "Elon Musk", "X", "Robotaxi launches in June", true, "Benzinga", "elonmusk", 250m),
            (post.Id, post.Author, post.Platform, post.Text, post.Quoted, post.Source, post.Handle, post.PriceAt));
    }

    [Theory]
    [InlineData("Zuckerberg posted on Threads about AI", "Threads")]
    [InlineData("Benioff wrote on LinkedIn that demand is strong", "LinkedIn")]
    [InlineData("Karp says in a video the quarter was good", "Social")]
    [InlineData("Cook talks about X-ray machines", null)]
    [InlineData("", null)]
    public void The_platform_comes_from_the_words_that_signal_a_post(string text, string? platform)
        => Assert.Equal(platform, CeoNews.Platform(text));

    [Fact]
    public void Suggested_accounts_skip_unknown_tickers_and_shared_handles()
    {
        // "goog" and "GOOGL" give one handle, " tsla" is trimmed, and ZZZZ comes back as unknown.
        // The empty entry appears in neither list.
        var (known, unknown) = XHandles.Suggest(["goog", "GOOGL", " tsla", "ZZZZ", ""]);

        Assert.Equal(["sundarpichai", "elonmusk"], known.Select(a => a.Handle));
        Assert.Equal(["ZZZZ"], unknown);
        // "ElonMusk" adds no second entry, so Merge matches handles without regard to case.
        // tim_cook goes after the suggestions.
        var merged = XHandles.Merge(known, [new XAccount("ElonMusk", "TSLA", "other"), new XAccount("tim_cook", "AAPL", "CEO of Apple")]);
        Assert.Equal(["sundarpichai", "elonmusk", "tim_cook"], merged.Select(a => a.Handle));
    }
}
