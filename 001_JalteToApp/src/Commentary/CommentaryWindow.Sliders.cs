/*
 * Builds the sliders section of the commentary window: buttons that play each slider kind right
 * away, a form that ties slider settings to the settings object _s, and three panels that feed the
 * CEO posts slider. Hand-entered posts are appended to a CeoPostBook stored under _dataRoot,
 * news-found posts come from a scan run by _hub, and X posts come from _hub checks that use an
 * encrypted bearer token. The scan, test and check buttons save settings before calling _hub, so
 * the hub works from the current values. After any action that can add posts, RenderCeoPosts
 * refreshes the shared list at the bottom of the group. Status text goes to _sliderNote,
 * _ceoNewsStatus and _xStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalteTo.Core.Commentary;
using JalteTo.Core.Security;

namespace JalteTo.App.Commentary;

public sealed partial class CommentaryWindow : Window
{
    /// <summary>
    /// Returns the whole sliders group. Each Pick and Check in the form gets its current value from
    /// _s and a lambda that writes the user's choice back into _s.
    /// </summary>
    private Border SlidersGroup()
    {
        _sliderNote.Foreground = Soft;
        // The snapshot picker's first entry carries an empty tag, meaning all main stocks. The
        // other entries use each priority ticker as both label and tag. Its change handler does
        // nothing, because the play button reads the selection when clicked.
        var snapTicker = Pick(new[] { ("All main stocks", "") }.Concat(_s.Priority.Select(t => (t.Ticker, t.Ticker))), "", _ => { }, 150);
        var playRow = new WrapPanel();
        // Adds one play button per kind in SliderKinds.All, each titled through SliderKinds.Title
        // and each capturing its own kind in k.
        foreach (var kind in SliderKinds.All)
        {
            var k = kind;
            var play = SmallButton(SliderKinds.Title(k));
            play.Margin = new Thickness(0, 0, 6, 6);
            play.Click += async (_, _) =>
            {
                // Only the snapshot kind sends a ticker, taken from the picker's selected tag. The
                // empty tag of "All main stocks" becomes null on the next line, as does a missing
                // selection.
                string? ticker = k == SliderKind.Snapshot ? (snapTicker.SelectedItem as ComboBoxItem)?.Tag as string : null;
                // If PlaySliderAsync returns text, that text is shown as is. A null result shows
                // the default "Playing" message.
                _sliderNote.Text = await _hub.PlaySliderAsync(k, string.IsNullOrEmpty(ticker) ? null : ticker) ?? $"Playing: {SliderKinds.Title(k)}. The voices wait until it ends.";
            };
            playRow.Children.Add(play);
        }
        var openMusic = SmallButton("Open music folder");
        openMusic.Click += (_, _) =>
        {
            try
            {
                // Creating the folder first means Explorer gets a path that exists, even on first
                // use. The quotes around the path keep folders with spaces in one argument.
                System.IO.Directory.CreateDirectory(_hub.MusicFolder);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{_hub.MusicFolder}\"") { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or System.IO.IOException or UnauthorizedAccessException)
            { _sliderNote.Text = $"Couldn't open {_hub.MusicFolder}: {ex.Message}"; }
        };
        // Fills the CEO post list (_ceoList), which is added as the last element of the group
        // below.
        RenderCeoPosts();
        return Group("SLIDERS (SLIDES OVER THEIR OWN MUSIC)",
            Help("Add one Browser source with the Slider address below. Size it like the area it covers (e.g. 1000 × 600). For the Commentary layout use the Overlay B · Centre stage address instead (Overlay & OBS tab): one source over the dashboard's middle column that plays the slides, the chart pop-ups and the news flashes, so you don't need separate Slider and Chart sources. Creator Studio → Layout → Fit to centre stage sizes and places it for your canvas (1600 × 900, 1920 × 1080 …). Taller than wide, the slides stack to fit. It stays transparent until a slider plays, then slides in, plays its slides over a music track and slides out. Max and Riley wait while it plays.",
                "Music: choose a track per slider under MUSIC below, or let file names decide: put royalty-free tracks (mp3, wav, m4a) in the music folder. A slider plays a track named for it (news_…, futures_…, premarket_…, losers_…, hot_…, snapshot_…, scoreboard_…, terms_…, ceo_…), else any_…, else any other track. The track's length is shared over the slides. No music for a slider: it runs 30 s in total (or your choice below), and you can let the commentary carry on over it.",
                "The slider page plays the music itself, so it gets its own fader in OBS (Audio Mixer). Prices follow \"Prices on stream\": hidden shows % only."),
            Text("Play now (commentary or the test must be running):", Muted), playRow,
            Line(Text("Ticker snapshot:", Muted), snapTicker, openMusic),
            _sliderNote,
            Form(("Placement", Pick<SliderPlacement>(new[] { ("Overlay B · Centre stage (the middle column, over the cards)", SliderPlacement.CentreStage), (SliderPlacements.Title(SliderPlacement.OwnPage), SliderPlacement.OwnPage) }, _s.SliderPlacement, v => _s.SliderPlacement = v, 330)),
                ("Without music", Line(
                    Pick(new[] { ("20 s in total", 20), ("30 s in total", 30), ("45 s in total", 45), ("60 s in total", 60) }, _s.SliderNoMusicSeconds, v => _s.SliderNoMusicSeconds = v, 140),
                    Check("Max and Riley keep talking over it (off: they wait, like with music)", _s.SliderNoMusicCommentary, v => _s.SliderNoMusicCommentary = v))),
                ("Music volume", Pick(new[] { ("Quiet (40%)", 0.4), ("Normal (60%)", 0.6), ("Loud (85%)", 0.85) }, _s.SliderMusicVolume, v => _s.SliderMusicVolume = v, 150)),
                ("Intro", Check("Max introduces each slider with one line", _s.SliderIntro, v => _s.SliderIntro = v)),
                ("Losers / hot stocks", Check("Also the whole market (FMP with your key, else Yahoo), with your board's tickers marked ★; plus a slide for your board", _s.SliderMarketWide, v => _s.SliderMarketWide = v)),
                ("Schedule", Line(
                    Check("Pre-market session: futures 5 min in, movers 12 min in", _s.SliderAutoPremarket, v => _s.SliderAutoPremarket = v),
                    Check("Wrap-up: scoreboard", _s.SliderAutoScoreboard, v => _s.SliderAutoScoreboard = v))),
                ("News on screen", Line(
                    Pick(new[] { ("Big stories get a story slider", NewsSliderMode.BigStory), ("Every headline gets a story slider", NewsSliderMode.StorySlider), ("Off", NewsSliderMode.Off) }, _s.NewsSlider, v => _s.NewsSlider = v, 250),
                    Check("Flash band for the other headlines", _s.NewsFlash, v => _s.NewsFlash = v))),
                ("News balance", Line(
                    Check("When it's quiet, a smaller headline gets the full story slider instead of the band, at most one every", _s.NewsBalance, v => _s.NewsBalance = v),
                    Pick(new[] { ("3 min", 3), ("5 min", 5), ("8 min", 8), ("10 min", 10) }, _s.NewsBalanceMinutes, v => _s.NewsBalanceMinutes = v, 80))),
                ("Rotation", Pick(new[] { ("Off", 0), ("Every 20 min in quiet stretches", 20), ("Every 30 min in quiet stretches", 30), ("Every 45 min in quiet stretches", 45) }, _s.SliderRotationMinutes, v => _s.SliderRotationMinutes = v, 260))),
            Text("Story slider: earnings, guidance, FDA, deals, offerings and analyst calls on your main stocks (rows 1–5), after Max reads the headline; at most one every 10 min, not while results wait, not in the first 15 min after the open. Other headlines: a 10-second band at the bottom (one every 2 min). News balance: in quiet air the next waiting headline plays as the story slider instead (spacing as chosen). Rotation plays, in turn: setups today, the latest headlines (only when there's a new one), cycle charts, company profiles, convergence today, terms, scoreboard, snapshots; never at the open or during a session's opening or sign-off. Nothing plays when the Slider source isn't connected. Company profiles use your FMP key (cached 5 days).", Muted, 11.5),
            Text("Pre-market movers come from your board (the market-wide lists don't cover pre-market). Use royalty-free music so YouTube doesn't flag your videos.", Muted, 11.5),
            CeoPostForm(), CeoNewsForm(), XAutoForm(),
            Text("CEO POSTS ON THE SLIDER (newest first; the slider shows the last 3 days)", Muted, 11, true), _ceoList);
    }

    /// <summary>
    /// Builds the panel for typing in a CEO post by hand. Add validates the input, stamps the time
    /// and the current price, appends the post to the stored book and saves it.
    /// </summary>
    private UIElement CeoPostForm()
    {
        var author = Field(160);
        var role = Field(160);
        var ticker = Field(70);
        var platform = Pick(new[] { ("X", "X"), ("Truth Social", "Truth Social"), ("LinkedIn", "LinkedIn"), ("Threads", "Threads"), ("Other", "Other") }, "X", _ => { }, 120);
        var text = Field(560);
        text.AcceptsReturn = true;
        text.TextWrapping = TextWrapping.Wrap;
        text.MinHeight = 54;
        // Caps the post text at 280 characters.
        text.MaxLength = 280;
        var link = Field(400);
        // The time box is prefilled with the current time in an invariant "h:mm tt" form, e.g.
        // "8:05 AM".
        var when = Field(90, DateTime.Now.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture));
        when.ToolTip = "When it was posted (today, your time), e.g. 8:05 AM";
        var add = SmallButton("Add post");
        add.Click += (_, _) =>
        {
            // Author and text are required once trimmed. Role, ticker, link and time may be left
            // empty.
            if (author.Text.Trim().Length == 0 || text.Text.Trim().Length == 0)
            { _sliderNote.Text = "A post needs at least the author and the text."; return; }
            // Only the time of day from the parsed text is kept and placed on today's date. For
            // example, "8:05 AM" becomes today at 08:05 local time. Unparseable text falls back to
            // the current moment.
            var clock = DateTime.TryParse(when.Text, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out var given)
                ? new DateTimeOffset(DateTime.Today + given.TimeOfDay) : DateTimeOffset.Now;
            // The book is reloaded from disk on every add, so the new post is appended to whatever
            // is currently saved.
            var book = CeoPostBook.Load(_dataRoot);
            var one = ticker.Text.Trim().ToUpperInvariant();
            // The ticker is stored upper-case. PriceAt is taken from the hub only when a ticker
            // was given, and stays null otherwise. The platform falls back to "X" if nothing is
            // selected.
            book.Posts.Add(new CeoPost { Author = author.Text.Trim(), Role = role.Text.Trim(), Ticker = one,
                Platform = (platform.SelectedItem as ComboBoxItem)?.Tag as string ?? "X",
                Text = text.Text.Trim(), Url = link.Text.Trim(), At = clock, PriceAt = one.Length > 0 ? _hub.PriceNow(one) : null });
            try
            {
                // On a successful save the text and link boxes are cleared, while author, role,
                // ticker and time stay for the next post. On failure every field keeps its
                // contents.
                book.Save(_dataRoot);
                _sliderNote.Text = "Post added. It shows on the CEO posts slider for 3 days.";
                text.Text = link.Text = "";
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            { _sliderNote.Text = "Couldn't save the post: " + ex.Message; }
            // Runs whether the save succeeded or not.
            RenderCeoPosts();
        };
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        panel.Children.Add(Text("CEO POSTS · ADDED BY HAND", Muted, 11, true));
        panel.Children.Add(Form(
            ("Author · role", Line(author, role)),
            ("Ticker · platform", Line(ticker, platform, when)),
            ("Post text", (UIElement)text),
            ("Link", Line(link, add))));
        panel.Children.Add(Text("Keep it short and attributed (the slide shows the name, platform and time, plus the stock's move since you added it).", Muted, 11.5));
        return panel;
    }

    /// <summary>Settings for CEO posts found in the news, with the CEOs it covers.</summary>
    private UIElement CeoNewsForm()
    {
        // Shows the hub's last CEO-news status, or nothing if there is none yet.
        _ceoNewsStatus.Foreground = Soft;
        _ceoNewsStatus.Text = _hub.CeoNewsStatus ?? "";
        var people = Field(420, _s.CeoNewsPeople);
        people.AcceptsReturn = true;
        people.TextWrapping = TextWrapping.Wrap;
        people.MinHeight = 44;
        people.ToolTip = "One per line: Full Name, TICKER, role. For example:\nJane Doe, ACME, CEO of Acme";
        // Leaving the box sends the people list through Parse and then Format. The normalised text
        // is stored in _s and written back into the box, so the box always shows the stored form.
        people.LostFocus += (_, _) => { _s.CeoNewsPeople = CeoPerson.Format(CeoPerson.Parse(people.Text)); people.Text = _s.CeoNewsPeople; };

        var scan = SmallButton("Scan news now");
        scan.ToolTip = "Looks through the last 3 days of news for your watch list and board (free)";
        scan.Click += async (_, _) =>
        {
            // The button is disabled for the whole scan and re-enabled in finally, so a failing
            // scan can't leave it dead. Any exception is shown in the status line.
            scan.IsEnabled = false;
            try
            {
                // Normalises and saves the people list before scanning, so the scan sees the
                // current edits. The "Scanning" text is then replaced by the string the hub
                // returns.
                _s.CeoNewsPeople = CeoPerson.Format(CeoPerson.Parse(people.Text));
                SaveSettings();
                _ceoNewsStatus.Text = "Scanning the news…";
                _ceoNewsStatus.Text = await _hub.ScanCeoNewsNowAsync(_s);
                RenderCeoPosts();
            }
            catch (Exception ex) { _ceoNewsStatus.Text = "CEO news: " + ex.Message; }
            finally { scan.IsEnabled = true; }
        };

        // The set of the user's tickers merges watch-list tickers (trimmed) with the hub's board
        // tickers, compared without regard to case.
        var mine = new HashSet<string>(_s.Tickers.Select(t => t.Ticker.Trim()).Concat(_hub.BoardTickers()), StringComparer.OrdinalIgnoreCase);
        // Built-in known CEOs and user-added people are kept only if their ticker is in that set.
        // Duplicates are removed by their "Name (TICKER)" text.
        var covered = CeoNews.Known.Concat(CeoPerson.Parse(_s.CeoNewsPeople)).Where(p => mine.Contains(p.Ticker))
            .Select(p => $"{p.Name} ({p.Ticker})").Distinct().ToList();
        // At most 14 names are listed. For example, 20 matches show the first 14 followed by " …".
        var watching = Text(covered.Count > 0 ? string.Join(", ", covered.Take(14)) + (covered.Count > 14 ? " …" : "")
            : "None of your tickers has a CEO on the built-in list yet: add them below.", Soft, 12);
        watching.TextWrapping = TextWrapping.Wrap;
        watching.MaxWidth = 560;

        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(Text("CEO POSTS FROM THE NEWS · FREE, AUTOMATIC", Muted, 11, true));
        panel.Children.Add(Form(
            ("From the news", Line(Check("Scan your news feed (Alpaca / Benzinga) for headlines about a CEO's post, like \"Musk says on X …\", and add them to the CEO posts slider",
                _s.CeoNewsAuto, v => _s.CeoNewsAuto = v), scan)),
            ("Watching", watching),
            ("More CEOs", people)));
        panel.Children.Add(Text("Runs on every news check while commentary runs, in the pre-market filler job, and with the button. Only posts the news wrote about show up (usually the ones that moved a stock), not every post. The slide credits the outlet (\"Reported by Benzinga\") and shows the headline; a quote is only shown in quote marks when the headline itself quotes the post. Needs your Alpaca keys (the same news as the News slider). People change jobs: review the list.", Muted, 11.5));
        panel.Children.Add(_ceoNewsStatus);
        return panel;
    }

    /// <summary>What X posts Max sweeps up for the slider: accounts, token in, API spend capped.</summary>
    private UIElement XAutoForm()
    {
        // The box is filled with the decrypted stored token. Leaving it encrypts the trimmed value
        // into _s and saves settings straight away.
        var token = new PasswordBox { Width = 320, Height = 30, Padding = new Thickness(6, 4, 6, 4), Password = SecretProtector.Unprotect(_s.XBearerEncrypted) };
        token.LostFocus += (_, _) => { _s.XBearerEncrypted = SecretProtector.Protect(token.Password.Trim()); SaveSettings(); };
        var accounts = Field(420, _s.XAccounts);
        accounts.AcceptsReturn = true;
        accounts.TextWrapping = TextWrapping.Wrap;
        accounts.MinHeight = 66;
        accounts.ToolTip = "One per line: handle, TICKER, role. For example:\nelonmusk, TSLA, CEO of Tesla\ntim_cook, AAPL, CEO of Apple";
        // The accounts text is stored exactly as typed, with no parsing, and saved on focus loss.
        accounts.LostFocus += (_, _) => { _s.XAccounts = accounts.Text; SaveSettings(); };
        _xStatus.Foreground = Soft;
        _xStatus.Text = _hub.XStatus ?? "";
        // The badge next to the token shows the result of the last token test.
        var badge = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };

        var test = SmallButton("Test token");
        test.ToolTip = "Asks X for the first account in your list (one user read, about a cent on pay-per-use) and shows whether the token works";
        test.Click += async (_, _) =>
        {
            // Saves the trimmed token and switches XAuto on before the test, so the hub call reads
            // the current token from _s.
            _s.XBearerEncrypted = SecretProtector.Protect(token.Password.Trim());
            _s.XAuto = true;
            SaveSettings();
            // The test target is the first non-empty handle in the accounts list: the text before
            // the first comma on a line, trimmed and without a leading @. For example,
            // "@somehandle, ABC, CEO" gives "somehandle". If no handle is found, it uses the first
            // non-empty board ticker, and failing that, an empty string.
            string first = _s.XAccounts.Split('\n')
                .Select(l => l.Split(',')[0].Trim().TrimStart('@')).FirstOrDefault(h => h.Length > 0)
                ?? _hub.BoardTickers().Select(t => t.Trim()).FirstOrDefault(t => t.Length > 0) ?? "";
            badge.Text = $"Asking X about ${first}…";
            badge.Foreground = Muted;
            (bool ok, string text) = await _hub.TestXAsync(_s, first);
            badge.Text = text;
            badge.Foreground = ok ? Soft : System.Windows.Media.Brushes.IndianRed;
        };
        var check = SmallButton("Check now");
        check.Click += async (_, _) =>
        {
            // Like the test button, this saves the token and enables XAuto first. The hub's
            // returned status then replaces "Asking X…", and the post list is refreshed.
            _s.XBearerEncrypted = SecretProtector.Protect(token.Password.Trim());
            _s.XAuto = true;
            SaveSettings();
            _xStatus.Text = "Asking X…";
            _xStatus.Text = await _hub.CheckXAsync(_s, false);
            RenderCeoPosts();
        };

        var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(Text("X POSTS · OFFICIAL X API (YOUR OWN ACCESS, PAID)", Muted, 11, true));
        panel.Children.Add(Form(
            ("Pull in X posts", Check("Check the accounts below while commentary runs; new original posts (no replies or reposts) join the CEO posts slider", _s.XAuto, v => _s.XAuto = v)),
            ("Bearer token", Line(token, test, check, badge)),
            ("Accounts", accounts),
            ("Fill in", FillAccountsRow(accounts)),
            ("Check every", Line(Pick(new[] { ("5 min", 5), ("15 min", 15), ("30 min", 30), ("60 min", 60) }, _s.XPollMinutes, v => _s.XPollMinutes = v, 110),
                Text("at most", Muted), Pick(new[] { ("20 posts a day", 20), ("60 posts a day", 60), ("150 posts a day", 150), ("400 posts a day", 400) }, _s.XDailyCap, v => _s.XDailyCap = v, 150))),
            ("Mention", Check("Max mentions a fresh post (under 2 hours old) in the next quiet moment", _s.XAnnounce, v => _s.XAnnounce = v))));
        panel.Children.Add(Text("Needs your own developer account at developer.x.com: X's free tier can't read posts, so reading is paid (pay-per-use bills each post returned, e.g. half a cent; check X's current prices). JalteTo only asks for new posts since the last check and stops at the daily cap. The token is stored encrypted for your Windows account. On stream the slide shows the author, @handle, time and the post's text, as X asks.", Muted, 11.5));
        panel.Children.Add(_xStatus);
        return panel;
    }

    /// <summary>
    /// Builds the rows that fill the accounts box. The first two buttons run a paid lookup through
    /// XCeoAccounts. The second two use an AccountSuggestions helper bound to the same box and
    /// note.
    /// </summary>
    private UIElement FillAccountsRow(TextBox accounts)
    {
        var note = Text("", Muted, 11.5);
        note.TextWrapping = TextWrapping.Wrap;
        note.MaxWidth = 520;
        // A null list makes the "entire board" button, which reads the hub's board tickers at
        // click time. A non-null list makes the watch-list button.
        Button ButtonFor(IEnumerable<CommentaryTicker> list)
        {
            var b = SmallButton(list == null ? "Fill from entire board" : "Fill from watch list");
            b.Click += async (_, _) =>
            {
                // Saves whatever is typed so far before the lookup, which starts from
                // accounts.Text.
                _s.XAccounts = accounts.Text;
                SaveSettings();
                // Tickers are joined with single spaces. Empty watch-list entries are dropped,
                // while board tickers are used as the hub returns them.
                string tickers = list != null
                    ? string.Join(' ', list.Select(t => t.Ticker.Trim()).Where(t => t.Length > 0))
                    : string.Join(' ', _hub.BoardTickers());
                if (tickers.Length == 0)
                { note.Text = list != null ? "Your main watch list is empty." : "Paste a board-ticker list in Creator Studio first."; return; }
                string token = SecretProtector.Unprotect(_s.XBearerEncrypted);
                // Turns the space-separated list into a display form, e.g. "AAPL MSFT" becomes
                // "$AAPL, $MSFT".
                note.Text = $"Asking X who each ticker's CEO is and whether they're posting (${tickers.Replace(" ", ", $")}), about a cent each…";
                // Only the second part of the result is used. When it is non-blank, it replaces
                // both the box text and the stored accounts. Either way the note then shows
                // XCeoAccounts.LastResult, or nothing.
                var (_, added) = await XCeoAccounts.AddAsync(accounts.Text, tickers, token);
                if (!string.IsNullOrWhiteSpace(added))
                { accounts.Text = added; _s.XAccounts = added; SaveSettings(); }
                note.Text = XCeoAccounts.LastResult ?? "";
            };
            return b;
        }
        var panel = new StackPanel();
        // Passes _s.Tickers to make the watch-list button and null to make the board button.
        panel.Children.Add(Line(ButtonFor(_s.Tickers), ButtonFor(null)));
        // The free suggestions: the accounts the app already knows for the tickers, with no lookup.
        var suggest = new AccountSuggestions(this) { accounts = accounts, note = note };
        // Both suggestion buttons share one AccountSuggestions instance, which holds the accounts
        // box and the note shown under these rows.
        var fromWatch = SmallButton("Known accounts: watch list");
        fromWatch.Click += suggest.FromWatchList;
        var fromBoard = SmallButton("Known accounts: board");
        fromBoard.Click += suggest.FromBoard;
        panel.Children.Add(Line(fromWatch, fromBoard));
        panel.Children.Add(note);
        return panel;
    }
}
