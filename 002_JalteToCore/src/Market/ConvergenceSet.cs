using System.Text.Json.Serialization;

namespace JalteTo.Core.Market;

/// <summary>
/// One L2 set of a cube: up to four faces (FRONT, RIGHT, BACK, LEFT), each naming an
/// indicator, of which <see cref="Required"/> must be on together (or over the step, when
/// the cube accumulates).
/// </summary>
public sealed class ConvergenceSet
{
    /// <summary>The four sides in display order.</summary>
    public static readonly IReadOnlyList<string> Sides = ["FRONT", "RIGHT", "BACK", "LEFT"];

    public int Required { get; set; } = 1;
    /// <summary>Side → indicator id.</summary>
    public Dictionary<string, string> Faces { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The sides that carry an indicator, in side order.</summary>
    [JsonIgnore]
    public IReadOnlyList<string> Filled => Sides.Where(side => Face(side).Length > 0).ToList();

    /// <summary>The indicator on a side; "" for an empty side.</summary>
    public string Face(string side) =>
        Faces.FirstOrDefault(p => string.Equals(p.Key, side, StringComparison.OrdinalIgnoreCase)).Value?.Trim() ?? "";

    /// <summary>The requirement held between 1 and the number of filled sides.</summary>
    [JsonIgnore]
    public int EffectiveRequired => Math.Clamp(Required, 1, Math.Max(1, Filled.Count));
}
