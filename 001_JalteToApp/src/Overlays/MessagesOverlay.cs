/*
 * Builds a private-messages panel entirely in code, then keeps it current by polling a
 * CommunityClient once Open has supplied one. Opening a conversation, sending a message and each
 * timer tick all go through LoadThreadAsync and LoadListAsync, which clear and rebuild their
 * panels from the server's response. The name of the open conversation lives in _with, and every
 * loader, the list highlight and the send path read it. Timers run only while a client is set and
 * the control is visible, and Close stops them before raising Closed.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using JalteTo.Core.Community;

namespace JalteTo.App.Overlays
{
    /// <summary>
    /// Private messages between members: a conversation list on the left, the
    /// open conversation on the right, and a compose box at the bottom. Starting a
    /// conversation needs Contributor tier and 7 days in the community.
    /// Conversations keep 45 days.
    ///
    /// The overlay polls the inbox every 20 seconds so unread badges appear without a
    /// reload, and polls the open thread every 8 seconds while it stays open.
    /// </summary>
    public sealed class MessagesOverlay : UserControl
    {
        private static readonly SolidColorBrush SelectedBack = Rgb(15, 37, 34);
        private static readonly SolidColorBrush SelectedLine = Rgb(42, 107, 98);
        private static readonly SolidColorBrush HoverBack = Rgb(16, 26, 32);
        private static readonly SolidColorBrush TealBack = Rgb(15, 58, 53);
        private static readonly SolidColorBrush TealInk = Rgb(46, 230, 197);
        private static readonly SolidColorBrush BubbleThemBack = Rgb(22, 33, 42);
        private static readonly SolidColorBrush BubbleThemLine = Rgb(34, 48, 57);
        private static readonly SolidColorBrush BubbleMineBack = Rgb(15, 58, 53);
        private static readonly SolidColorBrush BubbleMineLine = Rgb(31, 90, 82);
        private static readonly SolidColorBrush BubbleInk = Rgb(232, 238, 245);

        /// <summary>
        /// Avatar colour pairs (background, letter colour); Avatar picks one by hashing the member
        /// name, so a given name keeps the same colours across reloads.
        /// </summary>
        private static readonly (SolidColorBrush Back, SolidColorBrush Ink)[] AvatarPairs = new[]
        {
            (Rgb(18, 58, 54), Rgb(46, 230, 197)),
            (Rgb(42, 33, 66), Rgb(180, 140, 255)),
            (Rgb(22, 48, 74), Rgb(111, 176, 255)),
            (Rgb(58, 47, 18), Rgb(242, 201, 76)),
            (Rgb(18, 58, 42), Rgb(95, 224, 160)),
        };

        /// <summary>
        /// Stays null until Open is called; StartTimers and both timer ticks check it, while the
        /// loaders dereference it with ! and rely on only being reached after Open.
        /// </summary>
        private CommunityClient? _client;

        private readonly StackPanel _list;
        private readonly StackPanel _thread;
        private readonly ScrollViewer _threadScroll;
        private readonly TextBlock _title;
        private readonly TextBlock _status;
        private readonly TextBox _box;
        private readonly TextBox _newName;
        private readonly Button _send;
        private readonly TextBlock _count;

        /// <summary>
        /// Username of the open conversation, or null while the empty placeholder shows; compared
        /// case-insensitively wherever it is matched against server names.
        /// </summary>
        private string? _with;
        /// <summary>
        /// Set for the duration of a send so a second Enter or click during the await cannot post
        /// the same text twice.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// The list timer refreshes unread badges every 20 seconds; the thread timer refreshes the
        /// open thread every 8 seconds and does nothing while _with is null.
        /// </summary>
        private readonly DispatcherTimer _listTimer;
        private readonly DispatcherTimer _threadTimer;
        public event Action? Closed;

        /// <summary>
        /// Call before showing the panel; a non-empty username jumps straight to that conversation,
        /// otherwise the list reloads and any previously open thread is refreshed with a scroll to
        /// the end.
        /// </summary>
        public void Open(CommunityClient client, string? username)
        {
            _client = client;
            StartTimers();
            // Leading and trailing spaces and every leading @ are removed, so "  @@bob " opens
            // "bob".
            if (!string.IsNullOrWhiteSpace(username))
                _ = OpenAsync(username.Trim().TrimStart('@'));
            else
            {
                _ = LoadListAsync();
                if (_with != null) _ = LoadThreadAsync(true);
            }
        }

        /// <summary>
        /// Also called when the control becomes hidden, so a hidden panel makes no network calls.
        /// </summary>
        public void StopPolling()
        {
            _listTimer.Stop();
            _threadTimer.Stop();
        }

        private void StartTimers()
        {
            // Before Open there is no client, so becoming visible early starts nothing.
            if (_client == null) return;
            _listTimer.Start();
            _threadTimer.Start();
        }

        /// <summary>
        /// Reached from the header close glyph and the footer Close button alike.
        /// </summary>
        private void Close()
        {
            StopPolling();
            Closed?.Invoke();
        }

        public MessagesOverlay()
        {
            _list = new StackPanel();
            _thread = new StackPanel();
            _title = new TextBlock { FontSize = 14, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
            _status = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

            _box = new TextBox
            {
                Height = 56,
                Padding = new Thickness(8, 6, 8, 6),
                TextWrapping = TextWrapping.Wrap,
                MaxLength = 500,
                VerticalContentAlignment = VerticalAlignment.Top
            };
            _newName = new TextBox { Height = 32, Padding = new Thickness(8, 4, 8, 4), MaxLength = 20 };
            _send = new Button { Content = "Send", MinWidth = 90, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Top };
            _count = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };

            // Tick handlers are attached at the end of the constructor; the timers start only
            // through StartTimers.
            _listTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _threadTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };

            // The merged theme supplies the Brush.* keys and the PrimaryButton, GhostButton and
            // Panel* styles used below, so it must be added before Res is called.
            Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("/JalteTo;component/Overlays/WizardTheme.xaml", UriKind.Relative) });
            SetResourceReference(ForegroundProperty, "Brush.Text");
            TextElement.SetFontFamily(this, new FontFamily("Segoe UI"));
            var text = Res("Brush.Text");
            var muted = Res("Brush.Muted");
            var line = Res("Brush.Line");
            _title.Foreground = text;
            _status.Foreground = muted;
            _count.Foreground = muted;

            // ---- left: new conversation + conversation list ----
            var left = new DockPanel { Margin = new Thickness(10) };

            var start = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // DockPanel gives its last child the remaining width, so the button is docked right
            // and added before the name box, which then fills the rest of the row.
            var startBtn = new Button { Content = "Message", Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(12, 5, 12, 5) };
            startBtn.SetResourceReference(StyleProperty, "PrimaryButton");
            startBtn.Click += async (_, _) => await OpenAsync(_newName.Text.Trim().TrimStart('@'));
            _newName.KeyDown += async (_, e) =>
            {
                // Return starts the conversation and is marked handled so the key goes no further.
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    await OpenAsync(_newName.Text.Trim().TrimStart('@'));
                }
            };
            _newName.ToolTip = "Type a member's username to start a conversation";
            DockPanel.SetDock(startBtn, Dock.Right);
            start.Children.Add(startBtn);
            start.Children.Add(_newName);
            DockPanel.SetDock(start, Dock.Top);
            left.Children.Add(start);

            var convoTitle = new TextBlock
            {
                Text = $"CONVERSATIONS · kept {45} days",
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = muted,
                Margin = new Thickness(4, 4, 0, 6)
            };
            DockPanel.SetDock(convoTitle, Dock.Top);
            left.Children.Add(convoTitle);
            // Added last, so the scrolling list fills the space under the docked input row and
            // title.
            left.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            var leftBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(11, 17, 21)),
                BorderBrush = line,
                BorderThickness = new Thickness(0, 0, 1, 0),
                Child = left
            };

            // ---- right: open conversation ----
            var right = new DockPanel();

            var titleBar = new Border { BorderBrush = line, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(16, 10, 16, 10), Child = _title };
            DockPanel.SetDock(titleBar, Dock.Top);
            right.Children.Add(titleBar);

            var composeBox = new StackPanel();
            var compose = new DockPanel();
            _send.SetResourceReference(StyleProperty, "PrimaryButton");
            _send.Click += async (_, _) => await SendAsync();
            _box.KeyDown += async (_, e) =>
            {
                // Any Return that isn't held with Shift alone sends, including Ctrl+Return;
                // Shift+Return is left unhandled for the text box.
                if (e.Key == Key.Return && Keyboard.Modifiers != ModifierKeys.Shift)
                {
                    e.Handled = true;
                    await SendAsync();
                }
            };
            // Counter only updates on a text change, so it stays blank until the first keystroke;
            // 500 matches the box's MaxLength and the limit passed to the send check.
            _box.TextChanged += (_, _) => _count.Text = $"{_box.Text.Length} / {500}";
            DockPanel.SetDock(_send, Dock.Right);
            compose.Children.Add(_send);
            compose.Children.Add(_box);
            composeBox.Children.Add(compose);

            var composeMeta = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            DockPanel.SetDock(_count, Dock.Right);
            composeMeta.Children.Add(_count);
            composeMeta.Children.Add(new TextBlock
            {
                Text = "Text only, no links. Hiding a member (click their name in Discussion) stops messages both ways.",
                FontSize = 11,
                Foreground = muted,
                TextWrapping = TextWrapping.Wrap
            });
            composeBox.Children.Add(composeMeta);
            composeBox.Children.Add(_status);

            var composeBar = new Border { BorderBrush = line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(16, 10, 16, 10), Child = composeBox };
            DockPanel.SetDock(composeBar, Dock.Bottom);
            right.Children.Add(composeBar);
            // Added after the docked title and compose bars so the thread fills the space between
            // them.
            right.Children.Add(_threadScroll = new ScrollViewer
            {
                Content = _thread,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(16, 12, 16, 12)
            });

            // ---- two columns below the header ----
            var columns = new Grid();
            // Left column is a fixed 250 pixels; the open conversation takes all remaining width.
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(right, 1);
            columns.Children.Add(leftBorder);
            columns.Children.Add(right);

            // ---- header + footer, matching the other overlays ----
            var header = new PanelHeader
            {
                Glyph = "\uE715",
                Eyebrow = "Private messages",
                Title = "Mail",
                Subtitle = $"Conversations with members · kept {45} days."
            };
            header.CloseClick += (_, _) => Close();

            var closeBtn = new Button { Content = "Close" };
            closeBtn.SetResourceReference(StyleProperty, "GhostButton");
            closeBtn.Click += (_, _) => Close();
            var row = new DockPanel();
            DockPanel.SetDock(closeBtn, Dock.Right);
            row.Children.Add(closeBtn);
            var footNote = new TextBlock
            {
                Text = "Members you hide in Discussion never show here and can't message you.",
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            footNote.SetResourceReference(StyleProperty, "PanelNote");
            row.Children.Add(footNote);
            var footer = new Border { Child = row };
            footer.SetResourceReference(StyleProperty, "PanelFooter");

            var grid = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            grid.Children.Add(header);
            DockPanel.SetDock(footer, Dock.Bottom);
            grid.Children.Add(footer);
            grid.Children.Add(columns);

            var chrome = new Border { Width = 980, Height = 640, Child = grid };
            chrome.SetResourceReference(StyleProperty, "PanelChrome");
            Content = chrome;

            ShowEmptyThread();

            // Timer ticks recheck the client and open name; the thread tick passes false so it
            // only scrolls if the reader was already at the bottom.
            _listTimer.Tick += async (_, _) => { if (_client != null) await LoadListAsync(); };
            _threadTimer.Tick += async (_, _) => { if (_client != null && _with != null) await LoadThreadAsync(false); };
            // Hiding the control stops both timers and showing it restarts them.
            IsVisibleChanged += (_, e) => { if (e.NewValue is true) StartTimers(); else StopPolling(); };
        }

        /// <summary>
        /// Looks up the control's own resources (including the merged theme) first, then the
        /// application's, and falls back to gray if neither holds a brush under that key.
        /// </summary>
        private Brush Res(string key)
        {
            return TryFindResource(key) as Brush
                ?? Application.Current?.TryFindResource(key) as Brush
                ?? Brushes.Gray;
        }

        /// <summary>
        /// Freezing makes the brush read-only, which lets the static instances be shared by every
        /// overlay instance.
        /// </summary>
        private static SolidColorBrush Rgb(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private static Border Avatar(string name)
        {
            // Masking with 0x7fffffff keeps the hash non-negative so the modulo always gives a
            // valid index. Example: "ab" becomes "AB", 65*31+66 = 2081, and 2081 % 5 = 1 selects
            // the second pair.
            var hash = 0;
            foreach (var ch in name.ToUpperInvariant()) hash = (hash * 31 + ch) & 0x7fffffff;
            var pair = AvatarPairs[hash % AvatarPairs.Length];
            return new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(15),
                Background = pair.Back,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = name.Length > 0 ? name[..1].ToUpperInvariant() : "?",
                    FontWeight = FontWeights.Bold,
                    FontSize = 13,
                    Foreground = pair.Ink,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        /// <summary>
        /// Shown at startup; disables the compose box and Send until OpenAsync enables them for a
        /// conversation.
        /// </summary>
        private void ShowEmptyThread()
        {
            _title.Text = "Messages";
            _thread.Children.Clear();
            _thread.Children.Add(new TextBlock
            {
                Text = "Pick a conversation, or type a username and click Message.\n\n"
                     + $"Starting a conversation needs Contributor tier ({25} points) and "
                     + "7 days in the community. Anyone can reply.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Res("Brush.Muted"),
                FontSize = 12.5
            });
            _box.IsEnabled = false;
            _send.IsEnabled = false;
        }

        /// <summary>
        /// On a failed response the status line shows the message and the previous list stays on
        /// screen unchanged.
        /// </summary>
        private async System.Threading.Tasks.Task LoadListAsync()
        {
            var response = await _client!.DmListAsync();
            if (!response.IsOk)
            {
                _status.Text = response.Message ?? "Messages are offline right now.";
                return;
            }
            // Passes the total unread count on before the list is rebuilt.
            Dashboard.MessagesWindow.RaiseUnread(response.Unread);

            _list.Children.Clear();
            if (response.Conversations.Count == 0)
            {
                _list.Children.Add(new TextBlock
                {
                    Text = "No conversations yet.",
                    Foreground = Res("Brush.Muted"),
                    FontSize = 12,
                    Margin = new Thickness(4, 4, 0, 0)
                });
            }
            foreach (var convo in response.Conversations)
            {
                var name = convo.With;
                // The open conversation is drawn selected, which is why OpenAsync reloads the list
                // after changing _with.
                var isOpen = string.Equals(name, _with, StringComparison.OrdinalIgnoreCase);

                var item = new Border
                {
                    Padding = new Thickness(8, 7, 8, 7),
                    Margin = new Thickness(0, 0, 0, 3),
                    CornerRadius = new CornerRadius(9),
                    Cursor = Cursors.Hand,
                    BorderThickness = new Thickness(1),
                    Background = isOpen ? SelectedBack : Brushes.Transparent,
                    BorderBrush = isOpen ? SelectedLine : Brushes.Transparent
                };
                // Hover handlers go only on unselected rows; otherwise MouseLeave would reset the
                // selected row's background to transparent.
                if (!isOpen)
                {
                    item.MouseEnter += (_, _) => item.Background = HoverBack;
                    item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
                }

                var row = new DockPanel();
                var avatar = Avatar(name);
                DockPanel.SetDock(avatar, Dock.Left);
                row.Children.Add(avatar);
                // The badge is docked right before the text stack is added, so the text fills the
                // space between avatar and badge.
                if (convo.Unread > 0)
                {
                    var badge = new Border
                    {
                        Background = TealBack,
                        CornerRadius = new CornerRadius(9),
                        Padding = new Thickness(7, 1, 7, 1),
                        Margin = new Thickness(8, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = convo.Unread.ToString(CultureInfo.InvariantCulture),
                            FontSize = 11,
                            FontWeight = FontWeights.Bold,
                            Foreground = TealInk
                        }
                    };
                    DockPanel.SetDock(badge, Dock.Right);
                    row.Children.Add(badge);
                }
                var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                var nameRow = new DockPanel();
                var when = new TextBlock
                {
                    Text = Ago(convo.LastUtc),
                    FontSize = 11,
                    Foreground = Res("Brush.Muted"),
                    Margin = new Thickness(6, 0, 0, 0)
                };
                DockPanel.SetDock(when, Dock.Right);
                nameRow.Children.Add(when);
                // Unread conversations get a bold name, read ones semibold.
                nameRow.Children.Add(new TextBlock
                {
                    Text = "@" + name,
                    FontWeight = convo.Unread > 0 ? FontWeights.Bold : FontWeights.SemiBold,
                    Foreground = Res("Brush.Text"),
                    FontSize = 13,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                textStack.Children.Add(nameRow);
                textStack.Children.Add(new TextBlock
                {
                    Text = (convo.LastFromMe ? "You: " : "") + convo.LastText,
                    FontSize = 11.5,
                    Foreground = Res("Brush.Muted"),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                row.Children.Add(textStack);
                item.Child = row;
                // Each row's handler captures its own name from this iteration.
                item.MouseLeftButtonUp += async (_, _) => await OpenAsync(name);
                _list.Children.Add(item);
            }
        }

        private async System.Threading.Tasks.Task OpenAsync(string name)
        {
            // Blank input, such as clicking Message with an empty box, does nothing.
            if (string.IsNullOrWhiteSpace(name)) return;
            _with = name;
            _newName.Text = "";
            _title.Text = "@" + name;

            // For a system name the compose box and Send stay disabled and the status line
            // explains the conversation is one-way; for anyone else both are enabled and the
            // status is cleared.
            var system = DmRules.IsSystemName(name);
            _box.IsEnabled = !system;
            _send.IsEnabled = !system;
            _status.Text = system ? "Test message from JalteTo (one-way: replies aren't delivered)." : "";
            // The thread loads first with a forced scroll to the newest message, then the list
            // reloads so the selection and its unread badge reflect the open conversation.
            await LoadThreadAsync(true);
            await LoadListAsync();
            _box.Focus();
        }

        private async System.Threading.Tasks.Task LoadThreadAsync(bool scroll)
        {
            if (_with == null) return;
            // Captures the name before the await so the check below can tell whether the reader
            // switched conversations during the request.
            var currentWith = _with;
            var response = await _client!.DmThreadAsync(currentWith);
            if (!response.IsOk) { _status.Text = response.Message ?? "Couldn't load the conversation."; return; }
            // A reply for a conversation no longer open is discarded rather than drawn under the
            // wrong title.
            if (!string.Equals(currentWith, _with, StringComparison.OrdinalIgnoreCase)) return;

            // Measured before clearing: within 4 pixels of the bottom counts as at the bottom, so
            // polling keeps a reader following new messages without pulling back someone scrolled
            // up.
            var atBottom = _threadScroll.VerticalOffset >= _threadScroll.ScrollableHeight - 4;
            _thread.Children.Clear();

            if (response.Messages.Count == 0)
            {
                _thread.Children.Add(new TextBlock
                {
                    Text = $"No messages yet. Say hello to @{currentWith}.",
                    Foreground = Res("Brush.Muted"),
                    FontSize = 12.5
                });
            }
            foreach (var message in response.Messages)
            {
                var mine = message.FromMe;
                // Own messages align right with a 40-pixel gap on the left and a squarer top-right
                // corner; others' messages mirror this on the left.
                var bubble = new Border
                {
                    MaxWidth = 380,
                    Padding = new Thickness(11, 7, 11, 7),
                    Margin = new Thickness(mine ? 40 : 0, 0, mine ? 0 : 40, 8),
                    CornerRadius = mine ? new CornerRadius(12, 4, 12, 12) : new CornerRadius(4, 12, 12, 12),
                    HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    BorderThickness = new Thickness(1),
                    Background = mine ? BubbleMineBack : BubbleThemBack,
                    BorderBrush = mine ? BubbleMineLine : BubbleThemLine
                };
                var inner = new StackPanel();
                inner.Children.Add(new TextBlock { Text = message.Text, TextWrapping = TextWrapping.Wrap, Foreground = BubbleInk, FontSize = 13 });
                inner.Children.Add(new TextBlock
                {
                    Text = message.AtUtc.ToLocalTime().ToString("ddd h:mm tt", CultureInfo.CurrentCulture),
                    FontSize = 10.5,
                    Foreground = Res("Brush.Muted"),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 2, 0, 0)
                });
                bubble.Child = inner;
                _thread.Children.Add(bubble);
            }
            // A forced scroll comes from opening or sending; timer refreshes pass false and rely
            // on atBottom.
            if (scroll || atBottom) _threadScroll.ScrollToEnd();
        }

        private async System.Threading.Tasks.Task SendAsync()
        {
            // Ignored while a send is in flight or when no conversation is open.
            if (_busy || _with == null) return;
            // The text is cleaned and then checked with a 500-character limit; any problem message
            // is shown in the status line and nothing is sent.
            var text = TickerChatRules.Clean(_box.Text);
            var problem = TickerChatRules.Problem(text, 500);
            if (problem != null) { _status.Text = problem; return; }

            _busy = true;
            // Send is disabled during the request as a visible sign alongside _busy.
            _send.IsEnabled = false;
            try
            {
                var response = await _client!.DmSendAsync(_with, text);
                if (!response.IsOk) { _status.Text = response.Message ?? "Couldn't send."; return; }
                // The box is cleared only after the server accepts the message, so a failed send
                // keeps the typed text for another try.
                _box.Clear();
                _status.Text = "";
                // Reloads the thread with a scroll so the new message shows at the bottom, then
                // the list so its preview and ordering update.
                await LoadThreadAsync(true);
                await LoadListAsync();
            }
            finally
            {
                _busy = false;
                // Re-enabled on every exit path, including an early return after a failed send.
                _send.IsEnabled = _with != null;
            }
        }

        /// <summary>
        /// Whole units are truncated toward zero: 90 minutes gives "1h", 59 seconds gives "now",
        /// and 3 days 5 hours gives "3d". A time in the future gives a negative span and also shows
        /// "now".
        /// </summary>
        private static string Ago(DateTimeOffset utc)
        {
            var span = DateTimeOffset.UtcNow - utc;
            if (span.TotalMinutes < 1) return "now";
            if (span.TotalHours < 1) return ((int)span.TotalMinutes) + "m";
            if (span.TotalDays < 1) return ((int)span.TotalHours) + "h";
            return ((int)span.TotalDays) + "d";
        }
    }
}
