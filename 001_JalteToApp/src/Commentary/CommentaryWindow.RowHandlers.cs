/*
 * Holds the event handlers behind the commentary settings window's rows. Small nested helper
 * classes each capture the controls of one group and write every edit into the window's shared
 * settings object `w._s`. They call back into the window to save, or to redraw the watch list,
 * links and announcements, and into `w._hub` and `w._speech` for account checks, name lookups,
 * speech and queued announcements. A few handlers save to disk at once; most only change the
 * settings object. Each speech test makes WAV bytes first, then plays them synchronously on a
 * worker thread so the window stays responsive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using JalteTo.App.Overlays;
using JalteTo.Core.Commentary;

namespace JalteTo.App.Commentary;

/// <summary>Settings for the commentary overlay.</summary>
public sealed partial class CommentaryWindow : Window
{
    /// <summary>The X token and account check.</summary>
    private sealed partial class XCheck
    {
        /// <summary>Checks X, then shows the result and refreshes the posts.</summary>
        public async void RunCheck(object sender, RoutedEventArgs e)
        {
            // The button stays disabled while the check is awaited, so it can't be started twice;
            // the finally block turns it back on whether the check succeeds or throws.
            check.IsEnabled = false;
            try
            {
                // The inner catch shows any exception's message in the result area, so a failed
                // check ends as a red result instead of escaping this async void handler.
                try
                {
                    ClearResults();
                    ShowResult(null, "Checking the accounts…");
                    w._xStatus.Text = "Checking X…";
                    var result = await w._hub.CheckXAsync(w._s, false);
                    w._xStatus.Text = result;
                    // A result counts as success only when it contains " checked at " and has no
                    // warning sign; any other text is shown unchanged as a failure.
                    var ok = result.Contains(" checked at ", StringComparison.Ordinal) && !result.Contains('⚠');
                    // On success the first three characters of the hub's text are dropped and
                    // "Token works. " is put in front; the unchanged text has already gone to the
                    // X status line.
                    ShowResult(ok, ok ? "Token works. " + result.Substring(3) : result);
                    // The posts are redrawn after every completed check, whether it passed or not.
                    w.RenderCeoPosts();
                }
                catch (Exception ex) { ShowResult(false, ex.Message); }
            }
            finally { check.IsEnabled = true; }
        }
    }

    /// <summary>Adds account handles (from the board or the watch list); the user may edit the suggestions first.</summary>
    private sealed class AccountSuggestions(CommentaryWindow w)
    {
        public TextBox accounts = null!;
        public TextBlock note = null!;

        private void Merge(IEnumerable<string> tickers, string from)
        {
            // Suggest splits the tickers into handles it knows and tickers it has no account for;
            // only the known ones are merged into the list.
            var (suggested, unknown) = XHandles.Suggest(tickers);
            var before = XAccount.Parse(accounts.Text);
            var merged = XHandles.Merge(before, suggested);
            // The box is rewritten from the merged list, so the user sees the suggestions at once
            // and can still edit them afterwards.
            accounts.Text = XAccount.Format(merged);
            // Unlike most settings here, the handle list is saved to disk right away.
            w._s.XAccounts = accounts.Text;
            w.SaveSettings();
            // The count of new accounts is how much the parsed list grew: 3 handles before and 5
            // after the merge gives "Added 2 accounts from the watch list."; no growth gives
            // "Nothing new to add".
            var added = merged.Count - before.Count;
            // At most 20 unknown tickers are named; with more, " …" follows the twentieth.
            note.Text = $"{(added > 0 ? $"Added {added} account{(added == 1 ? "" : "s")} from the {from}." : $"Nothing new to add from the {from}.")}" +
                        (unknown.Count > 0 ? $" No known account for: {string.Join(", ", unknown.Take(20))}{(unknown.Count > 20 ? " …" : "")} (add them by hand if you know one)." : "") +
                        " Review the list: people change jobs and accounts. Each account is looked up once (about a cent) and then costs only its new posts.";
        }
        public void FromWatchList(object sender, RoutedEventArgs e) => Merge(w._s.Tickers.Select(t => t.Ticker), "watch list");
        /// <summary>
        /// The board's tickers are merged together with the watch list's, so the board button also
        /// covers tickers that are only on the watch list.
        /// </summary>
        public void FromBoard(object sender, RoutedEventArgs e) => Merge(w._hub.BoardTickers().Concat(w._s.Tickers.Select(t => t.Ticker)), "board");
    }

    /// <summary>Pieces of the sounds group whose labels each row holds.</summary>
    private sealed class SoundsParts(TextBlock counts, SoundBank bank, CommentaryWindow w)
    {
        public TextBlock status = null!;

        /// <summary>
        /// The counts line shows the bank's summary for the "max" and "riley" folders side by side.
        /// </summary>
        public void RefreshCounts() => counts.Text = $"In the folders now: Max {bank.Summary("max")} · Riley {bank.Summary("riley")}.";

        public void OpenFolder(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the folder path; if that fails, the reason
            // replaces the counts line instead of raising.
            try { Process.Start(new ProcessStartInfo { FileName = bank.Folder, UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            { counts.Text = $"Couldn't open {bank.Folder}: {ex.Message}"; }
        }

        /// <summary>
        /// Here making the folders does nothing but redraw the counts line from the bank.
        /// </summary>
        public void MakeFolders(object sender, RoutedEventArgs e) => RefreshCounts();

        /// <summary>A button that speaks a test laugh in the speaker's voice and plays it.</summary>
        public Button Test(Speaker who)
        {
            // Picks the Max or Riley voice settings, so the test uses that presenter's current
            // voice.
            var voice = who == Speaker.Max ? w._s.Max : w._s.Riley;
            // A blank shown name falls back to the presenter's default name; otherwise the trimmed
            // name is used in the button text.
            var b = SmallButton($"▶ Test {(string.IsNullOrWhiteSpace(voice.ShownName) ? PresenterNames.Default(who) : voice.ShownName.Trim())}'s laugh");
            b.Click += async (_, _) =>
            {
                status.Text = "Speaking…";
                // The hub returns the audio, or null, along with the text it spoke, and that text
                // replaces "Speaking…".
                var (wav, spoken) = await w._hub.TestSoundLineAsync(who);
                status.Text = spoken;
                RefreshCounts();
                // With no audio there is nothing to play; the status already holds the hub's text.
                if (wav == null) return;
                // Play off the UI thread: a laugh can be seconds long.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    // Playback errors are swallowed, so a failed play leaves the status showing
                    // the spoken text.
                    try { using var ms = new MemoryStream(wav); using var sp = new System.Media.SoundPlayer(ms); sp.PlaySync(); }
                    catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException) { }
                });
            };
            return b;
        }

        /// <summary>Changes are saved right away: unlike the Save-button fields, they can't be lost when the window closes.</summary>
        public void SetGap(int v) { w._s.SoundCueMinSeconds = v; w.SaveSettings(); }
        /// <summary>
        /// Like the gap setting, the reaction settings are saved at once.
        /// </summary>
        public void SetReact(bool v) { w._s.ReactionChuckles = v; w.SaveSettings(); }
        public void SetReactGap(int v) { w._s.ReactionMinSeconds = v; w.SaveSettings(); }
    }

    /// <summary>The grid under construction; each row method adds its own cells.</summary>
    private sealed class WatchGrid(Grid g, (string, string)[] heads, CommentaryWindow w)
    {
        /// <summary>
        /// Exposed so each WatchRow can reach the window through the grid it was built with.
        /// </summary>
        public readonly CommentaryWindow w = w;
        /// <summary>
        /// The index of the row being filled; Cell places controls in it, and only the full-width
        /// Banner advances it.
        /// </summary>
        public int row;

        /// <summary>A group title over a span of columns, with a line on its left.</summary>
        public void Banner(int col, int span, string text)
        {
            // This band sets no row and adds none, so it lands in grid row 0 and leaves `row`
            // unchanged.
            var band = new Border
            {
                BorderBrush = LineBrush, BorderThickness = new Thickness(1, 0, 0, 0), Margin = new Thickness(0, 6, 0, 0),
                Child = new TextBlock { Text = text, Foreground = Teal, FontSize = 10.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center },
            };
            Grid.SetColumn(band, col);
            Grid.SetColumnSpan(band, span);
            g.Children.Add(band);
        }

        public void Banner(string text)
        {
            // A full-width banner gets its own auto-sized row and spans every heading column, then
            // moves `row` past itself.
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var band = new TextBlock { Text = text, Foreground = Teal, FontSize = 10.5, FontWeight = FontWeights.Bold, Margin = new Thickness(10, 8, 10, 4) };
            Grid.SetRow(band, row);
            Grid.SetColumnSpan(band, heads.Length);
            g.Children.Add(band);
            row++;
        }

        /// <summary>Places a control in this row; past the first two columns, all but a few are centred.</summary>
        public void Cell(int col, UIElement e)
        {
            // Only framework elements get the shared margin and vertical centring; a bare
            // UIElement is placed as it is.
            if (e is FrameworkElement f)
            { f.Margin = new Thickness(10, 6, 10, 6); f.VerticalAlignment = VerticalAlignment.Center;
              // Columns 0 and 1 and columns 4, 5 and 15 keep their own horizontal alignment; every
              // other column is centred.
              if (col > 1 && col is not 4 and not 5 and not 15) f.HorizontalAlignment = HorizontalAlignment.Center; }
            Grid.SetRow(e, row);
            Grid.SetColumn(e, col);
            g.Children.Add(e);
        }

        /// <summary>
        /// Swaps two watch-list entries and rebuilds the grid and the links, so each rebuilt row
        /// gets its new index.
        /// </summary>
        public void Move(int a, int b)
        {
            // An index out of range makes the move a no-op: ▲ on the first row asks for −1 and ▼
            // on the last asks for Count, and both are ignored.
            if (a < 0 || b < 0 || a >= w._s.Tickers.Count || b >= w._s.Tickers.Count) return;
            (w._s.Tickers[a], w._s.Tickers[b]) = (w._s.Tickers[b], w._s.Tickers[a]);
            w.RenderWatch();
            w.RenderUrls();
        }
    }

    /// <summary>One watch-list ticker: renumbered when rows move, removed when dropped.</summary>
    private sealed class WatchRow(CommentaryTicker t, TextBox name, ComboBox ticker, TextBox pct, Button chips, int index, WatchGrid g)
    {
        /// <summary>
        /// Set for rows past the full play-by-play range; Locked then greys out that row's
        /// controls.
        /// </summary>
        public bool filler;
        /// <summary>
        /// Set when a different ticker was picked from the list, so the following text edit won't
        /// apply the ticker again.
        /// </summary>
        public bool replaced;

        private void ApplyTicker(string value)
        {
            // Tickers are compared ignoring case, so retyping "aapl" over "AAPL" keeps the name.
            var changed = !string.Equals(t.Ticker, value, StringComparison.OrdinalIgnoreCase);
            t.Ticker = value;
            // Only a real change replaces the name: first with a local guess, then with the
            // lookup's answer when it comes back.
            if (changed)
            {
                t.Name = CommentaryNames.Guess(value);
                g.w.RenderWatch();                            // the Name box shows the new guess now
                g.w.LookUpNameAsync(t, value);                // and the real company name follows
            }
            g.w.RenderUrls();                                 // the link box redraws for the new ticker
        }

        public void EditTicker(object sender, RoutedEventArgs e)
        {
            // Typed text is trimmed and upper-cased before use, so " msft " becomes "MSFT"; a null
            // Text counts as empty.
            if (!replaced) ApplyTicker((ticker.Text ?? "").Trim().ToUpperInvariant());
        }

        /// <summary>Picking from the list applies immediately.</summary>
        public void Pick(object sender, SelectionChangedEventArgs e)
        {
            if (ticker.SelectedItem is not string s) return;
            replaced = !string.Equals(t.Ticker, s, StringComparison.OrdinalIgnoreCase);   // clicking the shown ticker keeps typing intact
            ApplyTicker(s);
        }

        public void EditName(object sender, RoutedEventArgs e) => t.Name = name.Text.Trim();

        public UIElement Locked(UIElement e)
        {
            // Filler rows are disabled and dimmed to 30% opacity, and the tooltip says how to
            // unlock them; the element is returned so the call can wrap a control inline.
            if (filler && e is FrameworkElement f)
            { f.IsEnabled = false; f.Opacity = 0.3;
              f.ToolTip = "Fillers get results and big moves only. Move the ticker into rows 1–8 (▲) for the full play-by-play."; }
            return e;
        }
        public void SetVwap(bool v) => t.Vwap = v;
        public void SetDayHighLow(bool v) => t.DayHighLow = v;
        public void EditPct(object sender, RoutedEventArgs e)
        { if (decimal.TryParse(pct.Text, System.Globalization.NumberStyles.Any, Inv, out var p) && p > 0) t.BigMovePct = p; }
        public void SetBigMove(bool v) => t.BigMove = v;
        public void SetMinutes(int v) => t.BigMoveMinutes = v;

        /// <summary>Opens the chip picker and shows the chosen chips on the Chips button.</summary>
        public void PickChips(object sender, RoutedEventArgs e)
        {
            var picker = new ChipPickerWindow(t.Ticker, t.Chips, g.w);
            // Closing or cancelling the dialog returns false or null, and the old chips are kept;
            // only an accepted dialog updates them.
            if (picker.ShowDialog() != true) return;
            t.Chips = picker.Selected;
            // The button's label and tooltip are rebuilt from the newly stored chips.
            chips.Content = ChipsLabel(t);
            chips.ToolTip = ChipsTip(t);
        }

        public void SetPin(bool v) => t.Pin = v;
        public void SetHit(bool v) => t.Hit = v;
        public void SetMiss(bool v) => t.Miss = v;
        public void SetExp(bool v) => t.Exp = v;
        public void SetMilestones(bool v) => t.Milestones = v;
        public void SetBuildUp(bool v) => t.BuildUp = v;
        public void SetCubeLevels(bool v) => t.CubeLevels = v;
        public void SetCubeComplete(bool v) => t.CubeComplete = v;
        public void SetCubeReset(bool v) => t.CubeReset = v;
        /// <summary>
        /// Tells the gap dropdown which option is selected by matching the option's seconds to the
        /// ticker's gap.
        /// </summary>
        public bool IsGap((string, int) x) => x.Item2 == t.GapSeconds;
        public void SetGap(int v) => t.GapSeconds = v;
        /// <summary>
        /// Moves use the index captured when the row was built; the rebuild after each move hands
        /// out fresh indices.
        /// </summary>
        public void MoveUp(object sender, RoutedEventArgs e) => g.Move(index, index - 1);
        public void MoveDown(object sender, RoutedEventArgs e) => g.Move(index, index + 1);
        /// <summary>
        /// Removes the entry itself, not an index, then redraws the list and the links.
        /// </summary>
        public void Remove(object sender, RoutedEventArgs e)
        { g.w._s.Tickers.Remove(t); g.w.RenderWatch(); g.w.RenderUrls(); }
    }

    /// <summary>The price mode and the tickbox that allows live prices.</summary>
    private sealed class PriceSettings(CommentaryWindow w, CheckBox allow)
    {
        public TextBlock state = null!;

        /// <summary>
        /// These tickbox handlers and the setters below change only the settings object; nothing
        /// here saves to disk.
        /// </summary>
        public void PriceModeOn(object sender, RoutedEventArgs e) { w._s.LivePricesAllowed = true; RefreshAllow(); }
        public void PriceModeOff(object sender, RoutedEventArgs e) { w._s.LivePricesAllowed = false; RefreshAllow(); }

        public void SetPrices(PriceMode m)
        {
            w._s.Prices = m;
            RefreshAllow();
        }

        /// <summary>The tickbox shows only when live prices are chosen.</summary>
        public void RefreshAllow()
        {
            // The allow tickbox is shown only in Live mode; in the other modes it is collapsed and
            // its value has no effect on the text below.
            allow.Visibility = w._s.Prices == PriceMode.Live ? Visibility.Visible : Visibility.Collapsed;
            // Any mode other than Live or Delayed falls to the last case and shows the no-prices
            // text.
            state.Text = w._s.Prices switch
            {
                PriceMode.Live => w._s.LivePricesAllowed ? "Live prices on the overlay and in the voices." : "Prices stay hidden until you tick the box.",
                PriceMode.Delayed => "Voices, cards and charts stay price-free; the ticker and slot panels show prices 15 minutes old, labeled \"15-min delayed\".",
                _ => "No prices anywhere: the voices say moves in percent and words, cards and charts use a % scale.",
            };
        }

        public void HideSource(bool v) => w._s.HideSourceWhileRecording = v;
    }

    /// <summary>One speaking voice's settings: its live preview ties the row's fields together.</summary>
    private sealed class VoiceRow(CommentaryVoice v, TextBox shownName, ComboBox voice, TextBox piperExe, TextBox piperModel,
                             TextBox serverUrl, TextBox serverModel, TextBlock status, IReadOnlyList<string> windowsVoices, string kokoroVoice,
                             ComboBox fallback, Grid piperRows, Grid serverRows, Button loadVoices,
                             CommentaryWindow w)
    {
        /// <summary>
        /// The text Speak says; it stays empty until the window sets it.
        /// </summary>
        public string sample = "";

        public void SaveName(object sender, RoutedEventArgs e) { v.ShownName = shownName.Text.Trim(); w.SaveSettings(); }

        /// <summary>The voice lists: keeps what was typed, lists the newly found ones.</summary>
        public void FillVoices(IEnumerable<string> names)
        {
            // Clearing the items can change the box's text, so the typed text is kept and put back
            // after the list is filled.
            var typed = voice.Text;
            voice.Items.Clear();
            foreach (var n in names) voice.Items.Add(n);
            voice.Text = typed;
        }

        /// <summary>Typing can't be applied live (the box may be empty while being retyped): Leave it is.</summary>
        public void EditVoice(object sender, RoutedEventArgs e) => v.Voice = voice.Text.Trim();

        /// <summary>Picking from the dropdown applies immediately (typing on kept its old, Leave-to-save behaviour).</summary>
        public void PickVoice(object sender, SelectionChangedEventArgs e)
        {
            // A selection that isn't a string, such as a cleared selection, leaves the voice
            // unchanged.
            if (voice.SelectedItem is string s) v.Voice = s;
        }

        public void EditPiperExe(object sender, RoutedEventArgs e) => v.PiperExe = piperExe.Text.Trim();
        public void EditPiperModel(object sender, RoutedEventArgs e) => v.PiperModel = piperModel.Text.Trim();

        public Button Browse(TextBox box, string filter, Action<string> set)
        {
            // The returned button opens a file dialog with the given filter; a chosen file goes
            // both into the box and through `set`, and a cancel changes neither.
            var b = SmallButton("Browse");
            b.Click += (_, _) =>
            {
                var d = new Microsoft.Win32.OpenFileDialog { Filter = filter };
                if (d.ShowDialog(w) != true) return;
                box.Text = d.FileName;
                set(d.FileName);
            };
            return b;
        }

        public void EditServerUrl(object sender, RoutedEventArgs e) => v.ServerUrl = serverUrl.Text.Trim();
        public void EditServerModel(object sender, RoutedEventArgs e) => v.ServerModel = serverModel.Text.Trim();

        /// <summary>Asks the typed address for its voices and lists them next to the box.</summary>
        public async void LoadServerVoices(object sender, RoutedEventArgs e)
        {
            // The voice list is replaced only when the server returns names; the status shows the
            // error if there is one, otherwise the count, e.g. "12 voices on the server".
            var (names, error) = await w._speech.ServerVoicesAsync(v.ServerUrl);
            if (names.Count > 0) FillVoices(names);
            status.Text = error ?? $"{names.Count} voices on the server";
        }

        /// <summary>One click sets the address and model for a known local server, keeping the voice if it fits.</summary>
        public void ApplyPreset(string p)
        {
            // Each preset writes the address and model into both the box and the voice settings;
            // an unknown preset name changes nothing.
            if (p == "kokoro")
            {
                serverUrl.Text = v.ServerUrl = "http://localhost:8880";
                serverModel.Text = v.ServerModel = "kokoro";
                // The voice is switched to the Kokoro default only when it is blank or one of the
                // Windows voice names, so a voice already chosen for the server is kept.
                if (string.IsNullOrWhiteSpace(v.Voice) || windowsVoices.Contains(v.Voice)) voice.Text = v.Voice = kokoroVoice;
            }
            else if (p == "chatterbox")
            {
                serverUrl.Text = v.ServerUrl = "http://localhost:8004";
                // The Chatterbox preset leaves the voice untouched.
                serverModel.Text = v.ServerModel = "chatterbox";
            }
        }

        /// <summary>Saved the moment it changes: the speaking test plays while the settings are still open.</summary>
        public void EditFallback(object sender, RoutedEventArgs e) => v.FallbackVoice = fallback.Text.Trim();
        public void PickPiperExe(string s) => v.PiperExe = s;
        public void PickModel(string s) => v.PiperModel = s;

        /// <summary>
        /// The Piper fields show only for Piper, and the server fields and the load button only for
        /// Server; choosing Windows also refills the list with the Windows voices.
        /// </summary>
        public void ShowEngineOptions()
        {
            piperRows.Visibility = v.Engine == SpeechEngine.Piper ? Visibility.Visible : Visibility.Collapsed;
            serverRows.Visibility = v.Engine == SpeechEngine.Server ? Visibility.Visible : Visibility.Collapsed;
            loadVoices.Visibility = v.Engine == SpeechEngine.Server ? Visibility.Visible : Visibility.Collapsed;
            if (v.Engine == SpeechEngine.Windows) FillVoices(windowsVoices);
        }

        public void SetEngine(SpeechEngine e) { v.Engine = e; ShowEngineOptions(); }
        public void SetSpeed(double x) => v.Speed = x;
        public void SetStyle(string x) => v.Style = x;
        public void SetEmotion(EmotionMode x) => v.Emotion = x;

        /// <summary>
        /// Shows whatever the speech service reports for this voice's current settings.
        /// </summary>
        public async void Status(object sender, RoutedEventArgs e) => status.Text = await w._speech.StatusAsync(v);
        public async void Speak(object sender, RoutedEventArgs e)
        {
            status.Text = "Speaking…";
            // The stopwatch times only the making of the audio, not its playback.
            var watch = Stopwatch.StartNew();
            var (wav, error) = await w._speech.SpeakAsync(v, sample, CancellationToken.None);
            // On success the status reads, e.g., "Made in 1.2 s (3.4 s of audio). Playing…"; a
            // warning returned with the audio is added after a dot, and for a server voice the
            // last reported server format goes on a second line.
            status.Text = wav == null ? error ?? "No audio."
                : $"Made in {watch.Elapsed.TotalSeconds.ToString("0.0", Inv)} s ({WavPcm.Duration(wav).TotalSeconds.ToString("0.0", Inv)} s of audio){(error != null ? " · " + error : "")}. Playing…"
                  + (v.Engine == SpeechEngine.Server && w._speech.LastServerFormat != null ? $"\nServer sent: {w._speech.LastServerFormat}" : "");
            // Keep a copy of the last audio in the temp folder.
            if (wav != null) try { File.WriteAllBytes(Path.Combine(Path.GetTempPath(), "JalteTo_tts_last_played.wav"), wav); } catch (IOException) { }
            // Playback runs synchronously on a worker thread and returns null on success or the
            // exception's message.
            if (wav != null)
            {
                var fail = await Task.Run(() =>
                {
                    try { using var ms = new MemoryStream(wav); using var sp = new System.Media.SoundPlayer(ms); sp.PlaySync(); return null as string; }
                    catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException) { return ex.Message; }
                });
                // On success only the ". Playing…" part is replaced, so the timing and any server
                // line stay in the status.
                status.Text = fail == null ? status.Text.Replace(". Playing…", ". Played on this PC's speakers.") : "Couldn't play it: " + fail;
            }
        }
    }

    /// <summary>One announcement's settings row.</summary>
    private sealed class AnnouncementRow(CommentaryAnnouncement a, CommentaryWindow w, Action<bool> resize, Action<bool> log)
    {
        public void SetTimes(int v) => a.TimesPerDay = v;
        /// <summary>
        /// Removes this announcement from the settings list and redraws the announcements.
        /// </summary>
        public void Delete(object sender, RoutedEventArgs e) { w._s.Announcements.Remove(a); w.RenderAnnouncements(); }
        public void SetOn(bool v) => a.Enabled = v;
        public void SetIntro(bool v) => a.UseIntro = v;
    }

    /// <summary>One announcement's text and its Speak/Say-now buttons.</summary>
    private sealed class AnnouncementText(CommentaryAnnouncement a, TextBox box, CommentaryWindow w)
    {
        public void Edited(object sender, RoutedEventArgs e) => a.Text = box.Text.Trim();

        /// <summary>Speaks the text now, through the chosen voice, and plays it here.</summary>
        public async void SpeakText(object sender, RoutedEventArgs e)
        {
            // The box is copied into the announcement first, so the test speaks exactly what is
            // typed even before the box is left.
            a.Text = box.Text.Trim();
            // An intro is added only when intros are on both for all announcements and for this
            // one; each click builds a fresh Random and an empty queue for it.
            var text = Announcements.Compose(w._s.AnnounceUseIntros && a.UseIntro
                ? Announcements.Intro(w._s, new Random(), new Queue<string>()) : "", a.Text);
            // Riley speaks only when the announce voice is Riley; any other choice uses Max.
            var voice = w._s.AnnounceVoice == AnnounceVoice.Riley ? w._s.Riley : w._s.Max;
            // The composed text goes through the pronunciation list before it reaches the speech
            // service.
            var (wav, error) = await w._speech.SpeakAsync(voice, Pronounce.Spoken(text, w._s.Pronunciations), CancellationToken.None);
            // A failure is shown in the window's status line; playback errors below are ignored
            // silently.
            if (wav == null) { w._status.Text = "Couldn't speak it: " + (error ?? "no audio"); return; }
            await Task.Run(() =>
            {
                try { using var ms = new MemoryStream(wav); using var sp = new System.Media.SoundPlayer(ms); sp.PlaySync(); }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException) { }
            });
        }

        public void Announce(object sender, RoutedEventArgs e)
        {
            // Takes the typed text before queueing, for the same reason as in SpeakText.
            a.Text = box.Text.Trim();
            // A null reply from the hub means the announcement was queued; any other reply is
            // shown as it is.
            w._status.Text = w._hub.AnnounceNow(a) ?? "Queued: it plays in the next quiet moment.";
        }
    }

    /// <summary>Display settings that take effect at once.</summary>
    private sealed partial class DisplaySettings
    {
        public CommentaryWindow w = null!;
        public TextBlock previewNote = null!;
        public TextBox title = null!;
        public TextBox custom = null!;

        private void Show()
        {
            // Settings are saved first, then the hub is asked to apply the display.
            w.SaveSettings();
            w._hub.ApplyDisplay();
        }

        public void PreviewChart(object sender, RoutedEventArgs e)
        {
            // The chart preview's reply text goes in the note under the button.
            previewNote.Text = w._hub.PreviewChart();
        }

        /// <summary>Applies the typed session title and saves it.</summary>
        public void SetCustom(object sender, RoutedEventArgs e)
        {
            // The title is trimmed, saved and applied at once through Show.
            w._s.SessionTitle = title.Text.Trim();
            Show();
        }
    }
}
