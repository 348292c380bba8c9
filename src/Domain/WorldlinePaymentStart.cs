using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain;

/// <summary>
/// The outcome of starting a payment: the reference to store on the order and, when there is one,
/// where to send the customer.
/// </summary>
public class WorldlinePaymentStart
{
    public WorldlinePaymentReference Reference { get; set; }

    public string RedirectUrl { get; set; }

    public WorldlinePaymentResponse Payment { get; set; }

    /// <summary>
    /// The merchant reference attached to the payment.
    /// </summary>
    public string MerchantReference { get; set; }

    public WorldlineAmountOfMoney Amount { get; set; }

    public string Status => Payment?.Status;

    public bool HasRedirect => !string.IsNullOrWhiteSpace(RedirectUrl);
}
