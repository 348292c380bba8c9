namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

/// <summary>
/// Values of the payment method of a Worldline payment product
/// </summary>
public static class WorldlinePaymentMethodType
{
    /// <summary>
    /// A product paid on a page of a third party the customer is redirected to
    /// </summary>
    public const string Redirect = "redirect";
}
