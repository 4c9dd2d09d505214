// Stand-in for nopCommerce's Nop.Core.Infrastructure and Nop.Core.Caching: only the members that are called.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Core.Infrastructure
{
    /// <summary>The engine that resolves services: from the current request's scope, else from the root</summary>
    public class NopEngine(IServiceProvider serviceProvider)
    {
        public T Resolve<T>() where T : class =>
            (serviceProvider.GetRequiredService<IHttpContextAccessor>().HttpContext?.RequestServices ?? serviceProvider).GetRequiredService<T>();
    }

    /// <summary>Gives access to the engine</summary>
    public static class EngineContext
    {
        public static NopEngine Current { get; private set; }

        public static void Create(IServiceProvider serviceProvider) => Current = new NopEngine(serviceProvider);
    }

    /// <summary>A plug-in's start-up</summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    /// <summary>File provider</summary>
    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
    }

    /// <summary>File provider that maps ~/ to the content root</summary>
    public class NopFileProvider(IWebHostEnvironment environment) : INopFileProvider
    {
        public string MapPath(string path) => Path.Combine(environment.ContentRootPath, path.Replace("~/", "").TrimStart('/'));
        public bool FileExists(string filePath) => File.Exists(filePath);
    }
}

namespace Nop.Core.Caching
{
    /// <summary>Cache key</summary>
    public class CacheKey(string key)
    {
        public string Key { get; } = key;
    }

    /// <summary>Static cache manager</summary>
    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    /// <summary>In-memory cache</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, object> _items = new();

        /// <summary>
        /// Parameters are formatted into the key as they are given; nopCommerce turns entities into
        /// their ids first.
        /// </summary>
        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            new(string.Format(cacheKey.Key, cacheKeyParameters));

        /// <summary>
        /// Entries are kept until removed and never expire, while nopCommerce's cache keys carry a
        /// cache time.
        /// </summary>
        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => Task.FromResult((T)_items.GetOrAdd(key.Key, _ => acquire()));

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }
    }
}
