/*
 * Registers the package-handling services of this layer with the dependency injection container,
 * each as transient, so every resolution of one of these interfaces builds a new instance of its
 * implementation.
 */
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Calling this twice adds duplicate registrations, and resolving a single service then
        /// returns the last one added.
        /// </summary>
        public static void AddInfrastructureGpackLayer(this IServiceCollection services)
        {
            //Internals
            services.AddTransient<IPackageService, Services.PackageService>();
            services.AddTransient<IPackageSignatureService, Services.PackageSignatureService>();
            services.AddTransient<Interfaces.IZipOperationsService, Services.ZipOperationsService>();
            services.AddTransient<Interfaces.IPackageManifestService, Services.PackageManifestService>();
            services.AddTransient<IPackageRecipeParserService, Services.PackageRecipeParserService>();
            services.AddTransient<IPackageInventoryService, Services.PackageInventoryService>();
        }
    }
}
