/*
 * Database and container names, left empty until DatabasePropertiesConfigurator sets them for each
 * request.
 */
namespace CYVITIX.Service.Datastore.Cosmosdb.Models;

public class DatabaseProperties
{
    public string DatabaseName { get; set; } = string.Empty;
    public string CollectionName { get; set; } = string.Empty;
    public string LeaseCollectionName { get; set; } = string.Empty;
}
