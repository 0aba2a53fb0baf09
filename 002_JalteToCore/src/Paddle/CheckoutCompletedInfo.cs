namespace JalteTo.Core.Paddle;

/// <summary>
/// The Paddle ids a checkout yields: transaction, subscription, customer, price and product.
/// Events arrive piecemeal, so partial copies are merged.
/// </summary>
public sealed record CheckoutCompletedInfo
{
    public string? TransactionId { get; init; }
    public string? SubscriptionId { get; init; }
    public string? CustomerId { get; init; }
    public string? PriceId { get; init; }
    public string? ProductId { get; init; }
    public string? Status { get; init; }
    /// <summary>The event or URL the ids were read from.</summary>
    public string? RawJson { get; init; }

    public bool HasTransaction => !string.IsNullOrWhiteSpace(TransactionId);

    /// <summary>
    /// This copy's non-blank values win; blanks are filled from <paramref name="other"/>.
    /// </summary>
    public CheckoutCompletedInfo Merge(CheckoutCompletedInfo? other) => other is null ? this : new()
    {
        TransactionId = Pick(TransactionId, other.TransactionId),
        SubscriptionId = Pick(SubscriptionId, other.SubscriptionId),
        CustomerId = Pick(CustomerId, other.CustomerId),
        PriceId = Pick(PriceId, other.PriceId),
        ProductId = Pick(ProductId, other.ProductId),
        Status = Pick(Status, other.Status),
        RawJson = Pick(RawJson, other.RawJson),
    };

    /// <summary>One line for the checkout log, e.g. "Checkout: txn=txn_1 sub=- customer=ctm_2 …".</summary>
    public string Summary() =>
        $"Checkout: txn={TransactionId ?? "-"} sub={SubscriptionId ?? "-"} customer={CustomerId ?? "-"} " +
        $"price={PriceId ?? "-"} product={ProductId ?? "-"} status={Status ?? "-"}";

    private static string? Pick(string? mine, string? theirs) => string.IsNullOrWhiteSpace(mine) ? theirs : mine;
}
