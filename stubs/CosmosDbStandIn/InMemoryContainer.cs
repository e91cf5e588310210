// Stand-in for a Cosmos DB container (part of the in-memory account): items are kept as the JSON that
// Newtonsoft.Json writes, as the SDK's default serializer does, keyed by partition key and id.
// Failures come back as CosmosException in a faulted task, as the SDK gives them.
using System.Net;
using Microsoft.Azure.Cosmos;
using Microsoft.Azure.Cosmos.Scripts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CosmosDbStandIn;

/// <summary>
/// Every operation here ignores its cancellationToken and completes synchronously under a lock on
/// the container's item dictionary, unlike the SDK, which sends a request that the token can
/// cancel.
/// </summary>
public class InMemoryContainer(InMemoryCosmosClient client, string databaseId, string containerId) : Container
{
    private static readonly JsonSerializerSettings ReadSettings = new() { DateParseHandling = DateParseHandling.None };

    public override string Id => containerId;

    internal static CosmosException Failure(HttpStatusCode statusCode, string message) =>
        new(message, statusCode, 0, Guid.NewGuid().ToString(), 0);

    internal static JToken ToJson(object? value) => JsonConvert.DeserializeObject<JToken>(JsonConvert.SerializeObject(value), ReadSettings)!;

    internal static T FromJson<T>(JToken? token) => token == null ? default! : JsonConvert.DeserializeObject<T>(token.ToString(Formatting.None))!;

    private static string PartitionOf(JToken document) => new PartitionKey(document.Value<string>("PartitionKey")).ToString();

    public override Task<ItemResponse<T>> CreateItemAsync<T>(T item, PartitionKey? partitionKey = null, ItemRequestOptions? requestOptions = null, CancellationToken cancellationToken = default) =>
        WriteItem(item, null, partitionKey, requestOptions, stored => stored == null
            ? HttpStatusCode.Created
            : throw Failure(HttpStatusCode.Conflict, "An item with this id already exists in the partition"));

    public override Task<ItemResponse<T>> ReplaceItemAsync<T>(T item, string id, PartitionKey? partitionKey = null, ItemRequestOptions? requestOptions = null, CancellationToken cancellationToken = default) =>
        WriteItem(item, id, partitionKey, requestOptions, stored => stored != null
            ? HttpStatusCode.OK
            : throw Failure(HttpStatusCode.NotFound, $"Item {id} does not exist"));

    public override Task<ItemResponse<T>> UpsertItemAsync<T>(T item, PartitionKey? partitionKey = null, ItemRequestOptions? requestOptions = null, CancellationToken cancellationToken = default) =>
        WriteItem(item, null, partitionKey, requestOptions, stored => stored == null ? HttpStatusCode.Created : HttpStatusCode.OK);

    public override Task<ItemResponse<T>> DeleteItemAsync<T>(string id, PartitionKey partitionKey, ItemRequestOptions? requestOptions = null, CancellationToken cancellationToken = default) =>
        Change<T>(id, partitionKey.ToString(), requestOptions, stored => stored != null
            ? (HttpStatusCode.NoContent, null)
            : throw Failure(HttpStatusCode.NotFound, $"Item {id} does not exist"));

    /// <summary>
    /// The FilterPredicate of PatchItemRequestOptions is ignored here, while the SDK has the
    /// service apply the patch only when the predicate holds and otherwise fail with 412.
    /// </summary>
    public override Task<ItemResponse<T>> PatchItemAsync<T>(string id, PartitionKey partitionKey, IReadOnlyList<PatchOperation> patchOperations, PatchItemRequestOptions? requestOptions = null, CancellationToken cancellationToken = default) =>
        Change<T>(id, partitionKey.ToString(), requestOptions, stored => stored != null
            ? (HttpStatusCode.OK, InMemoryPatch.Apply((JObject)stored.DeepClone(), patchOperations))
            : throw Failure(HttpStatusCode.NotFound, $"Item {id} does not exist"));

