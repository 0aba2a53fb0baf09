using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using JalteTo.Core.Settings;

namespace JalteTo.App.Connectivity;

/// <summary>What the licence API knows of a Paddle subscription.</summary>
public sealed class EntitlementRecord
{
    public string? CustomerId { get; set; }
    public string? SubscriptionId { get; set; }
    public string? TransactionId { get; set; }
    public string? PriceId { get; set; }
    /// <summary>Paddle's subscription status (active, trialing, past_due, canceled, …).</summary>
    public string? Status { get; set; }
    public string? Email { get; set; }
}

/// <summary>
/// A verify answer: a record, no record (Paddle has no live subscription), or a FatalError text
/// when the API could not give an answer.
/// </summary>
public sealed record EntitlementLookup(EntitlementRecord? Record, string? FatalError = null);

/// <summary>
/// Asks the licence API whether the saved Paddle ids hold a live subscription
/// (<c>POST {base}/entitlements/verify</c>).
/// </summary>
public sealed class EntitlementClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public EntitlementClient(HttpClient http, string baseUrl)
    {
        _http = http;
        BaseUrl = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
    }

    public string BaseUrl { get; }

    public bool IsConfigured =>
        Uri.TryCreate(BaseUrl, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    private sealed record VerifyRequest(string? CustomerId, string? SubscriptionId, string? TransactionId);

    private sealed class VerifyResponse
    {
        public EntitlementRecord? Record { get; set; }
        public string? Error { get; set; }
    }

    public async Task<EntitlementLookup> VerifyAsync(string? customerId, string? subscriptionId,
        string? transactionId = null, CancellationToken ct = default)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync(BaseUrl + "/entitlements/verify",
                new VerifyRequest(customerId, subscriptionId, transactionId), Json, ct);
            var body = await res.Content.ReadAsStringAsync(ct);
            var reply = body.Length == 0 ? null : JsonSerializer.Deserialize<VerifyResponse>(body, Json);
            if (!res.IsSuccessStatusCode || reply?.Error is not null)
                return new(null, reply?.Error ?? $"The license API at {BaseUrl} answered HTTP {(int)res.StatusCode}.");
            return new(reply?.Record);
        }
        catch (HttpRequestException e)
        {
            return new(null, $"Couldn't reach the license API at {BaseUrl}: {e.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new(null, $"The license API at {BaseUrl} didn't answer in time.");
        }
        catch (JsonException)
        {
            return new(null, $"The license API at {BaseUrl} sent an unreadable reply.");
        }
    }

    /// <summary>
    /// Verifies every 2 seconds until a record arrives, the API fails, or <paramref name="timeout"/>
    /// passes (after checkout the webhook may take a moment to register the subscription).
    /// </summary>
    public async Task<EntitlementLookup> WaitAsync(string? customerId, string? subscriptionId, TimeSpan timeout,
        string? transactionId = null, CancellationToken ct = default)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            var lookup = await VerifyAsync(customerId, subscriptionId, transactionId, ct);
            if (lookup.Record is not null || lookup.FatalError is not null || DateTime.UtcNow + TimeSpan.FromSeconds(2) > deadline)
                return lookup;
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }

    /// <summary>Stores the server's answer: ids it knows, the price, the status and when it was checked.</summary>
    public static void Apply(IAppSettings settings, EntitlementRecord record)
    {
        if (!string.IsNullOrWhiteSpace(record.CustomerId)) settings.PaddleCustomerId = record.CustomerId;
        if (!string.IsNullOrWhiteSpace(record.SubscriptionId)) settings.PaddleSubscriptionId = record.SubscriptionId;
        if (!string.IsNullOrWhiteSpace(record.TransactionId)) settings.PaddleTransactionId = record.TransactionId;
        if (!string.IsNullOrWhiteSpace(record.PriceId)) settings.PaddlePriceId = record.PriceId;
        if (string.IsNullOrWhiteSpace(settings.AccountEmail) && !string.IsNullOrWhiteSpace(record.Email))
            settings.AccountEmail = record.Email;
        settings.SubscriptionStatus = record.Status ?? "none";
        settings.SubscriptionLastChecked = DateTime.UtcNow.ToString("o");
        settings.Save();
    }
}
