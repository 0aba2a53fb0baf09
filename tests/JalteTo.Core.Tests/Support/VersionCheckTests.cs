/*
 * Checks how an installed version string is judged against the server's latest and minimum
 * versions.
 */
using JalteTo.Core.Support;

namespace JalteTo.Core.Tests.Support;

public class VersionCheckTests
{
    [Theory]
    [InlineData("v2.45.5-beta.2", "2.45.5", "2.40", VersionState.UpToDate)]
    [InlineData("2.4", "2.5.0", "2.0", VersionState.UpdateAvailable)]
    [InlineData("2.4.1", "2.5.0", "2.5", VersionState.UpdateRequired)]
    [InlineData("not a version", "2.5.0", "9.9", VersionState.Unknown)]
    public void Compare_judges_the_installed_version_against_the_server(string installed, string latest, string minimum, VersionState expected)
    {
        var server = new AppVersionInfo { Latest = latest, Minimum = minimum };

        Assert.Equal(expected, VersionCheck.Compare(installed, server));
    }
}
