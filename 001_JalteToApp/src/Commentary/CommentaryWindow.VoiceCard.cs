/*
 * Builds parts of the commentary settings window: a millisecond slider row, a bullet list of
 * steps, a settings card for each voice, a company-name lookup for tickers, and the announcements
 * tab with one row per announcement. Edits go straight into the settings objects (the voice, the
 * ticker, `_s`), and many voice-card edits call SaveSettings when a box loses focus. The voice
 * card links its engine picker, voice box and engine-specific rows through local functions.
 * Picking a bundled Piper voice or a Kokoro id switches the engine, and the visible rows follow.
 * AnnouncementsTab fills the shared `_annRows`, `_annNext` and `_annToday` elements, and
 * RenderAnnouncements rebuilds `_annRows` from `_s.Announcements` whenever that list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

/// <summary>Controls for the team's voices and the announcements.</summary>
public sealed partial class CommentaryWindow : Window
{
    /// <summary>
    /// Builds one labelled row: name, a 0–1000 slider snapped to steps of 50, and a text showing
    /// the current value. The value is clamped only for the slider's position. `set` is called on
    /// every change while dragging, but settings are saved only when the slider releases mouse
    /// capture, so one drag writes once.
    /// </summary>
    private UIElement MsSlider(string label, int value, Action<int> set, string tip)
    {
        var shown = Text(value + " ms", Soft, 12);
        shown.Width = 60;
        shown.VerticalAlignment = VerticalAlignment.Center;
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 1000,
            TickFrequency = 50,
            IsSnapToTickEnabled = true,
            Value = Math.Clamp(value, 0, 1000),
            Width = 240,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tip
        };
        slider.ValueChanged += (_, e) =>
        {
            // Snapping keeps NewValue on a multiple of 50, and rounding turns the double into a
            // whole number. For example, 249.9999 becomes 250.
            var v = (int)Math.Round(e.NewValue);
            shown.Text = v + " ms";
            set(v);
        };
        slider.LostMouseCapture += (_, _) => SaveSettings();
        var name = Text(label, Muted, 12);
        name.Width = 190;
        name.VerticalAlignment = VerticalAlignment.Center;
        var line = Line(name, slider, shown);
        line.Margin = new Thickness(0, 4, 0, 2);
        line.ToolTip = tip;
        return line;
    }

    /// <summary>
    /// Adds one bulleted text line per string in the given order. With no steps the panel is
    /// returned empty.
    /// </summary>
    private static UIElement Steps(params string[] steps)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
        foreach (var step in steps)
        {
            var bullet = Text("•  " + step, Soft, 12);
            bullet.Margin = new Thickness(0, 3, 0, 3);
            panel.Children.Add(bullet);
        }
        return panel;
    }

    /// <summary>One voice's card. The Piper rows show only for Piper; the server rows only for the server.</summary>
    private Border VoiceCard(CommentaryVoice v, string title, string role, string[] styles, string sample, string kokoroVoice, bool nameRow = true)
    {
        // The name box starts with the stored name. The label says a blank value falls back to the
        // default name chosen below.
        var shownName = Field(150, v.ShownName);
        // This is an ordinal, case-sensitive prefix test. A title starting with "MAX" gets Max and
        // any other title gets Riley, so "Max …" would get Riley.
        var defaultName = title.StartsWith("MAX", StringComparison.Ordinal) ? "Max" : "Riley";
        shownName.ToolTip = $"Shown on the overlay (captions, chart notes, lines) and said in the lines (\"{defaultName}, walk us through …\").\n" +
            $"Blank = {defaultName}. The avatar files keep their {defaultName}_ names. An avatar set can use its own name (Avatar sets below).";
        // On leaving the box, the name is stored, `_hub` is told to apply names, and settings are
        // saved.
        shownName.LostFocus += (_, _) => { v.ShownName = shownName.Text; _hub.ApplyNames(); SaveSettings(); };
        // This list of installed Windows voices feeds both the voice loader and the fallback
        // picker.
        var windowsVoices = SpeechEngines.WindowsVoices();
        // Editable: an installed (bundled) Piper voice or a Kokoro voice id (am_michael / bm_george) can be typed too.
        var voice = new ComboBox { Width = 240, IsEditable = true, Text = v.Voice };
        var piperExe = Field(220, v.PiperExe);
        piperExe.LostFocus += (_, _) => { v.PiperExe = piperExe.Text; SaveSettings(); };
        var piperModel = Field(220, v.PiperModel);
        piperModel.LostFocus += (_, _) => { v.PiperModel = piperModel.Text; SaveSettings(); };
        var serverUrl = Field(200, v.ServerUrl);
        serverUrl.LostFocus += (_, _) => { v.ServerUrl = serverUrl.Text; SaveSettings(); };
        var serverModel = Field(100, v.ServerModel);
        serverModel.LostFocus += (_, _) => { v.ServerModel = serverModel.Text; SaveSettings(); };
        var status = Text("", Muted, 11.5);
        var loadVoices = SmallButton("Load voices");
        // The button is disabled while the list loads, so a second click can't start another load
        // into the same combo box. The list is loaded for the effective engine from engineNow, not
        // only the stored one.
        loadVoices.Click += async (_, _) =>
        {
            loadVoices.IsEnabled = false;
            await LoadVoiceListAsync(voice, engineNow(), v, windowsVoices);
            loadVoices.IsEnabled = true;
        };
        // The presets fill the address for Kokoro and Chatterbox.
        var serverPreset = Pick(new (string, string)[] { ("Preset…", ""), ("Kokoro (localhost:8880)", "kokoro"), ("Chatterbox (localhost:8004)", "chatterbox") }, "",
            preset =>
            {
                // Each preset writes its engine's default address and model into the boxes.
                if (preset == "kokoro") { serverUrl.Text = KokoroTts.DefaultUrl; serverModel.Text = KokoroTts.DefaultModel; }
                if (preset == "chatterbox") { serverUrl.Text = ChatterboxTts.DefaultUrl; serverModel.Text = ChatterboxTts.DefaultModel; }
                // The "Preset…" placeholder has the value "", so choosing it changes and saves
                // nothing. Only a real preset copies both boxes into the voice and saves.
                if (preset != "") { v.ServerUrl = serverUrl.Text; v.ServerModel = serverModel.Text; SaveSettings(); }
            }, 200);
        // The fallback box is editable and lists the Windows voices. Its text is stored on leaving
        // the box.
        var fallback = new ComboBox { Width = 240, IsEditable = true, Text = v.FallbackVoice };
        foreach (var name in windowsVoices) fallback.Items.Add(name);
        fallback.LostFocus += (_, _) => { v.FallbackVoice = fallback.Text; SaveSettings(); };
        // The engine rows, one set per engine, shown only for the chosen engine.
        var piperRows = Form(("Piper program", Line(piperExe, BrowseButton(piperExe, "piper.exe|piper.exe|Programs|*.exe", p => piperExe.Text = p))),
                             ("Voice file (.onnx)", Line(piperModel, BrowseButton(piperModel, "Piper voice|*.onnx", p => piperModel.Text = p))));
        var serverRows = Form(("Server", serverPreset),
                              ("Address", Line(serverUrl, Text("Model", Muted, 11.5), serverModel)));
        // The order here matters. VoicePicked finds the engine's position in this array to set the
        // picker's SelectedIndex.
        var engineChoices = new (string, SpeechEngine)[]
        {
            ("Windows voice (built in)", SpeechEngine.Windows),
            ("Piper", SpeechEngine.Piper),
            ("Local server (Kokoro, Chatterbox …)", SpeechEngine.Server),
            ("Off (text only)", SpeechEngine.Off)
        };
        // Choosing an engine stores it and at once shows only that engine's rows.
        var engine = Pick(engineChoices, v.Engine, x => { v.Engine = x; ShowEngineRows(); }, 260);
        // This sets the first visibility of the Piper and server rows from the stored engine.
        ShowEngineRows();
        // Leaving the box passes no selection, so the typed text is used. Choosing from the list
        // passes the selected item itself instead of relying on the box's text.
        voice.LostFocus += (_, _) => VoicePicked();
        voice.SelectionChanged += (_, _) => VoicePicked(voice.SelectedItem as string);
        var emotion = Pick(new (string, EmotionMode)[]
        {
            ("Small sounds and pace (any engine)", EmotionMode.SmallSounds),
            ("Engine tags <laugh> <sigh> (Orpheus-style server)", EmotionMode.EngineTags),
            ("Recorded sounds (laugh_ / chuckle_ WAVs in the sounds folder)", EmotionMode.RecordedSounds),
            ("Ignore them", EmotionMode.Ignore)
        }, v.Emotion, x => v.Emotion = x, 330);
        emotion.ToolTip = "Emotion cues come only from Ollama lines ([laughs], [sighs] …).\n" +
            "Small sounds and pace: \"Ha!\", \"Heh.\", \"Ahh.\", \"Oh!\" and a little faster when excited, slower when calm. Works with Windows, Piper and Kokoro.\n" +
            "Recorded sounds: plays a laugh_ / chuckle_ / sigh_ / gasp_ WAV from this voice's sounds folder there (Laughs and reactions below).\n" +
            "Engine tags: sends <laugh> <chuckle> <sigh> <gasp> to a local server that performs them (e.g. Orpheus TTS). Kokoro would read them out, so don't use this with Kokoro.";
        var checkEngine = SmallButton("Check engine");
        // The test uses the current text of the fields, so values typed but not yet stored are
        // checked too. The returned message is shown in the status line.
        checkEngine.Click += async (_, _) => status.Text = await TestVoiceAsync(v, engineNow(), piperExe.Text, piperModel.Text, serverUrl.Text, serverModel.Text, fallback.Text, kokoroVoice);
        var playTest = SmallButton("▶ Play test");
        // The sample line is played with the same current field values. The call is not awaited
        // here.
        playTest.Click += (_, _) => TestVoice(v, engineNow(), piperExe.Text, piperModel.Text, serverUrl.Text, serverModel.Text, fallback.Text, sample, kokoroVoice);
        var card = new StackPanel();
        // The title colour follows the same "MAX" prefix rule as the default name.
        card.Children.Add(Text(title, title.StartsWith("MAX", StringComparison.Ordinal) ? Frozen("#6FB0FF") : Frozen("#F2A65A"), 13, bold: true));
        var roleLine = Text(role, Muted, 11.5);
        roleLine.Margin = new Thickness(0, 2, 0, 8);
        card.Children.Add(roleLine);
        // With `nameRow` false, the card has no name editor at all.
        if (nameRow) card.Children.Add(Form(("Name on screen", Line(shownName, Text("blank = " + defaultName + " · files stay " + defaultName + "_", Muted, 11.5)))));
        card.Children.Add(Form(("Engine", engine)));
        card.Children.Add(piperRows);
        card.Children.Add(serverRows);
        card.Children.Add(Form(
            ("Voice", Line(voice, loadVoices)),
            ("Speed · style", Line(
                Pick(new (string, double)[] { ("0.85×", 0.85), ("0.9×", 0.9), ("0.95×", 0.95), ("1.0×", 1.0), ("1.05×", 1.05), ("1.1×", 1.1), ("1.2×", 1.2) }, v.Speed, x => v.Speed = x, 80),
                Pick(styles.Select(x => (x, x)), v.Style, x => v.Style = x, 110))),
            ("Emotion cues", emotion),
            ("If the engine fails", fallback)));
        var actions = Line(playTest, checkEngine);
        actions.Margin = new Thickness(0, 8, 0, 4);
        card.Children.Add(actions);
        card.Children.Add(status);
        // The local functions below come after the return. This is legal C#, and they are reached
        // only through the handlers set up above.
        return new Border { Child = card, Background = CardBrush, BorderBrush = LineBrush, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 12, 14, 12) };

        // The effective engine is Piper when the stored engine is Windows and the voice's Piper
        // flag is set, and the stored engine otherwise. For example, Windows with Piper=true gives
        // Piper, while Server with Piper=true stays Server.
        SpeechEngine engineNow() => v is { Engine: SpeechEngine.Windows, Piper: true } ? SpeechEngine.Piper : v.Engine;

        void ShowEngineRows()
        {
            // At most one of the two row sets is visible. For Windows or Off, both are collapsed.
            piperRows.Visibility = v.Engine == SpeechEngine.Piper ? Visibility.Visible : Visibility.Collapsed;
            serverRows.Visibility = v.Engine == SpeechEngine.Server ? Visibility.Visible : Visibility.Collapsed;
        }

        // Choosing a voice keeps the engine consistent: a bundled Piper voice or a typed Kokoro id switches to that engine.
        void VoicePicked(string? selected = null)
        {
            // A selected item wins over the box text. A blank result returns before anything is
            // stored or saved.
            var chosen = (selected ?? voice.Text).Trim();
            if (string.IsNullOrWhiteSpace(chosen)) return;
            // A case-insensitive match with a bundled pack voice switches to Piper. It fills both
            // the program and the voice-file boxes and the stored values from the pack.
            if (SpeechEngines.AvailablePackVoices().Any(m => string.Equals(m.Voice, chosen, StringComparison.OrdinalIgnoreCase)))
            {
                v.Engine = SpeechEngine.Piper;
                piperExe.Text = v.PiperExe = ChatterboxPack.PiperExe;
                piperModel.Text = v.PiperModel = SpeechEngines.VoicePack.FindVoice(chosen);
            }
            else if (KokoroTts.IsVoiceId(chosen))
            {
                // A Kokoro voice id switches to the server engine with Kokoro's default address
                // and model. The voice box and the stored voice become the trimmed id.
                v.Engine = SpeechEngine.Server;
                serverUrl.Text = v.ServerUrl = KokoroTts.DefaultUrl;
                serverModel.Text = v.ServerModel = KokoroTts.DefaultModel;
                voice.Text = v.Voice = chosen;
            }
            else v.Voice = chosen;
            // The volume is worked out again from the updated voice after every non-blank pick,
            // whichever branch ran.
            v.Volume = SpeechEngines.VolumeBoost(v);
            // This moves the engine picker to the new engine without the user touching it. The
            // rows are then refreshed and the settings saved.
            engine.SelectedIndex = Array.FindIndex(engineChoices, c => c.Item2 == v.Engine);
            ShowEngineRows();
            SaveSettings();
        }
    }

    /// <summary>Looks up a ticker's company name when it has none yet.</summary>
    private async Task LookUpNameAsync(CommentaryTicker t, string ticker)
    {
        // Nothing is looked up for an empty ticker or for a ticker that already has a name.
        if (ticker.Length == 0 || !string.IsNullOrWhiteSpace(t.Name)) return;
        var name = await _hub.CompanyNameAsync(ticker);
        // The ticker may have been edited or named during the await. The result is used only if it
        // is non-empty, the ticker still matches (ignoring case) and it still has no name, so a
        // late reply can't overwrite newer input.
        if (name.Length > 0 && string.Equals(t.Ticker, ticker, StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(t.Name))
        {
            t.Name = name;
            RenderWatch();
            SaveSettings();
        }
    }

    private UIElement AnnouncementsTab()
    {
        var panel = new StackPanel();
        panel.Children.Add(Help(
            "Type what you want said (one announcement per box), set how many times a day each may play, and tick Announcements on.",
            "During commentary they play in quiet moments, never over a result: the first after a few minutes, then at least the chosen minutes apart. They rotate: the one played least today goes next.",
            "Each can start with one of the intros (\"As a reminder,\" \"Have you heard about this?\" …), picked so the same intro isn't heard twice in a row. Edit the intros below.",
            "Today's log shows what played and when, and what's next. Counts start over each day (ET)."));
        panel.Children.Add(HostIntrosGroup());

        // One intro per line, built from the stored list.
        var intros = new TextBox
        {
            Text = string.Join(Environment.NewLine, _s.AnnounceIntros),
            AcceptsReturn = true,
            Height = 190,
            Width = 420,
            FontSize = 12.5,
            Padding = new Thickness(6, 4, 6, 4),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Foreground = Frozen("#E8EEF5"),
            CaretBrush = Frozen("#E8EEF5"),
            Background = Frozen("#0F161C"),
            BorderBrush = Frozen("#2A3A44")
        };
        // This splits on '\n' only. Trimming removes the '\r' left by Windows line ends, and blank
        // lines are dropped. For example, "A\r\n\r\nB" gives ["A", "B"].
        intros.LostFocus += (_, _) => _s.AnnounceIntros = intros.Text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        var resetIntros = SmallButton("Reset to the 10 defaults");
        resetIntros.Click += (_, _) =>
        {
            // ToList makes a new list, so later edits don't change DefaultIntros. The box is
            // refilled to match.
            _s.AnnounceIntros = Announcements.DefaultIntros.ToList();
            intros.Text = string.Join(Environment.NewLine, _s.AnnounceIntros);
        };
        panel.Children.Add(Group("SETTINGS", Form(
            ("Announcements", Check("On (they play during live commentary)", _s.AnnouncementsOn, v => _s.AnnouncementsOn = v)),
            ("At least", Line(Pick(new (string, int)[] { ("5 min", 5), ("10 min", 10), ("15 min", 15), ("20 min", 20), ("30 min", 30), ("45 min", 45), ("60 min", 60) }, _s.AnnounceEveryMinutes,
                v => _s.AnnounceEveryMinutes = v, 100), Text("between announcements", Muted, 12))),
            ("First one after", Line(Pick(new (string, int)[] { ("right away", 0), ("2 min", 2), ("5 min", 5), ("10 min", 10), ("15 min", 15) }, _s.AnnounceFirstAfterMinutes,
                v => _s.AnnounceFirstAfterMinutes = v, 110), Text("from Start commentary", Muted, 12))),
            ("Voice", Pick(new (string, AnnounceVoice)[] { ("Take turns (Max, Riley)", AnnounceVoice.Alternate), ("Max", AnnounceVoice.Max), ("Riley", AnnounceVoice.Riley) },
                _s.AnnounceVoice, v => _s.AnnounceVoice = v, 220)),
            ("Intros", Check("Start announcements with an intro (each announcement can switch it off)", _s.AnnounceUseIntros, v => _s.AnnounceUseIntros = v)))));

        var add = SmallButton("+ Add announcement");
        // Adds an empty announcement and rebuilds the rows, so the new one shows at once.
        add.Click += (_, _) => { _s.Announcements.Add(new CommentaryAnnouncement()); RenderAnnouncements(); };
        var addLine = Line(add);
        addLine.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(Group("ANNOUNCEMENTS", addLine, _annRows));

        panel.Children.Add(Group("INTROS (one per line; one is picked at random, not repeated back to back)", Line(intros, resetIntros)));

        // `_annNext` and `_annToday` are fields shared with other code that fills their text. Only
        // their look is set here.
        _annNext.Foreground = Teal;
        _annToday.Foreground = Soft;
        _annToday.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(Group("TODAY", _annNext, _annToday));
        // This fills `_annRows` for the first time when the tab is built.
        RenderAnnouncements();
        return panel;
    }

    private void RenderAnnouncements()
    {
        // Every row is rebuilt from scratch. The handlers in old rows go with them.
        _annRows.Children.Clear();
        // With no announcements, only this hint is shown, and the loop below adds nothing.
        if (_s.Announcements.Count == 0)
            _annRows.Children.Add(Text("None yet. Click + Add announcement, e.g. \"Follow JalteTo on YouTube for a new video every week.\"", Muted, 12.5));

        // The day key comes from Eastern time, so the "played today" counts turn over at the
        // Eastern day boundary.
        var day = AnnouncementLog.DayKey(SessionSlicePlan.EasternNow());
        foreach (var a in _s.Announcements.ToList())
        {
            var box = new TextBox
            {
                Text = a.Text,
                AcceptsReturn = false,
                TextWrapping = TextWrapping.Wrap,
                Width = 560,
                MinHeight = 52,
                FontSize = 12.5,
                Padding = new Thickness(6, 4, 6, 4),
                VerticalContentAlignment = VerticalAlignment.Top,
                Foreground = Frozen("#E8EEF5"),
                CaretBrush = Frozen("#E8EEF5"),
                Background = Frozen("#0F161C"),
                BorderBrush = Frozen("#2A3A44")
            };
            // The text is stored only when the box loses focus.
            box.LostFocus += (_, _) => a.Text = box.Text;
            // Offers 1/day to 10/day. The choice is written to the announcement straight away.
            var times = Pick(Enumerable.Range(1, 10).Select(n => (n + "/day", n)), a.TimesPerDay, n => a.TimesPerDay = n, 100);
            var hear = SmallButton("▶ Hear it");
            hear.ToolTip = "Plays it on this PC with an intro, without counting it";
            // The returned task is discarded, so the click doesn't wait for playback.
            hear.Click += (_, _) => _ = _hub.HearAnnouncementAsync(a.Text, a.UseIntro);
            var onAir = SmallButton("Play on air next");
            onAir.ToolTip = "Queues it for the next quiet moment of live commentary (counts for today)";
            // After queuing, the "next" line is refreshed at once from `_hub`.
            onAir.Click += (_, _) => { _hub.AnnounceNow(a); _annNext.Text = _hub.NextAnnouncementText(_s); };
            var delete = SmallButton("✕");
            delete.ToolTip = "Delete this announcement";
            delete.Click += (_, _) =>
            {
                // The play history for this id is removed before the announcement leaves the list.
                // The rows are then rebuilt without it.
                _hub.AnnouncementHistory.Remove(a.Id);
                _s.Announcements.Remove(a);
                RenderAnnouncements();
            };

            // The count for today's Eastern day key is shown beside the controls.
            var played = _hub.AnnouncementHistory.PlayedOn(day, a.Id);
            var today = Text(played + " played today", Muted, 11.5);
            var controls = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The empty Borders act only as fixed-width spacers between controls in the wrap
            // panel.
            foreach (var item in new UIElement[] { Check("On", a.Enabled, v => a.Enabled = v), Check("Intro", a.UseIntro, v => a.UseIntro = v), times, Text(" per day", Muted, 12), new Border { Width = 12 }, hear, new Border { Width = 6 }, onAir, new Border { Width = 6 }, delete, new Border { Width = 12 }, today })
                controls.Children.Add(item);

            var panel = new StackPanel();
            panel.Children.Add(box);
            panel.Children.Add(controls);
            _annRows.Children.Add(new Border
            {
                Child = panel,
                Background = Frozen("#132028"),
                BorderBrush = LineBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 8)
            });
        }
    }
}
