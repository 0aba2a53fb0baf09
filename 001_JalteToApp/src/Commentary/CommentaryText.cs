using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using JalteTo.Core.Commentary;

namespace JalteTo.App.Commentary;

/// <summary>Emotion cues in a line ([laughs], [sighs] …) and what each engine does with them.</summary>
public static class Emotion
{
    private static readonly Regex Cue = new(@"\[(laughs?|chuckles?|sighs?|gasps?)\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Writes every cue the one way ([laughs], [chuckles], [sighs], [gasps]), in lower case.</summary>
    public static string Normalize(string text) =>
        Cue.Replace(text, m => "[" + m.Groups[1].Value.ToLowerInvariant().TrimEnd('s') + "s]");

    /// <summary>The line without its cues, spaces tidied.</summary>
    public static string Strip(string text) => Regex.Replace(Cue.Replace(text, ""), @"\s{2,}", " ").Trim();

    /// <summary>
    /// The text an engine is given and the speed factor that goes with it. Human and small sounds
    /// read the cues as short sounds ("Ha!") and speed up a touch on an exclamation (recorded
    /// sounds fall back to the same typed sound); engine tags hand the cues on as &lt;laugh&gt;
    /// and the like; Calm slows a little; the rest drop them.
    /// </summary>
    public static (string Text, double Factor) ForVoice(string text, EmotionMode mode)
    {
        text = Normalize(text);
        return mode switch
        {
            EmotionMode.Human or EmotionMode.Speed or EmotionMode.Sounds => (Regex.Replace(Cue.Replace(text, m => m.Value switch
            {
                "[laughs]" => "Ha!", "[chuckles]" => "Heh.", "[sighs]" => "Hmm.", _ => "Oh!",
            }), @"\s{2,}", " ").Trim(), text.Contains('!') ? 1.05 : 1.0),
            EmotionMode.Tags or EmotionMode.Dynamic => (Cue.Replace(text, m => "<" + m.Groups[1].Value.TrimEnd('s') + ">"), 1.0),
            EmotionMode.Calm => (Strip(text), 0.95),
            _ => (Strip(text), 1.0),
        };
    }
}

/// <summary>The opening and closing lines of a scheduled session.</summary>
public static class SessionLines
{
    public static string Opening(string title, DateTimeOffset et, IReadOnlyList<string> watching, Random rng)
    {
        var greet = et.Hour < 12 ? "Good morning" : et.Hour < 17 ? "Good afternoon" : "Good evening";
        string[] open = [$"{greet}, and welcome to {title}.", $"{greet}! This is {title}.", $"Welcome in, it's {title}."];
        var line = open[rng.Next(open.Length)];
        return watching.Count == 0 ? line : line + " We're watching " + Join(watching) + ".";
    }

    /// <summary>The sign-off: the schedule's own line when set, and the next session when there is one.</summary>
    public static string Closing(string title, string signOff, DateTimeOffset? nextStart, string? nextTitle, Random rng)
    {
        string[] close = [$"That's {title}. Thanks for watching.", $"And that wraps up {title}. Thanks for joining us."];
        var line = signOff.Trim().Length > 0 ? signOff.Trim() : close[rng.Next(close.Length)];
        return nextStart is { } at && nextTitle != null
            ? line + $" {nextTitle} starts at {at.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)}."
            : line;
    }

