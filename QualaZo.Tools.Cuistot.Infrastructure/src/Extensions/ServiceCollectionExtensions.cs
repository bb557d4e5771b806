/*
 * Registers the infrastructure layer's id and date-time providers and its package download and
 * upload services with the dependency injection container.
 */
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Common.BasicProviders;
using QualaZo.Tools.Cuistot.Infrastructure.Implementations;
using QualaZo.Tools.Cuistot.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace QualaZo.Tools.Cuistot.Infrastructure.Extensions
{
	public static class ServiceCollectionExtensions
	{
		public static void AddInfrastructureLayer(this IServiceCollection services)
		{
			// Every registration here is transient, so each resolution yields a new instance and
			// nothing is shared between consumers.
			services.AddTransient<IUniqueIdProvider, UniqueIdProvider>();
			services.AddTransient<IDateTimeProvider, DateTimeProvider>();

			services.AddTransient<IPackageDownloadService, PackageDownloadService>();
			services.AddTransient<IPackageUploadService, PackageUploadService>();
		}
	}
}
