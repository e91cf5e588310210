/*
 * Runs batches of create, replace and delete requests against a Cosmos DB container and reports
 * which items succeeded. The container is either the default one named in the database settings or
 * one chosen by tenant code. Each public method picks a container and hands off to a private
 * worker. The worker starts one request per item at once and attaches a continuation that either
 * records the result or logs the failure. It then awaits every continuation and returns the
 * succeeded items or their count. Failed items are logged and left out of the result rather than
 * thrown.
 */
using Microsoft.Azure.Cosmos;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ServiceRegister;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CYVITIX.Service.Datastore.Cosmosdb.Models;
using DatabaseProperties = CYVITIX.Service.Datastore.Cosmosdb.Models.DatabaseProperties;
using cyvitix.services.core.Documents;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services
{
    [TransientService]
    public class CosmosDbBulkOperations<T> : IDbBulkOperations<T>
        where T : IDocument
    {
        /// <summary>
        /// Maps a tenant code to its container and is filled lazily by GetContainer; null or empty
        /// codes are never stored here, and the cache lives only as long as this instance.
        /// </summary>
        private readonly Dictionary<string, Container> _tenantContainers;
        private readonly DatabaseProperties _databaseProperties;
        private readonly CosmosClient _client;
        private readonly Container _container;
        private readonly ILogger _logger;

        public CosmosDbBulkOperations(IOptionsSnapshot<DatabaseProperties> databaseProperties, IDbClient<CosmosClient> client, ILogger<CosmosDbBulkOperations<T>> logger)
        {
            // A null options value fails construction at once rather than on the first request.
            _databaseProperties = databaseProperties.Value ?? throw new ArgumentNullException(nameof(databaseProperties));
            // Asks for the bulk-enabled client, which is kept apart from the one other callers use.
            _client = client.GetClient(true);
            // The default container is resolved once, from DatabaseName and CollectionName, and
            // reused by every call that has no tenant code.
            _container = GetContainer();
            _tenantContainers = new Dictionary<string, Container>();
            _logger = logger;
        }

        public Task<IEnumerable<T>> CreateItemsAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
        {
            return CreateItemsAsync(_container, items, cancellationToken);
        }

        public Task<IEnumerable<T>> CreateItemsAsync(string tenantCode, IEnumerable<T> items, CancellationToken cancellationToken = default)
        {
            return CreateItemsAsync(GetContainer(tenantCode), items, cancellationToken);
        }

        public Task<IEnumerable<T>> UpdateItemsAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
        {
            return UpdateItemsAsync(_container, items, cancellationToken);
        }

        public Task<IEnumerable<T>> UpdateItemsAsync(string tenantCode, IEnumerable<T> items, CancellationToken cancellationToken = default)
        {
            return UpdateItemsAsync(GetContainer(tenantCode), items, cancellationToken);
        }

        public Task<int> DeleteItemsAsync(IEnumerable<T> items, CancellationToken cancellationToken = default)
        {
            return DeleteItemsAsync(_container, items, cancellationToken);
        }

        public Task<int> DeleteItemsAsync(string tenantCode, IEnumerable<T> items, CancellationToken cancellationToken = default)
        {
            return DeleteItemsAsync(GetContainer(tenantCode), items, cancellationToken);
        }

        private static PartitionKey GetPartitionKey(T item)
        {
            return new PartitionKey(item.PartitionKey);
        }

        private async Task<IEnumerable<T>> CreateItemsAsync(Container container, IEnumerable<T> items, CancellationToken cancellationToken)
        {
            // A ConcurrentBag is used because continuations may run in parallel; results come back
            // in completion order, not input order.
            var itemsCreated = new ConcurrentBag<T>();
            var tasks = new List<Task>(items.Count());

            foreach (var item in items)
            {
                // These steps change the caller's objects in place, so a generated Id, a
                // CreatedDate and a cleared LastModifiedDate stay on each item even if its create
                // fails.
                if (string.IsNullOrEmpty(item.Id))
                    item.Id = $"{Guid.NewGuid()}";
                if (item.CreatedDate == default)
                    item.CreatedDate = DateTime.UtcNow;
                item.LastModifiedDate = null;

                var partitionKey = GetPartitionKey(item);

                // Every request starts before any is awaited; with the bulk-enabled client the SDK
                // can group these concurrent point operations into batches.
                tasks.Add(container.CreateItemAsync(item, partitionKey, cancellationToken: cancellationToken).ContinueWith(task =>
                {
                    if (task.IsCompletedSuccessfully)
                    {
                        var result = task.Result;

                        // Only 201 Created counts; any other returned status is logged with its
                        // diagnostics and the item is left out.
                        if (result.StatusCode == HttpStatusCode.Created)
                            itemsCreated.Add(result.Resource);
                        else
                            LogBulkDiagnostics(result.Diagnostics, "create", item.Id);
                    }
                    else
                        LogBulkException(task.Exception, "create", item.Id);
                }, cancellationToken));
            }

            // Awaits the continuations rather than the raw requests, so every item has been
            // recorded or logged before the bag is returned.
            await Task.WhenAll(tasks).ConfigureAwait(false);

            return itemsCreated;
        }

        private async Task<IEnumerable<T>> UpdateItemsAsync(Container container, IEnumerable<T> items, CancellationToken cancellationToken)
        {
            var itemsUpdated = new ConcurrentBag<T>();

            var tasks = new List<Task>(items.Count());

            foreach (var item in items)
            {
                // With an ETag set, the replace is conditional: a document changed since it was
                // read is rejected, logged, and omitted from the result.
                var requestOptions = new ItemRequestOptions { IfMatchEtag = item.ETag };
                // Set before sending so the stored document carries the new time; it stays on the
                // caller's item even when the replace fails.
                item.LastModifiedDate = DateTime.UtcNow;

                var partitionKey = GetPartitionKey(item);

                tasks.Add(container.ReplaceItemAsync(item, item.Id, partitionKey, requestOptions, cancellationToken).ContinueWith(task =>
                {
                    if (task.IsCompletedSuccessfully)
                    {
                        var result = task.Result;
                        // A successful replace reports 200 OK, unlike create's 201.
                        if (result.StatusCode == HttpStatusCode.OK)
                            itemsUpdated.Add(result.Resource);
                        else
                            LogBulkDiagnostics(result.Diagnostics, "update", item.Id);
                    }
                    else
                        LogBulkException(task.Exception, "update", item.Id);
                }, cancellationToken));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
            return itemsUpdated;
        }

        private async Task<int> DeleteItemsAsync(Container container, IEnumerable<T> items, CancellationToken cancellationToken)
        {
            // Incremented with Interlocked because continuations may finish on different threads
            // at once.
            int itemsDeleted = 0;
            var tasks = new List<Task>(items.Count());
            foreach (var item in items)
            {
                var requestOptions = new ItemRequestOptions { IfMatchEtag = item.ETag };
                var partitionKey = GetPartitionKey(item);

                tasks.Add(container.DeleteItemAsync<T>(item.Id, partitionKey, requestOptions, cancellationToken).ContinueWith(task =>
                {
                    // Any completed delete counts: with three items where one has a stale ETag,
                    // the result is 2.
                    if (task.IsCompletedSuccessfully)
                        Interlocked.Increment(ref itemsDeleted);
                    if (task.IsCanceled || task.IsFaulted)
                        LogBulkException(task.Exception, "delete", item.Id);
                }, cancellationToken));
            }

            await Task.WhenAll(tasks).ConfigureAwait(false);
            return itemsDeleted;
        }

        private Container GetContainer(string tenantCode = null)
        {
            // A null or empty code resolves the default container directly and is not cached.
            if (string.IsNullOrEmpty(tenantCode)) return _client.GetContainer(_databaseProperties.DatabaseName, _databaseProperties.CollectionName);

            if (_tenantContainers.TryGetValue(tenantCode, out Container container)) return container;

            // For tenant code "acme" the database is "cyvitix.client.acme"; a code equal to
            // ClientContainerName is used as the database name unchanged. All tenants share the
            // configured collection name.
            var databaseName = tenantCode == IDbOperations<T>.ClientContainerName ? tenantCode : $"cyvitix.client.{tenantCode}";

            container = _client.GetContainer(databaseName, _databaseProperties.CollectionName);
            _tenantContainers[tenantCode] = container;

            return container;
        }

        private void LogBulkException(AggregateException exception, string operationName, string itemId)
        {
            // A canceled request leaves Exception null, so cancellations are logged through this
            // branch.
            if (exception == null)
                _logger.LogError($"Item {operationName} {itemId} failed with no exception");
            else
                _logger.LogError(exception.Demystify(), $"Item {operationName} {itemId} failed with exception");
        }

        private void LogBulkDiagnostics(CosmosDiagnostics diagnostics, string operationName, string itemId)
        {
            // The diagnostics text is written whole into the message, giving request detail for a
            // non-success status.
            _logger.LogError($"Item {operationName} {itemId} failed. Diagnostics: {diagnostics}");
        }
    }
}
