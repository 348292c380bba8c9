/*
 * Enumerations for checkout settings: authorize only or also capture, when the order is created,
 * and direct or hosted payment.
 */
namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain
{
    public enum TransactMode
    {
        Authorize = 0,
        AuthorizeAndCapture = 2
    }

    public enum CreateOrderMode
    {
        BeforePayment = 0,
        AfterPayment = 2
    }

    public enum PaymentFlow
    {
        DirectCheckout = 0,
        HostedCheckout = 10
    }
}
