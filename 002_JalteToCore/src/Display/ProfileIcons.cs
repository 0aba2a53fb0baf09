/*
 * Turns one ticker's profile levels (VAH, VAL, POC, ATR, VWAP), relative volume, recent bars and
 * tape flags into a trace that holds the derived distances and a true/false result for each icon
 * rule. ProfileIconTrace.Compute does all the arithmetic and rule checks. ProfileIconLog.Row
 * flattens a trace into one CSV line, adding the bar and the icons shown, added and removed.
 * Append writes that line under a lock to a per-day file. Header, Row and Hits all take their rule
 * columns from RuleIds, so Header and Row must list their fixed cells in the same order.
 */
namespace JalteTo.Core.Display;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using JalteTo.Core.Files;
using JalteTo.Core.Settings;

/// <summary>
/// Per-ticker inputs that decide which profile-card icons are lit, from one computed scalp
/// profile and tape verdict, kept so the operator can verify what the icons saw.
/// </summary>
public sealed class ProfileIconTrace
{
    /// <summary>
    /// Eleven of the fourteen rules require this to be above zero; accum_bag, bagholder and
    /// secure_bag do not check it.
    /// </summary>
    public decimal Last { get; init; }

    /// <summary>
    /// A missing level makes every distance or width that depends on it null as well.
    /// </summary>
    public decimal? Vah { get; init; }

    public decimal? Val { get; init; }

    public decimal? Poc { get; init; }

    public decimal? Atr { get; init; }

    public decimal? Vwap { get; init; }

    /// <summary>
    /// Several rules compare this against fixed cut-offs, such as above 2.0 for bear_under_val and
    /// below 0.75 for chop.
    /// </summary>
    public decimal RelVolume { get; init; }

    /// <summary>|last - VAL| / VAL as a percent.</summary>
    public decimal? DistValPct { get; init; }

    /// <summary>|last - VAH| / VAH as a percent.</summary>
    public decimal? DistVahPct { get; init; }

    /// <summary>|last - POC| / POC as a percent.</summary>
    public decimal? DistPocPct { get; init; }

    /// <summary>(VAH - VAL) / last as a percent.</summary>
    public decimal? VaWidthPct { get; init; }

    /// <summary>(VAH - VAL) / ATR.</summary>
    public decimal? VaWidthAtr { get; init; }

    /// <summary>(last - VWAP) / VWAP as a percent.</summary>
    public decimal? VwapGapPct { get; init; }

    /// <summary>
    /// Counted only when VAL is positive and there are at least 8 bars; val_defended needs 4 or
    /// more.
    /// </summary>
    public int ValTouches { get; init; }

    public bool FailedRetail { get; init; }

    public bool Wash { get; init; }

    public string? VsLabel { get; init; }

    public bool BbBullBreak { get; init; }

    public decimal? PriceTarget { get; init; }

    /// <summary>
    /// The threshold echoes are copied from Th during Compute, so a row records the cut-offs that
    /// were in force for that pass.
    /// </summary>
    public decimal NearLevelPct { get; init; }

    public decimal RejectRelVol { get; init; }

    public decimal BagholderPct { get; init; }

    /// <summary>
    /// Compute builds this with ordinal keys. The default is empty, so Hits and Row read every rule
    /// as false.
    /// </summary>
    public IReadOnlyDictionary<string, bool> Rules { get; init; } = new Dictionary<string, bool>();

    /// <summary>Rules that hit, in <see cref="RuleIds"/> order (log export).</summary>
    public IEnumerable<string> Hits => RuleIds.Where(r => Rules.TryGetValue(r, out var h) && h);

