using System.IO;
using System.Text.Json;

namespace JalteTo.App.Services;

/// <summary>
/// Members whose posts this user hid (Discussion and ticker chat), kept in the data folder as
/// hidden_members.json and synced to the server as the DM block list. At most 200 names; names
/// compare without case. Changed fires after every hide or unhide, from the calling thread.
/// </summary>
public static class HiddenMembers
{
    public const int Max = 200;
    private const string FileName = "hidden_members.json";
    private static readonly object Gate = new();
    private static List<string> _names = [];
    private static string? _folder;

    public static event Action? Changed;

    /// <summary>Reads the list from the data folder; a missing or unreadable file gives an empty list.</summary>
    public static void Load(string? dataFolder)
    {
        _folder = string.IsNullOrWhiteSpace(dataFolder) ? null : dataFolder;
        var names = new List<string>();
        try
        {
            if (_folder != null && File.Exists(Path.Combine(_folder, FileName)))
                names = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(Path.Combine(_folder, FileName))) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        lock (Gate) _names = names.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static bool Contains(string? username)
    {
        if (string.IsNullOrWhiteSpace(username)) return false;
        lock (Gate) return _names.Contains(username.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    public static List<string> List()
    {
        lock (Gate) return [.. _names];
    }

    /// <summary>Hides a member. False only when the list is full; hiding one already hidden is true.</summary>
    public static bool Hide(string username)
    {
        lock (Gate)
        {
            if (_names.Contains(username.Trim(), StringComparer.OrdinalIgnoreCase)) return true;
            if (_names.Count >= Max) return false;
            _names.Add(username.Trim());
        }
        SaveAndNotify();
        return true;
    }

    public static void Unhide(string username)
    {
        lock (Gate) _names.RemoveAll(n => string.Equals(n, username.Trim(), StringComparison.OrdinalIgnoreCase));
        SaveAndNotify();
    }

    private static void SaveAndNotify()
    {
        try
        {
            if (_folder != null)
            {
                Directory.CreateDirectory(_folder);
                File.WriteAllText(Path.Combine(_folder, FileName), JsonSerializer.Serialize(List()));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        Changed?.Invoke();
    }
}
