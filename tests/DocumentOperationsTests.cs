/*
 * Drives the Cosmos DB document operations end to end against the in-memory account, with each
 * test resolving its services through HostTests so that it starts from an empty store. The tests
 * cover create, read, update and delete in the default and tenant databases, paging, parameterised
 * and projected queries with counts, patching, untyped queries, bulk calls and upserts. Several
 * tests rely on version checks: an object already passed to an update or upsert is outdated, so
 * passing it again is expected to fail or be left out, and the bulk tests pick their failing items
 * that way.
 */
using System.Net;
using CYVITIX.Service.Base.Exceptions;
using CYVITIX.Service.Base.Models;
using CYVITIX.Service.Datastore.Cosmosdb.Services;
using cyvitix.services.core.Documents;
using Microsoft.Azure.Cosmos;
using Xunit;
using User = cyvitix.services.core.Documents.User;

namespace Tests;

public class DocumentOperationsTests : HostTests
{
    private const string ByTenantCode = "SELECT * FROM c WHERE c.Type = @type AND c.TenantCode = @tenantCode";

    /// <summary>
    /// Matches the Type property against the full name of Client, so rows of other document kinds
    /// stored alongside are filtered out of these queries.
    /// </summary>
    private static readonly QueryParameter ClientType = new("@type", typeof(Client).FullName!);

    /// <summary>
    /// Projection target for the generic query overloads: each row is read into this type, so only
    /// Name is kept.
    /// </summary>
    private class ClientName : IReadOnlyDocument
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Cases: no tenant, so the tenant-less overloads are used and the default database holds the
    /// item; a real tenant code, whose database the tenant-less GetAsync cannot see; and the client
    /// container's name given as a tenant code, which the check after the create shows lands in the
    /// same database as the tenant-less calls.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData(TenantCode, false)]
    [InlineData(IDbOperations<Client>.ClientContainerName, true)]
    public async Task CrudFillsInTheStoreFieldsInTheDatabaseTheTenantCodeNames(string? tenantCode, bool inDefaultDatabase)
    {
        var clients = Resolve<IDbOperations<Client>>();
        // Routes each step to the tenant-less overload when tenantCode is null and to the tenant
        // overload otherwise, so all steps of one case hit the same database.
        Task<T> On<T>(Func<Task<T>> inDefault, Func<string, Task<T>> inTenant) => tenantCode == null ? inDefault() : inTenant(tenantCode);

        var created = await On(() => clients.CreateAsync(new Client { Name = "Acme" }), tenant => clients.CreateAsync(tenant, new Client { Name = "Acme" }));
        Assert.False(string.IsNullOrEmpty(created.Id));
        // Create is expected to assign an Id and stamp both CreatedDate and LastModifiedDate.
        Assert.NotEqual(default, created.CreatedDate);
        Assert.NotNull(created.LastModifiedDate);
        // A tenant-less read finds the item only in the default database, which is what
        // inDefaultDatabase states for each case.
        Assert.Equal(inDefaultDatabase, await clients.GetAsync(created.Id) != null);

        created.Name = "Acme Ltd";
        var updated = await On(() => clients.UpdateAsync(created), tenant => clients.UpdateAsync(tenant, created));
        Assert.Equal("Acme Ltd", (await On(() => clients.GetAsync(created.Id), tenant => clients.GetAsync(tenant, created.Id)))?.Name);

        // Delete is given updated, the object the update returned; the read that follows confirms
        // the item is gone.
        Assert.True(await On(() => clients.DeleteAsync(updated), tenant => clients.DeleteAsync(tenant, updated)));
        Assert.Null(await On(() => clients.GetAsync(created.Id), tenant => clients.GetAsync(tenant, created.Id)));
    }

    [Fact]
    public async Task GetAllAsyncPagesThroughOneTypeOrderedById()
    {
        var clients = Resolve<IDbOperations<Client>>();
        // Ids are inserted out of order so that the result proves sorting: by id the clients run
        // a, b, c, d.
        foreach (var id in new[] { "c", "a", "d", "b" })
            await clients.CreateAsync(new Client { Id = id });
        // A User with id a0 would sort before every client; its absence from both results shows
        // GetAllAsync reads only Client documents.
        await Resolve<IDbOperations<User>>().CreateAsync(new User { Id = "a0" });

        // With the arguments 2 and 1 the expected page is b, c: the two clients that follow the
        // first in id order.
        Assert.Equal(new[] { "b", "c" }, (await clients.GetAllAsync(2, 1)).Select(client => client.Id));
        Assert.Equal(new[] { "a", "b", "c", "d" }, (await clients.GetAllAsync()).Select(client => client.Id));
    }

