namespace JalteTo.App.Connectivity;

/// <summary>
/// Where the licence, seat and community API lives. This build names no server of its own:
/// <c>LICENSE_API_BASE_URL</c> gives it, and without it the licence can't be checked and the
/// dashboard stays locked.
/// </summary>
public static class LicenseEndpoint
{
    public const string Variable = "LICENSE_API_BASE_URL";

    /// <summary>The configured base URL without a trailing slash, or "" when none is set.</summary>
    public static string Resolve() =>
        (Environment.GetEnvironmentVariable(Variable) ?? string.Empty).Trim().TrimEnd('/');

    /// <summary>The base that the API's own pages (e.g. <c>/community/support</c>) hang off.</summary>
    public static string ApiBase => Resolve();

    /// <summary>True when the variable points the app at a server on this machine.</summary>
    public static bool IsDevOverride => IsLocal(Resolve());

    public static bool IsLocal(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && u.IsLoopback;
}
