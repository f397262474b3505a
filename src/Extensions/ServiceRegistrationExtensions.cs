using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Data;
using TorroZo.Services;
using System.Reflection;

namespace TorroZo.Common.AspNetCore.Extensions;

public static class ServiceRegistrationExtensions
{
    /// <summary>
    /// Registry options for flexible service and repository registration across TorroZo ecosystem
    /// </summary>
    public class TorroZoRegistrationOptions
    {
        /// <summary>
        /// Default service lifetime for registered services
        /// </summary>
        public ServiceLifetime ServiceLifetime { get; set; }

        /// <summary>
        /// Default repository lifetime for registered repositories  
        /// </summary>
        public ServiceLifetime RepositoryLifetime { get; set; }

        /// <summary>
        /// Assembly name prefixes to include in registration
        /// If empty, all assemblies will be included
        /// </summary>
        public HashSet<string> IncludeAssemblyPrefixes { get; set; } = new ();

        /// <summary>
        /// Assembly name prefixes to exclude from registration
        /// Takes precedence over includes
        /// </summary>
        public HashSet<string> ExcludeAssemblyPrefixes { get; set; } = new ();

        /// <summary>
        /// Namespace prefixes to include in registration
        /// If empty, all namespaces will be considered
        /// </summary>
        public HashSet<string> IncludeNamespacePrefixes { get; set; } = new ();

        /// <summary>
        /// Namespace prefixes to exclude from registration
        /// Takes precedence over includes
        /// </summary>
        public HashSet<string> ExcludeNamespacePrefixes { get; set; } = new ();

        /// <summary>
        /// Specific service types to exclude from registration
        /// </summary>
        public HashSet<Type> ExcludeServiceTypes { get; set; } = new ();

        /// <summary>
        /// Specific repository types to exclude from registration
        /// </summary>
        public HashSet<Type> ExcludeRepositoryTypes { get; set; } = new ();

        /// <summary>
        /// Whether to register hosted services (background services) automatically
        /// Default is true for backward compatibility
        /// </summary>
        public bool RegisterHostedServices { get; set; } = true;

        /// <summary>
        /// Custom filter function for service types
        /// </summary>
        public Func<Type, bool>? ServiceTypeFilter { get; set; }

        /// <summary>
        /// Custom filter function for repository types
        /// </summary>
        public Func<Type, bool>? RepositoryTypeFilter { get; set; }
    }

    /// <summary>
    /// Enhanced auto-registration of TorroZo services and repositories with comprehensive filtering options
    /// </summary>
    public static IServiceCollection AddTorroZo(this IServiceCollection services, 
        Action<TorroZoRegistrationOptions>? configureOptions = null)
    {
        // ServiceLifetime and RepositoryLifetime are left unset here, so both default to the
        // enum's first member, Singleton, unless the callback changes them.
        var options = new TorroZoRegistrationOptions();
        configureOptions?.Invoke(options);

        // Register services and repositories
        services
            .AddTorroZoServices(options)
            .AddTorroZoRepositories(options);

        // Register hosted services if enabled
        if (options.RegisterHostedServices)
        {
            // Runs only after services are registered, because a hosted type that is also an
            // IOEliteService is resolved from the container rather than created again.
            services.AddTorroZoHostedServices(options);
        }

        // The same options object drives all three scans, so assembly and namespace filters apply
        // equally to services, repositories and hosted workers.
        return services;
    }

    /// <summary>
    /// Register only TorroZo services with enhanced filtering
    /// </summary>
    public static IServiceCollection AddTorroZoServices(this IServiceCollection services,
        Action<TorroZoRegistrationOptions>? configureOptions = null)
    {
        var options = new TorroZoRegistrationOptions();
        configureOptions?.Invoke(options);

        // The options-object overload is private, so callers outside this class configure options
        // only through the callback.
        return services.AddTorroZoServices(options);
    }

    /// <summary>
    /// Register only TorroZo repositories with enhanced filtering
    /// </summary>
    public static IServiceCollection AddTorroZoRepositories(this IServiceCollection services,
        Action<TorroZoRegistrationOptions>? configureOptions = null)
    {
        var options = new TorroZoRegistrationOptions();
        configureOptions?.Invoke(options);

        return services.AddTorroZoRepositories(options);
    }
    
    /// <summary>
    /// Implementation of service registration with options
    /// </summary>
    private static IServiceCollection AddTorroZoServices(this IServiceCollection services, 
        TorroZoRegistrationOptions options)
    {
        // Each assembly is scanned once per discovery call, so AddTorroZo loads and reflects over
        // the directory three times when hosted services are on.
        var serviceTypes = DiscoverTypes(typeof(IOEliteService), options, isService: true);
        
        foreach (var serviceType in serviceTypes)
        {
            RegisterService(services, serviceType, options.ServiceLifetime);
        }

        return services;
    }

