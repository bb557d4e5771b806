using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static void AddInfrastructureWindowsLayer(this IServiceCollection services)
        {
            // TryAdd: a host off Windows registers the stand-in registry first.
            services.TryAddTransient<IRegistryHiveFactory, RegistryHiveFactory>();
            services.AddTransient<IProcessService, ProcessService>();
        }
    }
}
