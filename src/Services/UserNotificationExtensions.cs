/*
 * Reads a user's notifications from the partition 'NOTIFICATION_' plus the user id: one
 * notification by its id, a page sorted newest first, or a count. Each query skips rows with
 * IsDeleted set and matches type name, partition key and user id. The list and count methods
 * append the same optional filters for notification type and unseen items through identical
 * builder steps, so a change to one filter belongs in both.
 */
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System;
using CYVITIX.Service.Base.Models;
using cyvitix.services.core.Documents;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

public static class UserNotificationExtensions
{
    private static readonly string _typeName = typeof(UserNotification).FullName!;

    /// <summary>
    /// Gets user notification from notification id
    /// </summary>
    public static Task<UserNotification?> GetUserNotification(this IDbOperations<UserNotification> operations, 
        string userId, 
        string notificationId, 
        CancellationToken cancellationToken = default)
    {
        // A missing user id or notification id returns a completed null task without querying.
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(notificationId))
        {
            return Task.FromResult<UserNotification?>(null);
        }

        // User id 'u1' gives the partition key 'NOTIFICATION_u1'.
        string partition_key = "NOTIFICATION_" + userId;

        return operations.QuerySingleAsync(
            "SELECT * FROM c WHERE NOT c.IsDeleted AND c.Type = @type AND c.PartitionKey = @partitionKey AND c.UserId = @userId AND c.id = @notificationId OFFSET 0 LIMIT 1",
            cancellationToken,
            new QueryParameter("@type", _typeName),
            new QueryParameter("@partitionKey", partition_key),
            new QueryParameter("@userId", userId),
            new QueryParameter("@notificationId", notificationId)
        );
    }

    /// <summary>
    /// Gets user notifications
    /// </summary>
    public static Task<UserNotification[]> GetUserNotifications(
        this IDbOperations<UserNotification> operations, 
        string userId, 
        bool onlyNew = false, 
        cyvitix.documents.Enums.NotificationType? notificationType = null, 
        uint offset = 0, 
        uint limit = 100, 
        CancellationToken cancellationToken = default)
    {
        // Without a user id the result is an empty array, not null.
        if (string.IsNullOrEmpty(userId))
        {
            return Task.FromResult(Array.Empty<UserNotification>());
        }

        string partition_key = "NOTIFICATION_" + userId;

        StringBuilder query = new StringBuilder();
        query.Append("SELECT * FROM c WHERE NOT c.IsDeleted AND c.Type = @type AND c.PartitionKey = @partitionKey AND c.UserId = @userId ");

        string notificationTypeName = string.Empty;
        // The filter clause is added only when a type is given, and the enum member's name, not
        // its number, is compared against NotificationType.
        if (notificationType != null)
        {
            query.Append("AND c.NotificationType = @notificationType ");
            notificationTypeName = Enum.GetName(notificationType.Value)!;
        }
        if (onlyNew)
        {
            // Keeps only notifications whose Seen field equals null.
            query.Append("AND c.Seen = null ");
        }
        // Must be appended last; with onlyNew true and no type, the query ends '... c.UserId =
        // @userId AND c.Seen = null ORDER BY c.CreatedDate DESC OFFSET @offset LIMIT @limit'.
        query.Append("ORDER BY c.CreatedDate DESC OFFSET @offset LIMIT @limit");

        string queryString = query.ToString();

        // @notificationType is always supplied, as an empty string when no type is given, even
        // when the query text does not reference it.
        return operations.QueryAsync(
            queryString,
            cancellationToken,
            new QueryParameter("@type", _typeName),
            new QueryParameter("@partitionKey", partition_key),
            new QueryParameter("@userId", userId),
            new QueryParameter("@notificationType", notificationTypeName),
            new QueryParameter("@offset", offset),
            new QueryParameter("@limit", limit)
        );
    }

    /// <summary>
    /// Counts with the same filters as GetUserNotifications but with no ordering or paging; an
    /// empty user id returns 0.
    /// </summary>
    public static Task<uint> CountUserNotifications(this IDbOperations<UserNotification> operations, 
        string userId, 
        bool onlyNew = false, 
        cyvitix.documents.Enums.NotificationType? notificationType = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(userId))
        {
            return Task.FromResult(0u);
        }

        string partition_key = "NOTIFICATION_" + userId;

        StringBuilder query = new StringBuilder();
        // SELECT VALUE makes the query return a bare number for CountAsync.
        query.Append("SELECT VALUE(COUNT(c)) FROM c WHERE NOT c.IsDeleted AND c.Type = @type AND c.PartitionKey = @partitionKey AND c.UserId = @userId ");

        string notificationTypeName = string.Empty;
        if (notificationType != null)
        {
            query.Append("AND c.NotificationType = @notificationType ");
            notificationTypeName = Enum.GetName(notificationType.Value)!;
        }
        if (onlyNew)
        {
            query.Append("AND c.Seen = null ");
        }

        string queryString = query.ToString();

        return operations.CountAsync(
            queryString,
            cancellationToken,
            new QueryParameter("@type", _typeName),
            new QueryParameter("@partitionKey", partition_key),
            new QueryParameter("@userId", userId),
            new QueryParameter("@notificationType", notificationTypeName)
        );
    }
    
}
