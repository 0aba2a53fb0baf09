/*
 * Carries fetched price bars with the response status and request count; status 429 marks rate
 * limiting, and any 2xx status counts as success.
 */
using JalteTo.Core.Files;

namespace JalteTo.Core.Market;

public readonly record struct BarFetch(IReadOnlyList<OhlcBar> Bars, int Status, int Requests)
{
    public bool RateLimited => Status == 429;
    public bool Ok => Status is >= 200 and < 300;
}

public readonly record struct BarFetchMany(IReadOnlyDictionary<string, IReadOnlyList<OhlcBar>> Bars, int Status, int Requests)
{
    public bool RateLimited => Status == 429;
    public bool Ok => Status is >= 200 and < 300;
}
