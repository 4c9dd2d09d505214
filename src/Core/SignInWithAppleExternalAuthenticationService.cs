/*
 * Decides how a Sign in with Apple login maps to a store customer, replacing the base
 * external-authentication entry point. AuthenticateAsync first checks that the provider plugin is
 * active for the current customer and store. It then resolves the customer in a fixed order: an
 * existing external-authentication link, then a customer with the same valid email, and otherwise
 * a new registration. Each branch hands off to a base-class helper that signs the customer in and
 * builds the action result. When the debug setting is on, the incoming parameters and each
 * decision are written through the plugin's logger.
 */
using System.Security.Claims;
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Logger;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Authentication.External;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using System.Text;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Core;

/// <summary>
/// Inherits from the base external-authentication service and overrides only the entry point, so
/// the existing-user and new-user flows stay as the base class defines them.
/// </summary>
public class SignInWithAppleExternalAuthenticationService : ExternalAuthenticationService, ISignInWithAppleExternalAuthenticationService
{
    #region Fields

    private readonly CustomerSettings _customerSettings;
    private readonly ExternalAuthenticationSettings _externalAuthenticationSettings;
    private readonly IActionContextAccessor _actionContextAccessor;
    private readonly IAuthenticationPluginManager _authenticationPluginManager;
    private readonly ICustomerRegistrationService _customerRegistrationService;
    private readonly ICustomerService _customerService;
    private readonly IEventPublisher _eventPublisher;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILocalizationService _localizationService;
    private readonly IRepository<ExternalAuthenticationRecord> _externalAuthenticationRecordRepository;
    private readonly IStoreContext _storeContext;
    private readonly IUrlHelperFactory _urlHelperFactory;
    private readonly IWorkContext _workContext;
    private readonly IWorkflowMessageService _workflowMessageService;
    private readonly LocalizationSettings _localizationSettings;
    private readonly SignInWithAppleSettings _signInWithAppleSettings;
    /// <summary>
    /// Copied once in the constructor, so a settings change is seen only by instances created after
    /// it.
    /// </summary>
    private readonly bool _debugInfo;
    private readonly ZENDATRALogger _zendatraLogger;
    #endregion
    #region Ctor