    [Fact]
    public async Task QueriesTakeParametersReadProjectionsAndCount()
    {
        var clients = Resolve<IDbOperations<Client>>();
        // Two clients with different tenant codes; ordered by Name, Acme comes before Beta.
        await clients.CreateAsync(new Client { Name = "Beta", TenantCode = "beta" });
        await clients.CreateAsync(new Client { Name = "Acme", TenantCode = TenantCode });

        Assert.Equal("Beta", Assert.Single(await clients.QueryAsync(ByTenantCode, default, ClientType, new QueryParameter("@tenantCode", "beta"))).Name);
        Assert.Equal("Acme", (await clients.QuerySingleAsync(ByTenantCode, default, ClientType, new QueryParameter("@tenantCode", TenantCode)))?.Name);
        Assert.Equal(new[] { "Acme", "Beta" },
            (await clients.QueryAsync<ClientName>("SELECT * FROM c WHERE c.Type = @type ORDER BY c.Name", default, ClientType)).Select(client => client.Name));
        // Both rows match, and QuerySingleAsync is expected to give the first row of the
        // descending order, Beta, rather than fail on more than one row.
        Assert.Equal("Beta", (await clients.QuerySingleAsync<ClientName>("SELECT * FROM c WHERE c.Type = @type ORDER BY c.Name DESC", default, ClientType))?.Name);
        // Counts come back unsigned, hence 2u; both clients pass the Type filter.
        Assert.Equal(2u, await clients.CountAsync("SELECT VALUE COUNT(c) FROM c WHERE c.Type = @type", default, ClientType));
    }

    [Fact]
    public async Task PartialUpdateAppliesThePatchAndStampsLastModifiedDate()
    {
        var clients = Resolve<IDbOperations<Client>>();
        var created = await clients.CreateAsync(TenantCode, new Client { Name = "Acme" });

        var patched = await clients.PartialUpdateAsync(TenantCode, created, new List<PatchOperation> { PatchOperation.Set("/Name", "Acme Ltd") });

        Assert.Equal("Acme Ltd", patched.Name);
        // LastModifiedDate must be later than the value at creation, so the patch stamps a new
        // time instead of keeping the old one.
        Assert.True(patched.LastModifiedDate > created.LastModifiedDate);
        // Reading back from the tenant database confirms the patch was stored, not only applied to
        // the returned object.
        Assert.Equal("Acme Ltd", (await clients.GetAsync(TenantCode, created.Id))?.Name);
    }

    [Fact]
    public async Task GetDynamicByQueryAsyncGivesUntypedRowsOfTsPartitionAndNullWhenTheQueryFails()
    {
        var clients = Resolve<IDbOperations<Client>>();
        await clients.CreateAsync(new Client { Name = "Acme" });
        await Resolve<IDbOperations<User>>().CreateAsync(new User());

        // The query has no Type filter, yet a single row comes back although a User was also
        // created, so the method narrows the rows to Client documents itself; the row is dynamic,
        // so Name is read by member access and cast.
        dynamic row = Assert.Single(await clients.GetDynamicByQueryAsync("SELECT * FROM c"));
        Assert.Equal("Acme", (string)row.Name);
        // SELECT FROM c is not valid and the in-memory engine throws a 400; the method is expected
        // to answer with null instead of passing the exception on.
        Assert.Null(await clients.GetDynamicByQueryAsync("SELECT FROM c"));
    }

    [Fact]
    public async Task BulkCreatesUpdatesAndDeletesManyItems()
    {
        var bulk = Resolve<IDbBulkOperations<Client>>();

        var created = await bulk.CreateItemsAsync(TenantCode, new[] { new Client { Name = "a" }, new Client { Name = "b" } });
        // Appending to each name makes the update observable: a and b should come back as a! and
        // b!.
        foreach (var client in created)
            client.Name += "!";
        var updated = await bulk.UpdateItemsAsync(TenantCode, created);

        // Names are sorted before comparing so that the assert holds whatever order the bulk
        // results arrive in.
        Assert.Equal(new[] { "a!", "b!" }, updated.Select(client => client.Name).Order());
        // DeleteItemsAsync returns how many items it deleted, and the follow-up read of the tenant
        // database is empty.
        Assert.Equal(2, await bulk.DeleteItemsAsync(TenantCode, updated));
        Assert.Empty(await Resolve<IDbOperations<Client>>().GetAllAsync(TenantCode));
    }

