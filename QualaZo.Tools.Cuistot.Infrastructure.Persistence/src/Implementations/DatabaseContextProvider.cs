/*
 * Creates a new CuistotDbContext from the same injected options on each BuildContext call; the
 * caller owns and disposes each context, as these repositories do with using blocks.
 */
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;

using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Implementations {

  public class DatabaseContextProvider : IDatabaseContextProvider {

    private readonly DbContextOptions<CuistotDbContext> m_options;

    public DatabaseContextProvider(DbContextOptions<CuistotDbContext> options) {

      m_options = options;
    }

    public CuistotDbContext BuildContext() => new CuistotDbContext(m_options);
  }
}
