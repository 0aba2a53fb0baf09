/*
 * A const version string, copied into any assembly using it at build time.
 */
namespace JalteTo.Core.License;

public static class DisclaimerInfo
{
    public const string Version = "2026-10-02b";
}