    private static string Join(IReadOnlyList<string> xs) =>
        xs.Count == 1 ? xs[0] : string.Join(", ", xs.Take(xs.Count - 1)) + " and " + xs[^1];
}

/// <summary>The one-time teaching line that follows an event of a given kind.</summary>
public static class CommentExplainers
{
    public static (string Key, string Detail)? For(CommentKind kind) => kind switch
    {
        CommentKind.Pin or CommentKind.SetupArmed => ("pin", "The pin is the entry level: the setup counts as live once price trades through it."),
        CommentKind.CubeBuild or CommentKind.CubePhase => ("cube", "A cube lines up several indicators; each level it reaches means more of them agree."),
        CommentKind.CubeComplete => ("cube-complete", "A complete cube has every condition in place, so it gets a target, a fail level and a time window."),
        CommentKind.NearTarget or CommentKind.SetupNearTarget => ("target", "The target is where the idea counts as a hit; near it, the move has mostly played out."),
        CommentKind.NearFail or CommentKind.SetupNearFail => ("fail", "The fail level is where the idea is wrong; trading near it means the setup is at risk."),
        CommentKind.FailedBreakout or CommentKind.FailedBreakdown => ("trap", "A trap is a move through a level that closes straight back: the traders who chased it are caught."),
        CommentKind.GapAtOpen => ("gap", "A gap is the distance between yesterday's close and today's open."),
        _ => null,
    };
}

/// <summary>The role a line plays in a conversation.</summary>
public enum CommentRole
{
    Lead,
    RileyReaction,
}

/// <summary>Names and card columns of the dashboard's commentary layouts.</summary>
public static class CommentaryLayouts
{
    public static string Title(CommentaryLayoutMode mode) => mode switch
    {
        CommentaryLayoutMode.Tickers => "Ticker cards",
        CommentaryLayoutMode.Board => "Board",
        CommentaryLayoutMode.BigBoard => "Big board",
        CommentaryLayoutMode.Commentary => "Commentary",
        CommentaryLayoutMode.Off => "Off",
        _ => mode.ToString(),
    };

    public static string Describe(CommentaryLayoutMode mode) => mode switch
    {
        CommentaryLayoutMode.Tickers => "Your watch-list cards in the middle, the convergence and setup streams at the sides, an avatar under each.",
        CommentaryLayoutMode.Board => "The whole board in three columns, the streams and avatars beside it.",
        CommentaryLayoutMode.BigBoard => "The board in four columns, full width; the avatars sit over it.",
        CommentaryLayoutMode.Commentary => "The commentary cards alone, two columns, for a clean stream.",
        _ => "The dashboard as it is, with no commentary layout.",
    };

    /// <summary>How many card columns the layout shows.</summary>
    public static int CardColumns(CommentaryLayoutMode mode) => mode switch
    {
        CommentaryLayoutMode.Tickers => 2,
        CommentaryLayoutMode.Board => 3,
        CommentaryLayoutMode.BigBoard => 4,
        CommentaryLayoutMode.Commentary => 2,
        _ => 3,
    };
}

/// <summary>How an episode's line is delivered: the player's tag grows with the event's mood.</summary>
public static class EpisodeDelivery
{
    public static string Apply(string tag, CommentKind kind) => kind switch
    {
        CommentKind.Hit or CommentKind.Win or CommentKind.CubeHit or CommentKind.Target => tag + " excited",
        CommentKind.Miss or CommentKind.Loss or CommentKind.CubeMiss or CommentKind.SetupExpired => tag + " subdued",
        _ => tag,
    };
}

/// <summary>News tags big enough for a story slider on a watched ticker.</summary>
public static class BigNewsTags
{
    private static readonly HashSet<string> Big = new(StringComparer.OrdinalIgnoreCase)
        { "Earnings", "Guidance", "M&A", "FDA", "Offering", "Downgrade", "Upgrade", "Lawsuit" };

    public static bool Contains(string? tag) => tag != null && Big.Contains(tag);
}

/// <summary>The terms book the Terms slider teaches from.</summary>
public static class SliderTerms
{
    private static readonly (string Name, string Definition, string Diagram)[] Book =
    [
        ("VWAP", "The average price paid today, weighted by volume. Above it, buyers are in control.", "vwap"),
        ("Gap", "The jump between yesterday's close and today's open.", "gap"),
        ("Support", "A price where buying has stopped falls before.", "support"),
        ("Resistance", "A price where selling has stopped rises before.", "resistance"),
        ("Breakout", "A move through resistance that holds.", "breakout"),
        ("Failed breakout", "A move through a level that closes straight back under it.", "trap"),
        ("Volume", "How many shares changed hands; big moves on big volume count for more.", "volume"),
        ("Moving average", "The average close over a number of bars, drawn as a line.", "ma"),
        ("RSI", "A 0–100 gauge of how fast price has moved; above 70 is stretched, below 30 washed out.", "rsi"),
        ("Pre-market", "Trading before the 9:30 open, on thinner volume.", "premarket"),
    ];

