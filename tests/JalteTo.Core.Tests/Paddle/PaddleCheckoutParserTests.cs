/*
 * Checks parsing of checkout events posted as JSON. It covers naming the event, extracting the ids
 * of a completed checkout, and spotting the error that reports no default payment link.
 */
using JalteTo.Core.Paddle;

namespace JalteTo.Core.Tests.Paddle;

public class PaddleCheckoutParserTests
{
    [Fact]
    public void Completed_event_yields_the_ids_and_merges_with_earlier_ones()
    {
        var json = """{"name":"checkout.completed","data":{"status":"completed","transaction_id":"txn_01abc","customer":{"id":"ctm_01xyz"},"items":[{"price_id":"pri_01p","product":{"id":"pro_01q"}}]}}""";

        Assert.True(PaddleCheckoutParser.TryParseEvent(json, out var name, out var info));
        Assert.Equal("checkout.completed", name);
        // Merge keeps the new event's values and fills only the gaps from the older record. The
        // old transaction id is overridden, while the subscription id, absent from the event, is
        // taken.
        var merged = info!.Merge(new CheckoutCompletedInfo { TransactionId = "txn_old", SubscriptionId = "sub_01s" });
        Assert.Equal(("txn_01abc", "ctm_01xyz", "pri_01p", "pro_01q", "sub_01s", "completed"),
            (merged.TransactionId, merged.CustomerId, merged.PriceId, merged.ProductId, merged.SubscriptionId, merged.Status));
    }

    [Theory]
    [InlineData("""{"name":"checkout.error","error":{"code":"transaction_default_checkout_url_not_set"}}""", true, true)]
    [InlineData("""{"name":"checkout.loaded"}""", true, false)]
    [InlineData("""{"detail":"no name"}""", false, false)]
    [InlineData("not json", false, false)]
    public void Events_are_named_and_the_missing_payment_link_is_spotted(string json, bool isEvent, bool missingLink)
    {
        // Only the completed event yields info. Other named events parse as events with null info,
        // and text without a name, or not JSON at all, is not an event.
        Assert.Equal(isEvent, PaddleCheckoutParser.TryParseEvent(json, out _, out var info));
        Assert.Null(info);
        Assert.Equal(missingLink, PaddleCheckoutParser.IsMissingDefaultPaymentLink(json));
    }
}
