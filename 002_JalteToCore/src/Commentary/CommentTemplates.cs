using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalteTo.Core.Commentary;

/// <summary>
/// Two voices, legible and in-world:
///   Max  — the host at the desk, a seasoned day-trader, explains WHY.
///   Riley — the analyst at the screen, prices and levels straight.
/// All dialogue comes from a curated <see cref="PhraseBook"/> (JSON data),
/// tailored to audience level and bank style. Falls back to the hardcoded
/// pools below if the book is empty or unreadable.
/// </summary>
public sealed class CommentTemplates
{
    private readonly System.Random _rng;
    private readonly PhraseMemory _memory = new();
    private string? _lastTicker;
    private System.DateTimeOffset _lastAt = System.DateTimeOffset.MinValue;

    /// <summary>
    /// Anchors all memory/recency math. Lines() sets this to the event's
    /// timestamp (or the current time when the event has none), so a test
    /// harness can drive synthetic clocks.
    /// </summary>
    private System.DateTimeOffset _now = System.DateTimeOffset.Now;

    /// <summary>Time of day, set by the engine before Lines(). Shapes delivery.</summary>
    public DayPhase Phase { get; set; } = DayPhase.Midday;

    /// <summary>
    /// A seed of 0 means an unseeded, time-varying sequence. Any other seed gives a repeatable run,
    /// so 0 cannot be used as a fixed seed.
    /// </summary>
    public CommentTemplates(int seed = 0) =>
        _rng = seed == 0 ? new System.Random() : new System.Random(seed);

    /// <summary>
    /// This exposes the live repeat memory, not a copy, so callers share its state with this
    /// instance.
    /// </summary>
    public PhraseMemory Memory => _memory;

    // ── selection ────────────────────────────────────────────────────────

    /// <summary>
    /// Scored pick over a named bank, draining from the JSON when present.
    /// The inline pools passed here are the no-book fallback only.
    /// </summary>
    private string Pick(string key, params string[] options) =>
        Choose(key, PhraseBook.Current.Options(key, options));

    private string Choose(string key, IReadOnlyList<string> options)
    {
        // An empty option list gives an empty string and records nothing in memory.
        if (options.Count == 0) return "";
        var avoid = PhraseBook.Current.Avoid;

        // Score every option: memory penalty + jitter. Lowest score may include
        // an avoided repeat, but only when there is genuinely nothing else; the
        // penalty + avoid rule means that happens once in a long while, never on
        // back-to-back events.
        var winner = options
            .Select(t => (text: t, score: _memory.Penalty(key, t, _now, avoid) + _rng.NextDouble()))
            .OrderBy(x => x.score)
            .First().text;

        // Only the winner is recorded, so its repeat penalty rises for later picks under this key.
        // Options that were scored but not picked are left unchanged.
        _memory.Use(key, winner, _now);
        return winner;
    }

    /// <summary>Sentence count, without pulling in an NLP dependency.</summary>
    private static int SentenceCount(string t) =>
        Regex.Matches(t, @"[.!?…](\s|$)").Count;

    /// <summary>
    /// Set a stage for the move before the event fires, or react briskly after
    /// one. Additive and analyst-leaning, so it only ever adds context. Losses
    /// keep their place: on a bad day the commentary gets quieter and more
    /// mechanical, and a reassuring intro would fight that.
    /// </summary>
    private static PhraseTone ToneOf(CommentKind k) => k switch
    {
        CommentKind.SetupHit or CommentKind.CubeHit => PhraseTone.Win,
        CommentKind.SetupMiss or CommentKind.CubeMiss => PhraseTone.Loss,
        CommentKind.SetupPin or CommentKind.CubeComplete => PhraseTone.Trigger,
        CommentKind.BuildUp => PhraseTone.Watch,
        CommentKind.Halfway or CommentKind.NearTarget or CommentKind.NearFail or CommentKind.TimeLow => PhraseTone.Tension,
        CommentKind.DayHigh or CommentKind.DayLow or CommentKind.BigMove => PhraseTone.Move,
        CommentKind.CubeStart or CommentKind.CubeLevel or CommentKind.VwapUp or CommentKind.VwapDown or CommentKind.ChipOn => PhraseTone.Info,
        _ => PhraseTone.None,
    };