    /// <summary>
    /// Bars are read from the end as the most recent. Every nullable input that is absent makes the
    /// rules that need it false rather than throwing an error.
    /// </summary>
    public static ProfileIconTrace Compute(
        decimal last, decimal? vah, decimal? val, decimal? poc, decimal? atr, decimal? vwap,
        decimal rel, IReadOnlyList<OhlcBar> bars,
        bool failedRetail, bool wash, string? vsLabel, bool bbBullBreak, decimal? priceTarget)
    {
        // Gives null when last or the level is not positive, so there is no division by zero.
        // Example: last 10.05 against VAL 10.00 gives 0.05 / 10 * 100 = 0.5.
        decimal? Dist(decimal? level) =>
            last > 0 && level is > 0 ? Math.Abs(last - level!.Value) / level.Value * 100m : null;

        // Le and Lt treat a null value as a miss, so an absent distance never lights a rule.
        bool Le(decimal? v, decimal limit) => v is { } x && x <= limit;

        bool Lt(decimal? v, decimal limit) => v is { } x && x < limit;

        var near = Th.IconNearLevelPct;
        var rej = Th.IconRejectRelVol;
        var bag = Th.IconBagholderPct;

        var valDist = Dist(val);
        var vahDist = Dist(vah);
        var pocDist = Dist(poc);
        decimal? width = vah is { } vh && val is { } vl ? vh - vl : null;

        // Recent bar lows clustered at VAL.
        int cluster = 0;
        // The loop runs i from 1 to take - 1, so it reads at most the last 24 bars. With 30 bars,
        // take is 25 and the indexes run from 29 down to 6. A low counts when it is within 0.25%
        // of VAL: with VAL 10, a low of 10.02 counts (0.002), but 10.03 does not.
        if (val is { } v && v > 0 && bars.Count >= 8)
        {
            int take = Math.Min(25, bars.Count);
            for (int i = 1; i < take; i++)
            {
                if (Math.Abs(bars[bars.Count - i].Low - v) / v < 0.25m / 100m) cluster++;
            }
        }

        // Each rule is checked on its own, so several can hit at once. Only near, rej and bag come
        // from settings; the other tolerances are fixed here. Example for vah_flip: VAH 10 and
        // last 10.03 give 0.3%, which is under 0.4, so it hits. For bagholder with bag 5, last
        // must be below 95% of VWAP. In chop, a null pocDist becomes 999 and so counts as far from
        // POC.
        var rules = new Dictionary<string, bool>(StringComparer.Ordinal)
        {
            ["accum_bag"] = vsLabel == "AV",
            ["bagholder"] = failedRetail && vwap is { } vw && vw > 0 && last < vw * (1m - bag / 100m),
            ["secure_bag"] = bbBullBreak && priceTarget is { } tgt && tgt > 0 && last > tgt * 1.02m,
            ["near_val"] = last > 0 && Le(valDist, near),
            ["near_vah"] = last > 0 && Le(vahDist, near),
            ["vah_flip"] = last > 0 && vah is { } vh2 && last > vh2 && Lt(vahDist, 0.4m),
            ["reject_val"] = last > 0 && val is { } vl2 && Le(valDist, near) && rel > rej && last < vl2,
            ["vah_hold"] = last > 0 && vah is { } vh3 && Le(vahDist, 0.4m) && last < vh3,
            ["bear_under_val"] = last > 0 && val is { } vl3 && last < vl3 && rel > 2.0m,
            ["chop"] = last > 0 && vah is { } vh4 && val is { } vl4 && poc is { } && rel < 0.75m
                 && vl4 < last && last < vh4 && (pocDist ?? 999m) > 0.3m,
            ["squeeze_va"] = last > 0 && width is { } w0 && w0 / last < 0.8m / 100m && rel < 0.8m,
            ["val_defended"] = last > 0 && cluster >= 4 && rel > 1.2m,
            ["poc_magnet"] = last > 0 && Lt(pocDist, 0.25m),
            ["squeeze_atr"] = last > 0 && width is { } w && w > 0 && atr is { } a && a > 0
                 && w / last < 0.8m / 100m && w / a < 1.25m,
        };

        // Unlike the absolute Dist values, VwapGapPct keeps its sign, so it is negative when last
        // is below VWAP.
        return new ProfileIconTrace
        {
            Last = last,
            Vah = vah,
            Val = val,
            Poc = poc,
            Atr = atr,
            Vwap = vwap,
            RelVolume = rel,
            DistValPct = valDist,
            DistVahPct = vahDist,
            DistPocPct = pocDist,
            VaWidthPct = width is { } w1 && last > 0 ? w1 / last * 100m : null,
            VaWidthAtr = width is { } w2 && atr is { } a2 && a2 > 0 ? w2 / a2 : null,
            VwapGapPct = vwap is { } vw2 && vw2 > 0 ? (last - vw2) / vw2 * 100m : null,
            ValTouches = cluster,
            FailedRetail = failedRetail,
            Wash = wash,
            VsLabel = vsLabel,
            BbBullBreak = bbBullBreak,
            PriceTarget = priceTarget,
            NearLevelPct = near,
            RejectRelVol = rej,
            BagholderPct = bag,
            Rules = rules,
        };
    }

