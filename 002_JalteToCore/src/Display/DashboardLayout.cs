namespace JalteTo.Core.Display;

/// <summary>
/// A free placement — which column each widget sits in, any widget in either, or neither (hidden).
/// The stored string is <c>L=a,b,c;R=d,e,f</c>, with the named layouts for the common cases.
/// <see cref="Left"/> and <see cref="Right"/> are listed top to bottom. A widget in neither column
/// is not shown.
/// </summary>
public sealed record WidgetPlacement(IReadOnlyList<string> Left, IReadOnlyList<string> Right)
{
    /// <summary>True when the widget is in neither column — not shown.</summary>
    public bool IsHidden(string id) => !Left.Contains(id) && !Right.Contains(id);
}

/// <summary>
/// The dashboard's widget layout settings: which widgets appear, and in which column.
/// The fields stay plain strings because they are the persisted values.
/// </summary>
public static class DashboardLayout
{
    /// <summary>Four cards on top, Features below — the default.</summary>
    public const string Four = "four";

    /// <summary>Three cards in one column with Features to its right.</summary>
    public const string ThreeLeft = "threeLeft";

    /// <summary>Three cards to the right of Features — mirrored.</summary>
    public const string ThreeRight = "threeRight";

    /// <summary>The widget ids. Stable: they are the persisted values.</summary>
    public const string Setups = "setups";
    /// <summary>
    /// These ids are written into stored strings; renaming one silently drops that widget from
    /// saved layouts.
    /// </summary>
    public const string Discussion = "discussion";
    public const string Convergence = "convergence";
    public const string Swings = "swings";

    /// <summary>The three movable cards. Swings is not among them.</summary>
    public static readonly string[] Widgets = { Setups, Convergence, Discussion };
    /// <summary>
    /// All also includes Swings, so Parse accepts it in a column even though it is not one of the
    /// default movable cards.
    /// </summary>
    public static readonly string[] All = { Setups, Convergence, Discussion, Swings };

    public static string WidgetTitle(string id) => id switch
    {
        Setups => "Setups", Discussion => "Discussion", Convergence => "Convergence", Swings => "Swings", _ => id,
    };

    /// <summary>Interpret a stored setting. Anything unrecognised is the default layout.</summary>
    public static WidgetPlacement Parse(string value)
    {
        // A null setting is treated as empty, which gives the default layout.
        var v = value?.Trim() ?? "";
        // A named layout must match exactly after trimming; the match is case-sensitive.
        if (v == ThreeLeft) return new WidgetPlacement(Widgets, Array.Empty<string>());
        if (v == ThreeRight) return new WidgetPlacement(Array.Empty<string>(), Widgets);
        // Any other unrecognised text, including "four", yields an empty placement, which Format
        // maps back to Four.
        if (!v.StartsWith("L=", StringComparison.Ordinal))
            return new WidgetPlacement(Array.Empty<string>(), Array.Empty<string>());
        // An id may appear once, and so in only one column.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Left is read before right, and the two columns share seen, so an id listed in both
        // columns stays only on the left.
        var left = ColumnIds("L=");
        var right = ColumnIds("R=");
        return new WidgetPlacement(left, right);

        List<string> ColumnIds(string prefix)
        {
            // Only the first segment with each prefix is used; later duplicate L= or R= segments
            // are ignored.
            var part = v.Split(';').FirstOrDefault(p => p.StartsWith(prefix, StringComparison.Ordinal));
            return part is null ? new List<string>()
                : part[prefix.Length..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Where(id => All.Contains(id) && seen.Add(id)).ToList();
        }
    }

    public static string Format(WidgetPlacement p)
    {
        // An empty placement is stored as the named default rather than as "L=;R=".
        if (p.Left.Count == 0 && p.Right.Count == 0) return Four;
        // Only the exact default card order collapses to a named layout; a reordered column keeps
        // the explicit form.
        if (p.Right.Count == 0 && p.Left.SequenceEqual(Widgets)) return ThreeLeft;
        if (p.Left.Count == 0 && p.Right.SequenceEqual(Widgets)) return ThreeRight;
        return "L=" + string.Join(",", p.Left) + ";R=" + string.Join(",", p.Right);
    }

    /// <summary>
    /// Normalising drops unknown and repeated ids and maps equivalent layouts to one stored string.
    /// </summary>
    public static string Normalize(string value) => Format(Parse(value));

    /// <summary>Setups and Convergence on the left, Discussion on the right.</summary>
    public static string BothSides => Format(new WidgetPlacement(new[] { Setups, Convergence }, new[] { Discussion }));

    /// <summary>How many columns the movable cards should fill — derived from the free placement.</summary>
    public static int CardColumns(string value)
    {
        var p = Parse(value);
        if (p.Left.Count > 0 && p.Right.Count > 0) return 2;
        // With no placed cards this gives 4, the default four-across row; with cards in one column
        // only it gives 3.
        return p.Left.Count + p.Right.Count <= 0 ? 4 : 3;
    }

    /// <summary>True when at least one card sits in either column.</summary>
    public static bool ShowFeatures(string value)
    {
        var p = Parse(value);
        return p.Left.Count + p.Right.Count > 0;
    }

    /// <summary>Move one widget to a column at an index, or hide it by dropping it from the result.
    /// <paramref name="side"/> is "left", "right" or "hidden".</summary>
    public static string Move(string value, string id, string side, int index = int.MaxValue)
    {
        var p = Parse(value);
        // The widget is first removed from both columns, so moving it never leaves a duplicate.
        var left = p.Left.Where(x => x != id).ToList();
        var right = p.Right.Where(x => x != id).ToList();
        // Any side other than "left" or "right" leaves target null, so the widget is simply
        // dropped, which hides it.
        var target = side == "left" ? left : side == "right" ? right : null;
        // The index is clamped, so the default int.MaxValue appends and a negative index inserts
        // at the top.
        target?.Insert(Math.Clamp(index, 0, target.Count), id);
        return Format(new WidgetPlacement(left, right));
    }
}
