using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace JalteTo.App.Connectivity;

/// <summary>
/// Brings up the local licence API when <c>LICENSE_API_BASE_URL</c> points at this machine and
/// nothing answers there: <c>JalteTo.LicenseApi(.exe)</c> beside the app, else the stand-in
/// project <c>stubs/LicenseApi</c> of a source checkout (through <c>dotnet run</c>). A remote
/// URL is left alone. A process started here is ended on Dispose.
/// </summary>
public sealed class LicenseApiLauncher : IDisposable
{
    private const string ExeName = "JalteTo.LicenseApi";
    private static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(90);
    private readonly HttpClient _probe = new() { Timeout = TimeSpan.FromSeconds(2) };
    private Process? _process;

    /// <summary>Null once an API answers at <paramref name="baseUrl"/>; otherwise the reason it doesn't.</summary>
    public async Task<string?> EnsureRunningAsync(string baseUrl, Action<string>? progress = null)
    {
        if (!LicenseEndpoint.IsLocal(baseUrl) || await AnswersAsync(baseUrl))
            return null;

        if (_process is not { HasExited: false })
        {
            var start = StartInfo(baseUrl);
            if (start is null)
                return $"No license API answers at {baseUrl}, and {ExeName} wasn't found to start one.";
            progress?.Invoke("Starting the local license API…");
            try { _process = Process.Start(start); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                return $"Couldn't start the local license API: {e.Message}";
            }
        }

        var deadline = DateTime.UtcNow + StartTimeout;
        while (DateTime.UtcNow < deadline)
        {
            if (await AnswersAsync(baseUrl)) return null;
            if (_process is { HasExited: true } p)
                return $"The local license API stopped (exit code {p.ExitCode}).";
            progress?.Invoke("Waiting for the local license API at " + baseUrl + "…");
            await Task.Delay(500);
        }
        return $"The local license API didn't answer at {baseUrl} within {StartTimeout.TotalSeconds:0} seconds.";
    }

    /// <summary>Any HTTP answer counts: the API is up even if it refuses.</summary>
    private async Task<bool> AnswersAsync(string baseUrl)
    {
        try
        {
            using var res = await _probe.GetAsync(baseUrl.TrimEnd('/') + "/health");
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return false;
        }
    }

    private static ProcessStartInfo? StartInfo(string baseUrl)
    {
        ProcessStartInfo? info = null;
        var dir = AppContext.BaseDirectory;
        foreach (var exe in new[] { ExeName + ".exe", ExeName })
        {
            var path = Path.Combine(dir, exe);
            if (File.Exists(path)) { info = new ProcessStartInfo(path); break; }
        }
        // A source checkout: walk up to the repository root that holds the stand-in project.
        for (var d = new DirectoryInfo(dir); info is null && d is not null; d = d.Parent)
        {
            var project = Path.Combine(d.FullName, "stubs", "LicenseApi", "LicenseApi.csproj");
            if (File.Exists(project))
                info = new ProcessStartInfo("dotnet") { ArgumentList = { "run", "--project", project } };
        }
        if (info is null) return null;
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.Environment[LicenseEndpoint.Variable] = baseUrl;
        return info;
    }

    public void Dispose()
    {
        try
        {
            if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        _process?.Dispose();
        _probe.Dispose();
    }
}
