/*
 * Defines ticker-count tiers and picks which one applies. For returns the server-granted Licensed
 * plan if set, otherwise maps a subscription price to a plan, otherwise falls back to Demo.
 * FromServer builds a plan from a server id and limit, and Cap trims a ticker list to a limit.
 */
namespace JalteTo.Core.License;

/// <summary>How many tickers a plan keeps on the board.</summary>
public sealed record TickerPlan(
    string Id,
    string Name,
    int MaxTickers,
    decimal MonthlyUsd,
    decimal AnnualUsd,
    string Blurb)
{
    public string Id { get; init; } = Id;
    public string Name { get; init; } = Name;
    public int MaxTickers { get; init; } = MaxTickers;
    public decimal MonthlyUsd { get; init; } = MonthlyUsd;
    public decimal AnnualUsd { get; init; } = AnnualUsd;
    public string Blurb { get; init; } = Blurb;

    public static TickerPlan Demo { get; } = new("demo", "Demo", 6, 0m, 0m,
        "Six tickers to try the board and setups.");

    public static TickerPlan Focus { get; } = new("focus", "Focus", 18, 29m, 290m,
        "One session list. Up to 18 live tickers.");

    public static TickerPlan Desk { get; } = new("desk", "Desk", 36, 49m, 490m,
        "A full morning book. Up to 36 live tickers.");

    public static TickerPlan Floor { get; } = new("floor", "Floor", 128, 79m, 790m,
        "64+ tickers. Cap 128 for quote polls.");

    /// <summary>
    /// These ids repeat the ids inside the static instances, so changing one means changing the
    /// other.
    /// </summary>
    public const string DemoId = "demo";
    public const string FocusId = "focus";
    public const string DeskId = "desk";
    public const string FloorId = "floor";

    /// <summary>
    /// Demo is not in this list, so FromServer can never resolve to Demo.
    /// </summary>
    public static IReadOnlyList<TickerPlan> Paid { get; } = [Focus, Desk, Floor];

    /// <summary>Set from the control-plane session grant (ticker_limit).</summary>
    public static TickerPlan? Licensed { get; set; }

    public static TickerPlan FromServer(string planId, int tickerLimit)
    {
        // Case-insensitive; an unknown id or "demo" falls back to Floor, e.g. ("DESK", 50) gives
        // Desk with 50 tickers while ("demo", 0) gives Floor with 128.
        var baseTier = Paid.FirstOrDefault(p =>
                           string.Equals(p.Id, planId, StringComparison.OrdinalIgnoreCase))
                       ?? Floor;
        // A zero or negative limit keeps the tier's built-in maximum.
        if (tickerLimit <= 0)
            return baseTier;

        return baseTier with { MaxTickers = tickerLimit };
    }

    /// <summary>Server grant when a session is active; else Paddle price; else Demo.</summary>
    public static TickerPlan For(Settings.IAppSettings settings, Paddle.PaddleOptions? paddle)
    {
        // Licensed is a static shared by the whole process and, once set, overrides subscription
        // status.
        if (Licensed is not null)
            return Licensed;
        // With access but no Paddle options or no matching price, the result is Floor.
        return SubscriptionStatus.HasAccess(settings.SubscriptionStatus)
            ? paddle?.TickerPlanFor(settings.PaddlePriceId) ?? Floor
            : Demo;
    }

    /// <summary>Truncate to the plan limit.</summary>
    public static List<string> Cap(IReadOnlyList<string> tickers, int max)
    {
        // A zero or negative cap yields an empty list, not the full one.
        if (max <= 0)
            return [];

        // Always returns a new list; eight tickers with max 6 keep the first six.
        return tickers.Count <= max ? [..tickers] : [..tickers.Take(max)];
    }

    public string OverCapMessage() =>
        $"{Name} includes {MaxTickers} tickers — upgrade for more";
}
