namespace JalteTo.Core.Market;

/// <summary>
/// Stable identifiers for the conditions a setup can require.
///
/// SESSION conditions only exist while their indicator is on the chart. The
/// INDICATOR-FILTER conditions further down are lit from market data against
/// their saved thresholds (<see cref="Settings.Th"/>) — so a filter condition
/// is a criterion like any other: it stays off when its reading is missing or
/// the threshold says otherwise.
/// </summary>
public static class SetupConditionIds
{
    /// <summary>
    /// Session condition ids. Persisted setups store these strings, so changing a value orphans
    /// every saved condition that uses it.
    /// </summary>
    public const string VsAv = "vs_av";
    public const string BbBull = "bb_bull";
    public const string Wm = "wm";
    public const string Pre = "pre";
    public const string Fr = "fr";
    public const string EnBull = "en_bull";
    public const string EnBear = "en_bear";
    public const string P1 = "p1";
    public const string P2 = "p2";
    public const string Bag = "bag";

    // Entry Profile.
    public const string ValBounce = "val_bounce";
    public const string VahWarn = "vah_warn";
    public const string VahFlip = "vah_flip";
    public const string VaNear = "va_near";
    public const string VaAbove = "va_above";
    public const string VlNear = "vl_near";
    public const string VlBelow = "vl_below";
    public const string WcNear = "wc_near";
    public const string WcAbove = "wc_above";
    public const string WcBelow = "wc_below";

    // Momentum band.
    public const string WrOversold = "wr_oversold";
    public const string WrOverbought = "wr_overbought";
    public const string SmAboveBoth = "sm_above_both";
    public const string SmBelowBoth = "sm_below_both";
    public const string RsOversold = "rs_oversold";
    public const string RsOverbought = "rs_overbought";
    public const string VsSpike = "vs_spike";
    public const string VsCalm = "vs_calm";

    // SupRes fan target buttons.
    public const string BrLow = "br_low";
    public const string BrHigh = "br_high";
    public const string MBelow = "m_below";
    public const string MAbove = "m_above";

    /// <summary>SR reading above the saved leading threshold.</summary>
    public const string SrLeading = "sr_leading";
    /// <summary>Correlation corr above the saved C1 threshold.</summary>
    public const string C1High = "c1_high";
    /// <summary>Correlation beta below the saved low-beta threshold.</summary>
    public const string C3LowBeta = "c3_low_beta";
    /// <summary>Correlation alpha above zero.</summary>
    public const string C5PosAlpha = "c5_pos_alpha";

    /// <summary>
    /// The full criteria list — exactly what the setup-form pills render,
    /// in render order: session conditions, indicator filters, then the
    /// catalog extras. Built afresh on each read.
    /// </summary>
    public static IReadOnlyList<(string Id, string Label)> Catalog =>
        SessionCatalog.Concat(FilterCatalog).Concat(ExtraCatalog).ToArray();

    /// <summary>
    /// The session-driven conditions, listed first in the catalog.
    /// </summary>
    public static readonly (string Id, string Label)[] SessionCatalog =
    [
        (VsAv, "VS AV"),
        (BbBull, "BB bull break"),
        (Wm, "WM wash/trap"),
        (Pre, "PRE"),
        (Fr, "FR"),
        (EnBull, "EN bull"),
        (EnBear, "EN bear"),
        (P1, "P1 complete"),
        (P2, "P2 complete"),
        (Bag, "Bag icon"),
        (ValBounce, "VAL bounce"),
        (VahWarn, "VAH warning"),
        (VahFlip, "VAH flip"),
        (VaNear, "VA near"),
        (VaAbove, "VA above"),
        (VlNear, "VL near"),
        (VlBelow, "VL below"),
        (WcNear, "POC near"),
        (WcAbove, "POC above"),
        (WcBelow, "POC below"),
        (WrOversold, "Wilsons oversold"),
        (WrOverbought, "Wilsons overbought"),
        (SmAboveBoth, "SM above both"),
        (SmBelowBoth, "SM below both"),
        (RsOversold, "RS oversold"),
        (RsOverbought, "RS overbought"),
        (VsSpike, "VS spike"),
        (VsCalm, "VS calm"),
    ];

