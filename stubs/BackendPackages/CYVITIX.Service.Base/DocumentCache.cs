// Stand-in for the back end's CYVITIX.Service.Base.Services.Cache package (no registry serves it):
// the document cache the module reads through, kept in memory.
using cyvitix.services.core.Documents;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace CYVITIX.Service.Base.Services.Cache;

public interface IDocumentCache
{
    /// <summary>The document of type T with this id cached for the tenant, or null.</summary>
    Task<T?> TryGetAsync<T>(string tenantCode, string id) where T : IDocument;

    /// <summary>Caches the document under its id for the tenant; without overwrite an entry already there stays. True when cached.</summary>
    Task<bool> CacheAsync<T>(string tenantCode, T document, TimeSpan? timeToLive, bool overwrite) where T : IDocument;

    Task CacheEvictAsync<T>(string tenantCode, string id) where T : IDocument;

    Task<T?> GetAsync<T>(string key);

    Task AddAsync<T>(string key, T value, TimeSpan? timeToLive);
}

/// <summary>Keeps entries in an IMemoryCache; a null time to live keeps them until evicted.</summary>
public class MemoryDocumentCache(IMemoryCache memoryCache) : IDocumentCache
{
    private static string DocumentKey<T>(string tenantCode, string id) => $"{tenantCode}:{typeof(T).FullName}:{id}";

    public Task<T?> TryGetAsync<T>(string tenantCode, string id) where T : IDocument => GetAsync<T>(DocumentKey<T>(tenantCode, id));

    public async Task<bool> CacheAsync<T>(string tenantCode, T document, TimeSpan? timeToLive, bool overwrite) where T : IDocument
    {
        var key = DocumentKey<T>(tenantCode, document.Id);
        if (!overwrite && memoryCache.TryGetValue(key, out _))
            return false;

        await AddAsync(key, document, timeToLive).ConfigureAwait(false);
        return true;
    }

    public Task CacheEvictAsync<T>(string tenantCode, string id) where T : IDocument
    {
        memoryCache.Remove(DocumentKey<T>(tenantCode, id));
        return Task.CompletedTask;
    }

    public Task<T?> GetAsync<T>(string key) => Task.FromResult(memoryCache.TryGetValue(key, out T? value) ? value : default);

    public Task AddAsync<T>(string key, T value, TimeSpan? timeToLive)
    {
        var options = new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = timeToLive };
        memoryCache.Set(key, value, options);
        return Task.CompletedTask;
    }
}

public static class DocumentCacheServiceCollectionExtensions
{
    public static IServiceCollection AddDocumentCache(this IServiceCollection services)
    {
        services.AddMemoryCache();
        return services.AddSingleton<IDocumentCache, MemoryDocumentCache>();
    }
}
