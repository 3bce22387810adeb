using DravoLix.Core.Licensing.Purchase;

namespace DravoLix.Core.Licensing;

/// <summary>
/// The addresses a buyer is sent to: the plans page, and the checkout for one chosen plan. The surface that
/// sent the buyer travels in the URL fragment, as <see cref="CheckoutReference.BuyUrl"/> writes it.
/// </summary>
public static class LicenseCheckout
{
    public const string PlansUrl = "https://licensing.example/suite";

    /// <summary>The checkout used when the plans document named none.</summary>
    public const string DefaultBuyUrl = "https://vendor.example/dravolix/buy/";

    /// <summary>The plans page, tagged with the surface when it is a valid token.</summary>
    public static string PlansUrlFor(string? surface)
        => CheckoutReference.SurfaceToken(surface) is { } s ? PlansUrl + "#s=" + s : PlansUrl;

    /// <summary>The checkout for one plan, carrying the claim, the arm code and the surface.</summary>
    public static string BuyUrlFor(string planId, string? claim, string? arm, string? surface, string? buyUrl = null)
        => CheckoutReference.BuyUrl(buyUrl ?? DefaultBuyUrl, planId, claim, arm, surface);
}
