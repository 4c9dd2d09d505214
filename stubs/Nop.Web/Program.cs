// Stand-in for nopCommerce's web app: registers the shop's services and the plug-in's, installs the plug-in, and serves its pages.
using System.Text.Json;
using AspNet.Security.OAuth.Apple;
using MelveVo.Plugin.ExternalAuth.SignInWithApple;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Authentication;
using Nop.Services.Authentication.External;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Framework.Themes;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var pluginTypes = typeof(SignInWithAppleMethod).Assembly.GetTypes().Where(type => type.IsClass && !type.IsAbstract).ToList();
IEnumerable<T> CreatePluginParts<T>() => pluginTypes.Where(typeof(T).IsAssignableFrom).Select(type => (T)Activator.CreateInstance(type));

//the shop's services
services.AddHttpContextAccessor();
services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
services.AddSingleton<ISettingService, SettingService>();
services.AddSingleton<ILocalizationService, LocalizationService>();
services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
services.AddSingleton<INopFileProvider, NopFileProvider>();
services.AddSingleton<IThemeContext, ThemeContext>();
services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
services.AddSingleton<IStoreService>(new StoreService(builder.Configuration.GetSection("Stores").Get<List<Store>>()));
services.AddSingleton<ICustomerService, CustomerService>();
services.AddSingleton<ICustomerRegistrationService, UncalledService>();
services.AddSingleton<IGenericAttributeService, UncalledService>();
services.AddSingleton<IWorkflowMessageService, UncalledService>();
services.AddScoped<IWebHelper, WebHelper>();
services.AddScoped<IWorkContext, WorkContext>();
services.AddScoped<IStoreContext, StoreContext>();
services.AddScoped<IPermissionService, PermissionService>();
services.AddScoped<INotificationService, NotificationService>();
services.AddScoped<IEventPublisher, EventPublisher>();
services.AddScoped<IAuthenticationPluginManager, AuthenticationPluginManager>();
services.AddScoped<IAuthenticationService, CookieAuthenticationService>();

//settings as loaded for the current store, consumers of events, and the plug-in
foreach (var type in pluginTypes.Where(typeof(ISettings).IsAssignableFrom).Concat([typeof(ExternalAuthenticationSettings), typeof(CustomerSettings), typeof(LocalizationSettings)]))
    services.AddScoped(type, provider => provider.GetRequiredService<ISettingService>()
        .LoadSetting(type, provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result.Id));
foreach (var type in pluginTypes)
    foreach (var consumer in type.GetInterfaces().Where(type => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IConsumer<>)))
        services.AddScoped(consumer, type);
var descriptor = JsonSerializer.Deserialize<PluginDescriptor>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "plugin.json")));
services.AddScoped(provider => new SignInWithAppleMethod(provider.GetRequiredService<IWebHelper>()) { PluginDescriptor = descriptor });

var startups = CreatePluginParts<INopStartup>().OrderBy(startup => startup.Order).ToList();
foreach (var startup in startups)
    startup.ConfigureServices(services, builder.Configuration);

//a customer cookie, and an external one for remote sign-ins
var authentication = services.AddAuthentication(options =>
{
    options.DefaultScheme = NopAuthenticationDefaults.AuthenticationScheme;
    options.DefaultSignInScheme = NopAuthenticationDefaults.ExternalAuthenticationScheme;
})
    .AddCookie(NopAuthenticationDefaults.AuthenticationScheme, options => options.LoginPath = "/login")
    .AddCookie(NopAuthenticationDefaults.ExternalAuthenticationScheme);
foreach (var registrar in CreatePluginParts<IExternalAuthenticationRegistrar>())
    registrar.Configure(authentication);
services.ConfigureAll<AppleAuthenticationOptions>(options => builder.Configuration.GetSection("Apple").Bind(options));
services.AddControllersWithViews();

var app = builder.Build();
EngineContext.Create(app.Services);
Directory.CreateDirectory(app.Services.GetRequiredService<INopFileProvider>().MapPath("~/Logs/"));
// An administrator is added from configuration at each start, whereas nopCommerce creates its
// first administrator once, when the shop is installed.
await app.Services.GetRequiredService<ICustomerService>().InsertCustomerAsync(new Customer { Email = app.Configuration["AdminEmail"], IsAdministrator = true });
await app.Services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { ["Admin.Plugins.Saved"] = "The plug-in's settings are saved." });

//first start: install the plug-in, in a scope of its own as the host's install action would
using (var scope = app.Services.CreateScope())
{
    app.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
    // The plug-in is installed at each start here, whereas nopCommerce installs a plug-in once,
    // from the admin area, and keeps it installed across restarts.
    await scope.ServiceProvider.GetRequiredService<SignInWithAppleMethod>().InstallAsync();
    app.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = null;
    Nop.Web.Controllers.HostController.PluginInstalled = true;
}

app.UseDeveloperExceptionPage();
app.UseRouting();
app.UseAuthentication();
foreach (var startup in startups)
    startup.Configure(app);
app.MapControllerRoute("areas", "{area:exists}/{controller}/{action=Index}/{id?}");
foreach (var routeProvider in CreatePluginParts<IRouteProvider>().OrderByDescending(routeProvider => routeProvider.Priority))
    routeProvider.RegisterRoutes(app);
app.MapControllerRoute("Login", "login", new { controller = "Host", action = "Login" });
app.MapControllerRoute("default", "{controller=Host}/{action=Index}");
AppleSignInStandIn.Map(app);
LicenceServerStandIn.Map(app);
app.Run();

/// <summary>The host program, for tests that start it</summary>
public partial class Program;
