/*
 * Code-behind for a WPF overlay that edits a book of trading setups, switches to an embedded Setup
 * Lab, and shows a live "right now" hint. Load takes a SetupBook and unit budgets, and
 * RefreshLists fills the setup list. ShowCurrent then copies the selected setup into mirror fields
 * and controls. Most edits write straight into the selected setup, and CommitCurrent copies the
 * mirror fields back before save, apply, lock, duplicate or a lab copy. The _syncing flag is
 * raised whenever code fills controls itself so change handlers don't write back. Picked
 * conditions live only in hidden checkboxes; palette chips, drag and drop, keys and the zone chips
 * all toggle those checkboxes.
 */
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using JalteTo.App.Dashboard;
using JalteTo.App.Simulation;
using JalteTo.Core.Market;
using MediaColor = System.Windows.Media.Color;
using MediaBrushes = System.Windows.Media.Brushes;

namespace JalteTo.App.Overlays;

public partial class ManageSetupsOverlay : UserControl
{
    /// <summary>
    /// Order of the cycle filter combo; ShowCycleCombo rebuilds the combo from this array every
    /// time a setup is shown.
    /// </summary>
    private static readonly CycleFilter[] CycleChoices =
    [
        CycleFilter.Any, CycleFilter.BullCycle, CycleFilter.BearCycle,
        CycleFilter.ScoreAtLeast, CycleFilter.ScoreBelow,
    ];

    /// <summary>
    /// Preset thresholds for the cycle score combo. The combo is editable, so a typed value such as
    /// 65 is also accepted through CommitCycleMin and clamped to 0–100.
    /// </summary>
    private static readonly int[] CycleMinChoices = [40, 50, 60, 70, 80];

    /// <summary>
    /// Market filter options; ShowMarketCombo labels each through MarketMood.Label and falls back
    /// to the first item when a setup's value isn't in this list.
    /// </summary>
    private static readonly MarketFilter[] MarketChoices =
    [
        MarketFilter.Any, MarketFilter.Up, MarketFilter.Down,
    ];

    /// <summary>
    /// The constructor makes one 34×34 picker button per glyph here and shows the count in the Icon
    /// label, so adding a glyph needs no other change.
    /// </summary>
    public static readonly string[] SetupGlyphs =
    [
        "●", "■", "★", "▲", "◆", "○", "▼", "➤", "❖", "⚑", "🔥", "⭐", "⚡", "🎯", "📌", "💎", "🚀", "🔔", "🔶", "🔷",
        "📈", "📉", "💰", "💵", "💸", "🪙", "🏦", "📊", "🧭", "🧲", "⏱", "⏰", "⌛", "🔍", "🔎", "🛎", "🚨", "⚠", "⛔", "✅",
        "❌", "❗", "❓", "💡", "🔑", "🔒", "🔓", "🛡", "⚔", "🏹", "🎲", "🃏", "🧨", "💣", "🌋", "🌊", "🌪", "☄", "🌙", "☀",
        "🌟", "✨", "🍀", "🌱", "🍁", "🧊", "❄", "🔋", "🪫", "⚙", "🛠", "🧱", "🏁", "🚩", "🎪", "🐂", "🐻", "🦅", "🐺", "🦈",
        "🏆", "🥇", "🎖", "👑", "💼", "🧾", "🗂", "📁", "📅", "🗓", "📍", "🔖", "🏷", "📎", "🧷", "✏", "📝", "📣", "📢", "🔊",
        "🔕", "🔴", "🟠", "🟡", "🟢", "🔵", "🟣", "⚫", "⚪", "🟤", "🟥", "🟧", "🟨", "🟩", "🟦", "🟪", "⬛", "⬜", "🔺", "🔻",
        "⬆", "⬇", "↗", "↘", "↔", "↕", "🔄", "🔁", "⏫", "⏬", "⏩", "⏪", "⏸", "⏹", "⏺", "🎚", "🎛", "📡", "🛰", "🧪",
        "🔬", "🧮", "💹", "💲", "💱", "🏧", "🪝", "⚓", "🧯", "🪤", "🦬", "🐎", "🦊", "🦁", "🐍", "🦉", "🐝", "🦋", "🐳", "🐙",
    ];

    /// <summary>
    /// Set once the cycle score combo's focus-loss and Enter handlers are attached; ShowCycleCombo
    /// runs on every selection, and without this flag each run would add another pair and commit
    /// the value several times.
    /// </summary>
    private bool _cycleMinHooked;

    public ManageSetupsOverlay()
    {
        // Must run first: everything below fills named elements that InitializeComponent creates.
        InitializeComponent();
        // A missing PickButton style gives null here, and the buttons then fall back to the
        // default button style.
        var pickStyle = TryFindResource("PickButton") as Style;
        foreach (var glyph in SetupGlyphs)
        {
            var button = new Button
            {
                Content = glyph, Width = 34, Height = 34, Margin = new Thickness(1), FontSize = 16, Style = pickStyle,
            };
            // The foreach variable is fresh for each iteration, so each button's lambda selects
            // its own glyph.
            button.Click += (_, _) => SelectGlyph(glyph);
            _glyphButtons[glyph] = button;
            GlyphGrid.Children.Add(button);
        }
        IconLabel.Text = $"Icon ({SetupGlyphs.Length})";
        // One swatch per shared watchlist color; clicking selects the color and also closes the
        // popup, unlike the glyph grid where SelectGlyph closes it.
        foreach (var hex in WatchlistItemOverlay.Colors)
        {
            var swatch = new Button
            {
                Width = 26, Height = 26, Margin = new Thickness(2), Background = HexBrush(hex), Style = pickStyle, ToolTip = hex,
            };
            swatch.Click += (_, _) =>
            {
                SelectColor(hex);
                ColorPopup.IsOpen = false;
            };
            _colorButtons[hex] = swatch;
            ColorRow.Children.Add(swatch);
        }
        // Each period item carries its enum value in Tag; ShowCurrent selects by comparing those
        // tags.
        foreach (var (period, label) in SetupEvaluation.Periods)
            PeriodCombo.Items.Add(new ComboBoxItem { Content = label, Tag = period });
        // These three groups fill _boxes, which is the only record of picked conditions; the
        // palette built next and the zone chips both read it, so they must exist first.
        AddConditionGroup(BullHost, SetupBias.Bull);
        AddConditionGroup(NeutralHost, SetupBias.Neutral);
        AddConditionGroup(BearHost, SetupBias.Bear);
        BuildPalette();
        // The timer behind the "right now" hint only runs while the overlay is visible.
        HookRightNowTimer();
    }

