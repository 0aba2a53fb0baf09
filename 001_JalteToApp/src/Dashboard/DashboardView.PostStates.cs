/*
 * Nested helper classes of the dashboard that each hold the fields one dialog, menu or background
 * job needs, so their instance methods can be wired directly as event handlers and callbacks. The
 * two post states validate the text and send it to the community feed. The two progress classes
 * turn step messages into chip progress and a hover tip. PlayMenuBuilder assembles the
 * play-by-play popup out of bordered text elements. NavigationWait turns a WebView2 navigation
 * event into an awaitable task.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using JalteTo.App.Commentary;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using JalteTo.Core.Commentary;
using JalteTo.Core.Community;
using JalteTo.Core.Crypto;
using JalteTo.Core.Display;
using JalteTo.Core.Historical;
using JalteTo.Core.Market;

namespace JalteTo.App.Dashboard;

public partial class DashboardView
{
  // Posting a convergence card to the community feed: with the card picture, as a setup hit, or to a room.
  private sealed partial class ConvergencePostState
  {
    /// <summary>
    /// Validates the comment, composes and length-checks the text, optionally encodes the card
    /// picture, and then sends through one of three feed calls. On success it marks the row shared,
    /// pulls the latest discussion and closes the dialog.
    /// </summary>
    internal async Task PostAsync()
    {
      // The busy flag is set just before the request and cleared in the finally block, so a second
      // click or Enter press during a pending post is ignored.
      if (busy) return;
      // A comment is only required for a help post. A setup hit may go out with an empty box
      // because Compose still supplies the facts.
      if (!hit && TickerChatRules.Clean(box.Text).Length == 0)
      {
        status.Text = "Type what you'd like help with, so others know what to look at.";
        status.Foreground = danger;
        box.Focus();
        return;
      }

      // The facts, run status and user comment are combined and then cleaned, so the 500 limit
      // applies to the whole post and not just the typed part.
      string text = TickerChatRules.Clean(ConvergencePost.Compose(Facts(), run.Status, box.Text));
      string? problem = TickerChatRules.Problem(text, 500);
      if (problem != null)
      {
        status.Text = problem;
        status.Foreground = danger;
        return;
      }

      (byte[], byte[])? picture = null;
      if (attach.IsChecked == true)
      {
        try
        {
          // The picture is a pair of byte arrays, and both are sent as base64 further down. The
          // listed exceptions are swallowed, which leaves picture null for the check below.
          picture = ChartJpeg.EncodeDetached(RenderCard(false), 440);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException or OutOfMemoryException)
        {
        }
        // If picture is still null here, the encode threw one of the caught exceptions. The post
        // stops rather than silently dropping the attachment.
        if (picture is null)
        {
          status.Text = "Couldn't make the card picture. Untick “Attach the card picture” to post the text only.";
          status.Foreground = danger;
          return;
        }
      }

      // The recipe is built before the busy flag is set, so a throw here leaves the button usable.
      string? recipe = includeCube.IsChecked == true ? ConvergenceRecipe.Payload(cube, owner.Setups.Setups) : null;
      busy = true;
      post.IsEnabled = false;
      post.Content = "Posting…";
      status.Foreground = muted;
      status.Text = "";

      try
      {
        FeedResponse response;
        // An attached picture takes precedence over the hit flag: with a picture the post always
        // goes through PostMarkupAsync to the room along with the ticker.
        if (picture is { } jpeg)
          response = await community.PostMarkupAsync(text, run.Ticker, Convert.ToBase64String(jpeg.Item1), Convert.ToBase64String(jpeg.Item2),
                                                     default(CancellationToken), room, recipe, null);
        else if (hit)
          response = await community.PostSetupHitAsync(text, default(CancellationToken), recipe, null);
        else
          response = await community.PostRoomAsync(room, text, default(CancellationToken), recipe, null);

        if (response.IsOk)
        {
          // The share-mark key uses TriggerAt and falls back to L1At when TriggerAt is null.
          if (markRow) owner.MarkShared(ShareMarks.ConvergenceKey(run.Ticker, run.CubeId, run.TriggerAt ?? run.L1At));
          owner.Discussion.PullLatest();
          // Setting DialogResult closes the modal window. The finally block still runs after this
          // return.
          dialog.DialogResult = true;
          return;
        }
        status.Text = response.Message ?? "Couldn't post.";
        status.Foreground = danger;
      }
      catch (InvalidOperationException)
      {
        // Only InvalidOperationException is caught here, and any other exception propagates to the
        // caller.
        status.Text = "Couldn't post. Try again.";
        status.Foreground = danger;
      }
      finally
      {
        // busy is reset on every path, but the button is restored only while the dialog is still
        // visible. After a successful post the window is closing.
        busy = false;
        if (dialog.IsVisible)
        {
          // The label is restored to match the destination chosen by the hit flag.
          post.Content = hit ? "Post to #Setups" : "Post to #Help";
          post.IsEnabled = true;
        }
      }
    }
  }

  // A conversation starter chip: adds its words to the post box.
  private sealed class StarterClick
  {
    public string starter;
    public ConvergencePostState state;

    internal void OnClick(object sender, RoutedEventArgs e)
    {
      // Existing text is trimmed, then a space and the starter are appended. TrimStart drops the
      // leading space when the box was empty. For example, "" with "look" gives "look", and "help
      // " with "look" gives "help look".
      state.box.Text = (state.box.Text.Trim() + " " + starter).TrimStart();
      state.box.Focus();
      // Puts the caret after the appended words so typing continues at the end.
      state.box.CaretIndex = state.box.Text.Length;
    }
  }

  /// <summary>
  /// Binds one dashboard section to its header and move controls. The stocks flag chooses which
  /// section MoveSection and ToggleSection act on.
  /// </summary>
  private sealed class SectionActions
  {
    public DashboardView owner;
    public bool stocks;

    internal void MoveUp() => owner.MoveSection(stocks, true);

    internal void MoveDown() => owner.MoveSection(stocks, false);

    internal void OnHeaderClick(object sender, MouseButtonEventArgs e)
    {
      // Marking the click handled stops it from bubbling to parent elements after the toggle.
      e.Handled = true;
      owner.ToggleSection(stocks);
    }
  }

  /// <summary>
  /// Shared state for a crypto build. CryptoBuildRun reads root, settings, keepDays and progress
  /// from it, and the progress reporter feeds OnProgress.
  /// </summary>
  private sealed class CryptoBuildProgress
  {
    public DashboardView owner;
    public DateTime started;
    public bool automatic;
    public Regex step;
    public NoticePill chip;
    public string lastCount;
    public string root;
    public CryptoSettings settings;
    public int keepDays;
    public Progress<string> progress;

    /// <summary>
    /// Rebuilds the owner's whole tip on each call rather than editing it, with the start time
    /// shown in the current culture's 12-hour format.
    /// </summary>
    internal void UpdateTip(string now, string count)
    {
      owner._cryptoBuildTip = new ChipTip { Title = CryptoRunningLabel }
        .Badge("RUNNING", NoticeTealHex)
        .Row("Progress", count, null)
        .Row("Now", now, null)
        .Row("Started", started.ToString("h:mm tt", CultureInfo.CurrentCulture), null)
        .Row("Run by", automatic ? "Automatic" : "You", null)
        .FootNote("Runs in the background. The coin cards update when it finishes.");
    }

    internal void OnProgress(string msg)
    {
      // The step pattern's first and second groups are read as done and total. A null message is
      // matched as an empty string.
      Match match = step.Match(msg ?? "");
      // The total > 0 check prevents division by zero in the progress fraction.
      if (match.Success && int.TryParse(match.Groups[1].Value, out int done) && int.TryParse(match.Groups[2].Value, out int total) && total > 0)
      {
        chip.Meta = done.ToString(CultureInfo.InvariantCulture) + " / " + total.ToString(CultureInfo.InvariantCulture);
        chip.Progress = (double)done / total;
        // lastCount remembers the most recent count, so messages without a step keep showing it.
        // For example, 3 and 10 give "3 of 10 coins", while 1 and 1 give "1 of 1 coin".
        lastCount = done.ToString(CultureInfo.InvariantCulture) + " of " + total.ToString(CultureInfo.InvariantCulture) + (total == 1 ? " coin" : " coins");
      }
      // The tip is refreshed for every message, matched or not, with the message itself as "Now".
      UpdateTip(msg, lastCount);
    }
  }

  private sealed class CryptoBuildRun
  {
    public CoinbaseClient client;
    public CancellationTokenSource cts;
    public CryptoBuildProgress build;

    /// <summary>
    /// Starts the daily build with the fields gathered on the progress object. Cancelling cts stops
    /// it.
    /// </summary>
    internal Task<CryptoBuildResult> RunAsync()
      => CryptoDailyBuild.RunAsync(build.root, build.settings, client, build.keepDays, build.progress, cts.Token);
  }

  // The play-by-play menu: buttons, menu rows and segmented choices.
  private sealed class PlayMenuBuilder
  {
    public DashboardView owner;
    public CommentaryHub hub;
    public bool muted;
    public PlayByPlaySettings settings;

    /// <summary>
    /// Accent buttons keep a fixed teal look. Plain buttons swap to the hover brush on enter and
    /// back to the chip brush on leave.
    /// </summary>
    internal Border MenuButton(string text, Action click, bool enabled = true, bool accent = false)
    {
      TextBlock label = MenuText(text, accent ? "Hdr.PillBack" : "Hdr.Ink", 13, accent);
      label.HorizontalAlignment = HorizontalAlignment.Center;
      var button = new Border
      {
        Child = label,
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(10, 7, 10, 7),
        Margin = new Thickness(0, 0, 6, 0),
        Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
        Opacity = enabled ? 1 : 0.45,
        BorderThickness = new Thickness(1),
      };
      if (accent)
      {
        button.SetResourceReference(Border.BackgroundProperty, "Hdr.Teal");
        button.SetResourceReference(Border.BorderBrushProperty, "Hdr.Teal");
      }
      else
      {
        button.SetResourceReference(Border.BackgroundProperty, "Hdr.ChipBack");
        button.SetResourceReference(Border.BorderBrushProperty, "Hdr.PillLine");
        button.MouseEnter += (_, _) => button.SetResourceReference(Border.BackgroundProperty, "Hdr.Hover");
        button.MouseLeave += (_, _) => button.SetResourceReference(Border.BackgroundProperty, "Hdr.ChipBack");
      }
      // A disabled button is only dimmed and gets no click handler.
      if (enabled)
      {
        button.MouseLeftButtonUp += (_, _) =>
        {
          // The popup is closed before the action runs.
          owner._pbpMenu.IsOpen = false;
          click();
        };
      }
      return button;
    }

    /// <summary>
    /// Builds a row with a fixed-width caption and a one-row grid of equal segments. The segment
    /// equal to current, by the default equality comparer, is drawn selected.
    /// </summary>
    internal UIElement Segmented<T>(string label, IEnumerable<(string, T)> items, T current, Action<T> set, bool enabled = true)
    {
      var row = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = true };
      TextBlock caption = MenuText(label, "Hdr.Muted", 12, false);
      caption.Width = 82;
      DockPanel.SetDock(caption, Dock.Left);
      row.Children.Add(caption);

      var grid = new UniformGrid { Rows = 1 };
      foreach (var (text, value) in items)
      {
        bool selected = EqualityComparer<T>.Default.Equals(value, current);
        TextBlock segmentText = MenuText(text, selected ? "Hdr.PillBack" : "Hdr.Ink", 12, selected);
        segmentText.HorizontalAlignment = HorizontalAlignment.Center;
        segmentText.TextTrimming = TextTrimming.CharacterEllipsis;
        segmentText.TextWrapping = TextWrapping.NoWrap;
        var segment = new Border
        {
          Child = segmentText,
          CornerRadius = new CornerRadius(7),
          Padding = new Thickness(4, 5, 4, 5),
          Margin = new Thickness(1),
          Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
        };
        if (selected)
        {
          segment.SetResourceReference(Border.BackgroundProperty, "Hdr.Teal");
        }
        else
        {
          segment.Background = Brushes.Transparent;
          segment.MouseEnter += (_, _) => segment.SetResourceReference(Border.BackgroundProperty, "Hdr.Hover");
          segment.MouseLeave += (_, _) => segment.Background = Brushes.Transparent;
        }
        if (enabled)
        {
          // Clicking a segment stores the value, saves the settings, and then closes and calls
          // OpenPlayMenu. Buttons and items only close the popup.
          segment.MouseLeftButtonUp += (_, _) =>
          {
            set(value);
            owner.SavePlaySettings();
            owner._pbpMenu.IsOpen = false;
            owner.OpenPlayMenu();
          };
        }
        grid.Children.Add(segment);
      }

      var frame = new Border
      {
        Child = grid,
        CornerRadius = new CornerRadius(9),
        BorderThickness = new Thickness(1),
        Padding = new Thickness(1),
        Opacity = enabled ? 1 : 0.5,
      };
      frame.SetResourceReference(Border.BackgroundProperty, "Hdr.ChipBack");
      frame.SetResourceReference(Border.BorderBrushProperty, "Hdr.PillLine");
      row.Children.Add(frame);
      return row;
    }

    /// <summary>
    /// Hover and click handlers are attached only when the item is enabled.
    /// </summary>
    internal Border MenuItem(string text, Action click, bool enabled = true)
    {
      TextBlock label = MenuText(text, "Hdr.Ink", 13, false);
      var item = new Border
      {
        Child = label,
        CornerRadius = new CornerRadius(7),
        Padding = new Thickness(8, 6, 8, 6),
        Background = Brushes.Transparent,
        Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
        Opacity = enabled ? 1 : 0.45,
      };
      if (enabled)
      {
        item.MouseEnter += (_, _) => item.SetResourceReference(Border.BackgroundProperty, "Hdr.Hover");
        item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
        item.MouseLeftButtonUp += (_, _) =>
        {
          owner._pbpMenu.IsOpen = false;
          click();
        };
      }
      return item;
    }

    internal void TogglePlay() => owner.PlayToggleAsync();

    /// <summary>
    /// The muted flag is captured when the menu is built. When set, a zero duration is passed to
    /// unmute; otherwise the mute lasts 15 minutes.
    /// </summary>
    internal void ToggleMute() => hub.MuteAndNotify(muted ? TimeSpan.Zero : TimeSpan.FromMinutes(15));

    internal void SetVoice(Speaker voice) => settings.Voice = voice;

    internal void SetCalls(PlayCalls calls) => settings.Calls = calls;

    internal void SetChattiness(Chattiness chattiness) => settings.Chattiness = chattiness;

    internal void PlayHitsReport() => owner.PlayReportAsync(hub.PlayHitsReportAsync);

    internal void PlayScoreboard() => owner.PlayReportAsync(hub.PlayScoreboardAsync);

    internal void PlayDemo() => owner.PlayDemoAsync();

    /// <summary>
    /// Nothing happens when OpenSettingsTab has no handler.
    /// </summary>
    internal void OpenSettings() => owner.OpenSettingsTab?.Invoke("Play-by-Play");
  }

  private sealed class NavigationWait
  {
    /// <summary>
    /// Completed with the navigation's success flag. TrySetResult makes any later completion events
    /// no-ops instead of throwing.
    /// </summary>
    public TaskCompletionSource<bool> done;

    internal void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
  }

  /// <summary>
  /// Same progress scheme as the crypto build, but the tip is stored per kind in the owner's
  /// _prepTips.
  /// </summary>
  private sealed class PrepareProgress
  {
    public DashboardView owner;
    public PrepareKind kind;
    public DateTime started;
    public bool automatic;
    public Regex step;
    public NoticePill chip;

    internal void UpdateTip(string now, string count)
    {
      owner._prepTips[kind] = new ChipTip { Title = RunningLabel(kind) }
        .Badge("RUNNING", NoticeTealHex)
        .Row("Progress", count, null)
        .Row("Now", now, null)
        .Row("Started", started.ToString("h:mm tt", CultureInfo.CurrentCulture), null)
        .Row("Run by", automatic ? "Automatic (Mon–Fri)" : "You", null)
        .Note(PrepareSchedule.Purpose(kind))
        .FootNote("Runs in the background. The board updates when it finishes.");
    }

    internal void OnProgress(string msg)
    {
      Match match = step.Match(msg ?? "");
      if (match.Success && int.TryParse(match.Groups[1].Value, out int done) && int.TryParse(match.Groups[2].Value, out int total) && total > 0)
      {
        // These counts use the current culture, unlike the invariant formatting in the crypto
        // build.
        chip.Meta = done.ToString() + " / " + total.ToString();
        chip.Progress = (double)done / total;
        UpdateTip(msg, done.ToString() + " of " + total.ToString() + " tickers");
        return;
      }
      // A message without a step reuses the chip's current Meta text as the count.
      UpdateTip(msg, chip.Meta);
    }
  }

  // Posting a setup hit to the community feed.
  private sealed partial class SetupPostState
  {
    public SetupRow row;
    public SetupHit hitRow;
    public TextBox box;
    public string facts;
    public TextBlock count;
    public bool busy;
    public bool hit;
    public TextBlock status;
    public Brush danger;
    public CheckBox includeSetup;
    public SetupDefinition def;
    public Button post;
    public Brush muted;
    public CommunityClient community;
    public DashboardView owner;
    public Window dialog;

    /// <summary>
    /// Predicates for finding this dialog's hit by row id and its setup definition by the hit's
    /// setup id.
    /// </summary>
    internal bool MatchesRow(SetupHit h) => h.RowId == row.RowId;

    internal bool MatchesSetup(SetupDefinition s) => s.Id == hitRow.SetupId;

    internal string Compose() => SetupPost.WithComment(facts, box.Text);

    /// <summary>
    /// The counter shows the composed length, facts included, against the 500 limit applied when
    /// posting.
    /// </summary>
    internal void UpdateCount() => count.Text = Compose().Length.ToString() + " / " + 500.ToString();

    internal void OnTextChanged(object sender, TextChangedEventArgs e) => UpdateCount();

    internal async void OnPostClick(object sender, RoutedEventArgs e)
    {
      await PostAsync();
    }

    internal async void OnKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Enter)
      {
        // Marking Enter handled stops the key from reaching the text box before the post starts.
        e.Handled = true;
        await PostAsync();
      }
    }

    internal void OnLoaded(object sender, RoutedEventArgs e) => box.Focus();
  }
}
