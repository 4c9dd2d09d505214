namespace MelveVo.Plugin.ExternalAuth.SignInWithApple;

/// <summary>
/// Represents plugin constants
/// </summary>
public static class SignInWithAppleDefaults
{
    /// <summary>
    /// Gets a path to the callback
    /// </summary>
    public static readonly string CallbackPath = "/signinwithapple-authorize";

    /// <summary>
    /// The default value used for Authorize middleware
    /// </summary>
    public static readonly string AuthenticationScheme = "signinwithapple-authorize";

    /// <summary>
    /// The error shown when the method is not active
    /// </summary>
    public static readonly string AuthError = "Sign in with Apple is not active.";

    /// <summary>
    /// Texts of the authentication's debug information
    /// </summary>
    public static readonly string AuthenticationDebugInfoDefaultText = "AuthenticateAsync: authentication parameters";
    public static readonly string ProviderSystemNameFormat = "Provider system name: {0}";
    public static readonly string ExternalIdentifierFormat = "External identifier: {0}";
    public static readonly string ExternalDisplayIdentifierFormat = "External display identifier: {0}";
    public static readonly string EmailFormat = "Email: {0}";
    public static readonly string AccessTokenFormat = "Access token: {0}";
}
