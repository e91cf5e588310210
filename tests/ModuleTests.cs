/*
 * Checks how the Cosmos datastore module is wired: which services it registers and with which
 * lifetimes, how the client wrapper configures its CosmosClient instances, which database a
 * request's tenant header selects, how order-by input is restricted, and that the cached
 * operations refuse to register without a document cache.
 */
using CYVITIX.Service.Datastore.Cosmosdb;
using CYVITIX.Service.Datastore.Cosmosdb.Extensions;
using CYVITIX.Service.Datastore.Cosmosdb.Models;
using CYVITIX.Service.Datastore.Cosmosdb.Services;
using cyvitix.services.core.Documents;
using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using ServiceRegister;
using Xunit;
using DatabaseProperties = CYVITIX.Service.Datastore.Cosmosdb.Models.DatabaseProperties;

namespace Tests;

public class ModuleTests : HostTests
{
    [Fact]
    public void ModuleRegistersEachServiceForItsInterfacesWithItsLifetime()
    {
        // Sorting by service type name makes the comparison independent of registration order, and
        // the exact match means the module registers these four and nothing else.
        var registered = new ServiceCollection().AddModule<CosmosDatastoreModule>()
            .Select(service => (service.ServiceType, service.ImplementationType!, service.Lifetime));

        Assert.Equal(new[]
            {
                (typeof(IDbAdditionalOperations<>), typeof(CosmosDbAdditionalOperations<>), ServiceLifetime.Transient),
                (typeof(IDbBulkOperations<>), typeof(CosmosDbBulkOperations<>), ServiceLifetime.Transient),
                (typeof(IDbClient<CosmosClient>), typeof(CosmosDbClient), ServiceLifetime.Singleton),
                (typeof(IDbOperations<>), typeof(CosmosDbOperations<>), ServiceLifetime.Transient)
            },
            registered.OrderBy(service => service.ServiceType.Name));
    }

    [Fact]
    public void GetClientSetsBulkExecutionDirectModeAndThePrivatePortPool()
    {
        using var dbClient = new CosmosDbClient(Options.Create(new CosmosConfiguration
        {
            Endpoint = "https://localhost:8081/",
            AuthKey = Convert.ToBase64String(new byte[64])
        }));

        // No request is sent; the test reads only the options each client was built with.
        var bulkClient = dbClient.GetClient(true);
        var client = dbClient.GetClient();

        Assert.True(bulkClient.ClientOptions.AllowBulkExecution);
        Assert.False(client.ClientOptions.AllowBulkExecution);
        Assert.All(new[] { bulkClient, client }, shared =>
        {
            Assert.Equal(ConnectionMode.Direct, shared.ClientOptions.ConnectionMode);
            Assert.Equal(PortReuseMode.PrivatePortPool, shared.ClientOptions.PortReuseMode);
        });
        // A second request for the bulk client returns the same instance, so the wrapper keeps and
        // reuses the client it built.
        Assert.Same(bulkClient, dbClient.GetClient(true));
    }

    [Theory]
    [InlineData(TenantCode, "cyvitix.client.acme")]
    [InlineData(null, "cyvitix.clientdbs")]
    public void TenantHeaderChoosesTheDefaultDatabase(string? tenantCode, string databaseName)
    {
        // Resolved with the header, the options snapshot names the tenant's database; without the
        // header it names the shared default.
        Assert.Equal(databaseName, Resolve<IOptionsSnapshot<DatabaseProperties>>(tenantCode).Value.DatabaseName);
    }

    [Theory]
    [InlineData("createddate", "asc", "CreatedDate", "ASC")]
    [InlineData("TenantCode", "DESC", "TenantCode", "DESC")]
    [InlineData("1; DROP", null, "id", "DESC")]
    public void SanitizeOrderByGivesOnlyAPropertyOfTAndADirection(string orderBy, string? direction, string field, string sortDirection)
    {
        // A property name is matched without regard to case and returned in Client's spelling;
        // input that names no property, with no direction, gives id and DESC.
        Assert.Equal((field, sortDirection), Resolve<IDbOperations<Client>>().SanitizeOrderBy(orderBy, direction!));
    }

    [Fact]
    public void AddCachedDbOperationsRefusesToRunWithoutTheDocumentCache()
    {
        // An empty collection has no document cache, so registration is expected to throw exactly
        // Exception, the type Assert.Throws checks for.
        Assert.Throws<Exception>(() => new ServiceCollection().AddCachedDbOperations());
    }
}
