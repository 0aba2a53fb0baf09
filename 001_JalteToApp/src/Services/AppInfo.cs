using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using JalteTo.Core.Support;

namespace JalteTo.App.Services;

/// <summary>What the support file and the copy-details block report about this machine and build, all
/// read once. Reads degrade rather than throw: a support aid can't be the thing that fails to open.</summary>
public static class AppInfo
{
    /// <summary>The error log's tail for the support file, or null when there is none or it can't be
    /// read. At most the last 16000 bytes are read, then cut to the tail. Reads with ReadWrite sharing
    /// so a writer holding the file open doesn't block it.</summary>
    public static string? ErrorLogTail()
    {
        try
        {
            if (!File.Exists(ErrorLogPath)) return null;
            using var fs = new FileStream(ErrorLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A log shorter than 16000 bytes is read whole, with the seek landing at the start of
            // the file.
            var bytes = (int)Math.Min(fs.Length, 16000L);
            // The byte cut may also split a multi-byte character, which the reader decodes as a
            // replacement character.
            fs.Seek(-bytes, SeekOrigin.End);          // the first line may be cut mid-way
            using var r = new StreamReader(fs);
            var text = r.ReadToEnd();
            // Only the text's tail is kept, at most 8000 characters, which bounds the size of the
            // support file.
            return text.Length == 0 ? null : SupportRules.Tail(text, 8000);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The assembly's informational version without its "+" suffix. Falls back to the assembly
    /// version's first three parts, then to "0.0.0".</summary>
    private static string ReadVersion()
    {
        var asm = Assembly.GetEntryAssembly() ?? typeof(AppInfo).Assembly;
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            var plus = info.IndexOf('+');
            // Checking plus > 0 keeps a string that starts with "+" whole rather than returning an
            // empty version.
            return plus > 0 ? info[..plus] : info;
        }
        // ToString(3) gives major.minor.build, e.g. 1.4.2 from 1.4.2.0.
        return asm.GetName().Version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>The executable's last write date with the configuration and process architecture.
    /// Empty when the date can't be read; the version line alone still serves.</summary>
    private static string ReadBuild()
    {
        try
        {
            var path = Environment.ProcessPath ?? typeof(AppInfo).Assembly.Location;
            // Local time is used for the date, so it matches what the user sees on the file.
            return $"Built {File.GetLastWriteTime(path):yyyy-MM-dd} · Release · "
                   + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
        }
        catch (Exception) { return ""; }
    }

    /// <summary>ProductName + DisplayVersion, normalised to Windows 11 once build ≥ 22000 (the registry
    /// lags behind the branding). Falls back to RuntimeInformation.OSDescription.</summary>
    private static string ReadWindows()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var name = key?.GetValue("ProductName") as string;
            var display = key?.GetValue("DisplayVersion") as string;
            // The build number comes from the runtime, not the registry, which is the value the
            // Windows 11 rename checks against.
            var build = Environment.OSVersion.Version.Build;
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Builds from 22000 onward still report "Windows 10" in ProductName, so the name
                // is corrected here.
                if (build >= 22000)
                    name = name.Replace("Windows 10", "Windows 11", StringComparison.OrdinalIgnoreCase);
                return $"{name}{(string.IsNullOrWhiteSpace(display) ? "" : " " + display)} (build {build})";
            }
        }
        catch (Exception) { }
        // Also reached when ProductName is empty or missing.
        return RuntimeInformation.OSDescription;
    }

    /// <summary>
    /// Each value is read once, when the class is first used, and then reused.
    /// </summary>
    public static string Version { get; } = ReadVersion();
    public static string Build { get; } = ReadBuild();
    public static string Windows { get; } = ReadWindows();
    public static string DotNet { get; } = RuntimeInformation.FrameworkDescription;

    /// <summary>The error log under the local application data folder.</summary>
    public static string ErrorLogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalteTo", "errors.log");
}
