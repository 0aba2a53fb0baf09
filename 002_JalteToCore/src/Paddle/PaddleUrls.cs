namespace JalteTo.Core.Paddle;

/// <summary>
/// Addresses of the checkout pages. The pages are served by <c>CheckoutLocalServer</c> at
/// <see cref="LocalOrigin"/>, which is also the Paddle "Default payment link" host
/// (<c>http://localhost/checkout.html</c>).
/// </summary>
public static class PaddleUrls
{
    public const string LocalOrigin = "http://localhost";

    /// <summary>Paddle.js v2, loaded by the checkout and pricing pages.</summary>
    public const string PaddleJs = "https://cdn.paddle.com/paddle/v2/paddle.js";

    /// <summary>
    /// The fallback checkout for one price: the same local page with the checkout drawn inline in
    /// the page instead of Paddle's overlay. The page reads the client token from the local host's
    /// config, so none travels in this URL.
    /// </summary>
    public static string HostedPriceCheckout(string environment, string priceId) =>
        LocalOrigin + "/checkout.html?display=inline" +
        "&env=" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(environment) ? "sandbox" : environment) +
        "&priceId=" + Uri.EscapeDataString(priceId) +
        "&t=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
