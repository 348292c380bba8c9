using System.Globalization;
using System.Text;
using LicenceServer;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.WorldlinePayment;

/// <summary>
/// Client of the plugin's licence server: registers the serial number of the settings for the store,
/// asks for trial extensions and gives the licence status and its message. A refusal of the server is
/// reported through <see cref="GetErrors"/>, never thrown.
/// </summary>
public class TestDataPlugin
{
    #region Fields

    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    private readonly LicenceService _licenceServer = new();
    private readonly List<string> _errors = [];
    private readonly StringBuilder _debug = new();
    private LicenseStatus? _status;
    private DateTime? _trialPeriodEnd;

    #endregion

    #region Ctor

    public TestDataPlugin(ILocalizationService localizationService,
        ISettingService settingService,
        IWebHelper webHelper)
    {
        _localizationService = localizationService;
        _settingService = settingService;
        _webHelper = webHelper;
    }

    #endregion

    #region Utilities

    private async Task<string> GetSerialNumberAsync()
    {
        var settings = await _settingService.LoadSettingAsync<WorldlinePaymentSettings>();

        return settings.SerialNumber?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Sends a request to the licence server; a failure to reach it counts as a refusal
    /// </summary>
    private async Task<LicenceAnswer> AskAsync(string request, Func<Task<LicenceAnswer>> send)
    {
        LicenceAnswer answer;
        try
        {
            answer = await send() ?? LicenceAnswer.Refused("The licence server gave no answer.");
        }
        catch (Exception ex)
        {
            answer = LicenceAnswer.Refused(ex.Message);
        }

        _debug.AppendLine($"Licence {request}: {(answer.Accepted ? "accepted" : "refused")} {answer.Reason}".TrimEnd());

        return answer;
    }

    /// <summary>
    /// Registers the serial number of the settings and keeps the resulting status
    /// </summary>
    private async Task<LicenceAnswer> RegisterAsync()
    {
        var serialNumber = await GetSerialNumberAsync();
        if (string.IsNullOrEmpty(serialNumber))
        {
            _status = LicenseStatus.Unregistered;
            return null;
        }

        var storeUrl = await GetStoreUrlAsync();
        var answer = await AskAsync($"registration of {storeUrl}", () => _licenceServer.RegisterAsync(serialNumber, storeUrl));

        _status = answer.Accepted ? LicenseStatus.Registered : LicenseStatus.BadSerialNumber;
        if (answer.Accepted)
            _trialPeriodEnd = null;

        return answer;
    }

    private async Task AddErrorAsync(string resourceName, string reason)
    {
        _errors.Add(string.Format(await _localizationService.GetResourceAsync(resourceName), reason));
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the licence status: unregistered without a serial number, otherwise the server's verdict on it
    /// </summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        if (!_status.HasValue)
            await RegisterAsync();

        return _status!.Value;
    }

    /// <summary>
    /// Gets the URL of the store the licence is registered for
    /// </summary>
    public Task<string> GetStoreUrlAsync()
    {
        return Task.FromResult(_webHelper.GetStoreLocation());
    }

    /// <summary>
    /// Gets the end of the trial period granted by the server (empty when none was granted)
    /// </summary>
    public string GetTrialPeriodEnd()
    {
        return _trialPeriodEnd?.ToString("d", CultureInfo.CurrentCulture) ?? string.Empty;
    }

    /// <summary>
    /// Gets a value indicating whether a request to the licence server failed
    /// </summary>
    public bool HasErrors()
    {
        return _errors.Any();
    }

    /// <summary>
    /// Gets the localized errors of the requests to the licence server
    /// </summary>
    public IEnumerable<string> GetErrors()
    {
        return _errors;
    }

    /// <summary>
    /// Registers the serial number of the settings again (after it was saved)
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        var answer = await RegisterAsync();

        if (answer is { Accepted: false })
            await AddErrorAsync(WorldlineLocaleResourceNames.LicenceRegistrationRefused, answer.Reason);
    }

    /// <summary>
    /// Asks the licence server to extend the trial period of the store
    /// </summary>
    /// <returns>True when the server extended it</returns>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        var storeUrl = await GetStoreUrlAsync();
        var answer = await AskAsync($"trial extension for {storeUrl}", () => _licenceServer.ExtendTrialAsync(storeUrl));

        if (!answer.Accepted)
        {
            await AddErrorAsync(WorldlineLocaleResourceNames.LicenceTrialRefused, answer.Reason);
            return false;
        }

        _trialPeriodEnd = answer.ValidUntil;
        return true;
    }

    /// <summary>
    /// Gets the trace of the requests to the licence server
    /// </summary>
    public string GetDebug()
    {
        return _debug.ToString();
    }

    /// <summary>
    /// Gets the localized message about the licence status (empty when registered)
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        if (status == LicenseStatus.Registered)
            return string.Empty;

        return await _localizationService.GetResourceAsync(WorldlineLocaleResourceNames.LicenceStatusPrefix + status);
    }

    #endregion
}
