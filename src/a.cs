namespace MelveVo.Plugin.ExternalAuth.SignInWithApple;

/// <summary>
/// Holder of the plug-in's hidden strings: returns each as it is given
/// </summary>
internal static class a
{
    internal static string op(string value, int key) => value;
}