    private string Decorate(CommentEvent e, string core, bool rileyFollows, CommentarySettings s)
    {
        var tone = ToneOf(e.Kind);

        // A jump from one ticker to another needs a bridge, or every new symbol
        // lands cold and the whole show sounds like separate dispatches. Fires
        // at most once, only on a genuine switch, and is skipped when the call
        // is already leading with lead-in or transition language.
        bool freshSwitch = _lastTicker != null && e.Ticker.Length > 0
            && !string.Equals(_lastTicker, e.Ticker, System.StringComparison.OrdinalIgnoreCase)
            && (_now - _lastAt).TotalSeconds is >= 0 and < 60;

        // The last ticker and its time are recorded before any early return. That way every event
        // with a ticker moves the switch tracking forward, even when it gets no decoration.
        if (e.Ticker.Length > 0) { _lastTicker = e.Ticker; _lastAt = _now; }

        // Lead-ins and tails only apply to templates that open with a token such as "{ticker}".
        // Text that already starts with words is returned unchanged. Neutral kinds and the
        // PhraseLeadIns switch also end here.
        if (!s.PhraseLeadIns || tone == PhraseTone.None || !core.StartsWith('{'))
            return core;

        // This counts sentence ends followed by whitespace or the end of the string. "A. B."
        // counts as 2, and a line with no closing punctuation counts as 0.
        int sentences = SentenceCount(core);

        // A long call is the host's point already; adding a framing phrase on
        // top of it reads as two hosts stacked on each other.
        if (freshSwitch && tone != PhraseTone.Win && tone != PhraseTone.Loss && _rng.Next(2) == 0)
            return Choose("lead:transition", PhraseBook.Current.TransitionsFor()) + " " + core;

        // The new-viewer day opens with its own explainer greeting, and several
        // short lines back to back read as one host stalling. It resumes the
        // normal color once the day is underway.
        if (Phase == DayPhase.Open && s.TimeOfDayStyle)
            return core;
        // The chance of a lead-in is 15% per eligible line for a Pro audience and 30% otherwise.
        // It applies only after the transition and open-phase checks have passed.
        double chance = s.Audience == AudienceLevel.Pro ? 0.15 : 0.3;

        // Lead-ins only go on single-sentence calls, so a longer call keeps its own framing.
        if (sentences <= 1 && _rng.NextDouble() < chance
            && PhraseBook.Current.LeadInsFor(tone) is { Count: > 0 } leads)
        {
            // The bank key includes the tone, such as "lead:Win". That keeps each tone's repeat
            // memory separate from the others.
            string lead = Choose("lead:" + tone, leads);
            // Never stack a framing line on a call that already frames itself.
            if (SentenceCount(lead) == 0 || sentences <= 1)
                return lead + " " + core;
        }

        // Colour belongs to Max. When Riley follows, she already adds it.
        if (!rileyFollows && sentences <= 1 && _rng.NextDouble() < 0.25
            && PhraseBook.Current.TailsFor(tone) is { Count: > 0 } tails)
        {
            // A tail is added only when Riley has no line for this event. The chance is 25%, and
            // only for single-sentence calls.
            return core + " " + Choose("tail:" + tone, tails);
        }

        return core;
    }

    // ── public entry ─────────────────────────────────────────────────────

    /// <summary>Caption prefix: the symbol, or its display name when names are shown.</summary>
    public static string Prefix(CommentEvent e, CommentarySettings s) =>
        (s.ShownNames != ScreenName.Name ? e.Ticker : e.ShownAs ?? e.Ticker) + " · ";

    /// <summary>
    /// Fill a line's {tokens}. Public so Budgeting can fill the short
    /// fallbacks with the same logic.
    /// </summary>
    public static string Fill(string text, CommentEvent e, bool spoken, bool hidePrices)
    {
        // When prices are hidden or the value is null, a price token becomes an empty string. The
        // cleanup near the end of Fill tidies the gap that leaves behind.
        string P(decimal? v) => !hidePrices && v is { } x ? (spoken ? Speak.Price(x) : Speak.ShowPrice(x)) : "";
        // TTS reads "63.63" and "84.08" as "Sixty-Three Point Sixty-Three" and
        // "Point Zero Eight", which is garbage on air. Spoken text gets dollar
        // speech; the on-screen caption keeps the digits, which read fine.
        string move = e.MovePct is { } m
            ? (spoken ? Speak.Pct(m) : Speak.ShowPct(m))
            : "";
        // A null window or elapsed time becomes an empty string, which can leave phrases like
        // "{window} to work" with a gap.
        string window = e.Window is { } w ? Speak.Minutes(w) : "";
        string elapsed = e.Elapsed is { } el ? Speak.Minutes(el) : "";

        // {ticker} is not handled here. It is replaced later, after bare symbols in the filled
        // text have been swapped for the display or spoken name.
        text = text
            .Replace("{price}", P(e.Price))
            .Replace("{entry}", P(e.Entry))
            .Replace("{target}", P(e.Target))
            .Replace("{fail}", P(e.Fail))
            .Replace("{move}", move)
            .Replace("{window}", window)
            .Replace("{elapsed}", elapsed)
            .Replace("{name}", e.Name)
            .Replace("{detail}", e.Detail ?? "");

        // The caption uses the shown name and speech uses the said-as form. Each falls back to the
        // raw ticker.
        string shown = !spoken ? (e.ShownAs ?? e.Ticker) : (e.SaidAs ?? e.Ticker);
        // A caption showing "DJ Cysc spiked to {price}" gives viewers two
        // different names for one stock. Outside the prefix and the ticker set,
        // a bare occurrence of the symbol is swapped too, so the name matches.
        if (e.Ticker is { Length: >= 2 } && shown != e.Ticker && text.Contains(e.Ticker, System.StringComparison.Ordinal))
        {
            // The lookbehind and lookahead keep the symbol from matching inside longer words. An
            // optional leading "$" is taken along, so "$AB" becomes just the name.
            text = System.Text.RegularExpressions.Regex.Replace(text,
                @"(?<![A-Za-z0-9.$])\$?" + System.Text.RegularExpressions.Regex.Escape(e.Ticker) + @"(?![A-Za-z0-9])",
                // $ starts a .NET substitution in a replacement pattern, so it is escaped.
                shown.Replace("$", "$$"));
        }
        // This runs after the regex swap, so a token-inserted name is never rescanned. For
        // example, a shown name that contains the ticker will not be replaced again.
        text = text.Replace("{ticker}", shown);

        // {pct:x} — a bare percentage, for education lines where the number is a
        // definition ("{pct:0.5}% move"). Unlike {move} the caption drops the
        // leading plus sign.
        if (text.Contains("{pct:", System.StringComparison.Ordinal))
        {
            // An unparsable number removes the token completely. The percentage is not affected by
            // hidePrices, unlike {px:}.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\{pct:(-?[0-9.]+)\}", tok =>
                decimal.TryParse(tok.Groups[1].Value, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var p)
                    ? (spoken ? Speak.Pct(p) : Speak.ShowPct(p).TrimStart('+'))
                    : "");
        }

