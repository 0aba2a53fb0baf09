using System.Globalization;

namespace JalteTo.Core.Community;

/// <summary>
/// The text a setup's outcome takes when it is posted to chat.
/// </summary>
public static class SetupPost
{
    /// <summary>Room.</summary>
    public const string RoomKey = "setups";

    /// <summary>What a scored hit is worth.</summary>
    public const int HitPoints = 3;

    /// <summary>Setup-building help room, distinct from <see cref="RoomKey"/>.</summary>
    public const string HelpRoom = "help";

    /// <summary>
    /// One line. <paramref name="time"/> is the moment the print fired. When
    /// <paramref name="resultTime"/> is given, the status and result time follow
    /// on the same line, with the elapsed <paramref name="minutes"/> when known.
    /// </summary>
    public static string Line(string ticker, string setup, string trigger, string realized,
        string time, string status, string? move = null, string? resultTime = null, int? minutes = null)
    {
        // With no result time the status ends the line bare; with one, it follows an arrow, e.g.
        // "→ HIT 10:42 (1 h 12 min)".
        var resolution = string.IsNullOrWhiteSpace(resultTime) ? "" : " → " + status.Trim() + " " + resultTime!.Trim()
            + (minutes is >= 0 ? " (" + Took(minutes.Value) + ")" : "");
        // The $ prefix marks the ticker; an empty move adds nothing rather than empty brackets.
        return "$" + ticker.Trim() + " · " + setup.Trim() + " · trigger " + trigger.Trim() + " · realized " + realized.Trim()
            + (string.IsNullOrWhiteSpace(move) ? "" : " (" + move!.Trim() + ")")
            + " · PIN " + time.Trim()
            + (string.IsNullOrWhiteSpace(resultTime) ? " · " + status.Trim() : resolution);
    }

    /// <summary>How long it took — "7 min", "1 h 12 min".</summary>
    public static string Took(int minutes)
        => minutes < 60 ? minutes + " min"
            : minutes / 60 + " h " + (minutes % 60).ToString("00", CultureInfo.InvariantCulture) + " min";

    /// <summary>The member's own time when the feed carries one.</summary>
    private static string Pin(string? pinTime)
        => string.IsNullOrWhiteSpace(pinTime) ? "" : " · PIN " + pinTime!.Trim();

    /// <summary>A missed setup: it hit the fail line, or its window ended.</summary>
    public static string MissLine(string ticker, string setup, string trigger, string realized,
        string move, bool stoppedOut, string failPrice, string time, string? pinTime = null)
        => "❓ $" + ticker.Trim() + " · " + setup.Trim() + " MISSED · trigger " + trigger.Trim()
           + " → " + realized.Trim() + (string.IsNullOrWhiteSpace(move) ? "" : " (" + move.Trim() + ")") + Pin(pinTime)
           + (stoppedOut ? " · hit the fail line @ " + failPrice.Trim() + " at " + time.Trim()
                         : " · window ended " + time.Trim());

    /// <summary>EXP (window closed).</summary>
    public static string ExpLine(string ticker, string setup, string trigger, string realized,
        string move, string time, string? pinTime = null)
        => "❓ $" + ticker.Trim() + " · " + setup.Trim() + " EXP · trigger " + trigger.Trim()
           + " → " + realized.Trim() + (string.IsNullOrWhiteSpace(move) ? "" : " (" + move.Trim() + ")") + Pin(pinTime)
           + " · target not reached by " + time.Trim();

    /// <summary>
    /// Folds the member's own note onto a print line (em-dash split). A post
    /// with nothing written is untouched.
    /// </summary>
    public static string WithComment(string line, string? comment)
    {
        // A blank or whitespace-only note leaves the line exactly as given, with no trailing dash.
        var c = (comment ?? string.Empty).Trim();
        return c.Length == 0 ? line : line + " — " + c;
    }
}

/// <summary>Points a chat message earns, within a daily cap.</summary>
public static class ChatPointRules
{
    /// <summary>DailyCap.</summary>
    public const int DailyCap = 5;

    /// <summary>PerMessage.</summary>
    public const int PerMessage = 1;

    /// <summary>
    /// How many points a chat print asks the ledger for. A scored setup hit in
    /// the setups room is +<see cref="SetupPost.HitPoints"/>; everything else
    /// asks for <see cref="PerMessage"/>.
    /// </summary>
    public static int Requested(string? room, int points)
        => string.Equals(room?.Trim(), "setups", StringComparison.OrdinalIgnoreCase) && points == SetupPost.HitPoints
            ? SetupPost.HitPoints : PerMessage;

    /// <summary>
    /// What a grant may be given what was already earned today. Negative totals
    /// count as zero; the cap clips the request.
    /// </summary>
    public static int Grant(int alreadyToday, int requested)
    {
        // A negative tally counts as zero, so it cannot raise the allowance above DailyCap.
        var left = DailyCap - Math.Max(0, alreadyToday);
        // With 4 already today and 3 requested, left is 1 and the grant is 1; at 5 or more nothing
        // is granted.
        if (left <= 0 || requested <= 0) return 0;
        return Math.Min(requested, left);
    }
}

/// <summary>
/// A setup recipe sent as text: written and read through the share string so
/// names are cleaned the same way as a share.
/// </summary>
public static class SetupRecipe
{
    /// <summary>Upper bound on a sent payload.</summary>
    public const int PayloadMax = 3000;

