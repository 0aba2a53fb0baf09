using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary
{
    /// <summary>
    /// Everything the share page serves, behind a small interface.
    /// </summary>
    public interface ICommentarySource
    {
        /// <summary>
        /// Futures quotes the futures slide searches by folder; a folder missing from this list
        /// gets no row.
        /// </summary>
        IReadOnlyList<MarketQuote> CommentaryFutures();
        /// <summary>
        /// Setup hits of every status; the hub keeps only watched tickers triggered since midnight
        /// Eastern.
        /// </summary>
        IReadOnlyList<SetupHit> CommentaryHits();
        IReadOnlyList<(ConvergenceRun Run, ConvergenceCube Cube)> CommentaryRuns();
        /// <summary>
        /// Cubes on their own, without the run that fired them.
        /// </summary>
        IReadOnlyList<ConvergenceCube> CommentaryCubes();
        /// <summary>The things that just happened on the board — setups firing, cubes hitting — newest
        /// first. <paramref name="prices"/> says what each ticker is trading at.</summary>
        IReadOnlyList<(DateTimeOffset At, object Item)> CommentaryMoments(IReadOnlyDictionary<string, decimal?> prices);
        /// <summary>The fast-moving market as a whole — the most active or losing stocks anywhere, not
        /// just the board — and where the list came from.</summary>
        Task<(IReadOnlyList<MarketMover> Movers, string MoversSource)> CommentaryMoversAsync(MoverList list, CancellationToken ct);
        /// <summary>The headlines written since <paramref name="since"/> about the given tickers, and
        /// where the list came from.</summary>
        Task<(IReadOnlyList<NewsItem> News, string NewsSource)> CommentaryNewsAsync(IEnumerable<string> tickers, DateTimeOffset since, CancellationToken ct);
        /// <summary>
        /// Quotes for the given tickers only.
        /// </summary>
        IReadOnlyList<MarketQuote> CommentaryStockQuotes(IEnumerable<string> tickers);
        IReadOnlyList<string> CommentarySymbols();
        /// <summary>
        /// Null when no card exists for the ticker; the hub then leaves its move or row out.
        /// </summary>
        CommentaryFacts? CommentaryCard(string ticker);
        IReadOnlyList<string> CommentaryBoardTickers();
        /// <summary>
        /// Null when the ticker has no pre-market snapshot; such tickers are dropped from the
        /// pre-market slide.
        /// </summary>
        PremarketSnapshot? CommentaryPremarket(string ticker);
    }
}
