using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Services;
using Microsoft.Extensions.DependencyInjection;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static void AddInfrastructureWindowsLayer(this IServiceCollection services)
        {
            services.AddTransient<IRegistryHiveFactory, RegistryHiveFactory>();
            services.AddTransient<IProcessService, ProcessService>();
        }
    }
}
