/*
 * Edits a working copy of a SwingBook in a UserControl: a list of cubes, and for the selected cube
 * an L1 zone, one to three L2 set zones joined by or/next links, an L3 zone, a settings grid, a
 * plain-language summary and a periodically refreshed "right now" line. Conditions come from a
 * palette built once from SwingCatalog. They reach the slots by drag-and-drop with a "pal|id|key"
 * or "slot|id|key" string payload, by double-click or by keyboard. Clicking a placed chip opens a
 * settings popup whose history check is debounced and run on a background task against cloned
 * data. Most edits mutate _sel in place and then rebuild the affected UI through RenderEditor and
 * RenderList, while _syncing suppresses handler feedback when code fills input boxes. Dirty state
 * is a comparison of JSON snapshots taken at Load, Apply and Save, and Apply and Save validate and
 * normalize before raising their events with a further clone.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using JalteTo.App.Dashboard;
using JalteTo.Core.Display;
using JalteTo.Core.Files;
using JalteTo.Core.Swing;

namespace JalteTo.App.Overlays;

/// <summary>
/// <b>Swing cubes</b> editor. A swing cube reads as <b>L1 → L2 → L3</b>: pick conditions from a palette,
/// drag them into the levels, set the target and what happens after entry.
/// </summary>
public partial class ManageSwingsOverlay : UserControl
{
    // Counts in the history check are shown bold.
    private static readonly Regex CheckNumbers = new(@"\d+×|\d+ of \d+", RegexOptions.Compiled);
    // Segmented control: selected = light violet text on a dark violet pill.
    private static readonly Brush SegOnBack = Frozen("#231E45");
    private static readonly Brush SegOnInk = Frozen("#D8D0FF");
    private static readonly Brush SegDim = Frozen("#4A5866");
    // Milestone level headers stand out from the conditions inside them.
    private static readonly Brush LevelInk = Frozen("#B4A8FF");
    /// <summary>
    /// Ink for the OR / THEN link headers between sets and for the add-set button.
    /// </summary>
    private static readonly Brush LinkInk = Frozen("#9B8CFF");
    /// <summary>
    /// Marks level references in the "right now" text (for example "L1 met", "L2 1/3", "nothing at
    /// L3") so UpdateRightNow can draw them bold. Regex alternation takes the first alternative
    /// that matches at a position, so the longer forms come before the bare "L[123]\b" and "L1 met"
    /// is matched as a whole rather than stopping at "L1".
    /// </summary>
    private static readonly Regex LevelWords = new(@"L1 met|L[123] \d+/\d+|L[123] met|nothing at L3|L[123]\b",
        RegexOptions.Compiled);
    // Chip/level-slot/palette colours: dark fills with light ink.
    private static readonly Brush ChipInk = Frozen("#E8EEF5");
    private static readonly Brush ChipInk2 = Frozen("#C9D6E2");
    private static readonly Brush ChipMuted = Frozen("#8B9BB0");
    private static readonly Brush ChipTeal = Frozen("#2EE6C5");
    private static readonly Brush ChipAmber = Frozen("#F2C94C");
    private static readonly Brush ChipViolet = Frozen("#9B8CFF");
    private static readonly Brush ChipGreen = Frozen("#5FE0A0");
    private static readonly Brush PalChipBg = Frozen("#10181E");
    private static readonly Brush PalChipLine = Frozen("#2A3A44");
    private static readonly Brush ZoneChipBg = Frozen("#1A1636");
    private static readonly Brush ZoneChipLine = Frozen("#4B3F8F");
    private static readonly Brush ZoneLine = Frozen("#2A3A44");
    private static readonly Brush PlaceholderInk = Frozen("#5D6D7E");
    private static readonly Brush BadgeBack = Frozen("#2E2659");
    private static readonly Brush BadgeInk = Frozen("#CFC5FF");
    private static readonly Brush PopBack = Frozen("#16123A");
    private static readonly Brush PopFieldBack = Frozen("#0F161C");
    /// <summary>
    /// Passed into ColorDialog.CustomColors before each dialog and read back afterwards, whether or
    /// not the user pressed OK. Because it is static, every instance of this overlay sees the same
    /// list.
    /// </summary>
    private static int[] _customColors = [];          // shared across opens: colours added in the Windows dialog are remembered
    private static readonly Brush SelBack = Frozen("#0F2522");
    private static readonly Brush SelLine = Frozen("#2A6B62");
    private static readonly Brush HoverBack = Frozen("#101A20");
    private static readonly Brush SwingTagBack = Frozen("#231E45"); // the SWING tag on the cube rows
    private static readonly Brush SwingTagInk = Frozen("#CFC5FF");
    private static readonly Brush ActiveDot = Frozen("#5FE0A0");
    private static readonly Brush OffDot = Frozen("#3A4654");
    private static readonly Brush UpInk = Frozen("#5FE0A0");
    private static readonly Brush DownInk = Frozen("#FF8A8A");

    /// <summary>
    /// Slot keys for the single L1 and L3 conditions. L2 conditions use keys built by SetKey
    /// ("S{set}:{index}") and AddKey ("S{set}:+"), and ParseKey rejects both of these constants.
    /// </summary>
    private const string SlotTop = "TOP";
    private const string SlotBottom = "BOTTOM";
    /// <summary>
    /// Custom clipboard format name. Drop handlers accept only data stored under it, so drags from
    /// other sources are refused.
    /// </summary>
    private const string DragFormat = "JalteTo.SwingCondition";
    /// <summary>
    /// Limit on active cubes. New_Click makes a new cube inactive when it is reached,
    /// ActiveBox_Click refuses to switch another one on, and RenderList shows it in the count
    /// label.
    /// </summary>
    private const int MaxActive = 8;
    /// <summary>
    /// Cap on conditions in one L2 set. It also sets the range of the "need k" buttons, 1 to 4.
    /// </summary>
    private const int MaxPerSet = 4;
    /// <summary>
    /// Cap on L2 sets per cube. The add-set button is disabled once a cube has this many.
    /// </summary>
    private const int MaxSets = 3;

    /// <summary>
    /// Two entries per timeframe and applies-to pair: "AtrTf|AppliesTo" holds the median ATR
    /// percentage (possibly null), and the same key plus "|n" holds how many symbols fed it. A null
    /// median is cached too, so it is not recomputed until Load clears the cache.
    /// </summary>
    private readonly Dictionary<string, Decimal?> _atrCache = new(StringComparer.Ordinal); // live-price target hint, per ATR tf
    /// <summary>
    /// Catalog id to palette chip and its "used at" note. The case-insensitive comparer makes
    /// BuildPalette skip a second indicator whose id differs only in case.
    /// </summary>
    private readonly Dictionary<string, (Border Chip, TextBlock Used)> _paletteChips = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One entry per palette group, listing the indicators actually shown in it. UpdatePalette
    /// walks this list to apply the filter and to hide groups that end up empty.
    /// </summary>
    private readonly List<(TextBlock Header, WrapPanel Panel, List<SwingIndicator> Items)> _paletteGroups = [];
    /// <summary>
    /// Glyph string to picker button, so ShowGlyph can highlight the current glyph and recolour
    /// every button.
    /// </summary>
    private readonly Dictionary<string, Button> _glyphButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// Hex string to swatch button. ShowColor outlines the one whose key matches cube.Color,
    /// ignoring case.
    /// </summary>
    private readonly Dictionary<string, Button> _colorButtons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The one open condition-settings popup, or null. Its Closed handler compares itself against
    /// this field so that an older popup closing late cannot clear a newer popup's state.
    /// </summary>
    private Popup? _condPopup;
    /// <summary>
    /// The live condition object inside the cube, not a copy, so popup edits change the cube
    /// directly.
    /// </summary>
    private SwingCondition? _popCond;
    private SwingCube? _popCube;
    /// <summary>
    /// Text of the chip that opened the popup. CondEdited refills it after every change so the chip
    /// tracks the edit without a full re-render.
    /// </summary>
    private TextBlock? _popChipText;
    /// <summary>
    /// History-check label of the current popup content. It is replaced each time
    /// BuildCondPopupContent runs, which lets RunCheck detect that its label is stale.
    /// </summary>
    private TextBlock? _popCheck;
    /// <summary>
    /// Set by CondEdited. When the popup closes it triggers one deferred SlotsChanged so the
    /// summary, list and palette catch up.
    /// </summary>
    private bool _popEdited;
    /// <summary>
    /// Incremented when a check starts and when the popup closes. A background check writes its
    /// result only if the number is still the one it started with.
    /// </summary>
    private int _checkVersion;
    /// <summary>
    /// Debounce timer for typed parameter values, created on first use and reused for the control's
    /// lifetime.
    /// </summary>
    private DispatcherTimer? _checkTimer;
    /// <summary>
    /// Summary and ATR-hint text blocks created by RenderSettings. They are null when no cube is
    /// selected, and the update methods then do nothing.
    /// </summary>
    private TextBlock? _summary;
    private TextBlock? _atrHint;
    /// <summary>
    /// Position of the mouse press, used by ChipMouseMove to wait until the pointer moves beyond
    /// the system drag threshold.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Catalog id armed for a possible drag by a mouse press. It is cleared when a drag starts,
    /// when the button is found released, or on a double-click.
    /// </summary>
    private string? _dragId;
    /// <summary>
    /// Slot key of the placed chip being pressed, or null when the press began on a palette chip.
    /// </summary>
    private string? _dragKey;

    /// <summary>
    /// Selected cube, always an object inside _book or null. Every editor view reads from it.
    /// </summary>
    private SwingCube? _sel;
    /// <summary>
    /// Invoked on every use rather than once, so each history check and each ATR median sees the
    /// bars cached at that moment.
    /// </summary>
    private Func<IReadOnlyList<SwingSeries>>? _series;
    /// <summary>
    /// Optional reference series that are only passed through to SwingStats.Check.
    /// </summary>
    private SwingSeries? _btc, _spx;
    /// <summary>
    /// Produces the "right now" progress text for a cube. UpdateRightNow calls it every ten seconds
    /// while the control is visible.
    /// </summary>
    private Func<SwingCube, string>? _progress;
    /// <summary>
    /// True while code writes NameBox, ActiveBox or HexBox, so their change handlers do not write
    /// back into the cube. It is saved and restored rather than reset, so nested sync blocks keep
    /// the outer value.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Working copy. Load and every event hand over clones, so the caller's book never shares
    /// objects with this editor.
    /// </summary>
    private SwingBook _book = new();
    /// <summary>
    /// JSON of _book at the last Load, Apply or Save. IsDirty compares a fresh serialization
    /// against it.
    /// </summary>
    private string _snapshot = "";

    /// <summary>
    /// Pickers and palette are built once per control instance. Load only swaps the book and
    /// re-renders.
    /// </summary>
    public ManageSwingsOverlay()
    {
        // Must run first, because the next calls fill named elements from the XAML.
        InitializeComponent();
        BuildIdentityPickers();
        BuildPalette();
        // Wires the "right now" refresh to visibility changes.
        HookRightNowTimer();
    }

    /// <summary>Store the edited book.</summary>
    public event Action<SwingBook>? Saved;

    /// <summary>Compile and evaluate against today's prices WITHOUT storing: shakedown before committing.</summary>
    public event Action<SwingBook>? Applied;

    /// <summary>
    /// Raised by Close_Click once the user has agreed to discard unsaved changes, or when nothing
    /// is dirty.
    /// </summary>
    public event Action? Closed;

    /// <summary>Leave Manage Swings for the day cubes editor.</summary>
    public event Action? SwitchToDay;

    /// <summary>
    /// Replaces the working book with a clone of the given one and stores the data sources. The
    /// first cube is selected, or none when the book is empty.
    /// </summary>
    public void Load(
        SwingBook book,
        Func<IReadOnlyList<SwingSeries>> series,
        SwingSeries? btc,
        SwingSeries? spx,
        Func<SwingCube, string> progress)
    {
        _series = series;
        _btc = btc;
        _spx = spx;
        _progress = progress;
        _atrCache.Clear();                           // prices/bars change between opens, so the hint is recomputed
        // The popup points at condition objects of the old book, so it is closed before the book
        // is replaced.
        CloseCondPopup();
        // Edits touch only this clone until Apply or Save hands a further clone back out.
        _book = book.Clone();
        _sel = _book.Cubes.FirstOrDefault();
        // Taken right after cloning, so a freshly loaded book is not dirty.
        _snapshot = Snapshot();
        StatusText.Text = "";
        RenderAll();
    }

    // ---------------------------------------------------------- condition settings popup

    private void CloseCondPopup()
    {
        // A pending debounce would otherwise start a check after the popup is gone.
        _checkTimer?.Stop();
        // Setting IsOpen to false raises the popup's Closed handler, which clears the popup fields
        // and may schedule a re-render.
        if (_condPopup != null) _condPopup.IsOpen = false;
    }

    /// <summary>
    /// Shows the settings popup for one placed chip. The glyph and colour popups are shut first, so
    /// at most one popup is open at a time.
    /// </summary>
    private void OpenCondPopup(SwingCube cube, SwingCondition cond, FrameworkElement chip, TextBlock chipText)
    {
        CloseCondPopup();
        GlyphPopup.IsOpen = false;
        ColorPopup.IsOpen = false;
        // A condition whose id the catalog no longer knows cannot be edited, so the user is only
        // told to remove it.
        if (SwingCatalog.Find(cond.Id) == null)
        {
            Status("Unknown condition \"" + cond.Id + "\": remove it with ✕.", error: true);
            return;
        }
        // A new Popup is made on every open. With StaysOpen false, a click outside closes it.
        Popup popup = new()
        {
            PlacementTarget = chip, Placement = PlacementMode.Bottom, VerticalOffset = 6, StaysOpen = false,
            AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade,
        };
        // Also runs when the user clicks outside the popup, not only on ✕.
        popup.Closed += (_, _) =>
        {
            // An older popup closing after a newer one has opened must not wipe the newer popup's
            // fields.
            if (_condPopup != popup) return;
            _checkTimer?.Stop();
            // Makes any check still running discard its result.
            _checkVersion++;
            // Read before the reset below, because the reset clears the flag.
            bool edited = _popEdited;
            _condPopup = null;
            _popCond = null;
            _popCube = null;
            _popChipText = null;
            _popCheck = null;
            _popEdited = false;
            // Rebuilds the editor only if something changed, and defers it through the dispatcher
            // so the rebuild runs after the popup's close has finished rather than inside it.
            if (edited) Dispatcher.BeginInvoke(new Action(SlotsChanged));
        };
        _condPopup = popup;
        _popCond = cond;
        _popCube = cube;
        _popChipText = chipText;
        _popEdited = false;
        // Fills the popup's content and starts the first history check before the popup becomes
        // visible.
        BuildCondPopupContent();
        popup.IsOpen = true;
    }

    /// <summary>
    /// Reads the numeric parameter named by key. Only "N", "A" and "B" exist, and any other key
    /// reads as 0.
    /// </summary>
    private static decimal ParamValue(SwingCondition c, string key) => key switch
    {
        "N" => c.N,
        "A" => c.A,
        "B" => c.B,
        _ => 0m,
    };

    /// <summary>
    /// Writes a clamped value into the named parameter. N is an integer rounded away from zero, so
    /// 2.5 becomes 3 and −2.5 becomes −3. Unknown keys are ignored.
    /// </summary>
    private static void SetParam(SwingCondition c, string key, decimal v)
    {
        switch (key)
        {
            case "N": c.N = (int)Math.Round(v, MidpointRounding.AwayFromZero); break;
            case "A": c.A = v; break;
            case "B": c.B = v; break;
        }
    }

    /// <summary>
    /// Formats a parameter for display: N as a whole number, the others with at most two decimals,
    /// so 1.50 shows "1.5" and 2.00 shows "2".
    /// </summary>
    private static string ParamText(string key, decimal v) =>
        key == "N"
            ? ((int)Math.Round(v, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture)
            : v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Any timeframe other than H1 and H4 is shown as "1 day".
    /// </summary>
    private static string TfName(SwingTf tf) => tf switch
    {
        SwingTf.H1 => "1 hour",
        SwingTf.H4 => "4 hours",
        _ => "1 day",
    };

    private TextBox PopField(string text) => new()
    {
        Text = text, Width = 64, Padding = new Thickness(5, 2, 5, 2), FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center, Background = PopFieldBack, Foreground = ChipInk,
        CaretBrush = ChipInk, BorderBrush = ZoneChipLine, BorderThickness = new Thickness(1),
    };

    private TextBlock PopLabel(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = ChipInk2, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 4, 10, 4),
    };

    /// <summary>
    /// Rebuilds the whole popup body from the current condition: header, timeframe, one row per
    /// catalog parameter, the optional Confirm row, help, market note and the check label. It runs
    /// on open and again after every segmented choice, so the highlighted buttons follow the model.
    /// </summary>
    private void BuildCondPopupContent()
    {
        Popup? popup = _condPopup;
        SwingCondition? cond = _popCond;
        SwingIndicator? ind = cond == null ? null : SwingCatalog.Find(cond.Id);
        // Nothing is built once the popup is gone or the condition's id has become unknown.
        if (popup == null || cond == null || ind == null) return;

        StackPanel body = new() { Width = 320 };
        DockPanel head = new() { Margin = new Thickness(0, 0, 0, 10) };
        TextBlock close = new()
        {
            Text = "✕", FontSize = 11, Foreground = ChipMuted, Cursor = Cursors.Hand, Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center, ToolTip = "Close",
        };
        // Handled so the click does not bubble up to anything under the popup.
        close.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            CloseCondPopup();
        };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(new TextBlock
        {
            Text = "⚙ " + ind.Label + " · settings", FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            Foreground = Frozen("#D8D0FF"), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        body.Children.Add(head);

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int row = 0;
        // Appends one auto-height grid row with the label in column 0 and the input in column 1,
        // and advances the shared row counter.
        void AddRow(string label, FrameworkElement input)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock text = PopLabel(label);
            Grid.SetRow(text, row);
            Grid.SetColumn(text, 0);
            grid.Children.Add(text);
            input.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(input, row);
            Grid.SetColumn(input, 1);
            grid.Children.Add(input);
            row++;
        }

        // Each button captures its own timeframe. Clicking the current one does nothing, and a
        // change calls CondEdited(true) so the popup is rebuilt with the new highlight.
        AddRow("Timeframe", Seg(new[] { SwingTf.H1, SwingTf.H4, SwingTf.D1 }.Select(tf =>
            (TfName(tf), cond.Tf == tf, true, (Action)(() =>
            {
                if (cond.Tf == tf) return;
                cond.Tf = tf;
                CondEdited(true);
            })))));

        foreach (SwingParam param in ind.Params)
        {
            TextBox box = PopField(ParamText(param.Key, ParamValue(cond, param.Key)));
            box.ToolTip = param.Label + ": " + ParamText(param.Key, param.Min) + " to " + ParamText(param.Key, param.Max) +
                          (param.Unit.Length > 0 ? " " + param.Unit : "");
            // Unparseable text is ignored and keeps the stored value. A typed number is clamped
            // into the parameter's range: with a range of 5 to 50, typing "500" stores 50 while
            // the box still shows "500" until focus leaves or Enter is pressed.
            box.TextChanged += (_, _) =>
            {
                if (Num(box.Text) is not decimal typed) return;
                decimal v = Math.Clamp(typed, param.Min, param.Max);
                // Skips the edit when clamping leaves the stored value unchanged, for example when
                // the user types a trailing zero.
                if (v == ParamValue(cond, param.Key)) return;
                SetParam(cond, param.Key, v);
                CondEdited(false);
            };
            // Rewrites the box from the stored value, so the user sees the clamped or rounded
            // number that is actually kept.
            box.LostFocus += (_, _) => box.Text = ParamText(param.Key, ParamValue(cond, param.Key));
            // Enter normalizes the text in the same way and selects it for quick retyping. Handled
            // stops the key from travelling further.
            box.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                box.Text = ParamText(param.Key, ParamValue(cond, param.Key));
                box.SelectAll();
                e.Handled = true;
            };
            StackPanel line = new() { Orientation = Orientation.Horizontal };
            line.Children.Add(box);
            if (param.Unit.Length > 0)
                line.Children.Add(new TextBlock
                {
                    Text = " " + param.Unit, FontSize = 12, Foreground = ChipMuted, VerticalAlignment = VerticalAlignment.Center,
                });
            // Static range hint beside the box, such as "  5–50", formatted the same way as the
            // value.
            line.Children.Add(new TextBlock
            {
                Text = "  " + ParamText(param.Key, param.Min) + "–" + ParamText(param.Key, param.Max),
                FontSize = 10.5, Foreground = PlaceholderInk, VerticalAlignment = VerticalAlignment.Center,
            });
            AddRow(param.Label, line);
        }

        // Only indicators that use a touch option get the Confirm row. The two buttons map to
        // Touch false and Touch true.
        if (ind.HasTouch)
            AddRow("Confirm", Seg(new[]
            {
                ("Bar closes beyond", !cond.Touch, true, (Action)(() =>
                {
                    if (!cond.Touch) return;
                    cond.Touch = false;
                    CondEdited(true);
                })),
                ("Any touch", cond.Touch, true, (Action)(() =>
                {
                    if (cond.Touch) return;
                    cond.Touch = true;
                    CondEdited(true);
                })),
            }));

        body.Children.Add(grid);
        if (!string.IsNullOrWhiteSpace(ind.Help))
            body.Children.Add(new TextBlock
            {
                Text = ind.Help, FontSize = 11.5, Foreground = ChipInk2, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });
        // KindNote is empty unless the indicator is limited to one market. The wording is picked
        // by CryptoOnly, so any other limited indicator reads as stocks-only.
        if (KindNote(ind).Length > 0)
            body.Children.Add(new TextBlock
            {
                Text = ind.CryptoOnly ? "₿ only: never met on stocks." : "Stocks only: never met on coins.",
                FontSize = 11, Foreground = ChipAmber, Margin = new Thickness(0, 4, 0, 0),
            });
        // A new label on every rebuild. RunCheck compares against this field to drop results aimed
        // at a replaced label.
        _popCheck = new TextBlock
        {
            FontSize = 11.5, Foreground = ChipMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0),
        };
        body.Children.Add(_popCheck);

        // The right and bottom margin leave space inside the transparent popup for the drop
        // shadow's offset and blur.
        popup.Child = new Border
        {
            Background = PopBack, BorderBrush = ZoneChipLine, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Margin = new Thickness(0, 0, 16, 16),
            Child = body,
            Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.6, Color = Colors.Black },
        };
        RunCheck();
    }

    /// <summary>
    /// Records that the popup changed the condition and refreshes the chip text at once. Segmented
    /// choices pass rebuild true and redraw the popup. Typed numbers pass false, because rebuilding
    /// would replace the text box the user is typing in. They instead restart a 450 ms debounce, so
    /// keystrokes 100 ms apart lead to one check 450 ms after the last one.
    /// </summary>
    private void CondEdited(bool rebuild)
    {
        _popEdited = true;
        if (_popChipText != null && _popCond != null) FillChipText(_popChipText, _popCond);
        if (rebuild)
        {
            BuildCondPopupContent();
            return;
        }
        // "Checking…" appears right away, so a stale result is never shown next to a newly typed
        // value.
        if (_popCheck != null)
        {
            _popCheck.Inlines.Clear();
            _popCheck.Text = "Checking…";
        }
        if (_checkTimer == null)
        {
            _checkTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            _checkTimer.Tick += (_, _) =>
            {
                _checkTimer.Stop();
                RunCheck();
            };
        }
        // Stop then Start resets the interval, which is what turns bursts of typing into a single
        // check.
        _checkTimer.Stop();
        _checkTimer.Start();
    }

    /// <summary>
    /// Runs the history check for the popup's condition. Data is gathered on the UI thread,
    /// SwingStats.Check runs on a pool thread, and the result is written back on the UI thread only
    /// if nothing newer has started.
    /// </summary>
    private async void RunCheck()
    {
        TextBlock? label = _popCheck;
        SwingCondition? cond = _popCond;
        SwingCube? cube = _popCube;
        if (label == null || cond == null || cube == null) return;
        // This check's ticket. A later RunCheck, or closing the popup, raises _checkVersion and
        // makes the check stale.
        int version = ++_checkVersion;
        label.Inlines.Clear();
        label.Text = "Checking…";
        IReadOnlyList<SwingSeries> series;
        // A throwing series delegate is treated like an empty cache.
        try { series = _series?.Invoke() ?? Array.Empty<SwingSeries>(); }
        catch (Exception) { series = Array.Empty<SwingSeries>(); }
        if (series.Count == 0)
        {
            label.Text = "History check: no bars cached yet. It works once the Swings widget has loaded bars for your board.";
            return;
        }
        // The background task works on copies, so later popup edits cannot change the objects it
        // is reading.
        SwingCondition condCopy = cond.Clone();
        SwingCube cubeCopy = cube.Clone();
        SwingSeries? btc = _btc, spx = _spx;
        string text;
        try
        {
            // Any exception from the check becomes a readable message in the label instead of
            // escaping the async void method.
            text = await Task.Run(() => SwingStats.Check(condCopy, cubeCopy, series, DateTimeOffset.Now, 90, btc, spx).Text);
        }
        catch (Exception ex)
        {
            text = "History check failed: " + ex.Message;
        }
        // Drops the result when a newer check has started, the popup has closed, or the content
        // was rebuilt with a new label.
        if (version != _checkVersion || _popCheck != label) return;
        label.Text = "";
        label.Inlines.Clear();
        // Splits the text around regex matches so counts like "3×" or "2 of 5" show as bold green
        // runs and the text between them stays muted.
        int at = 0;
        foreach (Match m in CheckNumbers.Matches(text))
        {
            if (m.Index > at) label.Inlines.Add(new Run(text.Substring(at, m.Index - at)) { Foreground = ChipMuted });
            label.Inlines.Add(new Run(m.Value) { FontWeight = FontWeights.Bold, Foreground = ChipGreen });
            at = m.Index + m.Length;
        }
        if (at < text.Length) label.Inlines.Add(new Run(text.Substring(at)) { Foreground = ChipMuted });
    }

    // ---------------------------------------------------------- shared widget + styling helpers

    private TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 11, Foreground = MutedBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0),
    };

    /// <summary>
    /// Centered "↓" connector placed between levels in the editor column.
    /// </summary>
    private TextBlock Arrow(string text) => new()
    {
        Text = "↓ " + text, FontSize = 11, Foreground = MutedBrush, HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 2, 0, 6),
    };

    /// <summary>
    /// Builds a row of buttons styled as one pill. Each tuple gives the caption, whether it is the
    /// selected choice, whether it is enabled and its click action. Selected buttons use the violet
    /// fill and semibold text, disabled ones the dimmest ink, and the SegButton style is applied
    /// only if the resource is found.
    /// </summary>
    private Border Seg(IEnumerable<(string Text, bool On, bool Enabled, Action Click)> items)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        Style? style = TryFindResource("SegButton") as Style;
        foreach ((string text, bool on, bool enabled, Action click) in items)
        {
            Button button = new()
            {
                Content = text, Padding = new Thickness(9, 3, 9, 3), Margin = new Thickness(1), FontSize = 11.5,
                IsEnabled = enabled, Cursor = Cursors.Hand,
                Background = on ? SegOnBack : Brushes.Transparent,
                Foreground = on ? SegOnInk : enabled ? MutedBrush : SegDim,
                FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
            };
            if (style != null) button.Style = style;
            Action act = click;
            button.Click += (_, _) => act();
            panel.Children.Add(button);
        }
        return new Border
        {
            Child = panel, Background = FieldBack, BorderBrush = LineBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        };
    }

    /// <summary>
    /// Plain text box that passes the raw text to changed on every keystroke. Callers parse it and
    /// ignore values they reject, so the box can briefly hold text the model does not.
    /// </summary>
    private TextBox Field(string value, double width, Action<string> changed)
    {
        TextBox box = new()
        {
            Text = value, Width = width, Padding = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center,
        };
        box.TextChanged += (_, _) => changed(box.Text);
        return box;
    }

    /// <summary>
    /// Drop-down whose items each carry an action. The index is clamped into range (−1 or 12 on
    /// three items become 0 or 2), and setting it before the handler is attached keeps the initial
    /// selection from running an action.
    /// </summary>
    private ComboBox Combo(IReadOnlyList<(string Text, Action Pick)> items, int selected, double width)
    {
        ComboBox combo = new()
        {
            Width = width, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
        };
        foreach ((string text, _) in items) combo.Items.Add(new ComboBoxItem { Content = text });
        combo.SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, items.Count - 1));
        combo.SelectionChanged += (_, _) =>
        {
            int i = combo.SelectedIndex;
            // Deferred because most actions re-render and replace this very combo, which should
            // not happen inside its own SelectionChanged.
            if (i >= 0 && i < items.Count) Dispatcher.BeginInvoke(items[i].Pick);
        };
        return combo;
    }

    /// <summary>
    /// Lenient number parse with the invariant culture. Trailing "%", "×" or "x" and surrounding
    /// spaces are stripped, so "2.5×" gives 2.5 and " 10 % " gives 10. Thousands separators are
    /// allowed ("1,000" gives 1000). Anything else gives null.
    /// </summary>
    private static decimal? Num(string text) =>
        decimal.TryParse(text.Trim().TrimEnd('%', '×', 'x').Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)
            ? v
            : null;

    /// <summary>
    /// At least one and at most two decimals: 2 becomes "2.0" and 1.25 stays "1.25".
    /// </summary>
    private static string Dec(decimal v) => v.ToString("0.0#", CultureInfo.InvariantCulture);

    private static string Int(int v) => v.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounded, bordered card used for the settings grid and the summary.
    /// </summary>
    private Border InfoCard(UIElement child) => new()
    {
        Child = child, Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(10),
        Background = FieldBack, BorderBrush = LineBrush, BorderThickness = new Thickness(1), Margin = new Thickness(0, 10, 0, 0),
    };

    /// <summary>
    /// Settings cell: uppercase caption, then the input, then an optional muted note.
    /// RenderSettings relies on this child order when it inserts the ATR hint at index 2.
    /// </summary>
    private StackPanel Cell(string label, FrameworkElement input, string? note)
    {
        StackPanel cell = new() { Margin = new Thickness(0, 0, 12, 12) };
        cell.Children.Add(new TextBlock
        {
            Text = label.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = MutedBrush,
            Margin = new Thickness(0, 0, 0, 5),
        });
        cell.Children.Add(input);
        if (note != null) cell.Children.Add(Note(note));
        return cell;
    }

    /// <summary>
    /// Muted inline word used between fields, such as "days" or "×".
    /// </summary>
    private TextBlock Word(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 4, 0),
    };

    private static WrapPanel Line(params UIElement[] parts)
    {
        WrapPanel line = new() { Orientation = Orientation.Horizontal };
        foreach (UIElement part in parts) line.Children.Add(part);
        return line;
    }

    /// <summary>
    /// Framed level block. The optional right-hand element docks to the right of the title row, and
    /// the body's top margin is forced to 8 while its left and right margins are kept.
    /// </summary>
    private Border Level(string title, string tag, FrameworkElement? right, FrameworkElement body)
    {
        DockPanel head = new();
        if (right != null)
        {
            DockPanel.SetDock(right, Dock.Right);
            head.Children.Add(right);
        }
        StackPanel titles = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock
        {
            Text = title, FontSize = 12, FontWeight = FontWeights.Bold, Foreground = LevelInk, VerticalAlignment = VerticalAlignment.Center,
        });
        titles.Children.Add(new TextBlock
        {
            Text = tag, FontSize = 11, Foreground = MutedBrush, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        head.Children.Add(titles);
        StackPanel stack = new();
        stack.Children.Add(head);
        body.Margin = new Thickness(body.Margin.Left, 8, body.Margin.Right, 0);
        stack.Children.Add(body);
        return new Border
        {
            Child = stack, Padding = new Thickness(12, 10, 12, 12), CornerRadius = new CornerRadius(12),
            Background = Frozen("#131B22"), BorderBrush = LineBrush, BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 6),
        };
    }

    /// <summary>
    /// Every counting mode other than Together is described as adding up over the build window.
    /// </summary>
    private static string CountingNote(SwingCounting counting) =>
        counting != SwingCounting.Together ? "adds up over the build window" : "at the same time";

    /// <summary>
    /// Theme brush lookup that falls back when the resource is missing or is not a Brush. The
    /// properties below ask again on each read, so theme changes are picked up.
    /// </summary>
    private Brush Res(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;
    private Brush InkBrush => Res("Brush.Text", Brushes.White);
    private Brush MutedBrush => Res("Brush.Muted", Brushes.Gray);
    private Brush LineBrush => Res("Brush.Line", Brushes.DimGray);
    private Brush DangerBrush => Res("Brush.Danger", Frozen("#EB5757"));
    private Brush FieldBack => Res("Brush.Field", Frozen("#0F161C"));
    /// <summary>
    /// Parses a hex colour into a frozen brush. Freezing makes it read-only, which lets one static
    /// instance be shared by every element.
    /// </summary>
    private static Brush Frozen(string hex)
    {
        SolidColorBrush b = new((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Brush for a stored colour. Null or blank uses the fallback, and text that ColorConverter
    /// cannot parse (FormatException) also uses the frozen fallback. A valid colour gives a new
    /// unfrozen brush.
    /// </summary>
    private static Brush HexOr(string? hex, string fallback)
    {
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? fallback : hex!)); }
        catch (FormatException) { return Frozen(fallback); }
    }

    /// <summary>
    /// Shows a status message. Errors use the danger brush. Other messages remove the local colour
    /// and bind back to the Brush.Muted resource, so an earlier error colour does not linger.
    /// </summary>
    private void Status(string text, bool error = false)
    {
        StatusText.Text = text;
        if (error) { StatusText.Foreground = DangerBrush; return; }
        StatusText.ClearValue(TextBlock.ForegroundProperty);
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Muted");
    }

    /// <summary>
    /// Serializes the whole working book. If serialization fails, a string stamped with the current
    /// ticks is returned instead, which never equals the stored snapshot and so reads as dirty.
    /// </summary>
    private string Snapshot()
    {
        try { return JsonSerializer.Serialize(_book); }
        catch (Exception) { return "unserializable " + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture); }
    }

    /// <summary>Has the working set diverged from the last load/save?</summary>
    public bool IsDirty => !string.Equals(Snapshot(), _snapshot, StringComparison.Ordinal);

    /// <summary>
    /// Counted afresh from the book on each read.
    /// </summary>
    private int ActiveCount => _book.Cubes.Count(c => c.Active);

    // ---------------------------------------------------------------- rendering

    private void RenderAll()
    {
        // List first, then the identity row and then the editor, which also refreshes the
        // settings, palette and right-now line.
        RenderList();
        ShowIdentity();
        RenderEditor();
    }

    /// <summary>
    /// Throws away and rebuilds the whole editor column for the selected cube: L1 zone, counting
    /// switch, each L2 set with its need buttons and link to the next set, the add-set button and
    /// the L3 zone, then settings, palette marks and the right-now line. Any edit that changes
    /// layout calls it.
    /// </summary>
    private void RenderEditor()
    {
        EditorHost.Children.Clear();
        SwingCube? cube = _sel;
        // With no cube selected the settings and summary are cleared, the palette loses its "used"
        // marks and the right-now box hides.
        if (cube == null)
        {
            RenderSettings();
            UpdatePalette();
            UpdateRightNow();
            return;
        }
        // A cube always shows at least one L2 zone. This adds an empty set to the cube itself, not
        // only to the view.
        if (cube.Sets.Count == 0) cube.Sets.Add(new SwingSet());

        EditorHost.Children.Add(Level("L1 · Start", "the setup appears", null, Zone(cube, SlotTop)));
        // Worded from WindowDays alone, with a singular "day" when it is 1.
        EditorHost.Children.Add(Arrow("L1 met · L2 has " + Int(cube.WindowDays) + " day" + (cube.WindowDays == 1 ? "" : "s") +
                                      " (the build window)"));

        DockPanel counting = new() { Margin = new Thickness(2, 0, 0, 8) };
        Border countingSeg = Seg(new[]
        {
            ("Together", cube.Counting == SwingCounting.Together, true, (Action)(() =>
            {
                cube.Counting = SwingCounting.Together;
                RenderEditor();
            })),
            ("Accumulate", cube.Counting == SwingCounting.Accumulate, true, (Action)(() =>
            {
                cube.Counting = SwingCounting.Accumulate;
                RenderEditor();
            })),
        });
        DockPanel.SetDock(countingSeg, Dock.Left);
        TextBlock countingLabel = new()
        {
            Text = "L2 counting", FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Frozen("#C9D6E2"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        };
        counting.Children.Add(countingLabel);
        DockPanel.SetDock(countingLabel, Dock.Left);
        counting.Children.Add(countingSeg);
        counting.Children.Add(new TextBlock
        {
            Text = cube.Counting == SwingCounting.Together
                ? "Together: the k conditions are true on the same bar close."
                : "Accumulate: each condition counts once it has been seen since the step started.",
            FontSize = 11, Foreground = MutedBrush, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        });
        EditorHost.Children.Add(counting);

        // Link words read here only to decide which option each link shows as selected.
        List<string> links = cube.NormLinks();
        for (int g = 0; g < cube.Sets.Count; g++)
        {
            SwingSet set = cube.Sets[g];
            int idx = g;
            int count = set.Conditions.Count;
            // A set with no conditions needs 0 and is tagged as skipped. Otherwise Required is
            // clamped to 1..count, so Required 0 with three conditions shows 1 and Required 6
            // shows 3.
            int need = count == 0 ? 0 : Math.Clamp(set.Required, 1, count);
            StackPanel right = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            right.Children.Add(new TextBlock
            {
                Text = "need ", FontSize = 12, Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 4, 0),
            });
            // Buttons 1 to MaxPerSet. The highlight falls on max(1, need), and buttons above
            // max(1, count) are disabled, so an empty set still has "1" enabled and selected.
            right.Children.Add(Seg(Enumerable.Range(1, MaxPerSet).Select(k =>
                (k.ToString(CultureInfo.InvariantCulture), k == Math.Max(1, need), k <= Math.Max(1, count), (Action)(() =>
                {
                    set.Required = k;
                    RenderEditor();
                    RenderList();
                })))));
            right.Children.Add(new TextBlock
            {
                Text = " of " + count, FontSize = 12, Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
            });
            // The last remaining set cannot be removed.
            if (cube.Sets.Count > 1)
            {
                Button remove = new()
                {
                    Content = "✕ set", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2), FontSize = 11.5,
                    Foreground = Frozen("#FF8A8A"), Cursor = Cursors.Hand, ToolTip = "Remove this L2 set",
                };
                remove.SetResourceReference(StyleProperty, "GhostButton");
                remove.Click += (_, _) =>
                {
                    CloseCondPopup();
                    // Link g sits between set g and set g+1, so removing set idx drops link idx,
                    // or the last link when the last set goes. With three sets and links [or,
                    // next], removing set 2 leaves [or] and removing set 3 also leaves [or].
                    List<string> kept = cube.NormLinks();
                    if (kept.Count > 0) kept.RemoveAt(Math.Min(idx, kept.Count - 1));
                    cube.Links = kept;
                    // The link is dropped before the set is removed, and both come before the
                    // re-render.
                    cube.Sets.RemoveAt(idx);
                    SlotsChanged();
                };
                right.Children.Add(remove);
            }
            string tag = count == 0 ? "empty · skipped" : "need " + need + " of " + count + " · " + CountingNote(cube.Counting);
            EditorHost.Children.Add(Level("L2 · Set " + (g + 1), tag, right, Zone(cube, AddKey(g))));

            if (g < cube.Sets.Count - 1)
            {
                // Only the word "next" means sequential. Any other link value is shown as "or".
                bool next = g < links.Count && links[g] == "next";
                // Writes the chosen word at this link's position when it exists, stores the list
                // and redraws the editor and the list.
                void SetLink(string word)
                {
                    List<string> updated = cube.NormLinks();
                    if (idx < updated.Count) updated[idx] = word;
                    cube.Links = updated;
                    RenderEditor();
                    RenderList();
                }
                StackPanel link = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 8) };
                Border linkSeg = Seg(new[]
                {
                    ("or", !next, true, (Action)(() => SetLink("or"))),
                    ("next ↓", next, true, (Action)(() => SetLink("next"))),
                });
                linkSeg.HorizontalAlignment = HorizontalAlignment.Center;
                link.Children.Add(new TextBlock
                {
                    Text = next ? "THEN (NEXT)" : "OR", FontSize = 10.5, FontWeight = FontWeights.ExtraBold, Foreground = LinkInk,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 3),
                });
                link.Children.Add(linkSeg);
                link.Children.Add(new TextBlock
                {
                    Text = next
                        ? "Set " + (g + 2) + " is watched only after set " + (g + 1) + " is met"
                        : "Either set " + (g + 1) + " or set " + (g + 2) + " releases this step",
                    FontSize = 11, Foreground = MutedBrush, HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 3, 0, 0),
                });
                EditorHost.Children.Add(link);
            }
        }

        // Disabled once the cube has MaxSets sets. Each click appends an "or" link together with
        // the new empty set.
        Button addSet = new()
        {
            Content = "＋ add set (max " + MaxSets + ")", HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 3, 8, 3), Foreground = LinkInk, FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand,
            IsEnabled = cube.Sets.Count < MaxSets, Margin = new Thickness(0, 0, 0, 2),
        };
        addSet.SetResourceReference(StyleProperty, "GhostButton");
        addSet.Click += (_, _) =>
        {
            List<string> more = cube.NormLinks();
            more.Add("or");
            cube.Links = more;
            cube.Sets.Add(new SwingSet());
            SlotsChanged();
        };
        EditorHost.Children.Add(addSet);
        EditorHost.Children.Add(Arrow("L2 met"));
        EditorHost.Children.Add(Level("L3 · Entry", "confirm on bar close", null, Zone(cube, SlotBottom)));
        RenderSettings();
        UpdatePalette();
        UpdateRightNow();
    }

    /// <summary>
    /// Builds the four-row, two-column settings grid and the summary card for the selected cube.
    /// Number boxes validate their range and, if the value is accepted, call Refresh, which updates
    /// only the list, summary and hint so the box keeps focus. Mode switches call Rerender, because
    /// they change which fields exist.
    /// </summary>
    private void RenderSettings()
    {
        SettingsHost.Children.Clear();
        SummaryHost.Children.Clear();
        _summary = null;
        _atrHint = null;
        SwingCube? cube = _sel;
        if (cube == null) return;

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (int r = 0; r < 4; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        void Place(int row, int col, FrameworkElement el)
        {
            Grid.SetRow(el, row);
            Grid.SetColumn(el, col);
            grid.Children.Add(el);
        }
        void Refresh()
        {
            RenderList();
            UpdateSummary();
            UpdateAtrHint();
        }
        void Rerender()
        {
            RenderEditor();
            RenderList();
        }
        // Whole numbers in range only: with a 1 to 30 range, "31" or "2.5" give null and the cube
        // keeps its old value.
        static int? IntIn(string v, int min, int max) =>
            int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= min && n <= max ? n : null;
        // Uses Num, so "2×" or "1.5%" are accepted when they fall in range.
        static decimal? DecIn(string v, decimal min, decimal max) =>
            Num(v) is decimal d && d >= min && d <= max ? d : null;

        Place(0, 0, Cell("L1 → L3 window", Line(
            Field(Int(cube.WindowDays), 44, v => { if (IntIn(v, 1, 30) is int n) { cube.WindowDays = n; Refresh(); } }),
            Word("days (1–30) +"),
            Field(Int(cube.WindowHours), 36, v => { if (IntIn(v, 0, 23) is int n) { cube.WindowHours = n; Refresh(); } }),
            Word("h")),
            "Hours count for crypto only. Stocks count trading sessions. No entry by then = expired (not a result)."));

        // The combo picks between percent and ATR targets. Each mode then shows its own pair of
        // fields for target and fail.
        WrapPanel target = new() { Orientation = Orientation.Horizontal };
        target.Children.Add(Combo(new (string, Action)[]
        {
            ("ATR-based", () => { cube.TargetMode = SwingTargetMode.Atr; Rerender(); }),
            ("Fixed %", () => { cube.TargetMode = SwingTargetMode.Percent; Rerender(); }),
        }, cube.TargetMode == SwingTargetMode.Percent ? 1 : 0, 104));
        if (cube.TargetMode == SwingTargetMode.Percent)
        {
            target.Children.Add(Word("+"));
            target.Children.Add(Field(Dec(cube.TargetPct), 44, v => { if (DecIn(v, 0.1m, 100m) is decimal d) { cube.TargetPct = d; Refresh(); } }));
            target.Children.Add(Word("% / −"));
            target.Children.Add(Field(Dec(cube.FailPct), 44, v => { if (DecIn(v, 0.1m, 100m) is decimal d) { cube.FailPct = d; Refresh(); } }));
            target.Children.Add(Word("%"));
        }
        else
        {
            target.Children.Add(Field(Dec(cube.TargetAtr), 40, v => { if (DecIn(v, 0.1m, 20m) is decimal d) { cube.TargetAtr = d; Refresh(); } }));
            target.Children.Add(Word("× /"));
            target.Children.Add(Field(Dec(cube.FailAtr), 40, v => { if (DecIn(v, 0.1m, 20m) is decimal d) { cube.FailAtr = d; Refresh(); } }));
            target.Children.Add(Word("× ATR"));
        }
        StackPanel targetCell = Cell("Target / fail", target, cube.TargetMode == SwingTargetMode.Atr
            ? "ATR(14) at entry on the ATR timeframe; adapts to each symbol's volatility."
            : "From the entry price.");
        _atrHint = new TextBlock
        {
            FontSize = 11.5, Foreground = Frozen("#C9D6E2"), Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap,
        };
        // Index 2 puts the hint after the caption and the fields and before the note.
        targetCell.Children.Insert(2, _atrHint);
        Place(0, 1, targetCell);

        // Changing the ATR timeframe re-renders, and the hint then reads the cached median for the
        // new timeframe.
        Place(1, 0, Cell("ATR timeframe", Seg(new[]
        {
            ("1H", cube.AtrTf == SwingTf.H1, true, (Action)(() => { cube.AtrTf = SwingTf.H1; Rerender(); })),
            ("4H", cube.AtrTf == SwingTf.H4, true, (Action)(() => { cube.AtrTf = SwingTf.H4; Rerender(); })),
            ("1D", cube.AtrTf == SwingTf.D1, true, (Action)(() => { cube.AtrTf = SwingTf.D1; Rerender(); })),
        }), "ATR(14) used for the targets and the trail"));

        Place(1, 1, Cell("Evaluate for", Line(
            Field(Int(cube.EvalDays), 44, v => { if (IntIn(v, 1, 60) is int n) { cube.EvalDays = n; Refresh(); } }),
            Word("days after the entry")),
            "Crypto: clock time · Stocks: trading sessions. Not reached by then = EXP."));

        WrapPanel stop = new() { Orientation = Orientation.Horizontal };
        stop.Children.Add(Combo(new (string, Action)[]
        {
            ("Fixed fail level", () => { cube.Stop = SwingStopStyle.Fixed; Rerender(); }),
            ("Trailing", () => { cube.Stop = SwingStopStyle.Trailing; Rerender(); }),
        }, cube.Stop == SwingStopStyle.Trailing ? 1 : 0, 130));
        // Trail width and trigger fields appear only in trailing mode. The trigger may be 0, while
        // the width must be at least 0.1.
        if (cube.Stop == SwingStopStyle.Trailing)
        {
            WrapPanel trail = Line(
                Word("Trail"),
                Field(Dec(cube.TrailAtr), 40, v => { if (DecIn(v, 0.1m, 10m) is decimal d) { cube.TrailAtr = d; Refresh(); } }),
                Word("× ATR after +"),
                Field(Dec(cube.TrailAfterAtr), 40, v => { if (DecIn(v, 0m, 20m) is decimal d) { cube.TrailAfterAtr = d; Refresh(); } }),
                Word("ATR"));
            trail.Margin = new Thickness(-4, 6, 0, 0);
            stop.Children.Add(trail);
        }
        Place(2, 0, Cell("Stop style", stop, cube.Stop == SwingStopStyle.Trailing
            ? "Once the move reaches the trigger the fail level follows the best price and never moves back."
            : "The fail level stays where it was set at the entry."));

        (string, Action)[] applies =
        [
            ("Crypto + Stocks", () => { cube.AppliesTo = SwingApplies.Both; Rerender(); }),
            ("Crypto only", () => { cube.AppliesTo = SwingApplies.CryptoOnly; Rerender(); }),
            ("Stocks only", () => { cube.AppliesTo = SwingApplies.StocksOnly; Rerender(); }),
        ];
        // Combo index for the current applies-to value. Any value other than the two single-market
        // ones maps to "Crypto + Stocks".
        int appliesIndex = cube.AppliesTo switch
        {
            SwingApplies.CryptoOnly => 1,
            SwingApplies.StocksOnly => 2,
            _ => 0,
        };
        Place(2, 1, Cell("Applies to", Combo(applies, appliesIndex, 150), "Board stocks and coins it watches"));

        WrapPanel after = new() { Orientation = Orientation.Horizontal };
        after.Children.Add(Combo(new (string, Action)[]
        {
            ("Cool-down", () => { cube.Rearm = false; Rerender(); }),
            ("Watch again", () => { cube.Rearm = true; Rerender(); }),
        }, cube.Rearm ? 1 : 0, 120));
        // The cool-down length field appears only when the cube does not re-arm.
        if (!cube.Rearm)
        {
            after.Children.Add(Field(Int(cube.CooldownDays), 40, v => { if (IntIn(v, 0, 60) is int n) { cube.CooldownDays = n; Refresh(); } }));
            after.Children.Add(Word("days"));
        }
        Place(3, 0, Cell("After a result", after, cube.Rearm
            ? "The symbol can start again on the next L1."
            : "That symbol isn't watched by this cube for the cool-down (also after an expiry)."));

        StackPanel settings = new();
        settings.Children.Add(new TextBlock
        {
            Text = "SWING SETTINGS", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = MutedBrush,
            Margin = new Thickness(0, 0, 0, 8),
        });
        settings.Children.Add(grid);
        SettingsHost.Children.Add(InfoCard(settings));
        _summary = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Frozen("#C9D6E2") };
        SummaryHost.Children.Add(InfoCard(_summary));
        UpdateSummary();
        UpdateAtrHint();
    }

    /// <summary>
    /// Shows the ATR target and fail as rough price percentages in ATR mode. The multipliers are
    /// scaled by the median ATR percentage of the symbols the cube applies to. For example
    /// TargetAtr 2 and FailAtr 1 with a median of 1.8 read "≈ +3.6% / −1.8%".
    /// </summary>
    private void UpdateAtrHint()
    {
        TextBlock? hint = _atrHint;
        SwingCube? cube = _sel;
        if (hint == null || cube == null) return;
        if (cube.TargetMode != SwingTargetMode.Atr)
        {
            hint.Visibility = Visibility.Collapsed;
            return;
        }
        // Hidden in percent mode and when no median is available or it is not positive.
        if (MedianAtrPct(cube, out int symbols) is not decimal pct || pct <= 0)
        {
            hint.Visibility = Visibility.Collapsed;
            return;
        }
        hint.Visibility = Visibility.Visible;
        decimal up = cube.TargetAtr * pct;
        decimal down = cube.FailAtr * pct;
        hint.Text = "≈ +" + up.ToString("0.0", CultureInfo.InvariantCulture) + "% / −" +
                    down.ToString("0.0", CultureInfo.InvariantCulture) + "%" +
                    (cube.Direction == SwingDirection.Down ? " (short side)" : "");
        hint.ToolTip = "Median ATR(14) on " + SwingTfs.Label(cube.AtrTf) + " is " + pct.ToString("0.00", CultureInfo.InvariantCulture) +
                       "% of price across " + symbols + " symbol" + (symbols == 1 ? "" : "s") + " this cube applies to.";
    }

    /// <summary>
    /// Median of the last ATR(14) as a percentage of the last close, over the series that match the
    /// cube's applies-to on its ATR timeframe. The result and the symbol count are cached under the
    /// timeframe and applies-to pair.
    /// </summary>
    private decimal? MedianAtrPct(SwingCube cube, out int symbols)
    {
        symbols = 0;
        string key = cube.AtrTf + "|" + cube.AppliesTo;
        if (_atrCache.TryGetValue(key + "|n", out decimal? counted) && _atrCache.TryGetValue(key, out decimal? cached))
        {
            symbols = (int)counted.GetValueOrDefault();
            return cached;
        }
        List<decimal> pcts = [];
        try
        {
            foreach (SwingSeries s in _series?.Invoke() ?? Array.Empty<SwingSeries>())
            {
                // Skips null entries and symbols whose market the cube does not watch.
                if (s == null || !cube.AppliesToSymbol(s.IsCrypto)) continue;
                IReadOnlyList<OhlcBar> bars = s.Bars(cube.AtrTf);
                // Needs at least 16 bars before ATR(14) is computed. Series with fewer are
                // skipped.
                if (bars.Count < 16) continue;
                decimal?[] atr = SwingMath.Atr(bars, 14);
                // Only the newest ATR value is used. Series whose last entry is null are skipped.
                if (atr.Length == 0 || atr[atr.Length - 1] is not decimal last) continue;
                decimal close = bars[bars.Count - 1].Close;
                // ATR 2.5 on a close of 100 contributes 2.5. Non-positive closes or ATRs are left
                // out.
                if (close > 0 && last > 0) pcts.Add(last / close * 100);
            }
        }
        catch (Exception)
        {
            // Any failure while reading series discards every value collected so far, so the hint
            // hides instead of showing a partial median.
            pcts.Clear();
        }
        decimal? median = null;
        if (pcts.Count > 0)
        {
            pcts.Sort();
            int mid = pcts.Count / 2;
            // Odd counts take the middle value ([1, 2, 4] gives 2). Even counts average the two
            // middle values ([1, 2, 4, 9] gives 3).
            median = pcts.Count % 2 == 1 ? pcts[mid] : (pcts[mid - 1] + pcts[mid]) / 2;
        }
        symbols = pcts.Count;
        _atrCache[key] = median;
        _atrCache[key + "|n"] = pcts.Count;
        return median;
    }

    /// <summary>
    /// Text for a condition. An empty slot reads "(empty)", and if Describe throws, the catalog
    /// label is used instead.
    /// </summary>
    private static string Desc(SwingCondition? c)
    {
        if (c == null) return "(empty)";
        try { return SwingCatalog.Describe(c); }
        catch (Exception) { return SwingCatalog.Label(c.Id); }
    }

    /// <summary>
    /// Writes the "Reads as: …" sentence from L1, the L2 steps, L3, window, target, stop, scoring
    /// days, markets and after-result rule.
    /// </summary>
    private void UpdateSummary()
    {
        SwingCube? cube = _sel;
        if (cube == null || _summary == null) return;
        string arrow = cube.Direction == SwingDirection.Down ? "↓" : "↑";
        List<string> steps = [];
        try
        {
            // Steps returns groups of set indices. Sets in one group are joined with "or" and
            // groups with "→ next", so links [next, or] over three sets could read "step 1: set 1
            // → next step 2: set 2 or set 3".
            List<List<int>> order = cube.Steps();
            for (int i = 0; i < order.Count; i++)
            {
                List<string> sets = [];
                foreach (int s in order[i])
                {
                    // Indices outside the current set list are skipped rather than throwing.
                    if (s < 0 || s >= cube.Sets.Count) continue;
                    SwingSet set = cube.Sets[s];
                    sets.Add("set " + (s + 1) + " (" + set.EffectiveRequired + " of " + set.Conditions.Count + ": " +
                             string.Join(", ", set.Conditions.Select(Desc)) + ")");
                }
                steps.Add("step " + (i + 1) + ": " + string.Join(" or ", sets));
            }
        }
        catch (Exception)
        {
            // If building the steps fails, the sentence falls back to "no L2".
            steps.Clear();
        }
        string target = cube.TargetMode == SwingTargetMode.Atr
            ? Dec(cube.TargetAtr) + "× ATR / fail " + Dec(cube.FailAtr) + "× ATR (" + SwingTfs.Label(cube.AtrTf) + ")"
            : Dec(cube.TargetPct) + "% / fail " + Dec(cube.FailPct) + "%";
        string trail = cube.Stop == SwingStopStyle.Trailing
            ? ", trailing " + Dec(cube.TrailAtr) + "× ATR after +" + Dec(cube.TrailAfterAtr) + " ATR"
            : "";
        string watches = cube.AppliesTo switch
        {
            SwingApplies.CryptoOnly => "coins only",
            SwingApplies.StocksOnly => "stocks only",
            _ => "coins and stocks",
        };
        // The hours part appears only when WindowHours is above 0, labelled as applying to crypto.
        string window = Int(cube.WindowDays) + " day" + (cube.WindowDays == 1 ? "" : "s") +
                        (cube.WindowHours > 0 ? " " + Int(cube.WindowHours) + "h (crypto)" : "");
        _summary.Text = "Reads as: " + Desc(cube.Top) + " starts it, then " +
                        (steps.Count > 0 ? string.Join(" → next ", steps) : "no L2") + ", then " + Desc(cube.Bottom) +
                        " enters — all within " + window + " of L1. After the entry: " + arrow + " target " + target + trail +
                        ", scored for " + Int(cube.EvalDays) + " day" + (cube.EvalDays == 1 ? "" : "s") +
                        " → HIT / MISS / EXP. Watches " + watches + "; " +
                        (cube.Rearm ? "watches again right after a result." : "cool-down " + Int(cube.CooldownDays) + " days after a result.");
    }

    /// <summary>
    /// Refreshes the right-now line every ten seconds only while the control is visible. Hiding the
    /// control stops the timer and closes every popup, and unloading stops the timer.
    /// </summary>
    private void HookRightNowTimer()
    {
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(10) };
        timer.Tick += (_, _) => UpdateRightNow();
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                UpdateRightNow();
                timer.Start();
                return;
            }
            timer.Stop();
            GlyphPopup.IsOpen = false;
            ColorPopup.IsOpen = false;
            CloseCondPopup();
        };
        Unloaded += (_, _) => timer.Stop();
    }

    /// <summary>
    /// Renders the progress text for the selected cube into RightNowBox, hiding the box when there
    /// is no cube, no progress source, or the source throws.
    /// </summary>
    private void UpdateRightNow()
    {
        SwingCube? cube = _sel;
        if (_progress == null || cube == null)
        {
            RightNowBox.Visibility = Visibility.Collapsed;
            return;
        }
        string text;
        try
        {
            text = _progress(cube) ?? "";
        }
        catch (Exception)
        {
            RightNowBox.Visibility = Visibility.Collapsed;
            return;
        }
        // Removes a leading "Right now:" from the text, because the box draws its own "RIGHT NOW"
        // label.
        if (text.StartsWith("Right now:", StringComparison.OrdinalIgnoreCase)) text = text.Substring("Right now:".Length).Trim();
        RightNowBox.Visibility = Visibility.Visible;
        TextBlock box = RightNowText;
        box.Inlines.Clear();
        box.Inlines.Add(new Run("RIGHT NOW") { FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = ChipMuted });
        box.Inlines.Add(new Run("  ·  ") { Foreground = ChipMuted });
        // A cube missing L1 or L3 gets a prompt instead of progress text.
        if (!cube.IsReady)
        {
            box.Inlines.Add(new Run("Add L1 and L3 to see where the board stands") { Foreground = ChipMuted });
            return;
        }
        if (text.Length == 0) text = "nothing building yet";
        int at = 0;
        // Same split as in RunCheck: level words turn bold teal and the rest stays light.
        foreach (Match m in LevelWords.Matches(text))
        {
            if (m.Index > at) box.Inlines.Add(new Run(text.Substring(at, m.Index - at)) { Foreground = ChipInk2 });
            box.Inlines.Add(new Run(m.Value) { FontWeight = FontWeights.Bold, Foreground = ChipTeal });
            at = m.Index + m.Length;
        }
        if (at < text.Length) box.Inlines.Add(new Run(text.Substring(at)) { Foreground = ChipInk2 });
        // An inactive cube gets one note and returns, so the dirty note below is never added as
        // well.
        if (!cube.Active)
        {
            box.Inlines.Add(new Run("  (inactive: turn on Active and Apply to watch it)") { Foreground = ChipMuted });
            return;
        }
        // Added whenever the working book differs from the last snapshot.
        if (IsDirty) box.Inlines.Add(new Run("  (from the saved cube; Apply to use your edits)") { Foreground = ChipMuted });
    }

    // ---------------------------------------------------------------- icon + colour

    private void BuildIdentityPickers()
    {
        // Glyph choices start with the default "🗓", followed by the setup glyphs from
        // ManageSetupsOverlay with duplicates skipped. The icon label shows the resulting count.
        Style? pick = TryFindResource("PickButton") as Style;
        List<string> glyphs = ["🗓"];
        foreach (string g in ManageSetupsOverlay.SetupGlyphs)
            if (!glyphs.Contains(g)) glyphs.Add(g);
        foreach (string glyph in glyphs)
        {
            Button button = new()
            {
                Content = glyph, Width = 34, Height = 34, Margin = new Thickness(1), FontSize = 16, Style = pick,
            };
            button.Click += (_, _) => SelectGlyph(glyph);
            _glyphButtons[glyph] = button;
            GlyphGrid.Children.Add(button);
        }
        IconLabel.Text = "Icon (" + glyphs.Count + ")";
        // One swatch per watchlist colour. A hex that fails to parse paints with the fallback
        // colour.
        foreach (string hex in WatchlistItemOverlay.Colors)
        {
            Button button = new()
            {
                Width = 26, Height = 26, Margin = new Thickness(2), Background = HexOr(hex, "#7B6CF6"), Style = pick, ToolTip = hex,
            };
            button.Click += (_, _) =>
            {
                SelectColor(hex);
                ColorPopup.IsOpen = false;
            };
            _colorButtons[hex] = button;
            ColorRow.Children.Add(button);
        }
    }

    /// <summary>
    /// Shows the cube's glyph in the preview (blank means "🗓"), highlights the matching picker
    /// button and gives every glyph button an ink readable over the picker background in the cube's
    /// tint.
    /// </summary>
    private void ShowGlyph()
    {
        SwingCube? cube = _sel;
        if (cube == null) return;
        string glyph = string.IsNullOrWhiteSpace(cube.Glyph) ? "🗓" : cube.Glyph;
        PreviewLabel.Text = glyph;
        Brush tint = HexOr(cube.Color, "#7B6CF6");
        foreach ((string key, Button button) in _glyphButtons)
        {
            bool on = key == glyph;
            button.Background = on ? ZoneChipBg : Brushes.Transparent;
            button.BorderBrush = on ? ZoneChipLine : Brushes.Transparent;
            button.Foreground = PillContrast.Readable(tint, PillContrast.PickerBack);
        }
    }

    /// <summary>
    /// Applies the cube's colour to the preview, both swatches and the glyph buttons, and outlines
    /// the matching palette swatch. When the change came from the hex box, its text is left as
    /// typed so the caret and the partial input are not disturbed.
    /// </summary>
    private void ShowColor(bool fromHexBox)
    {
        SwingCube? cube = _sel;
        if (cube == null) return;
        Brush tint = HexOr(cube.Color, "#7B6CF6");
        PreviewLabel.Foreground = PillContrast.Readable(tint, PillContrast.PickerBack);
        ColorSwatchButton.Background = tint;
        HexSwatch.Background = tint;
        foreach (Button button in _glyphButtons.Values)
            button.Foreground = PillContrast.Readable(tint, PillContrast.PickerBack);
        foreach ((string key, Button button) in _colorButtons)
            button.BorderBrush = string.Equals(key, cube.Color, StringComparison.OrdinalIgnoreCase) ? ChipTeal : Brushes.Transparent;
        if (fromHexBox) return;
        // Rewriting HexBox raises HexBox_TextChanged, and _syncing keeps that from feeding the
        // value back into SelectColor.
        bool prev = _syncing;
        _syncing = true;
        try
        {
            HexBox.Text = cube.Color ?? "";
            HexError.Visibility = Visibility.Collapsed;
            HexBox.ClearValue(Control.BorderBrushProperty);
        }
        finally { _syncing = prev; }
    }

    /// <summary>
    /// Closes the glyph popup first. The cube list is redrawn because its rows show the glyph.
    /// </summary>
    private void SelectGlyph(string glyph)
    {
        GlyphPopup.IsOpen = false;
        if (_sel == null) return;
        _sel.Glyph = glyph;
        ShowGlyph();
        RenderList();
    }

    /// <summary>
    /// The list is redrawn because each row paints its glyph in the cube's colour.
    /// </summary>
    private void SelectColor(string hex, bool fromHexBox = false)
    {
        if (_sel == null) return;
        _sel.Color = hex;
        ShowColor(fromHexBox);
        RenderList();
    }

    /// <summary>
    /// Only one popup may be open, so the colour and condition popups are closed first.
    /// </summary>
    private void GlyphButton_Click(object sender, RoutedEventArgs e)
    {
        ColorPopup.IsOpen = false;
        CloseCondPopup();
        GlyphPopup.IsOpen = true;
    }

    private void ColorSwatchButton_Click(object sender, RoutedEventArgs e)
    {
        GlyphPopup.IsOpen = false;
        CloseCondPopup();
        ColorPopup.IsOpen = true;
    }

    /// <summary>
    /// While a popup is open its placement target stops taking clicks, so a click on the opener
    /// goes to closing the popup instead of opening it again at once.
    /// </summary>
    private void Popup_Opened(object? sender, EventArgs e)
    {
        if (sender is Popup { PlacementTarget: UIElement target }) target.IsHitTestVisible = false;
    }

    /// <summary>
    /// Makes the placement target clickable again after the popup closes.
    /// </summary>
    private void Popup_Closed(object? sender, EventArgs e)
    {
        if (sender is Popup { PlacementTarget: UIElement target }) target.IsHitTestVisible = true;
    }

    /// <summary>
    /// Live hex entry. Text that CardPalette.NormalizeHex rejects is treated as unfinished while
    /// fewer than six characters remain after "#", with no error shown. Longer invalid text shows
    /// the error and a red border. Accepted text is applied with fromHexBox set, so the box keeps
    /// what the user typed.
    /// </summary>
    private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing || _sel == null) return;
        string? hex = CardPalette.NormalizeHex(HexBox.Text);
        bool typing = HexBox.Text.Trim().TrimStart('#').Length < 6;
        if (hex == null)
        {
            HexError.Visibility = typing ? Visibility.Collapsed : Visibility.Visible;
            if (!typing) HexBox.BorderBrush = DangerBrush;
            return;
        }
        HexError.Visibility = Visibility.Collapsed;
        HexBox.ClearValue(Control.BorderBrushProperty);
        SelectColor(hex, true);
    }

    /// <summary>
    /// Leaving the box with invalid text puts the cube's current colour back into it.
    /// </summary>
    private void HexBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (_sel != null && CardPalette.NormalizeHex(HexBox.Text) == null) ShowColor(false);
    }

    /// <summary>
    /// Handled so the click does not also reach whatever lies under the swatch.
    /// </summary>
    private void HexSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        OpenColorPicker();
    }

    private void PickColor_Click(object sender, RoutedEventArgs e) => OpenColorPicker();

    /// <summary>
    /// Opens the Windows Forms colour dialog seeded with the cube's colour and the shared custom
    /// colours, owned by this control's window when there is one. OK stores the pick as uppercase
    /// "#RRGGBB".
    /// </summary>
    private void OpenColorPicker()
    {
        ColorPopup.IsOpen = false;
        if (_sel == null) return;
        // HexOr always builds a SolidColorBrush, so the cast holds.
        Color current = ((SolidColorBrush)HexOr(_sel.Color, "#7B6CF6")).Color;
        using System.Windows.Forms.ColorDialog dialog = new()
        {
            FullOpen = true,
            AnyColor = true,
            Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B),
            CustomColors = _customColors,
        };
        Window? owner = Window.GetWindow(this);
        System.Windows.Forms.DialogResult result = owner == null
            ? dialog.ShowDialog()
            : dialog.ShowDialog(new Win32Owner(new WindowInteropHelper(owner).Handle));
        // Kept even when the dialog is cancelled, so custom colours defined in it are remembered.
        _customColors = dialog.CustomColors;
        if (result != System.Windows.Forms.DialogResult.OK) return;
        System.Drawing.Color picked = dialog.Color;
        SelectColor("#" + picked.R.ToString("X2") + picked.G.ToString("X2") + picked.B.ToString("X2"));
    }

    // ---------------------------------------------------------------- slots

    private static string SetKey(int set, int index) =>
        "S" + set.ToString(CultureInfo.InvariantCulture) + ":" + index.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Key of a set's drop zone, for example "S1:+" for the second set. ParseKey turns the "+" into
    /// index −1.
    /// </summary>
    private static string AddKey(int set) => "S" + set.ToString(CultureInfo.InvariantCulture) + ":+";

    /// <summary>
    /// Splits a set key into set and index. "S0:3" gives (0, 3) and "S1:+" gives (1, −1). "TOP",
    /// "BOTTOM", "S:1" and negative indices give null. A negative set number still parses, so
    /// callers check the range themselves.
    /// </summary>
    private static (int Set, int Index)? ParseKey(string? key)
    {
        if (key == null || key.Length < 4 || key[0] != 'S') return null;
        int colon = key.IndexOf(':');
        if (colon < 2 || !int.TryParse(key.Substring(1, colon - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int set))
            return null;
        string rest = key.Substring(colon + 1);
        if (rest == "+") return (set, -1);
        if (!int.TryParse(rest, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index) || index < 0) return null;
        return (set, index);
    }

    /// <summary>
    /// Condition stored at a slot key, or null when the key is unknown, out of range, or the slot
    /// is empty.
    /// </summary>
    private static SwingCondition? GetCond(SwingCube cube, string key)
    {
        if (key == SlotTop) return cube.Top;
        if (key == SlotBottom) return cube.Bottom;
        if (ParseKey(key) is not (int set, int index)) return null;
        if (set < 0 || set >= cube.Sets.Count || index < 0 || index >= cube.Sets[set].Conditions.Count) return null;
        return cube.Sets[set].Conditions[index];
    }

    /// <summary>
    /// Writes a condition into a slot. Null removes it, which shifts later conditions of the same
    /// set down by one. An existing index is replaced. An index past the end, including the −1 of a
    /// "+" key, appends only while the set has fewer than MaxPerSet conditions, and otherwise the
    /// write is dropped silently.
    /// </summary>
    private static void PutCond(SwingCube cube, string key, SwingCondition? cond)
    {
        if (key == SlotTop) { cube.Top = cond; return; }
        if (key == SlotBottom) { cube.Bottom = cond; return; }
        if (ParseKey(key) is not (int set, int index)) return;
        if (set < 0 || set >= cube.Sets.Count) return;
        List<SwingCondition> list = cube.Sets[set].Conditions;
        if (cond == null)
        {
            if (index >= 0 && index < list.Count) list.RemoveAt(index);
            return;
        }
        if (index >= 0 && index < list.Count)
        {
            list[index] = cond;
            return;
        }
        if (list.Count < MaxPerSet) list.Add(cond);
    }

    /// <summary>
    /// Short name used in the palette's "used at" notes: "S1:0" becomes "L2·2". Unparseable keys
    /// are returned as they are.
    /// </summary>
    private static string SlotName(string key)
    {
        if (key == SlotTop) return "L1";
        if (key == SlotBottom) return "L3";
        if (ParseKey(key) is not (int set, _)) return key;
        return "L2·" + (set + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every placed condition with its slot key, in reading order: L1, each set in order, then L3.
    /// </summary>
    private static List<(string Key, SwingCondition Cond)> Placed(SwingCube cube)
    {
        List<(string Key, SwingCondition Cond)> placed = [];
        if (cube.Top != null) placed.Add((SlotTop, cube.Top));
        for (int s = 0; s < cube.Sets.Count; s++)
        {
            List<SwingCondition> list = cube.Sets[s].Conditions;
            for (int i = 0; i < list.Count; i++) placed.Add((SetKey(s, i), list[i]));
        }
        if (cube.Bottom != null) placed.Add((SlotBottom, cube.Bottom));
        return placed;
    }

    /// <summary>
    /// The usual refresh after any slot change: editor first, then the list.
    /// </summary>
    private void SlotsChanged()
    {
        RenderEditor();
        RenderList();
    }

    /// <summary>
    /// Does nothing for an empty slot. The popup is closed because it may be editing the chip that
    /// is about to go.
    /// </summary>
    private void ClearSlot(string key)
    {
        if (_sel == null || GetCond(_sel, key) == null) return;
        CloseCondPopup();
        PutCond(_sel, key, null);
        SlotsChanged();
    }

    /// <summary>
    /// Places a new catalog condition in the first free spot, in this order: L1, the first empty
    /// set, L3, then the first set still under MaxPerSet. When every spot is full it only shows a
    /// hint. Double-click, Enter and Space on palette chips all come here.
    /// </summary>
    private void FillNextEmpty(string id)
    {
        SwingCube? cube = _sel;
        if (cube == null || !SwingCatalog.Known(id)) return;
        SwingCondition cond = SwingCatalog.Create(id);
        string where;
        if (cube.Top == null)
        {
            cube.Top = cond;
            where = "L1";
        }
        else
        {
            int empty = cube.Sets.FindIndex(s => s.Conditions.Count == 0);
            if (empty >= 0)
            {
                cube.Sets[empty].Conditions.Add(cond);
                where = "L2 set " + (empty + 1);
            }
            else if (cube.Bottom == null)
            {
                cube.Bottom = cond;
                where = "L3";
            }
            else
            {
                int room = cube.Sets.FindIndex(s => s.Conditions.Count < MaxPerSet);
                if (room < 0)
                {
                    Status("Every slot is filled. Drag a condition onto a placed chip to replace it, or add a set.");
                    return;
                }
                cube.Sets[room].Conditions.Add(cond);
                where = "L2 set " + (room + 1);
            }
        }
        Status(SwingCatalog.Label(id) + " → " + where + ". Click the chip to change its settings.");
        CloseCondPopup();
        SlotsChanged();
    }

    /// <summary>
    /// Applies a drop on a slot or zone key. Palette drags create a new condition: onto a set zone
    /// it is appended if there is room, and onto L1, L3 or a placed set chip it replaces what is
    /// there. Slot drags move an existing condition: onto a set zone it goes to the end of that set
    /// (within the same set this reorders), and onto a specific slot the two conditions swap.
    /// </summary>
    private void DropOn(SwingCube cube, string target, DragInfo drag)
    {
        (int Set, int Index)? parsed = ParseKey(target);
        // Only a set zone key ("S{n}:+") has index −1. Chip keys and TOP/BOTTOM are slot targets.
        bool toSet = parsed.HasValue && parsed.Value.Index < 0;
        if (drag.From == "pal")
        {
            if (!SwingCatalog.Known(drag.Id)) return;
            SwingCondition cond = SwingCatalog.Create(drag.Id);
            if (toSet)
            {
                int s = parsed!.Value.Set;
                if (s < 0 || s >= cube.Sets.Count) return;
                if (cube.Sets[s].Conditions.Count >= MaxPerSet)
                {
                    Status("Set " + (s + 1) + " already has " + MaxPerSet + " conditions. Drop onto one to replace it.");
                    return;
                }
                cube.Sets[s].Conditions.Add(cond);
            }
            else
            {
                PutCond(cube, target, cond);
            }
        }
        else
        {
            string? from = drag.Key;
            if (from == null || from == target) return;
            SwingCondition? moved = GetCond(cube, from);
            if (moved == null) return;
            if (toSet)
            {
                int s = parsed!.Value.Set;
                if (s < 0 || s >= cube.Sets.Count) return;
                List<SwingCondition> list = cube.Sets[s].Conditions;
                (int Set, int Index)? source = ParseKey(from);
                // Moving within the same set takes the chip out and appends it, so it becomes the
                // last condition of that set.
                if (source.HasValue && source.Value.Set == s && source.Value.Index >= 0)
                {
                    list.RemoveAt(source.Value.Index);
                    list.Add(moved);
                }
                else
                {
                    // A full set refuses chips from other slots. The zone's hover logic already
                    // shows these as not droppable.
                    if (list.Count >= MaxPerSet)
                    {
                        Status("Set " + (s + 1) + " already has " + MaxPerSet + " conditions. Drop onto one to swap.");
                        return;
                    }
                    PutCond(cube, from, null);
                    list.Add(moved);
                }
            }
            else
            {
                // Swap: the target's old condition goes back to the source slot. When the target
                // was empty, replaced is null and the source slot is cleared, so dragging onto an
                // empty L3 moves the chip rather than copying it.
                SwingCondition? replaced = GetCond(cube, target);
                PutCond(cube, target, moved);
                PutCond(cube, from, replaced);
            }
        }
        CloseCondPopup();
        // Deferred because the drop is still being handled by a chip or zone that the re-render
        // replaces.
        Dispatcher.BeginInvoke(new Action(SlotsChanged));
    }

    /// <summary>
    /// Drop zone for TOP, BOTTOM or a set's "+" key. A set zone lists its chips and a placeholder
    /// while there is room. TOP and BOTTOM show their single chip or a placeholder. Hover feedback
    /// is painted on a dashed outline behind the chips.
    /// </summary>
    private FrameworkElement Zone(SwingCube cube, string key)
    {
        (int Set, int Index)? parsed = ParseKey(key);
        // Zone is only called with TOP, BOTTOM or an AddKey, so any key that parses here belongs
        // to a set zone.
        bool isSet = parsed.HasValue;
        int setIdx = isSet ? parsed!.Value.Set : -1;
        Rectangle outline = new() { RadiusX = 9, RadiusY = 9, StrokeThickness = 1.2 };
        WrapPanel chips = new() { Margin = new Thickness(6, 6, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        bool filled = false;
        bool room = true;
        if (isSet && setIdx >= 0 && setIdx < cube.Sets.Count)
        {
            List<SwingCondition> list = cube.Sets[setIdx].Conditions;
            for (int i = 0; i < list.Count; i++) chips.Children.Add(MakePlacedChip(cube, list[i], SetKey(setIdx, i)));
            filled = list.Count > 0;
            room = list.Count < MaxPerSet;
            if (room)
                chips.Children.Add(new TextBlock
                {
                    Text = list.Count == 0 ? "drop up to " + MaxPerSet + " conditions" : "＋ drop another (" + list.Count + "/" + MaxPerSet + ")",
                    FontSize = 11.5, Foreground = PlaceholderInk, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 4, 4, 10),
                });
        }
        else
        {
            SwingCondition? cond = GetCond(cube, key);
            if (cond != null)
            {
                chips.Children.Add(MakePlacedChip(cube, cond, key));
                filled = true;
            }
            else
            {
                chips.Children.Add(new TextBlock
                {
                    Text = "drop a condition", FontSize = 11.5, Foreground = PlaceholderInk, Margin = new Thickness(4, 4, 4, 10),
                });
            }
        }
        Grid zone = new()
        {
            MinHeight = 42, AllowDrop = true, Background = Brushes.Transparent,
            ToolTip = isSet ? "Drop conditions here (up to " + MaxPerSet + ")" : "Drop a condition here",
        };
        zone.Children.Add(outline);
        zone.Children.Add(chips);

        void Paint(bool over)
        {
            // Violet while a valid drag hovers, otherwise a brighter dash when the zone holds
            // something.
            outline.Stroke = over ? ChipViolet : filled ? ZoneChipLine : ZoneLine;
            outline.StrokeDashArray = new DoubleCollection { 4, 3 };
            outline.Fill = over ? ZoneChipBg : Brushes.Transparent;
        }
        // Decides whether the hovered drag may drop. It refuses a missing payload, a drag from a
        // different selected cube, and a slot chip over its own slot. A full set accepts only
        // chips from the same set, which is a reorder. Slot drags show Move and palette drags show
        // Copy.
        void Hover(DragEventArgs e)
        {
            DragInfo? drag = ReadDrag(e);
            bool ok = drag != null && _sel == cube && !(drag.From == "slot" && drag.Key == key);
            if (ok && isSet && !room)
            {
                (int Set, int Index)? source = ParseKey(drag!.Key);
                ok = drag.From == "slot" && source.HasValue && source.Value.Set == setIdx;
            }
            e.Effects = !ok ? DragDropEffects.None : drag!.From == "slot" ? DragDropEffects.Move : DragDropEffects.Copy;
            Paint(ok);
            e.Handled = true;
        }

        Paint(false);
        zone.DragEnter += (_, e) => Hover(e);
        zone.DragOver += (_, e) => Hover(e);
        zone.DragLeave += (_, _) => Paint(false);
        zone.Drop += (_, e) =>
        {
            Paint(false);
            DragInfo? drag = ReadDrag(e);
            // The zone captured its cube when built. A drop is ignored if the selection has since
            // changed to another cube.
            if (drag != null && _sel == cube) DropOn(cube, key, drag);
            e.Handled = true;
        };
        return zone;
    }

    // ---------------------------------------------------------------- palette + chips

    private static string KindNote(SwingIndicator ind)
    {
        // An indicator marked crypto-only is labelled "₿ only" even if it is also marked
        // stocks-only.
        if (ind.CryptoOnly) return "₿ only";
        return ind.StocksOnly ? "stocks only" : "";
    }

    /// <summary>
    /// Multi-line tooltip: label, help, group with default timeframe and market limit, then how to
    /// use the chip.
    /// </summary>
    private static string PaletteTip(SwingIndicator ind)
    {
        string kind = KindNote(ind);
        return ind.Label + "\n" + ind.Help + "\n" + ind.Group + " · default " + SwingTfs.Label(ind.DefaultTf) +
               (kind.Length > 0 ? " · " + kind : "") +
               "\nDrag it onto L1, a set or L3, or double-click / Enter to fill the next empty slot";
    }

    private static Border Badge(string text) => new()
    {
        Background = BadgeBack, CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 1),
        Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 9.5, FontWeight = FontWeights.ExtraBold, Foreground = BadgeInk },
    };

    /// <summary>
    /// Palette chip. Docking order gives the glyph on the left, the "used at" note at the far
    /// right, the market badge just left of it, and the label filling the rest with ellipsis
    /// trimming. A press arms a possible drag, a double-click fills the next empty slot, and Enter
    /// or Space does the same from the keyboard.
    /// </summary>
    private Border MakePaletteChip(SwingIndicator ind, TextBlock usedNote)
    {
        DockPanel row = new() { LastChildFill = true };
        if (!string.IsNullOrEmpty(ind.Glyph))
        {
            TextBlock glyph = new()
            {
                Text = ind.Glyph, FontSize = 11, MinWidth = 16, TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = ChipInk2,
            };
            DockPanel.SetDock(glyph, Dock.Left);
            row.Children.Add(glyph);
        }
        DockPanel.SetDock(usedNote, Dock.Right);
        row.Children.Add(usedNote);
        string kind = KindNote(ind);
        if (kind.Length > 0)
        {
            Border badge = Badge(kind);
            DockPanel.SetDock(badge, Dock.Right);
            row.Children.Add(badge);
        }
        row.Children.Add(new TextBlock
        {
            Text = ind.Label, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = ChipInk,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Border chip = new()
        {
            Child = row, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 6, 5), Background = PalChipBg, BorderBrush = PalChipLine, Focusable = true,
            Cursor = Cursors.Hand, Tag = ind.Id, ToolTip = PaletteTip(ind),
        };
        // The long tooltip stays up for 20 seconds instead of the shorter system default.
        ToolTipService.SetShowDuration(chip, 20000);
        string id = ind.Id;
        chip.MouseLeftButtonDown += (_, e) =>
        {
            chip.Focus();
            // A double-click clears the armed drag so the following movement does not also start a
            // drag.
            if (e.ClickCount >= 2)
            {
                _dragId = null;
                FillNextEmpty(id);
                e.Handled = true;
                return;
            }
            _dragStart = e.GetPosition(this);
            _dragId = id;
            _dragKey = null;
        };
        chip.MouseMove += (_, e) => ChipMouseMove(chip, e);
        chip.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Space)
            {
                FillNextEmpty(id);
                e.Handled = true;
            }
        };
        chip.MouseEnter += (_, _) =>
        {
            // The hover outline appears only when a cube is selected, because drops need one.
            if (_sel != null) chip.BorderBrush = ChipViolet;
        };
        chip.MouseLeave += (_, _) => chip.BorderBrush = PalChipLine;
        return chip;
    }

    /// <summary>
    /// Writes a chip's text as separate runs when Describe's text starts with the catalog label:
    /// the label, then a badge with the timeframe label if the text continues with it, then the
    /// rest in amber. Text that does not start with the label is shown as one plain run.
    /// </summary>
    private static void FillChipText(TextBlock text, SwingCondition cond)
    {
        text.Inlines.Clear();
        string label = SwingCatalog.Label(cond.Id);
        string desc = Desc(cond);
        if (label.Length > 0 && desc.StartsWith(label, StringComparison.Ordinal))
        {
            text.Inlines.Add(new Run(label) { Foreground = ChipInk });
            string rest = desc.Substring(label.Length).Trim();
            string tf = SwingTfs.Label(cond.Tf);
            if (tf.Length > 0 && (rest == tf || rest.StartsWith(tf + " ", StringComparison.Ordinal)))
            {
                text.Inlines.Add(new Run(" "));
                text.Inlines.Add(new Run(" " + tf + " ")
                {
                    Background = BadgeBack, Foreground = BadgeInk, FontSize = 9.5, FontWeight = FontWeights.ExtraBold,
                });
                rest = rest.Substring(tf.Length).Trim();
            }
            if (rest.Length > 0)
                text.Inlines.Add(new Run("  " + rest) { Foreground = ChipAmber, FontWeight = FontWeights.SemiBold });
        }
        else
        {
            text.Inlines.Add(new Run(desc) { Foreground = ChipInk });
        }
    }

    /// <summary>
    /// Placed chip in a slot. Clicking it without dragging opens the settings popup, dragging moves
    /// or swaps it, and ✕, Back or Delete clear the slot. Only chips inside L2 sets take drops
    /// themselves. L1 and L3 chips let drops fall through to their zone, which has the same key.
    /// </summary>
    private Border MakePlacedChip(SwingCube cube, SwingCondition cond, string key)
    {
        DockPanel row = new() { LastChildFill = true };
        TextBlock remove = new()
        {
            Text = "✕", FontSize = 11, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Foreground = ChipMuted, Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = "Remove this condition",
        };
        // Handled on press so the chip's own press handler does not arm a drag or popup when ✕ is
        // pressed.
        remove.MouseLeftButtonDown += (_, e) => e.Handled = true;
        remove.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            ClearSlot(key);
        };
        DockPanel.SetDock(remove, Dock.Right);
        row.Children.Add(remove);
        TextBlock gear = new()
        {
            Text = "⚙", FontSize = 10.5, Foreground = ChipViolet, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(gear, Dock.Left);
        row.Children.Add(gear);
        TextBlock text = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
        FillChipText(text, cond);
        row.Children.Add(text);
        Border chip = new()
        {
            Child = row, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Padding = new Thickness(8, 4, 8, 4),
            Margin = new Thickness(0, 0, 6, 6), Background = ZoneChipBg, BorderBrush = ZoneChipLine, Focusable = true,
            Cursor = Cursors.Hand,
            ToolTip = Desc(cond) + "\nClick for its settings · drag to move or swap · drag back to the palette (or ✕ / Delete) to remove",
        };
        string id = cond.Id;
        // Arms a drag carrying this slot's key. The same fields are checked on release to tell a
        // click from a drag.
        chip.MouseLeftButtonDown += (_, e) =>
        {
            chip.Focus();
            _dragStart = e.GetPosition(this);
            _dragId = id;
            _dragKey = key;
            e.Handled = true;
        };
        chip.MouseMove += (_, e) => ChipMouseMove(chip, e);
        // ChipMouseMove clears _dragId as soon as a real drag starts, so the popup opens only
        // after a click that did not turn into a drag.
        chip.MouseLeftButtonUp += (_, e) =>
        {
            if (_dragId != null && _dragKey == key)
            {
                _dragId = null;
                OpenCondPopup(cube, cond, chip, text);
            }
            e.Handled = true;
        };
        chip.KeyDown += (_, e) =>
        {
            if (e.Key is Key.Back or Key.Delete)
            {
                ClearSlot(key);
                e.Handled = true;
                return;
            }
            if (e.Key is Key.Enter or Key.Space)
            {
                OpenCondPopup(cube, cond, chip, text);
                e.Handled = true;
            }
        };
        chip.MouseEnter += (_, _) => chip.BorderBrush = ChipViolet;
        chip.MouseLeave += (_, _) => chip.BorderBrush = ZoneChipLine;
        if (ParseKey(key).HasValue)
        {
            chip.AllowDrop = true;
            void Hover(DragEventArgs e)
            {
                DragInfo? drag = ReadDrag(e);
                // Same rules as a zone, without the full-set check, because dropping on a chip
                // replaces or swaps it and does not add a condition. Handling the event here keeps
                // the enclosing set zone from treating the drop as an append.
                bool ok = drag != null && _sel == cube && !(drag.From == "slot" && drag.Key == key);
                e.Effects = !ok ? DragDropEffects.None : drag!.From == "slot" ? DragDropEffects.Move : DragDropEffects.Copy;
                chip.BorderBrush = ok ? ChipTeal : ZoneChipLine;
                e.Handled = true;
            }
            chip.DragOver += (_, e) => Hover(e);
            chip.DragEnter += (_, e) => Hover(e);
            chip.DragLeave += (_, _) => chip.BorderBrush = ZoneChipLine;
            chip.Drop += (_, e) =>
            {
                chip.BorderBrush = ZoneChipLine;
                DragInfo? drag = ReadDrag(e);
                if (drag != null && _sel == cube) DropOn(cube, key, drag);
                e.Handled = true;
            };
        }
        return chip;
    }

    /// <summary>
    /// Builds the palette once. Groups appear in SwingCatalog.Groups order, followed by any group
    /// that only the indicators name, in first-seen order. Each indicator gets one chip in its
    /// group, and groups with no indicators are skipped.
    /// </summary>
    private void BuildPalette()
    {
        List<string> groups = new(SwingCatalog.Groups);
        foreach (SwingIndicator ind in SwingCatalog.All)
            if (!groups.Contains(ind.Group)) groups.Add(ind.Group);
        foreach (string group in groups)
        {
            List<SwingIndicator> members = SwingCatalog.All.Where(i => i.Group == group).ToList();
            if (members.Count == 0) continue;
            TextBlock header = new()
            {
                Text = group.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 10, 0, 6),
                Foreground = ChipMuted,
            };
            WrapPanel panel = new();
            List<SwingIndicator> shown = [];
            foreach (SwingIndicator ind in members)
            {
                // A second indicator with an already used id (case-insensitive) is not shown
                // again.
                if (_paletteChips.ContainsKey(ind.Id)) continue;
                TextBlock used = new()
                {
                    FontSize = 10.5, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                    Foreground = ChipViolet, Visibility = Visibility.Collapsed,
                };
                Border chip = MakePaletteChip(ind, used);
                _paletteChips[ind.Id] = (chip, used);
                panel.Children.Add(chip);
                shown.Add(ind);
            }
            PaletteHost.Children.Add(header);
            PaletteHost.Children.Add(panel);
            _paletteGroups.Add((header, panel, shown));
        }
        UpdatePalette();
    }

    /// <summary>
    /// Marks the palette for the selected cube and applies the filter. Each chip shows where its
    /// condition is placed, for example "● L1 +2" when it sits in three slots, with the full list
    /// in its tooltip. A chip is hidden when the filter text is in none of its label, group, id or
    /// help. A group hides when none of its chips match, and PaletteEmpty appears when every group
    /// is hidden.
    /// </summary>
    private void UpdatePalette()
    {
        Dictionary<string, List<string>> usedAt = new(StringComparer.OrdinalIgnoreCase);
        if (_sel != null)
        {
            foreach ((string key, SwingCondition cond) in Placed(_sel))
            {
                if (!usedAt.TryGetValue(cond.Id, out List<string>? slots))
                {
                    slots = [];
                    usedAt[cond.Id] = slots;
                }
                slots.Add(SlotName(key));
            }
        }
        string filter = (FilterBox.Text ?? "").Trim();
        bool anyShown = false;
        foreach ((TextBlock header, WrapPanel panel, List<SwingIndicator> items) in _paletteGroups)
        {
            bool groupShown = false;
            foreach (SwingIndicator ind in items)
            {
                if (!_paletteChips.TryGetValue(ind.Id, out (Border Chip, TextBlock Used) entry)) continue;
                bool match = filter.Length == 0 ||
                             ind.Label.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                             ind.Group.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                             ind.Id.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                             (ind.Help ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase);
                entry.Chip.Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                if (usedAt.TryGetValue(ind.Id, out List<string>? where) && where.Count > 0)
                {
                    entry.Used.Text = "● " + where[0] + (where.Count > 1 ? " +" + (where.Count - 1) : "");
                    entry.Used.Visibility = Visibility.Visible;
                    entry.Chip.ToolTip = PaletteTip(ind) + "\nOn this cube: " + string.Join(", ", where);
                }
                else
                {
                    entry.Used.Visibility = Visibility.Collapsed;
                    entry.Chip.ToolTip = PaletteTip(ind);
                }
                groupShown |= match;
            }
            header.Visibility = groupShown ? Visibility.Visible : Visibility.Collapsed;
            panel.Visibility = groupShown ? Visibility.Visible : Visibility.Collapsed;
            anyShown |= groupShown;
        }
        PaletteEmpty.Visibility = anyShown ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Filter_Changed(object sender, TextChangedEventArgs e)
    {
        // The placeholder hint shows only while the filter box is empty.
        FilterHint.Visibility = string.IsNullOrEmpty(FilterBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        UpdatePalette();
    }

    /// <summary>
    /// Starts a drag once the pointer has moved past the system minimum drag distance on either
    /// axis with the button still down. A released button disarms the chip.
    /// </summary>
    private void ChipMouseMove(Border chip, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragId = null;
            return;
        }
        if (_dragId == null) return;
        Point now = e.GetPosition(this);
        if (Math.Abs(now.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(now.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        string id = _dragId;
        string? key = _dragKey;
        // Cleared before DoDragDrop, which runs until the drop ends, so the release after a drag
        // does not open the settings popup.
        _dragId = null;
        if (_sel == null) return;
        CloseCondPopup();
        // Payload "pal|id|" for palette chips or "slot|id|key" for placed chips. ReadDrag parses
        // this format.
        DataObject data = new(DragFormat, (key != null ? "slot" : "pal") + "|" + id + "|" + key);
        DragDrop.DoDragDrop(chip, data, key != null ? DragDropEffects.Move : DragDropEffects.Copy);
    }

    /// <summary>
    /// Parses the drag payload. It needs this overlay's format, a kind of "pal" or "slot", and a
    /// non-empty id. Slot drags must also carry a key, and palette drags get a null key.
    /// </summary>
    private static DragInfo? ReadDrag(DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(DragFormat) || e.Data.GetData(DragFormat) is not string raw) return null;
        string[] parts = raw.Split('|');
        if (parts.Length < 2 || parts[1].Length == 0 || parts[0] != "pal" && parts[0] != "slot") return null;
        string? key = parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null;
        if (parts[0] == "slot" && key == null) return null;
        return new DragInfo(parts[0], parts[1], key);
    }

    /// <summary>
    /// The palette accepts only placed chips, and dropping one there removes it from its slot.
    /// </summary>
    private void Palette_DragOver(object sender, DragEventArgs e)
    {
        DragInfo? drag = ReadDrag(e);
        e.Effects = drag != null && drag.From == "slot" && _sel != null ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Palette_Drop(object sender, DragEventArgs e)
    {
        DragInfo? drag = ReadDrag(e);
        // Removes the dragged condition from its slot, then re-renders after the drop event has
        // finished.
        if (drag != null && drag.From == "slot" && drag.Key != null && _sel != null)
        {
            PutCond(_sel, drag.Key, null);
            Dispatcher.BeginInvoke(new Action(SlotsChanged));
        }
        e.Handled = true;
    }

    // ---------------------------------------------------------------- cube list + identity

    private void RenderList()
    {
        // Rebuilds every row of the cube list along with the active and saved counts.
        CountLabel.Text = ActiveCount + " of " + MaxActive + " active · " + _book.Cubes.Count + " saved";
        CubeList.Children.Clear();
        foreach (SwingCube cube in _book.Cubes)
        {
            DockPanel row = new();
            StackPanel right = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            right.Children.Add(new Border
            {
                Background = SwingTagBack, CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0, 5, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "SWING", FontSize = 9.5, FontWeight = FontWeights.ExtraBold, Foreground = SwingTagInk },
            });
            right.Children.Add(new Ellipse { Width = 7, Height = 7, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Fill = cube.Active ? ActiveDot : OffDot, ToolTip = cube.Active ? "Active: watched" : "Inactive: not watched until you turn on Active" });
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
            row.Children.Add(new TextBlock { Text = string.IsNullOrWhiteSpace(cube.Glyph) ? "🗓" : cube.Glyph,
                FontSize = 16, Width = 26, Foreground = HexOr(cube.Color, "#7B6CF6"), VerticalAlignment = VerticalAlignment.Center });
            StackPanel stack = new();
            DockPanel title = new();
            TextBlock direction = new() { Text = cube.Direction == SwingDirection.Down ? "↓" : "↑", FontSize = 13, FontWeight = FontWeights.Bold,
                Foreground = cube.Direction == SwingDirection.Down ? DownInk : UpInk, Margin = new Thickness(4, 0, 0, 0),
                ToolTip = cube.Direction == SwingDirection.Down ? "Down: target below the entry" : "Up: target above the entry" };
            DockPanel.SetDock(direction, Dock.Right);
            title.Children.Add(direction);
            title.Children.Add(new TextBlock { Text = cube.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = InkBrush, TextTrimming = TextTrimming.CharacterEllipsis });
            stack.Children.Add(title);
            stack.Children.Add(new TextBlock
            {
                Text = cube.IsReady ? ShapeOf(cube) : MissingText(cube),
                FontSize = 11, Foreground = cube.IsReady ? MutedBrush : DangerBrush, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            row.Children.Add(stack);
            // Captured per row, so the hover-out colour goes back to the right state until the
            // next RenderList.
            bool selected = cube == _sel;
            Border item = new()
            {
                Child = row, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(8), Cursor = Cursors.Hand, BorderThickness = new Thickness(1),
                Background = selected ? SelBack : Brushes.Transparent,
                BorderBrush = selected ? SelLine : Brushes.Transparent,
                ToolTip = cube.IsReady ? ShapeOf(cube) : MissingText(cube),
            };
            item.MouseEnter += (_, _) => { if (!selected) item.Background = HoverBack; };
            item.MouseLeave += (_, _) => item.Background = selected ? SelBack : Brushes.Transparent;
            SwingCube pick = cube;
            // Selecting another cube closes every popup before the full re-render, because the
            // popups point at the old cube.
            item.MouseLeftButtonUp += (_, _) =>
            {
                if (_sel == pick) return;
                _sel = pick;
                GlyphPopup.IsOpen = false;
                ColorPopup.IsOpen = false;
                CloseCondPopup();
                RenderAll();
            };
            CubeList.Children.Add(item);
        }
        if (_book.Cubes.Count == 0)
            CubeList.Children.Add(new TextBlock
            {
                Text = "No swing cubes yet. Click ＋ to make one.", FontSize = 12, Foreground = MutedBrush,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6, 0, 6, 0),
            });
        // Duplicate and Delete work on the selection, so they are enabled only while there is one.
        DuplicateButton.IsEnabled = _sel != null;
        DeleteButton.IsEnabled = _sel != null;
    }

    /// <summary>
    /// Shape text for the list. Any exception gives an empty line.
    /// </summary>
    private static string ShapeOf(SwingCube cube) { try { return cube.Shape; } catch (Exception) { return ""; } }

    /// <summary>
    /// Which of L1 and L3 are still missing. The result is empty when both are set.
    /// </summary>
    private static string MissingText(SwingCube cube)
    {
        if (cube.Top == null && cube.Bottom == null) return "needs L1 (start) and L3 (entry)";
        if (cube.Top == null) return "needs L1 (start)";
        return cube.Bottom == null ? "needs L3 (entry)" : "";
    }

    /// <summary>
    /// A new cube gets a 10-character id from a GUID and a name numbered from the current count. It
    /// starts active only while fewer than MaxActive cubes are active.
    /// </summary>
    private void New_Click(object sender, RoutedEventArgs e)
    {
        SwingCube cube = new()
        {
            Id = Guid.NewGuid().ToString("N")[..10],
            Name = "Swing " + (_book.Cubes.Count + 1),
            Active = ActiveCount < MaxActive,   // a 9th cube starts off instead of failing validation
        };
        _book.Cubes.Add(cube);
        _sel = cube;
        CloseCondPopup();
        RenderAll();
        if (!cube.Active)
            Status("New cube starts inactive: " + MaxActive + " swing cubes are already active.");
    }

    /// <summary>
    /// The copy gets a fresh id and starts inactive, so duplicating never goes past the active
    /// limit.
    /// </summary>
    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (_sel == null) return;
        SwingCube copy = _sel.Clone();
        copy.Id = Guid.NewGuid().ToString("N")[..10];
        copy.Name = _sel.Name + " copy";
        copy.Active = false;
        _book.Cubes.Add(copy);
        _sel = copy;
        CloseCondPopup();
        RenderAll();
    }

    /// <summary>
    /// Asks first. After deleting, the cube now at the same position is selected, or the new last
    /// cube, or nothing when the book is empty.
    /// </summary>
    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_sel == null) return;
        if (MessageBox.Show(Window.GetWindow(this), "Delete \"" + _sel.Name + "\"? (Nothing is saved until you press Save.)\n\n" +
                "Open runs of this cube keep scoring until they finish.",
            "Delete swing cube", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        CloseCondPopup();
        int idx = _book.Cubes.IndexOf(_sel);
        _book.Cubes.Remove(_sel);
        _sel = _book.Cubes.Count == 0 ? null : _book.Cubes[Math.Clamp(idx, 0, _book.Cubes.Count - 1)];
        RenderAll();
    }

    /// <summary>
    /// Fills the name, active box, glyph, colour and direction for the selected cube under
    /// _syncing, so their change handlers do not treat this as user input. With no cube, the
    /// identity row hides and the empty note shows.
    /// </summary>
    private void ShowIdentity()
    {
        SwingCube? cube = _sel;
        IdentityRow.Visibility = cube == null ? Visibility.Collapsed : Visibility.Visible;
        EmptyNote.Visibility = cube == null ? Visibility.Visible : Visibility.Collapsed;
        if (cube == null) { DirectionHost.Content = null; return; }
        bool prev = _syncing;
        _syncing = true;
        try
        {
            NameBox.Text = cube.Name;
            ActiveBox.IsChecked = cube.Active;
            ShowGlyph(); ShowColor(false);
            ShowDirection();
        }
        finally { _syncing = prev; }
    }

    /// <summary>
    /// Direction switch as a two-button segmented control, rebuilt on every change so the highlight
    /// follows.
    /// </summary>
    private void ShowDirection()
    {
        SwingCube? cube = _sel;
        if (cube == null) { DirectionHost.Content = null; return; }
        DirectionHost.Content = Seg(new[]
        {
            ("↑ Up", cube.Direction == SwingDirection.Up, true, (Action)(() => SetDirection(SwingDirection.Up))),
            ("↓ Down", cube.Direction == SwingDirection.Down, true, (Action)(() => SetDirection(SwingDirection.Down))),
        });
    }

    /// <summary>
    /// Clicking the current direction does nothing.
    /// </summary>
    private void SetDirection(SwingDirection direction)
    {
        if (_sel == null || _sel.Direction == direction) return;
        _sel.Direction = direction;
        ShowDirection();
        RenderList();                 // the row's arrow only
        RenderEditor();                // the target hint and summary both read the direction
    }

    /// <summary>
    /// Skipped while ShowIdentity writes the box. A user edit renames the cube and refreshes the
    /// list row and the summary.
    /// </summary>
    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing || _sel == null) return;
        _sel.Name = NameBox.Text;
        RenderList();
        UpdateSummary();
    }

    /// <summary>
    /// Switching on is refused while MaxActive other cubes are active, and the box is unticked
    /// again. Switching off is always accepted.
    /// </summary>
    private void ActiveBox_Click(object sender, RoutedEventArgs e)
    {
        SwingCube? cube = _sel;
        if (cube == null) return;
        bool want = ActiveBox.IsChecked == true;
        if (want && !cube.Active && ActiveCount >= MaxActive)
        {
            ActiveBox.IsChecked = false;
            Status("At most " + MaxActive + " swing cubes can be active. Turn one off first.", error: true);
            return;
        }
        cube.Active = want;
        Status("");
        RenderList();
    }

    /// <summary>An active cube must be ready (L1 and L3 filled). Returns false with a message when one is not.</summary>
    private bool Validate()
    {
        // Only the first active cube that is not ready is reported. It is selected so the user
        // lands on the cube that needs L1 or L3.
        SwingCube? bad = _book.Cubes.FirstOrDefault(c => c.Active && !c.IsReady);
        if (bad == null) return true;
        string name = string.IsNullOrWhiteSpace(bad.Name) ? "(unnamed)" : bad.Name.Trim();
        Status("\"" + name + "\" " + MissingText(bad) + " before it can be active. Add it, or turn the cube off.", error: true);
        if (_sel != bad) { _sel = bad; CloseCondPopup(); RenderAll(); }
        return false;
    }

    /// <summary>
    /// Runs each cube's own Normalize before the book leaves the editor.
    /// </summary>
    private void NormalizeAll()
    {
        foreach (SwingCube cube in _book.Cubes) cube.Normalize();
    }

    /// <summary>
    /// Validates, normalizes and raises Applied with a clone, then takes a new snapshot so the
    /// applied state counts as clean. It returns false when validation fails, and nothing is raised
    /// then.
    /// </summary>
    private bool ApplyNow()
    {
        if (!Validate()) return false;
        CloseCondPopup();
        NormalizeAll();
        Applied?.Invoke(_book.Clone());
        _snapshot = Snapshot();
        // Redrawn because normalizing may have changed the cubes under the current view.
        RenderAll();
        return true;
    }

    /// <summary>
    /// The button reads "Applied ✓" for 1.5 seconds through a one-shot timer.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!ApplyNow()) return;
        Status("Applied.");
        ApplyButton.Content = "Applied ✓";
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(1.5) };
        timer.Tick += (_, _) => { timer.Stop(); ApplyButton.Content = "Apply"; };
        timer.Start();
    }

    /// <summary>
    /// Same checks and normalization as Apply. The snapshot is taken before Saved is raised, so a
    /// handler reading IsDirty sees a clean editor.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!Validate()) return;
        CloseCondPopup();
        NormalizeAll();
        _snapshot = Snapshot();
        Saved?.Invoke(_book.Clone());
    }

    /// <summary>
    /// Asks only when something is dirty. Closed is raised only if the user confirms or nothing
    /// changed.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CloseCondPopup();
        if (IsDirty && MessageBox.Show(Window.GetWindow(this),
            "Close without saving? Your changes to the swing cubes will be lost.",
            "Manage Swings", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Closed?.Invoke();
    }

    /// <summary>
    /// With unsaved edits the user chooses: Yes runs ApplyNow and stays put if validation fails, No
    /// switches without keeping the edits, and Cancel or a dismissed box stays here.
    /// </summary>
    private void SwitchDay_Click(object sender, RoutedEventArgs e)
    {
        CloseCondPopup();
        if (IsDirty)
        {
            MessageBoxResult ask = MessageBox.Show(Window.GetWindow(this),
                "Save your changes to the swing cubes before switching to Day cubes?\n\n" +
                "Yes = save · No = discard · Cancel = stay here",
                "Manage Swings", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (ask == MessageBoxResult.Cancel || ask == MessageBoxResult.None) return;
            if (ask == MessageBoxResult.Yes && !ApplyNow()) return;
        }
        SwitchToDay?.Invoke();
    }

    /// <summary>
    /// Parsed drag payload: From is "pal" or "slot", Id the catalog id, and Key the source slot for
    /// slot drags.
    /// </summary>
    private sealed record DragInfo(string From, string Id, string? Key);

    /// <summary>
    /// Wraps the WPF window handle so the Windows Forms colour dialog opens modal over that window.
    /// </summary>
    private sealed class Win32Owner(nint handle) : System.Windows.Forms.IWin32Window
    {
        public nint Handle { get; } = handle;
    }
}
