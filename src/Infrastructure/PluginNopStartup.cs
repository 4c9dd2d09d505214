using MelveVo.Plugin.ExternalAuth.SignInWithApple.Core;
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Logger;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Infrastructure;

/// <summary>
/// Registers the plug-in's services
/// </summary>
public class PluginNopStartup : INopStartup
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddHttpClient();
        services.AddScoped<ISignInWithAppleExternalAuthenticationService, SignInWithAppleExternalAuthenticationService>();
        services.AddSingleton<TestDataPlugin>();
        //the log is written only while the current store's settings have the debug flag on
        services.AddScoped(provider => new ZENDATRALogger(provider.GetRequiredService<SignInWithAppleSettings>().showDebugInfo));
    }

    public void Configure(IApplicationBuilder application)
    {
    }

    public int Order => 3000;
}
