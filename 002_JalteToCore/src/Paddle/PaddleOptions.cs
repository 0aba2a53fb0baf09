using JalteTo.Core.License;

namespace JalteTo.Core.Paddle;

/// <summary>
/// The purchase settings shipped with the install: the Paddle environment ("sandbox" or
/// "production"), the client-side token for Paddle.js, and the price id of each plan and billing
/// interval, keyed in lower case "focus_monthly", "desk_annual", … (paddle.json in the install).
/// </summary>
public sealed class PaddleOptions
{
    public string Environment { get; set; } = "sandbox";
    public string ClientToken { get; set; } = "";
    public Dictionary<string, string> Prices { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Checkout can run only with a client token.</summary>
    public bool HasToken => !string.IsNullOrWhiteSpace(ClientToken);

    /// <summary>
    /// The price id for a plan: a full key ("desk_annual"), or a plan id ("desk") with the billing
    /// interval. Null when the plan has no price.
    /// </summary>
    public string? PriceIdFor(string plan, bool annual = false)
    {
        var key = (plan ?? "").Trim().ToLowerInvariant();
        if (!Prices.TryGetValue(key, out var id) || string.IsNullOrWhiteSpace(id))
            Prices.TryGetValue(key + (annual ? "_annual" : "_monthly"), out id);
        return string.IsNullOrWhiteSpace(id) ? null : id.Trim();
    }

    /// <summary>The ticker plan a configured price id buys; null for an unknown or blank price.</summary>
    public TickerPlan? TickerPlanFor(string? priceId)
    {
        if (string.IsNullOrWhiteSpace(priceId)) return null;
        var key = Prices.FirstOrDefault(p => string.Equals(p.Value?.Trim(), priceId.Trim(), StringComparison.Ordinal)).Key;
        if (key is null) return null;
        var planId = key.Split('_')[0];
        return TickerPlan.Paid.FirstOrDefault(p => string.Equals(p.Id, planId, StringComparison.OrdinalIgnoreCase));
    }
}
