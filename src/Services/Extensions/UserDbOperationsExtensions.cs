/*
 * Returns a tenant's user by id, checking the document cache first; on a miss it loads the user
 * from the database and caches it with the given time-to-live. A user absent from both yields
 * null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CYVITIX.Service.Base.Services.Cache;
using cyvitix.services.core.Documents;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services.Extensions;

public static class UserDbOperationsExtensions
{
    public static async Task<User?> GetUserAsync(this IDbOperations<User> userDbOperations,
        IDocumentCache documentCache,
        string tenantCode,
        string userId,
        TimeSpan? timeToLiveInMinutes,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        logger.LogInformation("Attempting to get user from cache with Id '{id}' for tenant '{tenantCode}'", userId, tenantCode);
        // The cache lookup is keyed by tenant code and user id, not by a built key string.
        var user = await documentCache.TryGetAsync<User>(tenantCode, userId).ConfigureAwait(false);
        if(user == null)
        {
            logger.LogInformation($"User not found in document cache with Id '{userId}' for tenant '{tenantCode}'");
            user = await userDbOperations.GetAsync(tenantCode, userId, cancellationToken).ConfigureAwait(false);
            if(user != null) {
                // Only users that were actually found are cached; the caching result is logged but
                // does not change what is returned.
                var isCached = await documentCache.CacheAsync<User>(tenantCode, user, timeToLiveInMinutes, true).ConfigureAwait(false);
                logger.LogInformation($"User document caching result : {isCached}");
            }
        }
        return user;
    }
}
