using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Sharp.Infrastructure.Persistence.DbContextOptionsExtension
{
    // EF Core 3.x asks an options extension for its description through Info: the disk
    // verification extensions add no service and are no database provider.
    public class DiskVerificationExtensionInfo : DbContextOptionsExtensionInfo
    {
        private readonly string m_logFragment;
        private readonly long   m_serviceProviderHashCode;

        public DiskVerificationExtensionInfo(IDbContextOptionsExtension extension, string logFragment, long serviceProviderHashCode) : base(extension)
        {
            m_logFragment             = logFragment;
            m_serviceProviderHashCode = serviceProviderHashCode;
        }

        public override bool IsDatabaseProvider => false;

        public override string LogFragment => m_logFragment;

        public override long GetServiceProviderHashCode() => m_serviceProviderHashCode;

        public override void PopulateDebugInfo(IDictionary<string, string> debugInfo) { }
    }
}
