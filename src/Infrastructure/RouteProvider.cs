/*
 * Maps the Login and LoginCallback URLs to the SignInWithAppleAuth controller's actions of the
 * same names. Each route name starts with the provider name, which keeps it apart from other
 * routes' names.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Infrastructure;

/// <summary>
/// Registers the routes of the sign-in
/// </summary>
public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        endpointRouteBuilder.MapControllerRoute(PluginLog.ProviderName + "Login", "SignInWithAppleAuth/Login",
            new { controller = "SignInWithAppleAuth", action = "Login" });
        endpointRouteBuilder.MapControllerRoute(PluginLog.ProviderName + "LoginCallback", "SignInWithAppleAuth/LoginCallback",
            new { controller = "SignInWithAppleAuth", action = "LoginCallback" });
    }

    public int Priority => 0;
}
