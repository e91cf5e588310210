/*
 * Contract for batch create, update and delete of documents, each offered with one overload that
 * takes a tenant code and one that does not.
 */
using cyvitix.services.core.Documents;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

public interface IDbBulkOperations<T> where T : IDocument
{
    Task<IEnumerable<T>> CreateItemsAsync(IEnumerable<T> items, CancellationToken cancellationToken = default);
    Task<IEnumerable<T>> CreateItemsAsync(string tenantCode, IEnumerable<T> items, CancellationToken cancellationToken = default);

    Task<IEnumerable<T>> UpdateItemsAsync(IEnumerable<T> items, CancellationToken cancellationToken = default);
    Task<IEnumerable<T>> UpdateItemsAsync(string tenantCode, IEnumerable<T> items, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes return an int, while creates and updates return the resulting items.
    /// </summary>
    Task<int> DeleteItemsAsync(IEnumerable<T> items, CancellationToken cancellationToken = default);
    Task<int> DeleteItemsAsync(string tenantCode, IEnumerable<T> items, CancellationToken cancellationToken = default);
}
