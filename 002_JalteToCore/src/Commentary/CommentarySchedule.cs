namespace JalteTo.Core.Commentary;

/// <summary>
/// The show's timetable: the sessions that start themselves on trading days, and what each one
/// does around its start and end. Times are Eastern, "H:mm" 24-hour.
/// </summary>
public sealed class CommentarySchedule
{
    public bool On { get; set; }
    /// <summary>An Eastern date (yyyy-MM-dd) the schedule sits out; null runs every trading day.</summary>
    public string? SkipDay { get; set; }
    /// <summary>Minutes between two sessions below which the second joins the first instead of restarting.</summary>
    public int GapMinutes { get; set; } = 5;
    /// <summary>Minutes before a session's end that the wrap-up starts.</summary>
    public int WrapUpMinutes { get; set; } = 5;
    /// <summary>Minutes the wrap-up recap looks back; 0 measures the whole session.</summary>
    public int RecapMinutes { get; set; }
    public bool ScoreboardCard { get; set; } = true;
    public AnnounceSpacing Spacing { get; set; }
    public bool AnnounceBeforeSignOff { get; set; } = true;
    /// <summary>Announcements a session couldn't place move to the next one.</summary>
    public bool CarryOver { get; set; } = true;
    /// <summary>The sign-off line; empty uses the built-in ones.</summary>
    public string SignOff { get; set; } = "";
    public List<ScheduledSession> Sessions { get; set; } = new();
    /// <summary>Announcement id to (session id to times it plays in that session).</summary>
    public Dictionary<string, Dictionary<string, int>> AnnouncementTargets { get; set; } = new();

    public int Target(string announcementId, string sessionId)
        => AnnouncementTargets.TryGetValue(announcementId, out var t) && t.TryGetValue(sessionId, out var n) ? n : 0;

    public void SetTarget(string announcementId, string sessionId, int times)
    {
        if (!AnnouncementTargets.TryGetValue(announcementId, out var t)) AnnouncementTargets[announcementId] = t = new();
        t[sessionId] = Math.Max(0, times);
    }

    /// <summary>The session's own recap length when it has one, else the schedule's.</summary>
    public int RecapFor(ScheduledSession session) => session.RecapMinutes ?? RecapMinutes;
}

/// <summary>One session of the timetable.</summary>
public sealed class ScheduledSession
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public string Name { get; set; } = "Session";
    public bool Enabled { get; set; } = true;
    /// <summary>Eastern, "H:mm".</summary>
    public string Start { get; set; } = "9:30";
    public string End { get; set; } = "10:30";
    /// <summary>Null uses the schedule's minutes.</summary>
    public int? WrapUpMinutes { get; set; }
    public int? RecapMinutes { get; set; }
    public bool Record { get; set; }
    public bool Stream { get; set; }
    public bool Announcements { get; set; } = true;
    /// <summary>Avatar packs for this session; empty keeps the show's.</summary>
    public string AvatarPackMax { get; set; } = "";
    public string AvatarPackRiley { get; set; } = "";
    /// <summary>Null keeps the show's setting.</summary>
    public Chattiness? Chattiness { get; set; }
    public string IntroMusic { get; set; } = "";
    public string OutroMusic { get; set; } = "";

    /// <summary>The name as shown and said.</summary>
    public string Title => Name.Trim().Length > 0 ? Name.Trim() : "Session";

    public string OutputText => (Record, Stream) switch
    {
        (true, true) => "Record + stream",
        (true, false) => "Record",
        (false, true) => "Stream live",
        _ => "Voice only",
    };
}
