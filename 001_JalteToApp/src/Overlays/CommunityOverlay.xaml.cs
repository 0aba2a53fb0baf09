/*
 * Hosts the community overlay. Open stores the client and fetches the profile, and Show sends the
 * response to exactly one of four panels (join, rejoin, profile or error) through ShowOnly. In the
 * join panel, UsernameRules checks each edit locally at once. After a 450 ms pause measured by
 * _checkDelay, the name is checked against the server, and _checkCts together with a text
 * comparison discards stale answers. Join, rejoin and opt-out all go through RunAsync, which sets
 * _busy, disables the whole control during the call and passes the result back to Show. The
 * profile view hands the username to the promote section through PreparePromote, and closing
 * cancels pending checks before raising Closed.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using JalteTo.App.Connectivity;
using JalteTo.App.Services;
using JalteTo.Core.Community;

namespace JalteTo.App.Overlays;

/// <summary>
/// The Community screen: the opt-in form, the rejoin offer, the profile,
/// or the error state, depending on what the backend says.
/// Nothing here runs until the member opens it.
/// </summary>
public partial class CommunityOverlay : UserControl
{
    public CommunityOverlay()
    {
        InitializeComponent();

        // Debounces the availability check while the member is typing.
        _checkDelay.Tick += async (_, _) =>
        {
            // The timer is stopped first, so one pause in typing triggers one check rather than a
            // check on every interval.
            _checkDelay.Stop();
            // Cancellation caused by newer typing is swallowed here because this handler is an
            // async lambda with no caller to catch it.
            try { await CheckNameAsync(); }
            catch (OperationCanceledException) { }
        };
    }

    public event Action? Closed;
    public event Action? OpenLibrary;

    private void Library_Click(object sender, RoutedEventArgs e) => OpenLibrary?.Invoke();

    /// <summary>
    /// Set through PreparePromote and read by PromoMessage in the promote partial.
    /// </summary>
    private string _promoUsername = "";
    /// <summary>
    /// Shared by both partial files. When it is null, every server action returns early and Open
    /// shows an error.
    /// </summary>
    private CommunityClient? _client;

    public async void Open(CommunityClient? client)
    {
        _client = client;
        // Passing null collapses every panel, so only the loading text is visible.
        ShowOnly(null);
        StatusText.Text = "Loading…";
        StatusText.Visibility = Visibility.Visible;

        if (_client is null)
        {
            ShowError("Community isn't available in this build.");
            return;
        }

        // Show picks the panel. A failed response or a missing profile ends in the error panel.
        Show(await _client.ProfileAsync());
    }

    private void Show(CommunityResponse response)
    {
        if (!response.IsOk || response.Profile is not { } profile)
        {
            ShowError(response.Message ?? "Community isn't available right now.");
            return;
        }

        // A real response clears any "Loading" text left in the status line.
        StatusText.Visibility = Visibility.Collapsed;

        // The order of checks is: opted in shows the profile, a kept username offers rejoin, and
        // anything else shows the join form.
        if (profile.OptedIn)
        {
            ShowProfile(profile, response.Message);
            return;
        }

        // Left voluntarily: hand back the same username.
        if (!string.IsNullOrWhiteSpace(profile.Username))
        {
            ShowOnly(RejoinPanel);
            RejoinText.Text =
                $"You left the community. Your username @{profile.Username} is still reserved for you, " +
                "and your earlier posts are still up.";
            RejoinButton.Content = $"Rejoin as @{profile.Username}";
            return;
        }

        // Never joined.
        ShowOnly(JoinPanel);
        UsernameBox.Text = "";
        SetHint("3–20 characters: letters, numbers or _ , starting with a letter.");
        // Join stays disabled until CheckNameAsync reports the name as available.
        JoinButton.IsEnabled = false;
        UsernameBox.Focus();
    }

    private void ShowProfile(CommunityProfile profile, string? message)
    {
        ShowOnly(ProfilePanel);
        // A message that arrives with the profile reuses the status line above the panels.
        if (!string.IsNullOrWhiteSpace(message))
        {
            StatusText.Text = message;
            StatusText.Visibility = Visibility.Visible;
        }

        ProfileName.Text = "@" + profile.Username;
        // An empty username gives an empty avatar, which keeps [..1] from running on an empty
        // string.
        ProfileAvatar.Text = string.IsNullOrEmpty(profile.Username)
            ? "" : profile.Username[..1].ToUpperInvariant();
        ProfileSince.Text = profile.JoinedUtc is { } joined
            ? "Member since " + joined.ToLocalTime().ToString("MMMM d, yyyy", CultureInfo.CurrentCulture)
            : "";
        ProfilePoints.Text = profile.Points.ToString("N0", CultureInfo.CurrentCulture);
        ProfileTier.Text = profile.Tier;
        ProfilePosts.Text = profile.PostCount.ToString("N0", CultureInfo.CurrentCulture);
        // For example, NextUnlockAt 500 with 320 points shows "(180 to go)". A value of zero or
        // less hides the line.
        ProfileNext.Text = profile.NextUnlockAt > 0
            ? $"Next unlock at {profile.NextUnlockAt} points ({profile.NextUnlockAt - profile.Points} to go)."
            : "";

        PreparePromote(profile.Username ?? "");
    }

    private void ShowError(string message)
    {
        ShowOnly(ErrorPanel);
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }

    /// <summary>Shows exactly one state and its matching footer.</summary>
    private void ShowOnly(FrameworkElement? panel)
    {
        // The checks use ReferenceEquals, so passing null hides all four panels.
        JoinPanel.Visibility = ReferenceEquals(panel, JoinPanel) ? Visibility.Visible : Visibility.Collapsed;
        RejoinPanel.Visibility = ReferenceEquals(panel, RejoinPanel) ? Visibility.Visible : Visibility.Collapsed;
        ProfilePanel.Visibility = ReferenceEquals(panel, ProfilePanel) ? Visibility.Visible : Visibility.Collapsed;
        ErrorPanel.Visibility = ReferenceEquals(panel, ErrorPanel) ? Visibility.Visible : Visibility.Collapsed;

        // Each footer follows its panel's visibility. The error panel has no footer to toggle.
        JoinFooter.Visibility = JoinPanel.Visibility;
        RejoinFooter.Visibility = RejoinPanel.Visibility;
        ProfileFooter.Visibility = ProfilePanel.Visibility;
    }

    // ---------------- Username entry ------------------------------------

    private readonly DispatcherTimer _checkDelay = new() { Interval = TimeSpan.FromMilliseconds(450) };
    /// <summary>
    /// Cancelled whenever the text changes, a newer check starts or the overlay closes.
    /// </summary>
    private CancellationTokenSource? _checkCts;
    /// <summary>
    /// The name the last server answer belongs to. Join_Click refuses to run unless the current
    /// text still matches it.
    /// </summary>
    private string _checkedName = "";
    private bool _nameOk;

    private void UsernameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each edit restarts the timer and cancels any request in flight, so only a 450 ms pause
        // after the last edit reaches the server.
        _checkDelay.Stop();
        _checkCts?.Cancel();
        _nameOk = false;
        JoinButton.IsEnabled = false;

        var name = UsernameBox.Text.Trim();
        if (name.Length == 0)
        {
            SetHint("3–20 characters: letters, numbers or _ , starting with a letter.");
            return;
        }

        // A local rule failure is shown at once, without a server call or a timer start.
        var local = UsernameRules.Problem(name);
        if (local is not null)
        {
            SetHint(local, ok: false);
            return;
        }

        SetHint($"Checking @{name}…");
        _checkDelay.Start();
    }

    private async Task CheckNameAsync()
    {
        if (_client is null) return;

        var name = UsernameBox.Text.Trim();
        // The previous token is cancelled before a new one is created, so at most one check's
        // answer is used.
        _checkCts?.Cancel();
        _checkCts = new CancellationTokenSource();
        var token = _checkCts.Token;

        CommunityResponse result;
        try { result = await _client.CheckUsernameAsync(name, token); }
        catch (OperationCanceledException) { return; }

        // The member may have kept typing while the request was out.
        if (token.IsCancellationRequested || name != UsernameBox.Text.Trim()) return;

        _checkedName = name;
        _nameOk = result.Available;
        SetHint(
            result.Available
                ? $"@{name} is available. It's permanent once you join."
                : result.Code is "taken" or "invalid_name"
                    ? result.Message ?? "That name can't be used."
                    : result.Message ?? "Couldn't check the name right now.",
            ok: result.Available);
        // Also requires that no join, rejoin or opt-out is running.
        JoinButton.IsEnabled = _nameOk && !_busy;
    }

    private void UsernameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Acts only when Join is enabled, so it shares the button's preconditions.
        if (e.Key == Key.Enter && JoinButton.IsEnabled)
        {
            Join_Click(sender, e);
            e.Handled = true;
        }
    }

    private void SetHint(string text, bool? ok = null)
    {
        NameHint.Text = text;
        // A null ok gives the muted colour used for neutral hints.
        NameHint.SetResourceReference(TextBlock.ForegroundProperty,
            ok == true ? "Brush.Success" : ok == false ? "Brush.Danger" : "Brush.Muted");
    }

    // ---------------- Actions --------------------------------------------

    private async void Join_Click(object sender, RoutedEventArgs e)
    {
        var name = UsernameBox.Text.Trim();
        // Guards against text edited after the last check: "ann" checked and then edited to "anne"
        // stops here.
        if (_client is null || !_nameOk || name != _checkedName) return;

        // Joining is the one permanent step here, so it gets one plain
        // confirmation. Rejoining does not.
        var confirm = MessageBox.Show(
            $"Join as @{name}?\n\nYour username is permanent and can't be changed later.",
            "Join the community", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.OK) return;

        // On failure, onFail keeps the join form and shows the message under the box instead of
        // the error panel.
        await RunAsync(() => _client.OptInAsync(name), onFail: r =>
        {
            ShowOnly(JoinPanel);
            SetHint(r.Message ?? "Couldn't join right now.", ok: false);
        });
    }

    private async void Rejoin_Click(object sender, RoutedEventArgs e)
    {
        if (_client is not null)
            await RunAsync(() => _client.OptInAsync(username: null));
    }

    private async void OptOut_Click(object sender, RoutedEventArgs e)
    {
        if (_client is null) return;

        if (MessageBox.Show(
                "Leave the community?\n\nYour profile is hidden and you can't post. Your posts stay up, and your username " +
                "stays reserved so you can rejoin later with the same name.",
                "Leave community", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
        {
            await RunAsync(() => _client.OptOutAsync());
        }
    }

    private bool _busy;

    private async Task RunAsync(Func<Task<CommunityResponse>> call, Action<CommunityResponse>? onFail = null)
    {
        // Drops overlapping actions instead of queueing them.
        if (_busy) return;
        _busy = true;
        // Disabling the UserControl also disables every child control while the call runs.
        IsEnabled = false;
        try
        {
            var result = await call();
            // Without onFail, a failed result goes to Show, which shows the error panel.
            if (!result.IsOk && onFail is not null) { onFail(result); return; }
            Show(result);
        }
        finally
        {
            // The finally block re-enables the control even if the call throws.
            _busy = false;
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Repeats the whole open flow with the same client.
    /// </summary>
    private void Retry_Click(object sender, RoutedEventArgs e) => Open(_client);

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Stops the timer and cancels any pending check so that no late answer updates the hidden
        // overlay.
        _checkDelay.Stop();
        _checkCts?.Cancel();
        Closed?.Invoke();
    }
}
