using System.IO;
using System.Text.Json;
using System.Windows;

namespace JalteTo.App.Services;

/// <summary>
/// Remembers where each named window was (and, if asked, its size and maximized state) between
/// sessions, in %LOCALAPPDATA%\JalteTo\window_places.json. A place that is no longer on any
/// screen is ignored, so a window never opens out of reach.
/// </summary>
public static class WindowPlaces
{
    private sealed record Place(double Left, double Top, double Width, double Height, bool Maximized);

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalteTo", "window_places.json");

    /// <summary>Puts <paramref name="window"/> back where the window saved under
    /// <paramref name="key"/> last closed, and saves its place when it closes. Call before it is shown.</summary>
    public static void Remember(Window window, string key, bool persistSize = false)
    {
        if (Load().TryGetValue(key, out var p) && OnScreen(p))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = p.Left;
            window.Top = p.Top;
            if (persistSize)
            {
                window.Width = p.Width;
                window.Height = p.Height;
                if (p.Maximized) window.WindowState = WindowState.Maximized;
            }
        }
        window.Closing += (_, _) =>
        {
            var b = window.WindowState == WindowState.Normal
                ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight)
                : window.RestoreBounds;
            if (b.IsEmpty || double.IsNaN(b.Left)) return;
            var all = Load();
            all[key] = new Place(b.Left, b.Top, b.Width, b.Height, window.WindowState == WindowState.Maximized);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        };
    }

    private static Dictionary<string, Place> Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, Place>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return new();
    }

    // At least a 100×40 corner of the title bar must lie on the virtual screen.
    private static bool OnScreen(Place p) =>
        p.Width > 0 && p.Height > 0 &&
        new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                 SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)
            .IntersectsWith(new Rect(p.Left, p.Top, Math.Min(100, p.Width), 40));
}
