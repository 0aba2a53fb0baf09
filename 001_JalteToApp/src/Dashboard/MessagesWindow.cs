namespace JalteTo.App.Dashboard;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>A button that shows a glyph, its text, an optional meta line, a thin progress bar and an
/// optional close button, each from a named part of its template. The glyph can be set spinning.</summary>
public sealed class NoticePill : Button
{
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(NoticePill), new PropertyMetadata(Brushes.Teal));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(NoticePill), new PropertyMetadata("\uE946"));

    public static readonly DependencyProperty MetaProperty =
        DependencyProperty.Register(nameof(Meta), typeof(string), typeof(NoticePill), new PropertyMetadata(null, (d, _) => ((NoticePill)d).Sync()));

    /// <summary>0–1 of this message's own life when one is set, NaN when none is; NaN hides the bar.</summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(NoticePill), new PropertyMetadata(double.NaN, (d, _) => ((NoticePill)d).Sync()));

    /// <summary>While true the glyph turns.</summary>
    public static readonly DependencyProperty SpinningProperty =
        DependencyProperty.Register(nameof(Spinning), typeof(bool), typeof(NoticePill), new PropertyMetadata(false, (d, _) => ((NoticePill)d).Sync()));

    public static readonly DependencyProperty CanCloseProperty =
        DependencyProperty.Register(nameof(CanClose), typeof(bool), typeof(NoticePill), new PropertyMetadata(false, (d, _) => ((NoticePill)d).Sync()));

    public static readonly DependencyProperty CloseTipProperty =
        DependencyProperty.Register(nameof(CloseTip), typeof(string), typeof(NoticePill), new PropertyMetadata("Hide this reminder"));

    public Brush Accent { get => (Brush)GetValue(AccentProperty); set => SetValue(AccentProperty, value); }
    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    public string? Meta { get => (string?)GetValue(MetaProperty); set => SetValue(MetaProperty, value); }
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public bool Spinning { get => (bool)GetValue(SpinningProperty); set => SetValue(SpinningProperty, value); }
    public bool CanClose { get => (bool)GetValue(CanCloseProperty); set => SetValue(CanCloseProperty, value); }
    public string CloseTip { get => (string)GetValue(CloseTipProperty); set => SetValue(CloseTipProperty, value); }

    FrameworkElement? _meta, _bar, _icon;
    Button? _close;
    bool _spinning;

    public static readonly RoutedEvent CloseClickEvent =
        EventManager.RegisterRoutedEvent(nameof(CloseClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NoticePill));

    /// <summary>The close button's click, for the pill's host. The click itself is marked handled so it
    /// does not also count as a click on the pill.</summary>
    public event RoutedEventHandler? CloseClick
    {
        add => AddHandler(CloseClickEvent, value);
        remove => RemoveHandler(CloseClickEvent, value);
    }

    public NoticePill() => SizeChanged += (_, _) => Sync();

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _meta = GetTemplateChild("PART_Meta") as FrameworkElement;
        _bar = GetTemplateChild("PART_Bar") as FrameworkElement;
        _icon = GetTemplateChild("PART_Icon") as FrameworkElement;
        // Unhook the old close button before taking the new one, so a re-templated pill does not
        // keep handling clicks from a discarded part.
        if (_close != null) _close.Click -= Close_Click;
        _close = GetTemplateChild("PART_Close") as Button;
        if (_close != null) _close.Click += Close_Click;
        // A new template brings a new icon element, so the cached spin state is reset to let Sync
        // start the animation again if Spinning is already true.
        _spinning = false;
        Sync();
    }

    void Close_Click(object sender, RoutedEventArgs e)
    {
        // Marking the click handled stops it bubbling into the pill itself, which would otherwise
        // also fire the pill's own Click.
        e.Handled = true;
        RaiseEvent(new RoutedEventArgs(CloseClickEvent, this));
    }

    void Sync()
    {
        if (_meta != null) _meta.Visibility = string.IsNullOrWhiteSpace(Meta) ? Visibility.Collapsed : Visibility.Visible;
        if (_close != null) _close.Visibility = CanClose ? Visibility.Visible : Visibility.Collapsed;
        if (_bar != null)
        {
            double f = Progress;
            // A NaN progress or a pill not yet laid out hides the bar; the SizeChanged handler in
            // the constructor runs this again once a width exists.
            if (double.IsNaN(f) || ActualWidth <= 0) _bar.Visibility = Visibility.Collapsed;
            else
            {
                _bar.Visibility = Visibility.Visible;
                // The bar leaves 36 pixels of the pill's width unused and never shrinks below 2;
                // at 136 wide and Progress 0.5 it is 50 wide.
                _bar.Width = Math.Max(2, Math.Clamp(f, 0, 1) * Math.Max(0, ActualWidth - 36));
            }
        }
        // Comparing against the last applied state means the animation is restarted only when
        // Spinning actually flips, not on every resize or property change.
        if (_icon != null && Spinning != _spinning)
        {
            _spinning = Spinning;
            var rt = _icon.RenderTransform as RotateTransform;
            // A frozen or missing transform cannot be animated, so a fresh RotateTransform centred
            // on the glyph replaces it.
            if (rt is null || rt.IsFrozen)
            {
                rt = new RotateTransform();
                _icon.RenderTransformOrigin = new Point(.5, .5);
                _icon.RenderTransform = rt;
            }
            rt.BeginAnimation(RotateTransform.AngleProperty,
                _spinning ? new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(1.4)) { RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever } : null);
        }
    }
}