    /// <summary>One checkbox per condition of a bias; the extra signals follow under their own header.</summary>
    private void AddConditionGroup(Panel host, SetupBias bias)
    {
        // Ensures the MORE SIGNALS header is inserted exactly once, right before the first extra
        // condition of this bias.
        var extraHeaderAdded = false;
        // OrderBy is stable, so regular conditions keep catalog order and the extras follow in
        // their own catalog order; for ids A(extra), B, C(extra) the boxes come out B, A, C.
        foreach (var (id, label) in SetupConditionIds.InGroup(bias).OrderBy(c => SetupConditionIds.IsExtra(c.Item1) ? 1 : 0))
        {
            if (SetupConditionIds.IsExtra(id) && !extraHeaderAdded)
            {
                extraHeaderAdded = true;
                var header = new TextBlock
                {
                    Text = "MORE SIGNALS", FontSize = 10, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 8, 0, 5),
                    ToolTip = "Signals the card also shows (Convergence uses the same list): VAL defended, RS rising, AV bull, band watch, header icons, predicted move …",
                };
                // A resource reference rather than a fixed brush, so the header follows a theme
                // change.
                header.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Muted");
                host.Children.Add(header);
            }
            // The checkbox Tag holds the condition id; filter conditions get a trailing " *" to
            // match the palette chip's tooltip marker.
            var box = new CheckBox
            {
                Content = new TextBlock
                {
                    Text = SetupConditionIds.IsFilter(id) ? label + " *" : label, TextWrapping = TextWrapping.Wrap, FontSize = 12,
                },
                Margin = new Thickness(0, 0, 0, 5),
                Tag = id,
            };
            // Both directions go through ConditionToggled, which writes Current.Conditions unless
            // _syncing is set.
            box.Checked += (_, _) => ConditionToggled();
            box.Unchecked += (_, _) => ConditionToggled();
            _boxes[id] = box;
            host.Children.Add(box);
        }
    }

    /// <summary>
    /// Rebuilds both cycle combos for the selected setup with _syncing raised, so the
    /// SelectionChanged handlers don't write back while items are replaced. The previous flag value
    /// is restored instead of plain false so the method can be called from inside another guarded
    /// block.
    /// </summary>
    private void ShowCycleCombo()
    {
        var was = _syncing;
        _syncing = true;
        CycleCombo.Items.Clear();
        foreach (var f in CycleChoices)
        {
            CycleCombo.Items.Add(new ComboBoxItem
            {
                Content = f switch
                {
                    CycleFilter.ScoreBelow => "Score below…",
                    CycleFilter.ScoreAtLeast => "Score at least…",
                    _ => CycleBoard.Label(f, 70),
                },
                Tag = f
            });
        }

        // With no setup selected the combo shows Any; if the stored value isn't among the items
        // the first item is chosen.
        var selected = Current?.Cycle ?? CycleFilter.Any;
        CycleCombo.SelectedItem = CycleCombo.Items.Cast<ComboBoxItem>()
               .FirstOrDefault(i => i.Tag is CycleFilter f && f == selected)
           ?? CycleCombo.Items[0];

        // Editable so a threshold outside the presets can be typed; the typed text is committed
        // separately on focus loss or Enter.
        CycleMinCombo.IsEditable = true;
        CycleMinCombo.Items.Clear();
        foreach (var m in CycleMinChoices)
            CycleMinCombo.Items.Add(new ComboBoxItem { Content = m.ToString(CultureInfo.InvariantCulture), Tag = m });
        if (!_cycleMinHooked)
        {
            _cycleMinHooked = true;
            CycleMinCombo.LostKeyboardFocus += (_, _) => CommitCycleMin();
            CycleMinCombo.KeyDown += (_, k) => { if (k.Key == Key.Enter) CommitCycleMin(); };
        }
        // Defaults to 70 when nothing is selected. A value not among the presets leaves
        // SelectedItem null, and the next line still puts the number in the text.
        var currentMin = Current?.CycleMin ?? 70;
        CycleMinCombo.SelectedItem = CycleMinCombo.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => i.Tag is int m && m == currentMin);
        CycleMinCombo.Text = currentMin.ToString(CultureInfo.InvariantCulture);
        _syncing = was;
        UpdateCycleHint();
    }

    /// <summary>
    /// Skips programmatic changes and items whose Tag isn't a CycleFilter.
    /// </summary>
    private void CycleCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || Current is null
            || CycleCombo.SelectedItem is not ComboBoxItem { Tag: CycleFilter f }) return;
        Current.Cycle = f;
        UpdateCycleHint();
    }

    /// <summary>
    /// Fires only when a preset is picked from the list; typed numbers are handled by
    /// CommitCycleMin instead.
    /// </summary>
    private void CycleMinCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || Current is null
            || CycleMinCombo.SelectedItem is not ComboBoxItem { Tag: int m }) return;
        Current.CycleMin = m;
        UpdateCycleHint();
    }

    /// <summary>
    /// Keeps only the digits of the typed text, e.g. "75%" gives 75 and "1 2 0" gives 120, which is
    /// clamped to 100. With no digits, or too many for an int, the stored value stays unchanged.
    /// </summary>
    private void CommitCycleMin()
    {
        if (_syncing || Current is null) return;
        var digits = new string((CycleMinCombo.Text ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length > 0 && int.TryParse(digits, NumberStyles.Integer, CultureInfo.InvariantCulture, out var m))
            Current.CycleMin = Math.Clamp(m, 0, 100);
        // The text is rewritten to the stored value under _syncing, so any selection change this
        // causes in the editable combo isn't treated as a user pick.
        var was = _syncing; _syncing = true;
        CycleMinCombo.Text = Current.CycleMin.ToString(CultureInfo.InvariantCulture);
        _syncing = was;
        UpdateCycleHint();
    }

    private void UpdateCycleHint()
    {
        // Returns while the named hint element doesn't exist yet, since the method can be reached
        // from handlers before the XAML is complete.
        if (CycleHint is null) return;
        var filter = Current?.Cycle ?? CycleFilter.Any;
        // The threshold row is shown only for the two score filters, and its label and tooltip
        // follow the chosen one.
        CycleScoreRow.Visibility = filter is CycleFilter.ScoreAtLeast or CycleFilter.ScoreBelow
            ? Visibility.Visible : Visibility.Collapsed;
        CycleScoreLabel.Text = filter == CycleFilter.ScoreBelow ? "Score below" : "Score at least";
        CycleMinCombo.ToolTip = filter == CycleFilter.ScoreBelow
            ? "Fires only when the cycle score is below this (0–100)"
            : "Fires only when the cycle score is at least this (0–100)";
        // With no setup or the Any filter there is nothing to count, so a fixed explanation is
        // shown.
        if (Current is null || filter == CycleFilter.Any)
        {
            CycleHint.Text = "Fires whatever the trend. The cycle score (months → weeks → days) is still saved with each fire for the report.";
            return;
        }
        // The sign of dir picks the side: positive checks the long score, negative the short
        // score, zero the better of the two.
        var dir = SetupHit.Dir(Current.Direction);
        var board = CycleBoard.All();
        // Counts live board tickers that CycleBoard.Allows would let through with the current
        // filter and threshold.
        var pass = board.Count(x => CycleBoard.Allows(filter, Current.CycleMin, x.Item1, dir));
        // side stays null for the trend filters, which switches the rule text below to the "Checks
        // the … score" form.
        var side = filter is CycleFilter.ScoreAtLeast or CycleFilter.ScoreBelow
            ? (dir > 0 ? "long" : dir < 0 ? "short" : "better")
            : null;
        // Example: ScoreAtLeast, threshold 70, positive dir, 3 of 10 tickers passing gives "Fires
        // when the long score is at least 70. Now: 3 of 10 board tickers pass."
        var rule = side is null
            ? (dir > 0 ? "Checks the long score. " : dir < 0 ? "Checks the short score. " : "Checks the better side. ")
            : $"Fires when the {side} score is {(filter == CycleFilter.ScoreBelow ? "below " : "at least ")}{Current.CycleMin.ToString(CultureInfo.InvariantCulture)}. ";
        // An empty board adds a note on where the scores come from.
        CycleHint.Text = rule + $"Now: {pass} of {board.Count} board tickers pass" + (board.Count == 0 ? " (scores need Prepare → Daily and live prices)" : "") + ".";
    }

    /// <summary>Open Setup Lab: current setups, unit room and the active minute window.</summary>
    public Func<(IReadOnlyList<string>, string, int?)>? LabInputs { get; set; }

    private const string LabIntro =
        "Setup Lab: replay a setup on saved 1-minute days and try versions of it: target, fail level, " +
        "window, start and stop, market and cycle filters, and conditions. Training days pick the winners; " +
        "check days it never saw confirm them. Apply as copy adds a version here, switched off.";

    /// <summary>
    /// Created lazily on the first lab visit and then kept, so a running lab survives switching
    /// back to the editor and reloading the overlay.
    /// </summary>
    private SetupLabView? _lab;
    private bool _labView;
    /// <summary>
    /// Captures the editor intro text from the XAML the first time ShowView runs, so switching back
    /// from the lab restores it.
    /// </summary>
    private string? _editorIntro;

    /// <summary>
    /// A button tagged "lab" opens the lab; any other tag returns to the editor.
    /// </summary>
    private void View_Click(object sender, RoutedEventArgs e)
        => ShowView((sender as Button)?.Tag as string == "lab");

    /// <summary>Switch between setup editing and the Setup Lab; the lab opens with the current setups.</summary>
    public void ShowView(bool lab)
    {
        // Without LabInputs the lab can't be opened, so the request falls through to the editor
        // view.
        if (lab && LabInputs is not null)
        {
            if (_lab is null)
            {
                _lab = new SetupLabView();
                // RunningChanged is hooked once, at creation, so the lab button's running dot
                // follows the run.
                _lab.RunningChanged += PaintViewButtons;
            }
            // Inputs are pulled fresh on every open, so the lab sees the current setup ids rather
            // than those of an earlier visit.
            var (ids, date, cap) = LabInputs();
            // AddLabCopy is handed over as the callback for "Apply as copy", and the selected
            // setup's id is passed so the lab can start on it.
            _lab.Open(_book, ids, date, cap, AddLabCopy, Current?.Id);
            LabHost.Content = _lab;
        }
        else
        {
            lab = false;
        }
        _labView = lab;
        _editorIntro ??= IntroText.Text;
        IntroText.Text = lab ? LabIntro : _editorIntro;
        LabHost.Visibility = lab ? Visibility.Visible : Visibility.Collapsed;
        EditorGrid.Visibility = lab ? Visibility.Collapsed : Visibility.Visible;
        SchedulePanel.Visibility = lab ? Visibility.Collapsed : Visibility.Visible;
        // The lock banner shows only in the editor view, and only while the book is locked.
        LockBanner.Visibility = !lab && _book.Locked ? Visibility.Visible : Visibility.Collapsed;
        // Library, Apply and Save belong to the editor and are hidden while the lab is shown.
        foreach (var b in new[] { LibraryButton, ApplyButton, SaveButton })
            b.Visibility = lab ? Visibility.Collapsed : Visibility.Visible;
        PaintViewButtons();
    }

    /// <summary>
    /// Paints the Setups/Lab toggle pair so exactly one looks selected, and adds a dot to the lab
    /// label while a run is going.
    /// </summary>
    private void PaintViewButtons()
    {
        foreach (var (button, on) in new[] { (ViewSetupsButton, !_labView), (ViewLabButton, _labView) })
        {
            button.Background = on ? Res("Brush.Field") : MediaBrushes.Transparent;
            button.Foreground = on ? Res("Brush.Text") : Res("Brush.Muted");
            button.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
        var running = _lab?.Running == true;
        ViewLabText.Text = running ? "Setup Lab ●" : "Setup Lab";
        ViewLabButton.ToolTip = running
            ? "A Setup Lab run is going. It keeps running while Manage Setups is closed."
            : "Replay a setup on saved days, try versions of it (exits, times, market and cycle filters, conditions) and keep what holds up on days it never saw";
    }

    /// <summary>Lab "Apply as copy" lands here: a new switched-off setup appended to the book.</summary>
    private void AddLabCopy(SetupDefinition copy)
    {
        // 50 is the same cap the count label shows; a lab copy beyond it is refused with a
        // message.
        if (_book.Setups.Count >= 50)
        {
            MessageBox.Show($"Manage Setups is full ({50} setups). Delete one first.", "Setup Lab",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var name = copy.Name;
        // Appends the first free number, case-insensitively: if "Gap" and "Gap 2" exist, the copy
        // is named "Gap 3".
        for (var n = 2; _book.Setups.Any(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); n++)
            name = $"{copy.Name} {n}";
        copy.Name = name;
        // Copies always arrive switched off, so adding one never uses units until it is activated.
        copy.Active = false;
        // On-screen edits of the selected setup are committed first, because RefreshLists shows
        // the selection again from the stored setup.
        CommitCurrent();
        _book.Setups.Add(copy);
        RefreshLists();
        // Raising Applied lets the host pick up the new setup without a separate Apply click.
        Applied?.Invoke();
    }

    /// <summary>The live dashboard's convergence signals, per ticker — drives the “right now” hint.</summary>
    public Func<IReadOnlyList<(string tickerId, IReadOnlySet<string> keys)>>? BoardSignals { get; set; }

    // ------------------------------------------------------------- Conditions

    private const string FiltersGroup = "Filters & daily";

    /// <summary>
    /// Every catalog condition appears once, in catalog order; the index in this list is the
    /// fallback sort key for conditions no indicator ranks.
    /// </summary>
    private readonly List<PaletteEntry> _entries = [];
    private readonly Dictionary<string, PaletteEntry> _entryById = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The palette chip per condition id, kept so UpdatePalette can hide or dim chips without
    /// rebuilding them.
    /// </summary>
    private readonly Dictionary<string, Border> _paletteChips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each palette group's header and wrap panel, kept so a group with no visible chips can
    /// collapse as a whole.
    /// </summary>
    private readonly List<(TextBlock header, WrapPanel wrap, List<PaletteEntry> entries)> _paletteGroups = [];
    /// <summary>
    /// Compared with the bias buttons' Tag strings; "All", or any other value, lets every bias
    /// through.
    /// </summary>
    private string _paletteBias = "All";

    private sealed record PaletteEntry(string Id, string Label, string Glyph, string Group, SetupBias Bias, bool IsFilter);

    /// <summary>
    /// Frozen brushes can't change and can be shared by the static fields below. HexBrush may
    /// return the shared Gold brush, which is already frozen, hence the check before Freeze.
    /// </summary>
    private static SolidColorBrush Frozen(string hex)
    {
        var b = HexBrush(hex);
        if (!b.IsFrozen) b.Freeze();
        return b;
    }

    // The bias dot: bull → green, neutral → gray, bear → red.
    private static readonly SolidColorBrush BullDot = Frozen("#3DDC84");
    private static readonly SolidColorBrush NeutralDot = Frozen("#8B9BB0");
    private static readonly SolidColorBrush BearDot = Frozen("#FF6666");

    private static readonly SolidColorBrush ChipInk = Frozen("#E8EEF5");
    private static readonly SolidColorBrush ChipInk2 = Frozen("#C9D6E2");
    private static readonly SolidColorBrush ChipMuted = Frozen("#8B9BB0");
    private static readonly SolidColorBrush ChipTeal = Frozen("#2EE6C5");
    private static readonly SolidColorBrush PalChipBg = Frozen("#111A1F");
    private static readonly SolidColorBrush PalChipLine = Frozen("#223039");
    private static readonly SolidColorBrush ZoneChipBg = Frozen("#0F2522");
    private static readonly SolidColorBrush ZoneChipLine = Frozen("#2A6B62");
    private static readonly SolidColorBrush ZoneLine = Frozen("#2A3A44");

    /// <summary>
    /// Bull and Bear get their own dot; every other bias, Neutral included, uses the gray dot.
    /// </summary>
    private static SolidColorBrush BiasBrush(SetupBias bias) => bias switch
    {
        SetupBias.Bull => BullDot,
        SetupBias.Bear => BearDot,
        _ => NeutralDot,
    };

    /// <summary>Icon for a condition id that has no indicator.</summary>
    private static string FallbackGlyph(string id)
    {
        var lower = id.ToLowerInvariant();
        if (lower is "m_below" or "m_above") return "M7";
        var label = lower.Split('_')[0].ToUpperInvariant();
        return label.Length is > 0 and <= 3 ? label : "•";
    }

    private void BuildPalette()
    {
        // Rank is an indicator's position in ConvergenceIndicators.All; TryAdd keeps the first of
        // any repeated id.
        var rank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var byId = new Dictionary<string, ConvergenceIndicator>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < ConvergenceIndicators.All.Length; i++)
        {
            var ind = ConvergenceIndicators.All[i];
            if (byId.TryAdd(ind.Id, ind))
                rank[ind.Id] = i; // first = a duplicate label never shifts the order
        }
        // Repeated catalog ids are skipped. Known indicators supply glyph and group, and
        // conditions without an indicator (or with a blank group) get a fallback glyph and the
        // "Filters & daily" group.
        foreach (var (id, label) in SetupConditionIds.Catalog)
        {
            if (_entryById.ContainsKey(id)) continue;
            var knew = byId.TryGetValue(id, out var ind);
            var e = new PaletteEntry(
                id, label,
                knew && ind is not null ? ind.Glyph : FallbackGlyph(id),
                knew && ind is not null && !string.IsNullOrWhiteSpace(ind.Group) ? ind.Group : FiltersGroup,
                SetupConditionIds.Bias(id), SetupConditionIds.IsFilter(id));
            _entries.Add(e);
            _entryById[id] = e;
        }
        // Group order: indicator groups in indicator order, then groups seen only among entries,
        // then "Filters & daily" unless it already appeared. Distinct keeps each group's first
        // position.
        var orderedGroups = ConvergenceIndicators.All.Select(x => x.Group)
            .Concat(_entries.Select(x => x.Group)).Append(FiltersGroup).Distinct(StringComparer.Ordinal).ToList();

        foreach (var group in orderedGroups)
        {
            // Ranked conditions sort by indicator position; unranked ones go after all of them at
            // 10 000 plus their catalog index, so they keep catalog order among themselves.
            var inGroup = _entries.Where(x => x.Group == group)
                                  .OrderBy(x => rank.TryGetValue(x.Id, out var r) ? r : 10_000 + _entries.IndexOf(x))
                                  .ToList();
            // Indicator groups that have no catalog condition get no header at all.
            if (inGroup.Count == 0) continue;
            var header = new TextBlock
            {
                Text = group.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 10, 0, 6),
            };
            header.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Muted");
            var wrap = new WrapPanel();
            foreach (var entry in inGroup)
            {
                // Chips are built once here; later filtering only changes their visibility,
                // opacity and cursor.
                var chip = MakeChip(entry, inZone: false);
                _paletteChips[entry.Id] = chip;
                wrap.Children.Add(chip);
            }
            PaletteHost.Children.Add(header);
            PaletteHost.Children.Add(wrap);
            _paletteGroups.Add((header, wrap, inGroup));
        }
        UpdatePaletteBiasButtons();
        UpdatePalette();
    }

    /// <summary>
    /// Tooltip lines: the label with its filter star, then group and bias, then a hint that differs
    /// for palette chips and chips in the setup.
    /// </summary>
    private static string ChipTip(PaletteEntry entry, bool inZone)
    {
        var bias = entry.Bias switch { SetupBias.Bull => "bull", SetupBias.Bear => "bear", _ => "neutral" };
        return entry.Label + (entry.IsFilter ? " *" : "") + "\n" + entry.Group + " · " + bias
             + (entry.IsFilter ? " · * file / yearly filter" : "")
             + (inZone ? "\nDrag it back to the palette, click ✕ or press Delete to remove it" : "\nDrag it into the setup, or double-click / Enter to add it");
    }

    /// <summary>A palette chip or a chip in the setup. Both show the dot, icon and name.</summary>
    private Border MakeChip(PaletteEntry entry, bool inZone)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new Ellipse
        {
            Width = 7, Height = 7, Fill = BiasBrush(entry.Bias),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        });
        // The separate glyph is left out when the label already is the glyph or starts with it and
        // a space, so "RS rising" with glyph "RS" doesn't show RS twice.
        var clean = string.Equals(entry.Label, entry.Glyph, StringComparison.OrdinalIgnoreCase)
                    || entry.Label.StartsWith(entry.Glyph + " ", StringComparison.OrdinalIgnoreCase);
        if (!clean && entry.Glyph.Length > 0)
        {
            content.Children.Add(new TextBlock
            {
                Text = entry.Glyph, FontSize = 11, MinWidth = 16, TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0), Foreground = ChipInk2,
            });
        }
        content.Children.Add(new TextBlock
        {
            Text = entry.Label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = ChipInk,
        });
        // "pal" or "zone" is passed into every handler and into the drag payload, which is how
        // drops tell adding from removing.
        var from = inZone ? "zone" : "pal";
        if (inZone)
        {
            var remove = new TextBlock
            {
                Text = "✕", FontSize = 11, Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, Foreground = ChipMuted,
                Background = MediaBrushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Remove from this setup",
            };
            // The press on ✕ is marked handled so the chip's own mouse-down handler doesn't record
            // a drag start or count a double-click; removal happens on release.
            remove.MouseLeftButtonDown += (_, ev) => ev.Handled = true;
            remove.MouseLeftButtonUp += (_, ev) => { ev.Handled = true; SetCondition(entry.Id, false); };
            content.Children.Add(remove);
        }
        // Kept so MouseLeave can restore the border after the teal hover.
        var baseLine = inZone ? ZoneChipLine : PalChipLine;
        var chip = new Border
        {
            Child = content, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
            Padding = new Thickness(9, 4, 9, 4), Margin = new Thickness(0, 0, 5, 6),
            Background = inZone ? ZoneChipBg : PalChipBg,
            BorderBrush = baseLine,
            Focusable = true, Cursor = Cursors.Hand, Tag = entry.Id, ToolTip = ChipTip(entry, inZone),
        };
        chip.MouseLeftButtonDown += (_, ev) => ChipMouseDown(entry.Id, from, chip, ev);
        chip.MouseMove += (_, ev) => ChipMouseMove(chip, ev);
        chip.KeyDown += (_, ev) => ChipKeyDown(entry.Id, from, ev);
        // The teal hover appears only on chips that aren't dimmed (picked palette chips sit at
        // 0.35) and only when editing is allowed.
        chip.MouseEnter += (_, _) => { if (chip.Opacity > 0.9 && CanEditConditions) chip.BorderBrush = ChipTeal; };
        chip.MouseLeave += (_, _) => chip.BorderBrush = baseLine;
        return chip;
    }

    /// <summary>
    /// The one gate for every chip action: a setup must be selected, the book unlocked and the
    /// editor enabled.
    /// </summary>
    private bool CanEditConditions => Current is not null && !_book.Locked && EditorPanel.IsEnabled;

    private bool IsPicked(string id) => _boxes.TryGetValue(id, out var b) && b.IsChecked == true;

    /// <summary>
    /// Does nothing if editing is blocked, the id has no checkbox, or the box already has the
    /// wanted state. Setting IsChecked raises Checked or Unchecked, so ConditionToggled does the
    /// saving and redrawing.
    /// </summary>
    private void SetCondition(string id, bool on)
    {
        if (!CanEditConditions || !_boxes.TryGetValue(id, out var box) || (box.IsChecked == true) == on) return;
        box.IsChecked = on;
    }

    /// <summary>
    /// Rebuilds the zone from the checked boxes in _boxes enumeration order. An id missing from the
    /// palette still gets a chip, with its id as label and the fallback glyph.
    /// </summary>
    private void RenderConditionChips()
    {
        ZoneChips.Children.Clear();
        foreach (var (id, box) in _boxes)
        {
            if (box.IsChecked != true) continue;
            var entry = _entryById.TryGetValue(id, out var e) ? e
                : new PaletteEntry(id, id, FallbackGlyph(id), FiltersGroup, SetupConditionIds.Bias(id), false);
            ZoneChips.Children.Add(MakeChip(entry, inZone: true));
        }
        ZoneEmpty.Visibility = ZoneChips.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdatePalette();
        UpdateRightNow();
    }

    /// <summary>
    /// Maps the bias filter string to a test on the entry's bias; any unlisted value shows
    /// everything.
    /// </summary>
    private bool MatchesBias(PaletteEntry entry) => _paletteBias switch
    {
        "Bull" => entry.Bias == SetupBias.Bull,
        "Neutral" => entry.Bias == SetupBias.Neutral,
        "Bear" => entry.Bias == SetupBias.Bear,
        _ => true,
    };

    /// <summary>Filter + hide what's picked. Empty groups collapse along with their header.</summary>
    private void UpdatePalette()
    {
        // A chip shows when it fits the bias filter and the trimmed search text appears, ignoring
        // case, in its label, group, glyph or id; empty text matches all.
        var text = (PaletteSearch.Text ?? "").Trim();
        var anyVisible = false;
        foreach (var (header, wrap, inGroup) in _paletteGroups)
        {
            var groupVisible = false;
            foreach (var entry in inGroup)
            {
                if (!_paletteChips.TryGetValue(entry.Id, out var chip)) continue;
                var matches = MatchesBias(entry) && (text.Length == 0
                    || entry.Label.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || entry.Group.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || entry.Glyph.Contains(text, StringComparison.OrdinalIgnoreCase)
                    || entry.Id.Contains(text, StringComparison.OrdinalIgnoreCase));
                chip.Visibility = matches ? Visibility.Visible : Visibility.Collapsed;
                var picked = IsPicked(entry.Id);
                // Picked chips stay in place but drop to 0.35 opacity with an arrow cursor, and
                // the drag code refuses to drag them again.
                chip.Opacity = picked ? 0.35 : 1;
                chip.Cursor = picked ? Cursors.Arrow : Cursors.Hand;
                // Counts matching chips whether picked or not, so a group keeps its header as long
                // as any chip in it matches.
                groupVisible |= matches;
            }
            header.Visibility = groupVisible ? Visibility.Visible : Visibility.Collapsed;
            wrap.Visibility = groupVisible ? Visibility.Visible : Visibility.Collapsed;
            anyVisible |= groupVisible;
        }
        // The "nothing found" message appears only when every group is collapsed.
        PaletteEmpty.Visibility = anyVisible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void PaletteSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The placeholder hint shows only while the search box is empty.
        PaletteSearchHint.Visibility = string.IsNullOrEmpty(PaletteSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
        UpdatePalette();
    }

    private void PaletteBias_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag string becomes the bias filter, then buttons and chips are repainted.
        if (sender is not Button { Tag: string bias }) return;
        _paletteBias = bias;
        UpdatePaletteBiasButtons();
        UpdatePalette();
    }

    /// <summary>
    /// Marks the bias button whose Tag equals the current filter, using the same look as the
    /// direction and view toggles.
    /// </summary>
    private void UpdatePaletteBiasButtons()
    {
        foreach (var b in new[] { PalAllButton, PalBullButton, PalNeutralButton, PalBearButton })
        {
            var selected = string.Equals(b.Tag as string, _paletteBias, StringComparison.Ordinal);
            b.Background = selected ? Res("Brush.Field") : MediaBrushes.Transparent;
            b.Foreground = selected ? Res("Brush.Text") : Res("Brush.Muted");
            b.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>
    /// Drag state: where the press happened, which chip, and from which side. It is cleared on a
    /// double-click, when the button is released, and when the drag starts.
    /// </summary>
    private Point _dragStart;
    private string? _dragId;
    private string? _dragFrom; // "pal" or "zone"
    /// <summary>
    /// Custom data format; the payload is "from|id", e.g. "pal|rs_up", read back by ReadDrag.
    /// </summary>
    private const string DragFormat = "jalteto/condition";

    /// <summary>
    /// Takes focus first so the chip can receive Enter, Space or Delete. A double-click adds a
    /// palette chip and cancels any drag; on a zone chip it only cancels.
    /// </summary>
    private void ChipMouseDown(string id, string from, Border chip, MouseButtonEventArgs e)
    {
        chip.Focus();
        if (e.ClickCount >= 2)
        {
            _dragId = null;
            if (from == "pal") SetCondition(id, true);
            e.Handled = true;
            return;
        }
        // Measured relative to this control, the same reference ChipMouseMove uses.
        _dragStart = e.GetPosition(this);
        _dragId = id;
        _dragFrom = from;
    }

    private void ChipMouseMove(Border chip, MouseEventArgs e)
    {
        // Releasing the button ends the pending drag, so a later move without a press can't start
        // one.
        if (e.LeftButton != MouseButtonState.Pressed) { _dragId = null; return; }
        if (_dragId is null) return;
        var pos = e.GetPosition(this);
        // Waits until the mouse has moved past the system drag distance on either axis before
        // starting.
        if (Math.Abs(pos.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(pos.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        var id = _dragId;
        var from = _dragFrom ?? "pal";
        // Cleared before DoDragDrop so a single press starts at most one drag.
        _dragId = null;
        if (!CanEditConditions) return;
        if (from == "pal" && IsPicked(id)) return; // already in the setup
        var data = new DataObject(DragFormat, $"{from}|{id}");
        // DoDragDrop blocks until the drop or cancel; the finally clears the zone highlight
        // whatever the outcome.
        try { DragDrop.DoDragDrop(chip, data, from == "pal" ? DragDropEffects.Copy : DragDropEffects.Move); }
        finally { SetZoneHighlight(false); }
    }

    private void ChipKeyDown(string id, string from, KeyEventArgs e)
    {
        // Enter or Space adds from the palette; Delete or Backspace removes from the zone. The `is
        // … or …` pattern applies to the key only, so the side check covers both keys.
        if (from == "pal" && e.Key is Key.Enter or Key.Space) { SetCondition(id, true); e.Handled = true; }
        else if (from == "zone" && e.Key is Key.Delete or Key.Back) { SetCondition(id, false); e.Handled = true; }
    }

    /// <summary>
    /// Splits at the first '|'. "pal|rs_up" gives From "pal" and Id "rs_up", while "|x", "pal|" or
    /// a missing separator give null.
    /// </summary>
    private static DragInfo? ReadDrag(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DragFormat) || e.Data.GetData(DragFormat) is not string s) return null;
        var i = s.IndexOf('|');
        return i <= 0 || i >= s.Length - 1 ? null : new DragInfo(s[..i], s[(i + 1)..]);
    }

    private sealed record DragInfo(string From, string Id);

    private void SetZoneHighlight(bool on)
    {
        ZoneOutline.Stroke = on ? ChipTeal : ZoneLine;
        ZoneOutline.Fill = on ? ZoneChipBg : MediaBrushes.Transparent;
    }

    /// <summary>
    /// Copy and the highlight are shown only for an unpicked palette chip while editing is allowed.
    /// A zone chip over its own zone shows Move, but Zone_Drop ignores it, so it stays.
    /// </summary>
    private void Zone_DragOver(object sender, DragEventArgs e)
    {
        var drag = ReadDrag(e);
        var allowed = drag?.From == "pal" && CanEditConditions && !IsPicked(drag.Id);
        e.Effects = allowed ? DragDropEffects.Copy
                  : drag?.From == "zone" ? DragDropEffects.Move : DragDropEffects.None;
        SetZoneHighlight(allowed);
        e.Handled = true;
    }

    private void Zone_DragLeave(object sender, DragEventArgs e) => SetZoneHighlight(false);

    /// <summary>
    /// Only palette drops add a condition; SetCondition checks the editing gate again.
    /// </summary>
    private void Zone_Drop(object sender, DragEventArgs e)
    {
        SetZoneHighlight(false);
        var drag = ReadDrag(e);
        if (drag?.From == "pal") SetCondition(drag.Id, true);
        e.Handled = true;
    }

    /// <summary>
    /// The palette accepts only chips dragged out of the setup, and only while editing is allowed.
    /// </summary>
    private void Palette_DragOver(object sender, DragEventArgs e)
    {
        var drag = ReadDrag(e);
        e.Effects = drag?.From == "zone" && CanEditConditions ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Dropping a zone chip on the palette removes that condition from the setup.
    /// </summary>
    private void Palette_Drop(object sender, DragEventArgs e)
    {
        var drag = ReadDrag(e);
        if (drag?.From == "zone") SetCondition(drag.Id, false);
        e.Handled = true;
    }

    // -------------------------------------------------------- Glyph / color popups

    private void GlyphButton_Click(object sender, RoutedEventArgs e)
    {
        // Opening one popup closes the other, so at most one picker is open.
        ColorPopup.IsOpen = false;
        GlyphPopup.IsOpen = true;
    }

    private void ColorSwatchButton_Click(object sender, RoutedEventArgs e)
    {
        GlyphPopup.IsOpen = false;
        ColorPopup.IsOpen = true;
    }

    // While a popup is open its button ignores the mouse, so the click that dismisses
    // the popup doesn't open it again.
    private void Popup_Opened(object? sender, EventArgs e)
    {
        if (sender is Popup p && p.PlacementTarget is { } t) t.IsHitTestVisible = false;
    }

    private void Popup_Closed(object? sender, EventArgs e)
    {
        if (sender is Popup p && p.PlacementTarget is { } t) t.IsHitTestVisible = true;
    }

    // "Right now" = what the board shows at this moment — the dashboard's live signals, not a backtest.
    private void HookRightNowTimer()
    {
        // Polls every 5 seconds, but only while visible. Hiding also closes both popups, and
        // Unloaded stops the timer for good. The timer lives only in these lambdas.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) => UpdateRightNow();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                UpdateRightNow();
                timer.Start();
            }
            else
            {
                timer.Stop();
                GlyphPopup.IsOpen = false;
                ColorPopup.IsOpen = false;
            }
        };
        Unloaded += (_, _) => timer.Stop();
    }

    /// <summary>
    /// Prefers the palette's label and falls back to ConvergenceIndicators.Label for ids outside
    /// the catalog.
    /// </summary>
    private string ConditionLabel(string id)
        => _entryById.TryGetValue(id, out var e) ? e.Label : ConvergenceIndicators.Label(id);

    private void UpdateRightNow()
    {
        // Without a signal source the hint box is hidden entirely.
        if (BoardSignals is null) { RightNowBox.Visibility = Visibility.Collapsed; return; }
        List<(string tickerId, HashSet<string> keys)> tickers;
        try
        {
            // Blank ids are dropped and ids are trimmed and upper-cased, so "aapl" {a} and " AAPL"
            // {b} merge into "AAPL" {a, b}. Null key sets count as empty, and keys compare without
            // case.
            tickers = (BoardSignals() ?? [])
                .Where(b => !string.IsNullOrWhiteSpace(b.tickerId))
                .GroupBy(b => b.tickerId.Trim().ToUpperInvariant())
                .Select(g => (g.Key, new HashSet<string>(g.SelectMany(b => b.keys ?? Enumerable.Empty<string>()), StringComparer.OrdinalIgnoreCase)))
                .ToList();
        }
        catch (Exception) { RightNowBox.Visibility = Visibility.Collapsed; return; }

        RightNowBox.Visibility = Visibility.Visible;
        RightNowText.Inlines.Clear();
        RightNowText.Inlines.Add(new Run("RIGHT NOW") { FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = ChipMuted });
        RightNowText.Inlines.Add(new Run("  ·  ") { Foreground = ChipMuted });

        // Picked ids come from the checkboxes, the same source the zone chips use.
        var picked = _boxes.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToList();
        if (Current is null || picked.Count == 0)
        {
            RightNowText.Inlines.Add(new Run("Add conditions to see matches") { Foreground = ChipMuted });
            return;
        }
        if (tickers.Count == 0)
        {
            RightNowText.Inlines.Add(new Run("No tickers on the board yet") { Foreground = ChipMuted });
            return;
        }

        // A ticker matches only if its live keys contain every picked condition.
        var matches = tickers.Where(t => picked.All(id => t.keys.Contains(id))).Select(t => t.tickerId).ToList();
        if (matches.Count > 0)
        {
            RightNowText.Inlines.Add(new Run("Matches on the board: ") { Foreground = ChipInk2 });
            // At most 12 names are listed. For 15 matches out of 40 tickers this shows 12 names,
            // then " +3 more" and " · 15 of 40".
            var shown = matches.Take(12).ToList();
            for (var i = 0; i < shown.Count; i++)
            {
                if (i > 0) RightNowText.Inlines.Add(new Run(", ") { Foreground = ChipInk2 });
                RightNowText.Inlines.Add(new Run(shown[i]) { FontWeight = FontWeights.Bold, Foreground = ChipTeal });
            }
            if (matches.Count > shown.Count)
                RightNowText.Inlines.Add(new Run(" +" + (matches.Count - shown.Count) + " more") { Foreground = ChipMuted });
            RightNowText.Inlines.Add(new Run(" · " + matches.Count + " of " + tickers.Count) { Foreground = ChipMuted });
        }
        else
        {
            RightNowText.Inlines.Add(new Run("No ticker on the board matches all " + picked.Count + " condition" + (picked.Count == 1 ? "" : "s"))
                { Foreground = ChipInk2 });
            // Near misses need at least two conditions; with one, every non-matching ticker would
            // be missing exactly that one.
            if (picked.Count < 2) return;
            // Lists up to three tickers that miss exactly one picked condition and names the
            // missing one.
            foreach (var (miss, missing) in tickers
                .Select(t => (t.tickerId, missing: picked.Where(id => !t.keys.Contains(id)).ToList()))
                .Where(t => t.missing.Count == 1).Take(3).ToList())
            {
                RightNowText.Inlines.Add(new Run("  ·  ") { Foreground = ChipMuted });
                RightNowText.Inlines.Add(new Run(miss) { FontWeight = FontWeights.Bold, Foreground = ChipTeal });
                RightNowText.Inlines.Add(new Run(" needs " + ConditionLabel(missing[0])) { Foreground = ChipInk2 });
            }
        }
    }

    // -------------------------------------------------------------------- events

    public event Action? Saved;
    /// <summary>
    /// Also raised by AddLabCopy after a lab copy is added.
    /// </summary>
    public event Action? Applied;
    public event Action? Closed;
    public event Action? OpenLibrary;
    /// <summary>
    /// Raised after every lock toggle, so the host can mirror the lock elsewhere.
    /// </summary>
    public event Action? LockChanged;

    /// <summary>
    /// Raised while code itself fills controls, so their change handlers don't write back into the
    /// setup or the book.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Units already used by Convergence cubes; it counts against the same budget, and the tooltip
    /// divides it by 7 to get the cube count.
    /// </summary>
    private int _otherUnits;
    /// <summary>
    /// Replaced by Load; edits change the setups in this book in place, and Saved or Applied tell
    /// the host to persist or use them.
    /// </summary>
    private SetupBook _book = new();

    private void Library_Click(object sender, RoutedEventArgs e) => OpenLibrary?.Invoke();

    /// <summary>
    /// Book-level controls are filled under _syncing, then RefreshLists selects a setup and shows
    /// it. If a lab run is still going, the overlay reopens on the lab.
    /// </summary>
    public void Load(SetupBook book, int unitBudget, int convergenceUnits)
    {
        _unitBudget = unitBudget;
        _otherUnits = convergenceUnits;
        _book = book;
        _syncing = true;
        FillTimes(BookStartCombo, SetupSchedule.StartOptions, null, _book.StartTime);
        FillTimes(BookStopCombo, SetupSchedule.StopOptions, null, _book.StopTime);
        LogPreStartBox.IsChecked = _book.LogPreStart;
        OverrideStartBox.IsChecked = _book.OverrideStartTimes;
        FillCooldown(BookCooldownCombo, null, _book.CooldownMinutes);
        _syncing = false;
        RefreshLists();
        UpdateScheduleSummary();
        ShowView(_lab?.Running == true); // re-opening the overlay mid-run lands back on the lab
    }

    /// <summary>Highlight a setup by id (a setup copied from the library). No-op if it isn't there.</summary>
    public void SelectSetup(string id)
    {
        // Matches the exact id, case-sensitively; if it isn't in the list, nothing changes.
        var match = ListBox.Items.OfType<SetupDefinition>()
            .FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.Ordinal));
        if (match is null) return;
        ListBox.SelectedItem = match;
        ListBox.ScrollIntoView(match);
    }

    /// <summary>Lock toggle — shared with the widget so setups can't be deleted from either screen.</summary>
    private void Lock_Click(object sender, RoutedEventArgs e)
    {
        // On-screen edits are committed first, because CommitCurrent does nothing once the book is
        // locked.
        if (!_book.Locked) CommitCurrent(); // save what's on screen before locking
        _book.Locked = !_book.Locked;
        ApplyLock();
        LockChanged?.Invoke();
    }

    private void ApplyLock()
    {
        var locked = _book.Locked;
        // The editor, Delete and Duplicate also need a selected setup; New and the schedule only
        // need the book unlocked.
        EditorPanel.IsEnabled = !locked && Current is not null;
        SchedulePanel.IsEnabled = !locked;
        NewButton.IsEnabled = !locked;
        DeleteButton.IsEnabled = !locked && Current is not null;
        DuplicateButton.IsEnabled = !locked && Current is not null;
        LockBanner.Visibility = locked && !_labView ? Visibility.Visible : Visibility.Collapsed;
        // The palette fades to 0.55 whenever the editor is disabled, for a locked book or when
        // nothing is selected.
        PaletteHost.Opacity = EditorPanel.IsEnabled ? 1 : 0.55;
        LockIcon.Text = locked ? "\uE72E" : "\uE785"; // lock shut / lock open
        LockText.Text = locked ? "Unlock" : "Lock";
        // The ToolTip lives on the Button, which still lets it through while the Content
        // inside is disabled: the text would read "click to lock" on a locked button too.
        LockButton.ToolTip = locked ? "Unlock to edit, add or delete setups"
            : "Lock setups so they can't be changed or deleted by accident (saves what's on screen)";
    }

    /// <summary>Fill a time combo; items carry the raw value in Tag ("" when not offered).</summary>
    private static void FillTimes(ComboBox combo, IEnumerable<string> options, string? defaultLabel, string? selected)
    {
        // With a default label, the first item's Tag is "" meaning "follow the schedule", and a
        // null selection picks it. Otherwise an unknown value falls back to the first item.
        combo.Items.Clear();
        if (defaultLabel is not null)
            combo.Items.Add(new ComboBoxItem { Content = defaultLabel, Tag = "" });
        foreach (var t in options)
            combo.Items.Add(new ComboBoxItem { Content = SetupSchedule.Label(t), Tag = t });
        var want = selected ?? "";
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>()
                                  .FirstOrDefault(i => (string?)i.Tag == want)
                             ?? combo.Items.Cast<ComboBoxItem>().First();
    }

    private void BookStartCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // An empty Tag is ignored. Both per-setup combos are refilled because their first item
        // shows the book time.
        if (_syncing || BookStartCombo.SelectedItem is not ComboBoxItem { Tag: string t } || t.Length == 0) return;
        _book.StartTime = t;
        ShowStartCombo();
        ShowStopCombo();
        UpdateScheduleSummary();
    }

    /// <summary>
    /// Refills the per-setup start combo, which is disabled while the book overrides every setup's
    /// start.
    /// </summary>
    private void OverrideStart_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        _book.OverrideStartTimes = OverrideStartBox.IsChecked == true;
        ShowStartCombo();
        UpdateScheduleSummary();
    }

    private void UpdateScheduleSummary()
    {
        var start = SetupSchedule.Label(_book.StartTime);
        var stop = SetupSchedule.Label(_book.StopTime);
        // Setups with their own times are counted even under override; that branch simply doesn't
        // mention them.
        var withOwn = _book.Setups.Count(s => !string.IsNullOrWhiteSpace(s.StartTime));
        var earlyStops = _book.Setups.Count(s => !string.IsNullOrWhiteSpace(s.StopTime));
        // Example with no override, two setups with their own start and one with its own stop:
        // "Pins {start} – {stop} · 2 setups use their own start · 1 stops early".
        ScheduleSummary.Text = _book.OverrideStartTimes
            ? $"Every setup pins {start} – {stop}"
            : $"Pins {start} – {stop}"
              + (withOwn > 0 ? $" · {withOwn} setup{(withOwn == 1 ? "" : "s")} use their own start" : "")
              + (earlyStops > 0 ? $" · {earlyStops} stop{(earlyStops == 1 ? "s" : "")} early" : "");
    }

    private void BookStopCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || BookStopCombo.SelectedItem is not ComboBoxItem { Tag: string t } || t.Length == 0) return;
        _book.StopTime = t;
        ShowStopCombo();
        UpdateScheduleSummary();
    }

    private void LogPreStart_Changed(object sender, RoutedEventArgs e)
    {
        // Written straight to the book, since no other control depends on it.
        if (!_syncing) _book.LogPreStart = LogPreStartBox.IsChecked == true;
    }

    // --------------------------------------------------------- Time conditions

    /// <summary>
    /// Per-setup hold-down times. Items carry the minutes in Tag; null = none offered
    /// (the one a setup already has that isn't in the list is added at the end).
    /// </summary>
    private static string CooldownText(int minutes) => minutes == 0 ? "Off" : $"{minutes} min";

    /// <summary>
    /// A schedule label adds a first item with a null Tag meaning "follow the book". A stored value
    /// not among the options, e.g. 7, is appended as "7 min" so it can still be shown and selected.
    /// </summary>
    private static void FillCooldown(ComboBox combo, string? scheduleLabel, int? selected)
    {
        combo.Items.Clear();
        if (scheduleLabel is not null)
            combo.Items.Add(new ComboBoxItem { Content = scheduleLabel, Tag = null });
        foreach (var minutes in SetupBook.CooldownOptions)
            combo.Items.Add(new ComboBoxItem { Content = CooldownText(minutes), Tag = minutes });
        if (selected is { } m && !SetupBook.CooldownOptions.Contains(m))
            combo.Items.Add(new ComboBoxItem { Content = CooldownText(m), Tag = m });
        // Equals compares the boxed Tag with the nullable selection, so null matches the schedule
        // item and 15 matches the item tagged 15; with no match the first item is used.
        combo.SelectedItem = combo.Items.Cast<ComboBoxItem>()
                                  .FirstOrDefault(i => Equals(i.Tag, selected))
                             ?? combo.Items.Cast<ComboBoxItem>().First();
    }

    private void BookCooldownCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The per-setup combo is refilled because its schedule item shows the book cooldown in its
        // label.
        if (_syncing || BookCooldownCombo.SelectedItem is not ComboBoxItem { Tag: int m }) return;
        _book.CooldownMinutes = m;
        ShowCooldownCombo();
    }

    private void CooldownCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The var pattern also matches the schedule item's null Tag, which then becomes a null
        // cooldown.
        if (_syncing || Current is null || CooldownCombo.SelectedItem is not ComboBoxItem { Tag: var tag }) return;
        Current.CooldownMinutes = tag as int?; // null = follow the schedule
    }

    /// <summary>
    /// Refills the per-setup cooldown combo under _syncing so selecting the stored value doesn't
    /// count as an edit.
    /// </summary>
    private void ShowCooldownCombo()
    {
        var was = _syncing;
        _syncing = true;
        FillCooldown(CooldownCombo, $"Schedule ({CooldownText(_book.CooldownMinutes)})", Current?.CooldownMinutes);
        _syncing = was;
    }

    private void StartCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || Current is null || StartCombo.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        // The schedule item carries "" in its Tag; it is stored as null.
        Current.StartTime = tag.Length == 0 ? null : tag; // null = follow the schedule
        UpdateScheduleSummary();
    }

    /// <summary>
    /// Same as the start combo: "" becomes null and the summary is recounted.
    /// </summary>
    private void StopCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || Current is null || StopCombo.SelectedItem is not ComboBoxItem { Tag: string tag }) return;
        Current.StopTime = tag.Length == 0 ? null : tag;
        UpdateScheduleSummary();
    }

    /// <summary>
    /// The per-setup stop options come from SetupSchedule.SetupStopOptions, with the book's stop
    /// time shown in the first item.
    /// </summary>
    private void ShowStopCombo()
    {
        var was = _syncing;
        _syncing = true;
        FillTimes(StopCombo, SetupSchedule.SetupStopOptions,
            $"Schedule ({SetupSchedule.Label(_book.StopTime)})", Current?.StopTime);
        _syncing = was;
    }

    private void ShowStartCombo()
    {
        var was = _syncing;
        _syncing = true;
        FillTimes(StartCombo, SetupSchedule.SetupStartOptions,
            $"Schedule ({SetupSchedule.Label(_book.StartTime)})", Current?.StartTime);
        // While the book overrides start times, a setup's own start is shown but can't be changed,
        // and a note explains why.
        StartCombo.IsEnabled = !_book.OverrideStartTimes;
        StartOverrideNote.Visibility = _book.OverrideStartTimes ? Visibility.Visible : Visibility.Collapsed;
        _syncing = was;
    }

    // ------------------------------------------------------------------ Market

    private void ShowMarketCombo()
    {
        var was = _syncing;
        _syncing = true;
        MarketCombo.Items.Clear();
        foreach (var f in MarketChoices)
            MarketCombo.Items.Add(new ComboBoxItem { Content = MarketMood.Label(f), Tag = f });
        var selected = Current?.Market ?? MarketFilter.Any;
        MarketCombo.SelectedItem = MarketCombo.Items.Cast<ComboBoxItem>()
               .FirstOrDefault(i => i.Tag is MarketFilter f && f == selected)
           ?? MarketCombo.Items[0];
        _syncing = was;
        UpdateMarketHint();
    }

    private void MarketCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || Current is null
            || MarketCombo.SelectedItem is not ComboBoxItem { Tag: MarketFilter f }) return;
        Current.Market = f;
        UpdateMarketHint();
    }

    private void UpdateMarketHint()
    {
        if (MarketHint is null) return;
        // Describe is read only when this runs, on a setup change or a filter change; the 5-second
        // timer doesn't refresh it.
        MarketHint.Text = "Only fire when the S&P 500 is up / down today. Now: " + MarketMood.Describe();
    }

    /// <summary>
    /// All editing goes to whichever setup is selected in the list; null when the book is empty.
    /// </summary>
    private SetupDefinition? Current => ListBox.SelectedItem as SetupDefinition;

    private void RefreshLists()
    {
        // Selection is kept by id across the rebuild, falling back to the first setup. The guard
        // stops ListBox_Changed from showing a setup mid-rebuild, and ShowCurrent runs once at the
        // end.
        _syncing = true;
        var id = Current?.Id;
        ListBox.Items.Clear();
        foreach (var s in _book.Setups) ListBox.Items.Add(s);
        if (id is not null)
        {
            foreach (SetupDefinition s in ListBox.Items)
                if (s.Id == id) { ListBox.SelectedItem = s; break; }
        }
        ListBox.SelectedItem ??= ListBox.Items.Count > 0 ? ListBox.Items[0] : null;
        _syncing = false;
        UpdateCount();
        ShowCurrent();
    }

    /// <summary>
    /// Units of the book's setups, as ActivityUnits counts them, plus the Convergence units passed
    /// to Load.
    /// </summary>
    private int UnitsUsed => ActivityUnits.SetupUnits(_book) + _otherUnits;

    private void UpdateCount()
    {
        CountLabel.Text = $"{_book.ActiveCount} active · {_book.Setups.Count} saved (max {50})";
        // Example: budget 60 with 68 units used gives avail −8, shown in red as "Over by 8 units".
        var avail = _unitBudget - UnitsUsed;
        UnitsLabel.Text = avail >= 0 ? $"Avail units: {avail} of {_unitBudget}" : $"Over by {-avail} units";
        UnitsLabel.Foreground = avail >= 0 ? TryFindResource("Brush.Text") as Brush ?? MediaBrushes.Black : HexBrush("#FF8A8A");
        UnitsPill.ToolTip = ActivityUnits.Summary(_unitBudget, _book.ActiveCount, _otherUnits / 7)
                            + "\nA setup uses 4 units, a Convergence cube "
                            + "7. Both share your plan's budget "
                            + "(Focus 60 · Desk 90 · Floor 120)."
                            + (avail < 0 ? "\nOver budget: setups run top to bottom, then cubes, until the units run out." : "");
    }

    private void ActiveBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_syncing || Current is null) return;
        var turningOn = ActiveBox.IsChecked == true;
        // Only switching a setup on is checked, against another 4 units. If they don't fit, the
        // box is unticked again under _syncing and a message explains why.
        if (turningOn && !Current.Active && !ActivityUnits.Fits(_unitBudget, UnitsUsed, 4))
        {
            _syncing = true;
            ActiveBox.IsChecked = false;
            _syncing = false;
            MessageBox.Show(Window.GetWindow(this),
                ActivityUnits.NotEnough("setup", 4, _unitBudget, UnitsUsed),
                "Setups", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Current.Active = turningOn;
        UpdateCount();
        RefreshListRows();
    }

    private void ListBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Programmatic selection changes are skipped; RefreshLists calls ShowCurrent itself.
        if (!_syncing) ShowCurrent();
    }

    /// <summary>
    /// Mirror of the editor state. New_Click also reuses the last glyph and color as the defaults
    /// for a new setup.
    /// </summary>
    private string? _glyph = "🎯";
    private string? _color = "#FFD700";
    private SetupEvalPeriod _period = SetupEvalPeriod.Day;

    /// <summary>
    /// The only store of which conditions are picked, keyed by id without case; chips, counts and
    /// the right-now hint all read it.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _boxes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Glyphs are matched exactly, colors without case, matching how UpdatePickers compares them.
    /// </summary>
    private readonly Dictionary<string, Button> _glyphButtons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Button> _colorButtons = new(StringComparer.OrdinalIgnoreCase);

    private void ShowCurrent()
    {
        // Blank glyph or color fall back to 🎯 and gold, so the editor and pickers always have a
        // value to show.
        var s = Current;
        NameBox.Text = s?.Name ?? "";
        _glyph = string.IsNullOrWhiteSpace(s?.Glyph) ? "🎯" : s!.Glyph!;
        _color = string.IsNullOrWhiteSpace(s?.Color) ? "#FFD700" : s!.Color!;
        PreviewLabel.Text = _glyph;
        PreviewLabel.Foreground = ReadableOn(_color);
        ShowHex(_color);
        _direction = s?.Direction ?? SetupDirection.Up;
        _movePct = s?.ExpectedMovePct ?? 0m;
        _failPct = s?.FailurePct ?? 0m;
        _period = s?.EvaluationPeriod ?? SetupEvalPeriod.Day;

        // While the boxes are set, ConditionToggled sees _syncing and skips the write-back, list
        // refresh and chip redraw. The chips are drawn once at the end instead.
        _syncing = true;
        ActiveBox.IsChecked = s?.Active ?? true;
        foreach (var (key, box) in _boxes) box.IsChecked = s?.Conditions.Contains(key) == true;
        // A zero move shows as blank. "0.0##" shows 3 as "3.0", 2.125 as "2.125" and 1.23456 as
        // "1.235".
        MoveBox.Text = _movePct > 0 ? _movePct.ToString("0.0##", CultureInfo.InvariantCulture) : "";
        FailBox.Text = _failPct > 0 ? _failPct.ToString("0.0##", CultureInfo.InvariantCulture) : "";
        foreach (ComboBoxItem item in PeriodCombo.Items)
            if (item.Tag is SetupEvalPeriod p && p == _period) PeriodCombo.SelectedItem = item;
        _syncing = false;
        // The combo helpers run after the guard is lowered because each raises and restores it on
        // its own.
        ShowStartCombo();
        ShowStopCombo();
        ShowCooldownCombo();
        ShowMarketCombo();
        ShowCycleCombo();
        SetMoveHint(true);
        SetFailHint(true);
        UpdateDirectionButtons();
        UpdateExample();
        UpdatePickers();
        UpdateConditionCount();
        // ApplyLock runs after the selection is shown so the enabled state follows whether a setup
        // is selected.
        ApplyLock();
        RenderConditionChips();
    }

    /// <summary>Swatch + each option shows its current state (selection ring colored with the theme's accent).</summary>
    private void UpdatePickers()
    {
        // Paints the swatch button, rings the chosen glyph and color with the accent brush, and
        // tints every glyph with the chosen color.
        ColorSwatchButton.Background = HexBrush(_color!);
        var ring = Res("Brush.Accent");
        // Glyphs take the chosen color, lifted so they stay readable on the picker's dark cells.
        var onCell = ReadableOn(_color!, "#111A1F");
        PreviewLabel.Foreground = ReadableOn(_color!);
        foreach (var (mark, btn) in _glyphButtons)
        {
            btn.BorderBrush = mark == _glyph ? ring : MediaBrushes.Transparent;
            btn.Background = mark == _glyph ? HexBrush("#0F2522") : MediaBrushes.Transparent;
            btn.Foreground = onCell;
        }
        foreach (var (hex, btn) in _colorButtons)
            btn.BorderBrush = string.Equals(hex, _color, StringComparison.OrdinalIgnoreCase) ? ring : Res("Brush.Line");
    }

    private void UpdateConditionCount()
    {
        // Zero picked conditions are shown in the danger color, since such a setup never fires.
        var picked = _boxes.Values.Count(b => b.IsChecked == true);
        ConditionCount.Text = picked == 0 ? "none selected — this setup will never fire" : $"{picked} selected";
        ConditionCount.Foreground = picked == 0 ? Res("Brush.Danger") : Res("Brush.Muted");
    }

    /// <summary>
    /// Items.Refresh redraws the rows after a name, glyph, color or condition change. The selection
    /// is set again under the guard so the refresh doesn't trigger ShowCurrent.
    /// </summary>
    private void RefreshListRows()
    {
        var sel = Current;
        _syncing = true;
        ListBox.Items.Refresh();
        ListBox.SelectedItem = sel;
        _syncing = false;
    }

    private SetupDirection _direction = SetupDirection.Up;
    private decimal _movePct;
    private decimal _failPct;

    private void Direction_Click(object sender, RoutedEventArgs e)
    {
        // Button tags must spell an enum member exactly ("Up", "Neutral", "Down"); TryParse here
        // is case-sensitive.
        if (sender is not Button { Tag: string t } || !Enum.TryParse(t, out SetupDirection d)) return;
        _direction = d;
        if (Current is not null) Current.Direction = d;
        UpdateDirectionButtons();
        SetFailHint(true);
        UpdateExample();
        RefreshListRows();
    }

    private void MoveBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        var text = MoveBox.Text.Trim();
        // Blank means no target and counts as valid; text SetupTarget.TryParseMove rejects also
        // gives 0 but shows the hint in red.
        if (text.Length == 0)
        {
            _movePct = 0m;
            SetMoveHint(true);
        }
        else if (SetupTarget.TryParseMove(text, out var pct))
        {
            _movePct = pct;
            SetMoveHint(true);
        }
        else
        {
            _movePct = 0m;
            SetMoveHint(false);
        }
        // Stored into the setup on every keystroke, not only at commit.
        if (Current is not null) Current.ExpectedMovePct = _movePct;
        UpdateExample();
        RefreshListRows();
    }

    private void FailBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        var text = FailBox.Text.Trim();
        var valid = true;
        if (text.Length == 0) _failPct = 0m;
        else if (SetupTarget.TryParseMove(text, out var pct) && pct < 100m)
        {
            _failPct = pct;
            valid = true;
        }
        else
        {
            _failPct = 0m;
            valid = false;
        }
        if (Current is not null) Current.FailurePct = _failPct;
        SetFailHint(valid);
        UpdateExample();
    }

    private void PeriodCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_syncing || PeriodCombo.SelectedItem is not ComboBoxItem { Tag: SetupEvalPeriod p }) return;
        _period = p;
        if (Current is not null) Current.EvaluationPeriod = p;
        UpdateExample();
    }

    /// <summary>
    /// The fail box is disabled for Neutral, where either side of the band counts as a hit.
    /// </summary>
    private void SetFailHint(bool valid)
    {
        FailHint.Text = !valid
            ? "Enter a number below 100 (e.g. 1), or leave blank for none."
            : _direction == SetupDirection.Neutral
                ? "Not used for Neutral (either side of the band is a HIT)."
                : "Move against the direction that ends the setup early as MISS. Sign is set for you. Blank = none.";
        FailHint.Foreground = Res(valid ? "Brush.Muted" : "Brush.Danger");
        FailBox.BorderBrush = valid ? Res("Brush.Line") : Res("Brush.Danger");
        FailBox.IsEnabled = _direction != SetupDirection.Neutral;
    }

    private void FailBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Only a positive value is rewritten to the "0.0##" form; blank or invalid text stays as
        // typed so it can be corrected.
        if (_failPct <= 0) return;
        _syncing = true;
        FailBox.Text = _failPct.ToString("0.0##", CultureInfo.InvariantCulture);
        _syncing = false;
    }

    private void MoveBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Same as for the fail box: a valid positive move is rewritten in canonical form, and
        // anything else is left alone.
        if (_movePct <= 0) return;
        _syncing = true;
        MoveBox.Text = _movePct.ToString("0.0##", CultureInfo.InvariantCulture);
        _syncing = false;
    }

    private void SetMoveHint(bool valid)
    {
        // The red hint mentions 1000 as the upper limit.
        MoveHint.Text = valid
            ? "Size of the move, e.g. 3. Sign comes from the direction (Up +, Down −, Neutral ±)."
            : $"Enter a number up to {1000m.ToString("0", CultureInfo.InvariantCulture)} (e.g. 3). No sign needed.";
        MoveHint.Foreground = Res(valid ? "Brush.Muted" : "Brush.Danger");
        MoveBox.BorderBrush = valid ? Res("Brush.Line") : Res("Brush.Danger");
    }

    private void UpdateDirectionButtons()
    {
        // The cycle hint also depends on the direction, so it is refreshed along with the buttons.
        UpdateCycleHint();
        foreach (var b in new[] { DirUpButton, DirNeutralButton, DirDownButton })
        {
            var selected = string.Equals(b.Tag as string, _direction.ToString(), StringComparison.Ordinal);
            b.Background = selected ? Res("Brush.Field") : MediaBrushes.Transparent;
            b.Foreground = selected ? Res("Brush.Text") : Res("Brush.Muted");
            b.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>
    /// Previews the setup on a fixed $100 price: target from SetupTarget.Compute, failure price
    /// from SetupEvaluation.FailurePrice, plus the evaluation window label.
    /// </summary>
    private void UpdateExample()
    {
        static string Money(decimal v) => v.ToString("$0.00", CultureInfo.InvariantCulture);
        MoveSign.Text = _direction switch { SetupDirection.Up => "+", SetupDirection.Down => "−", _ => "±" };
        MoveSign.Foreground = Res(_direction switch
        {
            SetupDirection.Up => "Brush.Success",
            SetupDirection.Down => "Brush.Danger",
            _ => "Brush.Text",
        });
        var pctNote = _movePct > 0 ? $" ({MoveSign.Text}{_movePct.ToString("0.0##", CultureInfo.InvariantCulture)}%)" : "";
        const decimal priceA = 100m;
        ExampleDirection.Text = _direction + pctNote;
        var (upper, lower) = SetupTarget.Compute(priceA, _direction, _movePct);
        // Up shows the upper bound, Down the lower, Neutral both; any bound Compute leaves null
        // shows a dash.
        switch (_direction)
        {
            case SetupDirection.Up when upper is { } u:
                ExampleTarget.Text = Money(u);
                ExampleTarget.Foreground = Res("Brush.Success");
                break;
            case SetupDirection.Down when lower is { } l:
                ExampleTarget.Text = Money(l);
                ExampleTarget.Foreground = Res("Brush.Danger");
                break;
            case SetupDirection.Neutral when upper is { } up && lower is { } lo:
                ExampleTarget.Text = Money(lo) + " – " + Money(up);
                ExampleTarget.Foreground = Res("Brush.Text");
                break;
            default:
                ExampleTarget.Text = "—";
                ExampleTarget.Foreground = Res("Brush.Muted");
                break;
        }
        (FailSign.Text, FailSign.Foreground) = _direction switch
        {
            SetupDirection.Up => ("−", Res("Brush.Danger")),
            SetupDirection.Down => ("+", Res("Brush.Danger")),
            _ => ("—", Res("Brush.Muted")),
        };
        // A null failure price, such as from a fail level left blank, shows a dash in the muted
        // color.
        var fail = SetupEvaluation.FailurePrice(priceA, _direction, _failPct);
        ExampleFail.Text = fail is { } f ? Money(f) : "—";
        ExampleFail.Foreground = fail is null ? Res("Brush.Muted") : Res("Brush.Danger");
        ExampleWindow.Text = SetupEvaluation.Label(_period);
    }

    /// <summary>
    /// Theme brush by key, with gray when the key isn't found.
    /// </summary>
    private Brush Res(string key) => TryFindResource(key) as Brush ?? MediaBrushes.Gray;

    private void NameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (Current is null) return;
        // Names are committed on focus loss, and a full RefreshLists updates the row text.
        Current.Name = NameBox.Text.Trim();
        RefreshLists();
    }

    private void SelectGlyph(string glyph)
    {
        _glyph = glyph;
        if (Current is not null) Current.Glyph = glyph;
        PreviewLabel.Text = glyph;
        // Picking a glyph commits it to the setup at once and closes the popup.
        GlyphPopup.IsOpen = false; // commit + dismiss in one
        UpdatePickers();
        RefreshListRows();
    }

    /// <summary>
    /// Writes the hex text under the guard so HexBox_TextChanged doesn't treat it as typing, then
    /// clears any error styling.
    /// </summary>
    private void ShowHex(string hex)
    {
        var was = _syncing;
        _syncing = true;
        HexBox.Text = hex.ToUpperInvariant();
        _syncing = was;
        HexSwatch.Background = HexBrush(hex);
        HexError.Visibility = Visibility.Collapsed;
        HexBox.ClearValue(Control.BorderBrushProperty);
    }

    /// <summary>Normalize a typed color to #RRGGBB (or #AARRGGBB), or null when it isn't a valid color.</summary>
    private static string? NormalizeHex(string text)
    {
        // "fff" becomes "#FFFFFF" and "#1a2b3c" becomes "#1A2B3C". Eight digits are kept as ARGB;
        // any other length, or a non-hex character, gives null.
        var h = (text ?? "").Trim().TrimStart('#');
        if (h.Length is not (3 or 6 or 8) || !h.All(char.IsAsciiHexDigit)) return null;
        if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));   // FFF → FFFFFF
        return "#" + h.ToUpperInvariant();
    }

    private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing) return;
        var hex = NormalizeHex(HexBox.Text);
        // Fewer than six digits counts as still typing: "12345" stays silent, while "1234567"
        // shows the error. A valid three-digit code such as "ABC" is applied at once.
        var incomplete = HexBox.Text.Trim().TrimStart('#').Length < 6; // still mid-typing
        if (hex is null)
        {
            HexError.Visibility = incomplete ? Visibility.Collapsed : Visibility.Visible;
            if (!incomplete) HexBox.BorderBrush = TryFindResource("Brush.Danger") as Brush ?? MediaBrushes.Red;
            return;
        }
        HexError.Visibility = Visibility.Collapsed;
        HexBox.ClearValue(Control.BorderBrushProperty);
        HexSwatch.Background = HexBrush(hex);
        // fromHexBox keeps SelectColor from rewriting the text the user is still typing.
        SelectColor(hex, fromHexBox: true);
    }

    private void HexSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OpenColorPicker();
    }

    private void PickColor_Click(object sender, RoutedEventArgs e) => OpenColorPicker();

    /// <summary>
    /// Opens the WinForms color dialog on the typed color if valid, otherwise the current one.
    /// Alpha is dropped, and the pick is stored as "#RRGGBB".
    /// </summary>
    private void OpenColorPicker()
    {
        // The color popup is closed first so it doesn't stay open behind the modal dialog.
        ColorPopup.IsOpen = false; // hand the click to whatever's under it
        var start = HexBrush(NormalizeHex(HexBox.Text) ?? _color!).Color;
        using var dlg = new System.Windows.Forms.ColorDialog
        {
            FullOpen = true,
            AnyColor = true,
            Color = System.Drawing.Color.FromArgb(start.R, start.G, start.B),
            CustomColors = _customColors,
        };
        var owner = Window.GetWindow(this);
        var result = owner is null
            ? dlg.ShowDialog()
            : dlg.ShowDialog(new Win32Owner(new System.Windows.Interop.WindowInteropHelper(owner).Handle));
        // Custom colors are kept even when the dialog is cancelled.
        _customColors = dlg.CustomColors;
        if (result != System.Windows.Forms.DialogResult.OK) return;
        var c = dlg.Color;
        SelectColor($"#{c.R:X2}{c.G:X2}{c.B:X2}");
    }

    private void HexBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // Invalid text is replaced by the current color; valid text is rewritten in normalized
        // form.
        ShowHex(NormalizeHex(HexBox.Text) ?? _color!); // restore on a half-typed value, normalize otherwise
    }

    private void SelectColor(string hex, bool fromHexBox = false)
    {
        // Single path for every color change: mirror field, hex box, the setup, pickers, then the
        // list row.
        _color = hex;
        if (!fromHexBox) ShowHex(hex);
        if (Current is not null) Current.Color = hex;
        UpdatePickers();
        RefreshListRows();
    }

    // ------------------------------------------------------------ Setup list

    private void ConditionToggled()
    {
        PushConditions();
        UpdateConditionCount();
        // Outside syncing, a toggle also redraws the list row and the chips; during ShowCurrent
        // only the count is updated.
        if (!_syncing)
        {
            RefreshListRows();
            RenderConditionChips();
        }
    }

    private void PushConditions()
    {
        if (_syncing || Current is null) return;
        // The list follows _boxes enumeration order, not the order the conditions were picked in.
        Current.Conditions = _boxes.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToList();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (_book.Locked) return;
        try
        {
            // Passes whether another 4 units fit. An InvalidOperationException from Add is shown
            // as a message, and nothing is added.
            var setup = _book.Add("", ActivityUnits.Fits(_unitBudget, UnitsUsed, 4));
            setup.Glyph = _glyph;
            setup.Color = _color;
            RefreshLists();
            ListBox.SelectedItem = setup;
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "Setups", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (Current is null || _book.Locked) return;
        // Committed first so the copy includes edits still only on screen.
        CommitCurrent();
        var source = Current;
        try
        {
            // The copy is added with false and a " copy" suffix; Conditions is copied into a new
            // list so the two setups don't share one.
            var copy = _book.Add(source.Name + " copy", false);
            copy.Glyph = source.Glyph;
            copy.Color = source.Color;
            copy.Conditions = source.Conditions.ToList();
            copy.Direction = source.Direction;
            copy.ExpectedMovePct = source.ExpectedMovePct;
            copy.FailurePct = source.FailurePct;
            copy.EvaluationPeriod = source.EvaluationPeriod;
            copy.StartTime = source.StartTime;
            copy.StopTime = source.StopTime;
            copy.CooldownMinutes = source.CooldownMinutes;
            copy.Market = source.Market;
            copy.Cycle = source.Cycle;
            copy.CycleMin = source.CycleMin;
            RefreshLists();
            ListBox.SelectedItem = copy;
            UpdateScheduleSummary();
        }
        catch (InvalidOperationException ex)
        {
            MessageBox.Show(ex.Message, "Setups", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Current is null || _book.Locked) return;
        var what = string.IsNullOrWhiteSpace(Current.Name) ? "this setup" : $"\"{Current.Name}\"";
        // Defaults to No; anything but Yes leaves the setup in place.
        if (MessageBox.Show(Window.GetWindow(this),
                $"Delete {what}?\n\nIts rows already in the widget stay, but the setup itself is removed. You can't undo this after Save.",
                "Delete setup", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        _book.Remove(Current.Id);
        RefreshLists();
        UpdateScheduleSummary();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Saves what is on screen and lets the host persist the book.
        CommitCurrent();
        Saved?.Invoke();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        CommitCurrent();
        Applied?.Invoke();
        // The selection is kept across the list refresh, and the button reads "Applied ✓" for 1.5
        // s through a one-shot timer.
        var selected = Current;
        RefreshLists();
        if (selected is not null) ListBox.SelectedItem = selected;
        ApplyButton.Content = "Applied ✓";
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            ApplyButton.Content = "Apply";
        };
        timer.Start();
    }

    private void CommitCurrent()
    {
        // Does nothing while locked, which is why Lock_Click commits before locking.
        if (Current is null || _book.Locked) return;
        Current.Name = NameBox.Text.Trim();
        Current.Glyph = _glyph;
        Current.Color = _color;
        Current.Direction = _direction;
        Current.ExpectedMovePct = _movePct;
        Current.FailurePct = _failPct;
        Current.EvaluationPeriod = _period;
        // Conditions come from the checkboxes; time, cooldown, market and cycle fields are already
        // written by their own handlers.
        PushConditions();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Closed?.Invoke();

    /// <summary>
    /// Budget used until Load supplies the real value.
    /// </summary>
    private int _unitBudget = 60;

    // Windows custom-color memory for the "more colors" dialog, kept for the app session so repeat
    // picks start where we left off.
    private static int[] _customColors = [];

    private static SolidColorBrush ReadableOn(string hex, string backHex = "#0F161C")
    {
        // Shifts the color against the given background through PillContrast.Fix, drops alpha, and
        // returns a frozen brush.
        var fixedM = JalteTo.App.Dashboard.PillContrast.Fix(HexBrush(hex).Color, HexBrush(backHex).Color, 3);
        var b = new SolidColorBrush(MediaColor.FromRgb(fixedM.R, fixedM.G, fixedM.B));
        if (!b.IsFrozen) b.Freeze();
        return b;
    }

    private static SolidColorBrush HexBrush(string hex)
    {
        // Any string the converter rejects, e.g. "nonsense", or a result that isn't a solid brush,
        // gives the shared gold brush.
        try { return (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!; }
        catch { return MediaBrushes.Gold; }
    }

    /// <summary>
    /// Adapts a WPF window handle to the WinForms owner interface that ColorDialog.ShowDialog
    /// expects.
    /// </summary>
    private sealed class Win32Owner(nint handle) : System.Windows.Forms.IWin32Window
    {
        public nint Handle { get; } = handle;
    }
}
