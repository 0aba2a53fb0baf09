using System.Windows;
using System.Windows.Controls;
using JalteTo.Core.License;

namespace JalteTo.App.Overlays;

/// <summary>
/// The first-run disclaimer. "I agree" unlocks once the reader ticks that they read it; the
/// "don't show again" choice is read by the caller through <see cref="SkipRequested"/> when
/// Agreed fires. Exit closes the app.
/// </summary>
public partial class DisclaimerOverlay : UserControl
{
    public event Action? Agreed;
    public event Action? ExitRequested;

    public DisclaimerOverlay()
    {
        InitializeComponent();
        VersionText.Text = "Disclaimer version " + DisclaimerInfo.Version;
    }

    /// <summary>True when "Don't show this again" is ticked.</summary>
    public bool SkipRequested => SkipBox.IsChecked == true;

    /// <summary>Clears both boxes and scrolls to the top, so every showing starts unread.</summary>
    public void ResetForDisplay()
    {
        ReadBox.IsChecked = false;
        SkipBox.IsChecked = false;
        AgreeButton.IsEnabled = false;
        TextScroller.ScrollToTop();
    }

    private void ReadBox_Changed(object sender, RoutedEventArgs e) => AgreeButton.IsEnabled = ReadBox.IsChecked == true;

    private void Agree_Click(object sender, RoutedEventArgs e)
    {
        if (ReadBox.IsChecked == true) Agreed?.Invoke();
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => ExitRequested?.Invoke();
}