    /// <summary>Every icon's predicate, in a fixed order — the trace's stable schema.</summary>
    public static readonly string[] RuleIds =
    {
        "accum_bag", "bagholder", "secure_bag", "near_val", "near_vah", "vah_flip", "reject_val",
        "vah_hold", "bear_under_val", "chop", "squeeze_va", "val_defended", "poc_magnet", "squeeze_atr",
    };
}

/// <summary>
/// Per-(ticker, minute) icon diagnostics — the icons' evidence, not their color: each pass
/// appends the inputs (levels, bar) and every predicate's score. One file per ET day.
/// </summary>
public static class ProfileIconLog
{
    /// <summary>Whether icon diagnostics are written.</summary>
    public static volatile bool Enabled;

    /// <summary>
    /// Serializes Append calls, so the check for an existing file, the header write and the row
    /// write do not interleave between tickers.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>Inputs then every predicate's score then the derivation echoes — grouped so a
    /// gating miss reads off the row.</summary>
    public static readonly string[] Header = BuildHeader();

    /// <summary>
    /// Gives 33 fixed columns, then 14 rule columns, then 4 summary columns, 51 in all; the 48 is
    /// only a starting capacity.
    /// </summary>
    private static string[] BuildHeader()
    {
        var cols = new List<string>(48)
        {
            "time_et", "ticker", "event", "interval_min",
            "bar_time_et", "bar_open", "bar_high", "bar_low", "bar_close", "bar_volume",
            "bars", "last", "vah", "val", "poc", "atr", "vwap", "rel_vol",
            "dist_val_pct", "dist_vah_pct", "dist_poc_pct", "va_width_pct", "va_width_atr", "vwap_gap_pct",
            "val_touches", "failed_retail", "wash", "vs_label", "bb_bull_break", "price_target",
            "th_near_level_pct", "th_reject_relvol", "th_bagholder_pct",
        };
        // Rule columns follow RuleIds order, which is the same order Row emits its flags in.
        cols.AddRange(ProfileIconTrace.RuleIds.Select(r => "rule_" + r));
        cols.AddRange(new[] { "rules_hit", "icons_shown", "icons_added", "icons_removed" });
        return cols.ToArray();
    }