    /// <summary>
    /// Forwards every dependency except the plugin settings and logger to the base constructor,
    /// which needs them for the sign-in and registration helpers called below.
    /// </summary>
    public SignInWithAppleExternalAuthenticationService(CustomerSettings customerSettings,
        ExternalAuthenticationSettings externalAuthenticationSettings,
        IActionContextAccessor actionContextAccessor,
        IAuthenticationPluginManager authenticationPluginManager,
        ICustomerRegistrationService customerRegistrationService,
        ICustomerService customerService,
        IEventPublisher eventPublisher,
        IGenericAttributeService genericAttributeService,
        IHttpContextAccessor httpContextAccessor,
        ILocalizationService localizationService,
        IRepository<ExternalAuthenticationRecord> externalAuthenticationRecordRepository,
        IStoreContext storeContext,
        IUrlHelperFactory urlHelperFactory,
        IWorkContext workContext,
        IWorkflowMessageService workflowMessageService,
        LocalizationSettings localizationSettings, 
        SignInWithAppleSettings signInWithAppleSettings,
        ZENDATRALogger zendatraLogger) : base(customerSettings, externalAuthenticationSettings, actionContextAccessor, authenticationPluginManager, customerRegistrationService, customerService, eventPublisher, genericAttributeService, httpContextAccessor, localizationService, externalAuthenticationRecordRepository, storeContext, urlHelperFactory, workContext, workflowMessageService, localizationSettings)
    {
        _customerSettings = customerSettings;
        _externalAuthenticationSettings = externalAuthenticationSettings;
        _actionContextAccessor = actionContextAccessor;
        _authenticationPluginManager = authenticationPluginManager;
        _customerRegistrationService = customerRegistrationService;
        _customerService = customerService;
        _eventPublisher = eventPublisher;
        _genericAttributeService = genericAttributeService;
        _httpContextAccessor = httpContextAccessor;
        _localizationService = localizationService;
        _externalAuthenticationRecordRepository = externalAuthenticationRecordRepository;
        _storeContext = storeContext;
        _urlHelperFactory = urlHelperFactory;
        _workContext = workContext;
        _workflowMessageService = workflowMessageService;
        _localizationSettings = localizationSettings;
        _signInWithAppleSettings = signInWithAppleSettings;
        _debugInfo = signInWithAppleSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion
    #region Utilities


    /// <summary>
    /// Logs the message while debug information is on.
    /// </summary>
    /// <param name="message">The message.</param>
    private async Task LogMessageAsync(string message)
    {
        // Returning here makes every call a no-op while debug output is off, so callers may log
        // without checking the flag.
        if (!_debugInfo)
        {
            return;
        }

        await _zendatraLogger.LogMessageAsync(message);
    }
    #endregion
    #region Methods


    /// <summary>
    /// Authenticates the specified parameters.
    /// </summary>
    /// <param name="parameters">The parameters.</param>
    /// <param name="returnUrl">The return URL.</param>
    public override async Task<IActionResult> AuthenticateAsync(ExternalAuthenticationParameters parameters, string returnUrl = null)
    {
        // Checked before any store lookup, because the provider name, identifiers and email below
        // are all read from the parameters.
        if (parameters == null)
            throw new ArgumentNullException(nameof(parameters));

        // The current customer may be a guest; it is still passed to the activity check, which can
        // depend on the customer as well as on the store.
        var userInCurrentSession = await _workContext.GetCurrentCustomerAsync();

        var store = await _storeContext.GetCurrentStoreAsync();
        //check whether plugin is active
        if (!await _authenticationPluginManager.IsPluginActiveAsync(parameters.ProviderSystemName, userInCurrentSession, store.Id))
        {
            // An inactive plugin ends the flow here with the plugin's own error key, before any
            // customer is looked up or changed.
            return ErrorAuthentication(new List<string> { SignInWithAppleDefaults.AuthError }, returnUrl);
        }

        if (_debugInfo)
        {
            StringBuilder debugInfo = new StringBuilder();
            debugInfo.AppendLine(SignInWithAppleDefaults.AuthenticationDebugInfoDefaultText);
            debugInfo.AppendLine(string.Format(SignInWithAppleDefaults.ProviderSystemNameFormat, parameters.ProviderSystemName));
            debugInfo.AppendLine(string.Format(SignInWithAppleDefaults.ExternalIdentifierFormat, parameters.ExternalIdentifier));
            debugInfo.AppendLine(string.Format(SignInWithAppleDefaults.ExternalDisplayIdentifierFormat, parameters.ExternalDisplayIdentifier));
            debugInfo.AppendLine(string.Format(SignInWithAppleDefaults.EmailFormat, parameters.Email));
            // Only whether an access token is present gets logged: a non-empty token is written as
            // "***" and a missing one as an empty value.
            debugInfo.AppendLine(string.Format(SignInWithAppleDefaults.AccessTokenFormat, string.IsNullOrEmpty(parameters.AccessToken) ? string.Empty : "***"));

            // Claim types and values are written out in full, unlike the access token.
            foreach (var claim in parameters.Claims)
            {
                debugInfo.AppendLine($"claim type : {claim.Type}={claim.Value}");
            }

            await LogMessageAsync(debugInfo.ToString());
        }

        //check whether user currently is logged in        
        var currentLoggedUser = await _customerService.IsRegisteredAsync(userInCurrentSession) ? userInCurrentSession : null;

        // A stored external-authentication link takes priority over email matching. A returning
        // Apple user is therefore found even when the email in the parameters has changed or is
        // missing. Before this lookup, a guest session is reduced to null so that the handoffs
        // below treat only registered customers as logged in.
        var associatedUser = await GetUserByExternalAuthenticationParametersAsync(parameters);
        if (associatedUser != null)
        {
            if (_debugInfo)
            {
                await LogMessageAsync($"AuthenticateAsync: customer parameters current customer {associatedUser.Id}, {associatedUser.Email}, authenticate existing customer {associatedUser.Id}, {associatedUser.Email}");
            }

            // Passes the logged-in customer along with the resolved one so the base helper can
            // compare the two before signing in.
            return await AuthenticateExistingUserAsync(associatedUser, currentLoggedUser, returnUrl);
        }

        // Email matching is tried only for a non-blank address that passes the format check.
        // Otherwise the flow goes straight to registering a new customer.
        if (!string.IsNullOrWhiteSpace(parameters.Email) && CommonHelper.IsValidEmail(parameters.Email))
        {
            //try to get and assign wuth existing account
            var customerByEmail = await _customerService.GetCustomerByEmailAsync(parameters.Email);
            if (customerByEmail != null)
            {
                if (_debugInfo)
                {
                    await LogMessageAsync($"AuthenticateAsync: customer parameters email {customerByEmail.Id}, {customerByEmail.Email}, authenticate existing customer {customerByEmail.Id}, {customerByEmail.Email}");
                }

                // A soft-deleted customer found by email is made active and undeleted and saved
                // before the sign-in. Logging in with Apple therefore restores that account
                // instead of creating a second one with the same email.
                if (customerByEmail.Deleted)
                {
                    customerByEmail.Active = true;
                    customerByEmail.Deleted = false;
                    await _customerService.UpdateCustomerAsync(customerByEmail);
                }

                // Signs in the customer matched by email. When no customer matched, the final step
                // after this block registers a new customer from the parameters.
                return await AuthenticateExistingUserAsync(customerByEmail, currentLoggedUser, returnUrl);
            }
        }

        //registration new customer
        return await AuthenticateNewUserAsync(currentLoggedUser, parameters, returnUrl);
    }
    #endregion
}
