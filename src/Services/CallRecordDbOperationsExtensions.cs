/*
 * Extension methods that fetch one CallRecord by id, with or without a tenant code. They derive
 * the partition key from the id itself and run a single-result query filtered on id, type name and
 * partition key.
 */
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Linq;
using CYVITIX.Service.Base.Models;
using cyvitix.services.core.Documents;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

public static class CallRecordDbOperationsExtensions
{
    /// <summary>
    /// Full type name matched against the Type field in both queries, computed once.
    /// </summary>
    private static readonly string _typeName = typeof(CallRecord).FullName!;

    /// <summary>
    /// Gets CallRecord by id
    /// </summary>
    public static Task<CallRecord?> GetCallRecordAsync(this IDbOperations<CallRecord> operations,
        string id,
        CancellationToken cancellationToken = default) {
            
        // Ids shorter than 38 characters cannot yield a partition key, so the lookup returns a
        // completed null task without querying.
        if(string.IsNullOrEmpty(id) || id.Length < 38)
        {
            return Task.FromResult<CallRecord?>(null);
        }

        // Everything after the first 38 characters is split on double underscores and empty parts
        // are dropped; for any 38-character prefix followed by 'ABC__7' the parts are 'ABC' and
        // '7'.
        var id_substring = id.Substring(38).Split(new string[] { "__" }, StringSplitOptions.RemoveEmptyEntries);

        // Only the first part is used, giving 'CR-ABC' in that example; an id of exactly 38
        // characters yields no parts and a key of just 'CR-'.
        string partition_key = "CR-" + id_substring.FirstOrDefault();

        return operations.QuerySingleAsync(
            "SELECT * FROM T WHERE T.id = @id AND T.Type = @type AND T.PartitionKey = @partitionKey OFFSET 0 LIMIT 1",
            cancellationToken,
            new QueryParameter("@id", id),
            new QueryParameter("@type", _typeName),
            new QueryParameter("@partitionKey", partition_key)
        );
    }

    /// <summary>
    /// Gets CallRecord by id
    /// </summary>
    public static Task<CallRecord?> GetCallRecordAsync(this IDbOperations<CallRecord> operations, 
        string tenantCode, 
        string id, 
        CancellationToken cancellationToken = default) {
            
        if(string.IsNullOrEmpty(id) || id.Length < 38)
        {
            return Task.FromResult<CallRecord?>(null);
        }

        // Same derivation as the overload without a tenant code; only the QuerySingleAsync
        // overload it calls differs.
        var id_substring = id.Substring(38).Split(new string[] { "__" }, StringSplitOptions.RemoveEmptyEntries);

        string partition_key = "CR-" + id_substring.FirstOrDefault();

        return operations.QuerySingleAsync(
            tenantCode,
            "SELECT * FROM T WHERE T.id = @id AND T.Type = @type AND T.PartitionKey = @partitionKey OFFSET 0 LIMIT 1",
            cancellationToken,
            new QueryParameter("@id", id),
            new QueryParameter("@type", _typeName),
            new QueryParameter("@partitionKey", partition_key)
        );
    }

}
