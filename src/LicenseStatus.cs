namespace MelveVo.Plugin.ExternalAuth.SignInWithApple;

/// <summary>
/// Licence status that the licence server answered
/// </summary>
public enum LicenseStatus
{
    NotLicensed,
    Trial,
    Licensed
}
