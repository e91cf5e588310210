using System;
using CYVITIX.Service.Datastore.Cosmosdb.Services;
using System.Linq;
using CYVITIX.Service.Datastore.Cosmosdb.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using CYVITIX.Service.Base.Services.Cache;

namespace CYVITIX.Service.Datastore.Cosmosdb.Extensions
{
    /// <summary>
    /// This class adds DB operations and related configuration to the service collection
    /// </summary>
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Adds DatabasePropertiesConfigurator to modify the database to use based on request header
        /// </summary>
        public static IServiceCollection AddDatabasePropertiesConfigurator(this IServiceCollection services)
        {
            // Registered as a singleton. It reads the current request whenever options are built,
            // so the database chosen depends on which request triggers the build.
            services.AddSingleton<IConfigureOptions<DatabaseProperties>, DatabasePropertiesConfigurator>();
            return services;
        }

        public static IServiceCollection AddCachedDbOperations(this IServiceCollection services) {
            // AddDocumentCache must run first. This check only sees descriptors that are already
            // in the collection.
            if(!services.Any(x => x.ServiceType == typeof(IDocumentCache)))
            {
                throw new Exception("Please call AddDocumentCache before calling AddCachedDbOperations");
            }

            // The open generic registration gives a new CachedDbOperations<T> for each T on every
            // resolve.
            return services.AddTransient(typeof(ICachedDbOperations<>), typeof(CachedDbOperations<>));
        }
    }
}
