/*
 * Static expression-bodied properties supply the plugin's naming strings, controller path and a
 * fixed date, each rebuilt on every read.
 */
using System;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple;

/// <summary>
/// Plugin Log
/// </summary>
public static class PluginLog
{
    #region Static Instance

    /// <summary>
    /// Using nameof on a qualified name yields only its last identifier, so this, SystemName2All
    /// and SystemName3 all return "SignInWithApple".
    /// </summary>
    public static string SystemName => nameof(MelveVo.Plugin.ExternalAuth.SignInWithApple);
    public static string SystemName2 => nameof(SignInWithApple);
    public static string SystemName2All => nameof(MelveVo.Plugin.ExternalAuth.SignInWithApple);
    public static string SystemName3 => nameof(MelveVo.Plugin.ExternalAuth.SignInWithApple);
    public static string Folder => nameof(SignInWithApple);
    /// <summary>
    /// This evaluates to "ExternalAuth.SignInWithApple".
    /// </summary>
    public static string ProviderName => "ExternalAuth." + SystemName;
    public static string ConfigurationControllerPath => "Admin/SignInWithAppleSettings/Configure";

    public static DateTime NopCommerceReleaseDate => new DateTime(2022, 12, 20);
    #endregion
}
