using System.Text.Json;
using JalteTo.Core.Commentary;

namespace JalteTo.App.Commentary;

/// <summary>
/// What each Play-by-Play plan includes, and the commentary settings a Play-by-Play run speaks
/// with. The base plan follows a few tickers with the built-in voice; Desk and up add the natural
/// voice, reactions and traps, pre-market talk and the avatar.
/// </summary>
public static class PlayFeatures
{
    public static string Name(PlayPlan plan) => plan switch
    {
        PlayPlan.Desk => "Desk",
        PlayPlan.Booth => "Booth",
        PlayPlan.Floor => "Floor",
        _ => "Focus",
    };

    /// <summary>How many board tickers the plan calls in full; the rest get HIT / MISS only.</summary>
    public static int FullTickers(PlayPlan plan) => plan switch
    {
        PlayPlan.Desk => 10,
        PlayPlan.Booth => 20,
        PlayPlan.Floor => 40,
        _ => 3,
    };

    private static bool DeskUp(PlayPlan plan) => plan >= PlayPlan.Desk;
    public static bool NaturalVoices(PlayPlan plan) => DeskUp(plan);
    public static bool Reactions(PlayPlan plan) => DeskUp(plan);
    public static bool Premarket(PlayPlan plan) => DeskUp(plan);
    public static bool Avatar(PlayPlan plan) => DeskUp(plan);

    /// <summary>
    /// The board tickers followed in full: the picked ones still on the board, in board order,
    /// filled from the top of the board when none is picked, up to the plan's count.
    /// </summary>
    public static List<string> FollowedOn(PlayByPlaySettings p, IReadOnlyList<string> board)
    {
        var up = board.Select(t => t.Trim().ToUpperInvariant()).Where(t => t.Length > 0).Distinct().ToList();
        var picked = new HashSet<string>(p.Followed.Select(t => t.Trim().ToUpperInvariant()));
        var list = picked.Count == 0 ? up : up.Where(picked.Contains).ToList();
        return list.Take(FullTickers(p.Plan)).ToList();
    }

    /// <summary>
    /// Follows or unfollows one ticker. False, with nothing changed, when following it would go
    /// over the plan's count.
    /// </summary>
    public static bool Toggle(PlayByPlaySettings p, string ticker, IReadOnlyList<string> board)
    {
        var t = ticker.Trim().ToUpperInvariant();
        // An empty pick list means "the top of the board", so it is written out before changing it.
        if (p.Followed.Count == 0) p.Followed = FollowedOn(p, board);
        if (p.Followed.RemoveAll(x => string.Equals(x, t, StringComparison.OrdinalIgnoreCase)) > 0) return true;
        if (p.Followed.Count >= FullTickers(p.Plan)) return false;
        p.Followed.Add(t);
        return true;
    }

    /// <summary>
    /// The settings a Play-by-Play run speaks with: a copy of the studio settings with one voice
    /// (the Windows voice given when the plan or the switch leaves out the natural one), the
    /// followed tickers as the watch list, prices never spoken, and the plan's extras switched
    /// off where it lacks them.
    /// </summary>
    public static CommentarySettings Build(CommentarySettings settings, string windowsVoice, IReadOnlyList<string>? board)
    {
        var p = settings.Play ?? new PlayByPlaySettings();
        var run = JsonSerializer.Deserialize<CommentarySettings>(JsonSerializer.Serialize(settings))!;
        run.Play = p;
        run.SingleVoice = p.Voice;
        run.Prices = PriceMode.Hidden;
        run.Chattiness = p.Chattiness;
        run.News = p.Headlines;
        run.Traps = p.Reactions && Reactions(p.Plan);
        run.PremarketTalk = p.Premarket && Premarket(p.Plan);
        if (board != null)
            run.Tickers = FollowedOn(p, board).Select(t =>
                settings.Tickers.FirstOrDefault(x => string.Equals(x.Ticker.Trim(), t, StringComparison.OrdinalIgnoreCase))
                ?? new CommentaryTicker { Ticker = t }).ToList();
        if (!p.NaturalVoice || !NaturalVoices(p.Plan))
            foreach (var v in new[] { run.Max, run.Riley })
            {
                v.Engine = SpeechEngine.Windows;
                v.Piper = false;
                v.Voice = windowsVoice;
            }
        return run;
    }
}
