namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

/// <summary>
/// The currencies of the sample markets ("CC|CUR" entries of <see cref="WorldlineDefaults.SampleMarkets"/>)
/// </summary>
public static class SupportedWorldlinePaymentProductCurrencies
{
    /// <summary>
    /// Currency codes (case-insensitive)
    /// </summary>
    public static IReadOnlySet<string> Currencies { get; } = WorldlineDefaults.SampleMarkets
        .Select(market => market.Split('|'))
        .Where(parts => parts.Length > 1)
        .Select(parts => parts[1].Trim())
        .ToHashSet(StringComparer.OrdinalIgnoreCase);
}
