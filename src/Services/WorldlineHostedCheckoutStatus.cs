/*
 * Holds hosted checkout status strings: still in progress, a payment created, or cancelled by the
 * consumer.
 */
using MelveVo.Plugin.Payments.WorldlinePayment.Domain;
using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Services
{
    public static class WorldlineHostedCheckoutStatus
    {
        public const string InProgress = "IN_PROGRESS";
        public const string PaymentCreated = "PAYMENT_CREATED";
        public const string CancelledByConsumer = "CANCELLED_BY_CONSUMER";
    }
}
