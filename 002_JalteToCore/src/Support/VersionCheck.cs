using System;

namespace JalteTo.Core.Support;

/// <summary>What one update says: the newest build, the oldest one still allowed, and where it is.</summary>
public sealed class AppVersionInfo
{
    public string Latest { get; set; }

    /// <summary>Builds before this are reported as needing an update.</summary>
    public string Minimum { get; set; }

    public string DownloadUrl { get; set; }

    /// <summary>Optional, shown under the banner. Keep it to what changed for a person.</summary>
    public string Notes { get; set; }

    /// <summary>The feed the in-app updater reads. Optional: a build with no feed still reports its
    /// version and points users at the site.</summary>
    public string UpdateFeed { get; set; }
}

/// <summary>The part of the update check that is plain arithmetic.</summary>
public static class VersionCheck
{
    /// <summary>Compares <paramref name="installed"/> with what the server says. Only a well-formed
    /// installed version is judged -- a bad string must not lock someone out of the app.</summary>
    public static VersionState Compare(string installed, AppVersionInfo server)
    {
        // A missing server answer is treated like an unparsable installed version: Unknown, never
        // a forced update.
        if (!TryParse(installed, out var me) || server == null) return VersionState.Unknown;

        // The minimum is checked before latest, and an unparsable minimum is simply ignored rather
        // than blocking.
        if (TryParse(server.Minimum, out var min) && me < min) return VersionState.UpdateRequired;
        if (!TryParse(server.Latest, out var latest)) return VersionState.Unknown;

        return me < latest ? VersionState.UpdateAvailable : VersionState.UpToDate;
    }

    /// <summary>
    /// Parses a version that may carry a leading "v" and a pre-release or build tag. Both sides use
    /// the SAME parse, so "v2.45.5-beta.2" compares equal to a server value of 2.45.5.
    /// </summary>
    public static bool TryParse(string text, out Version version)
    {
        // Major.Minor.Build only: the revision carries no meaning here.
        version = new Version(0, 0, 0);
        var trimmed = (text ?? "").Trim().TrimStart('v', 'V');
        // Everything from the first '+', '-' or space is dropped, so "2.45.5-beta.2" becomes
        // "2.45.5".
        int cut = trimmed.IndexOfAny(new[] { '+', '-', ' ' });
        if (cut >= 0) trimmed = trimmed.Substring(0, cut);

        // System.Version wants two components at least.
        if (!Version.TryParse(trimmed.Contains('.') ? trimmed : trimmed + ".0", out var parsed))
            return false;

        // Build is -1 when absent, so "2.4" becomes 2.4.0 and compares equal to a server's 2.4.0.
        version = new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0));
        return true;
    }

    /// <summary>Major.Minor.Build, or the text as given when it does not parse.</summary>
    public static string Display(string text)
    {
        // Text that does not parse is shown as given, and blank text as a dash.
        if (!TryParse(text, out var v)) return string.IsNullOrWhiteSpace(text) ? "—" : text.Trim();
        return v.ToString(3);
    }
}
