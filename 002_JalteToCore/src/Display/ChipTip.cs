using System.Globalization;

namespace JalteTo.Core.Display;

/// <summary>
/// A rich hover tip for a dashboard stat chip. The client decodes the encoded payload and renders it.
/// The same payload renders as plain text through <see cref="Plain"/> wherever there is no hover to
/// carry it, such as copies and exports. Keep the structure flat: a new feature adds a row or a note
/// to the tip instead of a new rendering path.
/// </summary>
public sealed class ChipTip
{
    /// <summary>
    /// Decode recognises a payload only by this exact prefix, compared ordinally, so changing it
    /// makes every previously encoded tip read as plain text.
    /// </summary>
    public const string Marker = "§tip";
    /// <summary>
    /// The unit separator keeps fields apart inside one line; Clean strips it from values, so a
    /// value can never split into an extra field.
    /// </summary>
    private const char Sep = '\u001F';
    public const string StaleHex = "#E0A100";
    public const string HexLive = "#1F9D55";
    public const string HexInfo = "#2F6FB3";
    public const string HexMuted = "#5A6472";
    public const string HexWarn = "#B7791F";
    public const string HexList = "#3D6E8C";

    public string ChipId { get; set; } = "";
    public string Title { get; set; } = "";
    public List<ChipTipRow> Rows { get; } = new();
    public List<string> Notes { get; } = new();
    public List<ChipTipKey> Key { get; } = new();

    /// <summary>Live / Daily / Weekly / Historical. Supplies the badge word and colour when no explicit
    /// badge is set.</summary>
    public ChipCadence Cadence { get; set; }

    /// <summary>Explicit badge text, for badges that don't track the file cadence — the composite
    /// "Defensive 66 · Counter-Cyclical 34", the item-by-item score source. Null falls back to the
    /// cadence word, so every file-backed tip is untouched. Set it later with
    /// <see cref="Badge(string, string)"/>.</summary>
    public string BadgeLabel { get; set; } = null;
    /// <summary>
    /// Null or whitespace falls back to the cadence colour, just as a null label falls back to the
    /// cadence word.
    /// </summary>
    public string BadgeColor { get; set; } = null;

    public string Foot { get; set; }

    /// <summary>The text that goes in the small cadence pill. Plain — no tags.</summary>
    public string ShownBadge => string.IsNullOrWhiteSpace(BadgeLabel) ? BadgeText(Cadence) : BadgeLabel;
    public string ShownBadgeHex => string.IsNullOrWhiteSpace(BadgeColor) ? BadgeHex(Cadence) : BadgeColor;

    /// <summary>
    /// Put a word other than the file cadence in the pill. A freshness badge that names a cadence
    /// should only do so when the chip really updates on that cadence.
    /// </summary>
    public ChipTip Badge(string label, string hex)
    {
        BadgeLabel = label;
        BadgeColor = hex;
        return this;
    }
    public string CadenceNote { get; set; }
    public string Updated { get; set; }
    public string Stale { get; set; }

    /// <summary>
    /// A blank value drops the whole row, so callers can pass optional figures without checking
    /// them first.
    /// </summary>
    public ChipTip Row(string label, string value, string hex = null)
    {
        if (!string.IsNullOrWhiteSpace(value)) Rows.Add(new(label, value, hex));
        return this;
    }

    /// <summary>
    /// Blank notes are skipped in the same way as blank rows.
    /// </summary>
    public ChipTip Note(string text)
    {
        if (!string.IsNullOrWhiteSpace(text)) Notes.Add(text);
        return this;
    }

    public ChipTip FootNote(string text) { Foot = text; return this; }

    /// <summary>
    /// Swatches are kept even when the text is empty, unlike rows and notes.
    /// </summary>
    public ChipTip Swatch(string hex, string text, bool current)
    {
        Key.Add(new(hex, text, current));
        return this;
    }

    public override string ToString() => Encode();

