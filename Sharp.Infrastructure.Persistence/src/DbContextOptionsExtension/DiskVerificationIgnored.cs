/*
 * Defines a marker options extension whose presence makes PlatesContext skip its disk-space check;
 * it registers no services and validates nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Sharp.Infrastructure.Persistence.DbContextOptionsExtension
{
    public class DiskVerificationIgnored : IDbContextOptionsExtension
    {
        public string LogFragment => "";

        public DbContextOptionsExtensionInfo Info => new DiskVerificationExtensionInfo(this, LogFragment, GetServiceProviderHashCode());

        public void ApplyServices(IServiceCollection services) { }

        public long GetServiceProviderHashCode() => -1;

        public void Validate(IDbContextOptions options) { }
    }

    public static class Extensions
    {
        /// <summary>
        /// WithExtension yields new options rather than altering the builder's own, so callers must
        /// keep using the returned builder for the marker to take effect.
        /// </summary>
        public static DbContextOptionsBuilder<TContext> IgnoreDiskVerification<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder) where TContext : DbContext =>
            new DbContextOptionsBuilder<TContext>((DbContextOptions<TContext>)optionsBuilder.Options.WithExtension(new DiskVerificationIgnored()));
    }
}
