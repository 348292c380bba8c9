/*
 * Resolves the virtual path of a payment view by trying the working theme's folder and then
 * DefaultClean, first under the fixed plugin path and then under PluginLog.Folder. The chosen path
 * is cached per theme name and file name through the static cache manager, so the file-existence
 * checks run only while no entry is cached. Services are resolved through EngineContext on each
 * call.
 */
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Themes;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Helpers;

public class ResolveViewPathHelper
{
    public static async Task<string> GetViewPathAsync(string viewname)
    {
        // The extension test ignores case, so "Info.CSHTML" is left as is while "Info" becomes
        // "Info.cshtml".
        if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
        {
            viewname += ".cshtml";
        }


        return await GetThemesPathAsync(viewname);

    }

    public static async Task<string> GetThemesPathAsync(string file)
    {
        var themeContext = EngineContext.Current.Resolve<IThemeContext>();
        var currentThemeName = await themeContext.GetWorkingThemeNameAsync();
        var staticCacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
        var key = staticCacheManager.PrepareKeyForDefaultCache(Infrastructure.Cache.ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);

        return await staticCacheManager.GetAsync(key, () =>
        {
            var fileProvider = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();
            var filepath = "~/Plugins/MelveVo.Payments.WorldlinePayment/Themes/" + currentThemeName + "/Views/Payment/" + file;
            if (!fileProvider.FileExists(fileProvider.MapPath(filepath)))
            {
                filepath = "~/Plugins/MelveVo.Payments.WorldlinePayment/Themes/DefaultClean/Views/Payment/" + file;
                if (!fileProvider.FileExists(fileProvider.MapPath(filepath)))
                {
                    filepath = Helpers.PluginLog.Folder + "/Themes/" + currentThemeName + "/Views/Payment/" + file;
                    if (!fileProvider.FileExists(fileProvider.MapPath(filepath)))
                    {
                        // The last candidate is not checked for existence, so a path is returned
                        // even when no file exists, and that path is cached like any other.
                        filepath = Helpers.PluginLog.Folder + "/Themes/DefaultClean/Views/Payment/" + file;
                    }
                }
            }

            return filepath;
        });
    }
}
