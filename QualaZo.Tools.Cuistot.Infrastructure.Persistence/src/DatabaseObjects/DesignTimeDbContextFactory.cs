/*
 * Gives the EF Core command-line tools a context to use when they create or apply migrations,
 * configured for SQLite outside the application's normal startup.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects
{
    /// <summary>
    ///     Used for migrating using command line tools in development tools.
    ///     References:
    ///     - https://docs.microsoft.com/en-us/ef/core/miscellaneous/cli/dbcontext-creation
    ///     - https://docs.microsoft.com/en-us/ef/core/miscellaneous/cli/
    /// </summary>
    internal class DesignTimeDbContextFactory : IDesignTimeDbContextFactory<CuistotDbContext>
    {
        public CuistotDbContext CreateDbContext(string[] args)
        {
            var optionsBuilder = new DbContextOptionsBuilder<CuistotDbContext>();
            // This is a relative file name, so the database file is found from the tools' working
            // directory. The args passed in are ignored.
            const string connectionString = "Data Source=cuistot.db;";
            optionsBuilder.UseSqlite(connectionString);

            return new CuistotDbContext(optionsBuilder.Options);
        }
    }
}
