/*
 * Enumerates payment states, numbered in steps of ten from Open to Failed.
 */
namespace MelveVo.Plugin.Payments.WorldlinePayment.Services
{
    public enum WorldlinePaymentState
    {
        Open = 0,
        Pending = 10,
        Authorized = 20,
        CaptureRequested = 30,
        Paid = 40,
        Refunded = 50,
        Failed = 60
    }
}
