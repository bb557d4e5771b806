using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces
{
    public interface IDatabaseContextProvider
    {
        /// <summary>
        ///     Builds a cuistot database context based on the configured data provider type.
        /// </summary>
        CuistotDbContext BuildContext();
    }
}
