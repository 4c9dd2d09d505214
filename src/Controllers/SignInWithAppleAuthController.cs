/*
 * Drives Sign in with Apple for a nopCommerce store. Login checks that the plugin is active for
 * the current customer and store and that the team, client, key id and private key settings are
 * filled in. It then issues a challenge to the Apple scheme, with a redirect back to LoginCallback
 * that carries returnUrl. LoginCallback reads that scheme's result and, when debug output is on,
 * logs the claims and access token. It then maps the claims into external authentication
 * parameters and returns whatever the plugin's authentication service produces from them. A
 * separate helper checks a JWT's expiry, fetches Apple's key set and validates issuer, audience
 * and signature.
 */
using AspNet.Security.OAuth.Apple;
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Core;
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Logger;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.Tokens;
using Nop.Core;
using Nop.Services.Authentication.External;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Nop.Data;
using Nop.Services.Authentication;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Controllers;

/// <summary>
/// Requests with unsafe HTTP methods need a valid antiforgery token; GET, HEAD, OPTIONS and TRACE
/// are exempt.
/// </summary>
[AutoValidateAntiforgeryToken]
public class SignInWithAppleAuthController : BasePluginController
{
    #region Fields

    private readonly ISignInWithAppleExternalAuthenticationService _signInWithAppleExternalAuthenticationService;
    private readonly IAuthenticationPluginManager _authenticationPluginManager;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly SignInWithAppleSettings _signInWithAppleSettings;
    private readonly ZENDATRALogger _logger;
    /// <summary>
    /// Read once from settings in the constructor, so it gates LogMessageAsync and the callback's
    /// claim dump for the lifetime of this controller instance.
    /// </summary>
    private readonly bool _showDebugInfo;

    #endregion

    #region Ctor

    public SignInWithAppleAuthController(ISignInWithAppleExternalAuthenticationService signInWithAppleExternalAuthenticationService,
        IAuthenticationPluginManager authenticationPluginManager,
        IWorkContext workContext,
        IStoreContext storeContext,
        SignInWithAppleSettings appleSettings,
        ZENDATRALogger zendatraLogger)
    {
        _signInWithAppleExternalAuthenticationService = signInWithAppleExternalAuthenticationService;
        _authenticationPluginManager = authenticationPluginManager;
        _workContext = workContext;
        _storeContext = storeContext;
        _signInWithAppleSettings = appleSettings;
        _showDebugInfo = appleSettings.showDebugInfo;
        _logger = zendatraLogger;
    }
    #endregion

    #region Methods
    /// <summary>
    /// Writes to the plugin logger only when debug output is on; otherwise the message is dropped.
    /// </summary>
    private async Task LogMessageAsync(string message)
    {
        if (_showDebugInfo)
           await _logger.LogMessageAsync(message);
    }

