using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JalteTo.App.Dashboard;

/// <summary>
/// Transparent markup layer for a broker chart: horizontal line, trend line, arrow, rectangle and
/// note. Whatever you draw is kept as fractions of the chart, so it stays attached to the same
/// spot when the chart is resized. The None tool returns to normal interaction so the layer
/// never blocks chart clicks by accident.
/// </summary>
public sealed class ChartMarkupCanvas : Canvas
{
    public enum Tool { None, Select, Line, Horiz, Arrow, Rect, Text }

    private sealed class Mark
    {
        public Tool Kind { get; set; }
        public Point A { get; set; }
        public Point B { get; set; }
        public Color Color { get; set; }
        public string Text { get; set; } = "";
    }

    /// <summary>Stored form of a mark, with coordinates as fractions of the chart.</summary>
    public sealed record MarkData(string Kind, double Ax, double Ay, double Bx, double By, string Color, string Text);

    public event System.Action<Tool>? ToolChanged;

    private Tool _current;
    public Tool Current
    {
        get => _current;
        set
        {
            _current = value;
            _draft = null;
            // Leaving Select drops the selection so Delete cannot remove a mark the user no longer
            // sees highlighted.
            if (value != Tool.Select) _selected = null;
            // A null background lets clicks fall through to the chart, while a transparent brush
            // makes the whole layer hit-testable for drawing.
            Background = value == Tool.None ? null : Brushes.Transparent;
            Cursor = value switch
            {
                Tool.None => Cursors.Arrow,
                Tool.Select => Cursors.Hand,
                Tool.Text => Cursors.IBeam,
                _ => Cursors.Cross
            };
            InvalidateVisual();
            ToolChanged?.Invoke(value);
        }
    }

    private readonly List<Mark> _marks = new();
    private Mark? _draft;
    private Mark? _selected;
    private Point _last;
    private bool _dragging;

    public Color PenColor { get; set; } = Color.FromRgb(61, 220, 132);

    public ChartMarkupCanvas()
    {
        Background = null;
        ClipToBounds = true;
        Focusable = true;
        Cursor = Cursors.Arrow;
        MouseLeftButtonDown += OnDown;
        // Right-click cancels an in-progress tool and returns to interaction, which is what
        // people expect when they change their mind mid-drag.
        MouseRightButtonDown += (_, e) =>
        {
            if (Current == Tool.None) return;
            // Capture is released first so a drag in progress does not keep receiving mouse events
            // after the tool is cancelled.
            ReleaseMouseCapture();
            _dragging = false;
            Current = Tool.None;
            e.Handled = true;
        };
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        KeyDown += OnKey;
    }

    /// <summary>Whether anything has been drawn, so a caller can decide whether to persist it.</summary>
    public bool HasMarks => _marks.Count > 0;

    /// <summary>Fires when the drawing changes, so it can be persisted.</summary>
    public event System.Action? MarksChanged;

    public List<MarkData> Export() => _marks.Select(m => new MarkData(
        m.Kind.ToString(),
        m.A.X, m.A.Y, m.B.X, m.B.Y,
        "#" + m.Color.R.ToString("X2") + m.Color.G.ToString("X2") + m.Color.B.ToString("X2"),
        m.Text ?? "")).ToList();

    public void Import(IEnumerable<MarkData> marks)
    {
        _marks.Clear();
        foreach (var d in marks ?? System.Array.Empty<MarkData>())
        {
            // Unknown kinds and the non-drawing tools are skipped, so a bad entry is dropped
            // rather than failing the import.
            if (!System.Enum.TryParse(d.Kind, out Tool kind) || kind is Tool.None or Tool.Select) continue;
            Color color;
            // An unreadable colour falls back to the current pen colour instead of rejecting the
            // mark.
            try { color = (Color)ColorConverter.ConvertFromString(d.Color); }
            catch (System.FormatException) { color = PenColor; }
            _marks.Add(new Mark
            {
                Kind = kind,
                A = new Point(System.Math.Clamp(d.Ax, 0, 1), System.Math.Clamp(d.Ay, 0, 1)),
                B = new Point(System.Math.Clamp(d.Bx, 0, 1), System.Math.Clamp(d.By, 0, 1)),
                Color = color,
                Text = d.Text ?? ""
            });
        }
        _draft = null;
        _selected = null;
        // Import does not raise MarksChanged, so loading saved marks does not trigger a save of
        // the same data.
        InvalidateVisual();
    }

    private void Changed() => MarksChanged?.Invoke();

    public void Undo()
    {
        if (_marks.Count == 0) return;
        // Undo removes the last mark in the list, which is the last one added; deletes and drags
        // are not undone.
        _marks.RemoveAt(_marks.Count - 1);
        _selected = null;
        InvalidateVisual();
        Changed();
    }

    public void ClearMarks()
    {
        _marks.Clear();
        _draft = null;
        _selected = null;
        InvalidateVisual();
        Changed();
    }

    /// <summary>The drawing in its stored form; setting it loads a saved drawing.</summary>
    public List<MarkData> Marks
    {
        get => Export();
        set => Import(value);
    }

