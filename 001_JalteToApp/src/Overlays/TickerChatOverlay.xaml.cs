/*
 * Shows the comment thread for one ticker, loading its history once on Open and then polling the
 * shared feed every 12 seconds for additions and removals. Loads, polls and sends share one busy
 * flag, so only one request runs at a time, and a generation counter so replies to an earlier Open
 * are thrown away. All three paths funnel into Show, which rebuilds the rows only when the newest
 * message id changes and otherwise just refreshes the relative times. Members in HiddenMembers are
 * filtered out at render time, never removed from the loaded list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using JalteTo.Core.Community;

namespace JalteTo.App.Overlays;

/// <summary>
/// Comments section for one ticker. Reads come back with the reason when they
/// fail so a hush is not mistaken for quiet.
/// </summary>
public partial class TickerChatOverlay : UserControl
{
    public event Action? Closed;

    /// <summary>
    /// Poll period for tailing the feed; ticks that land while a request is in flight are skipped
    /// by the busy check.
    /// </summary>
    private static readonly TimeSpan Refresh = TimeSpan.FromSeconds(12);

    private readonly DispatcherTimer _poll = new() { Interval = Refresh };

    private CommunityClient? _client;
    private string _ticker = "";
    // Bumped by each Open so a reply to a request from an earlier opening is dropped.
    private int _generation;
    /// <summary>
    /// Shared by LoadAsync, PollNewAsync and Send_Click; only the call that set it, and only if no
    /// newer Open happened, clears it again.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Id of the newest message last rendered; setting it to "" forces Show to rebuild the rows
    /// instead of only refreshing times.
    /// </summary>
    private string _lastShownId = "";
    /// <summary>
    /// Feed position handed to FeedAsync so a poll only returns items after it; kept from the last
    /// reply when a reply omits one.
    /// </summary>
    private string? _cursor;
    private string? _subscriptionId;
    /// <summary>
    /// Full loaded thread for the current ticker; the poll renders only its last 50 entries.
    /// </summary>
    private readonly List<ChatMessage> _messages = new();

    public TickerChatOverlay()
    {
        InitializeComponent();
        _poll.Tick += async (_, _) => await PollNewAsync();

        // Hiding or unhiding a member redraws from what is already loaded
        // rather than waiting for the next fetch.
        HiddenMembers.Changed += () => Dispatcher.BeginInvoke(() =>
        {
            _lastShownId = "";
            // Redraws from the loaded list with scrollToEnd false, so the view only jumps to the
            // bottom if it was already there.
            Show(new TickerChatResponse { Code = "ok", Messages = _messages.ToList() }, false);
        });
    }

    public async void Open(CommunityClient client, string ticker)
    {
        _client = client;
        _generation++;
        // Clears a flag that a request from the previous opening may still hold; that request's
        // finally will not clear it because its generation is stale.
        _busy = false;
        _ticker = ticker.Trim().ToUpperInvariant();
        _lastShownId = "";
        _cursor = null;
        _subscriptionId = null;
        _messages.Clear();

        Header.Title = "$" + _ticker + " chat";
        ComposeBox.Text = "";
        ComposeHint.Text = "";
        MessageHost.Children.Clear();
        EmptyLabel.Text = "Loading…";
        EmptyLabel.Visibility = Visibility.Visible;

        // First paint comes from the ticker's own history, then the poll
        // tails the feed from the cursor that history returned.
        await LoadAsync(scrollToEnd: true);
        _poll.Start();
        ComposeBox.Focus();
    }

    /// <summary>
    /// Replaces the loaded list with the ticker's history only on success; on failure the old list
    /// stays and Show reports the reason.
    /// </summary>
    private async Task LoadAsync(bool scrollToEnd)
    {
        if (_client == null || _busy) return;
        _busy = true;
        var generation = _generation;
        try
        {
            var result = await _client.TickerMessagesAsync(_ticker);
            // A reply for a ticker opened earlier is dropped here, before it can overwrite the new
            // ticker's list or cursor.
            if (generation != _generation) return;
            if (result.IsOk)
            {
                _messages.Clear();
                _messages.AddRange(result.Messages);
                _cursor = result.Cursor;
            }
            Show(result, scrollToEnd);
        }
        catch (OperationCanceledException) { }
        finally { if (generation == _generation) _busy = false; }
    }

    private async Task PollNewAsync()
    {
        if (_client == null || _busy) return;
        _busy = true;
        var generation = _generation;
        try
        {
            // Without a subscription yet, seed one with this ticker.
            var start = _subscriptionId == null ? new[] { _ticker } : null;
            var result = await _client.FeedAsync(_cursor, _subscriptionId, start, false);
            if (result.NeedTickers)
            {
                // The subscription was lost; re-seed rather than sit quiet.
                result = await _client.FeedAsync(_cursor, null, new[] { _ticker }, false);
            }
            // On failure nothing is shown, so the existing rows stay as they are until a later
            // poll succeeds.
            if (!result.IsOk || generation != _generation) return;

            _subscriptionId = result.SubscriptionId ?? _subscriptionId;
            _cursor = result.Cursor ?? _cursor;

            var added = false;
            foreach (var item in result.Items)
            {
                // The feed can carry other kinds and tickers; only items for this ticker touch the
                // list.
                if (item.Kind != "ticker" || item.Target != _ticker) continue;
                if (item.Removed)
                {
                    // A removal also counts as a change, so the rebuilt view drops the row even
                    // when the newest id is unchanged.
                    added |= _messages.RemoveAll(m => m.Id == item.Id) > 0;
                    continue;
                }
                // Skips ids already loaded, for example a post that came back from Send_Click and
                // then again from the feed.
                if (_messages.All(m => m.Id != item.Id))
                {
                    _messages.Add(new ChatMessage
                    {
                        Id = item.Id,
                        Ticker = item.Target,
                        Username = item.Username,
                        Text = item.Text,
                        AtUtc = item.AtUtc,
                        Mine = item.Mine,
                    });
                    added = true;
                }
            }

            // Adding or removing an older item may leave the newest id unchanged, so the cache is
            // reset to force a full redraw.
            if (added) _lastShownId = "";
            Show(new TickerChatResponse
            {
                Code = "ok",
                Messages = _messages.TakeLast(50).ToList(),
            }, scrollToEnd: false);
        }
        catch (OperationCanceledException) { }
        finally { if (generation == _generation) _busy = false; }
    }

    private void Show(TickerChatResponse response, bool scrollToEnd)
    {
        // On failure the rows already drawn are kept; the empty label only shows the reason when
        // nothing is on screen yet.
        if (!response.IsOk)
        {
            if (MessageHost.Children.Count == 0)
            {
                EmptyLabel.Text = response.Message ?? "Chat isn't available right now.";
                EmptyLabel.Visibility = Visibility.Visible;
            }
            SetHint(response.Message ?? "", error: true);
            SendButton.IsEnabled = false;
            // These two codes keep the box disabled; any other failure leaves it typeable but with
            // Send disabled.
            ComposeBox.IsEnabled = response.Code is not ("not_member" or "not_licensed");
            return;
        }

        ComposeBox.IsEnabled = true;
        var newestId = response.Messages.LastOrDefault()?.Id ?? "";
        // Measured before the rows are rebuilt, with 24 pixels of slack: with ScrollableHeight
        // 500, an offset of 480 counts as at the end (480 ≥ 476), so new rows keep the view pinned
        // to the bottom.
        var wasAtEnd = Scroller.VerticalOffset >= Scroller.ScrollableHeight - 24;

        if (newestId == _lastShownId && MessageHost.Children.Count > 0)
        {
            RefreshTimes(response.Messages);
            return;
        }
        _lastShownId = newestId;

        MessageHost.Children.Clear();
        // The viewer's own messages are always shown, even if their username is in the hidden
        // list.
        var visible = response.Messages.Where(m => m.Mine || !HiddenMembers.Contains(m.Username)).ToList();
        foreach (var message in visible)
            MessageHost.Children.Add(Row(message));

        EmptyLabel.Text = "No comments on $" + _ticker + " yet. Start the conversation.";
        EmptyLabel.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        if (scrollToEnd || wasAtEnd) Scroller.ScrollToEnd();
    }

    /// <summary>
    /// Parses the hex string and makes a new brush on every call.
    /// </summary>
    private static SolidColorBrush Hex(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// The avatar leads, and the body text lines up under the name rather
    /// than under the generic panel margin.
    /// </summary>
    private static Border Row(ChatMessage message)
    {
        var initial = string.IsNullOrEmpty(message.Username) ? "?" : message.Username[..1].ToUpperInvariant();
        var avatar = new Border
        {
            Width = 30, Height = 30,
            CornerRadius = new CornerRadius(15),
            Margin = new Thickness(0, 1, 10, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Background = Hex(message.Mine ? "#0F3A35" : "#1C252D"),
            Child = new TextBlock
            {
                Text = initial,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Hex(message.Mine ? "#2EE6C5" : "#C9D6E2"),
            },
        };
        DockPanel.SetDock(avatar, Dock.Left);

        var header = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 0, 0, 2) };
        header.Inlines.Add(new Run("@" + message.Username) { FontWeight = FontWeights.Bold, Foreground = Hex("#E8EEF5") });
        if (message.Mine)
        {
            header.Inlines.Add(new InlineUIContainer(new Border
            {
                Background = Hex("#123A2A"),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 0, 5, 1),
                Margin = new Thickness(6, 0, 0, 0),
                Child = new TextBlock { Text = "YOU", FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = Hex("#5FE0A0") },
            })
            { BaselineAlignment = BaselineAlignment.Center });
        }
        // Kept last in the header and tagged with the timestamp so RefreshTimes can find it and
        // recompute it without rebuilding the row.
        header.Inlines.Add(new Run("  ·  " + Ago(message.AtUtc)) { Tag = message.AtUtc, Foreground = Hex("#8B9BB0") });

        var body = new TextBlock
        {
            Text = message.Text,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Hex("#C9D6E2"),
        };

        var stack = new StackPanel();
        stack.Children.Add(header);
        stack.Children.Add(body);

        var grid = new DockPanel();
        grid.Children.Add(avatar);
        grid.Children.Add(stack);

        return new Border
        {
            Child = grid,
            Padding = new Thickness(0, 6, 0, 6),
            ToolTip = message.AtUtc.ToLocalTime().ToString("ddd MMM d, h:mm tt", System.Globalization.CultureInfo.CurrentCulture),
        };
    }

    private void RefreshTimes(IReadOnlyList<ChatMessage> messages)
    {
        // Only the trailing timestamp has to keep up; the row itself is stable.
        foreach (var child in MessageHost.Children.OfType<Border>())
        {
            // Rows from Row wrap a DockPanel, so the second branch finds the StackPanel; its first
            // child is the header TextBlock.
            var stack = (child.Child as StackPanel) ?? (child.Child as DockPanel)?.Children.OfType<StackPanel>().FirstOrDefault();
            if (stack?.Children is { Count: > 0 } && stack.Children[0] is TextBlock headerText
                && headerText.Inlines.LastInline is Run timeRun && timeRun.Tag is DateTimeOffset at)
            {
                timeRun.Text = "  ·  " + Ago(at);
            }
        }
    }

    /// <summary>
    /// Buckets age by elapsed time: 45 seconds gives "now", 90 minutes gives "1h ago" (TotalHours
    /// 1.5 truncated), and anything 24 hours or older shows the local date. A timestamp in the
    /// future also gives "now", because its span is negative.
    /// </summary>
    private static string Ago(DateTimeOffset at)
    {
        var span = DateTimeOffset.UtcNow - at;
        if (span.TotalSeconds < 60) return "now";
        if (span.TotalMinutes < 60) return (int)span.TotalMinutes + "m ago";
        if (span.TotalHours < 24) return (int)span.TotalHours + "h ago";
        return at.ToLocalTime().ToString("MMM d", System.Globalization.CultureInfo.CurrentCulture);
    }

    // ---- compose ----

    private void ComposeBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var clean = TickerChatRules.Clean(ComposeBox.Text);
        // The count is of the cleaned text against a fixed 500 limit.
        CountLabel.Text = clean.Length + " / " + 500;

        var problem = clean.Length == 0 ? null : TickerChatRules.Problem(clean);
        if (problem != null) SetHint(problem, error: true);
        else if (ChatFilter.WouldMask(clean)) SetHint("Some words will show as ####.", error: false);
        else SetHint("", error: false);

        // Send stays disabled while any request, including a background poll, holds the busy flag.
        SendButton.IsEnabled = clean.Length > 0 && problem == null && !_busy;
    }

    private void ComposeBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SendButton.IsEnabled)
        {
            Send_Click(sender, e);
            // Marks the key handled so the Enter that sent the message is not processed further by
            // the box.
            e.Handled = true;
        }
    }

    private async void Send_Click(object sender, RoutedEventArgs e)
    {
        if (_client == null || _busy) return;
        var text = TickerChatRules.Clean(ComposeBox.Text);
        // Checked again here because Enter and the button both reach this method.
        if (text.Length == 0 || TickerChatRules.Problem(text) != null) return;

        _busy = true;
        var generation = _generation;
        string? failure = null;
        SendButton.IsEnabled = false;
        try
        {
            var result = await _client.PostTickerMessageAsync(_ticker, text);
            if (generation != _generation) return;
            if (result.IsOk)
            {
                ComposeBox.Text = "";
                _lastShownId = "";
                _messages.Clear();
                // The post reply carries the thread, which replaces the loaded list outright.
                _messages.AddRange(result.Messages);
                // Advance the cursor so the poll does not replay your own post
                // back at you a few seconds later.
                _cursor = JalteTo.Core.Community.FeedRules.Max(_cursor, result.Cursor);
                Show(result, scrollToEnd: true);
            }
            else
            {
                failure = result.Message ?? "Couldn't send. Try again.";
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            if (generation == _generation) _busy = false;
            // Recomputes count, hint and Send state for the now-empty or unchanged text; the
            // handler never reads its event args, so null is passed.
            ComposeBox_TextChanged(ComposeBox, null!);
            // Set after the recompute, which would otherwise clear the error.
            if (failure != null) SetHint(failure, error: true);
            ComposeBox.Focus();
        }
    }

    private void SetHint(string text, bool error)
    {
        ComposeHint.Text = text;
        ComposeHint.Foreground = Hex(error ? "#EB5757" : "#8B9BB0");
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Stops the poll before raising Closed, so no tick fires against a hidden overlay.
        _poll.Stop();
        Closed?.Invoke();
    }

    public void StopPolling() => _poll.Stop();
}
