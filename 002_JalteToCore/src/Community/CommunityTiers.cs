/*
 * Turns a member's points, and optionally good configs or an explicit override, into a tier name,
 * and reports the next points threshold.
 */
namespace JalteTo.Core.Community;
public static class CommunityTiers
{
    public const string Member = "Member";
    public const string Contributor = "Contributor";
    public const string Trader = "Trader";
    public const string Pro = "Pro";
    public const string Mentor = "Mentor";
    public const int ContributorPoints = 25;
    public const int TraderPoints = 100;
    public const int ProPoints = 300;
    public const int TraderClosedTrades = 10;
    public const int ProGoodConfigs = 3;
    public static string For(int points, int closedTrades = 0, int goodConfigs = 0, string? overrideTier = null)
    {
        // Any non-blank override wins and is returned trimmed, which is the only way For can yield
        // Mentor.
        if (!string.IsNullOrWhiteSpace(overrideTier)) return overrideTier!.Trim();
        // Pro needs both gates, so 350 points with 2 good configs falls through to Trader.
        if (points >= ProPoints && goodConfigs >= ProGoodConfigs) return Pro;
        if (points >= TraderPoints) return Trader;
        if (points >= ContributorPoints) return Contributor;
        return Member;
    }
    public static int NextUnlockAt(int points)
    {
        if (points < ContributorPoints) return ContributorPoints;
        if (points < TraderPoints) return TraderPoints;
        if (points < ProPoints) return ProPoints;
        // At 300 points and above there is no further threshold, so this returns 0.
        return 0;
    }
}