    /// <summary>
    /// Implementation of repository registration with options
    /// </summary>
    private static IServiceCollection AddTorroZoRepositories(this IServiceCollection services,
        TorroZoRegistrationOptions options)
    {
        // The open generic definition is passed so that any closed IOEliteDataRepository<T>
        // implementation matches.
        var repositoryTypes = DiscoverTypes(typeof(IOEliteDataRepository<>), options, isService: false);
        
        foreach (var repositoryType in repositoryTypes)
        {
            // Only the concrete type is registered, not the repository interface, so consumers
            // must ask for the class itself.
            RegisterService(services, repositoryType, options.RepositoryLifetime);
        }

        return services;
    }
    
    /// <summary>
    /// Register hosted services (background services) with options
    /// </summary>
    private static IServiceCollection AddTorroZoHostedServices(this IServiceCollection services,
        TorroZoRegistrationOptions options)
    {
        // Hosted types pass only the namespace filters, so the type exclusion sets, the custom
        // filters and the IDisableAssemblyLoad marker do not apply to them.
        var hostedServiceTypes = DiscoverBackgroundServiceTypes(options);
        
        foreach (var serviceType in hostedServiceTypes)
        {
            // Check if service also implements IOEliteService interface
            var implementsTorroZoInterface = serviceType.GetInterfaces()
                .Any(i => i == typeof(IOEliteService) || 
                         (i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IOEliteService)));
            
            // The container's instance is shared only when the type is registered as a singleton; one
            // that a filter dropped, or that is scoped or transient, is created like any other worker.
            if (implementsTorroZoInterface &&
                services.Any(d => d.ServiceType == serviceType && d.Lifetime == ServiceLifetime.Singleton))
            {
                // Create a factory for this specific service type
                services.AddSingleton<IHostedService>(provider =>
                    (IHostedService)provider.GetRequiredService(serviceType));
            }
            else
            {
                // Create new instance if not registered as service
                services.AddSingleton<IHostedService>(provider =>
                    (IHostedService)ActivatorUtilities.CreateInstance(provider, serviceType));
            }
        }
        
