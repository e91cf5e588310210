// The host's part, as a web service that loads the module does it: it registers the module and its
// extensions, with the in-memory account in place of Cosmos DB, and makes a scope per request.
using CosmosDbStandIn;
using CYVITIX.Service.Base.Services.Cache;
using CYVITIX.Service.Datastore.Cosmosdb;
using CYVITIX.Service.Datastore.Cosmosdb.Extensions;
using CYVITIX.Service.Datastore.Cosmosdb.Models;
using CYVITIX.Service.Datastore.Cosmosdb.Services;
using CYVITIX.Service.Datastore.Cosmosdb.Services.Extensions;
using CYVITIX.Services.Files.BlobStorage.Services;
using cyvitix.services.core.Documents;
using Microsoft.AspNetCore.Http;
using CosmosClient = Microsoft.Azure.Cosmos.CosmosClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServiceRegister;

namespace Example;

/// <summary>
/// Runs three requests in order against one provider. The first creates the Client with no tenant
/// header. The second creates a User under the acme header. The third finds the Client by URL and
/// reads that User back by the id the second request kept.
/// </summary>
public static class ExampleHost
{
    /// <summary>
    /// This one value serves as the Client's TenantCode, the name of the tenant's database and the
    /// X-Tenant-Code header value, so all three name the same tenant.
    /// </summary>
    public const string TenantCode = "acme";

    /// <summary>The account with the containers the module uses, as its owner creates them.</summary>
    public static InMemoryCosmosClient CreateAccount()
    {
        var account = new InMemoryCosmosClient();
        // The account holds only the containers made here, so an operation on any other database
        // and container pair fails with 404.
        account.CreateContainer(IDbOperations<Client>.ClientContainerName, "data");
        account.CreateContainer($"cyvitix.client.{TenantCode}", "data");
        return account;
    }

    /// <summary>
    /// IDbClient&lt;CosmosClient&gt; is registered after AddModule, so if both register it,
    /// resolving it gives the later InMemoryDbClient, because the last registration wins.
    /// </summary>
    public static ServiceProvider BuildServices(InMemoryCosmosClient account) =>
        new ServiceCollection()
            .AddLogging(logging => logging.AddConsole())
            .AddHttpContextAccessor()
            .Configure<CosmosConfiguration>(configuration => configuration.Endpoint = "https://localhost:8081/")
            .AddModule<CosmosDatastoreModule>()
            .AddDatabasePropertiesConfigurator()
            .AddDocumentCache()
            .AddCachedDbOperations()
            .AddSingleton<ISasTokenManagementService, SasTokenManagementService>()
            .AddSingleton<IDbClient<CosmosClient>>(new InMemoryDbClient(account))
            .BuildServiceProvider();

    /// <summary>A request's scope; with a tenant code, the request carries it in the X-Tenant-Code header.</summary>
    public static IServiceScope BeginRequest(IServiceProvider services, string? tenantCode = null)
    {
        var httpContext = new DefaultHttpContext();
        if (tenantCode != null)
            httpContext.Request.Headers["X-Tenant-Code"] = tenantCode;
        // HttpContextAccessor keeps the context in an AsyncLocal. Because BeginRequest is not
        // async, the value set here stays visible to Main and to the services resolved in the
        // scope it returns.
        services.GetRequiredService<IHttpContextAccessor>().HttpContext = httpContext;
        return services.CreateScope();
    }

    public static async Task Main()
    {
        await using var services = BuildServices(CreateAccount());
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("Example");

        using (var request = BeginRequest(services))
        {
            var clients = request.ServiceProvider.GetRequiredService<IDbOperations<Client>>();
            await clients.CreateAsync(new Client { TenantCode = TenantCode, Name = "Acme", ApplicationUrl = "https://acme.app.example" });
        }

        string userId;
        using (var request = BeginRequest(services, TenantCode))
        {
            var users = request.ServiceProvider.GetRequiredService<IDbOperations<User>>();
            // new User() starts with an empty Id, so the id is read from the document that
            // CreateAsync gives back.
            userId = (await users.CreateAsync(new User())).Id;
        }

        using (var request = BeginRequest(services, TenantCode))
        {
            var clients = request.ServiceProvider.GetRequiredService<IDbOperations<Client>>();
            var documentCache = request.ServiceProvider.GetRequiredService<IDocumentCache>();
            var client = await clients.GetClientForUrlAsync(documentCache, "https://acme.app.example/login", string.Empty, logger);
            var user = await request.ServiceProvider.GetRequiredService<IDbOperations<User>>().GetAsync(userId);

            // Both lookups can give null, hence the null-conditional reads.
            Console.WriteLine($"Client for https://acme.app.example/login: {client?.Name} (tenant {client?.TenantCode}, id {client?.Id})");
            Console.WriteLine($"User through the X-Tenant-Code header: {user?.Id} (created {user?.CreatedDate:u})");
        }
    }
}
