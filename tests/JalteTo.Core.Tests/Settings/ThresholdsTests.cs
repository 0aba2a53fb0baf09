/*
 * Checks how threshold overrides are built, saved, loaded and read through Th, and that a missing
 * or broken file falls back to defaults.
 */
using JalteTo.Core.Settings;

namespace JalteTo.Core.Tests.Settings;

public class ThresholdsTests
{
    [Fact]
    public void Saved_overrides_load_back_clamped_and_feed_Th()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // Of the four entries, only two survive as overrides. A value equal to its default is not
        // an override, an out-of-range value clamps to the key's limit, and an unknown key is
        // dropped.
        var made = Thresholds.FromValues(new Dictionary<string, decimal>
        {
            ["vs.spikeRatio"] = 3m,          // changed
            ["wash.minRelVol"] = 99m,        // above the max, clamped to 6
            ["bb.breakBuffer"] = 0.10m,      // the default: not an override
            ["no.such.key"] = 1m,            // unknown: dropped
        });
        made.Save(root);

        var loaded = Thresholds.Load(root);
        // Current is shared state that Th reads, so the old value is restored in finally even if
        // an assert fails.
        var before = Thresholds.Current;
        Thresholds.Current = loaded;
        try
        {
            Assert.Equal(2, loaded.ModifiedCount);
            Assert.Equal(3m, Th.VsSpikeRatio);
            Assert.Equal(6m, Th.WashMinRelVol);
            Assert.Equal(0.10m, Th.BbBreakBuffer);
            // Describe lists only the overrides, as key=value pairs, with the clamped value shown.
            Assert.Equal("vs.spikeRatio=3, wash.minRelVol=6", loaded.Describe());
        }
        finally { Thresholds.Current = before; }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public void A_missing_or_broken_file_gives_the_defaults(string? content)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // A null row leaves the file absent, and the other row writes broken JSON at the real
        // path.
        if (content is not null) File.WriteAllText(Thresholds.FilePath(root), content);

        var t = Thresholds.Load(root);

        Assert.Equal(0, t.ModifiedCount);
        Assert.Equal("defaults", t.Describe());
        // 2.5 is the default spike ratio, which the first test overrides to 3.
        Assert.Equal(2.5m, t.Get("vs.spikeRatio"));
    }
}