        return services;
    }

    /// <summary>
    /// Enhanced type discovery with comprehensive filtering options
    /// </summary>
    private static IEnumerable<Type> DiscoverTypes(Type interfaceType, 
        TorroZoRegistrationOptions options, 
        bool isService)
    {
        // Matching types are found lazily, so a filter callback runs while the caller enumerates
        // and not when this method returns.
        var assemblies = GetFilteredAssemblies(options);
        
        return assemblies
            .SelectMany(a => 
            {
                try
                {
                    // A type that fails to load aborts GetTypes for the whole assembly; the catch
                    // keeps the types that did load.
                    return a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // Handle types that fail to load during reflection
                    return e.Types.Where(t => t != null)!;
                }
            })
            .Where(t => t != null && ShouldIncludeType(t, interfaceType, options, isService));
    }
    
    /// <summary>
    /// Discovers background service types (IHostedService)
    /// </summary>
    private static IEnumerable<Type> DiscoverBackgroundServiceTypes(TorroZoRegistrationOptions options)
    {
        var assemblies = GetFilteredAssemblies(options);
        var backgroundServiceType = typeof(BackgroundService);
        
        return assemblies
            .SelectMany(a => 
            {
                try
                {
                    return a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // Handle types that fail to load during reflection
                    return e.Types.Where(t => t != null)!;
                }
            })
            .Where(t => t != null && 
                       t.IsClass && 
                       !t.IsAbstract && 
                       backgroundServiceType.IsAssignableFrom(t) &&
                       ShouldIncludeTypeByFilters(t, options));
    }
    
    /// <summary>
    /// Gets assemblies filtered by options including dynamic loading and filtering
    /// </summary>
    private static IEnumerable<Assembly> GetFilteredAssemblies(TorroZoRegistrationOptions options)
    {
        // Get currently loaded assemblies
        var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && a.GetName().Name != null);
        
        // Ensure all DLL files in current directory are loaded
        var currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        // Every top-level dll in the base directory is loaded into the process, even one the
        // include filters later reject.
        var dllFiles = Directory.GetFiles(currentDirectory, "*.dll", SearchOption.TopDirectoryOnly);
        
        var allAssemblies = loadedAssemblies.ToList();
        
        foreach (var dllFile in dllFiles)
        {
            try
            {
                // Reading the name first lets already loaded assemblies be skipped without loading
                // the file a second time.
                var assemblyName = AssemblyName.GetAssemblyName(dllFile);
                
                // Check if assembly is already loaded
                if (!allAssemblies.Any(a => a.FullName == assemblyName.FullName))
                {
                    // A file that is not a managed assembly throws here or above; it is logged and
                    // skipped so one bad dll does not stop the scan.
                    var assembly = Assembly.LoadFrom(dllFile);
                    allAssemblies.Add(assembly);
                }
            }
            catch (Exception ex)
            {
                // Log failed assembly loads but continue processing
                Console.WriteLine($"Failed to load assembly from {dllFile}: {ex.Message}");
            }
        }
        
        // Apply filtering
        return allAssemblies.Where(a =>
        {
            // A nameless assembly becomes "", which matches no non-empty prefix, so it survives
            // only when the include set is empty.
            var assemblyName = a.GetName().Name ?? "";
            
            // Check exclusions first
            if (options.ExcludeAssemblyPrefixes.Any(prefix => 
                assemblyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                return false;
            
            // Check inclusions
            if (options.IncludeAssemblyPrefixes.Any() &&
                !options.IncludeAssemblyPrefixes.Any(prefix => 
                    assemblyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                return false;
            
            // An exclusion wins over an inclusion. For example, include "TorroZo.Services" with
            // exclude "TorroZo.Services.Legacy" drops TorroZo.Services.Legacy.Core. Matching
            // ignores case.
            return true;
        });
    }
    
    /// <summary>
    /// Enhanced type inclusion logic with comprehensive filtering
    /// </summary>
    private static bool ShouldIncludeType(Type? type, Type interfaceType, TorroZoRegistrationOptions options, bool isService)
    {
        // Interfaces, abstract classes and structs are rejected because only concrete classes can
        // be activated by type.
        if (type == null || !type.IsClass || type.IsAbstract)
            return false;
        
        // Check if type implements the required interface
        bool implementsInterface;
        
        // A generic definition never equals a closed interface, so it is compared by its
        // GetGenericTypeDefinition().
        if (interfaceType.IsGenericTypeDefinition)
        {
            implementsInterface = type.GetInterfaces()
                .Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == interfaceType);
        }
        else
        {
            // Only interfaces are matched, so a class that merely derives from a base type is not
            // found.
            implementsInterface = type.GetInterfaces().Any(i => i == interfaceType);
        }
        
        if (!implementsInterface)
            return false;
        
        // Check for load prevention marker
        if (type.GetInterfaces().Contains(typeof(IDisableAssemblyLoad)))
            return false;
        
        // Apply comprehensive filtering
        if (!ShouldIncludeTypeByFilters(type, options))
            return false;
        
        // Service or repository specific exclusions
        if (isService)
        {
            // Exclusion sets match exact types only; a subclass of an excluded type is still
            // registered.
            if (options.ExcludeServiceTypes.Contains(type))
                return false;
            
            // The custom filter runs last, after every built-in check has passed.
            if (options.ServiceTypeFilter != null && !options.ServiceTypeFilter(type))
                return false;
        }
        else
        {
            if (options.ExcludeRepositoryTypes.Contains(type))
                return false;
                
            if (options.RepositoryTypeFilter != null && !options.RepositoryTypeFilter(type))
                return false;
        }
        
        return true;
    }
    
    /// <summary>
    /// Filter logic based on namespace patterns
    /// </summary>
    private static bool ShouldIncludeTypeByFilters(Type type, TorroZoRegistrationOptions options)
    {
        // A type in the global namespace becomes "" and, like a nameless assembly, passes only
        // when there are no namespace inclusions.
        var typeNamespace = type.Namespace ?? "";
        
        // Check namespace exclusions
        if (options.ExcludeNamespacePrefixes.Any(prefix => 
            typeNamespace.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            return false;
        
        // Check namespace inclusions
        if (options.IncludeNamespacePrefixes.Any() &&
            !options.IncludeNamespacePrefixes.Any(prefix => 
                typeNamespace.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            return false;
        
        return true;
    }

    /// <summary>
    /// Register a service with specified lifetime
    /// </summary>
    private static void RegisterService(IServiceCollection services, Type serviceType, ServiceLifetime lifetime)
    {
        // Add* does not check for duplicates, so calling the registration twice registers each
        // type twice.
        switch (lifetime)
        {
            case ServiceLifetime.Singleton:
                services.AddSingleton(serviceType);
                break;
            case ServiceLifetime.Scoped:
                services.AddScoped(serviceType);
                break;
            case ServiceLifetime.Transient:
                services.AddTransient(serviceType);
                break;
            default:
                // Covers values cast from integers outside the defined lifetimes.
                throw new ArgumentOutOfRangeException(nameof(lifetime), lifetime, "Invalid service lifetime");
        }
    }
}