    /// <summary>The selected mark in its stored form, or null.</summary>
    public MarkData? Selected => _selected is null ? null : Export()[_marks.IndexOf(_selected)];

    /// <summary>Clear the drawing; false when there was nothing to remove.</summary>
    public bool Clear()
    {
        if (_marks.Count == 0) return false;
        ClearMarks();
        return true;
    }

    /// <summary>Give the selected mark a new color.</summary>
    public void RecolorSelected(Color color)
    {
        if (_selected is null) return;
        _selected.Color = color;
        InvalidateVisual();
        Changed();
    }

    /// <summary>Commit what is still pending before a save: an open note is kept as if focus had
    /// left it, and an unfinished drag is dropped.</summary>
    public void Flush()
    {
        foreach (var box in Children.OfType<TextBox>().ToList())
            box.RaiseEvent(new KeyboardFocusChangedEventArgs(Keyboard.PrimaryDevice, System.Environment.TickCount, box, null)
                { RoutedEvent = LostKeyboardFocusEvent });
        _draft = null;
    }

    private void OnDown(object sender, MouseButtonEventArgs e)
    {
        if (Current == Tool.None) return;
        // Take keyboard focus so the Delete, Ctrl+Z and Escape keys reach this canvas.
        Focus();
        Point p = e.GetPosition(this);
        // Capture keeps move and release events coming even if the pointer leaves the layer
        // mid-drag.
        CaptureMouse();
        _last = p;
        if (Current == Tool.Select)
        {
            _selected = Hit(p);
            _dragging = _selected != null;
            InvalidateVisual();
            return;
        }
        if (Current == Tool.Text) { PlaceText(p); return; }
        _draft = new Mark { Kind = Current, Color = PenColor, A = Norm(p), B = Norm(p) };
        // A horizontal line needs no drag, so it is committed on the press and B is pinned to the
        // right edge at the same level.
        if (Current == Tool.Horiz) { _draft.B = new Point(1, _draft.A.Y); _marks.Add(_draft); _draft = null; InvalidateVisual(); ReleaseMouseCapture(); Changed(); }
    }

    private void OnMove(object sender, MouseEventArgs e)
    {
        var p = e.GetPosition(this);
        if (_dragging && _selected != null && e.LeftButton == MouseButtonState.Pressed)
        {
            var d = new Vector(p.X - _last.X, p.Y - _last.Y);
            Shift(_selected, d);
            _last = p;
            InvalidateVisual();
            return;
        }
        if (_draft == null) return;
        _draft.B = Current == Tool.Horiz ? new Point(1, _draft.A.Y) : Norm(p);
        InvalidateVisual();
    }

    private void OnUp(object sender, MouseButtonEventArgs e)
    {
        ReleaseMouseCapture();
        // Only a completed drag of a selected mark is reported, not a bare click that selected it.
        if (_dragging && _selected != null) Changed();
        _dragging = false;
        if (_draft == null) return;
        var m = _draft;
        // The release point is used rather than the last move, so a fast release still lands where
        // the button came up.
        m.B = Current == Tool.Horiz ? new Point(1, _draft.A.Y) : Norm(e.GetPosition(this));
        // A click without a drag would otherwise leave an invisible zero-size mark behind.
        if (Current is Tool.Line or Tool.Arrow or Tool.Rect && System.Math.Abs(m.B.X - m.A.X) < 0.01 && System.Math.Abs(m.B.Y - m.A.Y) < 0.01)
        {
            _draft = null;
            InvalidateVisual();
            return;
        }
        _marks.Add(m);
        _draft = null;
        InvalidateVisual();
        Changed();
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete && _selected != null)
        {
            _marks.Remove(_selected);
            _selected = null;
            InvalidateVisual();
            Changed();
            e.Handled = true;
        }
        else if (e.Key == Key.Z && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
        {
            Undo();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape) { Current = Tool.None; e.Handled = true; }
    }

