/*
 * Eastern time zone, looked up once; a missing id throws on first use.
 */
namespace JalteTo.Core.Market;

internal static class SessionSlicePlanEastern
{
    public static readonly TimeZoneInfo Zone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
}
