using JalteTo.Core.Display;

namespace JalteTo.App.Services;

public static partial class DashboardTheme
{
    // The daily-change chips and the status-tinted ticker follow the card palette's up/down colours.
    static partial void PublishPalette()
    {
        var palette = CardPalette.Current;
        Brush("Brush.ChangeUp", ThemeColor.Normalize(palette.ChangeUp, "#3DDC84"));
        Brush("Brush.ChangeDown", ThemeColor.Normalize(palette.ChangeDown, "#FF7A6E"));
        Brush("Brush.TickerUp", ThemeColor.Normalize(palette.TickerUp, "#3DDC84"));
        Brush("Brush.TickerDown", ThemeColor.Normalize(palette.TickerDown, "#FF7A6E"));
    }
}
