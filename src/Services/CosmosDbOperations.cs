/*
 * Reads and writes documents of type T in Azure Cosmos DB, either in the default database and
 * collection from options or in a separate database per tenant. Each public method is a thin
 * overload. It picks a Container (the cached default _container when no tenant code is given,
 * GetContainer(tenantCode) otherwise) and forwards to a private static helper that does the work.
 * The fixed-shape reads filter on the Type field and use the full name of T as the partition key.
 * Caller-supplied queries run without a partition key and take optional parameters. Writes stamp
 * date fields, take the partition key from the item itself, and turn unexpected status codes into
 * document exceptions.
 */
using Microsoft.Azure.Cosmos;

using Microsoft.Extensions.Options;

using ServiceRegister;

using System.Net;

using CYVITIX.Service.Base.Exceptions;
using CYVITIX.Service.Base.Models;
using CYVITIX.Service.Datastore.Cosmosdb.Models;
using DatabaseProperties = CYVITIX.Service.Datastore.Cosmosdb.Models.DatabaseProperties;

using cyvitix.services.core.Documents;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

/// <summary>
/// The class relies on the IDocument members Id, CreatedDate, LastModifiedDate, ETag and
/// PartitionKey, and writes some of them back onto the caller's instance.
/// </summary>
[TransientService]
public class CosmosDbOperations<T> : IDbOperations<T> where T : IDocument
{
    /// <summary>
    /// Supplies DatabaseName and CollectionName for the default container; CollectionName is also
    /// used as the container name inside every tenant database.
    /// </summary>
    private readonly DatabaseProperties _databaseProperties;
    /// <summary>
    /// Caches Container handles by tenant code for the lifetime of this instance, so repeated calls
    /// for one tenant reuse the same handle instead of building a new one.
    /// </summary>
    private readonly Dictionary<string, Container> _tenantContainers = new();
    private readonly CosmosClient _client;
    /// <summary>
    /// Default container, resolved once in the constructor and used by every overload that takes no
    /// tenant code.
    /// </summary>
    private readonly Container _container;

    /// <summary>
    /// Both _databaseProperties and _client must be assigned before GetContainer() runs, because
    /// GetContainer reads both to build the default container.
    /// </summary>
    public CosmosDbOperations(IOptionsSnapshot<DatabaseProperties> databaseProperties, IDbClient<CosmosClient> client)
    {
        // A null options value fails here, at construction time, rather than later on the first
        // database call.
        _databaseProperties = databaseProperties.Value ?? throw new ArgumentNullException(nameof(databaseProperties));
        _client = client.GetClient();
        _container = GetContainer();
    }

    public Task<T[]> GetAllAsync(uint limit = 100, uint offset = 0, CancellationToken cancellationToken = default) => GetAllAsync(_container, limit, offset, cancellationToken);

    /// <summary>
    /// Tenant overloads resolve the container on each call; a null or empty tenant code falls back
    /// to the default database, so these behave like the tenant-less overloads.
    /// </summary>
    public Task<T[]> GetAllAsync(string tenantCode, uint limit = 100, uint offset = 0,
        CancellationToken cancellationToken = default)
        => GetAllAsync(GetContainer(tenantCode), limit, offset, cancellationToken);

    public Task<T> GetAsync(string id, CancellationToken cancellationToken = default) => GetAsync(_container, id, cancellationToken);

    public Task<T> GetAsync(string tenantCode, string id, CancellationToken cancellationToken = default) => GetAsync(GetContainer(tenantCode), id, cancellationToken);

    public Task<T> CreateAsync(T newItem, CancellationToken cancellationToken = default) =>
        CreateAsync(_container, newItem, cancellationToken);

    public Task<T> CreateAsync(string tenantCode, T newItem, CancellationToken cancellationToken = default) =>
        CreateAsync(GetContainer(tenantCode), newItem, cancellationToken);

    public Task<bool> DeleteAsync(T removeItem, CancellationToken cancellationToken = default) =>
        DeleteAsync(_container, removeItem, cancellationToken);

    public Task<bool> DeleteAsync(string tenantCode, T removeItem, CancellationToken cancellationToken = default) =>
        DeleteAsync(GetContainer(tenantCode), removeItem, cancellationToken);