    /// <summary>
    /// The indicator filters — SR leading, correlation, SupRes target
    /// buttons. Each a direct criterion lit against its saved threshold.
    /// </summary>
    public static readonly (string Id, string Label)[] FilterCatalog =
    [
        (SrLeading, "SR leading"),
        (C1High, "C1 high corr"),
        (C3LowBeta, "C3 low beta"),
        (C5PosAlpha, "C5 positive alpha"),
        (BrLow, "BR low risk"),
        (BrHigh, "BR high risk"),
        (MBelow, "M below target"),
        (MAbove, "M above target"),
    ];

    /// <summary>
    /// Every indicator that lights on a chart (<see cref="ConvergenceIndicators.All"/>)
    /// that the session and filter lists above don't already carry, exposed as a
    /// condition so a setup can require it directly. Materialised once.
    /// </summary>
    public static readonly (string Id, string Label)[] ExtraCatalog =
        ConvergenceIndicators.All
            .Where(i => !SessionCatalog.Any(c => string.Equals(c.Id, i.Id, StringComparison.OrdinalIgnoreCase))
                     && !FilterCatalog.Any(c => string.Equals(c.Id, i.Id, StringComparison.OrdinalIgnoreCase)))
            .Select(i => (i.Id, i.Label))
            .ToArray();

