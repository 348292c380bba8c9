namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

/// <summary>
/// The countries of the sample markets ("CC|CUR" entries of <see cref="WorldlineDefaults.SampleMarkets"/>)
/// </summary>
public static class SupportedWorldlinePaymentProductCountries
{
    /// <summary>
    /// Two-letter country codes (case-insensitive)
    /// </summary>
    public static IReadOnlySet<string> Countries { get; } = WorldlineDefaults.SampleMarkets
        .Select(market => market.Split('|')[0].Trim())
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
