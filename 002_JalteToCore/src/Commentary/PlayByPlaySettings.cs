using System.Text.Json.Serialization;

namespace JalteTo.Core.Commentary;

/// <summary>
/// Play-by-Play: one voice calling the board through the PC's speakers. Saved with the
/// commentary settings; the plan comes from the licence, never from the file.
/// </summary>
public sealed class PlayByPlaySettings
{
    /// <summary>The plan the active licence grants; set when the licence turns Active or Grace.</summary>
    [JsonIgnore] public static PlayPlan Licensed { get; set; } = PlayPlan.Focus;

    /// <summary>Whether the plan preview (<see cref="TestPlan"/>) may stand in for the licence this run.</summary>
    [JsonIgnore] public static bool TestingAllowed { get; set; }

    /// <summary>The licence's plan id to the Play-by-Play plan: "desk" and "floor" add to the base
    /// plan; any other id, or none, gets the base plan.</summary>
    public static PlayPlan FromLicenseId(string? id) => id switch
    {
        "desk" => PlayPlan.Desk,
        "floor" => PlayPlan.Floor,
        _ => PlayPlan.Focus,
    };

    /// <summary>A plan preview; it counts only while <see cref="TestingAllowed"/>, and never above
    /// the licensed plan.</summary>
    public PlayPlan? TestPlan { get; set; }

    /// <summary>The plan in force.</summary>
    [JsonIgnore] public PlayPlan Plan => TestPlan is { } t && TestingAllowed && t <= Licensed ? t : Licensed;

    public bool SetupDone { get; set; }
    public Speaker Voice { get; set; } = Speaker.Riley;
    public bool NaturalVoice { get; set; } = true;
    public PlayCalls Calls { get; set; } = PlayCalls.Setups;
    public Chattiness Chattiness { get; set; } = Chattiness.Normal;
    /// <summary>The tickers called in full; the rest of the board gets HIT / MISS only.</summary>
    public List<string> Followed { get; set; } = new();
    public bool Headlines { get; set; } = true;
    public bool Reactions { get; set; } = true;
    public bool Premarket { get; set; } = true;
    public bool MarketCheck { get; set; }

    public bool Avatar { get; set; } = true;
    /// <summary>"S", "M" or "L".</summary>
    public string AvatarSize { get; set; } = "M";
    /// <summary>"left" or "right".</summary>
    public string AvatarCorner { get; set; } = "right";
    public bool AvatarHideQuiet { get; set; }
    public bool Captions { get; set; } = true;
    public bool PopupCharts { get; set; } = true;
    public bool BoardCharts { get; set; }

    /// <summary>Every trading day between these Eastern times ("H:mm") it stays quiet.</summary>
    public bool QuietHours { get; set; }
    public string QuietFrom { get; set; } = "12:00";
    public string QuietTo { get; set; } = "13:30";
}
