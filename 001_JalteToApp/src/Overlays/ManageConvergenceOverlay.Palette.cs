/*
 * Builds and filters the condition palette and runs chip drag-and-drop between the palette and the
 * cube's slots. BuildPalette and RefreshSetupPalette fill `_entryById`, `_paletteChips` and
 * `_paletteGroups`, which UpdatePalette later walks to apply the text and bias filters and to mark
 * each chip with the slots that use it. MakeChip builds both palette chips and slot chips;
 * `slotKey` decides which handlers and looks it gets. A drag is armed on mouse down, starts in
 * ChipMouseMove once the pointer passes the system drag distance, and carries a "from|id|key"
 * string. ReadDrag parses that string for both slot drops and Palette_Drop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.Core.Market;

namespace JalteTo.App.Overlays;

// Convergence editor: the condition palette and the drag source / drop handling for cube slots.
public partial class ManageConvergenceOverlay
{
    // id → display facts for the L1/L2/L3 chips
    private sealed record PaletteEntry(string Id, string Label, string Glyph, string Group, SetupBias Bias);

    // what a drag carries: source ("pal" / "slot"), condition id, and the slot it left (slot drags only)
    private sealed record DragInfo(string From, string Id, string? Key);

    /// <summary>
    /// Runs once from the constructor. The first loop keeps the first facts seen for an id, so a
    /// repeated id later in the catalogue changes nothing. The second loop makes one header and one
    /// wrap per group, in the order groups first appear in the catalogue.
    /// </summary>
    private void BuildPalette()
    {
        // `_entryById` compares ids ignoring case, so ids that differ only in case share one
        // entry.
        foreach (var ind in ConvergenceIndicators.All)
            if (!_entryById.ContainsKey(ind.Id))
                _entryById[ind.Id] = new PaletteEntry(ind.Id, ind.Label, ind.Glyph, ind.Group,
                    SetupConditionIds.Bias(ind.Id));

        // one header + wrap per indicator group, in catalogue order
        foreach (var group in ConvergenceIndicators.All.Select(i => i.Group).Distinct(StringComparer.Ordinal))
        {
            // Entries come back through `_entryById`. Distinct uses record equality, so an id
            // listed twice in one group yields one entry here.
            var entries = ConvergenceIndicators.All.Where(i => i.Group == group)
                .Select(i => _entryById[i.Id]).Distinct().ToList();
            if (entries.Count == 0) continue;

            var header = new TextBlock
            {
                Text = group.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 6), Foreground = ChipMuted,
            };
            var wrap = new WrapPanel();
            foreach (var entry in entries)
            {
                // An id that already has a chip from an earlier group gets no second one. Its
                // first chip and used note stay registered.
                if (_paletteChips.ContainsKey(entry.Id)) continue;
                // The "used" note starts collapsed. UpdatePalette fills it in and shows it when
                // the open cube uses this condition.
                var used = new TextBlock
                {
                    FontSize = 10.5, Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center, Foreground = ChipTeal,
                    Visibility = Visibility.Collapsed
                };
                // A null slotKey gives the palette look, the fill-on-Enter / double-click
                // behaviour and a copy drag.
                var chip = MakeChip(entry, slotKey: null, used);      // palette chips: drag / double-click / Enter
                // Registering the chip with its note lets UpdatePalette find both by condition id.
                _paletteChips[entry.Id] = (chip, used);
                wrap.Children.Add(chip);
            }
            PaletteHost.Children.Add(header);
            PaletteHost.Children.Add(wrap);
            // The group record lets UpdatePalette collapse the header and the wrap together when
            // no chip in the group matches.
            _paletteGroups.Add((header, wrap, entries));
        }
        // The bias buttons are painted and the filter is applied right away, so the current bias
        // and filter text take effect on the new chips.
        UpdatePaletteBiasButtons();
        UpdatePalette();
    }

    // the user's setups, kept as their own palette section (own header + wrap) at the top so
    // refreshing it on each open never disturbs the catalogue groups; a setup's bias comes
    // from its direction
    private void RefreshSetupPalette()
    {
        // The previous setup section is taken down completely: its controls, its group record and
        // its chip registrations. Without this, a refresh would stack a second section, and
        // UpdatePalette would keep toggling detached chips.
        if (_setupGroup is { } old)
        {
            PaletteHost.Children.Remove(old.Header);
            PaletteHost.Children.Remove(old.Wrap);
            _paletteGroups.Remove(old);
            // Only the chip registrations go. The `_entryById` records stay and are overwritten
            // below when the same setup comes back.
            foreach (var stale in old.Entries) _paletteChips.Remove(stale.Id);
            _setupGroup = null;
        }
        var entries = new List<PaletteEntry>();
        foreach (var ind in ConvergenceSetupFaces.Indicators)
        {
            // The setup's direction decides its bias. An id that fails TryParse, or whose setup
            // Find cannot locate, yields null, and null falls through to Neutral below.
            var direction = ConvergenceSetupFaces.TryParse(ind.Id, out _, out var id)
                ? ConvergenceSetupFaces.Find(id)?.Direction
                : null;
            // Unlike BuildPalette, this always overwrites, so a setup whose direction changed
            // since the last open shows its new bias dot.
            _entryById[ind.Id] = new PaletteEntry(
                ind.Id, ind.Label, ind.Glyph, ind.Group,
                direction == SetupDirection.Bull ? SetupBias.Bull
                    : direction == SetupDirection.Bear ? SetupBias.Bear : SetupBias.Neutral);
            entries.Add(_entryById[ind.Id]);
        }
        // With no setups the section stays absent and `_setupGroup` stays null. Load calls
        // RenderAll right after this, and RenderAll reaches UpdatePalette through RenderEditor.
        if (entries.Count == 0) return;
        const string group = "My setups";
        var header = new TextBlock
        {
            Text = group.ToUpperInvariant() + " · HIT stays on for the cube's window", FontSize = 10.5,
            FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 6),
            Foreground = ChipMuted,
            ToolTip = "HIT: the setup reached its target on this ticker (on for the cube's L1 → L3 window).\n"
                      + "fired: the setup is PIN on this ticker.\nShared cubes bring these setups along.",
        };
        var wrap = new WrapPanel();
        foreach (var entry in entries)
        {
            var used = new TextBlock
            {
                FontSize = 10.5, Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Foreground = ChipTeal,
                Visibility = Visibility.Collapsed
            };
            // No existing-chip check here: a setup id replaces any chip already registered under
            // the same id.
            var chip = MakeChip(entry, null, used);
            _paletteChips[entry.Id] = (chip, used);
            wrap.Children.Add(chip);
        }
        // Inserting at positions 0 and 1 puts the setup header and then its wrap above every
        // catalogue group.
        PaletteHost.Children.Insert(0, header);
        PaletteHost.Children.Insert(1, wrap);
        var refreshed = (header, wrap, entries);
        // The same tuple goes into `_paletteGroups` and `_setupGroup`. On the next refresh, Remove
        // finds it by tuple equality, which compares the same control and list references.
        _paletteGroups.Add(refreshed);
        _setupGroup = refreshed;
        UpdatePaletteBiasButtons();
        UpdatePalette();
    }

    // hover text: label, group and bias, plus what the chip does where it sits
    private static string ChipTip(PaletteEntry entry, string? slotKey)
    {
        // Example: a Bull entry in group "G" reads as its label, then "G · bull", then the palette
        // or slot hint. An empty group drops the "G · " part.
        string bias = entry.Bias switch { SetupBias.Bull => "bull", SetupBias.Bear => "bear", _ => "neutral" };
        return entry.Label + "\n" + (entry.Group.Length > 0 ? entry.Group + " · " : "") + bias
            + (slotKey is null
                ? "\nDrag it onto a face, or double-click / Enter to fill the next empty face"
                : "\nDrag it to another face to swap, back to the palette (or ✕ / Delete) to clear this face");
    }

    // a chip: 7 px bias dot, the glyph (unless the label already starts with it) and the label.
    // slotKey non-null = a chip sitting in a cube slot (✕ clears it, drag moves/swaps it);
    // null = palette chip (drag / double-click / Enter to fill)
    private Border MakeChip(PaletteEntry entry, string? slotKey, TextBlock? usedNote = null)
    {
        // Chips dock left to right: dot, then glyph, then ✕ and the used note on the right. The
        // label is added last, so LastChildFill gives it the remaining width and trims it with an
        // ellipsis.
        var row = new DockPanel { LastChildFill = true };
        var dot = new Ellipse { Width = 7, Height = 7, Fill = BiasBrush(entry.Bias),
                                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        DockPanel.SetDock(dot, Dock.Left);
        row.Children.Add(dot);
        // The glyph is skipped when it is empty, when it equals the label, or when the label
        // already starts with it followed by a space, all ignoring case. So glyph "G" with label
        // "G Something" shows no separate glyph.
        if (entry.Glyph.Length > 0 && !string.Equals(entry.Label, entry.Glyph, StringComparison.OrdinalIgnoreCase)
            && !entry.Label.StartsWith(entry.Glyph + " ", StringComparison.OrdinalIgnoreCase))
        {
            var glyph = new TextBlock
            {
                Text = entry.Glyph, FontSize = 11, MinWidth = 16, TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center,
                Foreground = ChipInk2
            };
            DockPanel.SetDock(glyph, Dock.Left);
            row.Children.Add(glyph);
        }
        if (slotKey is not null)
        {
            // The key is copied so the Clear handler closes over a non-null local.
            var key = slotKey;
            var clear = new TextBlock
            {
                Text = "✕", FontSize = 11, Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Foreground = ChipMuted, Background = Brushes.Transparent,
                Cursor = Cursors.Hand, ToolTip = "Clear this face"
            };
            void Clear(object? s, MouseButtonEventArgs e) { e.Handled = true; ClearSlot(key); }
            // The press on ✕ is marked handled so it does not bubble to the chip's
            // MouseLeftButtonDown, which would arm a drag. The clear itself runs on button up.
            clear.MouseLeftButtonDown += (_, e) => e.Handled = true;     // chip drag must not start
            clear.MouseLeftButtonUp += Clear;
            DockPanel.SetDock(clear, Dock.Right);
            row.Children.Add(clear);
        }
        if (usedNote is not null)
        {
            DockPanel.SetDock(usedNote, Dock.Right);
            row.Children.Add(usedNote);
        }
        row.Children.Add(new TextBlock
        {
            Text = entry.Label, FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center, Foreground = ChipInk,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        // baseLine is kept so MouseLeave can restore the right outline for a palette chip or a
        // slot chip.
        var baseLine = slotKey is null ? PalChipLine : ZoneChipLine;     // occupied face: the zone outline colour
        var chip = new Border
        {
            Child = row, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(0, 0, 5, 6),
            Background = slotKey is null ? PalChipBg : ZoneChipBg,
            BorderBrush = baseLine,
            Focusable = true, Cursor = Cursors.Hand, Tag = entry.Id,     // Tag = condition id (cube slots store the ID)
            ToolTip = ChipTip(entry, slotKey)
        };
        // The same handlers serve palette and slot chips. The captured slotKey tells them which
        // behaviour applies.
        chip.MouseLeftButtonDown += (_, e) => ChipMouseDown(entry.Id, slotKey, chip, e);
        chip.MouseMove += (_, e) => ChipMouseMove(chip, e);
        chip.KeyDown += (_, e) => ChipKeyDown(entry.Id, slotKey, e);
        // The hover highlight appears only when a cube is selected, because only then can a fill
        // or drop do anything.
        chip.MouseEnter += (_, _) => { if (_sel is not null) chip.BorderBrush = ChipTeal; };
        chip.MouseLeave += (_, _) => chip.BorderBrush = baseLine;
        return chip;
    }

    // the bias filter keys on the same SetupBias the chip's dot shows
    private bool MatchesBias(PaletteEntry entry) => _paletteBias switch
    {
        "Bull" => entry.Bias == SetupBias.Bull,
        "Neutral" => entry.Bias == SetupBias.Neutral,
        "Bear" => entry.Bias == SetupBias.Bear,
        _ => true,
    };

    // group headers / wrap panels hide when every chip in the group is filtered out
    private void UpdatePalette()
    {
        // which conditions the open cube already uses, and where — shown on the chip as
        // "● L1" (+n when it is used more than once)
        var used = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // Slots are scanned in SlotKeys order (TOP, each set's faces, BOTTOM), so where[0] is the
        // earliest use. Example: an id on L1 and on L2·1 Bull shows "● L1 +1".
        if (_sel is { } live)
        {
            foreach (var key in SlotKeys(live))
            {
                var id = GetSlot(live, key);
                if (id is null) continue;
                if (!used.TryGetValue(id, out var where)) used[id] = where = new List<string>();
                where.Add(SlotName(key));       // L1 / L2·2 Bull / L3
            }
        }

        // A null filter text counts as empty. Surrounding spaces are ignored.
        var query = (FilterBox.Text ?? "").Trim();
        bool any = false;
        foreach (var (header, wrap, entries) in _paletteGroups)
        {
            bool groupVisible = false;
            foreach (var entry in entries)
            {
                // An entry with no registered chip is skipped.
                if (!_paletteChips.TryGetValue(entry.Id, out var c)) continue;
                bool bias = MatchesBias(entry);
                // The bias filter gates everything. Then an empty query matches all, or the query
                // must be a case-insensitive substring of the label, group, glyph or id.
                bool match = bias && (query.Length == 0
                    || entry.Label.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || entry.Group.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || entry.Glyph.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || entry.Id.Contains(query, StringComparison.OrdinalIgnoreCase));
                c.Chip.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                if (used.TryGetValue(entry.Id, out var where) && where.Count > 0)
                {
                    c.Used.Text = "● " + where[0] + (where.Count > 1 ? " +" + (where.Count - 1) : "");
                    c.Used.Visibility = Visibility.Visible;
                    // The tooltip is rebuilt on every pass so the "On this cube" list follows slot
                    // edits. ChipTip gets a null slotKey because these are palette chips.
                    c.Chip.ToolTip = ChipTip(entry, null) + "\nOn this cube: " + string.Join(", ", where);
                }
                else { c.Used.Visibility = Visibility.Collapsed; c.Chip.ToolTip = ChipTip(entry, null); }
                groupVisible |= match;
            }
            // A group is visible if any of its chips matched. The header and the wrap share that
            // one visibility.
            header.Visibility = wrap.Visibility = groupVisible ? Visibility.Visible : Visibility.Collapsed;
            any |= groupVisible;
        }
        // The empty note shows when no group is visible, including when there are no groups at
        // all.
        PaletteEmpty.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Filter_Changed(object? sender, TextChangedEventArgs e)
    {
        // The hint shows only for truly empty text. Whitespace hides the hint, but UpdatePalette's
        // trim still treats it as no query.
        FilterHint.Visibility = string.IsNullOrEmpty(FilterBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        UpdatePalette();
    }

    // the bias capsule: All / Bull / Neutral / Bear (the button's Tag)
    private void PaletteBias_Click(object? sender, RoutedEventArgs e)
    {
        // The button's Tag string is stored as is. MatchesBias treats any value other than Bull,
        // Neutral or Bear as All.
        if (sender is Button { Tag: string which })
        {
            _paletteBias = which;
            UpdatePaletteBiasButtons();
            UpdatePalette();
        }
    }

    private void UpdatePaletteBiasButtons()
    {
        foreach (var b in new[] { PalAllButton, PalBullButton, PalNeutralButton, PalBearButton })
        {
            // A button is lit when its Tag equals the stored bias exactly, case included.
            bool on = string.Equals(b.Tag as string, _paletteBias, StringComparison.Ordinal);
            b.Background = on ? FieldBack : Brushes.Transparent;
            b.Foreground = on ? Text : Muted;
            b.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    // ---------------- drag source (palette lift + cube-slot move/swap) ----------------

    private Point _dragStart;
    /// <summary>
    /// A non-null `_dragId` means a press is armed for dragging. It is cleared by a double-click,
    /// by a move with the button up, or once the drag starts. `_dragKey` is null for palette chips.
    /// </summary>
    private string? _dragId, _dragKey;
    // "My setups" palette group (rebuilt per overlay open; see RefreshSetupPalette)
    private (TextBlock Header, WrapPanel Wrap, List<PaletteEntry> Entries)? _setupGroup;
    /// <summary>
    /// A private data format, so ReadDrag ignores files, text and other drag data.
    /// </summary>
    private const string DragFormat = "JalteTo.ConvergenceIndicator";

    /// <summary>
    /// Focusing the chip lets the later Enter/Space or Delete/Backspace reach ChipKeyDown.
    /// </summary>
    private void ChipMouseDown(string id, string? slotKey, Border chip, MouseButtonEventArgs e)
    {
        chip.Focus();
        // A double-click disarms any drag. On a palette chip it fills the next empty face. On a
        // slot chip it does nothing beyond being handled.
        if (e.ClickCount >= 2)                                    // the same as Enter: fill the
        {                                                         // next empty face (no drag)
            _dragId = null;
            if (slotKey is null) FillNextEmpty(id);
            e.Handled = true;
            return;
        }
        // The start point is taken relative to the overlay, the same reference ChipMouseMove
        // measures against.
        _dragStart = e.GetPosition(this);
        _dragId = id;
        _dragKey = slotKey;                                       // null = from the palette
    }

    private void ChipMouseMove(Border chip, MouseEventArgs e)
    {
        // A move with the left button up means the press ended without a drag, so the armed state
        // is dropped.
        if (e.LeftButton != MouseButtonState.Pressed) { _dragId = null; return; }
        if (_dragId is null) return;
        var p = e.GetPosition(this);
        // The drag starts only once the pointer has moved at least the system minimum on either
        // axis. While both offsets are below it, the move is ignored.
        if (Math.Abs(p.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(p.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        string id = _dragId;
        string? key = _dragKey;
        // The drag is disarmed before DoDragDrop, which blocks until the drop ends, so later moves
        // cannot start a second drag.
        _dragId = null;
        // With no cube selected there is nowhere to drop, so the press is simply consumed.
        if (_sel is null) return;
        // palette drags copy (the chip stays in the palette); slot drags move
        var data = new DataObject(DragFormat, (key is null ? "pal" : "slot") + "|" + id + "|" + key);
        // Example payloads: "pal|X|" from the palette, with an empty key part, and
        // "slot|X|S0:Bull" from a face. Palette drags offer Copy, slot drags offer Move.
        DragDrop.DoDragDrop(chip, data, key is null ? DragDropEffects.Copy : DragDropEffects.Move);
    }

    private void ChipKeyDown(string id, string? slotKey, KeyEventArgs e)
    {
        // Enter or Space fills only from a palette chip, and Delete or Backspace clears only from
        // a slot chip. The `or` pattern binds to e.Key, so slotKey is tested once.
        if (slotKey is null && e.Key is Key.Enter or Key.Space)
        {
            FillNextEmpty(id);
            e.Handled = true;
        }
        else if (slotKey is not null && e.Key is Key.Delete or Key.Back)
        {
            ClearSlot(slotKey);
            e.Handled = true;
        }
    }

    private static DragInfo? ReadDrag(DragEventArgs e)
    {
        // Foreign drag data, and data that is not a string, are refused before any parsing.
        if (!e.Data.GetDataPresent(DragFormat)) return null;
        if (e.Data.GetData(DragFormat) is not string raw) return null;
        var parts = raw.Split('|');     // "pal|id|" or "slot|id|sourceKey"
        // At least "from|id" is needed, with a non-empty id and a known source. "x|X|" or "pal||"
        // return null.
        if (parts.Length < 2 || parts[1].Length == 0 || parts[0] is not ("pal" or "slot")) return null;
        // The third part becomes the source key only when present and non-empty. "pal|X|" gives a
        // null key.
        string? from = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null;
        // a slot payload without its source key cannot move anything: refuse it
        return parts[0] == "slot" && from is null ? null : new DragInfo(parts[0], parts[1], from);
    }

    // a chip dragged off its cube face back onto the palette clears that face
    private void Palette_DragOver(object sender, DragEventArgs e)
    {
        var drag = ReadDrag(e);
        // Only a chip dragged out of a cube slot may land on the palette, and only while a cube is
        // selected. Palette chips get the no-drop cursor.
        e.Effects = drag is { From: "slot" } && _sel is not null ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Palette_Drop(object sender, DragEventArgs e)
    {
        var drag = ReadDrag(e);
        // The drop clears the face the chip came from. The tuple pattern needs both the slot key
        // and a selected cube.
        if (drag is { From: "slot" } d && d.Key is { } slot && _sel is { } cube)
        {
            SetSlot(cube, slot, null);
            // The editor is rebuilt on a later dispatcher turn rather than inside the drop
            // handler, because the rebuild clears the editor that still holds the dragged chip.
            Dispatcher.BeginInvoke(new System.Action(SlotsChanged));
        }
        e.Handled = true;
    }
}
