// Stand-in for AspNet.Security.OAuth.Apple, which no registry here serves: Sign in with Apple on ASP.NET Core's own OAuth handler.
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.OAuth;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace AspNet.Security.OAuth.Apple;

/// <summary>Options of Sign in with Apple</summary>
public class AppleAuthenticationOptions : OAuthOptions
{
    public AppleAuthenticationOptions()
    {
        UsePkce = false;
        Scope.Add("name");
        Scope.Add("email");
    }

    /// <summary>Gets or sets the Team ID, the issuer of the client secret</summary>
    public string TeamId { get; set; }

    /// <summary>Gets or sets the Key ID of the private key</summary>
    public string KeyId { get; set; }

    /// <summary>Gets or sets the P-256 private key (PEM) that signs the client secret</summary>
    public string PrivateKey { get; set; }

    /// <summary>The client secret is made from the private key for each token request, so only the endpoints are checked</summary>
    public override void Validate()
    {
        ArgumentException.ThrowIfNullOrEmpty(AuthorizationEndpoint);
        ArgumentException.ThrowIfNullOrEmpty(TokenEndpoint);
    }
}

/// <summary>Handler of Sign in with Apple: form_post answers, an ES256 client secret, claims from the id_token and the first sign-in's user field</summary>
public class AppleAuthenticationHandler(IOptionsMonitor<AppleAuthenticationOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : OAuthHandler<AppleAuthenticationOptions>(options, logger, encoder)
{
    private string _user;

    protected override string BuildChallengeUrl(AuthenticationProperties properties, string redirectUri) =>
        QueryHelpers.AddQueryString(base.BuildChallengeUrl(properties, redirectUri), "response_mode", "form_post");

    protected override async Task<HandleRequestResult> HandleRemoteAuthenticateAsync()
    {
        if (HttpMethods.IsPost(Request.Method) && Request.HasFormContentType)
        {
            var form = await Request.ReadFormAsync(Context.RequestAborted);
            _user = form["user"];
            Request.QueryString = QueryString.Create(form);
        }

        return await base.HandleRemoteAuthenticateAsync();
    }

    /// <summary>Makes the client secret: a JWT signed with ES256, issued by the Team ID for the Client ID, with the Key ID in its header</summary>
    private string CreateClientSecret()
    {
        using var algorithm = ECDsa.Create();
        algorithm.ImportFromPem(Options.PrivateKey);
        var now = DateTime.UtcNow;
        var handler = new JwtSecurityTokenHandler();
        return handler.WriteToken(handler.CreateJwtSecurityToken(Options.TeamId, "https://appleid.apple.com",
            new ClaimsIdentity([new Claim(JwtRegisteredClaimNames.Sub, Options.ClientId)]), now, now.AddMinutes(5), now,
            new SigningCredentials(new ECDsaSecurityKey(algorithm) { KeyId = Options.KeyId }, SecurityAlgorithms.EcdsaSha256)
            {
                //the key is disposed after signing, so no signer may be kept for it
                CryptoProviderFactory = new CryptoProviderFactory { CacheSignatureProviders = false }
            }));
    }

    protected override async Task<OAuthTokenResponse> ExchangeCodeAsync(OAuthCodeExchangeContext context)
    {
        var parameters = new Dictionary<string, string>
        {
            ["client_id"] = Options.ClientId,
            ["client_secret"] = CreateClientSecret(),
            ["code"] = context.Code,
            ["grant_type"] = "authorization_code",
            ["redirect_uri"] = context.RedirectUri
        };
        using var response = await Backchannel.PostAsync(Options.TokenEndpoint, new FormUrlEncodedContent(parameters), Context.RequestAborted);
        var body = await response.Content.ReadAsStringAsync(Context.RequestAborted);
        return response.IsSuccessStatusCode
            ? OAuthTokenResponse.Success(JsonDocument.Parse(body))
            : OAuthTokenResponse.Failed(new AuthenticationFailureException($"The token endpoint answered {(int)response.StatusCode}: {body}"));
    }

    protected override async Task<AuthenticationTicket> CreateTicketAsync(ClaimsIdentity identity, AuthenticationProperties properties, OAuthTokenResponse tokens)
    {
        var idToken = new JwtSecurityTokenHandler().ReadJwtToken(tokens.Response.RootElement.GetProperty("id_token").GetString());
        identity.AddClaim(new Claim(ClaimTypes.NameIdentifier, idToken.Subject, ClaimValueTypes.String, ClaimsIssuer));
        if (idToken.Payload.TryGetValue("email", out var email))
            identity.AddClaim(new Claim(ClaimTypes.Email, email.ToString(), ClaimValueTypes.String, ClaimsIssuer));

        if (!string.IsNullOrEmpty(_user) && JsonDocument.Parse(_user).RootElement.TryGetProperty("name", out var name))
        {
            var firstName = name.TryGetProperty("firstName", out var first) ? first.GetString() : null;
            var lastName = name.TryGetProperty("lastName", out var last) ? last.GetString() : null;
            identity.AddClaim(new Claim(ClaimTypes.GivenName, firstName ?? string.Empty, ClaimValueTypes.String, ClaimsIssuer));
            identity.AddClaim(new Claim(ClaimTypes.Surname, lastName ?? string.Empty, ClaimValueTypes.String, ClaimsIssuer));
            identity.AddClaim(new Claim(ClaimTypes.Name, $"{firstName} {lastName}".Trim(), ClaimValueTypes.String, ClaimsIssuer));
        }

        var context = new OAuthCreatingTicketContext(new ClaimsPrincipal(identity), properties, Context, Scheme, Options, Backchannel, tokens, tokens.Response.RootElement);
        await Events.CreatingTicket(context);
        return new AuthenticationTicket(context.Principal, context.Properties, Scheme.Name);
    }
}

/// <summary>Adds Sign in with Apple</summary>
public static class AppleAuthenticationExtensions
{
    public static AuthenticationBuilder AddApple(this AuthenticationBuilder builder, string scheme, Action<AppleAuthenticationOptions> configuration) =>
        builder.AddOAuth<AppleAuthenticationOptions, AppleAuthenticationHandler>(scheme, configuration);
}
