/*
 * Contract that adds a tenant-scoped upsert returning the stored item.
 */
using System.Threading;
using System.Threading.Tasks;
using cyvitix.services.core.Documents;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

public interface IDbAdditionalOperations<T> where T : IDocument
{
    Task<T> UpsertAsync(string tenantCode, T item, CancellationToken cancellationToken = default);
}
