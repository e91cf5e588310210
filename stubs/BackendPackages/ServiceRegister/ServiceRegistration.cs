// Stand-in for the back end's ServiceRegister package (no registry serves it): a module marker, the
// lifetime attributes, and the registration that finds a module assembly's attributed classes.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ServiceRegister;

/// <summary>Marks the class that names a module's assembly.</summary>
public interface IModule
{
}

/// <summary>
/// A class to register for each interface it implements. With overrideExisting false, a service that
/// is already registered keeps its registration.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public abstract class ServiceAttribute(ServiceLifetime lifetime, bool overrideExisting) : Attribute
{
    public ServiceLifetime Lifetime { get; } = lifetime;
    public bool OverrideExisting { get; } = overrideExisting;
}

public sealed class SingletonServiceAttribute(bool overrideExisting = true) : ServiceAttribute(ServiceLifetime.Singleton, overrideExisting);

public sealed class TransientServiceAttribute(bool overrideExisting = true) : ServiceAttribute(ServiceLifetime.Transient, overrideExisting);

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers every [SingletonService] and [TransientService] class of TModule's assembly for each
    /// interface it implements but IDisposable; a generic class for its open generic interfaces.
    /// </summary>
    public static IServiceCollection AddModule<TModule>(this IServiceCollection services) where TModule : IModule
    {
        foreach (var type in typeof(TModule).Assembly.GetTypes())
        {
            var attribute = type.GetCustomAttribute<ServiceAttribute>();
            if (attribute == null || type.IsAbstract)
                continue;

            foreach (var serviceType in type.GetInterfaces().Where(i => i != typeof(IDisposable)))
            {
                if (type.IsGenericTypeDefinition != serviceType.ContainsGenericParameters)
                    continue;

                var descriptor = new ServiceDescriptor(
                    type.IsGenericTypeDefinition ? serviceType.GetGenericTypeDefinition() : serviceType, type, attribute.Lifetime);
                if (attribute.OverrideExisting)
                    services.Add(descriptor);
                else
                    services.TryAdd(descriptor);
            }
        }

        return services;
    }
}
