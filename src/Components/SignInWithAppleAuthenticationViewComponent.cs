/*
 * Builds the login page's Sign in with Apple view from three values: the configured client ID, an
 * absolute redirect URI and the current customer's ID. It renders the view from a fixed path.
 */
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Models;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Components;

/// <summary>
/// The "Sign in with Apple" button of the login page
/// </summary>
public class SignInWithAppleAuthenticationViewComponent : NopViewComponent
{
    #region Fields

    private readonly SignInWithAppleSettings _signInWithAppleSettings;
    private readonly IWebHelper _webHelper;
    private readonly IWorkContext _workContext;

    #endregion

    #region Ctor

    public SignInWithAppleAuthenticationViewComponent(SignInWithAppleSettings signInWithAppleSettings, IWebHelper webHelper, IWorkContext workContext)
    {
        _signInWithAppleSettings = signInWithAppleSettings;
        _webHelper = webHelper;
        _workContext = workContext;
    }

    #endregion

    #region Methods

    public async Task<IViewComponentResult> InvokeAsync()
    {
        // The registrar assigns the callback path to a PathString, so the path begins with '/'.
        // Substring(1) drops that slash, so a store location ending in '/' plus a path '/x' gives
        // '.../x' with one slash.
        var model = new PublicInfoModel
        {
            ClientId = _signInWithAppleSettings.ClientId,
            Redirect_URI = _webHelper.GetStoreLocation() + SignInWithAppleDefaults.CallbackPath.Substring(1),
            CustomerId = (await _workContext.GetCurrentCustomerAsync()).Id
        };

        return View("~/Plugins/ZENDATRA.ExternalAuthSignInWithApple/Views/PublicInfo.cshtml", model);
    }

    #endregion
}
