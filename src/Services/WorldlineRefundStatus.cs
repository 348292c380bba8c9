/*
 * Decides whether a refund status counts as accepted, reusing the trimmed, case-insensitive
 * comparison from the payment status class.
 */
namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

public static class WorldlineRefundStatus
{
    public const string RefundRequested = "REFUND_REQUESTED";
    public const string Refunded = "REFUNDED";
    public const string Rejected = "REJECTED";
    public const string Cancelled = "CANCELLED";

    /// <summary>
    /// Requested and completed refunds both count as accepted. Rejected, Cancelled and unknown
    /// values return false.
    /// </summary>
    public static bool IsAccepted(string status)
    {
        return WorldlinePaymentStatus.Is(status, RefundRequested) ||
            WorldlinePaymentStatus.Is(status, Refunded);
    }
}