        // {px:x} / {usd:x} — a bare amount, for education lines where the number
        // is a definition ("median U.S. home {px:419000}"). Like {price} it is
        // dropped when prices are hidden.
        if ((text.Contains("{px:", System.StringComparison.Ordinal)
             || text.Contains("{usd:", System.StringComparison.Ordinal)))
        {
            // {px:} is formatted as a price and {usd:} as a dollar amount. Either one becomes
            // empty when prices are hidden or the number fails to parse.
            text = System.Text.RegularExpressions.Regex.Replace(text, @"\{(px|usd):(-?[0-9.]+)\}", tok =>
                !hidePrices && decimal.TryParse(tok.Groups[2].Value, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var p)
                    ? (tok.Groups[1].Value == "px"
                        ? (spoken ? Speak.Price(p) : Speak.ShowPrice(p))
                        : (spoken ? Speak.Dollars(p) : Speak.ShowDollars(p)))
                    : "");
        }

        // With prices off, a sentence whose ONLY number was a price token now
        // reads "…trading above at…". Tighten the seams that produces. Kept to
        // unambiguous cases; a dropped word elsewhere is left alone rather than
        // risking a mangled line.
        if (hidePrices)
        {
            // These replacements run in order. Collapsing double spaces comes after the " at  "
            // fix, so three-space runs from two empty tokens shrink step by step.
            text = text
                .Replace(" at ,", ",")
                .Replace(" at .", ".")
                .Replace(" at  ", " ")
                .Replace("(, )", "")
                .Replace(" ,", ",")
                .Replace("  ", " ")
                .Replace(", .", ".")
                .Replace(",.", ".");
        }

