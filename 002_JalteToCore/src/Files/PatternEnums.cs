/*
 * Both enums start at None, so an unset field reads None.
 */
namespace JalteTo.Core.Files;

public enum EngulfSide
{
    None,
    Bullish,
    Bearish,
}

public enum PatternPhase
{
    None,
    EngulfDetected,
    SetupWaiting,
    SetupComplete,
}
