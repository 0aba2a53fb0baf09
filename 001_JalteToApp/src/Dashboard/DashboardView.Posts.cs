/*
 * Builds the rows of the setups list and the dialogs that share a setup or convergence result to
 * Discussion, and imports cubes and setups that others shared. Each SetupRow works out its status
 * label, colours and share-button kind once, in its constructor. ShowConvergenceShare and
 * ShowSetupPost refuse demo data and need a community client. They then fill a state object with
 * the dialog's controls, frame those controls with PostDialog and wire them to the state, and a
 * true dialog result refreshes the matching list. AddSharedCube, UseSharedCube and UseSharedSetup
 * read a payload, give it a fresh id and a unique name, switch it off and save it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalteTo.App.Connectivity;
using JalteTo.Core.Community;
using JalteTo.Core.Display;
using JalteTo.Core.Market;
using JalteTo.Core.Swing;

namespace JalteTo.App.Dashboard;

// Setup rows, the share dialogs for setup and convergence rows, and the shared cubes and
// setups offered from Discussion and the Library.
public partial class DashboardView
{
    /// <summary>One row of the setups list: the hit, its definition and its share state.</summary>
    private sealed partial class SetupRow
    {
        /// <summary>
        /// The label, brushes and share kind are set only here and have no setters, so a row must
        /// be rebuilt to show a later status or share.
        /// </summary>
        public SetupRow(SetupHit hit, SetupDefinition? definition, SetupWidgetStyle style, DateTimeOffset? sharedAt)
        {
            Hit = hit;
            Definition = definition;
            // A row already shared shows the done mark; a HIT can be shared, a MISS or EXP can ask
            // for help; a live row has no button.
            ShareKind = sharedAt != null ? ShareButton.Kind.Done
                : hit.Status == SetupStatus.Hit ? ShareButton.Kind.Hit
                : hit.Status is SetupStatus.Miss or SetupStatus.Expired ? ShareButton.Kind.Help
                : ShareButton.Kind.None;
            // Help rows take the help brush; every other kind, Done and None included, takes the
            // style's hit colour, or the default green when the style has none.
            ShareBrush = ShareKind == ShareButton.Kind.Help ? ShareButton.HelpBrush()
                : HexBrush(style.HitColor ?? "#3DDC84");
            // A Done tip shows local time in the current culture, such as "Shared 2:05 PM"; None
            // gets an empty tip.
            ShareTip = ShareKind switch
            {
                ShareButton.Kind.Done => "Shared " + sharedAt!.Value.ToLocalTime().ToString("h:mm tt", CultureInfo.CurrentCulture),
                ShareButton.Kind.Hit => "Share this HIT to #Setups",
                ShareButton.Kind.Help => "Ask #Help about this setup",
                _ => "",
            };
            // The status cell: the label the status filter uses, the move so far, in the style's colour.
            StatusText = (hit.Status switch { SetupStatus.Hit => "HIT", SetupStatus.Miss => "MISS", SetupStatus.Expired => "EXP", _ => "PIN" })
                + (hit.RealizedPct is { } pct ? " " + pct.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + "%" : "");
            // With a RealizedPct of 2.34, the status text above reads "HIT +2.3%"; with no
            // realized move it is just "HIT". The brush comes from the style's colour for that
            // status.
            StatusBrush = HexBrush(style.ColorFor(hit.Status));
        }

        public SetupHit Hit { get; }
        public SetupDefinition? Definition { get; }
        public string RowId => Hit.RowId;
        public string Ticker => Hit.Ticker;
        /// <summary>
        /// The definition's glyph wins; the hit's own glyph is used when there is no definition or
        /// the definition has no glyph.
        /// </summary>
        public string? Glyph => Definition?.Glyph ?? Hit.Glyph;
        public string StatusText { get; }
        public Brush StatusBrush { get; }
        public ShareButton.Kind ShareKind { get; }
        public Brush ShareBrush { get; }
        public string ShareTip { get; }
        /// <summary>Builds the row's share button; the button is made once, on first use.</summary>
        public Func<FrameworkElement>? ShareFactory { get; set; }
        /// <summary>
        /// The factory runs on the first read that finds it set; while the factory is null, Share
        /// stays null and later reads try again.
        /// </summary>
        public FrameworkElement? Share => _share ??= ShareFactory?.Invoke();
        /// <summary>The trade prompt's price: the row's current price, else its trigger.</summary>
        public decimal? PriceHint => Hit.CurrentPrice ?? Hit.TriggerPrice;
        /// <summary>The trade prompt's target: the target in the setup's direction.</summary>
        public decimal? TargetHint => Hit.Direction == SetupDirection.Short ? Hit.TargetBelow : Hit.TargetAbove;

        /// <summary>A frozen brush from a hex colour; transparent when the text is no colour.</summary>
        public static SolidColorBrush HexBrush(string? hex)
        {
            // A null hex is passed on as an empty string, and whenever BrushOrNull gives null the
            // row falls back to a transparent brush.
            var brush = BrushOrNull(hex ?? "") ?? new SolidColorBrush(Colors.Transparent);
            // Freezing makes the brush read-only, so rows can share it and any thread can read it.
            brush.Freeze();
            return brush;
        }

        /// <summary>The brush's colour at full alpha, for text that must not show through.</summary>
        public static Brush Opaque(Brush brush)
        {
            // Brushes that are not solid colours come back unchanged.
            if (brush is not SolidColorBrush s) return brush;
            // Only the alpha changes: a colour at alpha 128 comes back with the same red, green
            // and blue at alpha 255.
            var opaque = new SolidColorBrush(Color.FromRgb(s.Color.R, s.Color.G, s.Color.B));
            opaque.Freeze();
            return opaque;
        }
    }

    private sealed partial class ConvergencePostState
    {
        public DashboardView owner;
        public ConvergenceCube cube;
        public ConvergenceRun run;
        public bool hit;
        /// <summary>
        /// True only when the run's status can be shared and the dialog is not a help question.
        /// </summary>
        public bool markRow;
        public bool busy;
        /// <summary>
        /// Either "help", or the room ConvergencePost picks for the run's status.
        /// </summary>
        public string room;
        public TextBox box;
        public TextBlock status;
        public CheckBox attach;
        public CheckBox includeCube;
        public Button post;
        public Brush danger;
        public Brush muted;
        public CommunityClient community;
        public Window dialog;

        /// <summary>The post's facts: the short line when the card picture carries the detail.</summary>
        internal string Facts() => attach.IsChecked == true
            ? ConvergencePost.ShortFacts(cube, run) : ConvergencePost.Facts(cube, run);

        /// <summary>The convergence card as the picture shows it.</summary>
        internal FrameworkElement RenderCard(bool full)
        {
            // The style is read each time the card renders, so the picture follows the current
            // widget style.
            var style = SetupWidgetStyle.Current;
            // Demo bars are tried first. Otherwise today's bars come from the first board card
            // whose ticker matches, ignoring case, and the bars stay null when no card matches.
            var bars = owner.DemoConvergenceBars(run.Ticker)
                       ?? owner._cards.FirstOrDefault(c => string.Equals(c.TickerName, run.Ticker, StringComparison.OrdinalIgnoreCase))?.TodayBars();
            // The share dialog's preview passes true here to get the full card.
            return ConvergenceCard.Build(cube, run, bars, style, PostInk, muted, PostLine, PostBack, full);
        }
    }

    private sealed partial class SetupPostContext
    {
        /// <summary>
        /// SetupPostState builds this on its first post by copying its own fields; later changes to
        /// the state's fields do not reach it, though the controls are the same objects.
        /// </summary>
        public DashboardView view;
        public SetupRow row;
        public SetupDefinition? def;
        public string facts;
        public bool hit;
        public bool busy;
        public TextBox box;
        public TextBlock status;
        public CheckBox includeSetup;
        public Button post;
        public Brush danger;
        public Brush muted;
        public CommunityClient community;
        public Window dialog;

        /// <summary>The facts line with the typed comment.</summary>
        internal string Note() => SetupPost.WithComment(facts, box.Text);
    }

    private sealed partial class SetupPostState
    {
        /// <summary>
        /// Built on the first PostAsync call from the state's fields as they are at that moment;
        /// every later call reuses it.
        /// </summary>
        private SetupPostContext? _post;

        /// <summary>Posting runs through one context, so its busy flag guards every caller.</summary>
        internal Task PostAsync() => (_post ??= new SetupPostContext
        {
            view = owner, row = row, def = def, facts = facts, hit = hit, box = box, status = status,
            includeSetup = includeSetup, post = post, danger = danger, muted = muted, community = community, dialog = dialog,
        }).PostAsync();
    }

    /// <summary>
    /// The share dialogs use fixed RGB brushes instead of theme resources, so their colours do not
    /// change with the header's theme.
    /// </summary>
    private static readonly Brush PostInk = Frozen(232, 238, 245);
    private static readonly Brush PostMuted = Frozen(139, 155, 176);
    private static readonly Brush PostLine = Frozen(42, 58, 68);
    private static readonly Brush PostBack = Frozen(15, 23, 28);
    private static readonly Brush PostDanger = Frozen(255, 138, 138);

    /// <summary>The community client, or null after telling the user to join first.</summary>
    private static CommunityClient? CommunityOrSay(string title)
    {
        // A client is returned only when the running application is App and its Community is set.
        if (Application.Current is App { Community: { } community }) return community;
        // Otherwise the user is told to join, and every caller stops on the null.
        MessageBox.Show("Join the community to share to Discussion.", title, MessageBoxButton.OK, MessageBoxImage.Information);
        return null;
    }

    /// <summary>The share dialog's frame: heading, the body's parts, the box, Post and the status line.</summary>
    private Window PostDialog(string title, string heading, IEnumerable<UIElement> parts, TextBox box, Button post, TextBlock status)
    {
        var body = new StackPanel { Margin = new Thickness(16) };
        body.Children.Add(new TextBlock { Text = heading, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = PostInk, Margin = new Thickness(0, 0, 0, 8) });
        foreach (var part in parts) body.Children.Add(part);
        // The caller's box, Post button and status line get their size and layout here, so callers
        // can pass them unstyled.
        box.Height = 64;
        box.TextWrapping = TextWrapping.Wrap;
        box.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(box);
        post.MinWidth = 120;
        post.HorizontalAlignment = HorizontalAlignment.Right;
        post.Margin = new Thickness(0, 10, 0, 0);
        // The PrimaryButton style is a dynamic resource reference, so the button picks up a change
        // to that resource.
        post.SetResourceReference(StyleProperty, "PrimaryButton");
        body.Children.Add(post);
        status.TextWrapping = TextWrapping.Wrap;
        status.Margin = new Thickness(0, 8, 0, 0);
        status.Foreground = PostMuted;
        body.Children.Add(status);
        // Width is fixed at 560 while height follows the content up to 900, and the ScrollViewer
        // shows a bar for anything taller. The owner is the window that holds this view, which
        // lets the dialog open centred over it.
        return new Window
        {
            Title = title, Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Width = 560, SizeToContent = SizeToContent.Height, MaxHeight = 900, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = Window.GetWindow(this), ShowInTaskbar = false,
        };
    }

    /// <summary>
    /// Wrapped text at size 12, used for the facts and prompts in both share dialogs.
    /// </summary>
    private static TextBlock PostText(string text, Brush ink) =>
        new() { Text = text, FontSize = 12, Foreground = ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };

    /// <summary>Share a convergence card to Discussion: a HIT to #Setups, anything else as a
    /// question in #Help, with the card picture and optionally the cube.</summary>
    private void ShowConvergenceShare(ConvergenceCube cube, ConvergenceRun run, bool askHelp)
    {
        // Demo cubes are never shared; DemoActionOff reports that sharing is off for them.
        if (DemoConvergence.IsDemo(run.CubeId)) { DemoActionOff("sharing"); return; }
        // A share that is not a help question and whose status cannot be shared returns with no
        // message at all.
        if (!askHelp && !ConvergencePost.CanShare(run.Status)) return;
        if (CommunityOrSay("Convergence") is not { } community) return;
        // A HIT asked about through help counts as a question, so hit stays false. That brings the
        // #Help wording and an unchecked cube box.
        bool hit = run.Status == ConvergenceStatus.Hit && !askHelp;
        var state = new ConvergencePostState
        {
            owner = this, cube = cube, run = run, hit = hit, community = community,
            room = askHelp ? "help" : ConvergencePost.RoomFor(run.Status),
            markRow = ConvergencePost.CanShare(run.Status) && !askHelp,
            box = new TextBox(), status = new TextBlock(), danger = PostDanger, muted = PostMuted,
            attach = new CheckBox { Content = "Attach the card picture", IsChecked = true, Foreground = PostInk },
            includeCube = new CheckBox { Content = "Include the cube so others can use it", IsChecked = hit, Foreground = PostInk, Margin = new Thickness(0, 4, 0, 4) },
            post = new Button { Content = hit ? "Post to #Setups" : "Post to #Help" },
        };
        // The preview holds the full card and scrolls when the card is taller than 430.
        var preview = new ScrollViewer { MaxHeight = 430, Content = state.RenderCard(true), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var facts = PostText(state.Facts(), PostInk);
        // Both toggles recompute the facts, using the short line while the picture is attached and
        // the full line when it is not.
        state.attach.Checked += (_, _) => facts.Text = state.Facts();
        state.attach.Unchecked += (_, _) => facts.Text = state.Facts();
        state.dialog = PostDialog((hit ? "Share HIT · " : "Ask #Help · ") + run.Ticker,
            hit ? "Share this HIT" : "Ask for guidance",
            [preview, state.attach, state.includeCube, facts,
             PostText(hit ? "Your tip (optional for a HIT):" : "What would you like help with?", PostMuted)],
            state.box, state.post, state.status);
        // A click and Enter both call the state's PostAsync; the Enter path discards the returned
        // task.
        state.post.Click += async (_, _) => await state.PostAsync();
        state.box.KeyDown += (_, k) => { if (k.Key == Key.Enter) { k.Handled = true; _ = state.PostAsync(); } };
        state.dialog.Loaded += (_, _) => state.box.Focus();
        LogEvent("convergence share dialog opened (" + state.room + ")");
        // Only a true dialog result refreshes the convergence rows; closing the window leaves the
        // rows as they were.
        if (state.dialog.ShowDialog() == true) ConvergenceView.RefreshRows();
    }

    /// <summary>Share a setup row to Discussion: a HIT to #Setups, a MISS or EXP as a question in #Help.</summary>
    private void ShowSetupPost(SetupRow row)
    {
        var hitRow = row.Hit;
        // Demo rows are never shared.
        if (hitRow.Demo) { DemoActionOff("sharing"); return; }
        if (CommunityOrSay("Setups") is not { } community) return;
        bool hit = hitRow.Status == SetupStatus.Hit;
        // Prices use invariant two decimals, so 101.5 reads "101.50"; a missing price shows a
        // dash.
        string trigger = hitRow.TriggerPrice?.ToString("0.00", CultureInfo.InvariantCulture) ?? "—";
        string realized = hitRow.RealizedPrice?.ToString("0.00", CultureInfo.InvariantCulture) ?? "—";
        string move = hitRow.RealizedPct is { } pct ? pct.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + "%" : "";
        // Times are converted to StreamEastern and written as 12-hour "h:mm" with no AM or PM, so
        // 14:05 there reads "2:05".
        string pin = TimeZoneInfo.ConvertTime(hitRow.TriggeredAt, StreamEastern).ToString("h:mm", CultureInfo.InvariantCulture);
        // An unresolved row leaves the resolved time empty.
        string at = hitRow.ResolvedAt is { } r ? TimeZoneInfo.ConvertTime(r, StreamEastern).ToString("h:mm", CultureInfo.InvariantCulture) : "";
        // MISS and EXP each get their own line, and the MISS line also carries the stop flag and
        // the fail price. Every other status, HIT included, uses the general line with the
        // upper-cased canonical status name.
        string facts = hitRow.Status switch
        {
            SetupStatus.Miss => SetupPost.MissLine(hitRow.Ticker, hitRow.SetupName, trigger, realized, move, hitRow.StoppedOut,
                hitRow.FailPrice?.ToString("0.00", CultureInfo.InvariantCulture) ?? "—", at, pin),
            SetupStatus.Expired => SetupPost.ExpLine(hitRow.Ticker, hitRow.SetupName, trigger, realized, move, at, pin),
            _ => SetupPost.Line(hitRow.Ticker, hitRow.SetupName, trigger, realized, pin, EnumNames.Canon(hitRow.Status).ToUpperInvariant(), move, at),
        };
        // The definition is matched by id; when none matches, the include box starts unchecked and
        // disabled.
        var def = Setups.Setups.FirstOrDefault(s => s.Id == hitRow.SetupId);
        var state = new SetupPostState
        {
            owner = this, row = row, hitRow = hitRow, def = def, facts = facts, hit = hit, community = community,
            box = new TextBox(), count = new TextBlock { FontSize = 11.5, Foreground = PostMuted }, status = new TextBlock(),
            danger = PostDanger, muted = PostMuted,
            includeSetup = new CheckBox { Content = "Include the setup so others can use it", IsChecked = hit && def != null, IsEnabled = def != null, Foreground = PostInk },
            post = new Button { Content = hit ? "Post to #Setups" : "Ask #Help" },
        };
        state.dialog = PostDialog((hit ? "Share HIT · " : "Ask #Help · ") + hitRow.Ticker, hit ? "Share this HIT" : "Ask for guidance",
            [PostText(facts, PostInk), state.includeSetup, state.count], state.box, state.post, state.status);
        // The handlers are methods on the state, so everything the dialog reads and writes lives
        // in that one object.
        state.box.TextChanged += state.OnTextChanged;
        state.post.Click += state.OnPostClick;
        state.box.KeyDown += state.OnKeyDown;
        state.dialog.Loaded += state.OnLoaded;
        // Runs once before the dialog shows, so the count line starts filled for the empty box.
        state.UpdateCount();
        if (state.dialog.ShowDialog() == true) RefreshSetups();
    }

    /// <summary>Adds a shared cube (Library or Discussion) to Manage Convergence or Manage Swings,
    /// switched off. The answer is the message to show; a leading "!" marks a refusal.</summary>
    public string AddSharedCube(string payload, string from, bool mine)
    {
        // Swing payloads are tested first; anything else is read as a convergence cube.
        if (SwingRecipe.IsSwing(payload))
        {
            if (SwingRecipe.Read(payload) is not { } swing) return "!That cube couldn't be read.";
            // A fresh 10-character hex id from a new GUID, so the import does not reuse the
            // sharer's id; convergence cubes get 8 characters.
            swing.Id = Guid.NewGuid().ToString("N")[..10];
            swing.Name = SharedName(swing.Name, from, mine, SwingCubes.Cubes.Select(c => c.Name));
            swing.Active = false;
            SwingCubes.Cubes.Add(swing);
            // Saved right after the add, before the message is returned.
            SaveSwings(SwingCubes);
            return $"Added \"{swing.Name}\" to Manage Swings, switched off.";
        }
        if (ConvergenceRecipe.Read(payload) is not { } cube) return "!That cube couldn't be read.";
        cube.Id = Guid.NewGuid().ToString("N")[..8];
        cube.Name = SharedName(cube.Name, from, mine, ConvergenceCubes.Cubes.Select(c => c.Name));
        cube.Active = false;
        ConvergenceCubes.Cubes.Add(cube);
        SaveConvergence(ConvergenceCubes);
        return $"Added \"{cube.Name}\" to Manage Convergence, switched off.";
    }

    /// <summary>The imported name: the sharer's name noted, made unique among the existing names.</summary>
    private static string SharedName(string name, string from, bool mine, IEnumerable<string> taken)
    {
        // The sharer is noted only on someone else's item with a non-blank sharer name; the user's
        // own items keep their name.
        var baseName = mine || string.IsNullOrWhiteSpace(from) ? name : SetupRecipe.ImportName(name, from);
        // Names compare without regard to case, so "Breakout" clashes with "breakout".
        var names = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        var result = baseName;
        // Suffixes start at 2: with "Breakout" and "Breakout (2)" taken, the result is "Breakout
        // (3)".
        for (int i = 2; names.Contains(result); i++) result = baseName + " (" + i.ToString(CultureInfo.InvariantCulture) + ")";
        return result;
    }

    /// <summary>Discussion's "Use this cube".</summary>
    private void UseSharedCube(string payload, string? from)
    {
        // A missing sharer becomes an empty string, which keeps the original name as the base.
        var answer = AddSharedCube(payload, from ?? "", false);
        // The leading "!" selects the warning icon and is trimmed from the text shown.
        MessageBox.Show(answer.TrimStart('!'), "Use this cube", MessageBoxButton.OK,
            answer.StartsWith('!') ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>Discussion's "Use this setup": adds the shared setup to Manage Setups, switched off.</summary>
    private void UseSharedSetup(string payload, string? from)
    {
        // An unreadable payload is reported and nothing is added.
        if (SetupRecipe.Read(payload) is not { } setup)
        {
            MessageBox.Show("That setup couldn't be read.", "Use this setup", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The same import rules as cubes: a new 8-character id, a name unique among the existing
        // setups, and Active set to false.
        setup.Id = Guid.NewGuid().ToString("N")[..8];
        setup.Name = SharedName(setup.Name, from ?? "", false, Setups.Setups.Select(s => s.Name));
        setup.Active = false;
        Setups.Setups.Add(setup);
        // Saved first, then the list is refreshed so the new setup appears before the message.
        SaveSetups();
        RefreshSetups();
        MessageBox.Show($"Added \"{setup.Name}\" to Manage Setups, switched off.", "Use this setup", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
