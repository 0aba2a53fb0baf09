using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JalteTo.Core.Community;

namespace JalteTo.App.Overlays;

/// Message center — a two-pane reader. Left: your messages, newest first, with
/// search and category/unread filters and an unread dot per row (blue for
/// normal, red for important). Right: the open message laid out like a document —
/// the same blocks the dashboard banner uses, so new message layouts arrive for
/// free. Opening a message marks it read. Translated from the mockup.
public partial class AnnouncementsWindow : Window
{
    private static readonly Brush Blue = Frozen(111, 176, 255);
    private static readonly Brush Red = Frozen(235, 87, 87);
    private static readonly Brush Ink = Frozen(232, 238, 245);
    private static readonly Brush Ink2 = Frozen(201, 214, 226);
    private static readonly Brush Muted = Frozen(139, 155, 176);

    private static Brush Frozen(byte r, byte g, byte b)
    { var brush = new SolidColorBrush(Color.FromRgb(r, g, b)); brush.Freeze(); return brush; }

    private readonly HashSet<string> _read;
    private readonly bool _preview;
    private bool _filling;
    private List<Announcement> _all = new();
    private string _filter = "all";

    public AnnouncementsWindow(IEnumerable<Announcement> items, HashSet<string> read,
                               string? selectId = null, bool preview = false)
    {
        InitializeComponent();
        _read = read;
        _preview = preview;
        if (preview)
        {
            Title = "JalteTo · Message preview";
            HeaderTitle.Text = "Preview (not published)";
            MarkAllButton.Visibility = Visibility.Collapsed;
            UnreadButton.Visibility = Visibility.Collapsed;
        }

        Reload(items, selectId);
        // Selection made during construction does not mark anything read (IsLoaded is false then);
        // the message open at startup is marked once the window has loaded.
        Loaded += (_, _) => MarkCurrentRead();
    }

    /// <summary>Re-render the list against a fresh set (polled refresh), keeping the
    /// open message selected when it still exists.</summary>
    public void Reload(IEnumerable<Announcement> items, string? selectId = null)
    {
        _all = items.ToList();
        Fill(selectId ?? Current?.Id);
    }

    public event Action<string>? AppLink;

    /// <summary>A message was opened (marked read) — the caller can sync it.</summary>
    public event Action<string>? Opened;

    /// <summary>Something was read or unread; the caller refreshes its unread badge.</summary>
    public event Action? ReadChanged;

    private Announcement? Current =>
        (MessageList.SelectedItem as ListBoxItem)?.Tag as Announcement;

    /// <summary>
    /// In preview every message counts as read, so no dots, no unread counts and no read-set
    /// changes happen for unpublished content.
    /// </summary>
    private bool IsRead(Announcement a) => _preview || _read.Contains(a.Id);

    /// <summary>Messages matching the active filter and search.</summary>
    private IEnumerable<Announcement> Shown()
    {
        var q = SearchBox.Text.Trim();
        // Category filters compare the normalized category ordinally against the radio button Tag,
        // so a new filter button needs a Tag equal to a normalized category value.
        return _all.Where(a =>
            (_filter == "all"
                || (_filter == "unread" && !IsRead(a))
                || string.Equals(AnnouncementRules.Normalize(a.Category), _filter,
                    StringComparison.Ordinal))
            && (q.Length == 0
                || a.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                || a.Body.Contains(q, StringComparison.CurrentCultureIgnoreCase)));
    }

