/*
 * Core document-store contract behind every extension class here: count, create, delete, read,
 * query, and full or partial update, mostly offered with and without a tenant code. The extension
 * methods pass a tenant code as the first argument to pick the tenant overload, and they supply
 * named QueryParameter values for the @ placeholders in their SQL text.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using cyvitix.services.core.Documents;
using CYVITIX.Service.Base.Models;
using Microsoft.Azure.Cosmos;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

public interface IDbOperations<T> where T : IDocument
{
    /// <summary>
    /// The client lookups pass this constant where QuerySingleAsync expects a tenant code, instead
    /// of a real tenant code.
    /// </summary>
    const string ClientContainerName = "cyvitix.clientdbs";

    /// <summary>
    /// CountUserNotifications calls this with a SELECT VALUE(COUNT(c)) query and returns the uint
    /// result as its count.
    /// </summary>
    Task<uint> CountAsync(string query, CancellationToken cancellationToken = default, params QueryParameter[] queryParams);
    
    Task<uint> CountAsync(string tenantCode, string query, CancellationToken cancellationToken = default, params QueryParameter[] queryParams);

    Task<T> CreateAsync(string tenantCode, T newItem, CancellationToken cancellationToken = default);

    Task<T> CreateAsync(T newItem, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(string tenantCode, T removeItem, CancellationToken cancellationToken = default);

    Task<bool> DeleteAsync(T removeItem, CancellationToken cancellationToken = default);

    Task<T[]> GetAllAsync(uint limit = 100, uint offset = 0, CancellationToken cancellationToken = default);
    
    Task<T[]> GetAllAsync(string tenantCode, uint limit = 100, uint offset = 0, CancellationToken cancellationToken = default);

    Task<T?> GetAsync(string id, CancellationToken cancellationToken = default);

    Task<T?> GetAsync(string tenantCode, string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// The generic variants return a read-only document type other than T, constrained to
    /// IReadOnlyDocument.
    /// </summary>
    Task<TReadOnlyDocument?> QuerySingleAsync<TReadOnlyDocument>(string query, CancellationToken cancellationToken = default, params QueryParameter[] queryParams)
        where TReadOnlyDocument: IReadOnlyDocument;
    
    Task<TReadOnlyDocument?> QuerySingleAsync<TReadOnlyDocument>(string tenantCode, string query, CancellationToken cancellationToken = default, params QueryParameter[] queryParams)
        where TReadOnlyDocument: IReadOnlyDocument;

    /// <summary>
    /// Callers in this codebase add OFFSET 0 LIMIT 1 to their SQL themselves and treat a null
    /// result as not found.
    /// </summary>
    Task<T?> QuerySingleAsync(string query, CancellationToken cancellationToken = default, params QueryParameter[] queryParams);
    
    Task<T?> QuerySingleAsync(string tenantCode, string query, CancellationToken cancellationToken = default, params QueryParameter[] queryParams);

    Task<T[]> QueryAsync(string query, CancellationToken cancellationToken = default, params QueryParameter[] queryParams);
    
    Task<T[]> QueryAsync(string tenantCode, string query, CancellationToken cancellationToken = default, params QueryParameter[] queryParams);
    
    Task<TReadOnlyDocument[]> QueryAsync<TReadOnlyDocument>(string query, CancellationToken cancellationToken = default, params QueryParameter[] queryParams) where TReadOnlyDocument : IReadOnlyDocument;
    
    Task<TReadOnlyDocument[]> QueryAsync<TReadOnlyDocument>(string tenantCode, string query, CancellationToken cancellationToken = default, params QueryParameter[] queryParams) where TReadOnlyDocument : IReadOnlyDocument;

    Task<T> UpdateAsync(string tenantCode, T updatedItem, CancellationToken cancellationToken = default);

    Task<T> UpdateAsync(T updatedItem, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a list of Cosmos SDK PatchOperation values alongside the item and its tenant code.
    /// </summary>
    Task<T> PartialUpdateAsync(string tenantCode, T updatedItem, List<PatchOperation> patchOperations, CancellationToken cancellationToken = default);
    
    Task<List<dynamic>?> GetDynamicByQueryAsync(string query, CancellationToken cancellationToken = default);
    
    Task<List<dynamic>?> GetDynamicByQueryAsync(string tenantCode, string query, CancellationToken cancellationToken = default);

    (string orderBy, string orderDirection) SanitizeOrderBy(string orderBy, string orderDirection);
}
