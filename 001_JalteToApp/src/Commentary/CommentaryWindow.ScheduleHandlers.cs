/*
 * Code-behind handlers for the commentary window's layout, music, schedule, session,
 * announcement-target and X-post controls. Most handlers write the new value into the settings
 * object `_s`, one of its schedules, or a `ScheduledSession`, then call either `SaveSettings` or
 * `ScheduleChanged`. Text boxes commit on `LostFocus` and then show the stored value again, so
 * rejected input simply reverts. The slower actions (starting a session, preflight checks, testing
 * X) await `_hub`, and those that can overlap disable their button until the call ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;
using JalteTo.Core.Security;

namespace JalteTo.App.Commentary;

public sealed partial class CommentaryWindow : Window
{
    /// <summary>A repeat count as a picker choice: "1 time", "2 times", …</summary>
    private static (string Label, int Value) TimesChoice(int n) => (n + (n == 1 ? " time" : " times"), n);

    // ──────────────────────────────────────────── layout tiles

    /// <summary>One block of a layout preview: a dashed outline, or a filled rounded rectangle.</summary>
    private static void LayoutBlock(Canvas c, double x, double y, double w, double h, string color, bool dashed = false)
    {
        // The dashed variant gets only a fixed grey-blue stroke and no fill, so `color` is not
        // used when `dashed` is true.
        var block = new Rectangle { Width = w, Height = h, RadiusX = 3, RadiusY = 3 };
        if (dashed)
        {
            block.Stroke = new SolidColorBrush(Color.FromRgb(94, 120, 132));
            block.StrokeDashArray = new DoubleCollection { 3, 2 };
            block.StrokeThickness = 1;
        }
        else
        {
            // `color` is parsed by WPF's `BrushConverter`, so it must be a colour string that
            // converter accepts, such as a named colour or a #RRGGBB value.
            block.Fill = (SolidColorBrush)new BrushConverter().ConvertFromString(color);
        }
        Canvas.SetLeft(block, x);
        Canvas.SetTop(block, y);
        c.Children.Add(block);
    }

    private void LayoutTile_Click(CommentaryLayoutMode m)
    {
        // The chosen mode is saved and the tiles re-marked, but the live layout is not switched
        // here; the note prompts for Show it now only while `_hub.LayoutOn` is true.
        _s.Layout = m;
        SaveSettings();
        MarkLayoutTile();
        _layoutNote.Text = CommentaryLayouts.Describe(m) + (_hub.LayoutOn ? " Click Show it now to switch to it." : "");
    }

    // ──────────────────────────────────────────── music

    /// <summary>The track picker: automatic (or the given default), "No music", then every track in the folder
    /// under its own name.</summary>
    private static IEnumerable<(string Label, string Value)> MusicChoices(IReadOnlyList<string> tracks, string auto, string defaultLabel = null)
    {
        // The first entry has the empty value, whether labelled with `defaultLabel` or `auto`; "No
        // music" uses "-"; every other value is a file name from `tracks`.
        var list = new List<(string Label, string Value)>();
        if (defaultLabel != null) list.Add((defaultLabel, ""));
        else list.Add((auto, ""));
        list.Add(("No music", "-"));
        list.AddRange(tracks.Select(t => (Label: $"♪ {t}", Value: t)));
        return list;
    }

    /// <summary>A saved pick naming no track in the folder plays automatic music instead, so the window says
    /// so next to the label.</summary>
    private static string MusicStaleNote(IReadOnlyList<string> tracks, string choice) =>
        choice.Length > 1 && !tracks.Contains(choice, StringComparer.OrdinalIgnoreCase)
            ? $" (⚠ {choice} isn't in the folder: automatic is used)" : "";

    private void Music_OpenFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // The folder is created first so Explorer opens an existing directory; the path is
            // quoted so spaces survive as one argument.
            Directory.CreateDirectory(_hub.MusicFolder);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_hub.MusicFolder}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            _musicNote.Text = $"Couldn't open {_hub.MusicFolder}: {ex.Message}";
        }
    }

    private void Music_Refresh(object sender, RoutedEventArgs e)
    {
        RenderMusic();
        // The count is read from the folder again, separately from `RenderMusic`.
        _musicNote.Text = $"{SliderMusic.Tracks(_hub.MusicFolder).Count} tracks in the music folder.";
    }

    private async void Music_TestSegment(object sender, RoutedEventArgs e) =>
        _musicNote.Text = await _hub.TestSegmentMusicAsync(true);

    private async void Music_TestOutro(object sender, RoutedEventArgs e) =>
        _musicNote.Text = await _hub.TestSegmentMusicAsync(false);

    private void IntroMusic_Changed(string v) { _s.IntroMusicDefault = v; SaveSettings(); }
    private void OutroMusic_Changed(string v) { _s.OutroMusicDefault = v; SaveSettings(); }
    private void SegmentCap_Changed(int v) { _s.SegmentMusicMaxSeconds = v; SaveSettings(); }

    private void SessionIntroMusic_Changed(ScheduledSession ss, string v) { ss.IntroMusic = v; SaveSettings(); }
    private void SessionOutroMusic_Changed(ScheduledSession ss, string v) { ss.OutroMusic = v; SaveSettings(); }

    private void SliderTrack_Changed(SliderKind k, string v)
    {
        // An empty choice removes this kind's key instead of storing "", so the dictionary holds
        // only real picks.
        if (v.Length == 0) _s.SliderTracks.Remove(k.ToString()); else _s.SliderTracks[k.ToString()] = v;
        SaveSettings();
    }

    // ──────────────────────────────────────────── schedule

    private static void AddToScheduleGrid(Grid g, int row, int col, UIElement e)
    {
        // Same as `AddToGrid`, plus left alignment so schedule cells keep their natural width
        // instead of stretching.
        if (e is FrameworkElement f)
        {
            f.Margin = new Thickness(0, 3, 8, 3);
            f.VerticalAlignment = VerticalAlignment.Center;
            f.HorizontalAlignment = HorizontalAlignment.Left;
        }
        Grid.SetRow(e, row); Grid.SetColumn(e, col); g.Children.Add(e);
    }

    private static void AddToGrid(Grid g, int row, int col, UIElement e)
    {
        if (e is FrameworkElement f) { f.Margin = new Thickness(0, 3, 8, 3); f.VerticalAlignment = VerticalAlignment.Center; }
        Grid.SetRow(e, row); Grid.SetColumn(e, col); g.Children.Add(e);
    }

    /// <summary>A time box: the typed time is saved as hh:mm when it parses, and the box always shows the saved value.</summary>
    private TextBox TimeBox(Func<string> get, Action<string> set)
    {
        var box = Field(64, get());
        box.ToolTip = "Eastern time, 24-hour (e.g. 9:30 or 15:00)";
        box.LostFocus += (_, _) =>
        {
            // Nothing is saved when the text doesn't parse.
            if (SchedulePlan.TryTime(box.Text, out var time))
            {
                set(time.ToString(@"hh\:mm", CultureInfo.InvariantCulture));
                ScheduleChanged();
            }
            // This runs on success and failure alike, so unparseable text is replaced by the last
            // saved time.
            box.Text = get();
        };
        return box;
    }

    private void ScheduleOn_Changed(CommentarySchedule sch, bool v) { sch.On = v; ScheduleChanged(); }

    private void SkipToday_Click(CommentarySchedule sch)
    {
        // The skip is a toggle: `SkipDay` is compared with today's Eastern date as "yyyy-MM-dd";
        // if it already matches, `!skipped` passes false and the skip is cleared.
        bool skipped = sch.SkipDay == DateOnly.FromDateTime(SessionSlicePlan.EasternNow().DateTime)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        _hub.SkipToday(_s, !skipped);
        ScheduleChanged();
    }

    private void CopyBroadcastText_Click(object sender, RoutedEventArgs e)
    {
        // `Clipboard.SetText` throws `COMException` when another process holds the clipboard; that
        // case is reported instead of crashing.
        try { Clipboard.SetText(_hub.BroadcastText(_s, null)); _schedChecks.Text = "Copied: title and description for the next session. In OBS: Manage Broadcast → paste."; }
        catch (COMException) { _schedChecks.Text = "The clipboard is busy. Try again."; }
    }

    private void Gap_Changed(CommentarySchedule sch, int v) { sch.GapMinutes = v; ScheduleChanged(); }
    private void WrapUp_Changed(CommentarySchedule sch, int v) { sch.WrapUpMinutes = v; ScheduleChanged(); }
    private void Recap_Changed(CommentarySchedule sch, int v) { sch.RecapMinutes = v; ScheduleChanged(); }
    private void ScoreboardCard_Changed(CommentarySchedule sch, bool v) { sch.ScoreboardCard = v; ScheduleChanged(); }
    private void Spacing_Changed(CommentarySchedule sch, AnnounceSpacing v) { sch.Spacing = v; ScheduleChanged(); }
    private void AnnounceBeforeSignOff_Changed(CommentarySchedule sch, bool v) { sch.AnnounceBeforeSignOff = v; ScheduleChanged(); }
    private void CarryOver_Changed(CommentarySchedule sch, bool v) { sch.CarryOver = v; ScheduleChanged(); }

    private void Videos_OpenFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(_hub.VideosFolder);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_hub.VideosFolder}\"") { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException)
        {
            _schedChecks.Text = $"Couldn't open {_hub.VideosFolder}: {ex.Message}";
        }
    }

    private async void CheckSetup_Click(object sender, RoutedEventArgs e)
    {
        // Shown while the preflight runs; the results then replace it, one per line.
        _schedChecks.Text = "Checking…";
        _schedChecks.Text = string.Join(Environment.NewLine, await _hub.PreflightAsync(_s, null));
    }

    private async void DryRun_Click(object sender, RoutedEventArgs e) => await DemoAsync(true);

    // ──────────────────────────────────────────── the sessions

    private void SessionEnabled_Changed(ScheduledSession ss, bool v)
    {
        // Setting the same value again is a no-op, so the echo from `HostSessionEnabled_Changed`
        // ticking this switch does not re-render twice.
        if (ss.Enabled == v) return;
        ss.Enabled = v;
        ScheduleChanged();
        RenderTargets();
    }

    private void SessionName_LostFocus(ScheduledSession ss, TextBox name)
    {
        // Blank or whitespace-only input keeps the old name; anything else is stored trimmed.
        ss.Name = name.Text.Trim().Length > 0 ? name.Text.Trim() : ss.Name;
        ScheduleChanged();
    }

    private TextBox SessionStartBox(ScheduledSession ss) => TimeBox(() => ss.Start, v => ss.Start = v);
    private TextBox SessionEndBox(ScheduledSession ss) => TimeBox(() => ss.End, v => ss.End = v);

    private void SessionWrapUp_Changed(ScheduledSession ss, int v)
    {
        // Any negative picker value stores null, so a choice like -1 means "no per-session value"
        // rather than a count.
        ss.WrapUpMinutes = v >= 0 ? v : null;
        ScheduleChanged();
    }

    private void SessionRecap_Changed(ScheduledSession ss, int v)
    {
        ss.RecapMinutes = v >= 0 ? v : null;
        ScheduleChanged();
    }

    private void SessionCapture_Changed(ScheduledSession ss, string v)
    {
        // "Record + stream" sets both flags, "Record" or "Stream live" sets one, and any other
        // label clears both.
        ss.Record = v is "Record" or "Record + stream";
        ss.Stream = v is "Stream live" or "Record + stream";
        ScheduleChanged();
    }

    private void SessionAnnouncements_Changed(ScheduledSession ss, bool v) { ss.Announcements = v; ScheduleChanged(); }
    private void SessionAvatarPackMax_Changed(ScheduledSession ss, string v) { ss.AvatarPackMax = v; ScheduleChanged(); }
    private void SessionAvatarPackRiley_Changed(ScheduledSession ss, string v) { ss.AvatarPackRiley = v; ScheduleChanged(); }

    private void SessionChattiness_Changed(ScheduledSession ss, string v)
    {
        // Labels other than the three listed give null, leaving the session with no chattiness of
        // its own.
        ss.Chattiness = v switch
        {
            "calm" => Chattiness.Calm,
            "normal" => Chattiness.Normal,
            "lively" => Chattiness.Lively,
            _ => null,
        };
        ScheduleChanged();
    }

    private async void SessionStartNow_Click(ScheduledSession ss, Button now)
    {
        // The button stays disabled until the start finishes or fails, so repeated clicks cannot
        // start the session twice.
        now.IsEnabled = false;
        try
        {
            // Settings are saved before the hub starts the session.
            SaveSettings();
            _schedChecks.Text = $"Starting {ss.Name}…";
            var r = await _hub.StartSessionNowAsync(_s, ss);
            // A null result means success; any non-null string from the hub is shown as the
            // outcome.
            _schedChecks.Text = r ?? $"Started {ss.Name} now. {_hub.NextSessionText(_s)}";
            RefreshSchedule();
        }
        catch (Exception ex)
        {
            _schedChecks.Text = $"Couldn't start {ss.Name}: {ex.Message}";
        }
        finally
        {
            now.IsEnabled = true;
        }
    }

    /// <summary>Turns a session on or off from the targets grid, keeping the session's own switch in step.</summary>
    private void HostSessionEnabled_Changed(ScheduledSession hs, bool v)
    {
        if (hs.Enabled == v) return;
        hs.Enabled = v;
        // The session's own switch is updated only if one is registered under this Id.
        if (_sessionOn.TryGetValue(hs.Id, out var on)) on.IsChecked = v;
        ScheduleChanged();
        // `RenderTargets` rebuilds the grid whose checkbox is raising this event, so it is queued
        // on the dispatcher to run after the handler returns.
        Dispatcher.BeginInvoke(new Action(RenderTargets));
    }

    // ──────────────────────────────────────────── announcement targets

    private static void RefreshTargetTotal(TextBlock total, CommentarySchedule sch, CommentaryAnnouncement a) =>
        total.Text = sch.Sessions.Where(x => x.Enabled).Sum(x => sch.Target(a.Id, x.Id)).ToString(CultureInfo.InvariantCulture);

    private void TargetBox_LostFocus(TextBox box, CommentarySchedule sch, CommentaryAnnouncement a, ScheduledSession sess, TextBlock total)
    {
        // Non-numbers and negatives are ignored; zero is accepted and stored.
        if (int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n >= 0)
        {
            sch.SetTarget(a.Id, sess.Id, n);
            SaveSettings();
            RefreshTargetTotal(total, sch, a);
        }
        // The box always ends up showing the stored target, so rejected text reverts.
        box.Text = sch.Target(a.Id, sess.Id).ToString(CultureInfo.InvariantCulture);
    }

    // ──────────────────────────────────────────── X posts

    private void XToken_Changed(PasswordBox token) => _s.XBearerEncrypted = SecretProtector.Protect(token.Password);

    private void XAccounts_LostFocus(TextBox accounts)
    {
        // Parsing and then formatting again normalizes the typed list, and the box is rewritten to
        // the stored form.
        var parsed = XAccount.Parse(accounts.Text);
        _s.XAccounts = XAccount.Format(parsed);
        accounts.Text = _s.XAccounts;
    }

    /// <summary>The connection badge: ✓ when the test passed, ✗ when it failed, … while it runs.</summary>
    private static void SetXBadge(TextBlock badge, bool? ok, string text)
    {
        // A null `ok` means the test is still running, shown as "…" in the muted brush.
        badge.Text = (ok == true ? "✓ " : ok == false ? "✗ " : "… ") + text;
        badge.Foreground = ok == true ? Teal : ok == false ? new SolidColorBrush(Color.FromRgb(255, 122, 110)) : Muted;
    }

    private void SaveX(PasswordBox token, TextBox accounts)
    {
        // The token is cleaned by `XPostsClient.CleanToken` before encryption, and both fields are
        // saved together.
        _s.XBearerEncrypted = SecretProtector.Protect(XPostsClient.CleanToken(token.Password));
        _s.XAccounts = XAccount.Format(XAccount.Parse(accounts.Text));
        SaveSettings();
    }

    private async void XTest_Click(Button test, PasswordBox token, TextBox accounts, TextBlock badge)
    {
        test.IsEnabled = false;
        try
        {
            // Typed values are saved first so the test runs against what is on screen.
            SaveX(token, accounts);
            SetXBadge(badge, null, "Testing with X…");
            var (ok, text) = await _hub.TestXAsync(_s);
            SetXBadge(badge, ok, text);
        }
        catch (Exception ex)
        {
            // Any exception from saving or testing ends up on the badge as a failure, and the
            // `finally` block re-enables the button.
            SetXBadge(badge, false, ex.Message);
        }
        finally
        {
            test.IsEnabled = true;
        }
    }

    private void XAuto_Changed(bool v) => _s.XAuto = v;
    private void XPollMinutes_Changed(int v) => _s.XPollMinutes = v;
    private void XDailyCap_Changed(int v) => _s.XDailyCap = v;
    private void XAnnounce_Changed(bool v) => _s.XAnnounce = v;
}