    /// <summary><paramref name="count"/> terms in a row of the book, starting where the seed points.</summary>
    public static IReadOnlyList<(string Name, string Definition, string Diagram)> Pick(int count, int seed)
        => Enumerable.Range(0, Math.Min(count, Book.Length)).Select(i => Book[(Math.Abs(seed) + i) % Book.Length]).ToList();
}

/// <summary>The slider kinds the Control Room plays and the auto-rotation runs through.</summary>
public static class SliderKinds
{
    /// <summary>Every kind the slide builder makes, in the Control Room's button order.</summary>
    public static readonly SliderKind[] All =
    [
        SliderKind.News, SliderKind.Futures, SliderKind.Premarket, SliderKind.MarketMover, SliderKind.Losers,
        SliderKind.Setups, SliderKind.Cubes, SliderKind.Moments, SliderKind.Beats3, SliderKind.Profile,
        SliderKind.Profile3, SliderKind.Term, SliderKind.Ceo, SliderKind.Scoreboard,
    ];

    /// <summary>The kinds the auto-rotation takes turns on.</summary>
    public static readonly SliderKind[] Rotation =
    [
        SliderKind.Futures, SliderKind.MarketMover, SliderKind.StoryMoat, SliderKind.Setups, SliderKind.Term,
        SliderKind.Losers, SliderKind.Cubes, SliderKind.Profile,
    ];

    public static string Title(SliderKind kind) => kind switch
    {
        SliderKind.News => "News",
        SliderKind.Futures => "Futures",
        SliderKind.Premarket or SliderKind.PremarketMovers => "Pre-market movers",
        SliderKind.MarketMover or SliderKind.Movers or SliderKind.HotStocks or SliderKind.Hot => "Most active",
        SliderKind.Losers => "Top losers",
        SliderKind.Setups or SliderKind.SetupsToday => "Setups today",
        SliderKind.Cubes or SliderKind.ConvergenceToday or SliderKind.Convergence => "Convergence today",
        SliderKind.Moments => "Moments",
        SliderKind.Beats3 => "Three beats",
        SliderKind.Profile or SliderKind.CompanyProfile => "Company profile",
        SliderKind.Profile3 => "Three profiles",
        SliderKind.Term or SliderKind.Terms => "Terms",
        SliderKind.Ceo or SliderKind.CeoPosts => "CEO posts",
        SliderKind.Scoreboard => "Scoreboard",
        SliderKind.Story or SliderKind.StoryMoat => "Story",
        SliderKind.TickerSnapshot or SliderKind.Snapshot => "Ticker snapshot",
        _ => kind.ToString(),
    };

    /// <summary>The host's lead-in before a slider.</summary>
    public static string Intro(SliderKind kind) => kind switch
    {
        SliderKind.Futures => "Let's check the futures.",
        SliderKind.Scoreboard => "Here's the scoreboard.",
        SliderKind.News or SliderKind.Story or SliderKind.StoryMoat => "Here's what's in the news.",
        SliderKind.Term or SliderKind.Terms => "A few terms worth knowing.",
        _ => "Let's take a look at " + Title(kind).ToLowerInvariant() + ".",
    };
}

/// <summary>Where the slider shows.</summary>
public static class SliderPlacements
{
    public static string Title(SliderPlacement p) => p switch
    {
        SliderPlacement.CentreStage => "Overlay B · Centre stage",
        SliderPlacement.OwnPage => "Its own page (a separate Browser source in OBS)",
        _ => "The Slider source in OBS",
    };
}

/// <summary>Captions for the music under a segment.</summary>
public static class SegmentMusic
{
    public enum Style { Intro, Outro, Banter }

