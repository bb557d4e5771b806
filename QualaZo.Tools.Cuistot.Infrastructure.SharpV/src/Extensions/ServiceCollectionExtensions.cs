/*
 * Registers the HAL client factory as transient, so each resolution gets its own HalClientFactory,
 * which builds a fresh HalClient on every Create call.
 */
using Microsoft.Extensions.DependencyInjection;
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Models;
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static void AddInfrastructureSharpVLayer(this IServiceCollection services)
        {
            // Hardware - HAL
            services.AddTransient<IHalClientFactory, HalClientFactory>();
        }
    }
}
