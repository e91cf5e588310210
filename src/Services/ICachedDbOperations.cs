/*
 * Contract for tenant-scoped create, read, update and delete operations that also take an optional
 * cache time-to-live; ServiceCollectionExtensions registers CachedDbOperations<> as its transient
 * implementation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using cyvitix.services.core.Documents;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

public interface ICachedDbOperations<T> where T : IDocument {
    /// <summary>
    /// Same value as IDbOperations.ClientContainerName and as the configurator's default database
    /// name.
    /// </summary>
    const string ClientContainerName = "cyvitix.clientdbs";
    
    Task<T> CreateAsync(string tenantCode, 
        T newItem, 
        TimeSpan? timeToLive = null, 
        CancellationToken cancellationToken = default);

    Task<T?> GetAsync(string tenantCode, 
        string id, 
        TimeSpan? timeToLive = null, 
        CancellationToken cancellationToken = default);

    Task<T> UpdateAsync(string tenantCode, 
        T updatedItem, 
        TimeSpan? timeToLive = null, 
        CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(string tenantCode, 
        T removeItem, 
        TimeSpan? timeToLive = null, 
        CancellationToken cancellationToken = default);
}
