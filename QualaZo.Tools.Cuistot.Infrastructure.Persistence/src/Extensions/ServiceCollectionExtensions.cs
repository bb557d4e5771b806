/*
 * Registers the persistence layer's context provider and five repositories with dependency
 * injection, each mapped from its interface to its implementation.
 */
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Implementations;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        ///     Add Persistence layer to the services.
        /// </summary>
        public static void AddInfrastructurePersistenceLayer(this IServiceCollection services)
        {
            // Every registration is scoped: one instance of each is shared within a DI scope, and
            // the next scope gets a new one. Calling this method twice adds a second registration,
            // and single resolution then uses the last one.
            services.AddScoped<IDatabaseContextProvider, DatabaseContextProvider>();
            services.AddScoped<ICookbookRepository, CookbookRepository>();
            services.AddScoped<IPackageRepository, PackageRepository>();
            services.AddScoped<IPackageTransferRepository, PackageTransferRepository>();
            services.AddScoped<IPackageExecutionRepository, PackageExecutionRepository>();
            services.AddScoped<IVectorRepository, VectorRepository>();
        }
    }
}
