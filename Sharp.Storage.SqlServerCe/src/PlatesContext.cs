using Lantedor.LicensePlateManagement.Logger;
using System;
using System.Data.Entity;
using System.Linq;

using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;

namespace Sharp.Storage.SqlServerCe
{
    /// <summary>
    /// Entity Framework context over the SQL Server Compact file that holds plate reads.
    /// </summary>
    public class PlatesContext : DbContext
    {
        private string m_databasePath;

        private bool m_isInitialized;

        public DbSet<Plate> Plates { get; set; }

        public PlatesContext(string databasePath)
            : base(databasePath)
        {
            m_databasePath = databasePath;
            // With change detection off, edits to already tracked entities are only picked up
            // where Entity Framework detects changes by other means.
            Configuration.AutoDetectChangesEnabled = false;
            Configuration.ValidateOnSaveEnabled = false;
            Configuration.LazyLoadingEnabled = true;
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Deleting a plate also deletes its PlateAnalytics rows, so the raw DELETE statements
            // in the repository need not remove them first.
            modelBuilder.Entity<Plate>().HasMany(d => d.PlateAnalytics).WithRequired(c => c.Plate).HasForeignKey(t => t.PlateId).WillCascadeOnDelete();
            base.OnModelCreating(modelBuilder);
        }

        /// <summary>
        /// The entity framework when the context is created
        /// Does a quick validation to check if the database is created.
        /// On SQL CE, when running the app the firt time since a publish,
        /// For reasons not yet figured out, this validation always fails at first and does the create database task.
        /// This would add a few seconds to the initialization of the database, so we are doing two things to avoid this.
        /// 1. Confluence on the network is to be the one initializing the database via InitializeIfNecessary()
        /// 2. We are doing this ourselves so only one context instantiation will actually be doing the initialization
        /// </summary>
        internal void InitializeIfNecessary()
        {
            // The flag is per context instance, so a newly created context runs the check again.
            if (m_isInitialized) return;

            try {
                // Passing true forces the initializer to run even if it already ran for this
                // context type in this process.
                Database.Initialize(true);
            }
            catch (Exception ex) {
                // An unreadable file is dropped and rebuilt, which discards every stored read.
                Log.LogWarning(PlatesRepository.MessageManagerCategory, $"Store and Forward database format is unusable ({ex.Message}). Trying to recreate the database.", ex);

                // If we failed the recreate the database, it might be an unrecoverable error.
                try {
                    Database.Delete();
                    Database.Initialize(true);
                }
                catch (Exception e) {
                    Log.LogError(PlatesRepository.MessageManagerCategory, $"Could not recreate the Store and Forward database ({e.Message}).", e);
                    // Returns without setting the flag, so the next call tries to initialize
                    // again.
                    return;
                }
            }

            // We have to force actual database initialization before forcing the validation.
            Plates.AsNoTracking().Count();

            // Always signal that the database is initialized, even if it failed to recreate the database
            // this way we won't loop trying to recreate it on every insert.
            m_isInitialized = true;
        }
    }
}
