/*
 * Defines an options extension that carries a caller-supplied ReturnBool callback, which
 * PlatesContext copies out in its constructor and invokes during its disk-space check. Like the
 * ignore marker, it adds no services, and its extension info is built with a fixed hash of -1.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Sharp.Infrastructure.Persistence.DbContextOptionsExtension
{
    public delegate bool ReturnBool();

    public class DiskVerificationReplacement : IDbContextOptionsExtension
    {
        /// <summary>
        /// Returning true makes the check throw, and a null callback is treated as if no
        /// replacement were configured.
        /// </summary>
        public ReturnBool DiskVerification;

        public string LogFragment => "";

        public DiskVerificationReplacement(ReturnBool diskVerification)
        {
            DiskVerification = diskVerification;
        }

        public DbContextOptionsExtensionInfo Info => new DiskVerificationExtensionInfo(this, LogFragment, GetServiceProviderHashCode());

        public void ApplyServices(IServiceCollection services) { }

        public long GetServiceProviderHashCode() => -1;

        public void Validate(IDbContextOptions options) { }
    }

    public static class UseDiskVerificationReplacementExtension
    {
        public static DbContextOptionsBuilder<TContext> UseDiskVerificationReplacement<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder, ReturnBool action) where TContext : DbContext =>
            new DbContextOptionsBuilder<TContext>((DbContextOptions<TContext>)optionsBuilder.Options.WithExtension(new DiskVerificationReplacement(action)));
    }
}
