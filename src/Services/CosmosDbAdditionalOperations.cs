/*
 * Upserts documents into Cosmos DB with optimistic concurrency and resolves the container to use
 * for each tenant. Before writing, it fills in a missing id and creation date, stamps the
 * modification time and strips SAS tokens from the item. A non-empty ETag turns the write into a
 * conditional upsert, and a precondition failure becomes a DocumentUpdateException. Containers for
 * tenants are cached in a dictionary that lasts only as long as the instance.
 */
using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Options;
using ServiceRegister;
using cyvitix.services.core.Documents;
using CYVITIX.Service.Base.Exceptions;
using CYVITIX.Service.Datastore.Cosmosdb.Models;
using DatabaseProperties = CYVITIX.Service.Datastore.Cosmosdb.Models.DatabaseProperties;
using CYVITIX.Services.Files.BlobStorage.Services;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

[TransientService(false)]
public class CosmosDbAdditionalOperations<T> : IDbAdditionalOperations<T> where T : IDocument
{
    /// <summary>
    /// Keyed by tenant code. Calls with no tenant code skip this dictionary.
    /// </summary>
    private readonly Dictionary<string, Container> _tenantContainers;
    private readonly DatabaseProperties _databaseProperties;
    private readonly CosmosClient _client;
    private readonly ISasTokenManagementService _sasTokenManager;

    public CosmosDbAdditionalOperations(IOptionsSnapshot<DatabaseProperties> databaseProperties, IDbClient<CosmosClient> client, ISasTokenManagementService sasTokenManager)
    {
        // A snapshot with a null Value fails here at construction rather than on the first upsert.
        _databaseProperties = databaseProperties.Value ?? throw new ArgumentNullException(nameof(databaseProperties));
        _client = client.GetClient(false);
        _tenantContainers = new Dictionary<string, Container>();
        _sasTokenManager = sasTokenManager;
    }

    public Task<T> UpsertAsync(string tenantCode, T item, CancellationToken cancellationToken = default)
    {
        return UpsertAsync(GetContainer(tenantCode), item, cancellationToken);
    }

    private static PartitionKey GetPartitionKey(T item)
    {
        return new PartitionKey(item.PartitionKey);
    }

    private async Task<T> UpsertAsync(Container container, T item, CancellationToken cancellationToken)
    {
        try
        {
            var pk = GetPartitionKey(item);

            ItemResponse<T> response;
            if (string.IsNullOrEmpty(item.Id))
            {
                item.Id = Guid.NewGuid().ToString();
            }

            if (item.CreatedDate == default)
            {
                item.CreatedDate = DateTime.UtcNow;
            }

            item.LastModifiedDate = DateTime.UtcNow;
            // Tokens are removed after the timestamps are set, and the returned item is what gets
            // written.
            item = _sasTokenManager.RemoveSasTokens(item);
            // With no ETag the upsert is unconditional. With one, Cosmos rejects the write if the
            // stored document has changed since it was read.
            if (string.IsNullOrEmpty(item?.ETag))
            {
                response = await container.UpsertItemAsync(item, pk).ConfigureAwait(false);
            }
            else
            {
                ItemRequestOptions updateOptions = new ItemRequestOptions { IfMatchEtag = item.ETag };
                response = await container.UpsertItemAsync(item, pk, updateOptions).ConfigureAwait(false);
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Created || response.StatusCode == System.Net.HttpStatusCode.OK)
            {
                return response.Resource;
            }

            // This exception is caught by the general handler below and rethrown with the
            // diagnostics prefix added to its message.
            throw new Exception("There was an issue upserting the document.");
        }
        catch (CosmosException x)
        {
            // An ETag mismatch is reported with the item so the caller can reload and retry. Other
            // Cosmos errors propagate unchanged.
            if (x.StatusCode == System.Net.HttpStatusCode.PreconditionFailed)
            {
                throw new DocumentUpdateException(item, "Update was not possible due to access precondition condition failure.");
            }

            throw;
        }
        catch (Exception x)
        {
            throw new Exception("There was an issue updating the document. Diagnostics: " + x.Message, x.InnerException);
        }
    }

    /// <summary>
    /// For example, tenant code "acme" resolves to database "cyvitix.client.acme". Every tenant
    /// uses the same collection name from the configured properties.
    /// </summary>
    private Container GetContainer(string? tenantCode = null)
    {
        if (string.IsNullOrEmpty(tenantCode))
        {
            return _client.GetContainer(_databaseProperties.DatabaseName, _databaseProperties.CollectionName);
        }

        if (_tenantContainers.TryGetValue(tenantCode, out var container))
        {
            return container;
        }

        var tenantDatabaseName = $"cyvitix.client.{tenantCode}";
        // This tenant code names a database directly instead of receiving the "cyvitix.client."
        // prefix.
        if (tenantCode == IDbOperations<T>.ClientContainerName)
        {
            tenantDatabaseName = tenantCode;
        }

        container = _client.GetContainer(tenantDatabaseName, _databaseProperties.CollectionName);
        // The container is stored under the tenant code, not the database name, so later calls for
        // that tenant return it directly.
        _tenantContainers[tenantCode] = container;

        return container;
    }
}
