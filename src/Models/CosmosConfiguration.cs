/*
 * Settings holder for a Cosmos DB connection; the endpoint and key start empty, the throughput
 * level at zero and both flags false.
 */
namespace CYVITIX.Service.Datastore.Cosmosdb.Models;

public class CosmosConfiguration
{
    public string Endpoint { get; set; } = string.Empty;
    public string AuthKey { get; set; } = string.Empty;
    public uint RUThroughputLevel { get; set; }

    public bool DisableRUPerMinuteUsage { get; set; }
    public bool EnableRUPerMinuteThroughput { get; set; }
}
