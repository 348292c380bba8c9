namespace MelveVo.Plugin.Payments.WorldlinePayment;

/// <summary>
/// Names of the locale resources shown to the customer by the payment controller
/// </summary>
public static class ResourceKeys
{
    private const string Prefix = "Plugins.Payments.WorldlinePayment.Payment.";

    public const string PaymentCancelledMessage = Prefix + "PaymentCancelled";

    public const string AuthorizationDeclinedMessage = Prefix + "AuthorizationDeclined";

    public const string FinishingOrderPaymentPendingMessage = Prefix + "FinishingOrderPaymentPending";

    public const string AuthorizationFailedNoCartMessage = Prefix + "AuthorizationFailedNoCart";

    public const string AuthorizationFailedNoOrderAmountMessage = Prefix + "AuthorizationFailedNoOrderAmount";

    public const string AuthorizationFailedAfterPaymentMessage = Prefix + "AuthorizationFailedAfterPayment";

    /// <summary>
    /// Takes the detail of the failure as {0}
    /// </summary>
    public const string AuthorizationFailedAfterPaymentAddingDetailMessage = Prefix + "AuthorizationFailedAfterPaymentAddingDetail";

    /// <summary>
    /// Takes the reason as {0}
    /// </summary>
    public const string ErrorWhileProcessingReasonMessage = Prefix + "ErrorWhileProcessingReason";

    public const string AuthorizationFailedErrorMessage = Prefix + "AuthorizationFailedError";

    /// <summary>
    /// Takes the order number as {0} and the payment status as {1}
    /// </summary>
    public const string OrderAlreadyFinishedMessage = Prefix + "OrderAlreadyFinished";

    /// <summary>
    /// Takes the reason as {0}
    /// </summary>
    public const string TheAuthorizationHasNotBeenApprovedAndhasbeenDeclinedMessage = Prefix + "AuthorizationNotApprovedDeclined";

    public const string ReturnToCheckoutMessage = Prefix + "ReturnToCheckout";

    public const string BillingAddressNotSetMessage = Prefix + "BillingAddressNotSet";

    public const string NoPaymentMethodUserMessage = Prefix + "NoPaymentMethod";

    /// <summary>
    /// Takes the error as {0}
    /// </summary>
    public const string FatalErrorMessage = Prefix + "FatalError";

    /// <summary>
    /// Takes the customer guid as {0}
    /// </summary>
    public const string CustomerNotFoundMessage = Prefix + "CustomerNotFound";

    public const string BackToDetailsMessage = Prefix + "BackToDetails";

    public const string BackToCartMessage = Prefix + "BackToCart";

    public const string NoDetailsMessage = Prefix + "NoDetails";

    public const string CancelledPaymentMessage = Prefix + "CancelledPayment";

    /// <summary>
    /// Takes the error as {0}
    /// </summary>
    public const string AuthorizationFailedMessage = Prefix + "AuthorizationFailed";

    /// <summary>
    /// Takes the order number as {0}
    /// </summary>
    public const string PaymentAlreadyFinishedMessage = Prefix + "PaymentAlreadyFinished";
}
