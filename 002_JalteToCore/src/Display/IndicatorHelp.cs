/*
 * Supplies the help text shown when a ribbon chip is right-clicked. It holds a case-insensitive
 * table of help cards keyed by chip id, and a set of one-line "This ticker:" footers. Each footer
 * describes the value currently loaded for the selected symbol, or names the file or step that has
 * not supplied it yet. Callers fetch a card with For, render its heading through DisplayTitle,
 * which title-cases each word but keeps known acronyms, and add the matching Current* line.
 * CadenceFor maps a chip id to how often its value changes. The two dictionaries are built once by
 * static initializers and are only read by the methods here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalteTo.Core.Files;

namespace JalteTo.Core.Display;

/// <summary>
/// Holds help copy for every ribbon indicator. Right-click a chip to read
/// what it measures, how it is scored, and where the number comes from.
/// </summary>
public static class IndicatorHelp
{
    /// <summary>
    /// Standard Source sentence for chips scored by the weekly filing build: the data is fixed
    /// between weekly builds rather than quoted live.
    /// </summary>
    private const string Filings = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes.";
    /// <summary>
    /// The 1/2/3 rating bands on a 0–1 score used by the weekly composite chips. For example, a
    /// score of 0.50 is above 0.33 but not above 0.66, so it reads 2 Moderate.
    /// </summary>
    private const string Mix = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that.";

    // --- per-ticker footer lines ---------------------------------------
    public static string CurrentLine(AnalysisRow? row)
    {
        // A null row means nothing was loaded for the symbol, so the footer says so instead of
        // printing placeholder values.
        if (row == null)
            return "This ticker: no weekly value loaded.";
        // BasicRating takes precedence, and Rating is used only when BasicRating is null. An empty
        // BasicRating is therefore not replaced, and it ends up as "unknown" below.
        var rating = row.BasicRating ?? row.Rating;
        // Defaults for a rating with no leading digit: the label stays "unknown", and the empty
        // group suppresses the "(n)" suffix in the returned line.
        var label = "unknown";
        var group = "";
        // Only the first non-blank character decides the group, so "2 (Moderate)" and "2" both map
        // to group 2. The IsNullOrWhiteSpace test runs first, so Trim()[0] never indexes an empty
        // string.
        if (!string.IsNullOrWhiteSpace(rating) && char.IsDigit(rating.Trim()[0]))
        {
            // The digit is kept as a one-character string so it can drive both the switch below
            // and the "(n)" suffix.
            group = rating.Trim()[0].ToString();
            // Digits 1–3 map to the three rating words. Any other digit, such as "4", is shown as
            // the digit itself, and the suffix repeats it, giving "rating 4 (4)".
            label = group switch { "1" => "Strong", "2" => "Moderate", "3" => "Risky", _ => group };
        }
        // A blank value or the "-" placeholder is shown as an em dash, so the footer never prints
        // an empty slot.
        var val = string.IsNullOrWhiteSpace(row.Value) || row.Value == "-" ? "—" : row.Value;
        // Example: Value "12.5" with BasicRating "1" yields "This ticker: value 12.5  ·  rating
        // Strong (1)". With no leading digit, the line ends at "rating unknown".
        return $"This ticker: value {val}  ·  rating {label}" + (group.Length > 0 ? $" ({group})" : "");
    }

    /// <summary>
    /// Builds the footer for the SR chip from the sector industry name and the 20-day
    /// relative-strength ratio.
    /// </summary>
    public static string CurrentSectorRs(string? industry, decimal? rsValue)
    {
        // A missing ratio points the user to the daily preparation step, because SR comes from the
        // daily build rather than from live quotes.
        if (!rsValue.HasValue)
            return "This ticker: sector RS not loaded yet (run Settings → Prepare → Daily).";
        // Shows the ratio to three decimals with the current culture's separator, so 1.04567
        // becomes "1.046". A null industry falls back to the generic "sector ETF" wording.
        return $"This ticker: RS {rsValue.Value:0.000} vs {industry ?? "sector ETF"} (20-day).";
    }

    /// <summary>
    /// Footer for volume-profile level chips. The id is echoed verbatim as the label, level is the
    /// price of that level, and prevClose is optional context.
    /// </summary>
    public static string CurrentProfile(string id, decimal? level, decimal? prevClose)
    {
        // Without a level there is nothing to report, so the message names the two profile files
        // the level is read from.
        if (!level.HasValue)
            return "This ticker: horizon_historical.csv / 70_percent.csv not loaded.";
        // The "is > 0" pattern fails for null as well as for zero or negative closes, so only a
        // positive previous close is added. For example, id "PC", level 101.234 and prevClose 99.5
        // give "PC 101.23  ·  previous close 99.50".
        if (prevClose is > 0)
            return $"This ticker: {id} {level.Value:0.00}  ·  previous close {prevClose.Value:0.00}.";
        // Fallback when no usable previous close exists: the level only, with two decimals.
        return $"This ticker: {id} {level.Value:0.00}.";
    }

    /// <summary>
    /// Footer for the correlation chips. The row's Value is already text and is shown as is.
    /// </summary>
    public static string CurrentCorrelation(CorrelationRow? row)
    {
        // Null rows and blank values are treated alike, because either way there is no correlation
        // text to print.
        if (row == null || string.IsNullOrWhiteSpace(row.Value))
            return "This ticker: horizon_historical.csv / correlation_data.csv not loaded.";
        // Only a prefix is added. Any formatting of the correlation figures comes from whoever
        // filled the row.
        return "This ticker: " + row.Value;
    }

    /// <summary>
    /// Footer for the SM chip, given the last price and the two daily moving averages, each of
    /// which may be missing on its own.
    /// </summary>
    public static string CurrentSma(decimal? price, decimal? sma20, decimal? sma200)
    {
        // The "not loaded" message appears only when all three inputs are null. Any single value
        // present switches to the detailed line.
        if (price == null && sma20 == null && sma200 == null)
            return "This ticker: sma_data_day.csv not loaded.";
        // A missing price shows an em dash, while a missing average says "not loaded", so the
        // reader can tell a quote gap from a file gap. For example, price 50, sma20 null and
        // sma200 45.1 give "last 50.00  ·  SMA20 not loaded  ·  SMA200 45.10".
        var p = price?.ToString("0.00") ?? "—";
        var s20 = sma20?.ToString("0.00") ?? "not loaded";
        var s200 = sma200?.ToString("0.00") ?? "not loaded";
        // Middle dots with two spaces on each side separate the values, the same separator the
        // other footers use.
        return $"This ticker: last {p}  ·  SMA20 {s20}  ·  SMA200 {s200}.";
    }

    /// <summary>
    /// Footer for the RSI chip. The count is the number of bars behind the value; it is printed as
    /// given, with no check against a minimum.
    /// </summary>
    public static string CurrentRsi(decimal? rsi, int count)
    {
        // When the RSI itself is missing, the count is ignored.
        if (rsi == null)
            return "This ticker: technical_indicators.csv RSI not loaded.";
        // Prints one decimal place, so rsi 42.37 with count 20 gives "RSI 42.4 from 20 bars
        // (file)".
        return $"This ticker: RSI {rsi.Value:0.0} from {count} bars (file).";
    }

    /// <summary>
    /// Footer for the BR chip, built from the three 60-day breakout frequencies described on the BR
    /// card.
    /// </summary>
    public static string CurrentBreakout(decimal? s1, decimal? s2, decimal? fib)
    {
        // All three frequencies must be present; an average of only some of them would not be the
        // value the BR color bands describe.
        if (s1 == null || s2 == null || fib == null)
            return "This ticker: breakout frequencies not loaded yet (run Settings → Prepare → Daily).";
        // Plain mean of the three in decimal arithmetic. For example, S1 0.40, S2 0.55 and Fib
        // 0.70 sum to 1.65, so avg is 0.55, which the BR card places in its red band (≥ 0.55).
        var avg = (s1.Value + s2.Value + fib.Value) / 3m;
        // Each frequency and the average print with two decimals in the current culture.
        return $"This ticker: S1 {s1.Value:0.00}  ·  S2 {s2.Value:0.00}  ·  Fib {fib.Value:0.00}  ·  avg {avg:0.00}.";
    }

    /// <summary>
    /// Placeholder footers for session-computed chips whose value has not arrived. The id is
    /// upper-cased first, so "vs" and "VS" pick the same text.
    /// </summary>
    public static string CurrentPendingSession(string id)
    {
        // Ids other than VS, BB and WM fall to a generic message rather than failing.
        return id.ToUpperInvariant() switch
        {
            "VS" => "This ticker: live volume frequency not loaded yet (session math).",
            "BB" => "This ticker: live BB squeeze/break not loaded yet (session math).",
            "WM" => "This ticker: wash / MACD not loaded yet (session math).",
            _ => "This ticker: session value not loaded yet."
        };
    }

    /// <summary>
    /// Footer for the PX chip: last price relative to the consensus target. The source argument
    /// names where the last price came from.
    /// </summary>
    public static string CurrentPriceTarget(decimal? last, decimal? target, string? source)
    {
        // A null, zero or negative last price stops here, so the division further down never runs
        // with a missing numerator.
        if (last is null or <= 0m)
            return "This ticker: last price not loaded.";
        // Targets of 10 or less are treated as missing, matching the PX card's rule about
        // placeholder targets. This also keeps the divisor well away from zero. The price source
        // label appears only in this branch.
        if (target is null or <= 10m)
            return $"This ticker: last {last.Value:0.00} ({source ?? "file"})  ·  M7 target not loaded.";
        // Percent of target with one decimal, formatted in the current culture. For example, last
        // 93 and target 100 give 93.0, which the PX card colors lime (above 85%, at most 94%).
        // Last 120 against target 100 gives 120.0, above the 115% bright-red bound.
        var pct = (last.Value / target.Value * 100m).ToString("0.0");
        // The full line omits the price source that the missing-target branch shows.
        return $"This ticker: last {last.Value:0.00}  ·  target {target.Value:0.00}  ·  {pct}% of target.";
    }

    /// <summary>
    /// Footer for the WR chip. The message for a missing value lists the inputs the Williams %R
    /// figure needs.
    /// </summary>
    public static string CurrentWilliams(decimal? wr)
    {
        // Only null counts as missing, so any number, including 0 or −100, is printed.
        if (wr is null)
            return "This ticker: Williams %R not loaded (need current_data.csv High/Low/Close, at least 6 bars).";
        // Prints one decimal, so −35.26 appears as "−35.3", using the current culture's minus sign
        // and separator.
        return $"This ticker: Williams %R {wr.Value:0.0}.";
    }

    /// <summary>
    /// Footer for the FAV slot. Only a yes/no flag is passed, so the line cannot name which list or
    /// glyph applies.
    /// </summary>
    public static string CurrentFavorite(bool isFavorite)
    {
        // The false case invites the user to click the slot, in line with the FAV card's "click to
        // add".
        if (!isFavorite)
            return "This ticker: no watchlist icon. Click the slot to add one.";
        return "This ticker: has a watchlist icon on the active list.";
    }

    /// <summary>
    /// Footer for the three pattern pills. The id chooses the pill, and pills carries the shared
    /// engulf state (phase, side and tooltip) that all three read.
    /// </summary>
    public static string CurrentPattern(string id, PatternPills pills)
    {
        // With no engulf phase, every pill gets the same message, so the id switch below only runs
        // for an active pattern.
        if (pills.Phase == PatternPhase.None)
            return "This ticker: no engulf in the current slice bars.";
        // Any side other than Bullish is reported as bearish.
        var side = pills.Side == EngulfSide.Bullish ? "bullish" : "bearish";
        // Ids are matched case-sensitively here, unlike in CurrentPendingSession. P1 reports
        // "waiting" only in the EngulfDetected phase and "confirmation in" for every later phase.
        // P2 counts as confirmed only in SetupComplete. Any other id falls back to the pills' own
        // tooltip text.
        return id switch
        {
            "EN" => $"This ticker: {side} engulf, phase {pills.Phase}.",
            "P1" => pills.Phase == PatternPhase.EngulfDetected
                ? "This ticker: P1 waiting (yellow) for a strong confirmation."
                : $"This ticker: P1 {side} confirmation in.",
            "P2" => pills.Phase == PatternPhase.SetupComplete
                ? $"This ticker: P2 {side} confirmation in. Setup complete."
                : "This ticker: P2 not confirmed yet.",
            _ => "This ticker: " + pills.Tip
        };
    }

    /// <summary>
    /// Footer for a named header icon slot, built from the glyph shown in the slot and its tooltip.
    /// </summary>
    public static string CurrentHeaderIcon(HeaderIcon? icon)
    {
        // A slot with no icon object or an empty glyph counts as empty, even if a tooltip is set.
        if (icon is null || string.IsNullOrEmpty(icon.Glyph))
            return "This ticker: no icon in this slot right now.";
        // Tooltips that ChipTip does not flag as rich are used directly. Line breaks become " · "
        // so a multi-line tooltip fits on the single footer line.
        if (!ChipTip.IsRich(icon.Tip))
            return "This ticker: " + icon.Glyph + " — " + icon.Tip.Replace("\n", " · ");
        // Rich tooltips are first passed through ChipTip.Plain, then joined onto one line the same
        // way.
        return "This ticker: " + icon.Glyph + " — " + ChipTip.Plain(icon.Tip, true).Replace("\n", " · ");
    }

    /// <summary>
    /// Footer for a column header chip. The reason is prepared explanation text, and the label
    /// names the column when that text is missing.
    /// </summary>
    public static string CurrentColumn(string label, string? reason)
    {
        // A blank reason counts as missing data, not only a null one.
        if (string.IsNullOrWhiteSpace(reason))
            return "This ticker: weekly analysis.csv not loaded for " + label + ".";
        // The reason text is appended unchanged after the prefix.
        return "This ticker: " + reason;
    }

    /// <summary>
    /// Looks up a card by chip id, ignoring case, so "r1" finds R1. Ids without a card return null
    /// instead of throwing.
    /// </summary>
    public static IndicatorHelpCard? For(string id)
        => Cards.TryGetValue(id, out var card) ? card : null;

    /// <summary>
    /// Enumerates the ids of all cards in the table, one per card.
    /// </summary>
    public static IEnumerable<string> AllIds => Cards.Keys;

    /// <summary>Title-cases a card title, keeping known acronyms as written.</summary>
    public static string DisplayTitle(string title)
    {
        // Splits only on the space character and drops empty pieces. Double spaces inside titles
        // therefore collapse, so "EN  Engulf" becomes "EN Engulf".
        var parts = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // An empty or all-space title has no words, so it is returned unchanged rather than joined
        // into an empty string.
        if (parts.Length == 0)
            return title;
        // Each word is cased on its own by TitleWord, so "sector relative strength" becomes
        // "Sector Relative Strength".
        return string.Join(" ", parts.Select(TitleWord));
    }

    /// <summary>
    /// Convenience overload that cases the card's Title through the string version.
    /// </summary>
    public static string DisplayTitle(IndicatorHelpCard card) => DisplayTitle(card.Title);

    /// <summary>
    /// Cases one word while keeping its surrounding brackets and trailing punctuation in place, so
    /// the acronym lookup and the capitalization see only the core token.
    /// </summary>
    private static string TitleWord(string word)
    {
        // Kept so that a word made only of punctuation can be returned exactly as given.
        var original = word;
        var lead = "";
        var trail = "";
        // Moves leading "(" and "[" characters into lead, in order. For example, "(M7)" gives lead
        // "(" and leaves "M7)".
        while (word.Length > 0 && word[0] is '(' or '[')
        {
            lead += word[0];
            word = word[1..];
        }
        // Moves trailing ")", "]", "," and "%" characters into trail, prepending each so their
        // order is kept. For "(M7)", trail becomes ")" and the core is "M7". A leading "%" is not
        // stripped, which is why "%R" reaches the acronym table intact.
        while (word.Length > 0 && word[^1] is ')' or ']' or ',' or '%')
        {
            trail = word[^1] + trail;
            word = word[..^1];
        }
        // Nothing may be left after stripping. In the title "C5  Alpha vs S&P 500 (1y %)", the
        // word "%)" loses both characters. With no letter to case, the original text is returned.
        if (word.Length == 0)
            return original;
        // Hyphenated words are split, and each piece is cased recursively before any acronym check
        // on the whole word. So "z-score" becomes "Z" and "Score", joined as "Z-Score", and
        // "value-area" becomes "Value-Area". The stripped lead and trail then wrap the rejoined
        // word.
        if (word.Contains('-'))
            return lead + string.Join("-", word.Split('-').Select(TitleWord)) + trail;
        // Only the exact lowercase "vs" stays lowercase. Other casings such as "Vs" miss this test
        // and are mapped through the acronym table to "VS".
        if (word == "vs")
            return lead + "vs" + trail;
        // The acronym lookup ignores case, so "rsi" and "Rsi" both come back as "RSI", with
        // brackets restored. For example, "(P/E)" stays "(P/E)" and "(1y" stays "(1y".
        if (Acronyms.TryGetValue(word, out var acronym))
            return lead + acronym + trail;
        // Ordinary words get an upper-case first character and a lower-cased rest, using invariant
        // casing. So "WEEKLY" becomes "Weekly", while a digit-led token such as "14" is unchanged
        // because digits have no case.
        var cased = char.ToUpperInvariant(word[0]) + (word.Length > 1 ? word[1..].ToLowerInvariant() : "");
        return lead + cased + trail;
    }

    /// <summary>
    /// Ids of five chips, each of which has a card in the table below.
    /// </summary>
    public static readonly string[] LiveIds = ["SM", "RS", "BR", "VS", "BB"];

    /// <summary>Stability table chip ids.</summary>
    public static readonly string[] StabilityIds =
        ["R1", "R2", "R3", "R4", "R5", "R6", "R7", "R8", "R9", "R10", "R11", "SR"];

    /// <summary>
    /// Ids of the four table headers, each with a card describing its table.
    /// </summary>
    public static readonly string[] ColumnIds = ["STB", "ERN", "MKT", "QTY"];

    /// <summary>Hover chip id → update cadence (see IndicatorHelp Source text).</summary>
    public static ChipCadence CadenceFor(string id, int easternHour = 9)
    {
        // Upper-casing the id makes every comparison below case-insensitive, matching the card
        // table.
        id = id.ToUpperInvariant();
        // The three correlation chips are checked first. Other ids starting with C, such as "C2",
        // match nothing below and end as None.
        if (id is "C1" or "C3" or "C5")
            return ChipCadence.Historical;

        // Ids that the card texts describe as recomputed from session bars or live quotes.
        if (id is "VA" or "VL" or "PC" or "VS" or "BB" or "WM" or "EN" or "P1" or "P2")
            return ChipCadence.Live;

        // SM, RS and BR are caught here, so the letter-and-digit rule at the end never sees them.
        if (id is "SM" or "RS" or "BR")
            return ChipCadence.Daily;

        // WC depends on the hour. With the default hour 9 it is Live, and from hour 11 onward it
        // is Weekly, matching the WC card's switch to the file POC at 11:00 ET. The hour is
        // whatever the caller passes, and no range check is made.
        if (id == "WC")
            return easternHour < 11 ? ChipCadence.Live : ChipCadence.Weekly;

        // SR needs its own rule. It starts with S, but its second character is not a digit, so the
        // rule below would otherwise return None.
        if (id == "SR")
            return ChipCadence.Daily;

        // The remaining weekly filing chips are recognized by shape: R, E, M or S followed by a
        // digit. This covers R1–R11, E1–E6, M1–M6 and S1–S14; "R10" matches because only the
        // second character is tested. Slot ids such as "SP1" or "MP2" fail the digit test.
        if (id.Length >= 2 && "REMS".Contains(id[0]) && char.IsDigit(id[1]))
            return ChipCadence.Weekly;

        // Everything else has no cadence, including header ids such as STB and icon-slot ids such
        // as PX or AQ.
        return ChipCadence.None;
    }

    // Tokens kept exactly as written when title-casing.
    private static readonly Dictionary<string, string> Acronyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ROA"] = "ROA",
        ["ROE"] = "ROE",
        ["EBIT"] = "EBIT",
        ["EPS"] = "EPS",
        ["FCF"] = "FCF",
        ["CAGR"] = "CAGR",
        ["SGAI"] = "SGAI",
        ["DEPI"] = "DEPI",
        ["ETF"] = "ETF",
        ["P/E"] = "P/E",
        ["R&D"] = "R&D",
        ["S&P"] = "S&P",
        ["1y"] = "1y",
        ["M-Score"] = "M-Score",
        ["Z-Score"] = "Z-Score",
        ["O-Score"] = "O-Score",
        ["POC"] = "POC",
        ["VAH"] = "VAH",
        ["VAL"] = "VAL",
        ["WC"] = "WC",
        ["PC"] = "PC",
        ["RS"] = "RS",
        ["RSI"] = "RSI",
        ["SR"] = "SR",
        ["SM"] = "SM",
        ["SMA"] = "SMA",
        ["SMA20"] = "SMA20",
        ["SMA200"] = "SMA200",
        ["PRE↑"] = "PRE↑",
        ["PRE↓"] = "PRE↓",
        ["BR"] = "BR",
        ["VS"] = "VS",
        ["BB"] = "BB",
        ["WM"] = "WM",
        ["AV"] = "AV",
        ["AB"] = "AB",
        ["FR"] = "FR",
        ["M7"] = "M7",
        ["PX"] = "PX",
        ["EN"] = "EN",
        ["P1"] = "P1",
        ["P2"] = "P2",
        ["WR"] = "WR",
        ["%R"] = "%R",
        ["FAV"] = "FAV",
        ["RT"] = "RT",
        ["RP"] = "RP",
        ["STB"] = "STB",
        ["ERN"] = "ERN",
        ["MKT"] = "MKT",
        ["QTY"] = "QTY",
        ["AS"] = "AS",
        ["AE"] = "AE",
        ["AM"] = "AM",
        ["AQ"] = "AQ",
        ["SP1"] = "SP1",
        ["SP2"] = "SP2",
        ["SP3"] = "SP3",
        ["EP1"] = "EP1",
        ["EP2"] = "EP2",
        ["EP3"] = "EP3",
        ["MP1"] = "MP1",
        ["MP2"] = "MP2",
        ["MP3"] = "MP3",
        ["QP1"] = "QP1",
        ["QP2"] = "QP2",
        ["QP3"] = "QP3"
    };

    /// <summary>
    /// Card table keyed by chip id, compared case-insensitively. Entries are added through the
    /// indexer, so a repeated key would replace the earlier card instead of throwing. Each card
    /// gives four texts: What the chip shows, How it is computed, how to Read its colors or icons,
    /// and the Source data with its cadence. CadenceFor keeps its own id lists alongside these
    /// Source texts, so a cadence change needs both edited.
    /// </summary>
    private static readonly Dictionary<string, IndicatorHelpCard> Cards = new(StringComparer.OrdinalIgnoreCase)
    {
        ["STB"] = new IndicatorHelpCard
        {
            Id = "STB",
            Title = "Stability",
            What = "Left table: balance-sheet risk and sector relative strength. The word stays Stability. The wash behind it is the composite state from R1 and R4.",
            How = "R1–R11 and SR from weekly analysis.csv / sector_rs.csv. Header color uses R1 (composite risk) plus R4 (profitability): R1=1 Stable; R1=2 and R4≤2 Moderate; R1=2 and R4=3 Caution; R1=3 and R4≤2 Risky; both 3 High Risk.",
            Read = "Green wash = Stable. Pale green = Moderate. Yellow = Caution. Orange = Risky. Pink = High Risk. No wash if R1/R4 are missing. Chips under the title: 1 Strong green, 2 Moderate gray, 3 Risky red. SR uses sector-RS colors, not the 1/2/3 scale.",
            Source = "WEEKLY: R1–R11 from Build Weekly Files (horizon_weekly.csv / analysis.csv). DAILY: SR from Build Daily Files. Neither moves with live quotes — hover a chip for its build date."
        },
        ["ERN"] = new IndicatorHelpCard
        {
            Id = "ERN",
            Title = "Earnings",
            What = "Second table: earnings quality from filings, plus the session volume-profile row WC / VL / VA.",
            How = "E1–E6 from weekly analysis.csv (Beneish, accruals, SGAI/DEPI). Bottom row is point of control, value-area low, and value-area high from today's session-slice 70% value area — same magnets as PC/VL/VA, labeled WC/VL/VA here.",
            Read = "E1–E6 chips: 1 Strong green, 2 Moderate gray, 3 Risky red. WC/VL/VA: green near the level, orange/red when last is extended through it. The title itself is not color-washed.",
            Source = "WEEKLY: E1–E6 from Build Weekly Files. LIVE: VA/VL from today's slice bars once 4 exist (built file level until then); WC is the slice POC until 11:00 ET, then the WEEKLY file POC. Their colors follow every price tick."
        },
        ["MKT"] = new IndicatorHelpCard
        {
            Id = "MKT",
            Title = "Market",
            What = "Third table: how tradable the name is (size, volume, float, yield, beta) plus yearly S&P 500 correlation chips C1 / C3 / C5.",
            How = "M1–M6 from weekly analysis.csv. Bottom row C1 correlation, C3 beta, C5 alpha vs S&P 500 from horizon_historical.csv (prior calendar year; correlation_data.csv if the sidecar is missing).",
            Read = "M1–M6 chips: 1 Strong green, 2 Moderate gray, 3 Risky red. C1/C3/C5 use their own green/yellow/red bands (not the 1/2/3 filing scale). The title itself is not color-washed.",
            Source = "WEEKLY: M1–M6 from Build Weekly Files. HISTORICAL: C1/C3/C5 from Build Historical Files (prior year vs S&P 500). None move during the session."
        },
        ["QTY"] = new IndicatorHelpCard
        {
            Id = "QTY",
            Title = "Quality",
            What = "Right table: stock quality — profitability, growth, reinvestment, margins, and cash returns. Five columns, S1–S14.",
            How = "S1 is the composite. S2–S14 split ROA/ROE, margin/turnover, R&D/capex/P/E, net margin, growth, EPS, FCF, and revenue. All from weekly analysis.csv.",
            Read = "1 Strong green, 2 Moderate gray, 3 Risky red. The title itself is not color-washed. S14 is the last chip in the bottom-right of the card.",
            Source = "WEEKLY: S1–S14 from Build Weekly Files (company filings). Fixed until the next weekly build."
        },
        ["EN"] = new IndicatorHelpCard
        {
            Id = "EN",
            Title = "EN  Engulf",
            What = "First pattern pill. A bullish or bearish engulf (or piercing / dark-cloud) on session-slice bars.",
            How = "Detected on session-slice OHLC. Classic engulf: current body wraps the prior body. State holds across ticks (EN → yellow P1 → strong P1 → P2). FR or wash gates clear an active EN; wash also blocks a new one. The same engulf does not immediately re-arm after a gate or timeout.",
            Read = "EN green = bullish engulf. EN red = bearish engulf. -- = no active engulf (timed out, gated, or none in the slice).",
            Source = "LIVE: live 1-min bars resampled to the active session slice, re-checked on each slice bar. Not weekly_engulf.csv."
        },
        ["P1"] = new IndicatorHelpCard
        {
            Id = "P1",
            Title = "P1  Confirmation one",
            What = "Second pattern pill. First strong confirmation after the engulf.",
            How = "A later bar must close through the engulf high (bull) or low (bear), with volume ≥ 1.25× the engulf bar. Weak breaks stay yellow; only Strong advances the state. FR / W gates reset the whole pattern.",
            Read = "Yellow P1 = engulf seen, confirmation not strong yet. Green/red P1 = strong confirmation. -- = no engulf.",
            Source = "LIVE: same slice bars as EN, re-checked on each bar. Times out (Thresholds → EN timeout) if P2 never prints. FR or wash clears EN / P1."
        },
        ["P2"] = new IndicatorHelpCard
        {
            Id = "P2",
            Title = "P2  Confirmation two",
            What = "Third pattern pill. Second strong confirmation. Setup complete.",
            How = "A second strong confirmation bar after P1. Then EN, P1, and P2 all paint the engulf color. FR / W gates reset the whole pattern.",
            Read = "P2 green/red = setup complete. -- = still waiting or no engulf. Holds up to 45 minutes after completion.",
            Source = "LIVE: same slice bars as EN / P1. Complete setups clear after 45 minutes. FR or wash clears EN / P1 / P2."
        },
        ["PX"] = new IndicatorHelpCard
        {
            Id = "PX",
            Title = "Last vs Price Target (M7)",
            What = "The dollar chip is last price. Its background is last ÷ analyst consensus target (M7), not the day’s gain or loss. The (±change) next to the ticker is versus previous close.",
            How = "M7 is FMP consensus target from daily_indicators.csv. Color uses last / M7. Targets of $10 or less are treated as missing so junk placeholders do not paint a band.",
            Read = "≤85% forest green (well below). ≤94% lime. ≤98% pale green. ±2% yellow (at target). ≤108% orange. ≤115% light red. Above 115% bright red (extended vs consensus). Dark chip if last or target is missing.",
            Source = "Last from currentprice.csv then Tradier or FMP poll. Target from daily_indicators.csv M7."
        },
        ["FAV"] = new IndicatorHelpCard
        {
            Id = "FAV",
            Title = "FAV  Watchlist icon",
            What = "Glyph to the left of the ticker for the active custom watchlist. Replaces the old heart from watchlist.csv.",
            How = "Each list item stores a glyph and color. On a named list, that list's icon is used. On All Tickers, the first list that includes the name wins.",
            Read = "Colored glyph left of the ticker. Empty = not on any list (click to add).",
            Source = "flux_watchlists.json in the data folder."
        },
        ["RT"] = new IndicatorHelpCard
        {
            Id = "RT",
            Title = "RT  Right of ticker",
            What = "One icon immediately after the symbol, before (±change). Breakout / trap / stretch vs the volume-profile bands.",
            How = "From last vs session-slice VAH/VAL (else horizon_historical.csv / 70_percent.csv) plus live rel volume and recent highs. Priority: 🚀 VAH breakout (rel vol > 2) wins; else 📈 overextended from VAL; else 🚫 VAL breakdown; else ⛔ failed VAH tag. Bags, trap, and band-watch live in the named table slots, not here.",
            Read = "🚀 last cleared VAH on strong volume. ⛔ recent high tagged VAH then last fell back. 🚫 last broke VAL on volume. 📈 last stretched far above VAL. Empty if none of those fire.",
            Source = "Session-slice VAH/VAL when ready, else horizon_historical.csv / 70_percent.csv. Live last updates the slot. Not EN/P1/P2 or SM–WM."
        },
        ["WR"] = new IndicatorHelpCard
        {
            Id = "WR",
            Title = "WR  Williams %R (14)",
            What = "Colored square between (±change) and last price. Williams %R over the last 14 session bars — always shown, gray when bars are missing.",
            How = "wr = −100 × (highest high − close) / (highest high − lowest low) on today's Session-Slice Plan bars (1-min bars resampled to the bar size of the slice in effect — Settings → Session-Slice Plan), with the live last as the close. Window is min(14, bar count − 1). Waits until the session has the bars set in Thresholds → Williams 'Session-slice bars needed' (default 6).",
            Read = "≥ −20 red (overbought). ≥ −40 orange. ≥ −60 yellow (neutral). ≥ −80 light green (oversold). Below −80 dark green. Gray while waiting for session-slice bars (WR setups stay off) or when no bars are loaded.",
            Source = "Session-Slice Plan bars from the intraday feed. File value only when there are no session bars at all. Not written to a ticker CSV. Not the RSI chip."
        },
        ["RP"] = new IndicatorHelpCard
        {
            Id = "RP",
            Title = "RP  Right of price",
            What = "Directional arrow immediately after the dollar chip, before EN / P1 / P2. Last versus session VWAP, or a POC magnet when price is hugging the point of control.",
            How = "Usual arrow: last vs session VWAP. ↑ dark green if last is above VWAP, ↓ dark red if below. POC magnet overrides when |last − POC| / last < 0.3% and last is more than 0.08 × ATR from POC (↑ teal above, ↓ light red below). Secure bag 💼 lives on stability P1, not this arrow.",
            Read = "↑ above VWAP (or POC magnet up). ↓ below VWAP (or POC magnet down). Empty only if VWAP and POC are both missing.",
            Source = "Session VWAP and POC (slice profile, weekly file POC after 11:00 ET), ATR(14) from session bars. Live last updates the slot."
        },
        ["AS"] = new IndicatorHelpCard
        {
            Id = "AS",
            Title = "AS  Above stability",
            What = "Named icon in the gutter just right of the Stability title. Daily-move from the week file.",
            How = "daily_move_icons.csv for this ticker (↑/↓ 1–3%, flags 4–6%, triangles 10%+).",
            Read = "Green up-move. Red down-move. Empty if that file has no row for this ticker.",
            Source = "data/Historical/data/{ISO week}/daily_move_icons.csv"
        },
        ["AE"] = new IndicatorHelpCard
        {
            Id = "AE",
            Title = "AE  Above earnings",
            What = "Band-watch icon in the gutter just right of the Earnings title. VAL support or VAH resistance touch, then confirmation.",
            How = "Touch within 0.38% of VAL or 0.35% of VAH. 🔎 initial → 🎯 strong (volume) → ⏳ waiting → 🔥/🐦\u200D🔥 recovery or 🖐 rejection. One winner; higher priority replaces lower.",
            Read = "🔎 watching. 🎯 volume-confirmed touch. ⏳ waiting. 🔥/🐦\u200D🔥 breakout or recovery. 🖐 rejection. 🔄 held.",
            Source = "Live last vs session VAH/VAL. State holds on the card across ticks."
        },
        ["AM"] = new IndicatorHelpCard
        {
            Id = "AM",
            Title = "AM  Above market",
            What = "Trap or absorption icon in the gutter just right of the Market title.",
            How = "🎣 if failed retail and wash. Else AV when the VS chip is absorption. When both fire, 🎣 shows and the tooltip lists AV under 'Also firing'.",
            Read = "🎣 retail trap. AV absorption. Empty otherwise.",
            Source = "Session-slice FR + wash, or VS absorption."
        },
        ["AQ"] = new IndicatorHelpCard
        {
            Id = "AQ",
            Title = "AQ  Above quality",
            What = "News icon in the gutter just right of the Quality title, from the LLM watchlist.",
            How = "llm_watchlist.csv row for this ticker paints 📰. Split reasons paint 🔀 here if there is no news row.",
            Read = "📰 news. 🔀 split. Empty if no watchlist row.",
            Source = "data/Historical/data/{ISO week}/llm_watchlist.csv"
        },
        ["SP1"] = new IndicatorHelpCard
        {
            Id = "SP1",
            Title = "SP1  Between stability and earnings, row 1",
            What = "Top icon in the gutter between Stability and Earnings, aligned with chip row 1. Bags, trap hook, or VAL rejection.",
            How = "Priority: 🪝 trap, else ⚡ VAL rejection, else 💼 secure bag, else 👜 bagholder, else 👜 accumulation. Lower ones still count for the Bag setup and are listed under 'Also firing'.",
            Read = "💼 secure. 👜 accumulation (green) or bagholder (dark red). ⚡ / 🪝 negative.",
            Source = "Session FR, wash, absorption, BB bull vs M7 target."
        },
        ["SP2"] = new IndicatorHelpCard
        {
            Id = "SP2",
            Title = "SP2  Between stability and earnings, row 2",
            What = "Middle icon in the gutter between Stability and Earnings, aligned with chip row 2. Value-area squeeze, brick, or support tools.",
            How = "Priority: 📉 under VAL, else 🛠 near VAL, else 🧱 VAH holding, else →← squeeze. Lower ones still count for setups (VAL bounce) and are listed under 'Also firing'.",
            Read = "→← squeeze. 🧱 resistance holding. 🛠 near support. 📉 breakdown momentum.",
            Source = "Session VAH/VAL/POC and rel volume."
        },
        ["SP3"] = new IndicatorHelpCard
        {
            Id = "SP3",
            Title = "SP3  Between stability and earnings, row 3",
            What = "Bottom icon in the gutter between Stability and Earnings, aligned with chip row 3. POC magnet or chop.",
            How = "🧲 if last is within 0.25 % of POC. 🌊 chop: last inside the value area on light volume (rel vol < 0.75) and at least 0.3 % away from POC.",
            Read = "🧲 hugging POC. 🌊 range chop.",
            Source = "Session profile."
        },
        ["EP1"] = new IndicatorHelpCard
        {
            Id = "EP1",
            Title = "EP1  Between earnings and market, row 1",
            What = "Top icon in the gutter between Earnings and Market, aligned with chip row 1. Strong predicted 12-minute move.",
            How = "8-bar return scaled to 12 minutes plus 0.7 × ATR/price. Strong up 🌟 or strong/good down ⛈\uFE0F/🧊.",
            Read = "🌟 strong up. ⛈\uFE0F strong down. 🧊 good down.",
            Source = "Session-slice closes and ATR. Not the joblib ML model."
        },
        ["EP2"] = new IndicatorHelpCard
        {
            Id = "EP2",
            Title = "EP2  Between earnings and market, row 2",
            What = "Middle icon in the gutter between Earnings and Market, aligned with chip row 2. Good or mild predicted move.",
            How = "Same estimator as EP1. 🏹 good up. 🍁 mild down.",
            Read = "🏹 good up. 🍁 mild down.",
            Source = "Session-slice bars."
        },
        ["EP3"] = new IndicatorHelpCard
        {
            Id = "EP3",
            Title = "EP3  Between earnings and market, row 3",
            What = "Bottom icon in the gutter between Earnings and Market, aligned with chip row 3. Mild up or neutral predicted move.",
            How = "🌱 mild up. 🌀 too small to pick a side.",
            Read = "🌱 mild up. 🌀 neutral.",
            Source = "Session-slice bars."
        },
        ["MP1"] = new IndicatorHelpCard
        {
            Id = "MP1",
            Title = "MP1  Between market and quality, row 1",
            What = "Top icon in the gutter between Market and Quality, aligned with chip row 1. Failed-retail FR or a VAH warning.",
            How = "⚠ if last is hugging VAH. Else FR when failed retail is on (FR also shows on the BB chip). Both still count for setups.",
            Read = "FR red = failed retail. ⚠ near resistance.",
            Source = "Session FR gate and VAH."
        },
        ["MP2"] = new IndicatorHelpCard
        {
            Id = "MP2",
            Title = "MP2  Between market and quality, row 2",
            What = "Middle icon in the gutter between Market and Quality, aligned with chip row 2. VAL lock — support defended several times.",
            How = "🔒 if 4+ of the last 25 lows tagged VAL and rel volume is elevated.",
            Read = "🔒 VAL defended. Empty otherwise.",
            Source = "Session-slice lows vs VAL."
        },
        ["MP3"] = new IndicatorHelpCard
        {
            Id = "MP3",
            Title = "MP3  Between market and quality, row 3",
            What = "Bottom icon in the gutter between Market and Quality, aligned with chip row 3.",
            How = "No live icon writes MP3 yet.",
            Read = "Empty unless assigned.",
            Source = "Named slot only."
        },
        ["QP1"] = new IndicatorHelpCard
        {
            Id = "QP1",
            Title = "QP1  Right of quality, row 1",
            What = "Top icon to the right of Quality, aligned with chip row 1. Stock-split from the news watchlist.",
            How = "🔀 orange forward split, red reverse, when llm_watchlist reason contains split.",
            Read = "🔀 split. Empty otherwise.",
            Source = "llm_watchlist.csv"
        },
        ["QP2"] = new IndicatorHelpCard
        {
            Id = "QP2",
            Title = "QP2  Right of quality, row 2",
            What = "Middle icon to the right of Quality, aligned with chip row 2. VAH flip / recovery.",
            How = "🔄 when last is just above VAH. Greener with heavier rel volume.",
            Read = "🔄 reclaiming VAH.",
            Source = "Session VAH and rel volume."
        },
        ["QP3"] = new IndicatorHelpCard
        {
            Id = "QP3",
            Title = "QP3  Right of quality, row 3",
            What = "Bottom icon to the right of Quality, aligned with chip row 3.",
            How = "No live icon writes QP3 yet.",
            Read = "Empty.",
            Source = "Named slot only."
        },
        ["SM"] = new IndicatorHelpCard
        {
            Id = "SM",
            Title = "SM  Daily SMA20 / SMA200",
            What = "Last price versus the 20-day and 200-day simple moving averages, or PRE↑/PRE↓ when last is hugging session VWAP. Daily trend unless a pre-VWAP approach is active.",
            How = "SMA20 and SMA200 from sma_data_day.csv (rolling daily close). Compared with live last when it is available, otherwise previous close. PRE override: |last − slice VWAP| ≤ 0.15 × ATR and EN is not active.",
            Read = "Dark green if last > SMA20 and > SMA200. Light green if last > SMA20 only. Red if last < SMA20 but still above SMA200. Dark red if last is under both. Light gray if SMA20 is missing. PRE↑ light green = approaching VWAP from below. PRE↓ orange = approaching VWAP from above.",
            Source = "DAILY: SMA20 / SMA200 from Build Daily Files (horizon_daily.csv), colored by the live price. LIVE: PRE↑ / PRE↓ replaces it when price presses into session VWAP."
        },
        ["RS"] = new IndicatorHelpCard
        {
            Id = "RS",
            Title = "RS  Relative Strength Index (14)",
            What = "14-period RSI on session-slice bars. Session oversold/overbought. Not sector relative strength (that is SR in Stability).",
            How = "Wilder RSI (alpha = 1/14, SMA seed then smoothed) on today's Session-Slice Plan bar closes (bar size of the slice in effect — Settings → Session-Slice Plan). Waits until the session has the bars set in Thresholds → RSI 'Session-slice bars needed' (default 15, the minimum); the chip shows waiting and RS setups stay off until then.",
            Read = "≤35 dark green (strongly oversold). ≤45 light green. 45–55 yellow (neutral). ≥55 orange. ≥65 red (overbought). Rising while <45 bright green. Falling while >55 dark red.",
            Source = "LIVE: Wilder RSI on Session-Slice Plan bars, recalculated on each bar. DAILY file RSI (Build Daily Files) only before any session bars arrive."
        },
        ["BR"] = new IndicatorHelpCard
        {
            Id = "BR",
            Title = "BR  Breakout risk",
            What = "How often this name already expanded versus the prior day on daily bars. High frequency means more runaway days and a higher chance of another expansion.",
            How = "Average of three 60-day frequencies from data_indicators.csv: S1 = |Close−Open| > prior High−Low; S2 = |change| > prior |change|; Fib = range > prior range × 1.618.",
            Read = "Avg ≥ 0.70 dark red (very high). ≥ 0.55 red. ≥ 0.40 orange. ≥ 0.25 yellow. ≥ 0.12 light green. Below 0.12 dark green (quiet / support).",
            Source = "DAILY: Build Daily Files (horizon_daily.csv, else data_indicators.csv). Fixed for the session — not session bars."
        },
        ["VS"] = new IndicatorHelpCard
        {
            Id = "VS",
            Title = "VS  Volume surge",
            What = "How heavy the latest bar’s volume is versus a 30-bar median. The Python monitor can override the label to AV (absorption) or AB (institutional absorption).",
            How = "current Volume ÷ 30-bar median Volume. Time-of-day red thresholds: morning ≥ 1.45, midday ≥ 1.60, afternoon ≥ 1.85. Strong/Extreme spikes (2.5× / 3.75×) paint bright red. Absorption overrides to AV/AB.",
            Read = "Red = heavy surge. Orange = elevated. Yellow = normal. Green = calm (≤ 0.35 morning / 0.30 midday / 0.25 afternoon). Dark green or dark red AV/AB = absorption, not a volume surge.",
            Source = "LIVE: live 1-min bars resampled to the active session slice (1–15 min), recalculated on each bar. Not volume_surge.csv."
        },
        ["BB"] = new IndicatorHelpCard
        {
            Id = "BB",
            Title = "BB  Bollinger squeeze / break",
            What = "Whether the 20-bar Bollinger band is squeezed (volatility coiled) or price has broken the band. Failed retail paints FR instead.",
            How = "SMA20 ± 2σ on session-slice closes. Squeeze if width/median-width < 0.65 and width < 1.8% of price (or width < 0.95% early in the day). Bull break: close > upper + $0.10. Bear break: close < lower − $0.10. FR if EN is active, 9–16 ET, last 2 slice closes within 0.65 × ATR of VWAP, rel vol > 0.50, and absorption (2 same-direction hits in 25 min, or 8-bar mean / 30-bar median volume > 1.75).",
            Read = "Green = bull break. Red = bear break. Yellow = squeeze. Light gray = no signal. FR red = failed retail (overrides BB).",
            Source = "LIVE: live 1-min bars resampled to the active session slice, recalculated on each bar. Stricter than stored BB_Squeeze."
        },
        ["WM"] = new IndicatorHelpCard
        {
            Id = "WM",
            Title = "WM  Wash / MACD",
            What = "Wash-trading flag or scalper MACD (8,17,9) on session-slice bars. Idle shows --.",
            How = "W (wash = heavy volume, no result) when the last bar has volume ≥ 2.3x the median of the prior 25 bars, a small body (≤ 35% of its range or ≤ 0.25 ATR), a range ≤ 1.0 ATR, and a net move ≤ 0.3 ATR from the prior close. Wash plus failed retail paints T. Else MACD histogram vs signal: strong green, weak green, strong red, or orange.",
            Read = "W red = wash. T red = retail trap (wash + FR). M green = bullish MACD. M red = bearish MACD. M orange = mixed. -- = not enough bars.",
            Source = "LIVE: live 1-min bars resampled to the active session slice, recalculated on each bar. Not the stored 12/26/9 MACD."
        },
        ["R1"] = new IndicatorHelpCard
        {
            Id = "R1",
            Title = "R1  Composite risk",
            What = "Overall risk score for the stock. Together with R4 (profitability) it sets the Stability header color (Stable / Moderate / Caution / Risky / High Risk).",
            How = "Weekly mix of Altman Z-Score and Ohlson O-Score (default 40%) plus debt-to-equity, solvency, and profitability. Lower composite score is safer.",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["R2"] = new IndicatorHelpCard
        {
            Id = "R2",
            Title = "R2  Z-Score / O-Score mix",
            What = "Distress-model blend used inside composite risk. Captures bankruptcy-style risk from the balance sheet and earnings.",
            How = "60% Altman Z (normalized) + 40% Ohlson O. Z uses working capital, retained earnings, EBIT, market cap, and revenue vs assets/liabilities. O uses size, leverage, liquidity, and earnings signs.",
            Read = "1 Strong if mix score ≤ 0.33.  2 Moderate if ≤ 0.66.  3 Risky above that.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["R3"] = new IndicatorHelpCard
        {
            Id = "R3",
            Title = "R3  Debt-to-equity",
            What = "How much debt the company has versus shareholder equity. Higher leverage means more financial risk.",
            How = "totalDebt ÷ totalEquity from the latest balance sheet.",
            Read = "1 Strong if D/E ≤ 0.5.  2 Moderate if ≤ 1.0.  3 Risky if above 1.0.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["R4"] = new IndicatorHelpCard
        {
            Id = "R4",
            Title = "R4  Profitability (ROA / EBIT)",
            What = "Whether operations earn enough on assets. Used with R1 to color the Stability header.",
            How = "Blend of ROA (net income / assets) and EBIT / assets. Targets: ROA 10%, EBIT ratio 15%.",
            Read = "1 Strong if the mix score ≤ 0.33.  2 Moderate if ≤ 0.66.  3 Risky above that. Header Caution/High Risk when R4 is 3.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["R5"] = new IndicatorHelpCard
        {
            Id = "R5",
            Title = "R5  Solvency (liquidity / leverage / current)",
            What = "Short-term ability to meet obligations: working-capital cushion, overall leverage, and current ratio.",
            How = "40% liquidity (WC / assets) + 40% leverage (liabilities / assets) + 20% current ratio (current assets / current liabilities).",
            Read = "1 Strong if mix ≤ 0.33.  2 Moderate if ≤ 0.66.  3 Risky above that.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["R6"] = new IndicatorHelpCard
        {
            Id = "R6",
            Title = "R6  ROA",
            What = "Return on assets — profit generated per dollar of assets.",
            How = "netIncome ÷ totalAssets.",
            Read = "1 Strong if ROA > 10%.  2 Moderate if > 5%.  3 Risky at 5% or below.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["R7"] = new IndicatorHelpCard
        {
            Id = "R7",
            Title = "R7  EBIT ratio",
            What = "Operating earnings (EBIT) as a share of assets. Shows core profitability before interest and tax.",
            How = "EBIT ÷ totalAssets.",
            Read = "1 Strong if > 15%.  2 Moderate if > 10%.  3 Risky at 10% or below.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["R8"] = new IndicatorHelpCard
        {
            Id = "R8",
            Title = "R8  Altman Z-Score",
            What = "Classic bankruptcy-risk score. Higher is safer. Uses working capital, retained earnings, EBIT, market cap vs liabilities, and revenue vs assets.",
            How = "1.2×(WC/assets) + 1.4×(RE/assets) + 3.3×(EBIT/assets) + 0.6×(market cap/liabilities) + 1.0×(revenue/assets).",
            Read = "1 Strong if Z > 3 (safe zone).  2 Moderate if Z > 1.8 (gray zone).  3 Risky if Z ≤ 1.8 (distress).",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["R9"] = new IndicatorHelpCard
        {
            Id = "R9",
            Title = "R9  Ohlson O-Score",
            What = "Probability-style distress score. Unlike Z, lower (more negative) is safer.",
            How = "Ohlson formula on log assets, leverage, working capital, current ratio, losses, ROA, cash flow vs liabilities, and earnings change.",
            Read = "1 Strong if O < 0.  2 Moderate if O < 1.  3 Risky if O ≥ 1.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["R10"] = new IndicatorHelpCard
        {
            Id = "R10",
            Title = "R10  Liquidity ratio",
            What = "Working capital as a fraction of assets — a buffer of current assets over current liabilities.",
            How = "workingCapital ÷ totalAssets.",
            Read = "1 Strong if > 0.20.  2 Moderate if > 0.10.  3 Risky at 0.10 or below.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["R11"] = new IndicatorHelpCard
        {
            Id = "R11",
            Title = "R11  Leverage ratio",
            What = "How large total liabilities are relative to assets. Higher means more balance-sheet risk.",
            How = "totalLiabilities ÷ totalAssets.",
            Read = "1 Strong if < 0.50.  2 Moderate if < 0.70.  3 Risky at 0.70 or above.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["SR"] = new IndicatorHelpCard
        {
            Id = "SR",
            Title = "SR  Sector relative strength",
            What = "How this stock’s 20-day return compares with its sector ETF (XLK, XLY, … or SPY if unknown). Not a credit-risk score.",
            How = "(stock close today / close 20 days ago) ÷ (ETF close today / close 20 days ago). Saved in sector_rs.csv.",
            Read = "RS > 1.08 leading (dark green).  > 1.03 slightly ahead (green).  0.97–1.03 in line (yellow).  < 0.97 behind (orange).  < 0.92 lagging (dark red).",
            Source = "DAILY: Build Daily Files (horizon_daily.csv, else sector_rs.csv). Fixed for the session — does not move with live prices."
        },
        ["E1"] = new IndicatorHelpCard
        {
            Id = "E1",
            Title = "E1  Composite earnings quality",
            What = "Overall earnings-quality score. Lower is cleaner (earnings closer to cash, less manipulation risk).",
            How = "Default 40% Beneish mix + remaining weight split between Sloan accruals and SGAI/DEPI.",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["E2"] = new IndicatorHelpCard
        {
            Id = "E2",
            Title = "E2  Beneish M-Score",
            What = "Fraud-risk score from eight financial ratios (receivables, margins, asset quality, growth, depreciation, SG&A, accruals, leverage).",
            How = "M = −4.84 + 0.92 DSRI + 0.528 GMI + 0.404 AQI + 0.892 SGI + 0.115 DEPI − 0.172 SGAI + 4.679 TATA − 0.327 LVGI.",
            Read = "1 Strong if M < −2.22 (unlikely manipulator).  2 Moderate if M < −1.78.  3 Risky if M ≥ −1.78.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["E3"] = new IndicatorHelpCard
        {
            Id = "E3",
            Title = "E3  SGAI / DEPI",
            What = "Index pair: SG&A intensity vs last year, and depreciation rate vs last year. Rising SG&A or slowing depreciation can flag earnings games.",
            How = "SGAI = (SG&A/sales) ÷ prior year. DEPI = prior (depr/PPE) ÷ current (depr/PPE). Mix is 50/50.",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that. SGAI: Strong if < 1. DEPI: Strong if > 1 (depreciation not slowing).",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["E4"] = new IndicatorHelpCard
        {
            Id = "E4",
            Title = "E4  Sloan accrual ratio",
            What = "Gap between net income and operating cash flow, scaled by assets. Large accruals mean earnings are less cash-backed.",
            How = "(netIncome − operatingCashFlow) ÷ totalAssets.",
            Read = "1 Strong if |Sloan| < 0.05.  2 Moderate if < 0.10.  3 Risky at 0.10 or above.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["E5"] = new IndicatorHelpCard
        {
            Id = "E5",
            Title = "E5  SGAI",
            What = "Sales, general & admin expense vs sales, compared with last year. A jump can mean costs are being deferred into SG&A or growth is inefficient.",
            How = "(SG&A ÷ revenue) ÷ (prior SG&A ÷ prior revenue).",
            Read = "1 Strong if SGAI < 1 (SG&A falling vs sales).  2 Moderate if < 1.2.  3 Risky at 1.2 or above.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["E6"] = new IndicatorHelpCard
        {
            Id = "E6",
            Title = "E6  DEPI",
            What = "Depreciation rate this year vs last year. Slowing depreciation (DEPI < 1) can inflate earnings.",
            How = "(prior depreciation / prior PPE) ÷ (depreciation / PPE).",
            Read = "1 Strong if DEPI > 1.  2 Moderate if > 0.8.  3 Risky at 0.8 or below.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["PC"] = new IndicatorHelpCard
        {
            Id = "PC",
            Title = "PC  Point of control",
            What = "Price where the most volume traded in today's session-slice 70% value area.",
            How = "Bin slice closes to $0.01, sum volume, take the highest-volume bin as POC.",
            Read = "Green when last is near POC. Orange/red when price is extended above it.",
            Source = "LIVE: level from today's session-slice bars once 4 exist (built file level until then); color re-checked on every price tick."
        },
        ["WC"] = new IndicatorHelpCard
        {
            Id = "WC",
            Title = "WC  Weekly point of control",
            What = "Session POC on the earnings row before 11:00 ET. After 11:00 ET this chip switches to the 7-day file POC.",
            How = "Before 11:00 ET: highest-volume $0.01 bin on slice bars. After 11:00 ET: POC from horizon_historical.csv (else 70_percent.csv, 7-day 5-min composite). Color vs last uses 0.5 × ATR as the near band.",
            Read = "Green when last is near POC. Light green below it. Orange when price is extended above it.",
            Source = "LIVE until 11:00 ET (session-slice POC), then WEEKLY (built file POC). Color re-checked on every price tick in both."
        },
        ["VA"] = new IndicatorHelpCard
        {
            Id = "VA",
            Title = "VA  Value area high",
            What = "Top of today's session-slice 70% volume value area — short-term resistance.",
            How = "Expand from POC until 70% of session volume is covered; VAH is the highest price in that area. Needs 4 slice bars. Color vs last uses 0.5 × ATR.",
            Read = "Red if price is above VAH (extended through resistance). Green if near the level.",
            Source = "LIVE: level from today's session-slice bars once 4 exist (built file level until then); color re-checked on every price tick."
        },
        ["VL"] = new IndicatorHelpCard
        {
            Id = "VL",
            Title = "VL  Value area low",
            What = "Bottom of today's session-slice 70% volume value area — short-term support.",
            How = "Same 70% expansion from POC; VAL is the lowest price in that area.",
            Read = "Red if price is below VAL (extended through support). Green if near the level.",
            Source = "LIVE: level from today's session-slice bars once 4 exist (built file level until then); color re-checked on every price tick."
        },
        ["M1"] = new IndicatorHelpCard
        {
            Id = "M1",
            Title = "M1  Composite market",
            What = "Blend of size, liquidity, float, yield, and beta. Describes how “tradable / institutional” the name is, not bankruptcy risk.",
            How = "Equal 20% weights: market cap, average volume, free float, dividend yield, beta.",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["M2"] = new IndicatorHelpCard
        {
            Id = "M2",
            Title = "M2  Market cap",
            What = "Company size. Larger caps usually have tighter spreads and less gap risk.",
            How = "FMP market capitalization.",
            Read = "1 Strong if cap > $200B.  2 Moderate if > $10B.  3 Risky if $10B or below.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["M3"] = new IndicatorHelpCard
        {
            Id = "M3",
            Title = "M3  Average volume",
            What = "Typical daily share volume. Higher volume is easier to enter and exit.",
            How = "FMP average volume. Score improves as volume approaches 1 million+ shares.",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that. Higher volume → Stronger rating.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["M4"] = new IndicatorHelpCard
        {
            Id = "M4",
            Title = "M4  Free float %",
            What = "Share of stock that can actually trade. Low float names move more on the same volume.",
            How = "FMP freeFloat percent.",
            Read = "1 Strong if float > 90%.  2 Moderate if > 70%.  3 Risky at 70% or below.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["M5"] = new IndicatorHelpCard
        {
            Id = "M5",
            Title = "M5  Dividend yield",
            What = "Last dividend divided by price. Used as a market-structure input (income vs growth), not a buy signal.",
            How = "lastDividend ÷ price. Normalized vs a 3% yield target.",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that. Higher yield scores Stronger in this model.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["M6"] = new IndicatorHelpCard
        {
            Id = "M6",
            Title = "M6  Beta",
            What = "How hard the stock typically moves vs the market. Beta > 1 is more volatile.",
            How = "FMP beta. Normalized vs 1.0.",
            Read = "Lower beta scores Stronger. Beta ≥ 1 tends toward Risky in this model.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["C1"] = new IndicatorHelpCard
        {
            Id = "C1",
            Title = "C1  Correlation vs S&P 500 (1y)",
            What = "How tightly this stock’s daily returns moved with the S&P 500 over the prior calendar year.",
            How = "Pearson correlation of daily returns vs ^GSPC (adj close).",
            Read = "Green if corr > 0.70.  Yellow if > 0.40.  Red if 0.40 or below.",
            Source = "HISTORICAL: Build Historical Files (horizon_historical.csv, else correlation_data.csv), prior calendar year. Not session data."
        },
        ["C3"] = new IndicatorHelpCard
        {
            Id = "C3",
            Title = "C3  Beta vs S&P 500 (1y)",
            What = "Regression beta vs the S&P 500 over the prior calendar year.",
            How = "cov(stock, SPX) / var(SPX) on daily returns.",
            Read = "Green if beta < 0.8.  Yellow if < 1.3.  Red if 1.3 or higher.",
            Source = "HISTORICAL: Build Historical Files (horizon_historical.csv, else correlation_data.csv), prior calendar year. Not session data."
        },
        ["C5"] = new IndicatorHelpCard
        {
            Id = "C5",
            Title = "C5  Alpha vs S&P 500 (1y %)",
            What = "Annualized intercept from a regression of stock returns on S&P 500 returns — leftover return after market beta.",
            How = "OLS daily alpha × 252 × 100.",
            Read = "Green if annual alpha > 5%.  Light green if > 0.  Yellow if > −2%.  Red if −2% or below.",
            Source = "HISTORICAL: Build Historical Files (horizon_historical.csv, else correlation_data.csv), prior calendar year. Not session data."
        },
        ["S1"] = new IndicatorHelpCard
        {
            Id = "S1",
            Title = "S1  Composite quality",
            What = "Overall stock-quality score: profitability, growth, reinvestment, and margins.",
            How = "40% ROA/ROE + 30% margin/turnover growth + 20% R&D/capex/P/E/EPS/FCF + 10% net margin.",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S2"] = new IndicatorHelpCard
        {
            Id = "S2",
            Title = "S2  ROA / ROE",
            What = "Profitability pair: return on assets and return on equity.",
            How = "50% ROA (vs 10% target) + 50% ROE (vs 20% target).",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S3"] = new IndicatorHelpCard
        {
            Id = "S3",
            Title = "S3  Gross margin / asset turnover",
            What = "Growth in gross margin and how hard assets generate sales, plus revenue growth.",
            How = "40% gross-margin change + 40% asset-turnover change + 20% revenue growth (15% target).",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S4"] = new IndicatorHelpCard
        {
            Id = "S4",
            Title = "S4  R&D / Capex / P/E",
            What = "Reinvestment and valuation mix: R&D, capex, P/E, EPS stability, EPS CAGR, FCF yield.",
            How = "Weighted R&D/sales, capex/sales, P/E vs 25, EPS variance, EPS CAGR (10% target), FCF yield (8% target).",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S5"] = new IndicatorHelpCard
        {
            Id = "S5",
            Title = "S5  Net margin",
            What = "Bottom-line margin and whether it is improving vs last year.",
            How = "50% net margin (20% target) + 50% year-over-year net-margin change.",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S6"] = new IndicatorHelpCard
        {
            Id = "S6",
            Title = "S6  Gross margin change",
            What = "Change in gross margin vs the prior period. Expanding margin is a quality plus.",
            How = "grossMargin − priorGrossMargin.",
            Read = "1 Strong if change > 5 pts.  2 Moderate if > 0.  3 Risky if flat or down.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S7"] = new IndicatorHelpCard
        {
            Id = "S7",
            Title = "S7  Asset turnover change",
            What = "Change in sales per dollar of assets. Rising turnover means assets are working harder.",
            How = "assetTurnover − priorAssetTurnover.",
            Read = "1 Strong if change > 0.05.  2 Moderate if > 0.  3 Risky if flat or down.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S8"] = new IndicatorHelpCard
        {
            Id = "S8",
            Title = "S8  R&D to sales",
            What = "Research and development spend as a share of revenue. Higher can mean more reinvestment (this model treats more R&D as stronger).",
            How = "R&D expenses ÷ revenue.",
            Read = "1 Strong if > 5%.  2 Moderate if > 2%.  3 Risky at 2% or below.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S9"] = new IndicatorHelpCard
        {
            Id = "S9",
            Title = "S9  Capex to sales",
            What = "Capital expenditure vs sales. This model likes a moderate reinvestment band, not a capex binge or drought.",
            How = "|capex| ÷ revenue.",
            Read = "1 Strong if between 3% and 5%.  2 Moderate if 5–10%.  3 Risky outside that band.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S10"] = new IndicatorHelpCard
        {
            Id = "S10",
            Title = "S10  EPS variance",
            What = "How jumpy earnings-per-share has been. Smoother EPS scores better.",
            How = "Variance of the recent EPS list.",
            Read = "1 Strong if variance < 0.2.  2 Moderate if < 0.5.  3 Risky at 0.5 or above.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S11"] = new IndicatorHelpCard
        {
            Id = "S11",
            Title = "S11  Net margin change",
            What = "Year-over-year change in net margin.",
            How = "netMargin − priorNetMargin.",
            Read = "1 Strong if change > 5 pts.  2 Moderate if > 0.  3 Risky if flat or down.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S12"] = new IndicatorHelpCard
        {
            Id = "S12",
            Title = "S12  EPS CAGR",
            What = "Compound growth rate of EPS across the stored EPS history (or FMP EPS growth if the list is short).",
            How = "(latest/oldest)^(1/(n−1)) − 1. Target 10% in the quality mix.",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that. Higher EPS growth scores Stronger.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S13"] = new IndicatorHelpCard
        {
            Id = "S13",
            Title = "S13  FCF yield",
            What = "Free cash flow vs market cap. Higher yield means more cash generated per dollar of value.",
            How = "(operating cash flow + capex) ÷ market cap. Capex is usually negative, so this is FCF. Target 8%.",
            Read = "1 Strong (green) if score ≤ 0.33.  2 Moderate (gray) if ≤ 0.66.  3 Risky (red) above that. Higher FCF yield scores Stronger.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
        ["S14"] = new IndicatorHelpCard
        {
            Id = "S14",
            Title = "S14  Revenue growth",
            What = "Top-line growth from FMP growth data.",
            How = "FMP revenueGrowth.",
            Read = "1 Strong if > 15%.  2 Moderate if > 5%.  3 Risky at 5% or below.",
            Source = "WEEKLY: Build Weekly Files from company filings (horizon_weekly.csv / analysis.csv). Fixed until the next weekly build — not live quotes."
        },
    };
}
