/*
 * Builds parts of the commentary window and holds shared brushes and choice lists. The
 * executive-post list is redrawn from the post book on disk, and each Remove button edits that
 * book, saves it and redraws. The sounds group hands its buttons and pickers to a SoundsParts
 * helper that shares the count and status labels. Closing the window stops the refresh timer,
 * detaches from the hub and saves settings. Small helpers summarise phrase loading, read custom
 * lines from a text box and add report tiles.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalteTo.Core.Commentary;
using MediaBrush = System.Windows.Media.Brush;

// Recorded sounds, executive posts, report tiles, phrase status and the shared colours and choice lists.
namespace JalteTo.App.Commentary;

public sealed partial class CommentaryWindow
{
  static readonly (string, AirMode)[] AirChoices =
  [
    ("Always", AirMode.Always),
    ("When quiet", AirMode.WhenQuiet),
    ("Roundup only", AirMode.RoundupOnly),
    ("Never (screen only)", AirMode.Never),
  ];

  static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

  /// <summary>
  /// The internal brushes are also reachable from other classes in the assembly; the rest are used
  /// only by this window.
  /// </summary>
  internal static readonly SolidColorBrush Ink = Frozen("#E8EEF5");
  internal static readonly SolidColorBrush Soft = Frozen("#C9D6E2");
  internal static readonly SolidColorBrush Muted = Frozen("#8B9BB0");
  static readonly SolidColorBrush Teal = Frozen("#2EE6C5");
  internal static readonly SolidColorBrush LineBrush = Frozen("#2A3A44");
  static readonly SolidColorBrush PanelBrush = Frozen("#111A1F");
  internal static readonly SolidColorBrush CardBrush = Frozen("#152129");
  static readonly SolidColorBrush HeadBrush = Frozen("#0F1A21");

  /// <summary>
  /// Each entry pairs a picker label with its length in seconds, e.g. "2 min" is 120.
  /// </summary>
  static readonly (string Label, int Seconds)[] Gaps =
  [
    ("15 s", 15), ("30 s", 30), ("45 s", 45), ("1 min", 60),
    ("2 min", 120), ("3 min", 180), ("5 min", 300), ("10 min", 600),
  ];

  /// <summary>
  /// Getter-only and set to false here, so it stays false for the whole run.
  /// </summary>
  public static bool ShowPlansEntry { get; } = false;

  void RenderCeoPosts()
  {
    _ceoList.Children.Clear();
    // Only the 12 newest posts by At are shown, newest first.
    foreach (var post in CeoPostBook.Load(_dataRoot).Posts.OrderByDescending(x => x.At).Take(12))
    {
      var remove = SmallButton("Remove");
      remove.Click += (_, _) =>
      {
        // The handler reloads the book instead of reusing the one read for rendering, so it saves
        // whatever is on disk now. A post with a Source also has its Id added to Hidden before
        // saving.
        var book = CeoPostBook.Load(_dataRoot);
        book.Posts.RemoveAll(x => x.Id == post.Id);
        if (post.Source.Length > 0) book.Hidden.Add(post.Id);
        book.Save(_dataRoot);
        RenderCeoPosts();
      };
      // Text longer than 70 characters is cut to 70 plus "…". The suffix is "(via Source)" when
      // there is a source, otherwise "(auto)" when there is a handle. Posts more than 3 days old
      // use the Muted colour, e.g. one from 4 days ago.
      var line = Text(post.At.ToString("MMM d h:mm tt", CultureInfo.InvariantCulture) + " · " + post.Author
          + (post.Handle.Length > 0 ? " @" + post.Handle : "")
          + (post.Ticker.Length > 0 ? " (" + post.Ticker + ")" : "")
          + " · " + post.Platform
          + (post.Source.Length > 0 ? " (via " + post.Source + ")" : post.Handle.Length > 0 ? " (auto)" : "")
          + ": " + (post.Text.Length > 70 ? post.Text.Substring(0, 70) + "…" : post.Text),
        (DateTimeOffset.Now - post.At).TotalDays > 3 ? Muted : Soft, 12);
      // With MaxWidth 640, this also cuts a line that is still too wide after the 70-character
      // limit.
      line.TextTrimming = TextTrimming.CharacterEllipsis;
      line.MaxWidth = 640;
      _ceoList.Children.Add(Line(remove, line));
    }
  }

  UIElement SoundsGroup()
  {
    var bank = _hub.Sounds;
    // Folders are ensured before RefreshCounts so the first count has folders to read.
    bank.EnsureFolders();
    var counts = Text("", Muted, 11.5);
    var status = Text("", Muted, 11.5);
    // The counts and status labels are shared with the helper, so its handlers can update this
    // group after it is built.
    var parts = new SoundsParts(counts, bank, this) { status = status };
    parts.RefreshCounts();
    var open = SmallButton("Open sounds folder");
    open.Click += parts.OpenFolder;
    var again = SmallButton("Check again");
    again.Click += parts.MakeFolders;
    return Group("LAUGHS AND REACTIONS (recorded sounds)",
      Help("Put short recorded sounds in the sounds folder, one subfolder per voice: sounds\\max and sounds\\riley. Name them by what they are: laugh_01.wav, laugh_02.wav, chuckle_01.wav, sigh_01.wav, gasp_01.wav (WAV only, 0.4–1.5 s, silence trimmed). Use the same voice as the speaking voice so they blend in.",
        "Set a voice card's Emotion cues to \"Recorded sounds\": where a line has [laughs], [chuckles], [sighs] or [gasps] (lines written by Ollama), that voice's recorded sound is spliced into the line, matched to its loudness, never the same file twice in a row. No file for it: the typed sound (\"Ha!\").",
        "The other host's chuckle: after a funny line (a laugh in it, or now and then in banter) the other host gives a short chuckle from their folder before the next line. Their avatar switches to its laughing look."),
      Form(
        ("Laugh at most", Pick(new[] { ("Once a minute per voice", 60), ("Every 2 min per voice", 120), ("Every 5 min per voice", 300), ("Every 30 s per voice", 30) },
          _s.SoundCueMinSeconds, parts.SetGap, 220)),
        ("Other host", Line(
          Check("Chuckles after a funny line", _s.ReactionChuckles, parts.SetReact),
          Pick(new[] { ("at most every 1 min", 60), ("at most every 2 min", 120), ("at most every 5 min", 300) },
            _s.ReactionMinSeconds, parts.SetReactGap, 170)))),
      Line(open, again, parts.Test(Speaker.Max), parts.Test(Speaker.Riley)),
      counts,
      status);
  }

  /// <summary>
  /// InvokeAsync queues the render on the window's dispatcher and returns without waiting for it.
  /// </summary>
  void QueueRenderAvatarPacks() => Dispatcher.InvokeAsync(RenderAvatarPacks);

  void QueueRenderAvatarSets() => Dispatcher.InvokeAsync(RenderAvatarSets);

  CommentarySettings CurrentSettings() => _s;

  void OnRefreshTick(object? sender, EventArgs e) => RefreshStatus();

  /// <summary>
  /// Clearing SettingsProvider stops the hub from reading settings from a closed window; the
  /// settings are then saved one last time.
  /// </summary>
  void OnClosed(object? sender, EventArgs e)
  {
    _refresh.Stop();
    _hub.Logged -= OnLogged;
    _hub.SettingsProvider = null;
    SaveSettings();
  }

  void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
  {
    // Escape closes the window only if no other handler has already marked the key handled.
    if (e.Key == Key.Escape && !e.Handled) Close();
  }

  /// <summary>
  /// A negative Skipped count marks an unreadable file. With Added 5 and Skipped 2 the result is "5
  /// of your phrases in use · 2 skipped (unknown key or placeholder).".
  /// </summary>
  internal static string PhraseStatus(PhraseBook p) =>
    p.Skipped < 0 ? "⚠ phrases.json couldn't be read (check the JSON): using the built-in phrases."
      : (p.Added > 0 ? p.Added + " of your phrases in use" : "No phrases of your own yet")
        + (p.Skipped > 0 ? " · " + p.Skipped + " skipped (unknown key or placeholder)" : "") + ".";

  internal static List<string> ParseLines(TextBox area, string[] builtIn)
  {
    // Trimming also removes the '\r' of Windows line endings, and blank lines are dropped, so
    // "a\r\n\r\nb" gives ["a","b"].
    var lines = area.Text.Split('\n', StringSplitOptions.None).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
    // Lines matching the built-in list exactly, in the same order, come back as an empty list, so
    // unchanged defaults aren't kept as custom lines.
    return lines.SequenceEqual(builtIn) ? [] : lines;
  }

  void Tile(string label, string value, MediaBrush? color = null)
  {
    var stack = new StackPanel();
    stack.Children.Add(new TextBlock { Text = value, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = color ?? Ink });
    stack.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 10, Foreground = Muted });
    _reportTiles.Children.Add(new Border
    {
      Child = stack,
      Background = PanelBrush,
      BorderBrush = LineBrush,
      BorderThickness = new Thickness(1),
      CornerRadius = new CornerRadius(8),
      Padding = new Thickness(12, 8, 12, 8),
      Margin = new Thickness(0, 0, 8, 8),
      MinWidth = 120,
    });
  }

  /// <summary>
  /// Every field is a string, so each report value is already formatted for display.
  /// </summary>
  public sealed record ReportLine(
    string Date, string Session, string Time, string Length, string Fired, string Hit, string Miss, string Exp,
    string HitRate, string Cubes, string Traps, string News, string Lines, string MaxRiley, string Sliders,
    string Flashes, string Roundups, string FollowUps, string Exchanges, string Dropped, string Errors,
    string Best, string Folder);
}