    /// <summary>The caption that credits the segment's original music.</summary>
    public static string OriginalCaption(Style style) => style switch
    {
        Style.Intro => "♪ Original intro music",
        Style.Outro => "♪ Original outro music",
        _ => "♪ Original music",
    };
}

/// <summary>Small task helpers.</summary>
public static class TaskEx
{
    /// <summary>Hands the list's items over as a new list and empties the old one, so the caller can
    /// go on filling it while a background task reads the copy.</summary>
    public static List<T> Move<T>(List<T> items)
    {
        var moved = new List<T>(items);
        items.Clear();
        return moved;
    }
}

/// <summary>Which lines ask for a sound cue.</summary>
public static class SoundCues
{
    /// <summary>A line that laughs or jokes.</summary>
    public static bool Funny(string spoken) =>
        Regex.IsMatch(spoken, @"\[(laughs|chuckles)\]|\b(ha(ha)+|lol|funny|joke)\b|😂|😄", RegexOptions.IgnoreCase);
}

/// <summary>The Kokoro speech server defaults (an OpenAI-style /v1/audio/speech endpoint run on this PC).</summary>
public static class KokoroTts
{
    public const string DefaultUrl = "http://localhost:8880/v1/audio/speech";
    public const string DefaultModel = "kokoro";

    /// <summary>Kokoro voice ids read like af_heart or bm_george: a language letter, a sex letter, a name.</summary>
    public static bool IsVoiceId(string? id) => id != null && Regex.IsMatch(id.Trim(), "^[abefhijpz][fm]_[a-z]+$");
}

/// <summary>The Chatterbox speech server defaults (an OpenAI-style endpoint run on this PC).</summary>
public static class ChatterboxTts
{
    public const string DefaultUrl = "http://localhost:8004/v1/audio/speech";
    public const string DefaultModel = "chatterbox";
}

/// <summary>The voice pack installed beside the app: Piper and its bundled voices.</summary>
public static class ChatterboxPack
{
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "voices");
    public static string PiperExe => Path.Combine(Folder, "piper", "piper.exe");
}

/// <summary>The one HttpClient the company-profile lookups share.</summary>
public static class ProfileHttp
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static Task<string> GetStringAsync(string url, CancellationToken ct) => Http.GetStringAsync(url, ct);
}

/// <summary>The session-snapshot slide: the board's ticker bar picture, with the snapshot saved for the website.</summary>
public static class SliderSlides
{
    public static List<object> Build(CommentarySettings s, string dataRoot, string? tickerImg, Func<object, string> save)
    {
        var snapshot = new
        {
            type = "snapshot", at = DateTimeOffset.Now, tickers = s.Tickers.Select(t => t.Ticker).ToList(), image = tickerImg,
        };
        save(snapshot);
        return tickerImg == null ? [] : [snapshot];
    }
}

/// <summary>
/// Finds the X accounts of the CEOs behind a list of tickers: the known accounts for them, each
/// looked up once on X to be sure it exists, merged into the accounts already listed.
/// </summary>
public static class XCeoAccounts
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>What the last lookup found, for the note under the box.</summary>
    public static string? LastResult { get; private set; }

    /// <summary>
    /// Looks the tickers (space separated) up and returns how many accounts were checked and the
    /// merged account list; an empty list when nothing was added.
    /// </summary>
    public static async Task<(int Checked, string Added)> AddAsync(string current, string tickers, string bearer)
    {
        var (known, unknown) = XHandles.Suggest(tickers.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var before = XAccount.Parse(current);
        var fresh = known.Where(k => !before.Any(b => string.Equals(b.Handle, k.Handle, StringComparison.OrdinalIgnoreCase))).ToList();
        if (fresh.Count == 0 || string.IsNullOrWhiteSpace(bearer))
        {
            LastResult = string.IsNullOrWhiteSpace(bearer) ? "Paste your X bearer token first." : "Nothing new: the known accounts are listed already.";
            return (0, "");
        }
        var client = new XPostsClient(Http, bearer);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var found = new List<XAccount>();
        string? err = null;
        foreach (var a in fresh)
        {
            try
            {
                var (id, _, e) = await client.LookupAsync(a.Handle, cts.Token);
                if (id != null) found.Add(a);
                err ??= e;
            }
            catch (Exception e) when (e is HttpRequestException or OperationCanceledException) { err ??= e.Message; break; }
        }
        LastResult = $"Found {found.Count} of {fresh.Count} accounts on X." + (unknown.Count > 0 ? " No known account for: " + string.Join(", ", unknown.Take(20)) + "." : "")
            + (err != null ? " (" + err + ")" : "");
        return (fresh.Count, found.Count == 0 ? "" : XAccount.Format(XHandles.Merge(before, found)));
    }
}
