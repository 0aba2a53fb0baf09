using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace JalteTo.Core.Swing;

/// <summary>
/// A condition set: up to <see cref="MaxConditions"/> conditions, required-at-least-N
/// combination. <see cref="Required"/> is simply "at least N of these must hold".
/// </summary>
public sealed class SwingSet
{
    /// <summary>
    /// A limit on how many conditions a set should hold; Required is measured against the
    /// conditions actually present.
    /// </summary>
    public const int MaxConditions = 4;

    public int Required { get; set; } = 1;
    public List<SwingCondition> Conditions { get; set; } = new();

    /// <summary>
    /// The number that actually applies — never above how many conditions exist, never
    /// below 1 when there is anything at all, and 0 when there are no conditions.
    /// </summary>
    [JsonIgnore] public int EffectiveRequired => Conditions is not { Count: > 0 }
        ? 0 : Math.Clamp(Required, 1, Conditions.Count);

    /// <summary>
    /// A null list or null entries from deserialisation are dropped, so the copy never holds nulls.
    /// </summary>
    public SwingSet Clone() => new()
    {
        Required = Required,
        Conditions = (Conditions ?? new List<SwingCondition>()).Where(c => c != null).Select(c => c.Clone()).ToList(),
    };
}
