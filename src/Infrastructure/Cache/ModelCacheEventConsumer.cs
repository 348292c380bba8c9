/*
 * Cache key template for resolved view paths, keyed by theme name and view file.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.WorldlinePayment.Infrastructure.Cache;

public class ModelCacheEventConsumer
{
    public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";

    public static CacheKey THEMES_PATH_CacheKey => new CacheKey(THEMES_PATH);
}