/// <summary>
/// Shows one of its visible children at a time; <see cref="Next"/> steps to the following one, so
/// nothing is ever stacked or permanently hidden. The shown child fades in when it changes.
/// </summary>
public sealed class NoticeSlot : Panel
{
    int _offset;
    UIElement? _shown, _lastShown;

    public NoticeSlot() => ClipToBounds = true;

    /// <summary>The notice the next wheel step would show — same order as the slot, so the wheel's
    /// tooltip describes what the wheel will actually do.</summary>
    public UIElement? Following { get; private set; }
    /// <summary>Messages due to be read, whether or not the wheel has reached one of them yet.</summary>
    public int DueCount { get; private set; }

    public void Next() { _offset++; InvalidateMeasure(); }

    UIElement? Pick()
    {
        var due = InternalChildren.Cast<UIElement>().Where(c => c.Visibility == Visibility.Visible).ToList();
        if (due.Count != DueCount)
        {
            DueCount = due.Count;
            // When the due set changes size the offset is kept, so the wheel does not jump back;
            // it only resets once one or no notice is left.
            if (due.Count <= 1) _offset = 0;
        }
        // Both indexes wrap by modulo, so any offset stays in range; with three due notices and
        // offset 4, the shown one is index 1 and Following is index 2.
        Following = due.Count > 1 ? due[(_offset + 1) % due.Count] : null;
        return due.Count == 0 ? null : due[_offset % due.Count];
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        int before = DueCount;
        _shown = Pick();
        foreach (UIElement c in InternalChildren) c.Measure(availableSize);
        // The event is posted rather than raised here because handlers may change layout, which
        // must not happen inside a measure pass.
        if (before != DueCount || !ReferenceEquals(_shown, _lastShown))
            Dispatcher.BeginInvoke(() => QueueChanged?.Invoke());   // keep the wheel tooltip true
        // The panel sizes itself to the shown child alone; the other children are measured only so
        // their DesiredSize is ready when they are picked.
        return _shown?.DesiredSize ?? new Size(0, 0);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (UIElement c in InternalChildren)
            if (ReferenceEquals(c, _shown))
                c.Arrange(new Rect(0, 0, c.DesiredSize.Width, finalSize.Height));
            else
                c.Arrange(new Rect(new Point(-100000, 0), c.DesiredSize));
        // The fade runs only when a different child becomes shown, not on every arrange pass.
        if (_shown != null && !ReferenceEquals(_shown, _lastShown))
            _shown.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)));
        _lastShown = _shown;
        return finalSize;
    }

    /// <summary>Raised whenever the shown notice or the due count changes, so the window's badge and
    /// tooltip can follow.</summary>
    public event Action? QueueChanged;
}

public static class MessagesWindow
{
    public static event Action<int>? UnreadChanged;
    public static void RaiseUnread(int unread) => UnreadChanged?.Invoke(unread);
}