    private void Fill(string? selectId)
    {
        // While _filling is set, SelectionChanged returns early, so clearing and re-adding rows
        // neither renders nor marks anything read; the flag is cleared before the selection is set
        // so that one assignment renders the pick.
        _filling = true;
        MessageList.Items.Clear();
        foreach (var a in Shown())
            MessageList.Items.Add(new ListBoxItem { Tag = a, Content = ItemView(a) });

        var unread = _all.Count(a => !IsRead(a));
        // Preview hides the count; live example: 3 messages with 1 read gives "3 messages · 2
        // unread".
        HeaderCount.Text = _preview ? "" : _all.Count + (_all.Count == 1 ? " message" : " messages")
            + (unread > 0 ? " · " + unread + " unread" : "");
        MarkAllButton.IsEnabled = unread > 0;
        ListEmpty.Visibility = MessageList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListEmpty.Text = _all.Count == 0 ? "No messages yet." : "No messages match.";

        // Keep the same message open if it survives the new filter or search, else fall back to
        // the top row; with no rows the reader shows its empty state instead.
        var pick = MessageList.Items.Cast<ListBoxItem>()
                      .FirstOrDefault(i => (i.Tag as Announcement)?.Id == selectId)
                   ?? MessageList.Items.Cast<ListBoxItem>().FirstOrDefault();
        _filling = false;
        MessageList.SelectedItem = pick;
        // Setting SelectedItem to null when it is already null raises no SelectionChanged, so the
        // empty reader is shown here directly.
        if (pick == null)
            ShowMessage(null);
    }

