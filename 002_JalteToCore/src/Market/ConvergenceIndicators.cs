/*
 * Builds a fixed catalogue of signal ids, each with a display label and a palette group, and
 * answers lookups by id. The array is assembled once from group-by-group calls to Of, and a
 * case-insensitive dictionary keyed by id is built from it, so Known, Label and Group resolve
 * "VS_AV" and "vs_av" alike. Ids the catalogue lacks are passed on to ConvergenceSetupFaces, which
 * decides whether they are setup faces. Known rejects null or blank ids before any lookup. Label
 * falls back to the id itself, Group to "", when neither source knows the id.
 */
namespace JalteTo.Core.Market;

/// <summary>
/// The catalogue of signals a cube face, a setup condition or the signal log can name: the
/// session chips, the indicator filters, the live chips a card lights and the cycle signals.
/// Setup faces (<see cref="ConvergenceSetupFaces"/>) are known and labelled too, but are not
/// part of <see cref="All"/> because they come and go with the user's setups.
/// </summary>
public static class ConvergenceIndicators
{
    /// <summary>
    /// Each spread appends one group's indicators in the order written, so All runs Session,
    /// Filters, Live chips, Bands, Entry profile, then Cycle. Ids must stay unique ignoring case
    /// across every group: ToDictionary below throws on a repeated key, which would fail the static
    /// initializer and make every member of this class unusable.
    /// </summary>
    public static readonly ConvergenceIndicator[] All =
    [
        .. Of("Session",
            ("vs_av", "VS AV"), ("bb_bull", "BB bull break"), ("wm", "WM wash/trap"), ("pre", "PRE"), ("fr", "FR"),
            ("en_bull", "EN bull"), ("en_bear", "EN bear"), ("p1", "P1 complete"), ("p2", "P2 complete"), ("bag", "Bag icon"),
            ("val_bounce", "VAL bounce"), ("vah_warn", "VAH warning"), ("vah_flip", "VAH flip"), ("va_near", "VA near"),
            ("va_above", "VA above"), ("vl_near", "VL near"), ("vl_below", "VL below"), ("wc_near", "POC near"),
            ("wc_above", "POC above"), ("wc_below", "POC below"), ("wr_oversold", "Wilsons oversold"),
            ("wr_overbought", "Wilsons overbought"), ("sm_above_both", "SM above both"), ("sm_below_both", "SM below both"),
            ("rs_oversold", "RS oversold"), ("rs_overbought", "RS overbought"), ("vs_spike", "VS spike"), ("vs_calm", "VS calm"),
            ("br_low", "BR low risk"), ("br_high", "BR high risk"), ("m_below", "M below target"), ("m_above", "M above target")),
        .. Of("Filters",
            ("sr_leading", "SR leading"), ("c1_high", "C1 high corr"), ("c3_low_beta", "C3 low beta"), ("c5_pos_alpha", "C5 positive alpha")),
        .. Of("Live chips",
            ("above_vwap", "Above VWAP"), ("below_vwap", "Below VWAP"), ("av_bull", "AV bull"), ("av_bear", "AV bear"),
            ("bb_bear", "BB bear break"), ("bb_squeeze", "BB squeeze"), ("squeeze", "Squeeze"), ("va_squeeze", "VA squeeze"),
            ("macd_bull", "MACD bull cross"), ("macd_bear", "MACD bear cross"), ("pre_up", "PRE up"), ("pre_down", "PRE down"),
            ("rs_rising", "RSI turning up"), ("rs_falling", "RSI turning down"), ("val_defended", "VAL defended"),
            ("vah_hold", "VAH hold"), ("reject_val", "Rejected at VAL"), ("bear_under_val", "Bear under VAL"),
            ("accum_bag", "Accumulation bag"), ("secure_bag", "Secure bag"), ("bagholder", "Bagholder"),
            ("trap", "Trap"), ("wm_trap", "WM trap"), ("wm_wash", "WM wash"), ("chop", "Chop"), ("daily_move", "Daily move"),
            ("rt_breakout", "RT breakout"), ("rt_breakdown", "RT breakdown"), ("rt_failed", "RT failed break"), ("rt_stretch", "RT stretch"),
            ("poc_up", "POC rising"), ("poc_down", "POC falling"), ("poc_magnet", "POC magnet"),
            ("ern_soon", "Earnings soon"), ("news", "News")),
        .. Of("Bands",
            ("band_touch", "Band touch"), ("band_strong_touch", "Band strong touch"), ("band_waiting", "Band waiting"),
            ("band_bounce", "Band bounce"), ("band_recovery", "Band recovery"), ("band_very_strong", "Band very strong"),
            ("band_rejection", "Band rejection")),
        .. Of("Entry profile",
            ("ep_strong_up", "EP strong up"), ("ep_good_up", "EP good up"), ("ep_mild_up", "EP mild up"), ("ep_neutral", "EP neutral"),
            ("ep_mild_down", "EP mild down"), ("ep_good_down", "EP good down"), ("ep_strong_down", "EP strong down")),
        .. Of("Cycle",
            ("cy_reclaim20_up", "Reclaimed the 20-day"), ("cy_lose20_down", "Lost the 20-day"), ("cy_hold_hl", "Holding a higher low"),
            ("cy_break_yh", "Broke yesterday's high"), ("cy_break_yl", "Broke yesterday's low"),
            ("cy_aligned_up", "Cycles aligned up"), ("cy_aligned_down", "Cycles aligned down"),
            ("cy_weekly_pullback", "Weekly pullback"), ("cy_weekly_bounce", "Weekly bounce"),
            ("cy_squeeze_up", "Squeeze up"), ("cy_squeeze_down", "Squeeze down"), ("cy_quiet_pullback", "Quiet pullback"),
            ("cy_heavy_selloff", "Heavy selloff"), ("cy_sector_up", "Sector up"), ("cy_sector_down", "Sector down"),
            ("cy_spy_up", "Market up"), ("cy_spy_down", "Market down"), ("cy_leading", "Leading the market")),
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below All; declared above it,
    /// All would still be null when ToDictionary ran. The OrdinalIgnoreCase comparer is what lets
    /// callers pass an id in any casing.
    /// </summary>
    private static readonly Dictionary<string, ConvergenceIndicator> ById =
        All.ToDictionary(i => i.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>A catalogue id or a setup face.</summary>
    public static bool Known(string id) =>
        !string.IsNullOrWhiteSpace(id) && (ById.ContainsKey(id) || ConvergenceSetupFaces.IsSetupFace(id));

    /// <summary>The display label; an unknown id shows as itself.</summary>
    public static string Label(string id) =>
        id is not null && ById.TryGetValue(id, out var i) ? i.Label
        : ConvergenceSetupFaces.IsSetupFace(id) ? ConvergenceSetupFaces.Label(id)
        : id ?? "";

    /// <summary>The palette group; "" for an unknown id.</summary>
    public static string Group(string id) =>
        id is not null && ById.TryGetValue(id, out var i) ? i.Group
        : ConvergenceSetupFaces.IsSetupFace(id) ? ConvergenceSetupFaces.Group
        : "";

    /// <summary>
    /// Example: Of("Filters", ("sr_leading", "SR leading")) yields one indicator with id
    /// "sr_leading", label "SR leading" and group "Filters", with an empty string as the third
    /// argument. Every catalogue entry is built this way, so that third argument is empty for all
    /// of them. The Select is lazy, so the indicators are created only when the spread in All
    /// enumerates it.
    /// </summary>
    private static IEnumerable<ConvergenceIndicator> Of(string group, params (string Id, string Label)[] items) =>
        items.Select(x => new ConvergenceIndicator(x.Id, x.Label, "", group));
}
