/*
 * Checks saving and loading watch lists in a data folder, how the selected list filters and orders
 * the board's tickers, and the per-list item cap.
 */
using JalteTo.Core.Market;

namespace JalteTo.Core.Tests.Market;

public class WatchListsTests
{
    [Fact]
    public void Watchlists_round_trip_through_the_data_folder_and_filter_the_board()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var lists = new WatchLists();
        var tech = lists.AddList("Tech");
        lists.AddItem(tech.Id, "nvda", "★", "#FFD700");
        lists.AddItem(tech.Id, "AAPL", "◆", "#00FF00");
        lists.Save(root);

        var loaded = WatchLists.Load(root);

        Assert.False(loaded.IsAll);
        Assert.Equal("Tech", loaded.Selected!.Name);
        // Tickers are upper-cased on add ("nvda" becomes NVDA) and come out in the list's order,
        // not the board's. MSFT is not in the list and is dropped.
        Assert.Equal(["NVDA", "AAPL"], loaded.TickersToShow(["AAPL", "MSFT", "NVDA"]));
        Assert.Equal("★", loaded.IconFor("NVDA")!.Glyph);
        loaded.SelectAll();
        // With all lists selected, the board's tickers pass through unchanged.
        Assert.Equal(["AAPL", "MSFT"], loaded.TickersToShow(["AAPL", "MSFT"]));
    }

    [Fact]
    public void A_list_holds_at_most_ten_tickers()
    {
        var lists = new WatchLists();
        var id = lists.AddList("Full").Id;
        for (var i = 0; i < WatchLists.MaxItems; i++) lists.AddItem(id, "T" + i, "★", "");

        Assert.Throws<InvalidOperationException>(() => lists.AddItem(id, "ONE", "★", ""));
        // T3 is already in the full list, so adding it again only changes its icon and does not
        // hit the cap.
        lists.AddItem(id, "T3", "◆", "");   // changing an icon is still allowed
    }
}
