/*
 * Wraps a database operations service with a per-tenant document cache so that reads try the cache
 * first and every write leaves the cache matching the database. Reads fall back to the database
 * only on a cache miss, and creates and updates store the returned document in the cache. Deletes
 * evict the document from the cache instead. The database call always runs before the cache is
 * touched, so a failed write throws before the cache changes.
 */
using cyvitix.services.core.Documents;
using CYVITIX.Service.Base.Services.Cache;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

public class CachedDbOperations<T> : ICachedDbOperations<T> where T : IDocument
{
    private readonly IDocumentCache _documentCache;
    private readonly IDbOperations<T> _dbOperations;

    public CachedDbOperations(IDocumentCache documentCache, IDbOperations<T> dboperations)
    {
        _documentCache = documentCache;
        _dbOperations = dboperations;
    }

    /// <summary>
    /// A cache hit is cached again with the given time to live, the same as a database hit. If
    /// neither source has the document, null is returned and nothing is cached.
    /// </summary>
    public async Task<T> GetAsync(string tenantCode, string id, TimeSpan? timeToLive = null, CancellationToken cancellationToken = default)
    {
        var document = await _documentCache.TryGetAsync<T>(tenantCode, id).ConfigureAwait(false);

        if (document == null)
        {
            document = await _dbOperations.GetAsync(tenantCode, id, cancellationToken).ConfigureAwait(false);
        }

        if (document != null)
        {
            await _documentCache.CacheAsync(tenantCode, document, timeToLive, true).ConfigureAwait(false);
        }

        return document;
    }

    public async Task<T> CreateAsync(string tenantCode, T newItem, TimeSpan? timeToLive = null, CancellationToken cancellationToken = default)
    {
        // The document returned by the database, not the caller's item, is what gets cached, so
        // server-set fields reach the cache.
        var document = await _dbOperations.CreateAsync(tenantCode, newItem, cancellationToken).ConfigureAwait(false);
        await _documentCache.CacheAsync(tenantCode, document, timeToLive, true).ConfigureAwait(false);
        return document;
    }

    public async Task<bool> DeleteAsync(string tenantCode, T removeItem, TimeSpan? timeToLive = null, CancellationToken cancellationToken = default)
    {
        var result = await _dbOperations.DeleteAsync(tenantCode, removeItem, cancellationToken).ConfigureAwait(false);

        // Eviction runs whatever the delete result is, so a false result still clears the cached
        // entry for that id.
        await _documentCache.CacheEvictAsync<T>(tenantCode, removeItem.Id).ConfigureAwait(false);

        return result;
    }

    public async Task<T> UpdateAsync(string tenantCode, T updatedItem, TimeSpan? timeToLive = null, CancellationToken cancellationToken = default)
    {
        var document = await _dbOperations.UpdateAsync(tenantCode, updatedItem, cancellationToken).ConfigureAwait(false);
        await _documentCache.CacheAsync(tenantCode, document, timeToLive, true).ConfigureAwait(false);
        return document;
    }
}
