using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace JalteTo.App.Dashboard {

    /// <summary>
    /// One stop of a CycleChip cycle: a key that means something to the caller, a plain-
    /// English name, and either a Path data string (a glyph) or a short Text label.
    /// Dashed draws the glyph's stroke dashed.
    /// </summary>
    public sealed record CycleOption(string Key, string Name, string? Glyph = null,
        string? Text = null, bool Dashed = false);

    /// <summary>
    /// Cycle control: one chip that steps through a fixed list of stops in order when
    /// left-clicked; right-click resets it to the default stop. Colours come from the
    /// SetupHdr resources and are resolved at paint time.
    /// </summary>
   public sealed class CycleChip : Border {
        public string Title { get; set; } = "";
        public string DefaultKey { get; set; } = "";
        public int Index { get; private set; }
        /// <summary>
        /// With no stops the chip reports DefaultKey, so Key and IsDefault stay usable before
        /// SetOptions runs.
        /// </summary>
        public string Key => _options.Count == 0 ? DefaultKey : _options[Index].Key;
        public bool IsDefault => Key == DefaultKey;

        /// <summary>
        /// Paints the chip at full strength with its current stop's colour even while it
        /// rests at its default stop, and makes a click on the current stop still raise Changed.
        /// </summary>
        public bool Lit { get; set; }

        /// <summary>
        /// Optional tooltip lines replacing the default "Click" / "Right-click" lines.
        /// When this is null a chip shows the default lines.
        /// </summary>
        public Func<CycleChip, System.Collections.Generic.IEnumerable<string>>? TipLines { get; set; }

        /// <summary>
        /// Optional extra line appended to this chip's tooltip.
        /// </summary>
        public string? Extra { get; set; }

        /// <summary>True when the last click was a right-click reset.</summary>
        public bool LastWasReset { get; private set; }

        /// <summary>
        /// Weak references to live chips, repainted by <see cref="RepaintAll"/>.
        /// </summary>
        private static readonly System.Collections.Generic.List<System.WeakReference<CycleChip>> Live = new System.Collections.Generic.List<System.WeakReference<CycleChip>>();

        /// <summary>Raised when a click changes the stop, or on any click of a Lit chip.</summary>
        public event Action<CycleChip>? Changed;

        public void SetOptions(string title, IReadOnlyList<CycleOption> options, string? defaultKey) {
            // A default key that matches no stop leaves Index at 0, the first stop, because
            // FindIndex returns -1 and Math.Max lifts it to 0.
            Title = title; _options = options; DefaultKey = defaultKey!; Index = Math.Max(0, FindIndex(defaultKey!));
            Paint(animate: false);
        }

        /// <summary>
        /// Per-stop colour, by stop key: either a brush or a resource key resolved at paint time.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, object> _colors = new();

        public void SetColor(string key, object? brushOrResourceKey) {
            if (brushOrResourceKey == null) _colors.Remove(key); else _colors[key] = brushOrResourceKey;
            Paint(animate: false);
        }

        /// <summary>
        /// Selects a stop by key, falling back to the default stop. Raises Changed only when
        /// <paramref name="notify"/> is set.
        /// </summary>
        public void Select(string? key, bool notify = false) {
            int i = FindIndex(key ?? DefaultKey);
            // An unknown key falls back to the default stop, and to stop 0 when the default is
            // unknown too, so Index stays in range for a non-empty list.
            if (i < 0) i = Math.Max(0, FindIndex(DefaultKey));
            // Compared before Index is overwritten; a right-click on a chip already at its default
            // leaves changed false and raises Changed only when Lit.
            var changed = i != Index;
            Index = i; Paint(animate: notify);
            if (notify && changed) Changed?.Invoke(this);
            else if (notify && Lit) {
                // Nothing visible changed (clicking the already-current state again), but
                // a Lit chip's consumer still needs to know the click happened.
                Changed?.Invoke(this);
            }
        }

        public void Refresh() => Paint(animate: false);

        /// <summary>Repaints every live cycle chip (the chip's colours are resolved at paint
        /// time, not templated). Dead chips are pruned as it goes.</summary>
        public static void RepaintAll() {
            // Pruning first keeps the list from growing with chips the garbage collector has
            // already taken.
            Live.RemoveAll(w => !w.TryGetTarget(out _));
            // TryGetTarget is checked again because a chip may be collected between the prune and
            // the loop.
            foreach (var w in Live) if (w.TryGetTarget(out var c)) c.Paint(animate: false);
        }

        private System.Nullable<System.Windows.Media.Color> Resolve(object? brushOrKey) =>
            PillContrast.ColorOf(brushOrKey as System.Windows.Media.Brush ?? TryFindResource((string)brushOrKey!) as System.Windows.Media.Brush);

        private int FindIndex(string key) { for (int i = 0; i < _options.Count; i++) if (_options[i].Key == key) return i; return -1; }

        private void Paint(bool animate) {
            // Every step below indexes _options[Index], so an empty list must stop here; before
            // SetOptions the chip keeps whatever it last showed.
            if (_options.Count == 0) return;
            var o = _options[Index];
            _glyph.Visibility = o.Glyph != null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            _text.Visibility = o.Glyph == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            if (o.Glyph != null) {
                _path.Data = System.Windows.Media.Geometry.Parse(o.Glyph);
                _path.StrokeDashArray = o.Dashed ? new System.Windows.Media.DoubleCollection { 1.4, 1.2 } : null;
            }
            _text.Text = o.Text ?? "";
            // Full strength only once the cycle has left its default stop, or when Lit.
            bool active = !IsDefault || Lit;
            // The bar style applies only when the theme defines this resource as the boolean true;
            // a missing or non-bool resource means ink colouring.
            bool headerPill = TryFindResource("SetupHdr.PillHeader") is bool b && b;
            var pill = PillContrast.ColorOf(TryFindResource("SetupHdr.PillBack") as Brush);
            // Collapsed on every paint so a bar from an earlier header-pill stop does not remain
            // once the stop rests or uses ink colouring.
            _bar.Visibility = System.Windows.Visibility.Collapsed;   // shown below if this stop needs one
            if (active) {
                // Per-stop colour from SetColor, else the shared accent.
                var c = _colors.TryGetValue(o.Key, out var k) ? k : "SetupHdr.Accent";
                var ac = Resolve(c);
                // The contrast fix needs both colours as concrete values; if either resource fails
                // to resolve to a brush with a colour, the raw brush or key is applied instead.
                if (ac.HasValue && pill.HasValue) {
                    // Colour adjusted for contrast against the pill. On a header pill the ink stays
                    // and a bar along the bottom edge carries the colour instead.
                    var readable = new System.Windows.Media.SolidColorBrush(PillContrast.Fix(ac.Value, pill.Value, 3));
                    // Freezing is done before the one brush is shared across the path, text, bar,
                    // wash and dot.
                    readable.Freeze();
                    // Each branch sets stroke and foreground, replacing the PillInk references a
                    // resting paint may have left, so no earlier state carries over.
                    if (headerPill) {
                        _path.SetResourceReference(Shape.StrokeProperty, "SetupHdr.PillInk");
                        _text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SetupHdr.PillInk");
                        _bar.Fill = readable;
                        _bar.Visibility = System.Windows.Visibility.Visible;
                    } else {
                        _path.Stroke = readable;
                        _text.Foreground = readable;
                    }
                    _wash.Fill = readable; _dot.Fill = readable;
                } else {
                    // A string stop colour is bound as a dynamic resource here, so a theme swap
                    // updates these parts even without RepaintAll.
                    Ink(_path, Shape.StrokeProperty, c); Ink(_text, TextBlock.ForegroundProperty, c); Ink(_wash, Shape.FillProperty, c); Ink(_dot, Shape.FillProperty, c);
                }
                _wash.Visibility = System.Windows.Visibility.Visible; _dot.Visibility = System.Windows.Visibility.Visible;
            } else {
                // Resting state
                _path.SetResourceReference(Shape.StrokeProperty, "SetupHdr.PillInk");
                _text.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SetupHdr.PillInk");
                _wash.Visibility = System.Windows.Visibility.Collapsed; _dot.Visibility = System.Windows.Visibility.Collapsed;
            }

            // The tooltip is rebuilt on every paint because its "Click:" line names the next stop,
            // which moves with Index.
            ToolTip = BuildTip(o);

            if (animate) {
                // The scale centre of 16,14 is in chip coordinates; each animated paint replaces
                // the transform rather than stacking onto it.
                var t = new ScaleTransform(1, 1, 16, 14);
                RenderTransform = t;
                // Each click pops the chip from 86% to full size over 180 ms; only painting with
                // animate set does this, so programmatic Select without notify stays still.
                var a = new DoubleAnimation(0.86, 1.0, TimeSpan.FromMilliseconds(180));
                t.BeginAnimation(ScaleTransform.ScaleXProperty, a);
                t.BeginAnimation(ScaleTransform.ScaleYProperty, a);
            }
        }

        /// <summary>
        /// Sets a brush-valued dependency property either as a direct brush or as a
        /// <c>DynamicResource</c> when the colour is a resource key string.
        /// </summary>
        private static void Ink(FrameworkElement el, System.Windows.DependencyProperty dp, object? color) {
            if (color is System.Windows.Media.Brush b) el.SetValue(dp, b);
            else el.SetResourceReference(dp, (string)color!);
        }

        private System.Windows.Controls.StackPanel BuildTip(CycleOption o) {
            var panel = new StackPanel { MaxWidth = 260 };
            panel.Children.Add(new TextBlock { Text = Title + ": " + o.Name, FontWeight = System.Windows.FontWeights.SemiBold, FontSize = 13 });
            // A TipLines delegate replaces both default lines entirely, and Extra is still
            // appended after it.
            foreach (var line in TipLines?.Invoke(this) ?? DefaultLines(o)) panel.Children.Add(new TextBlock { Text = line, FontSize = 11.5, Opacity = 0.75, TextWrapping = System.Windows.TextWrapping.Wrap });
            if (!string.IsNullOrEmpty(Extra)) panel.Children.Add(new TextBlock { Text = Extra, FontSize = 11.5, Opacity = 0.75, TextWrapping = System.Windows.TextWrapping.Wrap });
            return panel;
        }

        private System.Collections.Generic.IEnumerable<string> DefaultLines(CycleOption o) {
            // Uses the same wrap as a left-click so the tooltip names the stop the click will
            // actually select.
            var next = _options[(Index + 1) % _options.Count];
            yield return "Click: " + next.Name;
            yield return "Right-click: reset to " + _options[Math.Max(0, FindIndex(DefaultKey))].Name;
        }

        // Glyphs in the Path.Data mini-language, stroked inside a Viewbox.
        public const string GlyphAll = "M7.2,5 A2.2,2.2 0 1 1 2.8,5 A2.2,2.2 0 1 1 7.2,5 Z M13.2,5 A2.2,2.2 0 1 1 8.8,5 A2.2,2.2 0 1 1 13.2,5 Z M7.2,11 A2.2,2.2 0 1 1 2.8,11 A2.2,2.2 0 1 1 7.2,11 Z M13.2,11 A2.2,2.2 0 1 1 8.8,11 A2.2,2.2 0 1 1 13.2,11 Z";
        public const string GlyphCircle = "M13.8,8 A5.8,5.8 0 1 1 2.2,8 A5.8,5.8 0 1 1 13.8,8 Z";
        public const string GlyphPin = "M13.8,8 A5.8,5.8 0 1 1 2.2,8 A5.8,5.8 0 1 1 13.8,8 Z M8,4.8 L8,8 L10.2,9.6";
        public const string GlyphHit = "M3.2,8.4 L6.2,11.4 L12.8,4.6";                 // check
        public const string GlyphMiss = "M4,4 L12,12 M12,4 L4,12";                       // X
        // hourglass
        public const string GlyphExpired = "M4.5,2 L11.5,2 M4.5,14 L11.5,14 M5,2 C5,5.5 11,6 11,8 C11,10 5,10.5 5,14 M11,2 C11,5.5 5,6 5,8 C5,10 11,10.5 11,14";
        public const string GlyphNewest = "M5,3 L5,13 M2.5,10.5 L5,13 L7.5,10.5 M10,4 L14,4 M10,7.5 L13,7.5 M10,11 L12,11";
        public const string GlyphOldest = "M5,13 L5,3 M2.5,5.5 L5,3 L7.5,5.5 M10,4 L12,4 M10,7.5 L13,7.5 M10,11 L14,11";  // asc: small line on top, biggest at the bottom
        // magnifier
        public const string GlyphSearch = "M11.5,7 A4.5,4.5 0 1 1 2.5,7 A4.5,4.5 0 1 1 11.5,7 Z M10.5,10.5 L13.5,13.5";

        private readonly System.Windows.Shapes.Path _path;
        private readonly System.Windows.Controls.Viewbox _glyph;
        private readonly TextBlock _text;
        private readonly System.Windows.Shapes.Rectangle _wash, _hover;
        private readonly System.Windows.Shapes.Ellipse _dot;
        private readonly System.Windows.Shapes.Rectangle _bar;
        private IReadOnlyList<CycleOption> _options;
        private void OnChipLoaded(object sender, System.Windows.RoutedEventArgs e) => Paint(animate: false);
        private void OnChipMouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => _hover.Visibility = System.Windows.Visibility.Visible;
        private void OnChipMouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => _hover.Visibility = System.Windows.Visibility.Collapsed;
        /// <summary>
        /// Wraps past the last stop back to the first: with 3 stops at Index 2, (2 + 1) % 3 = 0.
        /// With no stops it selects the default key, so the empty list never reaches the modulo.
        /// </summary>
        private void OnChipLeftClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; LastWasReset = false; Select(_options.Count == 0 ? DefaultKey : _options[(Index + 1) % _options.Count].Key, notify: true); }
        /// <summary>
        /// LastWasReset is set before Select so a Changed handler can already read it.
        /// </summary>
        private void OnChipRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; LastWasReset = true; Select(DefaultKey, notify: true); }
    }
}
