// Stand-in for the back end's cyvitix.services.core package (no registry serves it): the documents
// the module stores, with the JSON names its SQL reads.
using cyvitix.documents.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace cyvitix.services.core.Documents;

public interface IReadOnlyDocument
{
}

public interface IDocument
{
    string Id { get; set; }
    DateTime CreatedDate { get; set; }
    DateTime? LastModifiedDate { get; set; }
    string? ETag { get; }
    string PartitionKey { get; }
}

/// <summary>Stored with its type's full name as Type and, unless set, as PartitionKey.</summary>
public abstract class Document : IDocument
{
    protected Document() => PartitionKey = Type;

    [JsonProperty("id")]
    public string Id { get; set; } = string.Empty;

    public string Type => GetType().FullName!;

    public DateTime CreatedDate { get; set; }

    public DateTime? LastModifiedDate { get; set; }

    [JsonProperty("_etag")]
    public string? ETag { get; set; }

    public string PartitionKey { get; set; }
}

public class Client : Document
{
    public string TenantCode { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ApplicationUrl { get; set; } = string.Empty;
}

public class User : Document
{
}

public class TenantSettings : Document
{
    public string TenantCode { get; set; } = string.Empty;
}

/// <summary>Its PartitionKey is "CR-" and the part of its id after the 38th character up to "__".</summary>
public class CallRecord : Document
{
}

/// <summary>Its PartitionKey is "NOTIFICATION_" and its UserId; Seen stays null until it is seen.</summary>
public class UserNotification : Document
{
    public string UserId { get; set; } = string.Empty;

    [JsonConverter(typeof(StringEnumConverter))]
    public NotificationType NotificationType { get; set; }

    public DateTime? Seen { get; set; }

    public bool IsDeleted { get; set; }
}
