/*
 * Tests the lookup helpers built on the document operations against a fresh in-memory account:
 * cached reads, finding a client by URL or tenant code, users, tenant settings, call records and
 * user notifications. Cache comes from the root provider, so every Resolve within a test shares
 * one cache, which lets a test delete an item from the store and still get the cached object back.
 * Assert.Same on such reads shows the helper returned the very instance it cached rather than
 * reading the store again.
 */
using CYVITIX.Service.Datastore.Cosmosdb.Services;
using CYVITIX.Service.Datastore.Cosmosdb.Services.Extensions;
using cyvitix.documents.Enums;
using cyvitix.services.core.Documents;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Tests;

public class LookupTests : HostTests
{
    [Fact]
    public async Task CachedOperationsReadThroughTheCacheAndEvictOnDelete()
    {
        var users = Resolve<ICachedDbOperations<User>>();

        var created = await users.CreateAsync(TenantCode, new User());
        var updated = await users.UpdateAsync(TenantCode, created);

        // GetAsync returns the same instance the update returned, so the update put it in the
        // cache and the read was served from there.
        Assert.Same(updated, await users.GetAsync(TenantCode, created.Id));
        Assert.True(await users.DeleteAsync(TenantCode, updated));
        // After DeleteAsync reports true the read gives null, so delete also drops the cached
        // entry.
        Assert.Null(await users.GetAsync(TenantCode, created.Id));
    }

    /// <summary>
    /// Each case stores one client with the expected ApplicationUrl and looks it up from a request
    /// URL under an env: an https host as given, localhost with no env, and a host with a port
    /// under env qa.
    /// </summary>
    [Theory]
    [InlineData("https://acme.app.example/login", "", "https://acme.app.example")]
    [InlineData("http://localhost:3000/login", "", "https://dev.app.example")]
    [InlineData("http://acme.app.example:3000/", "qa", "https://qa.app.example")]
    public async Task GetClientForUrlAsyncFindsTheClientOfTheApplicationUrl(string url, string env, string applicationUrl)
    {
        var clients = Resolve<IDbOperations<Client>>(TenantCode);
        // The client goes explicitly into the ClientContainerName database even though the request
        // carries the tenant header.
        await clients.CreateAsync(IDbOperations<Client>.ClientContainerName, new Client { TenantCode = TenantCode, ApplicationUrl = applicationUrl });

        Assert.Equal(applicationUrl, (await clients.GetClientForUrlAsync(Cache, url, env, NullLogger.Instance))?.ApplicationUrl);
    }

    [Fact]
    public async Task GetClientForUrlAsyncGivesNullForAUrlThatIsNotAbsolute()
    {
        // A URL with no scheme is not absolute, so the lookup gives null.
        Assert.Null(await Resolve<IDbOperations<Client>>().GetClientForUrlAsync(Cache, "acme.app.example/login", string.Empty, NullLogger.Instance));
    }

    [Fact]
    public async Task GetClientAsyncFindsTheClientOfTheTenantCodeThenKeepsItCached()
    {
        var clients = Resolve<IDbOperations<Client>>();
        var created = await clients.CreateAsync(new Client { TenantCode = TenantCode, Name = "Acme" });

        var found = await clients.GetClientAsync(Cache, TenantCode, NullLogger.Instance);
        Assert.Equal(created.Id, found?.Id);
        // Deleting from the store leaves the cache alone here, so the next call must still return
        // the cached instance.
        await clients.DeleteAsync(created);
        Assert.Same(found, await clients.GetClientAsync(Cache, TenantCode, NullLogger.Instance));
        // A tenant code with no stored client gives null.
        Assert.Null(await clients.GetClientAsync(Cache, "beta", NullLogger.Instance));
    }

    [Fact]
    public async Task GetUserAsyncReadsTheTenantDatabaseThenTheCache()
    {
        var users = Resolve<IDbOperations<User>>();
        var created = await users.CreateAsync(TenantCode, new User());

        var found = await users.GetUserAsync(Cache, TenantCode, created.Id, null, NullLogger.Instance, default);
        Assert.Equal(created.Id, found?.Id);
        await users.DeleteAsync(TenantCode, created);
        // The user was deleted from the tenant database, so the same instance can only come from
        // the cache.
        Assert.Same(found, await users.GetUserAsync(Cache, TenantCode, created.Id, null, NullLogger.Instance, default));
    }