    /// <summary>Longest recipe name the app will send.</summary>
    public const int NameMax = 40;

    /// <summary>Fallback name for an unusable sent setup.</summary>
    public const string FallbackName = "Shared setup";

    /// <summary>A recipe as one transit payload, with a safe name.</summary>
    public static string Payload(Market.SetupDefinition setup) => ShareRules.SetupPayload(WithSafeName(setup));

    /// <summary>
    /// The recipe from a payload, or null when the text carries no usable recipe.
    /// The recipe comes back inactive.
    /// </summary>
    public static Market.SetupDefinition? Read(string? payload)
    {
        // Empty, oversized or non-object text is refused before any JSON parsing is attempted.
        var probe = (payload ?? "").Trim();
        if (probe.Length == 0 || probe.Length > PayloadMax || probe[0] != '{') return null;
        try
        {
            // This first parse only recovers the name; ReadSetup then re-reads the same text with
            // the cleaned name so both paths clean it alike.
            var parsed = System.Text.Json.JsonSerializer.Deserialize<Market.SetupDefinition>(probe, ShareRules.Json);
            if (parsed is null) return null;
            var s = ShareRules.ReadSetup(probe, SafeName(parsed.Name));
            // A recipe with no conditions counts as unusable and yields null.
            if (s is null || s.Conditions.Count == 0) return null;
            // A received recipe never arrives active; the member has to switch it on.
            s.Active = false;
            return s;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// The canonical payload for a sent recipe, or null when the text carries
    /// no usable recipe.
    /// </summary>
    public static string? Normalize(string? payload)
    {
        // Round-tripping through Read and Payload gives one canonical text, so equal recipes
        // compare equal as strings.
        var recipe = Read(payload);
        return recipe is null ? null : Payload(recipe);
    }

    /// <summary>
    /// Whether two recipes share every decision field. Name, glyph and colour
    /// are left out.
    /// </summary>
    public static bool SameRules(Market.SetupDefinition a, Market.SetupDefinition b)
        => a.Direction == b.Direction
           && a.Market == b.Market
           && a.Cycle == b.Cycle
           // The cycle minimum only counts for the score cycles (at least, below).
           && ((a.Cycle is not (Market.CycleFilter.MinScore or Market.CycleFilter.MaxScore)) || a.CycleMin == b.CycleMin)
           && a.ExpectedMovePct == b.ExpectedMovePct
           && a.FailurePct == b.FailurePct
           && a.EvaluationPeriod == b.EvaluationPeriod
           && string.Equals(a.StartTime ?? "", b.StartTime ?? "", StringComparison.Ordinal)
           && string.Equals(a.StopTime ?? "", b.StopTime ?? "", StringComparison.Ordinal)
           && a.Conditions.Order(StringComparer.OrdinalIgnoreCase)
               .SequenceEqual(b.Conditions.Order(StringComparer.OrdinalIgnoreCase), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stamps "(from @name)" onto an imported setup's name, trimming a long name
    /// so the marker fits; a blank sender leaves the name untouched.
    /// </summary>
    public static string ImportName(string name, string? from)
    {
        // Both "@bob" and "bob" produce the same marker.
        var who = (from ?? "").Trim().TrimStart('@');
        if (who.Length == 0) return name;
        var marker = " (from @" + who + ")";
        // The name plus marker aims at 60 characters, but at least 8 name characters are always
        // kept, so a long sender can push the total past 60.
        var keep = Math.Max(8, 60 - marker.Length);
        // E.g. marker " (from @bob)" is 12 long, so names over 48 characters are cut to 48 and
        // trimmed.
        return (name.Length > keep ? name[..keep].Trim() : name) + marker;
    }

    /// <summary>A recipe's conditions as readable labels.</summary>
    public static IReadOnlyList<string> ConditionLabels(Market.SetupDefinition s) =>
        Market.SetupConditionIds.Catalog
            .Where(c => s.Conditions.Contains(c.Id, StringComparer.OrdinalIgnoreCase))
            .Select(c => c.Label)
            .ToList();

    /// <summary>
    /// A copy with a safe name, a normalized cycle, a clamped cycle minimum and
    /// inactive.
    /// </summary>
    private static Market.SetupDefinition WithSafeName(Market.SetupDefinition s) => new()
    {
        Name = SafeName(s.Name),
        Glyph = s.Glyph,
        Color = s.Color,
        Conditions = s.Conditions.ToList(),
        Direction = s.Direction,
        ExpectedMovePct = s.ExpectedMovePct,
        FailurePct = s.FailurePct,
        EvaluationPeriod = s.EvaluationPeriod,
        StartTime = s.StartTime,
        StopTime = s.StopTime,
        Market = s.Market,
        Cycle = Market.CycleBoard.Normalize(s.Cycle),
        CycleMin = Math.Clamp(s.CycleMin, 0, 100),
        Active = false,
    };

    /// <summary>SafeName.</summary>
    private static string SafeName(string? name)
    {
        // The name is cut to NameMax after cleaning, then re-trimmed so a cut never leaves
        // trailing space.
        var n = TickerChatRules.Clean(name);
        if (n.Length > NameMax) n = n[..NameMax].Trim();
        // A name that cleans to nothing or would be masked by the chat filter is replaced by
        // FallbackName.
        return n.Length == 0 || ChatFilter.WouldMask(n) ? FallbackName : n;
    }
}
