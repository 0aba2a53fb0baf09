/*
 * Covers licensing rules: how a ticker plan is chosen from subscription status, Paddle price and a
 * server grant, and how price ids map to plans and intervals. It also covers how offers are built
 * from price settings and the rolling windows that cap seat takeovers and resets. Settings come
 * from ProxySettings with named overrides.
 */
using JalteTo.Core.License;
using JalteTo.Core.License.Session;
using JalteTo.Core.Paddle;
using JalteTo.Core.Settings;
using JalteTo.Core.Tests.Settings;

namespace JalteTo.Core.Tests.License;

public class PlanRulesTests
{
    /// <summary>
    /// Only two prices are registered, keyed as plan_interval. Any other plan and interval pair has
    /// no price id.
    /// </summary>
    private static readonly PaddleOptions Paddle = new()
    {
        ClientToken = "test_token",
        Prices = { ["focus_monthly"] = "pri_focus_m", ["desk_annual"] = "pri_desk_y" },
    };

    /// <summary>
    /// Active with the desk price gives desk. past_due with an unknown price still gives floor, and
    /// canceled gives demo even with the desk price.
    /// </summary>
    [Theory]
    [InlineData("active", "pri_desk_y", "desk")]
    [InlineData("past_due", "pri_unknown", "floor")]
    [InlineData("canceled", "pri_desk_y", "demo")]
    public void Without_a_server_grant_the_plan_follows_access_and_the_paddle_price(string status, string priceId, string expected)
    {
        var settings = ProxySettings.Create(
            (nameof(IAppSettings.SubscriptionStatus), status),
            (nameof(IAppSettings.PaddlePriceId), priceId));

        Assert.Equal(expected, TickerPlan.For(settings, Paddle).Id);
    }

    [Fact]
    public void A_server_grant_wins_over_a_lapsed_subscription()
    {
        var settings = ProxySettings.Create((nameof(IAppSettings.SubscriptionStatus), "none"));
        // Licensed is static, so the finally block clears it to keep the grant from reaching other
        // tests.
        TickerPlan.Licensed = TickerPlan.FromServer("desk", 50);
        try
        {
            var plan = TickerPlan.For(settings, Paddle);
            Assert.Equal(("desk", 50), (plan.Id, plan.MaxTickers));
        }
        finally { TickerPlan.Licensed = null; }
    }

    /// <summary>
    /// A monthly desk price is not registered, so it gives null. A plan name that already carries
    /// the _annual suffix is used as given, whatever the annual flag says.
    /// </summary>
    [Theory]
    [InlineData("focus", false, "pri_focus_m")]
    [InlineData("desk", true, "pri_desk_y")]
    [InlineData("desk", false, null)]
    [InlineData("desk_annual", false, "pri_desk_y")]
    public void Price_ids_come_per_plan_and_interval(string plan, bool annual, string? expected) =>
        Assert.Equal(expected, Paddle.PriceIdFor(plan, annual));

    [Fact]
    public void Price_settings_make_offers_and_an_unknown_price_has_no_offer()
    {
        // The setting value has spaces around it, and ForPrice("pri_d") still finds it, so values
        // are trimmed. The lookup delegate returns "" for absent keys.
        var settings = new Dictionary<string, string> { ["PRICE_DESK_MONTHLY"] = " pri_d " };
        var offers = PlanCatalog.Merge(PlanCatalog.FromPriceSettings(k => settings.GetValueOrDefault(k, "")));

        var desk = PlanCatalog.ForPrice(offers, "pri_d");
        Assert.Equal(("desk", PlanCatalog.Month, 49m), (desk!.Plan, desk.Interval, desk.PriceUsd));
        Assert.Null(PlanCatalog.ForPrice(offers, "pri_other"));
        // Fallback returns the floor plan even though no floor price setting was given.
        Assert.Equal(("floor", 79m), (PlanCatalog.Fallback(offers).Plan, PlanCatalog.Fallback(offers).PriceUsd));
    }

    [Fact]
    public void Takeovers_and_resets_stop_at_their_limits_until_the_window_rolls()
    {
        var t0 = new DateTimeOffset(2026, 3, 2, 10, 0, 0, TimeSpan.Zero);
        (DateTimeOffset Start, int Count) takeovers = (default, 0);
        DateTimeOffset? start = null;
        // Uses up the hourly allowance at t0, feeding each WindowAdd result back in as the window
        // start and count.
        for (int i = 0; i < SeatRules.MaxTakeoversPerHour; i++)
        {
            Assert.True(SeatRules.WindowAllows(start, takeovers.Count, SeatRules.MaxTakeoversPerHour, SeatRules.TakeoverWindow, t0));
            takeovers = SeatRules.WindowAdd(start, takeovers.Count, SeatRules.TakeoverWindow, t0);
            start = takeovers.Start;
        }

        // At 59 minutes the full window still refuses. At exactly one hour it has rolled and
        // allows again.
        Assert.False(SeatRules.WindowAllows(start, takeovers.Count, SeatRules.MaxTakeoversPerHour, SeatRules.TakeoverWindow, t0.AddMinutes(59)));
        Assert.True(SeatRules.WindowAllows(start, takeovers.Count, SeatRules.MaxTakeoversPerHour, SeatRules.TakeoverWindow, t0.AddHours(1)));
        // A reset count already at its daily cap is still refused 23 hours in.
        Assert.False(SeatRules.WindowAllows(t0, SeatRules.MaxResetsPerDay, SeatRules.MaxResetsPerDay, SeatRules.ResetWindow, t0.AddHours(23)));
        // A window that starts now has 3600 seconds left, which is one hour.
        Assert.Equal(3600, SeatRules.SecondsUntilWindowEnds(t0, SeatRules.TakeoverWindow, t0));
    }
}
