/*
 * Tests appearance templates and their sidecar files in temporary folders. It covers applying the
 * default on a fresh install, saving and finding a custom template, round-tripping the header
 * style, and loading hand-edited or broken files. ProxySettings supplies a settings object that
 * applied templates write their colours into, so the tests can read them back.
 */
using JalteTo.Core.Display;
using JalteTo.Core.Settings;
using JalteTo.Core.Tests.Settings;

namespace JalteTo.Core.Tests.Display;

public class AppearanceTests
{
    [Fact]
    public void A_fresh_install_gets_the_default_template_and_a_saved_custom_one_is_kept_on_reload()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var settings = ProxySettings.Create();

        // On a fresh root the first built-in is returned and applied: its name and card colour go
        // into settings and the card palette file is written.
        var applied = AppearanceSession.EnsureDefault(root, settings);

        Assert.Same(AppearanceTemplateBook.BuiltIns[0], applied);
        Assert.Equal("Default", settings.AppearanceTemplateName);
        Assert.Equal("#161C24", settings.TickerCardBackground);
        Assert.True(File.Exists(CardPalette.FilePath(root)));

        var book = AppearanceTemplateBook.Load(root);
        book.Upsert(new AppearanceTemplate { Name = "Night", CardColor = "#000000", Header = new HeaderStyle { HeaderFont = "#FFFFFF" } });
        book.Save(root);
        // The name is set in lower case. EnsureDefault then returns null and applies nothing,
        // because a saved template with that name exists.
        settings.AppearanceTemplateName = "night";

        Assert.Null(AppearanceSession.EnsureDefault(root, settings));
        // Find trims and ignores case, so " NIGHT " matches the saved "Night".
        var night = AppearanceTemplateBook.Load(root).Find(" NIGHT ")!;
        // Write copies the card colour into settings and the header style into the header sidecar
        // file.
        AppearanceSession.Write(night, root, settings);
        Assert.Equal("#000000", settings.TickerCardBackground);
        Assert.Equal("#FFFFFF", HeaderStyle.Load(root).HeaderFont);
    }

    [Theory]
    [InlineData("default", "Default", true)]
    [InlineData("Mine", "Mine", false)]
    [InlineData("nothing", null, false)]
    public void Find_prefers_built_ins_and_ignores_case(string name, string? expected, bool builtIn)
    {
        var book = new AppearanceTemplateBook();
        // A user entry named Default is upserted, yet Find("default") returns a built-in, so
        // built-ins win over entries with the same name.
        book.Upsert(new AppearanceTemplate { Name = "Default", CardColor = "#FFFFFF" });
        book.Upsert(new AppearanceTemplate { Name = "Mine" });

        var found = book.Find(name);

        Assert.Equal(expected, found?.Name);
        Assert.Equal(builtIn, found?.BuiltIn ?? false);
    }

    [Fact]
    public void Header_style_round_trips_through_its_sidecar_and_a_broken_one_reads_as_default()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        new HeaderStyle { HeaderAccent = "#112233", MarketChipsBold = true, MarketSymbols = ["SP500"], MarketDisplay = MarketDisplay.PercentOnly }.Save(root);

        var back = HeaderStyle.Load(root);
        Assert.Equal("#112233", back.HeaderAccent);
        Assert.True(back.MarketChipsBold);
        Assert.Equal(new[] { "SP500" }, back.MarketSymbols);
        Assert.Equal(MarketDisplay.PercentOnly, back.MarketDisplay);

        // Truncated JSON makes Load fall back to a default style instead of throwing.
        File.WriteAllText(HeaderStyle.FilePath(root), "[1,2");
        Assert.Null(HeaderStyle.Load(root).HeaderAccent);
    }

    [Fact]
    public void A_hand_edited_icon_file_with_a_key_twice_loads_and_the_price_below_the_poc_reads_below()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(ProfileIconStyle.FilePath(root),
            "{\"icons\":{\"bagholder\":{\"glyph\":\"A\"},\"Bagholder\":{\"glyph\":\"B\"}}}");

        // Keys that differ only in case both parse, the later one wins, and the lookup ignores
        // case.
        Assert.Equal("B", ProfileIconStyle.Load(root).GlyphFor("BAGHOLDER"));
        // 1% under the POC, inside 1.2 ATR: the "below" fill, not "extended above".
        Assert.Equal("#90EE90", FileColors.Profile(99m, 100m, "PC", 2m));
    }
}
