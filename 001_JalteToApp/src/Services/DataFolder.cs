using System.IO;
using JalteTo.Core.Settings;

namespace JalteTo.App.Services;

/// <summary>
/// Where the data and trade files live. Portable mode keeps them in a "Data" folder next to the
/// program; otherwise the folder chosen in the wizard (DataFolderPath); with none chosen yet, the
/// given fallback, else Documents\JalteTo.
/// </summary>
public static class DataFolder
{
    /// <summary>The data root for these settings. Relative paths are taken from the program folder.
    /// Nothing is created here.</summary>
    public static string Resolve(IAppSettings settings, string? fallback = null)
    {
        if (settings.UsePortableMode)
            return Path.Combine(AppContext.BaseDirectory, "Data");
        var chosen = settings.DataFolderPath?.Trim();
        if (!string.IsNullOrEmpty(chosen))
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(chosen), AppContext.BaseDirectory);
        return fallback ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "JalteTo");
    }
}
