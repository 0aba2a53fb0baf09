/*
 * Keeps the header's Play-by-Play pill, its popup menu, the host avatar and the caption strip in
 * step with the commentary hub, and exposes the Creator Studio entry points and the plan override.
 * PlayTick reads the hub's flags (demo, running, muted, waiting count) and repaints the pill's
 * label, pulsing dot and tooltip. It then hides or updates the caption strip, starts loading a
 * changed chart URL, and refreshes the cards and the avatar. RefreshAvatar places the host and
 * calls PlaceCaption so the strip stays clear of her corner. OpenPlayMenu builds a new popup on
 * each open, with buttons wired to hub methods. Plan changes clear _pbpCardsKey so the next
 * RefreshPlayCards rebuilds the cards.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.App.Commentary;
using JalteTo.Core.Commentary;

namespace JalteTo.App.Dashboard
{
    public partial class DashboardView
    {
        #region Play-by-Play

        /// <summary>The pill's state, caption button, and the open chart.</summary>
        private void PlayTick()
        {
            // HookPlayHub runs first on every tick; after it, nothing is repainted until the
            // pill's nav element, label and dot all exist.
            HookPlayHub();
            if (_pbpNav == null || _pbpLabel == null || _pbpDot == null) return;
            var hub = _commentary;
            // With no hub, every flag reads false and waiting stays 0, so the pill falls through
            // to its idle branch.
            bool demoOn = hub?.PlayDemoRunning ?? false;
            bool on = hub?.PlayRunning ?? false;
            // creator is true when the hub reports Running while PlayRunning is false; the
            // comments below treat that as a Creator Studio show.
            bool creator = hub?.Running == true && !on;
            bool muted = hub != null && hub.MutedUntil > DateTimeOffset.Now;
            // hub! holds here because on can only be true when hub is non-null.
            int waiting = on ? hub!.PlayWaiting : 0;

            // Dimmed while a Creator Studio show runs: the two never mix,
            // and clicking explains why.
            _pbpNav.Opacity = creator && !demoOn ? 0.45 : 1;

            // The branch order sets precedence: the demo wins over a running or muted show, mute
            // wins over plain calling, and idle comes last.
            if (demoOn)
            {
                // The clock shows whole minutes and two-digit seconds. For example, 125 s gives
                // TotalMinutes 2.08, shown as "2", and Seconds 5, shown as "05", so the Run reads
                // "  2:05". Minutes are not wrapped at 60.
                var t = hub!.PlayDemoElapsed;
                // The label's own foreground is cleared so each Run's theme brush shows. The
                // Inlines are rebuilt on every tick because the clock text changes.
                _pbpLabel.ClearValue(TextBlock.ForegroundProperty);
                _pbpLabel.Inlines.Clear();
                var demoRun = new Run("Demo") { FontWeight = FontWeights.SemiBold };
                demoRun.SetResourceReference(TextElement.ForegroundProperty, "Hdr.Teal");
                var clockRun = new Run("  " + ((int)t.TotalMinutes) + ":" + t.Seconds.ToString("00", System.Globalization.CultureInfo.InvariantCulture));
                clockRun.SetResourceReference(TextElement.ForegroundProperty, "Hdr.Ink");
                var stopRun = new Run("   Stop") { FontSize = 12.5 };
                stopRun.SetResourceReference(TextElement.ForegroundProperty, "Hdr.Muted");
                _pbpLabel.Inlines.Add(demoRun);
                _pbpLabel.Inlines.Add(clockRun);
                _pbpLabel.Inlines.Add(stopRun);
                // The pulse starts only when the dot turns visible, so later ticks don't restart
                // the one-second fade loop. The idle branch removes the pulse by passing null.
                if (_pbpDot.Visibility != Visibility.Visible)
                {
                    _pbpDot.Visibility = Visibility.Visible;
                    _pbpDot.BeginAnimation(UIElement.OpacityProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(1, 0.25, TimeSpan.FromSeconds(1))
                        { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
                }
                _pbpNav.ToolTip = "Play-by-Play demo on made-up prices. Click or press Esc to stop it.";
            }
            else if (on && muted)
            {
                // MutedUntil is printed as a 12-hour time with no AM/PM. For example, 15:07 shows
                // as "3:07".
                _pbpLabel.Text = "🔇 Muted · " + hub!.MutedUntil.ToString("h:mm", System.Globalization.CultureInfo.InvariantCulture);
                // Setting Text replaces any demo Runs left in the label's Inlines.
                _pbpLabel.SetResourceReference(TextBlock.ForegroundProperty, "Hdr.Muted");
                // The dot is hidden without clearing its animation. On unmute, the calling branch
                // sees it not visible and starts a fresh pulse.
                _pbpDot.Visibility = Visibility.Hidden;
                _pbpNav.ToolTip = "Play-by-Play is muted; lines still show in the caption strip.";
            }
            else if (on)
            {
                // With 3 lines waiting the label reads "Calling  +3"; with none it reads
                // "Calling".
                _pbpLabel.Text = "Calling" + (waiting > 0 ? "  +" + waiting : "");
                _pbpLabel.SetResourceReference(TextBlock.ForegroundProperty, "Hdr.Teal");
                if (_pbpDot.Visibility != Visibility.Visible)
                {
                    _pbpDot.Visibility = Visibility.Visible;
                    _pbpDot.BeginAnimation(UIElement.OpacityProperty,
                        new System.Windows.Media.Animation.DoubleAnimation(1, 0.25, TimeSpan.FromSeconds(1))
                        { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
                }
                _pbpNav.ToolTip = "Play-by-Play is calling your board" + (waiting > 0 ? " (" + waiting + " waiting)" : "") + ". Ctrl+Shift+P stops it.";
            }
            else
            {
                _pbpLabel.Text = "🎙 Play-by-Play";
                _pbpLabel.ClearValue(TextBlock.ForegroundProperty);
                // Passing null removes the pulse so the dot's opacity goes back to its base value
                // before it is hidden.
                _pbpDot.BeginAnimation(UIElement.OpacityProperty, null);
                _pbpDot.Visibility = Visibility.Hidden;
                _pbpNav.ToolTip = creator ? "Off while a Creator Studio show runs." : "Play-by-Play: your board, called out loud. Ctrl+Shift+P starts it.";
            }

            // The caption strip and the chart come down the moment the show
            // stops; mid-show they follow the script's chart demands.
            if (!on && !demoOn)
            {
                // These two calls run on every tick while nothing plays, not only at the moment
                // the show stops.
                HidePlayCaption();
                ClosePlayChart();
            }
            else if (_pbpCaptionNext != null)
            {
                // With two lines waiting the caption shows "+2 next"; with none it is blank.
                _pbpCaptionNext.Text = waiting > 0 ? "+" + waiting + " next" : "";
            }

            // A chart loads only when the hub's URL is non-null, differs from the last one sent
            // (_pbpWebUrl), and no load is in flight. A steady URL is therefore not reloaded on
            // each tick, and a null URL leaves the current chart up.
            if ((on || demoOn) && hub!.PlayChartUrl is { } url && url != _pbpWebUrl && !_pbpWebLoading)
            {
                // The load is fired and discarded so the tick doesn't wait on it.
                _ = LoadStagePageAsync(url);
            }
            RefreshPlayCards();
            // The host also appears during the demo, not only during a live show.
            RefreshAvatar(on || demoOn);
        }

        /// <summary>The desk avatar pictures under the commentary folder.</summary>
        private string AvatarFolder => System.IO.Path.Combine(CommentarySettings.FolderFor(DataRoot), "avatars", "desk");

        /// <summary>The avatar's corner of the stage, and whether the host is
        /// on screen at all. The caption strip follows her.</summary>
        private void RefreshAvatar(bool on)
        {
            // The avatar folder is derived from DataRoot, so without a data root or the stage
            // layer there is nothing to place.
            if (_pbpLayer == null || string.IsNullOrWhiteSpace(DataRoot)) return;
            var o = PlayOptions;
            // Three gates must all pass: the show (or demo) is on, the user's avatar option is
            // set, and the plan includes the avatar feature.
            bool show = on && o.Avatar && PlayFeatures.Avatar(o.Plan);
            if (!show)
            {
                // This acts only on a visible avatar, so idle ticks don't repeat Stop. It clears
                // _pbpAvatarWaved for the next appearance and gives the caption its full left-side
                // width.
                if (_pbpAvatar != null && _pbpAvatar.Visibility == Visibility.Visible)
                {
                    _pbpAvatar.Stop();
                    _pbpAvatar.Visibility = Visibility.Collapsed;
                    _pbpAvatarWaved = false;
                    PlaceCaption(0, "left");
                }
                return;
            }
            if (_pbpAvatar == null)
            {
                // The avatar is created once and lazily, bottom-aligned, with ZIndex 5 so it sits
                // above lower-indexed children of the stage layer.
                _pbpAvatar = new PlayAvatar { VerticalAlignment = VerticalAlignment.Bottom };
                Panel.SetZIndex(_pbpAvatar, 5);
                _pbpLayer.Children.Add(_pbpAvatar);
            }
            // Load runs on every tick with the folder for the current voice. A false result
            // collapses the host and releases the caption's reserved room.
            if (!_pbpAvatar.Load(PlayAvatar.FolderFor(AvatarFolder, o.Voice)))
            {
                _pbpAvatar.Visibility = Visibility.Collapsed;
                PlaceCaption(0, "left");
                return;
            }
            // The host at the size and corner chosen in the settings.
            double h = o.AvatarSize switch { "S" => 110, "L" => 190, _ => 150 };
            bool right = o.AvatarCorner == "right";
            _pbpAvatar.HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            // The host keeps 22 px from the chosen side edge and 10 px from the bottom.
            _pbpAvatar.Margin = new Thickness(right ? 0 : 22, 0, right ? 22 : 0, 10);
            // Without a hub the name falls back to "Host". Each brush comes from the HeaderBar
            // theme, or the Pbp fallback when the theme lacks it.
            _pbpAvatar.Apply(h, _commentary?.ShownName(o.Voice) ?? "Host",
                HdrBrush("Hdr.Teal", PbpTeal), HdrBrush("Hdr.PillBack", PbpPanel), HdrBrush("Hdr.Ink", PbpInk));
            // When the setting asks for it, a host quiet for over 20 seconds
            // steps off the stage.
            bool showing = !o.AvatarHideQuiet || _pbpAvatar.QuietSeconds <= 20;
            // The 250 ms fade-in and Start run only on the transition into view.
            if (showing && _pbpAvatar.Visibility != Visibility.Visible)
            {
                _pbpAvatar.Visibility = Visibility.Visible;
                _pbpAvatar.BeginAnimation(UIElement.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
                _pbpAvatar.Start();
            }
            else if (!showing && _pbpAvatar.Visibility == Visibility.Visible)
            {
                // Hiding for quiet only collapses the host; unlike the show-off path, it calls no
                // Stop and leaves _pbpAvatarWaved as it is.
                _pbpAvatar.Visibility = Visibility.Collapsed;
            }
            // The reserved room is the host's height plus 34. For size M that is 150 + 34 = 184,
            // so the caption's margin on that side becomes 24 + 184 = 208.
            PlaceCaption(showing ? h + 34 : 0, right ? "right" : "left");
        }

        /// <summary>Keeps the caption strip clear of the avatar's corner.</summary>
        private void PlaceCaption(double room, string side)
        {
            if (_pbpCaption is null) return;
            // "left" widens the left margin and "right" widens the right one. Any other side
            // string leaves both at 24; the bottom margin is always 14.
            _pbpCaption.Margin = new Thickness(side == "left" ? 24 + room : 24, 0,
                side == "right" ? 24 + room : 24, 14);
        }

        /// <summary>The HeaderBar's theme brush, or the fallback when the
        /// theme has none under that key.</summary>
        private Brush HdrBrush(string key, Brush fallback) =>
            HeaderBar.Resources[key] as Brush ?? fallback;

        /// <summary>The pill's menu: state at a glance, the show's switches,
        /// what is up next, and the reports.</summary>
        private void OpenPlayMenu()
        {
            if (_pbpNav == null) return;
            // Clicking the pill while the menu is open closes it, so the pill toggles the menu.
            if (_pbpMenu != null && _pbpMenu.IsOpen) { _pbpMenu.IsOpen = false; return; }
            var hub = PlayHub();
            var o = PlayOptions;
            // These flags are captured once when the menu opens. The labels and the button lambdas
            // act on that snapshot, not on the hub's state at click time.
            bool on = hub.PlayRunning, demo = hub.PlayDemoRunning, creator = hub.Running && !on;
            bool muted = hub.MutedUntil > DateTimeOffset.Now;
            var p = new StackPanel { Width = 330 };
            // The title row carries the show's plan as a pill beside the name.
            var title = new DockPanel { LastChildFill = true };
            // The plan's shown name, upper-cased, becomes the small teal tag.
            var tag = Txt(PlayFeatures.Name(o.Plan).ToUpperInvariant(), "Hdr.Teal", 10.5, true);
            var tagPill = new Border { Child = tag, CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1), Padding = new Thickness(6, 0, 6, 1), VerticalAlignment = VerticalAlignment.Center };
            tagPill.SetResourceReference(Border.BorderBrushProperty, "Hdr.Teal");
            // The tag is docked right and added before the title, so LastChildFill gives the rest
            // of the row to the title text.
            DockPanel.SetDock(tagPill, Dock.Right);
            title.Children.Add(tagPill);
            title.Children.Add(Txt("🎙 Play-by-Play", "Hdr.Ink", 15, true));
            p.Children.Add(title);
            int waiting = on ? hub.PlayWaiting : 0;
            // The status line's precedence is Creator Studio, then demo, then calling, then ready.
            // A running, muted show with two waiting reads "● Calling your board · 2 waiting ·
            // muted".
            p.Children.Add(Txt(creator ? "Off while a Creator Studio show runs."
                : demo ? "Demo on made-up prices · Esc stops it"
                : on ? "● Calling your board" + (waiting > 0 ? " · " + waiting + " waiting" : "") + (muted ? " · muted" : "")
                : "Ready · " + hub.ShownName(o.Voice),
                on ? "Hdr.Teal" : "Hdr.Muted", 12, false));
            // One row of buttons: start or stop, mute, skip.
            var row = new UniformGrid { Rows = 1, Margin = new Thickness(0, 10, -6, 0) };
            // On click: a demo is stopped first; a Creator Studio show gets an explanation; a
            // running show stops with a reason; otherwise the show starts. The button is disabled
            // during a Creator Studio show, and active only when idle.
            row.Children.Add(PlayBtn(demo ? "■ Stop Demo" : on ? "■ Stop" : "▶ Start", () => { if (demo) hub.PlayDemoStop(); else if (creator) PlayError("Play-by-Play is hidden while a Creator Studio show runs.", "Creator Studio is live"); else if (on) hub.PlayStop("you turned it off"); else hub.PlayStart(); }, enabled: !creator, active: !on && !demo));
            // Mute lasts 15 minutes; both mute and skip need the show running.
            row.Children.Add(PlayBtn(muted ? "🔊 Unmute" : "🔇 Mute 15m", () => { if (muted) hub.PlayUnmute(); else hub.PlayMute(TimeSpan.FromMinutes(15)); }, enabled: on, active: false));
            row.Children.Add(PlayBtn("⏭ Skip", hub.SkipCurrent, enabled: on, active: false));
            p.Children.Add(row);

            p.Children.Add(Rule());
            // Voice is locked while the show runs (the last argument is !on), matching the note
            // below. Calls and chattiness stay editable.
            p.Children.Add(ChoiceRow("Voice",
                new[] { (hub.ShownName(Speaker.Woman), Speaker.Woman), (hub.ShownName(Speaker.Man), Speaker.Man) },
                o.Voice, v => O(() => o.Voice = v), !on));
            p.Children.Add(ChoiceRow("Calls",
                new[] { ("Results", PlayCalls.ResultsOnly), ("+ Setups", PlayCalls.Setups), ("All", PlayCalls.All) },
                o.Calls, v => O(() => o.Calls = v), true));
            p.Children.Add(ChoiceRow("How chatty",
                new[] { ("Calm", Chattiness.Calm), ("Normal", Chattiness.Normal), ("Lively", Chattiness.Lively) },
                o.Chattiness, v => O(() => o.Chattiness = v), true));
            if (on)
            {
                var voiceNote = Txt("Voice changes apply the next time it starts.", "Hdr.Muted", 11, false);
                voiceNote.Margin = new Thickness(82, 4, 0, 0);
                p.Children.Add(voiceNote);
            }

            if (on)
            {
                p.Children.Add(Rule());
                p.Children.Add(Txt("UP NEXT", "Hdr.Muted", 11, true));
                // At most three queued lines are listed; an empty queue shows "Nothing waiting"
                // instead.
                var upNext = hub.PlayUpNext(3);
                if (upNext.Count == 0) p.Children.Add(Txt("Nothing waiting", "Hdr.Muted", 12.5, false));
                foreach (var line in upNext)
                {
                    var next = Txt("›  " + line, "Hdr.Ink", 12.5, false);
                    next.Margin = new Thickness(0, 3, 0, 0);
                    p.Children.Add(next);
                }
            }

            // The reports, the demo show on made-up prices, and the settings,
            // one click from the pill.
            p.Children.Add(Rule());
            // Both reports need a live show and stay disabled during the demo.
            p.Children.Add(PlayMenuItem("📊  Hits report (Setups & Convergence)", () => _ = PlayReportAsync(hub.PlayHitsReportAsync), on && !demo));
            p.Children.Add(PlayMenuItem("🏁  Scoreboard", () => _ = PlayReportAsync(hub.PlayScoreboardAsync), on && !demo));
            // The demo item stays enabled during a Creator Studio show only if a demo is already
            // running, so it can still be stopped.
            p.Children.Add(PlayMenuItem(demo ? "■  Stop the demo" : "▶  Demo (made-up prices)", () => { if (demo) hub.PlayDemoStop(); else hub.PlayDemoStart(); }, !creator || demo));
            p.Children.Add(PlayMenuItem("⚙  Play-by-Play settings…", () => OpenSettingsTab?.Invoke(TabAccount), true));
            p.Children.Add(PlayMenuItem("🎬  Creator Studio…", OpenCreatorStudioOrUpsell, true));

            var shell = new Border { Child = p };
            shell.SetResourceReference(Border.BackgroundProperty, "Hdr.PillBack");
            shell.SetResourceReference(Border.BorderBrushProperty, "Hdr.PillLine");
            // The popup's content is not under the HeaderBar in the element tree. Copying its
            // resources and font family lets the Hdr.* references inside resolve as they do in the
            // header.
            foreach (object key in HeaderBar.Resources.Keys)
                shell.Resources[key] = HeaderBar.Resources[key];
            shell.SetValue(TextElement.FontFamilyProperty, HeaderBar.GetValue(TextElement.FontFamilyProperty));
            shell.CornerRadius = new CornerRadius(14);
            shell.BorderThickness = new Thickness(1);
            shell.Padding = new Thickness(14, 12, 14, 10);
            shell.Margin = new Thickness(0, 6, 16, 16);
            shell.Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 0, Opacity = 0.5 };
            // StaysOpen false closes the menu on an outside click. AllowsTransparency lets the
            // rounded corners, the shadow and the Fade animation render.
            _pbpMenu = new Popup { Child = shell, PlacementTarget = _pbpNav, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true, PopupAnimation = PopupAnimation.Fade };
            _pbpMenu.IsOpen = true;

            // Every choice-row change goes through O: apply the setter, reset the hub's schedule,
            // then save the settings.
            void O(Action set) { set(); hub.ResetSchedule(); SavePlaySettings(); }

            Rectangle Rule()
            {
                var rule = new Rectangle { Height = 1, Margin = new Thickness(0, 10, 0, 8) };
                rule.SetResourceReference(Shape.FillProperty, "Hdr.PillLine");
                return rule;
            }
        }

        /// <summary>Reports show in the chart pane; without the WebView2
        /// runtime they say so instead of going silent.</summary>
        private async Task PlayReportAsync(Func<string, Task<string?>> report)
        {
            if (!_pbpWebReady)
            {
                ShowPlayToast("Reports show in the centre of the dashboard; that needs Microsoft Edge WebView2.");
                return;
            }
            // The report is called with a null argument. A non-null note it returns is shown as a
            // toast.
            if (await report(null!) is { } note) ShowPlayToast(note);
        }

        /// <summary>The Play-by-Play panel for the Creator Studio window.</summary>
        public UIElement CreatePlayByPlayPanel() => new PlayByPlayPanel(
            PlayHub(), DataRoot,
            PlaySettings, SavePlaySettings)
        {
            OpenCreatorStudio = OpenCreatorStudioOrUpsell,
            RunDemo = PlayDemoAsync
        };

        /// <summary>Only a Floor host gets the Creator Studio window itself.</summary>
        public bool CanOpenCreatorStudio => PlayOptions.Plan == PlayPlan.Floor;

        public void OpenCreatorStudioOrUpsell()
        {
            // A plan other than Floor opens the settings on the "Creator Studio" tab, where the
            // upsell panel lives.
            if (CanOpenCreatorStudio) OpenCreatorStudio();
            else OpenSettingsTab?.Invoke("Creator Studio");
        }

        /// <summary>The raw plan override for the window's plan preview:
        /// "" while the account's own plan applies.</summary>
        public string GetTestPlan() => PlayOptions.TestPlan switch
        {
            PlayPlan.Focus => "focus",
            PlayPlan.Desk => "desk",
            PlayPlan.Floor => "floor",
            _ => ""
        };

        /// <summary>Rebuilds the studio cards and the window's tabs after a
        /// settings change that altered WHICH features count (a plan preview).</summary>
        public void PlayPlanChanged()
        {
            // Clearing the key makes RefreshPlayCards treat the cards as stale and rebuild them.
            _pbpCardsKey = ""; // force the stage's cards to rebuild
            RefreshPlayCards();
            // The window's Play tab is refreshed only when the commentary window exists.
            _commentaryWindow?.RefreshPlayTab();
        }

        public void SetTestPlan(string v)
        {
            // Testing is switched on before the override is stored. An unrecognised string, such
            // as the "" that GetTestPlan returns, clears the override back to the account's own
            // plan.
            PlayByPlaySettings.TestingAllowed = true;
            var o = PlayOptions;
            o.TestPlan = v switch { "focus" => PlayPlan.Focus, "desk" => PlayPlan.Desk, "floor" => PlayPlan.Floor, _ => null };
            SavePlaySettings();
            // Unlike PlayPlanChanged, this does not refresh the commentary window's Play tab.
            _pbpCardsKey = "";
            RefreshPlayCards();
        }

        /// <summary>The Creator Studio panel: what it adds, and how to get
        /// the Floor plan.</summary>
        public UIElement CreateCreatorStudioPanel(Action closeSettings)
        {
            // A new panel is built on every call, reading the current plan and sharing one accent
            // brush.
            var plan = PlayOptions.Plan;
            var accent = PbpBrush("#A98BFF");
            var p = new StackPanel();
            p.Children.Add(new TextBlock { Text = "CREATOR STUDIO · FLOOR PLAN", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = accent, Margin = new Thickness(0, 0, 0, 8) });
            p.Children.Add(new TextBlock { Text = "Stream Your Own Market Show", FontSize = 20, FontWeight = FontWeights.Bold, Foreground = PbpInk });
            p.Children.Add(new TextBlock { Text = "Upgrade to Floor to unlock Creator Studio, on top of everything in your " + PlayFeatures.Name(plan) + " plan:", Foreground = PbpSoft, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 8) });
            foreach (string item in new[] {
                "Two avatars with banter and AI-written lines",
                "Overlays, sliders and music for OBS",
                "Go live or record with OBS, with a schedule that starts itself",
                "Ready-made titles and descriptions for your streaming platform",
                "The Control Room for every setting, and your own avatar looks"})
            {
                var line = new TextBlock { FontSize = 13, Foreground = PbpSoft, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
                line.Inlines.Add(new Run("✓  ") { Foreground = accent, FontWeight = FontWeights.Bold });
                line.Inlines.Add(new Run(item));
                p.Children.Add(line);
            }
            p.Children.Add(CommentaryWindow.StudioSupports());
            // Desk gets the trial line; every other plan, Floor included, gets the Billing line.
            p.Children.Add(new TextBlock
            {
                Text = plan == PlayPlan.Desk
                    ? "Try it free for 7 days from your Desk plan (coming soon)."
                    : "Change your plan from Billing (Account) to get Floor.",
                Foreground = accent, FontSize = 13, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 14, 0, 0), TextWrapping = TextWrapping.Wrap
            });
            // Only Floor hosts get a button that opens the window directly.
            if (CanOpenCreatorStudio)
            {
                var go = new Button { Content = "Open Creator Studio ›", FontSize = 14, FontWeight = FontWeights.Bold, Padding = new Thickness(18, 8, 18, 8), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
                go.Click += (_, _) => OpenCreatorStudio();
                p.Children.Add(go);
            }
            return new Border { Child = p, Background = PbpBrush("#0F171C"), BorderBrush = accent, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(10), Padding = new Thickness(18, 14, 18, 16) };
        }

        /// <summary>The Creator Studio window: the live show, opened on its
        /// Control Room.</summary>
        public void OpenCreatorStudio()
        {
            // ShowControlRoom is called after OpenLiveCommentary, and is skipped if
            // _commentaryWindow is still null.
            OpenLiveCommentary();
            _commentaryWindow?.ShowControlRoom();
        }

        #endregion
    }
}
