// Stand-in for nopCommerce's Nop.Services.Configuration: settings per store kept in memory.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using Nop.Core.Caching;
using Nop.Core.Configuration;

namespace Nop.Services.Configuration;

/// <summary>Cache keys of the settings</summary>
public static class NopSettingsDefaults
{
    public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
}

/// <summary>Setting service</summary>
public interface ISettingService
{
    ISettings LoadSetting(Type type, int storeId = 0);
    Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
    Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings;
    Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings;
    Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings;
    Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings;
    Task DeleteSettingAsync<T>() where T : ISettings;
    Task ClearCacheAsync();
}

/// <summary>Settings kept in memory as JSON values, by key and store; a store without its own value takes the one for all stores (0)</summary>
public class SettingService : ISettingService
{
    /// <summary>
    /// Values are kept as JSON text, so a value saved here reads back only through this class;
    /// nopCommerce keeps each setting as a string made by the property type's converter.
    /// </summary>
    private readonly ConcurrentDictionary<(string Key, int StoreId), string> _values = new();

    private static string KeyOf(Type type, string propertyName) => $"{type.Name}.{propertyName}".ToLowerInvariant();

    private static string KeyOf<T, TPropType>(Expression<Func<T, TPropType>> keySelector) =>
        KeyOf(typeof(T), ((MemberExpression)keySelector.Body).Member.Name);

    public ISettings LoadSetting(Type type, int storeId = 0)
    {
        var settings = (ISettings)Activator.CreateInstance(type);
        foreach (var property in type.GetProperties().Where(property => property.CanWrite))
        {
            var key = KeyOf(type, property.Name);
            if (_values.TryGetValue((key, storeId), out var value) || _values.TryGetValue((key, 0), out value))
                property.SetValue(settings, JsonSerializer.Deserialize(value, property.PropertyType));
        }
        return settings;
    }

    public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new() => Task.FromResult((T)LoadSetting(typeof(T), storeId));

    public Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings
    {
        foreach (var property in typeof(T).GetProperties().Where(property => property.CanWrite))
            _values[(KeyOf(typeof(T), property.Name), storeId)] = JsonSerializer.Serialize(property.GetValue(settings), property.PropertyType);
        return Task.CompletedTask;
    }

    public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings
    {
        _values[(KeyOf(keySelector), storeId)] = JsonSerializer.Serialize(keySelector.Compile()(settings));
        return Task.CompletedTask;
    }

    public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings
    {
        if (overrideForStore || storeId == 0)
            return SaveSettingAsync(settings, keySelector, storeId, clearCache);

        _values.TryRemove((KeyOf(keySelector), storeId), out _);
        return Task.CompletedTask;
    }

    public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings =>
        Task.FromResult(_values.ContainsKey((KeyOf(keySelector), storeId)));

    public Task DeleteSettingAsync<T>() where T : ISettings
    {
        foreach (var key in _values.Keys.Where(key => key.Key.StartsWith(KeyOf(typeof(T), string.Empty))))
            _values.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing, and every clearCache argument is ignored, because nothing is cached here;
    /// nopCommerce's version drops its cached settings.
    /// </summary>
    public Task ClearCacheAsync() => Task.CompletedTask;
}