    /// <summary>
    /// The yyyyMMdd part is taken from the timestamp as passed, so the caller's offset decides
    /// which day's file a row lands in.
    /// </summary>
    public static string FilePath(string dataRoot, DateTimeOffset et) =>
        Path.Combine(dataRoot, "profile_icons_" + et.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv");

    /// <summary>Lit slots as <c>id Key glyph</c> for log export (named slots only).</summary>
    public static IReadOnlyList<string> Shown(
        IReadOnlyDictionary<string, HeaderIcon?> slots) =>
        NamedSlotIds.All
            .Where(id => slots.TryGetValue(id, out var d) && d is { Glyph.Length: > 0 })
            .Select(id => id + " " + (slots[id]!.Key ?? "-") + " " + slots[id]!.Glyph)
            .ToList();

    /// <summary>
    /// Builds the cells in exactly Header's order. A null bar or a null trace value becomes an
    /// empty cell, so the column count stays fixed.
    /// </summary>
    public static string Row(
        DateTimeOffset nowEt, string ticker, string evt, int? intervalMinutes,
        OhlcBar? bar, int barCount, ProfileIconTrace t,
        IReadOnlyList<string> shown, IEnumerable<string> added, IEnumerable<string> removed,
        TimeZoneInfo? eastern = null)
    {
        // The bar time is converted only when a zone is given; otherwise it is printed in the
        // bar's own offset.
        var barTime = bar is { } b
            ? (eastern is null ? b.Time : TimeZoneInfo.ConvertTime(b.Time, eastern))
                .ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
            : "";
        var cells = new List<string>(Header.Length)
        {
            nowEt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ticker,
            evt,
            intervalMinutes?.ToString(CultureInfo.InvariantCulture) ?? "",
            barTime,
            D(bar?.Open, "0.####"),
            D(bar?.High, "0.####"),
            D(bar?.Low, "0.####"),
            D(bar?.Close, "0.####"),
            D(bar?.Volume, "0"),
            barCount.ToString(CultureInfo.InvariantCulture),
            D(t.Last, "0.####"),
            D(t.Vah, "0.####"),
            D(t.Val, "0.####"),
            D(t.Poc, "0.####"),
            D(t.Atr, "0.####"),
            D(t.Vwap, "0.####"),
            D(t.RelVolume, "0.###"),
            D(t.DistValPct, "0.###"),
            D(t.DistVahPct, "0.###"),
            D(t.DistPocPct, "0.###"),
            D(t.VaWidthPct, "0.###"),
            D(t.VaWidthAtr, "0.###"),
            D(t.VwapGapPct, "0.###"),
            t.ValTouches.ToString(CultureInfo.InvariantCulture),
            Flag(t.FailedRetail),
            Flag(t.Wash),
            t.VsLabel ?? "",
            Flag(t.BbBullBreak),
            D(t.PriceTarget, "0.####"),
            D(t.NearLevelPct, "0.####"),
            D(t.RejectRelVol, "0.####"),
            D(t.BagholderPct, "0.####"),
        };
        // A rule missing from the dictionary is written as 0.
        cells.AddRange(ProfileIconTrace.RuleIds.Select(r => Flag(t.Rules.TryGetValue(r, out var h) && h)));
        // Hits are joined with ";" and no space, while the icon lists use "; ", so the columns can
        // be told apart.
        cells.Add(string.Join(";", t.Hits));
        cells.Add(string.Join("; ", shown));
        cells.Add(string.Join("; ", added));
        cells.Add(string.Join("; ", removed));
        // Each cell is quoted only when it needs it, so the lists that contain ';' stay unquoted.
        return string.Join(",", cells.Select(Csv));
    }

    /// <summary>Append one pass's row; swallows IO (one locked file across tickers).</summary>
    public static void Append(string dataRoot, DateTimeOffset nowEt, string row)
    {
        // With a blank root nothing is written and no error is raised.
        if (string.IsNullOrWhiteSpace(dataRoot)) return;
        lock (Gate)
        {
            try
            {
                // The folder is created on every call, so a folder deleted during the day is
                // recreated.
                Directory.CreateDirectory(dataRoot);
                var path = FilePath(dataRoot, nowEt);
                bool fresh = !File.Exists(path);
                // Passing fresh gives a new file a UTF-8 byte order mark and then the header;
                // appends to an existing file add neither.
                using var w = new StreamWriter(path, true, new UTF8Encoding(fresh));
                if (fresh) w.WriteLine(string.Join(",", Header));
                w.WriteLine(row);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Locked/unwritable folder — diagnostics lost, nothing else gets lost with them.
            }
        }
    }

    /// <summary>
    /// A value with a comma, quote or line break is wrapped in quotes, with inner quotes doubled:
    /// a"b becomes "a""b".
    /// </summary>
    private static string Csv(string value) =>
        value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0
            ? value
            : '"' + value.Replace("\"", "\"\"") + '"';

    /// <summary>
    /// Uses invariant culture, so the decimal point is always '.'. The "0.####" format rounds to
    /// four places and drops trailing zeros, so 12.50000 becomes "12.5".
    /// </summary>
    internal static string D(decimal? v, string fmt = "0.####") =>
        v is { } x ? x.ToString(fmt, CultureInfo.InvariantCulture) : "";

    internal static string Flag(bool v) => v ? "1" : "0";
}

/// <summary>
/// One profile-card icon definition.
/// </summary>
public sealed record ProfileIconDef(
    string Key,
    string Label,
    string Glyph,
    string Color,
    IconBias Bias,
    string When,
    string Group = "Icons on the card");
