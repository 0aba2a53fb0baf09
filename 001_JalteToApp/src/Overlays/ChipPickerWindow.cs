/*
 * Runs a modal dialog that lists every ConvergenceIndicators entry as a checkbox, grouped by Group
 * and filtered by a search box. The dialog also offers quick-set buttons that add ids, a Clear
 * button and a picked count. _picked is the single selection state: it is seeded from the caller,
 * changed by checkbox events and buttons, and read back through Selected after OK. Render rebuilds
 * the whole list from _picked on each search change or button press, so picks hidden by the filter
 * are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using JalteTo.App.Commentary;
using JalteTo.App.Overlays;
using JalteTo.Core.Market;

namespace JalteTo.App.Overlays;

/// <summary>Every convergence indicator as a checkbox, grouped by indicator
/// group, with a search box.</summary>
public sealed class ChipPickerWindow : Window
{
    /// <summary>
    /// The comparer ignores case, so an id passed in as "VS_SPIKE" still ticks "vs_spike".
    /// Duplicates collapse to one.
    /// </summary>
    private readonly HashSet<string> _picked;
    private readonly StackPanel _list = new();
    private readonly TextBox _search = CommentaryWindow.Field(300, "");
    private readonly TextBlock _count = new() { VerticalAlignment = System.Windows.VerticalAlignment.Center, FontSize = 12 };

    /// <summary>
    /// Fixed quick-set ids. A click adds only the ones the catalog actually lists.
    /// </summary>
    private static readonly (string Category, string[] Ids)[] Sets =
    {
        ("Volume and squeeze", new[] { "vs_spike", "bb_squeeze", "va_squeeze", "cy_compression" }),
        ("Breakouts", new[] { "bb_bull", "bb_bear", "rt_breakout", "rt_breakdown", "cy_squeeze_up", "cy_squeeze_down" }),
        ("Value area", new[] { "val_bounce", "vah_flip", "vah_warn", "reject_val", "val_defended", "vah_hold" }),
        ("Momentum", new[] { "macd_bull", "macd_bear", "rs_rising", "rs_falling", "rs_oversold", "rs_overbought" }),
    };

    public ChipPickerWindow(string ticker, IEnumerable<string> current, Window owner)
    {
        _picked = new HashSet<string>(current, StringComparer.OrdinalIgnoreCase);
        Title = "Chips to announce · " + ticker;
        Width = 560;
        double want = 720;
        var screen = SystemParameters.WorkArea;
        // For example, a work area 768 high gives 0.85 × 768 = 652.8, below 720, so the window is
        // 652.8 tall. A work area 1040 high gives 884, so the height stays at 720.
        Height = Math.Min(want, screen.Height * 0.85);
        Owner = owner;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WizardWindow.Apply(this);

        var root = new DockPanel { Margin = new Thickness(16, 12, 16, 12) };

        var head = new StackPanel();
        head.Children.Add(new TextBlock
        {
            Text = "When one of these chips turns on for " + ticker + ", Max says so (\"VS spike lights up on " + ticker + "\"). Pick a few; too many makes it chatty.",
            Foreground = CommentaryWindow.Frozen("#C9D6E2"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        });
        _search.TextChanged += (_, _) => Render();
        var searchRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        searchRow.Children.Add(new TextBlock { Text = "Search", Foreground = CommentaryWindow.Frozen("#8B9BB0"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        searchRow.Children.Add(_search);
        head.Children.Add(searchRow);

        // Quick sets add, never replace, so a card that already has chips
        // keeps what it had.
        var setsRow = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        setsRow.Children.Add(new TextBlock { Text = "Quick sets:", Foreground = CommentaryWindow.Frozen("#8B9BB0"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        foreach (var (name, ids) in Sets)
        {
            var b = new Button { Content = "+ " + name, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 4) };
            // UnionWith keeps earlier picks. The Where drops any set id the catalog lacks. Render
            // then re-ticks the boxes from _picked.
            b.Click += (_, _) => { _picked.UnionWith(ids.Where(id => ConvergenceIndicators.All.Any(i => i.Id == id))); Render(); };
            setsRow.Children.Add(b);
        }
        var clear = new Button { Content = "Clear", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 4) };
        clear.Click += (_, _) => { _picked.Clear(); Render(); };
        setsRow.Children.Add(clear);
        head.Children.Add(setsRow);
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);

        var bottom = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var ok = new Button { Content = "OK", MinWidth = 90, IsDefault = true };
        ok.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        // Setting DialogResult closes the dialog and returns true. The Cancel button is IsCancel,
        // so Escape or a click closes it with false.
        ok.Click += (_, _) => DialogResult = true;
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        _count.Foreground = CommentaryWindow.Frozen("#8B9BB0");
        bottom.Children.Add(_count);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        var border = new Border
        {
            BorderBrush = CommentaryWindow.Frozen("#2A3A44"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 6, 10, 6),
        };
        // The bordered list is the DockPanel's last child, so it fills the space between head and
        // bottom and scrolls when it is taller.
        border.Child = new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(border);

        Content = root;
        Render();
        Loaded += (_, _) => _search.Focus();
    }

    /// <summary>Chosen ids in catalog order, spelled as the catalog spells them.</summary>
    public List<string> Selected => ConvergenceIndicators.All
        .Select(i => i.Id).Where(_picked.Contains).ToList();

    private void Render()
    {
        _list.Children.Clear();
        string q = _search.Text.Trim();
        // GroupBy keeps groups in the order their first indicator appears in the catalog.
        foreach (var group in ConvergenceIndicators.All.GroupBy(i => i.Group))
        {
            // An empty query keeps every row. Otherwise a row stays if its label or its id
            // contains the query, ignoring case. For example, "squeeze" matches by label or by an
            // id such as "bb_squeeze".
            var rows = group.Where(i => q.Length == 0
                || i.Label.Contains(q, StringComparison.OrdinalIgnoreCase)
                || i.Id.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            // Groups with no match get no header at all.
            if (rows.Count == 0) continue;
            _list.Children.Add(new TextBlock
            {
                Text = group.Key.ToUpperInvariant(),
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = CommentaryWindow.Frozen("#2EE6C5"),
                Margin = new Thickness(0, 8, 0, 4),
            });
            foreach (var row in rows)
            {
                // Label first, colour for direction, the id small after it for
                // people who already know it and want to find it fast.
                var face = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                face.Children.Add(new TextBlock { Text = row.Label, Foreground = CommentaryWindow.Frozen("#E8EEF5"), Width = 300 });
                SetupBias bias = SetupConditionIds.Bias(row.Id);
                face.Children.Add(new TextBlock
                {
                    Text = bias switch { SetupBias.Bullish => "↑ bullish", SetupBias.Bearish => "↓ bearish", _ => "↕ neutral" },
                    Foreground = CommentaryWindow.Frozen(bias == SetupBias.Bearish ? "#FF7A6E" : bias == SetupBias.Bullish ? "#3DDC84" : "#8B9BB0"),
                    Width = 80,
                    FontSize = 11.5,
                });
                face.Children.Add(new TextBlock { Text = row.Id, Foreground = CommentaryWindow.Frozen("#5A6A78"), FontSize = 11 });
                string id = row.Id;
                // IsChecked is set in the initializer, before the handlers are attached, so
                // building a ticked box does not fire Checked.
                var check = new CheckBox { Content = face, IsChecked = _picked.Contains(id), Margin = new Thickness(0, 2, 0, 2) };
                check.Checked += (_, _) => { _picked.Add(id); UpdateCount(); };
                check.Unchecked += (_, _) => { _picked.Remove(id); UpdateCount(); };
                _list.Children.Add(check);
            }
        }
        // The count covers all of _picked, including picks hidden by the filter and any ids passed
        // in that the catalog lacks.
        UpdateCount();
    }

    /// <summary>
    /// Gives "0 chips picked", "1 chip picked" and "3 chips picked": only exactly one takes the
    /// singular.
    /// </summary>
    private void UpdateCount() => _count.Text = _picked.Count + (_picked.Count == 1 ? " chip picked" : " chips picked");
}