    /// <summary>One row of the message list — the mockup's side tile: a dot (blue,
    /// or red for important; none once read), the title with a one-line preview
    /// under it, and the date on the right.</summary>
    private FrameworkElement ItemView(Announcement a)
    {
        var read = IsRead(a);
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        row.Children.Add(new Ellipse
        {
            Width = 8, Height = 8, Margin = new Thickness(0, 6, 10, 0), VerticalAlignment = VerticalAlignment.Top,
            Fill = read ? Brushes.Transparent : (a.Important ? Red : Blue),
        });

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = a.Title, FontSize = 13,
            FontWeight = read ? FontWeights.Normal : FontWeights.SemiBold,
            Foreground = read ? Ink2 : Ink,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(new TextBlock
        {
            Text = AnnouncementMarkdown.Excerpt(a.Body, 90), FontSize = 12, Foreground = Muted,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 0),
        });
        var tags = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 5, 0, 0) };
        // The category tag always uses the non-important colours; importance gets its own separate
        // tag.
        var (tagBg, tagFg) = AnnouncementRender.TagColors(a.Category, important: false);
        tags.Children.Add(AnnouncementRender.TagBorder(AnnouncementRules.Label(a.Category), tagBg, tagFg));
        if (a.Important)
        {
            var (redBg, redFg) = AnnouncementRender.TagColors(a.Category, important: true);
            var priority = AnnouncementRender.TagBorder("IMPORTANT", redBg, redFg);
            priority.Margin = new Thickness(5, 0, 0, 0);
            tags.Children.Add(priority);
        }
        if (a.Pinned)
        {
            // Frozen builds a new brush per pinned row; it is frozen like the static brushes.
            var pin = AnnouncementRender.TagBorder("PINNED", Frozen(28, 37, 45), Ink2);
            pin.Margin = new Thickness(5, 0, 0, 0);
            tags.Children.Add(pin);
        }
        text.Children.Add(tags);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var date = new TextBlock
        {
            Text = When(a), FontSize = 11, Foreground = Muted, Margin = new Thickness(8, 1, 0, 0),
        };
        Grid.SetColumn(date, 2);
        row.Children.Add(date);
        return row;
    }

    /// <summary>"Today", "Yesterday", else the month and day ("Aug 8", or with the
    /// year when it isn't this year). Nobody picks a message by its time of day.</summary>
    private string When(Announcement a)
    {
        if (_preview) return "Now";   // an unposted rendering has no date
        // Dates compare in local time; a message created at 23:30 UTC can be "Today" or
        // "Yesterday" depending on the user's offset.
        var local = a.CreatedUtc.ToLocalTime().Date;
        var today = DateTime.Now.Date;
        if (local == today) return "Today";
        if (local == today.AddDays(-1)) return "Yesterday";
        // Example: Aug 8 of this year shows "Aug 8"; of last year, "Aug 8, 2023"-style with the
        // year.
        return local.ToString(local.Year == today.Year ? "MMM d" : "MMM d, yyyy",
                              System.Globalization.CultureInfo.CurrentCulture);
    }

    private void MessageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_filling) return;
        ShowMessage(Current);
        // Only after load, so the initial Fill from the constructor does not mark or raise events
        // before the caller has subscribed.
        if (IsLoaded)
            MarkCurrentRead();
    }

    /// <summary>Mark the current message read and tell the caller (startup count,
    /// unread badge, device sync). Its row is redrawn without the unread dot.</summary>
    private void MarkCurrentRead()
    {
        var a = Current;
        // Already-read messages return early, so Opened and ReadChanged fire once per message per
        // transition to read, not on every revisit.
        if (a == null || _preview || _read.Contains(a.Id)) return;
        _read.Add(a.Id);
        // Only the selected row is rebuilt rather than the whole list, which keeps the scroll
        // position and selection unchanged.
        if (MessageList.SelectedItem is ListBoxItem item)
            item.Content = ItemView(a);
        UpdateCounts();
        Opened?.Invoke(a.Id);
        ReadChanged?.Invoke();
    }

    /// <summary>The header count and mark-all state, from the current read set.</summary>
    private void UpdateCounts()
    {
        var unread = _all.Count(x => !IsRead(x));
        // Unlike Fill, this has no preview branch; it is reached only from paths that exit early
        // or are hidden in preview.
        HeaderCount.Text = _all.Count + (_all.Count == 1 ? " message" : " messages")
            + (unread > 0 ? " · " + unread + " unread" : "");
        MarkAllButton.IsEnabled = unread > 0;
    }

    private void ShowMessage(Announcement? a)
    {
        ReaderEmpty.Visibility = a == null ? Visibility.Visible : Visibility.Collapsed;
        Reader.Visibility = a == null ? Visibility.Collapsed : Visibility.Visible;
        Reader.Document = a == null ? null : AnnouncementRender.Document(a, OnLink, _preview);
        var idx = MessageList.SelectedIndex;
        // The list is newest first, so index 0 is the newest message: Newer moves up, Older moves
        // down.
        NewerButton.IsEnabled = idx > 0;
        OlderButton.IsEnabled = idx >= 0 && idx < MessageList.Items.Count - 1;
        UnreadButton.IsEnabled = a != null && !_preview;
    }

    private void OnLink(string url)
    {
        // app://<dest> buttons and links navigate the dashboard (live posts only).
        if (url.StartsWith("app://", StringComparison.OrdinalIgnoreCase))
        {
            if (!_preview) AppLink?.Invoke(url);
            return;
        }
        // Only allowed links are opened; anything else is ignored.
        if (!AnnouncementRules.IsAllowedLink(url))
            return;
        // Shell execution opens the link in the system handler; failures to launch are ignored so
        // a bad link cannot break the reader.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    // ── Search + filters ────────────────────────────────────────────────────

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // TextChanged can fire while InitializeComponent runs, before the list is ready; the
        // constructor's Reload does the first Fill.
        if (IsLoaded) Fill(Current?.Id);
    }

    private void Filter_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb && rb.Tag is string tag)
        {
            _filter = tag;
            // Checking the "all" button in XAML raises Checked during InitializeComponent; _filter
            // is still updated but the refill waits for load.
            if (IsLoaded) Fill(Current?.Id);
        }
    }

    // ── Reader actions ──────────────────────────────────────────────────────

    private void MarkAll_Click(object sender, RoutedEventArgs e)
    {
        // Adds every message, including ones hidden by the current filter or search, then refills
        // so all dots clear.
        foreach (var a in _all) _read.Add(a.Id);
        Fill(Current?.Id);
        ReadChanged?.Invoke();
    }

    private void Unread_Click(object sender, RoutedEventArgs e)
    {
        var a = Current;
        if (a == null) return;
        // The list is not refilled, so under the Unread filter the message stays visible until the
        // next Fill.
        _read.Remove(a.Id);
        if (MessageList.SelectedItem is ListBoxItem item)
            item.Content = ItemView(a);
        UpdateCounts();
        ReadChanged?.Invoke();
    }

    private void Newer_Click(object sender, RoutedEventArgs e)
    {
        if (MessageList.SelectedIndex > 0)
            MessageList.SelectedIndex--;
    }

    private void Older_Click(object sender, RoutedEventArgs e)
    {
        if (MessageList.SelectedIndex < MessageList.Items.Count - 1)
            MessageList.SelectedIndex++;
    }
}
