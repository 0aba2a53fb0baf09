namespace JalteTo.App.Dashboard;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JalteTo.Core.Commentary;

/// <summary>
/// The play surface's host: a thirteen-frame sprite whose mouth is driven by a per-frame mouth
/// envelope (30 Hz, one digit per frame). Eyes blink and the body breathes slowly, and a line can
/// carry a reaction frame that is shown before its mouth starts.
/// </summary>
internal sealed class PlayAvatar : Border
{
    static readonly string[] Names = { "host_idle", "mouth_small", "mouth_open", "mouth_wide", "mouth_o", "mouth_ee", "mouth_mbp",
        "eyes_half", "eyes_closed", "react_hit", "react_miss", "react_news", "react_wave" };

    readonly Dictionary<string, BitmapSource> _frames = new(StringComparer.OrdinalIgnoreCase);
    readonly Image _image = new() { Stretch = Stretch.Uniform };
    readonly TextBlock _name = new() { FontSize = 11.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
    readonly Border _ring = new() { CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(2), ClipToBounds = true };
    readonly ScaleTransform _breath = new(1, 1);
    readonly DispatcherTimer _tick;
    readonly Random _rng = new();
    string _env = "";
    DateTime _talkStart;
    DateTime _reactUntil = DateTime.MinValue;
    string? _react;
    DateTime _nextBlink = DateTime.MinValue, _blinkStart = DateTime.MinValue;
    DateTime _lastLine = DateTime.Now;
    string _shown = "";
    string _folder = "";
    DateTime _folderStamp;

    public PlayAvatar()
    {
        _image.RenderTransformOrigin = new Point(.5, 1);       // the body breathes against the panel's edge
        _image.RenderTransform = _breath;
        _ring.Child = _image;
        var stack = new StackPanel();
        stack.Children.Add(_ring);
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0) };
        row.Children.Add(_name);
        stack.Children.Add(row);
        Child = stack;
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
        _nextBlink = DateTime.Now.AddSeconds(3);
        _tick = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render,
            delegate { Step(); }, Dispatcher);
        _breath.BeginAnimation(ScaleTransform.ScaleYProperty, new System.Windows.Media.Animation.DoubleAnimation(1, 1.012,
            TimeSpan.FromSeconds(2.2)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
    }

    /// <summary>The voice's own folder under the desk's when it holds a sprite set
    /// (<c>host_idle.png</c> present), else the desk's folder itself.</summary>
    public static string FolderFor(string deskFolder, Speaker voice)
    {
        string voiceFolder = Path.Combine(deskFolder, voice == Speaker.Max ? "max" : "riley");
        return File.Exists(Path.Combine(voiceFolder, "host_idle.png")) ? voiceFolder : deskFolder;
    }

    public bool HasFrames => _frames.ContainsKey("host_idle");

    /// <summary>Loads the PNGs this folder ships, with any green mat keyed out. Returns false when
    /// there are none — the host stays hidden.</summary>
    public bool Load(string folder)
    {
        try
        {
            // Same folder and nothing written since — the last answer still holds.
            DateTime stamp = !Directory.Exists(folder) ? default
                : Directory.GetFiles(folder, "*.png").Select(File.GetLastWriteTimeUtc).DefaultIfEmpty().Max();
            if (folder == _folder && stamp == _folderStamp) return HasFrames;
            _folder = folder; _folderStamp = stamp;
            // Frames are cleared before loading so a frame removed from disk does not survive from
            // the previous folder.
            _frames.Clear();
            foreach (string n in Names)
            {
                string path = Path.Combine(folder, n + ".png");
                if (File.Exists(path) && KeyGreen(path) is { } src) _frames[n] = src;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or FileFormatException)
        { _frames.Clear(); }
        // Clearing the shown name forces Show to set the image even if host_idle was already the
        // shown frame from the old set.
        _shown = ""; Show("host_idle");
        return HasFrames;
    }

    public void Apply(double size, string name, Brush accent, Brush panel, Brush ink)
    {
        _ring.Width = _ring.Height = size;
        _ring.BorderBrush = accent;
        _ring.Background = panel;
        _name.Inlines.Clear();
        _name.Inlines.Add(new Run(name) { Foreground = ink });
        _name.Inlines.Add(new Run("  ·  AI host") { Foreground = accent, FontWeight = FontWeights.Normal });
    }

    public void Start() { if (!_tick.IsEnabled) _tick.Start(); }
    public void Stop() { _tick.Stop(); _env = ""; _react = null; Show("host_idle"); }

    /// <summary>A line went out: its mouth envelope and, when a frame for it exists, the reaction the
    /// line announces. The reaction holds first; the mouth starts 250 ms before it ends.</summary>
    public void Speak(string env, string? reaction)
    {
        _env = env ?? "";
        _talkStart = DateTime.Now;
        _lastLine = DateTime.Now;
        if (reaction != null && _frames.ContainsKey("react_" + reaction))
        {
            _react = "react_" + reaction;
            _reactUntil = DateTime.Now.AddMilliseconds(reaction == "wave" ? 1800 : 1100);
            // The mouth envelope starts 250 ms before the reaction ends; those first frames fall
            // inside the reaction hold and are not shown.
            _talkStart = _reactUntil.AddMilliseconds(-250);
        }
        Start();
    }

    public double QuietSeconds => (DateTime.Now - _lastLine).TotalSeconds;

    void Step()
    {
        DateTime t = DateTime.Now;
        if (_react != null && t < _reactUntil) { Show(_react); return; }
        _react = null;
        // Frame index at 30 Hz: 500 ms after the talk start is frame 15. Before the start the
        // index is negative and the mouth stays closed.
        int f = (int)((t - _talkStart).TotalMilliseconds / (1000.0 / 30));
        if (_env.Length > 0 && f >= 0 && f < _env.Length)
        {
            // Each envelope character is a digit; anything below '0' maps to the closed mbp shape,
            // and values above 6 to the widest mouth.
            string name = (_env[f] - '0') switch
            {
                var l when l <= 0 => "mouth_mbp",
                var s when s <= 2 => "mouth_small",
                var d when d <= 4 => f / 4 % 3 == 0 ? "mouth_o" : "mouth_open",
                5 or 6 => f / 5 % 2 == 0 ? "mouth_ee" : "mouth_open",
                _ => "mouth_wide",
            };
            Show(name);
            return;
        }
        // A blink starts only when none is in progress, and talking returns before this point, so
        // blinks never interrupt speech.
        if (t >= _nextBlink && _blinkStart == DateTime.MinValue) _blinkStart = t;
        if (_blinkStart != DateTime.MinValue)
        {
            double ms = (t - _blinkStart).TotalMilliseconds;
            if (ms < 60) { Show("eyes_half"); return; }
            else if (ms < 160) { Show("eyes_closed"); return; }
            else if (ms < 220) { Show("eyes_half"); return; }
            else { _blinkStart = DateTime.MinValue; _nextBlink = t.AddMilliseconds(3000 + _rng.Next(3000)); }
        }
        Show("host_idle");
    }

    void Show(string name)
    {
        string frame = _frames.ContainsKey(name) ? name : Fallback(name);
        // Nothing is reassigned when the frame is unchanged, and a missing host_idle leaves the
        // current image in place.
        if (frame == _shown || !_frames.TryGetValue(frame, out var src)) return;
        _shown = frame;
        _image.Source = src;
    }

    /// <summary>
    /// Each fallback is checked for presence; a missing step falls straight to host_idle rather
    /// than chaining further.
    /// </summary>
    string Fallback(string name) => name switch
    {
        "mouth_wide" when _frames.ContainsKey("mouth_open") => "mouth_open",
        "mouth_o" or "mouth_ee" when _frames.ContainsKey("mouth_open") => "mouth_open",
        "mouth_open" when _frames.ContainsKey("mouth_small") => "mouth_small",
        "eyes_half" when _frames.ContainsKey("eyes_closed") => "eyes_closed",
        _ => "host_idle",
    };

    /// <summary>
    /// Decodes a PNG at 512 pixels wide and returns it with its green mat keyed to transparency — pure
    /// arithmetic, deterministic on every machine. RGBA frames without a green mat come back untouched.
    /// The result is frozen.
    /// </summary>
    static BitmapSource KeyGreen(string path)
    {
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.DecodePixelWidth = 512;
        bi.UriSource = new Uri(path, UriKind.Absolute);
        bi.EndInit();
        // Freezing the decoded image lets the format conversion and pixel copy read it without
        // thread affinity.
        bi.Freeze();
        var bgra = new FormatConvertedBitmap(bi, PixelFormats.Bgra32, null, 0);
        int w = bgra.PixelWidth, h = bgra.PixelHeight, stride = w * 4;
        var px = new byte[stride * h];
        bgra.CopyPixels(px, stride, 0);
        for (int i = 0; i < px.Length; i += 4)
        {
            int b = px[i], g = px[i + 1], r = px[i + 2];
            // Excess green is how far green rises above the stronger of red and blue; only
            // greenish pixels have a positive value.
            int excess = g - Math.Max(r, b);
            if (excess > 70) px[i + 3] = 0;                                   // pure mat: out entirely
            else
            {
                // Between 25 and 70 excess, alpha falls linearly: excess 47 gives 255 × 23 / 45 =
                // 130.
                if (excess > 25) px[i + 3] = (byte)(255 * (70 - excess) / 45);      // the halo rim: a soft falloff
                if (excess > 0) px[i + 1] = (byte)Math.Max(r, b);             // the matte: pull the green to the dominant channel
            }
        }
        var keyed = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride);
        keyed.Freeze();
        return keyed;
    }
}