        // The trim removes any edge whitespace left behind by empty tokens at the start or end.
        return text.Trim();
    }

    /// <summary>Max's line, then (often, and always for big moments) Riley's.</summary>
    public List<CommentLine> Lines(CommentEvent e, CommentarySettings s)
    {
        bool hide = s.NoNumbers;
        var list = new List<CommentLine>();
        // An event with a default timestamp falls back to the wall clock. Every pick made for this
        // event scores repeats against the same instant.
        _now = e.At == default ? System.DateTimeOffset.Now : e.At;

        // Riley's color line, when it exists, is the follow-on; Max's event
        // line then gets no colour tail of its own.
        string? maxLine = MaxLine(e);
        // The color line is built before Max's line is decorated, because whether Riley follows
        // decides if Max's line may get a tail.
        string? colorLine = ColorLine(e, s);

        // If Max has no line, Riley's line can still appear on its own.
        if (maxLine != null)
            Add(Speaker.Max, Decorate(e, maxLine, colorLine != null, s));

        if (colorLine != null)
            Add(Speaker.Riley, colorLine);

        // Each line is filled twice from the same template: once for the caption with the prefix,
        // and once for speech through the pronunciation map. Both copies share the picks already
        // made.
        void Add(Speaker who, string template) => list.Add(new CommentLine(
            who,
            Prefix(e, s) + Fill(template, e, spoken: false, hide),
            Pronounce.Spoken(Fill(template, e, spoken: true, hide), s.Pronunciations),
            e));
        return list;
    }

    // ── Max  #(the host at the desk — explains WHY)# ─────────────────────

    private string? MaxLine(CommentEvent e)
    {
        switch (e.Kind)
        {
            case CommentKind.BuildUp:
                // {detail} names the specific missing chip(s).
                return Pick("bu",
                    "Eyes on {ticker}. {name} is one condition away; it just needs {detail}.",
                    "{ticker} is lining up for {name}. Waiting on {detail}.",
                    "Heads up on {ticker}: {name} is close. {detail} would set it off.");

            case CommentKind.SetupPin:
                return Pick("pin",
                    "There it is, {name} on {ticker} at {price}. Looking for {move}, {window} on the clock.",
                    "{name} fires on {ticker} at {price}. Target {target}, fail at {fail}.",
                    "And {ticker} trips {name} at {price}. {window} to work.");

            case CommentKind.Halfway:
                return Pick("half",
                    "Halfway there on {ticker}, {elapsed} in.",
                    "{ticker} is halfway to target already.",
                    "Good start on {ticker}: half the move done.");

            case CommentKind.NearTarget:
                return Pick("near",
                    "{ticker} is right at the doorstep. Just short of {target}. Come on…",
                    "Stalling a few cents short on {ticker}.",
                    "So close on {ticker}. {target} is right there.");

            case CommentKind.NearFail:
                return Pick("nf",
                    "Getting tight on {ticker}. Fail level is {fail}.",
                    "{ticker} is leaning toward the fail level now.",
                    "Pressure on {ticker}; {fail} is the line in the sand.");

            case CommentKind.TimeLow:
                return Pick("tl",
                    "Clock's running down on {ticker}'s {name}.",
                    "Not much time left for {name} on {ticker}.",
                    "{ticker} needs to move soon; the window's almost up.");

            case CommentKind.SetupHit:
                return Pick("hit",
                    "And that's the hit! {ticker} tags {target}, {move} in {elapsed}.",
                    "Target! {name} on {ticker} pays, {move}.",
                    "There's the hit on {ticker}. {move} in {elapsed}.");

            case CommentKind.SetupMiss:
                return Pick("miss",
                    "That one didn't work. {ticker} lost {fail}.",
                    "Miss on {ticker}. {name} gave up the fail level.",
                    "{ticker} breaks {fail}. {name} is a miss; that happens.");

            // A MovePct of null or exactly zero falls through to the neutral "exp" bank.
            case CommentKind.SetupExp:
                // The signed move decides whether it expired drifting the right
                // way, the wrong way, or flat.
                if (e.MovePct is { } up && up > 0)
                    return Pick("expu",
                        "Time's up on {ticker}. {name} finishes {move} the right way, just short of the target.",
                        "{name} on {ticker} runs out of time, but it went the right way: {move}.",
                        "Out of time on {ticker}. {name} was right on direction, {move}, not enough for the target.");
                if (e.MovePct is { } dn && dn < 0)
                    return Pick("expd",
                        "Time's up on {ticker}. {name} drifts the wrong way, {move}, without hitting the fail level.",
                        "{name} on {ticker} expires against us, {move}.",
                        "Out of time on {ticker}; {name} never got going and ends {move}.");
                return Pick("exp",
                    "Time's up on {ticker}. {name} finishes {move}.",
                    "{name} on {ticker} runs out of time, {move}.",
                    "No decision on {ticker}; {name} expires.");

            case CommentKind.CubeStart:
                return Pick("cs",
                    "{ticker} starts building {name}. Level one is in.",
                    "{name} is waking up on {ticker}.",
                    "First piece of {name} in place on {ticker}.");

            case CommentKind.CubeLevel:
                return Pick("cl",
                    "{ticker} climbs to {detail} on {name}.",
                    "{name} on {ticker} is at {detail} now.",
                    "Another level for {name} on {ticker}: {detail}.");

            case CommentKind.CubeComplete:
                return Pick("cc",
                    "{name} completes on {ticker} at {price}! Target {target}.",
                    "All levels in: {name} on {ticker} is live at {price}.",
                    "{ticker} completes {name}. Now we see if it pays.");

            case CommentKind.CubeHit:
                return Pick("ch", "{name} pays on {ticker}! {move}.", "Target hit for {name} on {ticker}, {move}.", "That's a hit for the cube on {ticker}.");
            case CommentKind.CubeMiss:
                return Pick("cm", "{name} misses on {ticker}. Lost {fail}.", "No luck for {name} on {ticker}; it's a miss.", "{ticker} breaks the fail level. {name} is a miss.");
            case CommentKind.CubeExp:
                return Pick("ce", "{name} on {ticker} runs out of time, {move}.", "Time's up for {name} on {ticker}.", "{name} expires on {ticker}.");
            case CommentKind.CubeReset:
                return Pick("cr", "{name} resets on {ticker}. Back to the start.", "{ticker} loses the thread on {name}; it starts over.", "{name} times out before completing on {ticker}.");

            case CommentKind.VwapUp:
                return Pick("vu", "{ticker} pushes back above VWAP at {price}.", "Back over VWAP for {ticker}.", "{ticker} reclaims VWAP.");
            case CommentKind.VwapDown:
                return Pick("vd", "{ticker} slips under VWAP at {price}.", "{ticker} loses VWAP.", "Below VWAP now on {ticker}.");

            case CommentKind.DayHigh:
                return Pick("dh", "New high of the day on {ticker}, {price}.", "{ticker} breaks to a fresh day high.", "{ticker} is making new highs, {price}.");
            case CommentKind.DayLow:
                return Pick("dl", "New low of the day on {ticker}, {price}.", "{ticker} breaks to a fresh day low.", "{ticker} is making new lows, {price}.");

            case CommentKind.BigMove:
                return Pick("bm",
                    "Fast move on {ticker}: {move} in {window}.",
                    "{ticker} just moved {move} in {window}.",
                    "Big swing on {ticker}, {move} in a hurry.");

            case CommentKind.ChipOn:
                return Pick("chip", "{name} lights up on {ticker}.", "{ticker} just flashed {name}.", "There's {name} on {ticker}.");

            case CommentKind.Busy:
                // This is not picked from a bank, so it skips repeat memory. It lists every merged
                // event's short form, for example "Busy minute on X: a new day high, under VWAP."
                return "Busy minute on {ticker}: " +
                       string.Join(", ", e.Merged.Select(ch => Short(ch))) + ".";

            case CommentKind.Recap:
                return Pick("rc", "Checking in on {ticker}: {detail}.", "Quiet stretch on {ticker}. {detail}.", "{ticker} update: {detail}.");

            case CommentKind.Trap:
                // Direction decides whose trap it was. An upward pop that failed
                // is a bull trap; a downward poke that failed is the mirror.
                // Past tense, because the bar that fired this is already closed.
                if (e.Up)
                    return Pick("trapu",
                        "{ticker} broke under {detail} and snapped right back above it. Shorts are offside.",
                        "Failed breakdown on {ticker}: lost {detail}, then took it right back.",
                        "{ticker} couldn't stay under {detail}. Back above on heavy volume.");
                return Pick("trapd",
                    "{ticker} broke above {detail} and couldn't hold it. Back under on heavy volume.",
                    "Failed breakout on {ticker}: through {detail}, then right back below.",
                    "{ticker} lost {detail} again right after breaking it. That's a bull trap.");

            case CommentKind.StopRun:
                if (e.Up)
                    return Pick("sru",
                        "{ticker} dipped under {detail}, took the stops and got bought right back.",
                        "Quick flush below {detail} on {ticker}, and it's reclaimed. That's a stop run.",
                        "{ticker} washed out under {detail} and bounced straight back.");
                return Pick("srd",
                    "{ticker} spiked over {detail}, ran the stops and faded right back.",
                    "Quick pop above {detail} on {ticker}, then straight back down. Stops got run.",
                    "{ticker} poked over {detail} and got slapped back.");

            case CommentKind.Absorption:
                if (e.Up)
                    return Pick("abu",
                        "Heavy volume on {ticker} near {detail}, and price isn't budging. Someone's absorbing the selling.",
                        "{ticker} is trading big size down here and not going lower.",
                        "Lots of shares changing hands on {ticker} near {detail}, and it's holding.");
                return Pick("abd",
                    "Heavy volume on {ticker} near {detail}, and it can't push higher. Someone's leaning on it.",
                    "{ticker} is trading big size up here and going nowhere.",
                    "Lots of buying on {ticker} near {detail}, but no progress.");

            case CommentKind.News:
                // {detail} is the headline itself, already sanitized.
                return Pick("news",
                    "News on {ticker}: {detail}",
                    "Headline just crossed on {ticker}: {detail}",
                    "Fresh headline for {ticker}: {detail}");

            case CommentKind.NewsReaction:
                // {detail} is lowercased move descriptor ("climbing", "fading",
                // "barely moving"). A near-zero move reads as ignored news, which
                // is itself the useful signal.
                if (e.MovePct is { } nm && Math.Abs(nm) < 0.15m)
                    return Pick("nrf",
                        "Since that headline, {ticker}'s barely moved.",
                        "{ticker} is shrugging off that headline so far.",
                        "Not much reaction on {ticker} to that news yet.");
                return Pick("nr",
                    "Since that headline, {ticker}'s {detail} {move}.",
                    "Reaction check on {ticker}: {detail} {move} since the news.",
                    "{ticker} is {detail} {move} since that headline.");

            case CommentKind.Premarket:
                // Before the bell: the price being shown is a premarket extreme,
                // because that is the only price there is.
                if (e.Up)
                    return Pick("pmu",
                        "{ticker} is up {move} premarket. Watch the premarket high at {price} when the bell rings.",
                        "Premarket mover: {ticker}, up {move}. The level for the open is the premarket high at {price}.",
                        "{ticker} is bid up {move} before the open; premarket high at {price}.");
                return Pick("pmd",
                    "{ticker} is down {move} premarket. Watch the premarket low at {price} when the bell rings.",
                    "Premarket mover: {ticker}, down {move}. The level for the open is the premarket low at {price}.",
                    "{ticker} is offered down {move} before the open; premarket low at {price}.");

            case CommentKind.Futures:
                // {detail} is the composed index line.
                return Pick("fut",
                    "Futures check, {name}: {detail}.",
                    "Here's futures, {name}: {detail}.",
                    "On futures, {name}: {detail}.");

            case CommentKind.Gap:
                // {detail} is the previous close, or empty when it isn't known,
                // and the sentence is written to read cleanly either way.
                if (e.Up)
                    return Pick("gapu",
                        "{ticker} opens with a gap up of {move}{detail}.",
                        "Gap up on {ticker} at the open, {move}{detail}.",
                        "{ticker} gaps up {move} at the bell{detail}.");
                return Pick("gapd",
                    "{ticker} opens with a gap down of {move}{detail}.",
                    "Gap down on {ticker} at the open, {move}{detail}.",
                    "{ticker} gaps down {move} at the bell{detail}.");

            case CommentKind.Replay:
                // A recap of a play that already paid, narrated later.
                return Pick("replay",
                    "Replay: {name} on {ticker} hit for {move}, {detail}.",
                    "Here's the {name} hit on {ticker} again, {move}, {detail}.",
                    "In case you missed it: {ticker}'s {name} paid {move}, {detail}.");

            case CommentKind.Buzz:
                return Pick("buzz",
                    "Chatter's picking up on {ticker}. {detail}.",
                    "{ticker} is getting talked about. {detail}.",
                    "Social buzz on {ticker}: {detail}.");

            default:
                return null;   // no Max line; Riley may still color it
        }
    }

    /// <summary>Compact form of an event, for the Busy roll-up.</summary>
    private static string Short(CommentEvent e) => e switch
    {
        { Kind: CommentKind.VwapUp } => "back above VWAP",
        { Kind: CommentKind.VwapDown } => "under VWAP",
        { Kind: CommentKind.DayHigh } => "a new day high",
        { Kind: CommentKind.DayLow } => "a new day low",
        { Kind: CommentKind.BigMove } => "a fast move",
        { Kind: CommentKind.ChipOn } => e.Name.ToLowerInvariant() + " on",
        _ => Market.EnumNames.Name(e.Kind),
    };

    /// <summary>
    /// Riley's follow-on: color, backdrop, neighbour thinking — or explanation
    /// when the viewer is new or asked/audience is Newbie.
    /// Returns null when she has nothing worth adding.
    /// </summary>
    private string? ColorLine(CommentEvent e, CommentarySettings s)
    {
        // Only the first two context items are used, so long lists never crowd the line.
        string? ctx = e.Context.Count > 0 ? string.Join(", ", e.Context.Take(2)) : null;
        // Day-running count for this name + setup. Spoken at most occasionally so
        // it adds a sense of momentum without turning into a stat scoreboard.
        string? ordinal = s.Callbacks && e.TodayFired > 0
            ? (e.Kind == CommentKind.SetupHit && e.TodayHits > 0
                ? "That's " + Ordinal(e.TodayHits + 1) + " win for {name} on {ticker} today."
                : "{name} has fired " + e.TodayFired + (e.TodayFired == 1 ? " time" : " times")
                  + " on {ticker} today, " + e.TodayHits + " hit.")
            : null;

        switch (e.Kind)
        {
            case CommentKind.SetupPin:
            case CommentKind.CubeComplete:
                // Prefer the specific because-it-fired so viewers learn the
                // exact mechanics ("the RVOL traffic light is green, the
                // price is above VWAP, 9 and 20 EMA are stacked higher").
                // Generic context is the fallback when the setup has no
                // conditions grid or when a little variety is warranted.
                if (s.PlainEnglish)
                {
                    // A Pro audience gets the glossary's Pro form. A null result means there is no
                    // conditions grid, and the generic context line is used instead.
                    string? why = IndicatorGlossary.Plain(e.Conditions, 3, s.Audience == AudienceLevel.Pro);
                    // When both an explanation and context exist, each is chosen half the time.
                    if (why != null && (ctx == null || _rng.Next(2) == 0))
                        return Pick("cwhy",
                            "What lined up: " + why + ".",
                            "Here's why it fired: " + why + ".",
                            "The checklist: " + why + ".",
                            "It got there with " + why + ".",
                            "Under the hood: " + why + ".");
                }
                if (ctx == null) return null;
                return Pick("cpin",
                    "And it's firing with " + ctx + ". Good company.",
                    "Context helps: " + ctx + ".",
                    "Note the backdrop: " + ctx + ".",
                    "Timing looks decent, with " + ctx + ".",
                    "I like the setting here: " + ctx + ".",
                    "Worth knowing, it's got " + ctx + " going for it.",
                    "Not firing in a vacuum either. " + Cap(ctx) + ".",
                    "Keep in mind, " + ctx + ".",
                    "The bigger picture: " + ctx + ".",
                    "That's with " + ctx + ", by the way.",
                    "Some support behind it. " + Cap(ctx) + ".",
                    "Here's what's around it: " + ctx + ".");
            case CommentKind.SetupHit:
            case CommentKind.CubeHit:
                // A callback is worth a specific line (the day's count is the
                // teaching). Without one, the generic context line runs.
                if (ordinal != null) return ordinal;
                if (ctx == null) return null;
                return Pick("chit",
                    "Did it with " + ctx + " behind it.",
                    "Clean one. " + Cap(ctx) + " helped.",
                    "No surprise, really, with " + ctx + ".",
                    "That's what " + ctx + " can do.",
                    "Textbook. And " + ctx + " didn't hurt.",
                    "Got there. " + Cap(ctx) + " gave it a push.",
                    "Nicely done, with " + ctx + " in its corner.",
                    "The backdrop played its part: " + ctx + ".");
            case CommentKind.SetupMiss:
            case CommentKind.CubeMiss:
                return Pick("cmiss",
                    "Part of the game. The fail level did its job.",
                    "Small loss, plan respected. On to the next.",
                    "That's why the fail level is there.",
                    "Not every one works. The exit was planned.",
                    "It happens. Cut it, move on.",
                    "Fail level held the line. That's the discipline part.",
                    "Didn't have it today. Next one.",
                    "You take those. Small and on plan.");
            case CommentKind.NearTarget:
                if (ctx == null) return null;
                return Pick("cnear",
                    "This is where it usually pauses. " + Cap(ctx) + ".",
                    "Last stretch is the hard part. " + Cap(ctx) + ".",
                    "Almost there, and " + ctx + ".",
                    "Watch for a stall right here. " + Cap(ctx) + ".",
                    "So close. " + Cap(ctx) + " should help.");
            case CommentKind.BuildUp:
                if (ctx == null) return null;
                return Pick("cbuild",
                    "Worth watching: " + ctx + ".",
                    "Keep an eye on this one. " + Cap(ctx) + ".",
                    "It's lining up, with " + ctx + ".",
                    "Something's brewing. " + Cap(ctx) + ".",
                    "Could be the next one. " + Cap(ctx) + ".");
            case CommentKind.Trap:
                // With big-player talk on, the crowd-psychology lines are still chosen two times
                // in three. The remaining third gets the size-based read.
                if (!s.BigPlayerTalk || _rng.Next(3) != 0)
                {
                    if (!e.Up)
                        return Pick("ctrapd",
                            "Breakout buyers up there are trapped. Watch if they bail on the next push.",
                            "That's where late longs get stuck. Pressure if it can't get back over.",
                            "Chasers bought the break. Now they're underwater.");
                    return Pick("ctrapu",
                        "Anyone who shorted the break is offside now. That can fuel a squeeze back up.",
                        "Late shorts are stuck under there. Watch if they cover.",
                        "That's where breakdown sellers get caught.");
                }
                if (!e.Up)
                    return Pick("ctrapdb",
                        "Size like that usually isn't retail. Somebody was happy to sell into the breakout.",
                        "Could be a fund working a big order up there. We can't see who, just the footprint.");
                return Pick("ctrapub",
                    "Looks like a bigger player stepped in under that level. We can't see who, just the footprint.",
                    "That's size, not retail. Somebody wanted shares down there.");
            case CommentKind.StopRun:
                if (!s.BigPlayerTalk || _rng.Next(3) != 0)
                {
                    if (!e.Up)
                        return Pick("csrd",
                            "Stops above the high got taken, then nothing. Buyers who chased are stuck.",
                            "Ran the stops and gave it all back. Not a real breakout.");
                    return Pick("csru",
                        "Classic shakeout. Stops sit under obvious lows, and they got taken.",
                        "Weak hands out, price back in. The level held where it counted.",
                        "That's a wash. Anyone who sold the low is offside.");
                }
                if (!e.Up)
                    return Pick("csrdb",
                        "Looks like size selling into the stops above. We can't see who, just the footprint.",
                        "That's the kind of move a bigger seller uses to fill an order.");
                return Pick("csrub",
                    "That kind of size usually isn't retail. Looks like big-player style buying under the lows.",
                    "Classic shakeout. Somebody with size went and got those stops.");
            case CommentKind.Absorption:
                // Absorption switches to the size-based read more often than traps or stop runs:
                // half the time instead of one third.
                if (!s.BigPlayerTalk || _rng.Next(2) != 0)
                {
                    if (!e.Up)
                        return Pick("cabd",
                            "Lots of buying and no progress. Someone's supplying every share up here.",
                            "Buyers are trying and the price won't go. That's a wall.");
                    return Pick("cabu",
                        "When volume's that big and price won't drop, buyers are taking everything offered.",
                        "Sellers are hitting it and nothing breaks. Worth watching.");
                }
                if (!e.Up)
                    return Pick("cabdb",
                        "Could be a bigger seller working an order. We can't see who, just the footprint.",
                        "That's what distribution can look like. Size on the offer.");
                return Pick("cabub",
                    "That's what accumulation can look like. We can't see who, but it's size.",
                    "Could be a fund building a position. Only the footprint shows, not the name.");
            case CommentKind.News:
                // {name} is the catalyst tag ("Earnings", "FDA"), when we have one.
                // Riley's job here is the neutral framing: a headline is a
                // catalyst, not a direction, so she points at the reaction rather
                // than guessing it. Without a real tag the generic pool is used.
                if (!string.IsNullOrWhiteSpace(e.Name) && e.Name != "News")
                    return Pick("cnews",
                        "That's " + Article(e.Name) + " " + e.Name.ToLowerInvariant() + " headline. Let's see how the price takes it.",
                        "Worth watching how it trades off that.",
                        "Headlines like that can move it either way. Watch the reaction.");
                return Pick("cnews0",
                    "Let's see how it trades off that.",
                    "Watch the reaction, not the headline.");
            case CommentKind.NewsReaction:
                // A missing move or one smaller than ±0.5% gives no follow-up from Riley.
                if (e.MovePct is not { } mp || Math.Abs(mp) < 0.5m) return null;
                return e.Up
                    ? Pick("cnru", "The market likes it.", "Buyers are taking that one well.")
                    : Pick("cnrd", "Not the reaction bulls wanted.", "Sellers aren't waiting around.");
            case CommentKind.Explainer:
                // A viewer needs a glossary term. Prefix it with a light lead-in
                // so it opens like a host answering a question, not a printout.
                if (!string.IsNullOrWhiteSpace(e.Detail) && s.Audience != AudienceLevel.Pro)
                {
                    // For a Pro audience, or when there is no detail, the lead-in is skipped and
                    // the detail is returned as it is, which may be null.
                    return Pick("cxlead",
                               "Let's pause on a term for a second.",
                               "Teaching moment for newer viewers.",
                               "Worth explaining this one.",
                               "Let me break that down.",
                               "Good spot for a quick definition.",
                               "Since that came up, a quick explainer.",
                               "For anyone just joining us, a quick definition.",
                               "Let me put that in plain English.")
                           + " " + e.Detail;
                }
                return e.Detail;
            case CommentKind.Premarket:
                return !string.IsNullOrWhiteSpace(e.Detail)
                    ? Pick("cpm", "That's going by the {detail}. Thin volume, so the open decides.",
                                  "Keep in mind, that's the {detail}; premarket volume is thin.")
                    : Pick("cpm0", "Premarket volume is thin, so the open will tell us more.",
                                   "Early prints, so let's see if it holds at the bell.");
            case CommentKind.Gap:
                return Pick("cgap", "Now we see if the gap holds.",
                                    "Gaps like that often get tested in the first half hour.",
                                    "Watch whether it fills back toward yesterday's close.");
            case CommentKind.Futures:
                // The dated line already carries the movement, and a second line
                // would only repeat the same numbers. Futures get one line.
                return null;
            case CommentKind.Replay:
                // The dated Max line already names the setup and the move, and
                // a one-word win tail read like a second host chiming in on a
                // line that wanted to be left alone. Replays get one voice.
                return null;
            case CommentKind.CycleNote:
                // {name} tells whether the daily cycle was aligned with the play
                // or against it; {detail} is the rating.
                if (e.Name == "aligned")
                    return Pick("cycu", "And the cycle backed it: rating {detail}.",
                                        "Cycle rating {detail}. The daily picture was on its side.",
                                        "Worth noting, the daily cycle is {detail}. It had the wind behind it.");
                if (e.Name == "against")
                    return Pick("cycd", "That one worked against the cycle: rating {detail}. Lower odds, still paid.",
                                        "Interesting, the daily cycle was {detail}. It hit anyway.",
                                        "Against the grain there: cycle rating {detail}.");
                return Pick("cycn", "Cycle rating on the daily: {detail}.",
                                    "For the bigger picture, the cycle reads {detail}.");

            case CommentKind.Buzz:
                // Buzz can be about anything, not just this one name, so the
                // generic context line misses it. Silence is the safe answer.
                return null;
            case CommentKind.Recap:
                return null;

            default:
                // Generic colour: any firing with context. Riley's whole job.
                if (!s.ColorEveryEvent || ctx == null || e.Priority < 45) return null;
                return Pick("cany",
                    "For context: " + ctx + ".",
                    "Backdrop check: " + ctx + ".",
                    "Meanwhile, " + ctx + ".",
                    "Big picture, " + ctx + ".",
                    "Also worth noting, " + ctx + ".",
                    "Around it: " + ctx + ".");
        }
    }

    // ── small grammar helpers ────────────────────────────────────────────

    private static string Cap(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    /// <summary>
    /// This is a letter check only: "an" before any vowel letter, so words like "FDA" get "a".
    /// </summary>
    private static string Article(string word) => word.Length > 0 && "AEIOUaeiou".Contains(word[0]) ? "an" : "a";
    /// <summary>Win number N, in plain words (1=first, 2=second, 3=third).</summary>
    private static string Ordinal(int n) => n switch { 1 => "the first", 2 => "the second", 3 => "the third", _ => "win number " + n + ", the latest" };
}
