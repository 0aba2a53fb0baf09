/*
 * Edits a working copy of a ConvergenceBook: a list of named cubes, each with an L1 slot, up to
 * three L2 sets of faces joined into steps, an L3 slot, and per-cube settings. Load clones the
 * book, selects the first cube and records a serialized snapshot, which IsDirty compares against.
 * Each edit mutates the selected cube in place and then re-renders through RenderAll (list,
 * identity, editor), where RenderEditor in turn rebuilds the settings, the palette marks and the
 * Right Now line. Nothing leaves the overlay until Apply, Save or a Yes on the switch prompt; each
 * of these first validates the shared start/stop clock in CommitSchedule. A unit budget, shared
 * with other setups, gates turning cubes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.App.Dashboard;
using JalteTo.Core.Display;
using JalteTo.Core.Market;

namespace JalteTo.App.Overlays;

// Manage → Setups tab, Convergence view: build MULTIPLE cubes, each one a reversal pattern.
//   L1 ─then─▶ L2 step (all of its sets at once) ─then─▶ L3. See ConvergenceCube.
// Left column: the named cubes (＋ ⧉ ✕). Right column: the selected cube's identity,
// pattern, settings and a plain-English summary (or the empty state). Each cube carries its
// own watchlist identity (name + glyph + colour) and an Active toggle. Reuses the Manage
// styles (ManageFieldInput, PickButton, SegButton, GhostButton, MgrSecondaryButton,
// MgrPrimaryButton, BgCard, BgPanel).
public partial class ManageConvergenceOverlay : UserControl
{
    /// <summary>
    /// Filled from the catalogue in BuildPalette and from the user's setups in RefreshSetupPalette.
    /// Lookups ignore case. Entry() falls back to catalogue text for ids missing here.
    /// </summary>
    private readonly Dictionary<string, PaletteEntry> _entryById = new(StringComparer.OrdinalIgnoreCase);
    // chip controls per condition id + the group header/wrap each one lives in
    // (filtering can hide every chip in a group, so the headers hide too)
    private readonly Dictionary<string, (Border Chip, TextBlock Used)> _paletteChips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Groups in the order added: catalogue groups first, then the setup group, which
    /// RefreshSetupPalette appends here even though it is shown at the top.
    /// </summary>
    private readonly List<(TextBlock Header, WrapPanel Wrap, List<PaletteEntry> Entries)> _paletteGroups = new();
    /// <summary>
    /// "All" matches no case in MatchesBias, so every chip passes the bias filter.
    /// </summary>
    private string _paletteBias = "All";          // All / Bull / Neutral / Bear
    /// <summary>
    /// Glyph keys match exactly. Colour keys ignore case, so hex strings that differ only in letter
    /// case light the same swatch.
    /// </summary>
    private readonly Dictionary<string, Button> _glyphButtons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Button> _colorButtons = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Brush BullDot = Frozen("#3DDC84"), NeutralDot = Frozen("#8B9BB0"),
                                  BearDot = Frozen("#FF6666");

    /// <summary>
    /// Any bias other than Bull or Bear gets the neutral dot.
    /// </summary>
    private static Brush BiasBrush(SetupBias bias) => bias switch
    {
        SetupBias.Bull => BullDot,
        SetupBias.Bear => BearDot,
        _ => NeutralDot,
    };

    private static readonly Brush ChipInk = Frozen("#E8EEF5");
    private static readonly Brush ChipInk2 = Frozen("#C9D6E2");
    private static readonly Brush ChipMuted = Frozen("#8B9BB0");
    private static readonly Brush ChipTeal = Frozen("#2EE6C5");
    private static readonly Brush ChipAmber = Frozen("#F2C94C");
    private static readonly Brush PalChipBg = Frozen("#111A1F");
    private static readonly Brush PalChipLine = Frozen("#223039");
    private static readonly Brush ZoneChipBg = Frozen("#0F2522");
    private static readonly Brush ZoneChipLine = Frozen("#2A6B62");
    private static readonly Brush ZoneLine = Frozen("#2A3A44");
    private static readonly Brush PlaceholderInk = Frozen("#5D6D7E");
    /// <summary>
    /// Static, so custom colours picked in the colour dialog are shared by every instance of the
    /// overlay for the life of the process.
    /// </summary>
    private static int[] _customColors = Array.Empty<int>();

    // the visual text mirrors what Place / Choose show
    private PaletteEntry Entry(string id) => _entryById.TryGetValue(id, out var hit)
        ? hit
        : new PaletteEntry(id, ConvergenceIndicators.Label(id), "", ConvergenceIndicators.Group(id),
            SetupConditionIds.Bias(id));

    /// <summary>
    /// The glyph and colour pickers and the catalogue palette are built once here. The setup
    /// section and the cube data arrive later through Load.
    /// </summary>
    public ManageConvergenceOverlay()
    {
        InitializeComponent();
        BuildIdentityPickers();     // glyphs + colour palette are the same everywhere
        BuildPalette();             // grouped condition list
        // The Right Now timer is wired here but runs only while the overlay is visible.
        HookRightNowTimer();
    }

    // live/structure data from the dashboard so the editor isn't guessing; both null
    // when the overlay is opened outside the app, and the Right Now line then stays hidden
    public Func<IReadOnlyList<(string ticker, IReadOnlySet<string> ids)>>? BoardSignals { get; set; }
    /// <summary>
    /// Each row is (ticker, cube id, face label). UpdateRightNow keeps only rows for the selected
    /// cube's Id.
    /// </summary>
    public Func<IReadOnlyList<(string ticker, string cubeId, string? faceLabel)>>? CubeProgress { get; set; }

    public event Action<ConvergenceBook>? Saved;
    public event Action<ConvergenceBook>? Applied;
    public event Action? Closed;
    // the header's SWING toggle
    public event Action? SwitchToSwing;

    // ---------------- data -----------------

    private ConvergenceBook _book = new();
    /// <summary>
    /// Always an element of `_book.Cubes` or null. The ReferenceEquals checks in the list and in
    /// the slots rely on that.
    /// </summary>
    private ConvergenceCube? _sel;
    /// <summary>
    /// The serialized state at the last Load or Apply, or after a Yes on the switch prompt.
    /// </summary>
    private string _snapshot = "";
    /// <summary>
    /// Placeholder budget until Load supplies the real one.
    /// </summary>
    private int _unitBudget = 60;
    /// <summary>
    /// Set while code writes into NameBox or HexBox, so their TextChanged handlers do not write the
    /// same value back into the cube.
    /// </summary>
    private bool _syncing;

    // example + plain-English summary under the settings grid
    private TextBlock? _summary, _example;
    // activity units: what OTHER setups take (off this editor's working book), so the
    // avail pill can unlock a Cube toggle only when the total would still fit
    private int _otherUnits;

    /// <summary>
    /// The book is cloned, so edits stay here until Apply, Save or the switch prompt. The setup
    /// palette is refreshed before RenderAll, so slot chips for setup ids pick up setup facts from
    /// `_entryById`. The snapshot comes last so it includes the start/stop text just filled in.
    /// </summary>
    public void Load(ConvergenceBook book, int unitBudget, int setupUnits)
    {
        _unitBudget = unitBudget;
        _otherUnits = setupUnits;
        _book = book.Clone();
        _sel = _book.Cubes.FirstOrDefault();
        StartBox.Text = _book.StartEt;
        StopBox.Text = _book.StopEt;
        StatusText.Text = "";
        RefreshSetupPalette();
        RenderAll();
        _snapshot = Snapshot();
    }

    // everything that can change — the whole book + the shared schedule; equal snapshots
    // mean there is nothing to save
    private string Snapshot()
    {
        // Schedule text is trimmed, so spaces alone in the boxes never make the editor dirty.
        try
        {
            return System.Text.Json.JsonSerializer.Serialize(_book) + "|"
                   + StartBox.Text.Trim() + "|" + StopBox.Text.Trim();
        }
        catch (Exception)
        {
            // A failed serialization returns a tick-stamped string. It differs from the baseline,
            // so the overlay reads as dirty instead of throwing.
            return "unserializable " + DateTime.UtcNow.Ticks;
        }
    }

    /// <summary>
    /// Every read reserializes the whole book.
    /// </summary>
    public bool IsDirty => !string.Equals(Snapshot(), _snapshot, StringComparison.Ordinal);

    // ---------------- header bar -----------------

    private void SwitchSwing_Click(object sender, RoutedEventArgs e)
    {
        // Popups are closed first so neither stays floating over the Swing view.
        GlyphPopup.IsOpen = false;
        ColorPopup.IsOpen = false;
        if (IsDirty)
        {
            var choice = MessageBox.Show(
                Window.GetWindow(this),
                "Save your changes to the Convergence cubes before switching to Swing cubes?\n\n"
                + "Yes = save · No = discard · Cancel = stay here",
                "Manage Convergence", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // None, a dismissal without a choice, is treated like Cancel.
            if (choice == MessageBoxResult.Cancel || choice == MessageBoxResult.None) return;
            if (choice == MessageBoxResult.Yes)
            {
                // A bad clock aborts the switch and leaves the schedule error in StatusText.
                if (!CommitSchedule()) return;
                // Yes raises Applied with a clone, not Saved, then rebases the snapshot. No
                // switches without touching the working book.
                Applied?.Invoke(_book.Clone());
                _snapshot = Snapshot();
            }
        }

        SwitchToSwing?.Invoke();
    }

    // ---------------- theme (same brush reads as the Manage Setup editor) -----------------

    private Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;
    /// <summary>
    /// Theme brushes are looked up on every read and fall back to the given brush when the resource
    /// is missing.
    /// </summary>
    private Brush Text => Res("Brush.Text", Brushes.Black);
    private Brush Muted => Res("Brush.Muted", Brushes.Gray);
    private Brush Line => Res("Brush.Line", Brushes.LightGray);
    private Brush Danger => Res("Brush.Danger", Frozen("#EB5757"));
    private Brush FieldBack => Res("Brush.Field", Frozen("#0F161C"));
    /// <summary>
    /// A frozen brush cannot change and can be shared by many controls, which the static brush
    /// fields rely on.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    // an unparseable identity colour falls back instead of throwing out of a handler
    private static Brush HexOr(string? hex, string fallback)
    {
        // A blank value uses the fallback hex. Only FormatException is caught, and the fallback
        // brush is frozen while a parsed one is not.
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(
            string.IsNullOrWhiteSpace(hex) ? fallback : hex)); }
        catch (FormatException) { return Frozen(fallback); }
    }
    private static readonly Brush SelBack = Frozen("#0F2522"), SelLine = Frozen("#2A6B62");
    private static readonly Brush HoverBack = Frozen("#101A20");
    private static readonly Brush SegOnBack = Frozen("#123A36"), SegDim = Frozen("#4A5866");

    /// <summary>
    /// All cubes' units from ActivityUnits.CubeUnits, plus what the other setups use.
    /// </summary>
    private int UnitsUsed => ActivityUnits.CubeUnits(_book) + _otherUnits;
    /// <summary>
    /// Passes 7, the units one cube costs according to the text in UpdateUnits, to ask whether one
    /// more active cube fits.
    /// </summary>
    private bool CubeFits => ActivityUnits.Fits(_unitBudget, UnitsUsed, 7);

    private void UpdateUnits()
    {
        // Example: a budget of 60 with 67 in use leaves -7, shown as "Over by 7 units" in the
        // danger colour.
        var left = _unitBudget - UnitsUsed;
        UnitsLabel.Text = left >= 0 ? $"Avail units: {left} of {_unitBudget}"
            : $"Over by {-left} units";
        UnitsLabel.Foreground = left < 0 ? Danger : Text;
        // Integer division turns the other setups' units back into a setup count at 4 units each,
        // so 20 units reads as 5 setups.
        UnitsPill.ToolTip = ActivityUnits.Summary(_unitBudget, _otherUnits / 4,
                ActivityUnits.ActiveCubes(_book))
            + "\nA Convergence cube uses 7 units, a setup 4. "
            + "Both share your plan's budget (Focus 60 · Desk 90 · Floor 120)."
            + (left < 0 ? "\nOver budget: setups run first, then cubes top to bottom, until the units run out." : "");
    }

    private void NotEnoughUnits()
        => MessageBox.Show(Window.GetWindow(this), ActivityUnits.NotEnough("Convergence cube",
            7, _unitBudget, UnitsUsed), "Convergence",
            MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Identity and editor both read `_sel`, so any change of selection goes through here.
    /// </summary>
    private void RenderAll()
    {
        RenderList();
        ShowIdentity();
        RenderEditor();
    }

    // ---------------- cube list -----------------

    private void RenderList()
    {
        // Units are refreshed on every list render, so adding, toggling or deleting a cube updates
        // the pill at once.
        UpdateUnits();
        // Example: three cubes with two active reads "2 active · 3 saved".
        CountLabel.Text = $"{_book.Cubes.Count(c => c.Active)} active · {_book.Cubes.Count} saved";
        CubeList.Children.Clear();
        foreach (var c in _book.Cubes)
        {
            var row = new DockPanel();
            // The OFF tag is docked right before the text is added, so the name trims around it
            // instead of pushing it out.
            if (!c.Active)
            {
                var offTag = new Border
                {
                    Background = Frozen("#1C252D"), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1),
                    Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = "OFF", FontSize = 9.5, FontWeight = FontWeights.Bold,
                        Foreground = Frozen("#C9D6E2")
                    },
                    ToolTip = "Inactive: not watched until you turn on Active",
                };
                DockPanel.SetDock(offTag, Dock.Right);
                row.Children.Add(offTag);
            }
            // The glyph takes the cube's colour, falling back when the stored hex does not parse.
            var glyph = new TextBlock
            {
                Text = c.Glyph, FontSize = 16, Width = 26, Foreground = HexOr(c.Color, "#3DDC84"),
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(glyph, Dock.Left);
            row.Children.Add(glyph);
            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = c.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Text,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // A cube that is not ready shows what it lacks, in the danger colour, instead of its
            // shape.
            text.Children.Add(new TextBlock
            {
                Text = c.IsReady ? c.Shape : "needs TOP and BOTTOM", FontSize = 11,
                Foreground = c.IsReady ? Muted : Danger, TextTrimming = TextTrimming.CharacterEllipsis
            });
            row.Children.Add(text);
            // Captured at render time. Any selection change rebuilds the whole list, so the hover
            // closures never see a stale value.
            bool selected = ReferenceEquals(c, _sel);
            var item = new Border
            {
                Child = row, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand, BorderThickness = new Thickness(1),
                Background = selected ? SelBack : Brushes.Transparent,
                BorderBrush = selected ? SelLine : Brushes.Transparent
            };
            item.MouseEnter += (_, _) => { if (!selected) item.Background = HoverBack; };
            item.MouseLeave += (_, _) => item.Background = selected ? SelBack : Brushes.Transparent;
            var pick = c;
            // Selecting a cube closes both identity popups, so they do not stay open over a
            // different cube.
            item.MouseLeftButtonUp += (_, _) =>
            {
                if (ReferenceEquals(_sel, pick)) return;   // already selected: keep the editors
                                                            // mounted so text + focus survive
                _sel = pick;
                GlyphPopup.IsOpen = false;
                ColorPopup.IsOpen = false;
                RenderAll();
            };
            CubeList.Children.Add(item);
        }
        // Empty state when the book has no cubes.
        if (_book.Cubes.Count == 0)
            CubeList.Children.Add(new TextBlock
            {
                Text = "No cubes yet. Click ＋ to make one.", FontSize = 12, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(6, 0, 6, 0)
            });
        // Duplicate and delete act on the selection, so they are enabled only when there is one.
        DuplicateButton.IsEnabled = _sel is not null;
        DeleteButton.IsEnabled = _sel is not null;
    }

    // ＋ : a new cube
    private void New_Click(object sender, RoutedEventArgs e)
    {
        // The name number is the count plus one, so after a delete a new cube can repeat an
        // existing name.
        var cube = new ConvergenceCube
        {
            Name = "Convergence " + (_book.Cubes.Count + 1),
            // born on only when it fits the unit budget
            Active = CubeFits,
        };
        _book.Cubes.Add(cube);
        _sel = cube;
        RenderAll();
    }

    // ⧉ : clone into "{name} copy", inactive so it doesn't double-fire
    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (_sel is null) return;
        var copy = _sel.Clone();
        // The copy gets a fresh 10-character id cut from a GUID in "N" form, so id-keyed data such
        // as CubeProgress rows does not attach to the copy.
        copy.Id = Guid.NewGuid().ToString("N")[..10];
        copy.Name = _sel.Name + " copy";
        // An inactive copy takes no units, so no budget check is needed here.
        copy.Active = false;
        _book.Cubes.Add(copy);
        _sel = copy;
        RenderAll();
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_sel is null) return;
        var answer = MessageBox.Show(Window.GetWindow(this), $"Delete \"{_sel.Name}\"? (Nothing is saved until you press Save.)",
            "Delete cube", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;
        // The neighbour is chosen by clamping the old index. Deleting index 2 of three selects the
        // new last, index 1. Deleting the middle selects the cube that moved into its place.
        var position = _book.Cubes.IndexOf(_sel);
        _book.Cubes.Remove(_sel);
        _sel = _book.Cubes.Count == 0 ? null : _book.Cubes[Math.Clamp(position, 0, _book.Cubes.Count - 1)];
        RenderAll();
    }

    // ---------------- identity -----------------

    private void BuildIdentityPickers()
    {
        // If the PickButton style is missing, the buttons get a null style and fall back to the
        // default look.
        var pickStyle = TryFindResource("PickButton") as Style;
        foreach (var glyph in ManageSetupsOverlay.SetupGlyphs)
        {
            var g = glyph;
            var button = new Button
            {
                Content = g, Width = 34, Height = 34, Margin = new Thickness(1), FontSize = 16, Style = pickStyle
            };
            // SelectGlyph closes the glyph popup itself. The colour buttons close theirs in the
            // handler below.
            button.Click += (_, _) => SelectGlyph(g);
            _glyphButtons[g] = button;
            GlyphGrid.Children.Add(button);
        }
        // The label shows how many glyphs the picker offers.
        IconLabel.Text = "Icon (" + ManageSetupsOverlay.SetupGlyphs.Length + ")";
        foreach (var hex in WatchlistItemOverlay.Colors)
        {
            var c = hex;
            var button = new Button
            {
                Width = 26, Height = 26, Margin = new Thickness(2), Background = HexOr(c, "#3DDC84"),
                Style = pickStyle, ToolTip = c
            };
            // Picking a swatch stores that palette string exactly as written.
            button.Click += (_, _) =>
            {
                SelectColor(c);
                ColorPopup.IsOpen = false;
            };
            _colorButtons[c] = button;
            ColorRow.Children.Add(button);
        }
    }

    /// <summary>
    /// The old `_syncing` value is restored rather than cleared, so a call made while a caller is
    /// already syncing does not drop that caller's guard.
    /// </summary>
    private void ShowIdentity()
    {
        var c = _sel;
        IdentityRow.Visibility = c is null ? Visibility.Collapsed : Visibility.Visible;
        EmptyNote.Visibility = c is null ? Visibility.Visible : Visibility.Collapsed;
        // With no selection only the empty note shows. The identity controls keep whatever they
        // last held.
        if (c is null) return;
        bool old = _syncing;
        _syncing = true;
        try
        {
            NameBox.Text = c.Name;
            ActiveBox.IsChecked = c.Active;
            ShowGlyph();
            ShowColor(fromHexBox: false);
        }
        finally { _syncing = old; }
    }

    /// <summary>
    /// Called on its own after a glyph pick, and from ShowIdentity inside its sync guard.
    /// </summary>
    private void ShowGlyph()
    {
        var cube = _sel;
        if (cube is null) return;
        // A blank glyph displays as "◆", but the cube's stored value stays blank.
        var glyph = string.IsNullOrWhiteSpace(cube.Glyph) ? "◆" : cube.Glyph;
        PreviewLabel.Text = glyph;
        var color = HexOr(cube.Color, "#3DDC84");
        foreach (var (key, button) in _glyphButtons)
        {
            bool on = key == glyph;
            button.Background = on ? ZoneChipBg : Brushes.Transparent;
            button.BorderBrush = on ? ZoneChipLine : Brushes.Transparent;
            // Each glyph is drawn in the cube's colour, adjusted by PillContrast.Readable against
            // the picker background.
            button.Foreground = PillContrast.Readable(color, PillContrast.PickerBack);
        }
    }

    /// <summary>
    /// Updates the preview, the swatches and the glyph colours for the selected cube.
    /// </summary>
    private void ShowColor(bool fromHexBox)
    {
        var cube = _sel;
        if (cube is null) return;
        var color = HexOr(cube.Color, "#3DDC84");
        PreviewLabel.Foreground = PillContrast.Readable(color, PillContrast.PickerBack);
        ColorSwatchButton.Background = color;
        HexSwatch.Background = color;
        foreach (var button in _glyphButtons.Values)
            button.Foreground = PillContrast.Readable(color, PillContrast.PickerBack);
        foreach (var (key, button) in _colorButtons)
            button.BorderBrush = string.Equals(key, cube.Color, StringComparison.OrdinalIgnoreCase)
                ? ChipTeal : Brushes.Transparent;
        // When the change came from typing, the hex box keeps the user's text and caret.
        if (fromHexBox) return;     // don't rewrite the box the user is typing in
        bool old = _syncing;
        _syncing = true;
        try
        {
            HexBox.Text = cube.Color ?? "";
            HexError.Visibility = Visibility.Collapsed;
            // ClearValue drops the danger border set in HexBox_TextChanged and returns the styled
            // border.
            HexBox.ClearValue(Control.BorderBrushProperty);
        }
        finally { _syncing = old; }
    }

    /// <summary>
    /// The popup closes even when no cube is selected.
    /// </summary>
    private void SelectGlyph(string glyph)
    {
        GlyphPopup.IsOpen = false;
        if (_sel is null) return;
        _sel.Glyph = glyph;
        ShowGlyph();
        RenderList();
    }

    /// <summary>
    /// Stores the hex as given: exactly as written when it comes from a swatch, from NormalizeHex
    /// when it comes from the box, as uppercase "#RRGGBB" when it comes from the dialog.
    /// </summary>
    private void SelectColor(string hex, bool fromHexBox = false)
    {
        if (_sel is null) return;
        _sel.Color = hex;
        ShowColor(fromHexBox);
        RenderList();
    }

    private void GlyphButton_Click(object sender, RoutedEventArgs e)
    {
        ColorPopup.IsOpen = false;
        GlyphPopup.IsOpen = true;
    }

    private void ColorSwatchButton_Click(object sender, RoutedEventArgs e)
    {
        GlyphPopup.IsOpen = false;
        ColorPopup.IsOpen = true;
    }

    // while a popup is open its button ignores clicks, so a click on it closes the popup
    // instead of reopening it straight away
    private void Popup_Opened(object? sender, EventArgs e)
    {
        // Hit testing comes back in Popup_Closed, however the popup was closed.
        if (sender is Popup { PlacementTarget: { } target }) target.IsHitTestVisible = false;
    }

    private void Popup_Closed(object? sender, EventArgs e)
    {
        if (sender is Popup { PlacementTarget: { } target }) target.IsHitTestVisible = true;
    }

    private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing || _sel is null) return;
        var hex = CardPalette.NormalizeHex(HexBox.Text);
        // Partial means fewer than six characters once spaces and leading '#' are stripped.
        // "12345" shows no error while still being typed. Six or more that NormalizeHex rejects
        // shows the error and the danger border.
        bool partial = HexBox.Text.Trim().TrimStart('#').Length < 6;
        if (hex is null)
        {
            // still typing: no error until all six digits are in
            HexError.Visibility = partial ? Visibility.Collapsed : Visibility.Visible;
            if (!partial) HexBox.BorderBrush = Danger;
            return;
        }
        HexError.Visibility = Visibility.Collapsed;
        HexBox.ClearValue(Control.BorderBrushProperty);
        SelectColor(hex, fromHexBox: true);
    }

    private void HexBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Leaving the box with text that does not parse restores the cube's current colour and
        // clears the error.
        if (_sel is not null && CardPalette.NormalizeHex(HexBox.Text) is null) ShowColor(fromHexBox: false);
    }

    private void HexSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OpenColorPicker();
    }

    private void PickColor_Click(object sender, RoutedEventArgs e) => OpenColorPicker();

    private void OpenColorPicker()
    {
        ColorPopup.IsOpen = false;
        if (_sel is null) return;
        // HexOr returns a SolidColorBrush on both of its paths, so this cast holds. The WPF colour
        // is then copied into the dialog's colour.
        var current = ((SolidColorBrush)HexOr(_sel.Color, "#3DDC84")).Color;
        using var dialog = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B),
            CustomColors = _customColors,
        };
        var owner = Window.GetWindow(this);
        // With an owning window, the dialog is parented to its handle through Win32Owner, so it
        // stays in front of that window.
        var result = owner is null
            ? dialog.ShowDialog()
            : dialog.ShowDialog(new Win32Owner(new System.Windows.Interop.WindowInteropHelper(owner).Handle));
        // Custom colours are kept even when the dialog is cancelled.
        _customColors = dialog.CustomColors;     // custom swatches survive between opens
        if (result != System.Windows.Forms.DialogResult.OK) return;
        var picked = dialog.Color;
        // Example: R=1, G=171, B=255 becomes "#01ABFF". Alpha is dropped.
        SelectColor("#" + picked.R.ToString("X2") + picked.G.ToString("X2") + picked.B.ToString("X2"));
    }

    /// <summary>
    /// A minimal adapter that hands a raw window handle to the Windows Forms ShowDialog overload.
    /// </summary>
    private sealed class Win32Owner : System.Windows.Forms.IWin32Window
    {
        public Win32Owner(nint handle) => Handle = handle;
        public nint Handle { get; }
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing || _sel is null) return;
        // The name is rewritten on every keystroke and the list is rebuilt, so the left column
        // follows the typing.
        _sel.Name = NameBox.Text;   // shown as-is: trimming mid-typing would eat the spaces
        RenderList();
        UpdateSummary();
    }

    private void ActiveBox_Click(object sender, RoutedEventArgs e)
    {
        // Only a turn from OFF to ON costs units. Turning a cube off, or re-checking an active
        // one, skips the budget test.
        if (_sel is not { } cube) return;
        bool on = ActiveBox.IsChecked == true;
        // only a cube that is currently OFF needs room of its own
        if (on && !cube.Active && !CubeFits)
        {
            // The checkbox is unchecked again, so the UI never shows an active cube that does not
            // fit.
            ActiveBox.IsChecked = false;     // back out instead of silently going over
            NotEnoughUnits();
            return;
        }
        cube.Active = on;
        RenderList();
    }

    // ---------------- editor -----------------

    private TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 11, Foreground = Muted, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 3, 0, 0)
    };

    /// <summary>
    /// Example: Arrow("L1 met") renders "↓ L1 met" centred between the levels.
    /// </summary>
    private TextBlock Arrow(string text) => new()
    {
        Text = "↓ " + text, FontSize = 11, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 2, 0, 6)
    };

    // a segmented toggle from (label, selected, enabled, action): the selected segment
    // carries Text, the rest Muted; a disabled one is dimmed further
    private Border Seg(IEnumerable<(string, bool, bool, Action)> items,
        Brush? onBack = null, Brush? onFore = null)
    {
        // Each item is (label, selected, enabled, action). Callers' actions usually mutate the
        // cube and re-render, which rebuilds the segment with its new state.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var segStyle = TryFindResource("SegButton") as Style;
        foreach (var (label, isOn, enabled, pick) in items)
        {
            var b = new Button
            {
                Content = label, Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(1),
                FontSize = 11.5, IsEnabled = enabled, Cursor = Cursors.Hand,
                Background = isOn ? (onBack ?? SegOnBack) : Brushes.Transparent,
                Foreground = isOn ? (onFore ?? Text) : (enabled ? Muted : SegDim),
                FontWeight = isOn ? FontWeights.SemiBold : FontWeights.Normal
            };
            // Without the SegButton style, the explicit colours and padding set above still apply.
            if (segStyle is not null) b.Style = segStyle;
            b.Click += (_, _) => pick();
            row.Children.Add(b);
        }
        return new Border
        {
            Child = row, Background = FieldBack, BorderBrush = Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// The callback fires on every keystroke. Callers ignore values that do not parse, which leaves
    /// the typed text in the box while the cube keeps its last good value.
    /// </summary>
    private TextBox Field(string value, double width, Action<string> changed)
    {
        var box = new TextBox { Text = value, Width = width, Padding = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
        box.TextChanged += (_, _) => changed(box.Text);
        return box;
    }

    /// <summary>
    /// Trailing '%' signs are stripped and the text is parsed in the invariant culture. "2.5%"
    /// gives 2.5, and "abc" gives null.
    /// </summary>
    private static decimal? Num(string text)
        => decimal.TryParse(text.Trim().TrimEnd('%'), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>
    /// The editor is rebuilt from scratch on every call. Old slot controls and their closures are
    /// discarded, and each new one captures the current cube.
    /// </summary>
    private void RenderEditor()
    {
        EditorHost.Children.Clear();
        var cube = _sel;
        // With no cube, the settings are cleared, the palette loses its usage marks and Right Now
        // hides.
        if (cube is null) { RenderSettings(); UpdatePalette(); UpdateRightNow(); return; }
        // the pattern is the whole point — present at all times, nothing to reveal
        EditorHost.Children.Add(Level("L1 · TOP", "must happen first", null, Slot(cube, SlotTop)));
        EditorHost.Children.Add(Arrow("L1 met"));
        // stepOf maps each set index to its step index. A set that appears in no step from Steps()
        // is labelled "empty".
        var steps = cube.Steps();
        var sets = cube.Sets;
        var stepOf = new Dictionary<int, int>();
        for (int g = 0; g < steps.Count; g++)
            foreach (var i in steps[g])
                stepOf[i] = g;
        // Link i sits between set i and set i+1 and is read only for i below Sets.Count-1.
        var links = cube.NormLinks();
        for (int i = 0; i < sets.Count; i++)
        {
            var set = sets[i];
            int idx = i;
            int filled = set.Filled.Count;
            var needRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            needRow.Children.Add(new TextBlock
            {
                Text = "Required ", FontSize = 12, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0)
            });
            // Four buttons, 1 to 4. The lit one is Required clamped to between 1 and max(1,
            // filled), and buttons above that cap are disabled. Example: two faces filled with
            // Required 4 lights 2 and disables 3 and 4. A click stores k as is.
            needRow.Children.Add(Seg(Enumerable.Range(1, 4).Select(k =>
                (k.ToString(System.Globalization.CultureInfo.InvariantCulture), k == Math.Clamp(set.Required, 1, Math.Max(1, filled)), k <= Math.Max(1, filled), new Action(() => { set.Required = k; RenderEditor(); }))),
                null, null));
            needRow.Children.Add(new TextBlock
            {
                Text = $" of {filled}", FontSize = 12, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0)
            });
            // The remove button appears only when there is more than one set.
            if (cube.Sets.Count > 1)       // a lone set can't be removed
            {
                // removing a set drops one link too, so the links still sit between sets
                var remove = new Button
                {
                    Content = "✕ set", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2), FontSize = 11.5,
                    Foreground = Frozen("#FF8A8A"), Cursor = Cursors.Hand, ToolTip = "Remove this L2 set"
                };
                remove.SetResourceReference(Control.StyleProperty, "GhostButton");
                remove.Click += (_, _) =>
                {
                    // Removing set idx drops link idx, or the last link when idx is the last set.
                    // With three sets and links [or, next], removing set 1 drops "or", and
                    // removing set 2 or set 3 drops "next".
                    var adjusted = cube.NormLinks();
                    if (adjusted.Count > 0) adjusted.RemoveAt(Math.Min(idx, adjusted.Count - 1));
                    cube.Links = adjusted;
                    cube.Sets.RemoveAt(idx);
                    // The list is rebuilt too, because its shape and readiness text can depend on
                    // the sets.
                    RenderEditor(); RenderList();
                };
                needRow.Children.Add(remove);
            }
            // One column per side in ConvergenceSet.Sides. The -4 side margins offset the 4-pixel
            // margin each slot carries.
            var faces = new UniformGrid { Columns = 4, Margin = new Thickness(-4, 0, -4, 0) };
            foreach (var side in ConvergenceSet.Sides)
                faces.Children.Add(Slot(cube, FaceKey(i, side), side));
            // The tag shows the 1-based step, for example "step 2".
            string stepLabel = stepOf.TryGetValue(i, out var g) ? "step " + (g + 1) : "empty";
            EditorHost.Children.Add(Level($"L2 · SET {i + 1}", stepLabel, needRow, faces));
            // A connector is drawn only between two sets, never after the last one.
            if (i < cube.Sets.Count - 1)
            {
                // AFTER set i: OR joins it to the next set in its step, NEXT starts a new step
                bool next = links[i] == "next";
                var connector = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 8) };
                var join = Seg(new[]
                {
                    ("OR", !next, true, new Action(() => { var l = cube.NormLinks(); l[idx] = "or"; cube.Links = l; RenderEditor(); })),
                    ("NEXT ↓", next, true, new Action(() => { var l = cube.NormLinks(); l[idx] = "next"; cube.Links = l; RenderEditor(); })),
                });
                join.HorizontalAlignment = HorizontalAlignment.Center;
                connector.Children.Add(join);
                connector.Children.Add(new TextBlock
                {
                    Text = next ? $"Set {i + 2} is watched only after set {i + 1} is met"
                        : $"Either set {i + 1} or set {i + 2} releases this step",
                    FontSize = 11, Foreground = Muted, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0)
                });
                EditorHost.Children.Add(connector);
            }
        }
        // At most three sets. The button is disabled once three exist.
        var add = new Button
        {
            Content = "＋ Add L2 set (max 3)", HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 3, 8, 3),
            Foreground = Frozen("#2EE6C5"), FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand,
            IsEnabled = cube.Sets.Count < 3, Margin = new Thickness(0, 0, 0, 2)
        };
        add.SetResourceReference(Control.StyleProperty, "GhostButton");
        add.Click += (_, _) =>
        {
            cube.Links = cube.NormLinks().Append("or").ToList();   // a new set starts in the current step
            cube.Sets.Add(new ConvergenceSet());
            RenderEditor();
        };
        EditorHost.Children.Add(add);
        EditorHost.Children.Add(Arrow("L2 met"));
        // The bottom slot is the last in SlotKeys order, so FillNextEmpty reaches it only after
        // every L2 face is filled.
        EditorHost.Children.Add(Level("L3 · BOTTOM", "cube complete → logs time, price and expected move", null, Slot(cube, SlotBottom)));
        // Settings, palette marks and Right Now are refreshed on every editor render, because slot
        // edits reach the summary, the usage marks and the L1 match.
        RenderSettings();
        UpdatePalette();
        UpdateRightNow();
    }

    // the selected cube's settings in a three-column grid (direction, expected move, window,
    // counting, evaluation, rearm, failure, evaluation window, market, start/stop, cycle),
    // then the worked example and the plain-English summary
    private void RenderSettings()
    {
        // The summary and example references are cleared so UpdateSummary does nothing while no
        // cube is selected.
        SettingsHost.Children.Clear();
        _summary = null; _example = null;
        var cube = _sel;
        if (cube is null) return;
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        // Three equal columns and four auto-height rows hold the twelve settings cells.
        for (int i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int i = 0; i < 4; i++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        void Place(int row, int col, FrameworkElement el)
        {
            Grid.SetRow(el, row); Grid.SetColumn(el, col); grid.Children.Add(el);
        }
        // Schedule (blank) or one of the fixed times
        ComboBox TimeSelect(string[] options, string? current, Action<string?> set)
        {
            // The first item, "Schedule", has an empty Tag that stands for null: the cube follows
            // the book's shared start/stop.
            var box = new ComboBox { Width = 150, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
            box.Items.Add(new ComboBoxItem { Content = "Schedule", Tag = "" });
            foreach (var option in options)
                box.Items.Add(new ComboBoxItem { Content = SetupSchedule.Label(option), Tag = option });
            // A current value not among the options also selects "Schedule". Otherwise the index
            // is offset by one for that leading item.
            int at = Array.IndexOf(options, current ?? "");
            box.SelectedIndex = at < 0 ? 0 : at + 1;
            // The handler is attached after SelectedIndex is set, so building the box does not
            // write back to the cube.
            box.SelectionChanged += (_, __) =>
            {
                if (box.SelectedItem is ComboBoxItem { Tag: string t })
                {
                    set(t.Length == 0 ? null : t);
                    UpdateSummary(); RenderList();
                }
            };
            return box;
        }
        // A direction click re-renders the editor, which rebuilds this grid, and the list, whose
        // shape text may show the direction.
        Place(0, 0, Cell("Direction", Seg(new[]
            {
                ("↑ Up", cube.Direction == ConvergenceDirection.Up, true,
                    (System.Action)(() => { cube.Direction = ConvergenceDirection.Up; RenderEditor(); RenderList(); })),
                ("↕ Either", cube.Direction == ConvergenceDirection.Either, true,
                    (System.Action)(() => { cube.Direction = ConvergenceDirection.Either; RenderEditor(); RenderList(); })),
                ("↓ Down", cube.Direction == ConvergenceDirection.Down, true,
                    (System.Action)(() => { cube.Direction = ConvergenceDirection.Down; RenderEditor(); RenderList(); })),
            }), "scored after the cube completes"));
        // Only positive values are stored. "0.0#" shows 2 as "2.0" and 1.25 as "1.25".
        Place(0, 1, Cell("Expected move",
            WithSuffix(Field(cube.ExpectedPct.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture), 60, v =>
            {
                if (Num(v) is { } x && x > 0) { cube.ExpectedPct = x; UpdateSummary(); RenderList(); }
            }), "%"), "target = completion price ± this %"));
        // int.TryParse here uses the current culture. Zero and negative values are ignored.
        Place(0, 2, Cell("Window",
            WithSuffix(Field(cube.WindowMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture), 50, v =>
            {
                if (int.TryParse(v, out var x) && x > 0) { cube.WindowMinutes = x; UpdateSummary(); }
            }), "min  L1 → L3"), "from L1 to L3, else EXP and back to L1"));
        Place(1, 0, Cell("L2 counting", Seg(new[]
            {
                ("Together", cube.Counting == ConvergenceCounting.Together, true,
                    (System.Action)(() => { cube.Counting = ConvergenceCounting.Together; RenderEditor(); })),
                ("Accumulate", cube.Counting == ConvergenceCounting.Accumulate, true,
                    (System.Action)(() => { cube.Counting = ConvergenceCounting.Accumulate; RenderEditor(); })),
            }), "Together: the k faces true at once. Accumulate: each face counts once seen in its step."));
        // Written straight to the cube with no re-render, since neither the summary nor the list
        // shows it.
        var oneLevelBox = new CheckBox { Content = "One level per evaluation", IsChecked = cube.OneLevelPerTick, FontSize = 12, Margin = new Thickness(0, 3, 0, 0) };
        oneLevelBox.Click += (_, __) => cube.OneLevelPerTick = oneLevelBox.IsChecked == true;
        Place(1, 1, Cell("Evaluation", oneLevelBox, "L1, each L2 step and L3 can't all complete on the same refresh."));
        Place(1, 2, Cell("After a result", Seg(new[]
            {
                ("Once per day", !cube.Rearm, true, (System.Action)(() => { cube.Rearm = false; RenderEditor(); })),
                ("Re-arm", cube.Rearm, true, (System.Action)(() => { cube.Rearm = true; RenderEditor(); })),
            }), null));
        // Zero is accepted and means no failure level, as the note and UpdateSummary both treat
        // it.
        Place(2, 0, Cell("Failure threshold",
            WithSuffix(Field(cube.FailPct.ToString("0.0#", System.Globalization.CultureInfo.InvariantCulture), 60, v =>
            {
                if (Num(v) is { } x && x >= 0) { cube.FailPct = x; UpdateSummary(); }
            }), "%"), "0 = none · crossing it the wrong way = MISS"));
        var eval = new ComboBox { Width = 120, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (label, mins) in new[] { ("15 min", 15), ("30 min", 30), ("60 min", 60), ("Until close", 390) })
            eval.Items.Add(new ComboBoxItem { Content = label, Tag = mins });
        // Stored minutes map to the nearest option at or above. 45 shows "60 min", but the cube
        // keeps 45 until another item is picked. Anything above 60 shows "Until close".
        eval.SelectedIndex = cube.EvalMinutes switch { <= 15 => 0, <= 30 => 1, <= 60 => 2, _ => 3 };
        eval.SelectionChanged += (_, __) =>
        {
            if (eval.SelectedItem is ComboBoxItem i && i.Tag is int mins) { cube.EvalMinutes = mins; UpdateSummary(); }
        };
        Place(2, 1, Cell("Evaluation window", eval, "not reached in time = EXP"));
        var marketBox = new ComboBox { Width = 150, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var m in new[] { MarketFilter.Any, MarketFilter.Up, MarketFilter.Down })
            marketBox.Items.Add(new ComboBoxItem { Content = MarketMood.Label(m), Tag = m });
        // Any value other than Up or Down selects "Any".
        marketBox.SelectedIndex = cube.Market switch { MarketFilter.Up => 1, MarketFilter.Down => 2, _ => 0 };
        marketBox.SelectionChanged += (_, __) =>
        {
            if (marketBox.SelectedItem is ComboBoxItem i && i.Tag is MarketFilter m)
            {
                cube.Market = m;
                UpdateSummary();
                RenderList();
            }
        };
        Place(2, 2, Cell("Market", marketBox,
                "Only start when the S&P 500 is up / down today. Now: " + MarketMood.Describe()));
        // Both times are per cube. The null "Schedule" choice defers to the shared
        // StartBox/StopBox clock.
        Place(3, 0, Cell("Start at (ET)",
            TimeSelect(SetupSchedule.SetupStartOptions, cube.StartTime, t => cube.StartTime = t),
            "no new L1 before this · Schedule = the Convergence start below"));
        Place(3, 1, Cell("Stop at (ET)",
            TimeSelect(SetupSchedule.SetupStopOptions, cube.StopTime, t => cube.StopTime = t),
            "from this time nothing new starts or completes; PIN rows still score"));

        // Cycle: only start when the ticker's cycle board fits; At least / Below use the typed score
        var cycleBox = new ComboBox { Width = 150, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
        // Items are added in the order Off, Confirmed, Early, AtLeast, AtMost. The selection below
        // uses the filter's numeric value as the index.
        foreach (var cf in new[] { CycleFilter.Off, CycleFilter.Confirmed, CycleFilter.Early,
                                    CycleFilter.AtLeast, CycleFilter.AtMost })
            cycleBox.Items.Add(new ComboBoxItem
            {
                Content = cf switch { CycleFilter.AtLeast => "Score at least…",
                                       CycleFilter.AtMost => "Score below…",
                                       _ => CycleBoard.Label(cf, 70) },
                Tag = cf,
            });
        cycleBox.SelectedIndex = (int)cube.Cycle;
        var minBox = new ComboBox
        {
            Width = 70, VerticalAlignment = VerticalAlignment.Center, IsEditable = true,
            ToolTip = "Cycle score 0–100: at least this, or below this",
        };
        foreach (var s in new[] { 40, 50, 60, 70, 80 }) minBox.Items.Add(
            new ComboBoxItem { Content = s.ToString(System.Globalization.CultureInfo.InvariantCulture), Tag = s });
        // SelectedItem matches only when CycleMin is one of the presets. The Text line after it
        // shows any other value.
        minBox.SelectedItem = minBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag is int n && n == cube.CycleMin);
        minBox.Text = cube.CycleMin.ToString(System.Globalization.CultureInfo.InvariantCulture);
        var scoreLabel = new TextBlock
        {
            FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0), Foreground = Muted,
        };
        var scoreRow = new StackPanel
        {
            Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0),
        };
        scoreRow.Children.Add(scoreLabel);
        scoreRow.Children.Add(minBox);
        // The score row appears only for AtLeast and AtMost, and its label follows the chosen
        // comparison.
        void ApplyScoreVisibility(CycleFilter cf)
        {
            scoreRow.Visibility = cf is CycleFilter.AtLeast or CycleFilter.AtMost ? Visibility.Visible : Visibility.Collapsed;
            scoreLabel.Text = cf == CycleFilter.AtMost ? "Score below" : "Score at least";
        }
        // typed score: digits only, clamped to 0–100; the box always shows what the cube holds
        void CommitScore()
        {
            // Only digits are kept and the result is clamped to 0–100. "7a5" gives 75, and "150"
            // gives 100. The cube changes only when the clamped value differs, then the box is
            // rewritten with what the cube holds.
            var digits = new string((minBox.Text ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length > 0
                && int.TryParse(digits, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var typed)
                && Math.Clamp(typed, 0, 100) != cube.CycleMin)
            {
                cube.CycleMin = Math.Clamp(typed, 0, 100);
                UpdateSummary(); RenderList();
            }
            minBox.Text = cube.CycleMin.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        ApplyScoreVisibility(cube.Cycle ?? CycleFilter.Off);
        // the typed score commits on Enter / leaving the box, not per keystroke
        minBox.LostKeyboardFocus += (_, __) => CommitScore();
        minBox.KeyDown += (_, k) => { if (k.Key == Key.Enter) CommitScore(); };
        // Changing the filter stores it, then shows or hides the score row before the summary and
        // list refresh.
        cycleBox.SelectionChanged += (_, __) =>
        {
            if (cycleBox.SelectedItem is ComboBoxItem i && i.Tag is CycleFilter cf)
            {
                cube.Cycle = cf;
                ApplyScoreVisibility(cf);
                UpdateSummary(); RenderList();
            }
        };
        // Picking a preset stores it at once, without waiting for Enter or focus loss.
        minBox.SelectionChanged += (_, __) =>
        {
            if (minBox.SelectedItem is ComboBoxItem i && i.Tag is int n)
            {
                cube.CycleMin = n;
                UpdateSummary(); RenderList();
            }
        };
        var cycleCell = new StackPanel();
        cycleCell.Children.Add(cycleBox);
        cycleCell.Children.Add(scoreRow);
        Place(3, 2, Cell("Cycle", cycleCell, "Only start when the ticker's cycle score fits (months → weeks → days)"));
        var block = new StackPanel();
        block.Children.Add(new TextBlock
        {
            Text = "CUBE SETTINGS", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = Muted, Margin = new Thickness(0, 0, 0, 8)
        });
        block.Children.Add(grid);
        SettingsHost.Children.Add(InfoCard(block));
        // UpdateSummary writes into these two blocks, which exist only after this render.
        _example = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Text };
        SettingsHost.Children.Add(InfoCard(_example));
        _summary = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Frozen("#C9D6E2") };
        SettingsHost.Children.Add(InfoCard(_summary));
        UpdateSummary();
    }

    /// <summary>
    /// The card frame shared by the settings block, the example and the summary.
    /// </summary>
    private Border InfoCard(UIElement child) => new()
    {
        Child = child, Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(10),
        Background = FieldBack, BorderBrush = Line, BorderThickness = new Thickness(1), Margin = new Thickness(0, 10, 0, 0)
    };

    /// <summary>
    /// A label, then the input, then an optional muted note below.
    /// </summary>
    private StackPanel Cell(string label, FrameworkElement input, string? note)
    {
        var cell = new StackPanel { Margin = new Thickness(0, 0, 10, 10) };
        cell.Children.Add(new TextBlock
        {
            Text = label, FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = Frozen("#C9D6E2"), Margin = new Thickness(0, 0, 0, 4)
        });
        cell.Children.Add(input);
        if (note is not null) cell.Children.Add(Note(note));
        return cell;
    }

    private StackPanel WithSuffix(FrameworkElement input, string suffix) => new()
    {
        Orientation = Orientation.Horizontal,
        Children =
        {
            input,
            new TextBlock { Text = " " + suffix, FontSize = 12, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center },
        },
    };

    /// <summary>
    /// The optional right-hand element docks first so the title and tag fill what is left. The
    /// body's top margin is forced to 8, keeping its side margins, such as the faces grid's -4.
    /// </summary>
    private Border Level(string title, string tag, FrameworkElement? right, FrameworkElement body)
    {
        var header = new DockPanel();
        if (right is not null) { DockPanel.SetDock(right, Dock.Right); header.Children.Add(right); }
        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock
        {
            Text = title, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = ChipTeal,
            VerticalAlignment = VerticalAlignment.Center
        });
        left.Children.Add(new TextBlock
        {
            Text = tag, FontSize = 11, Foreground = Muted, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        });
        header.Children.Add(left);
        var body2 = new StackPanel();
        body2.Children.Add(header);
        body.Margin = new Thickness(body.Margin.Left, 8, body.Margin.Right, 0);
        body2.Children.Add(body);
        return new Border
        {
            Child = body2, Padding = new Thickness(12, 10, 12, 12), CornerRadius = new CornerRadius(12),
            Background = FieldBack, BorderBrush = Line, BorderThickness = new Thickness(1), Margin = new Thickness(0, 0, 0, 6)
        };
    }

    // slot keys: TOP, BOTTOM, or "S{set index}:{side}" for a face of an L2 set
    private const string SlotTop = "TOP", SlotBottom = "BOTTOM";
    /// <summary>
    /// Example: set 0, side "Bull" gives "S0:Bull".
    /// </summary>
    private static string FaceKey(int set, string side) => $"S{set}:{side}";

    private static (int Set, string Side)? ParseFace(string key)
    {
        var i = key.IndexOf(':');
        // Needs a leading 'S', a colon at index 2 or later, a total length of at least 4 and an
        // integer between. "S1:Bear" gives (1, "Bear"). "TOP" and "BOTTOM" give null.
        return key.Length >= 4 && key[0] == 'S' && i >= 2
               && int.TryParse(key[1..i], out var s) ? (s, key[(i + 1)..]) : null;
    }

    private static string? GetSlot(ConvergenceCube cube, string key)
    {
        if (key == SlotTop) return cube.Top;
        if (key == SlotBottom) return cube.Bottom;
        var face = ParseFace(key);
        // A face key whose set index is out of range reads as empty.
        return face is { } f && f.Set >= 0 && f.Set < cube.Sets.Count ? cube.Sets[f.Set].Face(f.Side) : null;
    }

    private static void SetSlot(ConvergenceCube cube, string key, string? id)
    {
        if (key == SlotTop) { cube.Top = id; return; }
        if (key == SlotBottom) { cube.Bottom = id; return; }
        var face = ParseFace(key);
        if (face is not { } f || f.Set < 0 || f.Set >= cube.Sets.Count) return;
        var set = cube.Sets[f.Set];
        // Clearing removes the side from Faces rather than storing null. Setting overwrites
        // whatever was there.
        if (id is null) { set.Faces.Remove(f.Side); return; }
        set.Faces[f.Side] = id;
    }

    /// <summary>
    /// This order (TOP, each set's sides in ConvergenceSet.Sides order, BOTTOM) decides which slot
    /// FillNextEmpty picks and which use the palette's "●" mark names first.
    /// </summary>
    private static IEnumerable<string> SlotKeys(ConvergenceCube cube)
    {
        yield return SlotTop;
        for (int i = 0; i < cube.Sets.Count; i++)
            foreach (var side in ConvergenceSet.Sides)
                yield return FaceKey(i, side);
        yield return SlotBottom;
    }

    private static string SlotName(string key)
    {
        if (key == SlotTop) return "L1";
        if (key == SlotBottom) return "L3";
        var face = ParseFace(key);
        // Example: "S1:Bull" gives "L2·2 Bull". A key that does not parse is returned unchanged.
        return face is { } f ? $"L2·{f.Set + 1} {f.Side}" : key;
    }

    private FrameworkElement Slot(ConvergenceCube cube, string key, string? side = null)
    {
        // The id is read once while building. Any change to this slot triggers a full rebuild, so
        // the captured value never goes stale.
        string? id = GetSlot(cube, key);
        var outline = new Rectangle { RadiusX = 10, RadiusY = 10, StrokeThickness = 1.5 };
        void Paint(bool over)
        {
            // An empty face gets a dashed outline and a transparent fill. A filled or hovered face
            // gets the zone colours, and teal while a valid drag is over it.
            outline.Stroke = over ? ChipTeal : (id is null ? ZoneLine : ZoneChipLine);
            outline.StrokeDashArray = id is null ? new DoubleCollection { 4, 3 } : new DoubleCollection();
            outline.Fill = over || id is not null ? ZoneChipBg : Brushes.Transparent;
        }
        // a chip dragged over the face it came from is no target
        void DragFeedback(DragEventArgs e)
        {
            var drag = ReadDrag(e);
            // A drop is allowed only while this slot's cube is still the selection, and not onto
            // the face the chip came from.
            bool ok = drag is not null && ReferenceEquals(_sel, cube) && !(drag.From == "slot" && drag.Key == key);
            e.Effects = !ok ? DragDropEffects.None : drag!.From == "slot" ? DragDropEffects.Move : DragDropEffects.Copy;
            Paint(ok);
            e.Handled = true;
        }
        var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6) };
        // which face of the set this slot is
        if (side is not null)
            inner.Children.Add(new TextBlock
            {
                Text = side, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = ChipMuted,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 3)
            });
        if (id is not null)
        {
            var chip = MakeChip(Entry(id), key, null);
            chip.HorizontalAlignment = HorizontalAlignment.Center;
            chip.Margin = new Thickness(0);
            inner.Children.Add(chip);
        }
        else
        {
            inner.Children.Add(new TextBlock
            {
                Text = "drop a condition", FontSize = 11.5, Foreground = PlaceholderInk,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
        }
        // The background is transparent rather than null, so the whole grid area receives drag
        // events and right-clicks.
        var slot = new Grid
        {
            // the L2 faces sit four across and carry a side label, so they need more height
            MinHeight = side is null ? 44 : 62, AllowDrop = true, Background = Brushes.Transparent,
            Margin = new Thickness(4, 0, 4, 0), ToolTip = id is null ? "Drag a condition here" : "Right-click (or ✕) to clear · drag the chip to another face to swap"
        };
        slot.Children.Add(outline);
        slot.Children.Add(inner);
        Paint(false);
        // Right-click clears through ClearSlot, which does nothing on an empty face.
        slot.MouseRightButtonUp += (_, e) => { e.Handled = true; ClearSlot(key); };
        slot.DragEnter += (_, e) => DragFeedback(e);
        slot.DragOver += (_, e) => DragFeedback(e);
        slot.DragLeave += (_, _) => Paint(false);
        slot.Drop += (_, e) =>
        {
            Paint(false);
            var drag = ReadDrag(e);
            // every drop lands as Handled so it never bubbles to the surrounding card
            if (drag is { } d && ReferenceEquals(_sel, cube))
            {
                if (d.From == "slot")
                {
                    // A swap moves the target's old value into the source. If the target was
                    // empty, that value is null, so the move leaves the source empty. Example: TOP
                    // holds A and S0:Bull holds B; dropping the TOP chip on S0:Bull gives
                    // S0:Bull=A and TOP=B.
                    if (d.Key is { } movedFrom && movedFrom != key)
                    {
                        // cube slot → cube slot: a true swap
                        var held = GetSlot(cube, key);
                        SetSlot(cube, key, d.Id);
                        SetSlot(cube, movedFrom, held);
                    }
                    // a drop back on the slot it came from changes nothing
                }
                else SetSlot(cube, key, d.Id);     // palette drop
                // The rebuild is deferred for the same reason as in Palette_Drop: it replaces the
                // slot that is handling this drop.
                Dispatcher.BeginInvoke(new System.Action(SlotsChanged));
            }

            e.Handled = true;
        };
        return slot;
    }

    /// <summary>
    /// A clear on an empty face, or with no selection, returns before any re-render.
    /// </summary>
    private void ClearSlot(string key)
    {
        if (_sel is null || GetSlot(_sel, key) is null) return;
        SetSlot(_sel, key, null);
        SlotsChanged();
    }

    // double-click / Enter on a palette chip: fill the cube's first empty slot
    private void FillNextEmpty(string id)
    {
        if (_sel is not { } cube) return;
        // The first empty slot in SlotKeys order. With TOP filled and every face of set 1 filled,
        // the next is set 2's first empty face, or BOTTOM after the last set.
        var target = SlotKeys(cube).FirstOrDefault(k => GetSlot(cube, k) is null);
        if (target is null)
        {
            // StatusText's foreground is reset to the muted theme brush, since CommitSchedule may
            // have set it to the danger colour.
            StatusText.Text = "Every face is filled. Drag a condition onto a face to replace it.";
            StatusText.ClearValue(TextBlock.ForegroundProperty);
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Muted");
            return;
        }
        SetSlot(cube, target, id);
        SlotsChanged();
    }

    /// <summary>
    /// Called directly by ClearSlot and FillNextEmpty, and through the dispatcher after drops.
    /// </summary>
    private void SlotsChanged()
    {
        RenderEditor();
        RenderList();
    }

    // worked example + plain-English reading of the selected cube
    private void UpdateSummary()
    {
        var cube = _sel;
        // Does nothing until RenderSettings has created both text blocks for a selected cube.
        if (cube is null || _summary is null || _example is null) return;
        string arrow = cube.Direction == ConvergenceDirection.Up ? "↑" : cube.Direction == ConvergenceDirection.Down ? "↓" : "↕";
        string pct = cube.ExpectedPct.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // a $100 example
        string target = cube.Direction == ConvergenceDirection.Either
            ? $"${100m * (1 + cube.ExpectedPct / 100m):0.00} or ${100m * (1 - cube.ExpectedPct / 100m):0.00}"
            : cube.Direction == ConvergenceDirection.Down
                ? $"${100m * (1 - cube.ExpectedPct / 100m):0.00}"
                : $"${100m * (1 + cube.ExpectedPct / 100m):0.00}";
        // No fail price for Either or for a zero FailPct. With FailPct 1, Up fails at $99.00 and
        // Down at $101.00.
        string fail = cube.FailPct <= 0m || cube.Direction == ConvergenceDirection.Either ? ""
            : " · fail $" + (cube.Direction == ConvergenceDirection.Down
                ? 100m * (1 + cube.FailPct / 100m) : 100m * (1 - cube.FailPct / 100m))
                .ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        // example clock: 10:22 AM plus the evaluation window, capped at the 4:00 PM close
        string evalEt = DateTime.Today.AddHours(10).AddMinutes(22 + Math.Min(cube.EvalMinutes,
            338)).ToString("h:mm tt",
            System.Globalization.CultureInfo.InvariantCulture);
        _example.Text = $"Logged when L3 completes (example, $100.00 at 10:22 AM):\n"
            + $"10:22 AM  COMPLETE @ $100.00 — expecting {arrow} {pct}% to {target} by {evalEt}{fail}\n"
            + "PIN until the target is reached → HIT (logs time and % move), MISS (failure level crossed) or EXP (time ran out; not in the hit rate).";
        // One phrase per step, its sets joined by "or". Example: "step 1: set 1 (2 of 3: A, B, C)
        // or set 2 (1 of 1: D)".
        var legs = cube.Steps().Select((g, n) => $"step {n + 1}: " + string.Join(" or ",
            g.Select(i =>
            {
                var s = cube.Sets[i];
                return $"set {i + 1} ({s.EffectiveRequired} of {s.Filled.Count}: "
                    + $"{string.Join(", ", s.Filled.Select(f => ConvergenceIndicators.Label(s.Face(f))))})";
            })));
        // Optional clauses appear only when their setting differs from its default: market,
        // per-cube times, setup faces, cycle. Warnings go on separate lines.
        _summary.Text = "Reads as: " + ConvergenceIndicators.Label(cube.Top) + " first, then "
                        + (cube.Steps().Count > 0 ? string.Join(" → next ", legs) : "no L2")
                        + $", then {ConvergenceIndicators.Label(cube.Bottom)} — all within {cube.WindowMinutes} min of L1. "
                        + $"On completion: expect {arrow} {pct}% within {(cube.EvalMinutes >= 390 ? "the session" : cube.EvalMinutes + " min")}."
                        + (cube.Market == MarketFilter.Any ? "" : " Starts only on days the S&P 500 is "
                           + (cube.Market == MarketFilter.Up ? "up" : "down") + " (now: "
                           + MarketMood.Describe() + ").")
                        + (cube.StartTime is null ? "" : " Starts from " + SetupSchedule.Label(cube.StartTime) + " ET.")
                        + (cube.StopTime is null ? "" : " Nothing new triggers from " + SetupSchedule.Label(cube.StopTime) + " ET.")
                        + (ConvergenceSetupFaces.SetupIds(cube).Count > 0
                            ? $" Setup HIT faces stay on for {cube.WindowMinutes} min after the HIT; shared copies bring the setups along." : "")
                        + (cube.Cycle == CycleFilter.Off ? "" : " Starts only when the cycle fits: "
                           + CycleBoard.Label(cube.Cycle, cube.CycleMin) + ".")
                        // faces whose direction works against the cube's direction
                        + string.Concat(ConvergenceSetupFaces.DirectionWarnings(cube)
                            .Select(w => "\n⚠ " + w))
                        // a slow cycle state as L1 is usually already on in the morning,
                        // so the cube would almost never start fresh
                        + (CycleSignals.IsState(cube.Top)
                            ? "\n⚠ \"" + ConvergenceIndicators.Label(cube.Top)
                              + "\" is a slow state: it's usually already on in the morning, "
                              + "so this cube will rarely start fresh. Use the Cycle filter instead, "
                              + "or a ⚡ Cycle event like \"Reclaimed 20-day, aligned up\" as L1."
                            : "");
    }

    // ---------------- save -----------------

    // clock validity matters to the OTHER cubes too, so it commits up front for any action
    private bool CommitSchedule()
    {
        // Both times must parse in the invariant culture, and stop must be strictly after start.
        // Equal times fail.
        if (!TimeOnly.TryParse(StartBox.Text.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var start)
            || !TimeOnly.TryParse(StopBox.Text.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var stop)
            || stop <= start)
        {
            StatusText.Text = "Schedule: use 24-hour HH:mm, e.g. 09:35 and 15:30 (stop after start).";
            StatusText.Foreground = Danger;
            return false;
        }
        // Stored normalized to "HH:mm", so "9:35" becomes "09:35".
        _book.StartEt = start.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        _book.StopEt = stop.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    // Apply takes effect immediately and stays open to tweak cubes — an active cube that is
    // not ready (no TOP/BOTTOM yet) is named here instead of silently not running
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!CommitSchedule()) return;
        // Active cubes with no TOP or BOTTOM are collected before raising the event, so they can
        // be named in the status line.
        var notReady = _book.Cubes.Where(c => c.Active && !c.IsReady).Select(c => c.Name).ToList();
        // Listeners get a clone, so later edits in this overlay do not reach what was applied.
        Applied?.Invoke(_book.Clone());
        // Rebasing the snapshot makes IsDirty false until the next edit.
        _snapshot = Snapshot();
        StatusText.Text = notReady.Count == 0 ? "Applied."
            : "Applied. Not running until they have a TOP (L1) and a BOTTOM (L3): " + string.Join(", ", notReady);
        StatusText.ClearValue(TextBlock.ForegroundProperty);
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Muted");
        ApplyButton.Content = "Applied ✓";
        // A new one-shot timer per click puts the button text back to "Apply" after 1.5 s.
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.5)
        };
        timer.Tick += (_, _) => { timer.Stop(); ApplyButton.Content = "Apply"; };
        timer.Start();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // saves even with unready cubes, then names the active ones that won't run
        if (!CommitSchedule()) return;
        var notReady = _book.Cubes.Where(c => c.Active && !c.IsReady).Select(c => c.Name).ToList();
        // Save hands over the working book itself, not a clone, and does not rebase `_snapshot`.
        // Only Load, Apply and the switch prompt's Yes path do that.
        Saved?.Invoke(_book);
        if (notReady.Count > 0)
        {
            MessageBox.Show(Window.GetWindow(this), "Saved. These cubes won't run until they have both a TOP (L1) and a BOTTOM (L3) indicator:\n\n"
                                                    + string.Join("\n", notReady), "Manage Convergence", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Closing raises the event only. Whoever handles it decides what to do with unsaved edits.
        Closed?.Invoke();
    }

    // ---------------- live board signals (Right Now line) ----------------
    // which watchlisted tickers show the cube's L1 right now, and which are partway through it

    private void HookRightNowTimer()
    {
        // Polls every 5 seconds, only while visible. It refreshes immediately on showing, stops on
        // hiding or unloading, and hiding also closes both identity popups.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) => UpdateRightNow();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { UpdateRightNow(); timer.Start(); }
            else
            {
                timer.Stop();
                GlyphPopup.IsOpen = false;
                ColorPopup.IsOpen = false;
            }
        };
        Unloaded += (_, _) => timer.Stop();
    }

    private void UpdateRightNow()
    {
        var cube = _sel;
        var src = BoardSignals;
        // The line is hidden when there is no board provider or no selected cube.
        if (src is null || cube is null) { RightNowBox.Visibility = Visibility.Collapsed; return; }
        List<(string Ticker, HashSet<string> Have)> rows;
        try
        {
            // Rows are merged per trimmed, upper-cased ticker, and their ids are unioned ignoring
            // case. Blank tickers and null id sets are skipped. A provider that throws hides the
            // line instead of breaking the timer.
            rows = (src() ?? Array.Empty<(string, IReadOnlySet<string>)>())
                .Where(b => !string.IsNullOrWhiteSpace(b.ticker))
                .GroupBy(b => b.ticker.Trim().ToUpperInvariant())
                .Select(g => (g.Key, new HashSet<string>(
                    g.SelectMany(b => (IEnumerable<string>?)b.ids ?? Array.Empty<string>()), StringComparer.OrdinalIgnoreCase))).ToList();
        }
        catch (Exception) { RightNowBox.Visibility = Visibility.Collapsed; return; }
        RightNowBox.Visibility = Visibility.Visible;
        var text = RightNowText;
        text.Inlines.Clear();
        text.Inlines.Add(new Run("RIGHT NOW") { FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = ChipMuted });
        text.Inlines.Add(new Run("  ·  ") { Foreground = ChipMuted });
        // With no L1 set there is nothing to match, so only a prompt follows the heading.
        if (cube.Top is null) { text.Inlines.Add(new Run("Set L1 to see matches") { Foreground = ChipMuted }); return; }
        var top = cube.Top;
        // Tickers whose merged ids contain the cube's L1 id, in the provider's order.
        var lit = rows.Where(t => t.Have.Contains(top)).Select(t => t.Ticker).ToList();
        if (lit.Count > 0)
        {
            text.Inlines.Add(new Run("L1 on the board: ") { Foreground = ChipInk2 });
            // The first 12 are named, and the rest appear as "+n more".
            var uniq = lit.Take(12).ToList();
            for (int i = 0; i < uniq.Count; i++)
            {
                if (i > 0) text.Inlines.Add(new Run(", ") { Foreground = ChipInk2 });
                text.Inlines.Add(new Run(uniq[i]) { FontWeight = FontWeights.Bold, Foreground = ChipTeal });
            }
            if (lit.Count > uniq.Count) text.Inlines.Add(new Run($" +{lit.Count - uniq.Count} more") { Foreground = ChipMuted });
        }
        else
        {
            text.Inlines.Add(new Run($"No ticker shows L1 ({ConvergenceIndicators.Label(top)}) right now") { Foreground = ChipInk2 });
        }
        var progress = CubeProgress;
        // Without a progress provider the line ends after the L1 part.
        if (progress is null) return;
        List<(string Ticker, string Label)> partway;
        try
        {
            // Only rows for the selected cube's Id and with a ticker are kept. They are not merged
            // per ticker, so one ticker can appear more than once.
            partway = (progress() ?? Array.Empty<(string, string, string?)>())
                .Where(p => string.Equals(p.cubeId, cube.Id, StringComparison.OrdinalIgnoreCase)
                             && !string.IsNullOrWhiteSpace(p.ticker))
                .Select(p => (p.ticker.Trim().ToUpperInvariant(), p.faceLabel ?? ""))
                .ToList();
        }
        catch (Exception) { return; }
        if (partway.Count == 0) return;
        text.Inlines.Add(new Run("  ·  partway: ") { Foreground = ChipInk2 });
        // Up to six tickers are shown in amber, each followed by its face label when one is given.
        // The remainder is counted as "+n more".
        var shown = partway.Take(6).ToList();
        for (int i = 0; i < shown.Count; i++)
        {
            if (i > 0) text.Inlines.Add(new Run(", ") { Foreground = ChipInk2 });
            text.Inlines.Add(new Run(shown[i].Ticker)
                { FontWeight = FontWeights.Bold, Foreground = ChipAmber });
            if (shown[i].Label.Length > 0)
                text.Inlines.Add(new Run($" ({shown[i].Label})") { Foreground = ChipMuted });
        }
        if (partway.Count > shown.Count) text.Inlines.Add(new Run($" +{partway.Count - shown.Count} more") { Foreground = ChipMuted });
    }
}
