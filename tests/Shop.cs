using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests;

/// <summary>
/// The host stand-in started on a port of its own, with the plug-in as the host joins it, and browsers for it
/// </summary>
public sealed class Shop : IDisposable
{
    private readonly Factory _factory;

    private class Factory(string url, int port) : WebApplicationFactory<Program>
    {
        protected override void ConfigureWebHost(IWebHostBuilder builder) => builder
            .UseSetting("Stores:0:Url", url + "/")
            .UseSetting("Stores:1:Url", $"http://localhost:{port}/")
            .UseSetting("Apple:AuthorizationEndpoint", url + "/apple-stand-in/auth/authorize")
            .UseSetting("Apple:TokenEndpoint", url + "/apple-stand-in/auth/token")
            .UseSetting("LicenseServer:Url", url + "/licence-server");
    }

    public Shop()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        Url = $"http://127.0.0.1:{port}";
        _factory = new Factory(Url, port);
        _factory.UseKestrel(port);
        _factory.StartServer();
    }

    public string Url { get; }

    public T Get<T>() where T : notnull => _factory.Services.GetRequiredService<T>();

    /// <summary>
    /// A browser with cookies that does not follow redirects
    /// </summary>
    public HttpClient Browser() =>
        new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };

    /// <summary>
    /// Posts a form with the antiforgery token of the page that holds it
    /// </summary>
    public static async Task<HttpResponseMessage> PostFormAsync(HttpClient browser, string pageUrl, string postUrl, Dictionary<string, string> fields)
    {
        var page = await browser.GetStringAsync(pageUrl);
        fields["__RequestVerificationToken"] = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await browser.PostAsync(postUrl, new FormUrlEncodedContent(fields));
    }

    /// <summary>
    /// A browser signed in by e-mail on the shop's own login page
    /// </summary>
    public async Task<HttpClient> SignedInAsync(string email)
    {
        var browser = Browser();
        var response = await PostFormAsync(browser, "/login", "/login", new() { ["email"] = email });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return browser;
    }

    public void Dispose() => _factory.Dispose();
}
