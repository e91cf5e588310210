using Example;
using CYVITIX.Service.Base.Services.Cache;
using Microsoft.Extensions.DependencyInjection;

namespace Tests;

/// <summary>The host as the example composes it, on a new in-memory account for each test.</summary>
public abstract class HostTests : IDisposable
{
    protected const string TenantCode = ExampleHost.TenantCode;

    private readonly List<IServiceScope> _requests = new();

    protected readonly ServiceProvider Services = ExampleHost.BuildServices(ExampleHost.CreateAccount());

    protected IDocumentCache Cache => Services.GetRequiredService<IDocumentCache>();

    /// <summary>Resolves T in a new request's scope, with the X-Tenant-Code header when tenantCode is given.</summary>
    protected T Resolve<T>(string? tenantCode = null) where T : notnull
    {
        var request = ExampleHost.BeginRequest(Services, tenantCode);
        _requests.Add(request);
        return request.ServiceProvider.GetRequiredService<T>();
    }

    public void Dispose()
    {
        _requests.ForEach(request => request.Dispose());
        Services.Dispose();
    }
}
