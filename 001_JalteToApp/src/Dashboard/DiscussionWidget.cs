/*
 * Drives the community discussion panel: polls pull feed pages from the shared CommunityClient,
 * Merge folds them into a cursor-ordered list capped at 200 posts, and Render rebuilds every row
 * from that list, filtered by view, hidden members and search text. Polls run only for a visible,
 * unpaused member panel while the main window is not minimized, and they back off from 15 s to 30
 * s and then 60 s when quiet. Attach supplies the client, ticker source and data folder before
 * SetMember loads the cache, fills the combos and starts the timer. A separate 30 s timer tracks
 * unread private messages. Demo posts are shown but never stored, and the feed and view state
 * persist in a JSON file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using JalteTo.Core.Community;
using JalteTo.Core.Display;
using JalteTo.Core.Diagnostics;
using JalteTo.Core.Market;
using JalteTo.Core.Swing;
using Brushes = System.Windows.Media.Brushes;

namespace JalteTo.App.Dashboard
{
    /// <summary>
    /// The discussion panel: the community feed (every room, or one of them or "My tickers") with
    /// a compose row for posting. Polls the feed only while it is on screen and sends the board's
    /// tickers only when they change.
    /// </summary>
    public partial class DiscussionWidget : UserControl
    {
        /// <summary>
        /// The four order choices the Order chip cycles through. Their key strings are what ends up
        /// in _sort and is handed to DiscussionSort, so renaming a key changes saved and rendered
        /// order. The two "Latest" entries pass a short text instead of path data.
        /// </summary>
        private static readonly CycleOption[] SortCycle =
        {
            new CycleOption("newest", "Newest first", "M5,3 L5,13 M2.5,10.5 L5,13 L7.5,10.5 M10,4 L14,4 M10,7.5 L13,7.5 M10,11 L12,11", null, false),
            new CycleOption("oldest", "Oldest first", "M5,13 L5,3 M2.5,5.5 L5,3 L7.5,5.5 M10,4 L12,4 M10,7.5 L13,7.5 M10,11 L14,11", null, false),
            new CycleOption("current10", "Latest 10", null, "10", false),
            new CycleOption("current25", "Latest 25", null, "25", false),
        };
        /// <summary>
        /// The two states of the Search chip, keyed "off" and "on". The chip handler, OpenSearch,
        /// CloseSearch and LoadCache all select by these keys, so they must stay in step. Both
        /// states share one icon path.
        /// </summary>
        private static readonly CycleOption[] SearchCycle =
        {
            new CycleOption("off", "search box hidden", "M11.5,7 A4.5,4.5 0 1 1 2.5,7 A4.5,4.5 0 1 1 11.5,7 Z M10.5,10.5 L13.5,13.5", null, false),
            new CycleOption("on", "search box open", "M11.5,7 A4.5,4.5 0 1 1 2.5,7 A4.5,4.5 0 1 1 11.5,7 Z M10.5,10.5 L13.5,13.5", null, false),
        };
        /// <summary>
        /// Web defaults (camelCase names, case-insensitive property matching) are used both to read
        /// and to write the feed cache, so the file's shape depends on these options staying the
        /// same for both.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Guards the one-time event wiring in SetupMessages. Without it, every sign-in would add
        /// another tick handler and another pair of subscriptions, and mail would be checked
        /// several times per tick.
        /// </summary>
        private bool _dmHooked;
        /// <summary>
        /// Set only when the hidden-member list was accepted by the server. SetupMessages retries
        /// the sync on each member sign-in until it succeeds.
        /// </summary>
        private bool _hiddenSynced;
        /// <summary>
        /// Cap on stored posts. Merge drops the lowest cursors beyond this after sorting, and
        /// LoadCache keeps only the last this many posts read from disk.
        /// </summary>
        private const int KeepItems = 200;
        /// <summary>
        /// View keys for the feed picker. A single-room view is RoomPrefix plus the room key, e.g.
        /// "room:setups".
        /// </summary>
        private const string ViewAll = "all", ViewTickers = "tickers";
        /// <summary>
        /// Prefixes used in _view and in the target combo's tags. Send_Click strips them to get the
        /// bare room key or ticker for the post call.
        /// </summary>
        private const string RoomPrefix = "room:", TickerPrefix = "ticker:";
        /// <summary>
        /// Base poll interval. Backoff widens it after quiet polls, and sign-in, PullLatest and a
        /// successful send put it back to this value.
        /// </summary>
        private static readonly TimeSpan Fast = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Unread-mail timer. SetupMessages starts and stops it independently of the feed poll.
        /// </summary>
        private readonly DispatcherTimer _dmPoll = new() { Interval = TimeSpan.FromSeconds(30) };
        private readonly DispatcherTimer _poll = new() { Interval = Fast };
        /// <summary>
        /// True while concierge demo posts are shown. It keeps the mail button hidden, makes
        /// PullLatest do nothing, and stops a not_member poll reply from swapping the demo for the
        /// join prompt.
        /// </summary>
        private bool _demoFeed;
        /// <summary>
        /// Turns the private-message envelope on or off for the member state. On first call it
        /// wires the mail timer and the cross-panel events. For a member it then shows the button,
        /// starts the 30 s timer, sends the hidden list if not yet synced and checks mail at once.
        /// </summary>
        private void SetupMessages(bool member)
        {
            if (!_dmHooked)
            {
                _dmHooked = true;
                _dmPoll.Tick += async (_, _) => await CheckMailAsync();
                MessagesWindow.UnreadChanged += SetMail;
                // Hidden-list changes are re-sent to the server. BeginInvoke queues the sync on
                // this control's dispatcher instead of running it inside the Changed raise.
                HiddenMembers.Changed += () => Dispatcher.BeginInvoke(() => SyncHiddenAsync());
            }
            MailButton.Visibility = member ? Visibility.Visible : Visibility.Collapsed;
            // Non-member: stop the mail timer and zero the badge so a stale count does not survive
            // sign-out.
            if (!member) { _dmPoll.Stop(); SetMail(0); return; }
            _dmPoll.Start();
            if (!_hiddenSynced) SyncHiddenAsync();
            CheckMailAsync();
        }

        /// <summary>
        /// Asks the server for the DM list only when a signed-in member has the panel on screen and
        /// the main window is not minimized. Only a successful reply's Unread count is used; a
        /// failed reply leaves the badge unchanged.
        /// </summary>
        private async Task CheckMailAsync()
        {
            if (!_member || _client == null || !IsVisible) return;
            var app = Application.Current; if (app?.MainWindow?.WindowState == WindowState.Minimized) return;
            var r = await _client.DmListAsync();
            if (r.IsOk) SetMail(r.Unread);
        }

        /// <summary>
        /// Sends the local hidden-member list to the server as part of the DM settings. The result
        /// is recorded in _hiddenSynced, so SetupMessages knows whether to try again.
        /// </summary>
        private async Task SyncHiddenAsync()
        {
            if (!_member || _client == null) return;
            var r = await _client.DmSettingsAsync(null, HiddenMembers.List());
            _hiddenSynced = r.IsOk;
        }
        // ── Private messages (the envelope) ───────────────────────────

        /// <summary>Where a tap on a member's name goes: the app opens the DM window there.</summary>
        public event Action<CommunityClient, string?>? OpenMessages;

        /// <summary>
        /// Last unread private-message count, clamped at zero. Only SetMail writes it.
        /// </summary>
        public int UnreadMail { get; private set; }

        /// <summary>
        /// Updates the envelope badge from a count. Zero hides the badge and above 99 reads "99+".
        /// E.g. 3 shows "3" with the tooltip "Private messages · 3 unread".
        /// </summary>
        private void SetMail(int unread)
        {
            UnreadMail = Math.Max(0, unread);
            MailBadgeText.Text = unread > 99 ? "99+" : unread.ToString(CultureInfo.InvariantCulture);
            MailBadge.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
            MailButton.ToolTip = unread > 0 ? $"Private messages · {unread} unread" : "Private messages";
        }

        private void Mail_Click(object sender, RoutedEventArgs e)
        {
            // Opens the DM window with no member chosen (null). The name menu, by contrast, passes
            // the tapped username.
            if (_client != null) OpenMessages?.Invoke(_client, null);
        }

        /// <summary>The member menu: message them or hide them. Shown on a name tap in the feed.</summary>
        private void MemberMenu(FrameworkElement anchor, string username)
        {
            // A new menu is built on every tap and placed against the tapped header text. Its two
            // items either route the username to OpenMessages or go to the hide confirmation.
            var menu = new ContextMenu { PlacementTarget = anchor };
            var msg = new MenuItem { Header = "Message @" + username };
            msg.Click += (_, _) => { if (_client != null) OpenMessages?.Invoke(_client, username); };
            var hide = new MenuItem { Header = "Hide @" + username + " in Discussion…" };
            hide.Click += (_, _) => AskHide(username);
            menu.Items.Add(msg);
            menu.Items.Add(hide);
            menu.IsOpen = true;
        }

        // ── Card-matching body (App syncs the discussion card's colors here) ──

        public void ApplyBody(Brush? back, SolidColorBrush? ink)
        {
            // Removes any ink entries held on the control itself, so rows resolve only BodyPanel's
            // overrides or the inherited theme brushes.
            Resources.Remove("Brush.CardInk"); Resources.Remove("Brush.CardInkMuted");
            // A null back or ink brush means reset. The background is rebound to the theme's card
            // brush and the body overrides are dropped, so dynamic lookups fall through to the
            // theme.
            if (back == null || ink == null)
            {
                BodyBorder.SetResourceReference(Border.BackgroundProperty, "Brush.TickerCard");
                BodyPanel.Resources.Remove("Brush.CardInk"); BodyPanel.Resources.Remove("Brush.CardInkMuted");
                return;
            }
            BodyBorder.Background = back;
            BodyPanel.Resources["Brush.CardInk"] = ink;
            // Muted ink is the same color at alpha 160 of 255, about 63 % opaque. E.g. white ink
            // gives #A0FFFFFF.
            BodyPanel.Resources["Brush.CardInkMuted"] = new SolidColorBrush(Color.FromArgb(160, ink.Color.R, ink.Color.G, ink.Color.B));
        }

        /// <summary>
        /// Feed posts that arrived while the reader was scrolled away or collapsed. SetUnread keeps
        /// the value non-negative.
        /// </summary>
        public int UnreadPosts => _unread;

        /// <summary>A ticker's share of the feed, for the board-ticker badge: post count, newest post
        /// time, and who posted it. Zero count means no chip is shown for that ticker.</summary>
        public (int Count, DateTimeOffset? At, string? By) TickerActivity(string ticker)
        {
            // Counts only stored, non-removed ticker posts whose target equals the ticker ignoring
            // case, so "aapl" and "AAPL" posts both count. Demo posts are held in _demoItems and
            // are not included.
            var posts = _items.Where(i => !i.Removed && i.Kind == "ticker"
                && string.Equals(i.Target, ticker, StringComparison.OrdinalIgnoreCase)).ToList();
            if (posts.Count == 0) return (0, null, null);
            // The list is non-empty past the check above, so MaxBy returns the post with the
            // latest AtUtc.
            var newest = posts.MaxBy(i => i.AtUtc)!;
            // The newest time is converted to local time for the badge; the count covers all
            // matching posts, not just the newest.
            return (posts.Count, newest.AtUtc.ToLocalTime(), newest.Username);
        }

        // ── Collapse control (the card's pin-top header is the grip) ──────

        public FrameworkElement Grip => DragGrip;
        public bool Collapsed => _collapsed;
        public event Action<bool>? CollapsedChanged;

        /// <summary>
        /// Applies collapse state to the layout only and raises no event. User-driven paths
        /// (Collapse_Click, UnreadBadge_Click) raise CollapsedChanged themselves, so the host can
        /// set the state without getting an echo.
        /// </summary>
        public void SetCollapsed(bool collapsed)
        {
            _collapsed = collapsed;
            BodyPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
            ChevronGlyph.Text = collapsed ? "\uE76C" : "\uE70D";
            // Collapsed, a negative bottom margin and full rounding make the header band the whole
            // card. Expanded, a positive gap, top-only rounding and a bottom rule separate it from
            // the body.
            HeaderBand.Margin = collapsed ? new Thickness(-8, -8, -8, -6) : new Thickness(-8, -8, -8, 6);
            HeaderBand.CornerRadius = collapsed ? new CornerRadius(11) : new CornerRadius(11, 11, 0, 0);
            HeaderBand.BorderThickness = collapsed ? new Thickness(0) : new Thickness(0, 0, 0, 1);
            // Top alignment lets the collapsed card shrink to the height of its header instead of
            // stretching to fill its slot.
            VerticalAlignment = collapsed ? VerticalAlignment.Top : VerticalAlignment.Stretch;
        }

        private void Collapse_Click(object sender, MouseButtonEventArgs e)
        {
            // Marks the mouse event handled so parent elements do not also act on it, then flips
            // the state and tells the host.
            e.Handled = true;
            SetCollapsed(!_collapsed);
            CollapsedChanged?.Invoke(_collapsed);
        }
        /// <summary>"Join the community" was tapped — the app opens the join window.</summary>
        public event Action? JoinRequested;

        /// <summary>A ticker tag was tapped: the app opens that ticker's chat.</summary>
        public event Action<string>? TickerClicked;

        /// <summary>A member used "Use this cube" on a cube post: the app adds the cube
        /// (off, so the user can check it first).</summary>
        public event Action<string, string?>? CubeOffered;

        /// <summary>A member used "Use this setup" on a setup post: the app adds a setup (switched off,
        /// so the user can check it first) to Manage Setups.</summary>
        public event Action<string, string?>? SetupOffered;

        // ── State ────────────────────────────────────────────────────────

        /// <summary>The demo board's concierge conversation while logged out.</summary>
        private readonly List<FeedItem> _demoItems = new();

        /// <summary>
        /// The stored live feed. Merge keeps it in ascending cursor order and capped at KeepItems.
        /// This list is what gets cached, rendered and counted for ticker badges.
        /// </summary>
        private readonly List<FeedItem> _items = new();
        /// <summary>
        /// Rooms the member may read. It starts from the built-in member set and is replaced
        /// whenever a poll returns a non-empty room list.
        /// </summary>
        private List<RoomInfo> _rooms = CommunityRooms.For("Member", null);
        private CommunityClient? _client;
        /// <summary>
        /// Returns the board's current tickers on demand. It is read on every poll and whenever the
        /// target combo is refilled.
        /// </summary>
        private Func<IReadOnlyList<string>>? _tickers;
        private Func<string?>? _dataFolder;
        /// <summary>
        /// _cursor is the feed position sent with each poll. _subscribedKey is the sorted,
        /// upper-cased, comma-joined ticker list last sent, e.g. "AAPL,MSFT". Resetting it to ""
        /// forces a fresh subscription on the next poll whenever the board has at least one ticker.
        /// </summary>
        private string? _cursor, _subscriptionId, _subscribedKey = "";
        /// <summary>
        /// _busy drops overlapping polls. _syncingCombos mutes the target combo's change handler
        /// while FillTargetCombo rebuilds the items.
        /// </summary>
        private bool _member, _paused, _busy, _syncingCombos;
        /// <summary>
        /// Consecutive polls without a new matching post. Backoff uses it to stretch the interval.
        /// </summary>
        private int _quietPolls;
        /// <summary>
        /// _view selects the feed subset (all, tickers or room:key). _sort is one of the SortCycle
        /// keys. _filter is the trimmed search text.
        /// </summary>
        private string _view = ViewAll, _sort = "newest", _filter = "";
        private int _unread;
        /// <summary>
        /// _mergeChanged records that the last Merge removed or replaced posts, which forces a
        /// re-render even with nothing new. _chrome says the feed controls are shown (member or
        /// demo); it gates the search row and Ctrl+F.
        /// </summary>
        private bool _collapsed, _mergeChanged, _chrome;
        private bool _searchOpen;
        /// <summary>
        /// A saved or chosen view that is missing from the current room list. FillViewCombo
        /// switches back to it once a later room list contains it.
        /// </summary>
        private string? _pendingView;
        /// <summary>
        /// Decoded preview and full images keyed by image id, kept for the life of the control, so
        /// a re-render does not download them again.
        /// </summary>
        private readonly Dictionary<string, BitmapImage> _thumbs = new(StringComparer.Ordinal);
        private readonly Dictionary<string, BitmapImage> _fulls = new(StringComparer.Ordinal);
        /// <summary>
        /// Ids whose preview request is in flight. Repeated renders during the download do not
        /// start a second fetch.
        /// </summary>
        private readonly HashSet<string> _thumbLoading = new(StringComparer.Ordinal);

        /// <summary>
        /// Wires the poll tick, an immediate poll when the panel becomes visible again, the header
        /// chips and combos, and a re-render on hidden-list changes. No timer is started here;
        /// polling begins in SetMember or Resume.
        /// </summary>
        public DiscussionWidget()
        {
            InitializeComponent();
            _poll.Tick += async (_, _) => await PollAsync();
            // Polls are skipped while the panel is hidden, so becoming visible fetches at once
            // instead of waiting up to a full interval.
            IsVisibleChanged += (_, _) => { if (IsVisible && _member && !_paused) PollAsync(); };
            SetupHeaderChips();
            FillViewCombo();
            FillSortCombo();
            PaintSendButton();
            // Two Changed subscriptions exist. This one re-filters the rows; the one in
            // SetupMessages sends the list to the server.
            HiddenMembers.Changed += () => Dispatcher.BeginInvoke(() => { if (_member) Render(scrollToEnd: false); });
        }

        /// <summary>Connects the panel to the shared client (once, at startup) and loads the
        /// member's hidden list from the data folder.</summary>
        public void Attach(CommunityClient client, Func<IReadOnlyList<string>> tickers, Func<string?> dataFolder)
        {
            _client = client;
            _tickers = tickers;
            _dataFolder = dataFolder;
            // The folder function is called here once. CachePath and SetMember call it again
            // later, when the folder may have become known.
            HiddenMembers.Load(dataFolder());
        }

        /// <summary>Shows compose+feed (member) or the join prompt (not a member or signed out).</summary>
        public void SetMember(bool member)
        {
            // Does nothing when the member state is unchanged, no demo is up and the matching
            // panel already shows. Repeated sign-in notices therefore do not reset the feed or
            // restart polling.
            if (member == _member && !_demoFeed && (member ? ComposePanel.Visibility == Visibility.Visible
                    : JoinPanel.Visibility == Visibility.Visible)) return;

            _member = member;
            // Attach runs before the board knows its data folder, so the hidden list is read here,
            // before the first sync below sends it to the server.
            if (member) HiddenMembers.Load(_dataFolder?.Invoke());
            // The envelope stays hidden while the demo is up, even for a member.
            SetupMessages(member && !_demoFeed);
            if (_demoFeed && !member)
            {
                // Logged out with the demo up: the seed is already pinned, give it the whole panel.
                ShowDemoChrome();
                _poll.Stop();
                SetUnread(0);
                Render(scrollToEnd: false);
                return;
            }
            // A real member or visitor state, with no demo: show either the join prompt or the
            // feed with compose and header controls.
            JoinPanel.Visibility = member ? Visibility.Collapsed : Visibility.Visible;
            FeedArea.Visibility = member ? Visibility.Visible : Visibility.Collapsed;
            ComposePanel.Visibility = member ? Visibility.Visible : Visibility.Collapsed;
            _chrome = member;
            UpdateSearchRow();
            HeaderCombos.Visibility = member ? Visibility.Visible : Visibility.Collapsed;
            if (member) PaintSendButton();
            // Signing out stops polling but keeps _items, so the same posts reappear on the next
            // sign-in before the first poll returns.
            if (!member) { _poll.Stop(); SetUnread(0); return; }
            // The disk cache is read only when memory holds nothing, so a re-sign-in keeps the
            // in-memory posts instead of older cached ones.
            if (_items.Count == 0) LoadCache();
            // Targets are filled before Render, so the compose limits and the send button reflect
            // the current room list and tickers.
            FillTargetCombo(); Render(scrollToEnd: true);
            // Sign-in always starts at the fast interval, whatever backoff was left from before.
            _poll.Interval = Fast;
            _poll.Start();
            // Fetches immediately; the timer's first tick would otherwise come a whole interval
            // later.
            PollAsync();
        }

        /// <summary>
        /// Pause works through _paused as well as by stopping the timer, so visibility changes and
        /// PullLatest also do nothing while paused.
        /// </summary>
        public void Pause() { _paused = true; _poll.Stop(); }
        public void Resume()
        {
            // Clears the pause flag even for a non-member, but only a member restarts the timer
            // and fetches.
            _paused = false;
            if (!_member) return;
            _poll.Start();
            PollAsync();
        }

        /// <summary>Rebuilds the rows' brush resources: a theme palette flip calls this, so the panel
        /// follows a live theme change instead of keeping the brushes each text block was built with
        /// at first render. The feed scroll position is kept — the rebuild would otherwise jump.</summary>
        public void Repaint()
        {
            // Render clears and rebuilds every row, which would move the scroller, so the offset
            // is read before and restored after.
            var offset = Scroller.VerticalOffset;
            PaintSendButton();
            Render(scrollToEnd: false);
            Scroller.ScrollToVerticalOffset(offset);
        }

        /// <summary>The board's tickers changed: refresh subscription + the target combo.</summary>
        public void TickersChanged()
        {
            // Clearing the key makes the next poll send the full ticker list instead of the
            // subscription id.
            _subscribedKey = "";
            FillTargetCombo();
        }

        /// <summary>A toast (or the startup greeting) was tapped: do not wait for the 15 s cycle
        /// (and its idle backoff, up to 60 s) — fetch right now and, because a tap means "I want to
        /// see", move the panel to the newest post too.</summary>
        public void PullLatest()
        {
            if (!_member || _paused || _demoFeed) return;
            // Resets the backoff, so the polls after this one are also fast again.
            _quietPolls = 0;
            _poll.Interval = Fast;
            PullAndShowAsync();
        }

        private async Task PullAndShowAsync()
        {
            await PollAsync();
            // After the fetch, only All rooms and the setups room jump to the newest post; other
            // views keep their scroll position.
            if (_view == ViewAll || _view == "room:setups") JumpToLatest();
        }

        /// <summary>Pins the boot/login concierge demo posts into the feed (client-only; never
        /// persisted, never sent to the server). Shows the feed and compose chrome even signed out,
        /// so the starter messages are visible on the demo.</summary>
        public void ShowDemoFeed(IReadOnlyList<FeedItem> items)
        {
            // The seed is replaced rather than appended, so calling this twice does not duplicate
            // demo posts.
            _demoItems.Clear();
            _demoItems.AddRange(items);
            _demoFeed = true;
            ShowDemoChrome();
            Render(scrollToEnd: true);
        }

        /// <summary>End of the demo: drop the seed and, with no member logged in, put the join
        /// prompt back.</summary>
        public void ClearDemoFeed()
        {
            // Nothing to undo when no demo is up and no seed is held.
            if (!_demoFeed && _demoItems.Count == 0) return;
            _demoItems.Clear();
            _demoFeed = false;
            // No member: put the join prompt back and hide the feed controls, without
            // re-rendering.
            if (!_member)
            {
                JoinPanel.Visibility = Visibility.Visible;
                FeedArea.Visibility = Visibility.Collapsed;
                ComposePanel.Visibility = Visibility.Collapsed;
                _chrome = false;
                UpdateSearchRow();
                HeaderCombos.Visibility = Visibility.Collapsed;
                return;
            }
            // A member keeps the feed controls and just re-renders without the seed rows.
            Render(scrollToEnd: false);
        }

        private void ShowDemoChrome()
        {
            // Compose below is shown only for a member, because posting needs the member's client.
            JoinPanel.Visibility = Visibility.Collapsed;
            FeedArea.Visibility = Visibility.Visible;
            _chrome = true;
            UpdateSearchRow();
            HeaderCombos.Visibility = Visibility.Visible;
            ComposePanel.Visibility = _member ? Visibility.Visible : Visibility.Collapsed;
        }
        // ── Polling (the whole community costs the server nothing until someone looks) ─────

        private async Task PollAsync()
        {
            // Every gate is checked on each call because the timer, visibility, PullLatest, Resume
            // and Send all call in. _busy drops a call that arrives while another is still
            // awaiting the server rather than queuing it.
            if (!_member || _paused || _busy || _client == null || !IsVisible) return;
            var app = Application.Current;
            if (app?.MainWindow?.WindowState == WindowState.Minimized) return;
            _busy = true;
            // The perf scope ends when the method returns; Fail marks that scope as an
            // unsuccessful poll.
            using var perf = PerfRecorder.Begin("Discussion poll");
            try
            {
                var tickers = _tickers?.Invoke() ?? Array.Empty<string>();
                // Subscribe, by sending the ticker list, when there is no subscription yet or the
                // board's tickers differ from those last sent; otherwise only the id is sent. E.g.
                // board tickers "msft" and "aapl" give the key "AAPL,MSFT" whatever their order or
                // case.
                var subscribing = _subscriptionId == null || string.Join(",", tickers.Select(t => t.ToUpperInvariant()).OrderBy(t => t, StringComparer.Ordinal)) != _subscribedKey;
                var response = await _client.FeedAsync(_cursor, subscribing ? null : _subscriptionId, subscribing ? tickers.ToList() : null, true);
                // When the server asks for tickers, the id is dropped and the poll is repeated at
                // once with the full list, so this round is not lost.
                if (response.NeedTickers)
                {
                    _subscriptionId = null; subscribing = true;
                    response = await _client.FeedAsync(_cursor, null, tickers.ToList(), true);
                }
                if (!response.IsOk)
                {
                    perf.Fail();
                    // A not_member reply switches the panel to the join prompt, except while the
                    // demo is up, which must stay visible.
                    if (response.Code == "not_member") { if (!_demoFeed) SetMember(false); return; }
                    // The error text replaces the empty label only when there are no posts; an
                    // existing feed stays on screen.
                    if (_items.Count == 0) { EmptyLabel.Text = response.Message ?? "Discussion is offline right now."; EmptyLabel.Visibility = Visibility.Visible; }
                    // A failed poll counts as a quiet one, so repeated failures also slow polling
                    // to 30 s and then 60 s.
                    Backoff(gotNews: false);
                    return;
                }
                // The key is recorded only after a successful reply, so a failed subscription is
                // sent again on the next poll.
                if (subscribing) _subscribedKey = string.Join(",", tickers.Select(t => t.ToUpperInvariant()).OrderBy(t => t, StringComparer.Ordinal));
                // When the server sends no new id or cursor, the previous value is kept.
                _subscriptionId = response.SubscriptionId ?? _subscriptionId;
                // A missing or empty room list leaves the current rooms and combos alone.
                if (response.Rooms is { Count: > 0 } rooms)
                {
                    _rooms = rooms;
                    FillViewCombo();
                    FillTargetCombo();
                }
                // A reset reply replaces the stored feed with this page instead of adding to it.
                if (response.Reset) _items.Clear();
                var fresh = Merge(response.Items);
                _cursor = response.Cursor ?? _cursor;
                Backoff(gotNews: fresh > 0);
                // Re-renders only when something visible may have changed: new matching posts,
                // edits or removals, a reset, or an empty feed host such as the first poll after
                // sign-in.
                if (fresh > 0 || _mergeChanged || response.Reset || FeedHost.Children.Count == 0)
                {
                    // Whether the reader is at the newest end is checked before Render rebuilds
                    // the rows. A reader at the latest posts is scrolled to follow them; anyone
                    // else gets the count raised instead.
                    var atLatest = IsAtLatest();
                    Render(scrollToEnd: atLatest);
                    // New posts add to the unread count, e.g. 3 unread plus 2 fresh while scrolled
                    // away shows 5. A collapsed card counts them even when its hidden scroller
                    // sits at the latest end.
                    if (!atLatest || _collapsed) SetUnread(_unread + fresh);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// Applies one server page to _items and returns how many added posts pass the current
        /// view, hidden list and search. Removals apply whether or not the post is stored, while
        /// edits replace only stored posts. A plain post already stored by id is skipped, so a
        /// repeated page adds nothing.
        /// </summary>
        private int Merge(IEnumerable<FeedItem> incoming)
        {
            var fresh = 0;
            var edited = 0;
            foreach (var item in incoming)
            {
                if (item.Removed) { edited += _items.RemoveAll(i => i.Id == item.Id); continue; }
                var existing = _items.FindIndex(i => i.Id == item.Id);
                if (item.Edited)
                {
                    // The edited copy takes over the stored cursor, so an edit keeps the post's
                    // original place in cursor order.
                    if (existing >= 0) { item.Cursor = _items[existing].Cursor; _items[existing] = item; edited++; }
                    continue;
                }
                if (existing >= 0) continue;
                _items.Add(item);
                // Only matching posts count as fresh. A post in another room, or from a hidden
                // member, neither forces a re-render nor raises unread.
                if (Matches(item)) fresh++;
            }
            // Cursor order is server order; newest-first is that reversed at render time, so we
            // keep the list ascending and let the sort do the flipping.
            _items.Sort((a, b) => string.CompareOrdinal(a.Cursor, b.Cursor));
            // Trimming from the front drops the lowest cursors. E.g. 195 stored plus 10 new gives
            // 205, and the first 5 are removed.
            if (_items.Count > KeepItems) _items.RemoveRange(0, _items.Count - KeepItems);
            _mergeChanged = edited > 0;
            return fresh;
        }

        /// <summary>
        /// Counts quiet polls and picks the next interval: 0–3 quiet gives 15 s, 4–7 gives 30 s, 8
        /// or more gives 60 s. Any poll with news starts over at 15 s. The interval is assigned
        /// only when it differs, because setting it on a running DispatcherTimer restarts the
        /// countdown.
        /// </summary>
        private void Backoff(bool gotNews)
        {
            _quietPolls = gotNews ? 0 : _quietPolls + 1;
            var next = _quietPolls >= 8 ? TimeSpan.FromSeconds(60) : _quietPolls >= 4 ? TimeSpan.FromSeconds(30) : Fast;
            if (_poll.Interval != next) _poll.Interval = next;
        }
        // ── Rendering ────────────────────────────────────────────────────

        private bool MatchesView(FeedItem item) => _view switch
        {
            ViewAll => true,
            ViewTickers => item.Kind == "ticker",
            _ when _view.StartsWith(RoomPrefix, StringComparison.Ordinal) => item.Kind == "room"
                                                                             && item.Target == _view[RoomPrefix.Length..],
            _ => true,
        };

        /// <summary>
        /// Checks view, then hidden list, then search. The search is a case-insensitive substring
        /// match on text, author or target, so "aap" finds a $AAPL post.
        /// </summary>
        private bool Matches(FeedItem item)
        {
            if (!MatchesView(item)) return false;
            // Hidden members (own settings) never show — except your own posts, so what you sent does not vanish.
            if (!item.Mine && HiddenMembers.Contains(item.Username)) return false;
            if (_filter.Length == 0) return true;
            return item.Text.Contains(_filter, StringComparison.OrdinalIgnoreCase)
                   || item.Username.Contains(_filter, StringComparison.OrdinalIgnoreCase)
                   || item.Target.Contains(_filter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rebuilds every row from scratch: demo and stored posts, filtered by Matches, then
        /// ordered by DiscussionSort with the current key. Because of this, brush, name and
        /// hidden-list changes show up only after the next Render.
        /// </summary>
        private void Render(bool scrollToEnd)
        {
            FeedHost.Children.Clear();
            foreach (var item in DiscussionSort.Apply(FeedRows().Where(Matches), _sort))
                FeedHost.Children.Add(Row(item));
            var empty = FeedHost.Children.Count == 0;
            // The empty message depends first on whether a search is active, then on the view.
            EmptyLabel.Text = _filter.Length > 0 ? "No posts match that filter."
                              : _view switch
                              {
                                  ViewTickers => "No comments on your tickers yet. Use the chat icon on a card to start one.",
                                  _ when _view.StartsWith(RoomPrefix, StringComparison.Ordinal) => "Nothing in #" + RoomName(_view[RoomPrefix.Length..]) + " yet. Say hello below.",
                                  _ => "It's quiet. Start the conversation below.",
                              };
            EmptyLabel.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            // Jumping to the newest end also clears the unread badge, since the reader now sees
            // those posts.
            if (scrollToEnd) { JumpToLatest(); SetUnread(0); }
        }

        /// <summary>Demo concierge posts merged with the live feed in cursor order.</summary>
        private IEnumerable<FeedItem> FeedRows()
        {
            // Without demo posts the stored list is returned as is; it is already in cursor order.
            if (_demoItems.Count == 0) return _items;
            // Demo posts are interleaved with live ones by ordinal cursor comparison, so their
            // cursor strings decide where they appear.
            return _demoItems.Concat(_items).OrderBy(i => i.Cursor, StringComparer.Ordinal);
        }

        /// <summary>
        /// Builds one post row: a colored tag pill (ticker, room or notice), the author and
        /// relative time, the body with clickable mentions, then an optional image preview, recipe
        /// buttons and setup card. The row's tooltip is the full local time.
        /// </summary>
        private Border Row(FeedItem item)
        {
            var scale = DiscussionTags.Scale;
            // Notices get no hand cursor because their pill has no click action.
            var bg = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0, 5, 1), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Top, Cursor = item.Kind == "notice" ? null : Cursors.Hand };
            var tag = new TextBlock { FontSize = 11 * scale, FontWeight = FontWeights.SemiBold };
            switch (item.Kind)
            {
                case "ticker":
                    tag.Text = "$" + item.Target;
                    // Theme accent and white text are the defaults; ApplyTagColors then replaces
                    // them with configured hex colors when those parse.
                    bg.SetResourceReference(Border.BackgroundProperty, "SetupHdr.Accent");
                    tag.Foreground = Brushes.White;
                    ApplyTagColors(bg, tag, "ticker");
                    bg.ToolTip = "Open $" + item.Target + " chat";
                    // Handled keeps the click from also reaching the elements around the pill.
                    bg.MouseLeftButtonUp += (_, e) => { e.Handled = true; TickerClicked?.Invoke(item.Target); };
                    break;
                case "room":
                    tag.Text = "#" + RoomName(item.Target);
                    bg.SetResourceReference(Border.BackgroundProperty, "Brush.IndicatorEmpty");
                    tag.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInk");
                    ApplyTagColors(bg, tag, item.Target);
                    bg.ToolTip = "Show only #" + RoomName(item.Target);
                    // A room pill narrows the feed to that room through the same path as the view
                    // picker, including the compose target and the cache save.
                    bg.MouseLeftButtonUp += (_, e) => { e.Handled = true; SelectView(RoomPrefix + item.Target); };
                    break;
                default:
                    tag.Text = "★";
                    tag.Foreground = BrushFromHex("#E8B84A");
                    ApplyTagColors(bg, tag, "notice");
                    break;
            }
            bg.Child = tag;

            var head = new TextBlock { FontSize = 11 * scale, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            if (!string.IsNullOrEmpty(item.Username))
            {
                // Brush-less styling falls back to the uniform look; a hex edit reads over the pill.
                var tier = item.Mine ? "me" : "user";
                var fill = BrushFromHex(DiscussionTags.FillFor(tier));
                // With a configured fill, thin spaces (U+2009) pad the name so the background
                // reads as a pill around it; without one the name is plain.
                var user = new Run(fill != null ? "\u2009@" + item.Username + "\u2009" : "@" + item.Username) { FontWeight = FontWeights.SemiBold };
                // The theme brush is set first; a configured text color that parses then replaces
                // it.
                user.SetResourceReference(TextElement.ForegroundProperty, item.Mine ? "SetupHdr.Accent" : "Brush.CardInk");
                if (fill != null) user.Background = fill;
                var userFore = BrushFromHex(DiscussionTags.TextFor(tier));
                if (userFore != null) user.Foreground = userFore;
                // Your own name is plain text; only other members' names open the message-or-hide
                // menu.
                if (item.Mine)
                    head.Inlines.Add(user);
                else
                {
                    // Everyone else's name opens a menu to message or hide the member.
                    var link = new Hyperlink(user)
                    {
                        TextDecorations = new TextDecorationCollection(),
                        Cursor = Cursors.Hand,
                        ToolTip = "@" + item.Username + ": message, or hide from Discussion",
                    };
                    link.SetResourceReference(TextElement.ForegroundProperty, "Brush.CardInk");
                    var userFore2 = BrushFromHex(DiscussionTags.TextFor(tier));
                    if (userFore2 != null) link.Foreground = userFore2;
                    var who = item.Username;
                    // The menu is anchored to the whole header text block, and the handler marks
                    // the click handled.
                    link.Click += (_, e) => { e.Handled = true; MemberMenu(head, who); };
                    head.Inlines.Add(link);
                }
            }
            // The relative age is fixed at render time and changes only when the row is rebuilt by
            // a later Render.
            var ago = new Run("  ·  " + Ago(item.AtUtc));
            ago.SetResourceReference(TextElement.ForegroundProperty, "Brush.CardInkMuted");
            head.Inlines.Add(ago);

            var headRow = new DockPanel();
            DockPanel.SetDock(bg, Dock.Left);
            headRow.Children.Add(bg);
            headRow.Children.Add(head);

            var body = new TextBlock { FontSize = 12 * scale, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            body.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInk");
            // The body is split into plain runs and mention links by FillBody.
            FillBody(body, item.Text);

            var card = new StackPanel();
            card.Children.Add(headRow);
            card.Children.Add(body);
            // Posts with an image id get a preview that loads in the background when not cached.
            if (!string.IsNullOrEmpty(item.ImageId)) card.Children.Add(MarkupThumb(item.ImageId!));
            // The cube payload is parsed as a convergence recipe first and as a swing recipe
            // second. Each parse that succeeds adds its own button, and both buttons raise
            // CubeOffered with the raw payload and the author.
            if (!string.IsNullOrEmpty(item.Cube) && ConvergenceRecipe.Read(item.Cube!) is { } recipe)
            {
                var use = new Button
                {
                    Content = "◆ Use this cube", FontSize = 11.5, Padding = new Thickness(9, 2, 9, 3),
                    Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand,
                    ToolTip = $"Add \"{recipe.Name}\" ({recipe.Shape}) to Manage Convergence, switched off, so you can check it first",
                };
                use.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
                // Payload and author are copied into locals for the click handler.
                var payload = item.Cube!; var from = item.Username;
                use.Click += (_, e) => { e.Handled = true; CubeOffered?.Invoke(payload, from); };
                card.Children.Add(use);
            }
            if (!string.IsNullOrEmpty(item.Cube) && SwingRecipe.Read(item.Cube!) is { } swingRecipe)
            {
                var use = new Button
                {
                    Content = "🗓 Use this cube", FontSize = 11.5, Padding = new Thickness(9, 2, 9, 3),
                    Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand,
                    ToolTip = $"Add \"{swingRecipe.Name}\" ({swingRecipe.Shape}) to Manage Swings, switched off, so you can check it first",
                };
                use.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
                var payload = item.Cube!; var from = item.Username;
                use.Click += (_, e) => { e.Handled = true; CubeOffered?.Invoke(payload, from); };
                card.Children.Add(use);
            }
            // The setup card appears only when the payload parses as a setup recipe; the raw text
            // is passed on for the button.
            if (!string.IsNullOrEmpty(item.Setup) && SetupRecipe.Read(item.Setup!) is { } setupRecipe)
                card.Children.Add(SetupCard(setupRecipe, item.Setup!, item.Username, scale));

            var row = new Border { Child = card, Padding = new Thickness(0, 5, 0, 5), BorderThickness = new Thickness(0, 0, 0, 1) };
            // The divider is drawn at alpha 34 of 255, about 13 % opaque.
            row.BorderBrush = new SolidColorBrush(Color.FromArgb(34, 0x88, 0x99, 0xAA));
            // The tooltip shows weekday, month, day and 12-hour time in the current culture.
            row.ToolTip = item.AtUtc.ToLocalTime().ToString("ddd MMM d, h:mm tt", CultureInfo.CurrentCulture);
            return row;
        }

        /// <summary>A posted setup: its name, condition chips, one line with direction, target,
        /// failure, evaluation window and start time, and a "Use this setup" button.</summary>
        private FrameworkElement SetupCard(SetupDefinition setup, string payload, string? from, double scale)
        {
            // The setup's color tints the glyph, and an empty or unreadable color falls back to
            // green. The cast holds because BrushOrFallback always returns a SolidColorBrush.
            var sample = BrushOrFallback(setup.Color, "#3DDC84");  // setup.Color parses or falls back
            var tint = ((SolidColorBrush)sample).Color;

            var section = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            var glyph = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(5), Margin = new Thickness(0, 0, 6, 0),
                Background = new SolidColorBrush(Color.FromArgb(48, tint.R, tint.G, tint.B)),
                Child = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(setup.Glyph) ? "●" : setup.Glyph,
                    FontSize = 11 * scale, Foreground = sample, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            head.Children.Add(glyph);
            var name = new TextBlock { Text = setup.Name, FontSize = 12 * scale, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center };
            name.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInk");
            head.Children.Add(name);
            head.Children.Add(new Border
            {
                Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(5, 0, 5, 1), CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(Color.FromArgb(51, 0x2F, 0x6F, 0xED)), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = "SETUP", FontSize = 9 * scale, FontWeight = FontWeights.Bold, Foreground = BrushFromHex("#9DBBFF") },
            });
            section.Children.Add(head);

            var chips = new WrapPanel { Margin = new Thickness(0, 5, 0, 0) };
            foreach (var label in SetupRecipe.ConditionLabels(setup))
            {
                // Condition chips use fixed green ink with a faint green border and fill, whatever
                // the setup's own color.
                var chip = new TextBlock { Text = label, FontSize = 10.5 * scale, Foreground = BrushOrFallback("#3DDC84", "#3DDC84") };
                chips.Children.Add(new Border
                {
                    Margin = new Thickness(0, 0, 4, 4), Padding = new Thickness(6, 0, 6, 1), CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Color.FromArgb(102, 0x3D, 0xDC, 0x84)),
                    Background = new SolidColorBrush(Color.FromArgb(24, 0x3D, 0xDC, 0x84)), Child = chip,
                });
            }
            section.Children.Add(chips);

            // Direction, target, failure and evaluation period ("from" appears only when set).
            var sign = setup.Direction == SetupDirection.Below ? "−" : "+";
            var window = new TextBlock { FontSize = 11 * scale, TextWrapping = TextWrapping.Wrap };
            // Percentages use the invariant culture with one or two decimals. E.g. ExpectedMovePct
            // 2.5 and FailurePct 1.25 read "+2.5% target · 1.25% fail".
            window.Text = setup.Direction + " · " + sign + setup.ExpectedMovePct.ToString("0.0#", CultureInfo.InvariantCulture)
                          + "% target · " + setup.FailurePct.ToString("0.0#", CultureInfo.InvariantCulture) + "% fail · "
                          + SetupEvaluation.Label(setup.EvaluationPeriod)
                          + (setup.StartTime is { Length: > 0 } start ? " · from " + SetupSchedule.Label(start) : "");
            window.SetResourceReference(TextBlock.ForegroundProperty, "Brush.CardInkMuted");
            section.Children.Add(window);

            var use = new Button
            {
                Content = "Use this setup", FontSize = 11.5, Padding = new Thickness(9, 2, 9, 3), Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand,
                ToolTip = $"Add \"{setup.Name}\" to Manage Setups, switched off, so you can check it first (4 units when on)",
            };
            use.SetResourceReference(FrameworkElement.StyleProperty, "SecondaryButton");
            // SetupOffered carries the raw payload text, not the parsed setup, together with the
            // author.
            use.Click += (_, e) => { e.Handled = true; SetupOffered?.Invoke(payload, from); };
            section.Children.Add(use);

            var card = new Border { Margin = new Thickness(0, 6, 0, 0), Padding = new Thickness(9, 7, 9, 8),
                CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), Child = section };
            card.SetResourceReference(Border.BorderBrushProperty, "Brush.CardBorder");
            card.SetResourceReference(Border.BackgroundProperty, "Brush.IconSlot");
            return card;
        }

        /// <summary>
        /// Confirms, then asks HiddenMembers to add the name; a false return is reported as the
        /// 200-member limit. No re-render happens here directly, since rows change only through the
        /// constructor's Changed handler.
        /// </summary>
        private void AskHide(string username)
        {
            var owner = Window.GetWindow(this);
            var text = $"Hide posts from @{username}? You also won't be able to message each other. You can unhide them in Settings → Account.";
            // Without an owning window the message box is shown ownerless, so the dialog still
            // appears.
            var confirm = owner == null ? MessageBox.Show(text, "Hide member", MessageBoxButton.YesNo)
                                        : MessageBox.Show(owner, text, "Hide member", MessageBoxButton.YesNo);
            if (confirm != MessageBoxResult.Yes) return;
            if (!HiddenMembers.Hide(username))
            {
                var full = "You can hide up to 200 members.";
                if (owner == null) MessageBox.Show(full, "Hide member");
                else MessageBox.Show(owner, full, "Hide member");
            }
        }

        /// <summary>Text with #room and $TICKER mentions drawn as accent links that open
        /// that room or ticker.</summary>
        private void FillBody(TextBlock block, string text)
        {
            // The parser gets the room token map so #name forms resolve to room keys. A mention
            // piece without a key is drawn as plain text.
            block.Inlines.Clear();
            foreach (var piece in ChatMentions.Parse(text, RoomTokens()))
            {
                if (piece.Kind == ChatMentions.Kind.Text || string.IsNullOrEmpty(piece.Key))
                {
                    block.Inlines.Add(new Run(piece.Display));
                    continue;
                }
                var run = new Run(piece.Display) { FontWeight = FontWeights.SemiBold };
                var link = new Hyperlink(run)
                {
                    TextDecorations = new TextDecorationCollection(),
                    Cursor = Cursors.Hand,
                    ToolTip = piece.Kind == ChatMentions.Kind.Ticker ? "Open $" + piece.Key + " chat" : "Show only #" + RoomName(piece.Key),
                };
                link.SetResourceReference(TextElement.ForegroundProperty, "SetupHdr.Accent");
                if (piece.Kind == ChatMentions.Kind.Ticker)
                {
                    var ticker = piece.Key;
                    link.Click += (_, e) => { e.Handled = true; TickerClicked?.Invoke(ticker); };
                }
                else
                {
                    var key = piece.Key;
                    link.Click += (_, e) => { e.Handled = true; SelectView(RoomPrefix + key); };
                }
                block.Inlines.Add(link);
            }
        }

        /// <summary>Room keys and space-less room names mapped to room keys, for the mention parser.</summary>
        private IReadOnlyDictionary<string, string> RoomTokens()
        {
            // The map is case-insensitive, so #Setups and #setups both resolve. E.g. a room named
            // "Day Trading" with key "day" yields the tokens "day" and "DayTrading". A later room
            // with the same token overwrites the earlier one.
            var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var room in _rooms)
            {
                tokens[room.Key] = room.Key;
                var spaceless = (room.Name ?? "").Replace(" ", "", StringComparison.Ordinal);
                if (spaceless.Length > 0) tokens[spaceless] = room.Key;
            }
            return tokens;
        }

        /// <summary>A marked-up chart image: a bounded preview in the feed; tapping it opens the
        /// full image.</summary>
        private FrameworkElement MarkupThumb(string imageId)
        {
            // Tag carries the image id so ApplyThumb can find this Image among the rows later. The
            // preview is held to 40–72 px high and at most 280 px wide.
            var image = new Image
            {
                Tag = imageId, MaxHeight = 72, MaxWidth = 280, MinHeight = 40, Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left, Cursor = Cursors.Hand, Margin = new Thickness(0, 6, 0, 2),
                ToolTip = "Open chart",
            };
            if (_thumbs.TryGetValue(imageId, out var cached)) image.Source = cached;
            else _ = LoadThumbAsync(imageId);
            image.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenMarkupWindow(imageId); };
            return image;
        }

        private async Task LoadThumbAsync(string imageId)
        {
            // Skips when the image is already cached or already loading; HashSet.Add returns false
            // for an id that is in flight.
            if (_client == null || _thumbs.ContainsKey(imageId) || !_thumbLoading.Add(imageId)) return;
            try
            {
                var response = await _client.GetMarkupImageAsync(imageId, thumb: true);
                var bitmap = JpegImage(response.Image);
                // A failed decode is not cached, so a later render tries the download again.
                if (bitmap != null) _thumbs[imageId] = bitmap;
                // The result is applied on the dispatcher, with the server's message only when the
                // reply failed.
                await Dispatcher.InvokeAsync(() => ApplyThumb(imageId, bitmap, response.IsOk ? null : response.Message));
            }
            catch (OperationCanceledException) { }
            finally { _thumbLoading.Remove(imageId); }
        }

        private void ApplyThumb(string imageId, BitmapImage? bitmap, string? error)
        {
            // Searches the current rows rather than the Image that started the load, because
            // Render may have rebuilt them meanwhile; every row showing this id is updated. It
            // walks row Border → Panel → Image children, so only images directly inside a row's
            // stack are found.
            foreach (var image in FeedHost.Children.OfType<Border>().Select(b => b.Child as Panel)
                         .Where(p => p != null).SelectMany(p => p!.Children.OfType<Image>())
                         .Where(i => i.Tag as string == imageId))
            {
                if (bitmap != null) image.Source = bitmap;
                else
                {
                    // With no bitmap, the preview is dimmed to 55 % and its tooltip shows the
                    // server message or a default.
                    image.ToolTip = error ?? "That image is no longer available.";
                    image.Opacity = 0.55;
                }
            }
        }

        /// <summary>
        /// Fetches the full image once and caches it, then opens a non-modal window over this
        /// control's window with a Copy menu and a Ctrl+C binding. A failed fetch shows the message
        /// and opens nothing.
        /// </summary>
        private async void OpenMarkupWindow(string imageId)
        {
            if (_client == null) return;
            BitmapImage? bitmap = null;
            if (_fulls.TryGetValue(imageId, out var cached)) bitmap = cached;
            else
            {
                try
                {
                    var response = await _client.GetMarkupImageAsync(imageId, thumb: false);
                    bitmap = JpegImage(response.Image);
                    if (bitmap != null) _fulls[imageId] = bitmap;
                    else { MessageBox.Show(Window.GetWindow(this), response.Message ?? "That image is no longer available.", "Chart markup", MessageBoxButton.OK); return; }
                }
                catch (OperationCanceledException) { return; }
            }
            var image = new Image { Source = bitmap, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(8), ToolTip = "Right-click or Ctrl+C to copy" };
            var copy = new MenuItem { Header = "Copy" };
            copy.Click += (_, _) => CopyMarkup(bitmap);
            image.ContextMenu = new ContextMenu { Items = { copy } };
            var window = new Window { Title = "Chart markup", Width = 780, Height = 540, Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
                Content = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = image } };
            // Binding the Copy command on the window lets Ctrl+C copy the image wherever focus
            // sits inside it.
            window.CommandBindings.Add(new System.Windows.Input.CommandBinding(System.Windows.Input.ApplicationCommands.Copy, (_, _) => CopyMarkup(bitmap)));
            window.SetResourceReference(Control.BackgroundProperty, "Brush.TickerCard");
            window.Show();
        }

        private static void CopyMarkup(BitmapSource bitmap)
        {
            try
            {
                // Passing true keeps the image on the clipboard after the application exits. A
                // busy clipboard surfaces as one of the caught exceptions, and the user gets a
                // message instead.
                var data = new DataObject();
                data.SetImage(bitmap);
                Clipboard.SetDataObject(data, true);
            }
            catch (Exception e) when (e is InvalidOperationException or System.Runtime.InteropServices.COMException)
            {
                MessageBox.Show("Couldn't copy the image.", "Chart markup", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Returns a frozen bitmap or null. MarkupImages.Decode supplies the bytes, and unreadable
        /// image data becomes null instead of an exception.
        /// </summary>
        private static BitmapImage? JpegImage(string base64)
        {
            var bytes = MarkupImages.Decode(base64);
            if (bytes == null) return null;
            try
            {
                var bitmap = new BitmapImage();
                using var stream = new MemoryStream(bytes);
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad; // stream closed after EndInit
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only so it can be shared by every row and window
                // that shows it.
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception e) when (e is NotSupportedException or ArgumentException or IOException)
            {
                return null;
            }
        }

        /// <summary>Sets a tag's background + text from the DiscussionTags hex, leaving the brush/style
        /// default in place when the hex is empty or does not parse.</summary>
        private static void ApplyTagColors(Border tag, TextBlock text, string key)
        {
            // The key is a kind or tier name such as "ticker", "notice", "me" or a room key.
            var fill = BrushFromHex(DiscussionTags.FillFor(key));
            if (fill != null) tag.Background = fill;
            var fg = BrushFromHex(DiscussionTags.TextFor(key));
            if (fg != null) text.Foreground = fg;
        }

        /// <summary>
        /// Accepts any string ColorConverter reads, e.g. "#E8B84A". Blank or unreadable input gives
        /// null, so callers keep their default. The brush is frozen because it is reused across
        /// rows.
        /// </summary>
        private static SolidColorBrush? BrushFromHex(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return null;
            try { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); b.Freeze(); return b; }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Looks in the member's room list, then in the built-in room catalog, and falls back to
        /// the raw key.
        /// </summary>
        private string RoomName(string key) =>
            _rooms.FirstOrDefault(r => r.Key == key)?.Name ?? CommunityRooms.Find(key)?.Name ?? key;

        /// <summary>
        /// Under a minute reads "now", then whole minutes, then whole hours, then a month-and-day
        /// date. E.g. 90 seconds gives "1m" and 5 h 59 min gives "5h". A future time gives a
        /// negative span, which reads "now".
        /// </summary>
        private static string Ago(DateTimeOffset at)
        {
            var span = DateTimeOffset.UtcNow - at;
            if (span.TotalSeconds < 60) return "now";
            if (span.TotalMinutes < 60) return ((int)span.TotalMinutes) + "m";
            if (span.TotalHours < 24) return ((int)span.TotalHours) + "h";
            return at.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture);
        }

        /// <summary>Newest-first flips which end is "now", so the panel reads against the current order.</summary>
        private bool NewestOnTop => DiscussionSort.NewestFirst(_sort);
        /// <summary>
        /// Within 24 px of the newest end counts as at latest. With newest on top that end is
        /// offset 0; otherwise it is the bottom, e.g. ScrollableHeight 800 at offset 790 is at
        /// latest.
        /// </summary>
        private bool IsAtLatest() => NewestOnTop ? Scroller.VerticalOffset < 24 : Scroller.ScrollableHeight - Scroller.VerticalOffset < 24;
        private void JumpToLatest() { if (NewestOnTop) Scroller.ScrollToHome(); else Scroller.ScrollToEnd(); }

        private void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Reaching the newest end by hand clears the badge.
            if (_unread > 0 && IsAtLatest()) SetUnread(0);
        }

        /// <summary>
        /// E.g. 1 shows "1 new message" and 150 shows "99+" on the badge but "150 new messages" as
        /// the status text.
        /// </summary>
        private void SetUnread(int count)
        {
            _unread = Math.Max(0, count);
            UnreadText.Text = _unread > 99 ? "99+" : _unread.ToString(CultureInfo.InvariantCulture);
            UnreadBadge.Visibility = _unread > 0 ? Visibility.Visible : Visibility.Collapsed;
            IconStatus.Text = _unread == 0 ? "No new messages" : _unread == 1 ? "1 new message" : _unread + " new messages";
        }

        private void UnreadBadge_Click(object sender, MouseButtonEventArgs e)
        {
            // When collapsed, the card is expanded first and the scroll is queued at Loaded
            // priority, so it runs after the body has been laid out rather than on a collapsed
            // scroller.
            if (_collapsed) { SetCollapsed(false); CollapsedChanged?.Invoke(false); Dispatcher.BeginInvoke(new Action(JumpToLatest), System.Windows.Threading.DispatcherPriority.Loaded); }
            else JumpToLatest();
            SetUnread(0);
        }
        // ── The Search cycle chip (search box hidden / search box open) ────

        private void SetupHeaderChips()
        {
            SortChip.SetOptions("Order", SortCycle, "newest");
            SortChip.Changed += _ =>
            {
                // An order change re-renders, jumps to the newest end and is saved to the cache.
                _sort = DiscussionSort.Normalize(SortChip.Key);
                Render(scrollToEnd: true);
                SaveCache();
            };

            SearchChip.SetOptions("Search", SearchCycle, "off");
            SearchChip.TipLines = _ => SearchTipLines();
            SearchChip.Changed += chip =>
            {
                // A reset clears the search and hides the box; a plain click only toggles the box
                // and keeps the filter running.
                if (chip.LastWasReset) { CloseSearch(clear: true); return; }
                _searchOpen = chip.Key == "on";
                UpdateSearchRow();
                // Focus is queued at Input priority so it lands after the row has become visible.
                if (_searchOpen) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                    new Action(() => FilterBox.Focus()));
                SaveCache();
            };

            // Ctrl+F opens the search box and focuses it.
            PreviewKeyDown += (_, e) =>
            {
                // Ctrl+F works only while the feed controls are shown, i.e. for a member or during
                // the demo.
                if (e.Key == System.Windows.Input.Key.F && Keyboard.Modifiers == ModifierKeys.Control && _chrome)
                {
                    e.Handled = true;
                    OpenSearch();
                }
            };
        }

        private IEnumerable<string> SearchTipLines()
        {
            // The first tip line appears only while a search text is active.
            if (_filter.Length > 0) yield return "Searching for “" + _filter + "”";
            yield return _searchOpen ? "Click: hide the search box (the search stays on)" : "Click: show the search box";
            yield return "Right-click: clear the search and hide the box";
            yield return "Ctrl+F opens it · Esc clears it";
        }

        private void OpenSearch()
        {
            _searchOpen = true;
            // Keeps the chip's key in step with the box, so the next click on the chip closes it.
            SearchChip.Select("on");
            UpdateSearchRow();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => FilterBox.Focus()));
        }

        private void CloseSearch(bool clear)
        {
            _searchOpen = false;
            SearchChip.Select("off");
            // Clearing the text raises FilterBox_TextChanged, which resets _filter and re-renders
            // before the row is hidden and the state saved.
            if (clear && FilterBox.Text.Length > 0) FilterBox.Text = "";
            UpdateSearchRow();
            SaveCache();
        }

        private void UpdateSearchRow()
        {
            // The search row needs both the feed controls and an open box; the chip is lit
            // whenever a search text is active, even with the box hidden.
            FilterRow.Visibility = _chrome && _searchOpen ? Visibility.Visible : Visibility.Collapsed;
            SearchChip.Lit = _filter.Length > 0;
            SearchChip.Refresh();
        }

        private void FilterBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Esc clears the search and hides the box.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                CloseSearch(clear: true);
            }
        }

        private void FilterRow_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            CloseSearch(clear: true);
        }

        /// <summary>
        /// Reconciles _view with the current room list and updates the pill. A view not in the list
        /// is parked in _pendingView while All rooms is read, and it is restored once a later room
        /// list includes it. E.g. a cached "room:pro" reads All until the server lists "pro".
        /// </summary>
        private void FillViewCombo()
        {
            bool Known(string v) => v is ViewAll or ViewTickers
                                    || _rooms.Any(r => RoomPrefix + r.Key == v);
            if (_pendingView is { } pending && Known(pending))
            {
                _view = pending;
                _pendingView = null;
            }
            if (!Known(_view))
            {
                // A member-locked room (or a stale view): remember it for the next refresh and
                // read All rooms meanwhile.
                _pendingView = _view;
                _view = ViewAll;
            }
            var room = _view.StartsWith(RoomPrefix, StringComparison.Ordinal);
            RoomHash.Visibility = room ? Visibility.Visible : Visibility.Collapsed;
            RoomLabel.Text = _view == ViewAll ? "All rooms"
                             : _view == ViewTickers ? "My tickers"
                             : RoomName(_view[RoomPrefix.Length..]);
            RoomPill.ToolTip = "Reading: " + RoomLabel.Text + (room ? " (new posts go here too)" : "") + ". Click to pick a room or My tickers.";
        }

        private void FillSortCombo()
        {
            // Only moves the chip to _sort; the chip's own options are set once in
            // SetupHeaderChips.
            SortChip.Select(_sort);
        }

        /// <summary>The feed view picker: All rooms, My tickers, or one room; rooms the member
        /// cannot read are listed locked.</summary>
        private void RoomPill_Click(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Built fresh on each click, so the checked item and the room list are always current.
            var menu = new ContextMenu { PlacementTarget = RoomPill, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            void Add(string header, string view, string? tip = null)
            {
                var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = _view == view, ToolTip = tip };
                item.Click += (_, _) => SelectView(view);
                menu.Items.Add(item);
            }
            Add("All rooms", ViewAll);
            Add("My tickers", ViewTickers, "Posts about the tickers on your board");
            menu.Items.Add(new Separator());
            foreach (var room in _rooms) Add("#" + room.Name, RoomPrefix + room.Key, room.Description);
            // Catalog rooms that are missing from the member's list are shown disabled, with their
            // minimum tier.
            foreach (var locked in CommunityRooms.All.Where(r => _rooms.All(o => o.Key != r.Key)).ToList())
            {
                var item = new MenuItem { Header = "#" + locked.Name + "   🔒 " + locked.MinTier, IsEnabled = false, ToolTip = locked.Description };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Clears any pending view so a user choice is not replaced by a later room-list refresh.
        /// </summary>
        private void SelectView(string view)
        {
            _view = view;
            _pendingView = null;
            FillViewCombo();
            Render(scrollToEnd: true);
            // A room view posts to that room; the compose box keeps a ticker target otherwise.
            if (_view.StartsWith(RoomPrefix, StringComparison.Ordinal))
            {
                // Selects the matching compose target; the room tags use the same "room:" form as
                // views, so they compare directly. Ticker and All views leave the target
                // unchanged.
                var item = TargetCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == _view);
                if (item != null) TargetCombo.SelectedItem = item;
            }
            SaveCache();
        }

        private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The text is trimmed, so spaces alone do not filter, while the hint and clear button
            // follow the raw text length.
            _filter = FilterBox.Text.Trim();
            FilterHint.Visibility = FilterBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            FilterClear.Visibility = FilterBox.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            SearchChip.Lit = _filter.Length > 0;
            SearchChip.Refresh();
            // Filtering re-renders in place without scrolling to the newest end.
            Render(scrollToEnd: false);
        }

        private void FilterClear_Click(object sender, RoutedEventArgs e)
        {
            FilterBox.Text = "";
            FilterBox.Focus();
        }

        private void PaintSendButton()
        {
            // Uses the configured "general" colors when they parse, or else the theme's resource
            // brushes.
            if (SendButton == null) return;
            var fill = BrushFromHex(DiscussionTags.FillFor("general"));
            if (fill != null) SendButton.Background = fill;
            else SendButton.SetResourceReference(Control.BackgroundProperty, "Brush.IndicatorEmpty");
            var fore = BrushFromHex(DiscussionTags.TextFor("general"));
            if (fore != null) SendButton.Foreground = fore;
            else SendButton.SetResourceReference(Control.ForegroundProperty, "Brush.CardInk");
        }

        // ── Compose ──────────────────────────────────────────────────────

        private void FillTargetCombo()
        {
            // The current target is kept by tag across the rebuild, falling back to the first
            // item. Rooms come first, then the board's tickers sorted ignoring case and
            // upper-cased; e.g. "msft" and "AAPL" list $AAPL then $MSFT.
            var keep = (TargetCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            _syncingCombos = true;
            TargetCombo.Items.Clear();
            foreach (var room in _rooms)
                TargetCombo.Items.Add(new ComboBoxItem { Content = "#" + room.Name, Tag = RoomPrefix + room.Key });
            var tickers = _tickers?.Invoke() ?? Array.Empty<string>();
            foreach (var ticker in tickers.OrderBy(t => t, StringComparer.OrdinalIgnoreCase))
                TargetCombo.Items.Add(new ComboBoxItem { Content = "$" + ticker.ToUpperInvariant(), Tag = TickerPrefix + ticker.ToUpperInvariant() });
            TargetCombo.SelectedItem = TargetCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == keep)
                                       ?? (TargetCombo.Items.Count > 0 ? TargetCombo.Items[0] : null);
            _syncingCombos = false;
            // Limits and send state are refreshed once after the rebuild instead of on every
            // selection change along the way.
            UpdateComposeLimits();
        }

        private void TargetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_syncingCombos) UpdateComposeLimits();
        }

        private string Target => (TargetCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

        /// <summary>
        /// Ticker and room targets both get a 500-character limit.
        /// </summary>
        private int MaxLength => Target.StartsWith(TickerPrefix, StringComparison.Ordinal) ? 500 : 500;

        private void UpdateComposeLimits()
        {
            ComposeBox.MaxLength = MaxLength;
            // Reruns the validation with null arguments; the handler reads only ComposeBox.
            ComposeBox_TextChanged(ComposeBox, null!);
        }

        private void ComposeBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Validates the cleaned text on each edit. A rule problem is shown in the danger color
            // and disables Send. Otherwise a masking note appears, plus a count above 80 % of the
            // limit, e.g. 420 of 500 shows "420 / 500".
            var text = TickerChatRules.Clean(ComposeBox.Text);
            var problem = text.Length == 0 ? null : TickerChatRules.Problem(text, MaxLength);
            var hint = problem
                       ?? ((text.Length > 0 && ChatFilter.WouldMask(text) ? "Some words will show as ####." : "")
                           + (text.Length > MaxLength * 0.8 ? "  " + text.Length + " / " + MaxLength : "")).Trim();
            ComposeHint.Text = hint;
            ComposeHint.Visibility = hint.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            ComposeHint.SetResourceReference(TextBlock.ForegroundProperty, problem != null ? "Brush.Danger" : "Brush.CardInkMuted");
            // Send needs non-empty text, no problem and a selected target.
            SendButton.IsEnabled = text.Length > 0 && problem == null && Target.Length > 0;
        }

        private void ComposeBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Enter sends only when the button would, so invalid text is never posted by keyboard.
            if (e.Key == System.Windows.Input.Key.Enter && SendButton.IsEnabled)
            {
                Send_Click(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Re-checks everything the button state implies, since Enter and the button both call in.
        /// It posts to a ticker or a room by target prefix. On success it clears the box, resets
        /// the backoff and polls so the post appears, then jumps to the newest end.
        /// </summary>
        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            if (_client == null) return;
            var text = TickerChatRules.Clean(ComposeBox.Text);
            var target = Target;
            if (text.Length == 0 || TickerChatRules.Problem(text, MaxLength) != null || target.Length == 0) return;
            // Disabled for the duration of the send, so a double click or repeated Enter does not
            // post twice.
            SendButton.IsEnabled = false;
            string? error = null;
            try
            {
                if (target.StartsWith(TickerPrefix, StringComparison.Ordinal))
                {
                    var r = await _client.PostTickerMessageAsync(target[TickerPrefix.Length..], text);
                    error = r.IsOk ? null : r.Message ?? "Couldn't send.";
                }
                else
                {
                    var r = await _client.PostRoomAsync(target[RoomPrefix.Length..], text);
                    error = r.IsOk ? null : r.Message ?? "Couldn't send.";
                }
                // A failure keeps the text; the finally block shows the error.
                if (error != null) return;
                ComposeBox.Text = "";
                _quietPolls = 0;
                _poll.Interval = Fast;
                await PollAsync();
                JumpToLatest();
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Recomputes the hint and button state from the text left in the box, then lays
                // the error over them, so a send error replaces the normal hint.
                ComposeBox_TextChanged(ComposeBox, null!);
                if (error != null)
                {
                    ComposeHint.Text = error;
                    ComposeHint.Visibility = Visibility.Visible;
                    ComposeHint.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Danger");
                }
                ComposeBox.Focus();
            }
        }

        private void Join_Click(object sender, RoutedEventArgs e) => JoinRequested?.Invoke();

        // ── Cache (the feed reads instantly on the next start) ───────────

        private string? CachePath()
        {
            var folder = _dataFolder?.Invoke();
            // No data folder means no cache at all; both SaveCache and LoadCache then do nothing.
            return string.IsNullOrWhiteSpace(folder) ? null : Path.Combine(folder, "community_feed.json");
        }

        public void SaveCache()
        {
            var path = CachePath();
            if (path == null) return;
            try
            {
                var items = _items;
                var cursor = _cursor;
                // An early save (before the feed has loaded) must not overwrite what is already
                // cached: if we have nothing to write, keep the file's own items and cursor.
                if (items.Count == 0 && File.Exists(path) &&
                    JsonSerializer.Deserialize<FeedCache>(File.ReadAllText(path), Json) is { Items.Count: > 0 } previous)
                {
                    items = previous.Items;
                    cursor ??= previous.Cursor;
                }
                // The whole state (items, cursor, sort, view, filter and search box) is rewritten
                // on every save, so each chip or view change overwrites the file.
                File.WriteAllText(path, JsonSerializer.Serialize(
                    new FeedCache { Cursor = cursor, Items = items, Sort = _sort, View = _view, Filter = _filter,
                        SearchOpen = _searchOpen }, Json));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        }

        private void LoadCache()
        {
            var path = CachePath();
            if (path == null || !File.Exists(path)) return;
            try
            {
                // Restores items, cursor and view state. A non-empty saved filter reopens the
                // search box whatever SearchOpen says.
                if (JsonSerializer.Deserialize<FeedCache>(File.ReadAllText(path), Json) is { } cached)
                {
                    _items.Clear();
                    // Keep the newest KeepItems posts, never the demo seed.
                    _items.AddRange(cached.Items.Where(i => !DemoFeed.IsDemo(i.Id)).TakeLast(KeepItems));
                    // The cursor is restored together with the items, so the two describe the same
                    // feed.
                    _cursor = cached.Cursor;
                    // An unknown or missing saved order is normalized before the chip is moved to
                    // it.
                    _sort = DiscussionSort.Normalize(cached.Sort);
                    FillSortCombo();
                    if (!string.IsNullOrEmpty(cached.View))
                    {
                        _view = cached.View;
                        FillViewCombo();
                    }
                    if (!string.IsNullOrEmpty(cached.Filter))
                    {
                        // Setting the text raises FilterBox_TextChanged, which sets _filter and
                        // renders.
                        FilterBox.Text = cached.Filter;
                        _searchOpen = true;
                    }
                    else _searchOpen = cached.SearchOpen;
                    SearchChip.Select(_searchOpen ? "on" : "off");
                    UpdateSearchRow();
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        }

        /// <summary>A brush from a hex color; an empty or unreadable color falls back to the given
        /// default instead of throwing into the feed renderer.</summary>
        internal static Brush BrushOrFallback(string hex, string fallback)
        {
            // A blank color uses the fallback, and an unreadable one retries with it. The fallback
            // itself must parse, or FormatException leaves the catch.
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? fallback : hex)); }
            catch (FormatException) { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallback)); }
        }

        /// <summary>
        /// The shape of community_feed.json under the web JSON options. Items starts empty, so a
        /// file without an items property reads as an empty list.
        /// </summary>
        private sealed class FeedCache
        {
            public string? Cursor { get; set; }
            public string? Sort { get; set; }
            public string? View { get; set; }
            public string? Filter { get; set; }
            public bool SearchOpen { get; set; }
            public List<FeedItem> Items { get; set; } = new();
        }
    }
}
