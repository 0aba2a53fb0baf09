namespace JalteTo.Core.Market;

/// <summary>
/// A level a run reached: "L1", "L2·n" or "L3", when, at what price and which faces were on
/// (Met) or not (Missed). Reconstructed marks were rebuilt from saved times.
/// </summary>
public sealed class ConvergenceMark
{
    public string Level { get; set; } = "";
    /// <summary>The set that completed an L2 step; null for L1 and L3.</summary>
    public int? Set { get; set; }
    public DateTimeOffset At { get; set; }
    public decimal? Price { get; set; }
    public List<string> Met { get; set; } = new();
    public List<string> Missed { get; set; } = new();
    public bool Reconstructed { get; set; }
}
