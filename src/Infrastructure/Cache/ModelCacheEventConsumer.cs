using Nop.Core.Caching;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Infrastructure.Cache;

/// <summary>
/// Cache keys of the plug-in
/// </summary>
public class ModelCacheEventConsumer
{
    /// <summary>
    /// Key of a view's path in a theme
    /// </summary>
    /// <remarks>{0} : theme name, {1} : view file</remarks>
    public static CacheKey THEMES_PATH_CacheKey => new("MelveVo.signinwithapple.themes.path.{0}-{1}");
}
