/*
 * Looks up a Client by application URL or by tenant code, reading the document cache first and
 * falling back to a single-result query in the client container. Any client that is found is
 * written back to the cache with the given time-to-live, and a sentinel client named '_nullClient'
 * is reported to the caller as null. The URL lookup first remaps port-3000 development URLs
 * through a fixed table.
 */
using System;
using System.Collections.Generic;
using CYVITIX.Service.Base.Models;
using CYVITIX.Service.Base.Services.Cache;
using cyvitix.services.core.Documents;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services.Extensions;

public static class ClientDbOperationsExtensions
{
    /// <summary>
    /// Keys are environment names or host names; their values replace the incoming URL only when it
    /// uses port 3000.
    /// </summary>
    private static readonly Dictionary<string, string> DebugUrls = new() 
        { { "dev", "https://dev.app.example" }, { "st", "https://staging.app.example" }, { "qa", "https://qa.app.example" }, { "localhost", "https://dev.app.example" } };
    
    /// <summary>
    /// Only its Name and TenantCode are used, as the values that IsNullClient compares against.
    /// </summary>
    private static readonly Client _nullClient = new Client { TenantCode = "_nullClient", Name = "_nullClient" };

    /// <summary>
    /// Get client by app host header
    /// </summary>
    public static async Task<Client?> GetClientForUrlAsync(
        this IDbOperations<Client> clientDbOperations, 
        IDocumentCache documentCache, 
        string url,
        string env,
        ILogger logger,
        TimeSpan? timeToLive = null,
        CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return null;
        }

        if(uri.Port == 3000) {
            var host = uri.Host;
            // A non-empty env replaces the host as the lookup key, so 'localhost:3000' with env
            // 'qa' maps to the qa entry; a key that is not in the table leaves the URI unchanged.
            if(!string.IsNullOrEmpty(env)) {
                host = env;
            }

            if(DebugUrls.TryGetValue(host, out var actual_url))
            {
                uri = new Uri(actual_url);
            }
        }

        // Port, path and query are dropped, so only documents whose ApplicationUrl is exactly
        // scheme plus host can match.
        string applicationUrl = uri.Scheme + "://" + uri.Host;
        // The key is the short type name plus the host, for example 'Client.' followed by the
        // host.
        string cacheKey = typeof(Client).Name + "." + uri.Host;

        logger.LogInformation($"Attempting to get client from cache with key '{cacheKey}' for env: {env}");
        var client = await documentCache.GetAsync<Client>(cacheKey).ConfigureAwait(false);
        if(client == null)
        {
            logger.LogInformation("Client with '{clientKey}' not found in cache. Attempting to fetch data from database", cacheKey);
            client = await clientDbOperations.QuerySingleAsync(
                IDbOperations<Client>.ClientContainerName,
                "SELECT * FROM c WHERE c.Type = @type AND c.ApplicationUrl = @applicationUrl OFFSET 0 LIMIT 1",
                cancellationToken,
                new QueryParameter("@type", typeof(Client).FullName!),
                new QueryParameter("@applicationUrl", applicationUrl)
            ).ConfigureAwait(false);
        }

        // This runs whether the client came from the cache or from the database, so a cache hit is
        // written again.
        if(client is not null)
        {
            logger.LogInformation("Caching client with key '{clientKey}'", cacheKey);
            await documentCache.AddAsync(cacheKey, client, timeToLive).ConfigureAwait(false);
        }

        // A null result and the sentinel client both reach the caller as null.
        return IsNullClient(client) ? null : client;
    }

    /// <summary>
    /// Get client by tenant code
    /// </summary>
    public static async Task<Client?> GetClientAsync(this IDbOperations<Client> clientDbOperations, 
        IDocumentCache documentCache, 
        string tenantCode,
        ILogger logger,
        TimeSpan? timeToLive = null,
        CancellationToken cancellationToken = default)
    {
        logger.LogInformation("Attempting to get client from cache with tenantCode '{tc}'", tenantCode);
        string cacheKey = typeof(Client).Name + "." + tenantCode;
        var client = await documentCache.GetAsync<Client>(cacheKey).ConfigureAwait(false);
        if(client == null)
        {
            logger.LogInformation("Client with tenant code '{tc}' not found in cache. Attempting to fetch data from database", tenantCode);
            client = await clientDbOperations.QuerySingleAsync(
                IDbOperations<Client>.ClientContainerName,
                "SELECT * FROM c WHERE c.Type = @type AND c.TenantCode = @tenantCode OFFSET 0 LIMIT 1",
                cancellationToken,
                new QueryParameter("@type", typeof(Client).FullName!),
                new QueryParameter("@tenantCode", tenantCode)
            ).ConfigureAwait(false);
        }

        if(client is not null)
        {
            logger.LogInformation("Caching client with key '{clientKey}'", cacheKey);
            await documentCache.AddAsync(cacheKey, client, timeToLive).ConfigureAwait(false);
        }

        return IsNullClient(client) ? null : client;
    }

    /// <summary>
    /// True for null and for any client whose Name and TenantCode both equal the sentinel's;
    /// matching only one of the two fields is not enough.
    /// </summary>
    private static bool IsNullClient(Client? client)
    {
        if(client == null)
        {
            return true;
        }

        return client.Name == _nullClient.Name && client.TenantCode == _nullClient.TenantCode;
    }
}