    [Fact]
    public async Task BulkLeavesOutOnlyTheItemsThatFail()
    {
        var bulk = Resolve<IDbBulkOperations<Client>>();
        var created = (await bulk.CreateItemsAsync(new[] { new Client { Name = "a" }, new Client { Name = "b" }, new Client { Name = "c" } }))
            .OrderBy(client => client.Name).ToArray();
        // Updating a alone leaves created[0] outdated, since the stored item has changed after
        // that object was returned.
        var first = (await bulk.UpdateItemsAsync(new[] { created[0] })).Single();

        // The first new client reuses b's Id and is expected to fail, so only the second, fresh
        // client comes back.
        Assert.Single(await bulk.CreateItemsAsync(new[] { new Client { Id = created[1].Id }, new Client() }));
        // All three are sent, but created[0] is outdated, so only b and c are returned; created[1]
        // and created[2] are now outdated in turn.
        Assert.Equal(new[] { "b", "c" }, (await bulk.UpdateItemsAsync(created)).Select(client => client.Name).Order());
        // first is the only one of the three not updated after it was returned, and exactly one
        // delete is expected to succeed.
        Assert.Equal(1, await bulk.DeleteItemsAsync(new[] { first, created[1], created[2] }));
    }

    [Fact]
    public async Task UpsertFillsInIdAndDatesStripsSasTokensAndChecksTheETag()
    {
        var upsert = Resolve<IDbAdditionalOperations<Client>>();

        // The URL carries a query string; the stored value keeps only the part before it.
        var stored = await upsert.UpsertAsync(TenantCode, new Client { ApplicationUrl = "https://files.example/logo.png?sv=2024-01-01&sig=c2lnbmF0dXJl" });
        Assert.False(string.IsNullOrEmpty(stored.Id));
        Assert.NotEqual(default, stored.CreatedDate);
        Assert.NotNull(stored.LastModifiedDate);
        Assert.Equal("https://files.example/logo.png", stored.ApplicationUrl);

        stored.Name = "Acme";
        // Upserting the returned object succeeds and gives a newer version.
        Assert.Equal("Acme", (await upsert.UpsertAsync(TenantCode, stored)).Name);
        // stored still holds the version from before the previous upsert, so a third upsert with
        // it is expected to throw DocumentUpdateException.
        await Assert.ThrowsAsync<DocumentUpdateException>(() => upsert.UpsertAsync(TenantCode, stored));
    }

    [Fact]
    public async Task UpdateWithAStaleETagFails()
    {
        var clients = Resolve<IDbOperations<Client>>();
        var created = await clients.CreateAsync(new Client());
        // The first update with created succeeds and changes the stored version.
        await clients.UpdateAsync(created);

        // Reusing created fails with a CosmosException of status 412 PreconditionFailed, which
        // UpdateAsync lets through as that type.
        var failure = await Assert.ThrowsAsync<CosmosException>(() => clients.UpdateAsync(created));
        Assert.Equal(HttpStatusCode.PreconditionFailed, failure.StatusCode);
    }

    [Fact]
    public async Task AnUnknownTenantDatabaseGivesNullEmptyAndZero()
    {
        var clients = Resolve<IDbOperations<Client>>();
        var tenantCode = new QueryParameter("@tenantCode", "nobody");

        // No database exists for tenant nobody; each read is expected to give null, an empty list
        // or 0 instead of throwing.
        Assert.Null(await clients.GetAsync("nobody", "id"));
        Assert.Null(await clients.QuerySingleAsync("nobody", ByTenantCode, default, ClientType, tenantCode));
        Assert.Null(await clients.QuerySingleAsync<ClientName>("nobody", ByTenantCode, default, ClientType, tenantCode));
        Assert.Empty(await clients.QueryAsync("nobody", ByTenantCode, default, ClientType, tenantCode));
        Assert.Empty(await clients.QueryAsync<ClientName>("nobody", ByTenantCode, default, ClientType, tenantCode));
        Assert.Equal(0u, await clients.CountAsync("nobody", "SELECT VALUE COUNT(c) FROM c"));
    }
}