    private void PlaceText(Point p)
    {
        var box = new TextBox { Width = 180, FontSize = 13, Padding = new Thickness(4, 2, 4, 2) };
        SetLeft(box, p.X);
        SetTop(box, p.Y);
        Children.Add(box);
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                var text = (box.Text ?? "").Trim();
                Children.Remove(box);
                if (text.Length > 0)
                {
                    // Notes are capped at 80 characters. A and B are both the anchor because a
                    // note has no second point.
                    _marks.Add(new Mark { Kind = Tool.Text, Color = PenColor, A = Norm(p), B = Norm(p), Text = text.Length > 80 ? text[..80] : text });
                    InvalidateVisual();
                    Changed();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Children.Remove(box);
                e.Handled = true;
            }
        };
        // Clicking elsewhere commits the note rather than discarding it — discarding silently
        // looked like markup had failed.
        box.LostKeyboardFocus += (_, _) =>
        {
            // Return and Escape remove the box before focus leaves it; this check stops that same
            // note from being added a second time.
            if (!Children.Contains(box)) return;
            var text = (box.Text ?? "").Trim();
            Children.Remove(box);
            if (text.Length > 0)
            {
                _marks.Add(new Mark { Kind = Tool.Text, Color = PenColor, A = Norm(p), B = Norm(p), Text = text.Length > 80 ? text[..80] : text });
                InvalidateVisual();
                Changed();
            }
        };
        // Focus is deferred until the box is in the visual tree; calling it directly can fail
        // while layout is still pending.
        Dispatcher.BeginInvoke(() => box.Focus());
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Marks are drawn in list order, so later marks paint on top, matching the topmost-first
        // order in Hit.
        foreach (var m in _marks) Draw(dc, m, m == _selected);
        if (_draft != null) Draw(dc, _draft, false);
    }

    private void Draw(DrawingContext dc, Mark m, bool selected)
    {
        // Brush and pen are frozen because a frozen Freezable is cheaper to render.
        var brush = new SolidColorBrush(m.Color);
        brush.Freeze();
        var pen = new Pen(brush, selected ? 2.6 : 1.8) { LineJoin = PenLineJoin.Round };
        pen.Freeze();
        Point a = Pix(m.A), b = Pix(m.B);
        switch (m.Kind)
        {
            case Tool.Horiz:
                dc.DrawLine(pen, new Point(0, a.Y), new Point(ActualWidth, a.Y));
                break;
            case Tool.Rect:
                dc.DrawRectangle(null, pen, new Rect(a, b));
                break;
            case Tool.Arrow:
                dc.DrawLine(pen, a, b);
                ArrowHead(dc, pen, a, b);
                break;
            case Tool.Text:
                var ft = new FormattedText(m.Text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 13, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(ft, a);
                break;
            default:
                dc.DrawLine(pen, a, b);
                break;
        }
    }

    private static void ArrowHead(DrawingContext dc, Pen pen, Point a, Point b)
    {
        var v = b - a;
        // Below 4px the direction is too short to normalise reliably, so no head is drawn.
        if (v.Length < 4) return;
        v.Normalize();
        var n = new Vector(-v.Y, v.X);
        Point tip = b;
        // The head is two 10px strokes back from the tip, each offset 5px sideways along the
        // normal.
        dc.DrawLine(pen, tip, tip - v * 10 + n * 5);
        dc.DrawLine(pen, tip, tip - v * 10 - n * 5);
    }

    /// <summary>Topmost mark whose geometry is within ~6px of the point.</summary>
    private Mark? Hit(Point p)
    {
        // Scanning from the end picks the most recently added mark when marks overlap.
        for (var i = _marks.Count - 1; i >= 0; i--)
        {
            var m = _marks[i];
            Point a = Pix(m.A), b = Pix(m.B);
            if (m.Kind == Tool.Text)
            {
                // One short line of the note is all the area it occupies.
                if (new Rect(a, new Size(120, 20)).Contains(p)) return m;
                continue;
            }
            if (m.Kind == Tool.Rect)
            {
                var r = new Rect(a, b);
                // A rectangle is hit anywhere inside it, plus a 4px margin so thin edges are easy
                // to grab.
                r.Inflate(4, 4);
                if (r.Contains(p)) return m;
                continue;
            }
            if (m.Kind == Tool.Horiz)
            {
                if (System.Math.Abs(p.Y - a.Y) < 6) return m;
                continue;
            }
            if (Dist(p, a, b) < 6) return m;
        }
        return null;
    }

    private void Shift(Mark m, Vector d)
    {
        // Dividing by at least 1 keeps a drag on a zero-size layer finite, but fractions are not
        // clamped here, so a mark can be dragged past 0..1 until the next Import clamps it.
        var dx = d.X / System.Math.Max(ActualWidth, 1);
        var dy = d.Y / System.Math.Max(ActualHeight, 1);
        m.A = new Point(m.A.X + dx, m.A.Y + dy);
        if (m.Kind != Tool.Text && m.Kind != Tool.Horiz)
            m.B = new Point(m.B.X + dx, m.B.Y + dy);
        else if (m.Kind == Tool.Horiz)
        {
            // A horizontal line keeps spanning the chart; moving it only shifts its level.
            m.A = new Point(0, m.A.Y);
            m.B = new Point(1, m.A.Y);
        }
    }

    /// <summary>
    /// Zero size yields 0 instead of NaN or infinity. Example: x=300 on a 600px-wide layer stores
    /// 0.5.
    /// </summary>
    private Point Norm(Point p) => new(ActualWidth <= 0 ? 0 : System.Math.Clamp(p.X / ActualWidth, 0, 1),
                                              ActualHeight <= 0 ? 0 : System.Math.Clamp(p.Y / ActualHeight, 0, 1));
    private Point Pix(Point n) => new(n.X * ActualWidth, n.Y * ActualHeight);

    private static double Dist(Point p, Point a, Point b)
    {
        var v = b - a;
        double len2 = v.LengthSquared;
        // Under one pixel of length the segment is treated as a point, so the projection never
        // divides by a near-zero length.
        if (len2 < 1) return (p - a).Length;
        // Projection of p onto the segment, clamped to its ends. Example: a=(0,0), b=(10,0),
        // p=(15,3) gives t=1 and a distance of 3 from b.
        double t = System.Math.Clamp((p - a) * v / len2, 0, 1);
        return (p - (a + v * t)).Length;
    }
}
