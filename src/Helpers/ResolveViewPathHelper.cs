using System;
using System.Threading.Tasks;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Themes;
using MelveVo.Plugin.ExternalAuth.SignInWithApple.Infrastructure.Cache;

namespace MelveVo.Plugin.ExternalAuth.SignInWithApple.Helpers
{
    public class ResolveViewPathHelper
    {
        public static async Task<string> GetViewPathAsync(string viewname)
        {
            // Check the file extension: add it if missing.
            if (!viewname.EndsWith(a.op("\0\r", 59325), StringComparison.InvariantCultureIgnoreCase))
            {
                viewname += a.op("\0\r", 59325);
            }
            return await GetThemesPathAsync(viewname);
        }

        // Implementation of themes: first check the theme folder, then Views, then the plugin's theme folder, finally the plugin's Views folder.
        public static async Task<string> GetThemesPathAsync(string file)
        {
            // Check the file extension: add it if missing.
            if (!file.EndsWith(a.op("\0\u000e", 59136), StringComparison.InvariantCultureIgnoreCase))
            {
                file += a.op("\0\u000e", 59136);
            }

            var themeContext = EngineContext.Current.Resolve<IThemeContext>();
            string currentThemeName = await themeContext.GetWorkingThemeNameAsync();

            IStaticCacheManager cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
            // Note the key is built from the theme name and the view path.
            var viewKey = cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);
            // gets the cached path if so. Or adds it to cache if not there yet.
            return await cacheManager.GetAsync(viewKey, () =>
            {
                var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
                // For new themes, start with Themes folder.
                string pathToUse = a.op("\0\u000f", 61369) + currentThemeName + a.op("\0\u0010\0", 61000) + file;
                if (!fileProvider.FileExists(fileProvider.MapPath(pathToUse)))
                {
                    // For original nopCommerce files, just use Views/...
                    pathToUse = a.op("\0\u0011\0", 57451) + file;
                    if (!fileProvider.FileExists(fileProvider.MapPath(pathToUse)))
                    {
                        // For the theme folder of this plugin.
                        pathToUse = PluginLog.Folder + a.op("\0\u0012", 59633) + currentThemeName + a.op("\0\u0013\0", 59170) + file;
                        if (!fileProvider.FileExists(fileProvider.MapPath(pathToUse)))
                        {
                            // For original files from this plugin, use its Views folder.
                            pathToUse = PluginLog.Folder + a.op("\0\u0013", 59512) + file;
                        }
                    }
                }
                return pathToUse;
            });
        }
    }
}
