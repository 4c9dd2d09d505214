// Stand-in for the shop's own pages that the plug-in's jobs pass through: home, login, plug-ins, system warnings, store scope.
using MelveVo.Plugin.ExternalAuth.SignInWithApple;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Events;
using Nop.Services.Authentication;
using Nop.Services.Customers;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Models.Common;

namespace Nop.Web.Controllers;

/// <summary>The shop's pages</summary>
public class HostController(IWorkContext workContext, SignInWithAppleMethod plugin) : Controller
{
    public static bool PluginInstalled { get; set; }

    private async Task<bool> IsAdministratorAsync() => (await workContext.GetCurrentCustomerAsync()).IsAdministrator;

    public async Task<IActionResult> Index()
    {
        ViewBag.Customer = await workContext.GetCurrentCustomerAsync();
        return View(plugin);
    }

    public IActionResult Login([FromServices] ExternalAuthenticationSettings externalAuthenticationSettings) =>
        View(PluginInstalled && externalAuthenticationSettings.ActiveAuthenticationMethodSystemNames.Contains(plugin.PluginDescriptor.SystemName)
            ? new[] { plugin.GetPublicViewComponent() } : Array.Empty<Type>());

    /// <summary>The shop's own sign-in, by e-mail alone</summary>
    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Login(string email, string returnUrl, [FromServices] ICustomerService customerService,
        [FromServices] IAuthenticationService authenticationService, [FromServices] INotificationService notificationService)
    {
        var customer = await customerService.GetCustomerByEmailAsync(email ?? string.Empty);
        if (customer is not { Deleted: false, Active: true })
        {
            notificationService.ErrorNotification("No customer has that e-mail address.");
            return RedirectToRoute("Login", new { returnUrl });
        }

        await authenticationService.SignInAsync(customer, false);
        return LocalRedirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "~/");
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Logout([FromServices] IAuthenticationService authenticationService)
    {
        await authenticationService.SignOutAsync();
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Install()
    {
        if (!await IsAdministratorAsync())
            return Forbid();
        if (!PluginInstalled)
            await plugin.InstallAsync();
        // The install here is a static flag that takes effect at once, whereas nopCommerce records
        // installed plug-ins and applies the change after a restart.
        PluginInstalled = true;
        return RedirectToAction(nameof(Index));
    }

    [HttpPost, ValidateAntiForgeryToken]
    public async Task<IActionResult> Uninstall()
    {
        if (!await IsAdministratorAsync())
            return Forbid();
        if (PluginInstalled)
            await plugin.UninstallAsync();
        PluginInstalled = false;
        return RedirectToAction(nameof(Index));
    }

    public async Task<IActionResult> Warnings([FromServices] IEventPublisher eventPublisher)
    {
        if (!await IsAdministratorAsync())
            return Forbid();
        var warnings = new SystemWarningCreatedEvent();
        await eventPublisher.PublishAsync(warnings);
        return View(warnings.SystemWarnings);
    }

    public IActionResult StoreScope(int storeId, string returnUrl)
    {
        // The store scope is kept in a cookie here, whereas nopCommerce keeps it as a generic
        // attribute of the current customer.
        Response.Cookies.Append(StoreContext.StoreScopeCookie, storeId.ToString());
        return LocalRedirect(Url.IsLocalUrl(returnUrl) ? returnUrl : "~/");
    }
}
