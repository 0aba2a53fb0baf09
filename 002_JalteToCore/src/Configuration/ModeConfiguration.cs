namespace JalteTo.Core.Configuration;

/// <summary>
/// The App's About context names this type through a using alias (<c>MC</c>) and reads no member
/// of it, so it carries none.
/// </summary>
public static class ModeConfiguration
{
}
