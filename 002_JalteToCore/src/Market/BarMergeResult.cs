using JalteTo.Core.Files;

namespace JalteTo.Core.Market;

/// <summary>What <see cref="IntradayBarMerge.Merge"/> did: the merged series, slots added and held slots replaced.</summary>
public sealed record BarMergeResult(IReadOnlyList<OhlcBar> Bars, int Added, int Replaced)
{
    /// <summary>Anything to save or redraw.</summary>
    public bool Changed => Added > 0 || Replaced > 0;
}
