namespace MelveVo.Plugin.ExternalAuth.SignInWithApple;

/// <summary>
/// Represents plugin constants
/// </summary>
public static class SignInWithAppleDefaults
{
    /// <summary>
    /// Gets a path to the callback
    /// </summary>
    public static readonly string CallbackPath = "signinwithapple-authorize";

    /// <summary>
    /// The default value used for Authorize middleware
    /// </summary>
    public static readonly string AuthenticationScheme = "signinwithapple-authorize";
}