    public Task<T> UpdateAsync(T updatedItem, CancellationToken cancellationToken = default) =>
        UpdateAsync(_container, updatedItem, cancellationToken);

    public Task<T> UpdateAsync(string tenantCode, T updatedItem, CancellationToken cancellationToken = default) =>
        UpdateAsync(GetContainer(tenantCode), updatedItem, cancellationToken);

    /// <summary>
    /// Only a tenant form exists. The caller's patchOperations list is modified by the helper,
    /// which appends a LastModifiedDate replace, so a list reused across calls keeps growing.
    /// </summary>
    public Task<T> PartialUpdateAsync(string tenantCode, T updatedItem, List<PatchOperation> patchOperations, CancellationToken cancellationToken = default)
        => PartialUpdateAsync(GetContainer(tenantCode), updatedItem, patchOperations, cancellationToken);

    /// <summary>
    /// The cancellation token comes before the params array, so callers must pass a token (or name
    /// the parameters) to supply query parameters. The query must project a single number, for
    /// example SELECT VALUE COUNT(1), because results are read as uint.
    /// </summary>
    public Task<uint> CountAsync(string query, CancellationToken cancellationToken = default, params QueryParameter[]? queryParams)
        => CountAsync(_container, query, queryParams, cancellationToken);

    public Task<uint> CountAsync(string tenantCode, string query, CancellationToken cancellationToken = default, params QueryParameter[]? queryParams)
        => CountAsync(GetContainer(tenantCode), query, queryParams, cancellationToken);

    public Task<T[]> QueryAsync(string query, CancellationToken cancellationToken = default, params QueryParameter[]? queryParams) => QueryAsync(_container, query, queryParams, cancellationToken);

    public Task<T[]> QueryAsync(string tenantCode, string query, CancellationToken cancellationToken = default, params QueryParameter[]? queryParams)
        => QueryAsync(GetContainer(tenantCode), query, queryParams, cancellationToken);

    public Task<T> QuerySingleAsync(string query, CancellationToken cancellationToken = default, params QueryParameter[]? queryParams) => QuerySingleAsync(_container, query, queryParams, cancellationToken);

    public Task<T> QuerySingleAsync(string tenantCode, string query, CancellationToken cancellationToken = default,
        params QueryParameter[]? queryParams) => QuerySingleAsync(GetContainer(tenantCode), query, queryParams, cancellationToken);

    /// <summary>
    /// Returns null when anything fails, as opposed to an empty list when the query simply matches
    /// nothing.
    /// </summary>
    public Task<List<object>?> GetDynamicByQueryAsync(string query, CancellationToken cancellationToken = default) => DynamicQueryAsync(_container, query, cancellationToken);

    public Task<List<object>?> GetDynamicByQueryAsync(string tenantCode, string query, CancellationToken cancellationToken = default)
        => DynamicQueryAsync(GetContainer(tenantCode), query, cancellationToken);

    /// <summary>
    /// These generic overloads let a query project into a read-only document type instead of T,
    /// using the same container selection.
    /// </summary>
    public Task<TReadOnlyDocument> QuerySingleAsync<TReadOnlyDocument>(string query,
        CancellationToken cancellationToken = default, params QueryParameter[]? queryParams) where TReadOnlyDocument : IReadOnlyDocument =>
        QuerySingleAsync<TReadOnlyDocument>(_container, query, queryParams, cancellationToken);

    public Task<TReadOnlyDocument> QuerySingleAsync<TReadOnlyDocument>(string tenantCode, string query,
        CancellationToken cancellationToken = default, params QueryParameter[]? queryParams) where TReadOnlyDocument : IReadOnlyDocument =>
        QuerySingleAsync<TReadOnlyDocument>(GetContainer(tenantCode), query, queryParams, cancellationToken);

    public Task<TReadOnlyDocument[]> QueryAsync<TReadOnlyDocument>(string query,
        CancellationToken cancellationToken = default, params QueryParameter[]? queryParams) where TReadOnlyDocument : IReadOnlyDocument =>
        QueryAsync<TReadOnlyDocument>(_container, query, queryParams, cancellationToken);

    public Task<TReadOnlyDocument[]> QueryAsync<TReadOnlyDocument>(string tenantCode, string query,
        CancellationToken cancellationToken = default, params QueryParameter[]? queryParams)
        where TReadOnlyDocument : IReadOnlyDocument =>
        QueryAsync<TReadOnlyDocument>(GetContainer(tenantCode), query, queryParams, cancellationToken);


