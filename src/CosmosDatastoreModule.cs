/*
 * Registers the Cosmos datastore as a module through the ServiceRegister module contract.
 */
using ServiceRegister;

namespace CYVITIX.Service.Datastore.Cosmosdb;

public class CosmosDatastoreModule : IModule
{
}
