// Stand-in for the plugin's licence server, which can't be had: it always refuses.
namespace LicenceServer;

/// <summary>
/// The licence server of the plugin, as its client sees it. This stand-in refuses every request.
/// </summary>
public class LicenceService
{
    /// <summary>
    /// Registers a serial number for a store
    /// </summary>
    /// <param name="serialNumber">Serial number entered by the store owner</param>
    /// <param name="storeUrl">URL of the store</param>
    /// <returns>Always a refusal</returns>
    public Task<LicenceAnswer> RegisterAsync(string serialNumber, string storeUrl)
    {
        return Task.FromResult(string.IsNullOrWhiteSpace(serialNumber)
            ? LicenceAnswer.Refused("No serial number was given.")
            : LicenceAnswer.Refused("The serial number is not known to the licence server."));
    }

    /// <summary>
    /// Extends the trial period of a store
    /// </summary>
    /// <param name="storeUrl">URL of the store</param>
    /// <returns>Always a refusal</returns>
    public Task<LicenceAnswer> ExtendTrialAsync(string storeUrl)
    {
        return Task.FromResult(LicenceAnswer.Refused("The trial period of this store can not be extended."));
    }
}
