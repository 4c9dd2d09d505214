// Stand-in for Apple's sign-in service, a sign-in service that is not rebuilt: an authorize page where the person
// types an e-mail address and a name, and a token endpoint that answers the code with an id_token for what was typed.
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Nop.Core;

namespace Nop.Web;

/// <summary>Apple's authorize and token endpoints</summary>
public static class AppleSignInStandIn
{
    private record Grant(string ClientId, string RedirectUri, string Email);

    private static readonly ConcurrentDictionary<string, Grant> _grants = new();
    private static readonly ConcurrentDictionary<string, bool> _signedInBefore = new();

    /// <summary>The same person has the same subject at each sign-in</summary>
    private static string Subject(string email) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())))[..32].ToLowerInvariant();

    private static IResult Page(string body) => Results.Content($"<!DOCTYPE html><html><body>{body}</body></html>", "text/html");

    public static void Map(WebApplication app)
    {
        app.MapGet("/apple-stand-in/auth/authorize", () => Page(
            "<h1>Sign in with Apple (stand-in)</h1><form method=\"post\">" +
            "<p><label>E-mail <input name=\"email\" type=\"email\" required></label></p>" +
            "<p><label>Name <input name=\"name\"></label></p><button type=\"submit\">Continue</button></form>"));

        // Any typed e-mail address is accepted with no password, unlike Apple, whose page signs in
        // an Apple ID.
        app.MapPost("/apple-stand-in/auth/authorize", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string email = form["email"], name = form["name"], clientId = request.Query["client_id"], redirectUri = request.Query["redirect_uri"];
            if (!CommonHelper.IsValidEmail(email ?? string.Empty))
                return Results.BadRequest("Type an e-mail address.");

            var code = Guid.NewGuid().ToString("N");
            _grants[code] = new Grant(clientId, redirectUri, email);
            var fields = new Dictionary<string, string> { ["code"] = code, ["state"] = request.Query["state"] };
            //the name comes only with the first sign-in of a person to a client
            if (_signedInBefore.TryAdd(clientId + "/" + Subject(email), true))
            {
                var names = (name ?? string.Empty).Trim().Split(' ', 2);
                fields["user"] = JsonSerializer.Serialize(new { name = new { firstName = names[0], lastName = names.ElementAtOrDefault(1) ?? string.Empty }, email });
            }

            var encoder = HtmlEncoder.Default;
            return Page($"<form method=\"post\" action=\"{encoder.Encode(redirectUri)}\">" +
                string.Concat(fields.Select(field => $"<input type=\"hidden\" name=\"{field.Key}\" value=\"{encoder.Encode(field.Value ?? string.Empty)}\">")) +
                "<button type=\"submit\">Back to the shop</button></form><script>document.forms[0].submit()</script>");
        });

        app.MapPost("/apple-stand-in/auth/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!_grants.TryRemove(form["code"].ToString(), out var grant) || grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"])
                return Results.BadRequest(new { error = "invalid_grant" });

            var handler = new JwtSecurityTokenHandler();
            // Only the client secret's subject is compared here, whereas Apple also checks its
            // ES256 signature against the registered key.
            if (!handler.CanReadToken(form["client_secret"]) || handler.ReadJwtToken(form["client_secret"]).Subject != grant.ClientId)
                return Results.BadRequest(new { error = "invalid_client" });

            // This id_token has no signature, while Apple signs its id_tokens with keys it
            // publishes.
            var idToken = new JwtSecurityToken($"{request.Scheme}://{request.Host}", grant.ClientId,
                [new Claim("sub", Subject(grant.Email)), new Claim("email", grant.Email)], expires: DateTime.UtcNow.AddMinutes(10));
            return Results.Json(new { access_token = Guid.NewGuid().ToString("N"), token_type = "Bearer", expires_in = 600, id_token = handler.WriteToken(idToken) });
        });
    }
}