    /// <summary>
    /// The continuationToken is ignored, so a query always starts from its first result, whereas
    /// the SDK resumes from the position the token names.
    /// </summary>
    public override FeedIterator<T> GetItemQueryIterator<T>(QueryDefinition queryDefinition, string? continuationToken = null, QueryRequestOptions? requestOptions = null) =>
        new InMemoryFeedIterator<T>(() =>
        {
            var partition = requestOptions?.PartitionKey?.ToString();
            var items = client.Items(databaseId, containerId);
            lock (items)
            {
                var documents = items.Where(entry => partition == null || entry.Key.PartitionKey == partition).Select(entry => entry.Value).ToList();
                return InMemoryQuery.Run(queryDefinition.QueryText, queryDefinition.GetQueryParameters(), documents);
            }
        }, requestOptions?.MaxItemCount);

    /// <summary>
    /// A null queryText reaches the QueryDefinition constructor, which throws
    /// ArgumentNullException, while the SDK treats a null query as a read of every item in the
    /// container.
    /// </summary>
    public override FeedIterator<T> GetItemQueryIterator<T>(string? queryText = null, string? continuationToken = null, QueryRequestOptions? requestOptions = null) =>
        GetItemQueryIterator<T>(new QueryDefinition(queryText), continuationToken, requestOptions);

    /// <summary>Writes the item; its own id unless one is given, its own PartitionKey unless one is given, which must match it.</summary>
    private Task<ItemResponse<T>> WriteItem<T>(T item, string? id, PartitionKey? partitionKey, ItemRequestOptions? requestOptions, Func<JObject?, HttpStatusCode> statusFor)
    {
        var document = (JObject)ToJson(item);
        var partition = PartitionOf(document);
        if (partitionKey != null && partitionKey.Value.ToString() != partition)
            return Task.FromException<ItemResponse<T>>(Failure(HttpStatusCode.BadRequest, "The partition key does not match the item's PartitionKey"));

        return Change<T>(id ?? document.Value<string>("id") ?? string.Empty, partition, requestOptions, stored => (statusFor(stored), document));
    }

    /// <summary>Checks IfMatchEtag against the stored item, then stores what change gives (null deletes) with a new _etag.</summary>
    private Task<ItemResponse<T>> Change<T>(string id, string partition, RequestOptions? requestOptions, Func<JObject?, (HttpStatusCode, JObject?)> change)
    {
        try
        {
            var items = client.Items(databaseId, containerId);
            lock (items)
            {
                var key = (partition, id);
                items.TryGetValue(key, out var stored);
                if (requestOptions?.IfMatchEtag != null && requestOptions.IfMatchEtag != stored?.Value<string>("_etag"))
                    throw Failure(HttpStatusCode.PreconditionFailed, $"The ETag of item {id} does not match");

                var (statusCode, document) = change(stored);
                if (document == null)
                {
                    items.Remove(key);
                }
                else
                {
                    document["_etag"] = $"\"{Guid.NewGuid()}\"";
                    items[key] = document;
                }

                // The response carries the stored document even when EnableContentResponseOnWrite
                // is false, where the SDK leaves the resource null; a delete gives default T in
                // both.
                return Task.FromResult<ItemResponse<T>>(new InMemoryItemResponse<T>(statusCode, FromJson<T>(document)));
            }
        }
        catch (CosmosException exception)
        {
            return Task.FromException<ItemResponse<T>>(exception);
        }
    }