    [Fact]
    public async Task GetByTenantCodeAsyncFindsTheTenantsSettingsPlainAndCached()
    {
        var settings = Resolve<IDbOperations<TenantSettings>>();
        await settings.CreateAsync(TenantCode, new TenantSettings { Id = TenantCode, TenantCode = TenantCode });

        Assert.Equal(TenantCode, (await settings.GetByTenantCodeAsync(TenantCode))?.TenantCode);
        var cached = await settings.GetByTenantCodeAsync(Cache, TenantCode, NullLogger.Instance);
        Assert.Equal(TenantCode, cached?.TenantCode);
        // The plain overload reads the store; the cache overload, called twice, returns the same
        // instance the second time.
        Assert.Same(cached, await settings.GetByTenantCodeAsync(Cache, TenantCode, NullLogger.Instance));
    }

    [Theory]
    [InlineData(null)]
    [InlineData(TenantCode)]
    public async Task GetCallRecordAsyncFindsTheRecordInThePartitionItsIdNames(string? tenantCode)
    {
        var records = Resolve<IDbOperations<CallRecord>>(tenantCode);
        // The middle segment of the id matches the PartitionKey suffix, and the lookup is given
        // only the id, so it must reach the record's partition from the id alone.
        var id = $"{Guid.NewGuid()}__20261213__0001";
        // Created with the tenant-less overload, so under the tenant header it goes to that
        // tenant's default database, which the tenant overload of the lookup then reads.
        await records.CreateAsync(new CallRecord { Id = id, PartitionKey = "CR-20261213" });

        var found = tenantCode == null ? await records.GetCallRecordAsync(id) : await records.GetCallRecordAsync(tenantCode, id);

        Assert.Equal(id, found?.Id);
    }

    [Fact]
    public async Task UserNotificationsAreFilteredPagedAndNewestFirst()
    {
        var notifications = Resolve<IDbOperations<UserNotification>>();
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Each notification is dated start plus day days; seen sets Seen, and the partition key is
        // built from the user id.
        async Task<string> Add(int day, NotificationType type, bool seen = false, bool deleted = false, string userId = "u1") =>
            (await notifications.CreateAsync(new UserNotification
            {
                UserId = userId, PartitionKey = "NOTIFICATION_" + userId, NotificationType = type,
                CreatedDate = start.AddDays(day), Seen = seen ? start : null, IsDeleted = deleted
            })).Id;
        var first = await Add(1, NotificationType.Message);
        var second = await Add(2, NotificationType.Reminder);
        var third = await Add(3, NotificationType.Message, seen: true);
        var fourth = await Add(4, NotificationType.Message);
        await Add(5, NotificationType.Message, deleted: true);
        await Add(6, NotificationType.Message, userId: "u2");
        async Task<string[]> Ids(Task<UserNotification[]> found) => (await found).Select(notification => notification.Id).ToArray();

        Assert.Equal(second, (await notifications.GetUserNotification("u1", second))?.Id);
        // Lookups are scoped by user: second belongs to u1, so asking under u2 gives null.
        Assert.Null(await notifications.GetUserNotification("u2", second));
        // For u1, day 5 is deleted and day 6 belongs to u2, so four remain, newest first: fourth,
        // third, second, first.
        Assert.Equal(new[] { fourth, third, second, first }, await Ids(notifications.GetUserNotifications("u1")));
        // With true and Message, the seen third and the Reminder second drop out, leaving fourth
        // and first.
        Assert.Equal(new[] { fourth, first }, await Ids(notifications.GetUserNotifications("u1", true, NotificationType.Message)));
        // Offset 1 and limit 2 skip fourth in the newest-first order and give third and second.
        Assert.Equal(new[] { third, second }, await Ids(notifications.GetUserNotifications("u1", offset: 1, limit: 2)));
        // Counts follow the same filters as the lists: 4 for all of u1, 2 for its unseen messages.
        Assert.Equal(4u, await notifications.CountUserNotifications("u1"));
        Assert.Equal(2u, await notifications.CountUserNotifications("u1", true, NotificationType.Message));
    }
}
