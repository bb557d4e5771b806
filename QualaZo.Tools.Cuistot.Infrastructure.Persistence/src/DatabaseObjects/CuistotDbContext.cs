/*
 * EF Core context with one set per persisted entity type, built by the handlers through the
 * context provider. Its model setup stores the four Guid identity properties as strings instead of
 * in the provider's native Guid form. Queries that compare those Guids, such as the lookup by
 * CookbookId, therefore run against text columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects
{
    /// <summary>
    ///     Represents the database context for the application
    /// </summary>
    public class CuistotDbContext : DbContext
    {
        public DbSet<CookbookEntity> CookbookEntities { get; set; }

        public DbSet<PackageEntity> PackageEntities { get; set; }

        public DbSet<PackageExecutionEntity> PackageExecutionEntities { get; set; }

        public DbSet<PackageTransferEntity> PackageTransferEntities { get; set; }

        public DbSet<PackageInstructionExecutionEntity> PackageInstructionExecutionEntities
        {
            get;
            set;
        }

        public DbSet<PackageInstructionExecutionVectorValueEntity>
            PackageInstructionExecutionVectorValueEntities
        {
            get;
            set;
        }

        /// <summary>
        /// The options, including the provider and connection string, come from the caller, such as
        /// the design-time factory.
        /// </summary>
        public CuistotDbContext(DbContextOptions<CuistotDbContext> options)
            : base(options)
        {
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // All four properties share this one converter instance. It writes each Guid as its
            // string form and parses it back when reading.
            var wrapper = new GuidToStringConverter();
            modelBuilder.Entity<CookbookEntity>()
                .Property(c => c.CookbookId)
                .HasConversion(wrapper);

            modelBuilder.Entity<PackageEntity>()
                .Property(p => p.PackageId)
                .HasConversion(wrapper);

            modelBuilder.Entity<PackageExecutionEntity>()
                .Property(e => e.PackageExecutionId)
                .HasConversion(wrapper);

            modelBuilder.Entity<PackageTransferEntity>()
                .Property(t => t.PackageTransferId)
                .HasConversion(wrapper);
        }
    }
}
