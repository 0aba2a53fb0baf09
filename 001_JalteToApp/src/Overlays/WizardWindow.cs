using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace JalteTo.App.Overlays;

/// <summary>The look the wizard's pop-up windows share: the dialog palette's background and
/// text, the UI font, and a short fade-and-rise when a window first shows.</summary>
public static class WizardWindow
{
    /// <summary>Gives <paramref name="window"/> the dialog colours (following palette changes) and
    /// the UI font. Returns the same window so callers can chain it.</summary>
    public static T Apply<T>(T window) where T : Window
    {
        window.SetResourceReference(Control.BackgroundProperty, "Brush.Background");
        window.SetResourceReference(Control.ForegroundProperty, "Brush.Text");
        window.FontFamily = new FontFamily("Segoe UI");
        window.FontSize = 13;
        window.UseLayoutRounding = true;
        TextOptions.SetTextFormattingMode(window, TextFormattingMode.Display);
        return window;
    }

    /// <summary>Fades the window's content in while it rises 12 px (200 ms).</summary>
    public static void StartEntrance(Window window)
    {
        if (window.Content is not UIElement content) return;
        var shift = new TranslateTransform(0, 12);
        content.RenderTransform = shift;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var time = TimeSpan.FromMilliseconds(200);
        content.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, time) { EasingFunction = ease });
        shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(12, 0, time) { EasingFunction = ease });
    }
}
