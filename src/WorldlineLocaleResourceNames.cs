namespace MelveVo.Plugin.Payments.WorldlinePayment;

/// <summary>
/// Names of the locale resources of the configuration page and of the licence
/// </summary>
public static class WorldlineLocaleResourceNames
{
    private const string Prefix = "Plugins.Payments.WorldlinePayment.Configuration.";

    private const string LicencePrefix = "Plugins.Payments.WorldlinePayment.Licence.";

    public const string WebhookRouteDeprecated = Prefix + "WebhookRouteDeprecated";

    public const string EnabledMethodsRequired = Prefix + "EnabledMethodsRequired";

    public const string CredentialsRequired = Prefix + "CredentialsRequired";

    public const string WebhookSecretRequired = Prefix + "WebhookSecretRequired";

    /// <summary>
    /// Takes the error as {0}
    /// </summary>
    public const string ProductsFailed = Prefix + "ProductsFailed";

    public const string NoProducts = Prefix + "NoProducts";

    /// <summary>
    /// Takes the list of currencies as {0}
    /// </summary>
    public const string CurrencyNoProducts = Prefix + "CurrencyNoProducts";

    public const string ConnectionTest = Prefix + "ConnectionTest";

    public const string ConnectionLive = Prefix + "ConnectionLive";

    /// <summary>
    /// Takes the error as {0}
    /// </summary>
    public const string ConnectionFailed = Prefix + "ConnectionFailed";

    /// <summary>
    /// Prefix of the message of each licence status (followed by the status name)
    /// </summary>
    public const string LicenceStatusPrefix = LicencePrefix + "Status.";

    /// <summary>
    /// Takes the licence server's reason as {0}
    /// </summary>
    public const string LicenceRegistrationRefused = LicencePrefix + "RegistrationRefused";

    /// <summary>
    /// Takes the licence server's reason as {0}
    /// </summary>
    public const string LicenceTrialRefused = LicencePrefix + "TrialRefused";
}
