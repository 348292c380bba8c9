namespace MelveVo.Plugin.Payments.WorldlinePayment.Domain;

/// <summary>
/// The merchant credentials required to talk to Worldline's Platform API over HMAC.
/// </summary>
public class WorldlineCredentials
{
    public string MerchantId { get; set; }

    public string ApiKey { get; set; }

    public string ApiSecret { get; set; }

    public bool UseSandbox { get; set; }

    public bool IsComplete => !string.IsNullOrWhiteSpace(MerchantId)
        && !string.IsNullOrWhiteSpace(ApiKey)
        && !string.IsNullOrWhiteSpace(ApiSecret);

    public string ApiBaseUrl => WorldlineDefaults.GetApiBaseUrl(UseSandbox);

    /// <summary>
    /// A stable key fragment keyed on sandbox mode and merchant. The API key and secret are left out.
    /// </summary>
    public string CacheKeyPart => (UseSandbox ? "sandbox" : "live") + "|" + (MerchantId ?? "").Trim().ToLowerInvariant();
}
