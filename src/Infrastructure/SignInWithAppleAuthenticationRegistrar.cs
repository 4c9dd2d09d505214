/*
 * Adds the Apple OAuth scheme, whose options are filled from the current store's plug-in settings.
 * It also swaps in an options cache that keeps nothing, so each time the options monitor asks for
 * Apple options, the configure delegate runs again and reads the settings as they are then.
 */
using AspNet.Security.OAuth.Apple;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Nop.Core.Infrastructure;
using Nop.Services.Authentication.External;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Infrastructure;

/// <summary>
/// Adds the Sign in with Apple scheme
/// </summary>
public class SignInWithAppleAuthenticationRegistrar : IExternalAuthenticationRegistrar
{
    /// <summary>
    /// Keeps no options, so that the keys saved last on the configure page serve the next request
    /// </summary>
    private class UncachedOptions : IOptionsMonitorCache<AppleAuthenticationOptions>
    {
        /// <summary>
        /// createOptions runs the configure delegates, so every lookup builds new options.
        /// </summary>
        public AppleAuthenticationOptions GetOrAdd(string name, Func<AppleAuthenticationOptions> createOptions) => createOptions();
        public bool TryAdd(string name, AppleAuthenticationOptions options) => false;
        public bool TryRemove(string name) => false;
        public void Clear() { }
    }

    public void Configure(AuthenticationBuilder builder)
    {
        // A closed registration for Apple options takes precedence over the open generic cache
        // that the options system adds.
        builder.Services.AddSingleton<IOptionsMonitorCache<AppleAuthenticationOptions>, UncachedOptions>();
        builder.AddApple(SignInWithAppleDefaults.AuthenticationScheme, options =>
        {
            // This is resolved inside the delegate, so each rebuild reads the settings anew.
            var settings = EngineContext.Current.Resolve<SignInWithAppleSettings>();
            options.TeamId = settings.TeamId;
            options.ClientId = settings.ClientId;
            options.KeyId = settings.KeyId;
            options.PrivateKey = settings.PrivateKey;
            options.CallbackPath = SignInWithAppleDefaults.CallbackPath;
            options.SaveTokens = true;
            options.Backchannel = EngineContext.Current.Resolve<IHttpClientFactory>().CreateClient();
        });
    }
}
