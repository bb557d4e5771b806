/*
 * Registers the domain settings with the options system, so that Configuration is filled from the
 * CuistotCore section whenever IOptions<Configuration> is resolved.
 */
using QualaZo.Tools.Cuistot.Domain.ValueObjects;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace QualaZo.Tools.Cuistot.Domain.Extensions
{
    public static class ServiceCollectionExtensions
    {
        #region Methods

        public static void AddDomainLayer(this IServiceCollection services,
            IConfiguration configuration)
        {
            services.Configure<Configuration>(options =>
            {
                // If the section is absent, every property keeps its default value.
                configuration.GetSection("CuistotCore").Bind(options);
            });
        }
        #endregion Methods
    }
}
