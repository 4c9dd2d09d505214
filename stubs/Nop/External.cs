// Stand-in for nopCommerce's Nop.Services.Authentication.External: only the members that are called.
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Authentication;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;

namespace Nop.Services.Authentication.External;

/// <summary>An external authentication method</summary>
public interface IExternalAuthenticationMethod
{
    Type GetPublicViewComponent();
}

/// <summary>Adds an external authentication scheme</summary>
public interface IExternalAuthenticationRegistrar
{
    void Configure(AuthenticationBuilder builder);
}

/// <summary>Authentication plug-in manager</summary>
public interface IAuthenticationPluginManager
{
    Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0);
}

/// <summary>A method is active for a store when that store's external authentication settings list it</summary>
public class AuthenticationPluginManager(ISettingService settingService) : IAuthenticationPluginManager
{
    /// <summary>
    /// Only the store's list of active method names is read, and customer is ignored; nopCommerce
    /// first loads the plug-in for the customer and store, so a method that is not installed or is
    /// limited away does not count as active there.
    /// </summary>
    public async Task<bool> IsPluginActiveAsync(string systemName, Customer customer = null, int storeId = 0) =>
        (await settingService.LoadSettingAsync<ExternalAuthenticationSettings>(storeId)).ActiveAuthenticationMethodSystemNames
            .Contains(systemName, StringComparer.InvariantCultureIgnoreCase);
}

/// <summary>A claim of an external identity</summary>
public class ExternalAuthenticationClaim(string type, string value)
{
    public string Type { get; set; } = type;
    public string Value { get; set; } = value;
}

/// <summary>What an external method tells of the person</summary>
public class ExternalAuthenticationParameters
{
    public string ProviderSystemName { get; set; }
    public string AccessToken { get; set; }
    public string Email { get; set; }
    public string ExternalIdentifier { get; set; }
    public string ExternalDisplayIdentifier { get; set; }
    public IList<ExternalAuthenticationClaim> Claims { get; set; } = new List<ExternalAuthenticationClaim>();
}

/// <summary>Published when an external method registers a customer</summary>
public class CustomerAutoRegisteredByExternalMethodEvent(Customer customer, ExternalAuthenticationParameters parameters)
{
    public Customer Customer { get; } = customer;
    public ExternalAuthenticationParameters AuthenticationParameters { get; } = parameters;
}

/// <summary>Registers, associates and signs in the customers of external methods</summary>
public abstract class ExternalAuthenticationService(CustomerSettings customerSettings,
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
    LocalizationSettings localizationSettings)
{
    /// <summary>
    /// Abstract in this stub; nopCommerce's own service chooses between signing in an existing
    /// customer, associating the signed-in one and registering a new one.
    /// </summary>
    public abstract Task<IActionResult> AuthenticateAsync(ExternalAuthenticationParameters parameters, string returnUrl = null);

    protected virtual IActionResult SuccessfulAuthentication(string returnUrl) =>
        new RedirectResult(urlHelperFactory.GetUrlHelper(actionContextAccessor.ActionContext).IsLocalUrl(returnUrl) ? returnUrl : "~/");

    protected virtual IActionResult ErrorAuthentication(IEnumerable<string> errors, string returnUrl)
    {
        var notificationService = httpContextAccessor.HttpContext.RequestServices.GetRequiredService<INotificationService>();
        foreach (var error in errors)
            notificationService.ErrorNotification(error);
        return new RedirectToRouteResult("Login", new { returnUrl });
    }

    public virtual async Task<Customer> GetUserByExternalAuthenticationParametersAsync(ExternalAuthenticationParameters parameters)
    {
        var record = externalAuthenticationRecordRepository.Table.FirstOrDefault(record =>
            record.ExternalIdentifier == parameters.ExternalIdentifier && record.ProviderSystemName == parameters.ProviderSystemName);
        return record == null ? null : await customerService.GetCustomerByIdAsync(record.CustomerId);
    }

    protected virtual async Task<IActionResult> AuthenticateExistingUserAsync(Customer associatedUser, Customer currentLoggedUser, string returnUrl)
    {
        if (currentLoggedUser != null && currentLoggedUser.Id != associatedUser.Id)
            return ErrorAuthentication(["The external account is already tied to another customer."], returnUrl);

        await httpContextAccessor.HttpContext.RequestServices.GetRequiredService<IAuthenticationService>().SignInAsync(associatedUser, false);
        return SuccessfulAuthentication(returnUrl);
    }

    protected virtual async Task<IActionResult> AuthenticateNewUserAsync(Customer currentLoggedUser, ExternalAuthenticationParameters parameters, string returnUrl)
    {
        var customer = currentLoggedUser;
        if (customer == null)
        {
            // A bare customer with only the email is inserted directly, skipping nopCommerce's
            // registration checks and messages.
            customer = new Customer { Email = parameters.Email };
            await customerService.InsertCustomerAsync(customer);
        }

        await externalAuthenticationRecordRepository.InsertAsync(new ExternalAuthenticationRecord
        {
            CustomerId = customer.Id,
            Email = parameters.Email,
            ExternalIdentifier = parameters.ExternalIdentifier,
            ExternalDisplayIdentifier = parameters.ExternalDisplayIdentifier,
            OAuthAccessToken = parameters.AccessToken,
            ProviderSystemName = parameters.ProviderSystemName
        });

        if (currentLoggedUser == null)
        {
            await eventPublisher.PublishAsync(new CustomerAutoRegisteredByExternalMethodEvent(customer, parameters));
            await httpContextAccessor.HttpContext.RequestServices.GetRequiredService<IAuthenticationService>().SignInAsync(customer, false);
        }

        return SuccessfulAuthentication(returnUrl);
    }
}
