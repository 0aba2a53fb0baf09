/*
 * Replays a chosen setup and its single-change variants over the saved days of the board's
 * tickers, then ranks the variants and reports on them. Open stores the inputs and resolves the
 * data folder from the app settings. The Run button either starts RunAsync or cancels the token of
 * the run in progress. RunAsync splits the days into training and check sets, builds tapes, scores
 * every version, then labels and ranks the results. It renders the top rows and writes an HTML
 * report under the data folder. _cts doubles as the running flag, and RunningChanged fires both
 * when a run starts and when it ends.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using JalteTo.App.Dashboard;
using JalteTo.App.Services;
using JalteTo.App.Simulation;
using JalteTo.Core.Market;
using JalteTo.Core.Simulation;

namespace JalteTo.App.Overlays;

/// <summary>
/// Setup Lab: replays one setup on the saved 1-minute days of the board's tickers, tries single
/// changes to it (target, fail level, window, start and stop, market and cycle filters,
/// conditions), scores them on training days and confirms them on check days it never saw
/// (the newest third). A SUGGESTED version can be applied as a switched-off copy. The run keeps
/// going while the view is hidden; RunningChanged tells the host.
/// </summary>
public sealed class SetupLabView : UserControl
{
    /// <summary>
    /// Passed to SimScoring.Label as its threshold when labelling results.
    /// </summary>
    private const int MinScored = 10;
    private readonly ComboBox _setups = new() { Width = 260, DisplayMemberPath = "Name" };
    private readonly Button _run = new() { Content = "Run", Padding = new Thickness(12, 2, 12, 2), Margin = new Thickness(6, 0, 0, 0) };
    private readonly Button _report = new() { Content = "Open report", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0), IsEnabled = false };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
    private readonly StackPanel _results = new();
    private SetupBook _book = new();
    private IReadOnlyList<string> _tickers = [];
    private string _dataRoot = "";
    private string _sessionDate = "";
    private int? _unitBudget;
    private Action<SetupDefinition>? _addCopy;
    /// <summary>
    /// Non-null exactly while a run is in progress; Running reads it, and the finally block in
    /// RunAsync clears it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set only after a report is written; until that file exists the Open report button does
    /// nothing.
    /// </summary>
    private string? _reportPath;

    public event Action? RunningChanged;

    public bool Running => _cts is not null;

    public SetupLabView()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Children = { _setups, _run, _report } };
        // One button both starts and stops; during a run, Click only cancels, and the finally
        // block in RunAsync restores the "Run" label.
        _run.Click += async (_, _) => { if (Running) _cts!.Cancel(); else await RunAsync(); };
        _report.Click += (_, _) =>
        {
            // UseShellExecute hands the HTML path to the shell so its default handler opens it.
            if (_reportPath is { } p && File.Exists(p)) Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
        };
        // The bar and status dock to the top in order, and the scroll viewer, as the last child,
        // fills the remaining space.
        Content = new DockPanel
        {
            Children =
            {
                Docked(bar), Docked(_status),
                new ScrollViewer { Content = _results, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            },
        };
    }

    private static UIElement Docked(UIElement e)
    {
        DockPanel.SetDock(e, Dock.Top);
        return e;
    }

    /// <summary>Points the lab at the book's setups (selecting <paramref name="selectedId"/>), the
    /// board's tickers, today's session date (yyyyMMdd) and the plan's unit budget.
    /// <paramref name="addCopy"/> takes a version applied as a copy. The data folder is the app's.</summary>
    public void Open(SetupBook book, IReadOnlyList<string> tickers, string sessionDate, int? unitBudget,
        Action<SetupDefinition> addCopy, string? selectedId)
    {
        _book = book;
        _tickers = tickers;
        _sessionDate = sessionDate;
        _unitBudget = unitBudget;
        // If the application isn't App or has no settings, the root stays empty and RunAsync
        // returns without doing anything.
        _dataRoot = Application.Current is App { AppSettings: { } settings } ? DataFolder.Resolve(settings) : "";
        _addCopy = addCopy;
        // While a run is active, the fields above still update, but the setup list, the selection
        // and the status text are left as they are.
        if (Running) return;
        _setups.ItemsSource = book.Setups.ToList();
        // Falls back to the first setup when selectedId is null or unmatched; with an empty book
        // the selection is null.
        _setups.SelectedItem = book.Setups.FirstOrDefault(s => s.Id == selectedId) ?? book.Setups.FirstOrDefault();
        // The hint is shown only when no results are on screen, so a finished run's summary is
        // kept.
        if (_results.Children.Count == 0)
            _status.Text = book.Setups.Count == 0 ? "Add a setup first." : "Pick a setup and Run.";
    }

    private async Task RunAsync()
    {
        // Returns silently when no setup is selected or no data folder was resolved.
        if (_setups.SelectedItem is not SetupDefinition def || string.IsNullOrWhiteSpace(_dataRoot)) return;
        var days = SetupReplay.Days(_dataRoot, _tickers);
        // With 4 days, checkCount is 1, so 3 days remain for training.
        if (days.Count < 4)
        {
            _status.Text = $"The lab needs at least 4 saved days; {days.Count} found.";
            return;
        }
        _cts = new CancellationTokenSource();
        _run.Content = "Stop";
        _results.Children.Clear();
        RunningChanged?.Invoke();
        var progress = new Progress<string>(m => _status.Text = m);
        var log = new List<string>();
        try
        {
            // The newest third are check days; the rest train.
            int checkCount = Math.Max(1, days.Count / 3);
            // A set, because ScoreAsync receives it to mark each row as Check or not.
            var check = days.Skip(days.Count - checkCount).ToHashSet();
            var train = days.Take(days.Count - checkCount).ToList();
            var replay = new SetupReplay { DataRoot = _dataRoot, Schedule = _book };
            var tapes = await replay.TapesAsync(_tickers, days, progress, _cts.Token);
            SimVariations.ResetNumbers();
            // The first entry is the unchanged setup; one version follows for each single change
            // that Singles yields.
            var versions = new List<SimVersion> { new() { Def = def } };
            versions.AddRange(SimVariations.Singles(def).Select(c => SimVariations.Version(def, c, 1)));
            _status.Text = $"Scoring {versions.Count} versions on {tapes.Count} tapes…";
            var rows = await replay.ScoreAsync(versions, tapes, check, _cts.Token);
            // Each version's rows are matched by VersionId and split by the Check flag into
            // training and check statistics.
            var results = versions.Select(v => new SimResult
            {
                Version = v,
                Train = SimStats.Of(rows.Where(r => r.VersionId == v.Id && !r.Check)),
                Check = SimStats.Of(rows.Where(r => r.VersionId == v.Id && r.Check)),
            }).ToList();
            SimScoring.Label(results, MinScored);
            var ranked = SimScoring.Ranked(results);
            log.Add($"{tapes.Count} tapes, {replay.Built} built");
            Render(ranked);
            var html = SimScoring.Html(def, _tickers, train, check.OrderBy(d => d).ToList(), ranked, log,
                replay.SameMinute, replay.SameMinuteAsMiss, "singles", []);
            // One report per setup id, so a rerun overwrites the previous file.
            _reportPath = Path.Combine(_dataRoot, "sim", $"lab_{def.Id}.html");
            Directory.CreateDirectory(Path.GetDirectoryName(_reportPath)!);
            File.WriteAllText(_reportPath, html);
            _report.IsEnabled = true;
            _status.Text = $"{train.Count} training days, {check.Count} check days (session {_sessionDate}), " +
                           $"{ranked.Count(r => r.Label == SimScoring.Suggested)} suggested.";
        }
        catch (OperationCanceledException)
        {
            _status.Text = "Stopped.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _status.Text = "The lab couldn't read or write its files: " + ex.Message;
        }
        finally
        {
            // Clearing the token before RunningChanged fires means the host reads Running as
            // false.
            _cts.Dispose();
            _cts = null;
            _run.Content = "Run";
            RunningChanged?.Invoke();
        }
    }

    /// <summary>
    /// Only the first 20 ranked results are shown; the report receives the whole ranked list.
    /// </summary>
    private void Render(IReadOnlyList<SimResult> ranked)
    {
        _results.Children.Clear();
        foreach (var r in ranked.Take(20))
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The apply button is offered only for Suggested rows, and only when Open supplied a
            // callback.
            if (r.Label == SimScoring.Suggested && _addCopy is { } add)
            {
                var apply = new Button { Content = "Apply as copy", Padding = new Thickness(8, 1, 8, 1) };
                apply.Click += (_, _) =>
                {
                    var copy = r.Version.Def;
                    copy.Active = false;
                    add(copy);
                    // Disabling after one click keeps this row from adding the same version again.
                    apply.IsEnabled = false;
                    _status.Text = $"Added \"{copy.Name}\" switched off" +
                        (_unitBudget is { } budget ? $"; switching it on uses {ActivityUnits.SetupCost} of your {budget} units." : ".");
                };
                DockPanel.SetDock(apply, Dock.Right);
                row.Children.Add(apply);
            }
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            // The heading is "Original" or the described changes, followed by the label when it
            // isn't empty.
            text.Inlines.Add(new System.Windows.Documents.Run((r.Version.IsOriginal ? "Original" : SimVariations.Describe(r.Version.Changes))
                                                              + (r.Label.Length > 0 ? "  · " + r.Label : "")) { FontWeight = FontWeights.SemiBold });
            text.Inlines.Add(new System.Windows.Documents.LineBreak());
            text.Inlines.Add(new System.Windows.Documents.Run(
                $"Train {r.Train.Hits}/{r.Train.Scored} hits ({SimScoring.Pct(r.Train.HitRate)}), avg {SimScoring.Move(r.Train.AvgMove)} · " +
                $"Check {r.Check.Hits}/{r.Check.Scored} ({SimScoring.Pct(r.Check.HitRate)}), avg {SimScoring.Move(r.Check.AvgMove)}"));
            row.Children.Add(text);
            _results.Children.Add(row);
        }
    }
}
