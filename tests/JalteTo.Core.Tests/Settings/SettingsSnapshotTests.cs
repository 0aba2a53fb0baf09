/*
 * Checks that the settings copy written to the data folder leaves out the API key and the
 * subscription status. Appearance values such as the background must survive the write, the read
 * and the apply onto fresh settings.
 */
using JalteTo.Core.Settings;

namespace JalteTo.Core.Tests.Settings;

public class SettingsSnapshotTests
{
    [Fact]
    public void The_settings_copy_leaves_out_keys_and_server_fields_and_restores_the_rest()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var source = ProxySettings.Create(
            (nameof(IAppSettings.FmpApiKey), "secret-key"),
            (nameof(IAppSettings.SubscriptionStatus), "active"),
            (nameof(IAppSettings.DashboardBackground), "#101010"));

        SettingsSnapshot.WriteCopy(root, source);
        var text = File.ReadAllText(Path.Combine(root, SettingsSnapshot.CopyFile));
        var copy = SettingsSnapshot.ReadCopy(root);
        var target = ProxySettings.Create();
        SettingsSnapshot.Apply(target, copy!);

        Assert.DoesNotContain("secret-key", text);
        Assert.DoesNotContain(nameof(IAppSettings.SubscriptionStatus), text);
        Assert.Equal("#101010", target.DashboardBackground);
        // The key was never written to the copy, so the target keeps the proxy's empty default.
        Assert.Equal("", target.FmpApiKey);
    }
}
