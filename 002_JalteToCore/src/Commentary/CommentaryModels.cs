namespace JalteTo.Core.Commentary;

/// <summary>
/// One condition Max announces. <see cref="Rec"/> is how long the setup had already run;
/// <see langword="null"/> means there was nothing to measure. Optional fields are null too.
/// </summary>
public sealed record CommentEvent
{
    public CommentKind Kind { get; init; }
    public string Ticker { get; init; } = "";
    public DateTimeOffset At { get; init; }
    /// <summary>
    /// Null means there was nothing to measure, which is not the same as a zero duration.
    /// </summary>
    public TimeSpan? Rec { get; init; }

    // Flux data (absent on a blind/standalone tape)
    public string Name { get; init; } = "";
    /// <summary>
    /// This has no initializer, unlike the other strings, so it stays null unless it is set at
    /// creation.
    /// </summary>
    public string Glyph { get; init; }
    public string ArcId { get; init; } = "";
    /// <summary>
    /// Defaults to true, so an event built without direction data reads as upward.
    /// </summary>
    public bool Up { get; init; } = true;
    public decimal? Price { get; init; }
    public decimal? Entry { get; init; }
    public decimal? Target { get; init; }
    public decimal? Fail { get; init; }
    public decimal? MovePct { get; init; }
    public TimeSpan? Window { get; init; }
    public TimeSpan? Elapsed { get; init; }
    public string? Detail { get; init; }
    /// <summary>
    /// This is a plain count with no nullable form, so zero covers both "none today" and "no data".
    /// </summary>
    public int TodayFired { get; init; }
    public int TodayHits { get; init; }

    /// <summary>
    /// Extra context fragments Max can speak together with this announcement.
    /// </summary>
    public IReadOnlyList<string> Context { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Conditions Max names alongside the announcement. Empty list means nothing notable
    /// was active, and Max simply announces.
    /// </summary>
    public IReadOnlyList<string> Conditions { get; init; } = Array.Empty<string>();

    /// <summary>
    /// When non-null, the line used a distinctive fragment INSTEAD of the canonical
    /// <see cref="Name"/>; <see cref="ShownAs"/> is the fragment as the display shows it.
    /// </summary>
    public string? SaidAs { get; init; }
    /// <summary>
    /// This is meaningful only when SaidAs is non-null and should be set together with it.
    /// </summary>
    public string? ShownAs { get; init; }

    /// <summary>
    /// Same-ticker announcements merged into this one, oldest first. Empty normally.
    /// </summary>
    public IReadOnlyList<CommentEvent> Merged { get; init; } = Array.Empty<CommentEvent>();

    /// <summary>
    /// Computed on every read from Kind through CommentRules, so it always matches Kind and is
    /// never stored.
    /// </summary>
    public int Priority => CommentRules.Priority(Kind);
}

/// <summary>
/// One spoken act: the participant who voices it, the line as it appears on screen,
/// and the script actually spoken, with the event it was produced from.
/// </summary>
public sealed record CommentLine(Speaker Speaker, string Display, string Spoken, CommentEvent Event);

/// <summary>Per-ticker commentary settings.</summary>
public sealed class CommentaryTicker
{
    public string Ticker { get; set; } = "";
    public string Name { get; set; } = "";

    public bool CubeReset { get; set; }
    public bool Vwap { get; set; } = true;
    public bool DayHighLow { get; set; } = true;
    public bool BigMove { get; set; } = true;
    /// <summary>
    /// Together with BigMoveMinutes, the default means a 0.5 move within 5 minutes, in whatever
    /// unit the detector applies to the percentage.
    /// </summary>
    public decimal BigMovePct { get; set; } = 0.5m;
    public int BigMoveMinutes { get; set; } = 5;

    public List<string> Chips { get; set; } = new();

    /// <summary>
    /// Which announcements this ticker makes. Defaults on.
    /// </summary>
    public bool Pin { get; set; } = true;
    public bool Hit { get; set; } = true;

    public bool Exp { get; set; } = true;
    public bool Miss { get; set; } = true;
    public bool Milestones { get; set; } = true;

    public bool BuildUp { get; set; } = true;

    public bool CubeLevels { get; set; } = true;

    public bool CubeComplete { get; set; } = true;

    /// <summary>
    /// Whole seconds, with a default of 30.
    /// </summary>
    public int GapSeconds { get; set; } = 30;
}

/// <summary>Per-voice tuning, kept separate from the ticker model.</summary>
public sealed class CommentaryVoice
{
    public string Name { get; set; } = "Max";

    /// <summary>
    /// The pack voice's shown name, carried on the voice so a pack voice can be resolved
    /// back to its descriptor. Empty for unnamed stock voices.
    /// </summary>
    public string ShownName { get; set; } = "";
    public SpeechEngine Engine { get; set; } = SpeechEngine.Windows;

    public string Voice { get; set; } = "";
    public string PiperExe { get; set; } = "";
    public string PiperModel { get; set; } = "";
    /// <summary>
    /// This is a loopback address, so the default expects the speech server on the same machine.
    /// </summary>
    public string ServerUrl { get; set; } = "http://127.0.0.1:8880";
    public string ServerModel { get; set; } = "kokoro";
    public double Speed { get; set; } = 1.0;
    public string Style { get; set; } = "Lively";

    public EmotionMode Emotion { get; set; }
    public string FallbackVoice { get; set; } = "";

    /// <summary>A voice stored as Windows with this set speaks through Piper.</summary>
    public bool Piper { get; set; }
    /// <summary>The gain the voice is played at, 1 = as made.</summary>
    public double Volume { get; set; } = 1.0;

    /// <summary>The voice card's delivery and look, as the Voices tab edits them.</summary>
    public string Rate { get; set; } = "";
    public string Pitch { get; set; } = "";
    public string Pace { get; set; } = "";
    public string Energy { get; set; } = "";
    public string Ear { get; set; } = "";
    public string Mouth { get; set; } = "";

    /// <summary>Which presenters the colour bar follows: <see cref="FocusAll"/>, <see cref="FocusBoth"/>,
    /// <see cref="FocusNone"/>, or this presenter alone, with <see cref="Companion"/> naming it.</summary>
    public string Focus { get; set; } = FocusAll;
    public string Companion { get; set; } = "";
    public const string FocusAll = "all";
    public const string FocusBoth = "both";
    public const string FocusNone = "none";

    /// <summary>
    /// This role under a different emotion — same everything else. A CLONE, never a
    /// mutation of the original.
    /// </summary>
    public CommentaryVoice WithEmotion(EmotionMode mode)
    {
        // This is a shallow copy. The strings are immutable, so changing Emotion on the clone
        // leaves the original untouched.
        CommentaryVoice c = (CommentaryVoice)MemberwiseClone();
        c.Emotion = mode;
        return c;
    }
}

/// <summary>An avatar pack member's own voice settings.</summary>
public sealed class AvatarPackVoice
{
    public string ShownName { get; set; } = "";
    public CommentaryVoice Voice { get; set; } = new();

    public bool OwnVoice { get; set; }
}