    #region Helpers
    /// <summary>
    /// Turns free-form sort input into values that are limited to a property name of T and one of
    /// two keywords, so they can be placed into query text. For example, ("createddate", "asc")
    /// gives ("CreatedDate", "ASC") if T has a CreatedDate property, and ("nope", null) gives
    /// ("id", "DESC").
    /// </summary>
    public (string orderBy, string orderDirection) SanitizeOrderBy(string? orderBy, string? orderDirection)
    {
        // Null, empty or "desc" in any casing gives DESC; every other value, including "asc" or a
        // typo such as "up", gives ASC.
        var sortDirection = string.IsNullOrEmpty(orderDirection)
                            || orderDirection.Equals("desc", StringComparison.OrdinalIgnoreCase)
            ? "DESC"
            : "ASC";

        // Fallback when orderBy is empty or matches no property of T.
        var sortField = "id";

        if (!string.IsNullOrEmpty(orderBy))
        {
            // The first public property whose name matches case-insensitively wins, and its
            // declared casing is returned, not the caller's spelling.
            foreach (var property in typeof(T).GetProperties())
            {
                if (property.Name.Equals(orderBy, StringComparison.OrdinalIgnoreCase))
                {
                    sortField = property.Name;
                    break;
                }
            }
        }

        return (sortField, sortDirection);
    }

    /// <summary>
    /// Returns one page selected by OFFSET/LIMIT and ordered by id, restricted to the partition
    /// named by T's full name and to documents whose Type field holds that same name.
    /// </summary>
    private static async Task<T[]> GetAllAsync(Container container, uint limit, uint offset, CancellationToken cancellationToken)
    {
        // Both the list capacity and MaxItemCount cast limit to int, so limit must fit in an int.
        var dataAccum = new List<T>((int)limit);

        var requestOptions = new QueryRequestOptions
        {
            MaxItemCount = (int)limit,
            PartitionKey = new PartitionKey(typeof(T).FullName)
        };
        // With offset 200 and limit 100, this returns the 201st through 300th matching documents
        // in id order.
        var queryDefinition = new QueryDefinition("SELECT * FROM c WHERE c.Type=@type ORDER BY c.id OFFSET @offset LIMIT @limit")
                                .WithParameter("@type", typeof(T).FullName)
                                .WithParameter("@offset", offset)
                                .WithParameter("@limit", limit);

        var iterator = container.GetItemQueryIterator<T>(queryDefinition, null, requestOptions);
        // LIMIT caps the total, but the service may still split the result across several pages,
        // so every page is drained and appended.
        while (iterator.HasMoreResults)
        {
            var response = await iterator.ReadNextAsync(cancellationToken).ConfigureAwait(false);
            dataAccum.AddRange(response);
        }
        return dataAccum.ToArray();
    }

    /// <summary>
    /// Uses a query instead of a point read so that the Type filter applies too. It returns default
    /// (null for reference types) when nothing matches or the service answers 404.
    /// </summary>
    private static async Task<T> GetAsync(Container container, string id, CancellationToken cancellationToken)
    {
        try
        {
            var requestOptions = new QueryRequestOptions
            {
                MaxItemCount = 1,
                PartitionKey = new PartitionKey(typeof(T).FullName)
            };
            var queryDefinition = new QueryDefinition("SELECT * FROM c WHERE c.Type=@type AND c.id=@id OFFSET 0 LIMIT 1")
                .WithParameter("@type", typeof(T).FullName)
                .WithParameter("@id", id);

            // Only the first page is read; an empty page gives default through FirstOrDefault.
            return (await container.GetItemQueryIterator<T>(queryDefinition, null, requestOptions)
                .ReadNextAsync(cancellationToken)
                .ConfigureAwait(false))
                .FirstOrDefault();
        }
        catch (CosmosException cosmosException)
            when (cosmosException.StatusCode == HttpStatusCode.NotFound)
        {
            return default!;
        }
    }

    /// <summary>
    /// Prepares newItem in place before inserting it: a missing Id is generated, an existing
    /// CreatedDate is kept, and LastModifiedDate is always reset.
    /// </summary>
    private static async Task<T> CreateAsync(Container container, T newItem, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(newItem.Id))
        {
            newItem.Id = $"{Guid.NewGuid()}";
        }

