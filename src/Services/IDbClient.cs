using cyvitix.services.core.Documents;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

/// <summary>
/// T is the client type itself. Unlike the other interfaces here, it has no IDocument constraint.
/// </summary>
public interface IDbClient<T>
{
    /// <summary>
    /// Gets the T type client.
    /// </summary>
    /// <remarks>
    /// The client instance may be different for different T types.
    /// </remarks>
    /// <returns>The corresponding client for the T.</returns>
    T GetClient(bool enableBulkOperation = false);
}
