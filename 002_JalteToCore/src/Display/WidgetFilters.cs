namespace JalteTo.Core.Display;

/// <summary>
/// Default-table view rules: rows shown and the decision-status filter.
/// </summary>
public static class WidgetFilters
{
    public const int DefaultRows = 50;
    public const int AllRows = 0;
    public const string AllStatuses = "all";

    /// <summary>A saved 0 shows all rows; any other value shows the default row count.</summary>
    public static int Rows(int saved) => saved != 0 ? DefaultRows : AllRows;

    /// <summary>
    /// Unknown or missing statuses read as "all" — a hand-edited or corrupt store must
    /// not hide every setup behind an unmatchable filter. Callers pass the tab's own
    /// known keys.
    /// </summary>
    public static string Status(string? saved, IEnumerable<string> known)
    {
        // Keys are matched in lowercase, so known keys must be lowercase too.
        var key = (saved ?? "").Trim().ToLowerInvariant();
        return known.Contains(key) ? key : AllStatuses;
    }
}
