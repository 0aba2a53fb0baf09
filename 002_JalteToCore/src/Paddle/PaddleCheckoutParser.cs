using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalteTo.Core.Paddle;

/// <summary>
/// Reads the Paddle.js events the checkout page posts to the host (JSON strings with a
/// <c>name</c> such as <c>checkout.completed</c>).
/// </summary>
public static partial class PaddleCheckoutParser
{
    /// <summary>Paddle's error code when the account has no Default payment link.</summary>
    public const string MissingDefaultPaymentLinkCode = "transaction_default_checkout_url_not_set";

    [GeneratedRegex(@"\b(txn|sub|ctm|pri|pro)_[A-Za-z0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex PaddleId();

    /// <summary>
    /// The first id of each Paddle kind found anywhere in the text (txn_, sub_, ctm_, pri_, pro_).
    /// </summary>
    public static void ScanIds(string? json, out string? transactionId, out string? subscriptionId,
        out string? customerId, out string? priceId, out string? productId)
    {
        transactionId = subscriptionId = customerId = priceId = productId = null;
        if (string.IsNullOrEmpty(json)) return;
        foreach (Match m in PaddleId().Matches(json))
        {
            switch (m.Groups[1].Value)
            {
                case "txn": transactionId ??= m.Value; break;
                case "sub": subscriptionId ??= m.Value; break;
                case "ctm": customerId ??= m.Value; break;
                case "pri": priceId ??= m.Value; break;
                case "pro": productId ??= m.Value; break;
            }
        }
    }

    /// <summary>
    /// True for a JSON object carrying an event name (<c>name</c>, else <c>type</c>). The ids it
    /// carries come back in <paramref name="info"/>, which is null when it has none.
    /// </summary>
    public static bool TryParseEvent(string? json, out string name, out CheckoutCompletedInfo? info)
    {
        name = string.Empty;
        info = null;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            name = Text(root, "name") ?? Text(root, "type") ?? string.Empty;
            if (name.Length == 0) return false;

            ScanIds(json, out var txn, out var sub, out var cust, out var price, out var product);
            if (txn is null && sub is null && cust is null) return true;
            var status = root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                ? Text(data, "status") : null;
            info = new CheckoutCompletedInfo
            {
                TransactionId = txn, SubscriptionId = sub, CustomerId = cust,
                PriceId = price, ProductId = product, Status = status, RawJson = json,
            };
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool IsMissingDefaultPaymentLink(string? json) =>
        json?.Contains(MissingDefaultPaymentLinkCode, StringComparison.OrdinalIgnoreCase) == true;

    private static string? Text(JsonElement e, string property) =>
        e.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
