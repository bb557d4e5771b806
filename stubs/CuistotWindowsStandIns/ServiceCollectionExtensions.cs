// Puts the stand-ins of this folder in place of the Windows pieces they stand in for.
using Microsoft.Extensions.DependencyInjection;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Interfaces;

namespace Cuistot.WindowsStandIns
{
    public static class ServiceCollectionExtensions
    {
        public static void AddWindowsStandIns(this IServiceCollection services)
        {
            services.AddTransient<IRegistryHiveFactory, FileRegistryHiveFactory>();
        }
    }
}
