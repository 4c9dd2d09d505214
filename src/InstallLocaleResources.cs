using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple;

/// <summary>
/// Installs and removes the plug-in's locale resources
/// </summary>
public static class InstallLocaleResources
{
    private const string Prefix = "Admin.MelveVo.ExternalAuth.";

    private static Dictionary<string, string> Resources => new()
    {
        [Prefix + PluginLog.SystemName + ".TeamId"] = "Team ID",
        [Prefix + PluginLog.SystemName + ".ClientId"] = "Client ID",
        [Prefix + PluginLog.SystemName + ".KeyId"] = "Key ID",
        [Prefix + PluginLog.SystemName + ".PrivateKey"] = "Private key",
        [Prefix + PluginLog.SystemName + ".ReturnURL"] = "Redirect URI",
        [Prefix + PluginLog.SystemName + ".IsActive"] = "Active",
        [Prefix + PluginLog.SystemName + ".showDebugInfo"] = "Write debug information to the log",
        [Prefix + PluginLog.SystemName + ".SerialNumber"] = "Serial number",
        [Prefix + PluginLog.SystemName + ".StoreUrl"] = "Store URL"
    };

    /// <summary>
    /// Adds the resources
    /// </summary>
    public static Task InstallAsync() =>
        EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);

    /// <summary>
    /// Adds the resources that are still missing
    /// </summary>
    public static async Task UpdateAsync()
    {
        var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
        var missing = new Dictionary<string, string>();
        foreach (var (name, value) in Resources)
        {
            //a missing resource comes back as its own name
            if (await localizationService.GetResourceAsync(name) == name)
                missing[name] = value;
        }

        if (missing.Count > 0)
            await localizationService.AddOrUpdateLocaleResourceAsync(missing);
    }

    /// <summary>
    /// Removes the resources of the named plug-in
    /// </summary>
    public static Task UnInstallAsync(string systemName) =>
        EngineContext.Current.Resolve<ILocalizationService>().DeleteLocaleResourcesAsync(Prefix + systemName + ".");
}
