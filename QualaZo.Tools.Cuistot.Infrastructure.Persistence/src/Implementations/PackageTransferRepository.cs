/*
 * Reads package transfers for the application layer. Each method opens its own database context
 * and queries transfer rows with their owning package loaded eagerly. The entities are mapped to
 * PackageTransferModel through AutoMapper before the context is disposed. Nothing is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using QualaZo.Tools.Cuistot.Application.Repositories;
using QualaZo.Tools.Cuistot.Domain.Models;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.DatabaseObjects;
using QualaZo.Tools.Cuistot.Infrastructure.Persistence.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Implementations
{
    public class PackageTransferRepository : IPackageTransferRepository
    {
        private readonly IDatabaseContextProvider m_databaseContextProvider;
        private readonly IMapper m_mapper;

        public PackageTransferRepository(
            IDatabaseContextProvider databaseContextProvider,
            IMapper mapper)
        {
            m_databaseContextProvider = databaseContextProvider;
            m_mapper = mapper;
        }

        public async Task<PackageTransferModel> GetPackageTransferAsync(Guid packageTransferId)
        {
            using (CuistotDbContext db = m_databaseContextProvider.BuildContext())
            {
                // FirstOrDefaultAsync takes the first match without checking for duplicates. When
                // no transfer has the id, the entity is null, and that null is what gets mapped.
                PackageTransferEntity packageTransferEntity = await db.PackageTransferEntities
                    .Where(t => t.PackageTransferId == packageTransferId)
                    .Include(packEntity => packEntity.PackageEntity)
                    .FirstOrDefaultAsync()
                    .ConfigureAwait(false);

                // Mapping happens inside the using block, so the included PackageEntity is already
                // in memory when the mapper reads it.
                return m_mapper.Map<PackageTransferModel>(packageTransferEntity);
            }
        }

        public async Task<IEnumerable<PackageTransferModel>> GetPackageTransfersAsync(Guid packageId)
        {
            using (CuistotDbContext db = m_databaseContextProvider.BuildContext())
            {
                // The filter reaches the package's id through the navigation property, which EF
                // Core translates into a join. An unknown package id yields an empty list, not an
                // error.
                List<PackageTransferEntity> packageTransferEntities = await
                    db.PackageTransferEntities
                        .Where(t => t.PackageEntity.PackageId == packageId)
                        .Include(packEntity => packEntity.PackageEntity)
                        .ToListAsync()
                        .ConfigureAwait(false);

                return m_mapper.Map<IEnumerable<PackageTransferModel>>(packageTransferEntities);
            }
        }
    }
}
