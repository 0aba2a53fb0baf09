/*
 * Composes a new global announcement or edits an existing one, and shows a live rendered preview
 * of it. The constructor either fills the inputs from the message being edited or seeds a sample
 * body, then renders the preview once. After that, input changes restart a 250 ms debounce timer,
 * and each tick rebuilds the preview, the link check and the validation status from a throwaway
 * draft. Publish checks the inputs again, asks for confirmation and confirms the admin session
 * before sending. It then raises Saved with the refreshed list and closes, or stays open with the
 * error shown and the draft intact.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using JalteTo.Core.Community;

namespace JalteTo.App.Overlays;

/// Office-style message composer. Nothing fancy hidden: choose the tone, write (from scratch or built
/// up with the Format bar), see the message rendered the way members will see it, then Publish.
public partial class AnnouncementComposerWindow : Window
{
    private readonly AdminFeedClient _admin;
    /// <summary>
    /// Null means a new message; otherwise this copy decides the Id sent on save, the window
    /// wording and what the "keep" expiry option returns.
    /// </summary>
    private readonly Announcement? _editing;
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private bool _busy;

    /// Fired after a successful publish, carrying the refreshed list (so the editor list updates).
    public event Action<AnnouncementListResponse>? Saved;

    public AnnouncementComposerWindow(AdminFeedClient admin, Announcement? editing)
    {
        InitializeComponent();
        _admin = admin;
        _editing = editing?.Clone();

        // The tick stops the timer first, so it fires once per burst of edits and renders 250 ms
        // after the last one.
        _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); RefreshPreview(); };

        if (_editing is not null)
        {
            Title = "JalteTo · Edit global message";
            PublishButton.Content = "Save changes";
            TitleBox.Text = _editing.Title;
            BodyBox.Text = _editing.Body;
            PinnedBox.IsChecked = _editing.Pinned;
            ImportantBox.IsChecked = _editing.Important;
            BelowVersionBox.Text = _editing.BelowVersion ?? "";
            // Plans are stored as a comma-separated list; this parsing mirrors the fixed-order
            // join built by Plans().
            var plans = (_editing.Plans ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            PlanDemo.IsChecked = plans.Contains("demo");
            PlanFocus.IsChecked = plans.Contains("focus");
            PlanDesk.IsChecked = plans.Contains("desk");
            PlanFloor.IsChecked = plans.Contains("floor");
            var category = AnnouncementRules.Normalize(_editing.Category);
            foreach (var chip in CategoryChips.Children.OfType<RadioButton>())
                chip.IsChecked = string.Equals(chip.Tag as string, category, StringComparison.Ordinal);
            KeepUntilChip.Visibility = Visibility.Visible;
            KeepUntilChip.Content = $"Keep: {(_editing.ShowUntilUtc is { } u ? u.ToLocalTime().ToString("MMM d, yyyy", CultureInfo.CurrentCulture) : "until I retire it")}";
            KeepUntilChip.IsChecked = true;
        }
        else
        {
            BodyBox.Text = "Write the message here.\n\n## A heading\n- **Bold** point\n- Another point with a [link](https://trading-desk.example)\n";
        }
        RefreshPreview();
    }

    /// <summary>
    /// With no chip checked, the category falls back to "news".
    /// </summary>
    private string Category => CategoryChips.Children.OfType<RadioButton>().FirstOrDefault(c => c.IsChecked == true)?.Tag as string ?? "news";

    private DateTimeOffset? ShowUntil()
    {
        // The tag picks the expiry: "keep" returns the edited message's expiry, which is null for
        // a new message. A number of days above zero counts from now, so "7" means seven days
        // after publish. Zero or less means no expiry, and a tag that does not parse falls back to
        // 30 days.
        var tag = UntilChips.Children.OfType<RadioButton>().FirstOrDefault(c => c.IsChecked == true)?.Tag as string ?? "30";
        if (tag == "keep") return _editing?.ShowUntilUtc;
        var days = int.TryParse(tag, out var parsed) ? parsed : 30;
        return days > 0 ? DateTimeOffset.UtcNow.AddDays(days) : null;
    }

    private string? Plans()
    {
        var plans = new System.Collections.Generic.List<string>();
        if (PlanDemo.IsChecked == true) plans.Add("demo");
        if (PlanFocus.IsChecked == true) plans.Add("focus");
        if (PlanDesk.IsChecked == true) plans.Add("desk");
        if (PlanFloor.IsChecked == true) plans.Add("floor");
        // With no plan ticked this returns null rather than an empty string, and the save request
        // carries that null.
        return plans.Count > 0 ? string.Join(",", plans) : null;
    }

    /// <summary>
    /// The draft is built only to render a preview. A blank title shows as "(title)" and a new
    /// message gets the Id "draft". Expiry, version and plans are left out because the preview does
    /// not show them.
    /// </summary>
    private Announcement Draft() => new()
    {
        Id = _editing?.Id ?? "draft",
        Title = TitleBox.Text.Trim().Length == 0 ? "(title)" : TitleBox.Text.Trim(),
        Body = BodyBox.Text,
        Category = Category,
        Pinned = PinnedBox.IsChecked == true,
        Important = ImportantBox.IsChecked == true,
        CreatedUtc = DateTimeOffset.UtcNow,
    };

    // ---- Live preview (off-thread render is overkill for a note; debounce keeps typing smooth) --
    private void Draft_Changed(object sender, RoutedEventArgs e)
    {
        // Setting the text boxes while the window is being built raises change events; the
        // constructor renders the preview itself, so those events are ignored until the window has
        // loaded.
        if (!IsLoaded) return;
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private void RefreshPreview()
    {
        Preview.Document = AnnouncementRender.Document(Draft(), _ => { }, true);

        // Each link's target is its second tuple item, and that is what the allow rule checks. The
        // 4000 and 80 figures are shown as counters only, and any enforcement is left to Problem.
        var links = AnnouncementMarkdown.Links(BodyBox.Text).ToList();
        var bad = links.Where(l => !AnnouncementRules.IsAllowedLink(l.Item2)).Select(l => l.Item2).ToList();
        PreviewCheck.Text = (links.Count == 0 ? "No links" : bad.Count == 0 ? $"✓ {links.Count} link{(links.Count == 1 ? "" : "s")} checked: https or in-app only" : $"✕ Not allowed: {string.Join(", ", bad)}")
            + $"  ·  {BodyBox.Text.Trim().Length:N0} / {4000:N0} characters  ·  title {TitleBox.Text.Trim().Length} / {80}";

        // The same Problem check is repeated in Publish_Click, so the status shown here only
        // reflects what publishing will accept.
        var problem = AnnouncementRules.Problem(TitleBox.Text, BodyBox.Text, BelowVersionBox.Text);
        StatusText.Text = problem ?? ("Ready to " + (_editing is null ? "publish." : "save."));
        StatusText.SetResourceReference(TextBlock.ForegroundProperty, problem is null ? "Brush.Muted" : "Brush.Danger");
    }

    // ---- Format bar (wraps/prefixes the selected text, or inserts a placeholder) ------------
    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string kind }) return;
        var box = BodyBox;
        var start = box.SelectionStart;
        var selected = box.SelectedText;

        switch (kind)
        {
            case "bold": Wrap("**", "**", selected.Length > 0 ? selected : "bold text"); break;
            case "italic": Wrap("*", "*", selected.Length > 0 ? selected : "italic text"); break;
            case "code": Wrap("`", "`", selected.Length > 0 ? selected : "code"); break;
            case "link":
            {
                var label = selected.Length > 0 ? selected : "link text";
                box.SelectedText = $"[{label}](https://)";
                box.Select(start + label.Length + 3, "https://".Length);
                break;
            }
            case "heading": LinePrefix("## "); break;
            case "bullets": LinePrefix("- "); break;
            case "numbers": LinePrefix("1. "); break;
            case "callout": LinePrefix("> "); break;
        }
        box.Focus();
    }

    private void Wrap(string before, string after, string inner)
    {
        var start = BodyBox.SelectionStart;
        BodyBox.SelectedText = before + inner + after;
        // The inner text stays selected after wrapping, so a placeholder such as "bold text" is
        // replaced by typing.
        BodyBox.Select(start + before.Length, inner.Length);
    }

    /// Prefixes every line the selection touches with the given marker.
    private void LinePrefix(string prefix)
    {
        var text = BodyBox.Text;
        var start = BodyBox.SelectionStart;
        var end = start + BodyBox.SelectionLength;
        // The start==0 case is needed because a body starting with a newline would otherwise give
        // a line start of 1. Example: in "ab\ncd" with the caret at 4, the newline at 2 gives
        // lineStart 3, and with no later newline lineEnd is 5. The result is "ab\n- cd".
        var lineStart = start == 0 ? 0 : text.LastIndexOf('\n', Math.Max(0, start - 1)) + 1;
        var lineEnd = text.IndexOf('\n', end);
        if (lineEnd < 0) lineEnd = text.Length;
        // Lines that already start with the marker are left alone, so pressing the button twice
        // does not double the prefix.
        var edited = string.Join("\n", text[lineStart..lineEnd].Split('\n').Select(l => l.StartsWith(prefix, StringComparison.Ordinal) ? l : prefix + l));
        BodyBox.Text = text[..lineStart] + edited + text[lineEnd..];
        BodyBox.Select(lineStart + edited.Length, 0);
    }

    /// Shows the draft in the shared AnnouncementsWindow in its preview mode, so the note can be
    /// sat with and read before publishing.
    private void PreviewWindow_Click(object sender, RoutedEventArgs e)
    {
        var draft = Draft();
        // The shared announcements window gets only this draft, with an empty set as its second
        // argument and the draft's Id as its third argument.
        new AnnouncementsWindow([draft], new HashSet<string>(), draft.Id, true) { Owner = this }.Show();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

    private async void Publish_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second click while the save is in flight.
        if (_busy) return;
        var problem = AnnouncementRules.Problem(TitleBox.Text, BodyBox.Text, BelowVersionBox.Text);
        if (problem is not null)
        {
            StatusText.Text = problem;
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Danger");
            return;
        }

        var scope = string.IsNullOrWhiteSpace(BelowVersionBox.Text) ? "" : $" (versions below {BelowVersionBox.Text.Trim()})";
        var plans = Plans();
        scope += plans is null ? "" : $" (plans: {plans})";
        var prompt = _editing is null
            ? $"Publish \"{TitleBox.Text.Trim()}\" to every JalteTo user{scope}?\n\nApps pick it up within an hour."
            : $"Save the changes to \"{TitleBox.Text.Trim()}\"? Members who already read it won't be notified again.";
        if (MessageBox.Show(this, prompt, Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        // The session is checked after the prompt. Returning here leaves the window open, so the
        // typed draft survives signing in again.
        if (!_admin.SignedIn)
        {
            StatusText.Text = "Your admin session ended. Sign in again in Community tools, then press Publish (your draft is kept).";
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Danger");
            return;
        }

        _busy = true;
        PublishButton.IsEnabled = false;
        StatusText.Text = "Sending…";

        // The expiry is computed at send time, so day counts run from the moment of publishing.
        // Title and body are trimmed here, unlike in the preview draft.
        var result = await _admin.SaveAnnouncementAsync(new AdminAnnouncementSaveRequest(
            _editing?.Id, TitleBox.Text.Trim(), BodyBox.Text.Trim(), Category, PinnedBox.IsChecked == true, ImportantBox.IsChecked == true,
            ShowUntil(), string.IsNullOrWhiteSpace(BelowVersionBox.Text) ? null : BelowVersionBox.Text.Trim(), Plans()));

        _busy = false;
        PublishButton.IsEnabled = true;

        if (!result.Ok)
        {
            StatusText.Text = result.Message ?? "Couldn't publish.";
            StatusText.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Danger");
            return;
        }

        // Saved receives the refreshed list before the window closes, so the caller's list updates
        // from the server's response.
        Saved?.Invoke(result);
        Close();
    }
}
