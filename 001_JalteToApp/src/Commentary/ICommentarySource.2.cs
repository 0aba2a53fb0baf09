using JalteTo.Core.Commentary;
using JalteTo.Core.Files;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

/// <summary>The data contract the Commentary needs from its host window.</summary>
public interface ICommentarySource
{
    /// <summary>The hit log the Commentary cites.</summary>
    IReadOnlyList<SetupHit> CommentaryHits();

    /// <summary>The watched setups.</summary>
    IReadOnlyList<SetupDefinition> CommentarySetups();

    /// <summary>The live convergence runs paired with their cubes.</summary>
    IReadOnlyList<(ConvergenceRun Run, ConvergenceCube? Cube)> CommentaryRuns();

    /// <summary>The facts for one ticker's card; null when no card exists for the ticker, and the hub
    /// then leaves its move or row out.</summary>
    CommentaryFacts? CommentaryCard(string ticker);

    /// <summary>Raises or clears the recording state, with the given blink style and optional on-air style.</summary>
    void SetCommentaryRec(string? text, bool recording, RecBlink blink = RecBlink.Steady, bool onAirStyle = false);

    /// <summary>One ticker's data for the Commentary chart panel.</summary>
    CommentaryChartData? CommentaryChart(string ticker);

    /// <summary>The price source for the ticker card's last price; an empty string when no quotes are in.</summary>
    string CommentaryPriceSource();

    /// <summary>Hides or shows the source data.</summary>
    void SetSourceHidden(bool hide);

    /// <summary>The loaded session's minute bars for one ticker, oldest to newest.</summary>
    IReadOnlyList<OhlcBar> CommentaryBars(string ticker);

    /// <summary>The newest news items for the given symbols, with a reason when none could be fetched.</summary>
    Task<(IReadOnlyList<NewsItem> Items, string? Status)> CommentaryNewsAsync(
        IReadOnlyList<string> symbols, DateTimeOffset since, CancellationToken token);

    /// <summary>The premarket quote snapshot for one ticker; null when it has none, and such tickers
    /// are dropped from the pre-market slide.</summary>
    PremarketSnapshot? CommentaryPremarket(string ticker);

    /// <summary>The futures feed's latest quotes; a folder missing from this list gets no row.</summary>
    IReadOnlyList<MarketQuote> CommentaryFutures();

    /// <summary>The extended-hours coverage between the given minutes of the day.</summary>
    string? PremarketCoverage(int startMinutes, int endMinutes);

    /// <summary>Every ticker on the board, in current order.</summary>
    IReadOnlyList<string> CommentaryBoardTickers();

    /// <summary>The ticker card's layout controls.</summary>
    void SetCommentaryLayout(CommentaryLayoutMode mode, IReadOnlyCollection<string> tickers, int avatarSize, bool outlines, bool hitsOnly);

    /// <summary>The cards' tickers with their names, price display, cycling and hit row count.</summary>
    void SetCommentaryCardInfo(IReadOnlyList<(string Ticker, string Name)> tickers, bool prices, bool cycle,
        int hitRows);

    /// <summary>The data feed for this window's board controls.</summary>
    void SetCommentaryFeed(ICommentarySource? feed);

    /// <summary>The layout's current stage rectangle, as 0-1 fractions of the window; null when the layout has none yet.</summary>
    (double X, double Y, double W, double H)? CommentaryStage();

    /// <summary>Switches the on-air state.</summary>
    void SetCommentaryOnAir(bool onAir);

    /// <summary>The operator's FinancialModelingPrep key.</summary>
    string? CommentaryFmpKey();

    /// <summary>The market movers of the given list, with a reason when none could be fetched.</summary>
    Task<(IReadOnlyList<MarketMover> Movers, string? Status)> CommentaryMoversAsync(MoverList list, CancellationToken token);
}
