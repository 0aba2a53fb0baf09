namespace JalteTo.Core.Files;

/// <summary>
/// The EN · P1 · P2 pills of the engulf pattern: the phase and side, each pill's label and fill
/// (built-in colours; the card palette maps them; P1 is yellow while it waits), and one tip for all three. EngulfAt is the
/// engulf bar the state follows; engulf bars at or before Blocked never re-arm.
/// </summary>
public sealed record PatternPills
{
    public const string Bull = "#77DD77";
    public const string Bear = "#FF6666";
    public const string Weak = "#FFFF00";
    public const string Off = "#D3D3D3";

    public static PatternPills Idle { get; } = new();

    public PatternPhase Phase { get; init; }
    public EngulfSide Side { get; init; }
    public string Tip { get; init; } = "No engulf in the current slice bars.";
    public DateTimeOffset? EngulfAt { get; init; }
    public DateTimeOffset? Blocked { get; init; }

    private string SideFill => Side == EngulfSide.Bullish ? Bull : Bear;
    public string EnLabel => "EN";
    public string P1Label => "P1";
    public string P2Label => "P2";
    public string EnFill => Phase == PatternPhase.None ? Off : SideFill;
    public string P1Fill => Phase is PatternPhase.SetupWaiting or PatternPhase.SetupComplete ? SideFill
        : Phase == PatternPhase.EngulfDetected ? Weak : Off;
    public string P2Fill => Phase == PatternPhase.SetupComplete ? SideFill : Off;
}
