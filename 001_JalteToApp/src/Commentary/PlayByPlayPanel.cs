/*
 * Builds the Play-by-Play settings page as one WPF Border and rebuilds its whole visual tree in
 * Render from the settings returned by the injected delegate. Until Play.SetupDone is set, it
 * shows only the three-step setup card. After that it shows the hero with the Start button, a grid
 * of settings cards, the plan banner and a footer. Each control writes straight into the shared
 * PlayByPlaySettings and calls the injected save action, and some changes call Render again. A
 * one-second DispatcherTimer drives RefreshStatus, which shows the hub's running, demo, studio and
 * mute state in the Start button, status line and dot, and repaints only when that state changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using JalteTo.Core.Commentary;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace JalteTo.App.Commentary;

/// <summary>
/// Play-by-Play as one page: a hero card on top with Start, Demo, Mute and the tickers it follows;
/// settings cards below; then the plan banner. Before the first use it shows a 3-step setup instead.
/// </summary>
public sealed class PlayByPlayPanel : Border
{
    /// <summary>
    /// Static brushes from CommentaryWindow.Frozen, shared by every panel instance and every
    /// render.
    /// </summary>
    private static readonly SolidColorBrush Bg = CommentaryWindow.Frozen("#0F171C");
    private static readonly SolidColorBrush CardBg = CommentaryWindow.Frozen("#131D23");
    private static readonly SolidColorBrush Field = CommentaryWindow.Frozen("#17232A");
    private static readonly SolidColorBrush Edge = CommentaryWindow.Frozen("#24363E");
    private static readonly SolidColorBrush RowLine = CommentaryWindow.Frozen("#1B2930");
    private static readonly SolidColorBrush TealInk = CommentaryWindow.Frozen("#2EC4B6");
    private static readonly SolidColorBrush TealBright = CommentaryWindow.Frozen("#2EE6C5");
    private static readonly SolidColorBrush OnTeal = CommentaryWindow.Frozen("#04211C");
    private static readonly SolidColorBrush Gold = CommentaryWindow.Frozen("#E8B04B");
    private static readonly SolidColorBrush SwitchOff = CommentaryWindow.Frozen("#2A3A40");
    private static readonly SolidColorBrush Knob = CommentaryWindow.Frozen("#C9D6E2");
    private static readonly SolidColorBrush Riley = CommentaryWindow.Frozen("#FF9BD2");
    private static readonly SolidColorBrush MaxInk = CommentaryWindow.Frozen("#5FB4FF");
    /// <summary>
    /// Relative pack URI of the theme dictionary that the PrimaryButton and SecondaryButton
    /// resource references below are looked up in.
    /// </summary>
    private static readonly Uri ThemeUri = new("/JalteTo;component/Overlays/WizardTheme.xaml", UriKind.Relative);

    private readonly CommentaryHub _hub;
    private readonly string? _dataRoot;
    /// <summary>
    /// Called on every access through S, so each read gets whatever settings object the host
    /// returns at that moment.
    /// </summary>
    private readonly Func<CommentarySettings> _settings;
    private readonly Action _save;
    /// <summary>
    /// Speech engine wrapper owned by this panel and used only by SpeakAsync for previews.
    /// </summary>
    private readonly SpeechEngines _speech = new();

    private readonly StackPanel _body = new();
    /// <summary>
    /// _status and _dot are created once and moved into each newly built hero, so the timer can
    /// keep updating them across renders.
    /// </summary>
    private readonly TextBlock _status = new() { FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly System.Windows.Shapes.Ellipse _dot = new() { Width = 10, Height = 10, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Ticks every second at Background priority on this element's dispatcher; Loaded starts it and
    /// Unloaded stops it.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Replaced on every hero build and null until the first one; RefreshStatus does nothing while
    /// it is null.
    /// </summary>
    private Button? _start;
    private Border? _hero;
    /// <summary>
    /// Key of the last state that RefreshStatus painted. An empty value forces the next refresh to
    /// repaint, and "err" keeps a start error on screen.
    /// </summary>
    private string _lastState = "";

    /// <summary>
    /// Optional host callbacks. Without OpenCreatorStudio the banner has no button; Started
    /// receives the start error or null; without RunDemo the demo buttons are left out and their
    /// grids drop to one column.
    /// </summary>
    public Action? OpenCreatorStudio { get; init; }
    public Action<string?>? Started { get; init; }
    public Func<Task>? RunDemo { get; init; }

    public PlayByPlayPanel(CommentaryHub hub, string? dataRoot, Func<CommentarySettings> settings, Action save)
    {
        _hub = hub;
        _dataRoot = dataRoot;
        _settings = settings;
        _save = save;
        // Brings its own theme dictionary so the button styles resolve wherever it is hosted.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = ThemeUri });
        Background = Bg;
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(16, 16, 16, 12);
        Child = _body;
        TextElement.SetForeground(this, CommentaryWindow.Ink);

        _timer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background,
            (_, _) => RefreshStatus(), Dispatcher);
        // Loaded builds the first page, and every return to visible rebuilds it from the current
        // settings.
        Loaded += (_, _) => { Render(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
        IsVisibleChanged += (_, _) => { if (IsVisible) Render(); };
    }

    private CommentarySettings S => _settings();
    /// <summary>
    /// Creates and stores a PlayByPlaySettings on first access when S.Play is null, so later reads
    /// and writes hit the same object that gets saved.
    /// </summary>
    private PlayByPlaySettings Play => S.Play ??= new PlayByPlaySettings();

    private void Save() => _save();

    /// <summary>Set up → the hero → the rest. The cards sit in a grid with explicit columns, so each
    /// card is as tall as it needs and the page scrolls.</summary>
    public void Render()
    {
        // Starts from an empty body each time; every card, toggle and handler is rebuilt from the
        // current settings.
        _body.Children.Clear();
        var plan = Play.Plan;

        // Before setup the page holds only the setup card and returns early, so the grid, banner,
        // footer and status refresh are skipped.
        if (!Play.SetupDone) { _body.Children.Add(Setup(plan)); return; }

        _body.Children.Add(Hero(plan));

        // Three columns: two equal star columns for cards, with a fixed 14 px gutter between them.
        var grid = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int row = 0;

        // Adds one auto-height row. The left card stays in column 0, the default, and the right
        // card goes in column 2, leaving the gutter empty.
        void Row(UIElement left, UIElement? right)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(left, row);
            grid.Children.Add(left);
            if (right != null)
            {
                Grid.SetRow(right, row);
                Grid.SetColumn(right, 2);
                grid.Children.Add(right);
            }
            row++;
        }

        // Gives a card its own auto-height row spanning both card columns and the gutter.
        void Full(UIElement card)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(card, row++);
            Grid.SetColumnSpan(card, 3);
            grid.Children.Add(card);
        }

        Row(VoiceCard(plan), CallsCard());
        Row(ExtrasCard(plan), ScreenCard(plan));
        Full(PronunciationCard());
        Row(QuietCard(), SetupCard());
        _body.Children.Add(grid);
        _body.Children.Add(Banner(plan));

        // With LastChildFill off, the tip docked right is added first and the note takes the
        // default left dock, so the two sit at opposite ends.
        var foot = new DockPanel { Margin = new Thickness(2, 12, 2, 0), LastChildFill = false };
        var note = Small("For education only. Not financial advice. Prices are never spoken.", 12);
        var tip = Small("Changes save as you make them.", 12);
        DockPanel.SetDock(tip, Dock.Right);
        foot.Children.Add(tip);
        foot.Children.Add(note);
        _body.Children.Add(foot);

        // Clearing the cached state makes the refresh paint the newly built Start button even when
        // the hub state hasn't changed since the last tick.
        _lastState = "";
        RefreshStatus();
    }

    // ---------------- the hero ----------------

    private UIElement Hero(PlayPlan plan)
    {
        var top = new StackPanel();
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(new TextBlock { Text = "Play-by-Play", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = CommentaryWindow.Ink });
        // The badge shows the plan name in capitals, teal for the Free plan and gold for any other
        // plan.
        var badge = Chip(PlayFeatures.Name(plan).ToUpperInvariant(), plan == PlayPlan.Free ? TealInk : Gold);
        badge.Margin = new Thickness(10, 4, 0, 0);
        title.Children.Add(badge);
        top.Children.Add(title);
        top.Children.Add(Small("Your board, called out loud through this PC's speakers.", 13));

        var following = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        (_dot.Parent as Panel)?.Children.Remove(_dot);
        (_status.Parent as Panel)?.Children.Remove(_status);
        following.Children.Add(_dot);
        following.Children.Add(_status);
        top.Children.Add(following);

        // 🎙 marks the tickers it follows in full; the rest still get HIT / MISS.
        int full = PlayFeatures.FullTickers(plan);
        // Tickers are upper-cased and de-duplicated, so differently cased entries make one chip,
        // and at most 14 chips are drawn; followed membership is tested on the upper-cased form.
        var tickers = _hub.BoardTickers();
        var followed = PlayFeatures.FollowedOn(Play, tickers);
        var chips = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        foreach (var t in tickers.Select(x => x.ToUpperInvariant()).Distinct().Take(14))
        {
            bool on = followed.Contains(t);
            chips.Children.Add(new Border
            {
                Child = new TextBlock
                {
                    Text = (on ? "🎙 " : "") + t,
                    FontSize = 12,
                    FontWeight = on ? FontWeights.Bold : FontWeights.SemiBold,
                    Foreground = on ? TealBright : CommentaryWindow.Muted,
                },
                Background = on ? CommentaryWindow.Frozen("#1F2EC4B6") : Brushes.Transparent,
                BorderBrush = on ? CommentaryWindow.Frozen("#662EC4B6") : Edge,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(999),
                Padding = new Thickness(9, 2, 9, 3),
                Margin = new Thickness(0, 0, 6, 6),
            });
        }
        // The count line compares the followed count with the plan's full-ticker limit. For
        // example, 3 followed with a limit of 8 reads "Following 3 of 8".
        chips.Children.Add(Small(tickers.Count == 0
            ? "Add tickers to the dashboard: Play-by-Play follows your board."
            : $"Following {followed.Count} of {full} · 🎙 on a card to change", 12));
        top.Children.Add(chips);

        _start = new Button { FontSize = 16, FontWeight = FontWeights.Bold, Padding = new Thickness(18, 11, 18, 11), Cursor = Cursors.Hand };
        _start.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        // One button for both directions: StartStopAsync decides between stopping the demo,
        // stopping the running session or starting Play-by-Play.
        _start.Click += async (_, _) => await StartStopAsync();
        var buttons = new StackPanel { Width = 230, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(_start);
        // Two equal columns when a demo callback exists; otherwise one, so Mute fills the width.
        var bottom = new UniformGrid { Columns = RunDemo != null ? 2 : 1, Margin = new Thickness(0, 8, 0, 0) };
        if (RunDemo != null) bottom.Children.Add(Secondary("▶ Demo", async () => await RunDemo()));
        // Acts as a toggle. While MutedUntil is still in the future it passes TimeSpan.Zero;
        // otherwise it passes a 15 minute span.
        bottom.Children.Add(Secondary("🔇 Mute 15 min", () => _hub.MuteAndNotify(
            _hub.MutedUntil > DateTimeOffset.Now ? TimeSpan.Zero : TimeSpan.FromMinutes(15))));
        buttons.Children.Add(bottom);
        var hint = Small("Ctrl+Shift+P · also in the 🎙 menu", 11.5);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.Margin = new Thickness(0, 6, 0, 0);
        buttons.Children.Add(hint);

        // The text column stretches, and the auto column takes the fixed 230 px button stack.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(buttons, 1);
        row.Children.Add(top);
        row.Children.Add(buttons);

        _hero = new Border
        {
            Child = row,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            BorderBrush = CommentaryWindow.Frozen("#592EC4B6"),
            Padding = new Thickness(18, 16, 18, 16),
        };
        // A faint teal wash in the top-left corner, fading into the card colour.
        _hero.Background = new LinearGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(0x26, 0x2E, 0xC4, 0xB6), 0),
            new GradientStop(Color.FromRgb(0x13, 0x1D, 0x23), 0.6),
        }, new Point(0, 0), new Point(1, 1));
        return _hero;
    }

    // ---------------- cards ----------------

    private Border VoiceCard(PlayPlan plan)
    {
        // Status line under the card, where previews write what was said or why nothing played.
        var said = Small("", 11.5);
        var pickers = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 4) };
        foreach (var (who, tag, ink) in new[]
                 {
                     (Speaker.Riley, "clear, calm", Riley),
                     (Speaker.Max, "lively, upbeat", MaxInk),
                 })
        {
            // Each of the two speakers gets a clickable card, outlined teal when it is the current
            // voice.
            bool selected = Play.Voice == who;
            string shown = _hub.ShownName(who);
            // The round badge shows the first character of the shown name in upper case, or "?"
            // when the name is empty.
            var dot = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(19), Background = ink,
                Margin = new Thickness(0, 0, 10, 0),
                Child = new TextBlock
                {
                    Text = shown.Length > 0 ? shown[..1].ToUpperInvariant() : "?", FontWeight = FontWeights.Bold,
                    Foreground = OnTeal, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock { Text = shown, FontSize = 13.5, FontWeight = FontWeights.Bold, Foreground = CommentaryWindow.Ink });
            names.Children.Add(Small(tag, 11.5));
            // The preview switches Play.Voice to this speaker only for the length of the sample
            // and then restores the previous voice without saving, so listening doesn't change the
            // chosen voice.
            var preview = RoundPlay(async () =>
            {
                var before = Play.Voice;
                Play.Voice = who;
                await SpeakAsync("Nvidia's VWAP Push hits, up six-tenths in about four minutes.", said, raw: false);
                Play.Voice = before;
            });
            var row = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(dot, Dock.Left);
            DockPanel.SetDock(preview, Dock.Right);
            row.Children.Add(dot);
            row.Children.Add(preview);
            row.Children.Add(names);

            var card = new Border
            {
                Child = row,
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(10),
                Margin = new Thickness(0, 0, 8, 0),
                BorderBrush = selected ? TealInk : Edge,
                Background = selected ? CommentaryWindow.Frozen("#142EC4B6") : Field,
                Cursor = Cursors.Hand,
            };
            // Clicking the voice already chosen does nothing. Otherwise the choice is saved and
            // the whole page is re-rendered, so both card outlines and the Ready line update.
            card.MouseLeftButtonUp += (_, _) =>
            {
                if (Play.Voice == who) return;
                Play.Voice = who;
                Save();
                Render();
            };
            pickers.Children.Add(card);
        }
        // The natural-voice switch gets a DESK chip, and is therefore locked, when
        // PlayFeatures.NaturalVoices says the plan lacks it.
        return Card("🗣", "Voice", "Who calls your board. ▶ plays a sample line.",
            pickers, Toggle("Natural voice", "Human-sounding (Kokoro); otherwise the built-in Windows voice", Play.NaturalVoice, v => Play.NaturalVoice = v, PlayFeatures.NaturalVoices(plan) ? null : "DESK"),
            said);
    }

    private Border CallsCard()
    {
        // Both pickers write into the settings and save on every click: the first stores a
        // PlayCalls value and the second a Chattiness level.
        var calls = Segmented<PlayCalls>(new[]
        {
            ("Results only", PlayCalls.ResultsOnly), ("+ Setups firing", PlayCalls.Setups), ("Everything", PlayCalls.Everything),
        }, Play.Calls, v => Play.Calls = v);
        var saidHead = Small("HOW CHATTY", 11.5);
        saidHead.FontWeight = FontWeights.SemiBold;
        saidHead.Margin = new Thickness(0, 14, 0, 6);
        var chatty = Segmented<Chattiness>(new[]
        {
            ("Calm", Chattiness.Calm), ("Normal", Chattiness.Normal), ("Lively", Chattiness.Lively),
        }, Play.Chattiness, v => Play.Chattiness = v);
        return Card("📣", "What It Calls", "How much it says about the tickers you follow.",
            calls, saidHead, chatty);
    }

    /// <summary>
    /// Each feature gated by the plan gets a DESK chip and locks when the plan doesn't include it.
    /// The market check-in always carries a LATER chip, which shows only a muted badge and leaves
    /// the switch working.
    /// </summary>
    private Border ExtrasCard(PlayPlan plan) => Card("✨", "Extras", "Extra moments on the tickers you follow.",
        Toggle("Headlines", "New headlines on the tickers you follow", Play.Headlines, v => Play.Headlines = v),
        Toggle("Reactions & traps", "How the price took the news; stop runs and failed breakouts", Play.Reactions, v => Play.Reactions = v, PlayFeatures.Reactions(plan) ? null : "DESK"),
        Toggle("Pre-market", "Futures and pre-market movers before the bell", Play.Premarket, v => Play.Premarket = v, PlayFeatures.Premarket(plan) ? null : "DESK"),
        Toggle("Market check-in", "Every 30 min: “S&P up four-tenths, Nasdaq leading.”", Play.MarketCheck, v => Play.MarketCheck = v, "LATER"));

    private Border ScreenCard(PlayPlan plan)
    {
        var avatarOk = PlayFeatures.Avatar(plan);

        // The size, corner and hide-when-quiet options show only while the avatar is on and the
        // plan allows it; & on two bools gives the same result as && here.
        var avatarOptions = new StackPanel { Margin = new Thickness(0, 0, 0, 4), Visibility = Play.Avatar & avatarOk ? Visibility.Visible : Visibility.Collapsed };
        // Sizes are stored as "S", "M", "L" and corners as "left" or "right"; a stored value that
        // matches none of them leaves no cell highlighted.
        var size = Segmented<string>(new[] { ("Small", "S"), ("Medium", "M"), ("Large", "L") }, Play.AvatarSize, v => Play.AvatarSize = v);
        var corner = Segmented<string>(new[] { ("Bottom left", "left"), ("Bottom right", "right") }, Play.AvatarCorner, v => Play.AvatarCorner = v);
        avatarOptions.Children.Add(OptionRow("Size", size));
        avatarOptions.Children.Add(OptionRow("Corner", corner));
        avatarOptions.Children.Add(Toggle("Hide when quiet", "Fades out after 20 s with nothing said; back on the next line", Play.AvatarHideQuiet, v => Play.AvatarHideQuiet = v));
        // Each voice has its own picture folder under desk; a shared host_idle.png in desk also counts.
        var dir = _dataRoot is { Length: > 0 } root ? Path.Combine(CommentarySettings.FolderFor(root), "avatars", "desk") : "";
        // The speaker folder is desk/max for Max and desk/riley for every other voice. With no
        // data root both paths stay empty and the check below is skipped.
        string speaker = dir.Length > 0 ? Path.Combine(dir, Play.Voice == Speaker.Max ? "max" : "riley") : "";
        // The warning shows only when neither the voice's own host_idle.png nor the shared one in
        // desk exists. It is checked once per render, and picking another voice re-renders, which
        // checks again.
        if (dir.Length > 0 && !File.Exists(Path.Combine(speaker, "host_idle.png")) && !File.Exists(Path.Combine(dir, "host_idle.png")))
        {
            var miss = Small($"This voice's pictures aren't there yet: put host_idle.png and the other frames in {speaker} (see PROMPTS.md in desk).", 11.5);
            miss.Foreground = Gold;
            miss.Margin = new Thickness(0, 2, 0, 6);
            avatarOptions.Children.Add(miss);
        }

        // Besides storing the value, the setter shows or hides the option block in place without a
        // re-render.
        var avatar = Toggle("Visual avatar", "A cartoon host by the captions that talks, blinks and reacts", Play.Avatar, v =>
        {
            Play.Avatar = v;
            avatarOptions.Visibility = v ? Visibility.Visible : Visibility.Collapsed;
        }, avatarOk ? null : "DESK");

        return Card("🖥", "On Screen", "What shows on the dashboard while it talks.",
            Toggle("Caption strip", "Each line along the bottom, with what's next and ⏭ Skip", Play.Captions, v => Play.Captions = v),
            Toggle("Pop-up charts", "On HIT / MISS for followed tickers, in the middle of the dashboard", Play.PopupCharts, v => Play.PopupCharts = v),
            Toggle("Charts for the whole board", "Also for tickers you don't follow", Play.BoardCharts, v => Play.BoardCharts = v),
            avatar,
            avatarOptions);
    }

    /// <summary>
    /// A label fixed at 70 px wide, docked left, with the control filling the rest of the row.
    /// </summary>
    private static UIElement OptionRow(string label, UIElement control)
    {
        var head = Small(label, 12);
        head.Width = 70;
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4), LastChildFill = true };
        DockPanel.SetDock(head, Dock.Left);
        row.Children.Add(head);
        row.Children.Add(control);
        return row;
    }

    private Border PronunciationCard()
    {
        var said = Small("", 11.5);
        var table = new StackPanel();

        var header = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        PronColumns(header);
        var head0 = Small("WRITTEN", 11);
        head0.FontWeight = FontWeights.Bold;
        var head1 = Small("SAID AS", 11);
        head1.FontWeight = FontWeights.Bold;
        Grid.SetColumn(head1, 2);
        header.Children.Add(head0);
        header.Children.Add(head1);
        table.Children.Add(header);

        // Live list of the row text boxes in on-screen order; save rebuilds the whole map from it.
        var rows = new List<(TextBox Written, TextBox Spoken)>();

        // Every complete row becomes one entry; half-filled rows are left out.
        void save()
        {
            // Keys compare case-insensitively, and a later row overwrites an earlier one with the
            // same written text. Rows "abc" and "ABC" save as one entry holding the second row's
            // spoken form.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (w, s) in rows)
            {
                var key = w.Text.Trim();
                if (key.Length > 0 && s.Text.Trim().Length > 0)
                    map[key] = s.Text.Trim();
            }
            // The map replaces S.Pronunciations wholesale, so removed rows also disappear from the
            // saved settings.
            S.Pronunciations = map;
            Save();
        }

        void addRow(string written, string spoken, bool focus = false)
        {
            var g = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            PronColumns(g);
            var w = Input(written);
            var s = Input(spoken);
            // Either box saves the table when it loses focus, not on every keystroke.
            w.LostFocus += (_, _) => save();
            s.LostFocus += (_, _) => save();
            // The preview speaks the "said as" text raw, or the written text while "said as" is
            // blank, so it plays exactly what was typed without running the table over it again.
            var play = RoundPlay(async () =>
                await SpeakAsync(string.IsNullOrWhiteSpace(s.Text) ? w.Text : s.Text, said, raw: true));
            play.HorizontalAlignment = HorizontalAlignment.Center;
            var remove = new Button
            {
                Content = "✕", Width = 28, Height = 28, Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Foreground = CommentaryWindow.Muted,
                Cursor = Cursors.Hand, ToolTip = "Remove",
            };
            Grid.SetColumn(s, 2);
            Grid.SetColumn(play, 3);
            Grid.SetColumn(remove, 4);
            g.Children.Add(w);
            g.Children.Add(s);
            g.Children.Add(play);
            g.Children.Add(remove);
            // The same tuple is captured for removal, so ✕ drops this row from both the list and
            // the table and then saves the rest.
            var pair = (w, s);
            rows.Add(pair);
            remove.Click += (_, _) =>
            {
                rows.Remove(pair);
                table.Children.Remove(g);
                save();
            };
            table.Children.Add(g);
            // Focus is deferred to Input priority so the new box is already in the visual tree
            // when it takes keyboard focus.
            if (focus) Dispatcher.InvokeAsync(() => w.Focus(), DispatcherPriority.Input);
        }

        // Existing entries load sorted by written form, ignoring case.
        foreach (var (written, spoken) in S.Pronunciations.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            addRow(written, spoken);

        // A new empty row isn't saved until it is filled in, since save skips half-filled rows.
        var add = Secondary("＋ Add a word", () => addRow("", "", true));
        var fromBoard = Secondary("＋ Add from my board", () =>
        {
            // Tickers already present as a written form are skipped, compared trimmed and ignoring
            // case, so pressing the button again adds no duplicates.
            var have = new HashSet<string>(rows.Select(r => r.Written.Text.Trim()), StringComparer.OrdinalIgnoreCase);
            foreach (var t in _hub.BoardTickers().Select(x => x.ToUpperInvariant()).Distinct().Where(t => !have.Contains(t)))
            {
                // Uses the spelling from CommentaryNames.Guess when it returns one; otherwise the
                // ticker itself fills the spoken column until edited.
                var guess = CommentaryNames.Guess(t);
                addRow(t, guess is { Length: > 0 } ? guess : t);
            }
            save();
        });
        // A NaN width means Auto in WPF, so both buttons size to their text.
        add.Width = fromBoard.Width = double.NaN;
        add.Margin = new Thickness(0, 0, 8, 0);
        var tip = Small("Tip: spell it the way it sounds; spaces between letters spell it out.", 12);
        tip.Margin = new Thickness(8, 0, 0, 0);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(add);
        buttons.Children.Add(fromBoard);
        buttons.Children.Add(tip);

        return Card("🔤", "Pronunciation", "How the voice says tickers and names. Shared with Creator Studio, so you set it once.", table, buttons, said);
    }

    /// Column sizes for the pronunciation table, shared by its header and every row.
    private static void PronColumns(Grid g)
    {
        // The star columns share what the fixed 10, 44 and 32 px columns leave. In a 480 px row
        // that is 394 px: about 164 for the written box and 230 for the spoken one (ratio 1 :
        // 1.4).
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });    // the ▶ preview slot
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });   // the ✕ remove slot
    }

    private Border QuietCard()
    {
        // Both times are stored as trimmed text when the box loses focus. Nothing here parses or
        // checks them, so any entry is saved as typed.
        var from = Input(Play.QuietFrom);
        from.Width = 84;
        from.TextAlignment = TextAlignment.Center;
        from.LostFocus += (_, _) => { Play.QuietFrom = from.Text.Trim(); Save(); };
        var to = Input(Play.QuietTo);
        to.Width = 84;
        to.TextAlignment = TextAlignment.Center;
        to.LostFocus += (_, _) => { Play.QuietTo = to.Text.Trim(); Save(); };
        var range = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        range.Children.Add(from);
        range.Children.Add(Pad(Small("to", 12.5), 8));
        range.Children.Add(to);
        range.Children.Add(Pad(Small("ET", 12.5), 8));
        return Card("🌙", "Quiet Hours", "No voice in this window; captions and charts still show.",
            Toggle("Quiet hours", "Every trading day, Eastern Time", Play.QuietHours, v => Play.QuietHours = v),
            range);
    }

    private Border SetupCard()
    {
        // Two columns only when a demo callback exists, matching the optional demo button.
        var row = new UniformGrid { Columns = RunDemo != null ? 2 : 1 };
        // Clearing SetupDone and re-rendering swaps the page back to the three-step setup; the
        // other settings keep their values.
        var redo = Secondary("↺ Run the first-time setup again", () =>
        {
            Play.SetupDone = false;
            Save();
            Render();
        });
        redo.Margin = new Thickness(0, 0, 8, 0);
        row.Children.Add(redo);
        if (RunDemo != null) row.Children.Add(Secondary("▶ Demo (made-up prices)", async () => await RunDemo()));
        return Card("⚙", "Setup", "Start over with the 3-step setup, or try everything on made-up prices.", row);
    }

    /// <summary>What the next plan adds, or what the current plan already includes. The button to
    /// Creator Studio shows only on the top plan and only where the host can open it.</summary>
    private UIElement Banner(PlayPlan plan)
    {
        // The Creator Studio button needs both the Multi plan and a host callback.
        bool show = plan == PlayPlan.Multi && OpenCreatorStudio != null;
        // Free describes the Desk plan, Desk describes the Floor tier, and every other plan falls
        // to the last arm, which describes what it already includes.
        var (name, body, ink) = plan switch
        {
            PlayPlan.Free => ("More with Desk",
                "Natural voices, traps and reactions, pre-market, 8 tickers in full, and a talking avatar.",
                Gold),
            PlayPlan.Desk => ("Creator Studio · Floor",
                "Two avatars, Overlays and going live with OBS. Settings → Creator Studio shows what Floor adds.",
                CommentaryWindow.Frozen("#A98BFF")),
            _ => ("Creator Studio",
                "Your plan includes Creator Studio: two avatars, Overlays, sliders, music and the schedule. Play-by-Play pauses while a show runs.",
                CommentaryWindow.Frozen("#A98BFF")),
        };
        var row = new DockPanel { LastChildFill = true };
        if (show)
        {
            // The null-forgiving call relies on show, which is true only when OpenCreatorStudio
            // was set.
            var action = Secondary("Open Creator Studio ›", () => OpenCreatorStudio!());
            action.Width = double.NaN;
            action.FontWeight = FontWeights.Bold;
            DockPanel.SetDock(action, Dock.Right);
            row.Children.Add(action);
        }
        var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
        text.Inlines.Add(new Run(name + "   ") { FontWeight = FontWeights.Bold, Foreground = ink, FontSize = 13.5 });
        text.Inlines.Add(new Run(body) { Foreground = CommentaryWindow.Soft });
        row.Children.Add(text);
        // Border and wash reuse the ink's RGB, with alpha 0x80 (about half opaque) for the border
        // and 0x10 (about 6% opaque) for the background.
        return new Border
        {
            Child = row,
            Margin = new Thickness(0, 14, 0, 0),
            Padding = new Thickness(16, 11, 12, 11),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x80, ink.Color.R, ink.Color.G, ink.Color.B)),
            Background = new SolidColorBrush(Color.FromArgb(0x10, ink.Color.R, ink.Color.G, ink.Color.B)),
        };
    }

    // ---------------- setup ----------------

    private UIElement Setup(PlayPlan plan)
    {
        var said = Small("", 11.5);
        // The voice dropdown writes Play.Voice directly. The calls picker below passes save:
        // false, so its choice is persisted only when one of the finish buttons calls Save.
        var voices = CommentaryWindow.Pick(new[]
        {
            ($"{_hub.ShownName(Speaker.Riley)} · clear, calm (recommended)", Speaker.Riley),
            ($"{_hub.ShownName(Speaker.Max)} · lively, upbeat", Speaker.Max),
        }, Play.Voice, v => Play.Voice = v, 280);
        // Speaks with whichever voice is picked at the moment of the click.
        var hear = Secondary("▶ Hear it", async () =>
            await SpeakAsync("Nvidia's VWAP Push hits, up six-tenths in about four minutes.", said, raw: false));
        hear.Width = double.NaN;
        hear.Margin = new Thickness(8, 0, 0, 0);
        var voiceRow = new StackPanel { Orientation = Orientation.Horizontal };
        voiceRow.Children.Add(voices);
        voiceRow.Children.Add(hear);

        var calls = Segmented<PlayCalls>(new[]
        {
            ("Just results", PlayCalls.ResultsOnly),
            ("+ Setups firing (recommended)", PlayCalls.Setups),
            ("Everything", PlayCalls.Everything),
        }, Play.Calls, v => Play.Calls = v, save: false);

        var go = new Button { Content = "▶ Done, Start Play-by-Play", FontSize = 14, FontWeight = FontWeights.Bold, Padding = new Thickness(18, 9, 18, 9), HorizontalAlignment = HorizontalAlignment.Left };
        go.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        // Order matters here. Marking setup done and rendering first builds the hero and its Start
        // button, so StartStopAsync has a button to disable and the status refresh has one to
        // paint.
        go.Click += async (_, _) => { Play.SetupDone = true; Save(); Render(); await StartStopAsync(); };
        // Finishes setup the same way but leaves Play-by-Play stopped.
        var later = Secondary("Set up without starting", () => { Play.SetupDone = true; Save(); Render(); });
        later.Width = double.NaN;
        later.Margin = new Thickness(10, 0, 0, 0);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 14, 0, 0) };
        buttons.Children.Add(go);
        buttons.Children.Add(later);

        Func<string, TextBlock> head = t => new TextBlock
        {
            Text = t, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = CommentaryWindow.Ink,
            Margin = new Thickness(0, 12, 0, 6),
        };
        return Card("🎙", "Set Up Play-by-Play · 3 Steps", "Your board, called out loud. It takes a minute.",
            head("1. Pick who calls your board"), voiceRow, said,
            head("2. What should it call out?"), calls,
            head("3. That's it"),
            Small($"It follows {PlayFeatures.FullTickers(plan)} tickers on your board (🎙 on a card picks which) and calls HIT / MISS on the rest, through this PC's speakers. Prices are never spoken. For education only, not financial advice.", 12.5),
            buttons);
    }

    private async Task StartStopAsync()
    {
        // A running demo takes priority, and the click only stops it.
        if (_hub.PlayDemoRunning) { _hub.StopPlayDemo(); return; }
        if (_hub.Running)
        {
            // The stop task is taken before awaiting so the status can repaint while stopping and
            // again once the task finishes; Started is then invoked with null.
            var task = _hub.StopByUserAsync();
            RefreshStatus();
            await task;
            RefreshStatus();
            Started?.Invoke(null);
            return;
        }
        // Settings are saved before the hub reads them, so the session starts from what is
        // persisted.
        Save();
        // The button stays disabled during the start call, which blocks a second click.
        if (_start != null) _start.IsEnabled = false;
        var error = await _hub.StartPlayByPlayAsync(S);
        if (_start != null) _start.IsEnabled = true;
        if (error != null)
        {
            // A start error replaces the status text in gold. The "err" state then stops
            // RefreshStatus from overwriting it until Play-by-Play runs or the page is
            // re-rendered.
            _status.Text = error;
            _status.Foreground = Gold;
            _lastState = "err";
        }
        // Started receives the error text, or null on success.
        Started?.Invoke(error);
        RefreshStatus();
    }

    private void RefreshStatus()
    {
        // Does nothing before a hero has been built or while the panel is hidden.
        if (_start == null || !IsVisible) return;
        bool running = _hub.PlayRunning;
        bool demo = _hub.PlayDemoRunning;
        // The hub running while Play-by-Play isn't running is read as a Creator Studio show.
        bool studio = _hub.Running && !running;
        bool muted = _hub.MutedUntil > DateTimeOffset.Now;
        int waiting = running ? _hub.PlayWaiting : 0;
        // Builds a state key where the first match wins: studio, then demo, then playing with the
        // waiting count and mute flag folded in (for example "play2True"), otherwise ready. Any
        // change in the count or the mute flag therefore repaints.
        var state = studio ? "studio"
            : demo ? "demo"
            : running ? $"play{waiting}{muted}"
            : "ready";
        // Skips repainting when nothing changed, and holds an error while not running, so the
        // timer doesn't restart the dot animation or wipe the error every second.
        if (state == _lastState || (_lastState == "err" && !running)) return;
        _lastState = state;

        _start.Content = demo ? "■ Stop the Demo" : running ? "■ Stop" : "▶ Start Play-by-Play";
        // Start is disabled during a studio show.
        _start.IsEnabled = !studio;
        // The mute suffix formats MutedUntil with invariant "h:mm tt", such as "2:45 PM". The
        // ready line names the voice, the calls level and the chattiness in lower case.
        _status.Text = studio ? "A Creator Studio show is running; Play-by-Play is off until it stops."
            : demo ? "Demo on made-up prices · Esc stops it"
            : running ? "Calling your board" + (waiting > 0 ? $" · {waiting} waiting" : "") + (muted ? " · muted until " + _hub.MutedUntil.ToString("h:mm tt", CultureInfo.InvariantCulture) : "")
            : $"Ready · {_hub.ShownName(Play.Voice)} · {(Play.Calls switch { PlayCalls.ResultsOnly => "results", PlayCalls.Everything => "everything", _ => "results + setups" })} · {Play.Chattiness.ToString().ToLowerInvariant()}";
        _status.Foreground = running ? TealBright : CommentaryWindow.Soft;
        _dot.Fill = running ? TealBright : demo ? Gold : CommentaryWindow.Muted;
        // While running, the dot's opacity fades from 1 to 0.3 over 0.8 s and back, forever;
        // passing null clears any running animation.
        _dot.BeginAnimation(OpacityProperty, running
            ? new DoubleAnimation(1, 0.3, TimeSpan.FromSeconds(0.8)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }

    // ---------------- actions ----------------

    /// <summary>Speaks a sample line in the chosen voice and shows what was said and which engine
    /// said it, or why nothing played.</summary>
    private async Task SpeakAsync(string text, TextBlock said, bool raw = false)
    {
        // The voice is read from the current settings, so a temporarily swapped Play.Voice is
        // picked up here.
        var voice = CommentaryHub.PlayVoice(S);
        // Non-raw text goes through the pronunciation table first, while raw text is spoken as
        // given. The line shown afterwards is always the original text.
        var outText = raw ? text : Pronounce.Spoken(text, S.Pronunciations);
        said.Text = "Speaking…";
        // No cancellation token is passed, so a synthesis that has started runs to its end.
        var (wav, reason) = await _speech.SpeakAsync(voice, outText, CancellationToken.None);
        said.Text = wav != null
            ? "“" + text + "”" + (voice.Engine == SpeechEngine.Windows ? "  · built-in Windows voice" : "  · natural voice")
            : reason ?? "No audio.";
        if (wav == null) return;
        // PlaySync blocks, so playback runs on a pool thread to keep the UI responsive. The listed
        // playback errors are swallowed and the status line is left as it was.
        await Task.Run(() =>
        {
            try
            {
                using var stream = new MemoryStream(wav);
                using var player = new System.Media.SoundPlayer(stream);
                player.PlaySync();
            }
            catch (Exception e) when (e is InvalidOperationException or IOException or TimeoutException)
            { }
        });
    }

    // ---------------- small builders ----------------

    private static TextBlock Small(string text, double size = 12) => new()
    {
        Text = text, FontSize = size, Foreground = CommentaryWindow.Muted,
        TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Sets equal left and right margins with none vertically, and returns the same element so it
    /// can be used inline.
    /// </summary>
    private static FrameworkElement Pad(FrameworkElement e, double side)
    {
        e.Margin = new Thickness(side, 0, side, 0);
        return e;
    }

    /// <summary>
    /// Builds a header with an icon tile and title, then a muted hint line, then the given children
    /// stacked in order.
    /// </summary>
    private static Border Card(string icon, string title, string hint, params UIElement[] children)
    {
        var stack = new StackPanel();
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new Border
        {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(8), Background = Field,
            Margin = new Thickness(0, 0, 8, 0),
            Child = new TextBlock { Text = icon, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        head.Children.Add(new TextBlock { Text = title, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = CommentaryWindow.Ink, VerticalAlignment = VerticalAlignment.Center });
        stack.Children.Add(head);
        var h = Small(hint);
        h.Margin = new Thickness(0, 4, 0, 10);
        stack.Children.Add(h);
        foreach (var child in children) stack.Children.Add(child);
        return new Border
        {
            Child = stack, Background = CardBg, BorderBrush = Edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 14),
        };
    }

    private static Border Chip(string text, Brush ink) => new()
    {
        Child = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeights.Bold, Foreground = ink },
        BorderBrush = ink, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 0, 6, 1),
        VerticalAlignment = VerticalAlignment.Center,
    };

    // A switch row; a DESK chip locks it (dimmed, never on) and says which plan turns it on.
    private UIElement Toggle(string title, string description, bool value, Action<bool> set, string? chip = null)
    {
        // Only the DESK chip locks the switch; any other chip text, such as LATER, is a muted
        // badge on a working switch.
        bool locked = chip == "DESK";
        var texts = new StackPanel { Opacity = locked ? 0.55 : 1 };
        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = CommentaryWindow.Ink, VerticalAlignment = VerticalAlignment.Center });
        if (chip != null)
        {
            var badge = Chip(chip, chip == "DESK" ? Gold : CommentaryWindow.Muted);
            badge.Margin = new Thickness(8, 0, 0, 0);
            head.Children.Add(badge);
        }
        texts.Children.Add(head);
        texts.Children.Add(Small(description));

        // A locked switch always draws as off, whatever the stored value, and the stored value
        // itself is left unchanged.
        bool on = value && !locked;
        // Margins of 3 and 21 put the 16 px knob at the left or right end of the 40 px track: 21 +
        // 16 + 3 = 40.
        var knob = new System.Windows.Shapes.Ellipse { Width = 16, Height = 16, Fill = on ? OnTeal : Knob, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(on ? 21 : 3, 0, 0, 0) };
        var track = new Border
        {
            Width = 40, Height = 22, CornerRadius = new CornerRadius(11), Background = on ? TealInk : SwitchOff,
            Child = knob, VerticalAlignment = VerticalAlignment.Center,
            Cursor = locked ? Cursors.No : Cursors.Hand, Opacity = locked ? 0.4 : 1,
        };
        if (locked)
        {
            track.ToolTip = "Included with the Desk plan";
        }
        else
        {
            track.MouseLeftButtonUp += (_, _) =>
            {
                // The click flips the captured state, repaints the knob and track in place, then
                // writes and saves without re-rendering the page.
                on = !on;
                knob.Margin = new Thickness(on ? 21 : 3, 0, 0, 0);
                knob.Fill = on ? OnTeal : Knob;
                track.Background = on ? TealInk : SwitchOff;
                set(on);
                Save();
            };
        }

        var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 9, 0, 9) };
        DockPanel.SetDock(track, Dock.Right);
        row.Children.Add(track);
        texts.Margin = new Thickness(0, 0, 12, 0);
        row.Children.Add(texts);
        // A one-pixel top line separates consecutive switch rows.
        return new Border { Child = row, BorderBrush = RowLine, BorderThickness = new Thickness(0, 1, 0, 0) };
    }

    /// <summary>A one-row segmented picker; the picked cell is teal.</summary>
    private Border Segmented<T>(IEnumerable<(string Label, T Value)> items, T current, Action<T> set, bool save = true)
    {
        // A single row gives every option an equal-width cell on one line.
        var strip = new UniformGrid { Rows = 1 };
        var all = new List<(Border Cell, TextBlock Text, T Value)>();
        foreach (var (label, value) in items)
        {
            var text = new TextBlock
            {
                Text = label, FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var cell = new Border
            {
                Child = text, CornerRadius = new CornerRadius(8), Padding = new Thickness(6, 7, 6, 7),
                Margin = new Thickness(2), Cursor = Cursors.Hand,
            };
            all.Add((cell, text, value));
            strip.Children.Add(cell);
        }

        void paint(T picked)
        {
            foreach (var (cell, text, value) in all)
            {
                // Cells compare by the default equality for T, so the highlight follows the value,
                // not the label text.
                bool isPicked = EqualityComparer<T>.Default.Equals(value, picked);
                cell.Background = isPicked ? TealInk : Brushes.Transparent;
                text.Foreground = isPicked ? OnTeal : CommentaryWindow.Soft;
                text.FontWeight = isPicked ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        foreach (var (cell, _, value) in all)
        {
            // Each click stores the value, repaints every cell, and saves unless save was false.
            cell.MouseLeftButtonUp += (_, _) =>
            {
                set(value);
                paint(value);
                if (save) Save();
            };
        }
        paint(current);
        return new Border
        {
            Child = strip, Background = Field, BorderBrush = Edge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(1),
        };
    }

    private static Button Secondary(string text, Action click)
    {
        var b = new Button { Content = text, Padding = new Thickness(10, 7, 10, 7), FontSize = 12.5, Cursor = Cursors.Hand };
        b.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>A round ▶ button that plays a sample.</summary>
    private static Button RoundPlay(Func<Task> click)
    {
        var b = new Button { Width = 30, Height = 30, Cursor = Cursors.Hand, ToolTip = "Hear it", VerticalAlignment = VerticalAlignment.Center };
        b.Content = new TextBlock { Text = "▶", FontSize = 11, Foreground = TealBright, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The template replaces the default button chrome with a rounded border whose radius of 15
        // is half the 30 px size. This draws a circle around the centred content.
        var ring = new FrameworkElementFactory(typeof(Border));
        ring.SetValue(Border.CornerRadiusProperty, new CornerRadius(15));
        ring.SetValue(Border.BackgroundProperty, CommentaryWindow.Frozen("#0F181D"));
        ring.SetValue(Border.BorderBrushProperty, Edge);
        ring.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        var face = new FrameworkElementFactory(typeof(ContentPresenter));
        face.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        face.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        ring.AppendChild(face);
        b.Template = new ControlTemplate(typeof(Button)) { VisualTree = ring };
        b.Click += async (_, _) => await click();
        return b;
    }

    private static TextBox Input(string text) => new()
    {
        Text = text, Height = 32, Padding = new Thickness(8, 0, 8, 0),
        VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13,
        Foreground = CommentaryWindow.Ink, CaretBrush = CommentaryWindow.Ink,
        Background = Field, BorderBrush = Edge, BorderThickness = new Thickness(1),
    };

}
