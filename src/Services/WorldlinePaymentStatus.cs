/*
 * Maps Worldline payment status strings, with an optional status category as fallback, onto a
 * WorldlinePaymentState, and derives yes/no checks from that state. Comparisons trim the input and
 * ignore case. GetState tries the exact status first, then the category, and returns Open when
 * neither is recognised, so unknown or missing values count as neither success nor failure. Every
 * predicate goes through the response overload, which treats a null response as Open.
 */
namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

using MelveVo.Plugin.Payments.WorldlinePayment.Domain.Api;

public static class WorldlinePaymentStatus
{
    public const string Created = "CREATED";
    public const string Redirected = "REDIRECTED";
    public const string AuthorizationRequested = "AUTHORIZATION_REQUESTED";
    public const string PendingPayment = "PENDING_PAYMENT";
    public const string PendingCompletion = "PENDING_COMPLETION";
    public const string PendingApproval = "PENDING_APPROVAL";
    public const string PendingFraudApproval = "PENDING_FRAUD_APPROVAL";
    public const string PendingCapture = "PENDING_CAPTURE";
    public const string CaptureRequested = "CAPTURE_REQUESTED";
    public const string Captured = "CAPTURED";
    public const string Cancelled = "CANCELLED";
    public const string Rejected = "REJECTED";
    public const string RejectedCapture = "REJECTED_CAPTURE";
    public const string RefundRequested = "REFUND_REQUESTED";
    public const string Refunded = "REFUNDED";
    /// <summary>
    /// Some category values share a status spelling (CREATED, PENDING_PAYMENT, REFUNDED), but they
    /// are read only in the second switch of GetState.
    /// </summary>
    public const string CategoryCreated = "CREATED";
    public const string CategoryUnsuccessful = "UNSUCCESSFUL";
    public const string CategoryPendingPayment = "PENDING_PAYMENT";
    public const string CategoryPendingMerchant = "PENDING_MERCHANT";
    public const string CategoryPendingThirdParty = "PENDING_CONNECT_OR_3RD_PARTY";
    public const string CategoryCompleted = "COMPLETED";
    public const string CategoryReversed = "REVERSED";
    public const string CategoryRefunded = "REFUNDED";

    /// <summary>
    /// Only the actual status is null-guarded and trimmed, and expected is used as given, so "
    /// captured " matches Captured.
    /// </summary>
    public static bool Is(string status, string expected)
    {
        return string.Equals((status ?? string.Empty).Trim(), expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Null becomes an empty string, which matches no case in GetState and so ends up as Open.
    /// </summary>
    public static string Normalize(string status)
    {
        return (status ?? string.Empty).Trim().ToUpperInvariant();
    }

    public static WorldlinePaymentState GetState(string status, string statusCategory = null)
    {
        // The status takes priority over the category. For example, status "REDIRECTED" with
        // category "COMPLETED" returns Open, because the first switch returns before the category
        // is read.
        switch (Normalize(status))
        {
            case Captured:
                return WorldlinePaymentState.Paid;
            case CaptureRequested:
                return WorldlinePaymentState.CaptureRequested;
            case PendingCapture:
                return WorldlinePaymentState.Authorized;
            case Refunded:
            case RefundRequested:
                return WorldlinePaymentState.Refunded;
            case Rejected:
            case RejectedCapture:
            case Cancelled:
                return WorldlinePaymentState.Failed;
            case Created:
            case Redirected:
                return WorldlinePaymentState.Open;
            case PendingPayment:
            case PendingApproval:
            case AuthorizationRequested:
            case PendingCompletion:
            case PendingFraudApproval:
                return WorldlinePaymentState.Pending;
        }

        // Reached only for an empty or unrecognised status. A CREATED category has no case here
        // and falls through to Open.
        switch (Normalize(statusCategory))
        {
            case CategoryCompleted:
                return WorldlinePaymentState.Paid;
            case CategoryPendingMerchant:
                return WorldlinePaymentState.Authorized;
            case CategoryRefunded:
                return WorldlinePaymentState.Refunded;
            case CategoryUnsuccessful:
            case CategoryReversed:
                return WorldlinePaymentState.Failed;
            case CategoryPendingPayment:
            case CategoryPendingThirdParty:
                return WorldlinePaymentState.Pending;
        }

        return WorldlinePaymentState.Open;
    }

    public static WorldlinePaymentState GetState(WorldlinePaymentResponse payment)
    {
        if (payment == null)
        {
            return WorldlinePaymentState.Open;
        }

        // If StatusOutput is null, the category is null and only the status decides the state.
        return GetState(payment.Status, payment.StatusOutput?.StatusCategory);
    }

    /// <summary>
    /// Refunded, which includes a REFUND_REQUESTED status, counts as success alongside the
    /// authorized, capture-requested and paid states.
    /// </summary>
    public static bool IsSuccess(WorldlinePaymentResponse payment)
    {
        switch (GetState(payment))
        {
            case WorldlinePaymentState.Authorized:
            case WorldlinePaymentState.CaptureRequested:
            case WorldlinePaymentState.Paid:
            case WorldlinePaymentState.Refunded:
                return true;
        }

        return false;
    }

    public static bool IsFailure(WorldlinePaymentResponse payment)
    {
        return GetState(payment) == WorldlinePaymentState.Failed;
    }

    /// <summary>
    /// Adds Pending to the success states, so Failed and Open payments are not treated as started.
    /// </summary>
    public static bool IsStarted(WorldlinePaymentResponse payment)
    {
        return IsSuccess(payment) || GetState(payment) == WorldlinePaymentState.Pending;
    }

    /// <summary>
    /// Also true for a null response or an unrecognised status, because GetState falls back to
    /// Open.
    /// </summary>
    public static bool IsOpen(WorldlinePaymentResponse payment)
    {
        return GetState(payment) == WorldlinePaymentState.Open;
    }
}
