using Microsoft.AspNetCore.Mvc;
using Nop.Services.Authentication.External;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Core;

/// <summary>
/// Signs in the customer that Apple authenticated
/// </summary>
public interface ISignInWithAppleExternalAuthenticationService
{
    /// <summary>
    /// Authenticates the specified parameters.
    /// </summary>
    /// <param name="parameters">The parameters.</param>
    /// <param name="returnUrl">The return URL.</param>
    Task<IActionResult> AuthenticateAsync(ExternalAuthenticationParameters parameters, string returnUrl = null);
}
