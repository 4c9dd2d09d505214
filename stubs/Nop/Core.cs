// Stand-in for nopCommerce's Nop.Core: only the members that the plug-in and the host stand-in call.
using System.Net.Mail;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Authentication;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Services.Customers;
using Nop.Services.Stores;

namespace Nop.Core;

/// <summary>Base class for entities</summary>
public abstract class BaseEntity
{
    public int Id { get; set; }
}

/// <summary>Exception of the shop</summary>
public class NopException(string message) : Exception(message);

/// <summary>Common helper</summary>
public static class CommonHelper
{
    public static bool IsValidEmail(string email) =>
        MailAddress.TryCreate(email, out var address) && address.Address == email.Trim();
}

/// <summary>MIME types</summary>
public static class MimeTypes
{
    public const string TextPlain = "text/plain";
}

/// <summary>Web helper</summary>
public interface IWebHelper
{
    string GetStoreLocation(bool? useSsl = null);
}

/// <summary>Work context: the customer of the current request</summary>
public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
}

/// <summary>Store context: the store of the current request and the admin's store scope</summary>
public interface IStoreContext
{
    Task<Store> GetCurrentStoreAsync();
    Task<int> GetActiveStoreScopeConfigurationAsync();
}

/// <summary>Web helper on the current request</summary>
public class WebHelper(IHttpContextAccessor httpContextAccessor) : IWebHelper
{
    public string GetStoreLocation(bool? useSsl = null)
    {
        var request = httpContextAccessor.HttpContext.Request;
        return $"{(useSsl == true ? "https" : request.Scheme)}://{request.Host}{request.PathBase}/";
    }
}

/// <summary>Work context: the signed-in customer, else a guest that is not stored</summary>
public class WorkContext(IHttpContextAccessor httpContextAccessor, ICustomerService customerService) : IWorkContext
{
    public async Task<Customer> GetCurrentCustomerAsync()
    {
        var result = await httpContextAccessor.HttpContext.AuthenticateAsync(NopAuthenticationDefaults.AuthenticationScheme);
        var customer = int.TryParse(result.Principal?.Identity?.Name, out var id) ? await customerService.GetCustomerByIdAsync(id) : null;
        return customer is { Deleted: false, Active: true } ? customer : new Customer();
    }
}

/// <summary>Store context: the store whose URL has the request's host, and the store scope kept in a cookie</summary>
public class StoreContext(IHttpContextAccessor httpContextAccessor, IStoreService storeService) : IStoreContext
{
    public const string StoreScopeCookie = "nop.storescope";

    public async Task<Store> GetCurrentStoreAsync()
    {
        var stores = await storeService.GetAllStoresAsync();
        var host = httpContextAccessor.HttpContext?.Request.Host.Value;
        return stores.FirstOrDefault(store => new Uri(store.Url).Authority == host) ?? stores[0];
    }

    public async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        var cookie = httpContextAccessor.HttpContext?.Request.Cookies[StoreScopeCookie];
        return int.TryParse(cookie, out var storeId) && await storeService.GetStoreByIdAsync(storeId) != null ? storeId : 0;
    }
}

/// <summary>Authentication scheme names of the shop</summary>
public static class NopAuthenticationDefaults
{
    public const string AuthenticationScheme = "NopCustomer";
    public const string ExternalAuthenticationScheme = "NopExternal";
}
