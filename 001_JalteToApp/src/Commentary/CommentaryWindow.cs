/*
 * Builds the commentary window's settings panels for air time, catch-ups, avatar sets and talking
 * avatars. Each builder returns a labeled group whose pickers and check boxes write the chosen
 * value back into the window's settings through a setter lambda; only some of those lambdas also
 * call SaveSettings. The avatar-set panels read set names, catalogs and the avatars folder from
 * the hub. They subscribe once to the hub's AvatarsChanged event and drop it when the window
 * closes. RenderAvatarPacks rebuilds its body from scratch, and per-set voice entries live in a
 * dictionary keyed by set and voice that is created on first use.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JalteTo.Core.Commentary;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Windows.Threading;

namespace JalteTo.App.Commentary;

public sealed partial class CommentaryWindow : Window
{
    /// <summary>
    /// Supplies the avatar set names, each set's catalog, the avatars folder, ReloadAvatars and the
    /// AvatarsChanged event used below.
    /// </summary>
    private readonly CommentaryHub _hub;
    private readonly string _dataRoot;
    private readonly IReadOnlyList<string> _board;
    private readonly CommentarySettings _s;
    private readonly HttpClient _http;
    private readonly SpeechEngines _speech;
    private readonly StackPanel _tabBar;
    private readonly ContentControl _pane;
    /// <summary>
    /// Keyed by string; each entry keeps a tab's border, its label and the content shown for it.
    /// </summary>
    private readonly Dictionary<string, (Border Tab, TextBlock Label, UIElement Content)> _tabs = new();
    private readonly ContentControl _watchTable;
    private readonly TextBlock _watchCount;
    private readonly TextBox _logBox;
    private readonly TextBlock _status;
    private readonly Button _startButton, _startNoRecButton, _startStreamButton, _recapButton, _testButton, _demoButton;
    private readonly TextBlock _chkCommentary, _chkPages, _chkObs;
    private string _demoProgress = "";
    private bool _demoWithOllama;
    private CheckBox? _demoOllamaBox;
    private readonly TextBlock _diag;
    private readonly Button _previewButton;
    private readonly StackPanel _urls;
    private readonly PasswordBox _obsPassword;
    private readonly DispatcherTimer _refresh;
    private readonly StackPanel _annRows;
    private readonly TextBlock _annNext;
    private readonly TextBlock _annToday;
    private int _annTodayCount;
    /// <summary>
    /// One tile per layout mode, keyed by that mode.
    /// </summary>
    private readonly Dictionary<CommentaryLayoutMode, Border> _layoutTiles;
    private readonly TextBlock _layoutNote;
    private readonly ContentControl _musicHost;
    private readonly TextBlock _musicNote;
    private Border _studioBar = null!;
    private int _reportDays;
    private bool _reportTests;
    private bool _reportScheduled;
    private readonly WrapPanel _reportTiles;
    private readonly DataGrid _reportGrid;
    private readonly TextBlock _reportNote;
    private List<SessionRow> _reportRows = new();
    private readonly TextBlock _schedNext, _schedToday, _schedChecks;
    private readonly ContentControl _schedTargets;
    private Button _skipButton;
    private readonly Dictionary<string, CheckBox> _sessionOn;
    private readonly TextBlock _sliderNote;
    private readonly StackPanel _ceoList;
    private readonly TextBlock _ceoNewsStatus, _xStatus;

    /// <summary>What gets spoken and how it's paced (one row per AirGroup).</summary>
    private Border AirTimeGroup()
    {
        // The budget row comes first, then one row per AirTime group, then the build-up row, in
        // that order on screen.
        var rows = new List<(string Label, UIElement Control)>
        {
            ("Talk budget", Pick(new[]
            {
                ("Light: about 20 lines an hour, 45 s of quiet between", TalkBudget.Light),
                ("Normal: about 35 lines an hour, 25 s of quiet", TalkBudget.Normal),
                ("Busy: about 55 lines an hour, 12 s of quiet", TalkBudget.Busy),
                ("Custom: Max lines per hour + Chattiness", TalkBudget.Custom),
            }, _s.Budget, v => _s.Budget = v, 380)),
        };
        foreach (var group in AirTime.Groups)
        {
            UIElement control;
            // A fixed group gets plain text instead of a picker, so its mode can't be changed from
            // this panel.
            if (group.Fixed)
            {
                control = Text("Always (results always go out)", Soft, 12);
            }
            else
            {
                // A group with no stored mode shows its own Default. Clearing the stored map, as
                // the reset button does, therefore brings every group back to its default.
                var current = _s.Air.TryGetValue(group.Key, out var mode) ? mode : group.Default;
                control = Pick(AirChoices, current, v => _s.Air[group.Key] = v, 190);
            }
            rows.Add((group.Label, control));
        }
        // Three pickers share one row: how often the same stock and setup may repeat, the hourly
        // cap, and how long a setup must hold before it is spoken.
        rows.Add(("Build-ups", Line(
            Pick(new[] { ("Same stock + setup: every 15 min", 15), ("every 30 min", 30), ("every 60 min", 60) },
                _s.BuildUpEveryMinutes, v => _s.BuildUpEveryMinutes = v, 220),
            Pick(new[] { ("at most 3 an hour", 3), ("6 an hour", 6), ("10 an hour", 10), ("20 an hour", 20) },
                _s.BuildUpsPerHour, v => _s.BuildUpsPerHour = v, 150),
            Pick(new[] { ("right away", 0), ("after holding 15 s", 15), ("after holding 30 s", 30), ("after holding 60 s", 60) },
                _s.BuildUpHoldSeconds, v => _s.BuildUpHoldSeconds = v, 160))));

        // Neither button rebuilds the pickers above, so they keep showing the old values until the
        // window is reopened; the note text says so.
        var defaults = SmallButton("Reset to the defaults");
        var classic = SmallButton("Speak everything (as before)");
        var note = Text("", Soft, 12);
        defaults.Click += (_, _) =>
        {
            // Only the air map and the budget are reset here. The build-up choices and the
            // catch-up settings keep their values.
            _s.Air.Clear();
            _s.Budget = TalkBudget.Normal;
            note.Text = "Defaults restored. Reopen the window to see them in the lists.";
        };
        classic.Click += (_, _) =>
        {
            _s.ClassicAirTime();
            note.Text = "Everything is spoken as it happens again, with your own pacing. Reopen the window to see it in the lists.";
        };
        return Group("WHAT GETS AIR (TONE DOWN THE MINUTE-BY-MINUTE CALLOUTS)",
            Form(rows.ToArray()),
            Line(defaults, classic),
            note,
            Text("Always: said as it happens. When quiet: only after a quiet spell, within the budget. "
                + "Roundup only: collected into \"In the last minute: …\" lines (Lines → Small moves). "
                + "Never: not spoken, still on screen and in the session log. Results always go out. "
                + "The Report tab shows lines per hour, so you can see the effect.", Muted, 11.5));
    }

    /// <summary>
    /// One picker drives two settings. The initial value is "off" whenever catch-ups are disabled,
    /// whatever the style. Choosing "one" sets catch-ups on with the One style. Choosing "off" sets
    /// catch-ups off and the style to Grouped.
    /// </summary>
    private Border CatchUpGroup() => Group("CATCH-UPS (MOMENTS MISSED WHILE THE VOICES WERE BUSY)",
        Form(
            ("Catch-ups", Pick(new[]
            {
                ("Grouped: by kind, stocks listed", "grouped"), ("One at a time", "one"), ("Off", "off"),
            }, !_s.CatchUps ? "off" : _s.CatchUpStyle == CatchUpStyle.Grouped ? "grouped" : "one",
                v => { _s.CatchUps = v != "off"; _s.CatchUpStyle = v == "one" ? CatchUpStyle.One : CatchUpStyle.Grouped; }, 260)),
            ("How far back", Pick(new[] { ("5 min", 5), ("10 min", 10), ("15 min", 15) },
                _s.CatchUpMinutes, v => _s.CatchUpMinutes = v, 110)),
            ("At most every", Pick(new[] { ("1 min", 60), ("2 min", 120), ("3 min", 180) },
                _s.CatchUpEverySeconds, v => _s.CatchUpEverySeconds = v, 110)),
            ("Stocks per group", Pick(new[] { ("3", 3), ("4", 4), ("6", 6) },
                _s.CatchUpListMax, v => _s.CatchUpListMax = v, 80)),
            ("Include", Line(Check("New highs / lows, VWAP crosses, fast moves", _s.CatchUpMoves, v => _s.CatchUpMoves = v),
                Check("Signals (chips)", _s.CatchUpSignals, v => _s.CatchUpSignals = v))),
            ("On screen", Check("\"Catching up\" band on the Slider source", _s.CatchUpBand, v => _s.CatchUpBand = v))),
        Text("Grouped: \"While we were busy: Apple and Meta hit their targets; Micron missed; setups fired on "
            + "Nvidia, AMD and Tesla.\" Results come first, then fires and completes, then the rest. Results, "
            + "fires, cube completes, traps and headlines are always included; moments set to Never under "
            + "WHAT GETS AIR never come back.", Muted, 11.5));

    /// <summary>
    /// Rebuilt by RenderAvatarPacks on each call; AvatarPacksGroup places it in the AVATAR SETS
    /// group.
    /// </summary>
    private readonly StackPanel _packsBody;
    /// <summary>
    /// Ensures the AvatarsChanged handler is attached at most once, however often the group is
    /// built.
    /// </summary>
    private bool _packsHooked;
    /// <summary>
    /// Shows the result of opening the avatars folder, including the error message when that fails.
    /// </summary>
    private readonly TextBlock _avatarFound;
    private bool _avatarHooked;

    private UIElement AvatarPacksGroup()
    {
        // The handler is removed again on Closed, so the hub's event no longer reaches this window
        // once it has closed.
        if (!_packsHooked)
        {
            _packsHooked = true;
            _hub.AvatarsChanged += AvatarsChanged;
            Closed += (_, _) => _hub.AvatarsChanged -= AvatarsChanged;
        }
        RenderAvatarPacks();
        return Group("AVATAR SETS", Help(
                "An avatar set is a subfolder of the avatars folder with its own Max_ / Riley_ images and videos "
                + "(same names as always, e.g. Riley_13_calm_idle.webm), so each presenter can have different looks: "
                + "\"Studio\", \"Casual\", \"Riley v2\" …",
                "The files directly in the avatars folder are the main set. A set that has no files for a voice falls "
                + "back to the main folder for that voice. Folders named live, source or starting with _ are not sets.",
                "A scheduled session can use other sets: Schedule → Avatar sets. New folders show up here by themselves.",
                "Each set can give a presenter its own name on screen and its own voice (below), so a different look can "
                + "sound different. The files keep their Max_ / Riley_ names either way."),
            _packsBody);
    }

    /// <summary>
    /// Lists the choices for a set picker. The empty value is labeled "Voices tab" in the schedule
    /// list, where "(main)" names the main folder. Elsewhere the empty value is labeled as the main
    /// folder. The named sets follow in the hub's order.
    /// </summary>
    private IEnumerable<(string Label, string Value)> PackChoices(bool forSchedule)
    {
        if (forSchedule)
        {
            yield return ("Voices tab", "");
            yield return ("Main folder", "(main)");
        }
        else
            yield return ("Main avatars folder", "");
        foreach (var name in _hub.AvatarPackNames)
            yield return (name, name);
    }

    private void RenderAvatarPacks()
    {
        // Clearing first lets repeated calls replace the pickers, summary and voice panels instead
        // of adding to them.
        _packsBody.Children.Clear();
        // Unlike most pickers in this window, these two save the settings as soon as a choice is
        // made.
        _packsBody.Children.Add(Form(
            ("Max", Pick(PackChoices(false).ToArray(), _s.AvatarPackMax, v => { _s.AvatarPackMax = v; SaveSettings(); }, 260)),
            ("Riley", Pick(PackChoices(false).ToArray(), _s.AvatarPackRiley, v => { _s.AvatarPackRiley = v; SaveSettings(); }, 260))));
        var summary = new System.Text.StringBuilder();
        // The empty name stands for the main folder and is listed before the named sets. A set
        // with no catalog is skipped.
        foreach (var pack in new[] { "" }.Concat(_hub.AvatarPackNames))
        {
            var cat = _hub.AvatarPackCatalog(pack);
            if (cat is null) continue;
            // Example: three sets for a voice, one of them with video, gives "3 sets (1 with
            // video) · " followed by that voice's moods joined by commas. A voice with no sets
            // gives "none".
            string Voice(string v)
            {
                var sets = cat.Sets[v];
                if (sets.Count == 0) return "none";
                var videos = sets.Count(x => x.HasVideo);
                return sets.Count + (sets.Count == 1 ? " set" : " sets") + (videos > 0 ? $" ({videos} with video)" : "")
                    + " · " + string.Join(", ", cat.Moods(v));
            }
            summary.AppendLine((pack.Length == 0 ? "Main folder" : pack) + ": Max " + Voice("max") + " · Riley " + Voice("riley"));
        }
        if (_hub.AvatarPackNames.Count == 0)
            summary.AppendLine("No extra sets yet: make a subfolder in the avatars folder (e.g. avatars\\Studio) and put Max_ / Riley_ files in it.");
        summary.Append("Folder: " + _hub.AvatarFolder);
        var summaryLine = Text(summary.ToString(), Muted, 11.5);
        summaryLine.Margin = new Thickness(0, 6, 0, 0);
        _packsBody.Children.Add(summaryLine);
        // Only named sets get a names-and-voices panel; the main folder has none.
        foreach (var pack in _hub.AvatarPackNames)
            _packsBody.Children.Add(PackVoicesPanel(pack));
    }

    /// <summary>One set's two voice columns (Max, Riley) under the set's heading.</summary>
    private UIElement PackVoicesPanel(string pack)
    {
        // Two equal grid columns. Max sits in the default column 0 and Riley is moved to column 1,
        // with 6 px margins on the facing sides.
        var panel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(Text($"SET \"{pack}\" · NAMES AND VOICES", Soft, 12, true));
        var columns = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        columns.ColumnDefinitions.Add(new ColumnDefinition());
        var max = PackVoiceColumn(pack, Speaker.Max);
        var riley = PackVoiceColumn(pack, Speaker.Riley);
        max.Margin = new Thickness(0, 0, 6, 0);
        riley.Margin = new Thickness(6, 0, 0, 0);
        Grid.SetColumn(riley, 1);
        columns.Children.Add(max);
        columns.Children.Add(riley);
        panel.Children.Add(columns);
        return panel;
    }

    /// <summary>One voice of one set: name box, voice dropdown and that voice's card.</summary>
    private FrameworkElement PackVoiceColumn(string pack, Speaker who)
    {
        var isMax = who == Speaker.Max;
        var voice = isMax ? "max" : "riley";
        var personaName = PresenterNames.Default(who);
        // Each set and voice pair has one entry in the per-set voice dictionary. The dictionary is
        // created here if missing, so later lookups and writes need no null check.
        var key = PresenterNames.Key(pack, voice);
        _s.PackVoices ??= new();
        var pv = _s.PackVoices.TryGetValue(key, out var existing) ? existing : null;
        // The main voice card for this speaker. It supplies the values the per-set card is built
        // from.
        var main = isMax ? _s.Max : _s.Riley;
        var name = Field(150, pv?.ShownName ?? "");
        name.ToolTip = $"Shown on the overlay and said in the lines while this set is on. Blank = the {personaName} voice card's name.";
        // The name is saved only when focus leaves the box. Unchanged text compared with the name
        // loaded when the column was built skips the save.
        name.LostFocus += (_, _) =>
        {
            var text = name.Text.Trim();
            if (text == (pv?.ShownName ?? "")) return;
            // When the column was built with no entry, the dictionary is looked up again. A second
            // edit then updates the entry the first edit stored instead of replacing it.
            var existingPv = pv ?? (_s.PackVoices.TryGetValue(key, out var now) ? now : new AvatarPackVoice());
            existingPv.ShownName = text;
            _s.PackVoices[key] = existingPv;
            SaveSettings();
            AvatarsChanged();
        };
        var cardHost = new Border { Margin = new Thickness(0, 6, 0, 0) };
        // Declared before it is assigned because ApplyPackVoice, turned into a delegate in the
        // Pick call, reaches RenderPackCard, which captures voiceBox. C# needs every captured
        // local definitely assigned at that point.
        ComboBox voiceBox = null!;
        voiceBox = Pick(new[] { ($"Same as the {personaName} voice card", false), ("Its own voice", true) },
            pv?.OwnVoice ?? false, ApplyPackVoice, 230);
        // Switching stores the choice, saves, raises the avatar change, redraws the avatar list
        // and rebuilds this column's card.
        void ApplyPackVoice(bool on)
        {
            var existingPv = pv ?? (_s.PackVoices.TryGetValue(key, out var now) ? now : new AvatarPackVoice());
            existingPv.OwnVoice = on;
            _s.PackVoices[key] = existingPv;
            SaveSettings();
            AvatarsChanged();
            RenderAvatarSets();
            RenderPackCard();
        }
        // Fills the card host once when the column is built; later calls come from ApplyPackVoice.
        RenderPackCard();
        void RenderPackCard()
        {
            // When the set doesn't have its own voice, the host stays empty after this, so only
            // the name box and voice dropdown show.
            cardHost.Child = null;
            // BuildVoice takes the main card's Voice, Pitch and Energy for either speaker. Keep
            // this mapping in step with BuildVoice's parameters.
            var card = BuildVoice(isMax ? "Max" : "Riley", main?.Voice,
                main?.Pitch, main?.Energy, main?.Ear, main?.Mouth, isMax ? "#20F3E4" : "#FF4DD8", voice
            );
            var focusPick = Pick(FocusChoices, main?.Focus ?? CommentaryVoice.FocusAll, v =>
            {
                if (main is null) return;
                main.Focus = v;
                // Example: a Max column whose focus is neither "both" nor "none" stores "max" as
                // the companion; either of those two choices stores an empty companion.
                main.Companion = (v == CommentaryVoice.FocusBoth || v == CommentaryVoice.FocusNone) ? "" : personaName.ToLowerInvariant();
            });
            var ownVoice = pv?.OwnVoice ?? false;
            if (ownVoice)
            {
                // Expects the card to wrap a StackPanel. The tooltip is set only when that panel's
                // last child is a Grid holding an element in column 0.
                var editor = (StackPanel)card!.Child!;
                var needFocus = isMax ? "Riley" : "Max";
                if (editor.Children[^1] is Grid focusGrid && focusGrid.Children.OfType<FrameworkElement>()
                        .FirstOrDefault(c => Grid.GetColumn(c) == 0) is FrameworkElement formField)
                    formField.ToolTip = $"{personaName} only is right with {needFocus}'s color bar off. The Voices tab has the wording.";
                var packStatus = Text($"This set has its own {personaName} voice card (the {personaName} voice card and its voice don't apply here).", Muted, 10.5);
                editor.Children.Add(Form(("Focus bar", focusPick)));
                editor.Children.Add(packStatus);
                // The built editor is handed to BuildPersona along with getters for the voice
                // dropdown and the focus picker. Its change callback ends in ApplyPackVoice(true),
                // which saves and rebuilds this card.
                var mainRemember = card.Child;
                card.Child = new StackPanel { Children = { BuildPersona(personaName, pv, mainRemember, key,
                    pv => { AvatarsChanged(); SaveSettings(); ApplyPackVoice(true); },
                    packStatus, () => voiceBox, () => focusPick) } };
                cardHost.Child = card;
                return;
            }
        }
        var panel = new StackPanel();
        // Heading color depends on the speaker: blue for Max, orange for Riley.
        panel.Children.Add(Text($"{personaName.ToUpperInvariant()} IN THIS SET", isMax ? Frozen("#6FB0FF") : Frozen("#F2A65A"), 11.5, true));
        panel.Children.Add(Form(
            ("Name on screen", name),
            ("Voice", voiceBox)
        ));
        var cat = _hub.AvatarPackCatalog(pack);
        // The note appears only when the set has a catalog and no files for this voice. A set
        // without a catalog shows no note.
        if (cat is not null && cat.Sets[voice].Count == 0)
            panel.Children.Add(Text($"No {personaName}_ files in this set: {personaName} keeps the main folder's look, but the name and voice here still apply.", Muted, 11));
        panel.Children.Add(cardHost);
        return panel;
    }

    private Border AvatarsGroup()
    {
        _avatarFound.Foreground = Soft;
        var folder = SmallButton("Open avatars folder");
        // The folder is created first so Explorer opens an existing path. Only Win32, IO and
        // access errors are caught, and they are reported in _avatarFound.
        folder.Click += (_, _) =>
        {
            try
            {
                Directory.CreateDirectory(_hub.AvatarFolder);
                // The path is quoted so a folder name with spaces reaches Explorer as a single
                // argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{_hub.AvatarFolder}\"") { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
            {
                _avatarFound.Text = $"Couldn't open {_hub.AvatarFolder}: {ex.Message}";
            }
        };
        var reload = SmallButton("Reload avatars");
        // Saves the settings, asks the hub to reload, then redraws the avatar sets list, in that
        // order.
        reload.Click += (_, _) => { SaveSettings(); _hub.ReloadAvatars(); RenderAvatarSets(); };
        RenderAvatarSets();
        return Group("TALKING AVATARS", Help(
            "Put each look in the avatars folder as two images, mouth open and mouth closed (PNG with a transparent background works "
            + "best): Max_01_calm_open.png and Max_01_calm_closed.png, Max_02_excited_open.png … up to 25 per voice (numbers 01–25), the "
            + "same for Riley_. An optional Max_01_calm_blink.png makes that look blink.",
            "The word after the number is the mood the app uses: calm, excited (or happy), disappointed (sad), focused (thinking), "
            + "surprised, laughing, relaxed (wave). No word = calm.",
            "OBS with an open and a closed source per voice (your audio plugin shows open while the voice talks): add four Browser "
            + "sources with the addresses below, Max · mouth open, Max · mouth closed, Riley · mouth open, Riley · mouth closed. "
            + "Each always shows that image of the current look, and all four change look together (by the moment, or the test's cycle). "
            + "Size them like the images, e.g. 400 × 400; add &flip=1 to mirror one.",
            "Prefer OBS Image sources? Point them at the live files instead: avatars\\live\\Max_Open.png, Max_Closed.png, Riley_Open.png, "
            + "Riley_Closed.png. JalteTo copies the current look there whenever it changes (OBS reloads a changed image within about a second).",
            "Or one source per voice that moves the mouth itself, in time with the words: Max · animated / Riley · animated."),
            Line(folder, reload),
            _avatarFound,
            Form(
                ("Swap by the moment", Check("A HIT shows an excited look, a MISS disappointed, a trap or headline surprised, a laugh cue laughing (off: calm sets only)", _s.AvatarMoods, v => _s.AvatarMoods = v)),
                ("Hold a look", Pick(new[] { ("At least 10 s", 10), ("At least 25 s", 25), ("At least 45 s", 45), ("At least 90 s", 90) }, _s.AvatarHoldSeconds, v => _s.AvatarHoldSeconds = v, 160)),
                ("Back to calm", Pick(new[] { ("After 30 s", 30), ("After 1 min", 60), ("After 2 min", 120) }, _s.AvatarCalmAfterSeconds, v => _s.AvatarCalmAfterSeconds = v, 160)),
                ("Rotate calm looks", Pick(new[] { ("Never", 0), ("Every 5 min", 5), ("Every 10 min", 10), ("Every 20 min", 20) }, _s.AvatarRotateMinutes, v => _s.AvatarRotateMinutes = v, 160)),
                ("Mouth timing", Pick(new[] { ("No delay", 0), ("+60 ms", 60), ("+120 ms (default)", 120), ("+200 ms", 200), ("+300 ms", 300) }, _s.AvatarDelayMs, v => _s.AvatarDelayMs = v, 160)),
                ("Mouth opens", Pick(new[] { ("Easily (2)", 2), ("Normal (3)", 3), ("On louder sounds (5)", 5) }, _s.AvatarThreshold, v => _s.AvatarThreshold = v, 160)),
                ("Look", Line(Check("Dim the one who isn't talking", _s.AvatarDimIdle, v => _s.AvatarDimIdle = v), Check("Small bob while talking", _s.AvatarBob, v => _s.AvatarBob = v))),
                ("Video clips", Line(Check("Play a set's videos (Max_01_calm_idle / talk1 / talk2 / listen .webm or .mp4) in the animated sources", _s.AvatarVideos, v => _s.AvatarVideos = v), Check("Once a voice has video sets, use only those", _s.AvatarVideoOnly, v => _s.AvatarVideoOnly = v))),
                ("Live files", Check("Copy the current look to avatars\\live (Max_Open, Max_Closed, Riley_Open, Riley_Closed) for OBS Image sources", _s.AvatarLiveFiles, v => _s.AvatarLiveFiles = v))
            ),
            Text("The test session cycles through the first 10 looks of each voice (a new one every 30 s) so you can check them all. "
                + "Looks swap only between lines. A scheduled session can use its own looks: Schedule → Sessions → Avatar sets (e.g. 1-4). "
                + "New, renamed or replaced images are picked up by themselves (the folder is watched, also between sessions); press Reload "
                + "avatars after changing the settings here. If the mouth runs ahead of the voice, raise Mouth timing.", Muted, 11.5));
    }
}
