/*
 * Runs the Community Library overlay. It lists one share kind at a time from a locally cached
 * library, and lets the member import, restore, upvote or update entries. It also offers a form
 * for sharing one of the member's own saved items, along with a results snapshot. Open sets the
 * client, cache and data root and picks a tab; RefreshAsync then merges the server list into the
 * cache, and each list rebuild goes through RenderList and BuildRow. Switching tabs refills the
 * form through FillSource, which also clears the per-item snapshot cache used by the Accuracy card
 * and the share button logic. Network calls set _busy and end with UpdateShareButton, so the form
 * reflects the server's counts.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using JalteTo.App.Connectivity;
using JalteTo.App.Dashboard;
using JalteTo.App.Services;
using JalteTo.Core.Community;
using JalteTo.Core.Display;
using JalteTo.Core.License;
using JalteTo.Core.Market;
using JalteTo.Core.Reports;
using JalteTo.Core.Settings;
using JalteTo.Core.Swing;
using CultureInfo = System.Globalization.CultureInfo;

namespace JalteTo.App.Overlays;

/// <summary>The Community Library overlay: Setups / Convergence / Swings / Thresholds / Color Schemes tabs with sort, filter and search, and the share-your-own form with its Accuracy card.</summary>
public partial class LibraryOverlay : UserControl
{
    /// <summary>
    /// Raised only from Close_Click, after the cache has been marked seen and saved and
    /// LibraryChanged has been raised.
    /// </summary>
    public event Action? Closed;
    /// <summary>
    /// Raised with the share's kind after a successful import, before the server is told about the
    /// use and before the success dialog.
    /// </summary>
    public event Action<string>? Imported;
    /// <summary>Adds a cube payload (payload, sharer's username, whether it is your own share) through the main window's cube import and returns the status line; a leading '!' marks an error.</summary>
    public Func<string, string, bool, string>? ImportCube { get; set; }
    /// <summary>
    /// Raised after the cached library was changed and saved by close, share, update or a refresh
    /// merge. Vote replies and import-count replies save the cache without raising it.
    /// </summary>
    public event Action? LibraryChanged;

    /// <summary>
    /// Null when there is no community session; each network path returns early or shows a notice
    /// when it is null.
    /// </summary>
    private CommunityClient? _client;
    /// <summary>
    /// The cached library, replaced by Open. The overlay mutates it from server replies and saves
    /// it after each change.
    /// </summary>
    private ShareLibrary _library = new();
    /// <summary>
    /// Folder that the setup, cube, threshold and template books are loaded from. ImportAsync does
    /// nothing while it is blank.
    /// </summary>
    private string _dataRoot = "";
    /// <summary>
    /// The shown tab's share kind. ShowKind is the only writer; the form, list, payload, snapshot
    /// and update logic all branch on it.
    /// </summary>
    private string _kind = "setup";
    /// <summary>
    /// True while a share or update request is in flight. It disables the share and row Update
    /// buttons and makes Share_Click and UpdateShareAsync return at once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Generation counter for RefreshAsync: only the reply of the most recently started load is
    /// applied.
    /// </summary>
    private int _loadId;
    /// <summary>
    /// Templates loaded at most once per RenderList pass for AppearanceUpdateState. It is reset to
    /// null at the start of each pass, so each rebuild reads the file's current contents.
    /// </summary>
    private List<AppearanceTemplate>? _schemesForRender;

    // The hit / miss / expired colors of the result bars
    private static readonly Brush HitInk = MakeBrush("#3DDC84");
    private static readonly Brush MissInk = MakeBrush("#FF6B6B");
    private static readonly Brush ExpInk = MakeBrush("#F2C94C");

    // Result snapshots of the form's saved items, cached while the form shows one kind
    private readonly Dictionary<string, CubeResultsSnapshot> _snapshots = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fills the Show filter from ShareFilter.Options, storing each option's ShareShow in the
    /// item's Tag so SelectedShow can read it back. Selecting index 0 makes the first option the
    /// default.
    /// </summary>
    public LibraryOverlay()
    {
        InitializeComponent();
        foreach (var (show, label) in JalteTo.Core.Community.ShareFilter.Options)
        {
            FilterBox.Items.Add(new ComboBoxItem { Content = label, Tag = show });
        }
        FilterBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Falls back to the enum's default value when nothing is selected or the item carries no
    /// ShareShow. This also covers calls made before FilterBox exists.
    /// </summary>
    private ShareShow SelectedShow => FilterBox?.SelectedItem is ComboBoxItem item && item.Tag is ShareShow show ? show : default;

    /// <summary>
    /// Toggles the placeholder and the clear button depending on whether the box is empty, then
    /// re-renders, so filtering runs on every keystroke.
    /// </summary>
    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        var empty = SearchBox!.Text.Length == 0;
        SearchHint!.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        SearchClear!.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
        RenderList();
    }

    /// <summary>
    /// Clearing the text raises Search_Changed, which restores the hint and re-renders the list.
    /// Focus goes back to the box so the member can type again.
    /// </summary>
    private void SearchClear_Click(object sender, RoutedEventArgs e)
    {
        SearchBox!.Text = "";
        SearchBox.Focus();
    }

    private void FilterBox_Changed(object sender, SelectionChangedEventArgs e) => RenderList();

    /// <summary>Opens with the community client, the cached library, the app's data root and the tab to show, then refreshes the list.</summary>
    public void Open(CommunityClient? client, ShareLibrary library, string dataRoot, string kind = "setup")
    {
        // State is assigned before ShowKind because FillSource and RenderList read the data root
        // and the library. An unknown kind falls back to the Setups tab. The refresh is
        // fire-and-forget; RenderList shows the cache at once and RefreshAsync applies the server
        // reply later.
        _client = client;
        _library = library;
        _dataRoot = dataRoot;
        // Clears the status line left over from the previous opening.
        ShareStatus!.Text = "";
        ShowKind(ShareKinds.IsKnown(kind) ? kind : "setup");
        _ = RefreshAsync();
    }

    // MARK: - Close

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Leaving the library marks everything as seen
        _library.MarkSeen();
        // Saved before LibraryChanged and Closed are raised.
        _library.Save();
        LibraryChanged?.Invoke();
        Closed?.Invoke();
    }

    // MARK: - Kinds

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // Each tab button carries its kind string in Tag; a button without a string Tag is
        // ignored.
        if (sender is Button { Tag: string kind })
        {
            ShowKind(kind);
        }
    }

    /// <summary>
    /// Highlights the tab whose kind matches by switching between the LibSegOn and LibSeg styles,
    /// then rebuilds the share form and the list. A kind that matches no tab highlights none, while
    /// FillSource falls into its color scheme branch.
    /// </summary>
    private void ShowKind(string kind)
    {
        _kind = kind;
        // SetResourceReference keeps the style linked to the resource key, so a later resource
        // change still applies.
        SetupTab!.SetResourceReference(StyleProperty, kind == ShareKinds.Setup ? "LibSegOn" : "LibSeg");
        ConvergenceTab!.SetResourceReference(StyleProperty, kind == ShareKinds.Convergence ? "LibSegOn" : "LibSeg");
        SwingTab!.SetResourceReference(StyleProperty, kind == ShareKinds.Swing ? "LibSegOn" : "LibSeg");
        ThresholdsTab!.SetResourceReference(StyleProperty, kind == ShareKinds.Thresholds ? "LibSegOn" : "LibSeg");
        AppearanceTab!.SetResourceReference(StyleProperty, kind == ShareKinds.Appearance ? "LibSegOn" : "LibSeg");
        // FillSource runs before RenderList so the snapshot cache is already cleared when rows
        // compute their cube Update state.
        FillSource();
        RenderList();
    }

    // MARK: - Share form

    private void FillSource()
    {
        // Resets every form field for the current kind, then lists only shareable items: cubes
        // that report IsReady, setups with at least one condition, and every saved template.
        // Thresholds have no picker; the note says how many values differ from the defaults. When
        // nothing can be picked, a note explains where to create one.
        SourceBox!.Items.Clear();
        SourceNote!.Visibility = Visibility.Collapsed;
        SourceBox.Visibility = Visibility.Visible;
        NameBox!.Text = "";
        DescriptionBox!.Text = "";
        AccuracyBox!.Visibility = Visibility.Collapsed;
        // Snapshots are cached only while one kind is shown, so a tab switch rereads the reports.
        _snapshots.Clear();
        switch (_kind)
        {
            case ShareKinds.Convergence:
                SourceLabel!.Text = "Cube";
                ShareTitle!.Text = "SHARE ONE OF YOUR CONVERGENCE CUBES";
                // SafeLoad turns an unreadable book into an empty list, so a broken file ends in
                // the "no cube" note rather than an error.
                foreach (var cube in SafeLoad(() => ConvergenceBook.Load(_dataRoot).Cubes, []).Where(c => c.IsReady))
                {
                    SourceBox.Items.Add(new ComboBoxItem { Content = $"{cube.Glyph}  {cube.Name}", Tag = cube });
                }
                if (SourceBox.Items.Count == 0)
                {
                    Note("You don't have a cube with an L1 and an L3 yet. Build one in Manage Convergence (⚙ on the Convergence widget).");
                }
                break;
            case ShareKinds.Swing:
                SourceLabel!.Text = "Swing cube";
                ShareTitle!.Text = "SHARE ONE OF YOUR SWING CUBES";
                foreach (var cube in SafeLoad(() => SwingBook.Load(_dataRoot).Cubes, []).Where(c => c.IsReady))
                {
                    SourceBox.Items.Add(new ComboBoxItem { Content = $"{cube.Glyph}  {cube.Name}", Tag = cube });
                }
                if (SourceBox.Items.Count == 0)
                {
                    Note("You don't have a swing cube with an L1 and an L3 yet. Build one in Manage Swings (⚙ on the Swings widget).");
                }
                break;
            case ShareKinds.Setup:
                SourceLabel!.Text = "Setup";
                ShareTitle!.Text = "SHARE ONE OF YOUR SETUPS";
                // Setups with an empty condition list are left out of the picker.
                foreach (var setup in SafeLoad(() => SetupBook.Load(_dataRoot).Setups, []).Where(s => s.Conditions.Count > 0))
                {
                    SourceBox.Items.Add(new ComboBoxItem { Content = $"{setup.Glyph}  {setup.Name}", Tag = setup });
                }
                if (SourceBox.Items.Count == 0)
                {
                    Note("You don't have a setup with conditions yet. Create one in Manage Setups.");
                }
                break;
            case ShareKinds.Thresholds:
                SourceLabel!.Text = "Thresholds";
                ShareTitle!.Text = "SHARE YOUR THRESHOLDS";
                // Loaded here only to count the modified values; Payload loads the file again when
                // the button state is checked or a share is posted.
                var thresholds = SafeLoad(() => Thresholds.Load(_dataRoot), new Thresholds());
                SourceBox.Visibility = Visibility.Collapsed;
                Note(thresholds.ModifiedCount == 0
                    ? "Your thresholds are all defaults, so there's nothing to share yet."
                    : $"{thresholds.ModifiedCount} of {ThresholdCatalog.All.Length} thresholds changed from the defaults. Only those are shared.");
                // Prefills the name only when there is something to share. With defaults only,
                // Payload returns null, so Share stays disabled either way.
                if (thresholds.ModifiedCount > 0)
                {
                    NameBox!.Text = "My thresholds";
                }
                break;
            default:
                SourceLabel!.Text = "Saved color scheme";
                ShareTitle!.Text = "SHARE A COLOR SCHEME";
                foreach (var template in SafeLoad(() => AppearanceTemplateBook.Load(_dataRoot).Templates, []))
                {
                    SourceBox.Items.Add(new ComboBoxItem { Content = template.Name, Tag = template });
                }
                if (SourceBox.Items.Count == 0)
                {
                    Note("Save your look as a template first (Settings → Color Schemes → Save as template), then share it here.");
                }
                break;
        }
        // Preselects the first item so the form starts with something picked.
        if (SourceBox.Items.Count > 0)
        {
            SourceBox.SelectedIndex = 0;
        }
        // Runs even with an empty picker, so the button and the limit line match the new kind.
        UpdateShareButton();
    }

    /// <summary>
    /// Shows a hint line; FillSource hides it first, so only the last note of a refill stays
    /// visible.
    /// </summary>
    private void Note(string text)
    {
        SourceNote!.Text = text;
        SourceNote.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Copies the picked item's name into NameBox so the share name defaults to it. A cleared
    /// selection or an unknown Tag keeps whatever was typed. The Accuracy card and the button are
    /// rebuilt because both depend on the selected item's snapshot.
    /// </summary>
    private void SourceBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        NameBox!.Text = SourceBox!.SelectedItem is not ComboBoxItem { Tag: var item } ? NameBox.Text
            : item switch
            {
                SetupDefinition setup => setup.Name,
                AppearanceTemplate template => template.Name,
                ConvergenceCube cube => cube.Name,
                SwingCube cube => cube.Name,
                _ => NameBox.Text,
            };
        RenderAccuracy();
        UpdateShareButton();
    }

    /// <summary>
    /// Every edit of the name or description rechecks the button, so the validation tooltip follows
    /// typing.
    /// </summary>
    private void Form_Changed(object sender, TextChangedEventArgs e) => UpdateShareButton();

    /// <summary>
    /// Sets the Share button's label, enabled state and tooltip and the limit line, checking in
    /// order. Too few results blocks sharing. A name you already shared turns the button into
    /// Update share and skips the daily limit. A name held by another member blocks. Otherwise the
    /// limit, payload and text decide. Example: limit 3 with 1 used shows "+N points · 1/3 today";
    /// with 3 used the line reads "3/3 today ✓" and the button is disabled.
    /// </summary>
    private void UpdateShareButton()
    {
        // Form events can fire before these named controls are created; returning here keeps the
        // method from touching them.
        if (ShareButton is null || ShareLimit is null)
        {
            return;
        }
        var usedToday = _library.UsedFor(_kind);
        var limit = _library.LimitFor(_kind);
        // A limit of 1 or less is worded as a single daily share rather than a count.
        var atLimit = usedToday >= limit;
        ShareLimit!.Text = atLimit
            ? limit <= 1 ? "Shared today ✓ · next one tomorrow" : $"{usedToday}/{limit} today ✓ · next one tomorrow"
            : $"+{ShareRules.PointsFor(_kind)} points · {(limit <= 1 ? "1 per day" : $"{usedToday}/{limit} today")}";
        // Problem returns null when the name and description pass ShareRules' checks; any message
        // it returns is used as the tooltip.
        var problem = ShareRules.Problem(NameBox!.Text, DescriptionBox!.Text);
        var snap = SelectedSnapshot();
        // SelectedSnapshot is null for Thresholds and Color Schemes, so only setups and cubes are
        // gated by results here.
        if (snap is not null && !snap.EnoughFor(_kind))
        {
            // Not enough real results yet (3 days / 5 swing days)
            ShareButton!.Content = ShareRules.MyShareNamed(_library.Items, _kind, NameBox.Text) is not null ? "Update share" : "Share";
            ShareButton.IsEnabled = false;
            ShareButton.ToolTip = snap.NotEnoughReason(_kind);
            // The limit line is replaced by the results requirement, with the current count from
            // DaysFor for this kind.
            ShareLimit.Text = _kind == ShareKinds.Swing
                ? $"Needs 5 trading days watched ({snap.DaysFor(_kind)} so far)"
                : $"Needs results on 3 trading days ({snap.DaysFor(_kind)} so far)";
            return;
        }
        // The update path never reads atLimit, so replacing your own share is not blocked by the
        // daily count here.
        if (ShareRules.MyShareNamed(_library.Items, _kind, NameBox.Text) is { } existing)
        {
            // You already shared this name: the same button re-shares it
            ShareButton!.Content = "Update share";
            ShareButton.IsEnabled = !_busy && Payload() is not null && problem is null;
            ShareButton.ToolTip = problem ?? $"You already shared \"{existing.Name}\". This replaces that share with the scheme picked above. Discussion is not notified.";
        }
        else
        {
            ShareButton!.Content = "Share";
            // Checked only when the name is not yours. A clash with another member's share
            // disables the button and puts the owner in the tooltip.
            if (ShareRules.OthersShareNamed(_library.Items, _kind, NameBox.Text) is { } taken)
            {
                // Someone else already shared this name: say who
                ShareButton.IsEnabled = false;
                ShareButton.ToolTip = ShareRules.NameTakenMessage(taken.Name, taken.Username, _kind);
                ShareLimit.Text = "Name already used in the library · pick a different name";
            }
            else
            {
                // Enabled needs all four conditions: no request running, under the daily limit, a
                // payload that builds, and no text problem.
                ShareButton.IsEnabled = !_busy && !atLimit && Payload() is not null && problem is null;
                // At the limit the tooltip explains the cap. Otherwise it shows the text problem
                // only once a non-blank name exists, so an empty form carries no complaint.
                ShareButton.ToolTip = atLimit ? (limit <= 1 ? $"You can share one {ShareKinds.Label(_kind)} per day." : $"Daily limit of {limit} {ShareQuota.Plural(_kind)} reached.")
                    : NameBox.Text.Trim().Length > 0 ? problem : null;
            }
        }
    }

    /// <summary>
    /// Builds the share payload for the current kind from the picked item. Thresholds reload the
    /// file and need at least one modified value; Convergence cubes are passed the saved setups
    /// through ConvergenceRecipe. Null means nothing shareable is selected, and any exception while
    /// building is also turned into null, so callers only see "no payload".
    /// </summary>
    private string? Payload()
    {
        try
        {
            return _kind switch
            {
                ShareKinds.Setup when SourceBox!.SelectedItem is ComboBoxItem { Tag: SetupDefinition setup }
                    => ShareRules.SetupPayload(setup),
                ShareKinds.Thresholds when SafeLoad(() => Thresholds.Load(_dataRoot), new Thresholds()) is { } loaded && loaded.ModifiedCount > 0
                    => ShareRules.ThresholdsPayload(loaded),
                ShareKinds.Convergence when SourceBox!.SelectedItem is ComboBoxItem { Tag: ConvergenceCube cube }
                    => ConvergenceRecipe.Payload(cube, SafeLoad(() => SetupBook.Load(_dataRoot).Setups, [])),
                ShareKinds.Swing when SourceBox!.SelectedItem is ComboBoxItem { Tag: SwingCube cube }
                    => SwingRecipe.Payload(cube),
                ShareKinds.Appearance when SourceBox!.SelectedItem is ComboBoxItem { Tag: AppearanceTemplate template }
                    => ShareRules.AppearancePayload(template),
                _ => null,
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Rechecks what the button checks, since the click can arrive after the state changed. A name
    /// you already shared is routed to UpdateExistingAsync instead of posting. A new share is
    /// posted with the results snapshot only when that has enough days. On success the server's
    /// daily counts and limits replace the cached ones, and the returned item is inserted at the
    /// top.
    /// </summary>
    private async void Share_Click(object sender, RoutedEventArgs e)
    {
        // The payload is built once here and reused by both the post and the update path.
        if (_client is null || _busy || Payload() is not { } payload)
        {
            return;
        }
        // Checks the trimmed description, the same value that is posted.
        if (ShareRules.Problem(NameBox!.Text, ShareDescription()) is { } problem)
        {
            Status(ShareStatus!, problem, "Brush.Danger");
            return;
        }
        if (ShareRules.MyShareNamed(_library.Items, _kind, NameBox.Text) is { } existing)
        {
            await UpdateExistingAsync(existing, payload);
            return;
        }
        // Set before the await so a second click stops at the guard above; UpdateShareButton then
        // disables the button.
        _busy = true;
        UpdateShareButton();
        Status(ShareStatus!, "Sharing…", "Brush.Muted");
        ShareResponse response;
        try
        {
            // Results are attached only when EnoughFor passes, the same gate UpdateShareButton
            // uses.
            string? snapshot = SelectedSnapshot() is { } snap && snap.EnoughFor(_kind) ? snap.ToJson() : null;
            response = await _client.PostShareAsync(_kind, NameBox.Text.Trim(), ShareDescription(), payload, default, snapshot);
        }
        catch (OperationCanceledException)
        {
            // A cancelled request is turned into a failed reply, so the status line and button
            // still update below.
            response = ShareResponse.Fail("unavailable", "Cancelled.");
        }
        // Cleared before the reply is handled, so the final UpdateShareButton can enable the
        // button again.
        _busy = false;
        if (response.IsOk)
        {
            // Counts come from the reply rather than a local increment, so the next quota check
            // matches the server.
            _library.SharedToday = response.SharedToday.ToList();
            _library.Limits = ShareLimits.Normalize(response.Limits);
            // Today's counts for every kind, from the reply
            _library.Today = ShareKinds.All.ToDictionary(k => k, k => response.UsedFor(k), StringComparer.OrdinalIgnoreCase);
            if (response.Item is { } shared)
            {
                // Inserted at index 0 so the new share is in the cache at once; RenderList still
                // orders rows by the Sort choice.
                _library.Items.Insert(0, shared);
                _library.Cursor = FeedRules.Max(_library.Cursor, shared.Cursor);
            }
            _library.Save();
            // Only the description is cleared. The name stays, so the next button check can match
            // it against the share just added.
            DescriptionBox!.Text = "";
            Status(ShareStatus!, response.Message ?? "Shared!", "Brush.Success");
            RenderList();
            LibraryChanged?.Invoke();
        }
        else
        {
            // A duplicate reply that carries an item becomes an update of that item; any other
            // failure only shows its message.
            if (response.Code == "duplicate" && response.Item is { } dup)
            {
                // You already shared this (the name match can miss, e.g. after a rename): open it for update.
                // The duplicate reply's item is the existing share: make sure the list has it before matching.
                if (_library.Items.All(i => i.Id != dup.Id))
                {
                    _library.Items.Insert(0, dup);
                    _library.Save();
                    RenderList();
                }
                // Rechecked before the update so the button reflects the item that may just have
                // been inserted.
                UpdateShareButton();
                await UpdateExistingAsync(dup, payload);
                return;
            }
            Status(ShareStatus!, response.Message ?? "Couldn't share right now.", "Brush.Danger");
        }
        // Runs after success and after a plain failure, applying the cleared _busy flag and any
        // new counts to the button.
        UpdateShareButton();
    }

    /// <summary>
    /// Sends the replacement and, on success, swaps the cached item for the reply's item after
    /// copying your vote onto it. Rows are rendered at the start, so their Update buttons pick up
    /// _busy, and again at the end with the outcome.
    /// </summary>
    private async Task ApplyUpdateAsync(ShareItem item, string name, string description, string payload, string? results = null)
    {
        if (_client is null)
        {
            return;
        }
        _busy = true;
        UpdateShareButton();
        // Rebuilding now disables each row's Update button, because BuildRow reads _busy when it
        // creates the button.
        RenderList();
        Status(ShareStatus!, "Updating…", "Brush.Muted");
        ShareResponse response;
        try
        {
            // results may be null: color schemes always send none, and setups and cubes send none
            // when they have no snapshot.
            response = await _client.UpdateShareAsync(item.Id, name, description, payload, default, results);
        }
        catch (OperationCanceledException)
        {
            response = ShareResponse.Fail("unavailable", "Cancelled.");
        }
        _busy = false;
        if (response.IsOk)
        {
            if (response.Item is { } updated)
            {
                // Keep your own vote state on the updated item
                updated.MyVote = item.MyVote;
                // Update replaces the matching cached entry. A successful reply without an item
                // leaves the cache as it was but still reports success.
                _library.Update(updated);
                _library.Save();
            }
            Status(ShareStatus!, response.Message ?? "Updated. Discussion was not notified.", "Brush.Success");
            RenderList();
            LibraryChanged?.Invoke();
        }
        else
        {
            Status(ShareStatus!, response.Message ?? "Couldn't update right now.", "Brush.Danger");
            // Re-rendered on failure too, so rows built while _busy was true get their buttons
            // back.
            RenderList();
        }
        UpdateShareButton();
    }

    /// <summary>
    /// Sends the share to the importer for its kind. Importers return a status string: empty means
    /// the member cancelled, and a leading '!' marks an error shown as a warning. On success the
    /// row's button is marked done, Imported is raised, and the server is told about the use. If it
    /// returns an item, that item replaces the cached one with your vote kept, before the success
    /// dialog appears.
    /// </summary>
    private async Task ImportAsync(ShareItem item, Button button)
    {
        // Without a data root there is nowhere to read or write the books, so the click does
        // nothing.
        if (string.IsNullOrWhiteSpace(_dataRoot))
        {
            return;
        }
        string message;
        try
        {
            message = item.Kind switch
            {
                ShareKinds.Setup => ImportSetup(item),
                ShareKinds.Thresholds => ImportThresholds(item),
                ShareKinds.Convergence or ShareKinds.Swing => ImportCubeShare(item),
                _ => ImportAppearance(item),
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            // Only these exception types become an error message; the '!' prefix sends it down the
            // warning path below.
            message = "!Couldn't import: " + exception.Message;
        }
        // Empty is the cancel signal from the thresholds confirm.
        if (message.Length == 0)
        {
            return;
        }
        if (message.StartsWith('!'))
        {
            MessageBox.Show(Window.GetWindow(this)!, message[1..], "Community Library", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Your own share is a restore of your item, so it is labelled Restored rather than
        // Imported.
        button.Content = item.Mine ? "Restored ✓" : "Imported ✓";
        button.IsEnabled = false;
        Imported?.Invoke(item.Kind);
        if (_client is not null)
        {
            // Count the import server-side
            try
            {
                // A non-OK reply, or one without an item, leaves the cache unchanged and does not
                // change the message shown afterwards.
                if (await _client.UseShareAsync(item.Id) is { IsOk: true, Item: { } updated })
                {
                    updated.MyVote = item.MyVote;
                    _library.Update(updated);
                    _library.Save();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        // The success dialog waits for the use-count request, so it appears after that round trip.
        MessageBox.Show(Window.GetWindow(this)!, message, "Community Library", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>The list a share kind lands in, for the Import button's tooltips.</summary>
    private static string ListName(string kind) => kind switch
    {
        ShareKinds.Setup => "setups",
        ShareKinds.Thresholds => "thresholds",
        ShareKinds.Convergence => "Convergence cubes",
        ShareKinds.Swing => "swing cubes",
        _ => "color schemes",
    };

    /// <summary>Adds the shared setup under a unique name, warning about the lock and the 50-setup limit.</summary>
    private string ImportSetup(ShareItem item)
    {
        // Refuses when the book is locked or already holds 50 setups, then reads the payload under
        // a name made unique against the existing setups. The setup starts active only when
        // ActivityUnits.Fits allows 4 more units. For the message arithmetic, a budget of 60 with
        // 50 used reports 6 of 60 left, while 58 used reports 2 of 60 available.
        var book = SetupBook.Load(_dataRoot);
        if (book.Locked)
        {
            return "!Your setups are locked. Open Manage Setups, click Unlock, then import again.";
        }
        if (book.Setups.Count >= 50)
        {
            return $"!You already have {50} saved setups. Delete one in Manage Setups, then import again.";
        }
        // Setups.Add below always appends, so an import sits beside existing setups rather than
        // replacing one.
        string name = ShareRules.UniqueName(item.Name, book.Setups.Select(s => s.Name));
        bool mine = item.Mine;
        if (ShareRules.ReadSetup(item.Payload, name) is not { } loaded)
        {
            return "!That setup couldn't be read.";
        }
        // A setup starts active only when its 4 units fit the active-unit budget; otherwise it is added inactive
        var app = Application.Current as App;
        // Falls back to a budget of 60 when there is no App instance or it has no settings.
        int budget = app?.AppSettings is null ? 60
            : ActivityUnits.Budget(TickerPlan.For(app.AppSettings, app.Paddle));
        // Usage counts both setups and convergence cubes, so the convergence book is loaded here
        // as well.
        int usedByActive = ActivityUnits.Used(book, ConvergenceBook.Load(_dataRoot));
        loaded.Active = ActivityUnits.Fits(budget, usedByActive, 4);
        book.Setups.Add(loaded);
        book.Save(_dataRoot);
        string cycleNote = JalteTo.Core.Market.CycleBoard.ImportNote(loaded.Cycle, loaded.CycleMin);
        return (mine ? $"Restored your setup \"{loaded.Name}\"." : $"Added \"{loaded.Name}\" by @{item.Username} to your setups.")
            + (loaded.Active ? $" It's active and starts tracking right away ({budget - usedByActive - 4} of {budget} units left)."
            : $" Not enough units left to run it ({Math.Max(0, budget - usedByActive)} of {budget} available, a setup needs {4}), so it was added as inactive. Turn something off in Manage Setups or Manage Convergence, then switch it on.")
            + cycleNote;
    }

    /// <summary>Saves the shared thresholds as thresholds.json after a confirm, backing up the current file first.</summary>
    private string ImportThresholds(ShareItem item)
    {
        // The payload is read first, so a share that doesn't parse never opens the confirm.
        // Declining returns an empty string, which ImportAsync treats as a silent cancel.
        if (ShareRules.ReadThresholds(item.Payload) is not { } loaded)
        {
            return "!Those thresholds couldn't be read.";
        }
        string message = (item.Mine ? $"Restore your shared thresholds \"{item.Name}\"?\n\n" : $"Replace your thresholds with \"{item.Name}\" by @{item.Username}?\n\n")
            + $"{loaded.ModifiedCount} values differ from the defaults. Your current thresholds are backed up first, so you can go back.";
        if (MessageBox.Show(Window.GetWindow(this)!, message, "Import thresholds", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return "";
        }
        // A backup is made only when a thresholds file exists. With none, the save creates it and
        // the message leaves out the backup note.
        string path = Thresholds.FilePath(_dataRoot);
        string backup = "";
        if (File.Exists(path))
        {
            // The overwrite is the one step that can lose thresholds you cannot get back, so it is backed up first
            backup = Path.Combine(_dataRoot, $"thresholds_backup_{DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)}.json");
            // overwrite: false makes a clash with an existing backup name from the same second
            // throw IOException; ImportAsync reports it, and the save below does not run.
            File.Copy(path, backup, overwrite: false);
        }
        loaded.Save(_dataRoot);
        return $"Thresholds updated from \"{item.Name}\"." + (backup.Length == 0 ? "" : $"\n\nYour previous thresholds were saved as {Path.GetFileName(backup)} in your data folder. To go back, rename it to thresholds.json.");
    }

    /// <summary>Hands a cube share to the main window's cube import.</summary>
    private string ImportCubeShare(ShareItem item)
    {
        // Rebuilds a cube payload from the parsed swing or convergence cube and passes it on with
        // the sharer's name and ownership. When no ImportCube handler is set, cube shares cannot
        // be imported here.
        if (ImportCube is null)
        {
            return "!Cubes can be added from the main window only.";
        }
        string? payload = item.Kind == ShareKinds.Swing
            ? ShareRules.ReadSwing(item.Payload, item.Name) is { } swing ? SwingRecipe.Payload(swing) : null
            : ShareRules.ReadCube(item.Payload, item.Name) is { } cube ? ConvergenceRecipe.Payload(cube) : null;
        return payload is null ? "!That cube couldn't be read." : ImportCube(payload, item.Username, item.Mine);
    }

    /// <summary>The payload of the saved cube of this share's kind with the share's name, or null.</summary>
    private string? LocalCubePayload(ShareItem item) => item.Kind == ShareKinds.Swing
        ? SafeLoad(() => SwingBook.Load(_dataRoot).Cubes, []).FirstOrDefault(c => string.Equals(c.Name, item.Name, StringComparison.OrdinalIgnoreCase)) is { } swing
            ? SwingRecipe.Payload(swing) : null
        : SafeLoad(() => ConvergenceBook.Load(_dataRoot).Cubes, []).FirstOrDefault(c => string.Equals(c.Name, item.Name, StringComparison.OrdinalIgnoreCase)) is { } cube
            ? ConvergenceRecipe.Payload(cube, SafeLoad(() => SetupBook.Load(_dataRoot).Setups, [])) : null;

    /// <summary>Whether a cube share's payload is still this PC's cube (compared through the share normalization).</summary>
    private static bool SameCube(ShareItem item, string payload) =>
        ShareRules.Normalize(item.Kind, payload, item.Name) is { } a
        && string.Equals(a, ShareRules.Normalize(item.Kind, item.Payload, item.Name), StringComparison.Ordinal);

    /// <summary>The Update button's state for a cube share: is there something to update, and what the button says.</summary>
    private (bool Actionable, string Label, string Hint) CubeUpdateState(ShareItem item)
    {
        // Three outcomes. No local cube with that name disables the button. An identical cube
        // whose local results have enough days and differ once the taken date is ignored offers
        // Refresh. Otherwise an identical cube is Up to date and a changed one offers Update.
        var payload = LocalCubePayload(item);
        if (payload is null)
        {
            return (false, "Update", $"No {ShareKinds.Label(item.Kind)} named \"{item.Name}\" on this PC. Restore it, or save one with that name, to update this share.");
        }
        if (SameCube(item, payload) && LocalSnapshot(item) is { } snap && snap.EnoughFor(item.Kind) && !SameResults(item.Results, snap.ToJson()))
        {
            return (true, "Refresh", "Same cube, newer results: refresh the last-5-days strip on your share. Discussion is not notified.");
        }
        return SameCube(item, payload)
            ? (false, "Up to date", $"The share already matches your {ShareKinds.Label(item.Kind)} \"{item.Name}\".")
            : (true, "Update", $"Your \"{item.Name}\" has changed since you shared it. Replace the share with it. Discussion is not notified.");
    }

    /// <summary>A cube share's library row summary: L1 → blocks → L3 with the wording and fail % (display only).</summary>
    private static string? CubeSummary(ShareItem item)
    {
        // Swing shares show the cube's own Shape text. Convergence summaries read L1, each step
        // group, then L3, followed by the direction, expected %, minutes and the optional parts.
        // Returns null when the payload can't be read, so BuildRow shows no recipe line.
        if (item.Kind == ShareKinds.Swing)
        {
            return ShareRules.ReadSwing(item.Payload, item.Name)?.Shape;
        }
        if (ShareRules.ReadCube(item.Payload, item.Name) is not { } cube)
        {
            return null;
        }
        // A face that refers to a setup is labelled with that setup's glyph and name when the
        // share carries it; any other face uses the indicator label.
        string Face(string id)
        {
            if (ConvergenceSetupFaces.TryParse(id, out _, out var setupId)
                && cube.ChainSetups?.FirstOrDefault(s => string.Equals(s.Id, setupId, StringComparison.OrdinalIgnoreCase)) is { } chained)
            {
                return ConvergenceSetupFaces.Label(id, $"{chained.Glyph} {chained.Name}".Trim());
            }
            return ConvergenceIndicators.Label(id);
        }
        // A step can hold several sets. Each renders as "required of faces", and the alternatives
        // are joined with "or", e.g. "2 of A, B, C or 1 of D".
        string Group(IReadOnlyList<int> g) => string.Join(" or ", g.Select(i =>
        {
            var s = cube.Sets[i];
            return $"{s.EffectiveRequired} of {string.Join(", ", s.Filled.Select(f => Face(s.Face(f))))}";
        }));
        var steps = cube.Steps().Select(g => $" → {Group(g)}");
        // Up and Down get their arrows; any other direction shows the two-way arrow.
        var arrow = cube.Direction == ConvergenceDirection.Up ? "↑" : cube.Direction == ConvergenceDirection.Down ? "↓" : "↕";
        // The time window appears only when a start or a stop is set; a missing end reads "start"
        // or "stop".
        var at = cube.StartTime is null && cube.StopTime is null ? ""
            : $" · {(cube.StartTime is not null ? SetupSchedule.Label(cube.StartTime) : "start")}–{(cube.StopTime is not null ? SetupSchedule.Label(cube.StopTime) : "stop")}";
        // Fail %, market mood, cycle and chained setups are appended only when they are not the
        // default or empty.
        return $"L1 {Face(cube.Top)}{string.Concat(steps)} → L3 {Face(cube.Bottom)} · {arrow} {cube.ExpectedPct.ToString("0.0#", CultureInfo.InvariantCulture)}% in {cube.EvalMinutes} min{(cube.FailPct > 0 ? $" · fail {cube.FailPct.ToString("0.0#", CultureInfo.InvariantCulture)}%" : "")}{(cube.Market == default ? "" : $" · {MarketMood.Label(cube.Market)}")}{(cube.Cycle == default ? "" : $" · {CycleBoard.Short(cube.Cycle ?? CycleFilter.Off, cube.CycleMin)}")}{at}{(cube.ChainSetups is { Count: > 0 } ch ? $" · brings setup{(ch.Count == 1 ? " " : "s ")}{string.Join(", ", ch.Select(x => x.Name))}" : "")}";
    }

    /// <summary>The description as shared (trimmed).</summary>
    private string ShareDescription() => DescriptionBox!.Text.Trim();

    /// <summary>One day's hit rate: "62%", or "—" with no finished runs.</summary>
    private static string DayRate(JalteTo.Core.Community.CubeResultDay d) =>
        d.Hits + d.Misses == 0 ? "—" : Math.Round(d.Hits * 100.0 / (d.Hits + d.Misses)).ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>Value + label + colour for the kind-specific tile (setup "fired" / swing "days watched"); cubes show the hit rate on the busier market side.</summary>
    private static (string Value, string Label, Brush? Ink)? KeyFigure(string kind, JalteTo.Core.Community.CubeResultsSnapshot snap)
    {
        // Setups always get the fired count; swings get days watched only when above zero. Cubes
        // use the side with more finished runs. For example, down 6 hits / 2 misses against up 1 /
        // 1 gives 75% "market down" in the hit ink.
        switch (kind)
        {
            case ShareKinds.Setup:
                return (snap.Fired.ToString(global::System.Globalization.CultureInfo.InvariantCulture), "fired", null);
            case ShareKinds.Swing:
                return snap.TrackedDays > 0 ? (snap.TrackedDays.ToString(global::System.Globalization.CultureInfo.InvariantCulture), "days watched", null) : null;
        }
        int down = snap.Days.Sum(d => d.DownHits), downMiss = snap.Days.Sum(d => d.DownMisses);
        int up = snap.Days.Sum(d => d.UpHits), upMiss = snap.Days.Sum(d => d.UpMisses);
        if (down + downMiss == 0 && up + upMiss == 0)
        {
            return null; // snapshots with no split carry nothing for this figure
        }
        // Ties go to the market-down side. The rate gets the hit ink at 50% and above and the miss
        // ink under 30%; in between the ink is null, so the tile keeps the theme text color.
        bool moreDown = down + downMiss >= up + upMiss;
        int h = moreDown ? down : up, m = moreDown ? downMiss : upMiss;
        var pct = Math.Round(h * 100.0 / Math.Max(1, h + m));
        return (pct.ToString("0", global::System.Globalization.CultureInfo.InvariantCulture) + "%", moreDown ? "market down" : "market up",
            pct >= 50 ? HitInk : pct < 30 ? MissInk : null);
    }

    /// <summary>The shared results under a setup or cube row: day bars, hit rate with its tag, counts, the member's caption and an expandable day table with the market split. Null when the share carries no results.</summary>
    private System.Windows.FrameworkElement? ResultsStrip(JalteTo.Core.Community.ShareItem item)
    {
        // Builds the results block under a row, only for setups and cubes whose results JSON reads
        // with at least one day. It contains a row of per-day stacked bars with figure tiles, a
        // caption beside a Details toggle, and a hidden Details part with the day table and the
        // market split.
        if (item.Kind is not (ShareKinds.Setup or ShareKinds.Convergence or ShareKinds.Swing)
            || JalteTo.Core.Community.CubeResultsSnapshot.Read(item.Results) is not { Days.Count: > 0 } snap)
        {
            return null;
        }
        var root = new StackPanel { Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        var rule = new System.Windows.Controls.Border { Height = 1, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        rule.SetResourceReference(Border.BackgroundProperty, "Brush.Line");
        root.Children.Add(rule);

        // One bar per day, scaled to the busiest day
        var row = new WrapPanel { Orientation = Orientation.Horizontal };
        var barColumn = new StackPanel { Orientation = Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 0, 18, 4), VerticalAlignment = VerticalAlignment.Bottom };
        // Bars are scaled to the busiest day, and Max(1, …) keeps the divisor positive. Example:
        // totals 10 and 5 give 30px and 15px; a day with 1 run works out to 3px and is raised to
        // the 4px minimum.
        int height = Math.Max(1, snap.Days.Max(d => d.Total));
        foreach (var d in snap.Days)
        {
            double barHeight = d.Total == 0 ? 3 : Math.Max(4, 30.0 * d.Total / height);
            var stack = new StackPanel { Width = 16, VerticalAlignment = VerticalAlignment.Bottom };
            // Expired, then misses, then hits (hits at the bottom)
            foreach (var (value, ink) in new[] { (d.Expired, ExpInk), (d.Misses, MissInk), (d.Hits, HitInk) })
            {
                if (value > 0)
                {
                    // Each segment takes its share of the bar; 3 hits and 1 miss in a 16px bar
                    // give 12px and 4px.
                    stack.Children.Add(new Border { Height = barHeight * value / d.Total, Background = ink });
                }
            }
            // The fixed 30px frame clips the stack, which sits at the bottom, so the bars line up
            // on a common baseline.
            var bar = new Border { Height = 30, Width = 16, CornerRadius = new System.Windows.CornerRadius(3), ClipToBounds = true, Child = stack };
            // An empty day gets a 3px stub so its column is still visible.
            if (d.Total == 0)
            {
                stack.Children.Add(new Border { Height = 3, Background = MakeBrush("#2A3540") });
            }
            // Weekly snapshots label each column month/day, daily ones the day of the month only;
            // a day without a parsed date gets an empty label.
            var dateLabel = new System.Windows.Controls.TextBlock { Text = snap.Weekly ? d.Date?.ToString("M/d", global::System.Globalization.CultureInfo.InvariantCulture) ?? "" : d.Date?.Day.ToString(global::System.Globalization.CultureInfo.InvariantCulture) ?? "", FontSize = 10, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            dateLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Muted");
            var rateLabel = new System.Windows.Controls.TextBlock { Text = DayRate(d), FontSize = 9.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            rateLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Text");
            var col = new StackPanel { Margin = new System.Windows.Thickness(0, 0, snap.Weekly ? 10 : 6, 0) };
            col.Children.Add(rateLabel);
            col.Children.Add(bar);
            col.Children.Add(dateLabel);
            // The tooltip falls back to the raw Day text when Date is null.
            col.ToolTip = $"{(snap.Weekly ? "Week of " : "")}{d.Date?.ToString("ddd MMM d", global::System.Globalization.CultureInfo.InvariantCulture) ?? d.Day}: "
                + (d.Total == 0 ? "no finished runs" : $"{d.Hits} HIT / {d.Misses} MISS / {d.Expired} EXP");
            barColumn.Children.Add(col);
        }
        row.Children.Add(barColumn);

        // Hit rate with its tag, then the counts
        var (tagBack, tagInk) = snap.Tag switch { "GOOD" => ("#173A28", "#3DDC84"), "OK" => ("#16304A", "#7FB8FF"), "WEAK" => ("#3A1A1C", "#FF8A8A"), _ => ("#22303A", "#8B9BB0") };
        // Tag colors follow the snapshot's Tag, and an unrecognised tag gets the neutral pair. The
        // hit-rate tile shows "—" when HitRate is null, and its label counts hits over hits plus
        // misses, leaving EXP out.
        row.Children.Add(VerificationTile(snap.HitRate is decimal hr ? hr.ToString("0", global::System.Globalization.CultureInfo.InvariantCulture) + "%" : "—", $"hit rate · {snap.Hits} / {snap.Hits + snap.Misses}",
            null, new Border { Background = MakeBrush(tagBack), CornerRadius = new System.Windows.CornerRadius(4), Padding = new System.Windows.Thickness(5, 0, 5, 1), Margin = new System.Windows.Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new System.Windows.Controls.TextBlock { Text = snap.Tag, FontSize = 9.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = MakeBrush(tagInk) }, ToolTip = "GOOD 50%+ · OK 30–49% · WEAK under 30% · FEW = under 8 hits + misses" }));
        row.Children.Add(VerificationTile(snap.Hits.ToString(global::System.Globalization.CultureInfo.InvariantCulture), "HIT", HitInk));
        row.Children.Add(VerificationTile(snap.Misses.ToString(global::System.Globalization.CultureInfo.InvariantCulture), "MISS", MissInk));
        row.Children.Add(VerificationTile(snap.Expired.ToString(global::System.Globalization.CultureInfo.InvariantCulture), "EXP", ExpInk));
        // The win rate is taken from the snapshot as is and labelled as including expired runs.
        row.Children.Add(VerificationTile(snap.WinRate is decimal wr ? wr.ToString("0", global::System.Globalization.CultureInfo.InvariantCulture) + "%" : "—", "win incl. EXP", null));
        // The extra tile is left out when KeyFigure returns nothing for this kind and snapshot.
        if (KeyFigure(item.Kind, snap) is { } figure)
        {
            row.Children.Add(VerificationTile(figure.Value, figure.Label, figure.Ink));
        }
        root.Children.Add(row);

        // Whose results, over which days
        DateOnly? firstDate = snap.Days[0].Date, lastDate = snap.Days[^1].Date;
        // The range uses the first and last day's dates, and the end shows its month only when it
        // differs: "Mar 3–7" but "Mar 28–Apr 3". If either date is missing, the range is dropped.
        string range = firstDate is { } startDate && lastDate is { } endDate
            ? startDate.ToString("MMM d", CultureInfo.InvariantCulture) + "–" + endDate.ToString(startDate.Month == endDate.Month ? "%d" : "MMM d", CultureInfo.InvariantCulture)
            : "";
        // Taken is stored as yyyyMMdd; a value that doesn't parse leaves the suffix out.
        string taken = DateOnly.TryParseExact(snap.Taken, "yyyyMMdd", CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.None, out var takenDate)
            ? " · taken " + takenDate.ToString("MMM d", CultureInfo.InvariantCulture)
            : "";
        // Caption parts are optional. Weekly snapshots say "by week (n)" and may add the days
        // watched; startup cascades are mentioned only when some were counted.
        var caption = new System.Windows.Controls.TextBlock
        {
            FontSize = 11,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 2, 0, 0),
            Text = "@" + item.Username + "'s results, "
                + (snap.Weekly ? "by week (" + snap.Days.Count + ")" : "last " + snap.Days.Count + " trading days")
                + (range.Length > 0 ? " (" + range + ")" : "")
                + (snap.Weekly && snap.TrackedDays > 0 ? " · watched " + snap.TrackedDays + " trading days" : "")
                + (snap.Cascades > 0 ? " · " + snap.Cascades + " startup cascade" + (snap.Cascades == 1 ? "" : "s") + " not counted" : "")
                + taken,
        };
        caption.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Muted");

        // The expandable Details: day-by-day table, market split and average move
        var details = new StackPanel { Visibility = Visibility.Collapsed, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        // Five fixed-width columns: day, HIT, MISS, EXP and hit rate.
        var table = new System.Windows.Controls.Grid();
        foreach (double width in new double[] { 110, 50, 50, 50, 70 })
        {
            table.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(width) });
        }
        table.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
        // Places one text in the grid, left-aligned in column 0 and right-aligned elsewhere. A
        // given ink sets a fixed brush; otherwise headers use the Brush.Muted reference and body
        // cells Brush.Text.
        void Cell(int r, int c, string text, Brush? ink = null, bool head = false)
        {
            var cell = new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = head ? 10.5 : 12,
                FontWeight = head ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                HorizontalAlignment = c == 0 ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 2, 8, 2),
            };
            if (ink is not null)
            {
                cell.Foreground = ink;
            }
            else
            {
                cell.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, head ? "Brush.Muted" : "Brush.Text");
            }
            System.Windows.Controls.Grid.SetRow(cell, r);
            System.Windows.Controls.Grid.SetColumn(cell, c);
            table.Children.Add(cell);
        }
        string[] heads = { snap.Weekly ? "Week of" : "Day", "HIT", "MISS", "EXP", "Hit rate" };
        for (int n = 0; n < heads.Length; n++)
        {
            Cell(0, n, heads[n], null, true);
        }
        // Row 0 is the header, so day rows start at 1, each adding its own auto-height row.
        int rowIndex = 0;
        foreach (var day in snap.Days)
        {
            rowIndex++;
            table.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });
            Cell(rowIndex, 0, day.Date?.ToString("ddd MMM d", CultureInfo.InvariantCulture) ?? day.Day);
            Cell(rowIndex, 1, day.Hits.ToString(CultureInfo.InvariantCulture), HitInk);
            Cell(rowIndex, 2, day.Misses.ToString(CultureInfo.InvariantCulture), MissInk);
            Cell(rowIndex, 3, day.Expired.ToString(CultureInfo.InvariantCulture), ExpInk);
            Cell(rowIndex, 4, DayRate(day));
        }
        details.Children.Add(table);

        // The split sums the up and down hits and misses over all days. A snapshot that recorded
        // none says so instead of printing rates.
        int up = snap.Days.Sum(d => d.UpHits), upMiss = snap.Days.Sum(d => d.UpMisses);
        int down = snap.Days.Sum(d => d.DownHits), downMiss = snap.Days.Sum(d => d.DownMisses);
        // Same rounding as DayRate, with "—" for a side with no finished runs.
        static string Rate(int hits, int misses) =>
            hits + misses == 0 ? "—" : Math.Round(hits * 100.0 / (hits + misses)).ToString("0", CultureInfo.InvariantCulture) + "%";
        var split = new System.Windows.Controls.TextBlock { FontSize = 11.5, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        // The average move always carries a sign, e.g. "+0.42" or "-1.10"; it is omitted when
        // AvgMove is null.
        split.Text = (up + upMiss + down + downMiss == 0 ? "Market split: not recorded for these runs." :
            $"Market up (S&P 500 at L1): {up} HIT / {upMiss} MISS ({Rate(up, upMiss)}) · market down: {down} HIT / {downMiss} MISS ({Rate(down, downMiss)}).")
            + (snap.AvgMove is decimal am ? $" Average move in the cube's direction {am.ToString("+0.00;-0.00;0.00", global::System.Globalization.CultureInfo.InvariantCulture)}%." : "");
        split.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Muted");
        details.Children.Add(split);
        var toggle = new System.Windows.Controls.Button { Content = "Details ▾", FontSize = 11.5, Padding = new System.Windows.Thickness(0, 2, 0, 2), Margin = new System.Windows.Thickness(0, 2, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "Day-by-day results, market up / down split and average move" };
        toggle.SetResourceReference(StyleProperty, "GhostButton");
        toggle.Foreground = MakeBrush("#2EE6C5");
        // The toggle flips Details and its arrow. The open state lives only in these elements, so
        // a list rebuild starts collapsed again.
        toggle.Click += (_, _) =>
        {
            bool show = details.Visibility != Visibility.Visible;
            details.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            toggle.Content = show ? "Details ▴" : "Details ▾";
        };
        // The toggle is docked right before the caption is added, so the caption fills the rest of
        // the line.
        var dyn = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(toggle, System.Windows.Controls.Dock.Right);
        dyn.Children.Add(toggle);
        dyn.Children.Add(caption);
        root.Children.Add(dyn);
        root.Children.Add(details);
        return root;
    }

    /// <summary>One figure of the results strip: the value (with an optional tag beside it) over its label.</summary>
    private static System.Windows.FrameworkElement VerificationTile(string value, string label, Brush? ink, UIElement? tag = null)
    {
        // A given ink sets a fixed brush; otherwise the value follows the Brush.Text resource.
        var valueBlock = new System.Windows.Controls.TextBlock { Text = value, FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold };
        if (ink is not null)
        {
            valueBlock.Foreground = ink;
        }
        else
        {
            valueBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Text");
        }
        var top = new StackPanel { Orientation = Orientation.Horizontal };
        top.Children.Add(valueBlock);
        if (tag is not null)
        {
            top.Children.Add(tag);
        }
        var labelBlock = new System.Windows.Controls.TextBlock { Text = label, FontSize = 10.5 };
        labelBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Muted");
        var tile = new StackPanel { Margin = new System.Windows.Thickness(0, 0, 16, 4), VerticalAlignment = VerticalAlignment.Bottom };
        tile.Children.Add(top);
        tile.Children.Add(labelBlock);
        return tile;
    }

    /// <summary>The result snapshot of a saved setup, cube or swing cube from this PC's reports, cached per item while the form shows its kind; null for anything else.</summary>
    private JalteTo.Core.Community.CubeResultsSnapshot? Snapshot(object? source)
    {
        // Keys combine a kind prefix with the id, so a setup and a cube with the same id never
        // share an entry. A report that fails to load is cached as an empty snapshot and is not
        // read again until FillSource clears the cache. A source that is not a setup or cube gets
        // no key and returns null.
        var today = DateOnly.FromDateTime(DateTime.Now);
        var key = source switch
        {
            SetupDefinition s => "setup|" + s.Id,
            ConvergenceCube c => "cube|" + c.Id,
            SwingCube s => "swing|" + s.Id,
            _ => null,
        };
        if (key is null)
        {
            return null;
        }
        if (!_snapshots.TryGetValue(key, out var result))
        {
            // The cube reader is also passed the canonical name of the cube's direction, and every
            // reader gets today's local date.
            result = source switch
            {
                SetupDefinition s => SafeLoad(() => DailyReport.SetupSnapshot(_dataRoot, s.Id, s.Name, today), new JalteTo.Core.Community.CubeResultsSnapshot()),
                ConvergenceCube c => SafeLoad(() => DailyReport.CubeSnapshot(_dataRoot, c.Id, EnumNames.Canon(c.Direction), today), new JalteTo.Core.Community.CubeResultsSnapshot()),
                SwingCube s => SafeLoad(() => SwingResults.Snapshot(_dataRoot, s.Id, today), new JalteTo.Core.Community.CubeResultsSnapshot()),
                _ => new JalteTo.Core.Community.CubeResultsSnapshot(),
            };
            _snapshots[key] = result;
        }
        return result;
    }

    /// <summary>The snapshot of the form's selected item (null for Thresholds and Color Schemes).</summary>
    private JalteTo.Core.Community.CubeResultsSnapshot? SelectedSnapshot() =>
        _kind is ShareKinds.Setup or ShareKinds.Convergence or ShareKinds.Swing
            && SourceBox!.SelectedItem is ComboBoxItem { Tag: var source } && source is not null
            ? Snapshot(source) : null;

    /// <summary>The selected snapshot as a share payload when it holds enough results, else nothing.</summary>
    private string? SelectedResultsJson()
    {
        // Applies the same EnoughFor gate that Share_Click uses before attaching results.
        var snap = SelectedSnapshot();
        return snap is not null && snap.EnoughFor(_kind) ? snap.ToJson() : null;
    }

    /// <summary>
    /// Finds the local cube whose name matches the share's, ignoring case, and returns its cached
    /// snapshot. Setups and other kinds get null, and a missing cube gives null through Snapshot's
    /// null key.
    /// </summary>
    private JalteTo.Core.Community.CubeResultsSnapshot? LocalSnapshot(JalteTo.Core.Community.ShareItem item) => item.Kind switch
    {
        ShareKinds.Convergence => Snapshot(LocalCube(item)),
        ShareKinds.Swing => Snapshot(SafeLoad(() => SwingBook.Load(_dataRoot).Cubes, []).FirstOrDefault(c => string.Equals(c.Name, item.Name, StringComparison.OrdinalIgnoreCase))),
        _ => null,
    };

    /// <summary>The locally saved cube with a share's name, or null.</summary>
    private JalteTo.Core.Market.ConvergenceCube? LocalCube(JalteTo.Core.Community.ShareItem item) =>
        SafeLoad(() => JalteTo.Core.Market.ConvergenceBook.Load(_dataRoot).Cubes, []).FirstOrDefault(c => string.Equals(c.Name, item.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Same results once the taken date is ignored (so opening the cube the next day does not look like a change).</summary>
    private static bool SameResults(string? a, string? b) =>
        string.Equals(Normalize(a), Normalize(b), StringComparison.Ordinal);

    /// <summary>The results JSON in canonical form (taken date blanked), or null for no or unreadable results.</summary>
    private static string? Normalize(string? json)
    {
        // Round-trips through the snapshot type with Taken blanked, so two results compare equal
        // when they differ only in the taken date or in their JSON layout.
        if (JalteTo.Core.Community.CubeResultsSnapshot.Read(json) is not { } snap)
        {
            return null;
        }
        snap.Taken = "";
        return snap.ToJson();
    }

    /// <summary>A wrapping text line in the Accuracy card, colored by the brush key unless an ink is given.</summary>
    private static System.Windows.Controls.TextBlock VerText(string text, double size, string brushKey, bool bold = false, Brush? ink = null)
    {
        var block = new System.Windows.Controls.TextBlock { Text = text, FontSize = size, TextWrapping = System.Windows.TextWrapping.Wrap, FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal };
        if (ink is not null)
        {
            block.Foreground = ink;
        }
        else
        {
            block.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brushKey);
        }
        return block;
    }

    /// <summary>The share form's Accuracy card for the selected setup or cube: readiness, day strip, hit rate and tag, key numbers, day chart and hints.</summary>
    private void RenderAccuracy()
    {
        // Rebuilds the Accuracy card from scratch for the selected item's snapshot, hiding the box
        // for kinds without one. The border, badge and progress strip reflect EnoughFor. Below
        // them come the hit rate with its tag and a proportional bar, a two-column metric grid and
        // a day chart. Last comes either the reason it isn't ready or a note that these numbers go
        // out with the share.
        AccuracyHost!.Children.Clear();
        var snap = SelectedSnapshot();
        AccuracyBox!.Visibility = snap is null ? Visibility.Collapsed : Visibility.Visible;
        if (snap is null)
        {
            return;
        }
        bool verified = snap.EnoughFor(_kind);
        int minDays = JalteTo.Core.Community.CubeResultsSnapshot.MinDaysFor(_kind);
        // The count shown is capped at the minimum, so the strip fills up and then stays full: 2
        // days of 3 light two segments, and 7 days light all three.
        int shown = Math.Min(snap.DaysFor(_kind), minDays);

        static System.Windows.Controls.Border Pill(string text, string back, string ink) => new()
        {
            Background = MakeBrush(back),
            CornerRadius = new System.Windows.CornerRadius(4),
            Padding = new System.Windows.Thickness(6, 0, 6, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new System.Windows.Controls.TextBlock { Text = text, FontSize = 10, FontWeight = System.Windows.FontWeights.Bold, Foreground = MakeBrush(ink) },
        };
        AccuracyBox!.BorderBrush = MakeBrush(verified ? "#2A3A44" : "#6A2E2A");
        var titleBar = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
        // READY with enough days, else the day count so far
        var badge = verified
            ? Pill("✓ READY", "#173A28", "#3DDC84")
            : Pill($"{snap.DaysFor(_kind)} / {minDays} DAYS", "#3A1A1C", "#FF9A9A");
        System.Windows.Controls.DockPanel.SetDock(badge, System.Windows.Controls.Dock.Right);
        titleBar.Children.Add(badge);
        // Since is stored as yyyyMMdd; swings use it for the title and for the earliest-share-date
        // hint.
        DateOnly? since = DateOnly.TryParseExact(snap.Since, "yyyyMMdd", CultureInfo.InvariantCulture, global::System.Globalization.DateTimeStyles.None, out var s) ? s : null;
        // Swings are titled TRACK RECORD, with the start date when known; the other kinds show the
        // snapshot's day count.
        titleBar.Children.Add(VerText(_kind == ShareKinds.Swing ? $"TRACK RECORD{(since is { } sz ? $" · SINCE {sz.ToString("MMM d", CultureInfo.InvariantCulture).ToUpperInvariant()}" : "")}" : $"ACCURACY · LAST {snap.Days.Count} TRADING DAYS", 10.5, "Brush.Muted", bold: true));
        AccuracyHost.Children.Add(titleBar);

        // The strip, scaled to the verification minimum either way (empty days muted)
        var bars = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = minDays, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
        for (int n = 0; n < minDays; n++)
        {
            bars.Children.Add(new Border { Height = 6, CornerRadius = new System.Windows.CornerRadius(3), Margin = new System.Windows.Thickness(0, 0, 3, 0), Background = MakeBrush(n < shown ? "#2EE6C5" : "#22303A") });
        }
        AccuracyHost.Children.Add(bars);

        var tag = snap.Tag;
        var hitRate = snap.HitRate;
        var (tagBack, tagInk) = tag switch { "GOOD" => ("#173A28", "#3DDC84"), "OK" => ("#16304A", "#7FB8FF"), "WEAK" => ("#3A1A1C", "#FF8A8A"), _ => ("#22303A", "#8B9BB0") };
        var rateRow = new System.Windows.Controls.WrapPanel { Orientation = Orientation.Horizontal };
        // Uses the same cut-offs as the tag legend: 50 and above gets the hit ink, 30 to 49 a
        // separate brush, under 30 the miss ink, and no rate gets no ink.
        var rateInk = hitRate is null ? null : hitRate >= 50 ? HitInk : hitRate >= 30 ? MakeBrush("#7FB8FF") : MissInk;
        var rateValue = VerText(hitRate is { } hr ? hr.ToString("0", CultureInfo.InvariantCulture) + "%" : "—", 24, "Brush.Text", bold: true, ink: rateInk);
        rateValue.Margin = new System.Windows.Thickness(0, 0, 8, 0);
        rateRow.Children.Add(rateValue);
        var rateLabel = VerText($"hit rate · {snap.Hits} HIT / {snap.Misses} MISS", 11.5, "Brush.Muted");
        rateLabel.VerticalAlignment = VerticalAlignment.Center;
        rateLabel.Margin = new System.Windows.Thickness(0, 0, 8, 0);
        rateRow.Children.Add(rateLabel);
        rateRow.Children.Add(Pill(tag, tagBack, tagInk));
        AccuracyHost.Children.Add(rateRow);

        // The hit rate as a bar, with the OK / GOOD marks underneath
        var rateBar = new System.Windows.Controls.Grid { Height = 8, Margin = new System.Windows.Thickness(0, 6, 0, 2) };
        rateBar.Children.Add(new Border { CornerRadius = new System.Windows.CornerRadius(4), Background = MakeBrush("#22303A") });
        if (hitRate is { } rate)
        {
            // Star widths split the bar by percent: 62% gives columns of 62* and 38*. The
            // background then spans both columns while the fill, placed without a column, sits in
            // column 0.
            double rateWidth = (double)rate, emptyWidth = 100 - (double)rate;
            rateBar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(rateWidth, System.Windows.GridUnitType.Star) });
            rateBar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(emptyWidth, System.Windows.GridUnitType.Star) });
            var fill = new Border { CornerRadius = new System.Windows.CornerRadius(4), Background = rateInk ?? MakeBrush("#8B9BB0") };
            System.Windows.Controls.Grid.SetColumnSpan(rateBar.Children[0], 2);
            rateBar.Children.Add(fill);
        }
        AccuracyHost.Children.Add(rateBar);
        var rateMarks = new System.Windows.Controls.DockPanel();
        var hundred = VerText("100%", 9.5, "Brush.Muted");
        System.Windows.Controls.DockPanel.SetDock(hundred, System.Windows.Controls.Dock.Right);
        rateMarks.Children.Add(hundred);
        rateMarks.Children.Add(VerText("0 · OK at 30 · GOOD at 50", 9.5, "Brush.Muted"));
        AccuracyHost.Children.Add(rateMarks);

        // The numbers worth having at a glance
        var metricsGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
        // Adds one label/value line to the two-column grid, with the value docked right.
        void Met(string label, string text, Brush? ink = null)
        {
            var line = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 1, 10, 1) };
            var value = VerText(text, 12, "Brush.Text", ink: ink);
            System.Windows.Controls.DockPanel.SetDock(value, System.Windows.Controls.Dock.Right);
            line.Children.Add(value);
            line.Children.Add(VerText(label, 12, "Brush.Muted"));
            metricsGrid.Children.Add(line);
        }
        Met("Win rate (incl. EXP)", snap.WinRate is decimal wr ? wr.ToString("0", CultureInfo.InvariantCulture) + "%" : "—");
        Met("EXP", snap.Expired.ToString(global::System.Globalization.CultureInfo.InvariantCulture), ExpInk);
        // Swings show days watched against the 5-day minimum and how often they started. Other
        // kinds show the days they were used, plus either the fired count (setups) or the cascades
        // left out (cubes).
        if (_kind == ShareKinds.Swing)
        {
            Met("Days watched", snap.TrackedDays + " of 5+");
            Met("Started", snap.Fired.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        }
        else
        {
            Met(_kind == ShareKinds.Setup ? "Used on" : "Results on", snap.ActiveDays + " of " + snap.Days.Count + " days");
            Met(_kind == ShareKinds.Setup ? "Fired" : "Cascades left out", (_kind == ShareKinds.Setup ? snap.Fired : snap.Cascades).ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        }
        // Market down vs market up on the same days (snapshots without the split simply leave these rows out)
        int down = snap.Days.Sum(d => d.DownHits), downMiss = snap.Days.Sum(d => d.DownMisses), up = snap.Days.Sum(d => d.UpHits), upMiss = snap.Days.Sum(d => d.UpMisses);
        // A side gets the hit ink when at least half its runs hit: 3 of 6 qualifies, 2 of 5 does
        // not. A side with no runs shows "—" in the miss ink.
        if (down + downMiss + up + upMiss > 0)
        {
            Met("Market down days", DayRate(new JalteTo.Core.Community.CubeResultDay { Hits = down, Misses = downMiss }), down + downMiss > 0 && down * 2 >= down + downMiss ? HitInk : MissInk);
            Met("Market up days", DayRate(new JalteTo.Core.Community.CubeResultDay { Hits = up, Misses = upMiss }), up + upMiss > 0 && up * 2 >= up + upMiss ? HitInk : MissInk);
        }
        if (snap.AvgMove is decimal am)
        {
            Met("Avg move (its way)", am.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%");
        }
        AccuracyHost.Children.Add(metricsGrid);

        // The tiny day chart (hits at the bottom) under the numbers
        if (snap.Days.Count > 0)
        {
            // The same stacked bars as the list strip, scaled to 24px instead of 30.
            var spark = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 8, 0, 0) };
            int height = Math.Max(1, snap.Days.Max(d => d.Total));
            foreach (var d in snap.Days)
            {
                double barHeight = d.Total == 0 ? 3 : Math.Max(4, 24.0 * d.Total / height);
                var stack = new System.Windows.Controls.StackPanel { Width = 14, VerticalAlignment = VerticalAlignment.Bottom };
                if (d.Total == 0)
                {
                    stack.Children.Add(new Border { Height = 3, Background = MakeBrush("#2A3540") });
                }
                else
                {
                    // Expired, then misses, then hits (hits at the bottom)
                    foreach (var (value, ink) in new[] { (d.Expired, ExpInk), (d.Misses, MissInk), (d.Hits, HitInk) })
                    {
                        if (value > 0)
                        {
                            stack.Children.Add(new Border { Height = barHeight * value / d.Total, Background = ink });
                        }
                    }
                }
                var col = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 7, 0) };
                col.ToolTip = $"{d.Day}: {d.Hits} HIT / {d.Misses} MISS / {d.Expired} EXP";
                var dayRate = VerText(DayRate(d), 9.5, "Brush.Text");
                dayRate.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                col.Children.Add(dayRate);
                col.Children.Add(new Border { Height = 24, Width = 14, Child = stack, CornerRadius = new System.Windows.CornerRadius(3), ClipToBounds = true });
                var dayLabel = VerText(snap.Weekly ? d.Date?.ToString("M/d", CultureInfo.InvariantCulture) ?? "" : d.Date?.Day.ToString(global::System.Globalization.CultureInfo.InvariantCulture) ?? "", 9.5, "Brush.Muted");
                dayLabel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                col.Children.Add(dayLabel);
                spark.Children.Add(col);
            }
            AccuracyHost.Children.Add(spark);
        }

        // Not ready: the snapshot's own reason is shown in the danger color.
        if (!verified)
        {
            var why = VerText(snap.NotEnoughReason(_kind), 12, "Brush.Danger");
            why.Margin = new System.Windows.Thickness(0, 8, 0, 0);
            AccuracyHost.Children.Add(why);
            // A swing with a start date: name the first trading day it could reach the 5-day minimum
            if (_kind == ShareKinds.Swing && since is not null && snap.TrackedDays < 5)
            {
                // Steps forward one trading day per missing day, starting from today. With 3 days
                // watched, two calls to NextTradingDay give the date shown.
                var next = DateOnly.FromDateTime(DateTime.Now);
                for (int n = 5 - snap.TrackedDays; n > 0; n--)
                {
                    next = JalteTo.Core.Market.MarketCalendar.NextTradingDay(next);
                }
                var hint = VerText($"Can share from {next.ToString("ddd MMM d", CultureInfo.InvariantCulture)}.", 11.5, "Brush.Muted");
                AccuracyHost.Children.Add(hint);
            }
        }
        else
        {
            var shared = VerText("Shared with these numbers as a snapshot. Update refreshes them.", 11, "Brush.Muted");
            shared.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            AccuracyHost.Children.Add(shared);
        }
        // The tip needs at least 5 runs on each side and a gap of 25 points. For example, down
        // 8/10 = 80% against up 3/6 = 50% is a gap of 30, so it suggests the market-down filter.
        if (down + downMiss >= 5 && up + upMiss >= 5)
        {
            var downRate = down * 100.0 / (down + downMiss);
            var upRate = up * 100.0 / (up + upMiss);
            if (Math.Abs(downRate - upRate) >= 25)
            {
                var betterIsDown = downRate > upRate;
                var tip = VerText($"Tip: it does much better when the market is {(betterIsDown ? "down" : "up")}. Consider \"Market {(betterIsDown ? "down" : "up")} today\" before sharing.", 11.5, "Brush.Muted", ink: MakeBrush("#F2C94C"));
                tip.Margin = new System.Windows.Thickness(0, 6, 0, 0);
                AccuracyHost.Children.Add(tip);
            }
        }
    }

    // MARK: - Import

    /// <summary>Adds the shared color scheme as a new template under a unique name, without touching the others.</summary>
    private string ImportAppearance(ShareItem item)
    {
        // Other members' schemes get a " (@user)" suffix, and the name is cut so base plus suffix
        // stays within 36 characters, keeping at least 3 characters of the name. The name is then
        // made unique against all templates before Upsert.
        var book = AppearanceTemplateBook.Load(_dataRoot);
        // Someone else's scheme keeps who shared it (" (@name)", within 36 characters)
        string suffix = item.Mine ? "" : $" (@{item.Username})";
        // Example: a 5-letter username makes a 9-character suffix, so a 40-character name keeps
        // its first 27 characters, trailing spaces trimmed, then the suffix.
        string baseName = (item.Name.Length + suffix.Length > 36 ? item.Name[..Math.Max(3, 36 - suffix.Length)].TrimEnd() : item.Name) + suffix;
        string name = ShareRules.UniqueName(baseName, book.All.Select(t => t.Name));
        if (ShareRules.ReadAppearance(item.Payload, name) is not { } loaded)
        {
            return "!That template couldn't be read.";
        }
        book.Upsert(loaded);
        book.Save(_dataRoot);
        return $"Saved as the color scheme \"{loaded.Name}\".\n\nApply it in Settings → Color Schemes → Color Scheme Templates.";
    }

    /// <summary>
    /// Returns the fallback on any exception from the loader, so callers treat unreadable files as
    /// empty.
    /// </summary>
    private static T SafeLoad<T>(Func<T> load, T fallback)
    {
        try
        {
            return load();
        }
        catch (Exception)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Uses a resource reference, so the color follows the brush key rather than a fixed value.
    /// </summary>
    private static void Status(System.Windows.Controls.TextBlock target, string text, string brushKey)
    {
        target.Text = text;
        target.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brushKey);
    }

    /// <summary>
    /// Freezing makes the brush immutable, so one instance can sit in the static fields and be
    /// shared between elements.
    /// </summary>
    private static SolidColorBrush MakeBrush(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    // MARK: - Lists

    private async Task RefreshAsync()
    {
        // Each call takes a new generation id and renders the cache right away. The server reply
        // is merged only if no later refresh started meanwhile. A cancelled request leaves
        // everything as it was.
        int id = ++_loadId;
        RenderList();
        if (_client is null)
        {
            // Without a client only the cached items are listed, and the status text explains why
            // no refresh happened.
            ListStatus!.Text = "The library is available while your license session is active.";
            return;
        }
        ShareResponse response;
        try
        {
            response = await _client.ListSharesAsync(null);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A newer load started meanwhile: its result wins
        if (id != _loadId)
        {
            return;
        }
        // A failure keeps the cached list on screen and shows the message.
        if (!response.IsOk)
        {
            ListStatus!.Text = response.Message ?? "Couldn't load the library.";
            ListStatus.Visibility = Visibility.Visible;
            return;
        }
        // The merge is saved and the list rebuilt. The button is rechecked because it reads the
        // cached items and usage.
        _library.Merge(response, true);
        _library.Save();
        RenderList();
        UpdateShareButton();
        LibraryChanged?.Invoke();
    }

    private void SortBox_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Fires while the XAML loads, before the list exists
        if (ListHost is not null)
        {
            RenderList();
        }
    }

    /// <summary>The Update button's state for a color scheme share, compared with the saved template of the same name.</summary>
    private (bool Actionable, string Label, string Hint) AppearanceUpdateState(ShareItem item)
    {
        // Compares the payload of the same-named saved template with the shared payload after
        // reading and re-serialising it, so both pass through AppearancePayload. A share that
        // doesn't parse becomes an empty string and counts as changed; a serialising error also
        // offers Update.
        var template = (_schemesForRender ??= SafeLoad(() => AppearanceTemplateBook.Load(_dataRoot).Templates, [])).FirstOrDefault(t => string.Equals(t.Name, item.Name, StringComparison.OrdinalIgnoreCase));
        if (template is null)
        {
            return (false, "Update", $"No saved color scheme named \"{item.Name}\" on this PC. Save one with that name in Color Schemes to update this share.");
        }
        string current, shared;
        try
        {
            current = ShareRules.AppearancePayload(template);
            var old = ShareRules.ReadAppearance(item.Payload, item.Name);
            shared = old is null ? "" : ShareRules.AppearancePayload(old);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            return (true, "Update", $"Replace this share with your saved color scheme \"{template.Name}\". Discussion is not notified.");
        }
        return string.Equals(current, shared, StringComparison.Ordinal)
            ? (false, "Up to date", $"The share already matches your saved \"{template.Name}\". Change it in Color Schemes (Update scheme), then update the share.")
            : (true, "Update", $"Your saved \"{template.Name}\" has changed since you shared it. Replace the share with it. Discussion is not notified.");
    }

    /// <summary>Lists the current kind's shares, filtered and searched, in the Sort order (Newest, Most used, Upvotes).</summary>
    private void RenderList()
    {
        // Filters the cache to the current kind, applies the search and Show filter, sorts, then
        // rebuilds every row. Sort index 1 is most imported and 2 is upvotes; anything else is
        // newest. Ties fall back to imports and then Cursor, compared as ordinal strings.
        if (ListHost is null)
        {
            return;
        }
        _schemesForRender = null;
        var all = _library.Items.Where(i => i.Kind == _kind).ToList();
        var shown = ShareFilter.Apply(all, SearchBox?.Text, SelectedShow).ToList();
        shown = SortBox!.SelectedIndex switch
        {
            1 => shown.OrderByDescending(i => i.TimesUsed).ThenByDescending(i => i.Cursor, StringComparer.Ordinal).ToList(),
            2 => shown.OrderByDescending(i => i.Upvotes).ThenByDescending(i => i.TimesUsed).ThenByDescending(i => i.Cursor, StringComparer.Ordinal).ToList(),
            _ => shown.OrderByDescending(i => i.Cursor, StringComparer.Ordinal).ToList(),
        };
        // NEW counts only the rows shown. The title reads "x of y" when the filters hide some.
        var news = shown.Count(_library.IsNew);
        bool filtered = shown.Count != all.Count;
        ListTitle!.Text = "SHARED BY MEMBERS (" + (filtered
            ? shown.Count + " of " + all.Count
            : shown.Count.ToString(CultureInfo.InvariantCulture)) + ")" + (news > 0 ? " · " + news + " NEW" : "");
        // Separates a kind with no shares at all from a filter that matched nothing.
        ListStatus!.Text = shown.Count > 0 ? ""
            : all.Count == 0 ? "Nothing shared here yet. Be the first!"
            : "No shares match your search or filter.";
        ListStatus.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListHost.Children.Clear();
        foreach (var item in shown)
        {
            ListHost.Children.Add(BuildRow(item));
        }
    }

    private UIElement BuildRow(ShareItem item)
    {
        // Each card holds the name with its glyph and NEW marker, a meta line and a description,
        // plus the recipe and results for cubes. On the right are the vote button or your upvote
        // badge and the Import/Restore/Yours button, and your own shares also get an Update
        // button. Glyphs are read from the payload, so one that doesn't parse shows the name
        // alone.
        var nameBlock = new System.Windows.Controls.TextBlock { FontSize = 14, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap };
        nameBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Text");
        var symbol = item.Kind switch
        {
            ShareKinds.Setup => ShareRules.ReadSetup(item.Payload, item.Name)?.Glyph,
            ShareKinds.Convergence => ShareRules.ReadCube(item.Payload, item.Name)?.Glyph,
            ShareKinds.Swing => ShareRules.ReadSwing(item.Payload, item.Name)?.Glyph,
            _ => null,
        };
        nameBlock.Inlines.Add(new Run((symbol is null ? "" : symbol + "  ") + item.Name));
        if (_library.IsNew(item))
        {
            nameBlock.Inlines.Add(new Run("  NEW") { FontSize = 10, FontWeight = System.Windows.FontWeights.Bold, Foreground = MakeBrush("#2EE6C5") });
        }
        // The creation time is converted to local time and formatted with the current culture;
        // setup rows add their condition summary.
        var meta = new System.Windows.Controls.TextBlock
        {
            Text = "@" + item.Username + " · " + item.CreatedUtc.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture)
                + " · imported " + item.TimesUsed + (item.TimesUsed == 1 ? " time" : " times") + " · " + item.Upvotes + (item.Upvotes == 1 ? " upvote" : " upvotes")
                + (item.Kind == ShareKinds.Setup ? " · " + SetupSummary(item) : ""),
            FontSize = 11,
            Margin = new System.Windows.Thickness(0, 2, 0, 0),
        };
        meta.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Muted");

        var info = new StackPanel { Margin = new System.Windows.Thickness(0, 0, 12, 0) };
        info.Children.Add(nameBlock);
        info.Children.Add(meta);
        if (item.Description.Length > 0)
        {
            var desc = new System.Windows.Controls.TextBlock { Text = item.Description, FontSize = 12, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 4, 0, 0) };
            desc.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Text");
            info.Children.Add(desc);
        }
        // The cube recipe, display only, so you can see what you are importing
        if (item.Kind is ShareKinds.Convergence or ShareKinds.Swing && CubeSummary(item) is { } recipe)
        {
            var recipeBlock = new System.Windows.Controls.TextBlock { Text = recipe, FontSize = 11.5, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 4, 0, 0) };
            recipeBlock.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Brush.Muted");
            info.Children.Add(recipeBlock);
        }
        // The shared results, when the share carries them
        if (ResultsStrip(item) is { } resultsStrip)
        {
            info.Children.Add(resultsStrip);
        }

        // Restore appears only for your own shares that MissingLocally reports as absent; the
        // others show a disabled Yours.
        bool missing = item.Mine && MissingLocally(item);
        var import = new System.Windows.Controls.Button
        {
            Content = !item.Mine ? "Import" : missing ? "Restore" : "Yours",
            MinWidth = 86,
            Padding = new System.Windows.Thickness(12, 6, 12, 6),
            VerticalAlignment = VerticalAlignment.Top,
            IsEnabled = !item.Mine || missing,
            ToolTip = item.Mine && !missing ? $"Your share. It's already in your {ListName(item.Kind)}."
                : item.Mine ? $"Your share isn't in your {ListName(item.Kind)} anymore. Click to bring it back."
                : null,
        };
        // Disabled buttons still show their tooltips, which say why they are disabled.
        ToolTipService.SetShowOnDisabled(import, true);
        import.SetResourceReference(StyleProperty, item.Mine ? "SecondaryButton" : "PrimaryButton");
        import.Click += async (_, _) => await ImportAsync(item, import);

        // Yours shows the count as a badge (no upvote button: you cannot upvote yourself)
        var vote = new System.Windows.Controls.Button
        {
            Content = "▲ " + item.Upvotes,
            MinWidth = 64,
            Padding = new System.Windows.Thickness(10, 6, 10, 6),
            Margin = new System.Windows.Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            IsEnabled = !item.Mine,
            ToolTip = item.Mine ? "Upvotes on your share (you can't upvote your own; other members can)"
                : item.MyVote ? "You upvoted this. Click to take it back."
                : "Upvote this share",
        };
        ToolTipService.SetShowOnDisabled(vote, true);
        // The vote button uses the primary style while your upvote stands.
        vote.SetResourceReference(StyleProperty, item.MyVote ? "PrimaryButton" : "SecondaryButton");
        vote.Click += async (_, _) => await VoteAsync(item, vote);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        if (item.Mine)
        {
            var badge = new System.Windows.Controls.TextBlock { Text = "▲ " + item.Upvotes, FontSize = 12.5, FontWeight = System.Windows.FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            badge.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, item.Upvotes > 0 ? "Brush.Accent" : "Brush.Muted");
            var border = new Border
            {
                Child = badge,
                MinWidth = 64,
                Padding = new System.Windows.Thickness(10, 6, 10, 6),
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                CornerRadius = new System.Windows.CornerRadius(8),
                BorderThickness = new System.Windows.Thickness(1),
                VerticalAlignment = VerticalAlignment.Top,
                ToolTip = item.Upvotes == 1 ? "1 member upvoted your share" : item.Upvotes + " members upvoted your share (you can't upvote your own)",
            };
            border.SetResourceReference(Border.BorderBrushProperty, "Brush.Line");
            actions.Children.Add(border);
        }
        else
        {
            actions.Children.Add(vote);
        }
        actions.Children.Add(import);
        // Yours: send the form's current content (or the saved item of the same name) up to this share
        if (item.Mine)
        {
            // Color schemes and cubes get a computed state. Setups and thresholds are always
            // actionable and replace the share with the form's current selection.
            var state = _kind == ShareKinds.Appearance ? AppearanceUpdateState(item)
                : _kind is ShareKinds.Convergence or ShareKinds.Swing ? CubeUpdateState(item) : (true, "Update", "");
            var update = new System.Windows.Controls.Button
            {
                Content = state.Item2,
                MinWidth = 86,
                Padding = new System.Windows.Thickness(12, 6, 12, 6),
                Margin = new System.Windows.Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                IsEnabled = !_busy && state.Item1,
                ToolTip = _kind is ShareKinds.Appearance or ShareKinds.Convergence or ShareKinds.Swing ? state.Item3
                    : $"Replace this share with the {ShareKinds.Label(_kind)} selected above (name and description too). Discussion is not notified.",
            };
            update.SetResourceReference(StyleProperty, "SecondaryButton");
            ToolTipService.SetShowOnDisabled(update, true);
            update.Click += async (_, _) => await UpdateShareAsync(item, update);
            actions.Children.Add(update);
        }
        // Actions are docked right and added before the info panel, so the text takes the
        // remaining width.
        DockPanel.SetDock(actions, System.Windows.Controls.Dock.Right);

        var line = new System.Windows.Controls.DockPanel();
        line.Children.Add(actions);
        line.Children.Add(info);

        var card = new Border
        {
            Margin = new System.Windows.Thickness(0, 0, 0, 8),
            Padding = new System.Windows.Thickness(14, 12, 14, 12),
            CornerRadius = new System.Windows.CornerRadius(12),
            BorderThickness = new System.Windows.Thickness(1),
            Child = line,
        };
        card.SetResourceReference(Border.BackgroundProperty, "Brush.Card");
        // New since your cursor: highlight the whole row
        if (_library.IsNew(item))
        {
            card.BorderBrush = MakeBrush("#2A6B62");
        }
        else
        {
            card.SetResourceReference(Border.BorderBrushProperty, "Brush.Line");
        }
        return card;
    }

    /// <summary>A setup's preview line: its conditions, direction and expected move (display only).</summary>
    private static string SetupSummary(ShareItem item)
    {
        // Condition ids show through the catalog's labels, falling back to the raw id. Only Down
        // shows the down arrow; every other direction shows up. The move keeps up to two decimals,
        // e.g. "1.5% in" followed by the evaluation label.
        if (ShareRules.ReadSetup(item.Payload, item.Name) is not { } setup)
        {
            return "";
        }
        var labels = SetupConditionIds.Catalog.ToDictionary(c => c.Item1, c => c.Item2, StringComparer.OrdinalIgnoreCase);
        var conditions = string.Join(" + ", setup.Conditions.Select(c => labels.GetValueOrDefault(c, c)));
        var direction = setup.Direction == SetupDirection.Down ? "↓ " : "↑ ";
        return conditions + " · " + direction + setup.ExpectedMovePct.ToString("0.##", CultureInfo.InvariantCulture)
            + "% in " + SetupEvaluation.Label(setup.EvaluationPeriod);
    }

    /// <summary>
    /// Sends the opposite of your current vote. On success the reply's item replaces the cached one
    /// and the list is rebuilt, which replaces the button. On failure the button is enabled again
    /// and the message is shown.
    /// </summary>
    private async Task VoteAsync(ShareItem item, Button button)
    {
        if (_client is null || item.Mine)
        {
            return;
        }
        // Toggle: an upvote you already gave is taken back
        button.IsEnabled = false;
        ShareResponse response;
        try
        {
            response = await _client.VoteShareAsync(item.Id, !item.MyVote);
        }
        catch (OperationCanceledException)
        {
            button.IsEnabled = true;
            return;
        }
        // The null-conditional check treats a null reply the same as a failed one.
        if (response?.IsOk == true && response.Item is { } updated)
        {
            _library.Update(updated);
            _library.Save();
            RenderList();
            return;
        }
        button.IsEnabled = true;
        MessageBox.Show(Window.GetWindow(this)!, response?.Message ?? "Couldn't record your vote right now.", "Community Library", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Replaces your share with the form's selected item (for cubes and color schemes, the saved one of the same name) after a confirm; Discussion is not notified.</summary>
    private async Task UpdateShareAsync(ShareItem item, Button button)
    {
        // Gathers the name, description, payload and results by kind. Schemes and cubes use the
        // saved item with the share's name; setups and thresholds use the form. Results go only
        // with a snapshot that has enough days, and one below the minimum stops the update. After
        // the text check and a confirm, ApplyUpdateAsync sends the request.
        if (_client is null || _busy || !item.Mine || !button.IsEnabled)
        {
            return;
        }
        // Blocks a second click while this one is running
        button.IsEnabled = false;
        string payload;
        string name;
        string description;
        string? results = null;
        string message;
        if (_kind == ShareKinds.Appearance)
        {
            var template = SafeLoad(() => AppearanceTemplateBook.Load(_dataRoot).Templates, []).FirstOrDefault(t => string.Equals(t.Name, item.Name, StringComparison.OrdinalIgnoreCase));
            if (template is null)
            {
                Status(ShareStatus!, $"No saved color scheme named \"{item.Name}\" in appearance_templates.json.", "Brush.Danger");
                button.IsEnabled = true;
                return;
            }
            payload = ShareRules.AppearancePayload(template);
            name = template.Name; // the match is case-insensitive: adopt the local name's case
            description = item.Description;
        }
        else if (_kind is ShareKinds.Convergence or ShareKinds.Swing)
        {
            if (LocalCubePayload(item) is not { } cubePayload)
            {
                Status(ShareStatus!, $"No {ShareKinds.Label(_kind)} named \"{item.Name}\" on this PC.", "Brush.Danger");
                button.IsEnabled = true;
                return;
            }
            payload = cubePayload;
            // The share keeps its own name and description; only the payload and the results
            // change.
            name = item.Name;
            description = item.Description;
            if (LocalSnapshot(item) is { } cubeSnap)
            {
                if (!cubeSnap.EnoughFor(_kind))
                {
                    Status(ShareStatus!, cubeSnap.NotEnoughReason(_kind), "Brush.Danger");
                    button.IsEnabled = true;
                    return;
                }
                results = cubeSnap.ToJson();
            }
        }
        else if (Payload() is { } selected)
        {
            payload = selected;
            name = NameBox!.Text.Trim();
            description = ShareDescription();
            // Only setups attach results on this path; thresholds have no snapshot.
            if (_kind == ShareKinds.Setup && SelectedSnapshot() is { } snapshot)
            {
                if (!snapshot.EnoughFor(_kind))
                {
                    Status(ShareStatus!, snapshot.NotEnoughReason(_kind), "Brush.Danger");
                    button.IsEnabled = true;
                    return;
                }
                results = snapshot.ToJson();
            }
        }
        else
        {
            Status(ShareStatus!, $"Select a {ShareKinds.Label(_kind)} above to update this share.", "Brush.Danger");
            button.IsEnabled = true;
            return;
        }
        // The description is checked here too, since it is sent again together with the new
        // payload.
        if (ShareRules.Problem(name, description) is { } problem)
        {
            Status(ShareStatus!, problem, "Brush.Danger");
            button.IsEnabled = true;
            return;
        }
        message = _kind == ShareKinds.Appearance
            ? $"Replace the shared \"{item.Name}\" with your saved color scheme of the same name from appearance_templates.json?\n\nPeople who already imported it will see the new version. Discussion is not notified."
            : _kind is ShareKinds.Convergence or ShareKinds.Swing
                ? $"Replace the shared \"{item.Name}\" with your {ShareKinds.Label(_kind)} of the same name?\n\nPeople who already imported it will see the new version. Discussion is not notified."
                : $"Replace the shared \"{item.Name}\" with your current {ShareKinds.Label(_kind)} \"{name}\"?\n\nPeople who already imported it will see the new version. Discussion is not notified.";
        if (MessageBox.Show(Window.GetWindow(this)!, message, "Update share", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // Enabled again only when no other request is running.
            button.IsEnabled = !_busy;
            return;
        }
        await ApplyUpdateAsync(item, name, description, payload, results);
    }
}
