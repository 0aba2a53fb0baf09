/*
 * Holds small state-carrying helpers for the dashboard view, each built by the view and then wired
 * to WPF events or passed as callbacks. The post contexts check the composed text against a
 * 500-character limit and send it through the community client, optionally with a recipe payload
 * or a card picture. On success they mark the row shared, pull the latest discussion and close the
 * dialog. A busy flag stops repeat submissions while a post is pending. The quote helpers wrap
 * provider fetches so failures go into a shared error list, and the widget menu helpers compute a
 * new layout string when an item is clicked.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using JalteTo.App.Commentary;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using JalteTo.Core.Community;
using JalteTo.Core.Display;
using JalteTo.Core.Market;
using JalteTo.Core.Settings;
using JalteTo.Core.Swing;

namespace JalteTo.App.Dashboard;

public partial class DashboardView : System.Windows.Controls.UserControl, ICommentarySource
{
    private sealed partial class SetupPostContext
    {
        internal async Task PostAsync()
        {
            // Guards against a second post while one is awaiting, for example a click followed by
            // Enter.
            if (busy) { return; }
            // A hit may be posted with no note; a help request needs non-empty text after
            // cleaning.
            if (!hit && TickerChatRules.Clean(box.Text).Length == 0)
            {
                status.Text = "Type what you'd like help with, so others know what to look at."; status.Foreground = danger; box.Focus(); return;
            }
            string note = TickerChatRules.Clean(Note());
            // Problem returns a user-facing message when the cleaned note breaks the chat rules or
            // exceeds 500 characters, and null when it passes.
            string? problem = TickerChatRules.Problem(note, 500);
            if (problem != null) { status.Text = problem; status.Foreground = danger; return; }
            // The setup payload goes with the post only when the checkbox is ticked and a
            // definition exists; otherwise null is sent.
            string? finding = (includeSetup.IsChecked == true && def != null) ? SetupRecipe.Payload(def) : null;

            busy = true; post.IsEnabled = false;
            post.Content = "Posting…"; status.Foreground = muted; status.Text = "";
            try
            {
                // A hit goes to the setup-hit endpoint; anything else is posted to the "help"
                // room.
                var r = hit
                    ? await community.PostSetupHitAsync(note, CancellationToken.None, null, finding)
                    : await community.PostRoomAsync("help", note, CancellationToken.None, null, finding);
                if (r.IsOk)
                {
                    // On success the row is keyed as shared, the discussion reloads, and setting
                    // DialogResult closes the modal dialog.
                    view.MarkShared(ShareMarks.SetupKey(row.RowId));
                    view.Discussion.PullLatest();
                    dialog.DialogResult = true;
                }
                else { status.Text = r.Message ?? "Couldn't post."; status.Foreground = danger; }
            }
            catch (InvalidOperationException) { status.Text = "Couldn't post. Try again."; status.Foreground = danger; }
            finally
            {
                busy = false;
                // After a successful post the dialog has closed, so the button is restored only
                // when the window is still showing after a failure.
                if (dialog.IsVisible) { post.Content = hit ? "Post to #Setups" : "Ask #Help"; post.IsEnabled = true; }
            }
        }
    }

    /// <summary>
    /// Holds one suggested phrase; its Append handler adds that phrase to the setup dialog's text
    /// box.
    /// </summary>
    private sealed class SetupStarterChip
    {
        public string starter;

        public SetupPostContext context;

        public SetupStarterChip()
        {
        }

        internal void Append(object a, RoutedEventArgs b)
        {
            // Trims the current text and adds a space plus the starter; TrimStart drops the
            // leading space when the box was empty, so "" with "Entry?" gives "Entry?" and "hi  "
            // gives "hi Entry?".
            context.box.Text = (context.box.Text.Trim() + " " + starter).TrimStart();
            context.box.Focus();
            // Moves the caret to the end so typing continues after the inserted phrase.
            context.box.CaretIndex = context.box.Text.Length;
        }
    }

    /// <summary>
    /// Carries everything the swing share dialog needs; the caller fills the fields before
    /// subscribing the handlers below.
    /// </summary>
    private sealed class SwingPostContext
    {
        public SwingRun run;
        public SwingCube cube;
        public SwingSeries series;
        public DateTimeOffset now;
        public ContentControl toolbarHost;
        public Brush ink;
        public Brush muted;
        public Brush line;
        public ScrollViewer preview;
        public DashboardView view;
        public Window larger;
        public Window dialogRef;
        public CheckBox attach;
        public bool askHelp;
        public TextBox box;
        public TextBlock factsText;
        public TextBlock count;
        public int points;
        public bool busy;
        public bool hit;
        public TextBlock status;
        public Brush danger;
        public CheckBox includeCube;
        public Button post;
        public CommunityClient community;
        /// <summary>
        /// Room that receives both picture and text-only posts; markRow decides whether a success
        /// marks the row shared, and postLabel is the button text restored after a failure.
        /// </summary>
        public string room;
        public bool markRow;
        public Window dialog;
        public string postLabel;

        public SwingPostContext()
        {
        }

        internal bool MatchesCube(SwingCube c)
        {
            // Case-insensitive comparison of a cube's id with the run's cube id.
            return string.Equals(c.Id, run.CubeId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The card is built 560 wide, the same width used when encoding the attached picture.
        /// </summary>
        internal FrameworkElement BuildCard()
            => SwingCard.Build(cube, run, series, SetupWidgetStyle.Current, ConvergenceViewPrefs.Current.ClearView, now, 560);

        internal void RefreshPreview()
        {
            // Rebuilds the toolbar toggle from the current clear-view preference, wiring it to
            // SetClearView and OpenLarger, then redraws the card.
            toolbarHost.Content = SwingCard.ColorToggle(ConvergenceViewPrefs.Current.ClearView,
                SetClearView,
                ink, muted, line,
                OpenLarger);
            preview.Content = BuildCard();
        }

        internal void SetClearView(bool clear)
        {
            // Stores the new clear flag and keeps the current FitPrice, then refreshes this
            // preview and the dashboard's convergence rows so both show the same style.
            ConvergenceViewPrefs.Set(clear, ConvergenceViewPrefs.Current.FitPrice);
            RefreshPreview();
            view.ConvergenceView.RefreshRows();
        }

        internal void OpenLarger()
        {
            // Closes any earlier enlarged window so only one stays open per context; the owner
            // falls back to the view's window when there is no dialog reference.
            larger?.Close();
            // Series and style are passed as lambdas so the enlarged window reads current values,
            // and RefreshPreview keeps the small card in step.
            larger = SwingCard.ShowLarger(dialogRef ?? Window.GetWindow(view), cube, run, () => series, () => SetupWidgetStyle.Current, RefreshPreview, null);
        }

        /// <summary>
        /// Uses the short facts when a picture is attached and the full facts otherwise.
        /// </summary>
        internal string Facts()
            => (attach.IsChecked == true
                    ? SwingPost.ShortFacts(cube, run, now)
                    : SwingPost.Facts(cube, run, now))
             is var a && askHelp && a.StartsWith("✅ Swing HIT — ", StringComparison.Ordinal)
                ? "🙋 Looking for guidance — " + a["✅ Swing HIT — ".Length..] + " (HIT)"
                : a;

        internal void RefreshCount()
        {
            string text = Facts();
            factsText.Text = text;
            // The note limit is whatever room NoteRoom leaves after the facts, floored at 1
            // because a WPF MaxLength of 0 means no limit.
            box.MaxLength = Math.Max(1, SwingPost.NoteRoom(text, run.Status, askHelp));
            // Truncates existing text when the limit shrinks, for example after ticking the attach
            // box. The assignment raises TextChanged again, and that second pass already fits.
            if (box.Text.Length > box.MaxLength) box.Text = box.Text[..box.MaxLength];
            int carried = SwingPost.Compose(text, run.Status, askHelp, box.Text).Length;
            // Shows the composed post length against 500, e.g. "+1 point · counts as a post · 312
            // / 500".
            count.Text = "+" + points + (points == 1 ? " point" : " points") + " · counts as a post · " + carried + " / " + 500;
        }

        /// <summary>
        /// Any text or option change recomputes the facts, the note limit and the counter.
        /// </summary>
        internal void Box_TextChanged(object a, TextChangedEventArgs b)
        {
            RefreshCount();
        }

        internal void Option_Checked(object a, RoutedEventArgs b)
        {
            RefreshCount();
        }

        internal void Option_Unchecked(object a, RoutedEventArgs b)
        {
            RefreshCount();
        }

        internal async Task PostAsync()
        {
            if (busy) { return; }
            if (!hit && TickerChatRules.Clean(box.Text).Length == 0)
            {
                status.Text = "Type what you'd like help with, so others know what to look at."; status.Foreground = danger; box.Focus(); return;
            }
            // Validates the full composed post (facts, status, mode and note) after cleaning, not
            // just the note.
            string text = TickerChatRules.Clean(SwingPost.Compose(Facts(), run.Status, askHelp, box.Text));
            string? problem = TickerChatRules.Problem(text, 500);
            if (problem != null) { status.Text = problem; status.Foreground = danger; return; }

            (byte[] jpeg, byte[] thumb)? pic = null;
            if (attach.IsChecked == true)
            {
                // Only the listed exception kinds are swallowed and leave pic null; any other
                // exception propagates.
                try { pic = ChartJpeg.EncodeDetached(BuildCard(), 560); }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or OverflowException or OutOfMemoryException) { }
                // There is no silent fallback to text only; the user must untick the option to
                // post without the picture.
                if (pic == null)
                {
                    status.Text = "Couldn't make the card picture. Untick “Attach the card picture” to post the text only.";
                    status.Foreground = danger;
                    return;
                }
            }

            string? finding = null;
            // The cube recipe is added only when a cube is present and its checkbox is ticked.
            if (cube != null && includeCube.IsChecked == true)
                finding = SwingRecipe.Payload(cube);

            busy = true; post.IsEnabled = false; post.Content = "Posting…";
            status.Foreground = muted; status.Text = "";
            try
            {
                FeedResponse result;
                // With a picture, the JPEG and its thumbnail go as base64 in a markup post tied to
                // the run's symbol; otherwise a plain room post is sent.
                if (pic is { } card)
                    result = await community.PostMarkupAsync(text, run.Symbol,
                        Convert.ToBase64String(card.jpeg), Convert.ToBase64String(card.thumb), CancellationToken.None, room, finding, null);
                else result = await community.PostRoomAsync(room, text, CancellationToken.None, finding, null);
                if (result.IsOk)
                {
                    if (markRow) view.MarkShared(ShareMarks.SwingKey(run.Key));
                    view.Discussion.PullLatest();
                    dialog.DialogResult = true;
                }
                else { status.Text = result.Message ?? "Couldn't post."; status.Foreground = danger; }
            }
            catch (InvalidOperationException)
            {
                status.Text = "Couldn't post. Try again."; status.Foreground = danger;
            }
            finally
            {
                busy = false;
                if (dialog.IsVisible) { post.Content = postLabel; post.IsEnabled = true; }
            }
        }

        /// <summary>
        /// The handler is async void so it can be used as an event handler; PostAsync reports its
        /// own handled failures in the status line.
        /// </summary>
        internal async void Post_Click(object a, RoutedEventArgs b)
        {
            await PostAsync();
        }

        internal async void Box_KeyDown(object a, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marks the key handled so the box does not process Enter itself after the post
                // starts.
                e.Handled = true;
                await PostAsync();
            }
        }

        internal void FocusBox(object a, RoutedEventArgs b)
        {
            box.Focus();
        }
    }

    /// <summary>
    /// Same append behaviour as the setup chip, targeting the swing dialog's box.
    /// </summary>
    private sealed class SwingStarterChip
    {
        public string starter;

        public SwingPostContext context;

        public SwingStarterChip()
        {
        }

        internal void Append(object a, RoutedEventArgs b)
        {
            context.box.Text = (context.box.Text.Trim() + " " + starter).TrimStart();
            context.box.Focus();
            context.box.CaretIndex = context.box.Text.Length;
        }
    }

    /// <summary>
    /// Shared inputs for one round of quote fetching: the symbols, the settings that hold the
    /// credentials, the cancellation token and the list that collects error messages.
    /// </summary>
    private sealed class QuoteFetchContext
    {
        public string uiFeed;

        public IReadOnlyList<string> symbols;

        public List<string> errors;

        public CancellationToken token;

        public IAppSettings settings;

        public HttpClient http;

        public QuoteFetchContext()
        {
        }

        /// <summary>
        /// Case-insensitive comparison against the feed currently chosen in the UI.
        /// </summary>
        internal bool IsUiFeed(string feed) { return string.Equals(uiFeed, feed, StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// A new client is created on each call over the shared HttpClient.
        /// </summary>
        internal Task<IReadOnlyDictionary<string, LiveQuote>> FetchAlpacaAsync() => new AlpacaQuoteClient(http).FetchAsync(settings.AlpacaApiKey, settings.AlpacaSecretKey, symbols, token);

        internal Task<IReadOnlyDictionary<string, LiveQuote>> FetchTiingoAsync() => new TiingoQuoteClient(http).FetchAsync(settings.TiingoToken, symbols, token);
    }

    private sealed class ProviderFetchContext
    {
        public IReadOnlyDictionary<string, LiveQuote> empty;
        public FmpMarketQuoteClient fmpClient;
        public QuoteFetchContext quotes;

        public ProviderFetchContext()
        {
        }

        /// <summary>
        /// Wraps a provider fetch so one failing provider yields an empty result and an error entry
        /// rather than an exception.
        /// </summary>
        internal async Task<IReadOnlyDictionary<string, LiveQuote>> TryFetchAsync(string name, Func<Task<IReadOnlyDictionary<string, LiveQuote>>> fetch)
        {
            try
            {
                var r = await fetch().ConfigureAwait(true);
                // An empty result when symbols were requested is logged, e.g. "Tiingo: returned no
                // prices for 3 symbols", but still returned.
                if (r.Count == 0 && quotes.symbols.Count > 0)
                    quotes.errors.Add($"{name}: returned no prices for {quotes.symbols.Count} symbols");
                return r;
            }
            catch (OperationCanceledException) when (quotes.token.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                quotes.errors.Add($"{name}: {ex.GetType().Name} {ex.Message}");
                return empty;
            }
        }

        internal Task<IReadOnlyDictionary<string, LiveQuote>> FetchFmpAsync() => fmpClient.FetchTickersAsync(quotes.settings.FmpApiKey, quotes.symbols, quotes.token);
    }

    private sealed class MissingQuoteFilter
    {
        /// <summary>
        /// Quotes received in the current fetch, keyed by instrument folder.
        /// </summary>
        public Dictionary<string, MarketQuote> live;
        public DashboardView view;

        public MissingQuoteFilter()
        {
        }

        internal bool IsNotLive(MarketInstrument i)
        {
            return !live.ContainsKey(i.Folder);
        }

        internal bool IsMissing(MarketInstrument i)
        {
            // An instrument counts as missing only when neither the new live quotes nor the view's
            // existing quotes hold its folder.
            return !live.ContainsKey(i.Folder) && !view._marketQuotes.ContainsKey(i.Folder);
        }
    }

    private sealed class InstrumentErrorMatch
    {
        public MarketInstrument inst;

        public InstrumentErrorMatch()
        {
        }

        internal bool Mentions(string e)
        {
            // Case-insensitive test for an opening bracket followed by the symbol anywhere in the
            // error text.
            return e.Contains("[" + inst.Symbol, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class SymbolErrorMatch
    {
        public string ySymbol;

        public SymbolErrorMatch()
        {
        }

        internal bool Mentions(string e)
        {
            return e.Contains("[" + ySymbol, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class SessionWrite
    {
        /// <summary>
        /// Fixes the root, day and snapshot so Write can run later with those exact values.
        /// </summary>
        public string root;
        public DateOnly day;
        public ConvergenceSession snapshot;

        public SessionWrite()
        {
        }

        internal void Write()
        {
            ConvergenceSession.Write(root, day, snapshot);
        }
    }

    private sealed class SetupShareCell
    {
        public SetupRow row;
        public DashboardView view;

        public SetupShareCell()
        {
        }

        internal FrameworkElement BuildShareButton()
        {
            // Only hit or help rows get a click action; other kinds are built with a null action.
            bool canShare = row.ShareKind is ShareButton.Kind.Hit or ShareButton.Kind.Help;
            if (!canShare)
            {
                return ShareButton.Build(row.ShareKind, row.ShareBrush, row.ShareTip, null);
            }
            return ShareButton.Build(row.ShareKind, row.ShareBrush, row.ShareTip, new Action(Share));
        }

        internal void Share()
        {
            view.ShowSetupPost(row);
        }
    }

    private sealed class WidgetMenuBuilder
    {
        /// <summary>
        /// id names the widget, side is its current column and at is its current index there.
        /// </summary>
        public DashboardView view;
        public ContextMenu menu;
        public string id;
        public string side;
        public int at;

        public WidgetMenuBuilder()
        {
        }

        internal void AddItem(string header, bool enabled, Func<string> next)
        {
            // Each item gets its own action holding the layout function, so the new layout is
            // computed at click time rather than when the menu is built.
            var action = new WidgetMenuAction { builder = this, next = next };
            var item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += action.OnClick;
            menu.Items.Add(item);
        }

        internal string MoveLeft()
        {
            // Moves to another column and hiding pass int.MaxValue as the index, while up and down
            // shift the index by one within the same side.
            return DashboardLayout.Move(view._layout, id, "left", int.MaxValue);
        }

        internal string MoveRight()
        {
            return DashboardLayout.Move(view._layout, id, "right", int.MaxValue);
        }

        internal string MoveUp()
        {
            return DashboardLayout.Move(view._layout, id, side, at - 1);
        }

        internal string MoveDown()
        {
            return DashboardLayout.Move(view._layout, id, side, at + 1);
        }

        internal string Hide()
        {
            return DashboardLayout.Move(view._layout, id, "hidden", int.MaxValue);
        }
    }

    private sealed class WidgetMenuAction
    {
        public Func<string> next;
        public WidgetMenuBuilder builder;

        public WidgetMenuAction()
        {
        }

        internal void OnClick(object a, RoutedEventArgs b)
        {
            // Applies the layout string that the chosen move function returns.
            builder.view.SetWidgetLayout(next());
        }
    }

    private sealed class ClearSetupsAction
    {
        public MenuItem clear;
        public WidgetMenuBuilder builder;

        public ClearSetupsAction()
        {
        }

        internal void OnClick(object a, RoutedEventArgs b)
        {
            // Forwards to the view's clear handler with this menu item as the sender and fresh
            // event arguments.
            builder.view.ClearSetups_Click(clear, new RoutedEventArgs());
        }
    }
}
