namespace MelveVo.Plugin.Payments.WorldlinePayment.Helpers;

/// <summary>
/// Names that identify the plugin: its system name, folder, version and the prefix of its own keys
/// </summary>
public static class PluginLog
{
    /// <summary>
    /// The plugin's system name, as in plugin.json
    /// </summary>
    public const string SystemName = "MelveVo.Payments.WorldlinePayment";

    /// <summary>
    /// The plugin's folder (the root of its views and of its log file)
    /// </summary>
    public const string Folder = "~/Plugins/" + SystemName;

    /// <summary>
    /// The plugin's version, as in plugin.json
    /// </summary>
    public const string ReleaseVersion = "1.0.0";

    /// <summary>
    /// Prefix of the plugin's keys, routes and headers (valid in a URL segment, a header name and a key)
    /// </summary>
    public const string LogPrefix = "Worldline-";
}
