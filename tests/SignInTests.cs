/*
 * Runs Sign in with Apple end to end. ConfigureAsync saves keys through the admin form.
 * SignInWithAppleAsync then walks a cookie-keeping browser from the login button to the
 * authorization page and back through the shop's callback. The tests check that a new shopper is
 * registered once and found again, that a deleted customer with the same e-mail comes back, and
 * that login is refused without keys or while the method is inactive.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;

namespace Security.Tests;

public class SignInTests
{
    private static async Task ConfigureAsync(Shop shop, bool isActive)
    {
        // A new P-256 key, exported as PKCS#8 PEM, matches the kind of key Apple issues for this
        // sign-in. It is created per call, so the tests share no key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await Shop.PostFormAsync(await shop.SignedInAsync("admin@example.com"), "/Admin/SignInWithAppleSettings/Configure", "/Admin/SignInWithAppleSettings/Configure", new()
        {
            ["TeamId"] = "TEAM", ["ClientId"] = "com.shop.web", ["KeyId"] = "KEY", ["PrivateKey"] = key.ExportPkcs8PrivateKeyPem(),
            ["IsActive"] = isActive.ToString(), ["showDebugInfo"] = "true"
        });
    }

    /// <summary>
    /// Presses the button on the login page, types at Apple's stand-in, and follows the way back to the shop
    /// </summary>
    private static async Task<HttpResponseMessage> SignInWithAppleAsync(HttpClient browser, string email)
    {
        // /cart is expected back as the final redirect target, which shows the return URL survives
        // the round trip.
        var login = await browser.GetStringAsync("/login?returnUrl=%2Fcart");
        // The button's href is HTML-encoded in the page, so entities such as &amp; are decoded
        // before it is requested.
        var toApple = await browser.GetAsync(WebUtility.HtmlDecode(Regex.Match(login, "href=\"([^\"]*SignInWithAppleAuth/Login[^\"]*)\"").Groups[1].Value));
        // The browser does not follow redirects, so the e-mail and name are posted straight to the
        // Location header.
        var apple = await browser.PostAsync(toApple.Headers.Location, new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email, ["name"] = "Jane Doe" }));
        var form = await apple.Content.ReadAsStringAsync();
        // Every name/value pair of the returned form is collected and decoded, so that it can be
        // sent on to the form's action.
        var fields = Regex.Matches(form, "name=\"(\\w+)\" value=\"([^\"]*)\"").ToDictionary(field => field.Groups[1].Value, field => WebUtility.HtmlDecode(field.Groups[2].Value));
        var callback = await browser.PostAsync(Regex.Match(form, "action=\"([^\"]+)\"").Groups[1].Value, new FormUrlEncodedContent(fields));
        // The callback answers with a redirect. Following it once gives the shop's final response,
        // whose Location the test reads.
        return await browser.GetAsync(callback.Headers.Location);
    }

    [Fact]
    public async Task NewShopperIsRegisteredAndTheSameAppleIdFindsThemAgain()
    {
        using var shop = new Shop();
        await ConfigureAsync(shop, true);
        var customerService = shop.Get<ICustomerService>();

        var first = shop.Browser();
        Assert.Equal("/cart", (await SignInWithAppleAsync(first, "new.shopper@example.com")).Headers.Location?.OriginalString);
        var customer = await customerService.GetCustomerByEmailAsync("new.shopper@example.com");
        Assert.Contains($"Customer {customer.Id}: new.shopper@example.com", await first.GetStringAsync("/"));

        // A second browser has no cookies, so the shopper must be found again without any session
        // from the first sign-in.
        var second = shop.Browser();
        var admin = await shop.SignedInAsync("admin@example.com");
        // Clearing the log here ensures that the logged customer id comes from the second sign-in
        // only.
        await admin.GetAsync("/Admin/SignInWithAppleSettings/ClearLogFile");
        await SignInWithAppleAsync(second, "new.shopper@example.com");
        Assert.Contains($"Customer {customer.Id}: new.shopper@example.com", await second.GetStringAsync("/"));
        Assert.Contains($"customer parameters current customer {customer.Id}", await admin.GetStringAsync("/Admin/SignInWithAppleSettings/GetLogFile"));
        // No customer exists after the first one's Id, so the second sign-in registered nobody
        // new.
        Assert.Null(await customerService.GetCustomerByIdAsync(customer.Id + 1));
    }

    [Fact]
    public async Task DeletedCustomerWithTheEmailComesBackAndIsSignedIn()
    {
        using var shop = new Shop();
        await ConfigureAsync(shop, true);
        // A deleted, inactive customer holding the e-mail that the sign-in will bring; Deleted is
        // read later on this same object.
        var deleted = new Customer { Email = "old.customer@example.com", Deleted = true, Active = false };
        await shop.Get<ICustomerService>().InsertCustomerAsync(deleted);

        var browser = shop.Browser();
        await SignInWithAppleAsync(browser, "old.customer@example.com");

        Assert.False(deleted.Deleted);
        Assert.Contains($"Customer {deleted.Id}: old.customer@example.com", await browser.GetStringAsync("/"));
    }

    [Fact]
    public async Task LoginRefusesMissingKeysAndAnInactiveMethod()
    {
        using var shop = new Shop();
        var missingKeys = await shop.Browser().GetAsync("/SignInWithAppleAuth/Login");
        // With no settings saved, login fails with status 500 and a provider setup error.
        Assert.Equal(HttpStatusCode.InternalServerError, missingKeys.StatusCode);
        Assert.Contains("The Provider has not been setup correctly", await missingKeys.Content.ReadAsStringAsync());

        // Once keys exist but IsActive is false, the refusal becomes the module-not-loaded message
        // instead.
        await ConfigureAsync(shop, false);
        var inactive = await shop.Browser().GetAsync("/SignInWithAppleAuth/Login");
        Assert.Contains("ExternalAuth.SignInWithApple module cannot be loaded", await inactive.Content.ReadAsStringAsync());
    }
}
