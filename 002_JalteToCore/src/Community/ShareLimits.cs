using System;
using System.Collections.Generic;
using System.Linq;

namespace JalteTo.Core.Community;

/// <summary>
/// Daily sharing limits: how many of EACH kind one user may share per day.
/// Per-kind, not one global number — convergence and swing cubes carry review
/// results and multiply at inspection speed (2026-07-10 design note), and a
/// swing analysis CONTAINS several cube presets, so they default to 2 where
/// the others default to 1; the Admin Console only EDITS these — one default,
/// not one in a live admin process and another in every fresh server
/// (2026-07-10 PM boss call: "Giant security risk", "safety is the greatest
/// responsibility"). Every module keeps namespaced defaults and reads through
/// <see cref="For"/> whatever it is handed.
/// </summary>
public static class ShareLimits
{
    /// <summary>
    /// Any stored limit is clamped to 1..100, so a zero or negative value cannot block a kind
    /// entirely. For example, 0 becomes 1 and 500 becomes 100.
    /// </summary>
    public const int Min = 1;
    public const int Max = 100;
    public const int Default = 1;

    /// <summary>
    /// Clamp applies only to values that are present; a missing kind skips it and takes DefaultFor,
    /// which is already in range.
    /// </summary>
    public static int Clamp(int n) => Math.Clamp(n, Min, Max);

    /// <summary>The default limit for a kind. Recording kinds and markup are
    /// 1/day; convergence and swing cubes enter strategy review directly and are
    /// shared 2/day from the start.</summary>
    public static int DefaultFor(string kind) => kind is ShareKinds.Convergence or ShareKinds.Swing ? 2 : Default;

    /// <summary>The limit for a kind from a (possibly partial, possibly stale)
    /// values dictionary — unknown or missing kinds get the kind's default.</summary>
    public static int For(IReadOnlyDictionary<string, int>? values, string kind) =>
        values is not null && values.TryGetValue(kind, out var n) ? Clamp(n) : DefaultFor(kind);

    /// <summary>Full normalized map — every known kind (library AND markup)
    /// present and clamped (the settings page displays all of them, so the UI
    /// and the server agree on one complete set).</summary>
    public static Dictionary<string, int> Normalize(IReadOnlyDictionary<string, int>? values)
    {
        // Case-insensitive here, but For looks up the caller's dictionary with that dictionary's
        // own comparer, so a "Setup" key in an ordinal map is missed and falls back to the
        // default.
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Iterates All, not Library, so Markup always appears in the normalized map.
        foreach (var kind in ShareKinds.All) result[kind] = For(values, kind);
        return result;
    }

    /// <summary>One map for all call sites — the four-tuple overload it
    /// replaced was a swap waiting to happen. Convergence
    /// and swing default to 2 per kind, like the Admin Console's own defaults;
    /// markup rides its own limit (defaults to 1 where missing).</summary>
    public static Dictionary<string, int> From(int setup, int thresholds, int appearance,
                                                int markup = Default, int convergence = 2, int swing = 2) =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            [ShareKinds.Setup] = Clamp(setup),
            [ShareKinds.Thresholds] = Clamp(thresholds),
            [ShareKinds.Appearance] = Clamp(appearance),
            [ShareKinds.Markup] = Clamp(markup),
            [ShareKinds.Convergence] = Clamp(convergence),
            [ShareKinds.Swing] = Clamp(swing),
        };
}

/// <summary>
/// The per-user daily counters behind the limits, in ONE place so every module
/// counts identically (they used to share five functions BY VALUE — a copy
/// edited in one file drifts silently).
/// </summary>
public static class ShareQuota
{
    /// <summary>Shares of this kind already used TODAY — 0 if last shared on an
    /// earlier day (the shape that used to be <c>Hi(days, today, key) ==
    /// day ? Hi(today, counts, key) : 0</c>, repeated per module).</summary>
    public static int UsedToday(IReadOnlyDictionary<string, string>? shareDays,
        IReadOnlyDictionary<string, int>? shareToday, string kind, string day) =>
        shareDays is not null && shareDays.TryGetValue(kind, out var d) && d == day
            ? (shareToday is not null && shareToday.TryGetValue(kind, out var n) && n > 0 ? n : 1)
            : 0;

    /// <summary>Record one more share of this kind. Callers expire counts from
    /// earlier days before prompting and before finalizing a row: an unshared
    /// review stays reviewable after midnight, while an already-shared fixed run
    /// cannot become a second mark.</summary>
    public static void Record(Dictionary<string, string> shareDays, Dictionary<string, int> shareToday,
        string kind, string day)
    {
        // Read the old count before stamping the day. If the stored day is older, UsedToday gives
        // 0, so the first share of a new day writes 1, not the stale count plus one.
        shareToday[kind] = UsedToday(shareDays, shareToday, kind, day) + 1;
        shareDays[kind] = day;
    }

    /// <summary>All known kinds' shares-today, for the account card.</summary>
    public static Dictionary<string, int> CountsToday(IReadOnlyDictionary<string, string>? shareDays,
        IReadOnlyDictionary<string, int>? shareToday, string day)
    {
        // Every kind in All is present, with 0 for any kind not shared today.
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kind in ShareKinds.All) result[kind] = UsedToday(shareDays, shareToday, kind, day);
        return result;
    }

    /// <summary>Kinds at or over their limit — what the join-day greeting
    /// table withholds (a dead button teaches users the buttons lie).</summary>
    public static List<string> AtCap(IReadOnlyDictionary<string, string>? shareDays,
        IReadOnlyDictionary<string, int>? shareToday, IReadOnlyDictionary<string, int> limits, string day) =>
        ShareKinds.All.Where(k => UsedToday(shareDays, shareToday, k, day) >= ShareLimits.For(limits, k)).ToList();

    /// <summary>The cap message: "You've already shared N {things} today".</summary>
    public static string CapMessage(string kind, int used, int limit)
    {
        // Only limits above 1 show the count, for example "2 swing cubes today (limit 2)". A limit
        // of 1 uses the singular wording, whatever the used count is.
        if (limit > 1)
            return $"You've already shared {used} {Plural(kind)} today (limit {limit}). " +
                   "You can share another tomorrow.";
        var article = Article(kind);
        return $"You've already shared {article} today. You can share another tomorrow.";
    }

    /// <summary>
    /// Any unlisted kind falls through to the color-scheme wording, not just Appearance.
    /// </summary>
    public static string Article(string kind) => kind switch
    {
        ShareKinds.Setup => "a setup",
        ShareKinds.Thresholds => "your thresholds",
        ShareKinds.Markup => "a chart markup",
        ShareKinds.Convergence => "a convergence cube",
        ShareKinds.Swing => "a swing cube",
        _ => "a color scheme",
    };

    /// <summary>
    /// Like Article, the fallback is color schemes, so a new kind must be added here, in Article
    /// and in Label.
    /// </summary>
    public static string Plural(string kind) => kind switch
    {
        ShareKinds.Setup => "setups",
        ShareKinds.Thresholds => "thresholds",
        ShareKinds.Markup => "chart markups",
        ShareKinds.Convergence => "convergence cubes",
        ShareKinds.Swing => "swing cubes",
        _ => "color schemes",
    };
}
