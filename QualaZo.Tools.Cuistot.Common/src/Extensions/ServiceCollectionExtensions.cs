/*
 * Adds an AddCommonLayer extension to IServiceCollection; its body is empty, so calling it leaves
 * the service collection unchanged.
 */
namespace QualaZo.Tools.Cuistot.Common.Extensions
{
    using System.Net.Http;
    using Enumerations;
    using Exceptions;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.DependencyInjection.Extensions;

    public static class ServiceCollectionExtensions
    {
        public static void AddCommonLayer(this IServiceCollection services)
        {
        }
    }
}
