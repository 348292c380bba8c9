namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain.Domains;

/// <summary>
/// Known Worldline request errors, each given as the request property path (or its prefix) that the
/// error's propertyName names, as <c>WorldlineException.Concerns</c> compares them
/// </summary>
public static class Errors
{
    /// <summary>
    /// The account has no credentials for the shopping cart lines
    /// </summary>
    public const string AccountCredentialsNotFound = "order.shoppingCart";

    /// <summary>
    /// The integration is not configured for the order discount
    /// </summary>
    public const string IntegrationIsNotConfiguredCorrectly = "order.discount";

    /// <summary>
    /// The merchant configuration does not allow the shipping cost detail
    /// </summary>
    public const string ThereIsABasicCredentialErrorPleaseVerifyTheMerchantConfigurationInGUI = "order.shipping.shippingCost";

    /// <summary>
    /// The shipping details of the order are incomplete
    /// </summary>
    public const string IncompleteOrderData = "order.shipping";

    /// <summary>
    /// Generic validation error on the customer's device data
    /// </summary>
    public const string GenericThereWasAValidationErrorCheckApiTraceOrServerLogForDetails = "order.customer.device";

    /// <summary>
    /// Missing city of the billing address
    /// </summary>
    public const string MissingValueForCity = "order.customer.billingAddress.city";

    /// <summary>
    /// Missing title of the customer's name
    /// </summary>
    public const string MissingValueForTitle = "order.customer.personalInformation.name.title";

    /// <summary>
    /// Missing first name of the customer
    /// </summary>
    public const string MissingValueForFirstname = "order.customer.personalInformation.name.firstName";

    /// <summary>
    /// Missing language code (locale) of the customer
    /// </summary>
    public const string MissingValueForLanguagecode = "order.customer.locale";

    /// <summary>
    /// The merchant customer id is not unique
    /// </summary>
    public const string NotUniqueMerchantcustomerid = "order.customer.merchantCustomerId";
}
