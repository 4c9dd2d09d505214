/*
 * Registers Sign in with Apple as a nopCommerce external authentication plugin. It gives the admin
 * the configuration page URL and names the view component that renders the public sign-in view.
 * Install and uninstall keep three things in step: the plugin's own settings record, its entry in
 * the store's list of active external authentication methods, and its localized text resources.
 * Uninstall undoes these steps in roughly reverse order before calling the base implementation.
 */
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Components;
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Logger;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Authentication.External;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using System.Threading.Tasks;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple;

/// <summary>
/// Signin With Apple external authentication method
/// </summary>
public class SignInWithAppleMethod : BasePlugin, IExternalAuthenticationMethod
{
    private readonly IWebHelper _webHelper;

    public SignInWithAppleMethod(IWebHelper webHelper)
    {
        _webHelper = webHelper;
    }

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        // The configuration path is appended directly to the store location, so it must join that
        // URL without a doubled or missing separator.
        return _webHelper.GetStoreLocation() + PluginLog.ConfigurationControllerPath;
    }

    /// <summary>
    /// Gets the type of component which should recieve the widget invoke
    /// </summary>
    public System.Type GetPublicViewComponent()
    {
        return typeof(SignInWithAppleAuthenticationViewComponent);
    }

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        var settingService = EngineContext.Current.Resolve<ISettingService>();
        // Stores a settings object with every property at its default value, so later loads find a
        // record to read.
        await settingService.SaveSettingAsync(new SignInWithAppleSettings());

        var externalAuthenticationSettings = EngineContext.Current.Resolve<ExternalAuthenticationSettings>();
        // The membership check keeps a reinstall from adding the system name twice, and the
        // settings are saved only when the list actually changed.
        if (!externalAuthenticationSettings.ActiveAuthenticationMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            externalAuthenticationSettings.ActiveAuthenticationMethodSystemNames.Add(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(externalAuthenticationSettings);
        }

        //locales
        await InstallLocaleResources.InstallAsync();

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        //locales
        await InstallLocaleResources.UnInstallAsync(PluginLog.SystemName);

        var settingService = EngineContext.Current.Resolve<ISettingService>();
        await settingService.DeleteSettingAsync<SignInWithAppleSettings>();

        var externalAuthenticationSettings = EngineContext.Current.Resolve<ExternalAuthenticationSettings>();
        if (externalAuthenticationSettings.ActiveAuthenticationMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            externalAuthenticationSettings.ActiveAuthenticationMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await settingService.SaveSettingAsync(externalAuthenticationSettings);
        }

        await base.UninstallAsync();
    }
}
