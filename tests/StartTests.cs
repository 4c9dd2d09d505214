/*
 * Checks that the host starts with the plug-in installed. The administrator gets a link to
 * Configure and can open it, a guest is refused, and the login page offers the Apple button. It
 * also checks view path resolution and its caching.
 */
using System.Net;
using MelveVo.Plugin.ExternalAuth.SignInWithApple;
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Helpers;

namespace Security.Tests;

public class StartTests
{
    [Fact]
    public async Task HostStartsWithThePluginInstalledAndItsConfigurePageAnswersTheAdministratorAlone()
    {
        using var shop = new Shop();
        var admin = await shop.SignedInAsync("admin@example.com");

        var home = await admin.GetStringAsync("/");
        var configureUrl = $"{shop.Url}/{PluginLog.ConfigurationControllerPath}";
        Assert.Contains($"href=\"{configureUrl}\"", home);

        var page = await admin.GetStringAsync(configureUrl);
        Assert.Contains("Team ID", page);
        // The callback URL shown to the admin is built from the shop's own URL.
        Assert.Contains($"value=\"{shop.Url}/signinwithapple-authorize\"", page);

        var guest = await shop.Browser().GetAsync(configureUrl);
        // The guest is not an administrator, so AccessDeniedView answers with 403.
        Assert.Equal(HttpStatusCode.Forbidden, guest.StatusCode);
        Assert.Contains("Sign in with Apple", await shop.Browser().GetStringAsync("/login"));
    }

    [Fact]
    public async Task ThemeViewPathRunsOnTheHostsThemeContextCacheAndFileProvider()
    {
        using var shop = new Shop();

        //the path's pieces are hidden strings, so it falls through to the plug-in's own folder
        var path = await ResolveViewPathHelper.GetViewPathAsync("Configure");

        Assert.StartsWith(PluginLog.Folder, path);
        Assert.Contains("Configure", path);
        // Assert.Same requires the very same string instance, which shows the second call returns
        // a cached result.
        Assert.Same(path, await ResolveViewPathHelper.GetViewPathAsync("Configure"));
    }
}
