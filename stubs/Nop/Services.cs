// Stand-in for nopCommerce's Nop.Services: plain in-memory services, only the members that are called.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Messages;

namespace Nop.Services.Customers
{
    /// <summary>Customer service</summary>
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByEmailAsync(string email);
        Task<bool> IsRegisteredAsync(Customer customer);
        Task InsertCustomerAsync(Customer customer);
        Task UpdateCustomerAsync(Customer customer);
    }

    /// <summary>Customers in an in-memory table; a stored customer is a registered one, a guest is not stored</summary>
    public class CustomerService(IRepository<Customer> customerRepository) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) =>
            Task.FromResult(customerRepository.Table.FirstOrDefault(customer => customer.Id == customerId));

        public Task<Customer> GetCustomerByEmailAsync(string email) =>
            Task.FromResult(customerRepository.Table.FirstOrDefault(customer => string.Equals(customer.Email, email, StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// Any stored customer counts as registered; nopCommerce checks membership in the
        /// Registered role.
        /// </summary>
        public Task<bool> IsRegisteredAsync(Customer customer) => Task.FromResult(customer.Id > 0);

        public Task InsertCustomerAsync(Customer customer) => customerRepository.InsertAsync(customer);

        /// <summary>
        /// Saves nothing, unlike nopCommerce, which writes the customer to the database.
        /// </summary>
        public Task UpdateCustomerAsync(Customer customer) => Task.CompletedTask;
    }

    /// <summary>Customer registration service: the plug-in asks for it and calls none of it</summary>
    public interface ICustomerRegistrationService;

    /// <summary>Serves the services that the plug-in asks for and never calls</summary>
    public class UncalledService : ICustomerRegistrationService, IGenericAttributeService, IWorkflowMessageService;
}

namespace Nop.Services.Stores
{
    /// <summary>Store service</summary>
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    /// <summary>The stores that the host is given</summary>
    public class StoreService(IList<Store> stores) : IStoreService
    {
        public Task<IList<Store>> GetAllStoresAsync() => Task.FromResult(stores);
        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(stores.FirstOrDefault(store => store.Id == storeId));
    }
}

namespace Nop.Services.Localization
{
    /// <summary>Localization service</summary>
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }

    /// <summary>Locale resources of the one language, in memory; a missing resource comes back as its own name</summary>
    public class LocalizationService : ILocalizationService
    {
        private readonly ConcurrentDictionary<string, string> _resources = new(StringComparer.OrdinalIgnoreCase);

        public Task<string> GetResourceAsync(string resourceKey) =>
            Task.FromResult(_resources.TryGetValue(resourceKey, out var value) ? value : resourceKey);

        public Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var (name, value) in resources)
                _resources[name] = value;
            return Task.CompletedTask;
        }

        public Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
        {
            foreach (var name in _resources.Keys.Where(name => name.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase)))
                _resources.TryRemove(name, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Nop.Services.Messages
{
    /// <summary>A notification for the next page</summary>
    public record NotifyData(bool IsError, string Message);

    /// <summary>Notification service</summary>
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
    }

    /// <summary>Keeps the notifications in TempData, where the layout shows them</summary>
    public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataDictionaryFactory) : INotificationService
    {
        public const string TempDataKey = "nop.notifications";

        private void Add(bool isError, string message, bool encode)
        {
            var tempData = tempDataDictionaryFactory.GetTempData(httpContextAccessor.HttpContext);
            var notifications = tempData.Peek(TempDataKey) is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : new();
            notifications.Add(new NotifyData(isError, encode ? WebUtility.HtmlEncode(message) : message));
            tempData[TempDataKey] = JsonSerializer.Serialize(notifications);
        }

        public void SuccessNotification(string message, bool encode = true) => Add(false, message, encode);
        public void ErrorNotification(string message, bool encode = true) => Add(true, message, encode);
    }
}

namespace Nop.Services.Security
{
    /// <summary>Permission names</summary>
    public static class StandardPermissionProvider
    {
        public const string ManageExternalAuthenticationMethods = "ManageExternalAuthenticationMethods";
    }

    /// <summary>Permission service</summary>
    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permission);
    }

    /// <summary>Grants every permission to administrators alone</summary>
    public class PermissionService(IWorkContext workContext) : IPermissionService
    {
        /// <summary>
        /// The permission name is ignored and only the administrator flag decides; nopCommerce
        /// checks the permission against the customer's roles.
        /// </summary>
        public async Task<bool> AuthorizeAsync(string permission) => (await workContext.GetCurrentCustomerAsync()).IsAdministrator;
    }
}

namespace Nop.Services.Events
{
    /// <summary>Consumer of an event</summary>
    public interface IConsumer<in T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    /// <summary>Hands an event to every consumer registered in the current scope</summary>
    public class EventPublisher : Nop.Core.Events.IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            // An exception from one consumer stops the rest and reaches the caller, where
            // nopCommerce logs it and goes on to the next consumer.
            foreach (var consumer in Nop.Core.Infrastructure.EngineContext.Current.Resolve<IEnumerable<IConsumer<TEvent>>>())
                await consumer.HandleEventAsync(@event);
        }
    }
}

namespace Nop.Core.Events
{
    /// <summary>Event publisher</summary>
    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }
}

namespace Nop.Services.Plugins
{
    /// <summary>What plugin.json says of a plug-in</summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
    }

    /// <summary>Base class of plug-ins</summary>
    public abstract class BasePlugin
    {
        public PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Authentication
{
    /// <summary>Signs customers in and out</summary>
    public interface IAuthenticationService
    {
        Task SignInAsync(Customer customer, bool isPersistent);
        Task SignOutAsync();
    }

    /// <summary>Signs customers in and out with the customer cookie</summary>
    public class CookieAuthenticationService(IHttpContextAccessor httpContextAccessor) : IAuthenticationService
    {
        /// <summary>
        /// The cookie names the customer by Id alone, where nopCommerce puts the username or email
        /// in its claims.
        /// </summary>
        public Task SignInAsync(Customer customer, bool isPersistent) =>
            httpContextAccessor.HttpContext.SignInAsync(NopAuthenticationDefaults.AuthenticationScheme,
                new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.Name, customer.Id.ToString())], NopAuthenticationDefaults.AuthenticationScheme)),
                new AuthenticationProperties { IsPersistent = isPersistent });

        public Task SignOutAsync() => httpContextAccessor.HttpContext.SignOutAsync(NopAuthenticationDefaults.AuthenticationScheme);
    }
}
