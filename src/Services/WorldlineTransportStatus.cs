namespace MelveVo.Plugin.Payments.WorldlinePayment.Services;

/// <summary>
/// Statuses of a <see cref="WorldlineException"/> that Worldline did not give
/// </summary>
public static class WorldlineTransportStatus
{
    /// <summary>
    /// The request did not reach Worldline or got no answer (transport failure)
    /// </summary>
    public const int Unavailable = 0;
}
