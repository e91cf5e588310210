/*
 * Options configurator that sets fixed container names and picks the database for each HTTP
 * request. It uses the shared client database by default, or a tenant-specific one when the
 * request carries an X-Tenant-Code header.
 */
using CYVITIX.Service.Datastore.Cosmosdb.Models;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;

namespace CYVITIX.Service.Datastore.Cosmosdb.Services;

public class DatabasePropertiesConfigurator : IConfigureOptions<DatabaseProperties>
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<DatabasePropertiesConfigurator> _logger;
    public DatabasePropertiesConfigurator(IHttpContextAccessor httpContextAccessor,
        ILogger<DatabasePropertiesConfigurator> logger)
    {
        _logger = logger;
        _httpContextAccessor = httpContextAccessor;
    }

    public void Configure(DatabaseProperties options)
    {
        // Defaults are written first, so requests without a tenant header and calls made outside a
        // request still get a complete set of names.
        options.CollectionName = "data";
        options.LeaseCollectionName = "lease";
        options.DatabaseName = "cyvitix.clientdbs";

        var httpContext = _httpContextAccessor.HttpContext;
        if(httpContext != null) 
        {
            var tenantCode = httpContext.Request.Headers["X-Tenant-Code"];
            if(!string.IsNullOrEmpty(tenantCode)) 
            {
                _logger.LogInformation($"Updating DatabaseName in DatabaseProperties to 'cyvitix.client.{tenantCode}'");
                // A header value of 'acme' gives the database name 'cyvitix.client.acme'.
                options.DatabaseName = $"cyvitix.client.{tenantCode}";
            }
        } 
    }
}
