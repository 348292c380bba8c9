using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.WorldlinePayment;

/// <summary>
/// Represents an event consumer that adds the plugin's licence message to the system warnings
/// </summary>
public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _testDataPlugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin testDataPlugin)
    {
        _testDataPlugin = testDataPlugin;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var aboutLicense = await _testDataPlugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(aboutLicense))
            return;

        //add a model
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = $"{PluginLog.SystemName} - {aboutLicense}",
            DontEncode = true
        });
    }
}
