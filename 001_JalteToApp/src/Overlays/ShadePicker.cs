/*
 * A color picker that holds the current color as hue, saturation and value, and shows it as a hex
 * string. Each input path (SetHex, a drag on the shade square, a drag on the hue bar, or a hex box
 * commit) first writes those three fields and then calls Refresh. Refresh derives Hex, redraws the
 * shade bitmap, moves both thumbs and updates the swatch and text box. ColorChanged is raised only
 * while _notify is set around Refresh. Placing the thumbs depends on laid-out sizes, so it is
 * deferred to Loaded priority after the panel is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JalteTo.Core.Display;

namespace JalteTo.App.Overlays;

/// <summary>
/// Compact color picker. The color field (hex + preview swatch) is inline; the swatch or the toggle opens
/// the picker panel. Inside the panel the saturation/value shade square and the vertical hue bar are plain
/// bitmap/gradient controls with direct mouse handling.
/// </summary>
public partial class ShadePicker : UserControl
{
    public event Action<string>? ColorChanged;
    public string Hex { get; private set; } = "#0F1419";
    /// <summary>
    /// Hue is in degrees from 0 to 360, as PickHue scales it. Saturation and value run from 0 to 1
    /// and map straight to thumb positions.
    /// </summary>
    private double _hue, _sat = 0.4, _val = 0.12;
    /// <summary>
    /// _notify tells Refresh whether to raise ColorChanged. _updating marks the span in which
    /// Refresh writes the swatch and text box.
    /// </summary>
    private bool _shadeDrag, _hueDrag, _updating, _notify;
    public bool IsHelper { get; private set; }  // true only for the EMBEDDED helper instance (no own swatch)

    public ShadePicker()
    {
        InitializeComponent();
        SizeChanged += (_, _) => PlaceThumbs();
        // Rebuild the shade bitmap whenever the picker becomes visible.
        IsVisibleChanged += (_, _) => { if (IsVisible) { RebuildShadeBitmap(); PlaceThumbs(); } };
    }

    /// Panel-only mode: no own swatch/hex row — renders just the picker panel.
    public void UsePanelOnly()
    {
        IsHelper = true;
        FieldRow.Visibility = System.Windows.Visibility.Collapsed;
        PickerPanel.Margin = new(0);
        PickerPanel.Visibility = System.Windows.Visibility.Visible;
        // Re-flow the shade thumb once the parent actually renders it (hidden panels report 0×0).
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, PlaceThumbs);
    }

    private void PickerToggle_Click(object sender, RoutedEventArgs e) => ShowPicker(PickerToggle.IsChecked == true);

    private void Swatch_Click(object sender, MouseButtonEventArgs e)
    {
        // The swatch is not the toggle button, so it flips IsChecked itself to keep the toggle and
        // the panel in step.
        PickerToggle.IsChecked = PickerToggle.IsChecked != true;
        ShowPicker(PickerToggle.IsChecked == true);
    }

    /// <summary>Opens the picker panel.</summary>
    public void OpenPicker() { PickerToggle.IsChecked = true; ShowPicker(true); }
    private void ShowPicker(bool open)
    {
        PickerPanel.Visibility = open ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The panel only gets its real size after layout, so the thumbs are placed at Loaded priority.
        if (open) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, PlaceThumbs);
    }
    /// <summary>
    /// notify defaults to false, so a color set from code stays silent unless the caller asks for
    /// the event. Normalize receives the current Hex as its second argument.
    /// </summary>
    public void SetHex(string hex, bool notify = false)
    {
        hex = ThemeColor.Normalize(hex, Hex);
        ThemeColor.TryParse(hex, out int r, out int g, out int b);
        ThemeColor.ToHsv(r, g, b, out _hue, out _sat, out _val);
        _notify = notify;
        // _notify is cleared right after Refresh, so it cannot leak into a later refresh.
        Refresh();
        _notify = false;
    }

    private void Refresh()
    {
        _updating = true;
        Hex = ThemeColor.FromHsvHex(_hue, _sat, _val);
        RebuildShadeBitmap();
        PlaceThumbs();
        ThemeColor.TryParse(Hex, out int r, out int g, out int b);
        PreviewSwatch.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b));
        HexBox.Text = Hex;
        _updating = false;
        if (_notify) ColorChanged?.Invoke(Hex);
    }

    // ── shade square (hue-tinted SV field), 256×256 WriteableBitmap: x=sat, y=value ──
    private void RebuildShadeBitmap()
    {
        // There are 4 bytes per pixel for 256×256 pixels, which is 262,144 bytes.
        var pixels = new byte[256 * 256 * 4];
        int r = 0, g = 0, b = 0;
        for (int y = 0; y < 256; y++)
        {
            // Rows run from value 1 at the top (y=0) down to 0 at the bottom (y=255). Columns run
            // from saturation 0 on the left to 1 on the right.
            double v = 1 - y / 255.0;
            for (int x = 0; x < 256; x++)
            {
                double s = x / 255.0;
                ThemeColor.FromHsv(_hue, s, v, out r, out g, out b);
                int i = (y * 256 + x) * 4;
                // Bgra32 stores blue first, so r and b are swapped here. Alpha 255 makes each
                // pixel opaque.
                pixels[i] = (byte)b; pixels[i + 1] = (byte)g; pixels[i + 2] = (byte)r; pixels[i + 3] = 255;
            }
        }
        var bmp = new WriteableBitmap(256, 256, 96, 96, PixelFormats.Bgra32, null);
        bmp.WritePixels(new Int32Rect(0, 0, 256, 256), pixels, 256 * 4, 0);
        // Freezing makes the finished bitmap read-only before it becomes the image source.
        bmp.Freeze();
        ShadeImage.Source = bmp;
    }

    private void PlaceThumbs()
    {
        // Before layout the image reports 0, so default sizes stand in and the math never divides
        // by zero.
        double w = ShadeImage.ActualWidth > 0 ? ShadeImage.ActualWidth : 220.0;
        double h = ShadeImage.ActualHeight > 0 ? ShadeImage.ActualHeight : 140.0;
        // The thumb is centred on the point. For example, sat 0.5 in a width of 220 with a 10-wide
        // thumb gives a left of 105.
        System.Windows.Controls.Canvas.SetLeft(ShadeThumb, _sat * w - ShadeThumb.Width / 2);
        System.Windows.Controls.Canvas.SetTop(ShadeThumb, (1 - _val) * h - ShadeThumb.Height / 2);
        double hueH = HueBar.ActualHeight > 0 ? HueBar.ActualHeight : 140.0;
        // For example, hue 180 on a 140-tall bar puts the thumb's centre at 70.
        System.Windows.Controls.Canvas.SetTop(HueThumb, _hue / 360.0 * hueH - HueThumb.Height / 2);
        System.Windows.Controls.Canvas.SetLeft(HueThumb, 0);
    }

    /// <summary>
    /// Mouse capture keeps move events coming while the pointer leaves the image, so a drag can
    /// reach the edges.
    /// </summary>
    private void Shade_Down(object sender, MouseButtonEventArgs e) { _shadeDrag = true; ShadeImage.CaptureMouse(); PickShade(e.GetPosition(ShadeImage)); }
    private void Shade_Move(object sender, MouseEventArgs e) { if (_shadeDrag) PickShade(e.GetPosition(ShadeImage)); }
    private void Shade_Up(object sender, MouseButtonEventArgs e) { _shadeDrag = false; ShadeImage.ReleaseMouseCapture(); }
    private void PickShade(System.Windows.Point p)
    {
        double w = ShadeImage.ActualWidth > 0 ? ShadeImage.ActualWidth : 220.0;
        double h = ShadeImage.ActualHeight > 0 ? ShadeImage.ActualHeight : 140.0;
        _sat = Math.Clamp(p.X / w, 0, 1);
        // The Y axis is inverted so that the top means full value. For example, p.Y 35 of 140
        // gives a value of 0.75.
        _val = Math.Clamp(1 - p.Y / h, 0, 1);
        _notify = true; Refresh(); _notify = false;
    }

    private void Hue_Down(object sender, MouseButtonEventArgs e) { _hueDrag = true; HueBar.CaptureMouse(); PickHue(e.GetPosition(HueBar)); }
    private void Hue_Move(object sender, MouseEventArgs e) { if (_hueDrag) PickHue(e.GetPosition(HueBar)); }
    private void Hue_Up(object sender, MouseButtonEventArgs e) { _hueDrag = false; HueBar.ReleaseMouseCapture(); }
    private void PickHue(System.Windows.Point p)
    {
        double h = HueBar.ActualHeight > 0 ? HueBar.ActualHeight : 140.0;
        // For example, p.Y 70 on a 140-tall bar gives hue 180. Positions past either end are
        // clamped to 0 or 360.
        _hue = Math.Clamp(p.Y / h, 0, 1) * 360;
        _notify = true; Refresh(); _notify = false;
    }

    // ── hex text ──
    private void HexBox_LostFocus(object sender, RoutedEventArgs e) => CommitHex();
    private void HexBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) { CommitHex(); e.Handled = true; } }

    private void CommitHex()
    {
        // This ignores a commit raised while Refresh itself is writing HexBox.Text.
        if (_updating) return;
        // Valid text goes through SetHex with notify set. Invalid text is replaced by the last
        // good Hex.
        if (ThemeColor.TryParse(HexBox.Text, out _, out _, out _)) SetHex(HexBox.Text, notify: true);
        else HexBox.Text = Hex;
    }
}
