// Stand-in for the plugin's licence server, which can't be had: it always refuses.
namespace LicenceServer;

/// <summary>
/// The licence server's answer to a request
/// </summary>
/// <param name="Accepted">Whether the server granted the request</param>
/// <param name="Reason">Why the server refused (empty when accepted)</param>
/// <param name="ValidUntil">End of the licence or trial period granted (none when refused)</param>
public record LicenceAnswer(bool Accepted, string Reason, DateTime? ValidUntil = null)
{
    /// <summary>
    /// A refusal with its reason
    /// </summary>
    public static LicenceAnswer Refused(string reason) => new(false, reason);
}
