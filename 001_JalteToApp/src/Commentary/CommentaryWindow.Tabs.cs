/*
 * Builds the Creator Studio window: a header, a tab strip whose panes swap into one shared content
 * area, and a footer of start, test, demo, recap and preview buttons. Each tab registers its label
 * and its pane, wrapped in a scroll viewer, in a name-keyed table, and selecting a tab restyles
 * every label and shows the matching pane. Two static helpers read today's schedule in Eastern
 * time, for the go-live prompt and for callers that only need to know whether anything streams
 * today. The watch-list pane edits the tickers in the window's settings and re-renders the table
 * and overlay links after each change.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalteTo.App.Overlays;
using JalteTo.Core.Commentary;
using JalteTo.Core.Market;

namespace JalteTo.App.Commentary;

/// <summary>
/// Creator Studio: the one window for the talking-market overlay. Who is on, what they
/// watch, how often they talk, the report and the log in one place.
/// </summary>
public sealed partial class CommentaryWindow : Window
{
    private UIElement Build()
    {
        // The tabs appear in this order; the order also sets the left-to-right order of the strip.
        AddTab("Watch list", WatchTab());
        AddTab("Lines", LinesTab());
        AddTab("Voices", VoicesTab());
        AddTab("Announcements", AnnouncementsTab());
        AddTab("Schedule", ScheduleTab());
        AddTab("Overlay & OBS", OverlayTab());
        AddTab("Layout", LayoutTab());
        AddTab("Report", ReportTab());
        AddTab("Log", LogTab());
        // This must run after the tabs are added, because selection only restyles and shows
        // entries that already exist in the tab table.
        SelectTab("Watch list");

        var header = new TextBlock
        {
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Foreground = Ink,
            Margin = new Thickness(16, 10, 16, 8),
        };
        header.Inlines.Add(new Run("Creator Studio"));
        header.Inlines.Add(new Run("   Developer · two voices and an OBS overlay for the tickers you watch")
        {
            FontSize = 12,
            FontWeight = FontWeights.Normal,
            Foreground = Muted,
        });
        DockPanel.SetDock(header, Dock.Top);

        _startButton.SetResourceReference(StyleProperty, "PrimaryButton");
        // The plain start button passes true and false; the no-recording button passes false for
        // the first flag; only the stream button passes true for both.
        _startButton.Click += async (_, _) => await StartStopAsync(true, false);
        _startNoRecButton.Click += async (_, _) => await StartStopAsync(false, false);
        _startStreamButton.Click += async (_, _) =>
        {
            List<string> sessions = TodaySessions(_s);
            // Streaming starts only if the go-live dialog returns "stream"; any other answer, such
            // as closing it, leaves everything as it was.
            if (GoLiveWindow.AskToday(this, sessions, _s.Prices.ToString(), true, true) != "stream")
                return;
            await StartStopAsync(true, true);
        };
        _testButton.Click += async (_, _) => await _hub.TestAsync();
        _testButton.ToolTip = "A 20-second build-up, PIN, halfway and HIT on your first ticker (commentary must be running)";
        _demoButton.ToolTip = "Runs a test session (about 6 min): opening music, the hosts' introductions and the disclaimer, five minutes of real live commentary on made-up prices for your watch-list tickers (same pacing, voices, overlay, OBS recording and files, folder ending in _test), then the wrap-up, sign-off and closing music";
        _demoButton.Click += async (_, _) => await DemoAsync(true);
        _previewButton.Click += (_, _) => OpenUrl(UrlFor("all", null));

        var bar = new DockPanel { LastChildFill = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(_startButton);
        buttons.Children.Add(_startNoRecButton);
        buttons.Children.Add(_startStreamButton);
        buttons.Children.Add(_demoButton);
        // The demo checkbox starts from the saved line writer, but ticking it only changes this
        // field, so the saved settings stay the same.
        _demoWithOllama = _s.Writer == LineWriter.Ollama;
        _demoOllamaBox = Check("with Ollama", _demoWithOllama, v => _demoWithOllama = v);
        _demoOllamaBox.Margin = new Thickness(8, 0, 4, 0);
        _demoOllamaBox.ToolTip = "Run the test with lines prepared ahead and banter written by your local Ollama model (Lines tab), including emotion cues if they're on. Your saved settings don't change.";
        buttons.Children.Add(_demoOllamaBox);
        buttons.Children.Add(_testButton);
        buttons.Children.Add(_recapButton);
        // The recap runs at once, and the text it returns replaces the status line.
        _recapButton.Click += (_, _) => _status.Text = _hub.RecapNow(30, null);
        buttons.Children.Add(_previewButton);
        DockPanel.SetDock(buttons, Dock.Left);
        bar.Children.Add(buttons);
        _status.Foreground = Muted;
        _status.Margin = new Thickness(14, 0, 0, 0);
        bar.Children.Add(_status);

        var footer = new Border
        {
            Child = bar,
            Background = Frozen("#0E161B"),
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(14, 8, 14, 8),
        };
        DockPanel.SetDock(footer, Dock.Bottom);

        var tabStrip = new Border
        {
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = _tabBar,
            Margin = new Thickness(16, 0, 16, 0),
        };
        DockPanel.SetDock(tabStrip, Dock.Top);

        var body = new Border
        {
            Child = _pane,
            Background = PanelBrush,
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(1, 0, 1, 1),
            CornerRadius = new CornerRadius(0, 0, 8, 8),
            Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(16, 0, 16, 12),
        };

        ApplyPlanTabs(header, footer);
        // The DockPanel docks its children in this order: the header at the top, the footer at the
        // bottom, then the tab strip below the header, and the last child, the body, fills the
        // rest.
        return new DockPanel { Children = { header, footer, tabStrip, body } };
    }

    internal static List<string> TodaySessions(CommentarySettings s)
    {
        // With the schedule off, the result is an empty list rather than null.
        if (!s.Schedule.On)
            return new List<string>();
        DateTimeOffset now = SessionSlicePlan.EasternNow();
        // The date is taken from the Eastern wall-clock time, so a session late in the local
        // evening still counts toward the Eastern day. A session at 9:30 shows as "9:30 Title ·
        // output", a 12-hour time with no AM/PM.
        return SchedulePlan.For(s.Schedule, DateOnly.FromDateTime(now.DateTime), now.Offset)
            .Select(p => p.Start.ToString("h:mm", Inv) + " " + p.Session.Title + " · " + p.Session.OutputText)
            .ToList();
    }

    internal static bool StreamsToday(CommentarySettings s)
    {
        if (!s.Schedule.On)
            return false;
        DateTimeOffset now = SessionSlicePlan.EasternNow();
        // True as soon as any planned session for today has streaming turned on; false when the
        // schedule is off or nothing streams.
        return SchedulePlan.For(s.Schedule, DateOnly.FromDateTime(now.DateTime), now.Offset)
            .Any(p => p.Session.Stream);
    }

    private void AddTab(string name, UIElement pane)
    {
        var label = new TextBlock { Text = name, FontSize = 12.5, Foreground = Muted };
        // The border is transparent until selected, so selecting a tab changes only its colours
        // and not its size. The -1 bottom margin lets the selected tab overlap the strip's bottom
        // line, so it joins the panel below.
        var tab = new Border
        {
            Child = label,
            Padding = new Thickness(16, 7, 16, 7),
            CornerRadius = new CornerRadius(6, 6, 0, 0),
            Margin = new Thickness(0, 0, 2, -1),
            BorderThickness = new Thickness(1, 1, 1, 0),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        tab.MouseLeftButtonUp += (_, _) => SelectTab(name);
        _tabBar.Children.Add(tab);
        // Entries are keyed by name, so adding a name twice replaces the stored entry while both
        // labels stay in the strip.
        _tabs[name] = (tab, label, new ScrollViewer
        {
            Content = pane,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        });
    }

    private void SelectTab(string name)
    {
        // Every tab is restyled on each call. A name that is not in the table deselects them all
        // and leaves the current pane showing.
        foreach (var (key, entry) in _tabs)
        {
            bool on = key == name;
            entry.Tab.Background = on ? PanelBrush : Brushes.Transparent;
            entry.Tab.BorderBrush = on ? LineBrush : Brushes.Transparent;
            entry.Label.Foreground = on ? Ink : Muted;
            if (on)
                _pane.Content = entry.Content;
        }
    }

    private UIElement WatchTab()
    {
        var root = new StackPanel();
        root.Children.Add(Help(new[]
        {
            "Click + Add ticker and pick a ticker (up to 12). Rows 1–8 are priority: full play-by-play and the 8 cards on the Commentary layout (overlay slots 1–5 show rows 1–5). Rows 9–12 are fillers: only their results and big moves, in quiet moments, shown in the Spotlight. Use ▲ ▼ to move tickers; slot n always shows row n.",
            "Tick what to talk about. Card = price events (VWAP, day high / low, fast moves). Chips = any card chip you pick, said when it turns on. Setups and Convergence = your setups and cubes on that ticker.",
            "Gap = the least time between lines about that ticker. HIT and MISS always go out right away.",
            "Press Start commentary below. To see and hear it right away (any time, market open or not), use the test session at the bottom.",
        }));

        Button add = SmallButton("+ Add ticker");
        add.Click += (_, _) =>
        {
            // The add button does nothing once 12 tickers are listed, which matches the limit
            // given in the help text.
            if (_s.Tickers.Count >= 12)
                return;
            // This picks the first board ticker that is not already watched. If there is none, it
            // uses an empty ticker for the user to fill in.
            string ticker = _board.FirstOrDefault(t => _s.For(t) is null) ?? "";
            var row = new CommentaryTicker { Ticker = ticker, Name = CommentaryNames.Guess(ticker) };
            _s.Tickers.Add(row);
            // The row is added and rendered first, then its name is looked up without waiting, so
            // the table shows the guessed name until the lookup finishes.
            RenderWatch();
            RenderUrls();
            LookUpNameAsync(row, ticker);
        };
        _watchCount.Foreground = Muted;
        StackPanel addRow = Line(new UIElement[] { add, _watchCount });
        addRow.Margin = new Thickness(0, 0, 0, 10);
        root.Children.Add(addRow);
        root.Children.Add(_watchTable);
        root.Children.Add(new Border { Height = 14 });

        root.Children.Add(Group("PACING", new UIElement[]
        {
            Form(new (string, UIElement)[]
            {
                ("Quiet recap every", Pick(new[]
                {
                    ("Off", 0), ("5 min", 5), ("10 min", 10), ("15 min", 15), ("20 min", 20), ("30 min", 30),
                }, _s.RecapMinutes, v => _s.RecapMinutes = v, 110)),
                ("Max lines per hour", Pick(Ints(new[] { 20, 30, 40, 60, 90, 120 }), _s.MaxLinesPerHour, v => _s.MaxLinesPerHour = v, 110)),
            }),
            Text("How often they talk, catch-ups and \"around the board\" are on the Lines tab. HIT and MISS on watched tickers are always said.", Muted, 11.5, false),
        }));

        // The table is filled once here, after all the controls exist, so the tab opens with the
        // current tickers.
        RenderWatch();
        return root;
    }
}
