/*
 * Drives the plug-in's admin side end to end, using a fresh Shop for each test. Each test signs in
 * as the administrator, posts forms with the antiforgery token of the page that holds them, and
 * then checks the result through the host's ISettingService and ILocalizationService or the
 * returned HTML. The tests cover uninstalling, saving per store behind override checkboxes, the
 * licence trial refusal and its debug log, and the unlicensed warning.
 */
using System.Net;
using MelveVo.Plugin.ExternalAuth.SignInWithApple;
using Nop.Core.Domain.Customers;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace Security.Tests;

public class AdminTests
{
    /// <summary>
    /// After uninstall, the test expects GetResourceAsync to return this key itself, because the
    /// resource is gone.
    /// </summary>
    private const string TeamIdResource = "Admin.MelveVo.ExternalAuth.SignInWithApple.TeamId";
    /// <summary>
    /// Configure posts back to its own URL, so the same URL is both the page whose token is read
    /// and the post target.
    /// </summary>
    private const string ConfigureUrl = "/Admin/SignInWithAppleSettings/Configure";

    private static Task<HttpResponseMessage> SaveAsync(HttpClient admin, Dictionary<string, string> fields) =>
        Shop.PostFormAsync(admin, ConfigureUrl, ConfigureUrl, fields);

    /// <summary>
    /// Install runs while the host starts. So the resource, the TeamId setting and the
    /// active-method entry are checked before uninstall as well as after, to show that uninstall
    /// removes each of them.
    /// </summary>
    [Fact]
    public async Task UninstallRemovesResourcesSettingsAndTheActiveEntryThatInstallAdded()
    {
        using var shop = new Shop();
        var settingService = shop.Get<ISettingService>();
        var localizationService = shop.Get<ILocalizationService>();
        Assert.Equal("Team ID", await localizationService.GetResourceAsync(TeamIdResource));
        Assert.True(await settingService.SettingExistsAsync(new SignInWithAppleSettings(), settings => settings.TeamId));
        Assert.Contains(PluginLog.SystemName, (await settingService.LoadSettingAsync<ExternalAuthenticationSettings>()).ActiveAuthenticationMethodSystemNames);

        // The uninstall form's token is taken from the home page, and no fields besides the token
        // are sent.
        await Shop.PostFormAsync(await shop.SignedInAsync("admin@example.com"), "/", "/Host/Uninstall", new());

        Assert.Equal(TeamIdResource, await localizationService.GetResourceAsync(TeamIdResource));
        Assert.False(await settingService.SettingExistsAsync(new SignInWithAppleSettings(), settings => settings.TeamId));
        Assert.DoesNotContain(PluginLog.SystemName, (await settingService.LoadSettingAsync<ExternalAuthenticationSettings>()).ActiveAuthenticationMethodSystemNames);
    }

