using Nop.Core.Configuration;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple;

/// <summary>
/// Signin With Apple external authentication settings
/// </summary>
public class SignInWithAppleSettings : ISettings
{
    /// <summary>
    /// Gets or sets the Team ID
    /// </summary>
    public string TeamId { get; set; }

    /// <summary>
    /// Gets or sets the Client ID
    /// </summary>
    public string ClientId { get; set; }

    /// <summary>
    /// Gets or sets the Key ID
    /// </summary>
    public string KeyId { get; set; }

    /// <summary>
    /// Gets or sets the Client Secret Signing Key
    /// </summary>
    public string PrivateKey { get; set; }

    public bool showDebugInfo { get; set; }
    public string SerialNumber { get; set; }
}
