// Stand-in for the Cosmos DB account, which can't be had on these machines: a CosmosClient whose
// containers keep their documents in memory. A database or container exists only once created.
using System.Net;
using CYVITIX.Service.Datastore.Cosmosdb.Services;
using Microsoft.Azure.Cosmos;
using Newtonsoft.Json.Linq;

namespace CosmosDbStandIn;

public class InMemoryCosmosClient : CosmosClient
{
    private readonly Dictionary<(string Database, string Container), Dictionary<(string PartitionKey, string Id), JObject>> _containers = new();

    public override CosmosClientOptions ClientOptions { get; } = new();

    /// <summary>Creates the container, partitioned on /PartitionKey, and its database, as the account's owner does.</summary>
    public void CreateContainer(string databaseId, string containerId)
    {
        lock (_containers)
            _containers.TryAdd((databaseId, containerId), new());
    }

    /// <summary>Like the SDK's, only a reference: an operation on a container never created fails with 404.</summary>
    public override Container GetContainer(string databaseId, string containerId) => new InMemoryContainer(this, databaseId, containerId);

    internal Dictionary<(string PartitionKey, string Id), JObject> Items(string databaseId, string containerId)
    {
        lock (_containers)
            return _containers.TryGetValue((databaseId, containerId), out var items)
                ? items
                : throw InMemoryContainer.Failure(HttpStatusCode.NotFound, $"Container {databaseId}/{containerId} does not exist");
    }
}

/// <summary>Hands the in-memory account out; a host registers it in place of CosmosDbClient when there is no account.</summary>
public class InMemoryDbClient(InMemoryCosmosClient client) : IDbClient<CosmosClient>
{
    public CosmosClient GetClient(bool enableBulkOperation = false) => client;
}