        // DateTime.MinValue is the unset value of a DateTime, so only items that never had a
        // creation date get one here.
        if (newItem.CreatedDate == DateTime.MinValue)
        {
            newItem.CreatedDate = DateTime.UtcNow;
        }

        newItem.LastModifiedDate = DateTime.UtcNow;

        // The partition key comes from the item's own PartitionKey value, so the item must carry
        // it before creation.
        var partitionKey = GetPartitionKey(newItem);

        var response = await container.CreateItemAsync(newItem, partitionKey, null, cancellationToken).ConfigureAwait(false);
        // A 409 Conflict means a document with this id already exists in the partition; it is
        // reported separately from other failures.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            throw new DocumentConflictException(newItem, $"There was a conflict during document creation. Diagnostics: {response.Diagnostics}");
        }

        // Only 201 Created counts as success; any other non-conflict status throws
        // DocumentCreationException with the response diagnostics.
        if (response.StatusCode == HttpStatusCode.Created)
        {
            return response.Resource;
        }

        throw new DocumentCreationException(newItem, $"There was an issue creating the document. Diagnostics: {response.Diagnostics}");
    }

    /// <summary>
    /// Deletes by Id within the item's partition. The method returns true on 204 NoContent and
    /// otherwise throws, so it never returns false.
    /// </summary>
    private static async Task<bool> DeleteAsync(Container container, T removeItem, CancellationToken cancellationToken)
    {
        var partitionKey = GetPartitionKey(removeItem);

        var response = await container.DeleteItemAsync<T>(removeItem.Id, partitionKey, null, cancellationToken)
                                      .ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NoContent)
        {
            return true;
        }

        throw new DocumentDeleteException(removeItem, $"There was an issue deleting the document. Diagnostics: {response.Diagnostics}");
    }

    /// <summary>
    /// The replace is conditional on the item's ETag. If the stored document has changed since the
    /// item was read, Cosmos DB rejects the write with 412 PreconditionFailed instead of
    /// overwriting it; with a null ETag no condition is sent.
    /// </summary>
    private static async Task<T> UpdateAsync(Container container, T updatedItem, CancellationToken cancellationToken)
    {
        var requestOptions = new ItemRequestOptions
        {
            IfMatchEtag = updatedItem.ETag
        };

        // Stamped before the replace so that the stored document carries the new time; the
        // caller's instance is changed as well.
        updatedItem.LastModifiedDate = DateTime.UtcNow;

        var partitionKey = GetPartitionKey(updatedItem);

        // A replace writes the whole document, so every field on updatedItem, including stale
        // ones, becomes the stored version.
        var response = await container.ReplaceItemAsync(updatedItem, updatedItem.Id, partitionKey, requestOptions, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.OK)
        {
            return response.Resource;
        }

        throw new DocumentUpdateException(updatedItem, $"There was an issue updating the document. Diagnostics: {response.Diagnostics}");
    }

    /// <summary>
    /// Changes only the paths in patchOperations plus LastModifiedDate, with no ETag condition.
    /// updatedItem supplies just the Id and partition key.
    /// </summary>
    private static async Task<T> PartialUpdateAsync(Container container, T updatedItem, List<PatchOperation> patchOperations, CancellationToken cancellationToken)
    {
        // The path must match the property name as serialized in the stored JSON, or the patch
        // will not touch the stored timestamp.
        patchOperations.Add(PatchOperation.Replace("/LastModifiedDate", DateTime.UtcNow));
        var partitionKey = GetPartitionKey(updatedItem);

        var response = await container.PatchItemAsync<T>(updatedItem.Id, partitionKey, patchOperations, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.OK)
        {
            return response.Resource;
        }

        throw new DocumentUpdateException(updatedItem, $"There was an issue updating the document. Diagnostics: {response.Diagnostics}");
    }

    /// <summary>
    /// No partition key is set, so the query is not limited to one partition. A single-item page
    /// fits a scalar result, and a 404 or an empty page both give 0.
    /// </summary>
    private static async Task<uint> CountAsync(Container container, string query, QueryParameter[]? queryParams, CancellationToken cancellationToken)
    {
        try
        {
            var requestOptions = new QueryRequestOptions
            {
                MaxItemCount = 1
            };

            var queryDefinition = new QueryDefinition(query);

            // Parameters are added in array order; each Name must match a placeholder such as @id
            // in the query text.
            if (queryParams != null && queryParams.Length > 0)
            {
                foreach (var queryParameter in queryParams)
                {
                    queryDefinition = queryDefinition.WithParameter(queryParameter.Name, queryParameter.Value);
                }
            }

            return (await container.GetItemQueryIterator<uint>(queryDefinition, null, requestOptions)
                    .ReadNextAsync(cancellationToken)
                    .ConfigureAwait(false))
                .FirstOrDefault();
        }
        catch (CosmosException cosmosException)
            when (cosmosException.StatusCode == HttpStatusCode.NotFound)
        {
            return 0;
        }
    }

    /// <summary>
    /// Drains every page of an arbitrary query into one array. A 404, such as a tenant database or
    /// container that does not exist, gives an empty array instead of an exception.
    /// </summary>
    private static async Task<T[]> QueryAsync(Container container, string query, QueryParameter[]? queryParams, CancellationToken cancellationToken)
    {
        try
        {
            var dataAccum = new List<T>();

            var requestOptions = new QueryRequestOptions
            {
                // Set max item count to -1, indicating dynamic page size
                MaxItemCount = -1,
            };

            var queryDefinition = new QueryDefinition(query);

            if (queryParams != null && queryParams.Length > 0)
            {
                foreach (var queryParameter in queryParams)
                {
                    queryDefinition = queryDefinition.WithParameter(queryParameter.Name, queryParameter.Value);
                }
            }

            var iterator = container.GetItemQueryIterator<T>(queryDefinition, null, requestOptions);
            while (iterator.HasMoreResults)
            {
                var response = await iterator.ReadNextAsync(cancellationToken).ConfigureAwait(false);
                dataAccum.AddRange(response);
            }

            return dataAccum.ToArray();
        }
        catch (CosmosException cosmosException)
            when (cosmosException.StatusCode == HttpStatusCode.NotFound)
        {
            return Array.Empty<T>();
        }
    }

    /// <summary>
    /// Returns the first item of the first page, or default when the query matches nothing or the
    /// service answers 404.
    /// </summary>
    private static async Task<T> QuerySingleAsync(Container container, string query,
        QueryParameter[]? queryParams, CancellationToken cancellationToken)
    {
        try
        {
            var requestOptions = new QueryRequestOptions
            {
                MaxItemCount = 1,
            };

            var queryDefinition = new QueryDefinition(query);
            if (queryParams != null && queryParams.Length > 0)
            {
                foreach (var queryParameter in queryParams)
                {
                    queryDefinition = queryDefinition.WithParameter(queryParameter.Name, queryParameter.Value);
                }
            }
            return (await container.GetItemQueryIterator<T>(queryDefinition, null, requestOptions)
                                   .ReadNextAsync(cancellationToken)
                                   .ConfigureAwait(false))
                   .FirstOrDefault();
        }
        catch (CosmosException cosmosException)
            when (cosmosException.StatusCode == HttpStatusCode.NotFound)
        {
            return default!;
        }
    }

    /// <summary>
    /// Same flow as the T-typed QueryAsync, but results deserialize into TReadOnlyDocument.
    /// </summary>
    private static async Task<TReadOnlyDocument[]> QueryAsync<TReadOnlyDocument>(Container container, string query,
        QueryParameter[]? queryParams, CancellationToken cancellationToken) where TReadOnlyDocument : IReadOnlyDocument
    {
        try
        {
            var dataAccum = new List<TReadOnlyDocument>();

            var requestOptions = new QueryRequestOptions
            {
                // Set max item count to -1, indicating dynamic page size
                MaxItemCount = -1,
            };

            var queryDefinition = new QueryDefinition(query);

            if (queryParams != null && queryParams.Length > 0)
            {
                foreach (var queryParameter in queryParams)
                {
                    queryDefinition = queryDefinition.WithParameter(queryParameter.Name, queryParameter.Value);
                }
            }

            var iterator = container.GetItemQueryIterator<TReadOnlyDocument>(queryDefinition, null, requestOptions);
            while (iterator.HasMoreResults)
            {
                var response = await iterator.ReadNextAsync(cancellationToken).ConfigureAwait(false);
                dataAccum.AddRange(response);
            }

            return dataAccum.ToArray();
        }
        catch (CosmosException cosmosException)
            when (cosmosException.StatusCode == HttpStatusCode.NotFound)
        {
            return Array.Empty<TReadOnlyDocument>();
        }
    }

    /// <summary>
    /// Same flow as the T-typed QuerySingleAsync, but the first result deserializes into
    /// TReadOnlyDocument.
    /// </summary>
    private static async Task<TReadOnlyDocument> QuerySingleAsync<TReadOnlyDocument>(Container container, string query,
        QueryParameter[]? queryParams, CancellationToken cancellationToken) where TReadOnlyDocument : IReadOnlyDocument
    {
        try
        {
            var requestOptions = new QueryRequestOptions
            {
                MaxItemCount = 1,
            };

            var queryDefinition = new QueryDefinition(query);
            if (queryParams != null && queryParams.Length > 0)
            {
                foreach (var queryParameter in queryParams)
                {
                    queryDefinition = queryDefinition.WithParameter(queryParameter.Name, queryParameter.Value);
                }
            }

            return (await container.GetItemQueryIterator<TReadOnlyDocument>(queryDefinition, null, requestOptions)
                                   .ReadNextAsync(cancellationToken)
                                   .ConfigureAwait(false))
                   .FirstOrDefault();
        }
        catch (CosmosException cosmosException)
            when (cosmosException.StatusCode == HttpStatusCode.NotFound)
        {
            return default!;
        }
    }
    /// <summary>
    /// Runs a raw query with no parameters and returns untyped results. It is scoped to the
    /// partition that a freshly constructed T reports, and it swallows every exception, including
    /// cancellation, returning null.
    /// </summary>
    private static async Task<List<object>?> DynamicQueryAsync(Container container, string query, CancellationToken cancellationToken = default)
    {
        try
        {
            // A throwaway instance is created only to read the default PartitionKey of T; it needs
            // a public parameterless constructor, and without one the exception is caught and null
            // is returned.
            var instance = Activator.CreateInstance<T>();

            QueryRequestOptions queryRequestOptions = new QueryRequestOptions
            {
                // Set max item count to -1, indicating dynamic page size 
                MaxItemCount = -1,
                PartitionKey = GetPartitionKey(instance)
            };

            // Results are read as dynamic so that projections not shaped like T still come back.
            var iterator = container.GetItemQueryIterator<dynamic>(query, null, queryRequestOptions);
            var dataAccum = new List<object>();
            while (iterator.HasMoreResults)
            {
                var response = await iterator.ReadNextAsync(cancellationToken).ConfigureAwait(false);
                dataAccum.AddRange(response);
            }

            return dataAccum;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Every write helper and DynamicQueryAsync build their partition key here from the item's
    /// string PartitionKey.
    /// </summary>
    private static PartitionKey GetPartitionKey(T item) => new PartitionKey(item.PartitionKey);

    /// <summary>
    /// A null or empty tenant code gives the default database from options. Any other code maps to
    /// its own database. For example, "acme" gives "cyvitix.client.acme", while "cyvitix.clientdbs"
    /// is used as the database name unchanged.
    /// </summary>
    private Container GetContainer(string? tenantCode = null)
    {
        // The default container is not cached in _tenantContainers; the constructor stores it in
        // _container instead.
        if (string.IsNullOrEmpty(tenantCode))
            return _client.GetContainer(_databaseProperties.DatabaseName, _databaseProperties.CollectionName);

        // A cache hit returns the same handle that was built earlier for this tenant code.
        if (_tenantContainers.TryGetValue(tenantCode, out var container))
            return container;

        var dbName = tenantCode == IDbOperations<T>.ClientContainerName ? tenantCode : $"cyvitix.client.{tenantCode}";
        // CosmosClient.GetContainer only builds a reference and does not call the service, so a
        // tenant database that does not exist shows up later as a 404 on the first request.
        container = _client.GetContainer(dbName, _databaseProperties.CollectionName);
        // The handle is cached under the original tenant code, not under the derived database
        // name.
        _tenantContainers[tenantCode] = container;
        return container;
    }
}
#endregion