    /// <summary>Serialise for the client. One field per line, fields joined with <see cref="Sep"/> —
    /// never JSON, so a value with quotes, brackets or a newline cannot break the tip.</summary>
    public string Encode()
    {
        // The marker goes first and alone on its line; Decode skips exactly one line for it.
        var lines = new List<string> { Marker };
        lines.Add(Join("i", ChipId));
        lines.Add(Join("t", Title));
        // The badge line is always written, even when every part is empty, so Decode always resets
        // cadence and badge from it.
        lines.Add(Join("b", Cadence.ToString(), CadenceNote ?? "", BadgeLabel ?? "", BadgeColor ?? ""));
        // Row, note and key lines repeat in list order, and Decode appends them in the same order,
        // so the order survives a round trip.
        lines.AddRange(Rows.Select(r => Join("r", r.Label, r.Value, r.Hex ?? "")));
        lines.AddRange(Notes.Select(n => Join("n", n)));
        lines.AddRange(Key.Select(k => Join("k", k.Hex, k.Text, k.Current ? "1" : "0")));
        // Empty optional fields are left out; Decode then keeps them at their defaults rather than
        // setting an empty string.
        if (!string.IsNullOrWhiteSpace(Updated)) lines.Add(Join("u", Updated));
        if (!string.IsNullOrWhiteSpace(Stale)) lines.Add(Join("s", Stale));
        if (!string.IsNullOrWhiteSpace(Foot)) lines.Add(Join("f", Foot));
        return string.Join("\n", lines);
    }

    public static bool IsRich(string text) => text is not null && text.StartsWith(Marker, StringComparison.Ordinal);

    /// <summary>The markup → the tip model. Null when the value is plain text.</summary>
    public static ChipTip Decode(string text)
    {
        if (!IsRich(text)) return null;
        var tip = new ChipTip();
        foreach (var line in text.Split('\n').Skip(1))
        {
            // A line with too few fields reads its missing positions as empty through At, so a
            // short or truncated line never throws.
            var f = line.Split(Sep);
            string At(int i) => i < f.Length ? f[i] : "";
            // Unknown tags fall through the switch and are ignored, so newer payloads still decode
            // on older readers.
            switch (At(0))
            {
                case "i": tip.ChipId = At(1); break;
                case "t": tip.Title = At(1); break;
                case "b":
                    // An unrecognised cadence name decodes as None, which shows no badge word and
                    // the muted colour.
                    tip.Cadence = Enum.TryParse<ChipCadence>(At(1), out var c) ? c : ChipCadence.None;
                    tip.CadenceNote = At(2).Length > 0 ? At(2) : null;
                    tip.BadgeLabel = At(3).Length > 0 ? At(3) : null;
                    tip.BadgeColor = At(4).Length > 0 ? At(4) : null;
                    break;
                case "r": tip.Rows.Add(new(At(1), At(2), At(3).Length > 0 ? At(3) : null)); break;
                case "n": tip.Notes.Add(At(1)); break;
                case "k": tip.Key.Add(new(At(1), At(2), At(3) == "1")); break;
                case "u": tip.Updated = At(1); break;
                case "s": tip.Stale = At(1); break;
                case "f": tip.Foot = At(1); break;
            }
        }
        return tip;
    }

    /// <summary>
    /// The rich tip as plain text, built to stand on its own: the badge the card showed travels with
    /// the copy. Text that is not rich is returned as it is.
    /// </summary>
    public static string Plain(string text, bool compact = false)
    {
        var t = Decode(text);
        // A null input gives an empty string, never null.
        if (t is null) return text ?? "";
        var lines = new List<string>();
        // The badge brackets are left off when there is no badge word, for example with cadence
        // None and no explicit label.
        if (!compact) lines.Add(t.Title + (t.ShownBadge.Length == 0 ? "" : "  [" + t.ShownBadge + "]"));
        if (compact)
        {
            // Compact mode puts all rows on one line and omits the title and colour key.
            if (t.Rows.Count > 0) lines.Add(string.Join("  ·  ", t.Rows.Select(r => r.Label + " " + r.Value)));
        }
        else lines.AddRange(t.Rows.Select(r => $"{r.Label}: {r.Value}"));
        lines.AddRange(t.Notes);
        if (!string.IsNullOrWhiteSpace(t.Updated)) lines.Add("Updated: " + t.Updated);
        if (!string.IsNullOrWhiteSpace(t.Stale)) lines.Add("⚠ " + t.Stale);
        if (!compact && t.Key.Count > 0)
            lines.Add("Color: " + string.Join(", ", t.Key.Select(k => k.Current ? "▶ " + k.Text : k.Text)));
        return string.Join("\n", lines);
    }

    public static string BadgeText(ChipCadence cadence) => cadence switch
    {
        ChipCadence.Live => "LIVE",
        ChipCadence.Daily => "DAILY",
        ChipCadence.Weekly => "WEEKLY",
        ChipCadence.Historical => "HISTORICAL",
        _ => "",
    };

    public static string BadgeHex(ChipCadence cadence) => cadence switch
    {
        ChipCadence.Live => HexLive,
        ChipCadence.Daily => HexInfo,
        ChipCadence.Weekly => "#7A4FC4",
        ChipCadence.Historical => "#7D6B4F",
        _ => HexMuted,
    };

