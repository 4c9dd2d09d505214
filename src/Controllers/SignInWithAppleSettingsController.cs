/*
 * Serves the admin configuration page for the Apple sign-in external authentication plugin, and
 * every action first checks the ManageExternalAuthenticationMethods permission. The GET Configure
 * action loads settings for the active store scope, builds the redirect URI from the store's URL
 * and adds licence details from the test-data helper. The POST action saves the credentials per
 * store, saves the serial number and debug flag for all stores, adds the plugin to the active
 * external-auth list or removes it, clears the setting caches and then renders the GET action's
 * result. The other actions clear or download the plugin's log file and request a trial extension,
 * and each one redirects back to Configure.
 */
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Logger;
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using Nop.Services.Security;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Linq.Expressions;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Controllers
{
    /// <summary>
    /// Represents a controller
    /// </summary>
    public class SignInWithAppleSettingsController : BaseAdminController
    {
        #region Fields

        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IStoreService _storeService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IPermissionService _permissionService;
        private readonly IWebHelper _webHelper;
        private readonly IStoreContext _storeContext;
        private readonly ExternalAuthenticationSettings _externalAuthenticationSettings;
        /// <summary>
        /// Supplies the licence status, store URL, trial end, licence messages and trial renewal;
        /// after a failed renewal its debug text and error list are read.
        /// </summary>
        private readonly TestDataPlugin testDataHelper;

        private readonly ZENDATRALogger _zendatraLogger;
        /// <summary>
        /// Starts true; LogMessage checks it before writing anything to the logger.
        /// </summary>
        private bool doLogging = true;

        #endregion

        #region Ctor

        public SignInWithAppleSettingsController(ISettingService settingService,
            IStaticCacheManager staticCacheManager, 
            IStoreService storeService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IPermissionService permissionService,
            IWebHelper webHelper,
            IStoreContext storeContext,
            ExternalAuthenticationSettings externalAuthenticationSettings,
            TestDataPlugin testData,
            ZENDATRALogger zendatraLogger)
        {
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _storeService = storeService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _permissionService = permissionService;
            _webHelper = webHelper;
            _storeContext = storeContext;
            _externalAuthenticationSettings = externalAuthenticationSettings;
            testDataHelper = testData;

            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Helper Methods

        private void ErrorNotification(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }

        private void SuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }

        /// <summary>
        /// Returns true once the plugin's system name is found in the list, compared
        /// case-insensitively with the invariant culture; an empty list returns false at once, and
        /// a null list would throw on Count.
        /// </summary>
        private bool IsActive(List<string> activeAuthenticationMethodSystemNames)
        {
            if (activeAuthenticationMethodSystemNames.Count == 0)
            {
                return false;
            }

            foreach (string name in activeAuthenticationMethodSystemNames)
            {
                if (PluginLog.SystemName.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds an app-relative Razor path, so "Configure" becomes the Configure.cshtml file
        /// under the plugin's Views folder.
        /// </summary>
        private string getViewPath(string viewName)
        {
            return @"~/Plugins/ZENDATRA.ExternalAuthSignInWithApple/Views/" + viewName + ".cshtml";
        }

        private async Task checkNotificationsAsync()
        {
            string message = await testDataHelper.GetMessageAboutLicenceAsync();
            // A notification is raised only when the licence message is non-empty.
            if (!string.IsNullOrEmpty(message)) { ErrorNotification(message); }
        }

        private async Task LogMessage(string message)
        {
            if (doLogging) await _zendatraLogger.LogMessageAsync(message);
        }

        #endregion

        #region Methods

        public async Task<IActionResult> Configure()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageExternalAuthenticationMethods))
                return AccessDeniedView();

            // Locale resources are refreshed on every page load, before any settings are read.
            await InstallLocaleResources.UpdateAsync();

            // Zero is the all-stores scope; the store-specific branches below run only for a
            // positive store id.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var appleSettings = await _settingService.LoadSettingAsync<SignInWithAppleSettings>(storeScope);

            // The default location comes from the current store, and its SslEnabled flag chooses
            // the protocol.
            string storeLocation = _webHelper.GetStoreLocation((await _storeContext.GetCurrentStoreAsync()).SslEnabled);
            if (storeScope > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeScope);
                // A selected store's own URL replaces the default; a null Url becomes an empty
                // string so that Trim cannot throw.
                storeLocation = (store.Url ?? "").Trim();
                if (store.SslEnabled && storeLocation.StartsWith("http://")) { storeLocation = storeLocation.Replace("http://", "https://"); }
            }

            var model = new ConfigurationModel
            {
                ActiveStoreScopeConfiguration = storeScope,

                TeamId = appleSettings.TeamId,
                ClientId = appleSettings.ClientId,
                KeyId = appleSettings.KeyId,
                PrivateKey = appleSettings.PrivateKey,
                Redirect_URI = (storeLocation + SignInWithAppleDefaults.CallbackPath.Substring(1)).ToLower()
            };

            if (storeScope > 0)
            {
                // These flags tell the view which credential fields hold a store-specific value;
                // they are read only when a single store is selected.
                model.TeamId_OverrideForStore = await _settingService.SettingExistsAsync(appleSettings, x => x.TeamId, storeScope);
                model.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(appleSettings, x => x.ClientId, storeScope);
                model.KeyId_OverrideForStore = await _settingService.SettingExistsAsync(appleSettings, x => x.KeyId, storeScope);
                model.PrivateKey_OverrideForStore = await _settingService.SettingExistsAsync(appleSettings, x => x.PrivateKey, storeScope);
            }

            model.IsActive = IsActive(_externalAuthenticationSettings.ActiveAuthenticationMethodSystemNames);
            model.SerialNumber = appleSettings.SerialNumber;
            model.showDebugInfo = appleSettings.showDebugInfo;
            // Licence status, store URL and trial end all come from the helper, not from the saved
            // settings.
            model.LicenseStatus = await testDataHelper.GetLicenseStatusAsync();
            model.StoreUrl = await testDataHelper.GetStoreUrlAsync();
            model.TrialPeriodEnd = testDataHelper.GetTrialPeriodEnd();

            // This runs after the model is built, so a licence warning appears as an error on the
            // rendered page.
            await checkNotificationsAsync();

            return View(getViewPath("Configure"), model);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageExternalAuthenticationMethods))
                return AccessDeniedView();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var appleSettings = await _settingService.LoadSettingAsync<SignInWithAppleSettings>(storeScope);

            string storeLocation = _webHelper.GetStoreLocation((await _storeContext.GetCurrentStoreAsync()).SslEnabled);
            if (storeScope > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeScope);
                storeLocation = (store.Url ?? "").Trim();
                if (store.SslEnabled && storeLocation.StartsWith("http://")) { storeLocation = storeLocation.Replace("http://", "https://"); }
            }

            // The posted credential values are copied onto the settings loaded for this scope
            // before each one is saved.
            appleSettings.TeamId = model.TeamId;
            appleSettings.ClientId = model.ClientId;
            appleSettings.KeyId = model.KeyId;
            appleSettings.PrivateKey = model.PrivateKey;

            // Each credential is saved according to its per-store override checkbox for the
            // current scope; passing false for clearCache leaves cache clearing to the single
            // ClearCacheAsync call below.
            await _settingService.SaveSettingOverridablePerStoreAsync(appleSettings,c => c.TeamId, model.TeamId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(appleSettings, c => c.ClientId, model.ClientId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(appleSettings, c => c.KeyId, model.KeyId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(appleSettings, c => c.PrivateKey, model.PrivateKey_OverrideForStore, storeScope, false);

            // A null or empty serial becomes "", and any other value is trimmed.
            appleSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber)?"":model.SerialNumber.Trim();
            appleSettings.showDebugInfo = model.showDebugInfo;

            // Store id 0 saves these two values for all stores, whatever scope is selected.
            await _settingService.SaveSettingAsync(appleSettings, c => c.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(appleSettings, c => c.SerialNumber, 0, false);

            // Managing external authentication methods
            // Saving the configured/checked value in the nopcommerce plugin activation box
            bool enabled = IsActive(_externalAuthenticationSettings.ActiveAuthenticationMethodSystemNames);
            // The name is added only when absent and removed only when present, so toggling never
            // adds a second entry.
            if (model.IsActive)
            {
                if (!enabled)
                {
                    _externalAuthenticationSettings.ActiveAuthenticationMethodSystemNames.Add(PluginLog.SystemName);
                }
            }
            else if (enabled)
            {
                _externalAuthenticationSettings.ActiveAuthenticationMethodSystemNames.Remove(PluginLog.SystemName);
            }

            // The active-method list is saved at store 0, so activation applies to all stores.
            await _settingService.SaveSettingAsync(_externalAuthenticationSettings, 0);

            // Both the setting service cache and the all-settings dictionary entry are cleared, so
            // the Configure call below reads the values just saved.
            await _settingService.ClearCacheAsync();

            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // The helper's registration is refreshed after the new serial number has been saved.
            await testDataHelper.RefreshRegisterAsync();

            SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

            // The GET action's result is returned directly instead of a redirect, so the reloaded
            // model and the success and licence notifications appear in the same response.
            return await Configure();
        }

        public async Task<IActionResult> ClearLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageExternalAuthenticationMethods))
                return AccessDeniedView();

            // The log is cleared and the user is sent back to the configuration page.
            _zendatraLogger.ClearLogFile();

            return RedirectToAction(actionName: "Configure", controllerName: "SignInWithAppleSettings", routeValues: new { area = "Admin" });
        }

        public async Task<IActionResult> GetLogFile()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageExternalAuthenticationMethods))
                return AccessDeniedView();

            // A null result means there is nothing to download, and the user is redirected to
            // Configure without a message.
            byte[] fileContents = await _zendatraLogger.ReadAllBytesAsync();
            if (fileContents != null)
            {
                // The bytes are sent as a plain-text download, using the file name the logger
                // reports.
                return File(fileContents, MimeTypes.TextPlain, _zendatraLogger.GetFileName());
            }
            else
            {
                return RedirectToAction(actionName: "Configure", controllerName: "SignInWithAppleSettings", routeValues: new { area = "Admin" });
            }
        }

        public async Task<IActionResult> ExtendTrial()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageExternalAuthenticationMethods))
                return AccessDeniedView();

            // On success a notification is shown; on failure the helper's debug text is logged and
            // each of its errors becomes a separate error notification.
            if (await testDataHelper.RenewTrialPeriodAsync())
            {
                SuccessNotification("MelveVo.ExternalAuth.SignInWithApple.Settings.Saved");
            }
            else
            {
                await LogMessage(testDataHelper.GetDebug());
                if (testDataHelper.HasErrors())
                {
                    foreach (string m in testDataHelper.GetErrors())
                    {
                        ErrorNotification(m);
                    }
                }
            }

            // Both outcomes redirect to Configure, where the licence status and trial end are read
            // again.
            return RedirectToAction(actionName: "Configure", controllerName: "SignInWithAppleSettings", routeValues: new { area = "Admin" });
        }

        #endregion
    }
}
