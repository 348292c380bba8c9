namespace MelveVo.Plugin.Payments.WorldlinePayment.Services.Api;

/// <summary>
/// Conversion of amounts in the primary store currency into the currency of a payment
/// </summary>
public struct CurrencyConversion
{
    /// <summary>
    /// Rate from the primary store currency to the payment currency
    /// </summary>
    public decimal rate;
}
