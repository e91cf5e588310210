using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Options;
using ServiceRegister;
using System;
using CYVITIX.Service.Datastore.Cosmosdb.Models;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services
{
    /// <summary>
    /// Singleton: one CosmosClient and its connections are shared by the whole service.
    /// </summary>
    [SingletonService]
    public class CosmosDbClient : IDbClient<CosmosClient>, IDisposable
    {
        private readonly CosmosClient _client;

        public CosmosDbClient(IOptions<CosmosConfiguration> configurations)
        {
            _client = new CosmosClient(configurations.Value.Endpoint, configurations.Value.AuthKey);
        }

        public void Dispose()
        {
            _client.Dispose();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Mutates the options of the single shared client on every call, so the last caller's bulk
        /// setting wins.
        /// </summary>
        public CosmosClient GetClient(bool enableBulkOperation = false)
        {
            _client.ClientOptions.AllowBulkExecution = enableBulkOperation;
            // Direct mode with a private port pool is applied on every call regardless of the bulk
            // flag.
            _client.ClientOptions.ConnectionMode = ConnectionMode.Direct;
            _client.ClientOptions.PortReuseMode = PortReuseMode.PrivatePortPool;

            return _client;
        }
    }
}
