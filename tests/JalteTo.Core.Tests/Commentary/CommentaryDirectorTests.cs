/*
 * Checks how CommentaryDirector turns board events into lines. Add queues events, and Next hands
 * out one batch of lines per call in arrival order, or null when nothing is due. LinesFor builds
 * lines for one event without the queue. A big move is held back for a roundup.
 */
using JalteTo.Core.Commentary;

namespace JalteTo.Core.Tests.Commentary;

public class CommentaryDirectorTests
{
    /// <summary>
    /// Market time at UTC-4. The later calls step forward from this instant by 30 and 90 seconds.
    /// </summary>
    private static readonly DateTimeOffset At = new(2026, 3, 10, 11, 0, 0, TimeSpan.FromHours(-4));

    /// <summary>
    /// The settings map NVDA to the display name "Nvidia". That is why spoken lines contain
    /// "Nvidia" while Display keeps the ticker.
    /// </summary>
    private static CommentarySettings Settings() => new() { Tickers = { new CommentaryTicker { Ticker = "NVDA", Name = "Nvidia" } } };

    [Fact]
    public void Board_events_become_spoken_lines()
    {
        var s = Settings();
        var director = new CommentaryDirector(7);
        var hit = new CommentEvent { Kind = CommentKind.SetupHit, Ticker = "NVDA", At = At, Name = "VWAP Push", MovePct = 0.6m, Elapsed = TimeSpan.FromMinutes(4) };
        var cube = new CommentEvent { Kind = CommentKind.CubeMiss, Ticker = "NVDA", At = At, Name = "Triple Cube", Glyph = "◆", MovePct = -0.4m };
        var news = new CommentEvent { Kind = CommentKind.News, Ticker = "NVDA", At = At, Name = "Reuters", Detail = "Nvidia unveils a new chip" };
        director.Add(hit);
        director.Add(cube);

        // The results speak first, one per free moment of air, in the order they came.
        var first = director.Next(At, s)!;
        // Thirty seconds on, the second queued event, the cube miss, comes out.
        var second = director.Next(At.AddSeconds(30), s)!;
        // LinesFor skips the queue, so the news event is turned into lines without being added.
        var headline = director.LinesFor(news, s);

        Assert.Equal(Speaker.Max, first[0].Speaker);
        Assert.Contains("Nvidia", first[0].Spoken);
        Assert.Contains("0.6 percent", first[0].Spoken);
        Assert.Contains("NVDA", first[0].Display);
        Assert.Equal(CommentKind.CubeMiss, second[0].Event.Kind);
        Assert.Contains("Triple Cube misses", second[0].Spoken);
        Assert.Contains("Nvidia unveils a new chip", headline[0].Spoken);
    }

    [Fact]
    public void The_hubs_own_kind_names_get_lines_and_the_roundup_is_the_hubs_RoundUp()
    {
        var s = Settings();
        var director = new CommentaryDirector(7);
        // Built as the App's hub builds them, under its names.
        director.Add(new CommentEvent { Kind = CommentKind.Hit, Ticker = "NVDA", At = At, Name = "VWAP Push", ArcId = "r1", Price = 101m, Entry = 100m, MovePct = 1m, Elapsed = TimeSpan.FromMinutes(6) });
        director.Add(new CommentEvent { Kind = CommentKind.Miss, Ticker = "NVDA", At = At, Name = "Gap Fade", ArcId = "r2", Price = 99m, Entry = 100m, MovePct = -1m, Elapsed = TimeSpan.FromMinutes(9) });
        director.Add(new CommentEvent { Kind = CommentKind.BigMoveUp, Ticker = "NVDA", At = At, Price = 102m, MovePct = 2m, Window = TimeSpan.FromMinutes(5) });

        var hit = director.Next(At, s)!;
        var miss = director.Next(At.AddSeconds(30), s)!;
        // A fast move waits for the minute roundup.
        var roundup = director.Next(At.AddSeconds(90), s)!;

        Assert.Equal(CommentKind.SetupHit, hit[0].Event.Kind);
        Assert.Contains("Nvidia", hit[0].Spoken);
        Assert.Equal(CommentKind.SetupMiss, miss[0].Event.Kind);
        Assert.Contains("Nvidia", miss[0].Spoken);
        Assert.Equal(CommentKind.RoundUp, roundup[0].Event.Kind);
        Assert.Equal("roundup", roundup[0].Event.Name);
        Assert.Contains("a fast move up", roundup[0].Display);
    }

    [Fact]
    public void An_empty_board_says_nothing_and_an_unknown_ticker_is_spelled()
    {
        var s = Settings();
        var director = new CommentaryDirector(3);
        // An empty queue gives null, not an empty list.
        Assert.Null(director.Next(At, s));

        var lines = director.LinesFor(new CommentEvent { Kind = CommentKind.SetupHit, Ticker = "ZQXW", At = At, Name = "VWAP Push", MovePct = 0.6m }, s);
        Assert.Contains("ZQXW", lines[0].Display);
        // ZQXW is not in the settings, so Display shows it as is, and the spoken text uses the
        // SpellTicker form.
        Assert.Contains(CommentaryDirector.SpellTicker("ZQXW"), lines[0].Spoken);
    }

    [Fact]
    public void A_roundup_speaks_the_name_it_shows()
    {
        var s = Settings();
        var director = new CommentaryDirector(7);
        director.Add(new CommentEvent { Kind = CommentKind.BigMoveUp, Ticker = "NVDA", At = At, Price = 102m, MovePct = 2m, Window = TimeSpan.FromMinutes(5) });

        // The move waits in the roundup while the air is free.
        Assert.Null(director.Next(At, s));
        var roundup = director.Next(At.AddSeconds(90), s)!;

        Assert.Equal(CommentKind.RoundUp, roundup[0].Event.Kind);
        Assert.Contains("Nvidia", roundup[0].Spoken);
    }
}
