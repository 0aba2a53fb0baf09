/*
 * Holds init-only account, quote feed and per-provider token and key strings, all fixed at
 * construction.
 */
namespace JalteTo.Core.Historical;

public sealed class WeeklyBuildOptions
{
    public string AccountEmail { get; init; }
    public string QuoteFeed { get; init; }
    public string TradierToken { get; init; }
    public string AlpacaApiKey { get; init; }
    public string AlpacaSecretKey { get; init; }
    public string TiingoToken { get; init; }
}