    public static string Age(DateTimeOffset then, DateTimeOffset? now = null)
    {
        var span = (now ?? DateTimeOffset.Now) - then;
        // A future timestamp, such as one caused by clock skew, reads as "0 s ago" instead of a
        // negative age.
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        if (span.TotalSeconds < 60) return $"{(int)span.TotalSeconds} s ago";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes} min ago";
        // Example: 3 h 5 min renders as "3 h 05 min ago"; Minutes is the component within the
        // hour, not the total.
        if (span.TotalHours < 24) return $"{(int)span.TotalHours} h {span.Minutes:00} min ago";
        // Days are truncated, so 47 hours reads "1 d ago".
        return $"{(int)span.TotalDays} d ago";
    }

    /// <summary>
    /// The "what does this figure mean" line. A daily number and a live number look the same and mean
    /// different things, so cadence is stated explicitly.
    /// </summary>
    public static string CadenceLine(ChipCadence cadence) => cadence switch
    {
        ChipCadence.Live => "Recalculated during the session from live slice bars and the live price.",
        ChipCadence.Daily => "Calculated by Build Daily Files. Fixed for the session — does not move with live prices.",
        ChipCadence.Weekly => "Calculated by Build Weekly Files from company filings. Fixed until the next weekly build.",
        ChipCadence.Historical => "Calculated by Build Historical Files on the prior year vs the S&P 500. Fixed until the next historical build.",
        _ => "",
    };

    /// <summary>
    /// When the underlying file was read, as an absolute local time.
    ///
    /// This is deliberately NOT "X ago": the value rides to the client and stays put, so a relative
    /// label would go stale while it sits on the page.
    /// </summary>
    public static string Stamp(DateTime local) => local.ToString("ddd MMM d, h:mm tt", CultureInfo.InvariantCulture);

    public static string BuiltLine(ChipCadence cadence, DateTime? at, string file)
    {
        var what = cadence switch
        {
            ChipCadence.Daily => "Build Daily Files",
            ChipCadence.Weekly => "Build Weekly Files",
            ChipCadence.Historical => "Build Historical Files",
            _ => "File",
        };
        // A missing build time still produces a line, so the tip always says which build it came
        // from.
        var when = at is { } w ? Stamp(w) : "date unknown";
        return string.IsNullOrWhiteSpace(file) ? $"{what} · {when}" : $"{what} · {when} ({file})";
    }

    /// <summary>
    /// The statement that a chip's file is out of date, or null when it is current or there is no file.
    /// A daily file is stale when it was built before the last weekday preceding today; weekly and
    /// historical files are stale after more than eight days.
    /// </summary>
    /// <param name="cadence">The prebuild cadence of the chip's file: Daily, Weekly or Historical.</param>
    /// <param name="at">When the file was built. Null when there is no file at all.</param>
    /// <param name="now">Injectable so the check is testable. Defaults to the local clock.</param>
    public static string StaleFor(ChipCadence cadence, DateTime? at, DateTime? now = null)
    {
        if (at is not { } built) return null;
        var today = (now ?? DateTime.Now).Date;
        // Example: built Mon 09:00 and checked Wed 08:00 gives 2 days; times of day are ignored
        // because both sides use Date.
        var days = (int)Math.Floor((today - built.Date).TotalDays);
        // The reference weekday is strictly before today and steps back over weekends, so on a
        // Monday it is the previous Friday.
        var lastWeekday = today.AddDays(-1);
        while (lastWeekday.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday) lastWeekday = lastWeekday.AddDays(-1);
        return cadence switch
        {
            ChipCadence.Daily => built.Date < lastWeekday
                ? $"Stale — built {days} days ago. Run Build Daily Files."
                : null,
            // 8, not 7: a weekly build taken Monday morning must still read as current that same
            // Monday afternoon.
            ChipCadence.Weekly => days > 8
                ? $"Stale — built {days} days ago. Run Build Weekly Files."
                : null,
            ChipCadence.Historical => days > 8
                ? $"Stale — built {days} days ago. Run Build Historical Files."
                : null,
            _ => null,
        };
    }

    /// <summary>
    /// Every part passes through Clean, so no value can inject a newline or separator into the
    /// payload.
    /// </summary>
    private static string Join(string tag, params string[] parts) =>
        tag + Sep + string.Join(Sep, parts.Select(Clean));

    /// <summary>
    /// Null becomes empty, and carriage returns become spaces as well, so CRLF text cannot leave a
    /// stray field or line.
    /// </summary>
    private static string Clean(string s) => (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Replace(Sep, ' ');
}