    /// <summary>
    /// Whether <paramref name="id"/> is a catalog-extra indicator (an on-chart
    /// indicator wired as a criterion).
    /// </summary>
    public static bool IsExtra(string id) =>
        ExtraCatalog.Any(c => string.Equals(c.Item1, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Bull/bear/neutral <em>group</em> of a condition — what the setup form's
    /// TRIGGER CONDITIONS pills group by. Classified by the indicator's own
    /// lean; anything not listed is NEUTRAL. Keyed by id so extras and user
    /// rows both resolve.
    /// </summary>
    public static SetupBias Bias(string id) =>
        BiasOf.TryGetValue(id, out var b) ? b : SetupBias.Neutral;

    /// <summary>The catalog conditions that fall in <paramref name="bias"/>'s group.</summary>
    public static IReadOnlyList<(string Id, string Label)> InGroup(SetupBias bias) =>
        Catalog.Where(c => Bias(c.Id) == bias).ToArray();

    /// <summary>Whether <paramref name="id"/> is one of the indicator filters.</summary>
    public static bool IsFilter(string id) =>
        FilterCatalog.Any(c => c.Id == id);

    /// <summary>
    /// Keyed case-insensitively, so "BB_BULL" resolves like "bb_bull". An id missing here falls to
    /// Neutral in Bias, so a new bullish or bearish condition needs an entry or it groups as
    /// neutral.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, SetupBias> BiasOf =
        new Dictionary<string, SetupBias>(StringComparer.OrdinalIgnoreCase)
        {
            // BULL.
            ["bb_bull"] = SetupBias.Bull, ["en_bull"] = SetupBias.Bull,
            ["val_bounce"] = SetupBias.Bull, ["vah_flip"] = SetupBias.Bull,
            ["vl_near"] = SetupBias.Bull, ["wr_oversold"] = SetupBias.Bull,
            ["sr_leading"] = SetupBias.Bull, ["c5_pos_alpha"] = SetupBias.Bull,
            ["wc_above"] = SetupBias.Bull, ["sm_above_both"] = SetupBias.Bull,
            ["rs_oversold"] = SetupBias.Bull, ["br_low"] = SetupBias.Bull,
            ["m_below"] = SetupBias.Bull,
            // BEAR.
            ["en_bear"] = SetupBias.Bear, ["vah_warn"] = SetupBias.Bear,
            ["va_above"] = SetupBias.Bear, ["vl_below"] = SetupBias.Bear,
            ["wr_overbought"] = SetupBias.Bear, ["wc_below"] = SetupBias.Bear,
            ["sm_below_both"] = SetupBias.Bear, ["rs_overbought"] = SetupBias.Bear,
            ["br_high"] = SetupBias.Bear, ["m_above"] = SetupBias.Bear,
            // NEUTRAL — no committed bull/bear lean.
            ["vs_av"] = SetupBias.Neutral, ["wm"] = SetupBias.Neutral, ["pre"] = SetupBias.Neutral,
            ["fr"] = SetupBias.Neutral, ["p1"] = SetupBias.Neutral, ["p2"] = SetupBias.Neutral,
            ["bag"] = SetupBias.Neutral, ["va_near"] = SetupBias.Neutral,
            ["wc_near"] = SetupBias.Neutral, ["c1_high"] = SetupBias.Neutral,
            ["c3_low_beta"] = SetupBias.Neutral, ["vs_spike"] = SetupBias.Neutral,
            ["vs_calm"] = SetupBias.Neutral,
            // CATALOG BULL — on-chart indicators wired as criteria.
            ["av_bull"] = SetupBias.Bull, ["macd_bull"] = SetupBias.Bull,
            ["pre_up"] = SetupBias.Bull, ["val_defended"] = SetupBias.Bull,
            ["vah_hold"] = SetupBias.Bull, ["accum_bag"] = SetupBias.Bull,
            ["secure_bag"] = SetupBias.Bull, ["rt_breakout"] = SetupBias.Bull,
            ["above_vwap"] = SetupBias.Bull, ["poc_up"] = SetupBias.Bull,
            ["band_bounce"] = SetupBias.Bull, ["band_recovery"] = SetupBias.Bull,
            ["band_very_strong"] = SetupBias.Bull, ["ep_strong_up"] = SetupBias.Bull,
            ["ep_good_up"] = SetupBias.Bull, ["ep_mild_up"] = SetupBias.Bull,
            ["rs_rising"] = SetupBias.Bull,
            // CATALOG BEAR.
            ["bb_bear"] = SetupBias.Bear, ["av_bear"] = SetupBias.Bear,
            ["macd_bear"] = SetupBias.Bear, ["pre_down"] = SetupBias.Bear,
            ["trap"] = SetupBias.Bear, ["wm_trap"] = SetupBias.Bear,
            ["reject_val"] = SetupBias.Bear, ["bear_under_val"] = SetupBias.Bear,
            ["bagholder"] = SetupBias.Bear, ["rt_stretch"] = SetupBias.Bear,
            ["rt_breakdown"] = SetupBias.Bear, ["rt_failed"] = SetupBias.Bear,
            ["below_vwap"] = SetupBias.Bear, ["poc_down"] = SetupBias.Bear,
            ["band_rejection"] = SetupBias.Bear, ["ep_strong_down"] = SetupBias.Bear,
            ["ep_good_down"] = SetupBias.Bear, ["ep_mild_down"] = SetupBias.Bear,
            ["rs_falling"] = SetupBias.Bear,

            // CYCLE model — bullish cycle conditions.
            ["cy_reclaim20_up"] = SetupBias.Bull, ["cy_hold_hl"] = SetupBias.Bull,
            ["cy_break_yh"] = SetupBias.Bull, ["cy_aligned_up"] = SetupBias.Bull,
            ["cy_weekly_pullback"] = SetupBias.Bull,
            // Bearish cycle conditions.
            ["cy_lose20_down"] = SetupBias.Bear, ["cy_break_yl"] = SetupBias.Bear,
            ["cy_aligned_down"] = SetupBias.Bear, ["cy_weekly_bounce"] = SetupBias.Bear,
            // SIGNATURE CONFLUENCE.
            ["cy_squeeze_up"] = SetupBias.Bull, ["cy_quiet_pullback"] = SetupBias.Bull,
            ["cy_sector_up"] = SetupBias.Bull, ["cy_spy_up"] = SetupBias.Bull,
            ["cy_leading"] = SetupBias.Bull,
            ["cy_squeeze_down"] = SetupBias.Bear, ["cy_heavy_selloff"] = SetupBias.Bear,
            ["cy_sector_down"] = SetupBias.Bear, ["cy_spy_down"] = SetupBias.Bear,
        };

    /// <summary>Lights the value-area profile conditions from their fill colours.</summary>
    public static void AddProfile(HashSet<string> active, string vaFill, string vlFill, string wcFill)
    {
        // Exact, case-sensitive string match on the fill colour: "#77dd77" lights nothing. Two
        // different colours could both light their conditions, since the checks are independent.
        if (vaFill == "#77DD77") active.Add(VaNear);
        if (vaFill == "#FF6D6D") active.Add(VaAbove);
        if (vlFill == "#77DD77") active.Add(VlNear);
        if (vlFill == "#FF6D6D") active.Add(VlBelow);
        // Only "near" is lit from the POC fill; above and below come from AddPoc, so both can add
        // WcNear into the same set without harm.
        if (wcFill == "#77DD77") active.Add(WcNear);
    }

    /// <summary>Lights near/above/below the point of control for the last price.</summary>
    public static void AddPoc(HashSet<string> active, decimal? last, decimal? poc, decimal? atr)
    {
        // A missing or non-positive last price, or no POC, lights nothing rather than guessing a
        // side. A null ATR is still passed on.
        if (last is not { } price || price <= 0m || poc is not { } level)
            return;

        // ProfileSide returns 0 for near, positive for above and negative for below. Exactly one
        // of the three is lit.
        var side = Display.FileColors.ProfileSide(price, level, atr);
        if (side == 0)
            active.Add(WcNear);
        else if (side > 0)
            active.Add(WcAbove);
        else
            active.Add(WcBelow);
    }

    /// <summary>Lights above/below both moving averages.</summary>
    public static void AddSma(HashSet<string> active, decimal? last, decimal? sma20, decimal? sma200)
    {
        // Both averages are required. With only one known, neither condition lights.
        if (last is not { } price || sma20 is null || sma200 is null)
            return;

        // Strict comparisons: a price equal to either average lights neither condition.
        if (price > sma20 && price > sma200)
            active.Add(SmAboveBoth);
        else if (price < sma20 && price < sma200)
            active.Add(SmBelowBoth);
    }

    /// <summary>Lights RSI oversold (35 and under) and overbought (65 and over).</summary>
    public static void AddRsi(HashSet<string> active, decimal? rsi)
    {
        if (rsi is not { } value)
            return;

        // The thresholds are inclusive and fixed here, not saved. A reading of 35 is oversold and
        // 65 is overbought; both can never hold at once.
        if (value <= 35m) active.Add(RsOversold);
        if (value >= 65m) active.Add(RsOverbought);
    }

    /// <summary>Lights the breakout-risk buttons from the average of the three readings.</summary>
    public static void AddBreakout(HashSet<string> active, decimal? s1, decimal? s2, decimal? fib)
    {
        // All three readings are required; one missing reading turns both buttons off.
        if (s1 is null || s2 is null || fib is null)
            return;

        // This is a plain mean. For example, 0.1, 0.2 and 0.3 give 0.2, which is under 0.25, so
        // BrLow lights. Readings between 0.25 and under 0.55 light neither.
        var risk = (s1.Value + s2.Value + fib.Value) / 3m;
        if (risk < 0.25m) active.Add(BrLow);
        if (risk >= 0.55m) active.Add(BrHigh);
    }

    /// <summary>Lights a relative-volume spike, or calm at or under <paramref name="calmMax"/>.</summary>
    public static void AddVolume(HashSet<string> active, decimal? relVol, decimal calmMax)
    {
        // A zero or negative ratio reads as no data, not calm.
        if (relVol is not { } ratio || ratio <= 0m)
            return;

        // A spike takes precedence. If calmMax is at or above the spike ratio, only the spike is
        // ever lit for ratios in the overlap.
        if (ratio >= Settings.Th.VsSpikeRatio)
            active.Add(VsSpike);
        else if (ratio <= calmMax)
            active.Add(VsCalm);
    }

    /// <summary>Lights below/above the target from the price highlight key.</summary>
    public static void AddTarget(HashSet<string> active, decimal? last, decimal? target)
    {
        if (last is not { } price || price <= 0m)
            return;
        // A target of 10 or under is treated as unset, so no highlight key is looked up.
        if (target is not { } goal || goal <= 10m)
            return;

        var key = Display.PriceHighlights.KeyFor(price, target);
        // Any key other than these four, such as a near or at key, lights neither condition.
        if (key is "well_below" or "below") active.Add(MBelow);
        if (key is "above" or "well_above") active.Add(MAbove);
    }

    /// <summary>Lights Williams %R oversold/overbought against the saved thresholds.</summary>
    public static void AddWilliams(HashSet<string> active, decimal? wr)
    {
        if (wr is not { } value)
            return;

        // The comparisons are inclusive against the saved thresholds. If the thresholds overlap,
        // both conditions can light together.
        if (value <= Settings.Th.WrOversold) active.Add(WrOversold);
        if (value >= Settings.Th.WrOverbought) active.Add(WrOverbought);
    }

    /// <summary>Lights the SR and correlation filters against the saved thresholds.</summary>
    public static void AddFilters(HashSet<string> active, decimal? sr, decimal? c1, decimal? c3, decimal? c5)
    {
        // Lifted comparisons with a null reading are false, so a missing reading leaves its filter
        // off without an explicit null check.
        if (sr > Settings.Th.SrLeading) active.Add(SrLeading);
        if (c1 > Settings.Th.C1High) active.Add(C1High);
        if (c3 < Settings.Th.C3LowBeta) active.Add(C3LowBeta);
        if (c5 > 0m) active.Add(C5PosAlpha);
    }
}
