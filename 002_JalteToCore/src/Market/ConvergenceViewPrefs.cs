/*
 * Keeps two display toggles in a static Current that is read from and written to one JSON file.
 * Load remembers the data root and replaces Current, falling back to defaults if the file is
 * missing or unreadable. Set then replaces Current and writes it to that root, so a Set before any
 * Load changes memory only.
 */
using System.Text.Json;

namespace JalteTo.Core.Market;

// On-screen view choices, persisted in their own file.
public sealed class ConvergenceViewPrefs
{
    public bool ClearView { get; set; }
    public bool FitPrice { get; set; } = true;

    public static ConvergenceViewPrefs Current { get; private set; } = new();

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    static string? _root;

    public static string FilePath(string dataRoot) => Path.Combine(dataRoot, "convergence_view.json");

    public static ConvergenceViewPrefs Load(string dataRoot)
    {
        // Stored before reading so Set can still save even if this read fails.
        _root = dataRoot;
        try
        {
            var path = FilePath(dataRoot);
            Current = File.Exists(path)
                ? JsonSerializer.Deserialize<ConvergenceViewPrefs>(File.ReadAllText(path), Json) ?? new()
                : new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Current = new();
        }
        return Current;
    }

    public static void Set(bool clearView, bool fitPrice)
    {
        Current = new() { ClearView = clearView, FitPrice = fitPrice };
        if (string.IsNullOrEmpty(_root)) return;
        try
        {
            Directory.CreateDirectory(_root);
            // Write failures are ignored, and Current already holds the new values.
            File.WriteAllText(FilePath(_root), JsonSerializer.Serialize(Current, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
