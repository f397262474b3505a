using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.AspNetCore.Extensions;
using TorroZo.Data;
using TorroZo.Services;

namespace TorroZo.Common.AspNetCore.Examples;

/// <summary>
/// Examples demonstrating various TorroZo service registration patterns across ecosystem
/// Shows how to use the enhanced AddTorroZo() extension method
/// </summary>
public static class ServiceRegistrationExamples
{
    /// <summary>
    /// Basic usage - register all TorroZo services and repositories with default settings
    /// </summary>
    public static void BasicUsage(IServiceCollection services)
    {
        services.AddTorroZo();
    }

    /// <summary>
    /// Kortex Server configuration - focused on production services
    /// </summary>
    public static void KortexServerConfiguration(IServiceCollection services)
    {
        services.AddTorroZo(options =>
        {
            // Singleton repositories must not depend on scoped services, or the container's scope
            // validation rejects them.
            options.ServiceLifetime = ServiceLifetime.Singleton; // Kortex prefers singletons for performance
            options.RepositoryLifetime = ServiceLifetime.Singleton;

            // Focus on Kortex services specifically
            options.IncludeAssemblyPrefixes.Add("TorroZo.Services.Kortex");
            // An assembly must match one of the assembly prefixes and then one of the namespace
            // prefixes to contribute any type.
            options.IncludeAssemblyPrefixes.Add("TorroZo.Data.Kortex");
            
            // Or focus on specific namespaces
            options.IncludeNamespacePrefixes.Add("TorroZo.Services.Kortex");
            // Namespace inclusions also cut hosted services in other namespaces, even with
            // RegisterHostedServices on.
            options.IncludeNamespacePrefixes.Add("TorroZo.Data.Kortex");
            
            // Kortex servers typically need hosted services
            options.RegisterHostedServices = true;
        });
    }

    /// <summary>
    /// Tesseract Server configuration
    /// </summary>
    public static void TesseractServerConfiguration(IServiceCollection services)
    {
        services.AddTorroZo(options =>
        {
            options.ServiceLifetime = ServiceLifetime.Scoped;
            options.RepositoryLifetime = ServiceLifetime.Scoped;

            // Focus on Platform and Storage services for Tesseract
            options.IncludeAssemblyPrefixes.Add("TorroZo.Services.Platform");
            // StartsWith matching means "TorroZo.Data.Platform" also admits assemblies such as
            // TorroZo.Data.PlatformX.
            options.IncludeAssemblyPrefixes.Add("TorroZo.Data.Platform");
            options.IncludeAssemblyPrefixes.Add("TorroZo.Services.Storage");
            
            options.IncludeNamespacePrefixes.Add("TorroZo.Services.Platform");
            options.IncludeNamespacePrefixes.Add("TorroZo.Data.Platform");
            // The storage data assemblies are not included, so no repositories come from them.
            options.IncludeNamespacePrefixes.Add("TorroZo.Services.Storage");
        });
    }

    /// <summary>
    /// Nexus Server configuration - general purpose with exclusions
    /// </summary>
    public static void NexusServerConfiguration(IServiceCollection services)
    {
        services.AddTorroZo(options =>
        {
            // Without this setting the lifetime would be Singleton, because the options class sets
            // no default.
            options.ServiceLifetime = ServiceLifetime.Scoped; // Default fallback
            options.RepositoryLifetime = ServiceLifetime.Scoped;

            // Include TorroZo service and data assemblies
            options.IncludeAssemblyPrefixes.Add("TorroZo.Services");
            // Both includes are broad prefixes, so the exclusions below take effect only because
            // exclusions are checked first.
            options.IncludeAssemblyPrefixes.Add("TorroZo.Data");
            
            // Exclude specific assemblies that might cause issues
            options.ExcludeAssemblyPrefixes.Add("TorroZo.Services.Legacy");
            // Only assembly names are excluded; matching namespaces in other assemblies are still
            // scanned.
            options.ExcludeAssemblyPrefixes.Add("TorroZo.Data.Tests");
            
            // Exclude specific namespaces from other ecosystems
            options.ExcludeNamespacePrefixes.Add("TorroZo.Services.Kortex");
        });
    }

    /// <summary>
    /// Collection & Merger service configuration - data handling focused
    /// </summary>
    public static void CollectionMergerConfiguration(IServiceCollection services)
    {
        services.AddTorroZo(options =>
        {
            options.ServiceLifetime = ServiceLifetime.Singleton; // Collections benefit from singleton performance
            options.RepositoryLifetime = ServiceLifetime.Singleton;

            // Focus on data and migration services
            options.IncludeAssemblyPrefixes.Add("TorroZo.Data");
            options.IncludeAssemblyPrefixes.Add("TorroZo.Services.Migration");
            // Hosted services are off, so BackgroundService types in these assemblies are not
            // started.
            options.IncludeAssemblyPrefixes.Add("TorroZo.Migration");
            
            // Don't register hosted services - pure data registration
            options.RegisterHostedServices = false;
            
            // Exclude web/API services
            options.ExcludeNamespacePrefixes.Add("TorroZo.Services.Web");
            // These exclusions also apply to repositories, since namespace filtering is shared by
            // both scans.
            options.ExcludeNamespacePrefixes.Add("TorroZo.Services.Api");
        });
    }

    /// <summary>
    /// Advanced filtering example with custom type filters
    /// </summary>
    public static void AdvancedFilteringExample(IServiceCollection services)
    {
        services.AddTorroZo(options =>
        {
            options.ServiceLifetime = ServiceLifetime.Scoped;
            // Singleton repositories with scoped services can fail scope validation if a
            // repository depends on a service.
            options.RepositoryLifetime = ServiceLifetime.Singleton;

            // Exclude specific problematic services by type
            options.ExcludeServiceTypes.Add(typeof(SomeProblematicService));
            // These nested types implement neither interface, so excluding them changes no result.
            options.ExcludeRepositoryTypes.Add(typeof(SomeProblematicRepository));

            // Custom service filtering - only services with certain naming patterns
            options.ServiceTypeFilter = type => 
                type.Name.EndsWith("Service") && 
                !type.Name.StartsWith("Legacy") &&
                type.GetConstructors().Any(c => c.GetParameters().Length > 0); // Has dependency injection

            // Custom repository filtering - only specific data types
            options.RepositoryTypeFilter = type =>
                type.Name.Contains("Product") ||
                type.Name.Contains("Order") ||
                type.Name.Contains("Customer");
        });
    }

    /// <summary>
    /// Gradual migration approach - register services only
    /// </summary>
    public static void IncrementalMigrationExample(IServiceCollection services)
    {
        // Phase 1: Register services only
        services.AddTorroZoServices(options =>
        {
            // The options callback runs against a fresh options object, so lifetimes set here are
            // local to this call.
            options.ServiceLifetime = ServiceLifetime.Singleton;
            // This flag has no effect here, because AddTorroZoServices never registers hosted
            // services.
            options.RegisterHostedServices = false; // Skip hosted services for now
        });
    }

    // Example problematic classes (would be excluded in real usage)
    private class SomeProblematicService
    {
    }
    
    /// <summary>
    /// These nested types are private and used only as typeof arguments.
    /// </summary>
    private class SomeProblematicRepository
    {
    }
}