    [Fact]
    public async Task SaveKeepsValuesPerStoreOnlyWhereOverriddenAndSwitchesTheMethod()
    {
        using var shop = new Shop();
        var settingService = shop.Get<ISettingService>();
        var admin = await shop.SignedInAsync("admin@example.com");
        async Task<SignInWithAppleSettings> LoadAsync(int storeId) => await settingService.LoadSettingAsync<SignInWithAppleSettings>(storeId);
        async Task<List<string>> ActiveAsync() => (await settingService.LoadSettingAsync<ExternalAuthenticationSettings>()).ActiveAuthenticationMethodSystemNames;

        // No store scope is chosen yet, so these values land at store 0, the shared level.
        // SerialNumber is sent with spaces and read back as "S-1", so saving trims it. IsActive is
        // left out, so the method stays inactive.
        var saved = await SaveAsync(admin, new() { ["TeamId"] = "all-team", ["ClientId"] = "all-client", ["SerialNumber"] = " S-1 " });
        // The notice is HTML-encoded in the page, so its apostrophe appears as &#39;.
        Assert.Contains("The plug-in&#39;s settings are saved.", await saved.Content.ReadAsStringAsync());
        Assert.Equal("all-team", (await LoadAsync(0)).TeamId);
        Assert.Equal("S-1", (await LoadAsync(0)).SerialNumber);
        Assert.DoesNotContain(PluginLog.SystemName, await ActiveAsync());

        // Switching the admin's scope to store 2 makes the next save store-specific.
        await admin.GetAsync("/Host/StoreScope?storeId=2");
        // Only TeamId carries an override flag. Store 2 gets its own TeamId, while its ClientId
        // still falls back to "all-client" and store 1 keeps "all-team". showDebugInfo is read
        // back at store 0 even though the scope is store 2.
        await SaveAsync(admin, new() { ["TeamId"] = "store-team", ["TeamId_OverrideForStore"] = "true", ["ClientId"] = "store-client", ["IsActive"] = "true", ["showDebugInfo"] = "true" });
        Assert.Equal("store-team", (await LoadAsync(2)).TeamId);
        Assert.Equal("all-team", (await LoadAsync(1)).TeamId);
        Assert.Equal("all-client", (await LoadAsync(2)).ClientId);
        Assert.True((await LoadAsync(0)).showDebugInfo);
        Assert.Contains(PluginLog.SystemName, await ActiveAsync());
        // The override checkbox renders as checked once store 2 has its own TeamId.
        Assert.Contains("checked=\"checked\" data-val=\"true\" data-val-required=\"The TeamId_OverrideForStore field is required.\"", await admin.GetStringAsync(ConfigureUrl));

        // Posting without TeamId_OverrideForStore deletes store 2's TeamId. Store 2 then falls
        // back to "all-team" even though "store-team" was posted.
        await SaveAsync(admin, new() { ["TeamId"] = "store-team", ["IsActive"] = "true" });
        Assert.False(await settingService.SettingExistsAsync(new SignInWithAppleSettings(), settings => settings.TeamId, 2));
        Assert.Equal("all-team", (await LoadAsync(2)).TeamId);
    }

    [Fact]
    public async Task TrialRefusalShowsAsErrorsAndIsLoggedWhileDebugIsOn()
    {
        using var shop = new Shop();
        var admin = await shop.SignedInAsync("admin@example.com");
        // The log is cleared first, so a redirect from GetLogFile means there is no log to
        // download.
        await admin.GetAsync("/Admin/SignInWithAppleSettings/ClearLogFile");
        Assert.Equal(HttpStatusCode.Redirect, (await admin.GetAsync("/Admin/SignInWithAppleSettings/GetLogFile")).StatusCode);

        // Debug is switched on so that the licence request gets logged. This serial number is what
        // later appears in the log's JSON.
        await SaveAsync(admin, new() { ["showDebugInfo"] = "true", ["SerialNumber"] = "S-1" });
        // ExtendTrial only redirects. The refusal shows up on the next Configure load as an error
        // notification, with status NotLicensed.
        Assert.Equal(HttpStatusCode.Redirect, (await admin.GetAsync("/Admin/SignInWithAppleSettings/ExtendTrial")).StatusCode);
        var page = await admin.GetStringAsync(ConfigureUrl);
        Assert.Contains("notification-error\">The licence server stand-in refuses every request (trial).", page);
        Assert.Contains("<td id=\"license-status\">NotLicensed</td>", page);

        var log = await admin.GetAsync("/Admin/SignInWithAppleSettings/GetLogFile");
        Assert.Equal("text/plain", log.Content.Headers.ContentType?.MediaType);
        Assert.Contains("\"serialNumber\":\"S-1\"", await log.Content.ReadAsStringAsync());

        // Clearing again brings back the redirect, which shows the file is gone.
        await admin.GetAsync("/Admin/SignInWithAppleSettings/ClearLogFile");
        Assert.Equal(HttpStatusCode.Redirect, (await admin.GetAsync("/Admin/SignInWithAppleSettings/GetLogFile")).StatusCode);
    }

    [Fact]
    public async Task UnlicensedMessageShowsOnTheConfigurePageAndAmongTheSystemWarnings()
    {
        using var shop = new Shop();
        var admin = await shop.SignedInAsync("admin@example.com");
        const string message = "The plug-in is not licensed.";

        Assert.Contains("notification-error\">" + message, await admin.GetStringAsync(ConfigureUrl));
        // On the warnings page the same message is prefixed with the plug-in's system name and "
        // Info: ".
        Assert.Contains(PluginLog.SystemName + " Info: " + message, await admin.GetStringAsync("/Host/Warnings"));
    }
}