    #region Members that nothing calls
    /// <summary>
    /// These members throw NotSupportedException here, so point reads by id and the stream, batch,
    /// LINQ and change feed calls fail, whereas the SDK carries all of them out against the
    /// account.
    /// </summary>
    public override Database Database => throw new NotSupportedException();
    public override Conflicts Conflicts => throw new NotSupportedException();
    public override Scripts Scripts => throw new NotSupportedException();
    public override Task<ContainerResponse> ReadContainerAsync(ContainerRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ResponseMessage> ReadContainerStreamAsync(ContainerRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ContainerResponse> ReplaceContainerAsync(ContainerProperties containerProperties, ContainerRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ResponseMessage> ReplaceContainerStreamAsync(ContainerProperties containerProperties, ContainerRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ContainerResponse> DeleteContainerAsync(ContainerRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ResponseMessage> DeleteContainerStreamAsync(ContainerRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<int?> ReadThroughputAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ThroughputResponse> ReadThroughputAsync(RequestOptions requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ThroughputResponse> ReplaceThroughputAsync(int throughput, RequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ThroughputResponse> ReplaceThroughputAsync(ThroughputProperties throughputProperties, RequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ResponseMessage> CreateItemStreamAsync(Stream streamPayload, PartitionKey partitionKey, ItemRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ResponseMessage> ReadItemStreamAsync(string id, PartitionKey partitionKey, ItemRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ItemResponse<T>> ReadItemAsync<T>(string id, PartitionKey partitionKey, ItemRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ResponseMessage> UpsertItemStreamAsync(Stream streamPayload, PartitionKey partitionKey, ItemRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ResponseMessage> ReplaceItemStreamAsync(Stream streamPayload, string id, PartitionKey partitionKey, ItemRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ResponseMessage> ReadManyItemsStreamAsync(IReadOnlyList<(string id, PartitionKey partitionKey)> items, ReadManyRequestOptions? readManyRequestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<FeedResponse<T>> ReadManyItemsAsync<T>(IReadOnlyList<(string id, PartitionKey partitionKey)> items, ReadManyRequestOptions? readManyRequestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ResponseMessage> PatchItemStreamAsync(string id, PartitionKey partitionKey, IReadOnlyList<PatchOperation> patchOperations, PatchItemRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<ResponseMessage> DeleteItemStreamAsync(string id, PartitionKey partitionKey, ItemRequestOptions? requestOptions, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override FeedIterator GetItemQueryStreamIterator(QueryDefinition queryDefinition, string? continuationToken, QueryRequestOptions? requestOptions) => throw new NotSupportedException();
    public override FeedIterator GetItemQueryStreamIterator(string? queryText, string? continuationToken, QueryRequestOptions? requestOptions) => throw new NotSupportedException();
    public override FeedIterator GetItemQueryStreamIterator(FeedRange feedRange, QueryDefinition queryDefinition, string continuationToken, QueryRequestOptions? requestOptions) => throw new NotSupportedException();
    public override FeedIterator<T> GetItemQueryIterator<T>(FeedRange feedRange, QueryDefinition queryDefinition, string? continuationToken, QueryRequestOptions? requestOptions) => throw new NotSupportedException();
    public override IOrderedQueryable<T> GetItemLinqQueryable<T>(bool allowSynchronousQueryExecution, string? continuationToken, QueryRequestOptions? requestOptions, CosmosLinqSerializerOptions? linqSerializerOptions) => throw new NotSupportedException();
    public override ChangeFeedProcessorBuilder GetChangeFeedProcessorBuilder<T>(string processorName, ChangesHandler<T> onChangesDelegate) => throw new NotSupportedException();
    public override ChangeFeedProcessorBuilder GetChangeFeedEstimatorBuilder(string processorName, ChangesEstimationHandler estimationDelegate, TimeSpan? estimationPeriod) => throw new NotSupportedException();
    public override ChangeFeedEstimator GetChangeFeedEstimator(string processorName, Container leaseContainer) => throw new NotSupportedException();
    public override TransactionalBatch CreateTransactionalBatch(PartitionKey partitionKey) => throw new NotSupportedException();
    public override Task<IReadOnlyList<FeedRange>> GetFeedRangesAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    public override FeedIterator GetChangeFeedStreamIterator(ChangeFeedStartFrom changeFeedStartFrom, ChangeFeedMode changeFeedMode, ChangeFeedRequestOptions? changeFeedRequestOptions) => throw new NotSupportedException();
    public override FeedIterator<T> GetChangeFeedIterator<T>(ChangeFeedStartFrom changeFeedStartFrom, ChangeFeedMode changeFeedMode, ChangeFeedRequestOptions? changeFeedRequestOptions) => throw new NotSupportedException();
    public override ChangeFeedProcessorBuilder GetChangeFeedProcessorBuilder<T>(string processorName, ChangeFeedHandler<T> onChangesDelegate) => throw new NotSupportedException();
    public override ChangeFeedProcessorBuilder GetChangeFeedProcessorBuilderWithManualCheckpoint<T>(string processorName, ChangeFeedHandlerWithManualCheckpoint<T> onChangesDelegate) => throw new NotSupportedException();
    public override ChangeFeedProcessorBuilder GetChangeFeedProcessorBuilder(string processorName, ChangeFeedStreamHandler onChangesDelegate) => throw new NotSupportedException();
    public override ChangeFeedProcessorBuilder GetChangeFeedProcessorBuilderWithManualCheckpoint(string processorName, ChangeFeedStreamHandlerWithManualCheckpoint onChangesDelegate) => throw new NotSupportedException();
    #endregion
}
