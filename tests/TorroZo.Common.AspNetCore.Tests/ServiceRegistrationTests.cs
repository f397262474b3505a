/*
 * Tests that AddTorroZo and the narrower AddTorroZoServices and AddTorroZoRepositories scan for
 * marked types and register them with the configured lifetimes. The tests also check that
 * exclusions are honoured and that background workers become hosted services. The fixture classes
 * at the end sit in two namespaces, so one namespace can be cut by prefix while its parent stays
 * in. EliteWorker is both a service and a BackgroundService, and it is used to check that such a
 * type is listed as a hosted service exactly once.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.AspNetCore.Extensions;
using TorroZo.Common.AspNetCore.Tests.Registration;
using TorroZo.Common.AspNetCore.Tests.Registration.Excluded;
using TorroZo.Data;
using TorroZo.Services;
using static TorroZo.Common.AspNetCore.Examples.GenericModelTransformationExample;

namespace TorroZo.Common.AspNetCore.Tests
{
    public class ServiceRegistrationTests
    {
        /// <summary>
        /// Reads the lifetime of the first descriptor registered for T, or null when T was never
        /// registered, so one helper asserts both lifetime and absence.
        /// </summary>
        private static ServiceLifetime? LifetimeOf<T>(IServiceCollection services) =>
            services.FirstOrDefault(d => d.ServiceType == typeof(T))?.Lifetime;

        [Fact]
        public void AddTorroZoRegistersServicesRepositoriesAndWorkers()
        {
            var services = new ServiceCollection();
            services.AddTorroZo(options =>
            {
                // Services and repositories get different lifetimes here, so the asserts can tell
                // which option applied to which type.
                options.ServiceLifetime = ServiceLifetime.Scoped;
                options.RepositoryLifetime = ServiceLifetime.Transient;
            });

            Assert.Equal(ServiceLifetime.Scoped, LifetimeOf<SampleService>(services));
            Assert.Equal(ServiceLifetime.Transient, LifetimeOf<SampleRepository>(services));
            // DisabledService carries IDisableAssemblyLoad, and the test expects that marker to
            // keep it out of the collection.
            Assert.Null(LifetimeOf<DisabledService>(services));

            // A scoped worker that is also a service is not resolved from the root provider.
            using var provider = services.BuildServiceProvider(validateScopes: true);
            var hosted = provider.GetServices<IHostedService>().ToList();
            // Assert.Single on each worker shows that EliteWorker, although also matched as a
            // service, is not added twice as a hosted service.
            Assert.Single(hosted.OfType<SampleWorker>());
            Assert.Single(hosted.OfType<EliteWorker>());
        }

        [Fact]
        public void HostedServiceSharesOnlyASingletonRegistration()
        {
            var services = new ServiceCollection();
            // With default options, the test expects the instance resolved as EliteWorker to be
            // the very one the host receives.
            services.AddTorroZo();
            using var provider = services.BuildServiceProvider();
            // A worker that is also a singleton service is the container's own instance.
            Assert.Same(provider.GetRequiredService<EliteWorker>(),
                provider.GetServices<IHostedService>().OfType<EliteWorker>().Single());

            var excluded = new ServiceCollection();
            // Even with EliteWorker removed from service registration, it is still expected once
            // as a hosted service because it is a BackgroundService.
            excluded.AddTorroZo(options => options.ExcludeServiceTypes.Add(typeof(EliteWorker)));
            using var excludedProvider = excluded.BuildServiceProvider();
            Assert.Single(excludedProvider.GetServices<IHostedService>().OfType<EliteWorker>());
        }

        [Fact]
        public void NamespaceAndCustomFiltersCutTypes()
        {
            var services = new ServiceCollection();
            // The prefix is the full Excluded namespace, so the shorter parent namespace of
            // SampleService does not start with it and SampleService stays registered.
            services.AddTorroZoServices(options =>
                options.ExcludeNamespacePrefixes.Add(typeof(ExcludedService).Namespace!));
            // The filter returns false only for ExcludedRepository, which drops that one type and
            // keeps all others.
            services.AddTorroZoRepositories(options =>
                options.RepositoryTypeFilter = type => type != typeof(ExcludedRepository));

            Assert.NotNull(LifetimeOf<SampleService>(services));
            Assert.Null(LifetimeOf<ExcludedService>(services));
            Assert.NotNull(LifetimeOf<SampleRepository>(services));
            Assert.Null(LifetimeOf<ExcludedRepository>(services));
            // Only AddTorroZo is expected to add hosted services; these two narrower methods add
            // none.
            Assert.DoesNotContain(services, d => d.ServiceType == typeof(IHostedService));
        }
    }
}

namespace TorroZo.Common.AspNetCore.Tests.Registration
{
    public class SampleService : IOEliteService { }

    public class DisabledService : IOEliteService, IDisableAssemblyLoad { }

    public class SampleRepository : IOEliteDataRepository<Product> { }

    /// <summary>
    /// SampleWorker implements no service marker, so it can only appear as a hosted service.
    /// </summary>
    public class SampleWorker : BackgroundService
    {
        protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
    }

    /// <summary>
    /// Implementing both BackgroundService and IOEliteService makes this worker the case for
    /// deduplication and shared instances.
    /// </summary>
    public class EliteWorker : BackgroundService, IOEliteService
    {
        protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
    }
}

namespace TorroZo.Common.AspNetCore.Tests.Registration.Excluded
{
    public class ExcludedService : IOEliteService { }

    public class ExcludedRepository : IOEliteDataRepository<Product> { }
}
