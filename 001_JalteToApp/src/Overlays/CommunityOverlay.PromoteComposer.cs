/*
 * Runs the promote section of the community overlay. The first profile render fills a platform
 * picker and adds one share button for each platform that has a compose link. After that, the code
 * keeps the claim button's enabled state in step with the form and with the server's promo state.
 * The share and copy handlers pass a pre-filled message and the download link to the shell or the
 * clipboard. A claim sends the platform, the description and an optional link through the shared
 * _client, then renders whatever state comes back. _promoState caches the last accepted server
 * answer so the daily cap can be checked without a request, and _promoBusy blocks a second claim
 * while one is in flight.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using JalteTo.App.Services;
using JalteTo.Core.Community;

namespace JalteTo.App.Overlays;

/// <summary>
/// Promote and earn: open a pre-filled post on a platform, or copy the
/// message and link, then claim points for the post.
/// </summary>
public partial class CommunityOverlay
{
    /// <summary>
    /// Stays null until ShowPromoState accepts a response. While it is null, the daily cap is not
    /// applied to the claim button.
    /// </summary>
    private JalteTo.Core.Community.PromoResponse? _promoState;
    /// <summary>
    /// Guards BuildPromoControls so that repeated profile renders don't add duplicate picker items
    /// and buttons.
    /// </summary>
    private bool _promoBuilt;
    /// <summary>
    /// True only while a claim request is in flight. Both UpdatePromoButton and PromoClaim_Click
    /// read it.
    /// </summary>
    private bool _promoBusy;

    /// <summary>Called when the profile renders.</summary>
    private void PreparePromote(string username)
    {
        // PromoMessage builds the default post text from this name every time it is read.
        _promoUsername = username;

        if (!_promoBuilt)
        {
            BuildPromoControls();
            _promoBuilt = true;
        }

        // Clears any share or claim message left over from an earlier render.
        PromoStatus.Text = "";

        // Account state only matters once the member opens this section.
        if (PromoExpander.IsExpanded) _ = RefreshPromoAsync();
    }

    /// <summary>Fills the platform list and adds a share button per platform with a compose URL.</summary>
    private void BuildPromoControls()
    {
        // Each item's Tag holds the platform id, which SelectedPromoPlatform reads back.
        foreach (var option in PromoRules.Platforms)
        {
            PromoPlatformBox.Items.Add(new ComboBoxItem
            {
                Content = option.Glyph + "   " + option.Label,
                Tag = option.Id,
            });
        }
        // Selecting the first platform means SelectedPromoPlatform has a value before the member
        // picks one.
        PromoPlatformBox.SelectedIndex = 0;

        // Only platforms that really have a compose URL get a button.
        foreach (var option in PromoRules.Platforms.Where(p =>
                     PromoRules.ShareLink(p.Id, "x", "https://download.example") != null))
        {
            // The Tag carries the platform id for PromoShare_Click. Email gets its own caption and
            // tooltip.
            var button = new Button
            {
                Content = option.Glyph + "  " + (option.Id == "email" ? "Email a friend" : option.Label),
                Padding = new Thickness(10, 4, 10, 4),
                // Buttons wrap, so trailing space beats a full row of margin.
                Margin = new Thickness(0, 0, 6, 6),
                FontSize = 12,
                Tag = option.Id,
                ToolTip = option.Id == "email"
                    ? "Opens your email app with a message ready to send"
                    : "Opens " + option.Label + " with a ready-made post",
            };
            // A resource reference rather than a fixed style, so the button picks up the style if
            // the resource changes.
            button.SetResourceReference(StyleProperty, "SecondaryButton");
            button.Click += PromoShare_Click;
            PromoShareButtons.Children.Add(button);
        }
    }

    private string PromoMessage => PromoRules.DefaultMessage(_promoUsername);

    /// <summary>Opens the promote section.</summary>
    public void ExpandPromote()
    {
        PromoExpander.IsExpanded = true;
    }

    /// <summary>
    /// Null when nothing is selected or when the item's Tag is not a string.
    /// </summary>
    private string? SelectedPromoPlatform
        => (PromoPlatformBox.SelectedItem as ComboBoxItem)?.Tag as string;

    private void PromoExpander_Expanded(object sender, RoutedEventArgs e) => _ = RefreshPromoAsync();

    /// <summary>
    /// Open the network with a ready-made post. All optional; if the OS has
    /// nothing to hand the link to, say so rather than pretending it worked.
    /// </summary>
    private void PromoShare_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.Tag is not string platform) return;
        // ShareLink returns null for a platform without a compose link, so the method simply
        // stops.
        var url = PromoRules.ShareLink(platform, PromoMessage, "https://download.example");
        if (url is null) return;

        // Moves the claim form's picker to the network that was just shared to.
        foreach (ComboBoxItem item in PromoPlatformBox.Items)
            if (item.Tag as string == platform) PromoPlatformBox.SelectedItem = item;

        try
        {
            // UseShellExecute hands the URL to whatever the OS has registered for it, such as a
            // browser or a mail app.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            PromoStatus.Text = platform == "email"
                ? "Send the email, then describe it below and claim your points."
                : "After posting, paste the link to your post below and claim your points.";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Only these two exception types are caught here; any other exception propagates.
            PromoStatus.Text = "Couldn't open the browser. Use Copy message + link instead.";
        }
    }

    /// <summary>For apps that can't be handed text through a link.</summary>
    private void PromoCopy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard.SetText throws ExternalException when the clipboard can't be opened, for
            // example while another program holds it.
            System.Windows.Clipboard.SetText(PromoMessage + " https://download.example");
            PromoStatus.Text = "Copied. Paste it anywhere, then claim your points below.";
        }
        catch (ExternalException)
        {
            PromoStatus.Text = "The clipboard is busy. Try again.";
        }
    }

    private void PromoForm_Changed(object sender, RoutedEventArgs e)
    {
        // Change events can fire while the XAML is still loading, before these named elements are
        // assigned.
        if (PromoClaimButton is null || PromoLinkLabel is null) return;

        var option = PromoRules.Find(SelectedPromoPlatform);
        // An unknown platform (option is null) is treated as not needing a link.
        PromoLinkLabel.Text = option?.NeedsLink == true
            ? "Link to your post (required)"
            : "Link (optional)";
        UpdatePromoButton();
    }

    private void UpdatePromoButton()
    {
        var state = _promoState;
        // The cap applies only once a state is known. For example, Today 5 with DailyMax 5
        // disables claiming.
        var capped = state is not null && state.Today >= state.DailyMax;
        var problem = PromoRules.Problem(SelectedPromoPlatform, PromoDescriptionBox.Text, PromoLinkBox.Text);

        // All four conditions must hold. A null problem means PromoRules accepts the current form.
        PromoClaimButton.IsEnabled = !_promoBusy && !capped && problem is null && _client != null;
        // When not capped, the tooltip shows the validation problem, which is null when the form
        // is valid.
        PromoClaimButton.ToolTip = capped
            ? "You've claimed today's " + 5 + " promotions."
            : problem;
    }

    private async Task RefreshPromoAsync()
    {
        if (_client is null) return;

        PromoResponse state;
        try { state = await _client.PromoStatusAsync(); }
        catch (OperationCanceledException) { return; }

        // On failure, the cached state and the header text are left unchanged.
        if (state.IsOk) ShowPromoState(state);
        else PromoStatus.Text = state.Message ?? "";
    }

    private void ShowPromoState(PromoResponse state)
    {
        _promoState = state;

        // For example, PointsPerPromo 10, Today 2 and DailyMax 5 produce "+10 points each · 2 of 5
        // today".
        PromoHeaderCount.Text = "+" + state.PointsPerPromo + " points each · "
            + state.Today + " of " + state.DailyMax + " today";

        if (state.Recent.Count > 0)
        {
            // Shows at most three claims, each dated in local time. The platform's label is used,
            // or the raw id if PromoRules doesn't know it.
            var lines = state.Recent.Take(3).Select(r =>
                "• " + r.AtUtc.ToLocalTime().ToString("MMM d", CultureInfo.CurrentCulture)
                + "  " + (PromoRules.Find(r.Platform)?.Label ?? r.Platform)
                + " — " + r.Description + "  (+" + r.Points + ")");
            PromoRecent.Text = "Recent (" + state.Total + " total):\n" + string.Join("\n", lines);
            PromoRecent.Visibility = Visibility.Visible;
        }
        else PromoRecent.Visibility = Visibility.Collapsed;

        // A zero points value leaves the profile's figure untouched.
        if (state.Points > 0)
            ProfilePoints.Text = state.Points.ToString("N0", CultureInfo.CurrentCulture);

        UpdatePromoButton();
    }

    private async void PromoClaim_Click(object sender, RoutedEventArgs e)
    {
        if (_client is null || _promoBusy) return;
        if (SelectedPromoPlatform is not { } platform) return;

        // Validated again at click time so the problem text appears in the status line, not only
        // in the tooltip.
        var problem = PromoRules.Problem(platform, PromoDescriptionBox.Text, PromoLinkBox.Text);
        if (problem is not null) { PromoStatus.Text = problem; return; }

        // Set before the await, then the button is refreshed so it disables for the length of the
        // request.
        _promoBusy = true;
        UpdatePromoButton();
        PromoStatus.Text = "Sending…";

        PromoResponse result;
        try
        {
            // The description and link are trimmed, and a blank link is sent as null.
            result = await _client.ClaimPromoAsync(
                platform,
                PromoDescriptionBox.Text.Trim(),
                string.IsNullOrWhiteSpace(PromoLinkBox.Text) ? null : PromoLinkBox.Text.Trim());
        }
        catch (OperationCanceledException) { result = PromoResponse.Fail("unavailable", "Cancelled."); }

        // Reached after both answered and cancelled calls, because cancellation is turned into a
        // failed response.
        _promoBusy = false;
        PromoStatus.Text = result.Message ?? (result.IsOk ? "Thanks!" : "Couldn't record that right now.");
        PromoStatus.SetResourceReference(TextBlock.ForegroundProperty,
            result.IsOk ? "Brush.Success" : "Brush.Danger");

        // The form is cleared only on success, so a rejected claim can be corrected and sent
        // again.
        if (result.IsOk)
        {
            PromoLinkBox.Text = "";
            PromoDescriptionBox.Text = "";
        }

        // Only responses with these codes are rendered as promo state. Any other result keeps the
        // earlier state and just re-evaluates the button.
        if (result.Code is "ok" or "rate_limited" or "invalid_text") ShowPromoState(result);
        else UpdatePromoButton();
    }
}