    /// <summary>
    /// Returns true as soon as any entry equals the plugin's system name ignoring case; an empty
    /// list gives false.
    /// </summary>
    private bool ActivePluginExistInScheme(List<string> authenticationSchemes)
    {
        if (authenticationSchemes.Count == 0)
            return false;

        foreach (string scheme in authenticationSchemes)
        {
            if (PluginLog.SystemName.Equals(scheme, StringComparison.InvariantCultureIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Route names are the provider name with the action name appended directly, with no separator.
    /// </summary>
    private string GetRouteName(string actionName)
    {
        return PluginLog.ProviderName + actionName;
    }
    #endregion

    #region Login

    /// <summary>
    /// Starts Apple sign-in; it throws NopException instead of redirecting when the plugin is
    /// inactive for this customer and store, or when any of the four credentials is empty.
    /// </summary>
    public async Task<IActionResult> Login(string returnUrl)
    {
        //Getting the current store.
        var store = await _storeContext.GetCurrentStoreAsync();

        //Check whether the specified provider is configured as active and throw exception if not
        if (!await _authenticationPluginManager.IsPluginActiveAsync(PluginLog.SystemName, await _workContext.GetCurrentCustomerAsync(), store.Id))
            throw new NopException(PluginLog.ProviderName + " module cannot be loaded");

        //Checking the need to enter the parameters of ClientID etc. 
        if (string.IsNullOrEmpty(_signInWithAppleSettings.TeamId)
            || string.IsNullOrEmpty(_signInWithAppleSettings.ClientId)
            || string.IsNullOrEmpty(_signInWithAppleSettings.KeyId)
            || string.IsNullOrEmpty(_signInWithAppleSettings.PrivateKey))
        {
            throw new NopException("SignInWithApple Login error: Validation exception - The Provider has not been setup correctly please check your authentication keys and secrets and try again");
        }

        await LogMessageAsync("Login: " + returnUrl);

        // After Apple responds, the handler returns to LoginCallback, with returnUrl kept as a
        // query value so the final step can use it.
        var authenticationProperties = new AuthenticationProperties
        {
            RedirectUri = Url.Action(nameof(LoginCallback), new { returnUrl }),
        };

        // Challenge passes control to the Apple authentication handler, which redirects the
        // browser to Apple.
        return Challenge(authenticationProperties, SignInWithAppleDefaults.AuthenticationScheme);
    }
    #endregion

    #region Login Callback

    public async Task<IActionResult> LoginCallback(string returnUrl)
    {
        var authenticateResult = await HttpContext.AuthenticateAsync(SignInWithAppleDefaults.AuthenticationScheme);

        // A failed result, or one with no claims, sends the user to the store's Login route
        // without calling the authentication service.
        if (!authenticateResult.Succeeded || !authenticateResult.Principal.Claims.Any())
            return RedirectToRoute("Login");

        // The debug dump writes the return URL, the access token and every claim as "type - value"
        // lines in a single log entry.
        if (_showDebugInfo)
        {
            StringBuilder stringBuilder = new();
            
            stringBuilder.AppendLine($"ReturnUrl: {returnUrl}");
            stringBuilder.AppendLine($"AccessToken: {await HttpContext.GetTokenAsync(SignInWithAppleDefaults.AuthenticationScheme, "access_token")}");
            foreach (Claim claim in authenticateResult.Principal.Claims)
            {
                stringBuilder.AppendLine($"{claim.Type} - {claim.Value}");
            }
            
            await LogMessageAsync(stringBuilder.ToString());
        }
        
        // Email, identifier and display name each take the first claim of their standard type, or
        // null when it is absent; all claims are also copied.
        var externalAuthenticationParameters = new ExternalAuthenticationParameters
        {
            ProviderSystemName = PluginLog.SystemName,
            AccessToken = await HttpContext.GetTokenAsync(SignInWithAppleDefaults.AuthenticationScheme, "access_token"),
            Email = authenticateResult.Principal.FindFirst(claim => 
                claim.Type == ClaimTypes.Email)?.Value,
            ExternalIdentifier = authenticateResult.Principal.FindFirst(claim => 
                claim.Type == ClaimTypes.NameIdentifier)?.Value,
            ExternalDisplayIdentifier = authenticateResult.Principal.FindFirst(claim => 
                claim.Type == ClaimTypes.Name)?.Value,
            Claims = authenticateResult.Principal.Claims
                .Select(claim => 
                    new ExternalAuthenticationClaim(claim.Type, claim.Value)).ToList()
        };
        
        // The service's IActionResult, built from these parameters and returnUrl, is returned
        // unchanged.
        return await _signInWithAppleExternalAuthenticationService.AuthenticateAsync(externalAuthenticationParameters, returnUrl);
    }
    
    /// <summary>
    /// Validates an Apple identity token in this order: expiry from the exp claim, then issuer,
    /// audience equal to clientId, and signature against the key whose kid matches the token
    /// header. It yields no value, and failure surfaces as an exception.
    /// </summary>
    private async Task CustomValidateJwtAsync(string token, string clientId)
    {
        var handler = new JwtSecurityTokenHandler();
        // ReadJwtToken only parses the token; nothing is verified until ValidateToken below.
        var jwtSecurityToken = handler.ReadJwtToken(token);

        // Check whether there is still time before token expired.
        if (DateTimeOffset.FromUnixTimeSeconds(long.Parse(jwtSecurityToken
                .Claims
                .FirstOrDefault(x => x.Type == "exp")
                .Value))
            .DateTime < DateTime.UtcNow)
        {
            // exp holds Unix seconds, so for example 1700000000 is converted to a UTC time and
            // compared with now. An expired token throws here, before any network call.
            throw new SecurityTokenExpiredException("SignInWithApple Login error: Expire Date Exception");
        }

        // Retrieve signing key.
        SecurityKey securityKey;
        using (var httpClient = new HttpClient())
        {
            var appleKeysJson = await httpClient.GetAsync("https://appleid.apple.com/auth/keys");
            var appKeysData = await appleKeysJson.Content.ReadAsStringAsync();
            var keySet = new JsonWebKeySet(appKeysData);
            // Apple's key set holds several keys; the token header's kid selects the one used for
            // the signature check.
            securityKey = keySet.Keys.FirstOrDefault(x => x.Kid == jwtSecurityToken.Header.Kid);
        }


        // ValidateToken's default settings also check the token's lifetime, in addition to the
        // issuer, audience and signing key given here.
        var validationParameters = new TokenValidationParameters
        {
            ValidIssuer = "https://appleid.apple.com", 
            IssuerSigningKey = securityKey,
            ValidAudience = clientId
        };
        
        // Check the token itself
        handler.ValidateToken(
            token: token,
            validationParameters: validationParameters,
            validatedToken: out var valueFromToken);
    }
    #endregion
}
