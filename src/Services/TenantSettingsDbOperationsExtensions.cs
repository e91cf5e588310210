/*
 * Fetches a tenant's settings document by tenant code, either straight from the database or
 * through the document cache with a database fallback. Both paths return null for an empty tenant
 * code and run the same single-result query in the tenant's store, filtered on tenant code and
 * type name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CYVITIX.Service.Base.Models;
using CYVITIX.Service.Base.Services.Cache;
using cyvitix.services.core.Documents;
using Microsoft.Extensions.Logging;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

public static class TenantSettingsDbOperationsExtensions
{
    private static readonly string _typeFullName = typeof(TenantSettings).FullName!;

    /// <summary>
    /// Gets TenantSettings by tenant code
    /// </summary>
    public static Task<TenantSettings?> GetByTenantCodeAsync(this IDbOperations<TenantSettings> operations,
        string tenantCode,
        CancellationToken cancellationToken = default)
    {
        // A null or empty code short-circuits to a completed null task, with no query.
        if(string.IsNullOrEmpty(tenantCode))
        {
            return Task.FromResult<TenantSettings?>(null);
        }
        
        return operations.QuerySingleAsync(
            tenantCode,
            "SELECT * FROM T WHERE T.TenantCode = @tenantCode AND T.Type = @type OFFSET 0 LIMIT 1",
            cancellationToken,
            new QueryParameter("@tenantCode", tenantCode),
            new QueryParameter("@type", _typeFullName)
        );
    }

    public static async Task<TenantSettings?> GetByTenantCodeAsync(this IDbOperations<TenantSettings> operations,
        IDocumentCache documentCache,
        string tenantCode,
        ILogger logger,
        TimeSpan? timeToLive = null,
        CancellationToken cancellationToken = default)
    {
        if(string.IsNullOrEmpty(tenantCode))
        {
            return null;
        }

        logger.LogInformation("Attempting to get tenant settings from cache for tenant '{tenantCode}'", tenantCode);
        // The tenant code is passed as both the tenant and the item id of the cache entry.
        var tenantSettings = await documentCache.TryGetAsync<TenantSettings>(tenantCode, tenantCode).ConfigureAwait(false);
        if(tenantSettings == null)
        {
            logger.LogInformation("Tenant settings not found in document cache for tenant '{tenantCode}'", tenantCode);

            // Same query and parameters as the uncached overload, repeated inline.
            tenantSettings = await operations.QuerySingleAsync(
                tenantCode,
                "SELECT * FROM T WHERE T.TenantCode = @tenantCode AND T.Type = @type OFFSET 0 LIMIT 1",
                cancellationToken,
                new QueryParameter("@tenantCode", tenantCode),
                new QueryParameter("@type", _typeFullName)
            )
            .ConfigureAwait(false);

            if(tenantSettings != null)
            {
                // Only settings that were found are cached; the last argument is false here, where
                // the user lookup passes true, and the result is only logged.
                var isCached = await documentCache.CacheAsync<TenantSettings>(tenantCode, tenantSettings, timeToLive, false).ConfigureAwait(false);
                logger.LogInformation("Tenant Settings caching for tenant '{tenantCode}' result: {isCached}", tenantCode, isCached);
            }
        }

        return tenantSettings;
    }
}
