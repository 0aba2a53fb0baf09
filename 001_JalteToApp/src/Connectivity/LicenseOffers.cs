using JalteTo.Core.License.Session;

namespace JalteTo.App.Connectivity;

/// <summary>The offers the lock card links to.</summary>
public static class LicenseOffers
{
    /// <summary>
    /// What "View plans" opens in the browser: the default offer, whose CheckoutUrl is the pricing
    /// page of the local checkout host (the plans and Paddle prices of this copy's configuration).
    /// It stays empty when checkout isn't set up here or the host can't start, and the caller then
    /// opens the in-app Subscribe step.
    /// </summary>
    public static PlanOffer Test
    {
        get
        {
            var offer = PlanCatalog.Fallback(PlanCatalog.Defaults());
            try
            {
                if (App.Current.Paddle.HasToken)
                {
                    App.Current.EnsureCheckoutServer();
                    offer.CheckoutUrl = App.Current.CheckoutServer?.PricingUrl ?? string.Empty;
                }
            }
            catch (System.Net.HttpListenerException) { }
            return offer;
        }
    }
}
