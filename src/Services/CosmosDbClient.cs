using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Options;
using ServiceRegister;
using System;
using CYVITIX.Service.Datastore.Cosmosdb.Models;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services
{
    /// <summary>
    /// Singleton: one CosmosClient for each bulk setting, with its connections, is shared by the
    /// whole service.
    /// </summary>
    [SingletonService]
    public class CosmosDbClient : IDbClient<CosmosClient>, IDisposable
    {
        private readonly CosmosClient _client;
        private readonly CosmosClient _bulkClient;

        public CosmosDbClient(IOptions<CosmosConfiguration> configurations)
        {
            _client = CreateClient(configurations.Value, false);
            _bulkClient = CreateClient(configurations.Value, true);
        }

        public void Dispose()
        {
            _client.Dispose();
            _bulkClient.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A client's options are fixed when it is built, so each bulk setting has its own client.
        /// </summary>
        public CosmosClient GetClient(bool enableBulkOperation = false) => enableBulkOperation ? _bulkClient : _client;

        private static CosmosClient CreateClient(CosmosConfiguration configuration, bool enableBulkOperation) =>
            new CosmosClient(configuration.Endpoint, configuration.AuthKey, new CosmosClientOptions
            {
                AllowBulkExecution = enableBulkOperation,
                // Direct mode with a private port pool, whatever the bulk flag.
                ConnectionMode = ConnectionMode.Direct,
                PortReuseMode = PortReuseMode.PrivatePortPool
            });
    }
}
